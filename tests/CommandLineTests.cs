/*
 * Checks how CommandLine.ParseCommandLine turns the startup switches into settings. Quoted values
 * lose their quotes, and switch names are matched in mixed case. A bare .wotpreset path becomes a
 * preset to import, but a token beginning with / or - does not. /TESTNEW sets static flags that
 * stay set after the call.
 */
namespace Calvomex.ModManager.Tests
{
    /// <summary>The switches App starts with, read by CommandLine.ParseCommandLine as App reads them.</summary>
    public class CommandLineTests
    {
        [Fact]
        public void UnattendedSwitchesAreReadWithoutTheirQuotes()
        {
            // The switches are written in both lower and upper case, so they must be matched
            // without regard to case.
            var cli = CommandLine.ParseCommandLine(new[] { "/silent", "/DIR=\"C:\\Games\\World_of_Tanks\"", "/PRESET=\"My preset\"",
                "/LANG=pl", "/LOG=\"C:\\logs\\run.log\"", "/SUPPRESSMSGBOXES" });

            Assert.True(cli.Headless);
            Assert.True(cli.SuppressMsgBoxes);
            Assert.Equal(@"C:\Games\World_of_Tanks", cli.Dir);
            Assert.Equal("My preset", cli.Preset);
            Assert.Equal("pl", cli.Lang);
            Assert.Equal(@"C:\logs\run.log", cli.Log);
            Assert.Null(cli.ImportPreset);
        }

        [Fact]
        public void BarePresetPathIsImportedButNotWhatLooksLikeASwitch()
        {
            var opened = CommandLine.ParseCommandLine(new[] { "\"C:\\Users\\me\\Downloads\\friends.wotpreset\"" });
            // Both names end in .wotpreset but begin like switches.
            var switches = CommandLine.ParseCommandLine(new[] { "/x.wotpreset", "-y.wotpreset" });

            Assert.Equal(@"C:\Users\me\Downloads\friends.wotpreset", opened.ImportPreset);
            Assert.False(opened.Headless);
            Assert.Null(switches.ImportPreset);
        }

        [Fact]
        public void TestNewTurnsOnTheNewModsListWithItsCount()
        {
            // TestNewMods and TestNewCount are static and not read from the result, so they stay
            // set for the rest of the run.
            CommandLine.ParseCommandLine(new[] { "/TESTNEW=3" });

            Assert.True(CommandLine.TestNewMods);
            Assert.Equal(3, CommandLine.TestNewCount);
        }
    }
}

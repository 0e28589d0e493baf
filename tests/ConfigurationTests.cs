/*
 * Round-trips settings through ConfigurationService and SettingsTransferService. The
 * ConfigurationService tests run in the data folder collection with a temporary data directory, so
 * Load and Save read and write files there. The transfer tests use plain temporary files and fresh
 * AppConfig objects. Export writes the options, the selection and the named presets into one file.
 * Import copies them onto a target config and returns a count, or -1 for a file that is not a
 * settings export.
 */
using Calvomex.ModManager.Models;
using System.Xml.Linq;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Tests
{
    [Collection("data folder")]
    public class ConfigurationTests
    {
        [Fact]
        public void SavedSettingsLoadAgain()
        {
            using var data = TempDir.AsDataDirectory();
            // One instance fills in and saves the settings, and a separate second instance must
            // read the same values back from disk.
            var first = new ConfigurationService();
            first.Load();
            first.Config.Language = "pl-PL";
            first.Config.Options.AutoUpdateMods = true;
            first.Config.Clients.Add(new ClientConfig { Path = @"C:\Games\World_of_Tanks", IsActive = true, Source = "Manual" });
            first.Save();

            var second = new ConfigurationService();
            second.Load();
            // DataDirectory must resolve to the folder that AsDataDirectory set up.
            Assert.Equal(data.Path, second.DataDirectory);
            // LoadedFromDisk must show that a file was read rather than defaults.
            Assert.True(second.LoadedFromDisk);
            Assert.Equal("pl-PL", second.Config.Language);
            Assert.True(second.Config.Options.AutoUpdateMods);
            Assert.Equal(@"C:\Games\World_of_Tanks", Assert.Single(second.Config.Clients).Path);
        }

        [Fact]
        public void LostSettingsFileComesBackFromTheSpare()
        {
            using var data = TempDir.AsDataDirectory();
            var config = new ConfigurationService();
            config.Load();
            config.Config.Language = "de-DE";
            config.Save();
            // The second load and save are part of the setup: by the time the file is deleted, the
            // spare is expected to hold the de-DE settings.
            config = new ConfigurationService();
            config.Load();
            config.Save();
            // With the main file gone, Load can only recover the language from the spare.
            File.Delete(config.ConfigPath);

            var again = new ConfigurationService();
            again.Load();
            Assert.Equal("de-DE", again.Config.Language);
        }

        // The settings file carries the options, the selection and each preset file (<Preset Game Saved><Mod Id>name</Mod>...)
        // under its name, and hands them back to be filed again.
        [Fact]
        public void SettingsExportedAndImportedChangeTheOptionsAndCarryThePresets()
        {
            using var dir = new TempDir();
            var source = new AppConfig { Language = "fr-FR" };
            source.Options.MinimizeToTray = true;
            source.Options.AutoUpdateIntervalMinutes = 45;
            source.CollapsedGroups.Add("crosshairs");
            var file = Path.Combine(dir.Path, "mine" + SettingsTransferService.FileExtension);
            // The selection preset names one mod by its id only.
            var preset = new XElement("Preset", new XElement("Mod", new XAttribute("Id", "xvm")));
            // This saved preset carries Game and Saved attributes and two mods, one with an id and
            // a name and one with a name only.
            var night = new XElement("Preset", new XAttribute("Game", "WoT"), new XAttribute("Saved", "2025-01-02 03:04:05"),
                new XElement("Mod", new XAttribute("Id", "xvm"), "XVM"), new XElement("Mod", "Sniper zoom"));
            var carried = new SettingsTransferService.TransferredMods { Selection = preset };
            carried.Presets.Add(new KeyValuePair<string, XElement>("Night battles", night));
            // A preset with a blank name is exported too, but the single-preset assertion below
            // expects it not to come back.
            carried.Presets.Add(new KeyValuePair<string, XElement>(" ", new XElement("Preset")));
            SettingsTransferService.Export(source, file, carried);

            var target = new AppConfig();
            int applied = SettingsTransferService.Import(target, file, out var game, out var mods);

            // A positive count means the options were applied.
            Assert.True(applied > 0);
            Assert.Equal("WoT", game);
            Assert.Equal("fr-FR", target.Language);
            Assert.True(target.Options.MinimizeToTray);
            Assert.Equal(45, target.Options.AutoUpdateIntervalMinutes);
            Assert.Equal(new[] { "crosshairs" }, target.CollapsedGroups);
            Assert.Equal("xvm", (string)mods.Selection.Element("Mod").Attribute("Id"));
            // Saved is filled in on import, even though the export was given none.
            Assert.NotNull(mods.Saved);
            var back = Assert.Single(mods.Presets);
            Assert.Equal("Night battles", back.Key);
            Assert.Equal("WoT", (string)back.Value.Attribute("Game"));
            // A mod with no Id comes back with an empty id in front of the colon.
            Assert.Equal(new[] { "xvm:XVM", ":Sniper zoom" }, back.Value.Elements("Mod").Select(m => (string)m.Attribute("Id") + ":" + m.Value));
        }

        [Fact]
        public void ImportRefusesAFileThatIsNotOurs()
        {
            using var dir = new TempDir();
            var file = dir.File("other.settingswot", "<Something/>");
            // -1 marks a file that is not a settings export; this form of Import returns only the
            // game.
            Assert.Equal(-1, SettingsTransferService.Import(new AppConfig(), file, out _));
        }
    }
}

/*
 * Checks client detection, manifest reading, full uninstall, the busy guard and the logger, using
 * temporary folders and one registry value. The tests belong to the "data folder" collection, so
 * xUnit runs them one after another with the other classes that redirect the data directory.
 * ClientWithMods serves the stub catalog into that directory, loads the configuration and catalog
 * from it and installs two mods; this gives the uninstall test a client with real files. The Steam
 * test writes a value under the current user's Steam key and deletes it in finally, so the machine
 * is left as before. The logger tests tag their own lines with a random mark, because Snapshot can
 * hold entries written by other tests.
 */
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.ViewModels;
using Microsoft.Win32;

namespace Calvomex.ModManager.Tests
{
    /// <summary>
    /// The clients page and the log page, through the services ClientsViewModel and DebugViewModel call.
    /// </summary>
    [Collection("data folder")]
    public class ClientTests
    {
        /// <summary>
        /// This is the game version the stub catalog targets, and clients made by TempDir.Client
        /// report it, as the detection and folder tests assert.
        /// </summary>
        private const string Version = StubCatalog.Version;

        // crosshair and sounds from stubs/catalog installed into a made client.
        private static string ClientWithMods(TempDir data)
        {
            // The catalog is served first, so the configuration loaded next and the catalog read
            // through it both come from this data folder.
            StubCatalog.Serve(data);
            var configuration = new ConfigurationService();
            configuration.Load();
            var client = data.Client();
            // This applies the mods without a clean install: progress reports are ignored, the
            // stop check always answers false and there is no running-app callback.
            var result = new InstallService(new CatalogService(configuration).LoadCatalog(Version))
                .Apply(client, new[] { "crosshair", "sounds" }, false, p => { }, () => false, false, false, null);
            // This guards the setup, because the uninstall assertions prove nothing if the two
            // mods never landed.
            Assert.Equal(2, result.Installed);
            return client;
        }

        [Fact]
        public void ClientInASteamLibraryIsDetected()
        {
            using var dir = new TempDir();
            var library = Path.Combine(dir.Path, "SteamLibrary");
            // Steam writes library paths the Windows way, each backslash doubled.
            dir.File("Steam/steamapps/libraryfolders.vdf", "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library.Replace('/', '\\').Replace("\\", "\\\\") + "\"\n\t}\n}\n");
            // The installdir named here must match the last folder of the client made below, since
            // the detected path is compared with it.
            dir.File("SteamLibrary/steamapps/appmanifest_1407200.acf", "\"AppState\"\n{\n\t\"appid\"\t\t\"1407200\"\n\t\"installdir\"\t\t\"World of Tanks\"\n}\n");
            var client = dir.Client("SteamLibrary/steamapps/common/World of Tanks");
            // This points detection at the temporary Steam folder through the current user's
            // registry, with forward slashes; Flush writes the value before Detect reads it.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
            {
                key.SetValue("SteamPath", Path.Combine(dir.Path, "Steam").Replace('\\', '/'));
                key.Flush();
            }
            try
            {
                // Assert.Single with a predicate requires exactly one Steam-sourced client, and
                // clients from other sources are ignored.
                var found = Assert.Single(GameClientService.Detect(), c => c.Source == "Steam");
                // Both paths go through GetFullPath so that differences in form or separators do
                // not fail the comparison.
                Assert.Equal(Path.GetFullPath(client), Path.GetFullPath(found.Path));
                Assert.Equal(Version, found.Version);
            }
            finally
            {
                // Only the value this test wrote is deleted; the key itself is left in place.
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true);
                key.DeleteValue("SteamPath");
                key.Flush();
            }
        }

        // RemoveClient only uninstalls when the manifest reads; an unreadable one must not pass for a client without mods.
        [Fact]
        public void UnreadableManifestIsNotTakenForAClientWithoutMods()
        {
            using var dir = new TempDir();
            var client = dir.Client();
            // The XML is cut short and neither element is closed, so the manifest exists but
            // cannot be parsed.
            dir.File("game/" + InstallService.ManifestFileName, "<Manifest><Mod Id=\"crosshair\">");

            var state = InstallService.ReadState(client);

            // Ok and Missing both false tell a broken manifest apart from a missing one, and Error
            // must explain the failure.
            Assert.False(state.Ok);
            Assert.False(state.Missing);
            Assert.NotEmpty(state.Error);
        }

        // DeleteMods with the clean-install option on: what the manager did not install goes too, the mod configs stay.
        [Fact]
        public void DeletingAllModsWithCleanInstallEmptiesTheModFolders()
        {
            // AsDataDirectory makes this folder the app's data directory for the test, and
            // ClientWithMods relies on that.
            using var data = TempDir.AsDataDirectory();
            var client = ClientWithMods(data);
            // This file sits under res_mods but the manager never installed it, so the clean
            // install must delete it.
            var foreign = data.File("game/res_mods/" + Version + "/gui/own.xml", "<own/>");
            // This mod config must survive, because cleanConfigs is false.
            var config = data.File("game/mods/configs/xvm/xvm.xc", "{}");
            var reports = new List<InstallProgress>();

            InstallService.UninstallAll(client, reports.Add, cleanInstall: true, cleanConfigs: false);

            // Each uninstalled mod is reported by its id. Reports with empty text are dropped, and
            // the sort makes the order irrelevant.
            Assert.Equal(new[] { "crosshair", "sounds" }, reports.Select(p => p.Text).Where(t => t.Length > 0).OrderBy(t => t));
            // The last report brings progress to 100.
            Assert.Equal(100, reports.Last().Percent);
            Assert.False(File.Exists(foreign));
            // No file at all may be left under mods/<version>, including the installed package.
            Assert.Empty(Directory.GetFiles(Path.Combine(client, "mods", Version), "*", SearchOption.AllDirectories));
            Assert.True(File.Exists(config));
            // A count of zero shows that the manifest no longer lists any mod.
            Assert.Equal(0, InstallService.InstalledCount(client));
        }

        // Remove and Delete all both skip a client whose mods are being changed; the service refuses a second run itself.
        [Fact]
        public void ClientBeingChangedRefusesASecondUninstall()
        {
            using var dir = new TempDir();
            var client = dir.Client();
            bool busy = false;
            Exception second = null;

            // The progress callback runs while the uninstall still holds the client, so checks
            // inside it see the busy state.
            InstallService.UninstallAll(client, p =>
            {
                busy = InstallService.IsClientBusy(client);
                // The trailing separator still names the same client, and the second run must be
                // refused even though the path string differs.
                second = Record.Exception(() => InstallService.UninstallAll(client + Path.DirectorySeparatorChar));
            });

            Assert.True(busy);
            Assert.IsType<InvalidOperationException>(second);
            // Once the first run has returned, the client is no longer marked busy.
            Assert.False(InstallService.IsClientBusy(client));
        }

        [Fact]
        public void LogLinesAreCutIntoTheLevelStageAndTextTheLogPageFiltersBy()
        {
            using var dir = new TempDir();
            // The logger writes into the temporary folder, and the random mark keeps the lookups
            // below from matching lines from other tests.
            Logger.Initialize(dir.Path);
            var mark = Guid.NewGuid().ToString("N");
            Logger.Stage("patchfail", "gui.xml " + mark);
            Logger.Warn("slow mirror " + mark);
            // Block writes a title line and then one continuation line for each item.
            Logger.Block("Plan " + mark, new[] { "crosshair" });

            var entries = Logger.Snapshot();
            var stage = entries.Single(e => e.Raw.Contains("gui.xml " + mark));
            var warn = entries.Single(e => e.Raw.Contains("slow mirror " + mark));
            var title = entries.Single(e => e.Raw.Contains("Plan " + mark));
            // The continuation line does not carry the mark, so it is found by the sequence number
            // right after the title.
            var line = entries.Single(e => e.Sequence == title.Sequence + 1);

            // A stage line has level STAGE and the stage name in upper case, so patchfail becomes
            // PATCHFAIL.
            Assert.Equal(("STAGE", "PATCHFAIL", "gui.xml " + mark), (stage.Level, stage.Stage, stage.Text));
            // The time field has two two-digit date parts and a time of day, with no year.
            Assert.Matches(@"^\d\d-\d\d \d\d:\d\d:\d\d$", stage.Time);
            // A plain warning leaves the stage empty.
            Assert.Equal(("WARN", "", "slow mirror " + mark), (warn.Level, warn.Stage, warn.Text));
            Assert.Equal(("CONT", "crosshair"), (line.Level, line.Text));
            // The log page shows a STAGE line as an error row and a WARN line as a warning row.
            Assert.Equal("error", new DebugRow(stage).Kind);
            Assert.Equal("warn", new DebugRow(warn).Kind);
        }

        [Fact]
        public void OldLogKeepsTheRecentLinesOfASessionStartedDaysAgo()
        {
            using var dir = new TempDir();
            // This builds a line prefix in the log's dd.MM.yyyy HH:mm:ss form, dated the given
            // number of days back.
            string At(double days) => "[" + DateTime.Now.AddDays(-days).ToString("dd.MM.yyyy HH:mm:ss") + "] ";
            var rule = new string('=', 56);
            // The session header and its first line are three days old. The last line is 0.01 days
            // old, which is 14.4 minutes.
            var log = dir.File("Calvomex.WoTModManager.log", "\n" + rule + "\n" + At(3) + "SESSION\n" + rule + "\n" + At(3) + "INFO started\n" + At(0.01) + "INFO still running\n");

            Logger.Initialize(dir.Path);

            // Whatever Initialize drops from an old log, this recent line must remain, even though
            // its session began days ago.
            Assert.Contains("INFO still running", File.ReadAllText(log));
        }
    }
}

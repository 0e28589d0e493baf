/*
 * Drives the unattended install and the mod uninstall through the calls App makes, each on a data
 * folder served with the stub catalog. Parsed arguments give the client folder and the preset, and
 * the catalog is loaded for the client's version folder. CommandLine.ResolvePresetIds turns the
 * preset into catalog ids or reports one error. InstallService.Apply installs those ids, and
 * InstalledIds reads the recorded list back. Settings loads configuration afresh each time, so a
 * test sees what was saved.
 */
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Tests
{
    /// <summary>
    /// The unattended install (/SILENT /DIR= /PRESET=) and the uninstaller's --uninstall-mods, through the calls App
    /// makes with its arguments, on a copy of stubs/catalog (game version 1.24.0.1).
    /// </summary>
    [Collection("data folder")]
    public class UnattendedInstallTests
    {
        /// <summary>
        /// The stub catalog serves this version, so LoadCatalog can be given it directly.
        /// </summary>
        private const string Version = StubCatalog.Version;

        private static ConfigurationService Settings()
        {
            var configuration = new ConfigurationService();
            configuration.Load();
            return configuration;
        }

        /// <summary>
        /// Lists every file under res_mods and mods, skipping folders that don't exist, so an empty
        /// result means no mod files remain.
        /// </summary>
        private static string[] ModFiles(string client) =>
            new[] { "res_mods", "mods" }.Where(f => Directory.Exists(Path.Combine(client, f)))
                .SelectMany(f => Directory.GetFiles(Path.Combine(client, f), "*", SearchOption.AllDirectories)).ToArray();

        /// <summary>
        /// Any error throws, so the test fails at once. Mod names in the preset are matched in
        /// pl-PL, as the Polish name in the first test shows.
        /// </summary>
        private static List<string> Resolve(CatalogData catalog, string preset) =>
            CommandLine.ResolvePresetIds(catalog, preset, "pl-PL", error => throw new Exception(error));

        [Fact]
        public void PresetFileOnTheCommandLineIsInstalledIntoTheDirFolder()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            // One mod is named by Id and one only by its Polish display name; they must resolve to
            // crosshair and sounds.
            var preset = data.File("friends.wotpreset", "<Preset Game=\"WoT\"><Mod Id=\"crosshair\">Plain crosshair</Mod><Mod>Dźwięki</Mod></Preset>");
            // The values are quoted as an installer passes them, and the parsed Dir and Preset
            // must come back as usable paths.
            var cli = CommandLine.ParseCommandLine(new[] { "/VERYSILENT", "/DIR=\"" + data.Client() + "\"", "/PRESET=\"" + preset + "\"" });

            var client = GameClientService.FromFolder(cli.Dir).Path;
            var catalog = new CatalogService(Settings()).LoadCatalog(InstallService.DetectVersionFolder(client));
            var result = new InstallService(catalog).Apply(client, Resolve(catalog, cli.Preset), false, p => { }, null);

            Assert.Empty(result.Errors);
            Assert.Equal(new[] { "crosshair", "sounds" }, InstallService.InstalledIds(client).OrderBy(id => id));
        }

        [Fact]
        public void PresetSelectsOnlyEnabledModsThatInstallSomething()
        {
            using var data = TempDir.AsDataDirectory();
            var configuration = Path.Combine(StubCatalog.Serve(data), "Configuration");
            // Disables minimap_zoom and inserts a note mod with no packages before sounds. Of the
            // four preset entries, only Minimap survives: the disabled mod, the payload-less mod
            // and the unknown name are dropped without an error.
            File.WriteAllText(configuration, File.ReadAllText(configuration)
                .Replace("<Mod Id=\"minimap_zoom\"", "<Mod Id=\"minimap_zoom\" Enabled=\"false\"")
                .Replace("<Mod Id=\"sounds\"", "<Mod Id=\"note\" Author=\"Stub\"/><Mod Id=\"sounds\""));
            var catalog = new CatalogService(Settings()).LoadCatalog(Version);
            var preset = data.File("old.wotpreset", "<Preset><Mod Id=\"minimap_zoom\"/><Mod Id=\"note\"/><Mod>Minimap</Mod><Mod>Long gone mod</Mod></Preset>");

            Assert.Equal(new[] { "minimap" }, Resolve(catalog, preset));
        }

        [Fact]
        public void PresetThatCannotBeUsedIsRefusedWithTheReason()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            var catalog = new CatalogService(Settings()).LoadCatalog(Version);
            var errors = new List<string>();
            // Four unusable presets: a name that matches nothing, a file saved for another game, a
            // file whose only id is unknown, and truncated XML. Each returns null and adds one
            // error.
            var presets = new[]
            {
                "no preset named so " + Guid.NewGuid(),
                data.File("ships.wotpreset", "<Preset Game=\"WoWS\"><Mod Id=\"crosshair\"/></Preset>"),
                data.File("gone.wotpreset", "<Preset Game=\"WoT\"><Mod Id=\"gone\"/></Preset>"),
                data.File("cut.wotpreset", "<Preset Game=\"WoT\"><Mod Id=\"cross")
            };

            Assert.All(presets, preset => Assert.Null(CommandLine.ResolvePresetIds(catalog, preset, "en-US", errors.Add)));
            // Only the text before the colon is compared, since what follows varies per preset.
            Assert.Equal(new[] { "Preset not found", "This preset was saved for a different game (WoWS)", "Preset matched no mods of the current catalog", "Preset file could not be read" },
                errors.Select(error => error.Split(':')[0]));
        }

        // A cut installed-mods list would pass for a client without mods: the install waits for it, unless asked to go on.
        [Fact]
        public void DamagedInstalledListRefusesTheInstallUntilAccepted()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            var client = data.Client();
            var catalog = new CatalogService(Settings()).LoadCatalog(Version);
            new InstallService(catalog).Apply(client, new[] { "minimap" }, false, p => { }, null);
            var list = Path.Combine(client, InstallService.ManifestFileName);
            // Cutting the list to 60 characters leaves a manifest that can't be parsed.
            File.WriteAllText(list, File.ReadAllText(list).Substring(0, 60));
            var preset = data.File("cross.wotpreset", "<Preset Game=\"WoT\"><Mod Id=\"crosshair\"/></Preset>");
            var service = new InstallService(catalog);

            // The first Apply refuses with one error and leaves the earlier minimap stub file in
            // place. Once AcceptUnreadableManifest is set, the install goes on and the list holds
            // only crosshair.
            var refused = service.Apply(client, Resolve(catalog, preset), false, p => { }, null);
            var filesLeft = ModFiles(client);
            // ReadSelectionIds reports Unreadable rather than an empty selection, which keeps a
            // damaged list from passing for a client without mods.
            var source = InstallService.ReadSelectionIds(client, out _);
            service.AcceptUnreadableManifest = true;
            var accepted = service.Apply(client, Resolve(catalog, preset), false, p => { }, null);

            Assert.Equal(ManifestSelectionSource.Unreadable, source);
            Assert.Equal(service.Labels.ManifestUnreadable, Assert.Single(refused.Errors));
            Assert.Contains(filesLeft, f => f.EndsWith("minimap_stub.xml"));
            Assert.Empty(accepted.Errors);
            Assert.Equal(new[] { "crosshair" }, InstallService.InstalledIds(client));
        }

        [Fact]
        public void UninstallModsEmptiesEveryClientTheSettingsKnow()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            var eu = data.Client("eu");
            var na = data.Client("na");
            var settings = Settings();
            // Both clients are saved and then read back through a new Settings(), so the uninstall
            // walks what was persisted.
            settings.Config.Clients.Add(new ClientConfig { Path = eu, IsActive = true, Source = "Manual" });
            settings.Config.Clients.Add(new ClientConfig { Path = na, Source = "Manual" });
            settings.Save();
            var catalog = new CatalogService(settings).LoadCatalog(Version);
            new InstallService(catalog).Apply(eu, new[] { "crosshair" }, false, p => { }, null);
            new InstallService(catalog).Apply(na, new[] { "minimap", "sounds" }, false, p => { }, null);
            // 1 id on eu plus 2 on na gives 3, showing both clients had mods before the uninstall.
            var installed = new[] { eu, na }.Sum(client => InstallService.InstalledIds(client).Count);

            var saved = Settings();
            // The clean-install options come from the saved settings, and the configs flag counts
            // only when Brand.HasModConfigs is true.
            foreach (ClientConfig client in saved.Config.Clients)
                InstallService.UninstallAll(client.Path, null, saved.Config.Options.CleanInstall,
                    Brand.HasModConfigs && saved.Config.Options.CleanInstallConfigs);

            Assert.Equal(3, installed);
            Assert.All(new[] { eu, na }, client => Assert.Empty(ModFiles(client)));
            Assert.All(new[] { eu, na }, client => Assert.Empty(InstallService.InstalledIds(client)));
        }
    }
}

using System.IO.Compression;
using System.Security.Cryptography;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Http;

namespace Calvomex.ModManager.Tests
{
    /// <summary>
    /// Installs from a copy of stubs/catalog (game version 1.24.0.1) into a client folder the test makes,
    /// through InstallService as the mods page and the command line call it.
    /// </summary>
    [Collection("data folder")]
    public class InstallTests
    {
        private const string Version = "1.24.0.1";
        private static readonly string Stub = FindStub(AppDomain.CurrentDomain.BaseDirectory);

        private static string FindStub(string from) =>
            Directory.Exists(Path.Combine(from, "stubs", "catalog")) ? Path.Combine(from, "stubs", "catalog") : FindStub(Path.GetDirectoryName(from.TrimEnd('/', '\\')));

        // The stub catalog copied to <data>/server, so a test can change it, and named in brand.override.xml.
        private static string Server(TempDir data, string address = null)
        {
            var server = Path.Combine(data.Path, "server");
            foreach (var file in Directory.GetFiles(Stub, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(server, file.Substring(Stub.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            var root = Path.Combine(server, "root.xml");
            File.WriteAllText(root, File.ReadAllText(root).Replace("http://127.0.0.1:8080", address ?? server));
            Brand.LoadOverrides(data.File("brand.override.xml", "<BrandOverride><RootConfigUrl>" + (address != null ? address + "/root.xml" : root) + "</RootConfigUrl></BrandOverride>"));
            return Path.Combine(server, Version);
        }

        private static CatalogData Catalog()
        {
            var configuration = new ConfigurationService();
            configuration.Load();
            return new CatalogService(configuration).LoadCatalog(Version);
        }

        private static string Client(TempDir data)
        {
            data.File("game/WorldOfTanks.exe", "");
            data.File("game/version.xml", "<version.xml><version> v." + Version + " #1180</version></version.xml>");
            return Path.Combine(data.Path, "game");
        }

        private static InstallResult Apply(CatalogData catalog, string client, params string[] ids) =>
            new InstallService(catalog).Apply(client, ids, false, p => { }, () => false, false, false, null);

        private static string InClient(string client, string relative) => Path.Combine(client, relative.Replace('\\', Path.DirectorySeparatorChar));

        private static void Zip(string path, params string[] entriesAndTexts)
        {
            File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            for (var i = 0; i < entriesAndTexts.Length; i += 2)
                using (var writer = new StreamWriter(zip.CreateEntry(entriesAndTexts[i]).Open()))
                    writer.Write(entriesAndTexts[i + 1]);
        }

        private static void SetFile(string catalogFolder, string modId, string file)
        {
            var configuration = Path.Combine(catalogFolder, "Configuration");
            var text = File.ReadAllText(configuration);
            var at = text.IndexOf("Id=\"" + modId + "\"");
            var start = text.IndexOf("File=\"", at) + 6;
            File.WriteAllText(configuration, text.Substring(0, start) + file + text.Substring(text.IndexOf('"', start)));
        }

        [Fact]
        public void TwoModsLandInTheVersionFoldersAndTheManifestGivesThemBack()
        {
            using var data = TempDir.AsDataDirectory();
            Server(data);
            var client = Client(data);

            var result = Apply(Catalog(), client, "crosshair", "sounds");

            Assert.Empty(result.Errors);
            Assert.Equal(2, result.Installed);
            Assert.True(File.Exists(InClient(client, @"res_mods\1.24.0.1\gui\crosshair_stub.xml")));
            Assert.True(File.Exists(InClient(client, @"mods\1.24.0.1\stub.sounds.wotmod")));
            Assert.True(File.Exists(Path.Combine(client, InstallService.ManifestFileName)));
            Assert.Equal(ManifestSelectionSource.Selections, InstallService.ReadSelectionIds(client, out var ids));
            Assert.Equal(new[] { "crosshair", "sounds" }, ids.OrderBy(id => id));
            Assert.Equal("stub_1.24.0.1#3", InstallService.ReadState(client).Catalog);
        }

        [Fact]
        public void ModWhosePackageChangedIsPlannedAndUpdated()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = Server(data);
            var client = Client(data);
            Apply(Catalog(), client, "crosshair", "minimap");
            Zip(Path.Combine(folder, "crosshair_v2.zip"), "res_mods/version/gui/crosshair_stub.xml", "<crosshair v='2'/>");
            SetFile(folder, "crosshair", "crosshair_v2.zip");
            var catalog = Catalog();

            var behind = new InstallService(catalog).PlanUpdates(client, out var complete, out _, out var packagesBehind, out var handChanged);
            var result = new InstallService(catalog).Apply(client, InstallService.InstalledSelectionIds(client), false, p => { }, () => false, false, false, null);

            Assert.True(complete && packagesBehind);
            Assert.Equal("crosshair", Assert.Single(behind).Id);
            Assert.Empty(handChanged);
            Assert.Equal(1, result.Installed);
            Assert.Equal("<crosshair v='2'/>", File.ReadAllText(InClient(client, @"res_mods\1.24.0.1\gui\crosshair_stub.xml")));
            Assert.Empty(new InstallService(catalog).PlanUpdates(client));
        }

        [Fact]
        public void UnpickedModGoesButAFileAnotherModOwnsStays()
        {
            using var data = TempDir.AsDataDirectory();
            Server(data);
            var client = Client(data);
            var catalog = Catalog();
            Apply(catalog, client, "crosshair", "minimap", "minimap_zoom");

            var result = Apply(catalog, client, "minimap");

            Assert.Equal(2, result.Removed);
            Assert.False(File.Exists(InClient(client, @"res_mods\1.24.0.1\gui\crosshair_stub.xml")));
            Assert.True(File.Exists(InClient(client, @"res_mods\1.24.0.1\gui\minimap_stub.xml")));
            Assert.Equal(new[] { "minimap" }, InstallService.InstalledIds(client));
        }

        [Fact]
        public void CleanInstallEmptiesTheModFoldersFirst()
        {
            using var data = TempDir.AsDataDirectory();
            Server(data);
            var client = Client(data);
            var foreign = data.File(@"game/res_mods/1.24.0.1/gui/someone_else.xml", "x");

            var result = new InstallService(Catalog()).Apply(client, new[] { "crosshair" }, true, p => { }, () => false, false, false, null);

            Assert.Equal(1, result.Installed);
            Assert.False(File.Exists(foreign));
            Assert.True(File.Exists(InClient(client, @"res_mods\1.24.0.1\gui\crosshair_stub.xml")));
        }

        [Fact]
        public void CanceledCleanInstallPutsThePreviousModsBack()
        {
            using var data = TempDir.AsDataDirectory();
            Server(data);
            var client = Client(data);
            var catalog = Catalog();
            Apply(catalog, client, "crosshair");
            var stop = false;

            var result = new InstallService(catalog).Apply(client, new[] { "minimap", "sounds" }, true,
                p => stop |= p.Text.Contains("Installing"), () => stop, false, false, null);

            Assert.True(result.Canceled);
            Assert.Equal(0, result.Installed);
            Assert.True(File.Exists(InClient(client, @"res_mods\1.24.0.1\gui\crosshair_stub.xml")));
            Assert.False(File.Exists(InClient(client, @"res_mods\1.24.0.1\gui\minimap_stub.xml")));
            Assert.Equal(new[] { "crosshair" }, InstallService.InstalledIds(client));
        }

        [Fact]
        public void UninstallAllLeavesNoModAndNoManifest()
        {
            using var data = TempDir.AsDataDirectory();
            Server(data);
            var client = Client(data);
            Apply(Catalog(), client, "crosshair", "sounds");

            InstallService.UninstallAll(client);

            Assert.Empty(Directory.GetFiles(Path.Combine(client, "res_mods"), "*", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(Path.Combine(client, "mods"), "*", SearchOption.AllDirectories));
            Assert.Equal(ManifestSelectionSource.NoManifest, InstallService.ReadSelectionIds(client, out _));
        }

        [Fact]
        public void OwnArchiveInTheCustomFolderIsInstalledAndGoesWhenRemoved()
        {
            using var data = TempDir.AsDataDirectory();
            Server(data);
            var client = Client(data);
            var catalog = Catalog();
            InstallService.PrepareCustomModsFolder(client);
            var own = Path.Combine(InstallService.CustomModsPath(client), "mine.zip");
            Zip(own, "res_mods/version/gui/mine.xml", "<mine/>");

            var installed = Apply(catalog, client, "crosshair");
            var ids = InstallService.InstalledIds(client);
            File.Delete(own);
            var removed = Apply(catalog, client, "crosshair");

            Assert.Equal(2, installed.Installed);
            Assert.Contains(InstallService.CustomIdPrefix + "mine.zip", ids);
            Assert.Equal(1, removed.Removed);
            Assert.False(File.Exists(InClient(client, @"res_mods\1.24.0.1\gui\mine.xml")));
        }

        [Fact]
        public void FileDeletedByHandIsAHandChangeUnlessTheModIsToBeRestored()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = Server(data);
            var client = Client(data);
            Zip(Path.Combine(folder, "crosshair.zip"), "res_mods/version/gui/crosshair_stub.xml", "<a/>", "res_mods/version/gui/crosshair_colors.xml", "<b/>");
            var catalog = Catalog();
            Apply(catalog, client, "crosshair");
            File.Delete(InClient(client, @"res_mods\1.24.0.1\gui\crosshair_colors.xml"));

            var kept = new InstallService(catalog).PlanUpdates(client, out _, out _, out _, out var handChanged);
            var restore = new InstallService(catalog) { RestoreIds = new HashSet<string> { "crosshair" } }.PlanUpdates(client, out _, out _, out _, out var none);

            Assert.Empty(kept);
            Assert.Equal("crosshair", Assert.Single(handChanged).Id);
            Assert.Equal("crosshair", Assert.Single(restore).Id);
            Assert.Empty(none);
        }

        [Fact]
        public void PackageFailingItsHashIsReportedAndNothingInstalled()
        {
            using var data = TempDir.AsDataDirectory();
            var name = "crosshair_0123456789abcdef.zip";
            var server = new LocalServer(context =>
            {
                var file = Path.Combine(data.Path, "server", context.Request.Url.AbsolutePath.TrimStart('/'));
                LocalServer.Send(context, File.Exists(file) ? File.ReadAllBytes(file) : new byte[0], File.Exists(file) ? 200 : 404);
            });
            using (server)
            {
                var folder = Server(data, server.Prefix);
                File.Copy(Path.Combine(folder, "crosshair.zip"), Path.Combine(folder, name));
                SetFile(folder, "crosshair", name);
                var client = Client(data);
                var catalog = Catalog();

                var result = Apply(catalog, client, "crosshair");

                Assert.Equal(0, result.Installed);
                Assert.Contains("content check twice", Assert.Single(result.Errors));
                Assert.Equal(2, server.Requests.Count(r => r.Url.AbsolutePath.EndsWith(name)));
                Assert.False(File.Exists(Path.Combine(catalog.LocalCacheDirectory, name)));
                Assert.False(File.Exists(Path.Combine(client, InstallService.ManifestFileName)));
            }
        }

        [Fact]
        public void DisabledModIsNotInstalledButStaysPicked()
        {
            using var data = TempDir.AsDataDirectory();
            var configuration = Path.Combine(Server(data), "Configuration");
            File.WriteAllText(configuration, File.ReadAllText(configuration).Replace("<Mod Id=\"minimap_zoom\"", "<Mod Id=\"minimap_zoom\" Enabled=\"false\""));
            var client = Client(data);

            var result = Apply(Catalog(), client, "crosshair", "minimap_zoom");
            InstallService.ReadSelectionIds(client, out var ids);

            Assert.Equal(1, result.Installed);
            Assert.Equal(new[] { "crosshair" }, InstallService.InstalledIds(client));
            Assert.Contains("minimap_zoom", ids);
        }

        [Fact]
        public void FolderWithoutTheGameIsRefusedUntouched()
        {
            using var data = TempDir.AsDataDirectory();
            Server(data);
            var folder = Directory.CreateDirectory(Path.Combine(data.Path, "not_a_game")).FullName;

            var result = Apply(Catalog(), folder, "crosshair");

            Assert.StartsWith("Not a valid game client", Assert.Single(result.Errors));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void FontAnInstalledModNeedsIsFoundMissing()
        {
            using var data = TempDir.AsDataDirectory();
            var configuration = Path.Combine(Server(data), "Configuration");
            File.WriteAllText(configuration, File.ReadAllText(configuration).Replace("Preview=\"crosshair.png\"/>",
                "Preview=\"crosshair.png\"><Font File=\"stubsans.ttf\" InstallAs=\"StubSans.ttf\" Name=\"Stub Sans\" SizeKb=\"1\"/></Mod>"));
            var client = Client(data);
            var catalog = Catalog();
            Apply(catalog, client, "crosshair");

            Assert.Equal("Stub Sans", Assert.Single(new InstallService(catalog).MissingFonts(client)).Name);
        }

        [Fact]
        public void RdiffDeltaRebuildsTheFileWithItsCrc()
        {
            // magic, copy 6 bytes from offset 0 of the basis, then the literal "there", then the end mark
            var delta = new byte[] { 0x72, 0x73, 0x02, 0x36, 0x45, 0, 6, 5, (byte)'t', (byte)'h', (byte)'e', (byte)'r', (byte)'e', 0 };
            using var basis = new MemoryStream(System.Text.Encoding.ASCII.GetBytes("hello world"));
            using var output = new MemoryStream();

            RdiffDelta.Apply(new MemoryStream(delta), basis, output, out var crc, out var size, null, null);

            Assert.Equal("hello there", System.Text.Encoding.ASCII.GetString(output.ToArray()));
            Assert.Equal(11, size);
            Assert.Equal(0x6d12e950u, crc);
        }

        [Fact]
        public void ChosenClientFolderIsRecognizedWithItsVersion()
        {
            using var data = new TempDir();
            var client = Client(data);
            data.File("game/game_info.xml", "<protocol><game><id>WOT.EU.PRODUCTION</id></game></protocol>");

            var found = GameClientService.FromFolder(client);
            var fromInside = GameClientService.FromFolder(Directory.CreateDirectory(Path.Combine(client, "res_mods")).FullName);

            Assert.Equal(client, found.Path);
            Assert.Equal(Version, found.Version);
            Assert.Equal("EU", found.Region);
            Assert.Equal("Manual", found.Source);
            Assert.Equal(client, fromInside.Path);
            Assert.Null(GameClientService.FromFolder(data.Path));
        }

        [Fact]
        public void VersionFolderAheadOfTheGameIsPassedOver()
        {
            using var data = new TempDir();
            var client = Client(data);
            Directory.CreateDirectory(Path.Combine(client, "res_mods", "1.23.0.0"));
            Directory.CreateDirectory(Path.Combine(client, "mods", "1.25.0.0"));

            Assert.Equal("1.23.0.0", GameClientService.ModsVersion(client));
        }
    }
}

/*
 * Drives InstallService end to end against a served copy of the stub catalog and a client folder
 * made by each test. A typical test serves the catalog into a temporary data directory, loads it
 * through ConfigurationService and CatalogService, and calls Apply with a list of mod ids. A later
 * Apply with a different list removes the mods that were dropped. SetFile and AddToCatalog edit
 * the served Configuration text in place, and Zip writes packages, so a fresh Catalog() call is
 * needed after any edit for it to be seen. Some tests start a LocalServer to serve packages,
 * patches and a camo settings document, and one test swaps the static CleanCamoConfigUrl and
 * restores it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Tests
{
    /// <summary>
    /// Installs from a copy of stubs/catalog (game version 1.24.0.1) into a client folder the test makes,
    /// through InstallService as the mods page and the command line call it.
    /// </summary>
    [Collection("data folder")]
    public class InstallTests
    {
        private const string Version = StubCatalog.Version;

        /// <summary>
        /// This loads the catalog for the stub version through the configuration in the current
        /// data directory. Every call reads it again, which is how the tests pick up edits to
        /// Configuration.
        /// </summary>
        private static CatalogData Catalog()
        {
            var configuration = new ConfigurationService();
            configuration.Load();
            return new CatalogService(configuration).LoadCatalog(Version);
        }

        /// <summary>
        /// This applies without a clean install: progress is ignored, the stop check is always
        /// false and there is no running-app handler.
        /// </summary>
        private static InstallResult Apply(CatalogData catalog, string client, params string[] ids) =>
            new InstallService(catalog).Apply(client, ids, false, p => { }, () => false, false, false, null);

        /// <summary>
        /// Backslashes become the platform separator, so paths written Windows-style also work on
        /// Unix.
        /// </summary>
        private static string InClient(string client, string relative) => Path.Combine(client, relative.Replace('\\', Path.DirectorySeparatorChar));

        private static void Zip(string path, params string[] entriesAndTexts)
        {
            // The file is deleted first because Create mode does not open an existing file, and
            // tests overwrite packages the stub catalog already has.
            File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            // The arguments come in pairs, an entry name followed by its text.
            for (var i = 0; i < entriesAndTexts.Length; i += 2)
                using (var writer = new StreamWriter(zip.CreateEntry(entriesAndTexts[i]).Open()))
                    writer.Write(entriesAndTexts[i + 1]);
        }

        /// <summary>
        /// Rewrites a mod's File attribute by plain string search: it finds Id="modId", then the
        /// next File=", and replaces the value up to the closing quote. For example,
        /// File="crosshair.zip" becomes File="crosshair_v2.zip". This only works when File follows
        /// Id inside that element.
        /// </summary>
        private static void SetFile(string catalogFolder, string modId, string file)
        {
            var configuration = Path.Combine(catalogFolder, "Configuration");
            var text = File.ReadAllText(configuration);
            var at = text.IndexOf("Id=\"" + modId + "\"");
            // Adding 6, the length of File=", puts start on the first character of the value.
            var start = text.IndexOf("File=\"", at) + 6;
            File.WriteAllText(configuration, text.Substring(0, start) + file + text.Substring(text.IndexOf('"', start)));
        }

        // Mods (each "id|file" or "id|file|order", or a whole <Mod> element) in a category of their own, and any
        // other catalog element, added to the catalog.
        private static void AddToCatalog(string catalogFolder, string extra, params string[] mods)
        {
            var configuration = Path.Combine(catalogFolder, "Configuration");
            // A string beginning with < is used as ready XML. Any other string is split on | into
            // an id, a file and an optional install order.
            var xml = string.Concat(mods.Select(mod => mod.StartsWith("<") ? mod : ModElement(mod.Split('|'))));
            // Everything is inserted just before </Catalog>: the extra elements first, then a new
            // category and group holding the mods.
            File.WriteAllText(configuration, File.ReadAllText(configuration).Replace("</Catalog>",
                extra + "<Category Id=\"more\"><Group Id=\"more\">" + xml + "</Group></Category></Catalog>"));
        }

        /// <summary>
        /// For example, "early|early.zip|5" becomes &lt;Mod Id="early" Author="Stub"
        /// File="early.zip" InstallOrder="5"/&gt;.
        /// </summary>
        private static string ModElement(string[] parts) =>
            "<Mod Id=\"" + parts[0] + "\" Author=\"Stub\" File=\"" + parts[1] + "\"" + (parts.Length > 2 ? " InstallOrder=\"" + parts[2] + "\"" : "") + "/>";

        /// <summary>
        /// This builds a one-entry zip in memory. leaveOpen keeps the MemoryStream usable after the
        /// archive is disposed and has written its directory, so ToArray returns a complete
        /// archive.
        /// </summary>
        private static byte[] ZipBytes(string entry, byte[] content)
        {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var stream = zip.CreateEntry(entry).Open())
                stream.Write(content, 0, content.Length);
            return memory.ToArray();
        }

        [Fact]
        public void TwoModsLandInTheVersionFoldersAndTheManifestGivesThemBack()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            var client = data.Client();

            var result = Apply(Catalog(), client, "crosshair", "sounds");

            Assert.Empty(result.Errors);
            Assert.Equal(2, result.Installed);
            Assert.Equal(new[] { "crosshair", "sounds" }, result.InstalledIds.OrderBy(id => id));
            Assert.True(File.Exists(InClient(client, @"res_mods\1.24.0.1\gui\crosshair_stub.xml")));
            Assert.True(File.Exists(InClient(client, @"mods\1.24.0.1\stub.sounds.wotmod")));
            Assert.True(File.Exists(Path.Combine(client, InstallService.ManifestFileName)));
            // The ids read back from the manifest must be exactly the two that were applied.
            Assert.Equal(ManifestSelectionSource.Selections, InstallService.ReadSelectionIds(client, out var ids));
            Assert.Equal(new[] { "crosshair", "sounds" }, ids.OrderBy(id => id));
            Assert.Equal("stub_1.24.0.1#3", InstallService.ReadState(client).Catalog);
        }

        [Fact]
        public void ModWhosePackageChangedIsPlannedAndUpdated()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            var client = data.Client();
            Apply(Catalog(), client, "crosshair", "minimap");
            // New content under a new file name; pointing crosshair at it changes that mod's
            // package.
            Zip(Path.Combine(folder, "crosshair_v2.zip"), "res_mods/version/gui/crosshair_stub.xml", "<crosshair v='2'/>");
            SetFile(folder, "crosshair", "crosshair_v2.zip");
            var catalog = Catalog();

            // The outputs report whether the plan is complete, whether any package is behind and
            // which mods were changed by hand; the second output is unused here.
            var behind = new InstallService(catalog).PlanUpdates(client, out var complete, out _, out var packagesBehind, out var handChanged);
            // Reapplying exactly what is installed reinstalls only the changed mod, so Installed
            // is 1, not 2.
            var result = new InstallService(catalog).Apply(client, InstallService.InstalledSelectionIds(client), false, p => { }, () => false, false, false, null);

            Assert.True(complete && packagesBehind);
            Assert.Equal("crosshair", Assert.Single(behind).Id);
            Assert.Empty(handChanged);
            Assert.Equal(1, result.Installed);
            Assert.Equal("<crosshair v='2'/>", File.ReadAllText(InClient(client, @"res_mods\1.24.0.1\gui\crosshair_stub.xml")));
            // After the update nothing is behind, so the plan is empty.
            Assert.Empty(new InstallService(catalog).PlanUpdates(client));
        }

        [Fact]
        public void UnpickedModGoesButAFileAnotherModOwnsStays()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            var client = data.Client();
            var catalog = Catalog();
            // Keeping only minimap then removes the other two mods, so Removed is 2, while
            // minimap's own file must stay.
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
            StubCatalog.Serve(data);
            var client = data.Client();
            // No mod installed this file, so the clean install (the true argument) must delete it.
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
            StubCatalog.Serve(data);
            var client = data.Client();
            var catalog = Catalog();
            Apply(catalog, client, "crosshair");
            var stop = false;

            // The stop turns on at the first "Installing" report, after the folders have already
            // been emptied, so the previous mods must be restored.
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
            StubCatalog.Serve(data);
            var client = data.Client();
            Apply(Catalog(), client, "crosshair", "sounds");

            InstallService.UninstallAll(client);

            Assert.Empty(Directory.GetFiles(Path.Combine(client, "res_mods"), "*", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(Path.Combine(client, "mods"), "*", SearchOption.AllDirectories));
            // NoManifest shows that the uninstall deleted the manifest as well as the files.
            Assert.Equal(ManifestSelectionSource.NoManifest, InstallService.ReadSelectionIds(client, out _));
        }

        [Fact]
        public void OwnArchiveInTheCustomFolderIsInstalledAndGoesWhenRemoved()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            var client = data.Client();
            var catalog = Catalog();
            // This creates the folder where the user's own archives are picked up.
            InstallService.PrepareCustomModsFolder(client);
            var own = Path.Combine(InstallService.CustomModsPath(client), "mine.zip");
            Zip(own, "res_mods/version/gui/mine.xml", "<mine/>");

            // Installed is 2: crosshair plus the own archive, whose id is CustomIdPrefix followed
            // by the file name.
            var installed = Apply(catalog, client, "crosshair");
            var ids = InstallService.InstalledIds(client);
            // Deleting the archive is what removes its mod on the next Apply with the same catalog
            // list.
            File.Delete(own);
            var removed = Apply(catalog, client, "crosshair");

            Assert.Equal(2, installed.Installed);
            Assert.Contains(InstallService.CustomIdPrefix + "mine.zip", ids);
            Assert.Equal(1, removed.Removed);
            Assert.False(File.Exists(InClient(client, @"res_mods\1.24.0.1\gui\mine.xml")));
        }

        // The update check and the install take one decision on a hand change: kept ("Keep mine") unless asked to restore.
        [Fact]
        public void FileDeletedByHandIsKeptUnlessTheModIsToBeRestored()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            var client = data.Client();
            // The crosshair package now holds two files, so one can be deleted while the other
            // stays.
            Zip(Path.Combine(folder, "crosshair.zip"), "res_mods/version/gui/crosshair_stub.xml", "<a/>", "res_mods/version/gui/crosshair_colors.xml", "<b/>");
            var catalog = Catalog();
            Apply(catalog, client, "crosshair", "minimap");
            var colors = InClient(client, @"res_mods\1.24.0.1\gui\crosshair_colors.xml");
            File.Delete(colors);

            // With no restore ids, the deletion counts as a hand change and not as an update.
            var kept = new InstallService(catalog).PlanUpdates(client, out _, out _, out _, out var handChanged);
            // Listing crosshair in RestoreIds turns the same deletion into a planned update and
            // leaves nothing marked as hand-changed.
            var restore = new InstallService(catalog) { RestoreIds = new HashSet<string> { "crosshair" } }.PlanUpdates(client, out _, out _, out _, out var none);
            // Only crosshair is passed, so minimap is removed (Removed is 1), and with RestoreIds
            // empty crosshair is left as the user changed it.
            var keepMine = new InstallService(catalog) { RestoreIds = new HashSet<string>() }.Apply(client, new[] { "crosshair" }, false, p => { }, () => false, false, false, null);
            var keptOnDisk = File.Exists(colors);
            var restored = new InstallService(catalog) { RestoreIds = new HashSet<string> { "crosshair" } }.Apply(client, new[] { "crosshair" }, false, p => { }, () => false, false, false, null);

            Assert.Empty(kept);
            Assert.Equal("crosshair", Assert.Single(handChanged).Id);
            Assert.Equal("crosshair", Assert.Single(restore).Id);
            Assert.Empty(none);
            Assert.Equal(new[] { 0, 1 }, new[] { keepMine.Installed, keepMine.Removed });
            Assert.False(keptOnDisk);
            Assert.Equal(1, restored.Installed);
            Assert.True(File.Exists(colors));
        }

        [Fact]
        public void PackageFailingItsHashIsReportedAndNothingInstalled()
        {
            using var data = TempDir.AsDataDirectory();
            // The crosshair package is copied under this name unchanged, and the test expects the
            // content check to fail for it.
            var name = "crosshair_0123456789abcdef.zip";
            // The server returns files from data/server by request path, or 404 if a file is
            // missing, and records every request.
            var server = new LocalServer(context =>
            {
                var file = Path.Combine(data.Path, "server", context.Request.Url.AbsolutePath.TrimStart('/'));
                LocalServer.Send(context, File.Exists(file) ? File.ReadAllBytes(file) : new byte[0], File.Exists(file) ? 200 : 404);
            });
            using (server)
            {
                // The catalog is served with this server's prefix, so packages are downloaded over
                // HTTP.
                var folder = StubCatalog.Serve(data, server.Prefix);
                File.Copy(Path.Combine(folder, "crosshair.zip"), Path.Combine(folder, name));
                SetFile(folder, "crosshair", name);
                var client = data.Client();
                var catalog = Catalog();

                var result = Apply(catalog, client, "crosshair");

                Assert.Equal(0, result.Installed);
                Assert.Contains("content check twice", Assert.Single(result.Errors));
                // Two requests for the package: after the first check fails, it is downloaded once
                // more before the install gives up.
                Assert.Equal(2, server.Requests.Count(r => r.Url.AbsolutePath.EndsWith(name)));
                // The file that failed the check is not kept in the cache.
                Assert.False(File.Exists(Path.Combine(catalog.LocalCacheDirectory, name)));
                // Nothing was installed, so no manifest is written.
                Assert.False(File.Exists(Path.Combine(client, InstallService.ManifestFileName)));
            }
        }

        [Fact]
        public void DisabledModIsNotInstalledButStaysPicked()
        {
            using var data = TempDir.AsDataDirectory();
            var configuration = Path.Combine(StubCatalog.Serve(data), "Configuration");
            // Inserting Enabled="false" right after the id disables minimap_zoom.
            File.WriteAllText(configuration, File.ReadAllText(configuration).Replace("<Mod Id=\"minimap_zoom\"", "<Mod Id=\"minimap_zoom\" Enabled=\"false\""));
            var client = data.Client();

            var result = Apply(Catalog(), client, "crosshair", "minimap_zoom");
            InstallService.ReadSelectionIds(client, out var ids);

            Assert.Equal(1, result.Installed);
            Assert.Equal(new[] { "crosshair" }, InstallService.InstalledIds(client));
            // The selection keeps the disabled id even though the installed list does not include
            // it.
            Assert.Contains("minimap_zoom", ids);
        }

        [Fact]
        public void FolderWithoutTheGameIsRefusedUntouched()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            var folder = Directory.CreateDirectory(Path.Combine(data.Path, "not_a_game")).FullName;

            var result = Apply(Catalog(), folder, "crosshair");

            Assert.StartsWith("Not a valid game client", Assert.Single(result.Errors));
            // The folder is still empty, so the check runs before anything is written.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void FontAnInstalledModNeedsIsFoundMissing()
        {
            using var data = TempDir.AsDataDirectory();
            var configuration = Path.Combine(StubCatalog.Serve(data), "Configuration");
            // The crosshair element changes from self-closing to one holding a Font child.
            File.WriteAllText(configuration, File.ReadAllText(configuration).Replace("Preview=\"crosshair.png\"/>",
                "Preview=\"crosshair.png\"><Font File=\"stubsans.ttf\" InstallAs=\"StubSans.ttf\" Name=\"Stub Sans\" SizeKb=\"1\"/></Mod>"));
            var client = data.Client();
            var catalog = Catalog();
            Apply(catalog, client, "crosshair");

            // The test never installs the font, so it is reported missing under its Name.
            Assert.Equal("Stub Sans", Assert.Single(new InstallService(catalog).MissingFonts(client)).Name);
        }

        [Fact]
        public void CleanCamoUpdateIsPatchedFromTheInstalledFileInsteadOfDownloaded()
        {
            using var data = TempDir.AsDataDirectory();
            // The fixed seed makes the 64 KiB first version identical on every run.
            var first = new byte[65536];
            new Random(7).NextBytes(first);
            var tail = System.Text.Encoding.ASCII.GetBytes("second version");
            // Version two keeps the first 60000 bytes and adds a new tail, so most of it can be
            // copied from the installed file.
            var second = first.Take(60000).Concat(tail).ToArray();
            // copy 60000 bytes from offset 0 (0x46: one-byte offset, two-byte length), the new tail, the end mark
            var delta = new byte[] { 0x72, 0x73, 0x02, 0x36, 0x46, 0, 0xEA, 0x60, (byte)tail.Length }.Concat(tail).Concat(new byte[] { 0 }).ToArray();
            // The full packages for both versions and the patch are keyed by the request paths the
            // server receives.
            var files = new Dictionary<string, byte[]>
            {
                ["/camo_hd_v1.wotmod"] = ZipBytes("mods/version/camo.wotmod", first),
                ["/camo_hd_v2.wotmod"] = ZipBytes("mods/version/camo.wotmod", second),
                ["/patches/camo_hd_1_2.zip"] = ZipBytes("mods/version/camo.wotmod.delta", delta)
            };
            using var server = new LocalServer(context =>
            {
                // HEAD returns only the length, a Range request gets 206 with that slice, and any
                // other GET gets the whole body.
                if (!files.TryGetValue(context.Request.Url.AbsolutePath, out var body)) LocalServer.Send(context, new byte[0], 404);
                else if (context.Request.HttpMethod == "HEAD") { context.Response.ContentLength64 = body.Length; context.Response.Close(); }
                else if (context.Request.Headers["Range"] is string range)
                {
                    // "bytes=-N" is the last N bytes, "bytes=S-" and "bytes=S-E" from S on
                    var ends = range.Substring(6).Split('-');
                    // For example, with "bytes=-100" on a 1000-byte body, ends is ["", "100"], so
                    // from is 900 and to is 999.
                    var from = ends[0] == "" ? Math.Max(0, body.Length - int.Parse(ends[1])) : int.Parse(ends[0]);
                    var to = ends[0] == "" || ends[1] == "" ? body.Length - 1 : Math.Min(body.Length - 1, int.Parse(ends[1]));
                    LocalServer.Send(context, body.Skip(from).Take(to - from + 1).ToArray(), 206);
                }
                else LocalServer.Send(context, body);
            });
            // The settings entry is added after the server starts because it needs server.Prefix;
            // the handler reads the dictionary at request time.
            files["/settings"] = System.Text.Encoding.UTF8.GetBytes("{\"latest_version\":2,\"patch\":{\"root\":\"" + server.Prefix
                + "/patches/\",\"file\":\"camo_{}_{}_{}.zip\"},\"versions\":{\"1\":{\"next\":2},\"2\":{\"patch\":\"direct\"}}}");
            var folder = StubCatalog.Serve(data);
            // The camo mod's file is a full URL on this server, not a file in the catalog folder.
            AddToCatalog(folder, "", "camo|" + server.Prefix + "/camo_hd_v1.wotmod");
            var client = data.Client();
            Apply(Catalog(), client, "camo");
            // Pointing camo at v2 turns the next Apply into an update from version 1 to version 2.
            SetFile(folder, "camo", server.Prefix + "/camo_hd_v2.wotmod");
            var configUrl = InstallService.CleanCamoConfigUrl;
            // The static URL is swapped for this test only and restored in finally, so other tests
            // keep the real one.
            InstallService.CleanCamoConfigUrl = server.Prefix + "/settings";
            InstallResult result;
            try { result = Apply(Catalog(), client, "camo"); }
            finally { InstallService.CleanCamoConfigUrl = configUrl; }

            Assert.Empty(result.Errors);
            Assert.Equal(1, result.Installed);
            // The installed file must equal version two byte for byte.
            Assert.Equal(second, File.ReadAllBytes(InClient(client, @"mods\1.24.0.1\camo.wotmod")));
            Assert.Contains(server.Requests, r => r.Url.AbsolutePath == "/patches/camo_hd_1_2.zip" && r.HttpMethod == "GET");
            // v2 must never be fetched whole; any request for it carries a Range header, so the
            // update was built from the patch.
            Assert.DoesNotContain(server.Requests, r => r.Url.AbsolutePath == "/camo_hd_v2.wotmod" && r.Headers["Range"] == null);
            // The patch working folder must be gone afterwards.
            Assert.False(Directory.Exists(Path.Combine(client, ".calvomex_patches")));
        }

        [Fact]
        public void RunningModProgramIsClosedForTheUpdateOnlyWhenTheCallerSaysSo()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            Zip(Path.Combine(folder, "tool.zip"), "mods/version/tool/helper.exe", "v1");
            AddToCatalog(folder, "", "tool|tool.zip");
            var client = data.Client();
            Apply(Catalog(), client, "tool");
            var exe = InClient(client, @"mods\1.24.0.1\tool\helper.exe");
            var unix = Environment.OSVersion.Platform == PlatformID.Unix;
            // This overwrites the installed helper with a system program that keeps running for
            // about a minute, so the file belongs to a live process.
            File.Copy(unix ? "/bin/sleep" : Path.Combine(Environment.SystemDirectory, "ping.exe"), exe, true);
            using var program = Process.Start(new ProcessStartInfo(exe, unix ? "60" : "-n 60 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true });
            Zip(Path.Combine(folder, "tool_v2.zip"), "mods/version/tool/helper.exe", "v2");
            SetFile(folder, "tool", "tool_v2.zip");
            var catalog = Catalog();
            // This records the list of running programs that the callback was shown.
            IList<RunningApps.RunningApp> asked = null;
            try
            {
                // Answering Cancel must cancel the update and leave the program running.
                var refused = new InstallService(catalog).Apply(client, new[] { "tool" }, false, p => { }, () => false, false, false,
                    apps => { asked = apps; return RunningAppChoice.Cancel; });
                var running = !program.HasExited;
                // Answering CloseAndContinue lets the install stop the program and write v2.
                var updated = new InstallService(catalog).Apply(client, new[] { "tool" }, false, p => { }, () => false, false, false,
                    apps => RunningAppChoice.CloseAndContinue);

                Assert.True(refused.Canceled && running);
                Assert.Equal("tool", Assert.Single(asked).ModId);
                Assert.Empty(updated.Errors);
                Assert.Equal("tool", Assert.Single(updated.ClosedForUpdate));
                Assert.True(program.HasExited);
                Assert.Equal("v2", File.ReadAllText(exe));
            }
            finally { if (!program.HasExited) program.Kill(); }
        }

        [Fact]
        public void CanceledCleanInstallPutsBackFilesOutsideTheModFoldersAndTheKeptOriginal()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            Zip(Path.Combine(folder, "lang.zip"), "res/text/lang.txt", "modded");
            // This mod replaces a game file outside the mod folders and keeps the original as
            // lang.txt.orig.
            AddToCatalog(folder, "", "<Mod Id=\"lang\" Author=\"Stub\"><Package File=\"lang.zip\" Preserve=\"res/text/lang.txt\" PreserveAs=\"res/text/lang.txt.orig\"/></Mod>");
            var client = data.Client();
            // This is the game's own file before the mod replaces it.
            var lang = data.File("game/res/text/lang.txt", "original");
            var catalog = Catalog();
            Apply(catalog, client, "lang");
            var rollback = Path.Combine(client, ".calvomex_rollback");

            // The stop fires as soon as the rollback folder exists, after the previous state has
            // been set aside.
            var result = new InstallService(catalog).Apply(client, new[] { "crosshair" }, true, p => { }, () => Directory.Exists(rollback), false, false, null);

            Assert.True(result.Canceled);
            Assert.Equal("modded", File.ReadAllText(lang));
            Assert.Equal("original", File.ReadAllText(lang + ".orig"));
            Assert.Equal(new[] { "lang" }, InstallService.InstalledIds(client));
            // The rollback folder is removed once everything is back in place.
            Assert.False(Directory.Exists(rollback));
        }

        [Fact]
        public void RollbackThatCannotPutAFileBackIsKeptAndNamed()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            Zip(Path.Combine(folder, "extra.zip"), "res/text/extra.txt", "extra");
            AddToCatalog(folder, "", "extra|extra.zip");
            var client = data.Client();
            var catalog = Catalog();
            Apply(catalog, client, "extra");
            var rollback = Path.Combine(client, ".calvomex_rollback");
            var extra = Path.Combine(client, "res", "text", "extra.txt");

            // The stop also puts a folder where the file has to go back.
            var result = new InstallService(catalog).Apply(client, new[] { "crosshair" }, true, p => { },
                () => Directory.Exists(rollback) && Directory.CreateDirectory(extra).Exists, false, false, null);

            // Files that could not be put back are kept in a folder whose name starts with
            // Calvomex_previous_mods_, and the error message names that folder.
            var kept = Assert.Single(Directory.GetDirectories(client, "Calvomex_previous_mods_*"));
            Assert.True(result.Canceled);
            Assert.Contains(kept, Assert.Single(result.Errors));
            // Files from outside the mod folders are kept under "outside", with their path
            // relative to the client.
            Assert.Equal("extra", File.ReadAllText(Path.Combine(kept, "outside", "res", "text", "extra.txt")));
            Assert.False(Directory.Exists(rollback));
        }

        [Fact]
        public void FailedModPutsTheOriginalItSetAsideBack()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            Zip(Path.Combine(folder, "lang.zip"), "res/text/lang.txt", "modded");
            // This file starts with the letters PK but is not a zip, so unpacking the mod's second
            // package fails.
            File.WriteAllText(Path.Combine(folder, "broken.zip"), "PK but no zip");
            AddToCatalog(folder, "", "<Mod Id=\"lang\" Author=\"Stub\"><Package File=\"lang.zip\" Preserve=\"res/text/lang.txt\" PreserveAs=\"res/text/lang.txt.orig\"/><Package File=\"broken.zip\"/></Mod>");
            var client = data.Client();
            var lang = data.File("game/res/text/lang.txt", "original");

            var result = Apply(Catalog(), client, "lang");

            Assert.Equal(0, result.Installed);
            Assert.Single(result.Errors);
            Assert.Equal("original", File.ReadAllText(lang));
            // The set-aside original is moved back rather than left as .orig.
            Assert.False(File.Exists(lang + ".orig"));
        }

        [Fact]
        public void ReplacementOfALibraryWithNoOriginalIsRefusedBeforeTheModIsTouched()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            Zip(Path.Combine(folder, "loader_v1.zip"), "res_mods/version/gui/loader.xml", "<v1/>");
            Zip(Path.Combine(folder, "loader_v2.zip"), "res_mods/version/gui/loader.xml", "<v2/>", "res/loader.dll", "replacement");
            AddToCatalog(folder, "", "loader|loader_v1.zip");
            var client = data.Client();
            Apply(Catalog(), client, "loader");
            // A loader.dll is placed in res after v1 is installed, and the v2 package will want to
            // preserve it.
            data.File("game/res/loader.dll", "not the game's own library");
            var configuration = Path.Combine(folder, "Configuration");
            // v2 adds a replacement res/loader.dll that keeps the present file as loader_orig.dll.
            File.WriteAllText(configuration, File.ReadAllText(configuration).Replace("File=\"loader_v1.zip\"/>",
                "><Package File=\"loader_v2.zip\" Preserve=\"res/loader.dll\" PreserveAs=\"res/loader_orig.dll\"/></Mod>"));

            var result = Apply(Catalog(), client, "loader");

            Assert.Equal(0, result.Installed);
            // The refusal is tagged GAME_LIBRARY, and v1's file and the installed list stay
            // unchanged.
            Assert.StartsWith("GAME_LIBRARY", Assert.Single(result.FailureTags));
            Assert.Equal("<v1/>", File.ReadAllText(InClient(client, @"res_mods\1.24.0.1\gui\loader.xml")));
            Assert.Equal(new[] { "loader" }, InstallService.InstalledIds(client));
        }

        [Fact]
        public void ModStayingUnderAContestedFileARemovedModLaidIsLaidAgain()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            Zip(Path.Combine(folder, "early.zip"), "res_mods/version/gui/shared.xml", "<early/>");
            Zip(Path.Combine(folder, "late.zip"), "res_mods/version/gui/shared.xml", "<late/>");
            // shared.xml is declared contested; early has InstallOrder 5 and late has 9.
            AddToCatalog(folder, "<Contested><Path>res_mods/version/gui/shared.xml</Path></Contested>", "early|early.zip|5", "late|late.zip|9");
            var client = data.Client();
            var catalog = Catalog();
            Apply(catalog, client, "early", "late");

            // Dropping late counts one removal and lays early again, so shared.xml ends up holding
            // early's content.
            var result = Apply(catalog, client, "early");

            Assert.Equal(1, result.Removed);
            Assert.Equal(1, result.Installed);
            Assert.Equal("<early/>", File.ReadAllText(InClient(client, @"res_mods\1.24.0.1\gui\shared.xml")));
        }

        [Fact]
        public void OwnModWhoseFileACatalogModWroteOverIsLaidAgain()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            var client = data.Client();
            InstallService.PrepareCustomModsFolder(client);
            Zip(Path.Combine(InstallService.CustomModsPath(client), "mine.zip"), "res_mods/version/gui/crosshair_stub.xml", "<mine/>");
            // The own archive and crosshair write the same file.
            Apply(Catalog(), client, "crosshair");
            Zip(Path.Combine(folder, "crosshair_v2.zip"), "res_mods/version/gui/crosshair_stub.xml", "<crosshair v='2'/>");
            SetFile(folder, "crosshair", "crosshair_v2.zip");

            // The crosshair update overwrites that file, so the own mod is laid again after it:
            // Installed is 2 and nothing is removed.
            var result = Apply(Catalog(), client, "crosshair");

            Assert.Equal(2, result.Installed);
            Assert.Equal(0, result.Removed);
            Assert.Equal("<mine/>", File.ReadAllText(InClient(client, @"res_mods\1.24.0.1\gui\crosshair_stub.xml")));
        }

        [Fact]
        public void DiffRemovingACommentLineIsAppliedToTheClientFile()
        {
            using var data = TempDir.AsDataDirectory();
            var folder = StubCatalog.Serve(data);
            // This unified diff replaces the line "-- old" with "-- new". The removed line gets a
            // - prefix in front of its own dashes, which is why it reads "--- old" like a header.
            File.WriteAllText(Path.Combine(folder, "fix.diff"), "--- a/x.lua\n+++ b/x.lua\n@@ -1,3 +1,3 @@\n a\n--- old\n+-- new\n b\n");
            // An ApplyDiff action patches an existing client file instead of unpacking a package.
            AddToCatalog(folder, "", "<Mod Id=\"luafix\" Author=\"Stub\"><Action Type=\"ApplyDiff\" Target=\"res/scripts/x.lua\" Diff=\"fix.diff\"/></Mod>");
            var client = data.Client();
            data.File("game/res/scripts/x.lua", "a\n-- old\nb\n");

            var result = Apply(Catalog(), client, "luafix");

            Assert.Empty(result.Errors);
            Assert.Equal("a\n-- new\nb\n", File.ReadAllText(InClient(client, @"res\scripts\x.lua")));
        }

        [Fact]
        public void SevenZipThatUnpacksWholeTheSecondTimeIsPutDownToTheComputer()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            var client = data.Client();
            var catalog = Catalog();
            var failed = false;

            // The first unpack fails on its entry; the same unchanged file then unpacks whole.
            var result = new InstallService(catalog).Apply(client, new[] { "sounds" }, false,
                p => { if (p.Total > 0 && !failed) { failed = true; throw new IOException("data changed in memory"); } }, () => false, false, false, null);

            Assert.Equal(0, result.Installed);
            // The failure is tagged UNSTABLE_PC, and the downloaded archive stays in the cache.
            Assert.Equal("UNSTABLE_PC", Assert.Single(result.FailureTags));
            Assert.True(File.Exists(Path.Combine(catalog.LocalCacheDirectory, "sounds.7z")));
        }

        [Fact]
        public void ClientWhoseVersionCannotBeReadIsRefused()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            // The folder holds only an empty exe, so the game version cannot be read from it.
            data.File("game/WorldOfTanks.exe", "");
            var client = Path.Combine(data.Path, "game");

            var result = Apply(Catalog(), client, "crosshair");

            Assert.StartsWith("The game version could not be read in this folder: " + client, Assert.Single(result.Errors));
        }

        [Fact]
        public void ManifestThatCannotBeSavedIsReported()
        {
            using var data = TempDir.AsDataDirectory();
            StubCatalog.Serve(data);
            var client = data.Client();
            // A directory with the manifest's name makes writing the manifest fail.
            Directory.CreateDirectory(Path.Combine(client, InstallService.ManifestFileName));

            var result = Apply(Catalog(), client, "crosshair");

            // The mod itself still counts as installed despite the save error.
            Assert.Equal(1, result.Installed);
            Assert.StartsWith("The list of installed mods could not be saved", Assert.Single(result.Errors));
        }

        [Fact]
        public void ChosenClientFolderIsRecognizedWithItsVersion()
        {
            using var data = new TempDir();
            var client = data.Client();
            // The region is read from the game id in game_info.xml.
            data.File("game/game_info.xml", "<protocol><game><id>WOT.EU.PRODUCTION</id></game></protocol>");

            var found = GameClientService.FromFolder(client);
            // A folder inside the client resolves up to the client itself.
            var fromInside = GameClientService.FromFolder(Directory.CreateDirectory(Path.Combine(client, "res_mods")).FullName);

            Assert.Equal(client, found.Path);
            Assert.Equal(Version, found.Version);
            Assert.Equal("EU", found.Region);
            Assert.Equal("Manual", found.Source);
            Assert.Equal(client, fromInside.Path);
            // The parent of the client folder is not recognized as a client.
            Assert.Null(GameClientService.FromFolder(data.Path));
        }

        [Fact]
        public void VersionFolderAheadOfTheGameIsPassedOver()
        {
            using var data = new TempDir();
            var client = data.Client();
            Directory.CreateDirectory(Path.Combine(client, "res_mods", "1.23.0.0"));
            Directory.CreateDirectory(Path.Combine(client, "mods", "1.25.0.0"));

            Assert.Equal("1.23.0.0", GameClientService.ModsVersion(client));
        }
    }
}

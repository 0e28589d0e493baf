/*
 * Tests for loading the catalog, from a local stub folder or from a LocalServer that serves that
 * folder with ETags, plus downloads that resume with Range and downloads rejected for a wrong
 * size. Each test works in a temporary folder. PointAt writes a root.xml and a brand override so
 * that CatalogService finds the catalog at the chosen address. The collection attribute puts the
 * tests that share the data folder into one xunit collection, so they do not run in parallel.
 */
using System.Net;
using System.Security.Cryptography;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Tests
{
    [Collection("data folder")]
    public class CatalogTests
    {
        // stubs/catalog, found upwards from the test's output folder.
        private static readonly string Stub = StubCatalog.Folder;

        // WPF's Application registers the pack: scheme at start; LocalizationService's English source needs it.
        static CatalogTests()
        {
            // The pack scheme is registered only if nothing has registered it yet, since
            // registering the same scheme twice would fail.
            if (!UriParser.IsKnownScheme("pack")) UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
        }

        // root.xml as the stub has it, with its address replaced, named in brand.override.xml the way App reads it.
        private static void PointAt(TempDir data, string address)
        {
            var root = data.File("server/root.xml", File.ReadAllText(Path.Combine(Stub, "root.xml")).Replace("http://127.0.0.1:8080", address));
            // For an http address the override names the served root.xml by URL; for a folder it
            // names the local root.xml copy by path.
            Brand.LoadOverrides(data.File("brand.override.xml", "<BrandOverride><RootConfigUrl>" + (address.StartsWith("http") ? address + "/root.xml" : root) + "</RootConfigUrl></BrandOverride>"));
        }

        private static CatalogData Load(string clientVersion)
        {
            var configuration = new ConfigurationService();
            configuration.Load();
            return new CatalogService(configuration).LoadCatalog(clientVersion);
        }

        [Fact]
        public void LocalCatalogIsReadForTheClientsGameVersion()
        {
            using var data = TempDir.AsDataDirectory();
            PointAt(data, Stub);

            var current = Load("1.24.0.1");
            var older = Load("1.23.0.0");

            Assert.Equal("stub_1.24.0.1#3", current.ContentVersion);
            Assert.Equal(new[] { "crosshair", "minimap", "minimap_zoom", "sounds" },
                current.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).Select(m => m.Id));
            Assert.Equal("Prosty celownik", CatalogData.PickLoc(current.Categories[0].Groups[0].Mods[0].Locs, "pl-PL").Name);
            Assert.Equal("Minimap zoom added.", current.Updates.Single().Items.Single());
            Assert.Equal("minimap_zoom", current.Conflicts.Single().Drop);
            Assert.Equal(new[] { "crosshair", "minimap" }, current.Setups.Single().ModIds);
            Assert.Equal("1.23.0.0", older.GameVersion);
            Assert.Equal("stub_1.23.0.0#1", older.ContentVersion);
            Assert.Equal("1.24.0.1", older.NewerGameVersion);
        }

        /// <summary>
        /// The ETag is the quoted Base64 of the body's MD5, so the same bytes always give the same
        /// tag.
        /// </summary>
        private static string Tag(byte[] body) => "\"" + Convert.ToBase64String(MD5.Create().ComputeHash(body)) + "\"";

        [Fact]
        public void ServedCatalogIsRevalidatedAndKeptForOffline()
        {
            using var data = TempDir.AsDataDirectory();
            LocalServer server = null;
            server = new LocalServer(context =>
            {
                var file = Path.Combine(Stub, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (!File.Exists(file)) { LocalServer.Send(context, new byte[0], 404); return; }
                var body = File.ReadAllBytes(file);
                // root.xml is rewritten to point at this server before its tag is computed, so the
                // tag matches the bytes that were actually sent.
                if (file.EndsWith("root.xml")) body = System.Text.Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("http://127.0.0.1:8080", server.Prefix));
                bool unchanged = context.Request.Headers["If-None-Match"] == Tag(body);
                context.Response.Headers[HttpResponseHeader.ETag] = Tag(body);
                // A matching If-None-Match gets an empty 304 response, which the second load must
                // treat as "keep the copy you have".
                LocalServer.Send(context, unchanged ? new byte[0] : body, unchanged ? 304 : 200);
            });
            using (server)
            {
                PointAt(data, server.Prefix);

                var first = Load(null);
                int firstRequests = server.Requests.Count;
                var second = Load(null);

                Assert.Equal("1.24.0.1", first.GameVersion);
                Assert.False(second.Offline || second.ServerCopyStale);
                Assert.Equal(first.ContentStamp, second.ContentStamp);
                // Only the requests made after the first load are searched, so this proves the
                // second load sent the tag it had kept.
                var configuration = server.Requests.Skip(firstRequests).Single(r => r.Url.AbsolutePath == "/1.24.0.1/Configuration");
                Assert.Equal(Tag(File.ReadAllBytes(Path.Combine(Stub, "1.24.0.1", "Configuration"))), configuration.Headers["If-None-Match"]);

                server.Dispose();
                // With the server gone, the load must come from the kept copy, flagged Offline,
                // with the same content stamp.
                var offline = Load("1.24.0.1");
                Assert.True(offline.Offline);
                Assert.Equal(first.ContentStamp, offline.ContentStamp);
            }
        }

        [Fact]
        public void GroupWithoutAnIdIsReadWithItsMods()
        {
            using var data = TempDir.AsDataDirectory();
            var configuration = Path.Combine(StubCatalog.Serve(data), "Configuration");
            // The minimap group loses its Id, to show that a group is still read along with its
            // mods when the attribute is missing.
            File.WriteAllText(configuration, File.ReadAllText(configuration).Replace("<Group Id=\"minimap\">", "<Group>"));

            var group = Load("1.24.0.1").Categories[0].Groups[1];

            Assert.Null(group.Id);
            Assert.Equal(new[] { "minimap", "minimap_zoom" }, group.Mods.Select(m => m.Id));
        }

        [Fact]
        public void ConflictRuleFiresOnlyOnItsPair()
        {
            using var data = TempDir.AsDataDirectory();
            PointAt(data, Stub);

            var rule = Load("1.24.0.1").Conflicts.Single();

            Assert.True(Expression.Eval(rule.Condition, new HashSet<string> { "minimap", "minimap_zoom" }));
            Assert.False(Expression.Eval(rule.Condition, new HashSet<string> { "minimap", "crosshair" }));
        }

        [Fact]
        public void CutDownloadGoesOnWithRange()
        {
            using var dir = new TempDir();
            // The fixed seed makes the 40000 random bytes the same on every run.
            var package = new byte[40000];
            new Random(7).NextBytes(package);
            using var server = new LocalServer(context =>
            {
                if (context.Request.Headers["Range"] == null)
                {
                    context.Response.ContentLength64 = package.Length;
                    // The first request announces the full length, sends only the first half and
                    // aborts, so the downloader sees a cut transfer.
                    context.Response.OutputStream.Write(package, 0, 20000);
                    context.Response.Abort();
                    return;
                }
                // Any request carrying Range gets the second half as a 206 response with a
                // matching Content-Range.
                context.Response.Headers["Content-Range"] = "bytes 20000-39999/40000";
                LocalServer.Send(context, package.Skip(20000).ToArray(), 206);
            });
            var target = Path.Combine(dir.Path, "big.zip");

            Downloader.DownloadFile(server.Prefix + "/big.zip", target, "big.zip", null, null, package.Length);

            Assert.Equal(package, File.ReadAllBytes(target));
            Assert.Equal("bytes=20000-", server.Requests.Last().Headers["Range"]);
        }

        [Fact]
        public void PackageOfTheWrongSizeIsRefused()
        {
            using var dir = new TempDir();
            var zip = File.ReadAllBytes(Path.Combine(Stub, "1.24.0.1", "crosshair.zip"));
            using var server = new LocalServer(context => LocalServer.Send(context, zip));
            var target = Path.Combine(dir.Path, "crosshair.zip");

            Assert.Throws<PackageSizeMismatchException>(() =>
                Downloader.DownloadFile(server.Prefix + "/crosshair.zip", target, "crosshair.zip", null, null, 64 * 1024));
            // The refused download must leave no file, not even a partial one, in the target
            // folder.
            Assert.Empty(Directory.GetFiles(dir.Path));
        }
    }
}

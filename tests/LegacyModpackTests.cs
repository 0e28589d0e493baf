/*
 * Tests finding an installation left by the classic Inno Setup modpack and taking over its
 * downloads. ClassicInstall writes the uninstall entry with the game folder and the
 * comma-separated component list. Catalog builds a small catalog whose Legacy values match those
 * components. Detect maps the components back to catalog ids, and ImportClassicDownloads copies
 * zips from the game's download folder into the catalog cache. The registry entry is deleted in
 * finally because it lives outside the temporary folder.
 */
using System.IO.Compression;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Microsoft.Win32;

namespace Calvomex.ModManager.Tests
{
    /// <summary>A classic installation as its Inno Setup installer leaves it: an uninstall entry naming the game folder and the components picked.</summary>
    [Collection("data folder")]
    public class LegacyModpackTests
    {
        /// <summary>
        /// This is the "_is1" uninstall key under the legacy app id; the tests write it under the
        /// current user.
        /// </summary>
        private const string Entry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Brand.LegacyModpackAppId + "_is1";

        /// <summary>
        /// Legacy holds the component name the classic installer recorded, and a backslash marks a
        /// child component (xvm\sight). File is the download name that imports are matched against.
        /// Source and LocalCacheDirectory both point at the cache folder, so imported zips land
        /// there.
        /// </summary>
        private static CatalogData Catalog(string cache)
        {
            var xvm = new CatalogMod { Id = "xvm", Legacy = "xvm", File = "xvm_1a2b3c4d.zip" };
            xvm.Children.Add(new CatalogMod { Id = "xvm_sight", Legacy = @"xvm\sight", File = "sight.zip" });
            var group = new CatalogGroup();
            group.Mods.Add(xvm);
            group.Mods.Add(new CatalogMod { Id = "zoom", Legacy = "sniper_zoom", File = "zoom.zip" });
            var category = new CatalogCategory();
            category.Groups.Add(group);
            var catalog = new CatalogData { Source = cache, LocalCacheDirectory = cache };
            catalog.Categories.Add(category);
            return catalog;
        }

        /// <summary>
        /// An empty game client exe must exist, or Detect rejects the entry. InstallLocation keeps
        /// the trailing backslash, but Detect hands back the path without it, as the first test
        /// asserts.
        /// </summary>
        private static string ClassicInstall(TempDir dir, string components)
        {
            var game = Path.Combine(dir.Path, "World_of_Tanks");
            dir.File("World_of_Tanks/" + Brand.GameClientExe, "");
            using var key = Registry.CurrentUser.CreateSubKey(Entry);
            key.SetValue("InstallLocation", game + "\\");
            key.SetValue("Inno Setup: Selected Components", components);
            key.Flush();
            return game;
        }

        /// <summary>
        /// Writes a readable one-entry zip, so the import sees a whole archive.
        /// </summary>
        private static void Zip(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry("mods/readme.txt").Open());
            writer.Write("mod");
        }

        [Fact]
        public void ClassicInstallIsFoundWithItsModsAndDownloads()
        {
            using var dir = new TempDir();
            // old_icons matches no Legacy value, so only three ids come back, in catalog order.
            var game = ClassicInstall(dir, @"xvm,xvm\sight,sniper_zoom,old_icons");
            try
            {
                var catalog = Catalog(Path.Combine(dir.Path, "cache"));
                var legacy = LegacyModpackService.Detect(catalog);
                Assert.Equal(game, legacy.GamePath);
                Assert.Equal(new[] { "xvm", "xvm_sight", "zoom" }, legacy.CatalogIds);

                Zip(Path.Combine(game, "Calvomex_Modpack_Downloads", "xvm_1a2b3c4d.zip"));
                var imported = LegacyModpackService.ImportClassicDownloads(catalog, legacy.GamePath);
                // Packages counts the archives taken over, and the zip appears in the cache under
                // its own name.
                Assert.Equal(1, imported.Packages);
                Assert.True(File.Exists(Path.Combine(dir.Path, "cache", "xvm_1a2b3c4d.zip")));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Entry, false); }
        }

        [Fact]
        public void AClassicEntryWhoseGameIsGoneIsNotOffered()
        {
            using var dir = new TempDir();
            var game = ClassicInstall(dir, "xvm");
            try
            {
                File.Delete(Path.Combine(game, Brand.GameClientExe));
                Assert.Null(LegacyModpackService.Detect(Catalog(dir.Path)));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Entry, false); }
        }

        [Fact]
        public void OnlyWholeDownloadsNotYetCachedAreTakenOver()
        {
            using var dir = new TempDir();
            var game = Path.Combine(dir.Path, "World_of_Tanks");
            var downloads = Path.Combine(game, "Calvomex_Modpack_Downloads");
            var catalog = Catalog(Path.Combine(dir.Path, "cache"));
            Zip(Path.Combine(downloads, "xvm_1a2b3c4d.zip"));
            Zip(Path.Combine(dir.Path, "cache", "xvm_1a2b3c4d.zip"));
            // This text file carries a catalog file name but is not a readable zip.
            dir.File("World_of_Tanks/Calvomex_Modpack_Downloads/zoom.zip", "PK cut short");
            Zip(Path.Combine(downloads, "unknown.zip"));

            // Nothing is imported: xvm is already cached, zoom.zip is not a whole archive, and
            // unknown.zip names no catalog file.
            Assert.True(LegacyModpackService.ImportClassicDownloads(catalog, game).IsEmpty);
            Assert.False(File.Exists(Path.Combine(dir.Path, "cache", "zoom.zip")));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvomex.ModManager.Services.Catalog;
using Microsoft.Win32;
using SharpCompress.Archives;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// The classic (Inno Setup) modpack installer on this computer: the game folder its uninstall
    /// entry names, the components it last installed, and the packages it downloaded. Its
    /// components map to catalog mods through their <c>Legacy</c> name.
    /// </summary>
    public static class LegacyModpackService
    {
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string UninstallPath32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>Where the classic installer keeps the packages it downloaded, in the game folder.</summary>
        private const string DownloadsDirName = "Calvomex_Modpack_Downloads";

        /// <summary>
        /// The classic installation, read only: null when there is none or its folder holds no game
        /// client any more. Its components without a catalog mod are logged and left out.
        /// </summary>
        public static LegacyModpackInfo Detect(CatalogData catalog)
        {
            var entries = new[]
            {
                new { Hive = Registry.LocalMachine, Path = UninstallPath },
                new { Hive = Registry.LocalMachine, Path = UninstallPath32 },
                new { Hive = Registry.CurrentUser, Path = UninstallPath }
            };
            foreach (var entry in entries)
            {
                try
                {
                    // Inno Setup names the uninstall entry after the AppId with "_is1" appended.
                    using (var key = entry.Hive.OpenSubKey(entry.Path + Brand.LegacyModpackAppId + "_is1"))
                    {
                        var gamePath = (key?.GetValue("InstallLocation") as string ?? key?.GetValue("Inno Setup: App Path") as string)?.Trim().TrimEnd('\\');
                        if (string.IsNullOrEmpty(gamePath) || !File.Exists(Path.Combine(gamePath, Brand.GameClientExe)))
                            continue;
                        var selection = Match(catalog, key.GetValue("Inno Setup: Selected Components") as string);
                        Logger.Info("Classic modpack found in " + gamePath + ": " + selection.Ids.Count + " mods"
                            + (selection.Unmatched.Count == 0 ? string.Empty : ", not in the catalog: " + string.Join(", ", selection.Unmatched)));
                        return new LegacyModpackInfo { GamePath = gamePath, CatalogIds = selection.Ids };
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not read the classic modpack entry in " + entry.Hive.Name, ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the packages the classic installer downloaded into the app's package cache, so
        /// the first install does not download them again. A download is taken when a catalog
        /// package has its file name and it opens as an archive; a package already cached stays.
        /// </summary>
        public static LegacyImportResult ImportClassicDownloads(CatalogData catalog, string gamePath)
        {
            var result = new LegacyImportResult();
            try
            {
                var folder = Path.Combine(gamePath, DownloadsDirName);
                if (catalog == null || !Directory.Exists(folder))
                    return result;
                var packages = catalog.Implicit.Concat(AllMods(catalog).SelectMany(mod => mod.AllPackages()))
                    .Where(package => !string.IsNullOrEmpty(package.File) && !Path.IsPathRooted(package.File)
                                      && !package.File.StartsWith("http", StringComparison.OrdinalIgnoreCase));
                foreach (var package in packages)
                {
                    var source = Path.Combine(folder, Path.GetFileName(package.File));
                    var target = InstallService.CachePackagePath(catalog, package);
                    if (!File.Exists(source) || File.Exists(target) || !Opens(source))
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Through a temporary name, so a copy cut short is never taken for a cached package.
                    File.Copy(source, target + ".tmp", true);
                    File.Move(target + ".tmp", target);
                    result.Packages++;
                    result.PackageBytes += new FileInfo(target).Length;
                }
                Logger.Info("Classic downloads taken over: " + result.Packages + " packages, " + Downloader.FormatSize(result.PackageBytes));
            }
            catch (Exception ex)
            {
                Logger.Warn("Classic downloads could not be taken over", ex);
            }
            return result;
        }

        /// <summary>The catalog mods for a comma-separated Inno Setup component list.</summary>
        private static SelectionFileResult Match(CatalogData catalog, string components)
        {
            var result = new SelectionFileResult { Recognized = components != null };
            var byLegacy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in AllMods(catalog).Where(mod => !string.IsNullOrEmpty(mod.Legacy)))
                if (!byLegacy.ContainsKey(mod.Legacy))
                    byLegacy[mod.Legacy] = mod.Id;
            foreach (var name in (components ?? string.Empty).Split(',').Select(name => name.Trim()).Where(name => name.Length > 0))
            {
                if (!byLegacy.TryGetValue(name, out var id))
                    result.Unmatched.Add(name);
                else if (!result.Ids.Contains(id))
                    result.Ids.Add(id);
            }
            return result;
        }

        private static IEnumerable<CatalogMod> AllMods(CatalogData catalog)
        {
            return catalog == null ? Enumerable.Empty<CatalogMod>()
                : catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).SelectMany(CatalogService.FlattenMods);
        }

        /// <summary>A download cut short has no readable entry list.</summary>
        private static bool Opens(string path)
        {
            try
            {
                using (var archive = ArchiveFactory.Open(path))
                    return archive.Entries.Any();
            }
            catch
            {
                return false;
            }
        }
    }
}

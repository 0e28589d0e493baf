/*
 * Finds files under the client's mod roots that no manifest entry lists, works out where a catalog
 * package sits in the local cache, and decides which active mods need installing again.
 * PlanUpdates gathers installed and selected ids and the manifest, flattens the catalog, and
 * passes each eligible mod to InstallReason in install order; a non-null reason marks the mod as
 * behind. InstallReason tests its conditions in a fixed order and reports the first one that
 * matches. On any exception, both public scans log a warning and return an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// Files in the client that no manifest entry claims.
        ///
        /// Only the resource mods root is walked, plus the mods root where the layout has one.
        ///
        /// Skipped:
        ///   configs\      - the player's settings.
        ///   readme.txt
        ///   res_map.json  - under gui\unbound\.
        /// </summary>
        public static List<string> ForeignFiles(string clientPath)
        {
            try
            {
                // Paths from every manifest entry are pooled and matched case-insensitively, so a
                // file claimed by any mod is never reported.
                var claimed = new HashSet<string>(LoadManifest(clientPath).Values.SelectMany(e =>
                    e.Files), StringComparer.OrdinalIgnoreCase);

                var version = DetectVersionFolder(clientPath);
                var roots = new List<string> { Brand.ResModsRoot(version) };
                if (Brand.HasModsDir) roots.Add(Brand.ModsRoot(version));
                var found = new List<string>();
                foreach (var root in roots)
                {
                    var full = Path.Combine(clientPath, root);
                    if (!Directory.Exists(full)) continue;
                    // These skip paths are built from the root and compared with rel, which is
                    // relative to clientPath.
                    var keepConfigs = root + "\\configs\\";
                    var keepReadme  = root + "\\readme.txt";
                    var keepResMap  = root + "\\gui\\unbound\\res_map.json";
                    foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                    {
                        // For example, clientPath C:\Game and file C:\Game\res_mods\x.pkg give
                        // res_mods\x.pkg, the client-relative form that claimed is checked
                        // against.
                        var rel = file.Substring(clientPath.Length).TrimStart('\\', '/');
                        // configs\ is a prefix test, so everything beneath it is skipped;
                        // readme.txt and res_map.json must match exactly.
                        if (rel.StartsWith(keepConfigs, StringComparison.OrdinalIgnoreCase)) continue;
                        if (rel.Equals(keepReadme, StringComparison.OrdinalIgnoreCase)) continue;
                        if (rel.Equals(keepResMap, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!claimed.Contains(rel)) found.Add(rel);
                    }
                }
                // Sorting makes the result independent of directory enumeration order.
                found.Sort(StringComparer.OrdinalIgnoreCase);
                return found;
            }
            catch (Exception ex)
            {
                // A failed scan returns an empty list, so callers see it the same as finding no
                // foreign files.
                Logger.Warn("Foreign file scan failed for " + clientPath, ex);
                return new List<string>();
            }
        }

        public static string CachePackagePath(CatalogData catalog, CatalogMod mod)
        {
            // A mod's download comes from the first of its packages.
            return CachePackagePath(catalog, mod?.AllPackages().FirstOrDefault());
        }

        public static string CachePackagePath(CatalogData catalog, CatalogPackage package)
        {
            // There is no cache path without a package file name and a cache directory.
            if (string.IsNullOrEmpty(package?.File) || string.IsNullOrEmpty(catalog?.LocalCacheDirectory))
                return null;

            if (IsHttp(package.File))
            {
                // Downloads are cached under a short name derived from their url.
                string name;
                using (var md5 = MD5.Create())
                {
                    // The name is the first 12 hex characters of the MD5 of the UTF-8 url,
                    // lowercased, so the same url always maps to the same file under External.
                    name = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(package.File)))
                        .Replace("-", "").Substring(0, 12).ToLowerInvariant();
                }
                return Path.Combine(catalog.LocalCacheDirectory, "External", name + UrlExtension(package.File));
            }

            // A rooted local path is not mapped into the cache.
            if (Path.IsPathRooted(package.File)) return null;

            var cacheRoot = Path.GetFullPath(catalog.LocalCacheDirectory);
            // GetFullPath collapses any .. segments after forward slashes are turned into
            // backslashes.
            var fullPath = Path.GetFullPath(Path.Combine(cacheRoot, package.File.Replace('/', '\\')));
            var rootPrefix = cacheRoot.TrimEnd('\\', '/') + "\\";
            // For example, cache root C:\cache and file ..\other.zip resolve to C:\other.zip,
            // which fails the prefix test and gives null; the trailing backslash also stops
            // C:\cache2 from matching.
            if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) return null;

            return fullPath;
        }

        private static string InstallReason(
            CatalogMod mod,
            IDictionary<string, ManifestEntry> manifest,
            ISet<string> selectedIds,
            string clientPath,
            bool cleanInstall,
            bool forceReinstall,
            bool manifestStale,
            ISet<string> changedActionTargets,
            ISet<string> changedPatchPaths,
            IDictionary<string, int> relaidPaths)
        {
            // A null result means the mod is up to date; the three flags take precedence over
            // every other check.
            if (cleanInstall)       return "clean install";
            if (forceReinstall)     return "reinstall requested";
            if (manifestStale)      return "client version changed";

            // This runs before the manifest lookup, so a mod whose action target was rebuilt gets
            // this reason even when it has no manifest entry.
            if (mod.Actions.Any(action => changedActionTargets.Contains(action.TargetKey()))) return "a patched file it contributes to was rebuilt";

            if (!manifest.TryGetValue(mod.Id, out var entry)) return "not in the manifest";

            if (changedPatchPaths.Count > 0)
            {
                // Manifest files are compared with backslashes turned into forward slashes, the
                // form used in changedPatchPaths.
                var path = entry.Files.FirstOrDefault(file =>
                    changedPatchPaths.Contains(file.Replace('\\', '/')));
                if (path != null) return "it ships " + path + ", whose patch set changed";
            }

            if (relaidPaths.Count > 0)
            {
                // Only a path laid down again at an order below this mod's InstallOrder counts,
                // since this mod's copy then has to be written after it.
                var path = entry.Files.FirstOrDefault(file =>
                    relaidPaths.TryGetValue(NormalizeOwnedPath(file), out var order) &&
                    order < mod.InstallOrder);
                if (path != null)
                    return "it owns " + path + ", laid down again by a mod ahead of it";
            }

            // The fingerprint depends on selectedIds, so a change in selection can change it and
            // trigger a reinstall.
            var package = mod.InstallFingerprint(selectedIds);
            if (entry.Package != package)
                return "package changed: manifest has " + Shorten(entry.Package) + ", catalog offers " +
                       Shorten(package);

            // Each owned file and kept file is checked for existence in the client.
            var missing = entry.Files.FirstOrDefault(file =>
                !File.Exists(Path.Combine(clientPath, file)));
            if (missing != null) return "file missing from the client: " + missing;
            var missingKeep = entry.Keeps.FirstOrDefault(keep =>
                !File.Exists(Path.Combine(clientPath, keep.Path)));
            if (missingKeep != null) return "kept file missing from the client: " + missingKeep.Path;

            return null;
        }

        private static string Shorten(string value)
        {
            if (string.IsNullOrEmpty(value)) return "(none)";
            // A value longer than 70 characters keeps its last 67 behind "...", giving 70 in all;
            // a 100-character value keeps characters 33 to 99.
            return value.Length <= 70 ? value : "..." + value.Substring(value.Length - 67);
        }

        /// <summary>
        /// Installed or selected mods that the catalog would install again, in install order.
        /// </summary>
        public List<CatalogMod> PlanUpdates(string clientPath)
        {
            var behind = new List<CatalogMod>();
            // A missing client folder means nothing can be behind.
            if (string.IsNullOrEmpty(clientPath) || !Directory.Exists(clientPath)) return behind;

            try
            {
                var installed = InstalledIds(clientPath);
                if (installed.Count == 0) return behind;

                var installedIds = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase);
                var selectedIds = new HashSet<string>(InstalledSelectionIds(clientPath), StringComparer.OrdinalIgnoreCase);
                var manifest = LoadManifest(clientPath);
                if (manifest.Count == 0) return behind;

                var allMods = _catalog.Categories
                    .SelectMany(c => c.Groups)
                    .SelectMany(g => g.Mods)
                    .SelectMany(m => FlattenCatalogMod(m))
                    .ToList();

                // A mod is active if it is installed or if a selected mod lies beneath it in the
                // catalog.
                var activeIds = new HashSet<string>(installedIds, StringComparer.OrdinalIgnoreCase);
                foreach (var mod in allMods.Where(m => HasSelectedDescendant(m, selectedIds)))
                    activeIds.Add(mod.Id);

                var noChanges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var blockedIds = BlockedIds();
                var noRelaid = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                // Blocked mods and mods with neither packages nor actions are skipped, and
                // ordering by InstallOrder gives the result in install order.
                foreach (var mod in allMods
                    .Where(m => activeIds.Contains(m.Id) && !blockedIds.Contains(m.Id) &&
                                (m.AllPackages().Any() || m.Actions.Count > 0))
                    .OrderBy(m => m.InstallOrder))
                {
                    // With every flag false and empty change sets, only a missing manifest entry,
                    // a changed package fingerprint or a missing file or kept file can mark a mod
                    // as behind.
                    if (InstallReason(mod, manifest, selectedIds, clientPath, false, false, false,
                            noChanges, noChanges, noRelaid) != null)
                        behind.Add(mod);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here, and a partial result is dropped in favour of an
                // empty list.
                Logger.Warn("Could not work out which mods are behind: " + ex.Message);
                return new List<CatalogMod>();
            }

            return behind;
        }
    }
}

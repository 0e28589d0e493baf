/*
 * Prepares and finishes the install passes that go beyond unpacking packages. It widens a
 * selection to the active mods whose actions hit the same targets, sets client originals aside
 * before a package and moves them back afterwards, runs the catalog action phase and folds its
 * outcome into the per-mod manifest, and checks every package and action input before anything is
 * installed. It also finds user-supplied custom mods in a folder inside the client and drops
 * manifest entries for ones that were deleted. Preflight and the action phase both read action
 * inputs through CatalogAsset, so a file fetched in preflight is the one the action phase uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        // Expands an action-only selection with whatever owns the same region. An active mod
        // nobody chose is pulled into this install but is not a pick, so it is neither sticky nor
        // reinstalled on its own - it just has to be back on disk for the merge to mean anything.
        // Anything it owned that was not chosen stays reverted, which is what a checkbox means.
        //
        // Iterated to a fixpoint because the peer's own region can be held by something else.
        // The pulled-in mods are ordered by their install order, so a peer that overlaps a mod is
        // merged in the same sequence the install itself uses.
        private static List<CatalogMod> ExpandToActionPeers(List<CatalogMod> active, List<CatalogMod> toInstall)
        {
            // The mods being installed start out chosen. Ids are compared ignoring case
            // throughout.
            var chosen = new HashSet<string>(toInstall.Select(mod => mod.Id), StringComparer.OrdinalIgnoreCase);
            // If no active mod declares actions, there is nothing to pull in, and the caller's own
            // list comes back unchanged.
            if (!active.Any(mod => mod.Actions.Count > 0))
                return toInstall;

            while (true)
            {
                // Rebuilt on every pass from the active mods chosen so far plus the install list,
                // so a mod pulled in adds its own targets. Example: A is chosen and targets X;
                // active B targets X and Y; active C targets Y. Pass 1 pulls B, pass 2 sees Y and
                // pulls C, and pass 3 pulls nothing and stops.
                var keys = new HashSet<string>(active
                    .Where(mod => chosen.Contains(mod.Id))
                    .Concat(toInstall)
                    .SelectMany(mod => mod.Actions.Select(action => action.TargetKey())),
                    StringComparer.OrdinalIgnoreCase);
                if (keys.Count == 0)
                    break;

                // Only mods not yet chosen can be pulled, so each pass either grows the chosen set
                // or ends the loop. Because the active list is finite, the loop always ends.
                var pulled = active.Where(mod => !chosen.Contains(mod.Id)
                    && mod.Actions.Any(action => keys.Contains(action.TargetKey()))).ToList();
                if (pulled.Count == 0)
                    break;

                foreach (var mod in pulled)
                    chosen.Add(mod.Id);
            }

            // New mods keep their given order and come first. Every chosen active mod follows in
            // install order, including active mods the caller picked. Filtering those out of the
            // first part keeps any mod from appearing twice.
            return toInstall.Where(mod => !active.Any(known => string.Equals(known.Id, mod.Id, StringComparison.OrdinalIgnoreCase)))
                .ToList()
                .Concat(active.Where(mod => chosen.Contains(mod.Id)).OrderBy(mod => mod.InstallOrder))
                .ToList();
        }

        private IEnumerable<string> ContestedOnly(IEnumerable<string> paths)
        {
            // Without a catalog, or when the catalog lists no contested paths, every path passes
            // through.
            if (_catalog == null || !_catalog.DeclaresContestedPaths)
                return paths;

            // Paths are normalized first, so a forward-slash or leading-separator spelling still
            // matches the catalog's keys.
            return paths.Where(path => _catalog.ContestedPaths.Contains(NormalizeOwnedPath(path)));
        }

        private static PreservedFile PreserveClientOriginal(string clientPath, string version, CatalogPackage packageInfo)
        {
            // Preserving needs both halves of the pair. A missing half means nothing is moved and
            // no record is returned.
            if (packageInfo == null
                || string.IsNullOrWhiteSpace(packageInfo.Preserve)
                || string.IsNullOrWhiteSpace(packageInfo.PreserveAs))
                return null;

            // Both paths go through the same remapping as package entries. An empty result from
            // either one drops the whole pair.
            var location = RemapEntryPath(packageInfo.Preserve.Trim(), version, packageInfo.UnpackTo);
            var archived = RemapEntryPath(packageInfo.PreserveAs.Trim(), version, packageInfo.UnpackTo);
            if (string.IsNullOrEmpty(location) || string.IsNullOrEmpty(archived))
            {
                Logger.Warn("Preserve pair is not a safe path, ignored: " + packageInfo.Preserve + " -> " + packageInfo.PreserveAs);
                return null;
            }

            var source = Path.Combine(clientPath, location);
            var target = Path.Combine(clientPath, archived);

            if (File.Exists(LongPath(target)))
            {
                // Already set aside by a previous install of this mod. Moving again would destroy
                // the saved original.
                Logger.Info("Preserve: " + archived + " is already there, keeping it");
                // The record is still returned, so the caller keeps the pair and RestorePreserved
                // can later move the saved original back.
                return new PreservedFile { Path = location, OriginalAs = archived };
            }

            if (!File.Exists(LongPath(source)))
            {
                // Nothing to set aside and nothing saved before, so there is nothing to record.
                Logger.Info("Preserve: nothing to move aside at " + location);
                return null;
            }

            // A replacement that names its own original is not an original. Taking it here as well
            // would discard the real one for good.
            if (NamesItsOwnBackup(source, Path.GetFileName(archived)))
            {
                Logger.Warn("Preserve: " + location + " already names " + Path.GetFileName(archived)
                    + ", so it is a replacement and not the original. Left alone - the real file is not on disk any"
                    + " more and only the game can put it back.");
                return null;
            }

            try
            {
                // GetDirectoryName returns null for a root path. The client folder is used instead
                // then.
                Directory.CreateDirectory(Path.GetDirectoryName(LongPath(target)) ?? clientPath);
                File.Move(LongPath(source), LongPath(target));
                Logger.Stage("PRESERVE", "moved " + location + " to " + archived);
                return new PreservedFile { Path = location, OriginalAs = archived };
            }
            catch (Exception e)
            {
                // A failed create or move is logged and gives no record, so nothing is later
                // restored for this pair.
                Logger.Error("Preserve failed for " + location, e);
                return null;
            }
        }

        /// <summary>
        /// Scans the file's bytes for the backup name, written both as ASCII and as UTF-16
        /// little-endian. Empty files and files over 8 MiB (8 × 1024 × 1024 bytes) are not scanned
        /// and count as not naming it. A read error also gives false, so the move goes ahead.
        /// </summary>
        private static bool NamesItsOwnBackup(string path, string backupName)
        {
            if (string.IsNullOrEmpty(backupName))
                return false;

            try
            {
                var info = new FileInfo(LongPath(path));
                if (!info.Exists || info.Length == 0 || info.Length > 8_388_608)
                    return false;

                var bytes = File.ReadAllBytes(LongPath(path));
                // Example: a backup name of "a.dll" is searched as its 5 ASCII bytes, then as 10
                // UTF-16 bytes with a zero after each character.
                return ContainsBytes(bytes, Encoding.ASCII.GetBytes(backupName))
                    || ContainsBytes(bytes, Encoding.Unicode.GetBytes(backupName));
            }
            catch (Exception e)
            {
                Logger.Warn("Could not read " + path + " to tell it apart: " + e.Message);
                return false;
            }
        }

        private static bool ContainsBytes(byte[] haystack, byte[] needle)
        {
            // An empty needle never matches, and neither does one longer than the haystack.
            if (needle.Length == 0 || haystack.Length < needle.Length)
                return false;

            // Plain sliding comparison. Example: haystack {1,2,3} and needle {2,3}: at runs 0..1,
            // and at=1 matches both bytes, so the result is true.
            for (var at = 0; at <= haystack.Length - needle.Length; at++)
            {
                var matched = 0;
                // Because at never exceeds haystack.Length - needle.Length, at + matched stays
                // inside the haystack while matched < needle.Length.
                while (matched < needle.Length && haystack[at + matched] == needle[matched])
                    matched++;
                if (matched == needle.Length)
                    return true;
            }

            return false;
        }

        // Undoes the moves above once the package is gone. Nothing is moved while the original is
        // still sitting there, and nothing replaces one that came back on its own.
        private static void RestorePreserved(string clientPath, IEnumerable<PreservedFile> preserved)
        {
            // A null list is a no-op. Null entries or entries missing either path are skipped one
            // by one.
            if (preserved == null)
                return;

            foreach (var file in preserved)
            {
                if (file == null || string.IsNullOrEmpty(file.Path) || string.IsNullOrEmpty(file.OriginalAs))
                    continue;

                var archivedOriginal = Path.Combine(clientPath, file.OriginalAs);
                var target = Path.Combine(clientPath, file.Path);

                try
                {
                    // No saved original means there is nothing to bring back. This case is skipped
                    // without a log line.
                    if (!File.Exists(LongPath(archivedOriginal)))
                        continue;

                    if (File.Exists(LongPath(target)))
                    {
                        Logger.Info("Preserve: " + file.Path + " is still there, leaving " + file.OriginalAs + " where it is");
                        continue;
                    }

                    // Each file has its own try, so one failed move is logged and the remaining
                    // files are still restored.
                    File.Move(LongPath(archivedOriginal), LongPath(target));
                    Logger.Stage("PRESERVE", "restored " + file.OriginalAs + " to " + file.Path);
                }
                catch (Exception e)
                {
                    Logger.Error("Restoring " + file.Path + " failed", e);
                }
            }
        }

        // Owned paths are manifest keys: backslashes, no leading separator.
        // One rule for both sides so a catalog entry can never match one spelling and not another.
        private static string NormalizeOwnedPath(string path)
        {
            // On Windows, "/res_mods/a/b.xml" becomes "res_mods\a\b.xml". Null becomes an empty
            // string. Only leading separators are trimmed.
            return (path ?? string.Empty)
                .Replace('/', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
        }

        // The one pass over the installed mods. Restore work runs as one merge per file, which is what
        // keeps several mods that patch the same script compatible. Per-file isolation: one mod's
        // broken declaration never aborts the pass.
        private void ApplyActionPhase(string clientPath, CatalogActionInstaller installer,
            Dictionary<string, ManifestEntry> manifest, InstallResult result,
            ISet<string> changedActionTargets, ISet<string> reinstalledIds, ISet<string> failedIds,
            ISet<string> unpackedFiles, IDictionary<string, int> unpackedOrders,
            Action<InstallProgress> report, Func<bool> canceled)
        {
            // Every file owned by any manifest entry, taken before the run, so files written
            // during this pass are not yet in it.
            var ownedByAll = new HashSet<string>(
                manifest.Values.SelectMany(entry => entry.Files),
                StringComparer.OrdinalIgnoreCase);

            // ExistingRestores gives null for a mod with no manifest entry. ReadAsset goes through
            // CatalogAsset, which is the path preflight already fetched.
            var outcome = installer.Run(new ActionPhaseContext
            {
                ChangedTargetKeys = changedActionTargets,
                ReinstalledModIds = reinstalledIds,
                UnpackedFiles = unpackedFiles,
                UnpackedOrders = unpackedOrders,
                SkipModIds = failedIds,
                IsTracked = ownedByAll.Contains,
                ExistingRestores = modId => manifest.TryGetValue(modId, out var entry) ? entry.Restores : null,
                ReadAsset = name => CatalogAsset(name, report),
                Values = InstallValues(),
                Labels = Labels,
                Report = report,
                Canceled = canceled
            });

            foreach (var written in outcome.WrittenByMod)
            {
                // Written files are credited only to mods that already have a manifest entry.
                // Writes by any other mod are dropped here.
                if (!manifest.TryGetValue(written.Key, out var entry))
                    continue;

                foreach (var path in written.Value)
                {
                    // Duplicates are skipped ignoring case, but the raw spelling is compared,
                    // without normalizing.
                    if (!entry.Files.Contains(path, StringComparer.OrdinalIgnoreCase))
                        entry.Files.Add(path);
                }
            }

            // Files the actions deleted are no longer owned by any mod.
            if (outcome.DeletedFiles.Count > 0)
            {
                // Both sides are normalized, so a deletion reported as "/a/b" still clears an
                // owned "a\b".
                var gone = new HashSet<string>(outcome.DeletedFiles.Select(NormalizeOwnedPath), StringComparer.OrdinalIgnoreCase);
                foreach (var entry in manifest.Values)
                    entry.Files.RemoveAll(file => gone.Contains(NormalizeOwnedPath(file)));
            }

            // A rebased file no longer matches the restore the mod recorded for it, so that restore
            // is dropped. Amends, never replaces: a failed revert or a cancel keeps the restores
            // it already had.
            foreach (var rebased in outcome.RebasedClient)
            {
                if (manifest.TryGetValue(rebased.Key, out var entry))
                {
                    // This removal runs before the new restores are appended below. A restore
                    // recorded in this same run for a rebased path therefore survives.
                    entry.Restores.RemoveAll(restore => string.Equals(restore.Path, rebased.Value, StringComparison.OrdinalIgnoreCase));
                }
            }

            foreach (var restored in outcome.RestoreByMod)
            {
                // Appended as given, with no check for duplicates against restores already held.
                if (manifest.TryGetValue(restored.Key, out var entry))
                    entry.Restores.AddRange(restored.Value);
            }

            result.Errors.AddRange(outcome.Errors);

            // The failure tags travel with the errors, so reverting a mod is decided the same way
            // for both.
            result.FailureTags.AddRange(outcome.FailureTags);
            // Cancel only ever sets the flag and never clears one already set by an earlier stage.
            if (outcome.Canceled)
                result.Canceled = true;
        }

        // Values a catalog asset is substituted with - game version in the shapes assets use,
        // and the content release the pack declares (its Release line).
        private Dictionary<string, string> InstallValues()
        {
            // A missing catalog or game version gives empty strings, not null, so substitution
            // never sees a null value.
            var rawVersion = _catalog?.GameVersion ?? string.Empty;
            var version4 = rawVersion;
            if (!string.IsNullOrEmpty(rawVersion) && rawVersion.Count(c => c == '.') == 2)
                version4 = rawVersion + ".0";

            var release = string.Empty;
            // Takes the first word after a '#' in the content version. For example, "pack #R7
            // notes" gives "R7". With no match, Release stays empty.
            var releaseMatch = System.Text.RegularExpressions.Regex.Match(_catalog?.ContentVersion ?? string.Empty, @"#\s*(\w+)");
            if (releaseMatch.Success)
                release = releaseMatch.Groups[1].Value;

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["GameVersion"] = rawVersion,
                ["GameVersion4"] = version4,
                ["Release"] = release,
                ["Date"] = DateTime.Now.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)
            };
        }

        private static bool NamesAnAsset(CatalogAction action)
        {
            // True when the action exists and names at least one of base, diff or image.
            return action != null
                && (!string.IsNullOrEmpty(action.Base) || !string.IsNullOrEmpty(action.Diff) || !string.IsNullOrEmpty(action.Image));
        }

        // Assets of the actions that will run. An action that requires one of several choices is
        // only checked when one of them is selected.
        private void PreflightActionAssets(CatalogMod mod, ISet<string> selectedIds, Action<InstallProgress> report)
        {
            foreach (var action in mod.Actions)
            {
                // An action with no RequiresAny list is always checked. Otherwise at least one of
                // its listed ids must be selected.
                if (action.RequiresAny.Count > 0 && !action.RequiresAny.Any(selectedIds.Contains))
                    continue;

                foreach (var asset in new[] { action.Base, action.Diff, action.Image })
                {
                    if (string.IsNullOrEmpty(asset))
                        continue;

                    // Preflight fetches the same files the action phase reads.
                    if (CatalogAsset(asset, report) == null)
                        throw new InvalidOperationException("Catalog file could not be fetched: " + asset);

                    Logger.Stage("PREFLIGHT", "mod=" + mod.Id + " asset=" + asset + " ready");
                }
            }
        }

        // Reads an action's input from the local mirror, and fetches it from the catalog
        // source when the mirror does not have it yet. Null when the name cannot be used at all.
        private string CatalogAsset(string name, Action<InstallProgress> report)
        {
            // Null when there is no name or no local cache directory is configured.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(_catalog?.LocalCacheDirectory))
                return null;

            // The mirror can refuse a name; a refused name is treated like an unusable one.
            var local = CatalogService.MirrorPathOrNull(_catalog.LocalCacheDirectory, name);
            if (local == null)
                return null;

            // A cached copy is used as is, with no check against the source.
            if (File.Exists(local))
                return local;

            var source = _catalog.Source;
            // A source reported as "local mirror" is treated as having nowhere to fetch from.
            if (string.IsNullOrEmpty(source) || source == "local mirror")
            {
                Logger.Warn("Catalog asset " + name + " is not cached and there is no source to fetch it from");
                return null;
            }

            // On a successful fetch, the mirror path worked out above is returned; on failure,
            // null.
            return CatalogService.EnsureLocalFile(
                source,
                _catalog.LocalCacheDirectory,
                name,
                report,
                Path.GetFileName(name),
                null) ? local : null;
        }

        /// <summary>
        /// Checks every mod before any install: variants, action inputs, package downloads and
        /// archive signatures. A failing mod is recorded and the loop moves on, so all problems are
        /// reported together. The result is false when any mod failed or the user canceled.
        /// </summary>
        private bool PreflightPackages(ICollection<CatalogMod> mods, ISet<string> selectedIds, InstallResult result, Action<InstallProgress> report, Func<bool> canceled)
        {
            var ok = true;
            var index = 0;
            foreach (var mod in mods)
            {
                // Cancel is checked before each mod and ends the whole preflight at once.
                if (canceled != null && canceled.Invoke()) { result.Canceled = true; return false; }
                index++;
                // Numbers progress text only when several mods run, e.g. "[2/5] ".
                var prefix = mods.Count > 1 ? "[" + index + "/" + mods.Count + "] " : "";
                // Holds the path of the last package EnsureLocalPackage returned for this mod, so
                // the error handler can classify and drop it. It stays null when the failure comes
                // first.
                string currentPackage = null;
                try
                {
                    var missing = mod.MissingPackageChoices(selectedIds).ToList();
                    if (missing.Count > 0)
                        throw new InvalidOperationException("No package variant matches: " + string.Join(", ", missing));

                    // A mod that names actions fetches their inputs here, so a missing one fails
                    // before anything is installed.
                    PreflightActionAssets(mod, selectedIds, report);

                    var active = mod.EffectivePackages(selectedIds).ToList();
                    // A mod with no packages, no actions and no single file has nothing to install
                    // at all. It fails even though its action inputs were already fetched.
                    if (mod.Packages.Count == 0 && mod.Actions.Count == 0 && string.IsNullOrEmpty(mod.File))
                        throw new InvalidOperationException("Mod has no package reference");
                    // No package matching the current choices is not an error; the mod simply has
                    // nothing to download.
                    if (active.Count == 0)
                    {
                        Logger.Stage("PREFLIGHT", "mod=" + mod.Id + " no package matches the current selection - nothing to fetch");
                        continue;
                    }

                    Logger.Stage("PREFLIGHT", "mod=" + mod.Id + " packages=" + active.Count);
                    for (var pi = 0; pi < active.Count; pi++)
                    {
                        var pkg = active[pi];
                        // Per-package counter, e.g. " (2/3)", shown only when a mod has several
                        // packages.
                        var note = active.Count > 1 ? " (" + (pi + 1) + "/" + active.Count + ")" : string.Empty;
                        currentPackage = EnsureLocalPackage(pkg, mod.Id, prefix, ModLabel(mod) + note, report, canceled);
                        VerifyArchiveSignature(currentPackage, mod.Id, IsInCache(currentPackage));
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Stage("CANCELED", "preflight mod=" + mod.Id);
                    result.Canceled = true;
                    return false;
                }
                catch (Exception e)
                {
                    Logger.Stage("FAIL", "preflight mod=" + mod.Id + " " + Diagnostics.ErrorClassifier.Describe(e, currentPackage, "UNKNOWN"));
                    Logger.Error("Install preflight failed for " + mod.Id, e);
                    // May receive null when the failure came before any package was fetched.
                    DropBadPackage(currentPackage, e);
                    result.Errors.Add(mod.Id + ": " + e.Message);
                    // Each error gets a matching failure tag in the result.
                    result.FailureTags.Add(ClassifyDownloadFailure(e));
                    ok = false;
                }
            }
            return ok;
        }

        private static List<CustomItem> BuildCustomItems(string customDir, string version)
        {
            // Loose files under the direct roots become items with a remapped target. Archives
            // elsewhere in the folder become archive items. Ids are a prefix plus the path
            // relative to the folder, and each group is sorted ignoring case, so the order is
            // stable between runs.
            var items = new List<CustomItem>();
            if (!Directory.Exists(customDir))
                return items;

            var directRoots = Brand.HasModsDir ? new[] { "res_mods", "mods" } : new[] { "res_mods" };
            foreach (var root in directRoots)
            {
                var sourceRoot = Path.Combine(customDir, root);
                if (!Directory.Exists(sourceRoot))
                    continue;
                foreach (var file in Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    // The relative path keeps the root folder, e.g. "res_mods\gui\a.xml". It is
                    // remapped with the version and no unpack folder.
                    var rel = RelativeTo(customDir, file);
                    items.Add(new CustomItem
                    {
                        Source = file,
                        Id = CustomIdPrefix + rel,
                        DirectTarget = RemapEntryPath(rel, version, null)
                    });
                }
            }

            // A trailing separator keeps a folder such as "res_mods2" from counting as inside
            // "res_mods".
            var directRootPaths = directRoots.Select(r => Path.Combine(customDir, r) + Path.DirectorySeparatorChar).ToArray();
            // Only files whose lowercased extension is in the archive list are taken, and only
            // outside the direct roots, so a loose file there is never also treated as an archive.
            foreach (var source in Directory.GetFiles(customDir, "*", SearchOption.AllDirectories)
                     .Where(f => CustomArchiveExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                     .Where(f => !directRootPaths.Any(r => f.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                items.Add(new CustomItem
                {
                    Source = source,
                    Id = CustomIdPrefix + RelativeTo(customDir, source),
                    Extract = string.IsNullOrEmpty(".wotmod")
                        || !source.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase)
                });
            }

            return items;
        }

        private static string RelativeTo(string baseDir, string fullPath)
        {
            // Works with or without a trailing separator on the base. Example: base "C:\g\custom"
            // and file "C:\g\custom\res_mods\a.xml" give "res_mods\a.xml". A file outside the base
            // falls back to its bare name.
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(fullPath);
            return full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
                ? full.Substring(basePath.Length)
                : Path.GetFileName(fullPath);
        }

        private static string CustomStamp(string source)
        {
            var info = new FileInfo(source);
            // Size and UTC write time in ticks, joined by "|". A change in either one makes a new
            // stamp.
            return info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// Checks run in order: forced, never installed, source stamp changed (the stamp is kept in
        /// the entry's Package field), then any recorded file missing from the client. An entry
        /// with no files counts as complete.
        /// </summary>
        private static bool CustomNeedsInstall(CustomItem item, string clientPath,
            Dictionary<string, ManifestEntry> manifest, bool forceReinstall)
        {
            if (forceReinstall)
                return true;
            if (!manifest.TryGetValue(item.Id, out var entry))
                return true;
            if (entry.Package != CustomStamp(item.Source))
                return true;
            return !entry.Files.All(f => File.Exists(Path.Combine(clientPath, f)));
        }

        private static void EnsureCustomModsFolder(string customDir)
        {
            // Creating an existing folder does nothing, and the README is written only when
            // absent, so repeated calls keep the user's files. Failures are logged, not thrown.
            try
            {
                if (Brand.HasModsDir)
                    Directory.CreateDirectory(Path.Combine(customDir, "mods"));
                Directory.CreateDirectory(Path.Combine(customDir, "res_mods"));
                // The README is written as UTF-8 without a byte-order mark.
                var readme = Path.Combine(customDir, "README.txt");
                if (!File.Exists(readme))
                    File.WriteAllText(readme, CustomModsReadme, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Logger.Error("Cannot prepare " + CustomModsDirName + " folder", e);
            }
        }

        public static string CustomModsPath(string clientPath)
        {
            return Path.Combine(clientPath, CustomModsDirName);
        }

        public static void PrepareCustomModsFolder(string clientPath)
        {
            EnsureCustomModsFolder(CustomModsPath(clientPath));
        }

        public static List<CustomModInfo> ListCustomMods(string clientPath)
        {
            // The fixed version only shapes direct targets, which this listing never reads. Any
            // failure is logged and the entries gathered so far are returned.
            var result = new List<CustomModInfo>();
            try
            {
                var dir = CustomModsPath(clientPath);
                if (!Directory.Exists(dir))
                    return result;
                foreach (var item in BuildCustomItems(dir, "0.0.0.0"))
                {
                    var info = new FileInfo(item.Source);
                    result.Add(new CustomModInfo
                    {
                        RelativePath = RelativeTo(dir, item.Source),
                        FullPath = item.Source,
                        SizeBytes = info.Exists ? info.Length : 0
                    });
                }
            }
            catch (Exception e)
            {
                Logger.Error("Custom mods listing failed", e);
            }
            return result;
        }

        private void ReconcileRemovedCustomMods(string clientPath, Dictionary<string, ManifestEntry> manifest,
            InstallResult result, Action<InstallProgress> report)
        {
            var customDir = Path.Combine(clientPath, CustomModsDirName);
            var version = DetectVersionOrDefault(clientPath);
            // The ids the custom folder would produce right now. A manifest entry with the custom
            // prefix that is not among them belongs to a file the user removed.
            var liveIds = new HashSet<string>(
                BuildCustomItems(customDir, version).Select(i => i.Id), StringComparer.OrdinalIgnoreCase);

            // Copied to a list first, because entries are removed from the manifest inside the
            // loop.
            foreach (var removed in manifest.Where(e => e.Key.StartsWith(CustomIdPrefix, StringComparison.OrdinalIgnoreCase)
                                                        && !liveIds.Contains(e.Key))
                                            .ToList())
            {
                report?.Invoke(new InstallProgress { Text = Labels.Removing + " " + ModLabel(removed.Key) });
                // Files still owned by any other entry are kept on disk. Only the removed mod's
                // own files go.
                RemoveFiles(clientPath, version, removed.Value.Files, AllFilesExcept(manifest, removed.Key), null);
                manifest.Remove(removed.Key);
                result.Removed++;
            }
        }

        private static string DetectVersionOrDefault(string clientPath)
        {
            // Any failure to detect the version folder falls back to "0", so reconciling still
            // runs.
            try { return DetectVersionFolder(clientPath); }
            catch { return "0"; }
        }
    }
}

/*
 * Decides which catalog mods join the action phase, finds which client paths are contested and
 * which a removed mod leaves behind, sets aside and puts back the game files a package replaces,
 * and writes the action installer's results into the install manifest. ExpandToActionPeers widens
 * an install set to every active mod whose actions share a target. VacatedPaths and VacatedReason
 * use contested paths to spot mods whose files a removed mod had overlaid. RefuseUnusableLibrary
 * can check a preserve pair with no disk changes, PreserveClientOriginal then moves or copies the
 * original aside, and RestorePreserved moves it back. ApplyActionPhase changes the shared manifest
 * entries in place. Paths are compared ignoring case after NormalizeOwnedPath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// Finds a fixed point: it collects every action target key of the chosen mods, then adds
        /// each active mod not yet chosen whose actions hit one of those keys, and repeats until a
        /// round adds nobody. The chosen set only grows and active is finite, so the loop ends.
        /// Example: toInstall {B}, active A(x), B(x,y), C(y), D(z): round one gives keys {x,y} and
        /// adds A and C, round two adds none, and the result is A, B, C by InstallOrder.
        /// </summary>
        private static List<CatalogMod> ExpandToActionPeers(
            List<CatalogMod> active, List<CatalogMod> toInstall)
        {
            var chosen = new HashSet<string>(toInstall.Select(mod => mod.Id), StringComparer.OrdinalIgnoreCase);
            // With no actions among the active mods, the caller's own list comes back unchanged
            // and unordered.
            if (!active.Any(mod => mod.Actions.Count > 0)) return toInstall;

            while (true)
            {
                var keys = new HashSet<string>(
                    active.Concat(toInstall).Where(mod => chosen.Contains(mod.Id))
                        .SelectMany(mod => mod.Actions.Select(action => action.TargetKey())),
                    StringComparer.OrdinalIgnoreCase);
                if (keys.Count == 0) break;

                var peers = active.Where(mod => !chosen.Contains(mod.Id)
                    && mod.Actions.Any(action => keys.Contains(action.TargetKey()))).ToList();
                if (peers.Count == 0) break;
                foreach (var peer in peers) chosen.Add(peer.Id);
            }

            // Mods new to the active list keep their given order and come first. Every chosen
            // active mod follows, sorted by InstallOrder, including ones that were also in
            // toInstall.
            return toInstall.Where(mod => !active.Any(known =>
                    string.Equals(known.Id, mod.Id, StringComparison.OrdinalIgnoreCase))).ToList()
                .Concat(active.Where(mod => chosen.Contains(mod.Id))
                    .OrderBy(mod => mod.InstallOrder)).ToList();
        }

        /// <summary>
        /// A null set means no filter and every path passes. Otherwise each path is normalized
        /// before lookup, so both slash styles match.
        /// </summary>
        private static IEnumerable<string> ContestedOnly(
            IEnumerable<string> paths, ISet<string> contested)
        {
            if (contested == null) return paths;
            return paths.Where(path => contested.Contains(NormalizeOwnedPath(path)));
        }

        /// <summary>
        /// Returns null, not an empty set, when there is no catalog or it declares no contested
        /// paths. ContestedOnly then lets everything through, while VacatedPaths returns nothing.
        /// Each path is stored both as written and as remapped for the version.
        /// </summary>
        private HashSet<string> ContestedOnClient(string version)
        {
            if (_catalog == null || !_catalog.DeclaresContestedPaths) return null;
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in _catalog.ContestedPaths)
            {
                paths.Add(NormalizeOwnedPath(path));
                // A path that RemapEntryPath rejects with InvalidDataException still counts in its
                // raw form, which was already added above.
                try
                {
                    string mapped = RemapEntryPath(path, version, null);
                    if (mapped != null) paths.Add(NormalizeOwnedPath(mapped));
                }
                catch (InvalidDataException)
                {
                }
            }
            return paths;
        }

        /// <summary>
        /// Maps each contested file owned by a mod that is leaving (in the manifest but not in
        /// activeIds, and not a custom or ModHub entry) to the highest install order among the
        /// leaving mods that owned it. Example: removed R (order 5) and removed S (order 9) both
        /// owned x, so x maps to 9.
        /// </summary>
        private static Dictionary<string, int> VacatedPaths(
            IDictionary<string, ManifestEntry> manifest, ISet<string> activeIds,
            IEnumerable<CatalogMod> catalogMods, ISet<string> contested)
        {
            var paths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (contested == null) return paths;

            var orderOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (CatalogMod mod in catalogMods)
            {
                // When an id repeats in the catalog, its first InstallOrder is kept.
                if (!orderOf.ContainsKey(mod.Id)) orderOf[mod.Id] = mod.InstallOrder;
            }
            foreach (KeyValuePair<string, ManifestEntry> pair in manifest)
            {
                if (activeIds.Contains(pair.Key)) continue;
                if (pair.Key.StartsWith(CustomIdPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (pair.Key.StartsWith(ModHubIdPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                // A leaving mod missing from the catalog is treated as laid last, so any staying
                // mod counts as overlaid by it.
                if (!orderOf.TryGetValue(pair.Key, out int vacatedOrder)) vacatedOrder = int.MaxValue;
                foreach (string file in ContestedOnly(pair.Value.Files, contested))
                {
                    string key = NormalizeOwnedPath(file);
                    if (!paths.TryGetValue(key, out int current) || vacatedOrder > current)
                        paths[key] = vacatedOrder;
                }
            }
            return paths;
        }

        /// <summary>
        /// Gives a reason only when the mod owns a file that a leaving mod with a strictly higher
        /// install order also owned. Example: a mod of order 3 owning x, where x maps to 5, gets a
        /// reason. With equal orders it gets none.
        /// </summary>
        private static string VacatedReason(CatalogMod mod, IDictionary<string, ManifestEntry> manifest, IDictionary<string, int> vacatedPaths)
        {
            if (vacatedPaths.Count == 0 || !manifest.TryGetValue(mod.Id, out var entry)) return null;
            string collided = entry.Files.FirstOrDefault(file => vacatedPaths.TryGetValue(
                NormalizeOwnedPath(file), out int order) && order > mod.InstallOrder);
            return collided == null ? null
                : "it owns " + collided + ", which a mod being removed had laid over it";
        }

        /// <summary>
        /// Resolves the Preserve and PreserveAs names to client paths, inspects both files, and
        /// picks the library path for .dll/.exe names or executable images. Otherwise the original
        /// is moved to the stash name. It returns the pair that RestorePreserved later uses, or
        /// null when nothing was set aside. Exceptions from PreserveLibrary are not caught here.
        /// </summary>
        private static PreservedFile PreserveClientOriginal(string clientPath, string version, CatalogPackage packageInfo, IDictionary<string, string> seen = null)
        {
            if (packageInfo == null || string.IsNullOrWhiteSpace(packageInfo.Preserve) || string.IsNullOrWhiteSpace(packageInfo.PreserveAs))
                return null;
            string present = RemapEntryPath(packageInfo.Preserve.Trim(), version, packageInfo.UnpackTo);
            string stash = RemapEntryPath(packageInfo.PreserveAs.Trim(), version, packageInfo.UnpackTo);
            // Either name failing to remap to a usable path drops the whole pair.
            if (string.IsNullOrEmpty(present) || string.IsNullOrEmpty(stash))
            {
                Logger.Warn("Preserve pair is not a safe path, ignored: " + packageInfo.Preserve + " -> " + packageInfo.PreserveAs);
                return null;
            }

            string source = Path.Combine(clientPath, present);
            string destination = Path.Combine(clientPath, stash);
            string expectedName = Path.GetFileName(stash);
            var current = GameLibraryIdentity.Inspect(source, expectedName);
            var kept = GameLibraryIdentity.Inspect(destination, expectedName);
            string fingerprint = current.Kind + " " + current.Sha256 + " | " + kept.Kind + " " + kept.Sha256;
            // The seen map holds the last fingerprint per pair, so repeated calls with no change
            // on disk skip the inspection logs.
            bool unchanged = seen != null && seen.TryGetValue(present + "|" + stash, out string before) && before == fingerprint;
            if (seen != null) seen[present + "|" + stash] = fingerprint;
            if (!unchanged)
            {
                Logger.Stage("PRESERVE", "found " + present + ": " + current.Describe());
                Logger.Stage("PRESERVE", "found " + stash + ": " + kept.Describe());
            }
            if (IsLibraryName(present) || current.IsImage || kept.IsImage)
                return PreserveLibrary(present, stash, source, destination, current, kept, unchanged);

            // An existing stash is taken as the kept original, and the pair is still returned even
            // though nothing moves.
            if (File.Exists(LongPath(destination)))
            {
                Logger.Info("Preserve: " + stash + " is already there, keeping it");
                return new PreservedFile { Path = present, OriginalAs = stash };
            }
            if (!File.Exists(LongPath(source)))
            {
                Logger.Info("Preserve: nothing to move aside at " + present);
                return null;
            }
            // A file that holds its own stash name in its bytes is taken to be a replacement, so
            // it is not moved over the real original's place.
            if (NamesItsOwnBackup(source, Path.GetFileName(stash)))
            {
                Logger.Warn("Preserve: " + present + " already names " + Path.GetFileName(stash) +
                    ", so it is a replacement and not the original. Left alone - the real file is not on disk any " +
                    "more and only the game can put it back.");
                return null;
            }
            try
            {
                // GetDirectoryName gives null for a root path, hence the fallback to the client
                // folder.
                Directory.CreateDirectory(Path.GetDirectoryName(LongPath(destination)) ?? clientPath);
                File.Move(LongPath(source), LongPath(destination));
                Logger.Stage("PRESERVE", "moved " + present + " to " + stash);
                return new PreservedFile { Path = present, OriginalAs = stash };
            }
            catch (Exception ex)
            {
                Logger.Error("Preserve failed for " + present, ex);
                return null;
            }
        }

        /// <summary>
        /// A null path gives an empty extension and so false. The check ignores case.
        /// </summary>
        private static bool IsLibraryName(string path)
        {
            string extension = Path.GetExtension(path ?? string.Empty);
            return extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the plain path, this copies the original and leaves it in place. An original
        /// present file overwrites a stash unless the stash is already an original with the same
        /// SHA-256. A non-original present file is only accepted when the stash is the original.
        /// Every other case throws, so the replacement is never laid without a kept original.
        /// </summary>
        private static PreservedFile PreserveLibrary(string from, string to, string source, string destination,
            GameLibraryIdentity.LibraryInfo current, GameLibraryIdentity.LibraryInfo kept, bool unchanged = false)
        {
            var result = new PreservedFile { Path = from, OriginalAs = to };
            if (current.Kind == GameLibraryIdentity.LibraryKind.Unreadable)
                throw new IOException("Cannot read " + from + " to tell whether it is the game's own library: " + current.Detail, current.Error);

            if (current.IsOriginal)
            {
                if (kept.IsOriginal && string.Equals(kept.Sha256, current.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    if (!unchanged) Logger.Info("Preserve: " + to + " already holds this very original, keeping it");
                    return result;
                }
                // Set only when the stash was unreadable and deleting it failed. A copy failure is
                // then reported as a locked kept file rather than the raw error.
                bool keptNeedsRemoving = false;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LongPath(destination)) ?? string.Empty);
                    if (kept.Kind == GameLibraryIdentity.LibraryKind.Unreadable)
                        keptNeedsRemoving = !DeleteUnreadableKept(to, destination);
                    // Overwrite replaces a stash that differs from the original, for example a
                    // non-original copy left by an earlier run.
                    File.Copy(LongPath(source), LongPath(destination), overwrite: true);
                }
                catch (Exception ex)
                {
                    Logger.Error("Preserve: the game's own " + Path.GetFileName(from) + " could not be kept as " +
                        Path.GetFileName(to) + ", so nothing was replaced", ex);
                    if (keptNeedsRemoving) throw new KeptFileLockedException(destination, ex);
                    // Rethrowing keeps the original stack trace.
                    throw;
                }
                if (kept.Exists) Logger.Warn("Preserve: " + to + " was " + kept.KindText + " (sha256 " + kept.Sha256 +
                    "), replaced by the Wargaming original found at " + from + " (sha256 " + current.Sha256 + ")");
                else Logger.Stage("PRESERVE", "kept the Wargaming original " + from + " as " + to);
                return result;
            }

            if (kept.IsOriginal)
            {
                if (!unchanged) Logger.Info("Preserve: " + to + " is the Wargaming original, keeping it (" + from + " is " + current.KindText + ")");
                return result;
            }
            throw NoOriginalLibrary(from, to, current, kept);
        }

        /// <summary>
        /// Logs and builds the exception without throwing it, so callers write throw themselves. An
        /// unreadable stash gives KeptFileLockedException on its path. Otherwise it gives
        /// GameLibraryException, flagged when either file is judged foreign.
        /// </summary>
        private static Exception NoOriginalLibrary(string from, string to,
            GameLibraryIdentity.LibraryInfo current, GameLibraryIdentity.LibraryInfo kept)
        {
            if (kept.Kind == GameLibraryIdentity.LibraryKind.Unreadable)
            {
                Logger.Error("Preserve: " + to + " cannot be read and " + from + " is " + current.KindText +
                    " - the replacement is refused until Windows lets go of " + Path.GetFileName(to), kept.Error);
                return new KeptFileLockedException(kept.Path, kept.Error);
            }
            Logger.Error("Preserve: neither " + from + " (" + current.KindText + ") nor " +
                to + " (" + kept.KindText + ") is the game's own library signed by Wargaming - the replacement is refused", null);
            return new GameLibraryException(
                "Neither " + from + " (" + current.KindText + ") nor " + to + " (" + kept.KindText +
                ") is the game's own library signed by Wargaming. Installing the replacement would leave the game " +
                "without it, so nothing was replaced. Check and Repair in Game Center (on Steam: Verify integrity " +
                "of game files) puts the original back.",
                null,
                GameLibraryIdentity.IsForeign(current) || GameLibraryIdentity.IsForeign(kept));
        }

        /// <summary>
        /// Runs the same inspection as the preserve step but changes nothing on disk, so a refusal
        /// can come before any file is written. It is stricter than PreserveLibrary: an unreadable
        /// stash refuses even when the present file is the original. An unsafe name returns
        /// silently with no warning.
        /// </summary>
        private static void RefuseUnusableLibrary(string clientPath, string version, CatalogPackage packageInfo)
        {
            if (packageInfo == null || string.IsNullOrWhiteSpace(packageInfo.Preserve) || string.IsNullOrWhiteSpace(packageInfo.PreserveAs))
                return;
            string present = RemapEntryPath(packageInfo.Preserve.Trim(), version, packageInfo.UnpackTo);
            string stash = RemapEntryPath(packageInfo.PreserveAs.Trim(), version, packageInfo.UnpackTo);
            if (string.IsNullOrEmpty(present) || string.IsNullOrEmpty(stash)) return;
            string expected = Path.GetFileName(stash);
            var current = GameLibraryIdentity.Inspect(Path.Combine(clientPath, present), expected);
            var kept = GameLibraryIdentity.Inspect(Path.Combine(clientPath, stash), expected);
            // A pair that is neither named nor shaped like a library needs no check.
            if (!IsLibraryName(present) && !current.IsImage && !kept.IsImage) return;
            if (current.Kind == GameLibraryIdentity.LibraryKind.Unreadable)
                throw new IOException("Cannot read " + present + " to tell whether it is the game's own library: " + current.Detail, current.Error);
            if (kept.Kind == GameLibraryIdentity.LibraryKind.Unreadable || (!current.IsOriginal && !kept.IsOriginal))
                throw NoOriginalLibrary(present, stash, current, kept);
        }

        /// <summary>
        /// Reads files of 1 byte up to 8 MiB (8,388,608 bytes) whole and searches for the name as
        /// ASCII and as UTF-16 little-endian text. An empty name, a missing or empty file, a larger
        /// file, or a read error gives false, so the file is treated as the original.
        /// </summary>
        private static bool NamesItsOwnBackup(string path, string backupName)
        {
            if (string.IsNullOrEmpty(backupName)) return false;
            try
            {
                var info = new FileInfo(LongPath(path));
                if (!info.Exists || info.Length == 0 || info.Length > 8 * 1024 * 1024) return false;
                byte[] data = File.ReadAllBytes(LongPath(path));
                return ContainsBytes(data, Encoding.ASCII.GetBytes(backupName)) ||
                       ContainsBytes(data, Encoding.Unicode.GetBytes(backupName));
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not read " + path + " to tell it apart: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Plain byte search that tries every start offset. Example: haystack 10 bytes and needle 3
        /// bytes give starts 0 through 7. An empty needle never matches.
        /// </summary>
        private static bool ContainsBytes(byte[] haystack, byte[] needle)
        {
            if (needle.Length == 0 || haystack.Length < needle.Length) return false;
            for (int start = 0; start <= haystack.Length - needle.Length; start++)
            {
                int index = 0;
                while (index < needle.Length && haystack[start + index] == needle[index]) index++;
                if (index == needle.Length) return true;
            }
            return false;
        }

        /// <summary>
        /// For each preserved pair whose stash and present file both exist, it tries to open the
        /// stash for reading while allowing others to read, write or delete. A failure records the
        /// present path as blocked with a KeptFileLockedException. A pair with either file missing
        /// is skipped.
        /// </summary>
        private static Dictionary<string, Exception> NoWayBack(string clientPath, IEnumerable<PreservedFile> preserved)
        {
            var blocked = new Dictionary<string, Exception>(StringComparer.OrdinalIgnoreCase);
            foreach (PreservedFile pair in preserved ?? Enumerable.Empty<PreservedFile>())
            {
                if (pair == null || string.IsNullOrEmpty(pair.Path) || string.IsNullOrEmpty(pair.OriginalAs)) continue;
                // When a path repeats, the first pair's result stands.
                if (blocked.ContainsKey(pair.Path)) continue;
                string backup = Path.Combine(clientPath, pair.OriginalAs);
                if (!File.Exists(LongPath(backup)) || !File.Exists(LongPath(Path.Combine(clientPath, pair.Path)))) continue;
                try
                {
                    // The stream is only opened and closed at once, to test access.
                    using (new FileStream(LongPath(backup), FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete)) { }
                }
                catch (Exception ex) { blocked[pair.Path] = new KeptFileLockedException(backup, ex); }
            }
            return blocked;
        }

        /// <summary>
        /// Picks out the files that have no way back and that no other mod still owns, and warns
        /// for each. Lookups are by exact path ignoring case, with no normalizing, so the paths
        /// must use the same form as PreservedFile.Path.
        /// </summary>
        private static Dictionary<string, Exception> StayingWithoutWayBack(
            Dictionary<string, Exception> noWayBack, IEnumerable<string> files, ICollection<string> ownedByOthers)
        {
            var stuck = new Dictionary<string, Exception>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                if (!noWayBack.TryGetValue(file, out Exception reason)) continue;
                if (ownedByOthers != null && ownedByOthers.Contains(file)) continue;
                stuck[file] = reason;
                Logger.Warn("Preserve: " + file + " stays where it is - " + reason.Message);
            }
            return stuck;
        }

        /// <summary>
        /// Returns false rather than throwing, so PreserveLibrary can still try the copy and decide
        /// later how to report a failure.
        /// </summary>
        private static bool DeleteUnreadableKept(string relative, string full)
        {
            try
            {
                File.Delete(LongPath(full));
                Logger.Stage("PRESERVE", "deleted " + relative + ", which could not be read, to keep a fresh copy");
                return true;
            }
            catch (Exception deleteErr)
            {
                Logger.Warn("Preserve: " + relative + " could not be read and could not be deleted either (" +
                    deleteErr.GetType().Name + ": " + deleteErr.Message + ")");
                return false;
            }
        }

        /// <summary>
        /// Moves each stash back only when it exists and the present path is empty. A file still
        /// present is left alone along with its stash. A failure on one pair is logged and the loop
        /// goes on with the rest.
        /// </summary>
        private static void RestorePreserved(string clientPath, IEnumerable<PreservedFile> preserved)
        {
            if (preserved == null) return;
            foreach (PreservedFile pair in preserved)
            {
                if (pair == null || string.IsNullOrEmpty(pair.Path) || string.IsNullOrEmpty(pair.OriginalAs)) continue;
                string source = Path.Combine(clientPath, pair.OriginalAs);
                string destination = Path.Combine(clientPath, pair.Path);
                try
                {
                    if (!File.Exists(LongPath(source))) continue;
                    if (File.Exists(LongPath(destination)))
                    {
                        Logger.Info("Preserve: " + pair.Path + " is still there (" +
                            GameLibraryIdentity.Inspect(destination, Path.GetFileName(pair.OriginalAs)).KindText +
                            "), leaving " + pair.OriginalAs + " where it is");
                        continue;
                    }
                    // Inspected before the move, since the stash path no longer exists after it.
                    var info = GameLibraryIdentity.Inspect(source, Path.GetFileName(pair.OriginalAs));
                    File.Move(LongPath(source), LongPath(destination));
                    Logger.Stage("PRESERVE", "restored " + pair.OriginalAs + " to " + pair.Path + ": " + info.Describe());
                    if (info.IsImage && !info.IsOriginal)
                        Logger.Warn("Preserve: the file put back as " + pair.Path + " is " + info.KindText +
                            ", not the game's own library - Check and Repair in Game Center restores it");
                }
                catch (Exception ex)
                {
                    Logger.Error("Restoring " + pair.Path + " failed", ex);
                }
            }
        }

        /// <summary>
        /// The current run's pairs go back first, then the previous entry's. Because a restore
        /// skips an occupied path, the first pair to restore a path wins.
        /// </summary>
        private static void PutPreservedBack(string clientPath, List<PreservedFile> preserved, ManifestEntry previous)
        {
            RestorePreserved(clientPath, preserved);
            if (previous != null) RestorePreserved(clientPath, previous.Preserved);
        }

        /// <summary>
        /// Null becomes empty, '/' becomes the platform separator, and leading separators are
        /// trimmed. Example: "/res/a/b.xml" becomes "res\a\b.xml" on Windows. Case is kept, so
        /// callers compare ignoring case.
        /// </summary>
        private static string NormalizeOwnedPath(string path)
        {
            return (path ?? string.Empty).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Runs the action installer, then changes manifest entries in place. Written files are
        /// added to their mods, deleted files move from Files to Deleted, restore records replaced
        /// by a rebase are dropped, and new restores are added. Errors, failure tags and
        /// cancellation go into result.
        /// </summary>
        private void ApplyActionPhase(string clientPath, CatalogActionInstaller installer,
            Dictionary<string, ManifestEntry> manifest, InstallResult result,
            ISet<string> changedActionTargets, ISet<string> reinstalledIds, ISet<string> failedIds,
            ISet<string> unpackedFiles, IDictionary<string, int> unpackedOrders,
            Action<InstallProgress> report, Func<bool> canceled, ISet<string> writtenFiles)
        {
            // A snapshot of every file any entry owned before the run, which the installer queries
            // through IsTracked.
            var tracked = new HashSet<string>(
                manifest.Values.SelectMany(entry => entry.Files), StringComparer.OrdinalIgnoreCase);

            ActionPhaseResult phase = installer.Run(new ActionPhaseContext
            {
                ChangedTargetKeys = changedActionTargets,
                ReinstalledModIds = reinstalledIds,
                UnpackedFiles = unpackedFiles,
                UnpackedOrders = unpackedOrders,
                SkipModIds = failedIds,
                IsTracked = tracked.Contains,
                ExistingRestores = modId =>
                    manifest.TryGetValue(modId, out var entry) ? entry.Restores : null,
                ReadAsset = name => CatalogAsset(name, report),
                Values = InstallValues(),
                Labels = Labels,
                Report = report,
                Canceled = canceled
            });

            // Every written file goes into writtenFiles, even for a mod with no manifest entry.
            // Only entries that exist get the path, added once ignoring case.
            foreach (KeyValuePair<string, List<string>> pair in phase.WrittenByMod)
            {
                writtenFiles.UnionWith(pair.Value);
                if (!manifest.TryGetValue(pair.Key, out ManifestEntry entry)) continue;
                foreach (string path in pair.Value)
                {
                    if (!entry.Files.Contains(path, StringComparer.OrdinalIgnoreCase)) entry.Files.Add(path);
                }
            }

            if (phase.DeletedFiles.Count > 0)
            {
                var gone = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Keyed by normalized path. When two deletions normalize to the same path, the
                // later one decides who is recorded as the deleter.
                foreach (var pair in phase.DeletedFiles) gone[NormalizeOwnedPath(pair.Key)] = pair.Value;
                foreach (ManifestEntry entry in manifest.Values)
                {
                    foreach (string file in entry.Files)
                    {
                        if (!gone.TryGetValue(NormalizeOwnedPath(file), out string by)) continue;
                        // Records the deletion once per path, even if it was already recorded on
                        // an earlier run.
                        if (!entry.Deleted.Any(deleted => string.Equals(
                                NormalizeOwnedPath(deleted.Path), NormalizeOwnedPath(file), StringComparison.OrdinalIgnoreCase)))
                            entry.Deleted.Add(new DeletedFile { Path = file, By = by });
                    }
                    // Removed after the loop, because a list cannot change while it is being
                    // enumerated.
                    entry.Files.RemoveAll(file => gone.ContainsKey(NormalizeOwnedPath(file)));
                }
            }

            // Stale restore records for rebased paths are removed before the new ones are appended
            // below, so a fresh record for the same path is not lost.
            foreach (KeyValuePair<string, string> pair in phase.RebasedClient)
            {
                if (!manifest.TryGetValue(pair.Key, out ManifestEntry entry)) continue;
                entry.Restores.RemoveAll(restore => string.Equals(restore.Path, pair.Value, StringComparison.OrdinalIgnoreCase));
            }

            foreach (KeyValuePair<string, List<ClientRestore>> pair in phase.RestoreByMod)
            {
                if (!manifest.TryGetValue(pair.Key, out ManifestEntry entry)) continue;
                entry.Restores.AddRange(pair.Value);
            }

            result.Errors.AddRange(phase.Errors);
            result.FailureTags.AddRange(phase.FailureTags);
            if (phase.Canceled) result.Canceled = true;
        }

        private Dictionary<string, string> InstallValues()
        {
            string version = _catalog?.GameVersion ?? "";
            string version4 = version;
            if (!string.IsNullOrEmpty(version) && version.Count(c => c == '.') == 2)
                version4 = version + ".0";

            string release = "";
            var match = Regex.Match(_catalog?.ContentVersion ?? "", @"#\s*(\w+)");
            if (match.Success) release = match.Groups[1].Value;

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["GameVersion"] = version,
                ["GameVersion4"] = version4,
                ["Release"] = release,
                ["Date"] = DateTime.Now.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// True when the action names any base, diff or image asset. A null action gives false.
        /// </summary>
        private static bool NamesAnAsset(CatalogAction action)
        {
            return action != null && (!string.IsNullOrEmpty(action.Base) ||
                !string.IsNullOrEmpty(action.Diff) || !string.IsNullOrEmpty(action.Image));
        }

        /// <summary>
        /// Fetches every asset named by each action that applies (no RequiresAny, or any of them
        /// selected), so a missing catalog file stops the install before anything changes. The
        /// first asset that cannot be fetched throws.
        /// </summary>
        private void PreflightActionAssets(CatalogMod mod, ISet<string> selectedIds, Action<InstallProgress> report)
        {
            foreach (CatalogAction action in mod.Actions)
            {
                if (action.RequiresAny.Count > 0 && !action.RequiresAny.Any(selectedIds.Contains)) continue;
                foreach (string name in new[] { action.Base, action.Diff, action.Image })
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    if (CatalogAsset(name, report) == null)
                        throw new InvalidOperationException("Catalog file could not be fetched: " + name);
                    Logger.Stage("PREFLIGHT", "mod=" + mod.Id + " asset=" + name + " ready");
                }
            }
        }
    }
}

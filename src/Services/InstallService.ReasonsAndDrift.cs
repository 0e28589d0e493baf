/*
 * Works out why an installed mod needs reinstalling, and finds configuration files whose on-disk
 * bytes no longer match what the current selection would compose. CheckConfigDrift gathers the
 * manifest, the selection, the active mods and the version folder, then hands them to
 * DriftedTargets. DriftedTargets asks a CatalogActionInstaller to predict each conditionally
 * patched file and compares the result with the disk. The prediction gets its base content from
 * PackageCopy, which reads the owning package archive through a native 7z reader, the built-in zip
 * reader or SharpCompress, applying the installer's entry remapping and keep rules. InstallReason
 * walks a fixed ladder of checks and returns the first reason that applies, or null when the mod
 * is current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Calvomex.ModManager.Services.Archives;
using Calvomex.ModManager.Services.Catalog;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// Order decides which reason is reported. The three global flags come first. The
        /// action-target check comes before the manifest lookup, so a mod feeding a rebuilt patch
        /// target gets that reason even when it has no manifest entry. Every later check needs the
        /// entry.
        /// </summary>
        private static string InstallReason(CatalogMod mod,
            IDictionary<string, ManifestEntry> manifest,
            ISet<string> selectedIds,
            string clientPath,
            bool cleanInstall, bool forceReinstall, bool manifestStale,
            ISet<string> changedActionTargets, ISet<string> changedPatchPaths,
            IDictionary<string, int> relaidPaths, ISet<string> liveDeletes)
        {
            if (cleanInstall) return "clean install";
            if (forceReinstall) return "reinstall requested";
            if (manifestStale) return "client version changed";
            if (mod.Actions.Any(action => changedActionTargets.Contains(action.TargetKey())))
            {
                return "a patched file it contributes to was rebuilt";
            }

            ManifestEntry entry;
            if (!manifest.TryGetValue(mod.Id, out entry)) return "not in the manifest";

            // Manifest paths may hold backslashes, so each is turned to forward slashes before the
            // lookup in the patch-path set, which uses that form.
            if (changedPatchPaths.Count > 0)
            {
                string edited = entry.Files.FirstOrDefault(file => changedPatchPaths.Contains(file.Replace('\\', '/')));
                if (edited != null)
                {
                    return "it ships " + edited + ", whose patch set changed";
                }
            }

            if (relaidPaths.Count > 0)
            {
                // relaidPaths maps a normalized path to the install order of the mod that laid it
                // again. Only a lower order counts: a path relaid at order 3 flags a mod at order
                // 5, but not one at order 2.
                string stomped = entry.Files.FirstOrDefault(file =>
                {
                    int order;
                    return relaidPaths.TryGetValue(NormalizeOwnedPath(file), out order)
                           && order < mod.InstallOrder;
                });
                if (stomped != null) return "it owns " + stomped + ", laid down again by a mod ahead of it";
            }

            // The fingerprint takes selectedIds, so ticking or unticking a sub-option of this mod
            // can change it even when the catalog itself is unchanged.
            string fingerprint = mod.InstallFingerprint(selectedIds);
            if (entry.Package != fingerprint)
                return "package changed: manifest has " + Shorten(entry.Package) + ", catalog offers " + Shorten(fingerprint);

            string missing = entry.Files.FirstOrDefault(file =>
                !File.Exists(LongPath(Path.Combine(clientPath, file))));
            if (missing != null) return "file missing from the client: " + missing;

            // A deletion with no recorded option is looked up as the empty string, so it stays
            // satisfied only while liveDeletes contains the empty string.
            DeletedFile deleted = entry.Deleted.FirstOrDefault(item => !liveDeletes.Contains(item.By ?? string.Empty));
            if (deleted != null) return "the option that deleted " + deleted.Path + " is no longer ticked";
            KeptFile kept = entry.Keeps.FirstOrDefault(item =>
                !File.Exists(LongPath(Path.Combine(clientPath, item.Path))));
            if (kept != null) return "kept file missing from the client: " + kept.Path;

            return null;
        }

        /// <summary>
        /// Returns the target keys of files whose bytes differ from the prediction. Keys in settled
        /// are left out of the check; a null settled excludes nothing.
        /// </summary>
        private HashSet<string> DriftedTargets(string clientPath, string version,
            ISet<string> selectedIds, ISet<string> gateIds,
            List<CatalogMod> actionMods, IDictionary<string, ManifestEntry> manifest,
            ISet<string> settled)
        {
            HashSet<string> drifted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Decided by what is conditional, not by how many.
            HashSet<string> conditional = new HashSet<string>(
                actionMods.SelectMany(mod => mod.Actions)
                    .Where(action => action.IsPatch()
                                     && (action.RequiresAny.Count > 0 || action.ExcludesAny.Count > 0))
                    .Select(action => action.TargetKey())
                    .Where(key => settled == null || !settled.Contains(key)),
                StringComparer.OrdinalIgnoreCase);
            // With no conditional patch targets there is nothing to predict, so the installer is
            // never built.
            if (conditional.Count == 0) return drifted;

            Stopwatch clock = Stopwatch.StartNew();
            List<CatalogActionInstaller.PredictedTarget> predicted;
            int shown;
            // Any exception while building or running the prediction skips the whole check and
            // reports no drift, rather than flagging files it could not compose.
            try
            {
                using (Logger.Mute())
                {
                    CatalogActionInstaller probe = new CatalogActionInstaller(clientPath, version, actionMods, gateIds);
                    predicted = probe.PredictTargets(new ActionPhaseContext
                    {
                        ReadAsset = CachedCatalogAsset,
                        Values = InstallValues()
                    }, conditional, Predictable, relative => PackageCopy(relative, version, selectedIds, actionMods, manifest));
                }
            }
            catch (Exception failure)
            {
                Logger.Warn("Config drift check skipped: " + failure.Message);
                return drifted;
            }

            shown = 0;
            // A file can carry several target keys, and all of them are marked when its bytes
            // differ. The count in shown tracks files, not keys.
            foreach (CatalogActionInstaller.PredictedTarget target in predicted)
            {
                byte[] onDisk;
                try { onDisk = File.ReadAllBytes(LongPath(target.FullPath)); }
                catch (Exception) { continue; } // absent: the config check's business, not this one's

                if (SameBytes(onDisk, target.Bytes)) continue;
                shown++;
                drifted.UnionWith(target.Keys);
                Logger.Stage("DRIFT", target.RelativePath + " is not what the selection composes ("
                    + onDisk.Length + " B on disk, " + target.Bytes.Length + " B expected)");
            }
            // The two counts can differ, because the predicted list is what the installer returned
            // for the conditional set.
            Logger.Info("Config drift check: " + predicted.Count + " of " + conditional.Count
                + " conditionally edited file(s) composed in " + clock.ElapsedMilliseconds + " ms, "
                + shown + " differ");
            return drifted;
        }

        /// <summary>
        /// The check is due only when the manifest state reads cleanly, is present, and records a
        /// config round below the catalog's current round.
        /// </summary>
        private bool ConfigDriftDue(string clientPath)
        {
            ManifestState state = ReadState(clientPath);
            return state.Ok && !state.Missing && state.ConfigsChecked < CatalogConfigRound;
        }

        // Floored at one: the pass has to be able to run.
        private int CatalogConfigRound
        {
            // A missing catalog or round gives 1, and 0 or a negative round is raised to 1, so a
            // state with ConfigsChecked of 0 is always behind.
            get { return Math.Max(1, _catalog?.ConfigCheckRound ?? 1); }
        }

        // An action the prediction can reproduce exactly.
        private bool Predictable(CatalogAction action)
        {
            // Any action whose output depends on something the probe cannot reproduce byte for
            // byte is refused: a base file, a scope other than Mods, a wildcard target, a value
            // containing "$(", or a diff whose asset has no local cached copy.
            if (!string.IsNullOrEmpty(action.Base) || !string.IsNullOrEmpty(action.BaseFrom)) return false;
            if (!string.IsNullOrEmpty(action.Scope)
                && !action.Scope.Equals("Mods", StringComparison.OrdinalIgnoreCase)) return false;
            if ((action.Target ?? string.Empty).IndexOfAny(new[] { '*', '?' }) >= 0) return false;
            if ((action.Value ?? string.Empty).IndexOf("$(", StringComparison.Ordinal) >= 0) return false;
            return string.IsNullOrEmpty(action.Diff) || CachedCatalogAsset(action.Diff) != null;
        }

        private string CachedCatalogAsset(string name)
        {
            // Returns a path only when a mirror file exists on disk. Otherwise the result is null,
            // which Predictable treats as not reproducible.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(_catalog?.LocalCacheDirectory)) return null;
            string mirror = CatalogService.MirrorPathOrNull(_catalog.LocalCacheDirectory, name);
            return mirror != null && File.Exists(mirror) ? mirror : null;
        }

        // What a clean install would put at this client-relative path: last owner
        // in install order wins, unless an owner's keep rule hands the file to the
        // live copy, in which case there is no expected content at all. Archive
        // entries are remapped the way the installer remaps them, so the comparison
        // sees the exact bytes it would write.
        private byte[] PackageCopy(string relative, string version, ISet<string> selectedIds,
            List<CatalogMod> actionMods, IDictionary<string, ManifestEntry> manifest)
        {
            // The path is normalized once, and every manifest path is normalized the same way
            // before the case-insensitive comparison.
            string path = NormalizeOwnedPath(relative);
            HashSet<string> owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, ManifestEntry> entry in manifest)
            {
                // A keep on any manifest entry returns null at once, even if other entries own the
                // file, so a kept path never yields expected content.
                if (entry.Value.Keeps.Any(keep => NormalizeOwnedPath(keep.Path).Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    return null; // a kept file: the live copy is the expected content
                }
                if (entry.Value.Files.Any(file => NormalizeOwnedPath(file).Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    owners.Add(entry.Key);
                }
            }
            if (owners.Count == 0) return null;

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<CatalogMod, CatalogPackage>> sources = new List<KeyValuePair<CatalogMod, CatalogPackage>>();
            foreach (CatalogMod mod in actionMods.OrderBy(item => item.InstallOrder))
            {
                foreach (CatalogPackage candidate in mod.EffectivePackages(selectedIds))
                {
                    // Sources are deduplicated by content key plus unpack root. The seen set is
                    // filled before the owner test, so a source first met under a mod that does
                    // not own the path is skipped for any later owner too.
                    string source = ContentKeyOf(candidate.File) + "|" + (candidate.UnpackTo ?? string.Empty);
                    if (!seen.Add(source)) continue;
                    if (!owners.Contains(mod.Id)) continue;
                    sources.Add(new KeyValuePair<CatalogMod, CatalogPackage>(mod, candidate));
                }
            }
            // Last owner dominates the shared file, so its content is the expected
            // one, exactly as two installs running in order would leave it.
            for (int index = sources.Count - 1; index >= 0; index--)
            {
                CatalogMod mod = sources[index].Key;
                CatalogPackage package = sources[index].Value;
                // A rooted local path is used as it stands. A URL or relative file is resolved to
                // its package cache location.
                string cache = !IsHttp(package.File) && Path.IsPathRooted(package.File)
                    ? package.File : CachePackagePath(_catalog, package);
                // A missing cache file for the latest remaining source ends the search with null
                // instead of falling back to an earlier owner.
                if (string.IsNullOrEmpty(cache) || !File.Exists(cache)) return null;
                HashSet<string> keepExisting = new HashSet<string>(mod.KeepExisting.Select(NormalizeKeepPath), StringComparer.OrdinalIgnoreCase);
                try
                {
                    bool kept;
                    byte[] content = ReadPackageEntry(cache, path, version, package.UnpackTo, keepExisting, out kept);
                    if (kept) return null;
                    // A null content without kept means this package has no entry for the path, so
                    // the loop moves to the previous owner.
                    if (content != null) return content;
                }
                catch (Exception) { return null; }
            }
            return null;
        }

        /// <summary>
        /// A native 7z reader is used when the file is 7z and the reader is available. A sniffed
        /// zip goes to the built-in reader. Everything else, and any zip that reader rejects, goes
        /// to SharpCompress. The cap of 16777216 bytes (16 MiB) applies on every route.
        /// </summary>
        private static byte[] ReadPackageEntry(string archivePath, string relative, string version,
            string unpackTo, ISet<string> keepExisting, out bool kept)
        {
            kept = false;
            string root = NormalizeUnpackTo(unpackTo);
            if (IsSevenZip(archivePath) && SevenZipArchive.IsAvailable)
            {
                using (SevenZipArchive archive = SevenZipArchive.Open(archivePath))
                {
                    SevenZipArchive.Entry match = null;
                    foreach (SevenZipArchive.Entry entry in archive.ReadEntries())
                    {
                        if (entry.IsDirectory || string.IsNullOrEmpty(entry.Path) || IsJunkEntry(entry.Path)) continue;
                        // No break: a later matching entry replaces an earlier one, so the last
                        // match in archive order is the one returned.
                        if (relative.Equals(RemapEntryPath(entry.Path, version, root), StringComparison.OrdinalIgnoreCase))
                        {
                            match = entry;
                        }
                    }
                    if (match == null) return null;
                    // The keep rule is tested against the entry's own archive path, not the
                    // remapped client path.
                    if (keepExisting.Contains(NormalizeKeepPath(match.Path))) { kept = true; return null; }
                    // An entry over the cap is reported as absent, so PackageCopy moves on to an
                    // earlier owner.
                    if (match.Size > 16777216L) return null;
                    MemoryStream buffer = new MemoryStream();
                    archive.Extract(new[] { match }, entry => buffer, null, null);
                    return buffer.ToArray();
                }
            }
            if (IsZip(archivePath))
            {
                byte[] handRolled;
                if (ReadZipEntry(archivePath, relative, version, root, keepExisting, 16777216L, out handRolled, out kept))
                {
                    return handRolled;
                }
                // A sniffed zip too damaged to walk: fall through to the general reader.
            }
            return ReadEntryWithSharpCompress(archivePath, relative, version, root, keepExisting, 16777216L, out kept);
        }

        // False only for a zip too damaged to walk, which the caller lets the
        // general reader have.
        private static bool ReadZipEntry(string archivePath, string relative, string version,
            string root, ISet<string> keepExisting, long largest, out byte[] found, out bool kept)
        {
            found = null;
            kept = false;
            string keptName = null;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(archivePath))
                {
                    foreach (ZipArchiveEntry candidate in archive.Entries)
                    {
                        if (IsZipDirectory(candidate) || IsJunkEntry(candidate.FullName) || candidate.Length > largest) continue;
                        if (!relative.Equals(RemapEntryPath(candidate.FullName, version, root), StringComparison.OrdinalIgnoreCase)) continue;
                        using (Stream entry = candidate.Open())
                        {
                            found = ReadToEnd(entry);
                        }
                        keptName = candidate.FullName;
                    }
                }
            }
            catch (InvalidDataException)
            {
                found = null;
                return false;
            }

            // The keep test runs once, on the name of the last matching entry, and it clears any
            // bytes already read.
            if (keptName != null && keepExisting.Contains(NormalizeKeepPath(keptName)))
            {
                found = null;
                kept = true;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static byte[] ReadEntryWithSharpCompress(string archivePath, string relative, string version,
            string root, ISet<string> keepExisting, long largest, out bool kept)
        {
            kept = false;
            using (IArchive archive = ArchiveFactory.Open(archivePath))
            {
                byte[] found = null;
                string foundName = null;
                // 7z and solid archives are walked front to back through a single reader. Other
                // archives are enumerated entry by entry. Both loops keep the last match, as the
                // zip path does.
                if (archive.Type == ArchiveType.SevenZip || archive.IsSolid)
                {
                    // Solid archives are read front to back in a single pass.
                    using (IReader reader = archive.ExtractAllEntries())
                    {
                        while (reader.MoveToNextEntry())
                        {
                            IEntry entry = reader.Entry;
                            if (entry.IsDirectory || IsJunkEntry(entry.Key) || entry.Size > largest) continue;
                            if (!relative.Equals(RemapEntryPath(entry.Key, version, root), StringComparison.OrdinalIgnoreCase)) continue;
                            using (EntryStream stream = reader.OpenEntryStream())
                            {
                                found = ReadToEnd(stream);
                            }
                            foundName = entry.Key;
                        }
                    }
                }
                else
                {
                    foreach (IArchiveEntry entry in archive.Entries)
                    {
                        if (entry.IsDirectory || IsJunkEntry(entry.Key) || entry.Size > largest) continue;
                        if (!relative.Equals(RemapEntryPath(entry.Key, version, root), StringComparison.OrdinalIgnoreCase)) continue;
                        using (Stream stream = entry.OpenEntryStream())
                        {
                            found = ReadToEnd(stream);
                        }
                        foundName = entry.Key;
                    }
                }

                // As in the other readers, a kept entry returns null with kept set, and the caller
                // treats it as having no expected content.
                if (foundName != null && keepExisting.Contains(NormalizeKeepPath(foundName)))
                {
                    kept = true;
                    return null;
                }
                return found;
            }
        }

        private static byte[] ReadToEnd(Stream input)
        {
            using (MemoryStream content = new MemoryStream())
            {
                input.CopyTo(content);
                return content.ToArray();
            }
        }

        /// <summary>
        /// A length mismatch returns at once. Otherwise the bytes are compared one by one, so two
        /// empty arrays count as equal.
        /// </summary>
        private static bool SameBytes(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) return false;
            for (int index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index]) return false;
            }
            return true;
        }
        /// <summary>
        /// Every unmet precondition returns the empty set, and callers cannot tell it apart from
        /// "no drift". This covers a missing folder, no catalog, a round not due, an empty
        /// manifest, no selection, or a version that cannot be detected.
        /// </summary>
        internal HashSet<string> CheckConfigDrift(string clientPath)
        {
            HashSet<string> drifted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(clientPath) || !Directory.Exists(clientPath) || _catalog == null || !ConfigDriftDue(clientPath)) return drifted;

            Dictionary<string, ManifestEntry> manifest = LoadManifest(clientPath);
            if (manifest.Count == 0) return drifted;

            HashSet<string> blockedIds = BlockedIds();
            // Blocked ids are removed before anything else, so a blocked mod neither gates actions
            // nor contributes packages.
            HashSet<string> selectedIds = new HashSet<string>(
                InstalledSelectionIds(clientPath).Where(id => !blockedIds.Contains(id)),
                StringComparer.OrdinalIgnoreCase);
            if (selectedIds.Count == 0) return drifted;

            List<CatalogMod> allMods = _catalog.Categories
                .SelectMany(category => category.Groups)
                .SelectMany(group => group.Mods)
                .SelectMany(FlattenCatalogMod)
                .ToList();
            HashSet<string> activeIds = new HashSet<string>(selectedIds, StringComparer.OrdinalIgnoreCase);
            // Parents with any selected descendant join the active set, which is passed as the
            // gate ids for RequiresAny and ExcludesAny.
            foreach (CatalogMod mod in allMods.Where(mod => HasSelectedDescendant(mod, selectedIds)))
            {
                activeIds.Add(mod.Id);
            }
            CatalogMod implicitMod = ImplicitMod();
            if (implicitMod != null) activeIds.Add(ImplicitId);
            List<CatalogMod> actionMods = allMods
                .Where(mod => activeIds.Contains(mod.Id)
                              && (mod.AllPackages().Any() || mod.Actions.Count > 0))
                .ToList();
            // The implicit mod is appended after filtering, so it takes part even with no packages
            // or actions of its own.
            if (implicitMod != null) actionMods.Add(implicitMod);

            string version;
            try { version = DetectVersionFolder(clientPath); }
            catch (Exception failure)
            {
                Logger.Warn("Config drift check skipped: " + failure.Message);
                return drifted;
            }
            // A null settled set means every conditional target is checked.
            return DriftedTargets(clientPath, version, selectedIds, activeIds, actionMods, manifest, null);
        }

        /// <summary>
        /// A failure or a null result from ClientRelativeTarget falls back to the expanded key
        /// tail. The result always uses forward slashes, matching the form InstallReason compares
        /// against.
        /// </summary>
        private static string ConcretePatchPathOf(string clientPath, string keyTail, string version)
        {
            // A null version expands {verdir} to an empty string. {cfg} is always replaced by the
            // same fixed folder name.
            string expanded = keyTail.Replace("{verdir}", version ?? string.Empty).Replace("{cfg}", "Calvomex");
            string relative = null;
            try { relative = CatalogActionInstaller.ClientRelativeTarget(clientPath, version, expanded); }
            catch (Exception) { }
            return (relative ?? expanded).Replace('\\', '/');
        }

        private static string Shorten(string value)
        {
            if (string.IsNullOrEmpty(value)) return "(none)";
            // A 100-character value becomes "..." plus its last 67 characters, 70 in all. A value
            // of 70 or fewer is returned unchanged.
            return value.Length > 70 ? "..." + value.Substring(value.Length - 67) : value;
        }

        /// <summary>
        /// Convenience overload that discards every out value of the full planner.
        /// </summary>
        public List<CatalogMod> PlanUpdates(string clientPath)
        {
            bool complete, anyInstalled, packagesBehind;
            return PlanUpdates(clientPath, out complete, out anyInstalled, out packagesBehind);
        }

        public List<CatalogMod> PlanUpdates(string clientPath, out bool complete, out bool anyInstalled, out bool packagesBehind)
        {
            // The buffers list from the full overload is dropped here; only the planned mods and
            // the three flags are passed back.
            List<CatalogMod> buffers;
            return PlanUpdates(clientPath, out complete, out anyInstalled, out packagesBehind, out buffers);
        }
    }
}

/*
 * Prepares and applies the pieces of an install run that sit around the main package work. Catalog
 * assets and mod packages are brought into the local cache and verified before the game folder is
 * changed, and the executables of affected mods are checked for being running. Mods dropped into a
 * dedicated own-mods folder are discovered, stamped, installed and reconciled. The shared manifest
 * (mod id to a ManifestEntry holding a Package stamp and Files relative to the client path) is
 * read and changed in place, and removals pass a keep set built from the other entries so that a
 * file shared by several mods survives. The static OwnFolder keeps the manager's own folder out of
 * every wipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;
namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        // ---------------------------------------------------------------
        // Catalog assets
        // ---------------------------------------------------------------
        // Resolves a catalog asset: the mirror-relative path, a copy already in cache,
        // and otherwise a fetch from wherever the catalog came from. Null when the asset
        // cannot be made available.
        private string CatalogAsset(string name, System.Action<InstallProgress>? report)
        {
            // An empty name or a catalog without a cache directory ends the lookup here; a null
            // _catalog also lands here through the null-conditional access.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(_catalog?.LocalCacheDirectory))
            {
                return null;
            }

            // When no mirror path can be formed for the name, the asset counts as unavailable and
            // no fetch is tried.
            var staged = CatalogService.MirrorPathOrNull(_catalog!.LocalCacheDirectory, name);
            if (staged == null)
            {
                return null;
            }

            // A cached copy is returned as it is, with no fetch and no check of its contents here.
            if (File.Exists(staged))
            {
                return staged;
            }

            var source = _catalog.Source;
            if (string.IsNullOrEmpty(source) || source == "local mirror")
            {
                // The catalog came from the mirror, so the asset is fetched from the
                // server's package base for this game version.
                var serverBase = CatalogService.ServerPackageBase(_catalog.GameVersion);
                if (serverBase == null)
                {
                    Logger.Warn("Catalog asset " + name + " is not cached and there is no source to fetch it from");
                    return null;
                }

                Logger.Stage("CACHE", "asset " + name + " not cached and the catalog came from the local mirror - fetching it from " + serverBase);
                source = serverBase;
            }

            // On success the same staged path is returned, so callers get one cache path whether
            // the asset was already there or was fetched into the cache directory just now.
            if (!CatalogService.EnsureLocalFile(source, _catalog!.LocalCacheDirectory, name, report, Path.GetFileName(name)))
            {
                return null;
            }

            return staged;
        }

        // -----------------------------------------------------------------
        // Running mod programs
        // -----------------------------------------------------------------

        // Executables recorded for the mods this run installs or removes, and which of
        // them are running right now. Names come from the catalog, falling back to the
        // file name.
        private static List<RunningApps.RunningApp> FindRunningApps(string clientPath, IDictionary<string, ManifestEntry> manifest, IEnumerable<CatalogMod> toInstall, ISet<string>? activeIds, bool cleanInstall, IEnumerable<CatalogMod> catalogMods)
        {
            // targets holds the mods being installed; ours adds the installed mods this run will
            // take away.
            var targets = new HashSet<string>(toInstall.Select(mod => mod.Id), StringComparer.OrdinalIgnoreCase);
            var ours = new HashSet<string>(targets, StringComparer.OrdinalIgnoreCase);
            foreach (var id in manifest.Keys)
            {
                // With a clean install every manifest entry counts; otherwise only entries no
                // longer active do. Example: manifest {A, B}, active {A}, installing {C} gives
                // ours = {C, B}, and A is left unchecked.
                if (cleanInstall || !activeIds.Contains(id))
                {
                    ours.Add(id);
                }
            }

            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in catalogMods)
            {
                // The first catalog entry for an id supplies its display name; later duplicates
                // are ignored.
                if (mod.Id != null && !names.ContainsKey(mod.Id))
                {
                    names[mod.Id] = ModLabel(mod);
                }
            }

            var apps = new List<RunningApps.RunningApp>();
            foreach (var id in ours)
            {
                // Only executables recorded in the manifest are known, so a mod that is being
                // installed for the first time has no entry and adds nothing here.
                if (!manifest.TryGetValue(id, out var entry))
                {
                    continue;
                }
                // Manifest files are relative to the client path, so ExePath below joins them back
                // onto clientPath.
                var executables = entry.Files.Where(file => file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                foreach (var exe in executables)
                {
                    // Without a catalog name the executable's own name is used, for example
                    // tools\Helper.exe becomes Helper. Removing is true for mods that are only
                    // being taken away, not reinstalled.
                    names.TryGetValue(id, out var name);
                    apps.Add(new RunningApps.RunningApp
                    {
                        ModId = id,
                        Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(exe) : name!,
                        ExePath = LongPath(Path.Combine(clientPath, exe)),
                        Removing = !targets.Contains(id)
                    });
                }
            }

            // With no candidates there is nothing to check, so RunningApps.Find is not called at
            // all.
            if (apps.Count == 0)
            {
                return new List<RunningApps.RunningApp>();
            }
            return RunningApps.Find(apps);
        }

        // -----------------------------------------------------------------
        // Preflight: download and verify every package
        // -----------------------------------------------------------------

        // Gets every mod's package into the cache and verifies it BEFORE the game folder
        // is touched, after prefetching the packages that are not cached yet.
        //
        // Returns false when a package could not be prepared or the run was canceled; the
        // failure is recorded in the result.
        private bool PreflightPackages(ICollection<CatalogMod> mods, ISet<string>? selectedIds, InstallResult result, System.Action<InstallProgress>? report, System.Func<bool>? canceled)
        {
            // allPackages only turns false on a failed mod; a failure does not stop the loop, so
            // every mod's error is collected in one pass.
            var allPackages = true;
            var done = 0;
            // The prefetch runs once for the whole list before the per-mod loop, which then
            // ensures each package locally and verifies it.
            PrefetchPackages(mods, selectedIds, report, canceled);
            foreach (var mod in mods)
            {
                // Cancellation is checked before each mod and ends the whole preflight with
                // result.Canceled set.
                if (canceled != null && canceled())
                {
                    result.Canceled = true;
                    return false;
                }
                done++;
                // The counter prefixes progress text, for example the second of three mods shows
                // "[2/3] "; a single mod gets no prefix.
                var prefix = mods.Count > 1 ? "[" + done + "/" + mods.Count + "] " : "";

                // Held outside the try so that the catch can name and discard the archive that was
                // being handled when the failure happened.
                string currentSource = null;
                try
                {
                    // Selection choices that match no package variant fail the mod before anything
                    // is downloaded.
                    var unmatched = mod.MissingPackageChoices(selectedIds).ToList();
                    if (unmatched.Count > 0)
                    {
                        throw new InvalidOperationException("No package variant matches: " + string.Join(", ", unmatched));
                    }

                    PreflightActionAssets(mod, selectedIds, report);

                    var packages = mod.EffectivePackages(selectedIds).ToList();

                    // A mod whose every package is hidden by the current selection has
                    // nothing to fetch.
                    if (mod.Packages.Count == 0 && mod.Actions.Count == 0 && string.IsNullOrEmpty(mod.File))
                    {
                        // Reached only when the mod declares no packages, no actions and no File
                        // at all, which is an error, unlike a selection that merely hides every
                        // package.
                        throw new InvalidOperationException("Mod has no package reference");
                    }
                    // The mod has references but none apply to the current selection, so it is
                    // skipped and still counts as prepared.
                    if (packages.Count == 0)
                    {
                        Logger.Stage("PREFLIGHT", "mod=" + mod.Id + " no package matches the current selection - nothing to fetch");
                        continue;
                    }

                    Logger.Stage("PREFLIGHT", "mod=" + mod.Id + " packages=" + packages.Count);
                    for (int i = 0; i < packages.Count; i++)
                    {
                        var package = packages[i];
                        var suffix = packages.Count > 1 ? " (" + (i + 1) + "/" + packages.Count + ")" : string.Empty;
                        // Reset before each package so a throw from EnsureLocalPackage leaves null
                        // here, and the catch does not discard the previous package that was
                        // already verified.
                        currentSource = null;
                        currentSource = EnsureLocalPackage(package, mod.Id, prefix, ModLabel(mod) + suffix, report, canceled);
                        // Any exception from the signature check reaches the catch below and fails
                        // this mod like a failed download.
                        VerifyArchiveSignature(currentSource, mod.Id, IsInCache(currentSource));
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancellation raised during a download stops the preflight at once instead
                    // of moving to the next mod.
                    Logger.Stage("CANCELED", "preflight mod=" + mod.Id);
                    result.Canceled = true;
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.Stage("FAIL", "preflight mod=" + mod.Id + " " + ErrorClassifier.Describe(ex, currentSource));
                    Logger.Error("Install preflight failed for " + mod.Id, ex);

                    // A half-downloaded archive must not survive into the next attempt.
                    var discarded = DropBadPackage(currentSource, ex);
                    // The message is keyed by mod id; the loop then continues with the next mod.
                    result.Errors.Add(mod.Id + ": " + ex.Message);
                    result.FailureTags.Add(SavedCopyTag(ClassifyDownloadFailure(ex), discarded));
                    allPackages = false;
                }
            }
            return allPackages;
        }

        // -----------------------------------------------------------------
        // Own mods
        // -----------------------------------------------------------------

        private static List<CustomItem> BuildCustomItems(string customDir, string version)
        {
            // A missing own-mods folder yields an empty list rather than an error.
            var items = new List<CustomItem>();
            if (!Directory.Exists(customDir))
            {
                return items;
            }

            // Direct res_mods is applied first, then direct mods, so the archives still
            // end up on top.
            var directRoots = Brand.HasModsDir ? new[] { "res_mods", "mods" } : new[] { "res_mods" };
            // Every file under a direct root is installed one to one: its path relative to the
            // own-mods folder goes through RemapEntryPath with the given version to become the
            // target.
            foreach (var root in directRoots)
            {
                var rootDir = Path.Combine(customDir, root);
                if (!Directory.Exists(rootDir))
                {
                    continue;
                }
                // Sorting case-insensitively gives a stable order between runs; all files are
                // taken here regardless of extension, archives included.
                foreach (var file in Directory.GetFiles(rootDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    // The id is built from the relative path, so moving or renaming a file gives a
                    // new id, and the old one is later reconciled as removed.
                    var relative = RelativeTo(customDir, file);
                    items.Add(new CustomItem
                    {
                        Source = file,
                        Id = CustomIdPrefix + relative,
                        DirectTarget = RemapEntryPath(relative, version, null)
                    });
                }
            }

            // The trailing backslash keeps a root such as res_mods from also excluding a sibling
            // folder such as res_mods_extra\a.zip.
            var directRoots2 = directRoots.Select(r => Path.Combine(customDir, r) + "\\").ToArray();

            // Archives anywhere in the folder except under the direct roots; a .wotmod is
            // copied as it is, everything else is extracted.
            var archives = Directory.GetFiles(customDir, "*", SearchOption.AllDirectories)
                .Where(f => Array.Exists(CustomArchiveExtensions, e => Path.GetExtension(f).ToLowerInvariant() == e))
                .Where(f => !directRoots2.Any(r => f.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
            // Archives are matched by lowercase extension against CustomArchiveExtensions; files
            // elsewhere that match no extension are ignored. Because they come after the direct
            // files in the list, they are applied later.
            foreach (var archive in archives)
            {
                items.Add(new CustomItem
                {
                    Source = archive,
                    Id = CustomIdPrefix + RelativeTo(customDir, archive),
                    Extract = !archive.EndsWith(".wotmod", StringComparison.OrdinalIgnoreCase)
                });
            }

            return items;
        }

        private static string RelativeTo(string baseDir, string fullPath)
        {
            // Both paths are made absolute and the base gets exactly one trailing backslash.
            // Example: base C:\Game\custom and C:\Game\custom\res_mods\a.xml give res_mods\a.xml;
            // a path outside the base gives only its file name.
            var prefix = Path.GetFullPath(baseDir).TrimEnd('\\') + "\\";
            var full = Path.GetFullPath(fullPath);
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? full.Substring(prefix.Length)
                : Path.GetFileName(fullPath);
        }

        private static string CustomStamp(string source)
        {
            // Size and last UTC write time together form the stamp stored as the entry's Package,
            // so any change to either one triggers a reinstall. FileInfo.Length throws if the
            // source no longer exists.
            var info = new FileInfo(source);
            return info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        }

        private static bool CustomNeedsInstall(CustomItem item, string clientPath, Dictionary<string, ManifestEntry> manifest, bool forceReinstall)
        {
            if (forceReinstall)
            {
                return true;
            }
            // A source with no manifest entry has never been installed.
            if (!manifest.TryGetValue(item.Id, out var entry))
            {
                return true;
            }
            if (entry.Package != CustomStamp(item.Source))
            {
                return true;
            }
            // Any recorded file missing from the game folder triggers a reinstall; an entry with
            // an empty Files list passes this check.
            return !entry.Files.All(f => File.Exists(LongPath(Path.Combine(clientPath, f))));
        }

        private static void EnsureCustomModsFolder(string customDir)
        {
            try
            {
                WithOwnWrites(() =>
                {
                    if (Brand.HasModsDir)
                    {
                        Directory.CreateDirectory(Path.Combine(customDir, "mods"));
                    }
                    Directory.CreateDirectory(Path.Combine(customDir, "res_mods"));
                    var readme = Path.Combine(customDir, "README.txt");
                    // The readme is only written when absent, so a copy the user has edited is
                    // kept; the encoding writes UTF-8 without a byte order mark.
                    if (!File.Exists(readme))
                    {
                        File.WriteAllText(readme, CustomModsReadme, new System.Text.UTF8Encoding(false));
                    }
                }, customDir);
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, so callers go on without the folder.
                Logger.Error("Cannot prepare " + CustomModsDirName + " folder", ex);
            }
        }

        public static string CustomModsPath(string clientPath)
        {
            // The own-mods folder always sits directly under the client path.
            return Path.Combine(clientPath, CustomModsDirName);
        }

        // Creates the folder (and its readme) without installing anything.
        public static void PrepareCustomModsFolder(string clientPath)
        {
            // Nothing is installed or recorded in the manifest here.
            EnsureCustomModsFolder(CustomModsPath(clientPath));
        }

        // Mods the user dropped into the folder, one entry per file.
        public static List<CustomModInfo> ListCustomMods(string clientPath)
        {
            var list = new List<CustomModInfo>();
            try
            {
                var dir = CustomModsPath(clientPath);
                if (!Directory.Exists(dir))
                {
                    return list;
                }
                // Only paths are needed here; version placeholders are resolved during
                // the real installation.
                foreach (var item in BuildCustomItems(dir, "0.0.0.0"))
                {
                    // The size falls back to 0 when the file has vanished between listing and
                    // reading it.
                    var info = new FileInfo(item.Source);
                    list.Add(new CustomModInfo
                    {
                        RelativePath = RelativeTo(dir, item.Source),
                        FullPath = item.Source,
                        SizeBytes = info.Exists ? info.Length : 0L
                    });
                }
            }
            catch (Exception ex)
            {
                // Any error is logged and the entries collected so far are returned.
                Logger.Error("Custom mods listing failed", ex);
            }
            return list;
        }

        // Removes own-mod entries whose source disappeared from the folder.
        private void ReconcileRemovedCustomMods(string clientPath, Dictionary<string, ManifestEntry> manifest, InstallResult result, System.Action<InstallProgress>? report)
        {
            var dir = Path.Combine(clientPath, CustomModsDirName);
            // Version detection falls back to "0" here, so reconciliation still runs on a client
            // whose version cannot be read.
            var version = DetectVersionOrDefault(clientPath);
            var liveIds = new HashSet<string>(BuildCustomItems(dir, version).Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            // ToList takes a snapshot, because the loop removes entries from manifest while going
            // through them.
            var removed = manifest.Where(e => e.Key.StartsWith(CustomIdPrefix, StringComparison.OrdinalIgnoreCase) && !liveIds.Contains(e.Key)).ToList();
            foreach (var entry in removed)
            {
                report?.Invoke(new InstallProgress { Text = Labels.Removing + " " + ModLabel(entry.Key) });
                // The keep set is every file of the other entries, so a file another mod also
                // recorded stays on disk.
                RemoveFiles(clientPath, version, entry.Value.Files, AllFilesExcept(manifest, entry.Key));
                manifest.Remove(entry.Key);
                result.Removed++;
            }
        }

        private static string DetectVersionOrDefault(string clientPath)
        {
            // Any exception from detection, including the one thrown when no version can be found,
            // becomes "0".
            try { return DetectVersionFolder(clientPath); } catch { return "0"; }
        }

        // Own-mod items that are not due in this run but whose recorded files were just
        // written over - their content has to be laid again.
        private static List<CustomItem> CustomItemsOverwritten(List<CustomItem> items, List<CustomItem> due, Dictionary<string, ManifestEntry> manifest, IEnumerable<string> written)
        {
            // Both the written paths and the recorded files go through NormalizeOwnedPath so they
            // compare in the same form; when nothing was written there is nothing to redo.
            var laid = new HashSet<string>(written.Select(NormalizeOwnedPath), StringComparer.OrdinalIgnoreCase);
            if (laid.Count == 0)
            {
                return new List<CustomItem>();
            }
            // Example: item X is not due but recorded res_mods\1.2\a.xml, and a package just wrote
            // that same path, so X is returned to be laid again.
            return items
                .Where(item => !due.Contains(item))
                .Where(item => manifest.TryGetValue(item.Id, out var entry) && entry.Files.Any(file => laid.Contains(NormalizeOwnedPath(file))))
                .ToList();
        }

        // Installs the given own-mod items: direct files are copied to their target,
        // archives are extracted and anything else goes into mods\<version>.
        private void ApplyCustomMods(string clientPath, string version, List<CustomItem> toInstall, Dictionary<string, ManifestEntry> manifest, InstallResult result, System.Action<InstallProgress>? report, System.Func<bool>? canceled, int startIndex, int totalWork)
        {
            // Numbering continues from startIndex across the whole run, for example startIndex 5
            // and totalWork 8 show "[6/8] " for the first item.
            var index = startIndex;
            foreach (var item in toInstall)
            {
                if (canceled != null && canceled())
                {
                    result.Canceled = true;
                    return;
                }
                index++;
                var prefix = totalWork > 1 ? "[" + index + "/" + totalWork + "] " : "";
                var name = Path.GetFileName(item.Source);
                try
                {
                    report?.Invoke(new InstallProgress { Text = prefix + Labels.Installing + " " + name });
                    // The previous install's files go first, keeping any that other entries list,
                    // and the entry is dropped; if a step below fails, the item stays out of the
                    // manifest and is installed again on the next run.
                    if (manifest.TryGetValue(item.Id, out var previous))
                    {
                        RemoveFiles(clientPath, version, previous.Files, AllFilesExcept(manifest, item.Id));
                        manifest.Remove(item.Id);
                    }

                    List<string> files;
                    if (item.DirectTarget != null)
                    {
                        // A direct item goes to the one target computed in BuildCustomItems,
                        // overwriting any file that is already there.
                        var target = Path.Combine(clientPath, item.DirectTarget);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        ClearHiddenAttribute(target);
                        File.Copy(item.Source, target, true);
                        HideDotFile(target);
                        files = new List<string> { item.DirectTarget };
                    }
                    else if (item.Extract)
                    {
                        // Extraction receives the other entries' files as its keep set and returns
                        // the relative paths it wrote, which become the new entry's Files.
                        files = ExtractPackage(item.Source, clientPath, version, prefix + Labels.Installing + " " + name, report, canceled, AllFilesExcept(manifest, item.Id), null, null, null, null, null);
                    }
                    else
                    {
                        var relative = "mods\\" + version + "\\" + name;
                        var target = Path.Combine(clientPath, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        ClearHiddenAttribute(target);
                        File.Copy(item.Source, target, true);
                        HideDotFile(target);
                        files = new List<string> { relative };
                    }

                    // Storing the stamp lets CustomNeedsInstall skip this item next time while
                    // size, write time and the recorded files stay the same.
                    manifest[item.Id] = new ManifestEntry { Package = CustomStamp(item.Source), Files = files };
                    result.Installed++;
                }
                catch (OperationCanceledException)
                {
                    Logger.Info("Install stopped by the user during " + item.Id);
                    result.Canceled = true;
                    return;
                }
                catch (Exception ex)
                {
                    // A failing item is logged and recorded, and the loop moves on to the next
                    // one.
                    Logger.Error("Custom mod failed: " + name, ex);
                    result.Errors.Add(item.Id + ": " + ex.Message);
                    result.FailureTags.Add(ErrorClassifier.Classify(ex, "UNKNOWN"));
                }
            }
        }

        public static string DetectVersionFolder(string clientPath)
        {
            // A mods folder version declared by the client wins over anything on disk.
            var declared = GameClientService.DeclaredModsVersion(clientPath);
            if (declared != null)
            {
                return declared;
            }

            // Version-shaped subfolder names are collected from mods and res_mods together.
            var versions = new List<Version>();
            foreach (var root in new[] { "mods", "res_mods" })
            {
                var dir = Path.Combine(clientPath, root);
                if (!Directory.Exists(dir))
                {
                    continue;
                }
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    var name = Path.GetFileName(sub);
                    if (Regex.IsMatch(name, @"^\d+(\.\d+){1,3}$") && Version.TryParse(name, out var v))
                    {
                        versions.Add(v);
                    }
                }
            }

            // The comparisons below treat "?" as an unknown installed version.
            var installed = GameClientService.ReadVersion(clientPath);
            if (versions.Count > 0)
            {
                if (installed != "?" && Version.TryParse(installed, out var installedVersion))
                {
                    // The highest folder not newer than the game is chosen. Example: folders 1.1,
                    // 1.2 and 1.3 with the game at 1.2.5 give 1.2; if every folder is newer, the
                    // overall highest is used.
                    var eligible = versions.Where(v => v <= installedVersion).ToList();
                    if (eligible.Count > 0)
                    {
                        return eligible.Max()!.ToString();
                    }
                }
                return versions.Max()!.ToString();
            }

            // No version-shaped folder at all: name it after the game's own version.
            if (installed != "?")
            {
                return installed;
            }
            // Only reached with no declared version, no version folder and an unknown game
            // version.
            throw new InvalidOperationException("Cannot determine the game version folder");
        }

        // -----------------------------------------------------------------
        // Own-folder protection
        // -----------------------------------------------------------------
        // The manager can run from inside the game folder it manages. That folder (and
        // what lives beneath it) is never removed by a clean-up. The folder is set once
        // per install run.
        public static string OwnFolder { get; set; }

        private static string OwnAppFolder()
        {
            try
            {
                // The application base directory is returned in the same form ComparablePath
                // gives, or null if reading it fails.
                return ComparablePath(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ComparablePath(string path)
        {
            // Null or empty gives an empty string, which callers below treat as no protected
            // folder.
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            // The extended-length prefix is stripped and trailing separators are trimmed so that
            // equal folders compare equal, for example \\?\C:\Game\ becomes C:\Game; when
            // GetFullPath fails, the path is kept as given.
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                path = path.Substring(4);
            }
            try
            {
                path = Path.GetFullPath(path);
            }
            catch (Exception)
            {
            }
            return path.TrimEnd('\\', '/');
        }

        private static bool IsOwnFolderOrBelow(string path)
        {
            var own = ComparablePath(OwnFolder);
            // With OwnFolder unset nothing is protected.
            if (own.Length == 0)
            {
                return false;
            }
            var comparable = ComparablePath(path);
            // The separator after own keeps C:\Game\Tool2 from counting as below C:\Game\Tool.
            return comparable.Equals(own, StringComparison.OrdinalIgnoreCase) ||
                   comparable.StartsWith(own + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The reverse test: true when the directory is the own folder itself or one of its
        /// ancestors.
        /// </summary>
        private static bool HoldsOwnFolder(string directory)
        {
            var own = ComparablePath(OwnFolder);
            if (own.Length == 0)
            {
                return false;
            }
            var comparable = ComparablePath(directory);
            return comparable.Length > 0 &&
                (own.Equals(comparable, StringComparison.OrdinalIgnoreCase) ||
                 own.StartsWith(comparable + "\\", StringComparison.OrdinalIgnoreCase));
        }

        private static void WipeAroundOwnFolder(string directory)
        {
            // Files directly in this directory are deleted unless they lie inside the own folder.
            foreach (var file in Directory.GetFiles(directory))
            {
                if (!IsOwnFolderOrBelow(file))
                {
                    TryDelete(file);
                }
            }
            foreach (var sub in Directory.GetDirectories(directory))
            {
                // The own folder and everything under it are skipped outright.
                if (IsOwnFolderOrBelow(sub))
                {
                    continue;
                }
                // An ancestor of the own folder is descended into instead of deleted, so only the
                // own folder's branch survives the wipe.
                if (HoldsOwnFolder(sub))
                {
                    WipeAroundOwnFolder(sub);
                }
                else
                {
                    // Files are deleted one by one first so each locked file is logged on its own
                    // before the folder itself is removed.
                    foreach (var f in Directory.GetFiles(sub, "*", SearchOption.AllDirectories))
                    {
                        TryDelete(f);
                    }
                    try
                    {
                        Directory.Delete(sub, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to remove directory " + sub, ex);
                    }
                }
            }
        }

        private static void WipeDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }
            // The directory itself is never deleted here; only its contents are, and around the
            // own folder when it lies inside.
            if (HoldsOwnFolder(directory))
            {
                Logger.Warn("The manager runs from inside " + directory + " - its own folder " + OwnFolder + " is left out of the clean-up");
                WipeAroundOwnFolder(directory);
                return;
            }
            // Files go first, each failure logged by TryDelete, then the subfolders are removed
            // with whatever remains in them.
            foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                TryDelete(file);
            foreach (var sub in Directory.GetDirectories(directory))
            {
                try { Directory.Delete(sub, true); }
                catch (Exception ex) { Logger.Error("Failed to remove directory " + sub, ex); }
            }
        }

        // -----------------------------------------------------------------
        // File ownership (files shared between mods)
        // -----------------------------------------------------------------
        private static HashSet<string> AllFilesExcept(Dictionary<string, ManifestEntry> manifest, string exceptId)
        {
            // The union of the files of every entry except exceptId, with ids compared
            // case-insensitively; it serves as the keep set for removals.
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in manifest)
            {
                if (pair.Key.Equals(exceptId, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var f in pair.Value.Files)
                    all.Add(f);
            }
            return all;
        }

        private static Dictionary<string, int> CountOwners(Dictionary<string, ManifestEntry> manifest)
        {
            // Counts how many entries list each path, for example A and B both listing x gives x a
            // count of 2; a path listed twice in one entry also counts twice.
            var owners = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in manifest)
            {
                foreach (var f in pair.Value.Files)
                    owners[f] = owners.TryGetValue(f, out var count) ? count + 1 : 1;
            }
            return owners;
        }

        private static HashSet<string> FilesOwnedByOthers(Dictionary<string, int> owners, ManifestEntry entry)
        {
            var shared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in entry.Files)
            {
                // A count above 1 means at least one other entry lists the same file, so it has to
                // stay.
                if (owners.TryGetValue(f, out var count) && count > 1)
                    shared.Add(f);
            }
            return shared;
        }

        private static void ReleaseOwnership(Dictionary<string, int> owners, ManifestEntry entry)
        {
            foreach (var f in entry.Files)
            {
                // Decrementing after an entry goes lets a later FilesOwnedByOthers call see a file
                // as owned by only one entry; paths missing from owners are left alone.
                if (owners.TryGetValue(f, out var count))
                    owners[f] = count - 1;
            }
        }

        // One physical file can be recorded by several mods. A file listed in keep is left
        // in place, so removing one mod cannot take another mod's copy with it.
        private static void RemoveFiles(string clientPath, string version, List<string> relativeFiles, ICollection<string>? keep = null, ICollection<string>? ownFolders = null, Dictionary<string, Exception>? stuck = null)
        {
            // The two version roots are stop points: the walk that removes empty folders never
            // deletes them.
            var modsRoot = Path.Combine(clientPath, Brand.ModsRoot(version));
            var resModsRoot = Path.Combine(clientPath, Brand.ResModsRoot(version));

            // Whole-folder mods carry their own first path segment, so the allow-list has to be
            // a set - a mod can own several top-level entries.
            var roots = ownFolders == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(ownFolders, StringComparer.OrdinalIgnoreCase);

            foreach (var rel in relativeFiles)
            {
                // Files other mods still record stay on disk.
                if (keep != null && keep.Contains(rel))
                {
                    continue;
                }
                // A file that already refused to go once is not asked for again - the same
                // locked path kept being reported as a fresh failure.
                if (stuck != null && stuck.ContainsKey(rel))
                {
                    continue;
                }
                var full = Path.Combine(clientPath, rel);
                // A file that is already missing counts as deleted; a failure is remembered in
                // stuck so it is reported only once.
                if (!TryDelete(full, out var failure) && stuck != null)
                {
                    stuck[rel] = failure;
                }

                // Walk up and take each folder left empty until one still has something in
                // it, without ever passing a root the game needs.
                var top = rel.Replace('/', '\\').TrimStart('\\').Split('\\')[0];

                // Only a mod's own top-level folder outside the mod folders may be removed
                // right under the game folder.
                var ownFolder = !IsInsideModFolders(rel, version) && roots.Contains(top);
                // Example: with ownFolders {MyTool}, removing MyTool\data\a.cfg deletes data and
                // then MyTool once they are empty. For res_mods\1.2\gui\a.xml the walk removes gui
                // if it is empty and stops at the res_mods version root.
                try
                {
                    var dir = Path.GetDirectoryName(full);
                    // The walk stops at the client path, at either version root, at a folder that
                    // no longer exists, and at the first folder that still has entries.
                    while (!string.IsNullOrEmpty(dir) && dir.Length > clientPath.Length &&
                           !dir.Equals(modsRoot, StringComparison.OrdinalIgnoreCase) &&
                           !dir.Equals(resModsRoot, StringComparison.OrdinalIgnoreCase) &&
                           Directory.Exists(LongPath(dir)) &&
                           !Directory.EnumerateFileSystemEntries(LongPath(dir)).Any())
                    {
                        var parent = Path.GetDirectoryName(dir);
                        if (parent == null)
                            break;
                        // A folder directly under the game folder is only removed when it is the
                        // mod's own top-level folder, and the walk always ends there.
                        var underClient = parent.Equals(clientPath, StringComparison.OrdinalIgnoreCase);
                        if (underClient && !ownFolder)
                            break;
                        Directory.Delete(LongPath(dir));
                        if (underClient)
                            break;
                        dir = parent;
                    }
                }
                catch { }
            }
        }

        // Make sure the version folders mods live in are still there.
        private static void EnsureVersionFolders(string clientPath, string version)
        {
            try
            {
                // The mods version root is only made when the brand has a mods folder; res_mods is
                // always made.
                if (Brand.HasModsDir)
                {
                    CreateVersionFolder(Path.Combine(clientPath, Brand.ModsRoot(version)));
                }
                CreateVersionFolder(Path.Combine(clientPath, Brand.ResModsRoot(version)));
            }
            catch (Exception ex)
            {
                // A failure is logged and does not stop the run.
                Logger.Error("Failed to recreate version folders", ex);
            }
        }

        private static void CreateVersionFolder(string path)
        {
            var existed = Directory.Exists(path);
            Directory.CreateDirectory(path);
            // Only a folder that did not exist before and that Windows refuses to write in is
            // worth granting write access for.
            if (existed || !(WriteRefusal(path) is UnauthorizedAccessException) || !AllowOwnWrites(path))
            {
                return;
            }
            // Reached only when the folder is new, writing was refused with
            // UnauthorizedAccessException, and AllowOwnWrites returned true; a second check notes
            // when writing is still refused.
            Logger.Info("Version folder made writable for this account: " + path + (WriteRefusal(path) == null ? "" : " - still refused"));
        }

        private static void TryDelete(string file)
        {
            TryDelete(file, out _);
        }

        // True when the file is gone; otherwise says why it is not so the caller can report
        // one meaningful line instead of silently leaving part of a mod behind.
        private static bool TryDelete(string file, out System.Exception failure)
        {
            // A missing file returns true with no failure; only an exception from the delete makes
            // it false, and that exception is also logged.
            failure = null;
            try
            {
                var path = LongPath(file);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (Exception ex)
            {
                failure = ex;
                Logger.Error("Failed to delete " + file, ex);
                return false;
            }
        }
    }
}

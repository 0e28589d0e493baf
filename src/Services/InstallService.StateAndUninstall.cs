/*
 * Reads the mod manifest kept in a client folder and derives from it the installed and selected
 * ids, counts, sizes and file lists, and removes every managed mod. ReadState parses the whole XML
 * into a ManifestState and tells three cases apart: missing, being written (a .tmp sidecar less
 * than a minute old) and unreadable. ReadManifestHead reads only the root attributes. UninstallAll
 * claims the client in a static set of canonical path keys, so that only one operation changes it
 * at a time, and then UninstallAllOnce does the removal. UninstallAllOnce restores diverted files,
 * removes each mod's files while sparing files other mods still own, and then rewrites or deletes
 * the manifest. Other helpers probe whether folders can be written, list foreign files and build
 * cache paths for catalog packages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services {
    public partial class InstallService {
        // present, readable, or missing, with the ids and selection the manifest records
        public static ManifestState ReadState(string clientPath) {
            var state = new ManifestState();
            // A null or empty path is reported as a missing manifest, not as an error.
            if (string.IsNullOrEmpty(clientPath)) { state.Missing = true; return state; }
            var manifestFile = Path.Combine(clientPath, ManifestFileName);
            try {
                if (!File.Exists(manifestFile)) {
                    // a fresh sidecar means the writer is mid-flight: say so and let the caller wait
                    var temp = new FileInfo(manifestFile + ".tmp");
                    // The sidecar is the manifest path plus .tmp, and it only counts while its
                    // last write is under one minute old. For example, a .tmp written 30 seconds
                    // ago gives Ok false with the being-written error, while one written 5 minutes
                    // ago falls through to Missing.
                    if (temp.Exists && DateTime.UtcNow - temp.LastWriteTimeUtc < TimeSpan.FromMinutes(1)) {
                        state.Ok = false;
                        state.Error = "the manifest is being written";
                        NoteManifestFailure(clientPath, manifestFile, state.Error);
                        return state;
                    }
                    state.Missing = true;
                    // A missing manifest clears the last read error instead of noting a failure,
                    // so an absent file is not reported as a problem.
                    _lastManifestReadError = null;
                    return state;
                }
                // A malformed file or an I/O error throws here, and the catch below turns it into
                // Ok false carrying the exception message.
                var root = XDocument.Load(manifestFile).Root;
                if (root == null) {
                    state.Ok = false; state.Error = "the manifest has no root element";
                    NoteManifestFailure(clientPath, manifestFile, state.Error);
                    return state;
                }
                // Absent attributes become empty strings rather than null.
                state.Version = (string)root.Attribute("Version") ?? "";
                // A missing or non-numeric value gives 0. For example, ConfigsChecked="7" gives 7
                // and ConfigsChecked="abc" gives 0.
                state.ConfigsChecked = int.TryParse((string)root.Attribute("ConfigsChecked"), out var checkedCount) ? checkedCount : 0;
                state.Catalog = (string)root.Attribute("Catalog") ?? "";
                state.CatalogGame = (string)root.Attribute("CatalogGame") ?? "";
                // Takes the Id of each direct Mod child in document order. Elements without an Id,
                // or with an empty one, are skipped, and duplicates are kept.
                state.Installed = root.Elements("Mod")
                                      .Select(mod => (string)mod.Attribute("Id"))
                                      .Where(id => !string.IsNullOrEmpty(id))
                                      .ToList();
                // SavedSelection is only assigned when a Selections element exists. InstalledCount
                // and ReadSelectionIds test it for null to tell that no selection was saved.
                var selections = root.Element("Selections");
                if (selections != null) {
                    state.SavedSelection = selections.Elements("Mod")
                                                     .Select(mod => (string)mod.Attribute("Id"))
                                                     .Where(id => !string.IsNullOrEmpty(id))
                                                     .ToList();
                }
                var modhubBlock = root.Element("ModHub");
                if (modhubBlock != null) {
                    // a copy, so nothing can mutate this released state
                    state.ModHubBlock = new XElement(modhubBlock);
                }
                // A successful read clears the last recorded read error.
                _lastManifestReadError = null;
                return state;
            } catch (Exception error) {
                // Any failure, whether opening, parsing or reading, returns a state with Ok false
                // rather than throwing.
                state.Ok = false;
                state.Error = error.Message;
                NoteManifestFailure(clientPath, manifestFile, error.Message);
                return state;
            }
        }

        // only the root attributes of the manifest, read without building the tree
        public static ManifestState ReadManifestHead(string clientPath) {
            // Leaves Installed, SavedSelection, ConfigsChecked and ModHubBlock unfilled, so
            // callers get only Version, Catalog and CatalogGame.
            var state = new ManifestState();
            if (string.IsNullOrEmpty(clientPath)) { state.Missing = true; return state; }
            try {
                var file = Path.Combine(clientPath, ManifestFileName);
                if (!File.Exists(file)) {
                    var temp = new FileInfo(file + ".tmp");
                    // Uses the same one-minute .tmp rule as ReadState, but it notes no failure and
                    // leaves _lastManifestReadError untouched.
                    if (temp.Exists && DateTime.UtcNow - temp.LastWriteTimeUtc < TimeSpan.FromMinutes(1)) {
                        state.Ok = false; state.Error = "the manifest is being written";
                        return state;
                    }
                    state.Missing = true;
                    return state;
                }
                // XmlReader streams the file. MoveToContent skips the declaration, comments and
                // whitespace and stops on the root element, so the root's attributes are read
                // without loading any children.
                using (var reader = XmlReader.Create(file)) {
                    reader.MoveToContent();
                    state.Version = reader.GetAttribute("Version") ?? "";
                    state.Catalog = reader.GetAttribute("Catalog") ?? "";
                    state.CatalogGame = reader.GetAttribute("CatalogGame") ?? "";
                }
                return state;
            } catch (Exception exception) {
                state.Ok = false;
                state.Error = exception.Message;
                return state;
            }
        }

        public static int InstalledCount(string clientPath) { return InstalledCount(ReadState(clientPath)); }

        public static int InstalledCount(ManifestState state) {
            // Ids are first made distinct ignoring case, so "A" and "a" count once.
            var installed = state.Installed.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Without a saved selection, every distinct installed id is counted.
            if (state.SavedSelection == null) return installed.Count;
            // a custom install or a ModHub mod is not part of the catalog selection, so it is
            // always counted
            var selectedIds = new HashSet<string>(state.SavedSelection, StringComparer.OrdinalIgnoreCase);
            // For example, installed [a, B, b, CustomIdPrefix+x] with selection [A] leaves three
            // distinct ids. Here a is selected, B is not, and the custom id always counts, which
            // gives 2.
            return installed.Count(id => id.StartsWith(CustomIdPrefix, StringComparison.OrdinalIgnoreCase)
                                         || id.StartsWith(ModHubIdPrefix, StringComparison.OrdinalIgnoreCase)
                                         || selectedIds.Contains(id));
        }

        public static List<string> InstalledIds(string clientPath) { return ReadState(clientPath).Installed; }

        // which of the recorded mods no longer have a file on disk
        public static List<string> VanishedIds(string clientPath) {
            var vanished = new List<string>();
            // A missing client folder gives an empty list rather than reporting every recorded id
            // as vanished.
            if (string.IsNullOrEmpty(clientPath) || !Directory.Exists(clientPath)) return vanished;
            try {
                foreach (var entry in LoadManifest(clientPath)) {
                    var files = entry.Value.Files;
                    // A mod with no recorded files is never reported as vanished.
                    if (files == null || files.Count == 0) continue;
                    // A mod counts as vanished only when none of its recorded files exists, so one
                    // surviving file keeps it off the list. Each client-relative path goes through
                    // LongPath before the check.
                    if (!files.Any(file => File.Exists(LongPath(Path.Combine(clientPath, file))))) {
                        vanished.Add(entry.Key);
                    }
                }
            } catch (Exception error) {
                // Any failure, including an unreadable manifest, gives an empty list, and the
                // partial result gathered so far is discarded.
                Logger.Warn("Could not check which mods lost their files: " + error.Message);
                return new List<string>();
            }
            return vanished;
        }

        // whether any of these mods has its first relocatable file at the place relocate names
        public static bool AnyFileRelocated(string clientPath, IEnumerable<string> ids,
                                            Func<string, string> relocate) {
            // Missing arguments give false without reading the manifest.
            if (string.IsNullOrEmpty(clientPath) || ids == null || relocate == null) return false;
            try {
                var manifest = LoadManifest(clientPath);
                foreach (var id in ids) {
                    // Null ids, ids not in the manifest and mods without a file list are skipped.
                    if (id == null || !manifest.TryGetValue(id, out var entry) || entry.Files == null) continue;

                    // Maps recorded paths through relocate lazily and stops at the first non-empty
                    // result, which is the only path tested. For example, files [x, y] mapping to
                    // ["", "z"] test only z.
                    var kept = entry.Files.Select(relocate).FirstOrDefault(path => !string.IsNullOrEmpty(path));
                    if (kept != null && File.Exists(LongPath(Path.Combine(clientPath, kept)))) {
                        return true;
                    }
                }
            } catch (Exception error) {
                // The failure is logged and the method falls through to false.
                Logger.Warn("Could not check where the lost mod files went: " + error.Message);
            }
            return false;
        }

        public static List<string> InstalledSelectionIds(string clientPath) { return ReadState(clientPath).Selection; }

        public static ManifestSelectionSource ReadSelectionIds(string clientPath, out List<string> ids) {
            // ids is assigned before any check, so the out value is set for every outcome,
            // including Unreadable and NoManifest.
            var state = ReadState(clientPath);
            ids = state.SavedSelection ?? state.Installed;
            // The order matters. Unreadable wins over Missing, and a readable manifest without a
            // Selections element reports InstalledMods.
            if (!state.Ok) return ManifestSelectionSource.Unreadable;
            if (state.Missing) return ManifestSelectionSource.NoManifest;
            if (state.SavedSelection == null) return ManifestSelectionSource.InstalledMods;
            return ManifestSelectionSource.Selections;
        }

        // removes every managed mod, puts diverted files back, and with a clean install empties
        // the mod folders as well
        public static void UninstallAll(string clientPath, Action<InstallProgress> report = null,
                                        bool cleanInstall = false, bool cleanConfigs = false) {
            // The claim is taken before any work and released in finally, so an exception inside
            // UninstallAllOnce still frees the client for the next operation.
            if (!BeginClientOperation(clientPath)) {
                throw new InvalidOperationException(
                        "Another operation is still changing the mods in " + clientPath);
            }
            try {
                UninstallAllOnce(clientPath, report, cleanInstall, cleanConfigs);
            } finally {
                EndClientOperation(clientPath);
            }
        }

        // whether another operation is changing the mods in this client
        public static bool IsClientBusy(string clientPath) {
            var key = ClientKey(clientPath);
            // An empty path has no key and is never reported busy.
            lock (ClientsInOperation) return key != null && ClientsInOperation.Contains(key);
        }

        // false means another operation owns this client. The key is canonical, so different
        // spellings of one path compare the same
        static bool BeginClientOperation(string clientPath) {
            var key = ClientKey(clientPath);
            // An empty path gets no key and is let through unrecorded, and EndClientOperation
            // skips it the same way.
            if (key == null) return true;
            lock (ClientsInOperation) {
                // HashSet.Add returns false when the key is already present, which refuses a
                // second caller. The lock makes the test and the insert one step.
                if (ClientsInOperation.Add(key)) return true;
            }
            Logger.Warn("Refused: another operation is still changing the mods in " + clientPath);
            return false;
        }

        static void EndClientOperation(string clientPath) {
            var key = ClientKey(clientPath);
            if (key == null) return;
            lock (ClientsInOperation) ClientsInOperation.Remove(key);
        }

        static string ClientKey(string clientPath) {
            if (string.IsNullOrEmpty(clientPath)) return null;
            // GetFullPath resolves relative segments and trailing separators are trimmed, so
            // C:\Game and C:\Game\ give one key. If GetFullPath throws, the raw path is used as
            // the key.
            try { return Path.GetFullPath(clientPath).TrimEnd('\\', '/'); } catch { return clientPath; }
        }

        static void UninstallAllOnce(string clientPath, Action<InstallProgress> report,
                                     bool cleanInstall, bool cleanConfigs) {
            string version = null;
            // When the version folder cannot be detected, version stays null. Diagnostics, the
            // ModsInstaller cleanup, the clean-install wipe, the ModForge step and
            // EnsureVersionFolders are then all skipped.
            try { version = DetectVersionFolder(clientPath); } catch { }

            var manifest = LoadManifest(clientPath, out var recorded, out var exists);
            // When the manifest is not found, it is loaded up to three more times, 250 ms apart,
            // before the method proceeds with whatever the last load returned.
            for (var attempt = 1; !exists && attempt <= 3; attempt++) {
                Thread.Sleep(250);
                manifest = LoadManifest(clientPath, out recorded, out exists);
            }

            Logger.Info("Delete: " + manifest.Count
                        + " mod(s) in " + clientPath
                        + ", clean install: " + cleanInstall
                        + ", version folder: " + (version ?? "(unknown)"));
            if (version != null) {
                Diagnostics.GettextState.Log(clientPath, version, "before delete");
            }

            // what ModsInstaller built from the recorded files, read before anything is removed
            var builtByModsInstaller = version != null
                    ? ModsInstallerOutputs(clientPath, version,
                            manifest.Values.SelectMany(entry => entry.Files)) : new List<string>();
            // Preserved originals are collected from every mod up front. NoWayBack is evaluated on
            // them before any file changes, and its result feeds StayingWithoutWayBack for each
            // mod.
            var preserved = manifest.Values.SelectMany(entry => entry.Preserved).ToList();
            var noWayBack = NoWayBack(clientPath, preserved);
            // The sum is taken as long and is the denominator for progress.
            var totalFiles = manifest.Values.Sum(entry => (long)entry.Files.Count);
            // The ownership table is shared across the loop. Each mod releases its claims before
            // FilesOwnedByOthers asks which of its files other mods still hold, and that set is
            // passed to RemoveFiles.
            var owners = CountOwners(manifest);
            var removedAt = DateTime.UtcNow;
            var total = manifest.Count;
            long removedFiles = 0;

            // ToList snapshots the pairs, because entries are removed from manifest inside the
            // loop and enumerating a dictionary while it changes would throw.
            foreach (var pair in manifest.ToList()) {
                if (report != null) {
                    // Progress is reported before each mod. For example, 50 of 200 files done
                    // gives 25 percent, and with no files at all Percent stays 0 instead of
                    // dividing by zero.
                    report(new InstallProgress {
                        Text = pair.Key,
                        Done = removedFiles,
                        Total = totalFiles,
                        Percent = totalFiles > 0 ? (double)removedFiles * 100 / totalFiles : 0,
                        EtaSeconds = -1
                    });
                }

                // The mod's restores run first, before its own files are removed.
                CatalogActionInstaller.RestoreClientFiles(clientPath, pair.Value.Restores);
                ReleaseOwnership(owners, pair.Value);
                var stillOwned = FilesOwnedByOthers(owners, pair.Value);
                var restoreFailed = StayingWithoutWayBack(noWayBack, pair.Value.Files, stillOwned);
                RemoveFiles(clientPath, version, pair.Value.Files, stillOwned, pair.Value.OwnFolders,
                            restoreFailed);
                // Keep paths are removed only when the mod created them. No ownership or folder
                // list is passed for them.
                RemoveFiles(clientPath, version, pair.Value.Keeps.Where(keep => keep.Created)
                                                .Select(keep => keep.Path).ToList(),
                            null, null, restoreFailed);
                DropShortcuts(pair.Value);
                // a mod that kept something on disk stays recorded
                if (!KeepWhatStayed(clientPath, pair.Key, pair.Value, restoreFailed, null)) {
                    manifest.Remove(pair.Key);
                }
                // The count advances by the whole recorded count even when some files stayed, so
                // the final report reaches totalFiles.
                removedFiles += pair.Value.Files.Count;
            }

            if (report != null) {
                report(new InstallProgress { Text = "", Done = totalFiles, Total = totalFiles,
                    Percent = 100, EtaSeconds = -1 });
            }

            // The elapsed time is truncated to whole seconds.
            Logger.Info("Removed " + total + " mod(s), " + totalFiles + " file(s) in "
                        + (long)(DateTime.UtcNow - removedAt).TotalSeconds + "s");

            // Preserved originals are put back only after every mod's files have been handled.
            RestorePreserved(clientPath, preserved);

            // A clean install with a known version wipes the mod folders wholesale. Otherwise the
            // ModsInstaller outputs are removed one by one.
            if (cleanInstall && version != null) {
                EmptyModFolders(clientPath, version, cleanConfigs);
            } else if (builtByModsInstaller.Count > 0) {
                // the files ModsInstaller built from the instructions that were just removed
                var owned = builtByModsInstaller.Where(path => HandleIn(clientPath, path)).ToList();
                foreach (var path in owned) {
                    Logger.Stage("MODSINSTALLER", "removing " + path
                                                  + " - built at game start from an instruction that was just deleted");
                }
                RemoveFiles(clientPath, version, owned, null, null, null);
                Logger.Info("Delete: " + owned.Count + " file(s) ModsInstaller had built removed");
            }

            if (!cleanInstall && version != null) {
                // Gets the manifest as it now stands, holding only the mods that kept files.
                RemoveModForgeLeftovers(clientPath, version, manifest);
            }

            // mods that kept files stay recorded so their removal can be offered again
            if (manifest.Count > 0) {
                // The rewritten manifest holds only the remaining mods, with an empty id list and
                // the other arguments zero or null.
                Logger.Warn("Delete: " + manifest.Count + " mod(s) keep files that could not be removed from "
                            + clientPath);
                SaveManifest(clientPath, manifest, Enumerable.Empty<string>(), 0, null, null, null, null);
            } else if (exists) {
                // The file is deleted only when it was found. With nothing left and no file
                // present, nothing is written.
                TryDelete(Path.Combine(clientPath, ManifestFileName));
            }

            if (version != null) {
                // Runs after every removal step, including the clean-install wipe.
                EnsureVersionFolders(clientPath, version);
            }
            // Runs whether or not a version folder was found.
            TryClearGameDataCache(clientPath);

            if (version != null) {
                Diagnostics.GettextState.Log(clientPath, version, "after delete");
            }

            Logger.Info("All mods uninstalled from " + clientPath);
        }

        // empties the mod folders, then removes the configs, shared and temp folders
        static void EmptyModFolders(string clientPath, string version, bool cleanConfigs) {
            var roots = new List<string>();
            // The mods root is included only when Brand reports one, while the res_mods root
            // always is.
            if (Brand.HasModsDir) roots.Add(Path.Combine(clientPath, Brand.ModsRoot(version)));
            roots.Add(Path.Combine(clientPath, Brand.ResModsRoot(version)));

            foreach (var root in roots) {
                if (!Directory.Exists(root)) continue;
                // The count is taken before the wipe for the log line. CountFiles gives -1 when
                // the folder cannot be listed.
                var removed = CountFiles(root);
                WipeDirectory(root);
                Logger.Stage("CLEAN", "emptied " + root + " - " + removed + " file(s) the manager did not install");
                // A root that still holds files is logged as an error, and the method goes on with
                // the remaining folders instead of throwing.
                if (HasFiles(root)) {
                    Logger.Error("Delete with clean install could not empty " + root
                                 + " - something still holds files in it",
                                 new IOException("Mod folder in use: " + root));
                }
            }

            var resModsConfigs = Path.Combine(clientPath, Brand.ResModsConfigsRoot(version));
            if (Directory.Exists(resModsConfigs)) {
                Logger.Stage("CLEAN", "removing " + resModsConfigs + " - " + CountFiles(resModsConfigs) + " file(s)");
                TryDeleteDirectory(resModsConfigs);
            }
            // The shared folder is version-independent and only handled when Brand names one.
            if (Brand.ResModsSharedRoot != null) {
                var resModsShared = Path.Combine(clientPath, Brand.ResModsSharedRoot);
                if (Directory.Exists(resModsShared)) {
                    Logger.Stage("CLEAN", "removing " + resModsShared + " - " + CountFiles(resModsShared) + " file(s)");
                    TryDeleteDirectory(resModsShared);
                }
            }

            var configs = Path.Combine(clientPath, "mods", "configs");
            // mods/configs is removed only when cleanConfigs was asked for and Brand supports mod
            // configs. The temp folder below is removed on every clean install.
            if (cleanConfigs && Brand.HasModConfigs && Directory.Exists(configs)) {
                Logger.Stage("CLEAN", "removing " + configs + " - " + CountFiles(configs) + " file(s)");
                TryDeleteDirectory(configs);
            }

            var temp = Path.Combine(clientPath, "mods", "temp");
            if (Directory.Exists(temp)) {
                Logger.Stage("CLEAN", "removing " + temp);
                TryDeleteDirectory(temp);
            }
        }

        static int CountFiles(string directory) {
            // Counts recursively. A missing folder gives 0 and a listing failure gives -1.
            try { return Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Count() : 0; }
            catch { return -1; }
        }

        static void TryClearGameDataCache(string clientPath) {
            try {
                // Deletes data.wgpdc from the client root when present. A failure is logged, not
                // thrown, so the uninstall still completes.
                var cache = Path.Combine(clientPath, "data.wgpdc");
                if (File.Exists(cache)) { File.Delete(cache); Logger.Info("Cleared game data cache (data.wgpdc)"); }
            } catch (Exception error) {
                Logger.Error("Failed to clear game data cache", error);
            }
        }

        // true when the application's own libraries are blocked or missing, with the reason added
        // to the result
        bool RefusedForAppLibraries(InstallResult result) {
            var blocked = new List<string>();
            // MissingLibraries also fills blocked. Blocked libraries are checked first, so when
            // both lists have entries only the blocked reason and the APP_BLOCKED tag are added.
            var missing = AppIntegrity.MissingLibraries(null, blocked);
            if (blocked.Count > 0) {
                Logger.Error("Install refused, nothing changed: Smart App Control in Windows did not let the application's own libraries load: "
                             + string.Join(", ", blocked), null);
                result.Errors.Add(Labels.AppFilesBlocked);
                result.FailureTags.Add("APP_BLOCKED");
                return true;
            }
            if (missing.Count > 0) {
                Logger.Error("Install refused, nothing changed: the application's own libraries are missing: "
                             + string.Join(", ", missing), null);
                result.Errors.Add(Labels.AppFilesMissing);
                result.FailureTags.Add("APP_FILES");
                return true;
            }
            return false;
        }

        // the first of the client and mod folders that cannot be written to, or null
        static string FirstUnwritableFolder(string clientPath, string version) {
            // Folders are tested in the order client, mods root, res_mods root, and the first
            // refusal stops the scan and is logged with its exception.
            foreach (var folder in new[] {
                clientPath,
                Path.Combine(clientPath, Brand.ModsRoot(version)),
                Path.Combine(clientPath, Brand.ResModsRoot(version)) }) {

                var failure = WriteRefusal(folder);
                if (failure != null) {
                    Logger.Error("Install refused: cannot write into " + folder, failure);
                    return folder;
                }
            }
            return null;
        }

        // a real create-and-delete in the folder, or in its nearest existing ancestor when the
        // folder does not exist yet
        static Exception WriteRefusal(string folder) {
            var existing = NearestExistingFolder(folder);
            // When no ancestor exists at all, a DirectoryNotFoundException is returned rather than
            // thrown.
            if (existing == null) return new DirectoryNotFoundException(folder);

            var probe = Path.Combine(existing, ".calvomex_write_test");
            try {
                // Writing an empty probe and deleting it proves both create and delete rights. A
                // failure in either step returns the exception after a best-effort delete of any
                // leftover probe.
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return null;
            } catch (Exception error) {
                TryDelete(probe);
                return error;
            }
        }

        static string NearestExistingFolder(string folder) {
            // Walks up with GetDirectoryName, which returns null at a root and ends the loop. For
            // example, C:\Game\mods\1.0 with only C:\Game present gives C:\Game.
            for (var current = folder; !string.IsNullOrEmpty(current);
                 current = Path.GetDirectoryName(current)) {
                if (Directory.Exists(current)) return current;
            }
            return null;
        }

        // total size of every recorded file, in bytes
        public static long InstalledBytes(string clientPath, ICollection<string> except = null) {
            long total = 0;
            try {
                foreach (var pair in LoadManifest(clientPath)) {
                    // Mods whose id is in except are skipped, using the collection's own
                    // comparison.
                    if (except != null && except.Contains(pair.Key)) continue;
                    // the recorded size when there is one, otherwise the files on disk
                    var entry = pair.Value;
                    // A recorded size above 0 is used as is, and otherwise the existing files are
                    // summed. For example, one mod with Bytes 500 and another with Bytes 0 and
                    // files of 100 and 20 bytes give 620.
                    if (entry.Bytes > 0) { total += entry.Bytes; continue; }
                    foreach (var file in entry.Files) {
                        var info = new FileInfo(Path.Combine(clientPath, file));
                        if (info.Exists) total += info.Length;
                    }
                }
            } catch (Exception error) {
                // A failure returns the total accumulated up to that point.
                Logger.Warn("Installed size scan failed for " + clientPath, error);
            }
            return total;
        }

        /// <summary>
        /// A null result, meaning the folders could not be listed, counts as 0.
        /// </summary>
        public static int ForeignFileCount(string clientPath) { return ForeignFiles(clientPath)?.Count ?? 0; }

        // which files in the mod folders are not ours: never installed, not what ModsInstaller
        // produced, and not the configs folder, readme or settings table. Null means the folders
        // could not be listed; the names are client-relative and sorted
        public static List<string> ForeignFiles(string clientPath) {
            try {
                // Recorded files from every mod, compared ignoring case.
                var ours = new HashSet<string>(LoadManifest(clientPath).Values.SelectMany(entry => entry.Files),
                                               StringComparer.OrdinalIgnoreCase);
                // A failure here lands in the catch, and the method returns null.
                var version = DetectVersionFolder(clientPath);
                var roots = new List<string> { Brand.ResModsRoot(version) };
                if (Brand.HasModsDir) roots.Add(Brand.ModsRoot(version));
                if (Brand.ResModsSharedRoot != null) roots.Add(Brand.ResModsSharedRoot);
                // Outputs derived from the recorded instruction files count as ours, too.
                var built = new HashSet<string>(ModsInstallerOutputs(clientPath, version, ours),
                                                StringComparer.OrdinalIgnoreCase);
                var foreignNames = new List<string>();
                foreach (var folder in roots) {
                    var dir = Path.Combine(clientPath, folder);
                    if (!Directory.Exists(dir)) continue;
                    // The exclusions are built with backslashes from the root name, so they match
                    // relative names only in that form.
                    var configsFolder = folder + "\\configs\\";
                    var readmeFile = folder + "\\readme.txt";
                    var settingsFile = folder + "\\gui\\unbound\\res_map.json";
                    foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) {
                        // The client path's length is cut off and leading separators are trimmed.
                        // For example, C:\Game with C:\Game\res_mods\x.txt gives res_mods\x.txt.
                        var relativeName = path.Substring(clientPath.Length).TrimStart('\\', '/');
                        if (relativeName.StartsWith(configsFolder, StringComparison.OrdinalIgnoreCase)
                            || relativeName.Equals(readmeFile, StringComparison.OrdinalIgnoreCase)
                            || relativeName.Equals(settingsFile, StringComparison.OrdinalIgnoreCase)
                            || ours.Contains(relativeName) || built.Contains(relativeName)) {
                            continue;
                        }
                        foreignNames.Add(relativeName);
                    }
                }
                foreignNames.Sort(StringComparer.OrdinalIgnoreCase);
                return foreignNames;
            } catch (Exception error) {
                Logger.Warn("Foreign file scan failed for " + clientPath, error);
                return null;
            }
        }

        // one line per preserved original: the mod, the file and where its original is kept
        public static List<string> PreservedRecords(string clientPath) {
            try {
                // Each line reads "id: path -> originalAs", in manifest order.
                return LoadManifest(clientPath).SelectMany(pair => pair.Value.Preserved
                    .Select(file => pair.Key + ": " + file.Path + " -> " + file.OriginalAs)).ToList();
            } catch (Exception error) {
                // A read failure returns one line carrying the message, so callers always get a
                // list.
                return new List<string> { "the manifest could not be read: " + error.Message };
            }
        }

        // where a catalog package's file lives in this client's cache
        public static string CachePackagePath(CatalogData catalog, CatalogMod mod) {
            // Only the mod's first package is used. A null mod or a mod without packages gives
            // null.
            return CachePackagePath(catalog, mod?.AllPackages().FirstOrDefault());
        }

        public static string CachePackagePath(CatalogData catalog, CatalogPackage package) {
            // There is no path without a package file and a cache directory.
            if (string.IsNullOrEmpty(package?.File) || string.IsNullOrEmpty(catalog?.LocalCacheDirectory)) return null;
            if (IsHttp(package.File)) {
                // external files are named by a hash of their URL, kept flat in one folder
                string name;
                using (var md5 = MD5.Create()) {
                    // The URL's UTF-8 bytes are hashed with MD5, written as hex without dashes,
                    // cut to 12 characters and lower-cased. UrlExtension then supplies the suffix.
                    name = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(package.File))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
                }
                return Path.Combine(catalog.LocalCacheDirectory, "External", name + UrlExtension(package.File));
            }
            // an absolute path is not a cache file
            if (Path.IsPathRooted(package.File)) return null;
            // Forward slashes become backslashes, and the result is resolved to a full path from
            // LocalCacheDirectory.
            return Path.GetFullPath(Path.Combine(catalog.LocalCacheDirectory, package.File.Replace('/', '\\')));
        }

        /// <summary>
        /// Ids listed here never keep a hand change. Null means there are no such ids.
        /// </summary>
        public ISet<string> RestoreIds { get; set; }

        bool KeepsHandChange(CatalogMod mod, string reason) {
            // The reason must begin with HandChangedReason, compared ordinally, and reserved ids
            // never keep a hand change.
            return reason != null && reason.StartsWith(HandChangedReason, StringComparison.Ordinal)
                 && !IsReservedId(mod.Id) && (RestoreIds == null || !RestoreIds.Contains(mod.Id));
        }

        // the targets of the DeleteFile actions that apply to this selection
        static HashSet<string> LiveDeleteKeys(IEnumerable<CatalogMod> active, ICollection<string> selectedIds) {
            // A DeleteFile action counts when none of its ExcludesAny ids is selected and it
            // either has no RequiresAny or at least one of them is selected. For example, with {A}
            // selected, an action requiring [A, B] is included and one excluding [A] is dropped.
            // Null mods are skipped.
            return new HashSet<string>(active.Where(mod => mod != null).SelectMany(mod => mod.Actions)
                .Where(action => string.Equals(action.Type, "DeleteFile", StringComparison.Ordinal)
                              && !action.ExcludesAny.Any(selectedIds.Contains)
                              && (action.RequiresAny.Count == 0 || action.RequiresAny.Any(selectedIds.Contains)))
                .Select(action => action.TargetKey()), StringComparer.OrdinalIgnoreCase);
        }
    }
}

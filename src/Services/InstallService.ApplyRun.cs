using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Services;

public partial class InstallService
{
    private InstallResult ApplyOnce(string clientPath, ICollection<string> desiredIds, bool cleanInstall,
        Action<InstallProgress>? report, Func<bool>? canceled, bool forceReinstall,
        bool cleanConfigs, Func<IList<RunningApps.RunningApp>, RunningAppChoice>? askRunningApps)
    {
        var result = new InstallResult();
        // Set once per run: the app's own folder is kept out of clean-ups, and a cached package
        // older than this start was saved by an earlier run.
        OwnFolder = OwnAppFolder();
        _runStartedUtc = DateTime.UtcNow;
        var selectedIds = new HashSet<string>(desiredIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var catalogMods = _catalog.Categories
            .SelectMany(c => c.Groups)
            .SelectMany(g => g.Mods)
            .SelectMany(FlattenCatalogMod)
            .ToList();

        // A catalog mod can be flagged unusable. The selection may still carry its id, but an
        // unusable mod must never install. Greyed out in the UI, skipped here.
        var blocked = BlockedIds();
        // The ids are copied to a list before removal, because removing from a HashSet while it is
        // being enumerated throws.
        var greyedOut = selectedIds.Where(blocked.Contains).ToList();
        foreach (var id in greyedOut) selectedIds.Remove(id);
        if (greyedOut.Count > 0) Logger.Info("Greyed out in the catalog, not installed: " + string.Join(", ", greyedOut));

        // ACTIVE is the mods in the game right now: the selection plus every mod that runs
        // along with it. The selection stays what the user ticked, so the empty state survives
        // a restart.
        var activeIds = new HashSet<string>(selectedIds, StringComparer.OrdinalIgnoreCase);
        foreach (var c in catalogMods.Where(mod => HasSelectedDescendant(mod, selectedIds))) activeIds.Add(c.Id);
        // The implicit payload only joins the active set when something is selected, so an empty
        // selection leaves it out.
        if (selectedIds.Count > 0 && ImplicitMod() is not null) activeIds.Add(ImplicitId);

        // This check comes before any folder is inspected or changed, so a wrong path returns with
        // only this error.
        if (!File.Exists(Path.Combine(clientPath, "WorldOfTanks.exe")))
        {
            result.Errors.Add("Not a valid game client: " + clientPath);
            return result;
        }

        string version;
        try { version = DetectVersionFolder(clientPath); }
        catch (InvalidOperationException)
        {
            result.Errors.Add(string.Format(Labels.GameVersionUnreadable, clientPath));
            return result;
        }
        Logger.Info("Install: client " + clientPath + ", version folder " + version + ", clean install: " + cleanInstall);

        // A folder this process cannot write makes both the install and the uninstall fail, so
        // the apply stops before the first delete.
        var blockedPath = FirstUnwritableFolder(clientPath, version);
        // Nothing on disk has changed yet, so an early return here leaves the client as it was.
        if (blockedPath is not null)
        {
            result.Errors.Add(string.Format(Labels.ClientNotWritable, blockedPath));
            result.FailureTags.Add("CLIENT_NOT_WRITABLE");
            return result;
        }

        var manifest = LoadManifest(clientPath);
        var recorded = ReadState(clientPath);
        // A list that is there but cannot be read would pass for a client without mods: installing
        // waits until it reads again, unless the user chose to install anyway.
        if (!recorded.Ok && !AcceptUnreadableManifest)
        {
            result.Errors.Add(Labels.ManifestUnreadable);
            return result;
        }

        // Every Start Menu shortcut any recorded mod owns. The manifest is the only record of
        // them, so it is collected before any entry leaves it.
        var shortcutCandidates = manifest.Values.SelectMany(entry => entry.Shortcuts)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // What the selection on disk maps to right now, recorded before anything changes.
        var installedSelection = new HashSet<string>(InstalledSelectionIds(clientPath), StringComparer.OrdinalIgnoreCase);

        // A catalog action always targets ONE mod's files, so the set of targets reveals which
        // actions are in play this apply: a target changed when the mods sharing it that are
        // installed differ from the ones selected now.
        var actions = catalogMods
            .SelectMany(mod => mod.Actions.Select(action => new { mod.Id, Key = action.TargetKey() }))
            .ToList();
        var changedActionTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in actions.Select(action => action.Key).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Both sets start as every mod that has an action on this target. One is then cut down
            // to the installed selection and the other to the current one. For example, if A and B
            // share T, A is installed and A and B are selected now, then before = {A}, wanted =
            // {A, B}, and T counts as changed.
            var before = new HashSet<string>(
                actions.Where(action => action.Key.Equals(target, StringComparison.OrdinalIgnoreCase))
                    .Select(action => action.Id), StringComparer.OrdinalIgnoreCase);
            var wanted = new HashSet<string>(actions.Where(action => action.Key.Equals(target, StringComparison.OrdinalIgnoreCase))
                .Select(action => action.Id), StringComparer.OrdinalIgnoreCase);
            before.IntersectWith(installedSelection);
            wanted.IntersectWith(selectedIds);
            if (!before.SetEquals(wanted)) changedActionTargets.Add(target);
        }

        var changedPatchPaths = new HashSet<string>(
            changedActionTargets.Where(key => key.StartsWith("Patch>Mods>", StringComparison.OrdinalIgnoreCase))
                .Select(key => key.Substring("Patch>Mods>".Length)),
            StringComparer.OrdinalIgnoreCase);

        var activeMods = catalogMods.Where(mod => mod.RunsWhenActive(activeIds)).ToList();
        var liveDeletes = LiveDeleteKeys(activeMods.Concat(selectedIds.Count > 0 ? new[] { ImplicitMod() } : Array.Empty<CatalogMod>()), selectedIds);
        // An empty version folder never marks the manifest stale. A stale manifest is handed to
        // every InstallReason call.
        var manifestStale = !string.IsNullOrEmpty(version)
            && !string.Equals(InstalledVersion(clientPath), version, StringComparison.OrdinalIgnoreCase);
        var reasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Contested files that mods being removed had laid over the mods that stay.
        var vacated = VacatedPaths(manifest, activeIds, catalogMods, ContestedOnClient(version));

        // Relaid on every pass from the facts the manifest and the catalog already hold.
        var relaidPaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> declaredContested = _catalog is null || !_catalog.DeclaresContestedPaths
            ? Enumerable.Empty<string>()
            : _catalog.ContestedPaths;

        // The plan only holds mods that InstallReason gives a reason for, less the hand changes the
        // user keeps (as PlanUpdates decides). The reason is kept for
        // the PLAN log.
        var work = activeMods.Where(mod =>
        {
            var reason = InstallReason(mod, manifest, selectedIds, clientPath, cleanInstall,
                forceReinstall, manifestStale, changedActionTargets, changedPatchPaths, relaidPaths, liveDeletes)
                ?? VacatedReason(mod, manifest, vacated);
            if (reason is null || KeepsHandChange(mod, reason)) return false;
            reasons[mod.Id] = reason;
            return true;
        }).OrderBy(mod => mod.InstallOrder).ToList();

        // The implicit payload goes in front of the planned mods.
        var implicitMod = ImplicitMod();
        if (implicitMod is not null)
        {
            if (selectedIds.Count > 0)
            {
                var implicitReason = InstallReason(implicitMod, manifest, selectedIds, clientPath, cleanInstall,
                    forceReinstall, manifestStale, changedActionTargets, changedPatchPaths, relaidPaths, liveDeletes)
                    ?? VacatedReason(implicitMod, manifest, vacated);
                if (implicitReason is not null)
                {
                    reasons[implicitMod.Id] = implicitReason;
                    work.Insert(0, implicitMod);
                }
            }
            else
            {
                // Nothing selected -> the implicit payload leaves the client with the rest below.
                Logger.Info("Empty selection - the implicit payload is removed with the rest");
            }
        }

        // Dependency closure: every planned mod marks its action targets as changed and its
        // contested files as relaid, which may give further mods a reason to install on the same
        // pass. Repeated until no mod is added.
        while (true)
        {
            // The plan is snapshotted so that mods already in it are never re-added below.
            var planned = new HashSet<string>(work.Select(mod => mod.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var mod in work.ToList())
            {
                foreach (var action in mod.Actions)
                {
                    var key = action.TargetKey();
                    // Add returns true only the first time a target appears, so each patch path is
                    // derived once.
                    if (changedActionTargets.Add(key) && key.StartsWith("Patch>Mods>", StringComparison.OrdinalIgnoreCase))
                        changedPatchPaths.Add(key.Substring("Patch>Mods>".Length));
                }
                // A recorded mod contributes the contested files it actually owns. An unrecorded
                // one falls back to the catalog's declared contested paths.
                foreach (var path in manifest.TryGetValue(mod.Id, out var own) ? ContestedOnly(own.Files, ContestedOnClient(version)) : declaredContested)
                {
                    var normalized = NormalizeOwnedPath(path);
                    // Each relaid path keeps the lowest install order that lays it. For example,
                    // orders 30 and 10 on the same path leave 10.
                    if (!relaidPaths.TryGetValue(normalized, out var order) || order > mod.InstallOrder)
                        relaidPaths[normalized] = mod.InstallOrder;
                }
            }

            // The implicit payload is a candidate under the same rule as above: only with a
            // non-empty selection.
            var candidates = implicitMod is null || selectedIds.Count == 0
                ? activeMods
                : activeMods.Concat(new[] { implicitMod }).ToList();
            var added = candidates.Where(mod =>
            {
                if (planned.Contains(mod.Id)) return false;
                var reason = InstallReason(mod, manifest, selectedIds, clientPath, cleanInstall,
                    forceReinstall, manifestStale, changedActionTargets, changedPatchPaths, relaidPaths, liveDeletes);
                if (reason is null || KeepsHandChange(mod, reason)) return false;
                reasons[mod.Id] = reason;
                return true;
            }).ToList();
            // Each pass only adds mods not yet planned, and the candidate list is finite, so the
            // loop ends.
            if (added.Count == 0) break;
            work = work.Concat(added).OrderBy(mod => mod.InstallOrder).ToList();
        }

        foreach (var mod in work) Logger.Stage("PLAN", "mod=" + mod.Id + " reason=" + reasons[mod.Id]);

        // Peers added here come after the PLAN log, so they have no logged reason.
        work = ExpandToActionPeers(activeMods, work);

        // Clean camo mods the published patches lead to the new version are rebuilt from the
        // installed files instead of downloaded whole.
        Dictionary<string, List<PatchedFile>> patched;
        try { patched = PrepareCleanCamoPatches(clientPath, version, manifest, work, selectedIds, cleanInstall, report, canceled); }
        catch (OperationCanceledException) { result.Canceled = true; return result; }

        // Only mods with packages or asset-naming actions are checked. A stop here returns before
        // any file is removed or moved.
        if (!PreflightPackages(work.Where(mod => !patched.ContainsKey(mod.Id) && (mod.AllPackages().Any() || mod.Actions.Any(NamesAnAsset))).ToList(),
                selectedIds, result, report, canceled))
        {
            Logger.Info("Install preflight stopped the operation: 0 installed, 0 removed, " + result.Errors.Count + " error(s)");
            return result;
        }

        // Mod programs that run from files this apply replaces or removes: the caller decides
        // whether they are closed first. Closed ones are started again after the update.
        var running = askRunningApps is null ? new List<RunningApps.RunningApp>()
            : FindRunningApps(clientPath, manifest, work, activeIds, cleanInstall, catalogMods);
        var choice = running.Count > 0 ? askRunningApps!(running) : RunningAppChoice.Skip;
        if (choice == RunningAppChoice.Cancel) { result.Canceled = true; return result; }
        if (choice == RunningAppChoice.CloseAndContinue)
            foreach (var app in running.Where(RunningApps.Close))
                if (!app.Removing && !result.ClosedForUpdate.Contains(app.Name)) result.ClosedForUpdate.Add(app.Name);

        ReconcileRemovedCustomMods(clientPath, manifest, result, report);

        string? rollbackDir = null;
        Dictionary<string, ManifestEntry>? baselinedManifest = null;
        var cleared = false;
        if (cleanInstall)
        {
            if (report is not null) report(new InstallProgress { Text = Labels.Cleaning });
            var modsDir = Path.Combine(clientPath, "mods", version);
            var resModsDir = Path.Combine(clientPath, "res_mods", version);
            var modsConfigsDir = Path.Combine(clientPath, "mods", "configs");
            var resModsConfigsDir = Path.Combine(clientPath, "res_mods", "configs");
            // The space needed is the size of every folder about to be moved aside. mods/configs
            // counts only when configs are cleaned too.
            var needed = DirectorySize(modsDir) + DirectorySize(resModsDir) + DirectorySize(resModsConfigsDir)
                         + (cleanConfigs ? DirectorySize(modsConfigsDir) : 0L);
            // This starts true and is ANDed with each move, so one failed move marks the whole
            // clear as failed.
            cleared = true;
            if (HasFreeSpace(clientPath, needed))
            {
                // The folders are moved aside, so a stopped install can set them back.
                rollbackDir = Path.Combine(clientPath, RollbackDirName);
                // A leftover rollback folder is removed first, so the backup holds only this
                // apply's folders.
                TryDeleteDirectory(rollbackDir);
                Directory.CreateDirectory(rollbackDir);
                // The copy is taken before manifest.Clear below, so a canceled run can put the old
                // entries back.
                baselinedManifest = new Dictionary<string, ManifestEntry>(manifest, StringComparer.OrdinalIgnoreCase);
                cleared &= ClearForCleanInstall(modsDir, Path.Combine(rollbackDir, "mods"));
                cleared &= ClearForCleanInstall(resModsDir, Path.Combine(rollbackDir, "res_mods"));
                cleared &= ClearForCleanInstall(resModsConfigsDir, Path.Combine(rollbackDir, "res_mods_configs"));
                if (cleanConfigs)
                    cleared &= ClearForCleanInstall(modsConfigsDir, Path.Combine(rollbackDir, "mods_configs"));
            }
            else
            {
                Logger.Info("Low disk space - clean install without rollback backup");
                WipeDirectory(modsDir);
                WipeDirectory(resModsDir);
                TryDeleteDirectory(resModsConfigsDir);
                if (cleanConfigs) TryDeleteDirectory(modsConfigsDir);
                // Without a backup, the clear counts as done only when both version folders hold
                // no files. The config folders are not checked.
                cleared = !HasFiles(modsDir) && !HasFiles(resModsDir);
            }

            var tempDir = Path.Combine(clientPath, "mods", "temp");
            if (Directory.Exists(tempDir))
            {
                Logger.Info("Clean install: removing " + tempDir);
                TryDeleteDirectory(tempDir);
            }
            EnsureVersionFolders(clientPath, version);

            if (cleared)
            {
                // Client files are restored from every entry while the manifest still lists them.
                // It is emptied further down.
                foreach (var entry in manifest.Values)
                {
                    // With a rollback folder, the client files as the mods left them are copied
                    // aside first, so a stopped install can put them back.
                    if (rollbackDir is not null)
                        foreach (var restore in entry.Restores) SetAside(clientPath, rollbackDir, RollbackClientDir, restore.Path, false);
                    CatalogActionInstaller.RestoreClientFiles(clientPath, entry.Restores);
                }
                var keptByCatalog = new HashSet<string>(
                    catalogMods.SelectMany(mod => mod.KeepExisting).Select(NormalizeKeepPath),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var kv in manifest)
                {
                    // Whatever still exists after the wipe lies outside the mod folders.
                    var outside = kv.Value.Files
                        .Where(file => !keptByCatalog.Contains(file) && File.Exists(Path.Combine(clientPath, file)))
                        .ToList();
                    if (outside.Count == 0) continue;
                    Logger.Info("Clean install: removing " + outside.Count + " file(s) of " + kv.Key + " from outside the mod folders");
                    if (rollbackDir is not null)
                        foreach (var file in outside) SetAside(clientPath, rollbackDir, RollbackOutsideDir, file, true);
                    RemoveFiles(clientPath, version, outside, FilesOwnedByOthers(CountOwners(manifest), kv.Value), kv.Value.OwnFolders);
                }
                RestorePreserved(clientPath, manifest.Values.SelectMany(entry => entry.Preserved).ToList());
                foreach (var entry in manifest.Values) DropShortcuts(entry);
                manifest.Clear();
            }
            else
            {
                // If the clear failed, the manifest is kept, and the block below removes inactive
                // mods one by one.
                Logger.Error("Clean install could not empty the mod folders - keeping the manifest and removing deselected mods individually",
                    new IOException("Mod folders in use: " + clientPath));
                result.Errors.Add(Labels.CleanInstallBlocked);
            }
        }

        // This path runs for a normal apply and for a clean install whose clear failed.
        if (!cleared)
        {
            var owners = CountOwners(manifest);
            // The entries are copied to a list because the loop removes them from the manifest. Own
            // mods and ModHub mods are never in the selection; their own passes look after them.
            foreach (var kv in manifest.Where(kv => !activeIds.Contains(kv.Key) && !kv.Key.StartsWith(CustomIdPrefix, StringComparison.OrdinalIgnoreCase)
                                                   && !kv.Key.StartsWith(ModHubIdPrefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (report is not null) report(new InstallProgress { Text = Labels.Removing + " " + ModLabel(kv.Key) });
                CatalogActionInstaller.RestoreClientFiles(clientPath, kv.Value.Restores);
                // Files another entry still owns are left in place. ReleaseOwnership then drops
                // this mod's share of the count.
                RemoveFiles(clientPath, version, kv.Value.Files, FilesOwnedByOthers(owners, kv.Value), kv.Value.OwnFolders);
                RestorePreserved(clientPath, kv.Value.Preserved);
                // Only keeps this mod created itself are deleted. Files that existed before it are
                // left.
                RemoveFiles(clientPath, version, kv.Value.Keeps.Where(keep => keep.Created).Select(keep => keep.Path).ToList(), null, null);
                ReleaseOwnership(owners, kv.Value);
                DropShortcuts(kv.Value);
                manifest.Remove(kv.Key);
                result.Removed++;
            }
        }

        var customModsDir = Path.Combine(clientPath, CustomModsDirName);
        EnsureCustomModsFolder(customModsDir);
        // A custom mod is reinstalled only when forced, when it has no entry yet, when its
        // fingerprint changed or when a file it laid is gone.
        var allCustomItems = BuildCustomItems(customModsDir, version);
        var customItems = allCustomItems
            .Where(item => CustomNeedsInstall(item, clientPath, manifest, forceReinstall))
            .ToList();

        // One install is one unit of work - the catalog pass and the custom mods after it belong
        // to the same apply, so the bar keeps its place between them.
        var totalItems = work.Count + customItems.Count;
        var actionMods = implicitMod is null ? activeMods : activeMods.Concat(new[] { implicitMod }).ToList();
        var actionInstaller = new CatalogActionInstaller(clientPath, version, actionMods, activeIds);
        var installedThisRun = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failedModIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var writtenThisPass = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Files laid down by this apply, with the latest install order that laid each of them.
        var contestedClaims = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var laidThisPass = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var topLevelFolders = TopLevelFolders(clientPath);
        var workedItems = 0;

        foreach (var mod in work)
        {
            // Cancellation is checked between mods. A canceled run leaves the later mods
            // untouched.
            if (canceled?.Invoke() == true) { result.Canceled = true; break; }
            workedItems++;
            // The counter covers catalog and custom items together, for example "[2/5] " for the
            // second of five.
            var prefix = totalItems > 1 ? "[" + workedItems + "/" + totalItems + "] " : "";
            string? archive = null;
            var writtenPaths = new List<string>();
            var keptFiles = new List<KeptFile>();
            var preservedFiles = new List<PreservedFile>();
            ManifestEntry? previous = null;
            try
            {
                var missingChoices = mod.MissingPackageChoices(selectedIds).ToList();
                if (missingChoices.Count > 0)
                    throw new InvalidOperationException("No package variant matches: " + string.Join(", ", missingChoices));
                var packages = mod.EffectivePackages(selectedIds).ToList();
                // A replacement for a game library with no original to keep is refused before
                // anything of the mod is touched.
                foreach (var package in packages) RefuseUnusableLibrary(clientPath, version, package);
                // A mod with no package, action or file throws here. It is recorded as a failure
                // below and the loop moves on.
                if (mod.Packages.Count == 0 && mod.Actions.Count == 0 && string.IsNullOrEmpty(mod.File))
                    throw new InvalidOperationException("Mod has no package reference");
                Logger.Stage("BEGIN", "mod=" + mod.Id + " packages=" + packages.Count + " actions=" + mod.Actions.Count
                                      + (mod.SizeKb > 0 ? " catalog-size=" + mod.SizeKb + " KB" : ""));
                if (report is not null) report(new InstallProgress { Text = prefix + Labels.Installing + " " + ModLabel(mod) });

                var claimedByMod = new HashSet<string>(mod.KeepExisting.Select(NormalizeKeepPath), StringComparer.OrdinalIgnoreCase);
                // The previous install is removed first. Files of other mods, files this mod keeps
                // existing (also at their remapped path) and its recorded keeps are protected.
                patched.TryGetValue(mod.Id, out var patchedFiles);
                if (manifest.TryGetValue(mod.Id, out previous))
                {
                    CatalogActionInstaller.RestoreClientFiles(clientPath, previous.Restores);
                    var owners = FilesOwnedByOthers(CountOwners(manifest), previous);
                    foreach (var path in claimedByMod)
                    {
                        owners.Add(path);
                        var rewritten = RemapEntryPath(path, version, null);
                        if (rewritten is not null) owners.Add(rewritten);
                    }
                    foreach (var keep in previous.Keeps) owners.Add(keep.Path);
                    // Installed files the patched mod keeps as they are stay for the lay-down.
                    foreach (var file in patchedFiles ?? new List<PatchedFile>()) if (file.Kept is not null) owners.Add(file.Kept);
                    RemoveFiles(clientPath, version, previous.Files, owners, previous.OwnFolders);
                    manifest.Remove(mod.Id);
                }

                if (patchedFiles is not null) LayDownPatchedFiles(clientPath, patchedFiles, writtenPaths, canceled);
                else for (var pkgIndex = 0; pkgIndex < packages.Count; pkgIndex++)
                {
                    var package = packages[pkgIndex];
                    var suffix = packages.Count > 1 ? " (" + (pkgIndex + 1) + "/" + packages.Count + ")" : "";
                    archive = EnsureLocalPackage(package, mod.Id, prefix, ModLabel(mod) + suffix, report, canceled);
                    // Before the bytes are unpacked over the client folders below: a rejected archive
                    // must be rejected at verification, not after an installed backup.
                    VerifyArchiveSignature(archive, mod.Id, IsInCache(archive));
                    var preserved = PreserveClientOriginal(clientPath, version, package);
                    if (preserved is not null) preservedFiles.Add(preserved);
                    // Two catalog mods can ship the very same archive on the very same
                    // install path. The twin reuses the tree the package's own mod laid down
                    // in this same pass instead of unpacking it twice.
                    var contentKey = ContentKeyOf(package.File) + "|" + (package.UnpackTo ?? String.Empty);
                    List<string> written;
                    if (laidThisPass.TryGetValue(contentKey, out var alreadyLaid))
                    {
                        written = alreadyLaid;
                        Logger.Stage("SHARED", "mod=" + mod.Id + " package=" + PackageDisplayName(package.File)
                                               + " already laid down in this run, " + written.Count + " file(s) kept");
                    }
                    else
                    {
                        written = ExtractPackage(archive, clientPath, version, prefix + Labels.Installing + " " + ModLabel(mod) + suffix,
                            report, canceled,
                            AllFilesExcept(manifest, mod.Id), package.UnpackTo, claimedByMod, keptFiles);
                        laidThisPass[contentKey] = written;
                    }
                    writtenPaths.AddRange(written);
                    // The same path from a second archive is one entry carrying the latest order.
                    foreach (var written_i in written)
                    {
                        writtenThisPass.Add(written_i);
                        // Each path keeps the highest install order that wrote it. Mods at
                        // int.MaxValue never claim a path.
                        if (mod.InstallOrder != int.MaxValue
                            && (!contestedClaims.TryGetValue(written_i, out var earlier) || mod.InstallOrder > earlier))
                            contestedClaims[written_i] = mod.InstallOrder;
                    }
                }

                var stampRecord = WriteVersionStamp(clientPath, mod);
                if (stampRecord is not null) writtenPaths.Add(stampRecord);

                // Shared and repeated packages can list a path twice, so the manifest stores it
                // once.
                var owned = writtenPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                manifest[mod.Id] = new ManifestEntry
                {
                    Package = mod.InstallFingerprint(selectedIds),
                    Files = owned,
                    Keeps = DistinctKeeps(keptFiles),
                    OwnFolders = OwnFoldersUnderClient(clientPath, version, owned, topLevelFolders),
                    Preserved = preservedFiles
                };
                installedThisRun.Add(mod.Id);
                result.InstalledIds.Add(mod.Id);
                result.Installed++;
                Logger.Stage("OK", "mod=" + mod.Id + " files=" + writtenPaths.Count + (keptFiles.Count > 0 ? " kept=" + keptFiles.Count : ""));
                if (packages.Count > 0 && writtenPaths.Count == 0)
                    Logger.Warn("Mod " + mod.Id + " unpacked " + packages.Count +
                                " package(s) and wrote no file into the mod folders - it is recorded as installed but changes nothing");
            }
            catch (OperationCanceledException)
            {
                // Only files this attempt wrote are removed. Files any other manifest entry owns
                // stay.
                var partial = WrittenThisRun(writtenPaths, keptFiles);
                if (partial.Count > 0) RemoveFiles(clientPath, version, partial, AllFilesExcept(manifest, mod.Id), null);
                PutPreservedBack(clientPath, preservedFiles, previous);
                Logger.Stage("CANCELED", "mod=" + mod.Id + " (stopped by the user)");
                result.Canceled = true;
                break;
            }
            catch (Exception ex)
            {
                var partial = WrittenThisRun(writtenPaths, keptFiles);
                if (partial.Count > 0) RemoveFiles(clientPath, version, partial, AllFilesExcept(manifest, mod.Id), null);
                PutPreservedBack(clientPath, preservedFiles, previous);
                // A 7z that unpacks differently the second time over the same bytes is the
                // computer's fault, not the package's.
                var unstable = ProbeUnstableComputer(archive, ex);
                if (unstable is not null) ex = new UnstableComputerException(unstable, ex);
                Logger.Stage("FAIL", "mod=" + mod.Id + " " + ErrorClassifier.Describe(ex, archive, "UNKNOWN"));
                Logger.Error("Install failed for " + mod.Id, ex);
                // The archive that failed is dropped, so the next apply fetches it again instead
                // of reusing it.
                DropBadPackage(archive, ex);
                result.Errors.Add(mod.Id + ": " + ex.Message);
                result.FailureTags.Add(ErrorClassifier.Classify(ex, "ARCHIVE_CORRUPT"));
                failedModIds.Add(mod.Id);
            }
        }

        // A canceled run skips the action phase and the custom mods.
        if (!result.Canceled)
            ApplyActionPhase(clientPath, actionInstaller, manifest, result, changedActionTargets, installedThisRun,
                failedModIds, writtenThisPass, contestedClaims, report, canceled, writtenThisPass);
        // Own mods whose files the catalog pass wrote over are laid again on top.
        if (!result.Canceled)
            ApplyCustomMods(clientPath, version, customItems.Concat(CustomItemsOverwritten(allCustomItems, customItems, manifest, writtenThisPass)).ToList(),
                manifest, result, report, canceled, work.Count, totalItems);

        if (rollbackDir is not null)
        {
            if (result.Canceled)
            {
                // Only now, when the install is known to have stopped: after a successful run
                // letting go of the backup is what makes the loss of the previous mods
                // irreversible. The manifest points at the same folders, so it goes with them.
                if (report is not null) report(new InstallProgress { Text = Labels.Cleaning });
                var back = RestoreDirectory(Path.Combine(clientPath, "mods", version), Path.Combine(rollbackDir, "mods"));
                back &= RestoreDirectory(Path.Combine(clientPath, "res_mods", version), Path.Combine(rollbackDir, "res_mods"));
                back &= RestoreDirectory(Path.Combine(clientPath, "res_mods", "configs"), Path.Combine(rollbackDir, "res_mods_configs"));
                if (cleanConfigs)
                    back &= RestoreDirectory(Path.Combine(clientPath, "mods", "configs"), Path.Combine(rollbackDir, "mods_configs"));
                // Preserved originals go back under their kept names before the mod files set
                // aside return to their places.
                RefilePreserved(clientPath, rollbackDir, baselinedManifest!.Values);
                back &= BringBackSetAside(clientPath, rollbackDir, RollbackOutsideDir);
                back &= BringBackSetAside(clientPath, rollbackDir, RollbackClientDir);
                manifest.Clear();
                foreach (var kv in baselinedManifest!) manifest[kv.Key] = kv.Value;
                // After the rollback the client holds the previous mods again, so nothing from
                // this run counts as installed.
                result.Installed = 0;
                result.InstalledIds.Clear();
                Logger.Info("Clean install stopped - rolled back to the previous mods");
                // What could not be put back stays in a kept copy of the backup.
                if (!back) { KeepRollback(clientPath, rollbackDir, result); rollbackDir = null; }
            }
            // The backup is deleted whether or not it was used, unless it was kept above.
            if (rollbackDir is not null) TryDeleteDirectory(rollbackDir);
        }
        // This runs again after any rollback, so the version folders exist whatever the outcome.
        EnsureVersionFolders(clientPath, version);

        SyncDesktopShortcuts(clientPath, manifest, shortcutCandidates);

        // Blocked ids that were installed, and ids greyed out this run, are saved back into the
        // selection. The user's ticks survive even though these mods were not installed.
        var survivors = installedSelection.Where(blocked.Contains).Concat(greyedOut);
        var notSaved = SaveManifest(clientPath, manifest, selectedIds.Concat(survivors), recorded.ConfigsChecked, version,
            _catalog?.ContentVersion, _catalog?.GameVersion, recorded.ModHubBlock);
        if (notSaved is not null)
        {
            result.Errors.Add(string.Format(Labels.ManifestNotSaved, notSaved.Message));
            result.FailureTags.Add(ErrorClassifier.Classify(notSaved, "UNKNOWN"));
        }
        RefreshVersionStamp(clientPath, manifest);
        TryClearGameDataCache(clientPath);

        Logger.Info("Install finished: " + result.Installed + " installed, " + result.Removed + " removed, " + result.Errors.Count + " error(s)");
        return result;
    }
}

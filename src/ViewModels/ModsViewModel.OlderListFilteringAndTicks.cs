using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        private void LoadInstalledState(SelectionSync sync = SelectionSync.FromManifest)
        {
            // Without a client there is no manifest to be unreadable, so any earlier unreadable
            // flag is dropped.
            if (string.IsNullOrEmpty(ActiveClientPath))
            {
                ManifestUnreadable = false;
                return;
            }
            // Without a catalog there are no rows to stamp; the unreadable flag is left as it was.
            if (_catalog == null) return;

            // Read the game's root state file first - it is the installed set's source of truth, version
            // included.
            var clientPath = ActiveClientPath;
            var state = InstallService.ReadState(clientPath);
            if (!state.Ok)
            {
                // Remember how the retry should settle the display once the manifest can be read.
                _manifestRetrySync = sync;

                // Only the first failed read records what is ticked on screen. Counting again on a later
                // one would count the half-read display's ticks instead.
                if (!ManifestUnreadable)
                {
                    // The display isn't blanked - the ticks on screen stay as they are.
                    _manifestRetryTicks = new HashSet<string>(
                        AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id!),
                        StringComparer.OrdinalIgnoreCase);
                    // Logged only on the first failed read, together with the tick snapshot, so
                    // repeated retries don't repeat the warning.
                    Logger.Warn("Manifest unreadable for " + clientPath + ": " + state.Error + " - keeping " + AllMods().Count(m => m.IsChecked) + " tick(s) on screen, nothing changed");
                }
                ManifestUnreadable = true;
                RaisePendingChanged();
                return;
            }

            // Cleared before anything is stamped, so the display no longer treats the manifest as
            // blocked.
            ManifestUnreadable = false;
            // A readable manifest ends an override: who the mods belong to is the installed state's business
            // again.
            ManifestOverridden = false;
            // Both sets compare ids case-insensitively, matching every other id lookup in this
            // class.
            var installedIds = new HashSet<string>(state.Installed, StringComparer.OrdinalIgnoreCase);
            var selected = new HashSet<string>(state.Selection, StringComparer.OrdinalIgnoreCase);

            // Was the game updated since the mods were installed? The state file records the mods folder
            // version the install ran against; when the current client's folder differs, no installed mod
            // counts as installed any more and Install reinstalls them for the new version.
            var manifestVersion = state.Version;
            var currentVersion = GameClientService.ModsVersion(ActiveClientPath);
            // An update needs installed mods, both versions known, and a current version other
            // than "?". Any missing piece means no update verdict, and the mods stay installed.
            var isUpdated = installedIds.Count > 0
                && !string.IsNullOrEmpty(manifestVersion)
                && !string.IsNullOrEmpty(currentVersion)
                && currentVersion != "?"
                && !manifestVersion.Equals(currentVersion, StringComparison.OrdinalIgnoreCase);
            var detectedVersion = DetectActiveClientVersion();

            // Installed is stamped per mod from the state file's set, and only where every selection
            // container above the mod is installed too.
            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in AllMods())
            {
                var viaInstall = mod.Id != null && installedIds.Contains(mod.Id);
                var viaSelection = mod.Id != null && selected.Contains(mod.Id);
                if (viaSelection) matched.Add(mod.Id!);
                // Sub-categories are never installed. Mods that affect packages are judged by the
                // selection, others by the installed set. Both also need every content-carrying
                // container above them installed and no game update.
                mod.IsInstalled = !mod.IsSubCategory && (mod.AffectsPackages ? viaSelection : viaInstall)
                                  && SelectionContainersInstalled(mod, installedIds)
                                  && !isUpdated;
                // Only a FromManifest load overwrites the ticks. DropRemoved only clears ticks the selection
                // no longer holds; any other sync leaves them as they are.
                if (sync == SelectionSync.FromManifest)
                    mod.IsChecked = viaSelection && !mod.IsSubCategory;
                else if (sync == SelectionSync.DropRemoved && mod.IsChecked && !viaSelection)
                    mod.IsChecked = false;
            }

            // A full manifest load restores the default pick under every selected sub-category and records
            // the resulting ticks as the yardstick for what the player changes afterwards.
            if (sync == SelectionSync.FromManifest)
            {
                foreach (var mod in AllMods().Where(mod => mod.IsSubCategory && mod.Id != null && selected.Contains(mod.Id)))
                {
                    mod.SelectDefaultDescendant(false);
                }
                // Taken after the default picks are restored, so those defaults are part of the
                // baseline rather than counted as the player's changes.
                _manifestSelection = new HashSet<string>(AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id!), StringComparer.OrdinalIgnoreCase);
                _manifestClientPath = ActiveClientPath;
            }

            // The shape of the manifest and what the display made of it.
            var ticked = AllMods().Count(m => m.IsChecked && m.Id != null);
            // Selected ids with no catalog row, not counting "_implicit", which is left out of
            // this count.
            var parked = selected.Count(id => !matched.Contains(id) && !string.Equals(id, "_implicit", StringComparison.OrdinalIgnoreCase));
            RecordRemovedMods(selected, installedIds);

            Logger.Info($"Manifest read: {clientPath} - {state.Installed.Count} installed, {selected.Count} selected, {ticked} ticked, {parked} with no catalog row (sync {sync})" + (state.SavedSelection != null && state.SavedSelection.Any(id => string.Equals(id, "_implicit", StringComparison.OrdinalIgnoreCase)) ? ", _implicit saved as a selection" : ""));

            if (isUpdated)
            {
                Logger.Info("Game updated: mod folder " + manifestVersion + " -> " + currentVersion + " (game version " + (detectedVersion ?? "?") + "); installed mods marked for reinstall");

                // The reinstall notice is only posted when installing isn't gated for the detected
                // version.
                if (!InstallIsGated(detectedVersion))
                {
                    SetNotice(string.Format(Loc("Mods.GameUpdatedReinstall", "The game was updated to {0} - press Install to reinstall your mods for the new version."), detectedVersion), 0);
                }
            }
            else ClearGameUpdatedNotice();
            RaisePendingChanged();
        }

        private async Task<bool> EnsureDiskSpaceAsync()
        {
            try
            {
                long needBytes = PendingDownloadKb * 1024L;
                // Nothing to download (zero or a negative figure) means nothing to measure, so the
                // install proceeds.
                if (needBytes <= 0) return true;
                // Install stages packages on the cache drive and copies them into the game drive, so either
                // drive can run short. The bar is the download, the staging copy and headroom.
                var dataRoot = Path.GetPathRoot(_configuration.DataDirectory);
                var gameRoot = Path.GetPathRoot(ActiveClientPath);
                bool sameDrive = string.Equals(dataRoot, gameRoot, StringComparison.OrdinalIgnoreCase);
                // Worked example for a 500 MB download: on separate drives the cache drive needs
                // 500 + 200 = 700 MB and the game drive 2 × 500 + 200 = 1200 MB. On one shared
                // drive the two bars add up to 500 + 200 + 1000 = 1700 MB.
                long needOnData = needBytes + 200L * 1024 * 1024 + (sameDrive ? needBytes * 2 : 0);
                long needOnGame = needBytes * 2 + 200L * 1024 * 1024;
                long freeData = new DriveInfo(dataRoot!).AvailableFreeSpace;
                long freeGame = sameDrive ? freeData : new DriveInfo(gameRoot!).AvailableFreeSpace;
                bool cacheShort = freeData < needOnData;
                // On a shared drive the game drive is never judged on its own, because needOnData
                // already carries the game drive's copy.
                bool gameShort = !sameDrive && freeGame < needOnGame;
                if (!cacheShort && !gameShort) return true;
                // The figure shown to the player is the larger of the two shortfalls, so freeing
                // that much covers whichever drive is further behind.
                long missing = Math.Max(cacheShort ? needOnData - freeData : 0, gameShort ? needOnGame - freeGame : 0);
                Logger.Info("Disk space short: need ~" + Downloader.FormatSize(missing) + " more (cache free " + Downloader.FormatSize(freeData) + ", game free " + Downloader.FormatSize(freeGame) + ")");

                // Only offer to clear when that is what closes the gap on the cache drive.
                var cacheDir = CacheInfo.RootFor(_configuration.DataDirectory!);
                long cacheSize = 0;
                await Task.Run(() => cacheSize = CacheInfo.Size(cacheDir));
                // The clear-cache offer needs the cache drive to be short and the cache to be at
                // least as large as that shortfall. Otherwise the plain "free some space" message
                // is shown.
                if (cacheShort && cacheSize >= missing)
                {
                    if (AppDialog.Show(Application.Current.MainWindow,
                            string.Format(Loc("Mods.DiskShortClearCache", "Not enough free disk space for this installation (about {0} more is needed).\n\nClear the downloaded packages cache ({1}) and continue? The packages will be downloaded again when needed."),
                                          Downloader.FormatSize(missing), Downloader.FormatSize(cacheSize)),
                            Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return false;
                    await Task.Run(() => CacheInfo.Clear(cacheDir));
                    return true;
                }
                // The shortfall is on the game drive (or the cache alone can't close it), so clearing the
                // cache is the wrong offer here.
                AppDialog.Show(Application.Current.MainWindow,
                    string.Format(Loc("Mods.DiskShort", "Not enough free disk space for this installation - about {0} more is needed.\n\nFree some disk space and try again."),
                                  Downloader.FormatSize(missing)),
                    Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn("Disk space check failed", ex);
                // A failing check lets the install go ahead rather than blocking it.
                return true;
            }
        }

        // Game Center only holds a session for the server it is signed in on. When the client about to start
        // belongs to another server, the player is asked before the game opens its own login screen.
        private bool ConfirmRealmBeforeLaunch()
        {
            var clientRealm = GameClientService.GameCenterRealm(ActiveClientPath);
            // A client with no known realm starts without asking.
            if (clientRealm == null) return true;
            var selected = GameClientService.GameCenterSelectedClient();
            var selectedRealm = selected == null ? null : GameClientService.GameCenterRealm(selected);
            if (selectedRealm == null || string.Equals(clientRealm, selectedRealm, StringComparison.OrdinalIgnoreCase))
                return true; // same server (or nothing selected) - the stored session will serve

            Logger.Info("Play: Game Center is on " + selectedRealm + ", the client to start is " + clientRealm);
            if (AppDialog.Show(
                    string.Format(Loc("Mods.RealmMismatch", "Game Center is set to the {0} server, but the client about to start is {1}.\n{2}\n\nGame Center only holds a session for the server it is signed in on, so the game will open its own login screen and ask for your name and password.\n\nStart it anyway?"), selectedRealm, clientRealm, ActiveClientPath),
                    Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                return true;

            Logger.Info("Play cancelled over the realm mismatch");
            return false;
        }

        private void LaunchGame(string? arguments = null)
        {
            try
            {
                if (string.IsNullOrEmpty(ActiveClientPath))
                {
                    Logger.Info("Play pressed with no active client");
                    return;
                }
                // A double-click would otherwise start the game a second time before the first one shows up.
                var now = DateTime.UtcNow;
                if ((now - _lastPlayClick).TotalSeconds < 5)
                {
                    Logger.Info("Play ignored (pressed again within 5s)");
                    return;
                }
                // Stamped before the checks below, so a press that then stops (game running, no
                // executable, realm dialog declined) still starts a fresh 5 s window.
                _lastPlayClick = now;

                if (GameClientService.IsClientRunning(ActiveClientPath))
                {
                    SetNotice(Loc("Mods.GameAlreadyRunning", "The game is already running."), 5);
                    Logger.Info("Play pressed while the game is already running");
                    return;
                }
                var exe = Path.Combine(ActiveClientPath, "WorldOfTanks.exe");
                if (!File.Exists(exe))
                {
                    Logger.Error("Play: no game executable at " + exe, null);
                    return;
                }
                // The realm question comes before Game Center is started, so a declined launch
                // starts nothing.
                if (!ConfirmRealmBeforeLaunch()) return;
                // Game Center must be up before the game starts.
                GameClientService.EnsureGameCenterRunning(ActiveClientPath);
                // Shell execute with the client folder as the working directory.
                Process.Start(new ProcessStartInfo { FileName = exe, Arguments = arguments ?? string.Empty, WorkingDirectory = ActiveClientPath, UseShellExecute = true });
                Logger.Info("Game launched: " + exe + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments));
                IsLaunching = true;
                // Hand the screen back while the game opens, not when it finishes loading.
                if (_configuration.Config.Options.MinimizeOnPlay)
                    (Application.Current?.MainWindow as Views.MainWindow)?.StepAsideForGame();
            }
            catch (Exception ex) { IsLaunching = false; RefreshGameRunning(); Logger.Error("Failed to launch the game", ex); }
        }

        private void OnLanguageChanged()
        {
            if (_catalog != null) ApplyCatalogLanguage();

            foreach (var category in Categories) category.NotifyLanguageChanged();
            RebuildSelectedPanel();
            OnPropertyChanged(nameof(ConflictBlockText));
            OnPropertyChanged(nameof(HasConflictBlock));
            OnPropertyChanged(nameof(GameRunningText));
            OnPropertyChanged(nameof(ManifestBlockText));
            OnPropertyChanged(nameof(HasAnyMessage));
            OnPropertyChanged(nameof(OutdatedNoticeText));
            OnPropertyChanged(nameof(HasOutdatedNotice));
            // Per-item language-only refresh - the tree itself is not rebuilt.
            foreach (var mod in AllMods()) mod.NotifyLanguageChanged();
        }

        // Applies only the changed arrangement, so groups that are already showing stay in place.
        private void ApplyVisibleGroups(List<ModGroup> target)
        {
            // Nothing changed - leave the list and its scroll position alone.
            if (VisibleGroups.Count == target.Count && VisibleGroups.SequenceEqual(target)) return;

            var keep = new HashSet<ModGroup>(target);

            // A search that doesn't change the category keeps most of the same groups; regenerating
            // every container on each keystroke is what made typing heavy. When little is kept, the list
            // is simply refilled.
            var keptCount = VisibleGroups.Count(keep.Contains);
            // Refill when the groups kept are at most half the groups dropped. For example, 10
            // shown with 3 kept: 6 <= 7, so refill. With 4 kept: 8 <= 6 is false, so patch in
            // place. An empty list gives 0 <= 0 and is simply filled.
            if (keptCount * 2 <= VisibleGroups.Count - keptCount)
            {
                VisibleGroups.Clear();
                foreach (var group in target) VisibleGroups.Add(group);
                return;
            }
            // Removal runs backwards so removing an entry doesn't shift the indices still to be
            // visited.
            for (int i = VisibleGroups.Count - 1; i >= 0; i--)
                if (!keep.Contains(VisibleGroups[i])) VisibleGroups.RemoveAt(i);
            // Walks the target in order and inserts each group not already at its index. The
            // trailing loop then trims anything left past the target's length.
            for (int i = 0; i < target.Count; i++)
                if (i >= VisibleGroups.Count || !ReferenceEquals(VisibleGroups[i], target[i]))
                    VisibleGroups.Insert(i, target[i]);
            while (VisibleGroups.Count > target.Count) VisibleGroups.RemoveAt(VisibleGroups.Count - 1);
        }

        // Single entry point for recomputing search/outdated-filter visibility - sets every mod's SearchOpen /
        // SearchVisible and every group's search state. The needle is empty while the box holds a jump, so
        // the outdated filter (or nothing) decides then.
        private void ApplySearchVisibility()
        {
            // While the box holds a jump, text search is off and only the outdated filter can
            // match.
            var needle = SearchJumpMode ? string.Empty : (SearchText ?? string.Empty).Trim();

            // What "matches" means: mod-name text under a search, or membership in the behind-set under
            // the outdated filter.
            Func<ModItem, bool>? matches = null;
            // Text search takes precedence; the outdated filter applies only with an empty needle
            // and outdated mods present.
            if (needle.Length > 0)
            {
                matches = mod =>
                    mod.Name != null &&
                    mod.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            else if (OutdatedFilterActive && HasOutdated)
            {
                var behind = new HashSet<string>(
                    _outdated!.Select(mod => mod.Id), StringComparer.OrdinalIgnoreCase);
                matches = mod => mod.Id != null && behind.Contains(mod.Id);
            }

            foreach (var group in Categories.SelectMany(c => c.Groups))
            {
                // With no filter every group drops its search state and every row shows again.
                if (matches is null)
                {
                    group.ApplySearchState(false, false, false);
                    foreach (var mod in group.Mods) ClearSearchMarks(mod);
                    continue;
                }

                var anyMatch = false;
                foreach (var mod in group.Mods)
                {
                    if (MarkRows(mod, matches, false)) anyMatch = true;
                }

                // When only the group title matches, everything under it is shown.
                var titleHit = !anyMatch && needle.Length > 0 && group.Name != null &&
                               group.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                if (titleHit) foreach (var m in group.Mods) ClearSearchMarks(m);

                group.ApplySearchState(true, anyMatch, titleHit);
            }
        }

        // Flipping the filter refreshes the list right away - the list it names is the list on screen.
        public bool OutdatedFilterActive
        {
            get => _outdatedFilterActive;
            set
            {
                if (_outdatedFilterActive == value) return;
                _outdatedFilterActive = value;
                OnPropertyChanged(nameof(OutdatedFilterActive));
                ApplySearchVisibility();
                RaiseOutdatedChanged();
            }
        }

        // Marks a subtree for the current search. Returns whether this subtree holds a direct match.
        // ancestorHit is true when an ANCESTOR matched: the children of a matching row always show, even
        // when they don't match themselves.
        private static bool MarkRows(ModItem mod, Func<ModItem, bool> matches, bool ancestorHit)
        {
            var directHit = matches(mod);
            var childHit = false;
            foreach (var child in mod.Children)
                if (MarkRows(child, matches, ancestorHit || directHit)) childHit = true;
            // A row opens only for a hit below it, not for its own match.
            mod.SearchOpen = childHit;
            // Show if this row matched, OR an ancestor matched, OR a descendant did (so the path down to the
            // real hit stays intact). Only when nothing above or below has anything to say does the row hide.
            mod.SearchVisible = directHit || childHit || ancestorHit;
            return directHit || childHit;
        }

        // Resets the search marks of a whole subtree, so no stale marks are left over from an earlier search.
        private static void ClearSearchMarks(ModItem mod)
        {
            mod.SearchOpen = false;
            // Cleared rows are visible; hiding happens only through MarkRows.
            mod.SearchVisible = true;
            foreach (var child in mod.Children) ClearSearchMarks(child);
        }

        private void RebuildVisibleGroups()
        {
            var clock = Stopwatch.StartNew();
            var target = new List<ModGroup>();
            foreach (var category in Categories.Where(c => !c.IsUnavailable))
                foreach (var group in category.Groups)
                {
                    group.OwnerCategory = category;
                    target.Add(group);
                }

            // Search marks are applied before the mode branches, so all three views show the same
            // filtered rows.
            ApplySearchVisibility();
            // Every group's flat-view flags are reset before the mode runs, including groups of
            // unavailable categories, so a mode never inherits another mode's flags.
            foreach (var group in Categories.SelectMany(c => c.Groups))
            {
                group.ShowCategoryBanner = false;
                group.SuppressOwnHeader = false;
                group.CategoryCollapsed = false;
                group.CategoryGroups = null;
                // Flat mode is off by default; the All Categories look turns it on.
                group.InFlatMode = false;
                foreach (var mod in group.Mods.SelectMany(Flatten))
                    mod.InFlatMode = false;
            }
            if (ShowAllCategories)
            {
                _searchListActive = false;

                // A banner per category, built in code.
                foreach (var category in Categories.Where(c => !c.IsUnavailable))
                {
                    var allGroups = category.Groups.ToList();
                    var firstGroup = true;
                    foreach (var group in allGroups)
                    {
                        group.SetCategoryHidden(false);
                        // Only the first group of a category carries its banner; the rest sit flush under it.
                        group.InFlatMode = true;
                        foreach (var mod in group.Mods.SelectMany(Flatten)) mod.InFlatMode = true;
                        if (firstGroup)
                        {
                            group.CategoryBannerName = category.DisplayName;
                            group.CategoryBannerGlyph = category.IconGlyph;
                            group.CategoryBannerPathData = category.IconPathData;
                            group.CategoryBannerPathStroked = category.IconPathStroked;
                            group.ShowCategoryBanner = true;
                            // Arrow + mods stack as one unit in this view.
                            group.CategoryExpanded = true;
                            group.OwnerCategory = category;
                            group.CategoryGroups = allGroups;
                            // A category whose only group is named for it shows ONE banner, not its
                            // banner over a second near-identical title.
                            group.SuppressOwnHeader = allGroups.Count == 1;
                            firstGroup = false;
                        }
                    }
                }
                ApplyVisibleGroups(target);
                LogRebuild(clock, "flat");
                OnPropertyChanged(nameof(AreAllVisibleExpanded));
                OnPropertyChanged(nameof(CanReset));
                return;
            }

            if (IsSearchFiltering)
            {
                // Search owns the list while its box has text; clearing the box brings the category back.
                if (!_searchListActive)
                    Logger.Info("Mod list showing search results for \"" + (SearchText ?? string.Empty).Trim() + "\"");
                _searchListActive = true;
                ApplyVisibleGroups(target);
                LogRebuild(clock, "search");
                OnPropertyChanged(nameof(AreAllVisibleExpanded));
                OnPropertyChanged(nameof(CanReset));
                return;
            }

            if (_searchListActive)
                Logger.Info("Mod list back to the category view");
            _searchListActive = false;
            foreach (var group in target)
                group.SetCategoryHidden(SelectedCategory == null || !ReferenceEquals(group.OwnerCategory, SelectedCategory));
            ApplyVisibleGroups(target);
            LogRebuild(clock, "category");
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
            OnPropertyChanged(nameof(CanReset));
        }

        // Only the slow passes are interesting - a fast keystroke in search legitimately rebuilds in a few
        // milliseconds.
        private static void LogRebuild(Stopwatch stopwatch, string mode)
        {
            stopwatch.Stop();
            // Passes under 8 ms aren't logged.
            if (stopwatch.ElapsedMilliseconds >= 8)
                Logger.Stage("PERF", "mod list re-flagged (" + mode + ") in " + stopwatch.ElapsedMilliseconds + " ms");
        }

        // Unticking everything asks first whenever something is selected.
        private void ResetSelection()
        {
            if (HasSelection)
            {
                if (AppDialog.Show(Application.Current.MainWindow,
                        Loc("Mods.ResetConfirm", "This unticks every mod you have selected. The undo arrow beside this button takes it back."),
                        Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            // The strip's result line goes with the selection it described.
            InstallFailureText = string.Empty;
            SetAll(false);
        }

        private void SetAll(bool value)
        {
            if (!value)
            {
                // Unticking covers every category, not just the visible groups.
                ModItem.ClearSelectionBranches(Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods));
                return;
            }

            // Only visible groups, so check-all never writes into a part of the list the player can't see.
            foreach (var mod in VisibleGroups.SelectMany(g => g.Mods).Where(m => !m.IsUnavailable))
            {
                mod.SelectDefaultDescendant(true);
            }
        }

        private void OnModExpansionChanged(ModItem mod)
        {
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
            var list = _configuration.Config.CollapsedMods;
            // Only collapsed mods with children are remembered. Expanding, or having no children,
            // removes the id.
            if (mod.IsExpanded || !mod.HasChildren) list.Remove(mod.Id!);
            else if (!list.Contains(mod.Id!)) list.Add(mod.Id!);
            // Bulk expand/collapse writes its own end state once after the pass - saving per mod would
            // rewrite the config a few hundred times for one click.
            if (!_bulkExpansion) _configuration.Save();
        }

        private void OnGroupExpansionChanged(ModGroup group)
        {
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
            var list = _configuration.Config.CollapsedGroups;
            var id = group.PersistId ?? group.Name;
            // A group without a header is never stored as collapsed. Groups with no PersistId are
            // keyed by name.
            if (group.IsExpanded || !group.ShowHeader) list.Remove(id);
            else if (!list.Contains(id)) list.Add(id);
            _configuration.Save();
        }

        private void RegisterGroup(CategoryItem category, ModGroup group)
        {
            foreach (var root in group.Mods) HookModTree(root, null, 0, group, category);
            group.AttachChildListeners();
            // Expansion is restored before the handler is attached, so restoring it doesn't write
            // the config back.
            group.InitializeExpansion(!_configuration.Config.CollapsedGroups.Contains(group.PersistId ?? group.Name));
            group.ExpansionChanged += OnGroupExpansionChanged;
            category.Groups.Add(group);
        }

        private void HookModTree(ModItem mod, ModItem? parent, int depth, ModGroup group, CategoryItem category)
        {
            mod.Parent = parent;
            mod.Depth = depth;
            mod.GroupId = group.GroupId;
            mod.GroupName = group.Name;
            mod.CategoryNameKey = category.NameKey;

            mod.PropertyChanged += OnModCheckedPropagate;

            if (mod.HasChildren)
            {
                // Same order as for groups: the restored state is set before the expansion handler
                // is hooked.
                mod.InitializeExpansion(!_configuration.Config.CollapsedMods.Contains(mod.Id!));
                mod.ExpansionChanged += OnModExpansionChanged;
            }

            // Children get this mod as parent and one more level of depth; group and category are
            // shared by the whole tree.
            foreach (var child in mod.Children) HookModTree(child, mod, depth + 1, group, category);
        }

        // Checking a descendant switches its radio-button container and forces every ancestor checked.
        // Unchecking a mod strips every checked descendant.
        private void OnModCheckedPropagate(object? sender, PropertyChangedEventArgs e)
        {
            // The guard keeps the ticks set below from re-entering this handler. Each change is
            // propagated once, from the mod the player touched.
            if (_propagatingChecks || e.PropertyName != nameof(ModItem.IsChecked)) return;
            var mod = (ModItem)sender!;
            _propagatingChecks = true;
            try
            {
                if (mod.IsChecked)
                {
                    // A shared option doesn't pull its parents on; anything else ticks every ancestor
                    // that isn't a sub-category and settles the radios on the way up.
                    for (var parent = mod.Parent; parent != null && !mod.IsSharedOption; parent = parent.Parent)
                    {
                        // Sub-category ancestors are never ticked, but their radio runs are still
                        // settled.
                        if (!parent.IsSubCategory) parent.IsChecked = true;
                        ClearRadioSiblings(parent);
                        EnsureRequiredRadio(parent);
                    }
                    ClearRadioSiblings(mod);
                    EnsureRequiredRadio(mod);
                }
                else
                {
                    UncheckSubtree(mod);
                }
            }
            finally { _propagatingChecks = false; }
            // Raised only after the guard is released, and only when propagation completed without
            // throwing.
            RaisePendingChanged();
            NoteSelectionChanged(mod);
        }

        // Each mod's size is what its catalog entry resolves to under the current ticks.
        private void RefreshResolvedSizes()
        {
            // A mod's size depends on what else is ticked, so every row is recomputed against the
            // full current tick set.
            var checkedIds = new HashSet<string>(
                AllMods().Where(m => m.IsChecked && !string.IsNullOrEmpty(m.Id)).Select(m => m.Id!),
                StringComparer.OrdinalIgnoreCase);
            foreach (var item in AllMods().Where(m => m.CatalogModel != null))
                item.SizeKb = item.CatalogModel!.EffectivePackages(checkedIds).Sum(package => package.SizeKb);
        }

        // A mod counts as installed only where every selection container above it that carries content is
        // installed too - otherwise an installed child inside an uninstalled container reads as installed.
        private static bool SelectionContainersInstalled(ModItem mod, ISet<string> installedIds)
        {
            for (var ancestor = mod.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (!ancestor.IsSelectionContainer) continue;

                // A container with nothing to install has nothing to be installed by.
                if (!ancestor.HasPayload && !ancestor.HasActions) continue;

                // A content-carrying container without an id can never count as installed.
                if ((string.IsNullOrEmpty(ancestor.Id) || !installedIds.Contains(ancestor.Id))) return false;
            }
            return true;
        }

        private void ClearRadioSiblings(ModItem mod)
        {
            if (!mod.IsRadio) return;
            foreach (var sibling in Siblings(mod))
            {
                // Only radio siblings that are ticked somewhere in their branch are cleared,
                // together with their subtrees.
                if (sibling.IsRadio && !ReferenceEquals(sibling, mod) && sibling.IsBranchChecked)
                {
                    sibling.IsChecked = false;
                    UncheckSubtree(sibling);
                }
            }
        }

        // A branch whose radios demand an answer can't leave none of them on; the container tree's own pass
        // settles that.
        private void EnsureRequiredRadio(ModItem mod)
        {
            mod.AnswerRequiredRadioRuns();
        }

        private IEnumerable<ModItem> Siblings(ModItem mod)
        {
            if (mod.Parent != null) return mod.Parent.Children;
            // Root level: the mod's own group.
            var hostGroup = Categories.SelectMany(c => c.Groups).FirstOrDefault(g => g.Mods.Contains(mod));
            return hostGroup?.Mods ?? Enumerable.Empty<ModItem>();
        }

        private static void UncheckSubtree(ModItem mod)
        {
            // Non-radio children are cleared first, radio children after them.
            foreach (var child in mod.Children.Where(child => !child.IsRadio))
                child.ClearSelection();
            foreach (var child in mod.Children.Where(child => child.IsRadio))
                child.ClearSelection();
        }

        private static string NewBadgeKey(CatalogMod catalogMod)
            => catalogMod.Id ?? string.Empty;

        private static bool Remembers(List<string> keys, string key)
            => !string.IsNullOrEmpty(key) && keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>Offers to free space on a drive until the pending updates + install fit.
        /// Returns false only when there's still not enough room and the user backed out.</summary>
        private async Task<bool> EnsureDiskSpaceAsync()
        {
            try
            {
                long needKb = PendingDownloadKb;
                // Nothing to download means no space is needed.
                if (needKb <= 0)
                    return true;

                long needBytes = needKb * 1024L;
                string cacheRoot = Path.GetPathRoot(_configuration.DataDirectory);
                string clientRoot = Path.GetPathRoot(ActiveClientPath);
                bool sameDrive = string.Equals(cacheRoot, clientRoot, StringComparison.OrdinalIgnoreCase);

                // The update holds both the outgoing files and the new ones in the game folder
                // until it finishes, so the game drive needs twice the download plus some headroom.
                long cacheNeed = needBytes + 200L * 1024 * 1024 + (sameDrive ? needBytes * 2 : 0);
                // On separate drives the cache drive only needs the download plus 200 MB, and the
                // game drive carries the doubled copy. Example: needKb 500,000 gives needBytes
                // 512,000,000, so cacheNeed is 721,715,200 and clientNeed is 1,233,715,200. On one
                // drive cacheNeed is 1,745,715,200 and is the only check.
                long clientNeed = needBytes * 2 + 200L * 1024 * 1024;

                long cacheFree = new DriveInfo(cacheRoot).AvailableFreeSpace;
                long clientFree = sameDrive ? cacheFree : new DriveInfo(clientRoot).AvailableFreeSpace;

                bool cacheShort = cacheFree < cacheNeed;
                // On one drive the game's need is already folded into cacheNeed, so only
                // cacheShort is tested.
                bool clientShort = !sameDrive && clientFree < clientNeed;
                if (!cacheShort && !clientShort)
                    return true;

                // The larger of the two shortfalls is reported. Each one is zero unless that drive
                // is short.
                long missing = Math.Max(cacheShort ? cacheNeed - cacheFree : 0, clientShort ? clientNeed - clientFree : 0);
                Logger.Info("Disk space short: need ~" + Downloader.FormatSize(missing) + " more" +
                    " (cache free " + Downloader.FormatSize(cacheFree) + ", game free " + Downloader.FormatSize(clientFree) + ")");

                // The cache is the only thing this tool can empty without losing anything
                // the game is using; it is offered when it covers the shortfall.
                string cacheDir = CacheInfo.RootFor(_configuration.DataDirectory);
                long cacheSize = 0;
                await Task.Run(() => cacheSize = CacheInfo.Size(cacheDir));
                // The cache is offered only when the cache drive is short and the whole cache is
                // at least the shortfall. Otherwise the user only gets the OK notice and false is
                // returned.
                if (cacheShort && cacheSize >= missing)
                {
                    string clearNow = string.Format(Loc("Mods.DiskShortClearCache",
                            "Not enough free disk space for this installation (about {0} more is needed).\n\nClear the downloaded packages ({1}) and continue? They will be downloaded again when needed."),
                        Downloader.FormatSize(missing), Downloader.FormatSize(cacheSize));
                    if (AppDialog.Show(Application.Current.MainWindow, clearNow, Loc("Clients.RemoveTitle", "Attention"),
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return false;

                    await Task.Run(() => CacheInfo.Clear(cacheDir));
                    return true;
                }

                string message = string.Format(Loc("Mods.DiskShort",
                        "Not enough free disk space for this installation - about {0} more is needed.\n\nFree some disk space and try again."),
                    Downloader.FormatSize(missing));
                AppDialog.Show(Application.Current.MainWindow, message, Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn("Disk space check failed", ex);
                // A failed check does not block anything: the install goes ahead as if there were
                // room.
                return true;
            }
        }

        /// <summary>Game Center is only good for the server it is signed in on; a client whose
        /// realm differs from it gets no session and shows its own login window.
        /// Says so before launching and lets the user go ahead or cancel.</summary>
        private bool ConfirmRealmBeforeLaunch()
        {
            string clientRealm = GameClientService.GameCenterRealm(ActiveClientPath);
            // A client with no known realm launches without asking.
            if (clientRealm == null) return true;

            string selected = GameClientService.GameCenterSelectedClient();
            string signedInRealm = selected == null ? null : GameClientService.GameCenterRealm(selected);
            // Launch also goes ahead without asking when no client is signed in or its realm is
            // unknown. Realms compare case-insensitively.
            if (signedInRealm == null || string.Equals(clientRealm, signedInRealm, StringComparison.OrdinalIgnoreCase))
                return true;

            Logger.Info("Play: Game Center is on " + signedInRealm + ", the client to start is " + clientRealm);
            string message = string.Format(Loc("Mods.RealmMismatch",
                    "Game Center is set to the {0} server, but the client about to start is {1}.\n{2}\n\nGame Center only holds a session for the server it is signed in on, so the game will open its own login screen and ask for your name and password.\n\nStart it anyway?"),
                signedInRealm, clientRealm, ActiveClientPath);
            if (AppDialog.Show(message, Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Warning, null)
                    == MessageBoxResult.Yes)
                return true;

            Logger.Info("Play cancelled over the realm mismatch");
            return false;
        }

        private void OnLanguageChanged()
        {
            // Catalog texts are refreshed only once a catalog is loaded.
            if (_catalog != null)
                ApplyCatalogLanguage();
            foreach (CategoryItem cat in Categories)
                cat.NotifyLanguageChanged();
            _allCategory.NotifyLanguageChanged();
            _authorsCategory.NotifyLanguageChanged();
            InvalidateAuthors();
            RebuildSelectedPanel();
            OnPropertyChanged("ConflictBlockText");
            OnPropertyChanged("ConflictBlockUnfilteredText");
            OnPropertyChanged("ConflictBlockFilteredText");
            OnPropertyChanged("HasConflictBlock");
            OnPropertyChanged("GameRunningText");
            OnPropertyChanged("ManifestBlockText");
            OnPropertyChanged("NewerListText");
            OnPropertyChanged("ForeignToolText");
            OnPropertyChanged("GameTextsText");
            UpdateGateState();
            OnPropertyChanged("HasAnyMessage");
            OnPropertyChanged("OutdatedNoticeText");
            OnPropertyChanged("OutdatedUnfilteredText");
            OnPropertyChanged("OutdatedFilteredText");
            OnPropertyChanged("OutdatedFilterShown");
            OnPropertyChanged("HasOutdatedNotice");
            foreach (ModItem mod in AllMods()) mod.NotifyLanguageChanged();
        }

        #region Search and category filtering

        /// <summary>Applies the target visible-group order with few collection moves, so a
        /// rebuild touches only the groups that left or arrived instead of tearing the list down.</summary>
        private void ApplyVisibleGroups(List<ModGroup> target)
        {
            // An identical order means nothing to move.
            if (VisibleGroups.Count == target.Count && VisibleGroups.SequenceEqual(target))
                return;

            // If most of the current groups left the page, clearing and refilling is cheaper
            // than shifting the survivors one position at a time.
            var targetSet = new HashSet<ModGroup>(target);
            int survivors = VisibleGroups.Count(targetSet.Contains);
            // Clear and refill when no more than a third of the current groups survive. Example: 9
            // shown, 3 kept and 6 gone gives 3 * 2 <= 6, so the list is refilled. An empty list
            // also lands here.
            if (survivors * 2 <= VisibleGroups.Count - survivors)
            {
                VisibleGroups.Clear();
                foreach (ModGroup group in target) VisibleGroups.Add(group);
                return;
            }

            // Removing from the end keeps the indexes still to visit unchanged.
            for (int i = VisibleGroups.Count - 1; i >= 0; i--)
            {
                if (!targetSet.Contains(VisibleGroups[i]))
                    VisibleGroups.RemoveAt(i);
            }

            // Survivors keep their old relative order. Any target entry not already at position i
            // is inserted there, which can leave a reordered survivor's old copy further down.
            for (int i = 0; i < target.Count; i++)
            {
                if (i < VisibleGroups.Count && ReferenceEquals(VisibleGroups[i], target[i]))
                    continue;
                VisibleGroups.Insert(i, target[i]);
            }

            // After the loop the first target.Count entries equal target, so trimming the tail
            // removes only the leftover copies. Example: going from [A, B] to [B, A] inserts B to
            // give [B, A, B], then drops the last B.
            while (VisibleGroups.Count > target.Count)
                VisibleGroups.RemoveAt(VisibleGroups.Count - 1);
        }

        /// <summary>Marks which rows and groups match the active name search, author scope,
        /// conflict filter or outdated filter.</summary>
        private void ApplySearchVisibility()
        {
            string query = (SearchText ?? string.Empty).Trim();
            // A jump to the flat list ignores the query.
            string needle = SearchJumpMode ? string.Empty : query;
            Func<ModItem, bool> matches = null;
            bool ignoreCategory = false;

            // The name box comes first, then the author scope, then the conflict and outdated filters.
            if (needle.Length > 0)
            {
                matches = mod => MatchesQuery(mod, needle);
            }
            else if (_authorFilter != null)
            {
                // An author scope searches the whole pack regardless of category.
                string author = _authorFilter;
                matches = mod => mod.Authors.Any(name => SameAuthor(name, author));
                ignoreCategory = true;
            }
            else if (ConflictFilterActive && HasConflicts)
            {
                var clashing = new HashSet<string>(_conflicts.Select(conflict => conflict.Mod.Id),
                    StringComparer.OrdinalIgnoreCase);
                // Mods without an id never match, even if a conflict carries no id.
                matches = mod => mod.Id != null && clashing.Contains(mod.Id);
            }
            else if (OutdatedFilterActive && _outdatedListed > 0)
            {
                var behind = new HashSet<string>(_outdatedKept.Select(mod => mod.Id),
                    StringComparer.OrdinalIgnoreCase);
                matches = mod => mod.Id != null && behind.Contains(mod.Id);
            }

            foreach (ModGroup group in Categories.SelectMany(c => c.Groups))
            {
                if (matches == null)
                {
                    group.ApplySearchState(false, false, false, false);
                    foreach (ModItem mod in group.Mods) ClearSearchMarks(mod);
                    continue;
                }

                bool any = false;
                foreach (ModItem mod in group.Mods)
                {
                    if (MarkRows(mod, matches, false)) any = true;
                }
                // Only a typed query can match on a group name, and only when no row in the group
                // matched.
                bool nameOnly = !any && needle.Length > 0
                    && group.Name != null && group.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                // Only the group name matched, so its rows keep their own flags
                if (nameOnly)
                {
                    foreach (ModItem mod in group.Mods) ClearSearchMarks(mod);
                }

                group.ApplySearchState(true, any, nameOnly, ignoreCategory);
            }

            if (ignoreCategory)
            {
                // Only an author scope spans categories, so only then do the banner groups need
                // refreshing.
                foreach (ModGroup group in Categories.SelectMany(c => c.Groups).Where(g => g.ShowCategoryBanner))
                    group.NotifyBannerBlock();
            }

            ApplyGroupLevelRows();
        }

        /// <summary>Whether the mod list is narrowed to the conflicting mods; never survives a restart.</summary>
        public bool ConflictFilterActive
        {
            get => _conflictFilterActive;
            set
            {
                if (_conflictFilterActive == value) return;
                _conflictFilterActive = value;
                OnPropertyChanged("ConflictFilterActive");
                OnPropertyChanged("ConflictBlockText");
                OnPropertyChanged("ConflictBlockUnfilteredText");
                OnPropertyChanged("ConflictBlockFilteredText");
                ApplySearchVisibility();
            }
        }

        /// <summary>Whether the mod list is narrowed to the mods behind the current catalog;
        /// never survives a restart.</summary>
        public bool OutdatedFilterActive
        {
            get => _outdatedFilterActive;
            set
            {
                if (_outdatedFilterActive == value) return;
                _outdatedFilterActive = value;
                // ApplySearchVisibility checks the conflict filter before the outdated one, so the
                // conflict filter is switched off here or the outdated filter would never take
                // effect. Its setter already re-filters once.
                if (value) ConflictFilterActive = false;
                OnPropertyChanged("OutdatedFilterActive");
                ApplySearchVisibility();
                RaiseOutdatedChanged();
            }
        }

        /// <summary>Returns whether this mod or any descendant matched, tagging each row for the strip layout.</summary>
        private static bool MarkRows(ModItem mod, Func<ModItem, bool> matches, bool ancestorHit)
        {
            bool self = matches(mod);
            bool below = false;
            foreach (ModItem child in mod.Children)
            {
                if (MarkRows(child, matches, ancestorHit || self)) below = true;
            }
            mod.SearchOpen = below;
            // A row under a matching ancestor stays visible, but SearchOpen is set only when
            // something below it matched, so a hit does not open its own children. The returned
            // value ignores ancestorHit.
            mod.SearchVisible = self || below || ancestorHit;
            return self || below;
        }

        private static void ClearSearchMarks(ModItem mod)
        {
            mod.SearchOpen = false;
            // With no filter, every row is shown and none is held open.
            mod.SearchVisible = true;
            foreach (ModItem child in mod.Children) ClearSearchMarks(child);
        }

        private void RebuildVisibleGroups()
        {
            var timing = Stopwatch.StartNew();
            // Snapshot the groups of the available categories once; every branch below uses it.
            var allVisible = new List<ModGroup>();
            foreach (CategoryItem category in Categories.Where(c => !c.IsUnavailable))
            {
                foreach (ModGroup group in category.Groups)
                {
                    // OwnerCategory must be set here, before the category view hides groups by it
                    // below.
                    group.OwnerCategory = category;
                    allVisible.Add(group);
                }
            }

            ApplySearchVisibility();

            // Flags are reset on every group, including those of unavailable categories, so
            // banners and flat-mode marks from an earlier flat view do not linger.
            foreach (ModGroup group in Categories.SelectMany(c => c.Groups))
            {
                group.ShowCategoryBanner = false;
                group.SuppressOwnHeader = false;
                group.CategoryCollapsed = false;
                group.CategoryGroups = null;
                group.InFlatMode = false;
                foreach (ModItem mod in group.Mods.SelectMany(Flatten))
                    mod.InFlatMode = false;
            }

            if (ShowAllCategories)
            {
                _searchListActive = false;
                foreach (CategoryItem category in Categories.Where(c => !c.IsUnavailable))
                {
                    var categoryGroups = category.Groups.ToList();
                    bool isFirst = true;
                    foreach (ModGroup group in categoryGroups)
                    {
                        group.SetCategoryHidden(false);
                        group.InFlatMode = true;
                        foreach (ModItem mod in group.Mods.SelectMany(Flatten))
                            mod.InFlatMode = true;
                        if (isFirst)
                        {
                            // Only the first group of each category carries the banner and the
                            // category's full group list.
                            group.CategoryBannerName = category.DisplayName;
                            group.CategoryBannerGlyph = category.IconGlyph;
                            group.CategoryBannerPathData = category.IconPathData;
                            group.CategoryBannerPathStroked = category.IconPathStroked;
                            group.ShowCategoryBanner = true;
                            group.CategoryExpanded = true;
                            group.OwnerCategory = category;
                            group.CategoryGroups = categoryGroups;
                            // A single-group category repeating its own name above its only card is
                            // exactly that card twice -- dropped here only, so the group keeps its
                            // own name everywhere else and this stays a pure render-time trim.
                            group.SuppressOwnHeader = categoryGroups.Count == 1;
                            isFirst = false;
                        }
                    }
                }

                ApplyVisibleGroups(allVisible);
                LogRebuild(timing, "flat");
                OnPropertyChanged("AreAllVisibleExpanded");
                OnPropertyChanged("CanReset");
                return;
            }

            if (IsSearchFiltering)
            {
                if (!_searchListActive) Logger.Info("Mod list showing search results for \"" + (SearchText ?? string.Empty).Trim() + "\"");
                _searchListActive = true;
                ApplyVisibleGroups(allVisible);
                LogRebuild(timing, "search");
                OnPropertyChanged("AreAllVisibleExpanded");
                OnPropertyChanged("CanReset");
                return;
            }

            if (_searchListActive) Logger.Info("Mod list back to the category view");
            _searchListActive = false;
            foreach (ModGroup group in allVisible)
            {
                // With no category selected, every group is hidden.
                group.SetCategoryHidden(SelectedCategory == null || !ReferenceEquals(group.OwnerCategory, SelectedCategory));
            }

            ApplyVisibleGroups(allVisible);
            LogRebuild(timing, "category");
            OnPropertyChanged("AreAllVisibleExpanded");
            OnPropertyChanged("CanReset");
        }

        /// <summary>Logs how long switching what is on screen took, and -- the first time per mode
        /// this session or when slow, while the window is visible -- how long the UI then needed
        /// to lay it out.</summary>
        private static void LogRebuild(Stopwatch stopwatch, string mode)
        {
            stopwatch.Stop();
            long measured = stopwatch.ElapsedMilliseconds;
            // Only re-flag passes of 8 ms or more are logged.
            if (measured >= 8) Logger.Stage("PERF", "mod list re-flagged (" + mode + ") in " + measured + " ms");

            Application app = Application.Current;
            var window = app?.MainWindow as Views.MainWindow;
            // Nothing is timed while the main window is hidden or not yet loaded.
            if (window == null || !window.IsLoaded || !window.IsVisible) return;

            System.Windows.Threading.Dispatcher dispatcher = app.Dispatcher;
            bool first = LaidOutModes.Add(mode);
            var layout = Stopwatch.StartNew();
            // Runs once layout is done and the dispatcher is idle.
            dispatcher.BeginInvoke(new Action(() =>
            {
                // The total adds the re-flag time to the time until this idle callback ran. It is
                // logged the first time per mode, or when it reaches 100 ms.
                long total = measured + layout.ElapsedMilliseconds;
                if (first || total >= 100)
                    Logger.Stage("PERF", "mod list laid out (" + mode + ") in " + total + " ms"
                        + (first ? ", first time this session" : string.Empty));
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void ResetSelection()
        {
            // One click clears a whole pick list, so ask first.
            if (HasSelection
                && AppDialog.Show(Application.Current.MainWindow,
                       Loc("Mods.ResetConfirm", "This unticks every mod you have selected. The undo arrow beside this button takes it back."),
                       Loc("Clients.RemoveTitle", "Attention"),
                       MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Counted before SetAll clears the picks.
            Logger.Info("Reset: " + Installable().Count(m => m.WillInstall) + " pick(s) cleared");
            InstallFailureText = string.Empty;
            SetAll(false);
        }

        /// <summary>
        /// Picks up the selection the classic modpack left behind. Detection is read-only: the client
        /// it finds only becomes the active one on an explicit yes, because that also repoints future
        /// installs and the mod scanning.
        /// Returns whether anything was applied.
        /// </summary>
        public bool ImportFromClassic()
        {
            try
            {
                LegacyModpackInfo legacy = LegacyModpackService.Detect(_catalog);
                if (legacy == null)
                {
                    Logger.Info("Classic import: no classic modpack found");
                    AppDialog.Show(Loc("Settings.ClassicNotFound",
                            "No installation of the classic modpack was found on this computer. If the classic installer saved a .preset file, load it with Load preset... in the presets menu (star icon)."),
                        Loc("Settings.ImportClassic", "Import from the classic modpack"), MessageBoxButton.OK, MessageBoxImage.Information, null);
                    return false;
                }

                string prompt = string.Format(Loc("Migration.LegacyFound",
                        "A classic Calvomex's Modpack installation was detected.\n\nGame folder: {0}\nMods to import: {1}\n\nUse this folder in the app and select the same mods?"),
                    legacy.GamePath, legacy.CatalogIds.Count);
                if (AppDialog.Show(prompt, Loc("Migration.LegacyTitle", "Modpack migration"), MessageBoxButton.YesNo, MessageBoxImage.Question, null) != MessageBoxResult.Yes)
                {
                    Logger.Info("Classic import: declined");
                    return false;
                }

                // Trailing backslashes are trimmed and case is ignored, so "C:\Game\" and
                // "c:\game" count as the same client.
                bool sameClient = string.Equals((ActiveClientPath ?? string.Empty).TrimEnd('\\'), legacy.GamePath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                // If the switch is unavailable or refused, the import stops before any pick
                // changes.
                if (!sameClient && (ActivateClientForImport == null || !ActivateClientForImport(legacy.GamePath)))
                {
                    Logger.Info("Classic import: its game folder could not be made the active client: " + legacy.GamePath);
                    return false;
                }

                // The previous selection is cleared before the imported one is applied.
                ModItem.ClearSelectionBranches(Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods));
                int applied = ApplySelectionIds(legacy.CatalogIds);
                Logger.Info("Classic import from Maintenance: client " + legacy.GamePath + ", " + applied + " mods selected");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Classic import failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Clearing spans every group, while ticking reaches only the visible groups' available
        /// roots, so ticking all under a filter affects only what is on screen.
        /// </summary>
        private void SetAll(bool value)
        {
            // Clearing has its own path over every group.
            if (!value)
            {
                ModItem.ClearSelectionBranches(Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods));
                return;
            }
            // Only the visible groups, each root filling in its default picks.
            foreach (ModItem root in VisibleGroups.SelectMany(g => g.Mods).Where(m => !m.IsUnavailable))
                root.SelectDefaultDescendant(true);
        }

        private void OnModExpansionChanged(ModItem mod)
        {
            OnPropertyChanged("AreAllVisibleExpanded");
            List<string> collapsedMods = _configuration.Config.CollapsedMods;
            // An expanded or childless mod is taken off the collapsed list. Removing an id that is
            // not there does nothing.
            if (mod.IsExpanded || !mod.HasChildren)
                collapsedMods.Remove(mod.Id);
            else if (!collapsedMods.Contains(mod.Id))
                collapsedMods.Add(mod.Id);
            // During bulk expansion each change is recorded but not saved.
            if (!_bulkExpansion) _configuration.Save();
        }

        private void OnGroupExpansionChanged(ModGroup group)
        {
            OnPropertyChanged("AreAllVisibleExpanded");
            List<string> collapsedGroups = _configuration.Config.CollapsedGroups;
            // When PersistId is null the key falls back to Name, and RegisterGroup reads it with
            // the same fallback.
            string key = group.PersistId ?? group.Name;
            // Groups without a header are never recorded as collapsed.
            if (group.IsExpanded || !group.ShowHeader)
                collapsedGroups.Remove(key);
            else if (!collapsedGroups.Contains(key))
                collapsedGroups.Add(key);
            _configuration.Save();
        }

        private void RegisterGroup(CategoryItem category, ModGroup group)
        {
            foreach (ModItem mod in group.Mods)
                HookModTree(mod, null, 0, group, category);
            group.AttachChildListeners();
            group.InitializeExpansion(!_configuration.Config.CollapsedGroups.Contains(group.PersistId ?? group.Name));
            // The saved state is applied before the handler is attached, so restoring it is not
            // treated as a change and saved again.
            group.ExpansionChanged += OnGroupExpansionChanged;
            category.Groups.Add(group);
        }

        private void HookModTree(ModItem mod, ModItem parent, int depth, ModGroup group, CategoryItem category)
        {
            mod.Parent = parent;
            mod.Depth = depth;
            mod.GroupId = group.GroupId;
            mod.GroupName = group.Name;
            mod.CategoryNameKey = category.NameKey;
            mod.PropertyChanged += OnModCheckedPropagate;
            if (mod.HasChildren)
            {
                mod.InitializeExpansion(!_configuration.Config.CollapsedMods.Contains(mod.Id));
                // As with groups, the handler is attached only after the saved expansion is
                // applied.
                mod.ExpansionChanged += OnModExpansionChanged;
            }
            foreach (ModItem child in mod.Children)
                HookModTree(child, mod, depth + 1, group, category);
        }

        /// <summary>
        /// Ticking keeps the ancestor chain selected; unticking clears the subtree.
        /// </summary>
        private void OnModCheckedPropagate(object sender, PropertyChangedEventArgs e)
        {
            // Setting IsChecked on parents or siblings below raises this handler again. The flag
            // turns those nested calls into no-ops, so one click propagates only once.
            if (_propagatingChecks || e.PropertyName != "IsChecked") return;

            var item = (ModItem)sender;
            _propagatingChecks = true;
            try
            {
                if (item.IsChecked)
                {
                    for (ModItem p = item.Parent; p != null && !item.IsSharedOption; p = p.Parent)
                    {
                        // IsSubCategory groups have no selector and install all their
                        // selectable children regardless of whether the group itself is ticked.
                        // A shared option owns its own check state and does not tick its ancestors.
                        if (!p.IsSubCategory)
                            p.IsChecked = true;
                        // On the way up, each ancestor also settles its own radio siblings and its
                        // required radio choices.
                        ClearRadioSiblings(p);
                        EnsureRequiredRadio(p);
                    }

                    ClearRadioSiblings(item);
                    EnsureRequiredRadio(item);
                }
                else
                {
                    UncheckSubtree(item);
                }
            }
            finally
            {
                _propagatingChecks = false;
            }

            // Raised once, after the whole propagation and outside the guard.
            RaisePendingChanged();
            NoteSelectionChanged(item);
        }

        private void RefreshResolvedSizes()
        {
            // This holds the ids of every ticked mod, compared case-insensitively. Ticked mods
            // without an id are left out.
            HashSet<string> tickedIds = new HashSet<string>(AllMods().Where(item => item.IsChecked && !string.IsNullOrEmpty(item.Id)).Select(item => item.Id), StringComparer.OrdinalIgnoreCase);
            foreach (ModItem item in AllMods().Where(item => item.CatalogModel != null))
            {
                // Each catalog mod's size is the sum of the packages in effect for the current
                // ticks. Example: effective packages of 1200 and 300 KB give SizeKb 1500.
                item.SizeKb = item.CatalogModel.EffectivePackages(tickedIds).Sum(package => package.SizeKb);
            }
        }

        /// <summary>False when a selection-container ancestor that carries a payload or actions
        /// is not among the installed ids.</summary>
        private static bool SelectionContainersInstalled(ModItem mod, ISet<string> installedIds)
        {
            for (ModItem parent = mod.Parent; parent != null; parent = parent.Parent)
            {
                // A payloadless container is not checked
                if (parent.IsSelectionContainer && (parent.HasPayload || parent.HasActions) && (string.IsNullOrEmpty(parent.Id) || !installedIds.Contains(parent.Id)))
                    return false;
            }
            return true;
        }

        private void ClearRadioSiblings(ModItem mod)
        {
            if (!mod.IsRadio) return;
            foreach (ModItem sibling in Siblings(mod))
            {
                if (!sibling.IsRadio || ReferenceEquals(sibling, mod) || !sibling.IsBranchChecked) continue;
                sibling.IsChecked = false;
                UncheckSubtree(sibling);
            }
        }

        private void EnsureRequiredRadio(ModItem mod)
        {
            mod.AnswerRequiredRadioRuns();
        }

        private IEnumerable<ModItem> Siblings(ModItem mod)
        {
            // Root mods take their group's mods as siblings. A mod found in no group has none.
            if (mod.Parent != null) return mod.Parent.Children;
            ModGroup group = Categories.SelectMany(c => c.Groups).FirstOrDefault(g => g.Mods.Contains(mod));
            return group?.Mods ?? Enumerable.Empty<ModItem>();
        }

        private static void UncheckSubtree(ModItem mod)
        {
            // Non-radio children are cleared first, then the radio children.
            foreach (ModItem child in mod.Children.Where(child => !child.IsRadio)) child.ClearSelection();
            foreach (ModItem child in mod.Children.Where(child => child.IsRadio)) child.ClearSelection();
        }

        /// <summary>
        /// A null id becomes an empty key, which Remember and Remembers both ignore.
        /// </summary>
        private static string NewBadgeKey(CatalogMod catalogMod) => catalogMod.Id ?? string.Empty;

        /// <summary>Whether the badge list holds this key, matched case-insensitively.</summary>
        private static bool Remembers(List<string> keys, string key) =>
            !string.IsNullOrEmpty(key) && keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

        private static void Remember(List<string> keys, string key)
        {
            if (!string.IsNullOrEmpty(key) && !Remembers(keys, key)) keys.Add(key);
        }

        /// <summary>
        /// Folds "id|version" keys to bare ids, dropping empty keys and any that duplicate one
        /// already kept (case-insensitively). Returns whether the list changed.
        /// </summary>
        private static bool MigrateBadgeKeys(List<string> keys)
        {
            bool changed = false;
            var folded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Walking from the end keeps RemoveAt safe and keeps the last occurrence of a
            // duplicate. Example: [a|1, A|2, b] becomes [A, b] and returns true.
            for (int i = keys.Count - 1; i >= 0; i--)
            {
                // Null entries become empty and are removed.
                string key = keys[i] ?? string.Empty;
                int cut = key.IndexOf('|');
                string bare = cut < 0 ? key : key.Substring(0, cut);
                if (bare.Length == 0 || !folded.Add(bare))
                {
                    keys.RemoveAt(i);
                    changed = true;
                }
                else if (!string.Equals(key, bare, StringComparison.Ordinal))
                {
                    keys[i] = bare;
                    changed = true;
                }
            }
            return changed;
        }

        #endregion
    }
}

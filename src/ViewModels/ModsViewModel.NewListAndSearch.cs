/*
 * Builds the bell's notification lists and drives the mod search. RebuildNewMods first rebuilds
 * the list of mods that came back, then collects catalog-new mods that are not in it, so no mod
 * shows in both sections. Each list is compared to its bound collection and replaced only when the
 * sequence of mods differs. Read state for returned and removed mods is stored per client in the
 * configuration options and saved, except when App.TestNewMods is set, where it changes only in
 * memory. Search text either filters the visible groups or, in jump mode, collects matches and
 * steps through them by scrolling to each one, while an active author filter takes over the search
 * box until the text differs from the author name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>
        /// Walks every category and group and flattens nested mods, so sub-mods count too. Any mod
        /// marked IsCatalogNew whose id is not already in ReturnedMods becomes one entry.
        /// </summary>
        private void RebuildNewMods()
        {
            // This must run before returnedIds is read. Otherwise a stale ReturnedMods could let a
            // mod that came back appear in the new list as well.
            RebuildReturnedMods();
            HashSet<string> returnedIds = new HashSet<string>(
                ReturnedMods.Select(entry => entry.Mod.Id),
                StringComparer.OrdinalIgnoreCase);

            List<NewModEntry> listed = new List<NewModEntry>();
            foreach (CategoryItem category in Categories) {
                foreach (ModGroup group in category.Groups) {
                    // Owner is set only for exclusive groups and stays null for ordinary ones.
                    ModGroup? owner = group.IsExclusive ? group : null;
                    foreach (ModItem mod in group.Mods.SelectMany(Flatten).Where(m => m.IsCatalogNew 
                        && !returnedIds.Contains(m.Id))) {
                        listed.Add(new NewModEntry {
                            Mod = mod,
                            Category = category,
                            Owner = owner,
                            NewSince = mod.NewSince ?? string.Empty,
                            WasUnread = mod.IsNew
                        });
                    }
                }
            }
            // Unread entries come first, then NewSince in descending ordinal order, with the
            // original walk index as the final tie-break so equal entries keep category order. For
            // example, A (read, "b"), B (unread, "a") and C (unread, "c") come out as C, B, A.
            listed = listed
                .Select((entry, index) => new { entry, index })
                .OrderBy(row => row.entry.WasUnread ? 0 : 1)
                .ThenByDescending(row => row.entry.NewSince, StringComparer.Ordinal)
                .ThenBy(row => row.index)
                .Select(row => row.entry)
                .ToList();

            // Entries are compared by Mod reference. If the count and every position match, the
            // old entries are kept as they are, including their WasUnread and NewSince, and the
            // bound collection is not cleared.
            bool unchanged = listed.Count == NewMods.Count;
            if (unchanged) {
                for (int i = 0; i < listed.Count && unchanged; i++) {
                    unchanged = listed[i].Mod == NewMods[i].Mod;
                }
            }
            if (!unchanged) {
                NewMods.Clear();
                foreach (NewModEntry entry in listed) {
                    NewMods.Add(entry);
                }
            }

            // These are raised even when the list is unchanged, because IsNew flags and the other
            // lists behind these properties can change without the membership changing.
            OnPropertyChanged("NewCount");
            OnPropertyChanged("HasNewMods");
            OnPropertyChanged("HasAnyNewMods");
            OnPropertyChanged("CanClearList");
            OnPropertyChanged("MarkAllVisibility");
            OnPropertyChanged("ClearListVisibility");
            OnPropertyChanged("BellGlyph");
            OnPropertyChanged("BellGlyphSize");
            OnPropertyChanged("BubbleVisibility");
            OnPropertyChanged("AddedVisibility");
            OnPropertyChanged("GoneVisibility");
        }

        /// <summary>
        /// Lists the mods that came back for the active client, in category walk order, using the
        /// ReturnedMods marks in the configuration. It then sets each entry's unread flag from the
        /// marks that are not yet seen.
        /// </summary>
        private void RebuildReturnedMods()
        {
            string client = ClientKey(ActiveClientPath);
            // The ids are compared case-insensitively. Removing an id when it matches means a mod
            // found in several groups is listed only once, at its first occurrence.
            HashSet<string> remaining = new HashSet<string>(
                (_configuration?.Config?.Options?.ReturnedMods ?? new List<ClientMark>())
                    .Where(mark => mark.Id != null && SameClient(mark.Client, client))
                    .Select(mark => mark.Id!),
                StringComparer.OrdinalIgnoreCase);

            List<NewModEntry> listed = new List<NewModEntry>();
            foreach (CategoryItem category in Categories) {
                foreach (ModGroup group in category.Groups) {
                    foreach (ModItem mod in group.Mods.SelectMany(Flatten)) {
                        // Unavailable mods and mods with no id are never listed, even if a mark
                        // exists for them.
                        if (mod.Id != null && !mod.IsUnavailable
                            && remaining.Remove(mod.Id)) {
                            listed.Add(new NewModEntry {
                                Mod = mod,
                                Category = category,
                                Owner = group.IsExclusive ? group : null
                            });
                        }
                    }
                }
            }
            // This uses the same reference comparison as RebuildNewMods, so an unchanged list
            // keeps its existing entry objects.
            bool unchanged = listed.Select(entry => entry.Mod).SequenceEqual(
                ReturnedMods.Select(entry => entry.Mod));
            if (!unchanged) {
                ReturnedMods.Clear();
                foreach (NewModEntry entry in listed) {
                    ReturnedMods.Add(entry);
                }
            }

            // The unread set is built separately and applied to every entry after the replacement
            // step, because Seen flags can change while the list itself stays the same.
            HashSet<string> unread = new HashSet<string>(
                (_configuration?.Config?.Options?.ReturnedMods ?? new List<ClientMark>())
                    .Where(mark => mark.Id != null && !mark.Seen
                        && SameClient(mark.Client, client))
                    .Select(mark => mark.Id!),
                StringComparer.OrdinalIgnoreCase);
            foreach (NewModEntry entry in ReturnedMods) {
                entry.ReturnUnread = entry.Mod?.Id != null && unread.Contains(entry.Mod.Id);
                entry.NotifyLanguageChanged();
            }

            OnPropertyChanged("ReturnedVisibility");
        }

        public Visibility ReturnedVisibility => ReturnedMods.Count > 0 ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// Sums four unread sources. For example, 2 unread new mods, 1 unseen removed mod, 0 unread
        /// returned mods and an EditionUnreadCount of 3 give 6.
        /// </summary>
        public int NewCount
            => NewMods.Count(entry => entry.Mod != null && entry.Mod.IsNew)
                + RemovedMods.Count(entry => !entry.Seen)
                + ReturnedMods.Count(entry => entry.ReturnUnread)
                + EditionUnreadCount;
        /// <summary>
        /// Unlike NewCount, this ignores unseen removed mods. So the bubble can show a count while
        /// MarkAllVisibility is hidden and CanClearList is true.
        /// </summary>
        public bool HasNewMods
            => NewMods.Any(entry => entry.Mod != null && entry.Mod.IsNew)
                || ReturnedMods.Any(entry => entry.ReturnUnread)
                || EditionUnreadCount > 0;
        public Visibility AddedVisibility => NewMods.Count > 0 ? Visibility.Visible
            : Visibility.Collapsed;
        public Visibility GoneVisibility => RemovedMods.Count > 0 ? Visibility.Visible
            : Visibility.Collapsed;
        /// <summary>
        /// This is true when any of the four lists has entries, read or not.
        /// </summary>
        public bool HasAnyNewMods
            => NewMods.Count > 0 || RemovedMods.Count > 0 || ReturnedMods.Count > 0
                || EditionNewMods.Count > 0;

        /// <summary>
        /// The clear action is offered only when something is listed and nothing counted by
        /// HasNewMods is still unread.
        /// </summary>
        public bool CanClearList => HasAnyNewMods && !HasNewMods;

        /// <summary>
        /// Hidden, unlike the Collapsed used for the section visibilities, keeps the button's
        /// layout space when it is not shown.
        /// </summary>
        public Visibility MarkAllVisibility => HasNewMods ? Visibility.Visible
            : Visibility.Hidden;

        public Visibility BubbleVisibility => NewCount > 0 ? Visibility.Visible
            : Visibility.Hidden;

        public Visibility ClearListVisibility => CanClearList ? Visibility.Visible
            : Visibility.Hidden;

        public bool IsNewPopupOpen
        {
            get {
                return _isNewPopupOpen;
            }
            set {
                if (_isNewPopupOpen == value) {
                    return;
                }
                _isNewPopupOpen = value;
                OnPropertyChanged("IsNewPopupOpen");
            }
        }

        /// <summary>
        /// Records that unseen removed mods were on screen. MarkShownRemovedSeen acts only after
        /// this flag is set, and it clears the flag.
        /// </summary>
        public void NoteRemovedShown()
        {
            if (RemovedMods.Any(entry => !entry.Seen)) {
                _removedShown = true;
            }
        }

        /// <summary>
        /// Marks every removed-mod record for the active client as seen and saves the
        /// configuration, or in test mode only sets _testGoneSeen. The entries stay listed but no
        /// longer count toward NewCount. If the options have no removed list, the flag is still
        /// cleared, but nothing is rebuilt or logged.
        /// </summary>
        public void MarkShownRemovedSeen()
        {
            if (!_removedShown) {
                return;
            }
            _removedShown = false;
            // Counted before the records are marked, so the log reports how many were unseen.
            int read = RemovedMods.Count(entry => !entry.Seen);
            if (App.TestNewMods) {
                _testGoneSeen = true;
            } else {
                string client = ClientKey(ActiveClientPath);
                if (_configuration?.Config?.Options?.RemovedMods is not { } archive) {
                    return;
                }
                foreach (RemovedMod entry in archive.Where(entry => SameClient(entry.Client, client))) {
                    entry.Seen = true;
                }
                _configuration.Save();
            }
            RebuildRemovedMods();
            Logger.Info($"Bell closed: {read} removed mod(s) seen, still listed, no longer counted");
        }

        /// <summary>
        /// Does nothing when no returned entry is unread. Otherwise it marks every returned mark
        /// for this client as seen, saves, and calls RebuildNewMods, which recomputes ReturnUnread
        /// through RebuildReturnedMods and raises the full set of notifications.
        /// </summary>
        private void MarkReturnedSeen()
        {
            int unread = ReturnedMods.Count(entry => entry.ReturnUnread);
            if (unread == 0) {
                return;
            }
            if (!App.TestNewMods) {
                string client = ClientKey(ActiveClientPath);
                if (_configuration?.Config?.Options?.ReturnedMods is not { } list) {
                    return;
                }
                foreach (ClientMark mark in list.Where(
                    mark => SameClient(mark.Client, client))) {
                    mark.Seen = true;
                }
                _configuration.Save();
                RebuildNewMods();
            } else {
                // Test mode has no stored marks to change, so it clears the flags in memory and
                // raises only the properties that depend on them.
                foreach (NewModEntry entry in ReturnedMods) {
                    entry.ReturnUnread = false;
                }
                OnPropertyChanged("NewCount");
                OnPropertyChanged("HasNewMods");
                OnPropertyChanged("MarkAllVisibility");
                OnPropertyChanged("ClearListVisibility");
                OnPropertyChanged("BubbleVisibility");
            }
            Logger.Info($"Mark all as read: {unread} returned mod(s) read, still listed");
        }

        public string? MovieSource
        {
            get => _movieSource;
            set => Set(ref _movieSource, value);
        }

        /// <summary>
        /// While an author filter is active, the box shows the author name. Writing that same name
        /// back is ignored, and any other text leaves the author view before it becomes the search
        /// text.
        /// </summary>
        public string SearchBoxText
        {
            get => _authorFilter ?? _searchText;
            set {
                value = value ?? string.Empty;
                if (_authorFilter != null) {
                    if (string.Equals(value, _authorFilter, StringComparison.Ordinal)) {
                        return;
                    }
                    LeaveAuthorView();
                }
                SearchText = value;
                OnPropertyChanged("SearchBoxText");
            }
        }

        public string SearchText
        {
            get => _searchText;
            set {
                // Both sides are compared trimmed, so an edit that only adds or removes outer
                // spaces skips the refresh below but still raises the notifications.
                string before = (_searchText ?? string.Empty).Trim();
                string beforeHighlight = SearchHighlightTerm;
                if (Set(ref _searchText, value ?? string.Empty)) {
                    // Blank text keeps the author view. Only real search text leaves it, and
                    // leaving it rebuilds the visible groups through the AuthorFilter setter.
                    if (_authorFilter != null && _searchText.Trim().Length > 0) {
                        LeaveAuthorView();
                    }
                    if (!string.Equals(_searchText.Trim(), before, StringComparison.Ordinal)) {
                        // Jump mode recomputes the match list without filtering. The
                        // all-categories view updates visibility in place, and the single-category
                        // view rebuilds its groups.
                        if (SearchJumpMode) {
                            UpdateSearchMatches();
                        } else if (ShowAllCategories) {
                            ApplySearchVisibility();
                        } else {
                            RebuildVisibleGroups();
                        }
                    }
                    OnPropertyChanged("SearchJumpActive");
                    OnPropertyChanged("IsSearchFiltering");
                    OnPropertyChanged("AreAllVisibleExpanded");
                    OnPropertyChanged("SearchMatchCounter");
                    OnPropertyChanged("SearchBoxText");
                    if (!string.Equals(SearchHighlightTerm, beforeHighlight,
                        StringComparison.Ordinal)) {
                        OnPropertyChanged("SearchHighlightTerm");
                    }
                }
            }
        }

        public bool SearchJumpMode => _configuration.Config.Options.SearchJumpMode;

        /// <summary>True while jump mode is on and a search is typed.</summary>
        public bool SearchJumpActive
            => SearchJumpMode && !string.IsNullOrWhiteSpace(SearchText);

        public bool IsSearchFiltering => !SearchJumpMode
            && !string.IsNullOrWhiteSpace(SearchText);

        /// <summary>
        /// Shows a 1-based position such as "3/7", shows "0/0" when a search is active but nothing
        /// matches, and is empty outside jump mode.
        /// </summary>
        public string SearchMatchCounter
        {
            get {
                if (!SearchJumpActive) {
                    return string.Empty;
                }
                return _searchMatches.Count == 0 ? "0/0"
                    : $"{_searchMatchIndex + 1}/{_searchMatches.Count}";
            }
        }

        public RelayCommand SearchNextCommand { get; private set; } = null!;

        public RelayCommand SearchPrevCommand { get; private set; } = null!;

        /// <summary>
        /// The highlight term is trimmed and is empty unless jump mode has a search.
        /// </summary>
        public string SearchHighlightTerm
            => SearchJumpActive ? SearchText.Trim() : string.Empty;

        public event Action<ModGroup, ModItem, bool>? ScrollToModRequested;

        /// <summary>
        /// The groups are rebuilt whenever the mode changes, because switching modes turns
        /// filtering by search text on or off. Matches are recomputed only when jump mode is now
        /// on.
        /// </summary>
        public void NotifySearchModeChanged()
        {
            RebuildVisibleGroups();
            if (SearchJumpMode) {
                UpdateSearchMatches();
            }
            OnPropertyChanged("SearchJumpMode");
            OnPropertyChanged("SearchJumpActive");
            OnPropertyChanged("IsSearchFiltering");
            OnPropertyChanged("SearchMatchCounter");
            OnPropertyChanged("SearchHighlightTerm");
        }

        /// <summary>
        /// Uses a case-insensitive substring match on either the name or the author. A mod with
        /// neither never matches.
        /// </summary>
        private static bool MatchesQuery(ModItem mod, string needle)
            => (mod.Name != null && mod.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                || (mod.Author != null && mod.Author.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Resets to the first match and jumps to it without the pulse. When there are no matches,
        /// the index stays 0 and the counter reads "0/0".
        /// </summary>
        private void UpdateSearchMatches()
        {
            _searchMatches.Clear();
            _searchMatchIndex = 0;
            string needle = SearchText.Trim();
            if (needle.Length > 0) {
                _searchMatches.AddRange(AllMods().Where(m => MatchesQuery(m, needle)));
            }
            if (_searchMatches.Count > 0) {
                JumpToMatch(0);
            }
            OnPropertyChanged("SearchMatchCounter");
        }

        private void SearchStep(int direction)
        {
            if (_searchMatches.Count == 0) {
                return;
            }
            // Adding Count keeps the left side non-negative, so stepping wraps both ways. With 5
            // matches, index 4 plus 1 gives (4+1+5)%5 = 0, and index 0 minus 1 gives (0-1+5)%5 =
            // 4.
            int next = (_searchMatchIndex + direction + _searchMatches.Count) % _searchMatches.Count;
            JumpToMatch(next, pulse: true);
            OnPropertyChanged("SearchMatchCounter");
        }

        private void JumpToMatch(int index, bool pulse = false)
        {
            _searchMatchIndex = index;
            JumpToMod(_searchMatches[index], pulse);
        }

        /// <summary>
        /// Makes a mod visible and selected. It finds the category that owns the mod, then either
        /// highlights that category in the all-categories view or selects it. It expands the
        /// containing group and every ancestor mod, then raises ScrollToModRequested with the pulse
        /// flag.
        /// </summary>
        private void JumpToMod(ModItem mod, bool pulse = false)
        {
            if (mod == null) {
                return;
            }
            LeaveAuthorsDirectory();
            CategoryItem? owner = Categories.FirstOrDefault(
                c => c.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Contains(mod));
            // In the all-categories view, the category is only highlighted, because changing the
            // selection would leave that view.
            if (owner != null && owner != SelectedCategory) {
                if (ShowAllCategories) {
                    HighlightScrolledCategory(owner);
                } else {
                    SelectedCategory = owner;
                }
            }
            ModGroup? group = VisibleGroups.FirstOrDefault(
                g => g.Mods.SelectMany(Flatten).Contains(mod));
            if (group != null) {
                group.IsExpanded = true;
                // Top group is nested under its category header — expand that
                // header too or it stays invisible.
                ModGroup? header = VisibleGroups.FirstOrDefault(
                    g => g.ShowCategoryBanner && g.CategoryGroups != null
                        && g.CategoryGroups.Contains(group));
                if (header != null) {
                    header.CategoryExpanded = true;
                } else {
                    group.CategoryCollapsed = false;
                }
            }
            // Expands each ancestor up the Parent chain, so a mod nested several levels deep is
            // not hidden inside a collapsed parent.
            for (ModItem? node = mod.Parent; node != null; node = node.Parent) {
                node.IsExpanded = true;
            }
            OnPropertyChanged("AreAllVisibleExpanded");
            SelectedMod = mod;
            ScrollToModRequested?.Invoke(group!, mod, pulse);
        }

        public bool ShowCategoryNames => _configuration.Config.Options.ShowCategoryNames;

        public void NotifyCategoryNamesChanged()
            => OnPropertyChanged("ShowCategoryNames");

        /// <summary>
        /// An active author filter forces the all-categories view, so the author's mods from every
        /// category show together.
        /// </summary>
        public bool ShowAllCategories => _configuration.Config.Options.ShowAllCategories
            || _browseAllCategories
            || _authorFilter != null;

        public string? AuthorFilter
        {
            get => _authorFilter;
            // Compared ordinally, so a filter that differs only in letter case still counts as a
            // change and rebuilds the groups.
            private set {
                if (string.Equals(_authorFilter, value, StringComparison.Ordinal)) {
                    return;
                }
                _authorFilter = value;
                Logger.Info(value == null ? "Mod list back from the mods of one author"
                    : $"Mod list showing the mods of {value}");
                OnPropertyChanged("AuthorFilter");
                OnPropertyChanged("AuthorFilterActive");
                OnPropertyChanged("AuthorFilterText");
                OnPropertyChanged("SearchBoxText");
                OnPropertyChanged("HasAnyMessage");
                OnPropertyChanged("ShowAllCategories");
                RebuildVisibleGroups();
                OnPropertyChanged("AreAllVisibleExpanded");
            }
        }

        public bool AuthorFilterActive => _authorFilter != null;

        public string AuthorFilterText
        {
            get {
                if (_authorFilter == null) {
                    return string.Empty;
                }
                // Counts the mods where any author matches through SameAuthor. Installs are summed
                // only over mods that have a value, and the shorter text is used when none have
                // one. For example, 12 mods with installs of 100, 200 and 50 give "12" and
                // ShortCount(350).
                List<ModItem> list = AllMods()
                    .Where(mod => mod.Authors.Any(name => SameAuthor(name, _authorFilter))).ToList();
                List<ModItem> downloaded = list.Where(mod => mod.Installs.HasValue).ToList();
                CultureInfo culture = CultureInfo.CurrentCulture;
                return downloaded.Count == 0
                    ? string.Format(
                        Loc("Mods.AuthorFilterShort", "Mods by {0}: {1}"),
                        _authorFilter, list.Count.ToString("N0", culture))
                    : string.Format(
                        Loc("Mods.AuthorFilterText", "Mods by {0}: {1}. Installs through the app: {2}"),
                        _authorFilter, list.Count.ToString("N0", culture),
                        ModItem.ShortCount(downloaded.Sum(mod => mod.Installs!.Value)));
            }
        }

        public RelayCommand ShowAuthorModsCommand { get; }

        private void LeaveAuthorView()
        {
            if (_authorFilter == null) {
                return;
            }
            AuthorFilter = null;
        }

        public void NotifyShowAllCategoriesChanged()
        {
            // The browse-all flag is dropped only when the option is off and the all-categories
            // entry is not the selected category, so choosing that entry keeps the combined view.
            if (!_configuration.Config.Options.ShowAllCategories
                && _selectedCategory != _allCategory) {
                _browseAllCategories = false;
            }
            OnPropertyChanged("ShowAllCategories");
            RebuildVisibleGroups();
            OnPropertyChanged("AreAllVisibleExpanded");
        }

        public string? ActiveClientPath
        {
            get => _activeClientPath;
            set {
                // Only a real change of client reloads anything: the installed state from the
                // manifest, the gate state, the game watch and running state, and the outdated
                // check.
                if (Set(ref _activeClientPath, value)) {
                    if (!string.Equals(value, _copiedClient,
                        StringComparison.OrdinalIgnoreCase)) {
                        ClearCopiedNotice(); // another client's copy notice is stale
                    }
                    LoadInstalledState(SelectionSync.FromManifest);
                    UpdateGateState();
                    StartGameWatch();
                    RefreshGameRunning();
                    RefreshOutdatedAsync();
                }
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set {
                // When busy clears, the action label goes back to BusyAction.None after the
                // dependent properties have been notified.
                if (Set(ref _isBusy, value)) {
                    OnPropertyChanged("IsIdlePending");
                    OnPropertyChanged("IsIdleNoPending");
                    OnPropertyChanged("IsGatedIdle");
                    OnPropertyChanged("ShowNewerListBar");
                    OnPropertyChanged("HasAnyMessage");
                    OnPropertyChanged("MainButtonEnabled");
                    OnPropertyChanged("CanReinstall");
                    // Busy off (run settled) snaps the action label back to its gate text.
                    if (!value) {
                        SetBusyLabel(BusyAction.None);
                    }
                }
            }
        }

        public string? InstallStatus
        {
            get => _installStatus;
            set => Set(ref _installStatus, value);
        }

        public double ProgressValue
        {
            get => _progressValue;
            set => Set(ref _progressValue, value);
        }

        public string? StatusSize
        {
            get => _statusSize;
            set {
                if (!Set(ref _statusSize, value)) {
                    return;
                }
                // Splits at the first " / ". For "12 MB / 40 MB" the divider is 5, so Done is "12
                // MB" and Total is Substring(6), "/ 40 MB". Without a divider, Done is the whole
                // value (null stays null) and Total is empty.
                int divider = value == null ? -1 : value.IndexOf(" / ", StringComparison.Ordinal);
                StatusSizeDone = divider < 0 ? value : value!.Substring(0, divider);
                StatusSizeTotal = divider < 0 ? string.Empty : value!.Substring(divider + 1);
            }
        }

        public string? StatusSizeDone
        {
            get => _statusSizeDone;
            set => Set(ref _statusSizeDone, value);
        }

        public string? StatusSizeTotal
        {
            get => _statusSizeTotal;
            set => Set(ref _statusSizeTotal, value);
        }

        public string? StatusPercent
        {
            get => _statusPercent;
            set => Set(ref _statusPercent, value);
        }

        public string? StatusSpeed
        {
            get => _statusSpeed;
            set => Set(ref _statusSpeed, value);
        }

        public string? StatusEta
        {
            get => _statusEta;
            set => Set(ref _statusEta, value);
        }

        /// <summary>
        /// Clears the step counters and the recent and speed sample buffers, and stamps both the
        /// last-step and run-start times with the current UTC time.
        /// </summary>
        private void BeginProgress()
        {
            _stepDone = 0;
            _stepTotal = 0;
            _lastStep = 0;
            _lastStepAt = DateTime.UtcNow;
            _recent.Clear();
            _speedSamples.Clear();
            _runStarted = DateTime.UtcNow;
        }
    }
}

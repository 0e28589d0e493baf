/*
 * Partial view-model for browsing the mod catalogue. It covers category and mod selection,
 * deferred hover previews, a keyboard cursor over the visible rows, NEW-badge and bell-list
 * bookkeeping, name search in filter or jump mode, and busy and progress state. Hovering and
 * keyboard moves both end in HoverSelect. That sets SelectedMod and starts a dwell timer, which
 * can write the mod's key to the seen list through the configuration service. A search text change
 * goes to UpdateSearchMatches in jump mode, to ApplySearchVisibility when all categories are
 * shown, and to RebuildVisibleGroups otherwise. The bell properties are computed from NewMods and
 * RemovedMods and are re-raised together after each rebuild of those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// Manages the mod catalogue.
    /// </summary>
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>
        /// Source of the live options (search mode, show-all-categories, category names) and of the
        /// seen, cleared and removed package lists; Save writes them to disk.
        /// </summary>
        private readonly ConfigurationService _configuration;
        private CatalogData _catalog;
        private CategoryItem _selectedCategory;
        private ModItem _selectedMod;
        /// <summary>
        /// True only while HighlightScrolledCategory runs, so the SelectedCategory setter neither
        /// clears the search text nor asks for a scroll.
        /// </summary>
        private bool _suppressCategoryJump;

        public static volatile bool PreviewMirrorActive;
        /// <summary>
        /// Created on first use in HoverSelect and reused; stopping and restarting it on every
        /// hover means only a pointer that stays put lets it tick.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _hoverSettle;
        /// <summary>
        /// The hovered mod whose preview is still held back by PreviewDeferred; the settle tick or
        /// the next hover releases it.
        /// </summary>
        private ModItem _pendingHover;
        private ModItem _keyboardCursor;
        /// <summary>
        /// Set once the user clears the bell list, so test mode stops adding sample removed entries
        /// afterwards.
        /// </summary>
        private bool _testGoneCleared;
        private bool _isNewPopupOpen;
        private string _movieSource;
        /// <summary>
        /// Position in _searchMatches; the counter shows it one-based.
        /// </summary>
        private int _searchMatchIndex;
        private string _activeClientPath;
        private bool _isBusy;
        private volatile bool _cancelRequested;
        private int _stepDone;
        private int _stepTotal;
        private double _lastSpeed;
        private int _lastStep;
        private DateTime _lastStepAt;
        private DateTime _runStarted;
        private bool _isGated;
        private bool _isDraftCatalog;
        private bool _manifestUnreadable;
        private HashSet<string> _manifestRetryTicks;
        private bool _manifestOverride;
        private bool _isGameRunning;
        private System.Windows.Threading.DispatcherTimer _gameWatchTimer;
        private const double LaunchGraceSeconds = 90d;
        private bool _retryingCatalog;
        private System.Windows.Threading.DispatcherTimer _noticeTimer;
        private const int FailedNamesToList = 3;
        private bool _appUpdatePending;
        private string _shareCodeText;
        private string _selectedPreset;
        private bool _reselecting;
        private static string _presetsDirectory;
        private const int HistoryDepth = 25;
        private const int HistoryQuietMs = 250;
        private bool _restoringHistory;
        private ModItem _historyFocus;
        private System.Windows.Threading.DispatcherTimer _historyTimer;
        private System.Windows.Threading.DispatcherOperation _heavyRefresh;
        private bool _previewBusy;
        private HashSet<string> _manifestSelection;
        private string _manifestClientPath;
        private bool _outdatedFilterActive;
        private bool _searchListActive;
        /// <summary>
        /// Dwell timer for clearing NEW badges; created in StartNewSeenDwell and restarted on every
        /// new selection.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _newSeenTimer;
        /// <summary>
        /// The mod the dwell timer was started for; the tick only marks it seen if it is still the
        /// selected mod.
        /// </summary>
        private ModItem _newSeenCandidate;
        private bool _bulkExpansion;
        private bool _propagatingChecks;
        private const char NewBadgeKeySeparator = '|';
        private bool _enforcingSharedOptions;

        public string LoadedContentVersion => _catalog?.ContentVersion;

        /// <summary>
        /// Moves the category highlight without side effects: the suppress flag keeps the setter
        /// from clearing the search or scrolling, and the finally block resets the flag even if the
        /// setter throws. Null and the current category are ignored.
        /// </summary>
        public void HighlightScrolledCategory(CategoryItem category)
        {
            if (category == null || ReferenceEquals(category, _selectedCategory)) return;
            _suppressCategoryJump = true;
            try { SelectedCategory = category; }
            finally { _suppressCategoryJump = false; }
        }

        public CategoryItem SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // Set returns false for the same instance, so re-selecting the current category
                // changes nothing.
                if (Set(ref _selectedCategory, value))
                {
                    // A category picked by the user drops the filter text; a highlight driven by
                    // scrolling keeps it.
                    if (!_suppressCategoryJump && IsSearchFiltering) SearchText = string.Empty;
                    // With every category shown and some groups already listed, picking a category
                    // scrolls to its first group instead of rebuilding the list.
                    if (ShowAllCategories && value != null && VisibleGroups.Count > 0)
                    {
                        if (!_suppressCategoryJump)
                        {
                            var target = value.Groups.FirstOrDefault();
                            if (target != null) ScrollToGroupRequested?.Invoke(target);
                        }
                    }
                    else
                    {
                        // In single-category mode (or with an empty list) the visible groups are
                        // rebuilt for the new selection.
                        RebuildVisibleGroups();
                    }
                }
            }
        }

        public ModItem SelectedMod
        {
            get => _selectedMod;
            set
            {
                // Re-assigning the same mod leaves MovieSource untouched, because Set only reports
                // a real change.
                if (Set(ref _selectedMod, value))
                {
                    // Reset the carousel whenever the selected mod changes.
                    MovieSource = null;
                }
            }
        }

        public string MovieSource
        {
            get => _movieSource;
            set => Set(ref _movieSource, value);
        }

        /// <summary>
        /// Re-stamps the current hover preview.
        /// </summary>
        public void RefreshCurrentPreview() => _selectedMod?.NotifyPreviewChanged();

        /// <summary>
        /// Hover entry point, also used by the keyboard cursor. Any earlier pending mod that is not
        /// this one gets its deferral lifted, and the settle timer is stopped. A mod that still
        /// needs a preview decode is marked deferred and the timer is restarted. Example: hovering
        /// A then B within HoverSettle lifts A at once, and B is released only when the timer ticks
        /// without another hover.
        /// </summary>
        public void HoverSelect(ModItem mod)
        {
            // Hovering the same pending mod again keeps its deferral and only restarts the wait.
            if (_pendingHover != null && !ReferenceEquals(_pendingHover, mod))
            {
                _pendingHover.PreviewDeferred = false;
            }
            _pendingHover = null;
            _hoverSettle?.Stop();

            if (mod != null)
            {
                if (mod.PreviewNeedsDecode)
                {
                    mod.PreviewDeferred = true;
                    _pendingHover = mod;
                    if (_hoverSettle == null)
                    {
                        _hoverSettle = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = HoverSettle
                        };
                        // The handler reads _pendingHover when it fires, so it releases whichever
                        // mod was hovered last, not the one present when the timer was created.
                        _hoverSettle.Tick += (sender, e) =>
                        {
                            _hoverSettle.Stop();
                            var settled = _pendingHover;
                            _pendingHover = null;
                            if (settled != null) settled.PreviewDeferred = false;
                        };
                    }
                    _hoverSettle.Start();
                }
                else
                {
                    // No decode is needed, so any leftover deferral from an earlier hover is
                    // cleared straight away.
                    mod.PreviewDeferred = false;
                }
            }

            // A deferred landing stays selected immediately (the NEW badge mark-as-seen
            // must not wait out the rest), only the heavy part waits.
            ApplyHover(mod);
        }

        /// <summary>
        /// Selection first, then the dwell timer, which compares its candidate against SelectedMod;
        /// a null mod clears the selection.
        /// </summary>
        private void ApplyHover(ModItem mod)
        {
            SelectedMod = mod;
            StartNewSeenDwell(mod);
        }

        // ------------------------------------------------------------------
        // Keyboard navigation cursor
        // The cursor row is treated as hover.
        // ------------------------------------------------------------------
        public bool HasKeyboardCursor => _keyboardCursor != null;

        /// <summary>Visible, expanded-down mod rows in tree order.</summary>
        private List<ModItem> CursorRows()
        {
            // Depth-first pre-order walk, so each child row follows its parent in the same order
            // as the tree on screen; hidden blocks and collapsed group content add no rows.
            var rows = new List<ModItem>();
            foreach (var group in VisibleGroups)
            {
                if (!group.BlockVisible || !group.GroupContentVisible) continue;
                foreach (var mod in group.Mods) CollectCursorRows(rows, mod);
            }
            return rows;
        }

        /// <summary>
        /// A mod whose children are not visible adds only itself, so collapsed subtrees cannot be
        /// reached with the cursor.
        /// </summary>
        private static void CollectCursorRows(List<ModItem> rows, ModItem mod)
        {
            rows.Add(mod);
            if (!mod.ChildrenVisible) return;
            foreach (var child in mod.Children) CollectCursorRows(rows, child);
        }

        /// <summary>
        /// No-op for the current cursor. The old row loses its flag before the new one gets it, so
        /// at most one row is marked. A non-null cursor goes through HoverSelect and acts like a
        /// hover. Clearing the cursor does not change SelectedMod.
        /// </summary>
        public void SetKeyboardCursor(ModItem mod)
        {
            if (ReferenceEquals(_keyboardCursor, mod)) return;
            if (_keyboardCursor != null) _keyboardCursor.IsKeyboardCursor = false;
            _keyboardCursor = mod;
            if (_keyboardCursor != null)
            {
                _keyboardCursor.IsKeyboardCursor = true;
                HoverSelect(_keyboardCursor);
            }
            OnPropertyChanged(nameof(HasKeyboardCursor));
        }

        public void ClearKeyboardCursor() => SetKeyboardCursor(null);

        /// <summary>
        /// Moves the cursor by step without wrapping. If the cursor is missing or no longer in the
        /// rows, it starts at the anchor, or at the first row for a positive step and the last row
        /// otherwise, and the step is not applied. Example: 5 rows, cursor at 3, step +5 gives 8,
        /// clamped to 4.
        /// </summary>
        public ModItem StepKeyboardCursor(int step, ModItem anchor)
        {
            var rows = CursorRows();
            if (rows.Count == 0) return null;
            int index = _keyboardCursor == null ? -1 : rows.IndexOf(_keyboardCursor);
            if (index < 0)
            {
                // entering (or re-entering) keyboard mode: continue from the mouse
                // anchor, else from the proper end for the arrow pressed
                int anchorIndex = anchor == null ? -1 : rows.IndexOf(anchor);
                index = anchorIndex >= 0 ? anchorIndex : step > 0 ? 0 : rows.Count - 1;
            }
            else
            {
                index += step;
            }
            // Clamps to the list bounds; the index never wraps around.
            index = Math.Max(0, Math.Min(rows.Count - 1, index));
            var mod = rows[index];
            SetKeyboardCursor(mod);
            return mod;
        }

        /// <summary>
        /// Puts the cursor on the last row when last is true, otherwise on the first; an empty list
        /// returns null and leaves the cursor as it is.
        /// </summary>
        public ModItem EndKeyboardCursor(bool last)
        {
            var rows = CursorRows();
            if (rows.Count == 0) return null;
            var mod = last ? rows[rows.Count - 1] : rows[0];
            SetKeyboardCursor(mod);
            return mod;
        }

        public void ToggleKeyboardCursorRow()
        {
            // Rows marked unavailable cannot be toggled from the keyboard.
            if (_keyboardCursor == null || _keyboardCursor.IsUnavailable) return;
            ToggleModCommand.Execute(_keyboardCursor);
        }

        private void StartNewSeenDwell(ModItem mod)
        {
            // The candidate is updated even for mods without a NEW badge, so a timer already
            // running for an earlier mod will not mark that mod.
            _newSeenCandidate = mod;
            if (mod == null || string.IsNullOrEmpty(mod.NewKey) || !mod.IsNew) return;
            if (_newSeenTimer == null)
            {
                _newSeenTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = NewSeenDwell
                };
                _newSeenTimer.Tick += (s, e) =>
                {
                    _newSeenTimer.Stop();
                    // The mod must still be the selected one when the dwell ends; moving away
                    // first cancels the mark.
                    if (ReferenceEquals(_newSeenCandidate, SelectedMod)) MarkNewAsSeen(SelectedMod);
                };
            }
            // Stop before Start makes each new selection wait the full NewSeenDwell interval
            // again.
            _newSeenTimer.Stop();
            _newSeenTimer.Start();
        }

        /// <summary>Clears the NEW badge for a dwell-tested mod and persists it seen.</summary>
        private void MarkNewAsSeen(ModItem mod)
        {
            // Mods without a key or without the badge are ignored. In test mode only the in-memory
            // flag changes and nothing is written.
            if (mod == null || string.IsNullOrEmpty(mod.NewKey) || !mod.IsNew) return;
            mod.IsNew = false;
            if (!App.TestNewMods)
            {
                Remember(_configuration.Config.SeenPackages, mod.NewKey);
                _configuration.Save();
            }
            mod.NotifyNewBadge();
            foreach (var group in VisibleGroups) group.NotifyNewBadge();
            // Category badges and the bell list are counted from IsNew, so they are recomputed
            // after the flag flips.
            RecomputeBadges();
        }

        /// <summary>Clears the bell list: the listed mods are acknowledged and the
        /// removed-mods entries are dropped.</summary>
        public void ClearNewList()
        {
            // Acknowledges the bell list. It returns early when there are no listed and no removed
            // entries. Removed entries are emptied and saved, and listed mods lose both
            // IsCatalogNew and IsNew, so RebuildNewMods drops them. Their keys are added to
            // ClearedPackages and saved once.
            var listed = NewMods.Select(e => e.Mod).Where(m => m != null)
                .ToList();
            var removedEntries = _configuration?.Config?.Options?.RemovedMods;
            int removedCount = removedEntries != null ? removedEntries.Count : 0;
            if (listed.Count == 0 && removedCount == 0) return;

            // Test mode takes this branch even with no removed entries, so the cleared flag stops
            // the sample entries from coming back.
            if (removedCount > 0 || App.TestNewMods)
            {
                _testGoneCleared = true;
                if (removedEntries != null) removedEntries.Clear();
                if (!App.TestNewMods) _configuration.Save();
                RebuildRemovedMods();
            }
            // Clear-list semantics: these mods are ACKNOWLEDGED -- ClearedPackages is
            // persisted so the cleared bell entries stay cleared in the next session.
            foreach (var mod in listed)
            {
                mod.IsCatalogNew = false;
                mod.IsNew = false;
            }
            if (!App.TestNewMods)
            {
                var clearedList = _configuration.Config.ClearedPackages;
                foreach (var mod in listed) Remember(clearedList, mod.NewKey);
                _configuration.Save();
            }
            foreach (var mod in listed) mod.NotifyNewBadge();
            foreach (var group in VisibleGroups) group.NotifyNewBadge();
            RecomputeBadges();
            Logger.Info($"Bell list cleared by the user ({listed.Count} new, {removedCount} removed)");
        }

        /// <summary>Marks every mod seen, with one save for the whole sweep.
        /// Returns the number of NEW badges cleared.</summary>
        public int MarkAllNewSeen()
        {
            if (App.TestNewMods)
            {
                // Session-local, matching the dwell path's TEST-MODE skip of both the
                // seen-set and the disk write.
                foreach (var mod in AllMods().Where(m => m.IsNew))
                {
                    mod.IsNew = false;
                    mod.NotifyNewBadge();
                }
                RecomputeBadges();
                return 0;
            }
            try
            {
                int cleared = 0;
                var seen = _configuration.Config.SeenPackages;
                foreach (var mod in AllMods())
                {
                    if (string.IsNullOrEmpty(mod.NewKey)) continue;
                    Remember(seen, mod.NewKey);
                    if (mod.IsNew)
                    {
                        mod.IsNew = false;
                        cleared++;
                        mod.NotifyNewBadge();
                    }
                }
                _configuration.Save();
                foreach (var group in VisibleGroups) group.NotifyNewBadge();
                RecomputeBadges();
                Logger.Info($"All NEW badges marked as read ({cleared} cleared)");
                return cleared;
            }
            catch (Exception ex)
            {
                Logger.Error("Mark-all-read failed", ex);
                return 0;
            }
        }

        private void RecomputeBadges()
        {
            foreach (var cat in Categories)
            {
                // Each category's badge counts unread mods across the flattened trees of all its
                // groups, including nested children.
                cat.Badge = cat.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Count(m => m.IsNew);
            }
            RebuildNewMods();
        }

        /// <summary>Rebuilds the Removed list from the persisted entries. In test mode, with
        /// no real entries, up to three sample entries are listed; the last one reads
        /// "disabled", every other one "removed".</summary>
        private void RebuildRemovedMods()
        {
            // Rebuilt from scratch on each call. A stored reason equal to "disabled" (in any case)
            // reads as disabled; any other reason, including null, reads as removed.
            RemovedMods.Clear();
            var persisted = _configuration?.Config?.Options?.RemovedMods;
            if (persisted != null)
            {
                foreach (var entry in persisted)
                {
                    RemovedMods.Add(new RemovedModEntry
                    {
                        Name = entry.Name,
                        ReasonText = string.Equals(entry.Reason, "disabled", StringComparison.OrdinalIgnoreCase)
                            ? Loc("Mods.BellGoneDisabled", "disabled")
                            : Loc("Mods.BellGoneRemoved", "removed")
                    });
                }
            }
            // Test-mode samples are the first three named, read mods that have an Id. With three
            // they read removed, removed, disabled; with one it reads disabled.
            if (App.TestNewMods && !_testGoneCleared && RemovedMods.Count == 0)
            {
                var names = AllMods().Where(m => m.Id != null && !m.IsNew && !string.IsNullOrEmpty(m.Name))
                    .Take(3).ToList();
                for (int i = 0; i < names.Count; i++)
                {
                    RemovedMods.Add(new RemovedModEntry
                    {
                        Name = names[i].Name,
                        ReasonText = i == names.Count - 1
                            ? Loc("Mods.BellGoneDisabled", "disabled")
                            : Loc("Mods.BellGoneRemoved", "removed")
                    });
                }
            }
            // Every bell property depends on RemovedMods, so all are raised after the rebuild.
            OnPropertyChanged(nameof(NewCount));
            OnPropertyChanged(nameof(HasNewMods));
            OnPropertyChanged(nameof(HasAnyNewMods));
            OnPropertyChanged(nameof(CanClearList));
            OnPropertyChanged(nameof(MarkAllVisibility));
            OnPropertyChanged(nameof(ClearListVisibility));
            OnPropertyChanged(nameof(BellGlyph));
            OnPropertyChanged(nameof(BellGlyphSize));
            OnPropertyChanged(nameof(AddedVisibility));
            OnPropertyChanged(nameof(GoneVisibility));
            OnPropertyChanged(nameof(BubbleVisibility));
        }

        /// <summary>
        /// Lists every mod carrying IsCatalogNew with its category and, for exclusive
        /// groups, the owning group.
        /// </summary>
        private void RebuildNewMods()
        {
            // Entries are taken from IsCatalogNew, not IsNew, so mods that were read stay listed
            // until the list is cleared; only exclusive groups are recorded as the owner.
            var entries = new List<NewModEntry>();
            foreach (var cat in Categories)
            {
                string categoryName = cat.DisplayName;
                foreach (var group in cat.Groups)
                {
                    ModGroup groupOwner = group.IsExclusive ? group : null;
                    foreach (var mod in group.Mods.SelectMany(Flatten).Where(m => m.IsCatalogNew))
                    {
                        entries.Add(new NewModEntry
                        {
                            Mod = mod,
                            CategoryName = categoryName,
                            Owner = groupOwner,
                            NewSince = mod.NewSince ?? string.Empty,
                            WasUnread = mod.IsNew
                        });
                    }
                }
            }
            // Unread first, then newest NewSince.
            entries = entries.Select((entry, index) => new { entry, index })
                .OrderBy(row => !row.entry.WasUnread ? 1 : 0)
                .ThenByDescending(row => row.entry.NewSince, StringComparer.Ordinal)
                .ThenBy(row => row.index)
                .Select(row => row.entry)
                .ToList();
            // The collection is only rebuilt when its members change; per-mod pill
            // updates go through NotifyNewBadge.
            bool sameMembers = entries.Count == NewMods.Count;
            // Members are compared by position and instance, so a change in order also counts as a
            // change and rebuilds the collection.
            if (sameMembers)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    if (!ReferenceEquals(entries[i].Mod, NewMods[i].Mod)) { sameMembers = false; break; }
                }
            }
            if (!sameMembers)
            {
                // Only rebuilt when the membership differs; otherwise the existing entry objects
                // stay in place.
                NewMods.Clear();
                foreach (var entry in entries) NewMods.Add(entry);
            }
            OnPropertyChanged(nameof(NewCount));
            OnPropertyChanged(nameof(HasNewMods));
            OnPropertyChanged(nameof(HasAnyNewMods));
            OnPropertyChanged(nameof(CanClearList));
            OnPropertyChanged(nameof(MarkAllVisibility));
            OnPropertyChanged(nameof(ClearListVisibility));
            OnPropertyChanged(nameof(BellGlyph));
            OnPropertyChanged(nameof(BellGlyphSize));
            OnPropertyChanged(nameof(BubbleVisibility));
            OnPropertyChanged(nameof(AddedVisibility));
            OnPropertyChanged(nameof(GoneVisibility));
        }

        /// <summary>
        /// Unread listed entries plus removed entries; for example 2 unread out of 5 listed and 1
        /// removed gives 3.
        /// </summary>
        public int NewCount => NewMods.Count(entry => entry.Mod != null && entry.Mod.IsNew) + RemovedMods.Count;

        public bool HasNewMods => NewMods.Any(entry => entry.Mod != null && entry.Mod.IsNew);

        /// <summary>ADDED section visibility (mirrors GoneVisibility).</summary>
        public Visibility AddedVisibility => NewMods.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>GONE section visibility (same pattern as AddedVisibility).</summary>
        public Visibility GoneVisibility => RemovedMods.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// True as soon as either list has an entry, whether or not anything is still unread.
        /// </summary>
        public bool HasAnyNewMods => NewMods.Count > 0 || RemovedMods.Count > 0;

        /// <summary>The list can be cleared once it holds entries and none of them is unread.</summary>
        public bool CanClearList => HasAnyNewMods && !HasNewMods;


        /// <summary>MARK ALL READ is only relevant while something is still unread.
        /// Hidden (not disabled) once the last NEW badge is cleared.</summary>
        public Visibility MarkAllVisibility => HasNewMods ? Visibility.Visible : Visibility.Hidden;

        /// <summary>
        /// One of two glyph characters, chosen by HasAnyNewMods.
        /// </summary>
        public string BellGlyph => HasAnyNewMods ? "\uEA8F" : "\uE7ED";

        /// <summary>
        /// Tied to NewCount, so a list holding only read entries shows no bubble; Hidden keeps the
        /// bubble's layout space.
        /// </summary>
        public Visibility BubbleVisibility => NewCount > 0 ? Visibility.Visible : Visibility.Hidden;

        /// <summary>The filled bell is a glyph change, not a styled overlay circle.</summary>
        public double BellGlyphSize => HasAnyNewMods ? 17 : 19;


        /// <summary>Visible only while the list can be cleared.</summary>
        public Visibility ClearListVisibility => CanClearList ? Visibility.Visible : Visibility.Hidden;

        /// <summary>
        /// Raises a change notification only when the value actually changes.
        /// </summary>
        public bool IsNewPopupOpen
        {
            get => _isNewPopupOpen;
            set
            {
                if (_isNewPopupOpen == value) return;

                _isNewPopupOpen = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The term used to highlight matches; empty outside an active search jump.</summary>
        public string SearchHighlightTerm
        {
            get
            {
                // Filter mode never highlights; only jump mode with non-blank text does.
                if (!SearchJumpActive) return string.Empty;
                return SearchText.Trim();
            }
        }
        /// <summary>
        /// Filter mode: search text is present and jump mode is off.
        /// </summary>
        public bool IsSearchFiltering => !SearchJumpMode && !string.IsNullOrWhiteSpace(SearchText);

        // ==================================================================
        // Search
        // ==================================================================
        public string SearchText
        {
            get => _searchText;
            set
            {
                // The old needle and term are captured before Set, because SearchHighlightTerm
                // reads SearchText and would already see the new value after it.
                string oldNeedle = (_searchText ?? string.Empty).Trim();
                string oldTerm = SearchHighlightTerm;
                // Null is stored as an empty string, so the later Trim calls cannot fail on null.
                if (Set(ref _searchText, value ?? string.Empty, nameof(SearchText)))
                {
                    // No rebuild when only whitespace around the needle changes.
                    if (!string.Equals(_searchText.Trim(), oldNeedle, StringComparison.Ordinal))
                    {
                        // Jump mode recomputes matches; show-all mode only hides and shows rows;
                        // single-category mode rebuilds the group list.
                        if (SearchJumpMode) UpdateSearchMatches();
                        else if (ShowAllCategories) ApplySearchVisibility();
                        else RebuildVisibleGroups();
                    }

                    OnPropertyChanged(nameof(SearchJumpActive));
                    OnPropertyChanged(nameof(IsSearchFiltering));
                    OnPropertyChanged(nameof(AreAllVisibleExpanded));
                    OnPropertyChanged(nameof(SearchMatchCounter));
                    // The highlight is re-raised only when the trimmed term differs from before.
                    if (!string.Equals(SearchHighlightTerm, oldTerm, StringComparison.Ordinal))
                        OnPropertyChanged(nameof(SearchHighlightTerm));
                }
            }
        }

        /// <summary>
        /// Read from configuration on each access with no notification of its own, so
        /// NotifySearchModeChanged must be called after the option changes.
        /// </summary>
        public bool SearchJumpMode => _configuration.Config.Options.SearchJumpMode;

        public bool SearchJumpActive => SearchJumpMode && !string.IsNullOrWhiteSpace(SearchText);

        /// <summary>
        /// For example, 4 matches at index 1 show "2/4"; jump mode with no matches shows "0/0";
        /// outside jump mode it is empty.
        /// </summary>
        public string SearchMatchCounter =>
            SearchJumpActive
                ? _searchMatches.Count == 0 ? "0/0" : $"{_searchMatchIndex + 1}/{_searchMatches.Count}"
                : string.Empty;

        public RelayCommand SearchNextCommand { get; private set; }
        public RelayCommand SearchPrevCommand { get; private set; }

        /// <summary>Raised to scroll the list to a group.</summary>
        public event Action<ModGroup> ScrollToGroupRequested;

        /// <summary>Raised to scroll the list to a mod within its group, optionally pulsing it.</summary>
        public event Action<ModGroup, ModItem, bool> ScrollToModRequested;

        /// <summary>
        /// The search mode changed at runtime: the list is rebuilt and the search state re-read.
        /// </summary>
        public void NotifySearchModeChanged()
        {
            // The list is rebuilt first so that jump mode computes its matches against the rebuilt
            // groups.
            RebuildVisibleGroups();
            if (SearchJumpMode) UpdateSearchMatches();
            OnPropertyChanged(nameof(SearchJumpMode));
            OnPropertyChanged(nameof(SearchJumpActive));
            OnPropertyChanged(nameof(IsSearchFiltering));
            OnPropertyChanged(nameof(SearchMatchCounter));
            OnPropertyChanged(nameof(SearchHighlightTerm));
        }

        /// <summary>
        /// Rebuilds the matched-mod set from the current search text and jumps to
        /// the first match. Names only — empty text means no matches and no jump.
        /// </summary>
        private void UpdateSearchMatches()
        {
            // The index resets to 0 on every rebuild, so the counter restarts at the first match.
            _searchMatches.Clear();
            _searchMatchIndex = 0;

            string needle = SearchText.Trim();
            if (needle.Length > 0)
            {
                // Case-insensitive substring match on Name only, kept in AllMods order.
                _searchMatches.AddRange(AllMods().Where(m =>
                    m.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            if (_searchMatches.Count > 0) JumpToMatch(0);
            OnPropertyChanged(nameof(SearchMatchCounter));
        }

        private void SearchStep(int direction)
        {
            if (_searchMatches.Count == 0) return;

            // Wraps in both directions: with 3 matches at index 0, direction -1 gives (0 - 1 + 3)
            // % 3 = 2.
            int index = (_searchMatchIndex + direction + _searchMatches.Count) % _searchMatches.Count;
            JumpToMatch(index);
            OnPropertyChanged(nameof(SearchMatchCounter));
        }

        private void JumpToMatch(int index)
        {
            _searchMatchIndex = index;
            JumpToMod(_searchMatches[index]);
        }

        /// <summary>
        /// Brings a mod into view: switches to its category, expands its group and
        /// parents, selects it and requests the scroll.
        /// </summary>
        private void JumpToMod(ModItem mod, bool pulse = false)
        {
            // The category is found by searching the flattened trees, so nested mods are found as
            // well.
            if (mod == null) return;

            // ALL CATEGORIES: the category is only highlighted, every category is
            // already visible in that mode; otherwise it is selected.
            var modCategory = Categories.FirstOrDefault(c =>
                c.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Contains(mod));
            // Show-all mode only highlights the category, which avoids a rebuild and a scroll to
            // the group's start; otherwise selecting it rebuilds VisibleGroups before the group
            // lookup below.
            if (modCategory != null && !ReferenceEquals(modCategory, SelectedCategory))
            {
                if (ShowAllCategories) HighlightScrolledCategory(modCategory);
                else SelectedCategory = modCategory;
            }

            // Looked up after any category change; if the mod is not in a visible group, group
            // stays null and the scroll request carries null.
            var group = VisibleGroups.FirstOrDefault(g =>
                g.Mods.SelectMany(Flatten).Contains(mod));
            if (group != null)
            {
                group.IsExpanded = true;

                // A category banner row that lists this group is expanded; without one, the
                // group's own category-collapsed flag is cleared.
                var categoryHeader = VisibleGroups.FirstOrDefault(g =>
                    g.ShowCategoryBanner && g.CategoryGroups != null && g.CategoryGroups.Contains(group));
                if (categoryHeader != null)
                    categoryHeader.CategoryExpanded = true;
                else
                    group.CategoryCollapsed = false;
            }

            // Expand every parent node above the target so it is reachable
            for (var parent = mod.Parent; parent != null; parent = parent.Parent)
                parent.IsExpanded = true;
            // Expanding groups and parents can change whether every visible row is expanded.
            OnPropertyChanged(nameof(AreAllVisibleExpanded));

            SelectedMod = mod;
            // Selection happens before the scroll request, so the view scrolls to a row that is
            // already selected.
            ScrollToModRequested?.Invoke(group, mod, pulse);
        }

        // ------------------------------------------------------------------
        // Shared: show category names
        // ------------------------------------------------------------------
        public bool ShowCategoryNames => _configuration.Config.Options.ShowCategoryNames;

        public void NotifyCategoryNamesChanged()
        {
            // The value is read from configuration, so the view is only told to re-read it.
            OnPropertyChanged(nameof(ShowCategoryNames));
        }

        // ------------------------------------------------------------------
        // Shared: show all categories
        // ------------------------------------------------------------------
        public bool ShowAllCategories => _configuration.Config.Options.ShowAllCategories;

        /// <summary>
        /// Rebuilds because SelectedCategory and SearchText choose their path by this option, and
        /// the rows on screen depend on it.
        /// </summary>
        public void NotifyShowAllCategoriesChanged()
        {
            OnPropertyChanged(nameof(ShowAllCategories));
            RebuildVisibleGroups();
            OnPropertyChanged(nameof(AreAllVisibleExpanded));
        }

        // ------------------------------------------------------------------
        // Busy state
        // ------------------------------------------------------------------
        public string ActiveClientPath
        {
            get => _activeClientPath;
            set
            {
                // Only a real path change triggers the reload. The installed state is read from
                // the new client's manifest before the gate state and the game-running checks,
                // which run on the new path.
                if (Set(ref _activeClientPath, value))
                {
                    // The installed state is re-read from the manifest of the new client,
                    // then the gate, the game watch and the outdated lookup follow it.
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
            set
            {
                // The idle, gate, message and button properties depend on IsBusy, so they are
                // raised only when it actually flips.
                if (Set(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(IsIdlePending));
                    OnPropertyChanged(nameof(IsIdleNoPending));
                    OnPropertyChanged(nameof(IsGatedIdle));
                    OnPropertyChanged(nameof(HasAnyMessage));
                    OnPropertyChanged(nameof(MainButtonEnabled));
                    OnPropertyChanged(nameof(CanReinstall));
                }
            }
        }

        public string InstallStatus
        {
            get => _installStatus;
            set => Set(ref _installStatus, value);
        }

        // ------------------------------------------------------------------
        // Progress
        // ------------------------------------------------------------------
        private bool _isLaunching;

        private double _progressValue;
        public double ProgressValue
        {
            get => _progressValue;
            set => Set(ref _progressValue, value);
        }

        public string StatusSize
        {
            get => _statusSize;
            set => Set(ref _statusSize, value);
        }

        public string StatusPercent
        {
            get => _statusPercent;
            set => Set(ref _statusPercent, value);
        }

        public string StatusSpeed
        {
            get => _statusSpeed;
            set => Set(ref _statusSpeed, value);
        }

        public string StatusEta
        {
            get => _statusEta;
            set => Set(ref _statusEta, value);
        }

        /// <summary>
        /// Resets the step counters, speed and sample buffers, and stamps the start time in UTC, so
        /// speed and ETA for a new run do not carry over from the last one.
        /// </summary>
        private void BeginProgress()
        {
            _stepDone = 0;
            _stepTotal = 0;
            _lastSpeed = 0;
            _lastStep = 0;
            _lastStepAt = DateTime.UtcNow;
            _recent.Clear();
            _speedSamples.Clear();
            _runStarted = DateTime.UtcNow;
        }
    }
}

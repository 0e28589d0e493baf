/*
 * Supports the browsing side of the mods view: author detail summaries, the category rail with its
 * aggregate "all" chip, copying a ticked selection between clients, category selection versus
 * scrolling, hover and keyboard selection, and the bell lists of new and removed mods. Hover and
 * the keyboard cursor both end in HoverSelect, which sets SelectedMod at once and may defer only
 * the preview image. Selecting a mod also starts a dwell timer; if the same mod is still selected
 * when it fires, the mod is marked seen. Seen and cleared state is saved to configuration, except
 * in test mode. After that, RecomputeBadges refreshes the per-category counts that feed the rail's
 * "all" badge.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels;

public partial class ModsViewModel : ObservableObject
{
    /// <summary>
    /// Builds two ranked sets of lines on the entry: one from the author's mods, grouped by catalog
    /// category, and one from EditionWork, grouped by edition. Each set is capped at
    /// AuthorCategoriesShown, and the overflow from both is summed into one "other categories"
    /// text. If the cap were 3, then 5 categories and 4 edition groups would give 2 + 1 = 3 hidden.
    /// </summary>
    private void FillAuthorDetails(AuthorEntry entry)
    {
        var categories = new List<KeyValuePair<CategoryItem, List<ModItem>>>();
        foreach (var category in Categories)
        {
            // Flatten expands nested mods so children count too. A category with no mod in
            // entry.Mods is left out entirely rather than shown with zero.
            var mods = category.Groups.SelectMany(group => group.Mods).SelectMany(Flatten)
                .Where(entry.Mods.Contains).ToList();
            if (mods.Count > 0) categories.Add(new KeyValuePair<CategoryItem, List<ModItem>>(category, mods));
        }

        var culture = CultureInfo.CurrentCulture;
        // Categories rank by total installs, with a missing count treated as 0. Ties go to the
        // category with more mods.
        var ordered = categories.OrderByDescending(pair => pair.Value.Sum(mod => mod.Installs ?? 0L))
            .ThenByDescending(pair => pair.Value.Count).ToList();
        foreach (var pair in ordered.Take(AuthorCategoriesShown))
        {
            var line = new AuthorCategoryLine { Header = pair.Key.DisplayName + " · " + pair.Value.Count.ToString("N0", culture) };
            // Mods without an install count still appear, but with HasInstalls false and empty
            // text, so they sort as 0 and show no number.
            foreach (var mod in pair.Value.OrderByDescending(mod => mod.Installs ?? 0L).Take(AuthorModsShown))
                line.Mods.Add(new AuthorModLine { Name = mod.Name, HasInstalls = mod.Installs.HasValue,
                    InstallsText = mod.Installs.HasValue ? ModItem.ShortCount(mod.Installs.Value) : string.Empty });
            // For example, 7 mods with AuthorModsShown at 5 gives "+2 more". A count at or below
            // the cap leaves MoreText unset.
            int extra = pair.Value.Count - AuthorModsShown;
            if (extra > 0) line.MoreText = string.Format(Loc("Mods.AuthorsMoreMods", "+{0} more"), extra.ToString("N0", culture));
            entry.Categories.Add(line);
        }

        // Edition work uses the same ranking as categories, keyed by Group and using Downloads in
        // place of Installs.
        var editions = entry.EditionWork.GroupBy(work => work.Group)
            .OrderByDescending(group => group.Sum(work => work.Downloads ?? 0L))
            .ThenByDescending(group => group.Count()).ToList();
        foreach (var edition in editions.Take(AuthorCategoriesShown))
        {
            var works = edition.ToList();
            var line = new AuthorCategoryLine { Header = edition.Key + " · " + works.Count.ToString("N0", culture) };
            foreach (var work in works.OrderByDescending(work => work.Downloads ?? 0L).Take(AuthorModsShown))
                line.Mods.Add(new AuthorModLine { Name = work.Name, HasInstalls = work.Downloads.HasValue,
                    InstallsText = work.Downloads.HasValue ? ModItem.ShortCount(work.Downloads.Value) : string.Empty });
            int extra = works.Count - AuthorModsShown;
            if (extra > 0) line.MoreText = string.Format(Loc("Mods.AuthorsMoreMods", "+{0} more"), extra.ToString("N0", culture));
            entry.Categories.Add(line);
        }

        // Math.Max keeps each part from going negative when there are fewer groups than the cap. A
        // total of zero clears the text to null.
        int hidden = Math.Max(0, ordered.Count - AuthorCategoriesShown) + Math.Max(0, editions.Count - AuthorCategoriesShown);
        entry.MoreCategoriesText = hidden > 0
            ? string.Format(Loc("Mods.AuthorsMoreCategories", "Other categories: {0}"), hidden.ToString("N0", culture))
            : null;
        // Raised once, after every collection on the entry has been filled.
        entry.NotifyDetails();
    }

    public ObservableCollection<CategoryItem> CategoryRail => _categoryRail;

    /// <summary>
    /// Unsubscribes from every current rail item before clearing, so rebuilding the rail never
    /// stacks duplicate handlers. The "all" chip is placed first and is not subscribed, because its
    /// own values are derived here rather than watched.
    /// </summary>
    private void ResetCategoryRail()
    {
        foreach (var category in _categoryRail)
            category.PropertyChanged -= OnRailCategoryChanged;
        _categoryRail.Clear();
        _categoryRail.Add(_allCategory);
        foreach (var category in Categories)
        {
            _categoryRail.Add(category);
            category.PropertyChanged += OnRailCategoryChanged;
        }
        PlaceAuthorsOnRail();
        InvalidateAuthors();
        UpdateAllCategoryBadge();
    }

    private void OnRailCategoryChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only badge and conflict changes affect the aggregate chip, so other property changes are
        // ignored.
        if (e.PropertyName == nameof(CategoryItem.Badge) || e.PropertyName == nameof(CategoryItem.HasConflict))
            UpdateAllCategoryBadge();
    }

    private void UpdateAllCategoryBadge()
    {
        // The "all" chip shows the sum of the category badges and flags a conflict if any category
        // has one.
        _allCategory.Badge = Categories.Sum(category => category.Badge);
        _allCategory.HasConflict = Categories.Any(category => category.HasConflict);
        _allCategory.NotifyConflictChanged();
    }

    /// <summary>
    /// Returns ids compared case-insensitively. Rows without an id and sub-category rows are
    /// excluded, so only real mods are transplanted.
    /// </summary>
    public HashSet<string> TickedIds()
    {
        return new HashSet<string>(AllMods().Where(mod => mod.IsChecked && mod.Id != null && !mod.IsSubCategory)
            .Select(mod => mod.Id), StringComparer.OrdinalIgnoreCase);
    }

    // User-facing reason we cannot copy into this client right now, or null when a copy is allowed.
    // "We do not know this version" is only a reason when the catalog gates installs at all: a free
    // list installs everywhere, so its copy needs nothing from the client.
    public string CopyBlockedReason(string clientPath)
    {
        // The busy check comes first, so it wins even when no catalog is loaded.
        if (IsBusy) return Loc("Clients.CopyBusy", "Wait until the app has finished changing mods");
        if (_catalog == null || _catalog.IsDraft) return null; // no catalog offering yet - nothing to gate either
        string version = DetectClientVersion(clientPath);
        if (!InstallIsGated(version)) return null; // free list: installs everywhere
        return string.Format(Loc("Clients.CopyNoList", "No mod list for game version {0}"), version);
    }

    // The receiving end of a copy: ticks exactly the listed mods (others are unticked, not added — copy
    // is a set transplant) and explains it.
    public void ApplyCopiedSelection(HashSet<string> ids, string from, int editionCount)
    {
        // The counter is raised around the bulk writes and lowered in finally, so it returns to
        // its prior value even if a setter throws.
        ModItem.RestoringSelection++;
        try
        {
            foreach (var mod in AllMods())
            {
                bool ticked = mod.Id != null && ids.Contains(mod.Id) && !mod.IsSubCategory;
                // Writes only when the state actually differs, sparing unchanged rows a setter
                // call.
                if (mod.IsChecked != ticked) mod.IsChecked = ticked;
            }
        }
        finally { ModItem.RestoringSelection--; }
        // Pending changes are announced once, after the whole set is applied, rather than per row.
        RaisePendingChanged();
        // Recording the receiving client lets RecountCopiedNotice refresh the notice only while
        // that client is still active.
        _copiedClient = ActiveClientPath;
        _copiedFrom = from;
        _copiedEditionCount = editionCount;
        ShowCopiedNotice();
        Logger.Info("Selection copied from " + from + " to " + ActiveClientPath + ": " + ids.Count
            + " id(s)" + (editionCount > 0 ? ", " + editionCount + " edition pick(s)" : string.Empty));
    }

    private void ShowCopiedNotice()
    {
        // The number shown adds the edition picks carried over to the installable mods that will
        // install. For example, 12 mods plus 2 edition picks reads "Mods selected: 14".
        int selected = Installable().Count(mod => mod.WillInstall) + _copiedEditionCount;
        _copiedNotice = string.Format(Loc("Mods.SelectionCopied",
            "Selection copied from {0}. Mods selected: {1}. Nothing changes in this client until you install."),
            _copiedFrom, selected);
        SetNotice(_copiedNotice, 0, false);
    }

    // A plain recount (Enter, toggle) while the copied notice is current and the client did not change:
    // "Selection copied from X" must show the live number, not the stale one
    private void RecountCopiedNotice()
    {
        // The ordinal text match confirms no other notice has replaced it since. The client path
        // is compared case-insensitively.
        if (_copiedNotice != null && string.Equals(NoticeText, _copiedNotice, StringComparison.Ordinal)
            && string.Equals(_copiedClient, ActiveClientPath, StringComparison.OrdinalIgnoreCase))
            ShowCopiedNotice();
    }

    private void ClearCopiedNotice()
    {
        // Both fields are nulled so a later recount finds nothing to refresh.
        ClearNoticeIfStill(_copiedNotice);
        _copiedNotice = null;
        _copiedClient = null;
    }

    public string LoadedContentVersion => _catalog?.ContentVersion;


    public event Action<ModGroup> ScrollToGroupRequested;

    // Keeps the category chips highlighted while scrolling. Must not disturb anything.
    public void HighlightScrolledCategory(CategoryItem category)
    {
        // While browsing all categories with the ShowAllCategories option off, scrolling does not
        // move the highlight.
        if (_browseAllCategories && !_configuration.Config.Options.ShowAllCategories) return;
        // A null category or the already-selected one is a no-op, so steady scrolling does not
        // re-enter the setter.
        if (category == null || ReferenceEquals(category, _selectedCategory)) return;
        // The flag makes the setter skip leaving the author view, switching browse mode, clearing
        // the search and scrolling. finally resets it even if the setter throws.
        _suppressCategoryJump = true;
        try { SelectedCategory = category; }
        finally { _suppressCategoryJump = false; }
    }

    public CategoryItem SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Only a user pick leaves the author view; a scroll-driven highlight keeps it.
            if (!_suppressCategoryJump) LeaveAuthorView();
            bool before = ShowAllCategories;
            // Browse-all mode is entered only by picking the "all" chip, and only on a user pick.
            if (!_suppressCategoryJump) _browseAllCategories = ReferenceEquals(value, _allCategory);
            if (Set(ref _selectedCategory, value))
            {
                OnPropertyChanged(nameof(RailSelection));
                // A user pick clears an active search filter, which would otherwise hide the
                // chosen category.
                if (!_suppressCategoryJump && IsSearchFiltering) SearchText = string.Empty;
                bool modeChanged = before != ShowAllCategories;
                if (modeChanged) OnPropertyChanged(nameof(ShowAllCategories));
                // In show-all mode, when the mode did not change and groups are already displayed,
                // the view only scrolls. Picking "all" scrolls to the first group of any category
                // that has groups.
                if (ShowAllCategories && !modeChanged && value != null && VisibleGroups.Count > 0)
                {
                    // Highlight follows scrolling; a rebuild recreates the view.
                    if (!_suppressCategoryJump)
                    {
                        var target = ReferenceEquals(value, _allCategory)
                            ? Categories.SelectMany(category => category.Groups).FirstOrDefault()
                            : value.Groups.FirstOrDefault();
                        if (target != null) ScrollToGroupRequested?.Invoke(target);
                    }
                }
                else
                {
                    // In any other case the visible groups are rebuilt for the new selection.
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
            // Changing the selected mod drops the movie source of the previous one.
            if (Set(ref _selectedMod, value)) MovieSource = null;
        }
    }

    public void RefreshCurrentPreview()
    {
        _selectedMod?.NotifyPreviewChanged();
    }

    // Pointer hover: show the mod immediately, but defer its preview image by a short settle so
    // scanning rows past one uploaded screenshot does not decode it for every row. Previews that
    // need no decode are shown right away.
    public void HoverSelect(ModItem mod)
    {
        // The previous pending mod is released first, so its preview does not stay deferred
        // forever.
        if (_pendingHover != null && !ReferenceEquals(_pendingHover, mod))
            _pendingHover.PreviewDeferred = false;
        _pendingHover = null;
        // Stopping the timer restarts the settle period on every hover.
        _hoverSettle?.Stop();

        if (mod != null)
        {
            if (mod.PreviewNeedsDecode)
            {
                mod.PreviewDeferred = true;
                _pendingHover = mod;
                // The timer is created once and reused. Its tick stops it, so each settle fires at
                // most once and releases only the latest pending mod.
                if (_hoverSettle == null)
                {
                    _hoverSettle = new DispatcherTimer { Interval = HoverSettle };
                    _hoverSettle.Tick += (_, _) =>
                    {
                        _hoverSettle.Stop();
                        var pending = _pendingHover;
                        _pendingHover = null;
                        if (pending != null) pending.PreviewDeferred = false;
                    };
                }
                _hoverSettle.Start();
            }
            else
                mod.PreviewDeferred = false;
        }

        // The mod is selected immediately in every case; only the image waits.
        ApplyHover(mod);
    }

    private void ApplyHover(ModItem mod)
    {
        SelectedMod = mod;
        StartNewSeenDwell(mod);
    }

    // Keyboard navigation cursor over the CURRENTLY DISPLAYED rows: every visible subcategory block
    // & its mods, in display order (expanded subchildren included). All rows of the open blocks are
    // reachable, so Home/End truly mean the first/last visible row.
    public bool HasKeyboardCursor => _keyboardCursor != null;

    /// <summary>
    /// Only blocks that are both visible and showing their content contribute rows. Each mod is
    /// followed depth-first by its children while they are expanded.
    /// </summary>
    private List<ModItem> CursorRows()
    {
        var rows = new List<ModItem>();
        foreach (var block in VisibleGroups)
            if (block.BlockVisible && block.GroupContentVisible)
                foreach (var mod in block.Mods) CollectCursorRows(rows, mod);
        return rows;
    }

    private static void CollectCursorRows(List<ModItem> rows, ModItem mod)
    {
        rows.Add(mod);
        if (!mod.ChildrenVisible) return;
        foreach (var child in mod.Children) CollectCursorRows(rows, child);
    }

    public void SetKeyboardCursor(ModItem mod)
    {
        // Setting the same row again does nothing, so it does not re-trigger the hover settle or
        // the dwell timer.
        if (ReferenceEquals(_keyboardCursor, mod)) return;
        if (_keyboardCursor != null) _keyboardCursor.IsKeyboardCursor = false;
        _keyboardCursor = mod;
        if (_keyboardCursor != null)
        {
            _keyboardCursor.IsKeyboardCursor = true;
            HoverSelect(_keyboardCursor); // preview settle rules still apply
        }
        OnPropertyChanged(nameof(HasKeyboardCursor));
    }

    public void ClearKeyboardCursor()
    {
        SetKeyboardCursor(null);
    }

    // Moves the cursor by one row over the displayed rows; with no current cursor it enters the list
    // at the row nearest the caller's anchor (mouse hover row, else first / last row).
    public ModItem StepKeyboardCursor(int step, ModItem anchor)
    {
        var rows = CursorRows();
        if (rows.Count == 0) return null;
        // A cursor no longer among the displayed rows, for example after a rebuild, is treated as
        // no cursor.
        int index = _keyboardCursor == null ? -1 : rows.IndexOf(_keyboardCursor);
        if (index < 0)
        {
            int anchored = anchor == null ? -1 : rows.IndexOf(anchor);
            // Enters at the anchor row if it is displayed. Otherwise a positive step starts at the
            // first row, and zero or a negative step starts at the last.
            index = anchored >= 0 ? anchored : (step > 0 ? 0 : rows.Count - 1);
        }
        else
        {
            index += step;
        }
        // The index is clamped rather than wrapped. With 10 rows, index 8 stepping +5 gives 13,
        // which lands on row 9; row 0 stepping -1 stays at 0.
        index = Math.Max(0, Math.Min(rows.Count - 1, index));
        SetKeyboardCursor(rows[index]);
        return rows[index];
    }

    public ModItem EndKeyboardCursor(bool last)
    {
        var rows = CursorRows();
        if (rows.Count == 0) return null;
        var target = last ? rows[rows.Count - 1] : rows[0];
        SetKeyboardCursor(target);
        return target;
    }

    public void ToggleKeyboardCursorRow()
    {
        // Unavailable rows cannot be toggled from the keyboard.
        if (_keyboardCursor == null || _keyboardCursor.IsUnavailable) return;
        ToggleModCommand.Execute(_keyboardCursor);
    }

    private void StartNewSeenDwell(ModItem mod)
    {
        // The candidate is recorded even for a null or non-new mod. That way, a timer already
        // running for an earlier mod fails the reference check below.
        _newSeenCandidate = mod;
        if (mod == null || string.IsNullOrEmpty(mod.NewKey) || !mod.IsNew) return;
        if (_newSeenTimer == null)
        {
            _newSeenTimer = new DispatcherTimer { Interval = NewSeenDwell };
            _newSeenTimer.Tick += (_, _) =>
            {
                _newSeenTimer.Stop();
                // The mod is marked seen only if it was still selected for the whole dwell.
                if (ReferenceEquals(_newSeenCandidate, SelectedMod)) MarkNewAsSeen(SelectedMod);
            };
        }
        // Stop and Start restart the full dwell for each new candidate.
        _newSeenTimer.Stop();
        _newSeenTimer.Start();
    }

    private void MarkNewAsSeen(ModItem mod)
    {
        if (mod == null || string.IsNullOrEmpty(mod.NewKey) || !mod.IsNew) return;
        mod.IsNew = false;
        // In test mode the change stays in memory and nothing is saved.
        if (!App.TestNewMods)
        {
            Remember(_configuration.Config.SeenPackages, mod.NewKey);
            _configuration.Save();
        }
        mod.NotifyNewBadge();
        // Group badges are notified as well, since they may summarise new children.
        foreach (var group in VisibleGroups) group.NotifyNewBadge();
        RecomputeBadges();
    }

    /// <summary>
    /// Clears the bell for the active client: new and returned mods are unmarked and remembered as
    /// cleared, and removed entries and returned marks for that client are dropped. Entries from
    /// both lists are de-duplicated, so a mod in both is handled once.
    /// </summary>
    public void ClearNewList()
    {
        int cleared = NewMods.Count;
        var entries = NewMods.Concat(ReturnedMods).Select(entry => entry.Mod).Where(mod => mod != null).Distinct().ToList();
        string client = ClientKey(ActiveClientPath);
        var removed = _configuration?.Config?.Options?.RemovedMods;
        int goneCleared = removed == null ? 0 : removed.Count(entry => SameClient(entry.Client, client));
        var returned = _configuration?.Config?.Options?.ReturnedMods;
        int returnedResets = returned == null ? 0 : returned.Count(mark => SameClient(mark.Client, client));
        // Edition lists are cleared before the early return, so they are cleared even when nothing
        // else needs clearing.
        if (EditionNewMods.Count > 0) EditionClearList?.Invoke();
        // Returns without saving or logging when there is nothing for this client.
        if (entries.Count == 0 && goneCleared == 0 && returnedResets == 0) return;
        returned?.RemoveAll(mark => SameClient(mark.Client, client));
        // Test mode always takes this branch. Setting _testGoneCleared stops RebuildRemovedMods
        // from generating sample entries again.
        if (goneCleared > 0 || App.TestNewMods)
        {
            _testGoneCleared = true;
            if (removed != null) removed.RemoveAll(entry => SameClient(entry.Client, client));
            if (!App.TestNewMods) _configuration.Save();
            RebuildRemovedMods();
        }
        foreach (var mod in entries) { mod.IsCatalogNew = false; mod.IsNew = false; }
        if (!App.TestNewMods)
        {
            var clearedPackages = _configuration.Config.ClearedPackages;
            foreach (var mod in entries) Remember(clearedPackages, mod.NewKey);
            _configuration.Save();
        }
        foreach (var mod in entries) mod.NotifyNewBadge();
        foreach (var group in VisibleGroups) group.NotifyNewBadge();
        RecomputeBadges();
        Logger.Info("Bell list cleared by the user (" + cleared + " new, " + goneCleared + " removed, "
            + returnedResets + " returned)");
    }

    /// <summary>
    /// Records every mod's NewKey as seen, including mods not currently new, so they will not show
    /// as new later. It returns the count of badges actually cleared. Test mode only clears badges
    /// in memory and returns 0, and any exception is logged and yields 0.
    /// </summary>
    public int MarkAllNewSeen()
    {
        if (App.TestNewMods)
        {
            foreach (var mod in AllMods().Where(m => m.IsNew)) { mod.IsNew = false; mod.NotifyNewBadge(); }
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
            Logger.Info("All NEW badges marked as read (" + cleared + " cleared)");
            return cleared;
        }
        catch (Exception ex)
        {
            Logger.Error("Mark-all-read failed", ex);
            return 0;
        }
    }

    /// <summary>
    /// Counts new mods per category, including nested ones via Flatten, then rebuilds the new list.
    /// </summary>
    private void RecomputeBadges()
    {
        foreach (var category in Categories)
            category.Badge = category.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Count(m => m.IsNew);
        RebuildNewMods();
    }

    /// <summary>
    /// Rebuilds the removed list from saved entries for the active client. A reason of "disabled",
    /// in any case, is labelled disabled; anything else reads removed.
    /// </summary>
    private void RebuildRemovedMods()
    {
        RemovedMods.Clear();
        string client = ClientKey(ActiveClientPath);
        var removed = _configuration?.Config?.Options?.RemovedMods;
        if (removed != null)
            foreach (var entry in removed.Where(entry => SameClient(entry.Client, client)))
                RemovedMods.Add(new RemovedModEntry
                {
                    Name = entry.Name,
                    ReasonText = string.Equals(entry.Reason, "disabled", StringComparison.OrdinalIgnoreCase)
                        ? Loc("Mods.BellGoneDisabled", "disabled")
                        : Loc("Mods.BellGoneRemoved", "removed"),
                    Seen = entry.Seen,
                });
        // In test mode with nothing real to show, up to three named, non-new mods are listed as
        // samples, and the last is labelled disabled.
        if (App.TestNewMods && !_testGoneCleared && RemovedMods.Count == 0)
        {
            var samples = AllMods().Where(m => m.Id != null && !m.IsNew && !string.IsNullOrEmpty(m.Name))
                .Take(3).ToList();
            for (int i = 0; i < samples.Count; i++)
                RemovedMods.Add(new RemovedModEntry
                {
                    Name = samples[i].Name,
                    ReasonText = i == samples.Count - 1
                        ? Loc("Mods.BellGoneDisabled", "disabled")
                        : Loc("Mods.BellGoneRemoved", "removed"),
                    Seen = _testGoneSeen,
                });
        }
        // Every bell-related property is raised here because the count, visibility and glyph all
        // depend on both the new and removed lists.
        OnPropertyChanged(nameof(NewCount));
        OnPropertyChanged(nameof(HasNewMods));
        OnPropertyChanged(nameof(HasAnyNewMods));
        OnPropertyChanged(nameof(CanClearList));
        OnPropertyChanged(nameof(MarkAllVisibility));
        OnPropertyChanged(nameof(ClearListVisibility));
        OnPropertyChanged(nameof(AddedVisibility));
        OnPropertyChanged(nameof(GoneVisibility));
        OnPropertyChanged(nameof(BellGlyph));
        OnPropertyChanged(nameof(BellGlyphSize));
        OnPropertyChanged(nameof(BubbleVisibility));
    }
}

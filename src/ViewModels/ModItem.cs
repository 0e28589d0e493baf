using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Calvomex.ModManager.ViewModels;

/// <summary>
/// A node in the catalogue tree. Changing IsChecked cascades through parents, children and radio
/// siblings according to RequireRadio, RequireChild and OffersVariants.
/// </summary>
public class ModItem : ObservableObject
{
    private bool _isChecked;
    public string Id { get; set; }

    private string _name;

    public string Name
    {
        get => _name;
        set
        {
            if (Set(ref _name, value))
            {
                // DescriptionText strips the name, so a new name changes it too.
                OnPropertyChanged(nameof(DescriptionText));
                OnPropertyChanged(nameof(HasDescriptionText));
            }
        }
    }
    
    private string? _author;
    /// <summary>The author, exactly as the mod's config file credits it.</summary>
    public string? Author
    {
        get => _author;
        set
        {
            if (Set(ref _author, value))
                OnPropertyChanged(nameof(HasAuthor));
        }
    }
    
    public bool HasAuthor => !string.IsNullOrWhiteSpace(_author);

    private IReadOnlyList<string> _authors = Array.Empty<string>();
    /// <summary>Every author the mod credits, in order.</summary>
    public IReadOnlyList<string> Authors
    {
        get => _authors;
        // A null value becomes an empty list, so readers never see null.
        set => Set(ref _authors, value ?? Array.Empty<string>());
    }

    private int _sizeKb;

    /// <summary>The file's size in KB, as the catalogue reports it.</summary>
    public int SizeKb
    {
        get => _sizeKb;
        set
        {
            if (Set(ref _sizeKb, value))
                OnPropertyChanged(nameof(SizeText));
        }
    }

    /// <summary>The size, with the unit.</summary>
    public string SizeText => Services.Downloader.FormatSize(SizeKb * 1024L);

    private string _description;

    public string Description
    {
        get => _description;
        set
        {
            if (Set(ref _description, value))
            {
                OnPropertyChanged(nameof(DescriptionText));
                OnPropertyChanged(nameof(HasDescriptionText));
            }
        }
    }

    private static readonly char[] NameSeparators = { ' ', '\t', '\r', '\n', '-', ':', ',', '.', ';', '|' };

    /// <summary>
    /// The description with the leading mod name taken off it, since the name is already shown above.
    /// Descriptions often lead with their own name ("Manual Fire Rate No SPG 1.15.0 ...").
    /// "Name: Description" loses the "Name:" part along with the name.
    /// </summary>
    public string DescriptionText
    {
        get
        {
            var body = (Description ?? string.Empty).Trim();
            var name = (Name ?? string.Empty).Trim();
            // An empty name or description leaves the trimmed description as it is.
            if (name.Length == 0 || body.Length == 0) return body;
            if (!body.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return body;

            // Only stripped when followed by a separator, so a description that merely shares
            // a word with its name is not truncated mid-word ("Grass" / "Grasshopper ...").
            var rest = body.Substring(name.Length);
            // The name is stripped only when a separator follows it, or when it makes up the whole
            // description (rest is empty).
            if (rest.Length > 0 && Array.IndexOf(NameSeparators, rest[0]) < 0) return body;
            // Example: name "Grass" and description "Grass - Removes grass". The remainder " -
            // Removes grass" becomes "Removes grass".
            return rest.TrimStart(NameSeparators).Trim();
        }
    }

    public bool HasDescriptionText => !string.IsNullOrWhiteSpace(DescriptionText);

    private bool _isNew;

    /// <summary>True when this mod was added to the catalog after the user last looked at the page.</summary>
    public bool IsNew
    {
        get => _isNew;
        set => Set(ref _isNew, value);
    }

    /// <summary>True when the *catalogue itself* marks the mod new; <see cref="IsNew"/> also
    /// goes by what this user has or has not seen.</summary>
    public bool IsCatalogNew { get; set; }

    /// <summary>
    /// How many times the mod was installed through the app.
    /// Null when the catalogue has never reported one.
    /// </summary>
    public long? Installs { get; set; }

    /// <summary>False when the mod has no install number, and the badge ought not to show.</summary>
    public bool HasInstalls => Installs.HasValue;

    /// <summary>The number itself, kept short - 41.6K rather than 41,566.</summary>
    public string InstallsText => Installs is { } count ? ShortCount(count) : string.Empty;

    /// <summary>
    /// The localized text is used as the format string, and the count is shown with digit grouping,
    /// e.g. 41566 as "41,566" in English.
    /// </summary>
    public string InstallsTip => Installs is { } count
        ? string.Format(Application.Current?.TryFindResource("Mods.InstallsTip") as string
            ?? "Installs through the app: {0}", count.ToString("N0"))
        : string.Empty;

    /// <summary>Updates the count, raising the property changes the binding needs.</summary>
    public void SetInstalls(long? value)
    {
        // Installs is a plain auto-property that raises nothing. Updates go through here so the
        // badge and tip refresh, and an unchanged value raises nothing.
        if (Installs == value) return;
        Installs = value;
        OnPropertyChanged(nameof(Installs));
        OnPropertyChanged(nameof(HasInstalls));
        OnPropertyChanged(nameof(InstallsText));
        OnPropertyChanged(nameof(InstallsTip));
    }

    internal static string ShortCount(long count)
    {
        // The current culture picks the decimal separator, so the same count can show as "41,6K".
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Uses one decimal at most. 41566 becomes "41.6K", 1500000 becomes "1.5M", and 999 stays
        // "999".
        if (count >= 1_000_000) return (count / 1_000_000.0).ToString("0.#", culture) + "M";
        if (count >= 1_000) return (count / 1_000.0).ToString("0.#", culture) + "K";
        return count.ToString(culture);
    }

    /// <summary>The version this mod was last seen at, to recognise an update to it.</summary>
    public string? NewKey { get; set; }
    public string NewSince { get; set; } = string.Empty;
    public string? IconPathData { get; set; }
    public bool IconPathStroked { get; set; }
    public bool HasIconPath => !string.IsNullOrEmpty(IconPathData);
    /// <summary>
    /// The glyph is shown whenever there is no path data.
    /// </summary>
    public bool HasIconGlyph => !HasIconPath;
    /// <summary>The icon draws as an outline.</summary>
    public bool HasStrokedIcon => HasIconPath && IconPathStroked;
    /// <summary>The icon is solid shapes.</summary>
    public bool HasFilledIcon => HasIconPath && !IconPathStroked;
    public bool IsUnavailable { get; set; }
    /// <summary>Why the mod is unavailable, shown when the row is hovered - supplied by the catalogue. Null uses the localized "Mods.Deactivated" text.</summary>
    public string? UnavailableReason { get; set; }

    /// <summary>The mods this one's package conflicts with, as the catalogue names them.</summary>
    public List<string> ConflictsWith { get; } = new();

    public bool HasConflict => ConflictsWith.Count > 0;

    public string? ConflictTip => HasConflict
        ? (Application.Current?.TryFindResource("Mods.ConflictsWith") as string ?? "Clashes with the mods you already picked:")
          + Environment.NewLine + string.Join(Environment.NewLine, ConflictsWith.Select(name => "  " + name))
        : null;

    /// <summary>True when this mod, or a mod below it, clashes with something picked.</summary>
    public bool HasBranchConflict => HasConflict || Children.Any(c => c.HasBranchConflict);

    /// <summary>
    /// Every conflict of this mod and of its children, named once each.
    /// </summary>
    public string? BranchConflictTip
    {
        get
        {
            // A name reached through several children is listed once. Distinct uses the default
            // comparer, so names differing only in case stay separate.
            var names = BranchConflicts().Distinct().ToList();
            return names.Count == 0
                ? null
                : (Application.Current?.TryFindResource("Mods.ConflictsWith") as string ?? "Clashes with the mods you already picked:")
                  + Environment.NewLine + string.Join(Environment.NewLine, names.Select(name => "  " + name));
        }
    }

    /// <summary>
    /// Walks the whole subtree on every read.
    /// </summary>
    private IEnumerable<string> BranchConflicts() =>
        ConflictsWith.Concat(Children.SelectMany(c => c.BranchConflicts()));

    /// <summary>Redraws the tips, which are composed in the running language when they are read.</summary>
    public void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(ConflictTip));
        OnPropertyChanged(nameof(BranchConflictTip));
        OnPropertyChanged(nameof(UnavailableTip));
    }

    public void NotifyConflictChanged()
    {
        OnPropertyChanged(nameof(HasConflict));
        OnPropertyChanged(nameof(ConflictTip));
        OnPropertyChanged(nameof(HasBranchConflict));
        OnPropertyChanged(nameof(BranchConflictTip));
        // The branch properties of every ancestor depend on this item, so the notice climbs to the
        // root.
        Parent?.NotifyConflictChanged();
    }

    /// <summary>
    /// A reason that is empty or whitespace falls back to the localized deactivation text.
    /// </summary>
    public string? UnavailableTip => IsUnavailable
        ? (string.IsNullOrWhiteSpace(UnavailableReason)
            ? Application.Current?.TryFindResource("Mods.Deactivated") as string ?? "This mod is deactivated and will not be installed."
            : UnavailableReason)
        : null;

    public bool IsRadio { get; set; }

    /// <summary>
    /// A ticked mod that has become unavailable is not installed.
    /// </summary>
    public bool WillInstall => IsChecked && !IsUnavailable;

    public string? GroupId { get; set; }
    public string? GroupName { get; set; }
    /// <summary>Set on a root when the catalogue's own category name could not be matched to a localized key.</summary>
    public string? CategoryNameKey { get; set; }
    public bool IsInstalled { get; set; }
    public string? PreviewPath { get; set; }

    private int _previewIndex;

    public int PreviewIndex
    {
        get => _previewIndex;
        set
        {
            // With no previews the request is ignored and the index stays where it was.
            if (Previews.Count == 0) return;
            // Wraps any integer into range. With 3 previews, -1 becomes 2 and 3 becomes 0.
            var normalized = ((value % Previews.Count) + Previews.Count) % Previews.Count;
            if (!Set(ref _previewIndex, normalized, nameof(PreviewIndex))) return;
            OnPropertyChanged(nameof(PreviewImage));
            for (var marker = 0; marker < PreviewDots.Count; marker++)
                PreviewDots[marker].IsActive = marker == normalized;
        }
    }

    public void CyclePreview() => PreviewIndex = _previewIndex + 1;

    public bool HasMultiplePreviews => Previews.Count > 1;

    public void SetPreviews(IEnumerable<string> paths)
    {
        Previews.Clear();
        PreviewDots.Clear();
        foreach (var path in paths)
        {
            Previews.Add(path);
            // Count is 1 only right after the first add, so only the first marker starts active.
            PreviewDots.Add(new PreviewDot { IsActive = Previews.Count == 1 });
        }
        PreviewPath = Previews.Count > 0 ? Previews[0] : null;
        // The field is set directly, so no property changes are raised here.
        _previewIndex = 0;
    }

    public string? AuthorUrl { get; set; }
    public bool HasAuthorUrl => !string.IsNullOrEmpty(AuthorUrl);

    public bool NoPreview { get; set; }

    public string? MoviePath { get; set; }
    public bool HasMovie => !string.IsNullOrEmpty(MoviePath);

    /// <summary>
    /// True when the movie is a YouTube link, which cannot be played from disk.
    /// </summary>
    public bool IsYouTubeMovie => IsYouTube(MoviePath);

    internal static bool IsYouTube(string? url)
    {
        // Only absolute http and https URLs qualify.
        if (string.IsNullOrEmpty(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;

        var host = uri.Host;
        return host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
               host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase) ||
               host.EndsWith(".youtu.be", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>An MP3 sample.</summary>
    public string? AudioPath { get; set; }

    /// <summary>True when there is a sample and no movie to play instead.</summary>
    public bool HasAudio => string.IsNullOrEmpty(MoviePath) && !string.IsNullOrEmpty(AudioPath);

    public bool HasPreviewMedia => HasMovie || HasAudio;

    /// <summary>The preview the carousel is currently showing.</summary>
    public string? CurrentPreviewPath => Previews.Count > 0 ? Previews[_previewIndex] : PreviewPath;

    /// <summary>
    /// Nothing is decoded while the preview is deferred.
    /// </summary>
    public ImageSource? PreviewImage => _previewDeferred ? null : PreviewImageCache.Get(CurrentPreviewPath);

    private bool _previewDeferred;

    /// <summary>True while the preview is held back and not yet loaded.</summary>
    public bool PreviewDeferred
    {
        get => _previewDeferred;
        set
        {
            if (_previewDeferred == value) return;
            _previewDeferred = value;
            NotifyPreviewChanged();
        }
    }

    /// <summary>Whether the preview is already decoded and cached.</summary>
    public bool PreviewIsLoaded => PreviewImageCache.IsLoaded(CurrentPreviewPath);

    /// <summary>A preview that does exist but is not decoded yet.</summary>
    public bool PreviewNeedsDecode
    {
        get
        {
            var path = CurrentPreviewPath;
            // Checks the disk on every read.
            return path is { Length: > 0 } && !PreviewImageCache.IsLoaded(path) && File.Exists(path);
        }
    }

    /// <summary>True while a preview is still downloading - drives the shimmer placeholder.</summary>
    public bool PreviewPending
    {
        get
        {
            var path = CurrentPreviewPath;
            // A missing file counts as pending only while a preview mirror is active; otherwise no
            // shimmer shows.
            return !NoPreview && ModsViewModel.PreviewMirrorActive && path is { Length: > 0 } && !File.Exists(path);
        }
    }

    /// <summary>Raised when a mirror delivers a preview, so the card can repaint itself.</summary>
    public void NotifyPreviewChanged()
    {
        OnPropertyChanged(nameof(PreviewImage));
        OnPropertyChanged(nameof(PreviewIsLoaded));
        OnPropertyChanged(nameof(PreviewPending));
        OnPropertyChanged(nameof(PreviewDeferred));
    }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // A category is answered through its children.
            if (value && IsSubCategory) return;
            // An unavailable mod can be unticked but never ticked.
            if (value && IsUnavailable) return;
            // Set returns false when the value is unchanged. That is what ends the recursion: the
            // enforcers below call ClearSelection and SelectDefaultDescendant on relatives, and a
            // relative that is already in the requested state does nothing further.
            if (Set(ref _isChecked, value, nameof(IsChecked)))
            {
                EnforceRequiredRadioSiblings();
                EnforceOwnVariant();
                EnforceRequiredChild();
                EnforceRequiredParent();
                OnPropertyChanged(nameof(IsDisplayChecked));
                Parent?.NotifyBranchChecked();
            }
        }
    }

    /// <summary>
    /// A counter shared by every item. While it is above zero, a ticked sibling no longer makes
    /// EnforceRequiredRadioSiblings pick a default radio. A saved selection can then be replayed
    /// one item at a time without a default radio appearing before the saved one is reached.
    /// </summary>
    internal static int RestoringSelection;

    public ModItem? Parent { get; set; }
    public int Depth { get; set; }
    public bool HasChildren => Children.Count > 0;

    private bool _searchVisible = true;

    /// <summary>False hides the row when it does not meet the filter.</summary>
    public bool SearchVisible 
    { 
        get => _searchVisible; 
        set => Set(ref _searchVisible, value, nameof(SearchVisible)); 
    }

    private bool _searchOpen;
    
    public bool SearchOpen 
    { 
        get => _searchOpen; 
        set
        {
            if (Set(ref _searchOpen, value, nameof(SearchOpen)))
                OnPropertyChanged(nameof(ChildrenVisible));
        }
    }

    /// <summary>
    /// Whether this group's children are shown: when the group is expanded, or when
    /// a search has opened it, since a hit inside a collapsed group is invisible otherwise.
    /// </summary>
    public bool ChildrenVisible => _searchOpen || IsExpanded;

    private bool _isKeyboardCursor;

    public bool IsKeyboardCursor
    {
        get => _isKeyboardCursor;
        set => Set(ref _isKeyboardCursor, value, nameof(IsKeyboardCursor));
    }

    public bool HasPayload { get; set; }
    /// <summary>A mod there is only one way to install.</summary>
    public bool HasUnconditionalPayload { get; set; }
    /// <summary>Installable on its own.</summary>
    public bool HasStandalonePayload { get; set; }
    public bool HasActions { get; set; }
    public bool IsSelectionContainer { get; set; }

    /// <summary>Ticking this mod requires one of its radio children to be picked as well.</summary>
    public bool RequireRadio { get; set; }

    /// <summary>Ticking this mod requires one of its children to be picked as well.</summary>
    public bool RequireChild { get; set; }

    /// <summary>Selecting the whole branch above leaves this mod unticked, answered for itself.</summary>
    public bool DontInheritCheck { get; set; }

    /// <summary>True for a mod with children that is still ticked on its own.</summary>
    public bool CheckableAlone { get; set; }

    /// <summary>
    /// The mods that use this shared option; null on anything that is not a shared option.
    /// </summary>
    public List<ModItem>? SharedOptionUsers { get; set; }

    public bool IsSharedOption => SharedOptionUsers != null;

    private bool _opensSharedOptions;
    /// <summary>True for the shared option that leads to the custom-settings tab.</summary>
    public bool OpensSharedOptions
    {
        get => _opensSharedOptions;
        set => Set(ref _opensSharedOptions, value, nameof(OpensSharedOptions));
    }

    /// <summary>True while at least one of the mods that need it is ticked, and so its settings apply.</summary>
    public bool IsSharedOptionLive => SharedOptionUsers?.Any(user => user.IsBranchChecked) ?? false;

    /// <summary>True for a shared option lifted to a standalone row.</summary>
    public bool IsLiftedSharedOption { get; set; }

    /// <summary>False while a lifted shared option has no mod needing it ticked - its toggle is off and clicking it does nothing.</summary>
    public bool IsRowEnabled => !IsLiftedSharedOption || IsSharedOptionLive;

    /// <summary>Tells the row to re-read its toggle state.</summary>
    public void NotifySharedOptionState()
    {
        // This item does not watch its users. Whoever changes a user's selection has to call this
        // for the toggle to update.
        OnPropertyChanged(nameof(IsSharedOptionLive));
        OnPropertyChanged(nameof(IsRowEnabled));
    }

    public bool AffectsPackages { get; set; }

    public Services.Catalog.CatalogMod? CatalogModel { get; set; }

    /// <summary>
    /// A group, tracked through its children: a selection container, or a mod with
    /// children that has no unconditional payload and no actions of its own and
    /// does not stand alone.
    /// </summary>
    public bool IsSubCategory => IsSelectionContainer ||
        (!HasUnconditionalPayload && !HasActions && HasChildren && !StandsAlone);

    /// <summary>
    /// A mod that is *picked* rather than tracked through its children: one marked
    /// checkable on its own, or a radio-button none of whose children are radio-buttons.
    /// </summary>
    private bool StandsAlone
    {
        get
        {
            // An item flagged CheckableAlone stands alone whatever its children are.
            if (CheckableAlone) return true;
            // A radio with children stands alone only when none of those children is a radio.
            if (IsRadio && HasChildren)
                return !Children.Any(child => child.IsRadio);
            return false;
        }
    }

    /// <summary>True when this mod, or any child below it, is ticked.</summary>
    public bool IsBranchChecked => IsChecked || Children.Any(child => child.IsBranchChecked);

    /// <summary>What the tick column should show for the whole visible row.</summary>
    public bool IsDisplayChecked => IsSubCategory ? IsBranchChecked : IsChecked;

    /// <summary>
    /// Picks one child beneath a sub-category, but never takes away a selection
    /// elsewhere merely to answer one requirement.
    /// </summary>
    public bool SelectDefaultDescendant(bool inventMissing = true)
    {
        // Returns whether something ended up ticked. An unavailable mod can never be ticked.
        if (IsUnavailable) return false;
        if (!IsSubCategory)
        {
            // Reading IsChecked back reports whether the setter accepted the tick.
            IsChecked = true;
            return IsChecked;
        }

        var available = Children.Where(child => !child.IsUnavailable).ToList();
        if (RequireRadio)
        {
            // Every radio run is answered on its own; a run already answered is left as it is.
            var answered = false;
            foreach (var run in RadioRuns(Children))
            {
                // An answered run keeps its current pick; only empty runs get a default.
                if (run.Any(child => child.IsBranchChecked)) { answered = true; continue; }
                var candidate = run.FirstOrDefault(child => !child.IsUnavailable);
                // Only the first available radio of a run is tried. If its own default fails, the
                // run stays unanswered.
                if (candidate is not null && candidate.SelectDefaultDescendant()) answered = true;
            }
            return answered;
        }

        // Any ticked child already answers a plain sub-category, so nothing is changed.
        if (Children.Any(child => child.IsBranchChecked)) return true;

        var radio = available.FirstOrDefault(child => child.IsRadio);
        if (radio is not null)
            return radio.SelectDefaultDescendant(inventMissing);
        // With inventMissing false, only a radio child is ever picked, never the first plain
        // child.
        if (!inventMissing)
            return false;

        var first = available.FirstOrDefault();
        return first is not null && first.SelectDefaultDescendant();
    }

    /// <summary>
    /// Ticks this mod, unless it is a category, and then every available child beneath it.
    /// Children marked <see cref="ModItem.DontInheritCheck"/> are only taken on
    /// <paramref name="takeOptIns"/>.
    /// </summary>
    public void SelectWholeBranch(bool takeOptIns = false)
    {
        if (!IsSubCategory)
            IsChecked = true;

        var children = Children.Where(child => !child.IsUnavailable).ToList();

        // Every run of radio-buttons gets its own answer: a later run is never
        // left unanswered just because an earlier one already was.
        var run = new List<ModItem>();
        // Consecutive radio children form one run. A plain child flushes the run before it is
        // handled, and the call after the loop flushes a trailing run. For example, [R1, R2, A,
        // R3] answers {R1, R2}, then takes A, then answers {R3}.
        foreach (var child in children)
        {
            if (child.IsRadio) { run.Add(child); continue; }
            AnswerRadioRun(run, takeOptIns);
            if (takeOptIns || !child.DontInheritCheck) child.SelectWholeBranch(takeOptIns);
        }
        AnswerRadioRun(run, takeOptIns);
    }

    private static void AnswerRadioRun(List<ModItem> run, bool takeOptIns)
    {
        if (run.Count > 0 && !run.Any(child => child.IsBranchChecked))
            run.FirstOrDefault(child => !child.IsUnavailable)?.SelectWholeBranch(takeOptIns);
        // The same list is reused for every run, so it is emptied after each answer.
        run.Clear();
    }

    /// <summary>The radio-button runs within a child list, in order - other mods stand between them.</summary>
    private static List<List<ModItem>> RadioRuns(IEnumerable<ModItem> children)
    {
        var runs = new List<List<ModItem>>();
        List<ModItem>? current = null;
        foreach (var child in children)
        {
            // A non-radio child ends the current run. [R1, R2, A, R3] yields {R1, R2} and {R3}.
            if (!child.IsRadio) { current = null; continue; }
            if (current is null) { current = new List<ModItem>(); runs.Add(current); }
            current.Add(child);
        }
        return runs;
    }

    /// <summary>True once every clickable radio run has a child ticked - nothing left to answer.</summary>
    private bool EveryRadioRunAnswered =>
        RadioRuns(Children).All(run =>
            run.Any(child => child.IsBranchChecked) || run.All(child => child.IsUnavailable));

    /// <summary>
    /// Answers any required radio run still left unanswered, each one independently.
    /// </summary>
    public void AnswerRequiredRadioRuns()
    {
        if (!RequireRadio || EveryRadioRunAnswered) return;

        foreach (var run in RadioRuns(Children))
            if (!run.Any(child => child.IsBranchChecked))
                run.FirstOrDefault(child => !child.IsUnavailable)?.SelectDefaultDescendant();
    }

    /// <summary>
    /// A click on the row: a mod is ticked with its branch or unticked;
    /// a sub-category is set as a whole or cleared as a whole.
    /// </summary>
    public void ToggleSelection()
    {
        if (!IsSubCategory)
        {
            // Matches IsRowEnabled: a click on a lifted shared option with no ticked user does
            // nothing.
            if (IsSharedOption && !IsSharedOptionLive) return;
            // A ticked radio shared option, or a radio its parent requires, stays on.
            if (IsSharedOption && IsRadio && IsChecked) return;
            if (RadioHeldOn && IsChecked) return;
            if (!IsChecked) SelectWholeBranch();
            else IsChecked = false;
            return;
        }

        // A sub-category toggles as a whole. An unticked one selects its whole branch; a ticked
        // one is cleared unless it is a held radio.
        if (!IsBranchChecked) SelectWholeBranch();
        else if (!RadioHeldOn) ClearSelection();
    }

    /// <summary>
    /// A radio whose parent requires a radio, or offers variants, cannot be switched off by a
    /// click.
    /// </summary>
    private bool RadioHeldOn => IsRadio && (Parent?.RequireRadio == true || Parent?.OffersVariants == true);

    /// <summary>
    /// Clears this mod's selection; a radio its parent requires clears the parent's
    /// whole selection instead.
    /// </summary>
    public void RemoveSelection()
    {
        // The same test as RadioHeldOn. Releasing a held radio releases its parent's whole
        // selection, since the radio cannot be unticked alone.
        if (IsRadio && (Parent?.RequireRadio == true || Parent?.OffersVariants == true))
        {
            Parent!.ClearSelection();
            return;
        }
        ClearSelection();
    }

    private void EnforceRequiredRadioSiblings()
    {
        // This runs on untick as well as tick. Unticking the only ticked radio while the parent or
        // a plain sibling stays ticked picks the first available radio again.
        if (RestoringSelection > 0 || Parent is null || (!Parent.RequireRadio && !Parent.OffersVariants)) return;
        // The branch counts as engaged when the parent itself is ticked or a non-radio sibling's
        // branch is ticked. Radio children are left out, because they are what this check is
        // looking for.
        var branch = Parent.IsChecked
                  || Parent.Children.Any(child => !child.IsRadio && child.IsBranchChecked);
        if (!branch || Parent.Children.Any(child => child.IsRadio && child.IsBranchChecked)) return;

        Parent.Children.FirstOrDefault(child => child.IsRadio && !child.IsUnavailable)?.SelectDefaultDescendant();
    }

    /// <summary>
    /// Ticking a mod that requires a child ticks one of its children;
    /// unticking it clears its children.
    /// </summary>
    private void EnforceRequiredChild()
    {
        if (!RequireChild) return;

        // _isChecked already holds the new value here.
        if (_isChecked)
        {
            if (Children.Any(child => child.IsBranchChecked)) return;
            // The first available child is taken whether or not it is a radio.
            Children.FirstOrDefault(child => !child.IsUnavailable)?.SelectDefaultDescendant();
            return;
        }

        // Releasing the parent releases its children.
        foreach (var child in Children)
            child.ClearSelection();
    }

    private void EnforceRequiredParent()
    {
        // When the last ticked child of a parent that requires one is released, the parent is
        // cleared too. ClearSelection then releases all of its children.
        if (Parent is null || !Parent.RequireChild || !Parent.IsChecked) return;
        if (Parent.Children.Any(child => child.IsBranchChecked)) return;
        Parent.ClearSelection();
    }

    /// <summary>
    /// Ticking a mod that offers variants picks its first available variant when none
    /// is picked yet; unticking it clears its children.
    /// </summary>
    private void EnforceOwnVariant()
    {
        // Computed by walking the children on every read.
        if (!OffersVariants) return;

        if (_isChecked)
        {
            if (Children.Any(child => child.IsBranchChecked)) return;
            Children.FirstOrDefault(child => child.IsRadio && !child.IsUnavailable)?.SelectDefaultDescendant();
            return;
        }

        // Releasing the mod releases its variants with it.
        foreach (var child in Children)
            child.ClearSelection();
    }

    /// <summary>
    /// True when this mod's radio children pick which variant gets installed: every
    /// other child is a mere setting of one of those radio-buttons.
    /// </summary>
    public bool OffersVariants
    {
        get
        {
            if (Children.Count == 0) return false;

            // Ids are compared ignoring case. A radio child with an empty Id is not counted.
            var radioIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in Children)
                if (child.IsRadio && !string.IsNullOrEmpty(child.Id)) radioIds.Add(child.Id);
            if (radioIds.Count == 0) return false;

            foreach (var child in Children)
                if (!child.IsRadio && !IsSettingOf(child, radioIds)) return false;
            return true;
        }
    }

    private static bool IsSettingOf(ModItem child, HashSet<string> radioIds)
    {
        // A setting has no children of its own, and each of its packages requires one of the radio-buttons.
        if (child.HasChildren) return false;

        var packages = child.CatalogModel?.Packages;
        // A child with no packages counts as a setting only when it has neither payload nor
        // actions.
        if (packages is null || packages.Count == 0)
            return !child.HasPayload && !child.HasActions;
        // Every package must require at least one of the radio ids. A package with an empty
        // Requires list fails the test.
        return packages.All(package => package.Requires.Any(radioIds.Contains));
    }

    public void NotifyBranchChecked()
    {
        OnPropertyChanged(nameof(IsDisplayChecked));
        // Each ancestor's display tick depends on this branch, so the notice climbs to the root.
        Parent?.NotifyBranchChecked();
    }

    public void ClearSelection()
    {
        // The mod is unticked first, then its plain children, then its radio children. By the time
        // a radio is cleared, neither the parent nor any plain sibling is ticked, so
        // EnforceRequiredRadioSiblings finds the branch disengaged and does not pick a radio back.
        IsChecked = false;
        foreach (var child in Children.Where(child => !child.IsRadio))
            child.ClearSelection();
        foreach (var child in Children.Where(child => child.IsRadio))
            child.ClearSelection();
    }

    /// <summary>
    /// Switches the whole branch below each root off, including the roots themselves.
    /// </summary>
    public static void ClearSelectionBranches(IEnumerable<ModItem> roots)
    {
        foreach (var root in roots)
            root.ClearSelection();
    }
    private bool _isExpanded = true;
    public event Action<ModItem>? ExpansionChanged;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (Set(ref _isExpanded, value, nameof(IsExpanded)))
            {
                OnPropertyChanged(nameof(ShowNewBadge));
                OnPropertyChanged(nameof(ChildrenVisible));
                ExpansionChanged?.Invoke(this);
            }
        }
    }

    /// <summary>Sets the expansion without raising the change event - used for branches with a saved state.</summary>
    public void InitializeExpansion(bool expanded)
    {
        // Setting the field directly skips ExpansionChanged while bindings are still refreshed.
        _isExpanded = expanded;
        OnPropertyChanged(nameof(IsExpanded));
        OnPropertyChanged(nameof(ShowNewBadge));
        OnPropertyChanged(nameof(ChildrenVisible));
    }
    private bool _modInFlatMode;

    public bool InFlatMode
    {
        get => _modInFlatMode;
        set { if (Set(ref _modInFlatMode, value, nameof(InFlatMode))) OnPropertyChanged(nameof(Indent)); }
    }

    private bool _atGroupLevel;

    public bool AtGroupLevel
    {
        get => _atGroupLevel;
        set { if (Set(ref _atGroupLevel, value, nameof(AtGroupLevel))) OnPropertyChanged(nameof(Indent)); }
    }

    /// <summary>
    /// For example, flat mode, not at group level, depth 2: 16 + 32 + 44 = 92. Depth 0 at group
    /// level, not flat: 10.
    /// </summary>
    public Thickness Indent => new(
        (_modInFlatMode ? 16 : 0) + (_atGroupLevel ? 10 : 32)
        + Depth * 22, 0, 0, 0);
    public bool IsDeactivated => IsUnavailable;
    /// <summary>False for a mod the catalog switched off; the bell reports it as disabled.</summary>
    public bool IsVisible => !IsUnavailable;
    public void NotifyDeactivated() => OnPropertyChanged(nameof(IsDeactivated));

    /// <summary>Descendant at any depth - the branch highlight should reach into expanded sub-categories.</summary>
    private bool AnyDescendantNew() => Children.Any(child => child.IsNew || child.AnyDescendantNew());

    /// <summary>A collapsed category stands in for what is hidden: it shows the badge for new children.</summary>
    public bool ShowNewBadge => IsNew || (!IsExpanded && HasChildren && AnyDescendantNew());

    public void NotifyNewBadge()
    {
        OnPropertyChanged(nameof(ShowNewBadge));
        // An ancestor's badge can depend on this item's IsNew, so the notice climbs to the root.
        Parent?.NotifyNewBadge();
    }
    public ObservableCollection<ModItem> Children { get; } = new();
    /// <summary>Every image credited to this package, in order - blown up in the popup and cycled on the card.</summary>
    public List<string> Previews { get; } = new();
    /// <summary>One marker per image, tracking <see cref="PreviewIndex"/>.</summary>
    public ObservableCollection<PreviewDot> PreviewDots { get; } = new();
}

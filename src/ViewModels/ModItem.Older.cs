using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// One node of the add-on tree. It holds its own tick and enforces the radio, required-child
    /// and variant rules whenever that tick changes. It also carries conflicts, availability and
    /// preview data.
    /// </summary>
    public class ModItem : ObservableObject
    {
        /// <summary>
        /// Characters that may join a mod's name to the rest of its blurb; DescriptionText trims
        /// them after removing the name.
        /// </summary>
        private static readonly char[] NameSeparators = new char[] { ' ', '\t', '\r', '\n', '-', ':', ',', '.', ';', '|' };

        private bool _isChecked;
        private string _name;
        private string _description;
        private string _author;
        private int _sizeKb;
        private bool _isNew;
        private bool _searchVisible = true;
        private int _previewIndex;
        private bool _previewDeferred;
        private bool _isExpanded = true;
        private bool _searchOpen;
        private bool _isKeyboardCursor;
        private bool _opensSharedOptions;
        private bool _modInFlatMode;

        public string Id { get; set; }
        public string Name
        {
            get { return _name; }
            // DescriptionText depends on Name as well as Description, so both setters raise it.
            set { if (Set(ref _name, value)) { OnPropertyChanged("DescriptionText"); OnPropertyChanged("HasDescriptionText"); } }
        }
        public string Author
        {
            get { return _author; }
            set { if (Set(ref _author, value)) OnPropertyChanged("HasAuthor"); }
        }
        public bool HasAuthor { get { return !string.IsNullOrWhiteSpace(_author); } }
        public int SizeKb
        {
            get { return _sizeKb; }
            set { if (Set(ref _sizeKb, value)) OnPropertyChanged("SizeText"); }
        }
        /// <summary>
        /// SizeKb is widened to long before scaling to bytes: 3,000,000 KB times 1024 is
        /// 3,072,000,000, past the int maximum.
        /// </summary>
        public string SizeText { get { return Calvomex.ModManager.Services.Downloader.FormatSize(SizeKb * 1024L); } }
        /// <summary>The mod's blurb.</summary>
        public string Description
        {
            get { return _description; }
            set { if (Set(ref _description, value)) { OnPropertyChanged("DescriptionText"); OnPropertyChanged("HasDescriptionText"); } }
        }
        /// <summary>The blurb with its name stripped from the front. Many mods open with "Mod
        /// Name - It does X", so repeating the name costs a line of the few the panel shows.</summary>
        public string DescriptionText
        {
            get
            {
                string text = (Description ?? string.Empty).Trim();
                string name = (Name ?? string.Empty).Trim();
                if (name.Length == 0 || text.Length == 0) return text;
                if (!text.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return text;
                string rest = text.Substring(name.Length);
                // Only when it is a join, not the end of a longer name: "Vision" must not eat
                // the first word of "Vision-Multimesh".
                if (rest.Length > 0 && Array.IndexOf(NameSeparators, rest[0]) < 0) return text;
                // Example: Name "Vision" and Description "Vision - Sharper sight" give "Sharper
                // sight". A blurb that is only the name gives an empty string, so
                // HasDescriptionText turns false.
                return rest.TrimStart(NameSeparators).Trim();
            }
        }
        public bool HasDescriptionText { get { return !string.IsNullOrWhiteSpace(DescriptionText); } }
        public bool IsNew
        {
            get { return _isNew; }
            set { Set(ref _isNew, value); }
        }
        public bool IsCatalogNew { get; set; }
        public string NewKey { get; set; }
        #region Icons
        /// <summary>The category's icon – an SVG path data string. Used filled or
        /// stroked depending on IconPathStroked.</summary>
        public string IconPathData { get; set; }
        /// <summary>True when the category's SVG is a line drawing rather than a solid shape.</summary>
        public bool IconPathStroked { get; set; }
        /// <summary>True when the category has a vector icon to show instead of the default glyph.</summary>
        public bool HasIconPath { get { return !string.IsNullOrEmpty(IconPathData); } }
        /// <summary>True when this row should draw the default glyph in the icon slot, i.e.
        /// when there is no vector icon to draw instead.</summary>
        public bool HasIconGlyph { get { return !HasIconPath; } }
        public bool NoPreview { get; set; }
        /// <summary>True only when a stroked icon should be shown.</summary>
        public bool HasStrokedIcon { get { return HasIconPath && IconPathStroked; } }
        /// <summary>True only when the category has a solid-fill icon – the counterpart of
        /// HasStrokedIcon.</summary>
        public bool HasFilledIcon { get { return HasIconPath && !IconPathStroked; } }
        #endregion
        #region Availability
        /// <summary>
        /// True when this mod is marked as deactivated – it shows up dimmed and cannot be
        /// turned on.
        /// </summary>
        public bool IsUnavailable { get; set; }
        public string UnavailableReason { get; set; }
        /// <summary>Names of the mods this one conflicts with.</summary>
        public List<string> ConflictsWith { get; } = new List<string>();
        public bool HasConflict { get { return ConflictsWith.Count > 0; } }
        /// <summary>Tooltip text – null when there is no conflict.</summary>
        public string ConflictTip
        {
            get
            {
                if (!HasConflict) return null;
                // Falls back to the built-in text when there is no running Application or the
                // resource key is missing.
                string header = System.Windows.Application.Current
                    ?.TryFindResource("Mods.ConflictsWith") as string
                    ?? "Clashes with the mods you already picked:";
                return header + Environment.NewLine
                    + string.Join(Environment.NewLine, ConflictsWith.Select(name => "  " + name));
            }
        }
        /// <summary>
        /// A clash anywhere under this row, not only in its own entry.
        /// </summary>
        public bool HasBranchConflict { get { return HasConflict || Children.Any(c => c.HasBranchConflict); } }
        public string BranchConflictTip
        {
            get
            {
                // The same name can appear at several levels of a branch, so it is listed only
                // once.
                var names = BranchConflicts().Distinct().ToList();
                if (names.Count == 0) return null;
                string header = System.Windows.Application.Current
                    ?.TryFindResource("Mods.ConflictsWith") as string
                    ?? "Clashes with the mods you already picked:";
                return header + Environment.NewLine
                    + string.Join(Environment.NewLine, names.Select(name => "  " + name));
            }
        }
        private IEnumerable<string> BranchConflicts()
        {
            // Walks the whole subtree on every read.
            return ConflictsWith.Concat(Children.SelectMany(c => c.BranchConflicts()));
        }
        /// <summary>Re-reads the localized tooltips.</summary>
        public void NotifyLanguageChanged()
        {
            // The tooltips are built on read, so raising them is enough to pick up the newly
            // loaded resources.
            OnPropertyChanged("ConflictTip");
            OnPropertyChanged("BranchConflictTip");
            OnPropertyChanged("UnavailableTip");
        }

        public void NotifyConflictChanged()
        {
            OnPropertyChanged("HasConflict");
            OnPropertyChanged("ConflictTip");
            OnPropertyChanged("HasBranchConflict");
            OnPropertyChanged("BranchConflictTip");
            // Walks up the tree because every ancestor's branch flags include this row.
            Parent?.NotifyConflictChanged();
        }
        /// <summary>Tooltip text – null for an active mod.</summary>
        public string UnavailableTip
        {
            get
            {
                if (!IsUnavailable) return null;
                if (!string.IsNullOrWhiteSpace(UnavailableReason)) return UnavailableReason;
                return System.Windows.Application.Current
                           ?.TryFindResource("Mods.Deactivated") as string
                       ?? "This mod is deactivated and will not be installed.";
            }
        }
        #endregion
        #region Install decision
        public bool IsRadio { get; set; }
        /// <summary>
        /// True only for a mod that would actually install: checked, and not deactivated.
        /// </summary>
        public bool WillInstall { get { return IsChecked && !IsUnavailable; } }
        #endregion
        #region Preview
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public string CategoryNameKey { get; set; }
        #endregion
        #region Already installed
        public bool IsInstalled { get; set; }
        #endregion
        #region Preview carousel
        /// <summary>First preview – kept for callers that reach for a single image.</summary>
        public string PreviewPath { get; set; }
        /// <summary>
        /// The preview being shown, when the mod ships several. Wraps around in both directions.
        /// </summary>
        public int PreviewIndex
        {
            get { return _previewIndex; }
            set
            {
                if (Previews.Count == 0) return;
                // Wraps in both directions. With 3 previews, -1 becomes 2 and 3 becomes 0. With no
                // previews the index is left as it is.
                int wrapped = ((value % Previews.Count) + Previews.Count) % Previews.Count;
                if (!Set(ref _previewIndex, wrapped)) return;
                OnPropertyChanged("PreviewImage");
                for (int i = 0; i < PreviewDots.Count; i++) PreviewDots[i].IsActive = i == wrapped;
            }
        }
        /// <summary>The next preview, for a click or a key.</summary>
        public void CyclePreview() { PreviewIndex = _previewIndex + 1; }
        public List<string> Previews { get; } = new List<string>();
        /// <summary>One per entry of Previews.</summary>
        public System.Collections.ObjectModel.ObservableCollection<PreviewDot> PreviewDots { get; } = new System.Collections.ObjectModel.ObservableCollection<PreviewDot>();
        public bool HasMultiplePreviews { get { return Previews.Count > 1; } }
        public void SetPreviews(IEnumerable<string> paths)
        {
            Previews.Clear();
            PreviewDots.Clear();
            foreach (string path in paths)
            {
                Previews.Add(path);
                // Only the first dot starts active, matching the index reset to 0 below.
                PreviewDots.Add(new PreviewDot { IsActive = Previews.Count == 1 });
            }
            PreviewPath = Previews.Count > 0 ? Previews[0] : null;
            // The field is set directly, so no notification is raised. The reset also keeps
            // Previews[_previewIndex] in range after the list shrinks.
            _previewIndex = 0;
        }
        public string AuthorUrl { get; set; }
        public bool HasAuthorUrl { get { return !string.IsNullOrEmpty(AuthorUrl); } }
        public string MoviePath { get; set; }
        public bool HasMovie { get { return !string.IsNullOrEmpty(MoviePath); } }
        public bool IsYouTubeMovie { get { return IsYouTube(MoviePath); } }
        internal static bool IsYouTube(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            // Only absolute http and https links count.
            if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            string host = uri.Host;
            // The host must match exactly or end in a dot-prefixed suffix, so a host that merely
            // ends in "youtube.com" without the dot does not match.
            return host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase)
                || host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".youtu.be", StringComparison.OrdinalIgnoreCase);
        }
        public string AudioPath { get; set; }
        /// <summary>An audio stream to play – only when there is no movie.</summary>
        public bool HasAudio { get { return string.IsNullOrEmpty(MoviePath) && !string.IsNullOrEmpty(AudioPath); } }

        /// <summary>
        /// Something the preview box can show for this mod: a movie or an audio stream.
        /// </summary>
        public bool HasPreviewMedia { get { return HasMovie || HasAudio; } }

        #region Preview image caching
        /// <summary>
        /// The path behind the image being shown – the carousel frame rather than previews[0].
        /// </summary>
        public string CurrentPreviewPath
        {
            get { return Previews.Count > 0 ? Previews[_previewIndex] : PreviewPath; }
        }
        /// <summary>
        /// While deferred, no image is fetched from the cache at all.
        /// </summary>
        public ImageSource PreviewImage { get { return _previewDeferred ? null : PreviewImageCache.Get(CurrentPreviewPath); } }
        public void NotifyPreviewChanged() { OnPropertyChanged("PreviewImage"); OnPropertyChanged("PreviewIsLoaded"); OnPropertyChanged("PreviewPending"); OnPropertyChanged("PreviewDeferred"); }
        public bool PreviewDeferred
        {
            get { return _previewDeferred; }
            // All four preview properties depend on the deferred flag or on the cache, so they are
            // raised together.
            set { if (_previewDeferred == value) return; _previewDeferred = value; NotifyPreviewChanged(); }
        }
        public bool PreviewIsLoaded { get { return PreviewImageCache.IsLoaded(CurrentPreviewPath); } }
        /// <summary>The cell is still waiting on its image: the preview mirror is being
        /// downloaded and the file is not on disk yet.</summary>
        public bool PreviewPending { get { return !NoPreview && ModsViewModel.PreviewMirrorActive && !string.IsNullOrEmpty(CurrentPreviewPath) && !System.IO.File.Exists(CurrentPreviewPath); } }
        /// <summary>The file exists on disk but the image is not in memory yet.</summary>
        public bool PreviewNeedsDecode
        {
            get
            {
                string path = CurrentPreviewPath;
                return !string.IsNullOrEmpty(path) && !PreviewImageCache.IsLoaded(path) && System.IO.File.Exists(path);
            }
        }
        #endregion
        #endregion
        #region Selection
        /// <summary>
        /// Whether this item itself is ticked. A subcategory or a deactivated mod cannot be
        /// turned on.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // A chapter heading is not a mod to install.
                if (value && IsSubCategory) return;
                // A deactivated mod cannot be selected.
                if (value && IsUnavailable) return;
                // The new value is stored before the rules run, so nested IsChecked calls made by
                // those rules see it. Order: sibling radio pick, own variant, required child, then
                // the parent check that needs this item's final state.
                if (Set(ref _isChecked, value))
                {
                    EnforceRequiredRadioSiblings();
                    EnforceOwnVariant();
                    EnforceRequiredChild();
                    EnforceRequiredParent();
                    OnPropertyChanged("IsDisplayChecked");
                    // Headings show their contents' state, so they are told as well.
                    Parent?.NotifyBranchChecked();
                }
            }
        }
        public ModItem Parent { get; set; }
        public ObservableCollection<ModItem> Children { get; } = new ObservableCollection<ModItem>();
        public int Depth { get; set; }
        public bool HasChildren { get { return Children.Count > 0; } }
        public bool SearchVisible
        {
            get { return _searchVisible; }
            set { Set(ref _searchVisible, value); }
        }
        /// <summary>
        /// The search box is open on this row.
        /// </summary>
        public bool SearchOpen
        {
            get { return _searchOpen; }
            set { if (Set(ref _searchOpen, value)) OnPropertyChanged("ChildrenVisible"); }
        }
        /// <summary>This branch's entries are shown: expanded, or being searched with the
        /// box still open.</summary>
        public bool ChildrenVisible { get { return _searchOpen || IsExpanded; } }
        public event Action<ModItem> ExpansionChanged;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (Set(ref _isExpanded, value))
                {
                    OnPropertyChanged("ShowNewBadge");
                    OnPropertyChanged("ChildrenVisible");
                    ExpansionChanged?.Invoke(this);
                }
            }
        }
        public void InitializeExpansion(bool expanded)
        {
            // The field is set directly so ExpansionChanged is not raised for the initial state.
            _isExpanded = expanded;
            OnPropertyChanged("IsExpanded");
            OnPropertyChanged("ShowNewBadge");
            OnPropertyChanged("ChildrenVisible");
        }

        /// <summary>
        /// True while the whole catalog tree is drawn in one column.
        /// </summary>
        public bool InFlatMode
        {
            get { return _modInFlatMode; }
            set { if (Set(ref _modInFlatMode, value)) OnPropertyChanged("Indent"); }
        }
        public Thickness Indent
        {
            // Example: Depth 2 gives 32 + 44 = 76, or 92 in flat mode.
            get { return new Thickness(((_modInFlatMode ? 16 : 0) + 32) + Depth * 22, 0, 0, 0); }
        }
        public bool IsKeyboardCursor
        {
            get { return _isKeyboardCursor; }
            set { Set(ref _isKeyboardCursor, value); }
        }
        /// <summary>Whether this entry carries anything that could be installed
        /// when checked.</summary>
        public bool HasPayload { get; set; }
        public bool HasUnconditionalPayload { get; set; }
        public bool HasStandalonePayload { get; set; }
        public bool HasActions { get; set; }
        public bool IsSelectionContainer { get; set; }
        /// <summary>
        /// "Only one of the sub settings can be chosen" – a radio run among this item's
        /// children always has an answer.
        /// </summary>
        public bool RequireRadio { get; set; }
        /// <summary>
        /// Ticking this item asks for a choice among its children.
        /// </summary>
        public bool RequireChild { get; set; }
        public bool CheckableAlone { get; set; }
        /// <summary>
        /// Selecting this node's ancestors does not drag it along.
        /// </summary>
        public bool DontInheritCheck { get; set; }
        #endregion
        #region Shared choices
        /// <summary>
        /// The mods that share this one as an option. Null for every other mod.
        /// </summary>
        public List<ModItem> SharedOptionUsers { get; set; }
        public bool OpensSharedOptions { get { return _opensSharedOptions; } set { Set(ref _opensSharedOptions, value); } }
        public bool IsSharedOption { get { return SharedOptionUsers != null; } }
        /// <summary>
        /// At least one of the mods that share this one is on.
        /// </summary>
        public bool IsSharedOptionLive
        {
            // Evaluated on every read; NotifySharedOptionState must be called when a sharing mod's
            // tick changes.
            get { return SharedOptionUsers != null && SharedOptionUsers.Any(user => user.IsBranchChecked); }
        }
        public bool IsLiftedSharedOption { get; set; }
        /// <summary>
        /// A lifted shared option draws dimmed while no choice it shares is made.
        /// </summary>
        public bool IsRowEnabled { get { return !IsLiftedSharedOption || IsSharedOptionLive; } }
        public void NotifySharedOptionState() { OnPropertyChanged("IsSharedOptionLive"); OnPropertyChanged("IsRowEnabled"); }
        public bool AffectsPackages { get; set; }
        /// <summary>
        /// This item is a chapter heading: it installs nothing of its own and only groups
        /// what follows.
        /// </summary>
        public bool IsSubCategory
        {
            get
            {
                // A selection container is always a heading. Otherwise a heading is a node with
                // children but no unconditional payload and no actions, unless it stands alone.
                return IsSelectionContainer || (!HasUnconditionalPayload && !HasActions && HasChildren && !StandsAlone);
            }
        }
        #region Catalog
        /// <summary>Null for a tree.def item.</summary>
        public CatalogMod CatalogModel { get; set; }
        private bool StandsAlone
        {
            get
            {
                if (CheckableAlone) return true;
                // A radio whose children hold no radios of their own counts as a single choice, so
                // it can be ticked itself.
                return IsRadio && HasChildren && !Children.Any(child => child.IsRadio);
            }
        }
        /// <summary>
        /// Ticked while this item or anything under it is.
        /// </summary>
        public bool IsBranchChecked
        {
            get { return IsChecked || Children.Any(child => child.IsBranchChecked); }
        }
        /// <summary>
        /// What must read as ticked right now: an installable item shows its own state,
        /// a subcategory shows whether anything under it is ticked.
        /// </summary>
        public bool IsDisplayChecked
        {
            get { return IsSubCategory ? IsBranchChecked : IsChecked; }
        }
        /// <summary>
        /// Ticks a default choice under this item. Returns whether something ended up ticked.
        /// </summary>
        public bool SelectDefaultDescendant(bool inventMissing = true)
        {
            if (IsUnavailable) return false;
            if (!IsSubCategory)
            {
                IsChecked = true;
                // Returns the actual state, because the setter may refuse the tick.
                return IsChecked;
            }

            List<ModItem> children = Children.Where(child => !child.IsUnavailable).ToList();
            if (RequireRadio)
            {
                bool first = false;
                // Every radio run gets a default pick, not just the first. The result reports
                // whether any run ended up answered. Non-radio children are left alone here.
                foreach (List<ModItem> run in RadioRuns(Children))
                {
                    if (run.Any(child => child.IsBranchChecked))
                    {
                        first = true;
                    }
                    else
                    {
                        ModItem pick = run.FirstOrDefault(child => !child.IsUnavailable);
                        if (pick != null && pick.SelectDefaultDescendant()) first = true;
                    }
                }
                return first;
            }

            // Outside RequireRadio, one ticked branch is enough. The first available radio is
            // preferred, and with inventMissing false only a radio may be picked.
            if (Children.Any(child => child.IsBranchChecked)) return true;
            ModItem radioChild = children.FirstOrDefault(child => child.IsRadio);
            if (radioChild != null) return radioChild.SelectDefaultDescendant(inventMissing);
            if (!inventMissing) return false;
            ModItem child = children.FirstOrDefault();
            return child != null && child.SelectDefaultDescendant();
        }

        /// <summary>
        /// Checks this item and everything under it. Subcategories are not checked
        /// themselves; in each radio run only the first available child is taken.
        /// </summary>
        public void SelectWholeBranch(bool takeOptIns = false)
        {
            // A heading is never ticked itself; only its contents are.
            if (!IsSubCategory) IsChecked = true;

            List<ModItem> children = Children.Where(child => !child.IsUnavailable).ToList();
            List<ModItem> run = new List<ModItem>();
            // Consecutive radio children gather into a run until a non-radio child ends it. Each
            // run then gets at most one pick, and the last run is answered after the loop.
            foreach (ModItem child in children)
            {
                if (child.IsRadio)
                {
                    run.Add(child);
                    continue;
                }

                AnswerRadioRun(run, takeOptIns);
                // Opt-in children (DontInheritCheck) are taken only when takeOptIns is set.
                if (takeOptIns || !child.DontInheritCheck) child.SelectWholeBranch(takeOptIns);
            }

            AnswerRadioRun(run, takeOptIns);
        }

        /// <summary>Ticks the first available mod of a run nothing in it has answered for.</summary>
        private static void AnswerRadioRun(List<ModItem> run, bool takeOptIns)
        {
            // A run that already has a ticked branch keeps it. The list is cleared so the caller
            // can start the next run.
            if (run.Count > 0 && !run.Any(child => child.IsBranchChecked))
            {
                run.FirstOrDefault(child => !child.IsUnavailable)?.SelectWholeBranch(takeOptIns);
            }
            run.Clear();
        }

        /// <summary>
        /// Consecutive children marked as exclusive alternatives, grouped in order.
        /// </summary>
        private static List<List<ModItem>> RadioRuns(IEnumerable<ModItem> children)
        {
            // Example: children R1 R2 N R3 give [[R1, R2], [R3]]. Unavailable radios stay in their
            // run.
            List<List<ModItem>> runs = new List<List<ModItem>>();
            List<ModItem> current = null;
            foreach (ModItem child in children)
            {
                if (!child.IsRadio)
                {
                    current = null;
                    continue;
                }
                if (current == null)
                {
                    current = new List<ModItem>();
                    runs.Add(current);
                }
                current.Add(child);
            }

            return runs;
        }

        /// <summary>
        /// True when every radio run among the children has a ticked entry or nothing
        /// available to tick.
        /// </summary>
        private bool EveryRadioRunAnswered
        {
            get
            {
                // A run with nothing available counts as answered, so it is never forced.
                return RadioRuns(Children).All(run =>
                    run.Any(child => child.IsBranchChecked)
                    || !run.Any(child => !child.IsUnavailable));
            }
        }

        /// <summary>
        /// Gives every unanswered radio run a default pick when this item requires one.
        /// </summary>
        public void AnswerRequiredRadioRuns()
        {
            if (!RequireRadio || EveryRadioRunAnswered) return;
            foreach (List<ModItem> run in RadioRuns(Children))
            {
                if (!run.Any(child => child.IsBranchChecked))
                    run.FirstOrDefault(child => !child.IsUnavailable)?.SelectDefaultDescendant();
            }
        }
        #endregion

        /// <summary>
        /// Switches an entry between everything and nothing.
        /// </summary>
        public void ToggleSelection()
        {
            if (!IsSubCategory)
            {
                // A shared option cannot be turned on while no mod using it is on. A ticked shared
                // radio or held radio is not turned off here; another choice must replace it.
                if (IsSharedOption && !IsSharedOptionLive) return;
                if (IsSharedOption && IsRadio && IsChecked) return;
                if (RadioHeldOn && IsChecked) return;
                if (!IsChecked) { SelectWholeBranch(); return; }
                // Unticking only this item. EnforceRequiredChild and EnforceOwnVariant then clear
                // the children when those rules apply.
                IsChecked = false;
                return;
            }

            if (IsBranchChecked)
            {
                // A held radio heading stays ticked, so its choice keeps an answer.
                if (RadioHeldOn) return;
                ClearSelection();
            }
            else
            {
                SelectWholeBranch();
            }
        }

        private bool RadioHeldOn
        {
            // A radio whose parent makes the choice mandatory: a radio parent, a required radio
            // run, or variants.
            get { return IsRadio && (Parent?.IsRadio == true || Parent?.RequireRadio == true || Parent?.OffersVariants == true); }
        }
        /// <summary>
        /// Turns off whatever choice this mod is part of, rather than this mod itself.
        /// </summary>
        public void RemoveSelection()
        {
            // Turning off a held radio alone would leave the choice unanswered, so the parent's
            // whole choice is cleared instead.
            if (IsRadio && Parent != null && (Parent.RequireRadio || Parent.OffersVariants))
            {
                Parent.ClearSelection();
                return;
            }
            ClearSelection();
        }

        /// <summary>
        /// When the parent requires a choice among its radio children and none is made yet,
        /// takes the first available one.
        /// </summary>
        private void EnforceRequiredRadioSiblings()
        {
            ModItem family = Parent?.RequireRadio == true ? Parent : (Parent?.OffersVariants == true ? Parent : null);
            if (family == null) return;
            // The choice is forced only once the parent is ticked or a non-radio sibling branch
            // is. This also runs on untick: with the parent ready and no radio left ticked, the
            // first available radio is picked again.
            bool parentReady = Parent.IsChecked || Parent.Children.Any(child => !child.IsRadio && child.IsBranchChecked);
            bool alreadyChosen = Parent.Children.Any(child => child.IsRadio && child.IsBranchChecked);
            if (!parentReady || alreadyChosen) return;
            Parent.Children.FirstOrDefault(child => child.IsRadio && !child.IsUnavailable)?
                  .SelectDefaultDescendant();
        }

        /// <summary>
        /// A mod that requires a child gets one ticked when it is checked, and clears its
        /// children when it is unchecked.
        /// </summary>
        private void EnforceRequiredChild()
        {
            if (!RequireChild) return;
            if (IsChecked)
            {
                // An existing pick is kept.
                if (Children.Any(child => child.IsBranchChecked)) return;
                Children.FirstOrDefault(child => !child.IsUnavailable)?.SelectDefaultDescendant();
            }
            else
            {
                // Clears every child, radio or not.
                foreach (ModItem child in Children) child.ClearSelection();
            }
        }

        /// <summary>
        /// A checked parent that requires a child is cleared when none of its children is
        /// ticked any more.
        /// </summary>
        private void EnforceRequiredParent()
        {
            // Runs after a child changes; a parent that requires a child never stays ticked with
            // nothing under it.
            if (Parent == null || !Parent.RequireChild || !Parent.IsChecked) return;
            if (Parent.Children.Any(child => child.IsBranchChecked)) return;
            Parent.ClearSelection();
        }

        /// <summary>
        /// An item offering variants gets its first available variant ticked when it is
        /// checked, and clears its children when it is unchecked.
        /// </summary>
        private void EnforceOwnVariant()
        {
            if (!OffersVariants) return;
            if (IsChecked)
            {
                if (Children.Any(child => child.IsBranchChecked)) return;
                // Only a radio child is picked here, unlike EnforceRequiredChild, which takes any
                // available child.
                Children.FirstOrDefault(child => child.IsRadio && !child.IsUnavailable)?.SelectDefaultDescendant();
            }
            else
            {
                foreach (ModItem child in Children) child.ClearSelection();
            }
        }

        public bool OffersVariants
        {
            get
            {
                // Recomputed on every read. It needs at least one radio child with an Id, and
                // every non-radio child must be a setting tied to those radios. Ids compare
                // case-insensitively.
                if (Children.Count == 0) return false;
                var radioIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ModItem child in Children)
                {
                    if (child.IsRadio && !string.IsNullOrEmpty(child.Id)) radioIds.Add(child.Id);
                }
                if (radioIds.Count == 0) return false;
                foreach (ModItem child in Children)
                {
                    if (child.IsRadio) continue;
                    if (!IsSettingOf(child, radioIds)) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// An item that only puts conditional settings in place: it has nothing
        /// of its own, and every package of it needs one of the radios to take hold.
        /// </summary>
        private static bool IsSettingOf(ModItem child, HashSet<string> radioIds)
        {
            if (child.HasChildren) return false;                // a sub-category is no setting
            List<CatalogPackage> packages = child.CatalogModel?.Packages;
            // Without packages, the child is a setting only if it carries no payload and no
            // actions.
            if (packages == null || packages.Count == 0)
            {
                return !child.HasPayload && !child.HasActions;
            }
            foreach (CatalogPackage package in packages)
            {
                // Every package must require at least one of the radio Ids; one unconditional
                // package disqualifies the child.
                if (!package.Requires.Any(radioIds.Contains)) return false;
            }
            return true;
        }

        public void NotifyBranchChecked()
        {
            OnPropertyChanged("IsDisplayChecked");
            Parent?.NotifyBranchChecked();
        }
        #endregion
        /// <summary>Unticks this entry and everything under it; radio children are cleared last.</summary>
        public void ClearSelection()
        {
            // This item is unticked first, then non-radio children, then radios. By the time a
            // radio goes off, the parent is neither ticked nor ready, so
            // EnforceRequiredRadioSiblings does not pick a replacement.
            IsChecked = false;
            foreach (ModItem child in Children.Where(child => !child.IsRadio)) child.ClearSelection();
            foreach (ModItem child in Children.Where(child => child.IsRadio)) child.ClearSelection();
        }

        #region Radio
        public static void ClearSelectionBranches(IEnumerable<ModItem> roots)
        {
            foreach (ModItem child in roots) child.ClearSelection();
        }
        #endregion

        public bool IsDeactivated { get { return IsUnavailable; } }
        public void NotifyDeactivated() { OnPropertyChanged("IsDeactivated"); }

        private bool AnyDescendantNew()
        {
            foreach (ModItem child in Children)
            {
                if (child.IsNew || child.AnyDescendantNew()) return true;
            }
            return false;
        }
        /// <summary>New itself, or a collapsed branch with something new under it.</summary>
        public bool ShowNewBadge { get { return IsNew || (!IsExpanded && HasChildren && AnyDescendantNew()); } }
        public void NotifyNewBadge() { OnPropertyChanged("ShowNewBadge"); Parent?.NotifyNewBadge(); }

        public string NewSince { get; set; } = string.Empty;
    }
}

/*
 * Models one group of mod rows for the UI, turning expansion, category collapse and search flags
 * into the visibility, header and badge values the view binds to. Setters raise change
 * notifications for every computed property that depends on them, so bindings refresh without the
 * view recomputing anything. Search code calls ApplySearchState, while a category owner's
 * CategoryExpanded pushes CategoryCollapsed into the groups in its CategoryGroups.
 * AttachChildListeners must run after Mods is filled so that checkbox changes in any nested row
 * re-raise the tri-state GroupChecked. PreviewDot is a separate, minimal observable active flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Calvomex.ModManager.ViewModels
{
    public class ModGroup : ObservableObject
    {
        /// <summary>
        /// A new 32-hex-digit id (the "N" format has no dashes) is generated for each instance, so
        /// it differs between runs.
        /// </summary>
        public string GroupId { get; } = Guid.NewGuid().ToString("N");
        public string PersistId { get; set; }
        public string IconPathData { get; set; }
        public bool IconPathStroked { get; set; }
        /// <summary>
        /// These icon flags are computed from plain auto-properties that raise no change
        /// notification; the glyph is the fallback whenever no path data is set.
        /// </summary>
        public bool HasIconPath => !string.IsNullOrEmpty(IconPathData);
        public bool HasIconGlyph => !HasIconPath;
        public bool HasStrokedIcon => HasIconPath && IconPathStroked;
        public bool HasFilledIcon => HasIconPath && !IconPathStroked;
        public bool IsUnavailable { get; set; }
        private string _name;
        public string Name { get => _name; set => Set(ref _name, value); }
        public bool IsExclusive { get; set; }
        public bool ShowHeader => !string.IsNullOrEmpty(Name);

        private bool _inFlatMode;
        public bool InFlatMode { get => _inFlatMode; set => Set(ref _inFlatMode, value); }

        private bool _showCategoryBanner;
        /// <summary>
        /// BannerVisible also depends on search filtering, so it is re-raised only when this flag
        /// really changes.
        /// </summary>
        public bool ShowCategoryBanner { get => _showCategoryBanner; set { if (Set(ref _showCategoryBanner, value)) OnPropertyChanged(nameof(BannerVisible)); } }

        private string _categoryBannerName;
        public string CategoryBannerName { get => _categoryBannerName; set => Set(ref _categoryBannerName, value); }

        private string _categoryBannerGlyph;
        public string CategoryBannerGlyph { get => _categoryBannerGlyph; set => Set(ref _categoryBannerGlyph, value); }

        private string _categoryBannerPathData;
        public string CategoryBannerPathData { get => _categoryBannerPathData; set { if (Set(ref _categoryBannerPathData, value)) { OnPropertyChanged(nameof(HasBannerGlyph)); OnPropertyChanged(nameof(HasBannerStrokedIcon)); OnPropertyChanged(nameof(HasBannerFilledIcon)); } } }

        private bool _categoryBannerPathStroked;
        public bool CategoryBannerPathStroked { get => _categoryBannerPathStroked; set { if (Set(ref _categoryBannerPathStroked, value)) { OnPropertyChanged(nameof(HasBannerStrokedIcon)); OnPropertyChanged(nameof(HasBannerFilledIcon)); } } }
        /// <summary>
        /// As with the group icon, an empty or null path selects the glyph, and the stroked and
        /// filled flags are then both false.
        /// </summary>
        public bool HasBannerGlyph => string.IsNullOrEmpty(CategoryBannerPathData);
        public bool HasBannerStrokedIcon => !HasBannerGlyph && CategoryBannerPathStroked;
        public bool HasBannerFilledIcon => !HasBannerGlyph && !CategoryBannerPathStroked;
        /// <summary>
        /// These are the groups whose CategoryCollapsed mirrors the inverse of this group's
        /// CategoryExpanded.
        /// </summary>
        public List<ModGroup> CategoryGroups { get; set; }

        private CategoryItem _ownerCategory;
        public CategoryItem OwnerCategory { get => _ownerCategory; set => Set(ref _ownerCategory, value); }

        public bool CategoryExpanded
        {
            get => _categoryExpanded;
            set
            {
                // The value is pushed only on a real change; for example, setting false gives
                // every listed group CategoryCollapsed = true, which hides its header and content
                // outside search.
                if (Set(ref _categoryExpanded, value) && CategoryGroups != null)
                    foreach (var g in CategoryGroups) g.CategoryCollapsed = !value;
            }
        }

        private bool _categoryCollapsed;
        public bool CategoryCollapsed
        {
            get => _categoryCollapsed;
            set
            {
                if (Set(ref _categoryCollapsed, value))
                {
                    OnPropertyChanged(nameof(ShowGroupHeader));
                    OnPropertyChanged(nameof(GroupContentVisible));
                }
            }
        }

        public ObservableCollection<ModItem> Mods { get; } = new ObservableCollection<ModItem>();

        private bool _suppressOwnHeader;
        public bool SuppressOwnHeader { get => _suppressOwnHeader; set { if (Set(ref _suppressOwnHeader, value)) OnPropertyChanged(nameof(ShowGroupHeader)); } }

        private bool _searchFiltering;
        private bool _searchHit;
        private bool _searchNameHit;
        private bool _searchGroupOpen;
        /// <summary>
        /// Defaults to true, so categories start expanded; its backing property is declared above.
        /// </summary>
        private bool _categoryExpanded = true;

        public void ApplySearchState(bool filtering, bool hit, bool nameHit = false)
        {
            // Returning early on an unchanged state keeps _searchGroupOpen from being reset by
            // repeated identical calls.
            if (_searchFiltering == filtering && _searchHit == hit && _searchNameHit == nameHit) return;
            bool filteringChanged = _searchFiltering != filtering;
            _searchFiltering = filtering;
            _searchHit = hit;
            _searchNameHit = nameHit;
            // Any real change closes a group that was opened by hand during the previous search
            // state.
            _searchGroupOpen = false;
            OnPropertyChanged(nameof(BlockVisible));
            OnPropertyChanged(nameof(ShowGroupHeader));
            OnPropertyChanged(nameof(GroupContentVisible));
            OnPropertyChanged(nameof(ShowSearchCount));
            OnPropertyChanged(nameof(SearchCount));
            OnPropertyChanged(nameof(HeaderExpanded));
            // The banner ignores hit flags, so it only needs refreshing when filtering turns on or
            // off.
            if (filteringChanged) OnPropertyChanged(nameof(BannerVisible));
        }

        public bool HeaderExpanded
        {
            // During search, expansion uses a separate transient flag, so opening a group while
            // searching leaves the saved IsExpanded untouched.
            get => _searchFiltering ? _searchGroupOpen : IsExpanded;
            set
            {
                if (!_searchFiltering) { IsExpanded = value; return; }
                if (_searchGroupOpen == value) return;
                _searchGroupOpen = value;
                OnPropertyChanged(nameof(HeaderExpanded));
                OnPropertyChanged(nameof(GroupContentVisible));
            }
        }

        /// <summary>
        /// Counts each mod plus all its descendants; two mods, one with three children, give 5.
        /// </summary>
        public int SearchCount => Mods.Sum(CountRows);
        public bool ShowSearchCount => _searchFiltering && _searchNameHit;

        private static int CountRows(ModItem mod) => 1 + mod.Children.Sum(CountRows);

        private bool _categoryHidden;
        public void SetCategoryHidden(bool hidden) { if (_categoryHidden == hidden) return; _categoryHidden = hidden; OnPropertyChanged(nameof(BlockVisible)); }
        /// <summary>
        /// Outside search, a hidden category hides the block; during search that flag is ignored,
        /// and the block shows on either kind of hit.
        /// </summary>
        public bool BlockVisible => !_searchFiltering ? !_categoryHidden : _searchHit || _searchNameHit;

        public bool HasSearchHit => _searchHit;

        public bool BannerVisible => _showCategoryBanner && !_searchFiltering;

        /// <summary>
        /// During search the header appears only for a name hit; otherwise it needs a name, no
        /// suppression and no category collapse.
        /// </summary>
        public bool ShowGroupHeader => _searchFiltering ? _searchNameHit : (ShowHeader && !_suppressOwnHeader && !_categoryCollapsed);
        /// <summary>
        /// During search, content shows on a direct hit, or on a name-only hit once the user opens
        /// the header.
        /// </summary>
        public bool GroupContentVisible => _searchFiltering ? (_searchHit || (_searchNameHit && _searchGroupOpen)) : (IsExpanded && !_categoryCollapsed);

        public event Action<ModGroup> ExpansionChanged;

        private bool _isExpanded = true;
        public bool IsExpanded
        {
            get => _isExpanded;
            set { if (Set(ref _isExpanded, value)) { OnPropertyChanged(nameof(ShowNewBadge)); OnPropertyChanged(nameof(GroupContentVisible)); OnPropertyChanged(nameof(HeaderExpanded)); ExpansionChanged?.Invoke(this); } }
        }

        /// <summary>
        /// Only a collapsed group shows the badge, and it searches the whole tree; NotifyNewBadge
        /// must be called by others because IsNew changes are not observed here.
        /// </summary>
        public bool ShowNewBadge => !IsExpanded && Mods.Any(TreeHasNew);

        private static bool TreeHasNew(ModItem mod) => mod.IsNew || mod.Children.Any(TreeHasNew);

        public void NotifyNewBadge() => OnPropertyChanged(nameof(ShowNewBadge));

        /// <summary>
        /// Writes the field directly, so ExpansionChanged is not fired, and it raises notifications
        /// even when the value is the same.
        /// </summary>
        public void InitializeExpansion(bool expanded)
        {
            _isExpanded = expanded;
            OnPropertyChanged(nameof(IsExpanded));
            OnPropertyChanged(nameof(ShowNewBadge));
            OnPropertyChanged(nameof(GroupContentVisible));
            OnPropertyChanged(nameof(HeaderExpanded));
        }

        public bool? GroupChecked
        {
            get
            {
                // Unavailable mods never affect the result: false with no active or no checked
                // mods, true when every checkbox mod is checked and some radio is checked (or
                // there are no radios), null otherwise; for example, two checkbox mods with one
                // checked give null.
                var activeMods = Mods.Where(m => !m.IsUnavailable).ToList();
                if (activeMods.Count == 0) return false;

                var checkedCount = activeMods.Count(m => m.IsBranchChecked);
                if (checkedCount == 0) return false;

                var checkboxAll = activeMods.Where(m => !m.IsRadio).All(m => m.IsBranchChecked);
                var radioList = activeMods.Where(m => m.IsRadio).ToList();
                var radioHasOne = radioList.Count == 0 || radioList.Any(m => m.IsBranchChecked);

                return (checkboxAll && radioHasOne) ? (bool?)true : null;
            }
            set
            {
                // The indeterminate value cannot be set directly and is ignored.
                if (value == null) return;

                var activeMods = Mods.Where(m => !m.IsUnavailable).ToList();
                if (value == true)
                {
                    foreach (var mod in activeMods.Where(m => !m.IsRadio))
                        mod.SelectWholeBranch(true);

                    var radioList = activeMods.Where(m => m.IsRadio).ToList();
                    // An existing radio choice is kept; the first radio is chosen only when none
                    // is selected.
                    if (radioList.Count > 0 && !radioList.Any(m => m.IsBranchChecked))
                        radioList[0].SelectWholeBranch(true);
                }
                else
                {
                    foreach (var mod in activeMods)
                        mod.ClearSelection();
                }

                OnPropertyChanged(nameof(GroupChecked));
            }
        }

        public void ToggleAll()
        {
            // With anything checked this clears the group, so a partial state toggles to empty
            // rather than to full.
            var anyChecked = Mods.Any(m => !m.IsUnavailable && m.IsBranchChecked);
            GroupChecked = !anyChecked;
        }

        public void AttachChildListeners()
        {
            foreach (var mod in Mods)
                AttachModListener(mod);
        }

        /// <summary>
        /// Subscribes the mod and all its descendants, so nested changes reach GroupChecked; mods
        /// added later are not covered unless this runs again.
        /// </summary>
        private void AttachModListener(ModItem mod)
        {
            mod.PropertyChanged += OnModPropertyChanged;
            foreach (var child in mod.Children)
                AttachModListener(child);
        }

        private void OnModPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsChecked changes re-raise GroupChecked; other property changes are ignored.
            if (e.PropertyName == nameof(ModItem.IsChecked))
                OnPropertyChanged(nameof(GroupChecked));
        }
    }

    public class PreviewDot : ObservableObject
    {
        private bool _isActive;
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    }
}

/*
 * Models one group of mods inside a category: its expansion, its search visibility, an optional
 * category banner and a tri-state check over its mods. The visibility properties (BlockVisible,
 * ShowGroupHeader, GroupContentVisible, BannerVisible) have no backing fields. They are computed
 * from private search flags, which ApplySearchState sets together, and from the expansion and
 * collapse flags, so each setter raises the computed names that depend on it. HeaderPreview and
 * BannerPreview are ModItems created on first read and kept in step with Name, Description and
 * CategoryBannerName from then on. AttachChildListeners must run once the mod tree is filled so
 * that check changes reach GroupChecked.
 */
using Microsoft.Win32;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace Calvomex.ModManager.ViewModels;

public class ModGroup : ObservableObject
{
    /// <summary>
    /// A fresh random id per instance, 32 hex digits with no hyphens. It differs on every run,
    /// unlike PersistId.
    /// </summary>
    public string GroupId { get; } = Guid.NewGuid().ToString("N");

    public string? PersistId { get; set; }

    public ObservableCollection<ModItem> Mods { get; } = new();

    private string? _name;

    public string? Name
    {
        get => _name;
        set
        {
            // The preview is only pushed to once it exists; before that, HeaderPreview copies the
            // current values when it is first created.
            if (Set(ref _name, value) && _headerPreview != null)
            {
                _headerPreview.Name = value;
            }
        }
    }

    private string? _description;

    public string? Description
    {
        get => _description;
        set
        {
            if (Set(ref _description, value) && _headerPreview != null)
            {
                _headerPreview.Description = value;
            }
        }
    }

    public string? IconPathData { get; set; }

    public bool IconPathStroked { get; set; }

    public bool HasIconPath => !string.IsNullOrEmpty(IconPathData);

    public bool HasIconGlyph => !HasIconPath;

    public bool HasStrokedIcon => HasIconPath && IconPathStroked;

    public bool HasFilledIcon => HasIconPath && !IconPathStroked;

    public bool IsUnavailable { get; set; }

    private ModItem? _headerPreview;

    /// <summary>
    /// Created on first read with the current Name and Description; later changes reach it through
    /// those setters.
    /// </summary>
    public ModItem HeaderPreview =>
        _headerPreview ??
        (_headerPreview = new ModItem
        {
            Name = Name,
            Description = Description,
            NoPreview = true
        });

    private ModItem? _bannerPreview;

    public ModItem BannerPreview =>
        _bannerPreview ??
        (_bannerPreview = new ModItem
        {
            Name = CategoryBannerName,
            NoPreview = true
        });

    public bool IsExclusive { get; set; }

    public bool ShowHeader => !string.IsNullOrEmpty(Name);

    /// <summary>
    /// True only for a plain search; a search in the mode that keeps category banners does not
    /// count as filtered.
    /// </summary>
    public bool IsFiltered => _searchFiltering && !_searchFurniture;

    private bool _inFlatMode;

    public bool InFlatMode
    {
        get => _inFlatMode;
        set => Set(ref _inFlatMode, value);
    }

    private bool _showCategoryBanner;

    public bool ShowCategoryBanner
    {
        get => _showCategoryBanner;
        set
        {
            if (Set(ref _showCategoryBanner, value))
            {
                OnPropertyChanged(nameof(BannerVisible));
                OnPropertyChanged(nameof(BlockVisible));
            }
        }
    }

    private string? _categoryBannerName;

    public string? CategoryBannerName
    {
        get => _categoryBannerName;
        set
        {
            if (Set(ref _categoryBannerName, value) && _bannerPreview != null)
            {
                _bannerPreview.Name = value;
            }
        }
    }

    private string? _categoryBannerGlyph;

    public string? CategoryBannerGlyph
    {
        get => _categoryBannerGlyph;
        set => Set(ref _categoryBannerGlyph, value);
    }

    private string? _categoryBannerPathData;

    public string? CategoryBannerPathData
    {
        get => _categoryBannerPathData;
        set
        {
            if (!Set(ref _categoryBannerPathData, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasBannerGlyph));
            OnPropertyChanged(nameof(HasBannerStrokedIcon));
            OnPropertyChanged(nameof(HasBannerFilledIcon));
        }
    }

    private bool _categoryBannerPathStroked;

    public bool CategoryBannerPathStroked
    {
        get => _categoryBannerPathStroked;
        set
        {
            if (!Set(ref _categoryBannerPathStroked, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasBannerStrokedIcon));
            OnPropertyChanged(nameof(HasBannerFilledIcon));
        }
    }

    public bool HasBannerGlyph => string.IsNullOrEmpty(CategoryBannerPathData);

    public bool HasBannerStrokedIcon => !HasBannerGlyph && CategoryBannerPathStroked;

    public bool HasBannerFilledIcon => !HasBannerGlyph && !CategoryBannerPathStroked;

    private List<ModGroup>? _categoryGroups;

    public List<ModGroup>? CategoryGroups
    {
        get => _categoryGroups;
        set
        {
            if (Set(ref _categoryGroups, value))
            {
                OnPropertyChanged(nameof(BlockVisible));
            }
        }
    }

    private CategoryItem? _ownerCategory;

    public CategoryItem? OwnerCategory
    {
        get => _ownerCategory;
        set => Set(ref _ownerCategory, value);
    }

    private bool _categoryExpanded = true;

    public bool CategoryExpanded
    {
        get => _categoryExpanded;
        set
        {
            // Pushes the inverse into every group of CategoryGroups as CategoryCollapsed. Groups
            // assigned later do not receive the current value.
            if (Set(ref _categoryExpanded, value) && CategoryGroups != null)
            {
                foreach (var mod in CategoryGroups)
                {
                    mod.CategoryCollapsed = !value;
                }
            }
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

    private bool _suppressOwnHeader;

    public bool SuppressOwnHeader
    {
        get => _suppressOwnHeader;
        set
        {
            if (Set(ref _suppressOwnHeader, value))
            {
                OnPropertyChanged(nameof(ShowGroupHeader));
            }
        }
    }

    private bool _searchFiltering;

    private bool _searchHit;

    private bool _searchNameHit;

    private bool _searchGroupOpen;

    private bool _searchFurniture;

    /// <summary>
    /// Furniture is forced off when not filtering, and the call does nothing if all four flags are
    /// unchanged. Each real change resets the temporary open state to the furniture flag. For
    /// example, ApplySearchState(true, false, true) gives a plain search with a name hit: the
    /// header shows, but the content stays hidden until the header is opened.
    /// </summary>
    public void ApplySearchState(bool filtering, bool hit, bool nameHit = false, bool furniture = false)
    {
        furniture = filtering && furniture;
        if (_searchFiltering == filtering && _searchHit == hit && _searchNameHit == nameHit &&
            _searchFurniture == furniture)
        {
            return;
        }
        // BannerVisible depends only on the filtering and furniture flags, so it is raised only
        // when one of them changes.
        var switchingScope = _searchFiltering != filtering || _searchFurniture != furniture;
        _searchFiltering = filtering;
        _searchHit = hit;
        _searchNameHit = nameHit;
        _searchFurniture = furniture;
        _searchGroupOpen = furniture;
        OnPropertyChanged(nameof(BlockVisible));
        OnPropertyChanged(nameof(ShowGroupHeader));
        OnPropertyChanged(nameof(GroupContentVisible));
        OnPropertyChanged(nameof(ShowSearchCount));
        OnPropertyChanged(nameof(SearchCount));
        OnPropertyChanged(nameof(HeaderExpanded));
        if (switchingScope)
        {
            OnPropertyChanged(nameof(BannerVisible));
        }
    }

    public void NotifyBannerBlock()
    {
        OnPropertyChanged(nameof(BlockVisible));
        OnPropertyChanged(nameof(BannerVisible));
    }

    /// <summary>
    /// While searching, this toggles only the temporary _searchGroupOpen, so the saved IsExpanded
    /// survives the search. Outside a search it writes IsExpanded directly.
    /// </summary>
    public bool HeaderExpanded
    {
        get => _searchFiltering ? _searchGroupOpen : IsExpanded;
        set
        {
            if (!_searchFiltering)
            {
                IsExpanded = value;
                return;
            }
            if (_searchGroupOpen == value)
            {
                return;
            }
            _searchGroupOpen = value;
            OnPropertyChanged(nameof(HeaderExpanded));
            OnPropertyChanged(nameof(GroupContentVisible));
        }
    }

    private bool _isExpanded = true;

    /// <summary>
    /// Raised only by a real change through the IsExpanded setter; InitializeExpansion does not
    /// raise it.
    /// </summary>
    public event Action<ModGroup>? ExpansionChanged;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (Set(ref _isExpanded, value))
            {
                // The "New" badge marks what is hidden, so it follows the header state.
                OnPropertyChanged(nameof(ShowNewBadge));
                OnPropertyChanged(nameof(GroupContentVisible));
                OnPropertyChanged(nameof(HeaderExpanded));
                ExpansionChanged?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Counts each mod and all of its descendants. For example, a mod with three childless children
    /// counts 4, and with one more plain mod the total is 5.
    /// </summary>
    public int SearchCount => Mods.Sum(CountRows);

    public bool ShowSearchCount => _searchFiltering && _searchNameHit;

    private static int CountRows(ModItem mod)
    {
        return 1 + mod.Children.Sum(CountRows);
    }

    private bool _categoryHidden;

    public void SetCategoryHidden(bool hidden)
    {
        if (_categoryHidden == hidden)
        {
            return;
        }
        _categoryHidden = hidden;
        OnPropertyChanged(nameof(BlockVisible));
    }

    /// <summary>
    /// The category-hidden flag applies only outside a search; while filtering, only the hit flags
    /// and the banner rule decide.
    /// </summary>
    public bool BlockVisible
    {
        get
        {
            if (!_searchFiltering)
            {
                return !_categoryHidden;
            }
            if (_searchHit || _searchNameHit)
            {
                return true;
            }
            // A category banner stays with its groups, so a match among them keeps it on screen.
            return _searchFurniture && _showCategoryBanner &&
                   (CategoryGroups?.Any(group => group._searchHit) ?? false);
        }
    }

    public bool HasSearchHit => _searchHit;

    /// <summary>
    /// The banner shows outside a search, and during a search only in the mode that keeps banners.
    /// </summary>
    public bool BannerVisible => _showCategoryBanner && (!_searchFiltering || _searchFurniture);

    public bool ShowGroupHeader
    {
        get
        {
            // Outside a search the header needs a name, must not be suppressed and the category
            // must not be collapsed.
            if (!_searchFiltering)
            {
                return ShowHeader && !_suppressOwnHeader && !_categoryCollapsed;
            }
            // In a plain search only a name hit brings the header back, whatever the other flags
            // are.
            if (!_searchFurniture)
            {
                return _searchNameHit;
            }
            return _searchHit && ShowHeader && !_suppressOwnHeader && !_categoryCollapsed;
        }
    }

    public bool GroupContentVisible
    {
        get
        {
            if (!_searchFiltering)
            {
                return IsExpanded && !_categoryCollapsed;
            }
            if (!_searchFurniture)
            {
                // A content hit always shows the mods; a name hit alone shows them only once the
                // header is opened.
                return _searchHit || (_searchNameHit && _searchGroupOpen);
            }
            return _searchHit && _searchGroupOpen && !_categoryCollapsed;
        }
    }

    /// <summary>
    /// Only shown while the group is closed. IsNew changes are not watched, so NotifyNewBadge must
    /// be called after them.
    /// </summary>
    public bool ShowNewBadge => !IsExpanded && Mods.Any(TreeHasNew);

    private static bool TreeHasNew(ModItem mod)
    {
        return mod.IsNew || mod.Children.Any(TreeHasNew);
    }

    public void NotifyNewBadge()
    {
        OnPropertyChanged(nameof(ShowNewBadge));
    }

    // Keeps the open/closed state the user last saved without saying it again.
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
            // Unavailable mods are ignored throughout. With none left, or none checked, the result
            // is false.
            var installable = Mods.Where(m => !m.IsUnavailable).ToList();
            if (installable.Count == 0)
            {
                return false;
            }
            if (installable.Count(m => m.IsBranchChecked) == 0)
            {
                return false;
            }
            // True only when every plain mod is fully checked and, if there are radio mods, at
            // least one of them is checked; any other mix gives null. For example, two plain mods
            // with one checked gives null, and both checked gives true.
            var plainAllOn = installable.Where(m => !m.IsRadio).All(m => m.IsBranchChecked);
            var radios = installable.Where(m => m.IsRadio).ToList();
            var radiosOk = radios.Count == 0 || radios.Any(m => m.IsBranchChecked);
            return (plainAllOn && radiosOk) ? true : null;
        }
        set
        {
            // A null from a three-state checkbox cycling through is ignored, so the selection is
            // left as it is.
            if (value == null)
            {
                return;
            }
            var installable = Mods.Where(m => !m.IsUnavailable).ToList();
            if (value == true)
            {
                foreach (var mod in installable.Where(m => !m.IsRadio))
                {
                    mod.SelectWholeBranch(true);
                }
                // Only the first radio is chosen, and only when no radio is checked yet, so an
                // existing radio choice is kept.
                var radios = installable.Where(m => m.IsRadio).ToList();
                if (radios.Count > 0 && !radios.Any(m => m.IsBranchChecked))
                {
                    radios[0].SelectWholeBranch(true);
                }
            }
            else
            {
                foreach (var mod in installable)
                {
                    mod.ClearSelection();
                }
            }
            // Raised here as well, because only IsChecked changes on attached mods trigger it
            // otherwise.
            OnPropertyChanged(nameof(GroupChecked));
        }
    }

    public void ToggleAll()
    {
        // If any installable mod is checked, everything is cleared; otherwise the whole group is
        // selected.
        var anyOn = Mods.Any(m => !m.IsUnavailable && m.IsBranchChecked);
        GroupChecked = anyOn ? false : true;
    }

    /// <summary>
    /// Subscribes every mod and descendant present now. Mods added later get no listener, and each
    /// call adds another handler.
    /// </summary>
    public void AttachChildListeners()
    {
        foreach (var mod in Mods)
        {
            AttachModListener(mod);
        }
    }

    private void AttachModListener(ModItem mod)
    {
        mod.PropertyChanged += OnModPropertyChanged;
        foreach (var child in mod.Children)
        {
            AttachModListener(child);
        }
    }

    private void OnModPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ModItem.IsChecked))
        {
            OnPropertyChanged(nameof(GroupChecked));
        }
    }
}

/// <summary>
/// Holds one active flag, raised on change for binding.
/// </summary>
public class PreviewDot : ObservableObject
{
    private bool _isActive;

    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive, value);
    }
}

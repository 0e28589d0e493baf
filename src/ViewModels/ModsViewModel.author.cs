/*
 * Data shapes for the authors directory. Each AuthorEntry groups one author's mods and edition
 * work with display-ready counts and download totals, and fills its category lines through a Fill
 * callback when expanded with none loaded. AuthorCategoryLine and AuthorModLine are plain rows
 * shown under an expanded author, and EditionAuthorWork describes one edition item credited to an
 * author. Only the entry raises change notices; the line types are built once and not watched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Calvomex.ModManager.Models;

namespace Calvomex.ModManager.ViewModels;

// An author in the mod directory, with that author's mods, edition work
// and categories.
public sealed class AuthorEntry : ObservableObject
{
    private bool _isExpanded;

    public bool IsShown
    {
        get => _isShown;
        set => Set(ref _isShown, value);
    }
    /// <summary>
    /// Entries start shown, so a new author is visible until a filter hides it.
    /// </summary>
    private bool _isShown = true;

    public List<ModItem> Mods { get; } = [];
    public List<EditionAuthorWork> EditionWork { get; } = [];

    // The author's categories, filled on the first expand.
    public ObservableCollection<AuthorCategoryLine> Categories { get; } = [];

    public string Key { get; set; }
    public string Name { get; set; }
    public int Rank { get; set; }

    public int ModCount { get; set; }
    // The count with the locale's thousands grouping.
    public string ModCountText => ModCount <= 0 ? string.Empty : ModCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public long Installs { get; set; }
    public bool HasInstalls { get; set; }
    /// <summary>
    /// HasInstalls decides whether anything shows, so a real zero can still be displayed when the
    /// flag is set.
    /// </summary>
    public string InstallsText => HasInstalls ? ModItem.ShortCount(Installs) : string.Empty;
    public bool HasMods => Mods.Count > 0;
    public bool HasEditionWork => EditionWork.Count > 0;
    public string EditionCountText => EditionWork.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public long EditionDownloads { get; set; }
    public bool HasEditionDownloads { get; set; }
    public string EditionDownloadsText => HasEditionDownloads ? ModItem.ShortCount(EditionDownloads) : string.Empty;
    /// <summary>
    /// Set by whoever builds the entry and called with the entry itself to load its categories.
    /// </summary>
    internal Action<AuthorEntry>? Fill { get; set; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Fill runs before the flag is raised, so the categories exist when the expanded view
            // appears; a Fill that adds nothing runs again on the next expand.
            if (value && Categories.Count == 0)
                Fill?.Invoke(this);
            Set(ref _isExpanded, value);
        }
    }

    // Set after the entry is built; NotifyDetails announces it.
    public string MoreCategoriesText { get; set; }
    public bool HasMoreCategories => !string.IsNullOrEmpty(MoreCategoriesText);
    /// <summary>
    /// The text is a plain property with no notice of its own, so callers run this after setting
    /// it.
    /// </summary>
    public void NotifyDetails()
    {
        OnPropertyChanged(nameof(MoreCategoriesText));
        OnPropertyChanged(nameof(HasMoreCategories));
    }
}

public sealed class AuthorCategoryLine
{
    public string Header { get; set; }
    public string MoreText { get; set; }
    /// <summary>
    /// True when any overflow text was set for this category.
    /// </summary>
    public bool HasMore => !string.IsNullOrEmpty(MoreText);
    public List<AuthorModLine> Mods { get; } = [];
}

public sealed class AuthorModLine
{
    public string Name { get; set; }
    public bool HasInstalls { get; set; }
    public string InstallsText { get; set; }
}

public sealed class EditionAuthorWork
{
    public string Author { get; set; }
    public string Name { get; set; }
    public string Group { get; set; }
    public long? Downloads { get; set; }
}

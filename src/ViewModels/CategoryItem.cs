/*
 * Holds one category of the mod list: its icon choice, availability and conflict flags, the mod
 * groups it contains and a badge count. Its display name is worked out each time it is read.
 */
using Microsoft.Win32;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace Calvomex.ModManager.ViewModels;

public class CategoryItem : ObservableObject
{
    private int _badge;

    public string NameKey { get; set; }

    public string IconGlyph { get; set; }

    public string? IconPathData { get; set; }

    public bool IconPathStroked { get; set; }

    /// <summary>
    /// A non-empty path string wins over the glyph, and the stroked flag then picks the path style,
    /// so exactly one of the glyph, stroked and filled flags is true.
    /// </summary>
    public bool HasIconPath => !string.IsNullOrEmpty(IconPathData);

    public bool HasIconGlyph => !HasIconPath;

    public bool HasStrokedIcon => HasIconPath && IconPathStroked;

    public bool HasFilledIcon => HasIconPath && !IconPathStroked;

    public bool IsUnavailable { get; set; }

    public bool HasConflict { get; set; }

    /// <summary>
    /// HasConflict is a plain auto-property, so bindings only see a new value after this raises its
    /// change.
    /// </summary>
    public void NotifyConflictChanged() => OnPropertyChanged(nameof(HasConflict));

    // Some categories carry their display name here instead of a localization key.
    public string? DisplayNameOverride { get; set; }

    /// <summary>
    /// Falls back from the override to the string resource found under NameKey, then to NameKey
    /// itself.
    /// </summary>
    public string DisplayName =>
        DisplayNameOverride ?? Application.Current.TryFindResource(NameKey) as string ?? NameKey;

    public ObservableCollection<ModGroup> Groups { get; } = new();

    public int Badge
    {
        get => _badge;
        set => Set(ref _badge, value);
    }

    /// <summary>
    /// DisplayName is computed on read, so a language switch shows only after this notice.
    /// </summary>
    public void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(DisplayName));
    }
}

using System.Collections.ObjectModel;
using Calvomex.ModManager.Services.Catalog;


namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// One catalog conflict: the mod, the mod it clashes with, and the rule that links them.
    /// </summary>
    public class ModConflict
    {
        public ModConflict(ModItem mod, ModItem other, CatalogConflictRule rule)
        {
            Mod = mod;
            Other = other;
            Rule = rule;
        }
        public ModItem Mod { get; }
        public ModItem Other { get; }
        public CatalogConflictRule Rule { get; }
    }

    public class CategoryItem : ObservableObject
    {
        public string NameKey { get; set; }
        public ObservableCollection<ModGroup> Groups { get; } = new ObservableCollection<ModGroup>();

        public string IconGlyph { get; set; }
        public string IconPathData { get; set; }
        public bool IconPathStroked { get; set; }
        public bool HasIconPath { get { return !string.IsNullOrEmpty(IconPathData); } }
        /// <summary>
        /// A glyph is used whenever there is no path. With a path, exactly one of stroked and
        /// filled is true.
        /// </summary>
        public bool HasIconGlyph { get { return !HasIconPath; } }
        /// <summary>Whether the icon is a path drawn as a stroke or as a fill.</summary>
        public bool HasStrokedIcon { get { return HasIconPath && IconPathStroked; } }
        public bool HasFilledIcon { get { return HasIconPath && !IconPathStroked; } }

        /// <summary>Game version mismatch for every mod in this category - shows the "Unavailable" badge and dims the whole category.</summary>
        public bool IsUnavailable { get; set; }

        /// <summary>At least one mod in this category has an active catalog conflict. Drives the caution badge on the
        /// category's nav button.</summary>
        public bool HasConflict { get; set; }

        /// <summary>Raises the change of HasConflict once it has been re-evaluated.</summary>
        public void NotifyConflictChanged() => OnPropertyChanged("HasConflict");

        /// <summary>When set, bypasses the localized NameKey lookup below.</summary>
        public string DisplayNameOverride { get; set; }

        public string DisplayName
        {
            get
            {
                // A non-null override wins over the localized lookup.
                if (DisplayNameOverride != null) return DisplayNameOverride;
                var app = System.Windows.Application.Current;
                // Expects a running application. A key with no string resource shows the key
                // itself.
                return app.TryFindResource(NameKey) as string ?? NameKey;
            }
        }
        private int _badge;
        public int Badge
        {
            get => _badge;
            set => Set(ref _badge, value);
        }
        /// <summary>
        /// DisplayName is computed on each read, so bindings must be told to read it again after a
        /// language change.
        /// </summary>
        public void NotifyLanguageChanged() => OnPropertyChanged("DisplayName");
    }
}

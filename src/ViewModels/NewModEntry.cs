namespace Calvomex.ModManager.ViewModels
{
    /// <summary>A mod in the bell's list of new or returned mods.</summary>
    public sealed class NewModEntry : ObservableObject
    {
        private bool _returnUnread;

        public ModItem Mod { get; set; }
        public CategoryItem Category { get; set; }

        /// <summary>The exclusive group the mod is an option of, null for any other group.</summary>
        public ModGroup Owner { get; set; }

        public string NewSince { get; set; }

        /// <summary>Whether the mod was unread when the list was built; the order keeps to it.</summary>
        public bool WasUnread { get; set; }

        /// <summary>A returned mod the user has not marked read.</summary>
        public bool ReturnUnread
        {
            get => _returnUnread;
            set => Set(ref _returnUnread, value);
        }

        public void NotifyLanguageChanged() => OnPropertyChanged(nameof(Category));
    }
}

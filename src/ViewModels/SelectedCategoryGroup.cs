/*
 * Holds one category's picked entries; Items is created once and filled in place, notifying bound
 * views.
 */
using System.Collections.ObjectModel;

namespace Calvomex.ModManager.ViewModels
{
    public class SelectedCategoryGroup
    {
        public string CategoryDisplayName { get; set; }
        public CategoryItem Category { get; set; }
        public ObservableCollection<SelectedEntry> Items { get; } = new ObservableCollection<SelectedEntry>();
    }
}

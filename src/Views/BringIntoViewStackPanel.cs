using System.Windows.Controls;

namespace Calvomex.ModManager.Views
{
    // A VirtualizingStackPanel that exposes BringIndexIntoView so callers can
    // scroll an item into view by its index.
    public class BringIntoViewStackPanel : VirtualizingStackPanel
    {
        public void ScrollToIndex(int index)
        {
            // Negative indexes are ignored; indexes past the end pass through unchecked.
            if (index >= 0) BringIndexIntoView(index);
        }
    }
}

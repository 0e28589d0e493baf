using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Views.Pages;

// The client card's copy-to menu: a popup that opens below its button, right-aligned with it,
// with the button's chevron flipped while the menu is open.
public partial class ClientsPage
{
    UIElement? _copyChevron;
    /// <summary>
    /// MinValue keeps the first click from being taken as the closing click.
    /// </summary>
    System.DateTime _copyMenuClosedAt = System.DateTime.MinValue;

    public ClientsPage()
    {
        InitializeComponent();
        CopyToPopup.CustomPopupPlacementCallback = PlaceCopyMenu;
    }

    void OnCopyToClick(object sender, RoutedEventArgs e)
    {
        // A click on the button while the popup is up closes the popup first; without this
        // check the same click would reopen it at once.
        if ((System.DateTime.Now - _copyMenuClosedAt).TotalMilliseconds < 200) return;
        // The button's data context is a client, so the page's view model is used instead.
        if (sender is not FrameworkElement btn || DataContext is not ClientsViewModel cvm) return;

        // The entries are read fresh each time the menu opens.
        cvm.RefreshCopyTargets();
        // All cards share one popup; it is re-anchored to whichever button was clicked.
        CopyToPopup.PlacementTarget = btn;
        // The chevron is the last TextBlock in the button's content panel.
        _copyChevron = (btn as ContentControl)?.Content is Panel p
            ? p.Children.OfType<TextBlock>().LastOrDefault() : null;
        if (_copyChevron is not null)
            _copyChevron.RenderTransform = new RotateTransform(180);
        CopyToPopup.IsOpen = true;
    }

    void OnCopyToPopupClosed(object? sender, System.EventArgs e)
    {
        _copyMenuClosedAt = System.DateTime.Now;
        if (_copyChevron is not null) _copyChevron.RenderTransform = Transform.Identity;
        // Cleared so the next close doesn't reset a different card's chevron.
        _copyChevron = null;
    }

    void OnCopyMenuEntryClick(object sender, RoutedEventArgs e) => CopyToPopup.IsOpen = false;

    // Below the button, right-aligned with it; the offsets are scaled by the ratio of the
    // placement target's size to the button's layout width.
    System.Windows.Controls.Primitives.CustomPopupPlacement[] PlaceCopyMenu(
        Size popup, Size target, Point offset)
    {
        // Falls back to 1 before layout. For example, a target 150 wide over an ActualWidth of 100
        // gives 1.5, so the 8-unit inset becomes 12.
        double s = CopyToPopup.PlacementTarget is FrameworkElement self && self.ActualWidth > 0
            ? target.Width / self.ActualWidth : 1;
        double x = target.Width - popup.Width - 8 * s;
        // The popup's top overlaps the button's bottom edge by 4 units.
        double below = target.Height - 4 * s;
        return new[]
        {
            new System.Windows.Controls.Primitives.CustomPopupPlacement(
                new Point(x, below), System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal),
        };
    }
}

using System.Windows;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// The window that reviews a selection before it is applied; ModsViewModel keeps one.
    /// </summary>
    public class SelectionReviewDialog : Window
    {
    }
}

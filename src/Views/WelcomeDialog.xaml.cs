using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// The first-run welcome: take the guided tour or skip it. It says so when a classic modpack
    /// was found, whose import is offered right after.
    /// </summary>
    public partial class WelcomeDialog : Window
    {
        bool? _takeTour;

        private WelcomeDialog()
        {
            InitializeComponent();
            OpaqueOnWine.Apply(this);
        }

        /// <summary>True for the tour, false to skip it, null when closed without choosing.</summary>
        public static Task<bool?> ShowAsync(Window owner, bool legacyFound)
        {
            var dlg = new WelcomeDialog();
            if (legacyFound) dlg.LegacyText.Visibility = Visibility.Visible;
            if (owner != null && owner.IsLoaded && owner.IsVisible)
                dlg.Owner = owner;
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.ShowInTaskbar = true;
            }
            dlg.ShowDialog();
            return Task.FromResult(dlg._takeTour);
        }

        private void OnTour(object sender, RoutedEventArgs e)
        {
            _takeTour = true;
            Close();
        }

        private void OnSkip(object sender, RoutedEventArgs e)
        {
            _takeTour = false;
            Close();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnTitleDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is actually down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}

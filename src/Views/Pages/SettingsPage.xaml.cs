using System.Windows;
using System.Windows.Controls;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Views.Pages
{
    /// <summary>
    /// The Settings page: updates and release history, options, maintenance, the diagnostic log
    /// and help.
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        private DebugViewModel _debug;

        public SettingsPage()
        {
            InitializeComponent();
            DataContextChanged += (_, _) =>
            {
                // The log list follows the log search of whichever view model is current.
                if (_debug != null)
                {
                    _debug.JumpRequested -= OnLogJumpRequested;
                    _debug.Cleared -= OnLogCleared;
                }
                _debug = (DataContext as SettingsViewModel)?.Debug;
                if (_debug != null)
                {
                    _debug.JumpRequested += OnLogJumpRequested;
                    _debug.Cleared += OnLogCleared;
                }
            };
        }

        private void OnLogJumpRequested(int row)
        {
            if (row < 0 || row >= LogList.Items.Count)
                return;
            LogList.SelectedIndex = row;
            LogList.ScrollIntoView(LogList.Items[row]);
        }

        private void OnLogCleared() => LogList.SelectedIndex = -1;

        private void OnTourLaunchClick(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as MainWindow)?.StartGuidedTour();
        }
    }
}

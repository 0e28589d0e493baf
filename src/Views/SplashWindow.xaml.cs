using System.Windows;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// The startup window: what the app is doing while the mod list loads, and how far it got.
    /// Also the only window of an unattended /SILENT install.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null label keeps the current one; done and total, when both are known, show as a count.
        /// </summary>
        public void SetProgress(string label, double percent, int done = -1, int total = -1)
        {
            if (label != null) PhaseText.Text = label;
            Bar.Value = percent;
            bool counted = done >= 0 && total > 0;
            CountText.Text = counted ? done + " / " + total : string.Empty;
            CountText.Visibility = counted ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>A new step with its own caption; its progress starts from zero.</summary>
        public void BeginPhase(string caption)
        {
            SetProgress(caption, 0);
        }
    }
}

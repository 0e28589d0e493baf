// Stands in for the Ookii.Dialogs.Wpf package (not served here): only the members the program calls,
// on top of the Windows Forms folder browser.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>Lets the user pick a folder.</summary>
    public class VistaFolderBrowserDialog
    {
        /// <summary>Text shown in the dialog.</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Accepted for the callers; the Windows Forms dialog of .NET Framework has no title of its
        /// own and shows the description above the folder tree either way.
        /// </summary>
        public bool UseDescriptionForTitle { get; set; }

        /// <summary>The folder selected first, and the folder picked once the dialog returns true.</summary>
        public string SelectedPath { get; set; } = string.Empty;

        /// <summary>Shows the dialog; true when the user picked a folder.</summary>
        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { Description = Description, SelectedPath = SelectedPath })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}

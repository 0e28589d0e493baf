/*
 * Holds what an install run reports, which is counts, error messages, failure tags and a cancel
 * flag, along with the default texts shown while installing, several of them format strings.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace Calvomex.ModManager.Services
{
    /// <summary>Outcome of one install run.</summary>
    public class InstallResult
    {
        public int Installed { get; set; }
        public int Removed { get; set; }
        /// <summary>
        /// Both lists are created with the object and have no setter, so they are never null;
        /// callers add to them and cannot replace them.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        public List<string> FailureTags { get; } = new List<string>();
        public bool Canceled { get; set; }
    }

    /// <summary>
    /// Texts shown to the user while installing.
    /// </summary>
    public class InstallLabels
    {
        /// <summary>
        /// These are public fields rather than constants, so each text can be replaced on one
        /// instance.
        /// </summary>
        public string Installing = "Installing";
        public string Downloading = "Downloading";
        public string Unpacking = "Unpacking";
        public string Removing = "Removing";
        public string Cleaning = "Cleaning mods folders...";
        public string Patching = "Patching";

        public string CleanInstallBlocked = "Clean install could not empty the mod folders - close the game and any Explorer window showing them";
        /// <summary>
        /// This text needs three format arguments, while PatchGameChanged, PatchUnsupported and
        /// ClientNotWritable take one each; String.Format throws FormatException when fewer are
        /// supplied.
        /// </summary>
        public string PatchFailed = "Patch could not be applied: {0} - {1} ({2})";
        public string PatchGameChanged = "This game version changed {0}. The affected options were skipped - an updated modpack is needed.";
        public string PatchUnsupported = "This option requires a newer version of the application: {0}";
        public string ClientNotWritable = "Cannot write into the game folder: {0}\n\nNothing was installed and nothing was changed. Something is guarding that folder, or your Windows account may not write to it. Allow this app in Windows ransomware protection (Controlled folder access) and in your antivirus, or open the folder's Properties, Security tab, and check that your account has Write. Then press Install again.";
    }
}

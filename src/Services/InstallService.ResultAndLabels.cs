/*
 * Defines two plain data holders beside an empty part of InstallService: InstallResult, which
 * gathers the counts, flags and message lists an install run reports, and InstallLabels, a set of
 * replaceable progress and error texts. Neither type has any behavior. Several labels are
 * composite format strings, so whoever fills them must pass as many arguments as their
 * placeholders need.
 */
using System.Collections.Generic;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
    }

    /// <summary>
    /// A new result starts with every counter at zero, every flag false and every list empty, so a
    /// run only records what actually happened.
    /// </summary>
    public class InstallResult
    {
        public int Installed { get; set; }
        public int Removed { get; set; }
        public bool Canceled { get; set; }

        /// <summary>A human-readable reason when the chosen fonts could not be registered; null when they were (or nothing was chosen).</summary>
        public string FontFailure { get; set; }

        /// <summary>
        /// The ModHub counters and flag are kept apart from Installed and Removed, so one result
        /// can report both kinds of work separately.
        /// </summary>
        public int ModHubInstalled { get; set; }
        public int ModHubRemoved { get; set; }
        public bool ModHubStopped { get; set; }

        /// <summary>
        /// Each list is created with the object and has no setter, so it is never null and callers
        /// add to it rather than replace it.
        /// </summary>
        public List<string> ClosedForUpdate { get; } = new List<string>();
        public List<string> InstalledIds { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        public List<string> FailureTags { get; } = new List<string>();
        public List<string> LockHolders { get; } = new List<string>();
        public List<string> BlockedFiles { get; } = new List<string>();
        public List<string> ModHubIssues { get; } = new List<string>();
    }

    /// <summary>
    /// These are public, non-readonly fields, so any text can be reassigned after construction, for
    /// example with a translated version.
    /// </summary>
    public class InstallLabels
    {
        public string Installing = "Installing";
        public string Downloading = "Downloading";
        public string Unpacking = "Unpacking";
        public string Removing = "Removing";
        public string Cleaning = "Cleaning mods folders...";
        public string Patching = "Patching";
        public string CleanInstallBlocked = "Clean install could not empty the mod folders - close the game and any Explorer window showing them";
        /// <summary>
        /// This text takes three arguments; with string.Format, passing fewer than three throws a
        /// FormatException.
        /// </summary>
        public string PatchFailed = "Patch could not be applied: {0} - {1} ({2})";
        public string PatchGameChanged = "This game version changed {0}. The affected options were skipped - an updated modpack is needed.";
        public string PatchUnsupported = "This option requires a newer version of the application: {0}";
        /// <summary>
        /// The two line breaks put a blank line between the error detail in {0} and the advice that
        /// follows.
        /// </summary>
        public string ManifestNotSaved = "The list of installed mods could not be saved: {0}\n\nThe mods are in the game, but the app does not know about the changes from this install. Close anything that may be using the game folder, such as an antivirus scan or a backup, then press Install again.";
        public string ClientNotWritable = "Cannot write into the game folder: {0}\n\nNothing was installed and nothing was changed. Something is guarding that folder, or your Windows account may not write to it. Allow this app in Windows ransomware protection (Controlled folder access) and in your antivirus, or open the folder's Properties, Security tab, and check that your account has Write. Then press Install again.";
        public string GameVersionUnreadable = "The game version could not be read in this folder: {0}\n\nNothing was installed. On the Client tab, pick the folder the game is installed in.";
        /// <summary>
        /// This text and the next have no placeholders, so they can be shown as they are without
        /// formatting.
        /// </summary>
        public string AppFilesMissing = "Nothing was installed: some of this application's own files are missing. Nothing was changed - restart the application and choose Repair, or run its installer again.";
        public string AppFilesBlocked = "Nothing was installed and nothing was changed: Smart App Control in Windows did not let a file of this application load. It sometimes stops safe files too. If you trust this application, you can turn Smart App Control off in Windows Security, start the application again and press Install.";
        /// <summary>
        /// {0} is where the previous mod files are kept, so the user can copy them back by hand.
        /// </summary>
        public string RollbackKept = "The install was stopped, but some of your previous mod files could not be put back because a file in the game folder was in use. Nothing was deleted: they are kept in {0}\n\nClose the game and anything using its folder, then press Install, or copy the files back from there.";
        public string ManifestUnreadable = "The list of installed mods could not be read from this game folder, so what is ticked here may not match it. Close the game and anything else using that folder - installing waits until the list can be read again.";
        /// <summary>
        /// This text needs two arguments, one for each placeholder.
        /// </summary>
        public string FontsFailed = "Fonts your mods need could not be added to Windows: {0} ({1})\n\nThe mods are installed, but their text may show as squares until these fonts are in place. Press Install to try again.";
    }
}

using Calvomex.ModManager.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Gives the account running the app Modify rights on the game folder and the folders the app writes to.
    /// The rights come from a single elevated run of icacls.
    ///
    /// The account is given by its SID, so the grant lasts for as long as the account does.
    ///
    /// Nothing is taken away. The following get Modify: the game folder itself, the app's install record and its staging file when they exist,
    /// the mod folders and the app's own folders, and the version folders together with the folder that holds them.
    /// </summary>
    public static class FolderPermissionRepair
    {
        /// <summary>
        /// Windows reports this error when the user declines the UAC prompt, and it tells Declined
        /// apart from Failed.
        /// </summary>
        private const int ErrorCancelled = 1223;
        /// <summary>
        /// Well-known SID of CREATOR OWNER, which applies to whoever creates an item.
        /// </summary>
        private const string CreatorOwner = "S-1-3-0";

        /// <summary>
        /// The offer goes only to an account with a SID that is not running as Administrator. Any
        /// error reading the identity hides the offer instead of throwing from a getter.
        /// </summary>
        public static bool CanOffer
        {
            get
            {
                try
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                        return identity.User != null
                               && !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        /// <summary>Raises the permissions with one elevation. Blocks for as long as Windows keeps the prompt open, so it runs off the UI thread.</summary>
        public static Task<PermissionRepairOutcome> RunAsync(string clientPath) => Task.Run(() => Run(clientPath));

        private static PermissionRepairOutcome Run(string clientPath)
        {
            string sid;
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                    sid = identity.User?.Value;
            }
            catch (Exception ex)
            {
                Logger.Error("Permission repair: could not read the account SID", ex);
                return PermissionRepairOutcome.Failed;
            }

            if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(clientPath) || !Directory.Exists(clientPath))
            {
                Logger.Warn($"Permission repair: nothing to do (sid={sid ?? "none"}, folder={clientPath ?? "none"})");
                return PermissionRepairOutcome.Failed;
            }

            // A trailing backslash would escape the closing quote in "path\", and the parent test
            // below compares against a root without one. "C:\Games\WoT\" becomes "C:\Games\WoT".
            var root = clientPath.TrimEnd('\\');
            var commands = Commands(root, sid);
            // Commands are joined with & rather than &&, so one failing grant does not stop the
            // rest.
            var script =
                string.Join(" & ", commands.Select(command => command + " >nul 2>&1"));

            // Verb runas only works with UseShellExecute, which rules out redirecting output, so
            // the script silences itself.
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = "/c " + script,
                Verb = "runas",                // the one thing this needs: Administrator rights
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            Logger.Info($"Permission repair: asking for administrator approval to give {sid} Modify on {commands.Count} item(s) in {root}");
            try
            {
                // With shell execute, Start can return null when no new process was started.
                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        Logger.Warn("Permission repair: the elevated process did not start");
                        return PermissionRepairOutcome.Failed;
                    }

                    // This blocks until every grant has run, so Fixed means the script finished.
                    // Only the last command's exit code reaches here.
                    process.WaitForExit();
                    Logger.Info($"Permission repair: done, last icacls exit code {process.ExitCode}");
                    return PermissionRepairOutcome.Fixed;
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                // Nothing ran, so the folders are unchanged.
                Logger.Info("Permission repair: administrator approval was not given");
                return PermissionRepairOutcome.Declined;
            }
            catch (Exception ex)
            {
                Logger.Error("Permission repair failed to run", ex);
                return PermissionRepairOutcome.Failed;
            }
        }

        /// <summary>
        /// Every grant, in order. Each one gives this account's SID, which is written into the script, Modify on one item.
        /// Missing app folders and version folders are created first. A folder that holds the version folders, when it is not the game
        /// folder itself, gets Modify of its own too.
        /// </summary>
        private static List<string> Commands(string root, string sid)
        {
            // Neither root grant recurses, so files already in the game folder keep their own
            // rights. (NP) limits the creator grant to items directly inside the folder.
            var commands = new List<string>
            {
                Grant(root, sid, ":(M)", recursive: false),
                Grant(root, CreatorOwner, ":(OI)(NP)(IO)(M)", recursive: false),	// keep the owner's own grants flowing to whatever is created inside
            };

            // Modify on the folder alone does not pass to these files, so each existing one gets
            // its own grant. A missing one is skipped.
            foreach (var file in new[] { "calvomex_installed.xml", "calvomex_installed.xml.tmp" })
            {
                var path = Path.Combine(root, file);
                if (File.Exists(path))
                    commands.Add(Grant(path, sid, ":(M)", recursive: false));
            }

            foreach (var name in new[] { "mods", "res_mods", "Calvomex_custom_mods", ".calvomex_rollback" }
                                 .Where(name => !string.IsNullOrEmpty(name))
                                 .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var path = Path.Combine(root, name);
                // (OI)(CI) covers items created later, and /T covers the ones already there.
                if (Directory.Exists(path))
                    commands.Add(Grant(path, sid, ":(OI)(CI)(M)", recursive: true));
            }

            foreach (var folder in new[] { "Calvomex_custom_mods", ".calvomex_rollback" })
            {
                var path = Path.Combine(root, folder);
                // The folder is created inside the elevated script, before its grant, because
                // icacls fails on a missing path and the account may not be able to create it yet.
                if (!Directory.Exists(path))
                {
                    commands.Add($"if not exist \"{path}\" mkdir \"{path}\"");
                    commands.Add(Grant(path, sid, ":(OI)(CI)(M)", recursive: true));
                }
            }

            // 1B - check every version folder -----------------------------------------
            string version = null;
            // Without a version folder only this step is skipped, and the grants above still run.
            try { version = InstallService.DetectVersionFolder(root); }
            catch (Exception ex) { Logger.Warn($"Permission repair: no version folder - {ex.Message}"); }

            if (!string.IsNullOrEmpty(version))
            {
                // The trailing backslash keeps "res_mods_old" from matching "res_mods\". A version
                // folder under mods or res_mods is left to the recursive grant on that folder.
                var appOwned = new[] { "mods", "res_mods" }
                    .Where(name => !string.IsNullOrEmpty(name))
                    .Select(name => Path.Combine(root, name) + "\\")
                    .ToList();

                var versionFolders = new List<string>
                {
                    Brand.ResModsRoot(version),
                };
                if (Brand.HasModsDir)
                    versionFolders.Add(Brand.ModsRoot(version));

                foreach (var folder in versionFolders)
                {
                    var target = Path.Combine(root, folder);

                    if (appOwned.Any(prefix => target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var parent = Path.GetDirectoryName(target);
                    // A version folder whose holder is missing is skipped, not created.
                    if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                        continue;

                    if (!string.Equals(parent, root, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var rights in new[] { ":(M)", ":(OI)(NP)(IO)(M)" })
                        {
                            var own = Grant(parent, sid, rights, recursive: false);
                            // Several version folders can share one holder, so each of its grants
                            // goes in once.
                            if (!commands.Contains(own))
                                commands.Add(own);
                        }
                    }

                    // The script tests again, since the folder can appear before it runs.
                    if (!Directory.Exists(target))
                        commands.Add($"if not exist \"{target}\" mkdir \"{target}\"");

                    commands.Add(Grant(target, sid, ":(OI)(CI)(M)", recursive: true));
                }
            }

            return commands;
        }

        /// <summary>
        /// "*" marks the name as a SID. /C keeps going past errors and /Q drops success messages.
        /// </summary>
        private static string Grant(string path, string sid, string rights, bool recursive) =>
            $"icacls \"{path}\" /grant *{sid}{rights}" + (recursive ? " /T" : string.Empty) + " /C /Q";
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Gives the current account Modify rights on a game folder by running icacls as Administrator.
    /// The rights are granted to this account's SID. Needs user consent, so it is only ever offered.
    /// </summary>
    public static class FolderPermissionRepair
    {
        /// <summary>
        /// Win32 error code returned when the user cancels the UAC prompt.
        /// </summary>
        private const int ErrorCancelled = 1223;

        /// <summary>True only when the account is known and the app is not running elevated.</summary>
        public static bool CanOffer
        {
            get
            {
                try
                {
                    // Any failure to read the identity means the repair is not offered.
                    using var identity = WindowsIdentity.GetCurrent();
                    return identity.User is not null
                        && !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>Runs on a background thread, one UAC prompt for the whole batch.</summary>
        public static Task<PermissionRepairOutcome> RunAsync(string clientPath) =>
            Task.Run(() => Run(clientPath));

        private static PermissionRepairOutcome Run(string clientPath)
        {
            string? sid;
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                sid = identity.User?.Value;
            }
            catch (Exception exception)
            {
                Logger.Error("Permission repair: could not read the account SID", exception);
                return PermissionRepairOutcome.Failed;
            }

            if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(clientPath)
                || !Directory.Exists(clientPath))
            {
                Logger.Warn($"Permission repair: nothing to do (sid={sid ?? "none"}, folder={clientPath ?? "none"})");
                return PermissionRepairOutcome.Failed;
            }

            // A trailing backslash is removed so the joined paths and the quoted icacls argument
            // do not end in a backslash that would escape the closing quote.
            string root = clientPath.TrimEnd('\\');
            // The root itself gets Modify without inheritance, so files directly under it are not
            // changed.
            var commands = new List<string> { Grant(root, sid, ":(M)", false) };
            // The install record and its temporary copy get the same rights as the root.
            foreach (string name in new[] { "calvomex_installed.xml", "calvomex_installed.xml.tmp" })
            {
                string file = Path.Combine(root, name);
                if (File.Exists(file))
                {
                    commands.Add(Grant(file, sid, ":(M)", false));
                }
            }

            // One recursive grant per mod folder that exists.
            foreach (string folder in Enumerable.Distinct(
                         new[] { "mods", "res_mods", "Calvomex_custom_mods" }
                             .Where(name => !string.IsNullOrEmpty(name)), StringComparer.OrdinalIgnoreCase))
            {
                string modsFolder = Path.Combine(root, folder);
                if (Directory.Exists(modsFolder))
                {
                    // (OI)(CI) make the grant inherit to files and subfolders created later, and
                    // /T applies it to the ones already there.
                    commands.Add(Grant(modsFolder, sid, ":(OI)(CI)(M)", true));
                }
            }

            // The grants run one after the other in a single cmd, their output discarded.
            string arguments = "/c " + string.Join(" & ", commands.Select(command => command + " >nul 2>&1"));
            var info = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = arguments,
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            Logger.Info($"Permission repair: asking for administrator approval to give {sid} Modify on {commands.Count} item(s) in {root}");
            try
            {
                using var process = Process.Start(info);
                if (process is null)
                {
                    Logger.Warn("Permission repair: the elevated process did not start");
                    return PermissionRepairOutcome.Failed;
                }
                // Blocks the background thread until the prompt is answered and every grant has
                // finished.
                process.WaitForExit();
                Logger.Info($"Permission repair: done, last icacls exit code {process.ExitCode}");
                // icacls exits non-zero when a grant is redundant, so the exit code is recorded but
                // not trusted: a declined prompt is the only outcome reported as a failure.
                return PermissionRepairOutcome.Fixed;
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
            {
                Logger.Info("Permission repair: administrator approval was not given");
                return PermissionRepairOutcome.Declined;
            }
            catch (Exception exception)
            {
                Logger.Error("Permission repair failed to run", exception);
                return PermissionRepairOutcome.Failed;
            }
        }

        // /C keeps going past items that cannot be changed, /T applies the grant to everything below
        // a folder, /Q leaves out the success messages.
        private static string Grant(string path, string sid, string rights, bool recursive) =>
            $"icacls \"{path}\" /grant *{sid}{rights}{(recursive ? " /T" : string.Empty)} /C /Q";
    }
}

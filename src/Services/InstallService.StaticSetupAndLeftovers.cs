using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        static InstallService()
        {
            // A package name carries sixteen hex digits of its content hash; the first eight are
            // the start of its MD5, group 1.
            PackageHashPattern = new Regex(@"(?<![0-9a-fA-F])([0-9a-f]{8})[0-9a-f]{8}(?![0-9a-fA-F])");
            // The 7z decoder names the entry it failed on: "Data error in 'path': ...", group 2.
            DecodeFailure = new Regex(@"(Data error) in '([^']+)'");
            LockedFileWaitsMs = new[] { 250, 500, 1000, 2000 };
            HelperExecutableNames = new[]
            {
                "CefSharp.BrowserSubprocess.exe", "CefSharp.BrowserSubprocess.old",
                "_panmod_msg.exe", "_panmod_msg.old", "_panmod_msg.pyd", "_panmod_msg.pyo", "_panmod_msg.pyquark", "_panmod_msg.pyc",
                "uninstall_helper.exe", "uninstall_helper.old", "uninstall_helper.pyd", "uninstall_helper.pyo", "uninstall_helper.pyquark", "uninstall_helper.pyc"
            };
        }

        /// <summary>
        /// The manifest read afresh, not from the cache: recorded is false when the file could not
        /// be read, exists when it is there.
        /// </summary>
        private static Dictionary<string, ManifestEntry> LoadManifest(string clientPath, out bool recorded, out bool exists)
        {
            exists = File.Exists(Path.Combine(clientPath, ManifestFileName));
            return ReadManifest(clientPath, out recorded, out _);
        }

        /// <summary>
        /// One package fetched ahead of the install: over several connections where the server
        /// allows it, in one piece otherwise, and checked against the hash its name carries when
        /// checkHash is set. False when it did not arrive or failed the check; the install then
        /// fetches it the usual way.
        /// </summary>
        private bool DownloadPackage(string url, string local, bool checkHash, Action<string> status,
            Action<long, long> progress, Func<bool> canceled)
        {
            var name = Path.GetFileName(local);
            try
            {
                long done = 0;
                Action<long> arrived = bytes => { lock (progress) progress(done += bytes, 0); };
                if (!Downloader.DownloadFileSplit(url, local, name, 0, arrived, arrived, canceled))
                    Downloader.DownloadFile(url, local, name, p => { status(p.Text); progress(p.Done, p.Total); }, canceled);
                if (!checkHash || VerifyPackageHash(local, name)) return true;
                TryDelete(local);
            }
            catch (Exception ex)
            {
                Logger.Warn("Parallel download of " + name + " failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Files ModsInstaller builds at game start from the tracked instruction files: every
        /// value an instruction holds (attribute or text) that names a path in the version's mod
        /// folders. An instruction that cannot be read names nothing.
        /// </summary>
        private static List<string> ModsInstallerOutputs(string clientPath, string version, IEnumerable<string> trackedFiles)
        {
            var outputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var instruction in ModsInstallerInstructions(version, trackedFiles))
            {
                try
                {
                    var root = XDocument.Load(Path.Combine(clientPath, instruction)).Root;
                    var values = root.DescendantsAndSelf().SelectMany(element => element.Attributes().Select(attribute => attribute.Value)
                        .Concat(element.HasElements ? Enumerable.Empty<string>() : new[] { element.Value }));
                    foreach (var value in values)
                    {
                        var relative = NormalizeKeepPath(value.Trim());
                        if (relative.Length > 0 && IsInsideModFolders(relative, version)) outputs.Add(relative);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("ModsInstaller instruction " + instruction + " could not be read: " + ex.Message);
                }
            }
            return outputs.ToList();
        }

        /// <summary>True when the client-relative path stays inside the client folder and a file stands there.</summary>
        private static bool HandleIn(string clientPath, string path)
        {
            try
            {
                var root = Path.GetFullPath(clientPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(Path.Combine(clientPath, path));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(LongPath(full));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// What ModForge wrote into its folder at game start goes once no recorded mod has a file
        /// there any more.
        /// </summary>
        private static void RemoveModForgeLeftovers(string clientPath, string version, Dictionary<string, ManifestEntry> manifest)
        {
            var folder = Brand.ResModsRoot(version) + "\\" + ModForgeFolder;
            var full = Path.Combine(clientPath, folder);
            if (!Directory.Exists(full)) return;
            if (manifest.Values.Any(entry => entry.Files.Any(file =>
                    NormalizeKeepPath(file).StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))))
                return;
            Logger.Stage("CLEAN", "removing " + folder + " - " + CountFiles(full) + " file(s) ModForge left behind");
            TryDeleteDirectory(full);
        }
    }
}

/*
 * Finds installed game clients in the launcher's app folders, the uninstall registry and Steam
 * libraries, including Linux libraries seen through Wine. It also answers questions about one
 * client folder: its version, region, launcher realm and whether its process is running. Every
 * detector passes raw paths to Build, which keeps only folders that directly hold
 * WorldOfTanks.exe. Detect merges the three lists in a fixed order and drops repeats, so the first
 * source seen for a path is the one kept. The launcher helpers rely on Detect's Source values, and
 * CloseClient relies on IsClientRunning for its final answer. No state is kept between calls; each
 * method rereads the disk, the registry or the process list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Encapsulates detection and stopping of the World of Tanks client process.
    /// </summary>
    public static class GameClientService
    {
        /// <summary>
        /// Starts Game Center when it is not running and the client belongs to it.
        /// Returns true when the launcher was just started, so the caller can give it a moment.
        /// </summary>
        public static bool EnsureGameCenterRunning(string clientPath)
        {
            try
            {
                // The launcher process is looked up by name alone, so any running instance counts,
                // and the costlier client scan below is skipped.
                if (Process.GetProcessesByName("wgc").Length > 0)
                {
                    return false;
                }

                // Stand-alone clients have no launcher to start.
                if (!IsGameCenterClient(clientPath))
                {
                    return false;
                }

                // Reaching here means the launcher is not running and the client was found under
                // one of its app folders; null means neither the registered protocol nor the
                // default install path leads to an existing file.
                var launcher = GameCenterExecutable();
                if (launcher == null)
                {
                    Logger.Info("Game Center is not running and its executable was not found");
                    return false;
                }

                Logger.Info("Game Center is not running - starting it so the game can pick up the session");
                // Shell execution starts the executable as the OS would on a double-click, and the
                // minimized window keeps it from covering the app; a failure to start lands in the
                // catch below and reports false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = launcher,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Minimized
                });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not start Game Center", ex);
                return false;
            }
        }

        /// <summary>
        /// True only for a client that belongs to Game Center, so a stand-alone install is left alone.
        /// </summary>
        private static bool IsGameCenterClient(string clientPath)
        {
            if (string.IsNullOrEmpty(clientPath)) return false;
            try
            {
                // Both sides are made full and stripped of a trailing separator, so "X\client\"
                // and "X\client" compare equal, ignoring case.
                var target = Path.GetFullPath(clientPath).TrimEnd(Path.DirectorySeparatorChar);
                // Detect runs a full scan of all sources and returns only normalized folders
                // holding the game executable, so a path without WorldOfTanks.exe never matches
                // and gives false. The first match decides, and because Detect lists launcher
                // folders before registry and Steam ones, a client also found in the registry
                // still reports its launcher source.
                foreach (var found in Detect())
                {
                    if (found?.Path != null && Path.GetFullPath(found.Path).TrimEnd(Path.DirectorySeparatorChar)
                            .Equals(target, StringComparison.OrdinalIgnoreCase))
                    {
                        // The WGC and WGC360 sources belong to Game Center.
                        return (found.Source ?? string.Empty)
                            .StartsWith("WGC", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors only log and fall through to false, so a client whose ownership cannot be
                // read is treated as stand-alone and the launcher is not started.
                Logger.Warn("Could not tell whether the client belongs to Game Center: " + ex.Message);
            }
            return false;
        }

        /// <summary>The realm of the Game Center app folder that points at the client, or null.</summary>
        public static string GameCenterRealm(string clientPath)
        {
            if (string.IsNullOrEmpty(clientPath)) return null;
            try
            {
                var target = Path.GetFullPath(clientPath).TrimEnd(Path.DirectorySeparatorChar);
                var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var appRoots = new[] { Path.Combine(root, "Wargaming.net", "GameCenter", "apps"),
                                        Path.Combine(root, "360 Wargaming", "GameCenter", "apps") };

                // Each app folder under the two vendor roots whose name starts with "wot." holds
                // files whose trimmed text is a client path; the first file pointing at the target
                // names the realm.
                foreach (var appRoot in appRoots.Where(Directory.Exists))
                {
                    foreach (var folder in Directory.GetDirectories(appRoot).Where(d =>
                        Path.GetFileName(d).StartsWith("wot.", StringComparison.OrdinalIgnoreCase)))
                    {
                        foreach (var info in Directory.GetFiles(folder))
                        {
                            string data;
                            // An unreadable file is skipped, but text that is not a valid path
                            // makes GetFullPath throw into the outer catch, which ends the whole
                            // search with null.
                            try { data = File.ReadAllText(info).Trim(); } catch { continue; }
                            if (String.IsNullOrEmpty(data)) continue;

                            if (String.Equals(Path.GetFullPath(data).TrimEnd(Path.DirectorySeparatorChar), target,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                // Example: a folder named "wot.ab" splits into "wot" and "ab" and
                                // returns "AB"; "wot." gives an empty second part, so the search
                                // goes on to the next file.
                                var parts = Path.GetFileName(folder).Split('.');
                                if (parts.Length >= 2 && parts[1].Length > 0)
                                    return parts[1].ToUpperInvariant();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not read the Game Center realm: " + ex.Message);
            }
            return null;
        }

        /// <summary>The client Game Center last selected, read from its preferences.xml.</summary>
        public static string GameCenterSelectedClient()
        {
            try
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                foreach (var vendor in new[] { "Wargaming.net", "360 Wargaming" })
                {
                    var prefs = Path.Combine(root, vendor, "GameCenter", "preferences.xml");
                    if (!File.Exists(prefs)) continue;

                    // Only the first WOT element with non-blank text under any selectedGames node
                    // counts; the first vendor folder giving one wins, and the value is returned
                    // as written, neither normalized nor checked to exist.
                    var selected = XDocument.Load(prefs).Descendants("selectedGames").Elements("WOT")
                        .Select(node => node.Value.Trim()).FirstOrDefault(value => !String.IsNullOrEmpty(value));
                    if (!String.IsNullOrEmpty(selected)) return selected;
                }
            }
            catch (Exception ex)
            {
                // A file that fails to parse throws out of the loop, so the second vendor folder
                // is not tried after the first one fails.
                Logger.Warn("Could not read the Game Center selection: " + ex.Message);
            }
            return null;
        }

        private static string GameCenterExecutable()
        {
            // The registered wgc: protocol is checked first.
            try
            {
                // The key's default value, read with GetValue(null), holds the command line the
                // protocol opens with.
                using (var key = Registry.ClassesRoot.OpenSubKey(@"wgc\shell\open\command"))
                {
                    var command = key?.GetValue(null) as string;
                    if (!String.IsNullOrEmpty(command))
                    {
                        // Example: a command "X:\dir\wgc.exe" "%1" yields the quoted
                        // X:\dir\wgc.exe; with no quotes, the text before the first space is
                        // taken, and if that file does not exist the default location below is
                        // tried.
                        var match = System.Text.RegularExpressions.Regex.Match(command, "\"([^\"]+)\"");
                        var path = match.Success ? match.Groups[1].Value : command.Split(' ')[0];
                        if (File.Exists(path)) return path;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Reading the wgc: protocol failed: " + ex.Message);
            }

            // The default install location, for machines where nothing registered the protocol.
            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Wargaming.net", "GameCenter", "wgc.exe");
            // Only the first vendor root's default location is checked; null makes
            // EnsureGameCenterRunning log and give up.
            return File.Exists(fallback) ? fallback : null;
        }

        /// <summary>Checks whether the game's main executable (WorldOfTanks.exe) is running from that folder.</summary>
        public static bool IsClientRunning(string clientPath)
        {
            // GetProcessesByName takes a name without its extension, so this searches for
            // "WorldOfTanks".
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("WorldOfTanks.exe")))
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    // The separator added to the prefix keeps "X\client" from matching a process
                    // in "X\client2"; executables in subfolders of the client still match.
                    if (path != null && path.StartsWith(clientPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // A process whose MainModule cannot be read counts as running, so callers
                    // treat the folder as possibly in use rather than free.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gracefully closes all running game processes (WorldOfTanks.exe), killing those that do not exit,
        /// and reports whether the client folder is free afterwards.
        /// </summary>
        public static bool CloseClient(string clientPath)
        {
            // Every process with the game's name is closed, whatever folder it runs from; only the
            // final check is limited to clientPath.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("WorldOfTanks.exe")))
            {
                try
                {
                    // A normal close is asked for first; a process still alive after 8 seconds is
                    // killed and given up to 5 more, so each process can hold this call for about
                    // 13 seconds.
                    process.CloseMainWindow();
                    if (!process.WaitForExit(8000))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one process is logged, and the loop goes on to the next one.
                    Logger.Warn("Failed to close the game client", ex);
                }
            }
            // The answer comes from a fresh IsClientRunning check, so a process that survived both
            // steps, or one whose path cannot be read, makes this return false.
            var gone = !IsClientRunning(clientPath);
            Logger.Info(gone ? "Game client closed for install" : "Game client is STILL running");
            return gone;
        }

        /// <summary>
        /// Finds game clients from Game Center, the uninstall registry and Steam.
        /// Eliminates duplicates after path normalization.
        /// </summary>
        public static List<DetectedClient> Detect()
        {
            var results = new List<DetectedClient>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The local iterator yields lazily in a fixed order, launcher, then uninstall
            // registry, then Steam, and that order decides which Source is kept when one folder
            // appears in several.
            IEnumerable<DetectedClient> Enumerate()
            {
                foreach (var c in DetectWgc()) yield return c;
                foreach (var c in DetectUninstallRegistry()) yield return c;
                foreach (var c in DetectSteam()) yield return c;
            }

            foreach (var candidate in Enumerate())
            {
                // Normalizing again gives the key for the case-insensitive seen set, and null, a
                // folder without the executable, is dropped.
                var full = NormalizePath(candidate.Path);
                if (full == null) continue;
                // Add returns false for a path already seen, so each later duplicate is skipped.
                if (!seen.Add(full)) continue;
                // The kept candidate's Path is overwritten with the normalized form.
                candidate.Path = full;
                results.Add(candidate);
            }

            Logger.Info("Client detection finished: " + results.Count + " client(s) found");
            return results;
        }

        /// <summary>
        /// Builds a <see cref="DetectedClient"/> from a folder containing WorldOfTanks.exe or lying below one,
        /// reading the mods version and the region from game_info.xml.
        /// </summary>
        public static DetectedClient FromFolder(string path)
        {
            // Ancestors are tried before the folder itself, so choosing X\client\res_mods climbs
            // to X\client when that folder holds WorldOfTanks.exe; if both hold it, the ancestor
            // wins, and null means the folder is not a client.
            var resolved = ClientAbove(path) ?? NormalizePath(path);
            if (resolved == null) return null;

            return new DetectedClient
            {
                // the folder where WorldOfTanks.exe actually is, not what was typed
                Path = resolved,
                Version = ModsVersion(resolved),
                Region = ReadRegion(resolved),
                Source = "Manual"
            };
        }

        /// <summary>
        /// The version folder the mod trees live under, or "?" when it cannot be found.
        /// </summary>
        public static string ModsVersion(string gamePath)
        {
            // Any exception from the version-folder lookup becomes "?", the same marker
            // ReadVersion uses for an unknown version.
            try { return InstallService.DetectVersionFolder(gamePath); }
            catch { return "?"; }
        }

        /// <summary>
        /// Takes the version from version.xml when that file exists, otherwise from a res_mods
        /// path; it gives "?" when nothing is found or reading fails.
        /// </summary>
        public static string ReadVersion(string gamePath)
        {
            try
            {
                // version.xml holds the version number directly.
                var versionXml = Path.Combine(gamePath, "version.xml");
                if (File.Exists(versionXml))
                {
                    // The first dotted number of three or four parts anywhere in the text is
                    // taken; if version.xml exists but holds none, the result is "?" and no other
                    // file is consulted.
                    var xmlMatch = Regex.Match(File.ReadAllText(versionXml), "\\d+\\.\\d+\\.\\d+(\\.\\d+)?");
                    return xmlMatch.Success ? xmlMatch.Value : "?";
                }

                // Otherwise the version is taken from the res_mods path the files name.
                foreach (var pathsXml in new[] { "version.xml", "paths.xml" }
                    .Where(name => !String.IsNullOrEmpty(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Each listed file that exists is read in turn until one yields a version.
                    var file = Path.Combine(gamePath, pathsXml);
                    if (!File.Exists(file)) continue;

                    var fromPaths = ReadVersionFromPaths(file);
                    if (fromPaths != null) return fromPaths;
                }

                return "?";
            }
            catch
            {
                return "?";
            }
        }

        private static string ReadVersionFromPaths(string pathsFile)
        {
            try
            {
                // Only the first line that mentions res_mods and holds a Path element is used; its
                // answer, a version or null, ends the scan.
                foreach (var line in File.ReadAllLines(pathsFile))
                {
                    // The last folder of the first res_mods path identifies the version.
                    if (line.IndexOf("res_mods", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var match = Regex.Match(line, "<Path>(.*?)</Path>", RegexOptions.IgnoreCase);
                    if (!match.Success) continue;

                    // Example: "<Path>./res_mods/1.2.3</Path>" gives "./res_mods/1.2.3", whose
                    // last segment "1.2.3" matches two to four dot-separated numbers;
                    // "<Path>./res_mods/</Path>" leaves "res_mods", which fails and gives null.
                    var folder = match.Groups[1].Value.Trim().TrimEnd('/', '\\');
                    var slash = folder.LastIndexOfAny(new[] { '/', '\\' });
                    if (slash >= 0) folder = folder.Substring(slash + 1);

                    return Regex.IsMatch(folder, @"^\d+(\.\d+){1,3}$") ? folder : null;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged, and null sends the caller on to the next file or to "?".
                Logger.Warn("Failed to read the version from " + pathsFile, ex);
            }
            return null;
        }

        /// <summary>
        /// The short server code the client is built for, read from the id in game_info.xml.
        /// </summary>
        private static string ReadRegion(string gamePath)
        {
            try
            {
                var infoPath = Path.Combine(gamePath, "game_info.xml");
                if (!File.Exists(infoPath)) return string.Empty;

                // Only the first id element anywhere in the document is read.
                var id = XDocument.Load(infoPath).Descendants("id").FirstOrDefault()?.Value ?? string.Empty;

                // Example: an id "a.b.c" gives "b"; an id without a dot, a missing file or a parse
                // error gives an empty string rather than null.
                var parts = id.Split('.');
                return parts.Length >= 2 ? parts[1] : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The first client found among the selected folder's ancestors, up to four levels up.
        /// </summary>
        private static string ClientAbove(string path)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(path)) return null;

                // Trailing separators are trimmed first, so "X\client\" still has X as its parent;
                // the chosen folder itself is left to FromFolder.
                var folder = Directory.GetParent(Path.GetFullPath(path.Trim().TrimEnd('\\', '/')));
                // up runs from 0 to 3, so the parent and three more levels are tried, and the loop
                // stops early at the drive root, where Parent is null.
                for (var up = 0; up < 4 && folder != null; folder = folder.Parent, up++)
                {
                    var resolved = NormalizePath(folder.FullName);
                    if (resolved != null) return resolved;
                }
            }
            catch { }
            // Null covers blank input, any exception and a climb that finds no client.
            return null;
        }

        private static string NormalizePath(string path)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(path)) return null;
                // Whitespace and trailing slashes are trimmed, so typed text, registry values and
                // file contents compare equal to detected paths.
                var full = Path.GetFullPath(path.Trim().TrimEnd('\\', '/'));
                // The executable must sit directly in the folder; a folder one level above it
                // gives null, which is why DetectSteam adds subfolders and ClientAbove climbs.
                return File.Exists(Path.Combine(full, "WorldOfTanks.exe")) ? full : null;
            }
            catch { return null; }
        }

        private static IEnumerable<DetectedClient> DetectWgc()
        {
            var results = new List<DetectedClient>();
            try
            {
                var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Each root carries the Source tag its clients receive; IsGameCenterClient treats
                // tags starting with "WGC" as belonging to the launcher.
                var roots = new[]
                {
                    (Path: Path.Combine(commonAppData, "Wargaming.net", "GameCenter", "apps"), Source: "WGC", Enabled: true),
                    (Path: Path.Combine(commonAppData, "360 Wargaming", "GameCenter", "apps"), Source: "WGC360", Enabled: true),
                    (Path: Path.Combine(commonAppData, "Lesta", "GameCenter", "apps"), Source: "LGC", Enabled: false)
                };

                // The third root is flagged disabled, so it is never scanned.
                foreach (var root in roots.Where(r => r.Enabled && Directory.Exists(r.Path)))
                {
                    foreach (var folder in Directory.GetDirectories(root.Path).Where(d =>
                        Path.GetFileName(d).StartsWith("wot.", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Every file in a "wot." folder is read as a possible client path;
                        // unreadable files are dropped by the empty catch, and paths without a
                        // client are dropped by Build returning null and the final filter.
                        foreach (var info in Directory.GetFiles(folder))
                        {
                            try
                            {
                                var data = File.ReadAllText(info).Trim();
                                if (!String.IsNullOrEmpty(data))
                                    results.Add(Build(data, root.Source));
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("WGC detection failed", ex);
            }
            return results.Where(c => c != null);
        }

        private static IEnumerable<DetectedClient> DetectUninstallRegistry()
        {
            var results = new List<DetectedClient>();
            try
            {
                // Both the native and the 32-bit registry views are searched; a view whose key is
                // missing is skipped.
                foreach (var root in new[] {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                })
                {
                    // The using declaration disposes each key at the end of its loop iteration.
                    using var hklm = Registry.LocalMachine.OpenSubKey(root);
                    if (hklm == null) continue;

                    foreach (var name in hklm.GetSubKeyNames())
                    {
                        try
                        {
                            using var sub = hklm.OpenSubKey(name);
                            var displayName = sub?.GetValue("DisplayName") as string;
                            // A subkey that fails to open gives a null displayName and is skipped,
                            // so sub is non-null below; any entry whose name contains the game
                            // title is kept.
                            if (displayName == null || displayName.IndexOf("World of Tanks", StringComparison.OrdinalIgnoreCase) < 0) continue;

                            var loc = sub.GetValue("InstallLocation") as string;
                            // Build discards a location without WorldOfTanks.exe, and the final
                            // Where removes those nulls.
                            if (!String.IsNullOrWhiteSpace(loc))
                                results.Add(Build(loc, "Registry"));
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Uninstall registry detection failed", ex);
            }
            return results.Where(c => c != null);
        }

        /// <summary>
        /// Scans libraryfolders.vdf in the Steam root for the World of Tanks app,
        /// including extra library pools that may live on other drives.
        /// </summary>
        private static IEnumerable<DetectedClient> DetectSteam()
        {
            var results = new List<DetectedClient>();

            try
            {
                var steamRoot = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")
                    ?.GetValue("SteamPath") as string;

                var roots = new List<string>();
                // Steam writes the path with '/' separators.
                if (!string.IsNullOrEmpty(steamRoot)) roots.Add(steamRoot.Replace('/', '\\'));
                roots.AddRange(LinuxSteamRoots());
                // roots is copied before the loop because library paths are appended to it inside,
                // and changing a List while enumerating it throws; libraries found in a vdf are
                // not searched for further vdf files.
                foreach (var root in roots.ToList())
                {
                    var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                    if (!File.Exists(vdf)) continue;
                    
                    // Each "path" value is a library folder; the doubled backslashes of the file
                    // format are collapsed, and Linux paths are mapped through WinePath.
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                        roots.Add(WinePath(m.Groups[1].Value.Replace(@"\\", @"\")));
                }

                if (roots.Count <= 0) return results;

                // Distinct ignores case, so a root listed both in the registry and as a library in
                // its own vdf is searched once.
                foreach (var lib in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Only libraries holding this app manifest are searched, and its installdir
                    // value names the folder under steamapps\common.
                    var manifest = Path.Combine(lib, "steamapps", "appmanifest_1407200.acf");
                    if (!File.Exists(manifest)) continue;

                    var match = Regex.Match(File.ReadAllText(manifest), @"""installdir""\s+""([^""]+)""");
                    if (!match.Success) continue;

                    var baseDir = Path.Combine(lib, "steamapps", "common", match.Groups[1].Value);

                    // The base folder and each of its direct subfolders are candidates, since the
                    // executable may sit one level down; if several hold it, each becomes a
                    // client.
                    var candidates = new List<string> { baseDir };
                    if (Directory.Exists(baseDir))
                        candidates.AddRange(Directory.GetDirectories(baseDir));

                    foreach (var c in candidates)
                    {
                        var built = Build(c, "Steam");
                        if (built != null) results.Add(built);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Steam detection failed", ex);
            }
            return results.Where(c => c != null);
        }

        /// <summary>
        /// A path Steam wrote for its own OS, made readable from a Windows process running under Wine.
        /// </summary>
        /// <remarks>
        /// A Linux path starts with "/", and "/home/x/.steam" is not anywhere a Windows process can open.
        /// Wine maps the whole Linux filesystem at "Z:", so the same directory is "Z:\home\x\.steam".
        /// </remarks>
        private static string WinePath(string path)
        {
            // Anything not starting with "/", including null, empty and drive-letter paths, is
            // returned unchanged; otherwise every "/" becomes "\" behind "Z:".
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/")) return path;

            return "Z:" + path.Replace('/', '\\');
        }

        /// <summary>
        /// Steam roots on a Linux host, seen from inside Wine.
        /// </summary>
        /// <remarks>
        /// The home folders under "Z:" are searched for the native Steam client and the Flatpak one,
        /// and each root holding a steamapps folder is returned as a Wine path.
        /// </remarks>
        private static IEnumerable<string> LinuxSteamRoots()
        {
            var roots = new List<string>();
            // When not under Wine the list is empty, and DetectSteam relies on the registry value
            // alone.
            if (!Diagnostics.EnvironmentInfo.IsWine) return roots;

            try
            {
                var homes = new List<string>();
                foreach (var mounted in new[] { @"Z:\home", @"Z:\root" })
                {
                    if (!Directory.Exists(mounted)) continue;

                    // Z:\root is itself a home folder, while each directory under Z:\home is one
                    // user's home.
                    if (mounted.EndsWith(@"\root")) homes.Add(mounted);
                    else homes.AddRange(Directory.GetDirectories(mounted));
                }

                string[] suffixes =
                {
                    Path.Combine(".steam", "steam"),
                    Path.Combine(".steam", "root"),
                    Path.Combine(".local", "share", "Steam"),
                    Path.Combine(".var", "app", "com.valvesoftware.Steam", "data", "Steam")
                };

                foreach (var home in homes)
                {
                    foreach (var suffix in suffixes)
                    {
                        var root = Path.Combine(home, suffix);
                        if (Directory.Exists(Path.Combine(root, "steamapps"))) roots.Add(root);
                    }
                }

                if (roots.Count > 0)
                    Logger.Info("Linux Steam roots visible through Wine: " + String.Join(", ", roots));
            }
            catch (Exception ex)
            {
                // An error logs and returns the roots found before it.
                Logger.Warn("Cannot look for a Linux Steam install: " + ex.Message);
            }

            return roots;
        }

        private static DetectedClient Build(string path, string source)
        {
            // A blank or invalid path, or one without WorldOfTanks.exe, gives null, which every
            // detector filters out; the version and region are read from the normalized folder.
            var resolved = NormalizePath(path);
            if (resolved == null) return null;
            return new DetectedClient
            {
                Path = resolved,
                Version = ModsVersion(resolved),
                Region = ReadRegion(resolved),
                Source = source
            };
        }
    }
}

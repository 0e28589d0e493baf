/*
 * Finds installed game clients on Windows, controls the game and Game Center processes, and reads
 * version and update state from the files in a client folder. Detect merges three sources into one
 * list keyed by a normalized folder that must contain WorldOfTanks.exe: Game Center app folders,
 * uninstall registry keys and Steam libraries. IsGameCenterClient reruns that full scan on every
 * call, and so do GameCenterUpdateCheck and EnsureGameCenterRunning through it. Process checks
 * combine .NET process listing with kernel32 calls, so ended processes are skipped and same-named
 * executables in other folders are told apart. The only shared mutable state is the static set of
 * logged process ids, which is guarded by a lock.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Calvomex.ModManager.Services
{
    public static class GameClientService
    {
        /// <summary>
        /// Interval between reads of game_info.xml's write time in WaitForGameCenterCheckAsync. A
        /// wait limited to 10 s makes about 40 checks.
        /// </summary>
        private const int GameInfoPollMilliseconds = 250;
        /// <summary>
        /// Win32 access rights passed to OpenProcess. Limited query is all
        /// QueryFullProcessImageName needs, and Synchronize is required before WaitForSingleObject
        /// may wait on the handle.
        /// </summary>
        private const int ProcessQueryLimitedInformation = 4096;
        private const int Synchronize = 1048576;
        /// <summary>
        /// What WaitForSingleObject returns when the handle is signalled. For a process handle,
        /// that means the process has exited.
        /// </summary>
        private const uint WaitObject0 = 0u;
        /// <summary>
        /// Used only to build the appmanifest file name that DetectSteam looks for in each library.
        /// </summary>
        private const string SteamAppId = "1407200";

        /// <summary>
        /// Called here with a zero timeout, so it only tests the handle's state and never blocks.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inheritHandle, int processId);

        /// <summary>
        /// CharSet.Unicode binds the wide-character export to match the StringBuilder buffer. size
        /// goes in as the buffer capacity and comes back as the number of characters written.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, System.Text.StringBuilder name, ref int size);

        /// <summary>
        /// Every handle opened with OpenProcess in this class is released through this in a finally
        /// block.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Starts Game Center when it is not already running and the client is the kind it manages.
        /// Returns true when it started it, so the game can be left to pick up what was just installed.
        /// </summary>
        public static bool EnsureGameCenterRunning(string clientPath)
        {
            try
            {
                // The cheap process-name check runs first, so the full client detection inside
                // IsGameCenterClient is skipped whenever Game Center is already up.
                // StartGameCenter does not look for a running instance itself.
                if (Process.GetProcessesByName("wgc").Length > 0) return false;
                if (!IsGameCenterClient(clientPath)) return false;

                return StartGameCenter();
            }
            catch (Exception ex)
            {
                // Any failure, including one from Detect, is logged and reported as "not started",
                // so callers never see an exception from here.
                Logger.Warn("Could not start Game Center", ex);
                return false;
            }
        }

        /// <summary>
        /// Starts Game Center when it is not running, however the client might have been found.
        /// Returns false when it could not be, because the caller has to say that to the player.
        /// </summary>
        public static bool StartGameCenter()
        {
            try
            {
                // Null means neither the wgc: protocol handler nor the default install location
                // pointed at an existing file.
                var executable = GameCenterExecutable();
                if (executable == null)
                {
                    Logger.Info("Game Center is not running and its executable was not found");
                    return false;
                }

                Logger.Info("Game Center is not running - starting it so the game can pick up the session");
                // Shell execution starts the program as Explorer would, with the window minimized.
                // ShowGameCenter starts the same file without the minimized style.
                Process.Start(new ProcessStartInfo { FileName = executable, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Minimized });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not start Game Center", ex);
                return false;
            }
        }

        /// <summary>
        /// Whether Game Center has checked since it was started, told by game_info.xml being written
        /// after the newest Game Center process started. NotApplicable is the other clients, which
        /// manage their own updates.
        /// </summary>
        public enum UpdateCheck
        {
            /// <summary>
            /// Also returned when nothing can be judged: the client has no game_info.xml, Game
            /// Center has run longer than the start window without writing it, or an error
            /// occurred.
            /// </summary>
            NotApplicable,
            Done,
            /// <summary>
            /// Game Center started less than five minutes ago and has not yet rewritten
            /// game_info.xml. The caller can pass the returned since value to
            /// WaitForGameCenterCheckAsync.
            /// </summary>
            StillStarting,
            /// <summary>
            /// The client belongs to Game Center, but no process named wgc is running.
            /// </summary>
            GameCenterClosed
        }

        // How long after Game Center started its check is still waited for.
        private static readonly TimeSpan GameCenterStartWindow = TimeSpan.FromMinutes(5);

        // Processes already reported as ended, so each is logged only once.
        private static readonly HashSet<int> LoggedEndedProcesses = new HashSet<int>();

        /// <summary>
        /// Names whose write times form the first part of UpdateMark. Distinct, ignoring case,
        /// collapses the repeated entries, leaving paths.xml, version.xml, game_info.xml,
        /// preferences.xml and WorldOfTanks.exe in that order.
        /// </summary>
        private static readonly string[] UpdateMarkFiles = new[]
        {
            "paths.xml", "version.xml", "game_info.xml", "preferences.xml", "version.xml", "WorldOfTanks.exe", "WorldOfTanks.exe"
        }.Where(name => !string.IsNullOrEmpty(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// Example trace: Game Center started at 10:00 and game_info.xml was last written at 9:50.
        /// At 10:03 the result is StillStarting, and at 10:06 it is NotApplicable. If the file is
        /// rewritten at 10:04, the result is Done. since stays MinValue unless a wgc process is
        /// found.
        /// </summary>
        public static UpdateCheck GameCenterUpdateCheck(string clientPath, out DateTime since)
        {
            since = DateTime.MinValue;

            try
            {
                // IsGameCenterClient reruns Detect. A client without game_info.xml never gets a
                // Game Center check.
                if (!IsGameCenterClient(clientPath) || !File.Exists(Path.Combine(clientPath, "game_info.xml")))
                    return UpdateCheck.NotApplicable;

                // Reading StartTime can throw for a process this one may not query. That reaches
                // the catch and gives NotApplicable.
                var running = Process.GetProcessesByName("wgc");
                if (running.Length == 0)
                    return UpdateCheck.GameCenterClosed;

                // The most recently started Game Center process.
                since = running.Max(process => process.StartTime);

                // StartTime and GetLastWriteTime are both local times, so they compare directly.
                if (GameInfoWrittenAfter(clientPath, since))
                    return UpdateCheck.Done;

                // DateTime.Now is local too. Once the window passes without a write, NotApplicable
                // lets the caller go on instead of waiting without end.
                return DateTime.Now - since < GameCenterStartWindow
                    ? UpdateCheck.StillStarting
                    : UpdateCheck.NotApplicable;
            }
            catch (Exception ex)
            {
                Logger.Info("Could not tell when Game Center started: " + ex.Message);
                return UpdateCheck.NotApplicable;
            }
        }

        /// <summary>
        /// The write must be strictly later than since. A missing file or any error gives false, so
        /// WaitForGameCenterCheckAsync keeps polling until its limit.
        /// </summary>
        public static bool GameInfoWrittenAfter(string clientPath, DateTime since)
        {
            try
            {
                var gameInfo = Path.Combine(clientPath, "game_info.xml");
                return File.Exists(gameInfo) && File.GetLastWriteTime(gameInfo) > since;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Waits until game_info.xml has been written after the given time, or until the limit has passed.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> WaitForGameCenterCheckAsync(string clientPath, DateTime since, TimeSpan limit)
        {
            // The file is tested before the limit, so an already written file returns true at
            // once, and a zero limit still gets one look.
            var clock = Stopwatch.StartNew();

            while (!GameInfoWrittenAfter(clientPath, since))
            {
                if (clock.Elapsed >= limit)
                    return false;

                // The limit is checked only between polls, so the wait can run up to one poll
                // interval past it.
                await System.Threading.Tasks.Task.Delay(GameInfoPollMilliseconds);
            }

            return true;
        }

        /// <summary>
        /// Matches the path against a fresh Detect result. Sources WGC and WGC360 both start with
        /// "WGC", so either Game Center folder counts; Registry and Steam entries do not.
        /// </summary>
        private static bool IsGameCenterClient(string clientPath)
        {
            if (string.IsNullOrEmpty(clientPath)) return false;

            try
            {
                // Full path without a trailing separator, so "C:\G\" and "C:\G" compare equal.
                // This is the same form NormalizePath gives Detect's entries.
                var target = Path.GetFullPath(clientPath).TrimEnd(Path.DirectorySeparatorChar);
                foreach (var client in Detect())
                {
                    if (client?.Path == null) continue;
                    var candidate = Path.GetFullPath(client.Path).TrimEnd(Path.DirectorySeparatorChar);
                    if (candidate.Equals(target, StringComparison.OrdinalIgnoreCase))
                        return (client.Source ?? string.Empty).StartsWith("WGC", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                // A detection error leaves the answer false, so the client is treated as not
                // managed by Game Center.
                Logger.Warn("Could not tell whether the client belongs to Game Center: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// The realm of the Game Center app whose install folder is the client path, upper-cased,
        /// or null when no Game Center app points at it.
        /// </summary>
        public static string GameCenterRealm(string clientPath)
        {
            if (string.IsNullOrEmpty(clientPath)) return null;

            try
            {
                var target = Path.GetFullPath(clientPath).TrimEnd(Path.DirectorySeparatorChar);
                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Both Game Center data folders are searched in this order, and the first app
                // pointing at the client wins.
                var roots = new[]
                {
                    Path.Combine(programData, "Wargaming.net", "GameCenter", "apps"),
                    Path.Combine(programData, "360 Wargaming", "GameCenter", "apps")
                };

                foreach (var root in roots)
                {
                    if (!Directory.Exists(root)) continue;

                    // Only app folders whose names start with "wot." are read. Each file in them
                    // is taken to hold an install path as plain text.
                    foreach (var app in Directory.GetDirectories(root).Where(d => Path.GetFileName(d).StartsWith("wot.", StringComparison.OrdinalIgnoreCase)))
                    {
                        foreach (var file in Directory.GetFiles(app))
                        {
                            string location;
                            // An unreadable file is skipped. A path that Path.GetFullPath rejects,
                            // however, throws to the outer catch and ends the whole search with
                            // null.
                            try { location = File.ReadAllText(file).Trim(); } catch { continue; }
                            if (string.IsNullOrEmpty(location)) continue;

                            var folder = Path.GetFullPath(location).TrimEnd(Path.DirectorySeparatorChar);
                            if (!folder.Equals(target, StringComparison.OrdinalIgnoreCase)) continue;

                            // The realm is the second dot-separated part of the app folder name,
                            // so a folder named wot.ab.cd gives "AB". A name without a non-empty
                            // second part is passed over and the search continues.
                            var parts = Path.GetFileName(app).Split('.');
                            if (parts.Length >= 2 && parts[1].Length > 0)
                                return parts[1].ToUpperInvariant();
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

        /// <summary>
        /// The client selected in Game Center's preferences, or null.
        /// </summary>
        public static string GameCenterSelectedClient()
        {
            try
            {
                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Folders are tried in this order, and a missing preferences.xml moves on. A file
                // that fails to parse ends the search through the catch, even if the other folder
                // could answer.
                foreach (var grid in new[] { "Wargaming.net", "360 Wargaming" })
                {
                    var preferences = Path.Combine(programData, grid, "GameCenter", "preferences.xml");
                    if (!File.Exists(preferences)) continue;

                    // Takes every WOT element under any selectedGames element and returns the
                    // first non-blank text, trimmed.
                    var selected = XDocument.Load(preferences).Descendants("selectedGames").Elements("WOT")
                                            .Select(node => node.Value.Trim())
                                            .FirstOrDefault(value => !string.IsNullOrEmpty(value));
                    if (!string.IsNullOrEmpty(selected)) return selected;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not read the Game Center selection: " + ex.Message);
            }

            return null;
        }

        private static string GameCenterExecutable()
        {
            try
            {
                // The default value of the wgc protocol's open command names the program Windows
                // runs for that protocol.
                using (var key = Registry.ClassesRoot.OpenSubKey(@"wgc\shell\open\command"))
                {
                    var value = key?.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        // A double-quoted path is taken whole, so its spaces survive. With C:\A
                        // B\wgc.exe in quotes followed by %1, the result is C:\A B\wgc.exe. An
                        // unquoted value is cut at its first space.
                        var quoted = Regex.Match(value, "\"([^\"]+)\"");
                        var executable = quoted.Success ? quoted.Groups[1].Value : value.Split(' ')[0];
                        if (File.Exists(executable)) return executable;
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry failure is only logged, and the fixed install location below is still
                // tried.
                Logger.Warn("Reading the wgc: protocol failed: " + ex.Message);
            }

            // Only the Wargaming.net folder is tried here, not 360 Wargaming. Null means Game
            // Center cannot be started.
            var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                        "Wargaming.net", "GameCenter", "wgc.exe");
            return File.Exists(fallback) ? fallback : null;
        }

        public static bool IsClientRunning(string clientPath)
        {
            // GetProcessesByName takes the name without ".exe", so this lists every WorldOfTanks
            // process from any folder. BelongsToClient then narrows the list.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("WorldOfTanks.exe")))
            {
                // Each listed Process is disposed after its check, even when the loop returns
                // early.
                using (process)
                {
                    if (BelongsToClient(process, clientPath)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An ended process never matches. A live one matches when its image lies inside clientPath
        /// or when its image path cannot be read. The appended backslash keeps C:\Game from
        /// matching C:\Game2\WorldOfTanks.exe.
        /// </summary>
        private static bool BelongsToClient(Process process, string clientPath)
        {
            if (HasEnded(process)) return false;

            var path = ProcessImagePath(process);
            return path == null || path.StartsWith(clientPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the process has already ended but is still listed because something holds a handle to it.
        /// If the handle cannot be opened or waited on, the process is treated as running.
        /// </summary>
        private static bool HasEnded(Process process)
        {
            var handle = IntPtr.Zero;
            try
            {
                handle = OpenProcess(ProcessQueryLimitedInformation | Synchronize, false, process.Id);
                // A zero-time wait returns WaitObject0 only for an exited process. A failed open,
                // a timeout or a failed wait all count as running, so a process that cannot be
                // inspected is never skipped.
                if (handle == IntPtr.Zero || WaitForSingleObject(handle, 0) != WaitObject0) return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (handle != IntPtr.Zero) CloseHandle(handle);
            }

            // Asked on every check, so each ended process is logged only once.
            lock (LoggedEndedProcesses)
            {
                // The lock serializes use of the shared set. Add returns false for an id already
                // logged, so a reused id whose later process also ends is not logged again.
                if (LoggedEndedProcesses.Add(process.Id))
                    Logger.Info("Skipped a game process that has already ended (PID " + process.Id + ")");
            }
            return true;
        }

        /// <summary>
        /// The executable a process is running, so it can be told apart from another one with the same name.
        /// When it cannot be read, null is returned and the process is trusted to belong to the client.
        /// </summary>
        private static string ProcessImagePath(Process process)
        {
            var handle = IntPtr.Zero;
            try
            {
                // Limited query rights are all QueryFullProcessImageName needs. They are granted
                // more often than full query rights.
                handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
                if (handle != IntPtr.Zero)
                {
                    // 32768 characters cover the longest extended-length path Windows allows.
                    // length goes in as that capacity and comes back as the count written, without
                    // the terminator.
                    var path = new System.Text.StringBuilder(32768);
                    var length = path.Capacity;
                    // Flags 0 asks for the Win32 path form, which compares with clientPath in
                    // BelongsToClient.
                    if (QueryFullProcessImageName(handle, 0, path, ref length) && length > 0)
                        return path.ToString(0, length);
                }
            }
            catch (Exception)
            {
                // fall through to the main module
            }
            finally
            {
                if (handle != IntPtr.Zero) CloseHandle(handle);
            }

            try
            {
                // Used when the kernel32 query gave nothing. MainModule throws when the process's
                // modules cannot be read, for example from a 32-bit process looking at a 64-bit
                // one, and then null is returned.
                return process.MainModule?.FileName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each process is first asked to close its main window, and killed only if it has not
        /// exited within 8 s, so one can take about 13 s. A failure is logged, and the caller moves
        /// on to the next process.
        /// </summary>
        internal static void CloseOrKill(Process process, string what)
        {
            try
            {
                // CloseMainWindow only posts a close request, and it does nothing for a process
                // without a main window. The timed wait then decides what happens next.
                process.CloseMainWindow();
                if (!process.WaitForExit(8000))
                {
                    // Kill is reached only after 8 s without exit. The result of the following
                    // wait is not used here; CloseClient checks afterwards. An exception from any
                    // step is logged by the catch.
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to close " + what, ex);
            }
        }

        public static bool CloseClient(string clientPath)
        {
            // Only processes that BelongsToClient accepts are closed, one after another, so
            // several instances can take about 13 s each.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("WorldOfTanks.exe")))
            {
                using (process)
                {
                    if (!BelongsToClient(process, clientPath)) continue;

                    CloseOrKill(process, "the game client");
                }
            }
            // A fresh listing shows processes that survived both the close and the kill. A process
            // whose path cannot be read still counts as the client's.
            var closed = !IsClientRunning(clientPath);
            Logger.Info(closed ? "Game client closed for install" : "Game client is STILL running");
            return closed;
        }

        // Common test, public test and supertest clients, told by the realm part of the id in game_info.xml.
        public static bool IsTestClient(string clientPath)
        {
            try
            {
                var gameInfo = Path.Combine(clientPath, "game_info.xml");
                if (!File.Exists(gameInfo)) return false;

                // Only the first id element anywhere in game_info.xml is read. For x.CT.y the
                // second part is CT, so it is a test client. x.ST2.y matches through StartsWith,
                // while x.AB.y does not.
                var id = XDocument.Load(gameInfo).Descendants("id").FirstOrDefault()?.Value ?? string.Empty;
                var parts = id.Split('.');
                // An id without a dot, or a missing id element, means not a test client.
                if (parts.Length < 2) return false;

                return parts[1].Equals("CT", StringComparison.OrdinalIgnoreCase) ||
                       parts[1].Equals("PT", StringComparison.OrdinalIgnoreCase) ||
                       parts[1].StartsWith("ST", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // An unreadable or malformed file counts as not a test client, so the client stays
                // listed.
                return false;
            }
        }

        /// <summary>
        /// Each source builds its entries through Build, so every entry here already holds the
        /// executable, a mods version and a region. Detect only decides which ones to keep.
        /// </summary>
        public static List<DetectedClient> Detect()
        {
            var found = new List<DetectedClient>();
            var replacedByWgc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Source order sets priority. A folder listed by Game Center keeps its WGC or WGC360
            // label even when the registry or Steam also report it.
            foreach (var client in DetectWgc().Concat(DetectUninstallRegistry()).Concat(DetectSteam()))
            {
                // Produces the same key form as Build. A null drops the entry.
                var normalized = NormalizePath(client.Path);
                if (normalized == null) continue;

                // A folder found twice is kept once; when Steam also reports it,
                // an uninstall-registry entry for it is relabelled as Steam.
                if (!replacedByWgc.Add(normalized))
                {
                    if (client.Source == "Steam")
                    {
                        // Only entries in found can be relabelled. A folder first seen as a test
                        // client was never added, so previous is null for it.
                        var previous = found.FirstOrDefault(found_ => string.Equals(found_.Path, normalized, StringComparison.OrdinalIgnoreCase));
                        if (previous != null && previous.Source == "Registry") previous.Source = "Steam";
                    }
                    continue;
                }

                client.Path = normalized;
                // Test clients are dropped after their folder has entered the set, so the same
                // folder from a later source is dropped as well.
                if (IsTestClient(normalized))
                {
                    Logger.Info("Test client left off the list: " + normalized);
                    continue;
                }
                found.Add(client);
            }

            Logger.Info($"Client detection finished: {found.Count} client(s) found");
            return found;
        }

        /// <summary>
        /// The client a report should name: the detected one started most recently.
        /// </summary>
        public static DetectedClient FoundForReport()
        {
            // Runs a full Detect. OrderByDescending is stable, so clients with equal times, such
            // as several without game.log, stay in detection order. An empty list gives null.
            return Detect().OrderByDescending(client => LastStarted(client.Path)).FirstOrDefault();
        }

        /// <summary>
        /// When the client was last started, by the write time of the log it keeps while it runs.
        /// </summary>
        private static DateTime LastStarted(string clientPath)
        {
            // For a missing game.log, GetLastWriteTimeUtc returns a fixed earliest time instead of
            // throwing, so such clients sort last.
            try { return File.GetLastWriteTimeUtc(Path.Combine(clientPath, "game.log")); }
            catch { return DateTime.MinValue; }
        }

        public static DetectedClient FromFolder(string path)
        {
            // Null when the chosen folder has no WorldOfTanks.exe.
            var normalized = NormalizePath(path);

            // The chosen folder itself when it names a game version, otherwise a client folder above it.
            var found = normalized != null && NamesGameVersion(normalized) ? normalized : ClientAbove(path) ?? normalized;
            // Example: choosing C:\G\res_mods\1.2 gives no normalized path, so ClientAbove checks
            // res_mods and then C:\G. C:\G is returned when it holds the executable and a version.
            // A folder with the executable but no version is used as it is.
            if (found == null) return null;

            // Unlike the detected clients, a chosen folder is not checked for being a test client.
            return new DetectedClient
            {
                Path = found,
                Version = ModsVersion(found),
                Region = ReadRegion(found),
                Source = "Manual"
            };
        }

        public static string ModsVersion(string gamePath)
        {
            try
            {
                // Whatever DetectVersionFolder throws becomes "?", which NamesGameVersion reads as
                // no version.
                return InstallService.DetectVersionFolder(gamePath);
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// A fingerprint of the game's version files and bin folders, so an update of the game is noticed
        /// rather than the folder being read only once when it was chosen.
        /// </summary>
        public static string UpdateMark(string gamePath)
        {
            if (string.IsNullOrEmpty(gamePath)) return null;

            try
            {
                var mark = new System.Text.StringBuilder();
                // A missing file does not throw here, because GetLastWriteTimeUtc returns a fixed
                // earliest time. A file appearing or vanishing therefore changes the mark just as
                // a rewrite does.
                foreach (var name in UpdateMarkFiles)
                    mark.Append(File.GetLastWriteTimeUtc(Path.Combine(gamePath, name)).Ticks).Append(';');

                // The names of the version folders, not only their count.
                var bin = Path.Combine(gamePath, "bin");
                // Folder names follow the five tick values, giving a string like
                // "t1;t2;t3;t4;t5;1.2.3;1.2.4;". A missing bin folder leaves only the ticks, and
                // folder order is whatever GetDirectories returns.
                if (Directory.Exists(bin))
                    foreach (var directory in Directory.GetDirectories(bin))
                        mark.Append(Path.GetFileName(directory)).Append(';');

                return mark.ToString();
            }
            catch
            {
                // Any error gives null, as an empty path does, so null means unknown rather than
                // unchanged.
                return null;
            }
        }

        public static string ReadVersion(string gamePath)
        {
            try
            {
                var file = Path.Combine(gamePath, "version.xml");
                if (File.Exists(file))
                {
                    // The first three- or four-part number anywhere in version.xml is taken, so
                    // "v.1.2.3.4 #56" gives 1.2.3.4. If version.xml exists without such a number,
                    // "?" is returned and paths.xml is not tried.
                    var match = Regex.Match(File.ReadAllText(file), @"\d+\.\d+\.\d+(\.\d+)?");
                    return match.Success ? match.Value : "?";
                }

                // Without version.xml the version is taken from the res_mods path in paths.xml.
                foreach (var name in new[] { "version.xml", "paths.xml" }.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var candidate = Path.Combine(gamePath, name);
                    if (!File.Exists(candidate)) continue;

                    var version = ReadVersionFromPaths(candidate);
                    if (version != null) return version;
                }

                // "?" is the value NamesGameVersion treats as no version.
                return "?";
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// The client version declared by paths.xml: the name of the folder that holds res_mods.
        /// </summary>
        private static string ReadVersionFromPaths(string pathsFile)
        {
            try
            {
                // Only the first line that mentions res_mods and holds a <Path> element decides.
                // Its last folder must be two to four numeric parts:
                // "<Path>./res_mods/1.2.3</Path>" gives 1.2.3, while "<Path>./res_mods</Path>"
                // gives null without reading further lines.
                foreach (var line in File.ReadAllLines(pathsFile))
                {
                    if (line.IndexOf("res_mods", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var match = Regex.Match(line, @"<Path>(.*?)</Path>", RegexOptions.IgnoreCase);
                    if (!match.Success) continue;

                    // Trailing separators are cut first, so "res_mods/1.2.3/" still ends in the
                    // version.
                    var path = match.Groups[1].Value.Trim().TrimEnd('/', '\\');
                    var separator = path.LastIndexOfAny(new[] { '/', '\\' });
                    if (separator >= 0) path = path.Substring(separator + 1);

                    return Regex.IsMatch(path, @"^\d+(\.\d+){1,3}$") ? path : null;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to read the version from " + pathsFile, ex);
            }

            return null;
        }

        /// <summary>
        /// The mods-folder version a client's own metadata declares. None of them declare one at present.
        /// </summary>
        public static string DeclaredModsVersion(string gamePath)
        {
            return null;
        }

        /// <summary>
        /// The first four parts of the five-part product version the game executable is built with,
        /// or null when it has no such version.
        /// </summary>
        private static string VersionFromClientExe(string gamePath)
        {
            try
            {
                var exe = Path.Combine(gamePath, "WorldOfTanks.exe");
                if (!File.Exists(exe)) return null;

                var product = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
                if (string.IsNullOrWhiteSpace(product)) return null;

                var parts = product.Replace(',', '.').Replace(" ", string.Empty).Split('.');
                if (parts.Length != 5) return null;

                var version = string.Join(".", parts, 0, 4);
                return Regex.IsMatch(version, @"^\d+(\.\d+){3}$") ? version : null;
            }
            catch (Exception ex)
            {
                Logger.Warn("Cannot read the version of the client executable in " + gamePath + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 1.43.0.1.289546 --&gt; 1.43.0.1 - the version without its build number.
        /// </summary>
        private static string WithoutBuild(string version)
        {
            var parts = version.Split('.');
            // Versions with fewer than five parts, such as 1.2.3, are returned as given. Longer
            // ones keep only their first four parts.
            return parts.Length >= 5 ? string.Join(".", parts, 0, 4) : version;
        }

        /// <summary>
        /// Whether Game Center has an update waiting for the client at this path, as "installed -> available",
        /// read from game_info.xml; null when there is none.
        /// </summary>
        public static string PendingClientUpdate(string gamePath)
        {
            if (string.IsNullOrEmpty(gamePath)) return null;

            try
            {
                var gameInfo = Path.Combine(gamePath, "game_info.xml");
                if (!File.Exists(gameInfo)) return null;

                // Takes the first version element anywhere whose name attribute is "client" in any
                // case. Missing attributes are read as empty.
                var client = XDocument.Load(gameInfo).Descendants("version").FirstOrDefault(node =>
                    string.Equals((string)node.Attribute("name"), "client", StringComparison.OrdinalIgnoreCase));
                if (client == null) return null;

                var installed = ((string)client.Attribute("installed") ?? string.Empty).Trim();
                var available = ((string)client.Attribute("available") ?? string.Empty).Trim();

                // Both sides must be present, so a client node with only an installed attribute
                // gives null.
                if (installed.Length == 0 || available.Length == 0) return null;
                if (string.Equals(installed, available, StringComparison.OrdinalIgnoreCase)) return null;

                Logger.Info($"Game Center has an update waiting for {gamePath}: client {installed} -> {available}");

                // Shown without the build numbers.
                return $"{WithoutBuild(installed)} -> {WithoutBuild(available)}";
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not read the update state from game_info.xml in " + gamePath + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Opens Game Center at the player's request. Returns false when its executable was not found
        /// or it could not be started.
        /// </summary>
        public static bool ShowGameCenter()
        {
            try
            {
                // Same lookup as StartGameCenter, but the window opens normally. No running
                // instance is looked for first.
                var executable = GameCenterExecutable();
                if (executable == null)
                {
                    Logger.Info("Game Center was asked for but its executable was not found");
                    return false;
                }

                Logger.Info("Opening Game Center at the player's request: " + executable);
                Process.Start(new ProcessStartInfo { FileName = executable, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not open Game Center", ex);
                return false;
            }
        }

        private static string ReadRegion(string gamePath)
        {
            try
            {
                var gameInfo = Path.Combine(gamePath, "game_info.xml");
                if (!File.Exists(gameInfo)) return string.Empty;

                // Uses the same id rule as IsTestClient. The second dot part is returned as
                // written, not upper-cased as in GameCenterRealm, and an empty string stands for
                // no region.
                var id = XDocument.Load(gameInfo).Descendants("id").FirstOrDefault()?.Value ?? string.Empty;
                var parts = id.Split('.');
                return parts.Length >= 2 ? parts[1] : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Walks up to four folders above the given path for a client folder that names a game version.
        private static string ClientAbove(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return null;

                // The walk starts at the parent, so the given folder itself is not tested. Levels
                // 0 to 3 cover the parent up to the fourth ancestor, and the walk stops early at a
                // drive root.
                var directory = Directory.GetParent(Path.GetFullPath(path.Trim().TrimEnd('\\', '/')));
                for (int level = 0; level < 4 && directory != null; directory = directory.Parent, level++)
                {
                    var normalized = NormalizePath(directory.FullName);
                    if (normalized != null && NamesGameVersion(normalized))
                        return normalized;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Whether the folder names a game version at all: by its bin folder or by version.xml,
        /// depending on how the client keeps its version.
        /// </summary>
        private static bool NamesGameVersion(string path)
        {
            // Brand.VersionIsBinFolder picks the test: ModsVersion for the bin-folder version, or
            // ReadVersion for version.xml and paths.xml. Any answer other than "?" counts.
            return (Brand.VersionIsBinFolder ? ModsVersion(path) : ReadVersion(path)) != "?";
        }

        private static string NormalizePath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return null;
                // Trailing separators are cut before GetFullPath, so "C:\G\" and "C:\G" give the
                // same key. A folder without WorldOfTanks.exe gives null, so every detected or
                // chosen path holds the executable.
                var full = Path.GetFullPath(path.Trim().TrimEnd('\\', '/'));
                return File.Exists(Path.Combine(full, "WorldOfTanks.exe")) ? full : null;
            }
            catch
            {
                // Invalid path characters and other path errors give null too, which callers treat
                // as no client.
                return null;
            }
        }

        private static IEnumerable<DetectedClient> DetectWgc()
        {
            var list = new List<DetectedClient>();
            try
            {
                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                // The Lesta Game Center folder is listed but not scanned.
                var roots = new[]
                {
                    new { Root = Path.Combine(programData, "Wargaming.net", "GameCenter", "apps"), Source = "WGC", Enabled = true },
                    new { Root = Path.Combine(programData, "360 Wargaming", "GameCenter", "apps"), Source = "WGC360", Enabled = true },
                    new { Root = Path.Combine(programData, "Lesta", "GameCenter", "apps"), Source = "LGC", Enabled = false }
                };

                // Disabled roots are filtered out before their folder is even looked for.
                foreach (var source in roots.Where(r => r.Enabled && Directory.Exists(r.Root)))
                {
                    foreach (var app in Directory.GetDirectories(source.Root).Where(d => Path.GetFileName(d).StartsWith("wot.", StringComparison.OrdinalIgnoreCase)))
                    {
                        foreach (var file in Directory.GetFiles(app))
                        {
                            try
                            {
                                // Each file's trimmed text is taken as an install folder, and
                                // Build drops folders without the executable. A failure on one
                                // file is swallowed, so the other files are still read.
                                var content = File.ReadAllText(file).Trim();
                                if (string.IsNullOrEmpty(content)) continue;
                                list.Add(Build(content, source.Source));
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
            // The Where removes the nulls Build returns. Duplicates stay for Detect to collapse.
            return list.Where(c => c != null);
        }

        private static IEnumerable<DetectedClient> DetectUninstallRegistry()
        {
            var list = new List<DetectedClient>();
            try
            {
                // The 64-bit, 32-bit and per-user uninstall lists are all read in this order. A
                // missing key is skipped.
                foreach (var hive in new[]
                {
                    new { Hive = Registry.LocalMachine, Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" },
                    new { Hive = Registry.LocalMachine, Path = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" },
                    new { Hive = Registry.CurrentUser, Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" }
                })
                {
                    using (var root = hive.Hive.OpenSubKey(hive.Path))
                    {
                        if (root == null) continue;
                        foreach (var name in root.GetSubKeyNames())
                        {
                            try
                            {
                                using (var sub = root.OpenSubKey(name))
                                {
                                    var display = sub?.GetValue("DisplayName") as string;
                                    // Underscores are read as spaces and case is ignored, so
                                    // "World_of_Tanks" matches as well.
                                    if (display == null || display.Replace('_', ' ').IndexOf("World of Tanks", StringComparison.OrdinalIgnoreCase) < 0) continue;

                                    var location = sub.GetValue("InstallLocation") as string;
                                    if (string.IsNullOrWhiteSpace(location)) continue;
                                    // Each matching entry with an install folder is built. A
                                    // subkey that fails is skipped on its own.
                                    list.Add(Build(location, "Registry"));
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Uninstall registry detection failed", ex);
            }
            return list.Where(c => c != null);
        }

        private static IEnumerable<DetectedClient> DetectSteam()
        {
            var list = new List<DetectedClient>();
            if (string.IsNullOrEmpty(SteamAppId)) return list;
            try
            {
                // Forward slashes in SteamPath are turned into backslashes before the path is
                // combined.
                var steamPath = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath") as string;
                var libraries = new List<string>();
                if (!string.IsNullOrEmpty(steamPath)) libraries.Add(steamPath.Replace('/', '\\'));

                // Under Wine, Steam installs of the Linux host are reached through the Z: drive.
                libraries.AddRange(LinuxSteamRoots());

                // ToList takes a snapshot because libraries grows inside the loop. Libraries found
                // in a libraryfolders.vdf are not themselves searched for another vdf.
                foreach (var library in libraries.ToList())
                {
                    var vdf = Path.Combine(library, "steamapps", "libraryfolders.vdf");
                    if (!File.Exists(vdf)) continue;
                    var content = File.ReadAllText(vdf);
                    // Every "path" value in the vdf text is taken. Its doubled backslashes become
                    // single, and a Linux path becomes a Z: path through WinePath.
                    foreach (Match match in Regex.Matches(content, @"""path""\s+""([^""]+)"""))
                        libraries.Add(WinePath(match.Groups[1].Value.Replace("\\\\", "\\")));
                }

                if (libraries.Count == 0) return list;

                // Distinct ignores case only. A library reported by both the registry and its own
                // vdf is merged only when the two strings otherwise match exactly.
                foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var manifest = Path.Combine(library, "steamapps", "appmanifest_" + SteamAppId + ".acf");
                    if (!File.Exists(manifest)) continue;
                    var content = File.ReadAllText(manifest);
                    // installdir names the game's folder under steamapps\common.
                    var installDir = Regex.Match(content, @"""installdir""\s+""([^""]+)""");
                    if (!installDir.Success) continue;

                    var root = Path.Combine(library, "steamapps", "common", installDir.Groups[1].Value);
                    // The install folder and the folders directly inside it are checked for a client.
                    var candidates = new List<string> { root };
                    // Example: library D:\S with installdir G gives D:\S\steamapps\common\G and
                    // each folder directly inside it. Build keeps only those holding the
                    // executable.
                    if (Directory.Exists(root)) candidates.AddRange(Directory.GetDirectories(root));

                    foreach (var candidate in candidates)
                    {
                        var client = Build(candidate, "Steam");
                        if (client != null) list.Add(client);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Steam detection failed", ex);
            }
            return list.Where(c => c != null);
        }

        /// <summary>
        /// The Windows path of a Linux one - under Wine the Linux root is the Z: drive.
        /// </summary>
        private static string WinePath(string path)
        {
            // Only absolute Linux paths change, so "/mnt/g" becomes "Z:\mnt\g". Windows paths and
            // empty strings pass through unchanged.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/")) return path;
            return "Z:" + path.Replace('/', '\\');
        }

        private static IEnumerable<string> LinuxSteamRoots()
        {
            var roots = new List<string>();
            // Outside Wine nothing is searched and the list stays empty.
            if (!Diagnostics.EnvironmentInfo.IsWine) return roots;

            try
            {
                var accounts = new List<string>();
                foreach (var home in new[] { @"Z:\home", @"Z:\root" })
                {
                    if (!Directory.Exists(home)) continue;
                    // Z:\root is itself an account home, while each folder under Z:\home counts as
                    // one account.
                    if (home.EndsWith(@"\root")) accounts.Add(home);
                    else accounts.AddRange(Directory.GetDirectories(home));
                }

                var layouts = new[]
                {
                    @".steam\steam",
                    @".steam\root",
                    @".local\share\Steam",
                    @".var\app\com.valvesoftware.Steam\data\Steam" // the Flatpak install
                };

                foreach (var account in accounts)
                {
                    foreach (var layout in layouts)
                    {
                        var root = Path.Combine(account, layout);
                        // A layout counts only when it has a steamapps folder, which DetectSteam
                        // reads next. Several layouts of one account may each be added.
                        if (Directory.Exists(Path.Combine(root, "steamapps"))) roots.Add(root);
                    }
                }

                if (roots.Count > 0)
                    Logger.Info("Linux Steam roots visible through Wine: " + string.Join(", ", roots));
            }
            catch (Exception ex)
            {
                Logger.Warn("Cannot look for a Linux Steam install: " + ex.Message);
            }

            return roots;
        }

        /// <summary>
        /// Shared by the three detectors. It returns null when the folder lacks the executable;
        /// otherwise version and region are read immediately, so they reflect the moment of
        /// detection. Source is the label passed in by the caller.
        /// </summary>
        private static DetectedClient Build(string path, string source)
        {
            var normalized = NormalizePath(path);
            if (normalized == null) return null;
            return new DetectedClient
            {
                Path = normalized,
                Version = ModsVersion(normalized),
                Region = ReadRegion(normalized),
                Source = source
            };
        }
    }
}

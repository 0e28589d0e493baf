using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Calvomex.ModManager.Services
{
    /// <summary>Mod programs (executables a mod installed) that are running, so they can be closed for an update and started again.</summary>
    public static class RunningApps
    {
        public class RunningApp
        {
            public string ModId { get; set; }
            public string Name { get; set; }
            public string ExePath { get; set; }
            /// <summary>The mod is being removed, not updated.</summary>
            public bool Removing { get; set; }
        }

        // Name -> executables found running under that name, for StartAgain.
        private static readonly Dictionary<string, List<string>> Found = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The apps of the list that are running now, told by the full path of their executable.</summary>
        public static List<RunningApp> Find(List<RunningApp> apps)
        {
            var running = apps.Where(IsRunning).ToList();
            lock (Found)
                foreach (var app in running)
                {
                    if (!Found.TryGetValue(app.Name, out var paths)) Found[app.Name] = paths = new List<string>();
                    if (!paths.Contains(app.ExePath, StringComparer.OrdinalIgnoreCase)) paths.Add(app.ExePath);
                }
            return running;
        }

        /// <summary>Starts again the program(s) Find saw running under this name; a name Find never saw is taken as the executable path.</summary>
        public static void StartAgain(string name)
        {
            List<string> paths;
            lock (Found)
                if (Found.TryGetValue(name, out paths)) Found.Remove(name);
                else paths = new List<string> { name };
            foreach (var path in paths.Select(Plain))
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    Process.Start(new ProcessStartInfo { FileName = path, WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true });
                }
                catch (Exception)
                {
                    // A program that does not start again is left for the user to start.
                }
            }
        }

        /// <summary>Closes the app's running copies: each is asked to close and killed when it has not exited within 8 s. True when none is left.</summary>
        public static bool Close(RunningApp app)
        {
            foreach (var process in Copies(app))
                using (process)
                    GameClientService.CloseOrKill(process, app.Name);
            return !IsRunning(app);
        }

        private static bool IsRunning(RunningApp app)
        {
            var copies = Copies(app);
            foreach (var process in copies) process.Dispose();
            return copies.Count > 0;
        }

        private static List<Process> Copies(RunningApp app)
        {
            var wanted = Plain(app.ExePath);
            var copies = new List<Process>();
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(wanted)))
            {
                string path;
                try { path = process.MainModule?.FileName; }
                catch (Exception) { path = null; }
                // A path that cannot be read (another bitness, no access) counts as this program, as for the game client.
                if (path == null || string.Equals(Path.GetFullPath(path), Path.GetFullPath(wanted), StringComparison.OrdinalIgnoreCase))
                    copies.Add(process);
                else process.Dispose();
            }
            return copies;
        }

        private static string Plain(string path) => path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path.Substring(4) : path;
    }
}

using Microsoft.Win32;
using Calvomex.ModManager.Services.Catalog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Whether a fonts-pack font is present, and putting one in.
    ///
    /// Detection is by the name Windows registers a font under - the face name plus a "(TrueType)" or
    /// "(OpenType)" type suffix. The file in a fonts folder is the second signal, covering a
    /// font that is on disk but not registered.
    /// </summary>
    public static class FontService
    {
        /// <summary>
        /// Windows keeps the font list here for both hives; the machine-wide and the per-user list
        /// share this subkey path.
        /// </summary>
        private const string FontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

        /// <summary>
        /// Every extension a font ships under. Anything else in a catalog is refused rather than
        /// copied: the names come from a remote file and this service writes into a folder the game
        /// and every other program read fonts from.
        /// </summary>
        private static readonly HashSet<string> FontExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".ttf", ".otf", ".ttc" };

        /// <summary>
        /// Strips one trailing parenthesised group and the spaces around it, e.g. "Arial Bold
        /// (TrueType)" becomes "Arial Bold". Nested parentheses are not matched.
        /// </summary>
        private static readonly Regex TypeSuffix = new Regex(@"\s*\([^()]*\)\s*$", RegexOptions.Compiled);

        /// <summary>HWND_BROADCAST: every top-level window.</summary>
        private static readonly IntPtr Broadcast = new IntPtr(0xFFFF);

        /// <summary>WM_FONTCHANGE, posted to every existing window.</summary>
        private const int WmFontChange = 0x001D;

        // gdi32 takes a UTF-16 string here; default marshalling is ANSI, which would
        // mangle a path outside the system code page.

        /// <summary>Makes the running session load a font file just put in <paramref name="fileName"/>.</summary>
        /// <returns>How many fonts came from <paramref name="fileName"/>; zero is a failure.</returns>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int AddFontResource(string fileName);

        /// <summary>Sends a message without waiting for the receiving windows.</summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SendNotifyMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>Where the fonts of all users are kept.</summary>
        public static string SystemFontsDirectory =>
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        /// <summary>Where one user's own fonts are kept. Present on Windows 10 1803 and later.</summary>
        public static string UserFontsDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts");

        /// <summary><see cref="RegistryView.Default"/> on a 32-bit system, the 64-bit view on a 64-bit one.</summary>
        private static RegistryView View =>
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;

        // --- which fonts the app installs

        /// <summary>
        /// Whether an entry is one the app knows how to install, regardless of whether it is
        /// present: a name and a file this service would place in a fonts folder.
        /// </summary>
        public static bool IsUsable(CatalogFont font) =>
            font != null && SafeFileName(font.InstallAs) != null && SafeFaceName(font.Name) != null;

        // --- what is already there

        /// <summary>
        /// The names under which this machine's fonts are registered, with the type suffix stripped.
        /// Read once for the whole pack and passed to <see cref="IsPresent"/>.
        /// </summary>
        public static HashSet<string> RegisteredNames()
        {
            // Case-insensitive, so a face registered as "ARIAL" still matches a catalog name
            // "Arial".
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The machine hive first, then the user's own; a face registered in either counts as
            // present.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, View);
                    using var fonts = baseKey.OpenSubKey(FontsKey);
                    // A hive without a font key adds nothing and is not an error.
                    if (fonts == null) continue;

                    foreach (var label in fonts.GetValueNames())
                    {
                        // An entry can name several faces, joined by " & ".
                        foreach (var face in TypeSuffix.Replace(label, string.Empty)
                            .Split(new[] { " & " }, StringSplitOptions.RemoveEmptyEntries))
                            names.Add(face.Trim());
                    }
                }
                catch (Exception e)
                {
                    // A locked-down profile can refuse one hive; the other still answers.
                    Logger.Warn($"Could not read the font list of {hive}: {e.Message}");
                }
            }
            return names;
        }

        /// <summary>
        /// Whether a pack font is present. <paramref name="registeredNames"/> comes from
        /// <see cref="RegisteredNames"/>: it is read once, not per row.
        /// </summary>
        public static bool IsPresent(CatalogFont font, ISet<string> registeredNames)
        {
            // A null font or name yields null here, so a bad row reads as absent rather than
            // throwing.
            var face = SafeFaceName(font?.Name);
            if (face != null && registeredNames != null && registeredNames.Contains(face)) return true;

            // On disk without being registered.
            var name = SafeFileName(font?.InstallAs);
            // Only the file name is checked, not its contents, so any file under that name counts
            // as present.
            return name != null && (File.Exists(Path.Combine(SystemFontsDirectory, name))
                                 || File.Exists(Path.Combine(UserFontsDirectory, name)));
        }

        // --- installing

        /// <summary>
        /// Puts a downloaded font where Windows loads fonts from and registers it.
        /// A file already in the target folder under that name is left as it is.
        /// </summary>
        /// <returns>Where the font now lives, or <c>null</c> if it was already there.</returns>
        public static string Install(CatalogFont font, string sourcePath)
        {
            // The same checks as IsUsable; a name that could escape the fonts folder never reaches
            // Path.Combine.
            var name = SafeFileName(font?.InstallAs);
            var face = SafeFaceName(font?.Name);
            if (name == null || face == null)
                throw new InvalidDataException($"Not a font the app installs: '{font?.InstallAs}' named '{font?.Name}'");

            // An elevated process installs for every user, any other only for the current one; the
            // scope follows the token, not a setting.
            var machineWide = IsElevated();
            var directory = machineWide ? SystemFontsDirectory : UserFontsDirectory;
            var target = Path.Combine(directory, name);

            // An existing file is never overwritten, since another program may own it or have it
            // loaded.
            if (File.Exists(target))
            {
                Logger.Info($"Font {face} is already in {directory}, left as it is");
                return null;
            }

            // The per-user fonts folder may not exist yet on a profile that has never had a font
            // of its own.
            Directory.CreateDirectory(directory);
            // overwrite: false also catches a file that appeared after the check above, by
            // throwing instead of replacing it.
            File.Copy(sourcePath, target, overwrite: false);

            // Registration follows the copy, so a registry value never points at a file that is
            // not there yet.
            try
            {
                // A machine-wide font is registered by its file name, a per-user one by its full path.
                var area = machineWide ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                using var root = RegistryKey.OpenBaseKey(area, View);
                using var fonts = root.CreateSubKey(FontsKey);
                fonts.SetValue(
                    face + TypeLabel(name),
                    machineWide ? name : target,
                    RegistryValueKind.String);
            }
            catch
            {
                // A font on disk that Windows does not know is invisible; undo the copy.
                try { File.Delete(target); }
                catch (Exception cleanup) { Logger.Warn($"Could not take back {target}: {cleanup.Message}"); }
                // Rethrows the original failure after the cleanup, so the caller sees why the
                // registration failed.
                throw;
            }

            // Registering alone leaves a font unloaded until the next sign-in; loading it now
            // is the other half, and is harmless if it loads to zero - the file is there at login.
            if (AddFontResource(target) == 0)
                Logger.Warn($"Font {face} is in place but Windows did not load it yet (error {Marshal.GetLastWin32Error()}), " +
                            "it loads at the next sign-in");

            // Reached only when the copy and the registry write both succeeded; a zero from
            // AddFontResource is only logged.
            Logger.Info($"Font {face} installed {(machineWide ? "for every user" : "for this user")}: {target}");
            return target;
        }

        /// <summary>
        /// Tells the running applications that their font list changed. Best effort: a failure
        /// is logged rather than thrown.
        /// </summary>
        public static void AnnounceChange()
        {
            try
            {
                // A non-blocking send, so a hung window cannot stall the app; a false return is
                // only logged.
                if (!SendNotifyMessage(Broadcast, WmFontChange, IntPtr.Zero, IntPtr.Zero))
                    Logger.Warn($"Could not announce the new fonts (error {Marshal.GetLastWin32Error()})");
            }
            catch (Exception e)
            {
                Logger.Warn($"Could not announce the new fonts: {e.Message}");
            }
        }

        /// <summary>The type suffix Windows puts after a font's registered name.</summary>
        private static string TypeLabel(string fileName) =>
            string.Equals(Path.GetExtension(fileName), ".otf", StringComparison.OrdinalIgnoreCase)
                ? " (OpenType)" : " (TrueType)";

        /// <returns>The name itself when it is a plain file name with a font extension; otherwise <c>null</c>.</returns>
        private static string SafeFileName(string name)
        {
            // Null, empty and whitespace-only names are refused before any path call can throw on
            // them.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Path.GetFileName drops any directory part, so "..\x.ttf" or "sub\x.ttf" differ from
            // their result and are refused.
            if (name != Path.GetFileName(name)) return null;                       // a path, not a name
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;  // and written into a folder it must not escape
            // Refuses "." and ".." and any name starting with a dot, such as ".ttf" on its own.
            if (name.StartsWith(".")) return null;                                   // ".", "..", a hidden file
            return FontExtensions.Contains(Path.GetExtension(name)) ? name : null;
        }

        /// <summary>
        /// The face name as it goes into the registry, or <c>null</c> when it is empty, too long
        /// or holds control characters.
        /// </summary>
        private static string SafeFaceName(string name)
        {
            var trimmed = name?.Trim();
            // 120 characters is the longest face name accepted; control characters are refused so
            // they cannot enter a registry value name.
            if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 120 || trimmed.Any(char.IsControl))
                return null;
            return trimmed;
        }

        /// <summary>Whether the process holds an elevated token, which decides the font's scope.</summary>
        private static bool IsElevated()
        {
            // Any failure reading the token reads as not elevated, which chooses the per-user
            // install.
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }
}

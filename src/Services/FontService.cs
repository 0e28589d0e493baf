using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Calvomex.ModManager.Services.Catalog;
using Microsoft.Win32;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Installs for every user when running as Administrator and for the current user otherwise.
    /// The folder and the register hive always follow the same choice.
    /// </summary>
    public static class FontService
    {
        private const string FontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
        /// <summary>
        /// WM_FONTCHANGE, sent to HWND_BROADCAST (0xFFFF) so every top-level window gets it.
        /// </summary>
        private const int WmFontChange = 0x1D;
        private static readonly IntPtr Broadcast = new IntPtr(0xFFFF);

        // Only plain font files are installed.
        private static readonly HashSet<string> FontExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".ttf", ".otf", ".ttc" };

        // The type Windows appends to a font's value name, as in "Name (TrueType)"; it is stripped when the names are read back.
        private static readonly Regex TypeSuffix = new Regex(@"\s*\([^()]*\)\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Loads a font for this session only and returns how many fonts were added, 0 on failure.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "AddFontResource", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int AddFontResource(string fileName);

        [DllImport("user32.dll", EntryPoint = "SendNotifyMessage", SetLastError = true)]
        private static extern bool SendNotifyMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        public static string SystemFontsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        public static string UserFontsDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Microsoft", "Windows", "Fonts");

        /// <summary>
        /// On 64-bit Windows the 64-bit register is opened even from a 32-bit process, so reads and
        /// writes reach the same key.
        /// </summary>
        private static RegistryView View =>
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
        /// <summary>
        /// What an entry must contain before the app will install it: a plain font file name and a face name.
        /// </summary>
        public static bool IsUsable(CatalogFont font)
        {
            return font != null && SafeFileName(font.InstallAs) != null && SafeFaceName(font.Name) != null;
        }

        /// <summary>
        /// The face names registered with Windows, for all users and for the current user.
        /// </summary>
        public static HashSet<string> RegisteredNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A failure in one hive is logged, and the names from the other are still kept.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, View))
                    using (var key = root.OpenSubKey(FontsKey))
                    {
                        if (key == null)
                            continue;

                        // "Cambria & Cambria Math (TrueType)" gives "Cambria" and "Cambria Math".
                        foreach (var value in key.GetValueNames())
                        {
                            // A font can carry more than one face under a single value name, joined with " & ".
                            foreach (var face in TypeSuffix.Replace(value, string.Empty).Split(new[] { " & " }, StringSplitOptions.RemoveEmptyEntries))
                                names.Add(face.Trim());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Could not read the font list of {hive}: {ex.Message}");
                }
            }
            return names;
        }

        /// <summary>
        /// True when the face name is registered in either hive or the file is in either fonts
        /// folder. A null font is never present.
        /// </summary>
        public static bool IsPresent(CatalogFont font, ISet<string> registeredNames)
        {
            var name = SafeFaceName(font?.Name);
            if (name != null && registeredNames != null && registeredNames.Contains(name))
                return true;

            var file = SafeFileName(font?.InstallAs);
            return file != null && (File.Exists(Path.Combine(SystemFontsDirectory, file))
                                    || File.Exists(Path.Combine(UserFontsDirectory, file)));
        }

        /// <summary>
        /// Puts the file in, registers it, and loads it for this session.
        /// Returns the path it went to, or null when the file was already there and was left as it is.
        /// An existing file is not replaced: a font the player already has may be one they bought or one another installer put there.
        /// </summary>
        public static string Install(CatalogFont font, string sourcePath)
        {
            var file = SafeFileName(font?.InstallAs);
            var face = SafeFaceName(font?.Name);
            if (file == null || face == null)
                throw new InvalidDataException($"Not a font the app installs: '{font?.InstallAs}' named '{font?.Name}'");

            // The all-users folder and HKLM need Administrator rights, so without them the
            // per-user folder and HKCU are used.
            var elevated = IsElevated();
            var directory = elevated ? SystemFontsDirectory : UserFontsDirectory;
            var target = Path.Combine(directory, file);

            // Only the folder for this elevation level is checked here.
            if (File.Exists(target))
            {
                Logger.Info($"Font {face} is already in {directory}, left as it is");
                return null;
            }

            // The per-user folder may not exist yet.
            Directory.CreateDirectory(directory);
            // Without overwrite, a file that appears after the check throws instead of being
            // replaced.
            File.Copy(sourcePath, target, overwrite: false);
            try
            {
                using (var root = RegistryKey.OpenBaseKey(elevated ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, View))
                using (var key = root.CreateSubKey(FontsKey))
                {
                    // HKLM values hold the bare file name, looked up in the system Fonts folder,
                    // while HKCU values hold the full path. A face "Roboto" from "Roboto.ttf" is
                    // written as "Roboto (TrueType)".
                    key.SetValue(face + TypeLabel(file), elevated ? file : target, RegistryValueKind.String);
                }
            }
            catch
            {
                // A font left in the folder with no register entry is a font that never loads and never gets taken away.
                try { File.Delete(target); }
                catch (Exception ex) { Logger.Warn($"Could not take back {target}: {ex.Message}"); }
                // Rethrows the register error itself, not the cleanup's.
                throw;
            }

            // The file and its entry stay even when this load fails.
            if (AddFontResource(target) == 0)
                Logger.Warn($"Font {face} is in place but Windows did not load it yet (error {Marshal.GetLastWin32Error()}), it loads at the next sign-in");

            Logger.Info($"Font {face} installed {(elevated ? "for every user" : "for this user")}: {target}");
            return target;
        }

        /// <summary>
        /// Tells every application that there are new fonts, the way a font arrives when it is put into Windows by hand.
        /// Never blocks an application that has stopped listening.
        /// </summary>
        public static void AnnounceChange()
        {
            try
            {
                // A false return is only logged, since the fonts are already installed.
                if (!SendNotifyMessage(Broadcast, WmFontChange, IntPtr.Zero, IntPtr.Zero))
                    Logger.Warn($"Could not announce the new fonts (error {Marshal.GetLastWin32Error()})");
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not announce the new fonts: {ex.Message}");
            }
        }

        /// <summary>
        /// .ttf and .ttc both get " (TrueType)".
        /// </summary>
        private static string TypeLabel(string fileName)
        {
            // OpenType outlines and TrueType outlines are the two names Windows itself gives this value.
            return string.Equals(Path.GetExtension(fileName), ".otf", StringComparison.OrdinalIgnoreCase) ? " (OpenType)" : " (TrueType)";
        }

        private static string SafeFileName(string name)
        {
            // Only a bare name passes. "sub\a.ttf" differs from its file name "a.ttf" and is
            // rejected, as is a name that starts with a dot such as ".ttf".
            if (string.IsNullOrWhiteSpace(name)
                || name != Path.GetFileName(name)
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name.StartsWith(".")
                || !FontExtensions.Contains(Path.GetExtension(name)))
                return null;
            return name;
        }

        /// <summary>
        /// A plain face name without control characters, since it is only ever written
        /// to the register and shown back in the font list.
        /// </summary>
        private static string SafeFaceName(string name)
        {
            var face = name?.Trim();
            // The trimmed name is what gets registered, and a name over 120 characters is refused.
            if (string.IsNullOrEmpty(face) || face.Length > 120 || face.Any(char.IsControl))
                return null;
            return face;
        }

        private static bool IsElevated()
        {
            try
            {
                // Under UAC the Administrator role shows only in an elevated process. An error
                // counts as not elevated, which means a per-user install.
                using (var identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }
}

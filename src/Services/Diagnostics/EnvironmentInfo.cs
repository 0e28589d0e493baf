using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// What the program runs on: Windows or Wine, the system's version and bitness, for the log,
    /// the install counts and the places that behave differently under Wine.
    /// </summary>
    public static class EnvironmentInfo
    {
        private static readonly Lazy<bool> Wine = new Lazy<bool>(() =>
        {
            try
            {
                // Wine exports wine_get_version from its ntdll; Windows' ntdll has no such export.
                IntPtr ntdll = GetModuleHandle("ntdll.dll");
                if (ntdll != IntPtr.Zero && GetProcAddress(ntdll, "wine_get_version") != IntPtr.Zero)
                    return true;
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Wine"))
                    return key != null;
            }
            catch
            {
                return false;
            }
        });

        public static bool IsWine => Wine.Value;

        /// <summary>"win10", "win11", "wine"... : a short name for the counts.</summary>
        public static string ShortOs
        {
            get
            {
                if (IsWine) return "wine";
                var version = Environment.OSVersion.Version;
                if (version.Major == 10 && version.Build >= 22000) return "win11";
                return "win" + version.Major + "." + version.Minor;
            }
        }

        public static string ShortPlatform => Environment.Is64BitOperatingSystem ? "x64" : "x86";

        public static IEnumerable<string> Collect()
        {
            return new List<string>
            {
                "OS: " + Environment.OSVersion.VersionString + " (" + ShortOs + ", " + ShortPlatform + ")",
                "Wine: " + (IsWine ? "yes" : "no"),
                "CLR: " + Environment.Version + (Environment.Is64BitProcess ? ", 64-bit process" : ", 32-bit process"),
                "Processors: " + Environment.ProcessorCount,
                "Culture: " + System.Globalization.CultureInfo.CurrentCulture.Name + " / UI " + System.Globalization.CultureInfo.CurrentUICulture.Name,
            };
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
    }
}

/*
 * Logs which WPF render path the app uses and which display its main window is on. Attach writes
 * the first lines at once, then hooks WPF's render tier change and the window's LocationChanged
 * event so that later changes are logged. Screen lines are de-duplicated through one static field,
 * so a move logs only when the window lands on a different display. Each probe either catches its
 * own errors or runs inside Attach's try, so a failing probe only costs a log line.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using WpfMedia = System.Windows.Media;
using WpfPresentation = System.Windows.PresentationSource;
using WpfInterop = System.Windows.Interop;

namespace Calvomex.ModManager.Services.Diagnostics
{
    // Inside the namespace, so the alias does not clash with the Wpf namespace of WPF-UI.
    using Wpf = System.Windows;

    // Which render path the app uses, and which screen its window is on, so a log says
    // which engine is in use and shows a move to another display.
    public static class RenderWatch
    {
        /// <summary>
        /// Device name of the last screen logged. It is static, so it is shared by every window
        /// attached.
        /// </summary>
        private static string _lastScreen;

        /// <summary>
        /// If the window has no handle yet, LogScreen writes nothing, and the first screen line
        /// then waits for the first move.
        /// </summary>
        public static void Attach(Wpf.Window window)
        {
            try
            {
                Logger.Info("Rendering: " + DescribeRendering(window));
                LogScreen(window, "Window on screen: ");
                WpfMedia.RenderCapability.TierChanged += delegate(object sender, EventArgs args)
                {
                    Logger.Info("Rendering tier changed: " + DescribeTier());
                };
                window.LocationChanged += delegate(object sender, EventArgs args)
                {
                    LogScreen(window, "Window moved to screen: ");
                };
            }
            catch (Exception ex)
            {
                Logger.Warn("Rendering probe failed", ex);
            }
        }

        private static string DescribeRendering(Wpf.Window window)
        {
            // A window only has an HwndSource once it is shown; before that the window mode reads
            // "n/a".
            WpfInterop.HwndSource hwnd = WpfPresentation.FromVisual(window) as WpfInterop.HwndSource;
            string windowMode = hwnd == null || hwnd.CompositionTarget == null ? "n/a" : hwnd.CompositionTarget.RenderMode.ToString();
            return DescribeTier()
                + ", process mode " + WpfMedia.RenderOptions.ProcessRenderMode
                + ", window mode " + windowMode
                + ", graphics card turned off for WPF in the registry: " + (HardwareDisabledByRegistry() ? "yes" : "no")
                + ", Windows graphics preference for the app: " + GpuPreference();
        }

        private static string DescribeTier()
        {
            // WPF keeps the tier in the high word of RenderCapability.Tier, so the shift gives 0,
            // 1 or 2.
            int tier = WpfMedia.RenderCapability.Tier >> 16;
            return tier == 2 ? "tier 2 (graphics card)"
                : tier == 1 ? "tier 1 (partly graphics card)"
                : "tier " + tier + " (software)";
        }

        private static bool HardwareDisabledByRegistry()
        {
            // Checks both the current user's and the machine's key, and a non-zero value in either
            // counts. Errors are swallowed per hive, so one unreadable hive does not hide the
            // other.
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey key = root.OpenSubKey("Software\\Microsoft\\Avalon.Graphics"))
                    {
                        object value = key == null ? null : key.GetValue("DisableHWAcceleration");
                        // A DWORD value comes back as an int; a value of any other type is
                        // ignored.
                        if (value is int && (int)value != 0)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        // The per-application GPU choice Windows keeps for this executable.
        private static string GpuPreference()
        {
            try
            {
                // Windows keys this preference by the full path of the executable, so the entry
                // assembly's location is the lookup key.
                string exe = System.Reflection.Assembly.GetEntryAssembly() == null ? null : System.Reflection.Assembly.GetEntryAssembly().Location;
                if (string.IsNullOrEmpty(exe))
                {
                    return "n/a";
                }

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\DirectX\\UserGpuPreferences"))
                {
                    string value = key == null ? null : key.GetValue(exe) as string;
                    if (string.IsNullOrEmpty(value))
                    {
                        return "not set";
                    }

                    // The stored string is matched on its GpuPreference setting; a value with no
                    // known setting is logged exactly as stored.
                    return value.Contains("GpuPreference=2") ? "high performance"
                        : value.Contains("GpuPreference=1") ? "power saving"
                        : value.Contains("GpuPreference=0") ? "let Windows decide"
                        : value;
                }
            }
            catch
            {
                return "n/a";
            }
        }

        private static void LogScreen(Wpf.Window window, string prefix)
        {
            try
            {
                IntPtr handle = new WpfInterop.WindowInteropHelper(window).Handle;
                if (handle == IntPtr.Zero)
                {
                    return;
                }

                System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(handle);
                // Repeated LocationChanged events while dragging within one display stop here, so
                // a drag does not flood the log.
                if (string.Equals(screen.DeviceName, _lastScreen, StringComparison.Ordinal))
                {
                    return;
                }

                _lastScreen = screen.DeviceName;
                Logger.Info(prefix + screen.DeviceName + " " + screen.Bounds.Width + "x" + screen.Bounds.Height + (screen.Primary ? " primary" : string.Empty) + ", graphics card " + AdapterOf(screen.DeviceName));
            }
            catch
            {
            }
        }

        // The display card the screen hangs off, asked for with EnumDisplayDevices.
        private static string AdapterOf(string deviceName)
        {
            DisplayDevice device = new DisplayDevice();
            device.Size = Marshal.SizeOf(typeof(DisplayDevice));
            // With a null device, EnumDisplayDevices lists display devices by index until it
            // returns false. The entry whose DeviceName equals the screen's DeviceName gives the
            // adapter description in DeviceString.
            for (uint index = 0; EnumDisplayDevices(null, index, ref device, 0); index++)
            {
                if (string.Equals(device.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return device.DeviceString;
                }

                // The API reads Size on each call, so it is set again before the next index.
                device.Size = Marshal.SizeOf(typeof(DisplayDevice));
            }

            return "n/a";
        }

        /// <summary>
        /// Must match the Win32 DISPLAY_DEVICEW layout: fixed character arrays of 32 and 128, and
        /// the Unicode charset so the wide entry point is used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DisplayDevice
        {
            public int Size;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;

            public int StateFlags;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string device, uint index, ref DisplayDevice displayDevice, uint flags);
    }
}

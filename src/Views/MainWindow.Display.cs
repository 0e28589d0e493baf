/*
 * Restores the window's saved placement and handles the custom title bar. RestorePlacement reads
 * the saved bounds from the configuration during construction, and SettlePlacementOnce checks them
 * once more the first time the window is visible in Normal state. A Win32 message hook, added
 * again on Loaded, answers WM_GETMINMAXINFO so that a maximized window fills the monitor's work
 * area and the minimum track size follows MinWidth and MinHeight in physical pixels. The same hook
 * passes accent-colour changes on to the settings view model. UpdateMaximizedInset pads the root
 * layout by whatever part of a maximized window lies outside the work area. The title-bar handlers
 * drag, maximize on double-click and keep the maximize glyph in step.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Diagnostics;
using Calvomex.ModManager.ViewModels;
using ColorConvert = System.Windows.Media.ColorConverter;

namespace Calvomex.ModManager.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rect.Empty means there is no saved position to fit, and FitToDesktop then returns at
        /// once.
        /// </summary>
        private Rect _savedPlacement = Rect.Empty;

        private void RestorePlacement()
        {
            OptionsConfig options = _configuration.Config.Options;
            // A saved position is used only when both Left and Top were stored; a missing Width or
            // Height falls back to MinWidth or MinHeight.
            if (!double.IsNaN(options.Left) && !double.IsNaN(options.Top))
            {
                _savedPlacement = new Rect(
                    options.Left, options.Top,
                    double.IsNaN(options.Width) ? MinWidth : options.Width,
                    double.IsNaN(options.Height) ? MinHeight : options.Height);
                FitToDesktop();
            }
            else
            {
                // With no saved position the size is clamped to the virtual screen and the window
                // is centred. The placement counts as settled at once because there is no saved
                // rectangle to check again.
                Width = Clamp(options.Width, MinWidth, SystemParameters.VirtualScreenWidth);
                Height = Clamp(options.Height, MinHeight, SystemParameters.VirtualScreenHeight);
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _placementSettled = true;
            }
            // Maximized is applied after the Normal bounds are set, so restoring down lands on the
            // saved rectangle.
            if (options.IsMaximized)
            {
                WindowState = WindowState.Maximized;
            }
            // Seeds the restore target, so a restore from minimized works even before any
            // StateChanged has run.
            _stateBeforeMinimize = WindowState;
        }

        // The saved client-area size says nothing about the account-specific window
        // frame, so an exact top-span test can reject a good restored rectangle. Once
        // the Normal window has laid out and has a frame, judge the whole outer window
        // by its visible area before deciding whether to recentre it.
        private void SettlePlacementOnce()
        {
            if (_placementSettled || !IsVisible || WindowState != WindowState.Normal)
            {
                return;
            }
            // The flag is set before fitting, so this check runs only once per window.
            _placementSettled = true;
            FitToDesktop();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        /// <summary>
        /// Its fields follow the native structure's order and types, because the struct is read
        /// from and written back to the message's lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        /// <summary>
        /// MonitorFromWindow and GetMonitorInfo provide the monitor rectangles used for maximizing
        /// and for the inset.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
        /// <summary>
        /// SendMessage starts the native resize loop for the resize grip, and FindWindow tests
        /// whether a notification area exists.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindow(string className, string windowName);
        /// <summary>
        /// Frees the HICON that BuildBadgedIcon gets from Bitmap.GetHicon.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] private static extern bool DestroyIcon(IntPtr handle);

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ReassertMinMaxHook();
            // Wpf.Ui.FluentWindow also installs an HwndSource hook, so the hook is
            // re-asserted on Loaded to keep our handling consulted ahead of Wpf.Ui's.
            Loaded += (_, _) =>
            {
                ReassertMinMaxHook();
                UpdateMaximizedInset();
            };
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // First paint makes the render-hitch detector live.
            RenderWatch.Attach(this);
            ScrollProbe.Attach(this);
        }

        // Pulled out of OnSourceInitialized so it can be applied more than once.
        private void ReassertMinMaxHook()
        {
            // Before the native window exists the handle is zero and FromHwnd returns null, so
            // there is nothing to hook yet.
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (source == null)
            {
                return;
            }
            // Removing before adding keeps a single registration, so WndProc never runs twice for
            // one message.
            source.RemoveHook(WndProc);
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_GETMINMAXINFO = 0x0024;
            const int WM_DWMCOLORIZATIONCOLORCHANGED = 0x0320;
            // Marking WM_GETMINMAXINFO handled keeps later hooks and default processing from
            // replacing the adjusted sizes. The accent message stays unhandled so other handlers
            // still see it.
            if (msg == WM_GETMINMAXINFO)
            {
                AdjustMinMaxInfo(hwnd, lParam);
                handled = true;
            }
            else if (msg == WM_DWMCOLORIZATIONCOLORCHANGED)
            {
                (DataContext as MainViewModel)?.Settings?.NotifyWindowsAccentChanged();
            }
            return IntPtr.Zero;
        }

        private void UpdateMaximizedInset()
        {
            try
            {
                // Any state other than Maximized clears the padding at once.
                if (WindowState != WindowState.Maximized)
                {
                    RootLayout.Margin = new Thickness(0);
                    return;
                }
                // The measurement is deferred to Loaded priority so the window's rectangle already
                // reflects the new state. The state is checked again inside because it may have
                // changed in the meantime.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        if (WindowState != WindowState.Maximized)
                        {
                            return;
                        }
                        IntPtr hwnd = new WindowInteropHelper(this).Handle;
                        if (!GetWindowRect(hwnd, out var window))
                        {
                            return;
                        }
                        IntPtr monitor = MonitorFromWindow(hwnd, 2); // MONITOR_DEFAULTTONEAREST
                        if (monitor == IntPtr.Zero)
                        {
                            return;
                        }
                        var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                        if (!GetMonitorInfo(monitor, ref info))
                        {
                            return;
                        }
                        // GetWindowRect and rcWork/rcMonitor are all physical pixels;
                        // the XAML tree lays out in device-independent units, so each
                        // side's remainder has to be converted back before it can be
                        // used as a Thickness margin.
                        var dpi = VisualTreeHelper.GetDpi(this);
                        // For example, a window rectangle starting at -8 with the work area at 0
                        // leaves 8 physical pixels, which at a 1.5 scale is a 5.33 margin.
                        // Math.Max drops sides that do not overhang.
                        double left = Math.Max(0, info.rcWork.Left - window.Left) / dpi.DpiScaleX;
                        double top = Math.Max(0, info.rcWork.Top - window.Top) / dpi.DpiScaleY;
                        double right = Math.Max(0, window.Right - info.rcWork.Right) / dpi.DpiScaleX;
                        double bottom = Math.Max(0, window.Bottom - info.rcWork.Bottom) / dpi.DpiScaleY;
                        RootLayout.Margin = new Thickness(left, top, right, bottom);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Maximized inset failed", ex);
                    }
                }), DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                Logger.Error("Maximized inset failed", ex);
            }
        }

        /// <summary>
        /// Rewrites the native MINMAXINFO in place. The maximized position is given relative to the
        /// monitor's origin, so a 40-pixel bar docked at the top gives ptMaxPosition.Y = 40 and a
        /// maximized height equal to the work-area height.
        /// </summary>
        private void AdjustMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            var info = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            IntPtr monitor = MonitorFromWindow(hwnd, 2); // MONITOR_DEFAULTTONEAREST
            if (monitor != IntPtr.Zero)
            {
                var data = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (GetMonitorInfo(monitor, ref data))
                {
                    info.ptMaxPosition.X = data.rcWork.Left - data.rcMonitor.Left;
                    info.ptMaxPosition.Y = data.rcWork.Top - data.rcMonitor.Top;
                    info.ptMaxSize.X = data.rcWork.Right - data.rcWork.Left;
                    info.ptMaxSize.Y = data.rcWork.Bottom - data.rcWork.Top;
                }
            }
            // If the DPI lookup throws, the scale stays at 1.0 and the minimum sizes are used
            // unscaled.
            double dpiX = 1.0;
            double dpiY = 1.0;
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                dpiX = dpi.DpiScaleX;
                dpiY = dpi.DpiScaleY;
            }
            catch
            {
            }
            if (MinWidth > 0)
            {
                // Converts the layout minimum to physical pixels, truncating. For example, 900 ×
                // 1.25 gives 1125.
                info.ptMinTrackSize.X = (int)(MinWidth * dpiX);
            }
            if (MinHeight > 0)
            {
                info.ptMinTrackSize.Y = (int)(MinHeight * dpiY);
            }
            // Writes the changed struct back into the buffer Windows passed in; the true argument
            // releases the old contents first.
            Marshal.StructureToPtr(info, lParam, true);
        }

        private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside a title-bar popup still bubble up to here, and they must not start a
            // drag or toggle the maximize state.
            if (IsFromPopup(e.OriginalSource))
            {
                return;
            }
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
                return;
            }
            // DragMove requires the left button to be down, so it is called only while the button
            // is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private static bool IsFromPopup(object source)
        {
            // Checks the logical parent first and falls back to the visual parent. This reaches
            // the Popup both from its content and from plain visuals.
            for (var node = source as DependencyObject; node != null;
                node = LogicalTreeHelper.GetParent(node) ?? (node is Visual ? VisualTreeHelper.GetParent(node) : null))
            {
                if (node is Popup)
                {
                    return true;
                }
            }
            return false;
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void UpdateMaxRestoreGlyph()
        {
            // Shows one glyph when maximized and another otherwise. It runs at construction and on
            // every StateChanged.
            MaxRestoreGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        }
    }
}

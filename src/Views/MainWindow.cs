/*
 * Builds the main window, hosts its pages and runs the tray icon. The constructor wires placement,
 * closing, state tracking, keyboard shortcuts and search-focus handling. It then waits for the
 * DataContext, whose MainViewModel drives page switching. Pages are made on demand, one per view
 * model instance, and cached in _pages as children of PageHost; ShowPage makes one visible and
 * collapses the rest. EnsureTrayIcon creates the notification icon and its menu the first time the
 * window hides to the tray. Its tooltip and a badged icon then reflect an available app version or
 * a count of mods behind, and OnClosed disposes of all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.ViewModels;
using Calvomex.ModManager.Views.Pages;
using Wpf.Ui.Controls;

namespace Calvomex.ModManager.Views
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Keyed by view model instance; a new DataContext clears it, since the cached pages are
        /// bound to the old models.
        /// </summary>
        private readonly Dictionary<object, UserControl> _pages = new();
        private readonly ConfigurationService _configuration;
        private System.Windows.Forms.NotifyIcon _trayIcon;
        private System.Drawing.Icon _trayIconPlain;
        private System.Drawing.Icon _trayIconBadged;
        /// <summary>
        /// Set by the tray menu's Exit, so the closing handler quits instead of hiding to the tray;
        /// cleared when that close is refused.
        /// </summary>
        private bool _exitRequested;
        private bool _closeWithoutAsking;
        private bool _presetsPressSeen;
        private bool _presetsClosedDuringPress;
        private bool _newModsPressSeen;
        private bool _newModsClosedDuringPress;
        /// <summary>
        /// True once the saved placement has been checked against the laid-out window, or when
        /// there was nothing saved to check.
        /// </summary>
        private bool _placementSettled;
        /// <summary>
        /// The last non-minimized state, used to return from minimized or from the tray.
        /// </summary>
        private WindowState _stateBeforeMinimize;
        /// <summary>
        /// Stops a second tray update check from starting while one is still running.
        /// </summary>
        private bool _trayUpdateCheckRunning;
        /// <summary>
        /// Inputs for the tray tooltip and badge; a version takes precedence over the count.
        /// </summary>
        private string _trayAppVersion;
        private int _trayModsBehind;

        public MainWindow(ConfigurationService configuration)
        {
            _configuration = configuration;
            // Must come first, because every later line uses elements named in the XAML.
            InitializeComponent();
            SetupsPopup.CustomPopupPlacementCallback = PlaceSetupsList;
            InitializeGuidedTour();
            // Runs before the window is shown, so the size, position and startup location apply on
            // first display.
            RestorePlacement();
            Closing += OnClosingSavePlacement;
            IsVisibleChanged += (_, _) => SettlePlacementOnce();
            StateChanged += (_, _) =>
            {
                // Minimizing is not a state worth going back to.
                if (WindowState != WindowState.Minimized)
                {
                    _stateBeforeMinimize = WindowState;
                }
                UpdateMaxRestoreGlyph();
                UpdateMaximizedInset();
                SettlePlacementOnce();
            };
            UpdateMaxRestoreGlyph();
            HookSearchClearButton();
            // The shortcuts need Control held, the search tab active and no tour open. Ctrl+F
            // focuses and selects the search text. Ctrl+Z and Ctrl+Y undo and redo only on the
            // mods tab, outside the authors list, and only when the mod list allows it. Other
            // modifiers held with Control do not block them.
            PreviewKeyDown += (s, e) =>
            {
                if (IsGuidedTourOpen || (Keyboard.Modifiers & ModifierKeys.Control) == 0
                    || DataContext is not MainViewModel viewModel || !viewModel.IsSearchTabActive)
                {
                    return;
                }
                if (e.Key == Key.F)
                {
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                    e.Handled = true;
                }
                else if (e.Key == Key.Z && viewModel.IsModsTabActive
                    && !viewModel.IsAuthorsListOnScreen && viewModel.Mods.CanUndo)
                {
                    viewModel.Mods.UndoCommand.Execute(null);
                    e.Handled = true;
                }
                else if (e.Key == Key.Y && viewModel.IsModsTabActive
                    && !viewModel.IsAuthorsListOnScreen && viewModel.Mods.CanRedo)
                {
                    viewModel.Mods.RedoCommand.Execute(null);
                    e.Handled = true;
                }
            };
            // Clicking anywhere outside the box takes keyboard focus off it, but
            // unless something moves focus elsewhere the box still reads as focused
            // - the border stays accented and Escape keeps pointing at the box
            // instead of the list. Focus goes to the page host, never back into
            // the panel behind it.
            PreviewMouseDown += (s, e) =>
            {
                try
                {
                    if (!SearchBox.IsKeyboardFocusWithin)
                    {
                        return;
                    }
                    // Every part of the box, its clear button and its suggestion
                    // popup counts as the box itself, so using any of them never
                    // ends the search on the way out.
                    for (DependencyObject hit = e.OriginalSource as DependencyObject; hit != null;
                        hit = hit is System.Windows.Media.Visual || hit is System.Windows.Media.Media3D.Visual3D
                            ? System.Windows.Media.VisualTreeHelper.GetParent(hit)
                            : System.Windows.LogicalTreeHelper.GetParent(hit))
                    {
                        if (ReferenceEquals(hit, SearchBox))
                        {
                            return;
                        }
                    }
                    PageHost.Focus();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Search unfocus failed", ex);
                }
            };
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                Title = "Calvomex's WoT Mod Manager " + version.ToString(3) + " Beta";
                Services.UiScaleService.Attach(this, UiScaleTransform);
            }
            catch (Exception ex)
            {
                Logger.Error("Window title failed", ex);
            }
            // Attached last, so the first DataContext assignment finds every other handler already
            // wired.
            DataContextChanged += OnMainViewModelSwapped;
        }

        private void OnMainViewModelSwapped(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribes the old model so it no longer drives page changes, then drops every
            // page bound to it.
            if (e.OldValue is MainViewModel old)
            {
                old.PropertyChanged -= OnMainViewModelPropertyChanged;
            }
            _pages.Clear();
            PageHost.Children.Clear();
            if (e.NewValue is not MainViewModel main)
            {
                return;
            }
            main.PropertyChanged += OnMainViewModelPropertyChanged;
            // The preset popup lives in the title bar, so the empty-list notice
            // cannot call through CurrentViewModel to ask for it to open.
            main.Mods.OpenPresetsRequested -= OnOpenPresetsRequested;
            main.Mods.OpenPresetsRequested += OnOpenPresetsRequested;
            ShowPage(main.CurrentViewModel);
            RouteSearch();
            // Built right after the first page is up instead of on its first tab click,
            // which moves the one-time template costs of the two heavy pages off that click.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    PageFor(main.Mods);
                    PageFor(main.Clients);
                }
                catch (Exception ex)
                {
                    Logger.Error("Page prebuild failed", ex);
                }
            }));
        }

        /// <summary>
        /// Returns the cached page for this instance or builds it. It returns null for a null
        /// model, and for an unknown model type after logging. New pages start collapsed and stay
        /// that way until ShowPage picks one.
        /// </summary>
        private UserControl PageFor(object viewModel)
        {
            if (viewModel == null)
            {
                return null;
            }
            if (_pages.TryGetValue(viewModel, out var existing))
            {
                return existing;
            }
            UserControl page = viewModel switch
            {
                ClientsViewModel => new ClientsPage(),
                ModsViewModel => new ModsPage(),
                SettingsViewModel => new SettingsPage(),
                _ => null,
            };
            if (page == null)
            {
                Logger.Error("No page for " + viewModel.GetType().Name, null);
                return null;
            }
            page.DataContext = viewModel;
            page.Visibility = Visibility.Collapsed;
            PageHost.Children.Add(page);
            _pages[viewModel] = page;
            return page;
        }

        // A switch to a page that has not been built yet is where all of its first-paint
        // work lands at once.
        private void ShowPage(object viewModel)
        {
            // Every other cached page is collapsed. If no page could be made for the target, every
            // page ends up hidden.
            UserControl target = PageFor(viewModel);
            foreach (var page in _pages.Values)
            {
                page.Visibility = ReferenceEquals(page, target) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// True means an icon exists, either already or newly made; false means there is no
        /// notification area and callers keep the window on screen.
        /// </summary>
        internal bool EnsureTrayIcon()
        {
            if (_trayIcon != null)
            {
                return true;
            }
            if (FindWindow("Shell_TrayWnd", null) == IntPtr.Zero)
            {
                Logger.Warn("No notification area on this desktop, so there is nowhere to minimize to. "
                    + "Usual under Wine or Proton, which run no Windows shell. Keeping the window on screen instead.");
                return false;
            }
            // Extracted once, kept for the app's lifetime: the badged copy is derived
            // from it on demand.
            _trayIconPlain = System.Drawing.Icon.ExtractAssociatedIcon(
                Assembly.GetExecutingAssembly().Location);
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = _trayIconPlain,
                Text = "Calvomex's WoT Mod Manager",
                Visible = true,
            };
            _trayIcon.DoubleClick += (_, _) => RestoreFromTray();

            // Builds the tray menu in order: a bold Play entry, a separator, Check for Updates,
            // Open, another separator, then Exit.
            var menu = new System.Windows.Forms.ContextMenuStrip();
            var play = new System.Windows.Forms.ToolStripMenuItem(
                TryFindResource("Tray.Play") as string ?? "Play", null, (_, _) => LaunchFromTray());
            play.Font = new System.Drawing.Font(play.Font, System.Drawing.FontStyle.Bold);
            menu.Items.Add(play);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // The Play entry is relabelled each time the menu opens, so it names the game and
            // client active at that moment.
            menu.Opening += (_, _) => play.Text = PlayLabel();
            menu.Items.Add(TryFindResource("Tray.CheckUpdates") as string ?? "Check for Updates",
                null, async (_, _) => await CheckUpdatesFromTray());
            menu.Items.Add(TryFindResource("Tray.Open") as string ?? "Open", null,
                (_, _) => RestoreFromTray());
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add(TryFindResource("Tray.Exit") as string ?? "Exit", null, (_, _) =>
            {
                // Marks the close as a real exit, so the closing handler does not hide the window
                // to the tray again.
                _exitRequested = true;
                Close();
            });
            _trayIcon.ContextMenuStrip = menu;
            // Applies any version or mods hint that arrived before the icon existed.
            ShowTrayHint();
            return true;
        }

        // The label says where Play goes: which managed game, and the client that
        // hosts it - the same words the Clients page uses. Frozen while the menu is
        // open, so a rescan behind it cannot relabel a click target.
        private string PlayLabel()
        {
            string play = TryFindResource("Tray.Play") as string ?? "Play";
            if (DataContext is not MainViewModel viewModel)
            {
                return play;
            }
            // Uses the first client marked active. For example, an empty DisplayName with Source
            // "X" gives "Play World of Tanks (X)"; with no active client the label is just "Play".
            var active = viewModel.Clients?.Clients.FirstOrDefault(client => client.IsActive);
            if (active == null)
            {
                return play;
            }
            string game = string.IsNullOrWhiteSpace(active.DisplayName) ? "World of Tanks" : active.DisplayName;
            return string.IsNullOrWhiteSpace(active.Source) ? $"{play} {game}" : $"{play} {game} ({active.Source})";
        }

        // Same command the mod list's own Play buttons run.
        private void LaunchFromTray()
        {
            var mods = (DataContext as MainViewModel)?.Mods;
            // Runs only when the command allows it, so the tray cannot start a launch that the
            // list's own buttons would refuse.
            if (mods?.PlayCommand?.CanExecute(null) == true)
            {
                mods.PlayCommand.Execute(null);
            }
        }

        public void ShowFromExternal() => RestoreFromTray();

        // The window is hidden to the tray in this path, so the outcome lands on the
        // tray balloon; a newer release brings the window back instead.
        private async System.Threading.Tasks.Task CheckUpdatesFromTray()
        {
            // A second request while a check is running is ignored. The flag is cleared in
            // finally, so it also resets after an early return or an exception.
            if (_trayUpdateCheckRunning)
            {
                return;
            }
            _trayUpdateCheckRunning = true;
            try
            {
                if (System.Windows.Application.Current is not App app)
                {
                    return;
                }
                var outcome = await app.CheckForAppUpdateManualAsync();
                if (outcome == App.UpdateCheckOutcome.NewerAvailable)
                {
                    // A newer release brings the window back instead of showing a balloon.
                    RestoreFromTray();
                    return;
                }
                // Every outcome not listed here shows the generic failure text.
                string text = outcome switch
                {
                    App.UpdateCheckOutcome.InvalidResponse => TryFindResource("Update.CheckFailedData") as string
                        ?? "Could not check for updates: unexpected answer from the server.",
                    App.UpdateCheckOutcome.UpToDate => TryFindResource("Update.UpToDate") as string
                        ?? "You have the latest version.",
                    _ => TryFindResource("Update.CheckFailed") as string ?? "Could not check for updates.",
                };
                ShowTrayInfo(text);
            }
            catch (Exception ex)
            {
                Logger.Error("Tray update check failed", ex);
            }
            finally
            {
                _trayUpdateCheckRunning = false;
            }
        }

        // Derived from the icon already loaded rather than a second asset, so the two
        // cannot drift apart. A handle that will not cooperate degrades to the plain
        // icon, not no icon.
        private void ShowTrayBadge(bool wanted)
        {
            // Does nothing before the icon exists. Turning the badge off returns to the plain icon
            // and frees the badged copy; turning it on builds that copy once and reuses it.
            if (_trayIcon == null || _trayIconPlain == null)
            {
                return;
            }
            try
            {
                if (!wanted)
                {
                    _trayIcon.Icon = _trayIconPlain;
                    ReleaseBadgedIcon();
                    return;
                }
                if (_trayIconBadged == null)
                {
                    _trayIconBadged = BuildBadgedIcon(_trayIconPlain);
                }
                if (_trayIconBadged != null)
                {
                    _trayIcon.Icon = _trayIconBadged;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not badge the tray icon: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the plain icon into a square bitmap and draws a rimmed filled circle in its
        /// top-right corner, 46% of the side wide and 1 pixel in from the edges. For example, a
        /// 32-pixel icon gets a 15-pixel dot at (16, 1).
        /// </summary>
        private static System.Drawing.Icon BuildBadgedIcon(System.Drawing.Icon plain)
        {
            using (var large = plain.ToBitmap())
            {
                int side = large.Width;
                using (var composite = new System.Drawing.Bitmap(side, side))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(composite))
                    {
                        graphics.DrawImage(large, 0, 0, side, side);
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        int diameter = (int)Math.Round(side * 0.46);
                        var dot = new System.Drawing.Rectangle(side - diameter - 1, 1, diameter, diameter);
                        using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(224, 155, 61)))
                        using (var rim = new System.Drawing.Pen(System.Drawing.Color.FromArgb(200, 20, 20, 20), 1.6f))
                        {
                            graphics.FillEllipse(fill, dot);
                            graphics.DrawEllipse(rim, dot);
                        }
                    }
                    // GetHicon creates an unmanaged icon handle that the caller must destroy.
                    IntPtr handle = composite.GetHicon();
                    try
                    {
                        // Clone first, because Icon.FromHandle does not own the handle and
                        // destroying it would leave the wrapper dangling.
                        using (var owned = System.Drawing.Icon.FromHandle(handle))
                        {
                            return (System.Drawing.Icon)owned.Clone();
                        }
                    }
                    finally
                    {
                        // Destroyed in finally so the handle is freed whether or not the clone
                        // succeeded; the returned clone does not depend on it.
                        DestroyIcon(handle);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes of the badged copy and forgets it; the next badge request builds a fresh one.
        /// </summary>
        private void ReleaseBadgedIcon()
        {
            if (_trayIconBadged == null)
            {
                return;
            }
            _trayIconBadged.Dispose();
            _trayIconBadged = null;
        }

        internal void SetTrayUpdateHint(string version)
        {
            _trayAppVersion = version;
            ShowTrayHint();
        }

        // Marshalled because a NotifyIcon is only safe on the thread that pumps its messages.
        internal void SetTrayModsHint(int behind)
        {
            // Called from other threads, so it re-posts itself onto the window's dispatcher before
            // touching any state.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetTrayModsHint(behind)));
                return;
            }
            _trayModsBehind = behind;
            ShowTrayHint();
        }

        private void ShowTrayHint()
        {
            if (_trayIcon == null)
            {
                return;
            }
            try
            {
                string hint = null;
                // An available app version wins; the mods count shows only when there is no
                // version and it is above zero.
                if (!string.IsNullOrEmpty(_trayAppVersion))
                {
                    hint = _trayAppVersion + " " + (TryFindResource("Update.TrayAvailable") as string ?? "available");
                }
                else if (_trayModsBehind > 0)
                {
                    hint = string.Format(TryFindResource("Update.TrayModsBehind") as string ?? "Mods to update: {0}", _trayModsBehind);
                }
                // NotifyIcon.Text is capped at 63 characters and throws past it.
                string full = hint == null ? "Calvomex's WoT Mod Manager"
                                           : "Calvomex's WoT Mod Manager - " + hint;
                // For example, a 70-character tooltip is cut to its first 63 characters.
                _trayIcon.Text = full.Length > 63 ? full.Substring(0, 63) : full;
                // The badge shows exactly when there is a hint.
                ShowTrayBadge(hint != null);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not update the tray tooltip: " + ex.Message);
            }
        }

        public void ShowTrayInfo(string text)
        {
            // Does nothing until the tray icon has been made. The balloon is requested for 4000
            // ms.
            if (_trayIcon != null)
            {
                _trayIcon.ShowBalloonTip(4000, "Calvomex's WoT Mod Manager",
                    text, System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Hides to the tray when that option is on and a notification area exists. Otherwise,
        /// including after a failed tray attempt, the window is minimized instead.
        /// </summary>
        internal void StepAsideForGame()
        {
            if (_configuration.Config.Options.MinimizeToTray)
            {
                Hide();
                if (EnsureTrayIcon())
                {
                    Logger.Info("Window hidden to the tray for the game launch");
                    return;
                }
                Show();
            }
            WindowState = WindowState.Minimized;
            Logger.Info("Window minimized for the game launch");
        }

        private void RestoreFromTray()
        {
            Show();
            // Going back to the last non-minimized state brings back a window that was maximized
            // before it was minimized.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = _stateBeforeMinimize;
            }
            // Windows can refuse to bring this window to the foreground; that outcome is only
            // logged.
            if (!Activate())
            {
                Logger.Info("Window shown, but Windows kept another program in front");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            if (_trayIcon != null)
            {
                // The icon is hidden before disposal so it leaves the notification area straight
                // away. The badged and plain icons are freed with it.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                ReleaseBadgedIcon();
                if (_trayIconPlain != null)
                {
                    _trayIconPlain.Dispose();
                    _trayIconPlain = null;
                }
                _trayIcon = null;
            }
            base.OnClosed(e);
        }
    }
}

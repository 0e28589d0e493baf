/*
 * Runs the application's start-up and lifetime. It reads the command-line switches and allows one
 * instance per session through a named mutex; a second launch hands its preset and a wake-up to
 * the running copy through a queue file and a named event. It then either installs with no main
 * window and exits, or shows a splash, loads the catalog, tries a start-up self-update and opens
 * the main window. Once the window is up it shows one-time notices and starts a dispatcher timer
 * for periodic background checks. Downloaded setups are hashed against a published digest before
 * they run, and one background sweep at a time mirrors previews. A class-wide handler makes every
 * tooltip follow the pointer and pass clicks through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.ViewModels;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager
{
    public partial class App : Application
    {
        /// <summary>Set by /TESTMSG on the command line.</summary>
        public static bool TestMessages { get; private set; }

        /// <summary>Set by /TESTNEW[=N] on the command line; N (default 8) goes to TestNewCount.</summary>
        public static bool TestNewMods { get; private set; }
        /// <summary>
        /// Replaced only by a positive number after '=' in /TESTNEW, so /TESTNEW=3 gives 3, while
        /// /TESTNEW, /TESTNEW=0 and /TESTNEW=x all keep 8.
        /// </summary>
        public static int TestNewCount { get; private set; } = 8;

        /// <summary>
        /// Family-wide tooltip behaviour: the tip follows the pointer while it rests on its control,
        /// lets clicks through to the control beneath, and closes the moment the pointer leaves that control.
        /// </summary>
        private static void OnAnyToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // The whole setup is guarded, so a failure here is only logged and never leaves the
            // class-wide tooltip handler as an exception.
            try
            {
                // Only a ToolTip object set on a FrameworkElement is handled, because offsets and
                // the Opened and Closed events need that instance; text or other content set
                // directly as ToolTip passes through untouched.
                if (!(sender is FrameworkElement owner) || !(owner.ToolTip is ToolTip tip)) return;
                // The pointer position at opening is the reference point, so the tip starts where
                // it normally appears and then moves by the pointer's delta from here.
                Point origin = Mouse.GetPosition(owner);
                // The same ToolTip instance is shown on every hover of this control, so offsets
                // left from its last showing are cleared first; otherwise the tip would open
                // shifted.
                tip.HorizontalOffset = 0;
                tip.VerticalOffset = 0;

                // Worked example: the tip opens with the pointer at (10, 5) and the pointer moves
                // to (25, 8), so the offsets become 15 and 3 and the tip moves along with it.
                MouseEventHandler onMove = (ms, me) =>
                {
                    Point p = me.GetPosition(owner);
                    tip.HorizontalOffset = p.X - origin.X;
                    tip.VerticalOffset = p.Y - origin.Y;
                };
                owner.MouseMove += onMove;

                // Declared as null first so the lambda can refer to itself and unsubscribe, which
                // makes it run only for this opening.
                RoutedEventHandler onOpened = null;
                onOpened = (os, oe) =>
                {
                    tip.Opened -= onOpened;
                    // The click-through style needs the tip's own window, which exists only once
                    // Opened fires, so it cannot be applied in this Opening handler.
                    MakeWindowClickThrough(tip);
                };
                tip.Opened += onOpened;

                // Inside the selected settings panel the tip opens without the popup animation.
                if (IsInsideSelectedPanel(owner)
                    && LogicalTreeHelper.GetParent(tip) is Popup pop)
                    pop.PopupAnimation = PopupAnimation.None;

                // The tip closes as soon as the pointer leaves its owner, instead of waiting for
                // the usual tooltip timeout.
                MouseEventHandler onLeave = (ls, le) => tip.IsOpen = false;
                owner.MouseLeave += onLeave;

                // Every opening adds its own MouseMove and MouseLeave handlers to the owner.
                // Closing removes them together with the Opened handler, which may not have fired
                // yet. Without this, each hover would leave one more set of handlers on the
                // control.
                RoutedEventHandler onClosed = null;
                onClosed = (cs, ce) =>
                {
                    owner.MouseMove -= onMove;
                    owner.MouseLeave -= onLeave;
                    tip.Opened -= onOpened;
                    tip.Closed -= onClosed;
                };
                tip.Closed += onClosed;
            }
            catch (Exception ex)
            {
                // Only a warning: a tooltip that fails to track is not worth an error entry.
                Logger.Warn("Tooltip tracking failed", ex);
            }
        }

        /// <summary>
        /// Walks the visual parents from the element itself up to the root, where GetParent returns
        /// null, and reports true at the first FrameworkElement named SelectedPanel.
        /// </summary>
        private static bool IsInsideSelectedPanel(DependencyObject element)
        {
            for (DependencyObject cur = element; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is FrameworkElement fe && fe.Name == "SelectedPanel")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// User32 imports that read and write a window's extended style; GWL_EXSTYLE selects that
        /// style word.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// WS_EX_TRANSPARENT keeps the window out of mouse hit-testing, so clicks reach whatever
        /// lies beneath; WS_EX_LAYERED is added along with it.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_LAYERED = 0x80000;

        /// <summary>
        /// Works only when the visual is hosted in its own HwndSource window; otherwise it does
        /// nothing.
        /// </summary>
        private static void MakeWindowClickThrough(Visual visual)
        {
            try
            {
                // The tooltip window exists by the time its Opened event runs.
                if (PresentationSource.FromVisual(visual) is HwndSource src)
                {
                    // The current style is read and OR-ed, so existing extended styles are kept,
                    // and a second call changes nothing.
                    int ex = GetWindowLong(src.Handle, GWL_EXSTYLE);
                    SetWindowLong(src.Handle, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_LAYERED);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Click-through window style failed", ex);
            }
        }

        /// <summary>
        /// Created with initial ownership in OnStartup and held for the life of the process;
        /// disposed in OnExit.
        /// </summary>
        private System.Threading.Mutex _instanceMutex;
        /// <summary>
        /// Auto-reset, so each Set from a second launch wakes the listener thread exactly once.
        /// </summary>
        private EventWaitHandle _activationEvent;
        /// <summary>
        /// Limits the crash dialog to one per session, even when several UI exceptions follow each
        /// other.
        /// </summary>
        private bool _crashNoticeShown;
        /// <summary>
        /// These three are set by TrySelfUpdateAsync during the splash and read only after the main
        /// window is shown, to choose which notice to display.
        /// </summary>
        private bool _startupUpdateFailed;
        private bool _startupUpdateBlockedByAv;
        /// <summary>
        /// When this is set it takes precedence over the general failure flag in the notice shown
        /// after start-up.
        /// </summary>
        private bool _startupUpdateCorrupt;
        // The cache size warning is repeated at most once in this many days.
        private const int CacheWarningIntervalDays = 7;

        /// <summary>
        /// Assigned only after the single-instance check, so it is still null on the
        /// elevated-helper path and on a second launch that exits straight away.
        /// </summary>
        public Calvomex.ModManager.Services.ConfigurationService Configuration { get; private set; }
        // Presets handed over while the startup work still runs; they are offered once the main window is up.
        private readonly List<string> _deferredPresets = new List<string>();

        // Command-line switches:
        //   /DIR="<game folder>"      -> install into this folder (must hold WorldOfTanks.exe) and make it the active client
        //   /SILENT                   -> no main window; the splash still shows progress
        //   /VERYSILENT               -> no window at all
        //   /SUPPRESSMSGBOXES         -> errors go to the log only, no message boxes
        //   /LANG=<code>              -> language for this run
        //   /PRESET="<preset name>"   -> preset to install; defaults to the folder's own selection
        //   /LOG="<path>"             -> copy the session log there when done
        //   /IMPORTPRESET="<path>"    -> offer this preset for import once the window is up
        //   /AUTOSTART                -> launched by Windows at login: start minimized
        //   <path>.wotpreset          -> same as /IMPORTPRESET
        private class CliOptions
        {
            public bool Silent;
            public bool VerySilent;
            public bool SuppressMsgBoxes;
            public string Dir;
            public string Lang;
            public string Preset;
            public string Log;
            public string ImportPreset;
            public bool AutoStart;
            /// <summary>
            /// Either silent switch selects the windowless install path, and it also makes a second
            /// launch exit with code 6 when another instance is running.
            /// </summary>
            public bool Headless => Silent || VerySilent;
        }

        /// <summary>
        /// Starts as empty options rather than null, because OnExit reads _cli.Log even when the
        /// process shuts down before the command line is parsed, as on the elevated-helper path.
        /// </summary>
        private CliOptions _cli = new CliOptions();

        /// <summary>
        /// Arguments are tested in order and the first matching switch wins; switch names compare
        /// case-insensitively, unknown arguments are ignored, and a repeated switch overwrites the
        /// earlier value. Values lose surrounding quotes, so /DIR="C:\Games" yields C:\Games, the 5
        /// skipped characters being "/DIR=".
        /// </summary>
        private static CliOptions ParseCommandLine(string[] arguments)
        {
            CliOptions options = new CliOptions();
            foreach (string raw in arguments)
            {
                // The two test switches set static properties rather than the returned options, so
                // they take effect even though the options object is replaced.
                if (raw.Equals("/TESTMSG", StringComparison.OrdinalIgnoreCase)) { TestMessages = true; continue; }
                // A prefix match, so anything that begins with /TESTNEW, with or without "=N",
                // turns the test mode on.
                if (raw.StartsWith("/TESTNEW", StringComparison.OrdinalIgnoreCase))
                {
                    TestNewMods = true;
                    int eq = raw.IndexOf('=');
                    if (eq > 0 && int.TryParse(raw.Substring(eq + 1), out int testNewN) && testNewN > 0) TestNewCount = testNewN;
                    continue;
                }
                if (raw.Equals("/SILENT", StringComparison.OrdinalIgnoreCase)) { options.Silent = true; continue; }
                if (raw.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase)) { options.VerySilent = true; continue; }
                if (raw.Equals("/SUPPRESSMSGBOXES", StringComparison.OrdinalIgnoreCase)) { options.SuppressMsgBoxes = true; continue; }
                if (raw.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) { options.Dir = raw.Substring(5).Trim('"'); continue; }
                if (raw.StartsWith("/LANG=", StringComparison.OrdinalIgnoreCase)) { options.Lang = raw.Substring(6).Trim('"'); continue; }
                if (raw.StartsWith("/PRESET=", StringComparison.OrdinalIgnoreCase)) { options.Preset = raw.Substring(8).Trim('"'); continue; }
                if (raw.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase)) { options.Log = raw.Substring(5).Trim('"'); continue; }
                if (raw.StartsWith("/IMPORTPRESET=", StringComparison.OrdinalIgnoreCase)) { options.ImportPreset = raw.Substring(14).Trim('"'); continue; }
                if (raw.Equals("/AUTOSTART", StringComparison.OrdinalIgnoreCase)) { options.AutoStart = true; continue; }
                // A bare preset path also sets ImportPreset, and whichever of it and /IMPORTPRESET
                // comes later on the command line wins.
                if (IsPresetPath(raw)) { options.ImportPreset = raw.Trim('"'); }
            }
            return options;
        }

        /// <summary>
        /// A null argument is treated as empty and returns false. Anything that starts with '/' or
        /// '-' is rejected, so switches are never taken for paths. Only the two preset extensions
        /// qualify, and the file is not checked for existence here.
        /// </summary>
        private static bool IsPresetPath(string argument)
        {
            string value = (argument ?? string.Empty).Trim('"');
            return !value.StartsWith("/", StringComparison.Ordinal)
                   && !value.StartsWith("-", StringComparison.Ordinal)
                   && (value.EndsWith(".wotpreset", StringComparison.OrdinalIgnoreCase) || value.EndsWith(".aslpreset", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Always logged; a message box is added only when /SUPPRESSMSGBOXES was not given, so a
        /// fully silent run reports through the log and the exit code.
        /// </summary>
        private void CliError(string message)
        {
            Logger.Error("Command-line install: " + message);
            if (!_cli.SuppressMsgBoxes)
                AppDialog.Show(message, "Calvomex's WoT Mod Manager", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The Windows display language is recorded before the UI culture is forced to en-US,
            // because afterwards CurrentUICulture no longer reflects it; the first-run language
            // pick relies on the recorded value.
            LocalizationService.RememberWindowsLanguage(CultureInfo.CurrentUICulture);
            // The default covers threads created later, while the current UI thread already exists
            // and is set separately.
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");

            // An elevated helper command is handled here and the process exits right after,
            // without touching the instance mutex.
            if (Services.CatalogActionInstaller.TryHandleElevatedCommand(e.Args, out int elevatedExitCode))
            {
                // The helper's own exit code is passed on, and the return stops the rest of
                // start-up.
                Shutdown(elevatedExitCode);
                return;
            }

            // Parsed before anything else reads _cli, and before the crash handlers, which show
            // message boxes that depend on nothing parsed here.
            _cli = ParseCommandLine(e.Args);
            InstallCrashHandlers();
            // Every tooltip in the app follows the pointer and lets clicks through.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.ToolTipOpeningEvent,
                new ToolTipEventHandler(OnAnyToolTipOpening));
            // The Local\ namespace makes both names per session, so a copy running on another
            // Windows account has its own mutex and is detected only through the process count in
            // UpdateBlockedByOtherInstance.
            const string mutexName = @"Local\Calvomex.WoTModManager.Instance";
            const string eventName = @"Local\Calvomex.WoTModManager.Activate";

            bool createdNew;
            // createdNew is false when another process in this session already created the mutex.
            _instanceMutex = new System.Threading.Mutex(true, mutexName, out createdNew);
            if (!createdNew)
            {
                if (_cli.Headless)
                {
                    // A headless install must not collide with a running app - and must never quit it.
                    Shutdown(6);
                    return;
                }
                // Hand the preset path over to the running instance, then wake it up.
                QueuePresetForRunningInstance(_cli.ImportPreset);
                try { EventWaitHandle.OpenExisting(eventName).Set(); } catch (Exception) { }
                Shutdown();
                return;
            }

            // Created only by the instance that owns the mutex, and kept until OnExit.
            _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
            // A background thread, so it never keeps the process alive; it blocks on the event and
            // then posts the work to the dispatcher, because the window may only be touched on the
            // UI thread.
            new Thread(() =>
            {
                while (_activationEvent.WaitOne())
                {
                    // A headless instance leaves queued presets in the file, so they wait for an
                    // instance that has a window.
                    List<string> queued = _cli.Headless ? new List<string>() : TakeQueuedPresets();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ActivateMainWindow();
                        OfferQueuedPresets(queued);
                    }));
                }
            }) { IsBackground = true }.Start();

            // Allow a brand.override.xml next to the exe to adapt the build for reuse (name, links, branding).
            Brand.LoadOverrides(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brand.override.xml"));
            // The configuration is loaded before the logger starts, because the log lives in the
            // configuration's data directory.
            Configuration = new ConfigurationService();
            Configuration.Load();
            Logger.Initialize(Configuration.DataDirectory);
            Logger.Info("Data folder: " + Configuration.DataDirectory);
            Logger.Info("Root config URL: " + Brand.RootConfigUrl);
            Logger.Info("Windows startup launch: " + (_cli.AutoStart ? "yes" : "no"));
            // Loaded settings and the one-shot flags, so the log shows the state this session started from.
            OptionsConfig optsAtStart = Configuration.Config.Options;
            Logger.Info("Settings read from disk: " + (Configuration.LoadedFromDisk ? "yes" : "no, started on defaults"));
            Logger.Info("One-shot state: legacy migration offered=" + optsAtStart.LegacyMigrationOffered +
                ", starter presets given=" + optsAtStart.StarterPresetsGiven +
                ", starter presets done=" + optsAtStart.StarterPresetsDone +
                ", new baseline done=" + optsAtStart.NewBaselineDone +
                ", last server message=" + (string.IsNullOrEmpty(optsAtStart.LastMessageId) ? "none" : optsAtStart.LastMessageId));
            // Checked after the configuration is loaded because it needs the client list; it runs
            // ahead of both the headless install and any window, then exits.
            foreach (string raw in e.Args)
            {
                if (raw.Equals("--uninstall-mods", StringComparison.OrdinalIgnoreCase))
                {
                    UninstallModsFromAllClients();
                    Shutdown();
                    return;
                }
            }

            if (_cli.Headless)
            {
                // RunCommandLineInstallAsync always ends with Shutdown in its finally block, so
                // nothing after this point runs for a silent install.
                await RunCommandLineInstallAsync();
                return;
            }

            // The graphics environment goes into every log; collected off the UI thread so the splash does not wait.
            Task.Run(() =>
            {
                try { Logger.Block("Environment:", Services.Diagnostics.EnvironmentInfo.Collect()); }
                catch (Exception ex) { Logger.Warn("Environment probe failed", ex); }
            });
            // The theme must be in place before the splash and main window are built:
            // they resolve their brushes once, at construction.
            ThemeService.AccentChoice = Configuration.Config.Options.AccentChoice;
            // Dark is used unless the saved theme is exactly "Light".
            ThemeService.Apply(Configuration.Config.Options.Theme != "Light");

            // When no settings file was read, this is the first run, and the language chosen for
            // Windows is saved at once so later starts keep it.
            if (!Configuration.LoadedFromDisk)
            {
                // First run: start in the language picked for the Windows display language.
                Configuration.Config.Language = LocalizationService.PickForWindows();
                Configuration.Save();
            }
            LocalizationService.Apply(Configuration.Config.Language);
            ScrollBarAutoHide.Apply(Configuration.Config.Options.AutoHideScrollbars);
            UiScaleService.Apply(Configuration.Config.Options.UiScale);

            SplashWindow splash = new SplashWindow();
            splash.Show();
            // Taken as soon as the splash is visible; used below for the minimum display time.
            DateTime splashShownAt = DateTime.UtcNow;
            string clientVersion = null;

            // The splash shows what the catalog load is doing and how far it got.
            Action<string, double, int, int> onSplashProgress = (key, percent, done, total) => Dispatcher.BeginInvoke(new Action(() =>
                splash.SetProgress(SplashLabel(key), percent, done, total)));
            // A missing active client or a failed version detection leaves clientVersion null, and
            // the catalog is then loaded without a game version.
            try
            {
                ClientConfig activeClient = Configuration.Config.Clients.FirstOrDefault(c => c.IsActive);
                if (activeClient != null)
                    clientVersion = InstallService.DetectVersionFolder(activeClient.Path);
            }
            catch
            {
                clientVersion = null;
            }

            CatalogData catalog = null;
            CatalogService service = new CatalogService(Configuration);
            // The catalog is assigned inside the worker task, and the await makes it visible here
            // before it is used.
            await Task.Run(() => catalog = service.LoadCatalog(clientVersion, onSplashProgress));
            // Fixed milestones follow: 45 after the catalog, 65 before the view models are built,
            // 100 before the window is shown.
            splash.SetProgress(null, 45);

            // Check for a newer manager BEFORE showing the main window, so an update can be applied
            // silently in place. If an update is started, the app exits right here.
            if (await TrySelfUpdateAsync(catalog, splash)) return;

            splash.SetProgress(null, 65);
            MainViewModel mainViewModel = new MainViewModel(Configuration, catalog);
            MainWindow window = new MainWindow(Configuration) { DataContext = mainViewModel };

            splash.SetProgress(null, 100);
            // Worked example: the catalog took 700 ms, so the splash waits another 500 ms; after 2
            // seconds there is no extra wait.
            TimeSpan elapsed = DateTime.UtcNow - splashShownAt;
            TimeSpan minimumSplashTime = TimeSpan.FromMilliseconds(1200);
            if (elapsed < minimumSplashTime)
            {
                // Give the animations time to play out before the window appears.
                await Task.Delay(minimumSplashTime - elapsed);
            }

            // Until this assignment, ActivateMainWindow does nothing and OfferQueuedPresets holds
            // presets back; from here both act on this window.
            MainWindow = window;
            // At Windows logoff the window closes without its usual confirmation, so the session
            // end is not held up by a prompt.
            SessionEnding += (s, args) => window.CloseWithoutAsking();

            if (_cli.AutoStart)
            {
                // Launched by Windows at login: minimized to the tray, not on top of whatever the user
                // is doing at login. With the tray off there is nothing to put the window back, so it
                // simply starts minimized instead.
                if (Configuration.Config.Options.MinimizeToTray)
                {
                    // ShowActivated false keeps focus with whatever the user is doing at login.
                    // The window is shown once and hidden at once, leaving the tray icon as the
                    // only way back.
                    window.WindowState = WindowState.Minimized;
                    window.ShowActivated = false;
                    window.Show();
                    window.Hide();
                    window.EnsureTrayIcon();
                }
                else
                {
                    window.WindowState = WindowState.Minimized;
                    window.ShowActivated = false;
                    window.Show();
                }
            }
            else
            {
                window.Show();
            }
            // The splash closes only after the main window is shown, so at no point is there no
            // window on screen.
            splash.Close();

            // The preview sweep starts once the window is up and runs on a worker thread; see
            // StartPreviewMirror.
            StartPreviewMirror(service, catalog, mainViewModel.Mods);

            // The one-time prompts run in this order after the window is shown: the migration
            // offer, the server message, then the stale-catalog notice.
            OfferLegacyMigrationOnce(mainViewModel, catalog);
            ShowServerMessageOnce(catalog);
            mainViewModel.Mods.ShowOfflineNoticeIfStale();
            // These flags were set during the splash phase. A corrupt download is reported first;
            // otherwise any failure is reported, with an antivirus wording when IsAntivirusRefusal
            // matched.
            if (_startupUpdateCorrupt)
            {
                string text = TryFindResource("Update.AppUpdateCorrupt") as string
                    ?? "The downloaded update was damaged and was not installed - running the current version. Check your connection; it will be retried on the next start.";
                mainViewModel.Mods.SetNotice(text, 0);
            }
            else if (_startupUpdateFailed)
            {
                string text = _startupUpdateBlockedByAv
                    ? (TryFindResource("Update.AppUpdateBlockedByAv") as string
                        ?? "Your antivirus removed the downloaded update before it could be installed, so the current version keeps running. Allow the file in your antivirus and try again.")
                    : (TryFindResource("Update.AppUpdateInstallFailed") as string
                        ?? "The update could not be installed, so the current version keeps running. The diagnostic log has the reason.");
                mainViewModel.Mods.SetNotice(text, 0);
            }

            // Later checks run in the background on a timer.
            StartBackgroundUpdates(mainViewModel, window);
            // Async void: this returns at its first await, and the size scan finishes in the
            // background while start-up goes on.
            WarnAboutOversizedCache(mainViewModel);

            // A preset opened with this launch or handed over during startup: offer the import now that the window is up.
            List<string> paths = TakeQueuedPresets();
            if (!string.IsNullOrEmpty(_cli.ImportPreset))
                paths.Insert(0, _cli.ImportPreset);
            paths.AddRange(_deferredPresets);
            // Cleared after copying, so held presets are offered only once.
            _deferredPresets.Clear();
            OfferQueuedPresets(paths);

            Logger.Info("Mods auto-update: " + (Configuration.Config.Options.AutoUpdateMods ? "on" : "off (mods change only when asked)"));
            // The first mod auto-update runs at once, without waiting for the timer. The window is
            // passed as null, so no tray balloon appears for this run.
            await RunModsAutoUpdateAsync(mainViewModel, null);
        }

        /// <summary>
        /// Downloads the catalog's previews in the background. Only one sweep runs at a time: a request
        /// made while one runs is parked and carried out right after it (only the latest one is kept).
        /// </summary>
        internal static void StartPreviewMirror(CatalogService service, CatalogData catalog, ModsViewModel mods)
        {
            // A call with a missing argument is ignored rather than queued.
            if (service == null || catalog == null || mods == null) return;
            // Under the lock, a request made while a sweep runs replaces any earlier parked one,
            // so at most one request waits; otherwise this call marks the sweep as running and
            // starts it.
            lock (PreviewMirrorLock)
            {
                if (_previewMirrorRunning)
                {
                    _previewMirrorPending = Tuple.Create(service, catalog, mods);
                    return;
                }
                _previewMirrorRunning = true;
            }
            ModsViewModel.PreviewMirrorActive = true;
            Task.Run(() => RunPreviewMirror(service, catalog, mods));
        }

        /// <summary>
        /// The lock guards both fields below. RunPreviewMirror clears the running flag in the same
        /// lock where it finds nothing parked, so a request racing the end of a sweep is either
        /// picked up or starts a new sweep.
        /// </summary>
        private static readonly object PreviewMirrorLock = new object();
        private static bool _previewMirrorRunning;
        private static Tuple<CatalogService, CatalogData, ModsViewModel> _previewMirrorPending;

        /// <summary>
        /// Runs on a worker thread. Each lap mirrors one catalog, then takes the parked request, if
        /// any, and loops with its arguments.
        /// </summary>
        private static void RunPreviewMirror(CatalogService service, CatalogData catalog, ModsViewModel mods)
        {
            while (true)
            {
                // The sweep may end after the application has begun closing, so the repaint is
                // posted only while the dispatcher is still running.
                Action refresh = () =>
                {
                    Dispatcher dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
                    dispatcher.BeginInvoke((Action)(() => mods.RefreshCurrentPreview()));
                };
                try
                {
                    // Throttled to one repaint per second: per-image repaints of an uncached category
                    // thrash the UI thread and leave nothing responsive while a large catalog builds.
                    int nextRefresh = Environment.TickCount;
                    service.MirrorDeferredPreviews(catalog, () =>
                    {
                        int now = Environment.TickCount;
                        if (now - nextRefresh < 0) return;
                        nextRefresh = now + 1000;
                        refresh();
                    });
                }
                catch (Exception ex) { Logger.Warn("Background preview download failed", ex); }

                // The parked request is taken and cleared under the lock; when there is none, the
                // running flag and the view-model flag drop in the same critical section.
                Tuple<CatalogService, CatalogData, ModsViewModel> pending;
                lock (PreviewMirrorLock)
                {
                    pending = _previewMirrorPending;
                    _previewMirrorPending = null;
                    if (pending == null)
                    {
                        _previewMirrorRunning = false;
                        ModsViewModel.PreviewMirrorActive = false;
                    }
                    else
                    {
                        service = pending.Item1;
                        catalog = pending.Item2;
                        mods = pending.Item3;
                    }
                }
                // One final repaint after each sweep, outside the throttle, so the last images
                // downloaded appear.
                refresh();
                if (pending == null) break;
            }
        }

        /// <summary>
        /// Installs (or just removes) the requested mods with no main window. Exit codes: 0 ok,
        /// 1 catalog not loaded, 2 bad folder, 3 nothing selected or preset unusable, 4 install errors,
        /// 5 game already running in the target folder, 7 no mods for this game version, 8 the selection
        /// file is unreadable - the selection is NOT applied then (an unreadable selection would be
        /// treated as empty, which would uninstall mods), 9 unexpected failure.
        /// </summary>
        private async Task RunCommandLineInstallAsync()
        {
            // Every early return below passes through the finally block, which shuts down with
            // whatever code was set last; 0 means nothing went wrong.
            int exitCode = 0;
            SplashWindow splash = null;
            try
            {
                // The theme must be in place before the splash window is built: it resolves its
                // brushes once, at construction.
                ThemeService.AccentChoice = Configuration.Config.Options.AccentChoice;
                ThemeService.Apply(Configuration.Config.Options.Theme != "Light");
                // The language affects only this run; the saved configuration keeps its own.
                LocalizationService.Apply(ResolveCliLanguage());
                Logger.Info("Command-line install: silent=" + _cli.Silent + " verysilent=" + _cli.VerySilent +
                            " suppressmsgboxes=" + _cli.SuppressMsgBoxes + (_cli.Dir == null ? "" : " dir=" + _cli.Dir) + (_cli.Preset == null ? "" : " preset=" + _cli.Preset));

                // The splash exists only for /SILENT; with /VERYSILENT it stays null, hence the
                // null-conditional calls below.
                if (!_cli.VerySilent)
                {
                    splash = new SplashWindow();
                    splash.Show();
                }

                string clientPath;
                if (!string.IsNullOrEmpty(_cli.Dir))
                {
                    // FromFolder returns null for a folder that is not a game client, and the run
                    // ends with exit code 2.
                    DetectedClient detected = GameClientService.FromFolder(_cli.Dir);
                    if (detected == null)
                    {
                        CliError("Not a valid game folder (no WorldOfTanks.exe): " + _cli.Dir);
                        exitCode = 2;
                        return;
                    }
                    clientPath = detected.Path;
                    // Track the folder among the clients and make it the active one.
                    ClientConfig existing = Configuration.Config.Clients.FirstOrDefault(c => string.Equals(c.Path, clientPath, StringComparison.OrdinalIgnoreCase));
                    foreach (ClientConfig c in Configuration.Config.Clients) c.IsActive = false;
                    if (existing == null)
                        Configuration.Config.Clients.Add(new ClientConfig { Path = clientPath, IsActive = true, Source = "Manual" });
                    else
                        existing.IsActive = true;
                    Configuration.Config.Options.ClientSelected = true;
                    Configuration.Save();
                }
                else
                {
                    // Without /DIR the saved active client is used, and it must still exist on
                    // disk.
                    clientPath = Configuration.Config.Clients.FirstOrDefault(c => c.IsActive)?.Path;
                    if (string.IsNullOrEmpty(clientPath) || !Directory.Exists(clientPath))
                    {
                        CliError("No game folder: pass /DIR=\"...\" or pick a client in the app first.");
                        exitCode = 2;
                        return;
                    }
                }

                // Installing into a folder whose game is running is refused with exit code 5.
                if (GameClientService.IsClientRunning(clientPath))
                {
                    CliError(TryFindResource("Mods.GameAlreadyRunning") as string ?? "The game is already running.");
                    exitCode = 5;
                    return;
                }

                string clientVersion = null;
                // A failed detection leaves the version null, and the gate check below then
                // refuses the install.
                try { clientVersion = InstallService.DetectVersionFolder(clientPath); } catch { /* checked below */ }

                CatalogData catalog = null;
                await Task.Run(() =>
                {
                    CatalogService service = new CatalogService(Configuration);
                    // The splash gets only the label and the percentage here; the item counts are
                    // dropped.
                    catalog = service.LoadCatalog(clientVersion, (key, percent, done, total) => Dispatcher.BeginInvoke(new Action(() =>
                        splash?.SetProgress(SplashLabel(key), percent))));
                });
                if (catalog == null)
                {
                    CliError(TryFindResource("Mods.CatalogFailedTitle") as string ?? "Could not load the mod list");
                    exitCode = 1;
                    return;
                }
                // Applied only when the catalog lists versions; the client version must be one of
                // them, compared case-insensitively. Example: the list holds 1.2 and the client
                // reports 1.3 or nothing, so the run ends with code 7.
                if (catalog.AvailableVersions.Count > 0 && (clientVersion == null || !catalog.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase))))
                {
                    CliError("Mods are not yet updated for game version " + (clientVersion ?? "?") + ".");
                    exitCode = 7;
                    return;
                }

                List<string> desiredIds;
                if (!string.IsNullOrEmpty(_cli.Preset))
                {
                    desiredIds = ResolvePresetIds(catalog, _cli.Preset);
                    // ResolvePresetIds has already reported the reason through CliError, so only
                    // the exit code is set here.
                    if (desiredIds == null) { exitCode = 3; return; }
                }
                else
                {
                    // A folder whose selection cannot be read must not be installed from: the list
                    // would be treated as empty and every installed mod here would be removed.
                    if (Services.InstallService.ReadSelectionIds(clientPath, out desiredIds) == Services.ManifestSelectionSource.Unreadable)
                    {
                        CliError(TryFindResource("Mods.SelectionUnreadable") as string
                                 ?? "The list of installed mods in this folder could not be read. Close anything that may be using it and try again, or pass /PRESET=\"name\".");
                        exitCode = 8;
                        return;
                    }
                    // Reserved ids are removed before the emptiness check, so a selection made
                    // only of them counts as nothing selected.
                    desiredIds.RemoveAll(InstallService.IsReservedId);
                    if (desiredIds.Count == 0)
                    {
                        CliError("Nothing is selected for this folder yet. Run the app once to pick mods, or pass /PRESET=\"name\".");
                        exitCode = 3;
                        return;
                    }
                }

                // The status labels come from the loaded language, with English fallbacks; the
                // {0}, {1} and {2} placeholders are filled in by the install service.
                InstallService service = new InstallService(catalog)
                {
                    Labels = new InstallLabels
                    {
                        Installing = TryFindResource("Mods.StatusInstalling") as string ?? "Installing",
                        Downloading = TryFindResource("Mods.StatusDownloading") as string ?? "Downloading",
                        Unpacking = TryFindResource("Mods.StatusUnpacking") as string ?? "Unpacking",
                        Removing = TryFindResource("Mods.StatusRemoving") as string ?? "Removing",
                        Cleaning = TryFindResource("Mods.StatusCleaning") as string ?? "Cleaning mods folders...",
                        Patching = TryFindResource("Mods.StatusPatching") as string ?? "Patching",
                        PatchFailed = TryFindResource("Mods.PatchFailed") as string ?? "Patch could not be applied: {0} - {1} ({2})",
                        PatchGameChanged = TryFindResource("Mods.PatchGameChanged") as string ?? "This game version changed {0}. The affected options were skipped - an updated modpack is needed.",
                        PatchUnsupported = TryFindResource("Mods.PatchUnsupported") as string ?? "This option requires a newer version of the application: {0}"
                    }
                };
                InstallResult result = null;
                // Applied on a worker thread; each progress report is posted to the dispatcher so
                // the splash, if any, updates on the UI thread.
                await Task.Run(() => result = service.Apply(clientPath, desiredIds, false,
                    progress => Dispatcher.BeginInvoke(new Action(() => splash?.SetProgress(progress.Text, progress.Percent))),
                    null, false));

                // Any error gives exit code 4, and only the first error goes into the message; the
                // full list is in the log.
                if (result.Errors.Count > 0)
                {
                    CliError("Install finished with " + result.Errors.Count + " error(s) - see the log. First: " + result.Errors[0]);
                    exitCode = 4;
                    return;
                }
                Logger.Info("Command-line install finished: " + result.Installed + " installed, " + result.Removed + " removed");
                // Counted only when something actually changed, and capped so a slow or blocked request
                // cannot hold up the exit.
                if (result.Installed > 0 || result.Removed > 0)
                    await Task.WhenAny(
                        Services.StatsService.SendInstallComplete(Configuration, result.Installed),
                        Task.Delay(TimeSpan.FromMilliseconds(3500)));
                return;
            }
            catch (Exception ex)
            {
                Logger.Error("Command-line install crashed", ex);
                exitCode = 9;
            }
            finally
            {
                // The log is copied before Shutdown; OnExit copies it again, and the overwrite
                // leaves the copy with the final exit entry.
                CopyLogIfRequested();
                splash?.Close();
                Shutdown(exitCode);
            }
        }

        /// <summary>
        /// Does nothing without /LOG. A relative path is resolved against the current directory,
        /// its folder is created if needed, and an existing file is overwritten. A failure is only
        /// logged.
        /// </summary>
        private void CopyLogIfRequested()
        {
            if (string.IsNullOrEmpty(_cli.Log))
                return;
            try
            {
                if (Logger.LogPath != null && File.Exists(Logger.LogPath))
                {
                    string folder = Path.GetDirectoryName(Path.GetFullPath(_cli.Log));
                    if (!string.IsNullOrEmpty(folder))
                        Directory.CreateDirectory(folder);
                    File.Copy(Logger.LogPath, _cli.Log, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Log copy to " + _cli.Log + " failed", ex);
            }
        }

        /// <summary>
        /// Accepts the full language code or its short form, both case-insensitively; an empty or
        /// unknown value falls back to the configured language.
        /// </summary>
        private string ResolveCliLanguage()
        {
            string requested = _cli.Lang;
            if (string.IsNullOrEmpty(requested))
                return Configuration.Config.Language;
            foreach (var option in LocalizationService.Languages)
            {
                if (option.Code.Equals(requested, StringComparison.OrdinalIgnoreCase) ||
                    LocalizationService.ShortCodeFor(option.Code).Equals(requested, StringComparison.OrdinalIgnoreCase))
                    return option.Code;
            }
            Logger.Info("Command-line install: unknown /LANG=" + requested + ", using configured language");
            return Configuration.Config.Language;
        }

        /// <summary>Maps a preset name or full .wotpreset path to the catalog mod ids it selects, matching by id or, for entries without one, by displayed name.</summary>
        private List<string> ResolvePresetIds(CatalogData catalog, string preset)
        {
            string path = preset;
            // A value that is not an existing file is taken as a preset name and looked up as
            // name.wotpreset in the presets folder under the user's Documents.
            if (!File.Exists(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Calvomex_Modpack_Presets", "WoT_Manager", preset + ".wotpreset");
            if (!File.Exists(path))
            {
                CliError("Preset not found: " + preset);
                return null;
            }
            try
            {
                XElement root = XDocument.Load(path).Root;
                // A preset with no Game attribute is accepted, as is one whose attribute matches
                // the single accepted tag case-insensitively; any other value is refused.
                string presetGame = (string)root?.Attribute("Game");
                if (!string.IsNullOrEmpty(presetGame) && !presetGame.Equals("WoT", StringComparison.OrdinalIgnoreCase))
                {
                    CliError("This preset was saved for a different game (" + presetGame + "): " + path);
                    return null;
                }
                // Entries with an Id match by id; entries without one match by their element text,
                // which is a mod's displayed name. Both sets ignore case and skip empty values.
                List<XElement> modElements = root?.Descendants("Mod").ToList() ?? new List<XElement>();
                var byId = new HashSet<string>(modElements.Select(element => (string)element.Attribute("Id")).Where(value => !string.IsNullOrEmpty(value)), StringComparer.OrdinalIgnoreCase);
                var byName = new HashSet<string>(modElements.Where(element => string.IsNullOrEmpty((string)element.Attribute("Id"))).Select(element => element.Value).Where(value => !string.IsNullOrEmpty(value)), StringComparer.OrdinalIgnoreCase);
                // Names are compared in the language chosen for this run, so a preset saved under
                // another language can match only by id.
                string shortCode = LocalizationService.ShortCodeFor(ResolveCliLanguage());
                List<string> result = new List<string>();
                // Every mod is visited, nested children included: FlattenCatalogMods yields a
                // parent before its children, depth first.
                foreach (CatalogMod mod in catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).SelectMany(FlattenCatalogMods))
                {
                    // Only mods that install or change something count.
                    if (!mod.Enabled || mod.SelectionContainer || (!mod.AllPackages().Any() && mod.Actions.Count == 0 && !mod.AffectsPackages)) continue;
                    CatalogLoc currentLoc = CatalogData.PickLoc(mod.Locs, shortCode);
                    // A mod with no localized entry is matched by name against its id.
                    if (!byId.Contains(mod.Id) && !byName.Contains(currentLoc?.Name ?? mod.Id))
                        continue;
                    result.Add(mod.Id);
                }
                Logger.Info("Command-line install: preset " + path + " resolved to " + result.Count + " of " + modElements.Count + " entries");
                // A preset that resolves to no mod at all is refused rather than installing an
                // empty selection, which would remove every installed mod.
                if (result.Count == 0)
                {
                    CliError("Preset matched no mods of the current catalog: " + path);
                    return null;
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Preset parse failed: " + path, ex);
                CliError("Preset file could not be read: " + path);
                return null;
            }
        }

        /// <summary>
        /// Recursive depth-first walk: the mod itself first, then each child's whole subtree in
        /// order.
        /// </summary>
        private static IEnumerable<CatalogMod> FlattenCatalogMods(CatalogMod mod)
        {
            yield return mod;
            foreach (CatalogMod child in mod.Children)
            {
                foreach (CatalogMod flat in FlattenCatalogMods(child)) yield return flat;
            }
        }

        private void UninstallModsFromAllClients()
        {
            // The uninstaller removes the mods from every tracked client folder.
            foreach (ClientConfig c in Configuration.Config.Clients)
            {
                // Each client is handled separately, so one failing folder does not stop the rest;
                // paths that are missing or no longer exist are skipped.
                try
                {
                    if (string.IsNullOrEmpty(c.Path) || !Directory.Exists(c.Path)) continue;
                    Logger.Info("Uninstall hand-off: removing mods from " + c.Path);
                    InstallService.UninstallAll(c.Path, null);
                }
                catch (Exception ex)
                {
                    Logger.Error("Uninstall hand-off failed for " + c.Path, ex);
                }
            }
        }

        /// <summary>Shows the server's announcement once per distinct message Id (recorded in LastMessageId), in the manager's language when the catalog has it, else in English or the first text given; catalogs without message text simply skip it.</summary>
        private void ShowServerMessageOnce(CatalogData catalog)
        {
            try
            {
                // Nothing happens when the catalog has no message, no text, or the same id as the
                // last one shown.
                if (catalog == null || string.IsNullOrEmpty(catalog.MessageId) || catalog.MessageTexts.Count == 0 || catalog.MessageId == Configuration.Config.Options.LastMessageId)
                    return;
                string text;
                // The configured language is tried first, with "en" when none is set, then "en",
                // then whichever text the dictionary enumerates first.
                if (!catalog.MessageTexts.TryGetValue(Configuration.Config.Language ?? "en", out text) && !catalog.MessageTexts.TryGetValue("en", out text))
                    text = catalog.MessageTexts.Values.First();
                // Literal backslash-n sequences in the text become real line breaks; a text that
                // is empty after trimming is not shown and its id is not recorded.
                text = text.Replace("\\n", "\n").Trim();
                if (text.Length == 0)
                    return;
                // The id is saved before the dialog opens, so a crash while it is shown does not
                // bring the message back on the next start.
                Configuration.Config.Options.LastMessageId = catalog.MessageId;
                Configuration.Save();
                AppDialog.Show(text, "Calvomex's WoT Mod Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                Logger.Info("Server message shown (Id: " + catalog.MessageId + ")");
            }
            catch (Exception ex)
            {
                Logger.Warn("Server message failed", ex);
            }
        }


        private void OfferLegacyMigrationOnce(MainViewModel mainViewModel, CatalogData catalog)
        {
            try
            {
                // A one-time offer: the flag is set and saved before detection, so neither a
                // failed detection nor an exception below makes it ask again.
                if (Configuration.Config.Options.LegacyMigrationOffered)
                {
                    Logger.Info("Legacy migration: offered before, not asking again");
                    return;
                }
                Logger.Info("Legacy migration: never offered on this install, looking for a classic modpack");
                Configuration.Config.Options.LegacyMigrationOffered = true;
                Configuration.Save();

                LegacyModpackInfo info = LegacyModpackService.Detect(catalog);
                if (info == null)
                {
                    Logger.Info("Legacy migration: no classic modpack detected, pointing at the manual import instead");
                    string hint = TryFindResource("Mods.LegacyHint") as string
                                  ?? "Coming from the classic modpack? Open the account menu at the top right and pick \"Load preset...\" - it reads the .preset and .reg files the classic installer saved.";
                    // With nothing detected, a passive notice points to the manual import instead
                    // of a dialog.
                    mainViewModel?.Mods?.SetNotice(hint, 0);
                    return;
                }

                string message = string.Format(TryFindResource("Migration.LegacyFound") as string
                                               ?? "A classic Calvomex's Modpack installation was detected.\n\nGame folder: {0}\nMods to import: {1}\n\nUse this folder in the manager and select the same mods?",
                    info.GamePath, info.CatalogIds.Count);
                string title = TryFindResource("Migration.LegacyTitle") as string ?? "Modpack migration";
                if (AppDialog.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    Logger.Info("Legacy migration: the offer was declined");
                    return;
                }

                // If the folder cannot be made the active client, the migration stops before any
                // selection is applied.
                if (!mainViewModel.Clients.ActivateClientFolder(info.GamePath))
                    return;
                mainViewModel.CurrentViewModel = mainViewModel.Mods;
                int selected = mainViewModel.Mods.ApplySelectionIds(info.CatalogIds);
                Logger.Info("Legacy migration done: client " + info.GamePath + ", " + selected + " mods selected");

                string gamePath = info.GamePath;
                // The import of old downloads runs on a worker thread and is not awaited, so the
                // user can go on at once.
                Task.Run(() => LegacyModpackService.ImportClassicDownloads(catalog, gamePath));
            }
            catch (Exception ex)
            {
                Logger.Error("Legacy modpack migration failed", ex);
            }
        }

        /// <summary>The digest the downloaded setup must hash to: the catalog's own <c>SetupSha256</c>
        /// when present, otherwise the hex value after <c>?v=</c> in the setup URL, used as a prefix
        /// (at least 8 characters). Empty when neither is available.</summary>
        private static string ExpectedSetupDigest(CatalogData catalog, out bool isPrefix)
        {
            // A published digest is only trimmed and lowercased, and must match in full. Otherwise
            // the URL's first "?v=" value, cut at the next '&', is used as a prefix, provided it
            // is all lowercase hex and at least 8 characters. Example: "?v=AB12CD34EF&x=1" gives
            // ab12cd34ef; "?v=ab12" is too short and "?v=xyz12345" is not hex, so both give empty.
            isPrefix = false;
            string published = catalog?.SetupSha256;
            if (!string.IsNullOrEmpty(published)) return published.Trim().ToLowerInvariant();
            string url = catalog?.SetupUrl ?? string.Empty;
            int at = url.IndexOf("?v=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return string.Empty;
            string digest = url.Substring(at + 3);
            int end = digest.IndexOf('&');
            if (end >= 0) digest = digest.Substring(0, end);
            digest = digest.Trim().ToLowerInvariant();
            foreach (char c in digest)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!hex) return string.Empty;
            }
            if (digest.Length < 8) return string.Empty;
            isPrefix = true;
            return digest;
        }

        /// <summary>The setup is downloaded and hashed against the published digest before anything
        /// runs it. A mismatch is retried from scratch a couple of times, then reported as a broken
        /// installer instead of failing later with a misleading error.</summary>
        private static void DownloadSetupVerified(string setupUrl, string setupPath, CatalogData catalog, string displayName, Action<InstallProgress> report)
        {
            // maxAttempts bounds the download-and-verify laps; the loop ends only through a return
            // or the exception thrown after the last lap.
            const int maxAttempts = 3;
            string expected = ExpectedSetupDigest(catalog, out bool digestIsPrefix);
            // Each lap downloads the setup afresh and verifies it once.
            for (int attempt = 1; ; attempt++)
            {
                // A file left by an earlier attempt is removed before downloading.
                foreach (string staleFile in new[] { setupPath, setupPath + ".tmp" })
                {
                    try { if (File.Exists(staleFile)) File.Delete(staleFile); }
                    catch (Exception ex) { Logger.Warn("Could not remove a previous setup file: " + staleFile, ex); }
                }
                // A source that does not start with http is treated as a file path and copied.
                if (setupUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    Downloader.DownloadFile(setupUrl, setupPath, displayName, report);
                else
                    File.Copy(setupUrl, setupPath, true);

                // Without a digest, the first download is accepted unchecked, and only a warning
                // records it.
                if (string.IsNullOrEmpty(expected))
                {
                    Logger.Warn("Setup download: no digest published, cannot verify the file");
                    return;
                }
                string actual = Sha256OfFile(setupPath);
                // A prefix digest from the URL must match the start of the actual hash; a
                // published digest must match it in full. Both comparisons ignore case.
                bool valid = digestIsPrefix
                    ? actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                if (valid)
                {
                    // The actual hash is always 64 hex characters, so the first 12 are always
                    // there for the log.
                    Logger.Info("Setup verified, sha256=" + actual.Substring(0, 12) + (digestIsPrefix ? " (prefix from the URL)" : " (full digest from root.xml)"));
                    return;
                }

                long downloadedBytes = 0;
                try { downloadedBytes = new FileInfo(setupPath).Length; } catch { /* size is only for the log */ }
                Logger.Error("Setup does not match its digest (attempt " + attempt + " of " + maxAttempts + "): expected " + expected +
                             ", got " + actual + ", " + downloadedBytes + " bytes", null);
                // After the third mismatch the file is deleted and SetupCorruptException is
                // thrown, which both update paths catch on its own. A download error itself is not
                // retried and reaches the caller unchanged.
                if (attempt >= maxAttempts)
                {
                    // The setup runs with admin rights, so a bad file is removed rather than left behind.
                    try { if (File.Exists(setupPath)) File.Delete(setupPath); } catch (Exception ex) { Logger.Warn("Could not remove the corrupt setup file", ex); }
                    throw new SetupCorruptException("The downloaded installer failed verification " + maxAttempts + " times. Expected " + expected +
                                                    ", last download was " + actual + " (" + downloadedBytes + " bytes).");
                }
            }
        }

        /// <summary>
        /// Reads the whole file and returns the SHA-256 as 64 lowercase hex characters, which
        /// matches the lowercased expected digest.
        /// </summary>
        private static string Sha256OfFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                var builder = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte b in hash) builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>Startup self-update: when a newer manager is published, downloads and verifies its
        /// setup on the splash and starts it. True when the setup was started and the app is exiting.
        /// A version that failed once is not retried automatically.</summary>
        private async Task<bool> TrySelfUpdateAsync(CatalogData catalog, SplashWindow splash)
        {
            try
            {
                // With automatic app updates turned off, the start-up path never updates; the
                // manual check in Settings still can.
                if (!Configuration.Config.Options.AutoUpdateApp)
                {
                    Logger.Info("App auto-update: off (manual check only)");
                    return false;
                }
                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                // Nothing to update without a version and a setup URL, or when the published
                // version does not parse or is not newer than this build.
                if (catalog == null || string.IsNullOrEmpty(catalog.AppVersion) || string.IsNullOrEmpty(catalog.SetupUrl) ||
                    !Version.TryParse(catalog.AppVersion, out Version latest) || latest <= current)
                {
                    // Running the version that once failed, or a newer one: the failure no longer matters.
                    string failed = Configuration.Config.Options.FailedUpdateVersion;
                    // Example: the failed version is 2.1.0 and this build is 2.1.0 or newer, so
                    // the record is cleared; with this build older, it stays, and 2.1.0 is skipped
                    // below.
                    if (!string.IsNullOrEmpty(failed) && Version.TryParse(failed, out Version failedVersion) && current >= failedVersion)
                    {
                        Configuration.Config.Options.FailedUpdateVersion = "";
                        Configuration.Save();
                    }
                    return false;
                }
                // A version recorded as failed is skipped until a newer one is published or this
                // build catches up.
                if (string.Equals(Configuration.Config.Options.FailedUpdateVersion, catalog.AppVersion, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Self-update: " + catalog.AppVersion + " already failed once - not retrying automatically");
                    return false;
                }
                // Recorded before the attempt, so an update that never completes is not retried on every start.
                Configuration.Config.Options.FailedUpdateVersion = catalog.AppVersion;
                Configuration.Save();
                Logger.Info("Self-update: " + current + " -> " + catalog.AppVersion);

                // A fixed name in the temp folder, shared with the manual update path, so every
                // download replaces the previous one.
                string setupPath = Path.Combine(Path.GetTempPath(), "Calvomex.WoTModManager.Setup.exe");
                string setupUrl = catalog.SetupUrl;
                string downloading = TryFindResource("Update.Downloading") as string ?? "Downloading update {0}...";
                splash.BeginPhase(string.Format(downloading, catalog.AppVersion));
                // The download and hash check run on a worker thread, with progress posted to the
                // splash.
                await Task.Run(() => DownloadSetupVerified(setupUrl, setupPath, catalog, catalog.AppVersion,
                    progress => Dispatcher.BeginInvoke(new Action(() => splash.SetProgress(null, progress.Percent)))));
                splash.BeginPhase(TryFindResource("Update.Installing") as string ?? "Installing update, the app will restart...");
                splash.SetProgress(null, 100);
                await Task.Delay(800);
                // Postponing here leaves FailedUpdateVersion set from above, so this version is
                // not tried again automatically on later starts.
                if (UpdateBlockedByOtherInstance(false))
                {
                    splash.BeginPhase(TryFindResource("Update.OtherSessionShort") as string ?? "Update postponed - the app is open on another account");
                    await Task.Delay(2500);
                    return false;
                }

                Logger.Info("Starting app update setup: " + setupPath);
                // The setup is started without its own dialogs. /AUTOSTART and the import preset
                // are passed on, so the setup receives what this launch was started with.
                string arguments = "/VERYSILENT /SUPPRESSMSGBOXES";
                if (_cli.AutoStart)
                    arguments += " /AUTOSTART";
                if (!string.IsNullOrEmpty(_cli.ImportPreset))
                    arguments = arguments + " /RELAUNCHPRESET=\"" + _cli.ImportPreset + "\"";
                Process.Start(setupPath, arguments);
                // The app shuts down right after starting the setup; the true result tells
                // OnStartup to stop.
                Shutdown();
                return true;
            }
            catch (SetupCorruptException ex)
            {
                Logger.Error("Self-update: the installer failed verification, nothing was run", ex);
                // Only a flag is set; the notice appears once the main window is up.
                _startupUpdateCorrupt = true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Self-update failed, continuing with the current version", ex);
                _startupUpdateFailed = true;
                // The antivirus case is told apart only for the wording of the notice.
                _startupUpdateBlockedByAv = IsAntivirusRefusal(ex);
                return false;
            }
        }

        /// <summary>
        /// A key with no matching resource yields an empty label rather than null.
        /// </summary>
        private string SplashLabel(string key) => TryFindResource(key) as string ?? string.Empty;

        /// <summary>How a manually started update check ended.</summary>
        public enum UpdateCheckOutcome
        {
            /// <summary>The server replied and this manager is the latest build - nothing to install.</summary>
            UpToDate,
            /// <summary>A newer manager is published and its offer has been made to the user.</summary>
            NewerAvailable,
            /// <summary>No reply could be obtained at all - see the log for the reason.</summary>
            ServerUnreachable,
            /// <summary>The server replied, but what it sent was not the manager's root.xml.</summary>
            InvalidResponse
        }

        /// <summary>Asks the server, right now, whether a newer manager is published (the Settings
        /// "Check for updates" button), and offers it when there is one.</summary>
        /// <remarks>root.xml is read afresh here rather than taken from the loaded catalog.</remarks>
        public async Task<UpdateCheckOutcome> CheckForAppUpdateManualAsync()
        {
            try
            {
                string rootText = null;
                // root.xml is read from an http address or, for a local path, from a file; any
                // failure, or a local file that does not exist, leaves rootText null and the check
                // reports the server as unreachable.
                await Task.Run(() =>
                {
                    try
                    {
                        if (Brand.RootConfigUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            using (var web = new System.Net.WebClient())
                                rootText = web.DownloadString(Brand.RootConfigUrl);
                        }
                        else if (File.Exists(Brand.RootConfigUrl))
                        {
                            rootText = File.ReadAllText(Brand.RootConfigUrl);
                        }
                    }
                    catch (Exception ex) { Logger.Warn("Manual update check: root unavailable", ex); }
                });
                if (rootText == null) return UpdateCheckOutcome.ServerUnreachable;

                // Only the three values the update needs are filled in, which is enough for
                // CheckForAppUpdate and ExpectedSetupDigest.
                CatalogData catalog = new CatalogData();
                try
                {
                    // Text that is not XML counts as an invalid response. Valid XML that lacks
                    // AppVersion or SetupUrl is reported as up to date, since "newer" cannot hold.
                    XElement root = XDocument.Parse(rootText).Root;
                    catalog.SetupUrl = root?.Element("SetupUrl")?.Value?.Trim();
                    catalog.AppVersion = root?.Element("AppVersion")?.Value?.Trim();
                    catalog.SetupSha256 = root?.Element("SetupSha256")?.Value?.Trim();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Manual update check: invalid root response", ex);
                    return UpdateCheckOutcome.InvalidResponse;
                }

                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                bool newer = !string.IsNullOrEmpty(catalog.AppVersion) && !string.IsNullOrEmpty(catalog.SetupUrl)
                             && Version.TryParse(catalog.AppVersion, out Version latest) && latest > current;
                if (!newer) return UpdateCheckOutcome.UpToDate;

                // CheckForAppUpdate is async void and runs synchronously up to its first await, so
                // its Yes/No dialog has already been answered when this returns.
                CheckForAppUpdate(catalog);
                return UpdateCheckOutcome.NewerAvailable;
            }
            catch (Exception ex)
            {
                Logger.Error("Manual update check failed", ex);
                return UpdateCheckOutcome.ServerUnreachable;
            }
            finally
            {
                // Any attempt counts as a check, reachable or not.
                UpdateCheckStamp.Record(Configuration);
            }
        }

        private async void CheckForAppUpdate(CatalogData catalog, bool interactive = false)
        {
            try
            {
                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                string availableVersion = catalog?.AppVersion;
                // Example: the catalog offers 2.0.0 and this build is 2.0.0, so it is not newer;
                // an interactive call says so and a non-interactive one returns silently.
                if (catalog == null || string.IsNullOrEmpty(availableVersion) || string.IsNullOrEmpty(catalog.SetupUrl) ||
                    !Version.TryParse(availableVersion, out Version latest) || latest <= current)
                {
                    if (interactive)
                    {
                        string upToDate = TryFindResource("Update.UpToDate") as string ?? "You are running the latest version.";
                        string title = TryFindResource("Update.Title") as string ?? "Update";
                        AppDialog.Show(upToDate, title, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return;
                }

                string message = string.Format(TryFindResource("Update.Message") as string ?? "A new version ({0}) is available. Install now?", availableVersion);
                string updateTitle = TryFindResource("Update.Title") as string ?? "Update available";
                MessageBoxResult result = AppDialog.Show(message, updateTitle, MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result != MessageBoxResult.Yes)
                    return;

                string setupPath = Path.Combine(Path.GetTempPath(), "Calvomex.WoTModManager.Setup.exe");
                string setupUrl = catalog.SetupUrl;
                // The same verified download as at start-up, without progress reporting.
                await Task.Run(() => DownloadSetupVerified(setupUrl, setupPath, catalog, catalog.AppVersion, null));
                if (UpdateBlockedByOtherInstance(true)) return;
                Logger.Info("Starting app update setup: " + setupPath);
                // Unlike the start-up path, the setup here gets /SILENT rather than /VERYSILENT.
                Process.Start(setupPath, "/SILENT /SUPPRESSMSGBOXES");
                (MainWindow as MainWindow)?.CloseWithoutAsking();
                Shutdown();
            }
            catch (SetupCorruptException ex)
            {
                Logger.Error("Self-update: the installer failed verification, nothing was run", ex);
                string text = TryFindResource("Update.AppUpdateCorrupt") as string
                    ?? "The downloaded update was damaged and was not installed - running the current version. Check your connection; it will be retried on the next start.";
                string title = TryFindResource("Update.Title") as string ?? "Update";
                AppDialog.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error("Self-update failed", ex);
                bool blockedByAv = IsAntivirusRefusal(ex);
                string text = blockedByAv
                    ? (TryFindResource("Update.AppUpdateBlockedByAv") as string
                        ?? "Your antivirus removed the downloaded update before it could be installed, so the current version keeps running. Allow the file in your antivirus and try again.")
                    : (TryFindResource("Update.AppUpdateInstallFailed") as string
                        ?? "The update could not be installed, so the current version keeps running. The diagnostic log has the reason.");
                string title = TryFindResource("Update.Title") as string ?? "Update";
                AppDialog.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>True when Windows refused the file because an antivirus reported it infected or deleted it (ERROR_VIRUS_INFECTED / ERROR_VIRUS_DELETED), anywhere in the exception chain.</summary>
        private static bool IsAntivirusRefusal(Exception exception)
        {
            // Walks the exception and each InnerException; the HResult is reinterpreted as
            // unsigned so it compares with the two constants written in hex.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                const uint virusInfected = 0x800700E1;
                const uint virusDeleted = 0x800700E2;
                uint code = unchecked((uint)current.HResult);
                if (code == virusInfected || code == virusDeleted)
                    return true;
            }
            return false;
        }



        // Gate watcher: while the mod list is gated (no mods published for the detected game version yet),
        // check again so the list appears as soon as they are, without a restart.
        private async System.Threading.Tasks.Task TryLiftGateAsync(MainViewModel mainViewModel, MainWindow window)
        {
            try
            {
                // Nothing to do unless the mod list is gated, and nothing is changed while an
                // install or other work is busy.
                if (!mainViewModel.Mods.IsGated || mainViewModel.Mods.IsBusy)
                    return;

                string clientVersion = null;
                try
                {
                    ClientConfig active = Configuration.Config.Clients.FirstOrDefault(c => c.IsActive);
                    if (active != null) clientVersion = InstallService.DetectVersionFolder(active.Path);
                }
                catch { return; }
                if (clientVersion == null) return;

                CatalogData fresh = null;
                CatalogService service = new CatalogService(Configuration);
                await System.Threading.Tasks.Task.Run(() => fresh = service.LoadCatalog(clientVersion));

                // The gate lifts only when the fresh catalog lists this game version; otherwise
                // nothing changes and the timer retries later.
                if (fresh != null && fresh.AvailableVersions.Count > 0 && fresh.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.Info("Gate lifted: catalog for game version " + clientVersion + " arrived");
                    // The view model switches to the fresh catalog, and its previews are then
                    // mirrored like those of the start-up catalog.
                    mainViewModel.Mods.ReplaceCatalog(fresh);
                    StartPreviewMirror(service, fresh, mainViewModel.Mods);
                    string text = string.Format(TryFindResource("Mods.CatalogArrived") as string ?? "Mods for game version {0} are now available.", clientVersion);
                    mainViewModel.Mods.SetNotice(text, 0);
                    window?.ShowTrayInfo(text);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Gate re-check failed", ex);
            }
        }


        /// <summary>
        /// Runs the periodic background checks on a timer, at least five minutes apart.
        /// </summary>
        private void StartBackgroundUpdates(MainViewModel mainViewModel, MainWindow window)
        {
            int intervalMinutes = Configuration.Config.Options.AutoUpdateIntervalMinutes;
            // The interval is clamped to at least five minutes: a saved 2 becomes 5, and 30 stays
            // 30.
            if (intervalMinutes < 5) intervalMinutes = 5;
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(intervalMinutes) };
            // Ticks run on the UI thread, and the four checks of a tick run one after another,
            // each awaited before the next.
            timer.Tick += async (sender, e) =>
            {
                await TryLiftGateAsync(mainViewModel, window);
                await AnnounceAppUpdateAsync(mainViewModel, window);
                await RunModsAutoUpdateAsync(mainViewModel, window);
                await AnnounceNewPackageAsync(mainViewModel, window);
            };
            timer.Start();
            Logger.Info("Background update timer started (" + intervalMinutes + " min)");
        }

        /// <summary>
        /// Background check of root.xml's AppVersion. Downloads and installs nothing: it keeps the update
        /// hint lit while a newer manager is published, clears it when the server no longer offers a newer
        /// one, and shows the tray balloon once per version. Unreachable or malformed answers change nothing.
        /// </summary>
        private async Task AnnounceAppUpdateAsync(MainViewModel mainViewModel, MainWindow window)
        {
            try
            {
                // Without a view model there is nothing to light, so no request is made.
                if (mainViewModel?.Mods == null) return;
                string rootText = null;
                await Task.Run(() =>
                {
                    try
                    {
                        if (Brand.RootConfigUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            using (var web = new System.Net.WebClient())
                                rootText = web.DownloadString(Brand.RootConfigUrl);
                        }
                        else if (File.Exists(Brand.RootConfigUrl))
                        {
                            rootText = File.ReadAllText(Brand.RootConfigUrl);
                        }
                    }
                    catch { /* an unreachable server changes nothing */ }
                });
                // An unreachable server, unparsable XML or a missing or invalid AppVersion all
                // return here without touching the hint.
                if (rootText == null) return;

                string version = null;
                try { version = XDocument.Parse(rootText).Root?.Element("AppVersion")?.Value?.Trim(); }
                catch { return; }
                if (string.IsNullOrEmpty(version) || !Version.TryParse(version, out Version available)) return;

                // Any successful read counts as a check, whatever it found.
                UpdateCheckStamp.Record(Configuration);

                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                bool pending = mainViewModel.Mods.AppUpdatePending;
                // When the server offers nothing newer, the hint and the stored version are
                // cleared, along with the tray hint.
                if (current == null || available <= current)
                {
                    if (pending)
                        Logger.Info("App update: nothing waiting any more, this app is " + current + " and the server offers " + version);
                    mainViewModel.Mods.AppUpdatePending = false;
                    mainViewModel.Mods.AppUpdateVersion = string.Empty;
                    window?.SetTrayUpdateHint(null);
                    return;
                }

                // Logged only when the hint changes: it was off, or it now shows a different
                // version.
                if (!pending || !string.Equals(mainViewModel.Mods.AppUpdateVersion, version, StringComparison.OrdinalIgnoreCase))
                    Logger.Info("App update waiting: this app is " + current + ", the server offers " + version +
                                " - the Updates dot stays lit until the app itself is updated, which happens on the next start");
                mainViewModel.Mods.AppUpdateVersion = version;
                mainViewModel.Mods.AppUpdatePending = true;
                window?.SetTrayUpdateHint(version);

                // The balloon appears once per version per run; _announcedAppVersion lives only in
                // memory, so a restart may show it again.
                if (string.Equals(_announcedAppVersion, version, StringComparison.OrdinalIgnoreCase)) return;
                _announcedAppVersion = version;
                Logger.Info("A newer manager is available: " + version + " (running " + current.ToString(3) + ")");
                window?.ShowTrayInfo(string.Format(
                    TryFindResource("Update.AvailableBalloon") as string ?? "Version {0} is available. Open the manager and press Check for updates.", version));
            }
            catch (Exception ex) { Logger.Warn("Could not check for a newer manager: " + ex.Message); }
        }

        /// <summary>
        /// The last version announced in a tray balloon during this run; null until the first
        /// announcement.
        /// </summary>
        private string _announcedAppVersion;

        /// <summary>Installs mod updates in the background when the user opted into automatic mod updates.</summary>
        private async Task RunModsAutoUpdateAsync(MainViewModel mainViewModel, MainWindow window)
        {
            if (!Configuration.Config.Options.AutoUpdateMods)
                return;
            // AutoUpdateAsync returns how many mods it updated; zero or less produces no status
            // text and no balloon.
            if (await mainViewModel.Mods.AutoUpdateAsync(Configuration) <= 0)
                return;
            string text = TryFindResource("Mods.UpdatedBackground") as string ?? "Mods were updated in the background";
            mainViewModel.Mods.InstallStatus = text;
            window?.ShowTrayInfo(text);
        }

        /// <summary>
        /// Discovery-only check for a newly published package: if the remote content version differs from the
        /// one loaded at startup, surface a quiet "new package" hint. Downloads nothing and changes nothing -
        /// the user still drives the update. Skipped while an install runs and when the user opted into
        /// automatic mod updates.
        /// </summary>
        private async Task AnnounceNewPackageAsync(MainViewModel mainViewModel, MainWindow window)
        {
            try
            {
                if (mainViewModel?.Mods == null) return;
                // Skipped when mods update automatically, because the auto-update step of the same
                // tick already handles new packages.
                if (Configuration.Config.Options.AutoUpdateMods) return;
                if (mainViewModel.Mods.IsBusy) return;
                string loadedVersion = mainViewModel.Mods.LoadedContentVersion;
                CatalogData fresh = await mainViewModel.Mods.FetchCatalogAsync();
                if (fresh == null) return;
                // The outdated markers are refreshed after every successful fetch, even when the
                // package version is unchanged.
                await mainViewModel.Mods.RefreshOutdatedAsync();
                string newVersion = fresh.ContentVersion;
                // A missing loaded version or an identical new one, compared ordinally, gives no
                // hint.
                if (string.IsNullOrEmpty(loadedVersion) || string.Equals(loadedVersion, newVersion, StringComparison.Ordinal)) return;

                Logger.Info("New mod package published: " + loadedVersion + " -> " + newVersion);
                string text = TryFindResource("Mods.NewPackagePublished") as string ?? "A new mod package has been published";
                mainViewModel.Mods.SetNotice(text, 0);
                window?.ShowTrayInfo(text);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not check for a new mod package", ex);
            }
        }

        /// <summary>At most once per CacheWarningIntervalDays, points out a download cache that has grown
        /// past 20 GB and offers to open the settings to clear it. Informational only - nothing is deleted
        /// automatically.</summary>
        private async void WarnAboutOversizedCache(MainViewModel mainViewModel)
        {
            const long warningBytes = 21474836480L; // 20 GB
            try
            {
                // No date, or one that does not parse, lets the check go ahead. Example: a warning
                // 3 days ago suppresses it, one 7 days ago allows it, and a date in the future
                // gives a negative count, which does not suppress it.
                string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (DateTime.TryParseExact(Configuration.Config.Options.LastCacheWarning, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime lastMention))
                {
                    double daysSinceMention = (DateTime.Now.Date - lastMention.Date).TotalDays;
                    if (daysSinceMention >= 0 && daysSinceMention < CacheWarningIntervalDays)
                        return;
                }

                // The cache is measured on a worker thread because it may hold many large files.
                long bytes = await Task.Run(() => CacheInfo.TotalBytes(Configuration.DataDirectory));
                if (bytes < warningBytes)
                    return;

                string size = Downloader.FormatSize(bytes);
                Logger.Warn("Package cache is oversized: " + size + " (limit " + Downloader.FormatSize(warningBytes) + ")");
                // Recorded before asking, so declining or ignoring it does not bring the question back every launch.
                Configuration.Config.Options.LastCacheWarning = today;
                Configuration.Save();

                string message = string.Format(TryFindResource("Cache.TooBig") as string
                                               ?? "The download cache has grown to {0}.\n\nThese are downloaded mod packages. Clearing them is safe - whatever is needed downloads again.\n\nOpen settings to clear it?",
                    size);
                // Only on Yes does the settings view open; nothing is deleted here.
                if (AppDialog.Show(message, "Calvomex's WoT Mod Manager", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    mainViewModel.ShowSettingsCommand?.Execute(null);
            }
            catch (Exception ex)
            {
                Logger.Warn("Cache size check failed", ex);
            }
        }

        /// <summary>
        /// Counts processes with this process's name other than itself and disposes every Process
        /// object it gets. A failure counts as no other instance, which lets the update go ahead.
        /// </summary>
        private static int OtherInstancesRunning()
        {
            try
            {
                int own = Process.GetCurrentProcess().Id;
                string name = Process.GetCurrentProcess().ProcessName;
                int others = 0;
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try { if (p.Id != own) others++; } finally { p.Dispose(); }
                }
                return others;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not count other instances: " + ex.Message);
                return 0;
            }
        }

        /// <summary>True when installing now would replace a program that is still running elsewhere
        /// (typically on another Windows account): the installer cannot overwrite it.</summary>
        private bool UpdateBlockedByOtherInstance(bool interactive)
        {
            // Zero others means the setup can run; any positive count blocks it, and a dialog
            // explains why only when interactive is true.
            int others = OtherInstancesRunning();
            if (others <= 0) return false;
            Logger.Warn("Update not started: " + others + " other instance(s) of this app are running, most likely on another Windows account - the running program cannot be replaced");
            if (interactive)
                AppDialog.Show(MainWindow,
                    TryFindResource("Update.OtherSession") as string ?? "This program is also running on another Windows account, and a running program cannot be replaced.\n\nSign out of the other account, or close the manager there, then check for updates again.",
                    TryFindResource("Clients.RemoveTitle") as string ?? "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        private void ActivateMainWindow()
        {
            // Nothing happens while MainWindow is not yet the app's main window, as during
            // start-up; presets are held separately by OfferQueuedPresets.
            if (MainWindow is MainWindow window)
            {
                window.ShowFromExternal();
                Logger.Info("Second launch detected - existing window activated");
            }
        }

        /// <summary>
        /// A per-user queue file with one stashed preset path per line; appended by second launches
        /// and consumed by TakeQueuedPresets.
        /// </summary>
        private static string PendingPresetsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calvomex", "WoTModManager", "pending_presets.txt");

        /// <summary>
        /// Copies the preset aside and queues the copy's path for the running instance. The running
        /// window reads it later, when the original may already be gone; the copy is removed once the
        /// import offer has been made.
        /// </summary>
        private static void QueuePresetForRunningInstance(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // The path is made absolute in the launching process, because the running instance
                // has a different current directory. Lines are appended, so several launches queue
                // several presets.
                string stashed = StashPreset(Path.GetFullPath(path));
                string pending = PendingPresetsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(pending));
                File.AppendAllText(pending, stashed + Environment.NewLine);
            }
            catch (Exception) { }
        }

        private static string PendingPresetsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calvomex", "WoTModManager", "pending_presets");

        /// <summary>Returns <paramref name="path"/> itself when the copy fails.</summary>
        private static string StashPreset(string path)
        {
            try
            {
                string folder = PendingPresetsFolder;
                Directory.CreateDirectory(folder);
                // A new GUID as prefix keeps two launches with the same file name from overwriting
                // each other, e.g. "<32 hex digits>_Daily.wotpreset".
                string stashed = Path.Combine(folder, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(path));
                File.Copy(path, stashed, true);
                return stashed;
            }
            catch (Exception) { return path; }
        }

        /// <summary>Deletes only the copies StashPreset made; a preset anywhere else stays where it is.</summary>
        private static void DropStashedPreset(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                string folder = PendingPresetsFolder;
                // Only a path under the stash folder is deleted, compared by full path and
                // ignoring case.
                if (!Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase)) return;
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { /* a lingering copy is harmless */ }
        }

        private static List<string> TakeQueuedPresets()
        {
            var result = new List<string>();
            try
            {
                string pending = PendingPresetsPath;
                if (!File.Exists(pending)) return result;
                // Blank lines are dropped, and the file is deleted after reading, so each queued
                // path is taken only once.
                result.AddRange(File.ReadAllLines(pending)
                    .Select(line => line.Trim()).Where(line => line.Length > 0));
                File.Delete(pending);
            }
            catch (Exception ex) { Logger.Error("Could not read the queued preset files", ex); }
            return result;
        }

        private void OfferQueuedPresets(List<string> paths)
        {
            // An empty or null list does nothing.
            if (paths == null || paths.Count == 0) return;
            // No main window yet (startup still running): hold the presets until it is up.
            if (!(MainWindow?.DataContext is MainViewModel mainViewModel))
            {
                // Held presets are drained in OnStartup once the main window is set.
                _deferredPresets.AddRange(paths);
                Logger.Info("Preset file received during startup, held: " + string.Join(", ", paths));
                return;
            }
            foreach (string path in paths)
            {
                mainViewModel.Mods.OfferPresetImport(path);
                // The stashed copy is removed once the import has been offered; an original file
                // elsewhere is left in place.
                DropStashedPreset(path);
            }
        }

        private void InstallCrashHandlers()
        {
            DispatcherUnhandledException += (sender, args) =>
            {
                Logger.Error("Unhandled UI exception", args.Exception);
                // Marking the exception handled keeps the app running after a UI-thread error; the
                // user sees one notice per session.
                args.Handled = true;
                ShowCrashNoticeOnce();
            };
            // This handler can only log; it cannot stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                Logger.Error("Unhandled exception (terminating: " + args.IsTerminating + ")", args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                Logger.Error("Unobserved background task exception", args.Exception);
                // Marking the exception observed stops the task scheduler from escalating it after
                // logging.
                args.SetObserved();
            };
        }

        private void ShowCrashNoticeOnce()
        {
            if (_crashNoticeShown)
                return;
            // The flag is set before the dialog, so an exception raised while it is open does not
            // open a second one.
            _crashNoticeShown = true;
            try
            {
                MainViewModel vm = Current?.MainWindow?.DataContext as MainViewModel;
                // Yes/No with a send option only when the view model offers SendReport and the
                // configured webhook looks valid; otherwise a plain OK notice.
                bool canAskSend = vm?.Mods?.SendReport != null && ProblemReportService.LooksLikeWebhook(Brand.ReportWebhook);
                string message = canAskSend
                    ? (TryFindResource("App.CrashNoticeAsk") as string ?? "Something went wrong. The details were written to the log file.\n\nWould you like to send a report so it can be looked at?")
                    : (TryFindResource("App.CrashNotice") as string ?? "Something went wrong. The details were written to the log file.\n\nIf this keeps happening, send a diagnostic report from Settings.");
                // The log path is appended so the user can find the details.
                MessageBoxResult choice = AppDialog.Show(message + "\n\n" + (Logger.LogPath ?? string.Empty),
                    "Calvomex's WoT Mod Manager", canAskSend ? MessageBoxButton.YesNo : MessageBoxButton.OK, MessageBoxImage.Warning);
                if (canAskSend && choice == MessageBoxResult.Yes)
                    vm.Mods.SendReport(TryFindResource("Report.CrashPrefill") as string ?? "The app showed an error message.");
            }
            catch
            {
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info("Application exiting");
            // Copies the log again so it includes the exit entry; the mutex and the event are
            // released after it.
            CopyLogIfRequested();
            _instanceMutex?.Dispose();
            _activationEvent?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Marks a setup that failed its hash check, so both update paths can tell it apart from
        /// download or start failures and word the notice to match.
        /// </summary>
        private sealed class SetupCorruptException : Exception
        {
            public SetupCorruptException(string message) : base(message) { }
        }
    }
}

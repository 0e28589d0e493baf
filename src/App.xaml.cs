/*
 * Starts and runs a WPF mod manager: it makes sure only one copy runs per logon session, loads
 * settings, the mod catalog and the interface, and runs the first-start prompts and background
 * update checks. StartAsync drives the order. A second copy queues its preset file and signals the
 * running copy through named events, and a listener thread in the running copy answers and brings
 * the window forward. A headless command-line path installs a preset with no main window and
 * reports the result as a process exit code. The app updates itself by downloading a setup file,
 * checking its SHA-256 digest and handing over to it, and it releases the instance mutex just
 * before the setup starts. Application-wide tooltip handlers make every ToolTip follow the pointer
 * and let clicks pass through it. Crash handlers log errors and show a single notice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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
        /// <summary>
        /// Named mutex that marks this copy as the one running in the session. The thread that
        /// creates it owns it. It is released only just before an updater or repair setup starts,
        /// and it is disposed on exit.
        /// </summary>
        private Mutex _instanceMutex;
        /// <summary>
        /// Auto-reset event that second copies signal. The background listener thread waits on it
        /// for the whole life of the process.
        /// </summary>
        private EventWaitHandle _activationEvent;
        // Answers the presence check from a second copy (RunningCopy).
        private EventWaitHandle _answerEvent;
        /// <summary>
        /// Guard that lets ShowCrashNoticeOnce show its dialog at most once per process, however
        /// many handlers report errors.
        /// </summary>
        private bool _crashNoticeShown;
        /// <summary>
        /// Days between two oversized-cache prompts. If the last prompt was three days ago, the
        /// check stops. At seven days or more, or when the stored date lies in the future, it goes
        /// on to measure the cache.
        /// </summary>
        private const int CacheWarningIntervalDays = 7;
        /// <summary>
        /// Attached to the element that owns a tooltip. It stores the pointer position, relative to
        /// that element, at the moment the tooltip opened. The move handler measures every offset
        /// from this point.
        /// </summary>
        private static readonly DependencyProperty TipOriginProperty =
            DependencyProperty.RegisterAttached("TipOrigin", typeof(Point), typeof(App),
                new PropertyMetadata(default(Point)));
        /// <summary>
        /// Marks an element whose MouseMove handler and whose tooltip's Opened handler are already
        /// attached. Later openings then never attach a second copy of either handler.
        /// </summary>
        private static readonly DependencyProperty TipTrackedProperty =
            DependencyProperty.RegisterAttached("TipTracked", typeof(bool), typeof(App),
                new PropertyMetadata(false));
        /// <summary>
        /// Attached to the ToolTip and pointing back to its element, because the Opened handler
        /// receives only the tooltip and needs the element to measure the pointer against.
        /// </summary>
        private static readonly DependencyProperty TipOwnerProperty =
            DependencyProperty.RegisterAttached("TipOwner", typeof(FrameworkElement), typeof(App),
                new PropertyMetadata(null));

        // Every ToolTip in the app goes click-through. A tooltip sits over the thing it
        // annotates, and a real window catches the mouse anywhere on it while the bubble
        // is up, so a click would only dismiss the bubble. With WS_EX_TRANSPARENT the
        // window passes clicks through to whatever is under the pointer.
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        /// <summary>
        /// Index that selects the extended window style. The two flags below are OR-ed into that
        /// style value.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_LAYERED = 0x80000;

        /// <summary>
        /// Class handler that runs for every FrameworkElement's ToolTipOpening. It records where
        /// the pointer is and resets both offsets, so the tip starts at its default place. It
        /// attaches the follow handlers once per element.
        /// </summary>
        private static void OnAnyToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // Any failure is only logged, and the tooltip then opens as WPF would place it without
            // the following behavior.
            try
            {
                var element = sender as FrameworkElement;
                // Only an element whose ToolTip property holds a ToolTip object is tracked. A
                // tooltip given as a plain string or other content fails the cast and is left
                // alone.
                var tip = element?.ToolTip as ToolTip;
                if (tip == null) return;

                // Stored so that OnToolTipOpened, which receives only the tooltip, can take the
                // pointer position again on the right element.
                tip.SetValue(TipOwnerProperty, element);
                element.SetValue(TipOriginProperty, System.Windows.Input.Mouse.GetPosition(element));
                // Offsets left over from the last time the tip was shown would otherwise push it
                // away from its default position at once.
                tip.HorizontalOffset = 0;
                tip.VerticalOffset = 0;

                if (!(bool)element.GetValue(TipTrackedProperty))
                {
                    element.SetValue(TipTrackedProperty, true);
                    // These handlers stay attached for as long as the element lives. The
                    // TipTracked flag set just above is what keeps them from piling up on the next
                    // opening.
                    element.MouseMove += OnToolTipOwnerMouseMove;
                    tip.Opened += OnToolTipOpened;
                }

                // Inside the selected panel the tooltip opens without its popup animation.
                if (IsInsideSelectedPanel(element))
                {
                    // The Popup that hosts the tooltip is found as its logical parent. When that
                    // lookup returns nothing, the animation is left as it was.
                    var popup = LogicalTreeHelper.GetParent(tip) as Popup;
                    if (popup != null) popup.PopupAnimation = PopupAnimation.None;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Tooltip tracking failed", ex);
            }
        }

        /// <summary>
        /// Moves an open tooltip by exactly how far the pointer has moved since the tip opened. For
        /// example, origin (10,5) and pointer now at (25,9) give offsets 15 and 4, so the bubble
        /// shifts 15 right and 4 down.
        /// </summary>
        private static void OnToolTipOwnerMouseMove(object sender, MouseEventArgs e)
        {
            var owner = sender as FrameworkElement;
            var tip = owner?.ToolTip as ToolTip;
            // Movement while the tip is closed is ignored. The next opening records a fresh origin
            // anyway.
            if (owner == null || tip == null || !tip.IsOpen) return;

            Point origin = (Point)owner.GetValue(TipOriginProperty);
            Point current = e.GetPosition(owner);
            tip.HorizontalOffset = current.X - origin.X;
            tip.VerticalOffset = current.Y - origin.Y;
        }

        /// <summary>
        /// Runs once the popup's window exists. Only then does an HwndSource exist to change the
        /// window style on.
        /// </summary>
        private static void OnToolTipOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                var tip = sender as ToolTip;
                if (tip == null) return;
                MakeWindowClickThrough(tip);
                // The pointer position is taken again on the owner now that the tooltip is open.
                var owner = tip.GetValue(TipOwnerProperty) as FrameworkElement;
                if (owner == null) return;
                // The pointer can move between Opening and Opened. Taking the origin again here,
                // and zeroing the offsets, keeps the first MouseMove from jumping the tip by that
                // distance.
                owner.SetValue(TipOriginProperty, System.Windows.Input.Mouse.GetPosition(owner));
                tip.HorizontalOffset = 0;
                tip.VerticalOffset = 0;
            }
            catch (Exception ex)
            {
                Logger.Warn("Tooltip anchoring failed", ex);
            }
        }

        /// <summary>
        /// Walks up the visual parents from the element to the root. It is true when the element
        /// itself or any ancestor is named exactly "SelectedPanel" (case-sensitive).
        /// </summary>
        private static bool IsInsideSelectedPanel(DependencyObject element)
        {
            // The loop ends when GetParent returns null, so an element outside any visual tree is
            // checked only by its own name.
            for (var node = element; node != null; node = VisualTreeHelper.GetParent(node))
                if (node is FrameworkElement fe && fe.Name == "SelectedPanel") return true;
            return false;
        }

        // WS_EX_TRANSPARENT makes the tooltip's window transparent to the mouse, so clicks
        // reach the control underneath.
        private static void MakeWindowClickThrough(Visual visual)
        {
            try
            {
                // Before the tooltip has a window, FromVisual yields no HwndSource and the style
                // is left unchanged.
                if (PresentationSource.FromVisual(visual) is HwndSource source)
                {
                    // Reads the current extended style first, so the OR below only adds bits and
                    // keeps every style the window already has.
                    int ex = GetWindowLong(source.Handle, GWL_EXSTYLE);
                    // This runs on every opening. OR-ing flags that are already set changes
                    // nothing, so applying it again does no harm.
                    SetWindowLong(source.Handle, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_LAYERED);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Click-through window style failed", ex);
            }
        }
        /// <summary>
        /// Settings service. TakeOverFromSilentCopy may already have loaded it; otherwise
        /// StartAsync creates and loads it. StartLogForFailure falls back to a new instance while
        /// it is still null.
        /// </summary>
        public ConfigurationService Configuration { get; private set; }

        /// <summary>
        /// Starts as a default options object, so CliError and FailStartup can read it before
        /// ParseCommandLine has run.
        /// </summary>
        private CommandLine.CliOptions _cli = new CommandLine.CliOptions();
        /// <summary>
        /// True until the main window has been shown and the splash closed. FailStartup uses it to
        /// choose between exiting and staying up, and ActivateMainWindow uses it to answer a second
        /// launch that arrives during startup.
        /// </summary>
        private bool _starting = true;

        // Test switches for the server message and the new-mods list.
        public static bool TestMessages => CommandLine.TestMessages;
        public static bool TestNewMods => CommandLine.TestNewMods;
        public static int TestNewCount => CommandLine.TestNewCount;

        // Presets that arrived before the window existed; offered once it does.
        private readonly List<string> _deferredPresets = new List<string>();

        /// <summary>
        /// Reports a command-line install failure. It always writes the log, and shows a dialog
        /// only when message boxes are not suppressed. The caller sets the matching exit code and
        /// returns.
        /// </summary>
        private void CliError(string message)
        {
            Logger.Error("Command-line install: " + message, null);
            if (!_cli.SuppressMsgBoxes)
                AppDialog.Show(message, "Calvomex's WoT Mod Manager", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Static constructor. It runs once, before the App type is first used, so even exceptions
        /// thrown before OnStartup reach the AppDomain handler and a log.
        /// </summary>
        static App()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // The handler only records the error. When IsTerminating is true, the process
                // still ends after it returns.
                Logger.Error("Unhandled exception (terminating: " + args.IsTerminating + ")",
                    args.ExceptionObject as Exception);
                // Starts the log late if nothing has written to it yet, so the message above is
                // not lost.
                StartLogForFailure();
            };

            // Windows formats decimals by the regional settings ("1,98 GB" in fi-FI). The app
            // runs in en-US; the interface language is shown through LocalizationService.
            WindowsUiCulture = System.Globalization.CultureInfo.CurrentUICulture;
            // The Windows culture is captured before these lines, because afterwards
            // CurrentUICulture reads en-US. Both the default for threads created later and the
            // current thread are set.
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture =
                System.Globalization.CultureInfo.GetCultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentUICulture =
                System.Globalization.CultureInfo.GetCultureInfo("en-US");
        }

        /// <summary>
        /// Windows UI culture from before the override. LocalizationService receives it at startup
        /// to know the system language.
        /// </summary>
        private static readonly System.Globalization.CultureInfo WindowsUiCulture;

        /// <summary>
        /// async void override. Any exception StartAsync throws, before or after an await, lands in
        /// the catch here and is not lost. base.OnStartup runs first so Startup event handlers
        /// still fire.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                await StartAsync(e);
            }
            catch (Exception ex)
            {
                // Every startup failure goes through one exit path, which decides whether to keep
                // the app or end it.
                FailStartup(ex);
            }
        }

        /// <summary>
        /// Logs the failure and makes sure a log file exists. Once the window is up, it only shows
        /// the crash notice and the app keeps running. Before that, it ends the process with exit
        /// code 9.
        /// </summary>
        private void FailStartup(Exception exception)
        {
            Logger.Error("Startup failed", exception);
            StartLogForFailure();
            if (!_starting)
            {
                ShowCrashNoticeOnce();
                return;
            }
            // Until the window exists there is no handler for an unexpected exception, so
            // without this the process would die with nothing on screen.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // A headless run with suppressed message boxes gets no dialog and only the exit code.
            if (!_cli.SuppressMsgBoxes)
                ShowCrashNoticeOnce();
            // Code 9 is the same code the command-line install reports for a crash.
            Shutdown(9);
        }

        // Starting this early is what lets a crash write a log at all. Only called on the
        // failure path, once nothing has been written yet.
        private static void StartLogForFailure()
        {
            try
            {
                // Returns at once when logging already runs, so calling this more than once is
                // harmless.
                if (Logger.IsStarted) return;
                // Uses the app's loaded settings when there are any. Otherwise a new
                // ConfigurationService is used only for its data directory.
                var settings = (Application.Current as App)?.Configuration ?? new ConfigurationService();
                Logger.Initialize(settings.DataDirectory);
            }
            catch (Exception)
            {
                // The settings file may be the thing that is broken; without it there is
                // nowhere to put a log either.
            }
        }

        /// <summary>
        /// The order of steps matters. The elevated helper check comes before anything else, then
        /// command-line parsing, crash and tooltip handlers, and the single-instance handshake.
        /// Settings and the log follow. The uninstall and headless runs leave before any window.
        /// Then come the theme, splash, catalog, self-update, main window, one-shot prompts and
        /// background work.
        /// </summary>
        private async Task StartAsync(StartupEventArgs e)
        {
            // Captured before any language is applied, so a first run can pick a language from
            // Windows.
            LocalizationService.RememberWindowsLanguage(WindowsUiCulture);
            // An elevated helper run does its one job and exits before anything else starts.
            int helperExitCode;
            // When the arguments mark an elevated helper run, the helper returns its own exit code
            // and the app ends with it.
            if (CatalogActionInstaller.TryHandleElevatedCommand(e.Args, out helperExitCode))
            {
                Shutdown(helperExitCode);
                return;
            }
            // Parsed only after the helper check, because the helper run understands arguments
            // this parser does not.
            _cli = CommandLine.ParseCommandLine(e.Args);
            // Installed early, so faults in the rest of startup are logged and handled instead of
            // ending the process.
            InstallCrashHandlers();
            // A class handler on FrameworkElement receives ToolTipOpening for every element of
            // that type and its subclasses anywhere in the app, with no per-control wiring.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.ToolTipOpeningEvent,
                new ToolTipEventHandler(OnAnyToolTipOpening));
            ToolTipWatch.Start();
            ScrollThumbPacer.Start();

            // One copy per session; a second copy hands its preset to the running one.
            string mutexName = "Local\\Calvomex.WoTModManager.Instance";
            string activationName = "Local\\Calvomex.WoTModManager.Activate";
            string answerName = "Local\\Calvomex.WoTModManager.Answer";
            // initiallyOwned is true, so a copy that creates the mutex owns it at once. A copy
            // that finds it already there does not get ownership and has to wait for it later
            // through TakeInstanceMutex.
            _instanceMutex = new Mutex(true, mutexName, out bool createdNew);
            if (!createdNew)
            {
                // A headless second copy neither hands over nor asks. It ends at once with exit
                // code 6.
                if (_cli.Headless)
                {
                    Shutdown(6);
                    return;
                }
                // Queued before the running copy is woken, so the listener finds the preset in the
                // queue file when the activation signal arrives.
                QueuePresetForRunningInstance(_cli.ImportPreset);
                // The running copy is asked to come forward. Only when it does not answer is
                // the user offered to end it, and this copy then carries on as the only one.
                if (!TakeOverFromSilentCopy(activationName, answerName))
                {
                    Shutdown();
                    return;
                }
                // The preset is already in the queue file. Clearing it here keeps it from being
                // offered twice, once from the queue and once from the command line.
                _cli.ImportPreset = null;
            }

            // Only the copy that holds the mutex creates the answer event that second copies wait
            // on.
            _answerEvent = RunningCopy.CreateAnswer(answerName);
            // AutoReset means each Set from a second copy releases exactly one WaitOne. Each
            // launch therefore produces one activation pass.
            _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, activationName);
            Thread listener = new Thread(() =>
            {
                // WaitOne returns true on every signal, so the loop never ends. The thread is a
                // background thread, so it does not keep the process alive on exit.
                while (_activationEvent.WaitOne())
                {
                    // Taken on the listener thread, before the window gets to it: the
                    // dispatcher is the one thing that may be stuck.
                    _answerEvent?.Set();
                    // A headless run leaves the queue file alone, so those presets stay for the
                    // next interactive start.
                    List<string> queued = _cli.Headless ? new List<string>() : TakeQueuedPresets();
                    // Activation and preset offers must touch WPF objects, so they are posted to
                    // the UI thread along with the list already taken.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        ActivateMainWindow();
                        OfferQueuedPresets(queued);
                    }));
                }
            });
            // As a background thread, the listener is ended together with the process instead of
            // blocking exit.
            listener.IsBackground = true;
            listener.Start();

            // Brand overrides are read from the program folder before the root configuration URL
            // is logged and used.
            Brand.LoadOverrides(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brand.override.xml"));

            // TakeOverFromSilentCopy may already have created and loaded the settings. In that
            // case they are reused and not read again.
            if (Configuration == null)
            {
                Configuration = new ConfigurationService();
                Configuration.Load();
            }
            // The log may already be running from a second-launch takeover or a failure path.
            // Initialize is called only when it is not.
            if (!Logger.IsStarted)
                Logger.Initialize(Configuration.DataDirectory);
            Logger.Info("Data folder: " + Configuration.DataDirectory);
            Logger.Info("Root config URL: " + Brand.RootConfigUrl);
            Logger.Info("Windows startup launch: " + (_cli.AutoStart ? "yes" : "no"));
            // One-shot prompts are decided up front and written to disk, so they are asked exactly once
            // even though their dialogs only run after the window exists. Existing installs are
            // recognized by their settings already existing and are never asked.
            var opts = Configuration.Config.Options;
            // Null means not yet decided. Only a fresh install, where no settings file was found,
            // gets a pending tour. For example, a new install reads LoadedFromDisk false, so true
            // is stored. Saving at once fixes the answer for every later start.
            if (!opts.GuidedTourPending.HasValue)
            {
                opts.GuidedTourPending = !Configuration.LoadedFromDisk;
                Configuration.Save();
            }
            Logger.Info("Settings read from disk: " + (Configuration.LoadedFromDisk ? "yes" : "no, started on defaults"));
            Logger.Info("One-shot state: legacy migration offered=" + opts.LegacyMigrationOffered
                + ", welcome shown=" + opts.GuidedTourWelcomeShown
                + ", tour pending=" + opts.GuidedTourPending
                + ", new baseline done=" + opts.NewBaselineDone
                + ", last server message=" + (string.IsNullOrEmpty(opts.LastMessageId) ? "none" : opts.LastMessageId));

            // The uninstaller asks for the mods to be removed from every known client.
            foreach (string arg in e.Args)
                if (arg.Equals("--uninstall-mods", StringComparison.OrdinalIgnoreCase))
                {
                    // Checked before the headless run, so the uninstaller's flag wins over any
                    // install switches and no window is ever created.
                    UninstallModsFromAllClients();
                    Shutdown();
                    return;
                }

            // The headless install ends the app from its own finally block. StartAsync only
            // returns after it.
            if (_cli.Headless)
            {
                await RunCommandLineInstallAsync();
                return;
            }

            // Collected off the startup path, and only once per run.
            Task.Run(() =>
            {
                // Runs without being awaited. Its exception is caught inside, so the task never
                // faults and reaches the unobserved-task handler.
                try
                {
                    Logger.Block("Environment:", Services.Diagnostics.EnvironmentInfo.Collect());
                }
                catch (Exception ex)
                {
                    Logger.Warn("Environment probe failed", ex);
                }
            });

            // Theme and accent are applied before any window exists, so the splash already draws
            // in the chosen colors. Any theme value other than "Light" means dark.
            ThemeService.AccentChoice = Configuration.Config.Options.AccentChoice;
            ThemeService.Apply(Configuration.Config.Options.Theme != "Light");
            // The first-run choice is saved at once, so the next start reads it from the settings
            // and does not pick again.
            if (!Configuration.LoadedFromDisk)
            {
                // First start: the language the installer ran in decides the interface language.
                Configuration.Config.Language = LocalizationService.PickForFirstRun(ConfigurationService.InstallerLanguage);
                Configuration.Save();
            }
            // Applied after a possible first-run pick, so the splash text is already in the chosen
            // language.
            LocalizationService.Apply(Configuration.Config.Language);
            ScrollBarAutoHide.Apply(Configuration.Config.Options.AutoHideScrollbars);
            UiScaleService.Apply(Configuration.Config.Options.UiScale);

            // The splash is shown before the catalog loads. Its show time is recorded for the
            // minimum display time below.
            var splash = new SplashWindow();
            splash.Show();
            var shownAt = DateTime.UtcNow;

            // The installed game version decides which mod list is fetched, so the list follows
            // the folder that will actually be updated.
            string clientVersion = null;
            // Any error while detecting the folder leaves clientVersion null, and the catalog is
            // then requested with no game version.
            try
            {
                var active = Configuration.Config.Clients.FirstOrDefault(c => c.IsActive);
                if (active != null)
                    clientVersion = InstallService.DetectVersionFolder(active.Path);
            }
            catch { }

            CatalogData catalog = null;
            var catalogService = new CatalogService(Configuration);
            // The catalog loads on the thread pool. Its progress callback runs on that thread, so
            // each update is posted to the dispatcher before it touches the splash. The catalog
            // stays null when loading gives nothing back.
            await Task.Run(() => catalog = catalogService.LoadCatalog(clientVersion,
                (key, percent, done, total) => Dispatcher.BeginInvoke((Action)(() =>
                    splash.SetProgress(SplashLabel(key), percent, done, total)))));

            // Only after the catalog - self-update compares its version, and a missing catalog must
            // never be confused with an equal one.
            splash.SetProgress(SplashLabel("Splash.CheckingUpdate"), 45, -1, -1);
            // True means the setup was started and Shutdown called. StartAsync stops here before
            // any main window is built.
            if (await TrySelfUpdateAsync(catalog, splash)) return;

            // After the self-update: an update that replaces the app shuts it down, and no
            // window should be built that would have to be torn down again straight away.
            splash.SetProgress(SplashLabel("Splash.Opening"), 65, -1, -1);
            // The view model gets the catalog even when it is null. The later steps that read the
            // catalog test for null themselves.
            var mainViewModel = new MainViewModel(Configuration, catalog);
            var window = new MainWindow(Configuration) { DataContext = mainViewModel };
            // Null keeps the current label and fills the bar to 100 percent.
            splash.SetProgress(null, 100, -1, -1);
            // Held until the splash has been on screen long enough for its animation to play
            // through once.
            var shown = DateTime.UtcNow - shownAt;
            // For example, a catalog that loaded in 300 ms leaves 900 ms to wait. One that took 2
            // s gives a negative remainder, so no wait at all.
            var remaining = TimeSpan.FromMilliseconds(1200) - shown;
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining);
            // Set explicitly because WPF makes the first window created its MainWindow when none
            // is set. Here that would be the splash, and closing the splash would then end the app
            // under OnMainWindowClose.
            MainWindow = window;
            // A Windows logoff or shutdown closes the window without its usual confirmation.
            SessionEnding += delegate(object sender, SessionEndingCancelEventArgs args) { window.CloseWithoutAsking(); };
            // The tray hint is set once now and then kept current each time the outdated count
            // changes.
            window.SetTrayModsHint(mainViewModel.Mods.OutdatedCount);
            mainViewModel.Mods.OutdatedChanged += delegate { window.SetTrayModsHint(mainViewModel.Mods.OutdatedCount); };
            // When the catalog switches to another game version, what is new in that list is
            // shown once the startup notice is done.
            mainViewModel.CatalogGameVersionChanged += delegate(CatalogData switched)
            {
                // Posted at ApplicationIdle. A switch is shown only after the startup pass is done
                // and while no deferred pass is waiting. A waiting pass reads
                // mainViewModel.Catalog itself, so it already covers the switched list.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (_whatsNewStartDone && !_whatsNewWaiting)
                        ShowWhatsNewOnce(mainViewModel, window, switched, false, afterSwitch: true);
                }), DispatcherPriority.ApplicationIdle);
            };
            // A launch at Windows startup shows the window minimized and without activating it, so
            // it does not take focus from whatever the user opened.
            if (_cli.AutoStart)
            {
                if (Configuration.Config.Options.MinimizeToTray)
                {
                    window.WindowState = WindowState.Minimized;
                    window.ShowActivated = false;
                    // Shown once and hidden at once, so the window exists as a real window while
                    // nothing stays on screen or in the taskbar.
                    window.Show();
                    window.Hide();
                    // The notification-area icon is what brings a copy hidden this way back -
                    // without one the window is shown after all.
                    if (!window.EnsureTrayIcon()) window.Show();
                }
                else
                {
                    window.WindowState = WindowState.Minimized;
                    window.ShowActivated = false;
                    window.Show();
                }
                // Put back, so any later Show, such as from the tray, activates the window
                // normally.
                window.ShowActivated = true;
            }
            else window.Show();
            splash.Close();
            // From here on, FailStartup keeps the app running, and a second launch finds a real
            // MainWindow to bring forward.
            _starting = false;

            // The manager's own libraries are checked up front: missing ones are offered a
            // repair, ones Windows refused to load get an explanation of Smart App Control.
            var windowsBlockedLibraries = new List<string>();
            // MissingLibraries returns the missing files and fills the second list with the files
            // Windows refused to load.
            var missingLibraries = AppIntegrity.MissingLibraries(null, windowsBlockedLibraries);
            if (missingLibraries.Count > 0)
                Logger.Error("The application's own libraries are missing: "
                             + string.Join(", ", missingLibraries), null);
            // Blocked files take priority. They get only the Smart App Control explanation,
            // because a reinstall would put back the same unsigned files.
            if (windowsBlockedLibraries.Count > 0)
            {
                Logger.Error("Smart App Control in Windows did not let the application's own libraries load: "
                             + string.Join(", ", windowsBlockedLibraries), null);
                OfferRepair(null, stoppedByWindows: true);
            }
            else if (missingLibraries.Count > 0)
                OfferRepair(missingLibraries);

            // Previews start downloading only now, after the window is shown, so they do not
            // compete with catalog loading or the self-update.
            StartPreviewMirror(catalogService, catalog, mainViewModel.Mods);

            // Deciding the import must happen before the welcome window: the window must know whether
            // the old modpack was found.
            var legacyFound = opts.LegacyMigrationOffered
                ? null
                : LegacyModpackService.Detect(catalog);
            // Detection is skipped when the legacy offer was already made, and legacyFound is then
            // null. When the welcome is closed without a choice, StartAsync returns here and the
            // tour, prompts, background timer and queued presets are all skipped for this run.
            if (!await OfferWelcomeOnceAsync(window, legacyFound != null)) return;
            // A tour still pending after the welcome means a tour window will show. That counts as
            // a startup window, so What's new waits for the next start.
            if (opts.GuidedTourPending == true)
                _startupWindowShown = true;
            if (!await window.OfferGuidedTourOnceAsync()) return;
            OfferLegacyMigrationOnce(mainViewModel, catalog, legacyFound);
            ShowServerMessageOnce(catalog);
            mainViewModel.Mods.ShowOfflineNoticeIfStale();
            // Both flags come from TrySelfUpdateAsync. Corrupt is checked first, so a failed
            // digest check gets its own notice even if the general flag was also set.
            if (_startupUpdateCorrupt)
            {
                mainViewModel.Mods.SetNotice(TryFindResource("Update.AppUpdateCorrupt") as string
                    ?? "The downloaded update was damaged and was not installed - running the current version. Check your connection; it will be retried on the next start.", 0, false);
            }
            else if (_startupUpdateFailed)
            {
                // An antivirus refusal, found in the exception chain, gets its own explanation.
                // Any other failure points to the log.
                mainViewModel.Mods.SetNotice(_startupUpdateBlockedByAv
                    ? TryFindResource("Update.AppUpdateBlockedByAv") as string
                        ?? "Your antivirus removed the downloaded update before it could be installed, so the current version keeps running. Allow the file in your antivirus and try again."
                    : TryFindResource("Update.AppUpdateInstallFailed") as string
                        ?? "The update could not be installed, so the current version keeps running. The diagnostic log has the reason.", 0, false);
            }

            // The periodic checks start only after the one-shot prompts, so none of them opens a
            // dialog during the startup sequence.
            StartBackgroundUpdates(mainViewModel, window);
            // Not awaited. The counts arrive while the rest of startup continues.
            _ = mainViewModel.Mods.RefreshLiveCountsAsync();
            ModCountService.Report(Configuration, null, mainViewModel.Mods.GameRegion);
            // async void, so the cache check runs by itself and startup goes on without waiting
            // for its disk scan.
            WarnAboutOversizedCache(mainViewModel);

            // Order is the command-line preset first, then the queue file, then presets that came
            // in during startup. For example, queue [A,B], command line C and deferred [D] give
            // [C,A,B,D].
            var queued = TakeQueuedPresets();
            if (!string.IsNullOrEmpty(_cli.ImportPreset))
                queued.Insert(0, _cli.ImportPreset);
            queued.AddRange(_deferredPresets);
            _deferredPresets.Clear();
            OfferQueuedPresets(queued);

            // Any startup window, or any preset about to be offered, postpones What's new to the
            // next start instead of stacking a second dialog.
            ShowWhatsNewOnce(mainViewModel, window, catalog, _startupWindowShown || queued.Count > 0);
            // From here on, a catalog switch may show What's new directly.
            _whatsNewStartDone = true;

            // Last, and after the presets above: the user may be about to choose the modpack
            // themselves this start, and a silent replacement must never start underneath that.
            Logger.Info("Mods auto-update: " + (Configuration.Config.Options.AutoUpdateMods
                ? "on" : "off (mods change only when asked)"));
            // The window argument is null, so a startup auto-update sets the status text but sends
            // no tray balloon.
            await RunModsAutoUpdateAsync(mainViewModel, null);
        }

        // Downloads every catalog preview in the background when the list is loaded, so
        // hovering a row shows the screenshot at once instead of after a round trip to the
        // server. Requests coming in while a pass runs wait their turn on the same thread,
        // so two mirrors never run over the same cache at once.
        private static readonly object PreviewMirrorLock = new object();
        /// <summary>
        /// True while a mirror pass is queued or running. It is read and written only under
        /// PreviewMirrorLock.
        /// </summary>
        private static bool _previewMirrorRunning;
        /// <summary>
        /// Holds only the newest request that came in during a pass. Three requests during one pass
        /// leave just the third to run next.
        /// </summary>
        private static Tuple<CatalogService, CatalogData, ModsViewModel> _previewMirrorPending;

        /// <summary>
        /// Begins a mirror pass or, when one is already running, leaves the request for that pass
        /// to take next. If any argument is null, the request is ignored.
        /// </summary>
        internal static void StartPreviewMirror(CatalogService service, CatalogData catalog, ModsViewModel mods)
        {
            if (service == null || catalog == null || mods == null) return;
            lock (PreviewMirrorLock)
            {
                if (_previewMirrorRunning)
                {
                    _previewMirrorPending = Tuple.Create(service, catalog, mods);
                    return;
                }
                _previewMirrorRunning = true;
            }
            // The flag is set before the pass is queued and cleared only inside RunPreviewMirror's
            // lock, once no request remains.
            ModsViewModel.PreviewMirrorActive = true;
            Task.Run(() => RunPreviewMirror(service, catalog, mods));
        }

        /// <summary>
        /// Loops over passes. After each pass it takes the pending request, if any, so mirror work
        /// never runs twice at once.
        /// </summary>
        private static void RunPreviewMirror(CatalogService service, CatalogData catalog, ModsViewModel mods)
        {
            bool again;
            do
            {
                // Refreshes the preview shown in the open window as files arrive.
                Action refresh = delegate
                {
                    // Nothing is posted once the application or its dispatcher is gone or shutting
                    // down, as happens when the app closes during a pass.
                    Dispatcher dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                        return;
                    dispatcher.BeginInvoke((Action)(() => mods.RefreshCurrentPreview()));
                };
                try
                {
                    // Starts at the current tick count, so the first progress callback refreshes
                    // at once.
                    int nextRefresh = Environment.TickCount;
                    service.MirrorDeferredPreviews(catalog, () =>
                    {
                        int now = Environment.TickCount;
                        // Environment.TickCount wraps to negative after about 24.9 days. Comparing
                        // the difference instead of the raw values keeps the throttle right across
                        // the wrap.
                        if (now - nextRefresh < 0) return;
                        // At most one refresh per second. Callbacks that come sooner are dropped
                        // until the next second.
                        nextRefresh = now + 1000;
                        refresh();
                    });
                }
                catch (Exception ex)
                {
                    // Advisory - the preview simply arrives when it is opened instead.
                    Logger.Warn("Background preview download failed", ex);
                }
                // Uses the same lock as StartPreviewMirror. A request either becomes pending
                // before this point and is picked up here, or comes after the running flag is
                // cleared and starts its own pass.
                lock (PreviewMirrorLock)
                {
                    var pending = _previewMirrorPending;
                    _previewMirrorPending = null;
                    again = pending != null;
                    if (!again)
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
                // One refresh after every pass, not throttled, so files that arrived in the last
                // second still show.
                refresh();
            }
            while (again);
        }

        // The unattended preset run: the same models and same engine as the interface, with no
        // window. Exit codes: 1 no catalog, 2 bad game folder, 3 nothing selected, 4 install
        // errors, 5 game running, 7 version not supported, 8 unreadable selection, 9 crash.
        private async Task RunCommandLineInstallAsync()
        {
            // Stays 0 unless a step sets a code. The finally block always ends the process with
            // this value.
            int exitCode = 0;
            SplashWindow splash = null;
            // Shutdown(exitCode) below ends the run: an error dialog shown with no splash would
            // otherwise be the main window and end it with 0 when closed.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                // The theme and language are applied even without a splash, because dialog text
                // and install labels come from the resources.
                Services.ThemeService.AccentChoice = Configuration.Config.Options.AccentChoice;
                Services.ThemeService.Apply(Configuration.Config.Options.Theme != "Light");
                Services.LocalizationService.Apply(ResolveCliLanguage());
                Logger.Info("Command-line install: silent=" + _cli.Silent + " verysilent=" + _cli.VerySilent
                    + " suppressmsgboxes=" + _cli.SuppressMsgBoxes
                    + (_cli.Dir == null ? "" : " dir=" + _cli.Dir)
                    + (_cli.Preset == null ? "" : " preset=" + _cli.Preset));
                // /VERYSILENT gives no splash. splash then stays null, and every later use goes
                // through ?..
                if (!_cli.VerySilent)
                {
                    splash = new SplashWindow();
                    splash.Show();
                }

                string clientPath;
                if (!string.IsNullOrEmpty(_cli.Dir))
                {
                    // FromFolder returns null for a folder that is not a game folder. That gives
                    // exit code 2.
                    var detected = GameClientService.FromFolder(_cli.Dir);
                    if (detected == null) { CliError("Not a valid game folder (no WorldOfTanks.exe): " + _cli.Dir); exitCode = 2; return; }
                    clientPath = detected.Path;
                    // The chosen client becomes the saved one, unless that exact folder already is.
                    var existing = Configuration.Config.Clients.FirstOrDefault(c =>
                        string.Equals(c.Path, clientPath, StringComparison.OrdinalIgnoreCase));
                    // Every saved client is set inactive first, so exactly one client, the chosen
                    // folder, is active when saved.
                    foreach (var saved in Configuration.Config.Clients) saved.IsActive = false;
                    if (existing == null)
                        Configuration.Config.Clients.Add(new ClientConfig { Path = clientPath, IsActive = true, Source = "Manual" });
                    else
                        existing.IsActive = true;
                    // Marked as selected, so a later interactive start treats the folder as
                    // chosen.
                    Configuration.Config.Options.ClientSelected = true;
                    Configuration.Save();
                }
                else
                {
                    // With no /DIR, the saved active client is used. A missing or deleted folder
                    // is exit code 2.
                    clientPath = Configuration.Config.Clients.FirstOrDefault(c => c.IsActive)?.Path;
                    if (string.IsNullOrEmpty(clientPath) || !System.IO.Directory.Exists(clientPath))
                    { CliError("No game folder: pass /DIR=\"...\" or pick a client in the app first."); exitCode = 2; return; }
                }

                // The game holds its own files open; an install under it would half-apply.
                if (GameClientService.IsClientRunning(clientPath))
                { CliError(Application.Current.TryFindResource("Mods.GameAlreadyRunning") as string ?? "The game is already running."); exitCode = 5; return; }

                string clientVersion = null;
                // Errors are swallowed. A null version then fails the gate below whenever the
                // catalog lists versions.
                try { clientVersion = InstallService.DetectVersionFolder(clientPath); } catch { }

                CatalogData catalog = null;
                // Only the percent reaches the splash here. The counts are passed as -1 so they
                // stay hidden.
                await Task.Run(() => catalog = new CatalogService(Configuration).LoadCatalog(clientVersion,
                    (key, percent, done, total) => Dispatcher.BeginInvoke((Action)(() =>
                        splash?.SetProgress(SplashLabel(key), percent, -1, -1)))));
                if (catalog == null)
                { CliError(Application.Current.TryFindResource("Mods.CatalogFailedTitle") as string ?? "Could not load the mod list"); exitCode = 1; return; }

                // The gate applies only when the catalog lists any versions. Then the client's
                // version must be in the list, case-insensitively. A test-server folder gets its
                // own message before the version wording is chosen.
                if (catalog.AvailableVersions.Count > 0 && (clientVersion == null
                    || !catalog.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase))))
                {
                    string newer = CatalogService.OldestVersionAbove(catalog.AvailableVersions, clientVersion);
                    CliError(GameClientService.IsTestClient(clientPath)
                        ? "The game in " + clientPath + " is a test server client. Mods are not made for test servers."
                        : (newer == null
                            ? "Mods are not yet updated for game version " + (clientVersion ?? "?") + "."
                            : "The game is version " + clientVersion + ", but the mods on the server are for "
                                + newer + " and newer. Update the game first."));
                    exitCode = 7;
                    return;
                }

                List<string> desiredIds;
                if (!string.IsNullOrEmpty(_cli.Preset))
                {
                    // ResolvePresetIds reports its own error through CliError and returns null,
                    // which becomes exit code 3.
                    desiredIds = CommandLine.ResolvePresetIds(catalog, _cli.Preset, ResolveCliLanguage(), CliError);
                    if (desiredIds == null) { exitCode = 3; return; }
                }
                else
                {
                    // No preset given: only the list this folder's own selection-state file has,
                    // never the client list saved in the settings. Reserved ids are dropped.
                    // A missing list and an unreadable one are different things; only a list that
                    // genuinely cannot be read is reported as unreadable.
                    if (InstallService.ReadSelectionIds(clientPath, out desiredIds) == ManifestSelectionSource.Unreadable)
                    {
                        // Only the unreadable result stops the run, with code 8. A list that is
                        // simply missing goes on to the empty check below.
                        CliError(Application.Current.TryFindResource("Mods.SelectionUnreadable") as string
                            ?? "The list of installed mods in this folder could not be read. Close anything that may be using it and try again, or pass /PRESET=\"name\".");
                        exitCode = 8; return;
                    }
                    // Reserved ids are removed before counting, so a list that holds only reserved
                    // ids counts as nothing selected.
                    desiredIds.RemoveAll(InstallService.IsReservedId);
                    if (desiredIds.Count == 0)
                    { CliError("Nothing is selected for this folder yet. Run the app once to pick mods, or pass /PRESET=\"name\"."); exitCode = 3; return; }
                }

                // The labels come from the resources of the language applied above, with English
                // text when a key is missing.
                var service = new InstallService(catalog)
                {
                    Labels = new InstallLabels
                    {
                        Installing = Application.Current.TryFindResource("Mods.StatusInstalling") as string ?? "Installing",
                        Downloading = Application.Current.TryFindResource("Mods.StatusDownloading") as string ?? "Downloading",
                        Unpacking = Application.Current.TryFindResource("Mods.StatusUnpacking") as string ?? "Unpacking",
                        Removing = Application.Current.TryFindResource("Mods.StatusRemoving") as string ?? "Removing",
                        Cleaning = Application.Current.TryFindResource("Mods.StatusCleaning") as string ?? "Cleaning mods folders...",
                        Patching = Application.Current.TryFindResource("Mods.StatusPatching") as string ?? "Patching",
                        PatchFailed = Application.Current.TryFindResource("Mods.PatchFailed") as string
                            ?? "Patch could not be applied: {0} - {1} ({2})",
                        PatchGameChanged = Application.Current.TryFindResource("Mods.PatchGameChanged") as string
                            ?? "This game version changed {0}, so the options that edit it were skipped. They come back with the next modpack update; the rest of your mods are installed.",
                        PatchUnsupported = Application.Current.TryFindResource("Mods.PatchUnsupported") as string
                            ?? "This option requires a newer version of the application: {0}"
                    },
                    ParallelDownloads = Configuration.Config.Options.ParallelDownloads
                };
                InstallResult result = null;
                // Apply runs on the thread pool. Each progress text is posted to the dispatcher
                // for the splash, which does nothing when there is no splash.
                await Task.Run(() => result = service.Apply(clientPath, desiredIds, false,
                    p => Dispatcher.BeginInvoke((Action)(() => splash?.SetProgress(p.Text, p.Percent, -1, -1))), null));
                // Any error makes the run exit with code 4. The message shows the first error and
                // the count.
                if (result.Errors.Count > 0)
                { CliError("Install finished with " + result.Errors.Count + " error(s) - see the log. First: " + result.Errors[0]); exitCode = 4; return; }
                Logger.Info("Command-line install finished: " + result.Installed + " installed, " + result.Removed + " removed");
                // Counted only when something changed, capped so a slow request cannot hold up the exit.
                if (result.Installed > 0 || result.Removed > 0)
                    await Task.WhenAny(StatsService.SendInstallComplete(Configuration, result.Installed),
                        Task.Delay(TimeSpan.FromMilliseconds(3500)));
            }
            catch (Exception ex)
            {
                // Any exception not handled above becomes exit code 9. The finally block still
                // copies the log and shuts down.
                Logger.Error("Command-line install crashed", ex);
                exitCode = 9;
            }
            finally
            {
                // Copied before shutting down. OnExit copies again with overwrite, so the file at
                // the /LOG path ends up with the lines written after this point as well.
                CopyLogIfRequested();
                // Shutdown does not end this method, so the splash is still closed on the next
                // line.
                Shutdown(exitCode);
                splash?.Close();
            }
        }

        // The run's own log is copied where the caller asked, so a failed post-update step
        // can be read afterwards.
        private void CopyLogIfRequested()
        {
            // Without /LOG nothing is copied.
            if (string.IsNullOrEmpty(_cli.Log)) return;
            try
            {
                if (Logger.LogPath != null && File.Exists(Logger.LogPath))
                {
                    // The path is made absolute first, so a relative /LOG is resolved against the
                    // current directory and its folder is created when missing.
                    string dir = Path.GetDirectoryName(Path.GetFullPath(_cli.Log));
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // An existing file at the target is overwritten.
                    File.Copy(Logger.LogPath, _cli.Log, true);
                }
            }
            catch (Exception ex) { Logger.Warn("Log copy to " + _cli.Log + " failed", ex); }
        }

        // /LANG= takes the interface language code ("zz-ZZ" form) the way it appears in
        // the language picker; an unknown one keeps whatever the settings file says.
        private string ResolveCliLanguage()
        {
            string wanted = _cli.Lang;
            if (string.IsNullOrEmpty(wanted)) return Configuration.Config.Language;
            // Either the full code or the short code matches, ignoring case. For example, an
            // option coded zz-ZZ whose short code is zz is returned for both /LANG=zz-ZZ and
            // /LANG=ZZ.
            foreach (var option in Services.LocalizationService.Languages)
                if (option.Code.Equals(wanted, StringComparison.OrdinalIgnoreCase)
                    || Services.LocalizationService.ShortCodeFor(option.Code)
                        .Equals(wanted, StringComparison.OrdinalIgnoreCase))
                    return option.Code;
            Logger.Info("Command-line install: unknown /LANG=" + wanted + ", using configured language");
            return Configuration.Config.Language;
        }


        // --uninstall-mods removes the manager's mods from every known client. Only
        // installations whose installed-mods list can be read are touched.
        private void UninstallModsFromAllClients()
        {
            // Each client has its own try block, so a failure in one folder is logged and the
            // other folders are still handled.
            foreach (ClientConfig client in Configuration.Config.Clients)
            {
                try
                {
                    // Clients without a path or whose folder no longer exists are skipped without
                    // a log line.
                    if (string.IsNullOrEmpty(client.Path) || !Directory.Exists(client.Path))
                        continue;
                    var state = InstallService.ReadState(client.Path);
                    if (!state.Ok)
                    {
                        // Damaged or malformed state: the installed entries cannot be trusted, so
                        // nothing is deleted.
                        Logger.Warn("Uninstall hand-off: the installed-mods list in " + client.Path
                            + " cannot be read (" + state.Error + "), its mods are left in place");
                        continue;
                    }
                    if (state.Installed.Count == 0)
                    {
                        Logger.Info("Uninstall hand-off: nothing installed by the manager in "
                            + client.Path + ", left untouched");
                        continue;
                    }
                    Logger.Info("Uninstall hand-off: removing mods from " + client.Path);
                    // The clean-install choices from the settings apply. Configs are cleaned only
                    // when the brand has mod configs and that option is on.
                    InstallService.UninstallAll(client.Path, null, Configuration.Config.Options.CleanInstall,
                        Brand.HasModConfigs && Configuration.Config.Options.CleanInstallConfigs);
                }
                catch (Exception ex)
                {
                    Logger.Error("Uninstall hand-off failed for " + client.Path, ex);
                }
            }
        }

        // Shows what is new in the modpack and the app since the last look. anotherWindowShown
        // says another window of the manager came first this start; then the notice waits for
        // the next start. While the window is minimized or hidden, the notice waits for it.
        private void ShowWhatsNewOnce(MainViewModel mainViewModel, MainWindow window,
                                      CatalogData catalog, bool anotherWindowShown, bool afterSwitch = false)
        {
            try
            {
                // Nothing is shown while any of the three is missing. Nothing is marked seen
                // either, so the entries wait.
                if (catalog == null || mainViewModel == null || window == null) return;
                if (!Configuration.Config.Options.ShowWhatsNew)
                {
                    Logger.Info("What's new: turned off in Settings");
                    return;
                }
                // Three-part version, for example 2.4.1 from an assembly version of 2.4.1.0.
                string appVersion = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version.ToString(3);
                // Saved only when EnsureBaseline reports that it changed something.
                if (WhatsNewService.EnsureBaseline(Configuration, catalog, appVersion))
                    Configuration.Save();
                var unseen = WhatsNewService.UnseenModpack(Configuration, catalog);
                // After a catalog switch, only modpack entries are listed. App entries are left
                // for the regular startup pass.
                var appUnseen = afterSwitch ? new List<AppChangeEntry>() : WhatsNewService.UnseenApp(Configuration, catalog);
                if (unseen.Count == 0 && appUnseen.Count == 0)
                {
                    Logger.Info(afterSwitch
                        ? "What's new: nothing new in the mod list for " + catalog.GameVersion
                        : "What's new: nothing new since the last look");
                    return;
                }
                // The entries stay unseen because nothing is marked here, so they show on the next
                // start.
                if (anotherWindowShown)
                {
                    Logger.Info("What's new: " + unseen.Count + " modpack and " + appUnseen.Count
                                + " app entries wait for the next start, another window came first");
                    return;
                }
                // Never while minimized or in the tray: a modal dialog would keep the user out
                // of the app. It runs once the window is shown.
                if (!window.IsVisible || window.WindowState == WindowState.Minimized)
                {
                    // Declared as null first so the retry lambda can unsubscribe both handlers,
                    // including the one currently running.
                    EventHandler restored = null;
                    DependencyPropertyChangedEventHandler shown = null;
                    Action retry = () =>
                    {
                        // Both events call retry, and each call tests both conditions. A window
                        // that becomes visible but is still minimized keeps waiting for
                        // StateChanged.
                        if (!window.IsVisible || window.WindowState == WindowState.Minimized) return;
                        window.StateChanged -= restored;
                        window.IsVisibleChanged -= shown;
                        _whatsNewWaiting = false;
                        // Posted again at idle with anotherWindowShown false. It uses the view
                        // model's current catalog, so a switch made while waiting is shown rather
                        // than the old list.
                        Dispatcher.BeginInvoke((Action)(() =>
                            ShowWhatsNewOnce(mainViewModel, window, mainViewModel.Catalog ?? catalog, false, afterSwitch)),
                            DispatcherPriority.ApplicationIdle);
                    };
                    restored = (sender, args) => retry();
                    shown = (sender, args) => retry();
                    window.StateChanged += restored;
                    window.IsVisibleChanged += shown;
                    // While this is set, a catalog switch does not start its own pass, because the
                    // waiting pass will pick up the newer list.
                    _whatsNewWaiting = true;
                    Logger.Info("What's new: waits for the window to be opened");
                    return;
                }
                Logger.Info("What's new: " + unseen.Count + " modpack and " + appUnseen.Count
                    + " app entries shown" + (afterSwitch ? ", the mod list changed to " + catalog.GameVersion : string.Empty));
                var result = WhatsNewDialog.Show(window, SettingsViewModel.FromModpack(unseen), SettingsViewModel.FromApp(appUnseen));
                // After a switch, only the modpack entries are marked seen, so the app entries
                // still appear in the next regular pass.
                if (afterSwitch) WhatsNewService.MarkModpackSeen(Configuration, catalog);
                else WhatsNewService.MarkAllSeen(Configuration, catalog);
                if (result.DontShowAgain)
                {
                    Configuration.Config.Options.ShowWhatsNew = false;
                    mainViewModel.Settings.NotifyShowWhatsNewChanged();
                    Logger.Info("What's new: turned off from the window");
                }
                // Saved in every case, so the marks written just above are kept.
                Configuration.Save();
                // "View all changes" opens the full history as its own dialog.
                if (result.FullHistory)
                    mainViewModel.ShowChangelog(result.AppTabShown);
            }
            catch (Exception ex)
            {
                Logger.Warn("What's new window failed", ex);
            }
        }

        // A message published with the catalog is shown once per message id, in the
        // interface language when available.
        private void ShowServerMessageOnce(CatalogData catalog)
        {
            try
            {
                // Returns when there is no catalog, no message id or no text, or when the same id
                // was already shown.
                if (catalog == null || string.IsNullOrEmpty(catalog.MessageId) || catalog.MessageTexts.Count == 0
                    || catalog.MessageId == Configuration.Config.Options.LastMessageId)
                    return;
                string text;
                // Lookup order is the interface language (or "en" when none is set), then "en",
                // then the first text available. For example, an interface language missing from
                // the texts falls back to the English text.
                if (!catalog.MessageTexts.TryGetValue(Configuration.Config.Language ?? "en", out text)
                    && !catalog.MessageTexts.TryGetValue("en", out text))
                    text = catalog.MessageTexts.Values.First();
                // A literal backslash-n in the published text becomes a real line break.
                text = text.Replace("\\n", "\n").Trim();
                // A message that is empty after trimming returns before its id is stored, so it is
                // never marked as shown.
                if (text.Length == 0) return;
                // The id is saved before the dialog opens, so a crash or kill during the dialog
                // does not show the message again.
                Configuration.Config.Options.LastMessageId = catalog.MessageId;
                Configuration.Save();
                _startupWindowShown = true;
                AppDialog.Show(text, "Calvomex's WoT Mod Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                Logger.Info("Server message shown (Id: " + catalog.MessageId + ")");
            }
            catch (Exception ex)
            {
                Logger.Warn("Server message failed", ex);
            }
        }

        // The first-run welcome. False when the user closed it without choosing, which
        // ends the startup sequence here.
        private async Task<bool> OfferWelcomeOnceAsync(MainWindow window, bool legacyFound)
        {
            var options = Configuration.Config.Options;
            // Returns true, so startup continues, when no tour is pending or the welcome was
            // already shown.
            if (options.GuidedTourPending != true || options.GuidedTourWelcomeShown) return true;
            Logger.Info("Welcome: waiting for the first-run choice");
            // Null means closed without a choice. Nothing is saved, so the welcome is asked again
            // on the next start.
            bool? takeTour = await WelcomeDialog.ShowAsync(window, legacyFound);
            if (!takeTour.HasValue) return false;
            options.GuidedTourWelcomeShown = true;
            // The choice decides whether the tour stays pending. Declining sets it to false, so
            // the tour is skipped.
            options.GuidedTourPending = takeTour.Value;
            Configuration.Save();
            _startupWindowShown = true;
            Logger.Info("Welcome: " + (takeTour.Value ? "tour chosen, before legacy import" : "tour skipped"));
            return true;
        }

        // Offered once per install: a classic modpack installation found on this machine can be
        // taken over - its game folder and its mod selection.
        private void OfferLegacyMigrationOnce(MainViewModel mainViewModel, CatalogData catalog, LegacyModpackInfo legacy)
        {
            try
            {
                // The flag is read here only. It was already used to skip detection in StartAsync.
                if (Configuration.Config.Options.LegacyMigrationOffered)
                {
                    Logger.Info("Legacy migration: offered before, not asking again");
                    return;
                }
                Logger.Info("Legacy migration: never offered on this install, looking for a classic modpack");
                // Stored before anything is asked, so the offer happens once per install, even
                // when it is declined or the dialog is lost.
                Configuration.Config.Options.LegacyMigrationOffered = true;
                Configuration.Save();
                if (legacy == null)
                {
                    Logger.Info("Legacy migration: no classic modpack detected, pointing at the manual import instead");
                    // With nothing detected, the user only gets a notice pointing to the manual
                    // preset import, and no dialog.
                    mainViewModel?.Mods?.SetNotice(TryFindResource("Mods.LegacyHint") as string
                        ?? "Coming from the classic modpack? Press Presets here and pick \"Load preset...\" - it reads the .preset and .reg files the classic installer saved.", 0, true);
                    return;
                }
                string text = string.Format(TryFindResource("Migration.LegacyFound") as string
                    ?? "A classic Calvomex's Modpack installation was detected.\n\nGame folder: {0}\nMods to import: {1}\n\nUse this folder in the app and select the same mods?",
                    legacy.GamePath, legacy.CatalogIds.Count);
                string title = TryFindResource("Migration.LegacyTitle") as string ?? "Modpack migration";
                _startupWindowShown = true;
                // Anything but Yes, including closing the dialog, counts as declined.
                if (AppDialog.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    Logger.Info("Legacy migration: the offer was declined");
                    return;
                }
                // When the legacy folder cannot become the active client, the migration stops
                // without selecting any mods.
                if (!mainViewModel.Clients.ActivateClientFolder(legacy.GamePath)) return;
                mainViewModel.CurrentViewModel = mainViewModel.Mods;
                int selected = mainViewModel.Mods.ApplySelectionIds(legacy.CatalogIds);
                Logger.Info("Legacy migration done: client " + legacy.GamePath + ", " + selected + " mods selected");
                string gamePath = legacy.GamePath;
                // The import of classic downloads runs on the thread pool and is not awaited. The
                // path is copied to a local so the lambda does not hold on to the legacy object.
                Task.Run(() => LegacyModpackService.ImportClassicDownloads(catalog, gamePath));
            }
            catch (Exception ex)
            {
                Logger.Error("Legacy modpack migration failed", ex);
            }
        }

        /// <summary>
        /// Set by any startup dialog, such as the welcome, tour, server message or legacy offer.
        /// ShowWhatsNewOnce then waits for the next start.
        /// </summary>
        private bool _startupWindowShown;
        // Whether the startup "What's new" pass is done, and whether one is waiting for the
        // window to be shown.
        private bool _whatsNewStartDone;
        private bool _whatsNewWaiting;
        /// <summary>
        /// Set in TrySelfUpdateAsync. StartAsync reads them once the window exists to pick the
        /// notice.
        /// </summary>
        private bool _startupUpdateFailed;
        private bool _startupUpdateBlockedByAv;
        private bool _startupUpdateCorrupt;
        // The newest manager version announced in the tray this session.
        private string _announcedAppVersion;
        /// <summary>
        /// Set on the first call, so OfferRepair asks at most once per run, whether or not the user
        /// agreed.
        /// </summary>
        private bool _repairOffered;

        // The title-bar update dot stays lit while a newer manager is known. Each version is
        // announced in the tray only once per session.
        private async Task AnnounceAppUpdateAsync(MainViewModel mainViewModel, MainWindow window)
        {
            // Reads the root configuration and compares its AppVersion with the running assembly.
            // Any failure ends the check without a message apart from the log warning in the
            // catch.
            try
            {
                if (mainViewModel?.Mods == null) return;
                string rootText = null;
                await Task.Run(() =>
                {
                    try
                    {
                        // A value starting with "http" is downloaded. Any other value is read as a
                        // file path when that file exists. Otherwise rootText stays null and the
                        // check ends.
                        if (Brand.RootConfigUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            using (var http = new AppWebClient())
                                rootText = http.DownloadString(Brand.RootConfigUrl);
                        }
                        else if (System.IO.File.Exists(Brand.RootConfigUrl))
                            rootText = System.IO.File.ReadAllText(Brand.RootConfigUrl);
                    }
                    catch { }
                });
                if (rootText == null) return;
                string appVersion = null;
                // Malformed XML ends the check silently.
                try { appVersion = XDocument.Parse(rootText).Root?.Element("AppVersion")?.Value?.Trim(); }
                catch { return; }
                // The check stamp is recorded only when a valid version was read, so a failed
                // fetch does not count as a check.
                if (string.IsNullOrEmpty(appVersion) || !Version.TryParse(appVersion, out Version serverVersion)) return;
                UpdateCheckStamp.Record(Configuration);
                Version running = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                bool wasPending = mainViewModel.Mods.AppUpdatePending;
                // Version compares part by part as numbers, so 2.10.0 is newer than 2.9.0. An
                // equal or older server version clears the pending state.
                if (running == null || serverVersion <= running)
                {
                    // Nothing newer: the pending state and the tray hint are cleared.
                    if (wasPending)
                        Logger.Info("App update: nothing waiting any more, this app is " + running + " and the server offers " + appVersion);
                    mainViewModel.Mods.AppUpdatePending = false;
                    mainViewModel.Mods.AppUpdateVersion = string.Empty;
                    window?.SetTrayUpdateHint(null);
                    return;
                }
                // Logged only when the pending state or the offered version changes, not on every
                // timer tick.
                if (!wasPending || !string.Equals(mainViewModel.Mods.AppUpdateVersion, appVersion, StringComparison.OrdinalIgnoreCase))
                    Logger.Info("App update waiting: this app is " + running + ", the server offers " + appVersion + " - the Updates dot stays lit until the app itself is updated, which happens on the next start");
                mainViewModel.Mods.AppUpdateVersion = appVersion;
                mainViewModel.Mods.AppUpdatePending = true;
                window?.SetTrayUpdateHint(appVersion);
                // Each version is announced in the tray once per session. A later, newer version
                // is announced again.
                if (string.Equals(_announcedAppVersion, appVersion, StringComparison.OrdinalIgnoreCase)) return;
                _announcedAppVersion = appVersion;
                Logger.Info("A newer manager is available: " + appVersion + " (running " + running.ToString(3) + ")");
                window?.ShowTrayInfo(string.Format(Application.Current.TryFindResource("Update.AvailableBalloon") as string
                    ?? "Version {0} is available. Open the app and press Check for updates on the Updates tab.", appVersion));
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not check for a newer manager: " + ex.Message);
            }
        }

        // Updates the installed mods when the user turned on automatic mod updates, and says so.
        private async Task RunModsAutoUpdateAsync(MainViewModel mainViewModel, MainWindow window)
        {
            // Does nothing unless automatic mod updates are turned on.
            if (!Configuration.Config.Options.AutoUpdateMods) return;
            int updated = await mainViewModel.Mods.AutoUpdateAsync(Configuration);
            // Zero or a negative count from AutoUpdateAsync gives no status text and no balloon.
            if (updated <= 0) return;
            string text = string.Format(Application.Current.TryFindResource("Mods.UpdatedBackground") as string
                ?? "Mods updated in the background: {0}", updated);
            mainViewModel.Mods.InstallStatus = text;
            // At startup the window is null, so only the status text changes.
            window?.ShowTrayInfo(text);
        }

        // A new mod package published on the server is announced once the content stamp of the
        // catalog changes; the user installs it from the Updates tab.
        private async Task AnnounceNewPackageAsync(MainViewModel mainViewModel, MainWindow window)
        {
            try
            {
                if (mainViewModel?.Mods == null) return;
                // The game updated: the mods follow it first, and that is what gets announced.
                if (Configuration.Config.Options.AutoUpdateMods && !mainViewModel.Mods.IsBusy)
                {
                    // The notice is read before FollowGameUpdateIfAnyAsync runs. It reaches the
                    // tray only when that call reports it followed a game update.
                    string note = mainViewModel.Mods.GameUpdatedNotice;
                    if (await mainViewModel.Mods.FollowGameUpdateIfAnyAsync())
                    {
                        if (!string.IsNullOrEmpty(note)) window?.ShowTrayInfo(note);
                        return;
                    }
                }
                // The content version from before the fetch. FetchCatalogAsync brings the fresh
                // catalog used for the comparison below.
                string seen = mainViewModel.Mods.LoadedContentVersion;
                CatalogData fresh = await mainViewModel.Mods.FetchCatalogAsync();
                if (fresh == null) return;
                await mainViewModel.Mods.RefreshOutdatedAsync();
                string current = fresh.ContentVersion;
                // An empty previous stamp, meaning nothing was loaded before, and an unchanged
                // stamp are both left unannounced. Only a real change such as stamp A to B is
                // announced.
                if (string.IsNullOrEmpty(seen) || string.Equals(seen, current, StringComparison.Ordinal)) return;
                Logger.Info("New mod package published: " + seen + " -> " + current);
                string text = Application.Current.TryFindResource("Mods.NewPackagePublished") as string
                    ?? "A new version of the modpack is out - the Updates tab shows what changed.";
                mainViewModel.Mods.SetNotice(text, 0);
                window?.ShowTrayInfo(text);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not check for a new mod package", ex);
            }
        }

        // While the mods are gated because the server has none for the installed game version,
        // each background pass asks again, so the gate lifts on its own once they arrive.
        private async Task TryLiftGateAsync(MainViewModel mainViewModel, MainWindow window)
        {
            try
            {
                // Runs only while the mods are gated and nothing is installing.
                if (mainViewModel?.Mods == null || !mainViewModel.Mods.IsGated || mainViewModel.Mods.IsBusy) return;
                string clientVersion = null;
                try
                {
                    var active = Configuration.Config.Clients.FirstOrDefault(c => c.IsActive);
                    if (active != null)
                        clientVersion = InstallService.DetectVersionFolder(active.Path);
                }
                catch { return; }
                // Without a detected game version there is nothing to compare, so the gate stays.
                if (clientVersion == null) return;
                var service = new CatalogService(Configuration);
                // Loaded with no progress callback, because no splash exists at this point.
                CatalogData fresh = await Task.Run(() => service.LoadCatalog(clientVersion, null));
                // The gate lifts only when the fresh catalog lists the installed game version,
                // ignoring case.
                if (fresh == null || fresh.AvailableVersions.Count == 0
                    || !fresh.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase)))
                    return;
                Logger.Info("Gate lifted: catalog for game version " + clientVersion + " arrived");
                // The new catalog replaces the gated one in the view model before its previews are
                // mirrored.
                mainViewModel.Mods.ReplaceCatalog(fresh);
                // The new catalog's previews are downloaded in the background as well.
                StartPreviewMirror(service, fresh, mainViewModel.Mods);
                string text = string.Format(Application.Current.TryFindResource("Mods.CatalogArrived") as string
                    ?? "Mods for game version {0} are now available.", clientVersion);
                mainViewModel.Mods.SetNotice(text, 0);
                window?.ShowTrayInfo(text);
            }
            catch (Exception ex)
            {
                Logger.Warn("Gate re-check failed", ex);
            }
        }

        // The download cache is shared between every client's mods, so an install disk
        // fills quietly. Asked about once a week, only while it is actually oversized.
        private async void WarnAboutOversizedCache(MainViewModel mainViewModel)
        {
            try
            {
                // The date is written and parsed in the invariant yyyy-MM-dd form, so the setting
                // reads the same under any regional format.
                string today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                if (DateTime.TryParseExact(Configuration.Config.Options.LastCacheWarning, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime last))
                {
                    // Whole calendar days between the stored date and today. A missing or
                    // unreadable date skips this test, and the cache is measured.
                    double days = (DateTime.Now.Date - last.Date).TotalDays;
                    if (days >= 0 && days < CacheWarningIntervalDays) return;
                }
                // The directory scan runs on the thread pool, so the UI stays responsive while
                // sizes are added up.
                long bytes = await Task.Run(() => CacheInfo.TotalBytes(Configuration.DataDirectory));
                // 20 GB
                if (bytes < 21474836480L) return;
                string size = Downloader.FormatSize(bytes);
                Logger.Warn("Package cache is oversized: " + size + " (limit " + Downloader.FormatSize(21474836480L) + ")");
                // Recorded before the dialog, so an oversized cache is asked about at most once
                // per interval, whatever the answer.
                Configuration.Config.Options.LastCacheWarning = today;
                Configuration.Save();
                var answer = AppDialog.Show(string.Format(
                    Application.Current.TryFindResource("Cache.TooBig") as string
                        ?? "Downloaded packages take up {0}.\n\nClearing them is safe - whatever is needed downloads again.\n\nOpen settings to clear them?", size),
                    "Calvomex's WoT Mod Manager", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (answer == MessageBoxResult.Yes)
                    mainViewModel.ShowSettingsCommand?.Execute(null);
            }
            catch (Exception ex)
            {
                Logger.Warn("Cache size check failed", ex);
            }
        }

        /// <summary>One splash caption resolved from the current language, empty when there is none.</summary>
        private string SplashLabel(string key)
        {
            // Returns an empty string instead of null for a missing key, so the splash always
            // receives text.
            return Application.Current.TryFindResource(key) as string ?? string.Empty;
        }

        /// <summary>
        /// What the manual check found, so the button can answer instead of saying nothing at all.
        /// </summary>
        public enum UpdateCheckOutcome { UpToDate, NewerAvailable, ServerUnreachable, InvalidResponse }

        /// <summary>Manual version check: same fetch and check as startup, with a verdict and a proper update prompt.</summary>
        public async Task<UpdateCheckOutcome> CheckForAppUpdateManualAsync()
        {
            // The finally block records the check stamp on every outcome, including an unreachable
            // server. AnnounceAppUpdateAsync, by contrast, records it only after reading a valid
            // version.
            try
            {
                string rootText;
                try
                {
                    rootText = null;
                    await Task.Run(() =>
                    {
                        try
                        {
                            if (Brand.RootConfigUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            {
                                using (var http = new AppWebClient())
                                    rootText = http.DownloadString(Brand.RootConfigUrl);
                            }
                            else if (File.Exists(Brand.RootConfigUrl))
                                rootText = File.ReadAllText(Brand.RootConfigUrl);
                        }
                        catch (Exception ex) { Logger.Warn("Manual update check: root unavailable", ex); }
                    });
                    // Null means the download failed or the file path did not exist. Both are
                    // reported as unreachable.
                    if (rootText == null) return UpdateCheckOutcome.ServerUnreachable;
                    // A stub catalog holding only the setup URL, digest and version that
                    // CheckForAppUpdate and DownloadSetupVerified read.
                    var stub = new CatalogData();
                    try
                    {
                        var root = XDocument.Parse(rootText).Root;
                        stub.SetupUrl = root?.Element("SetupUrl")?.Value?.Trim();
                        stub.SetupSha256 = root?.Element("SetupSha256")?.Value?.Trim();
                        stub.AppVersion = root?.Element("AppVersion")?.Value?.Trim();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Manual update check: invalid root response", ex);
                        return UpdateCheckOutcome.InvalidResponse;
                    }
                    Version running = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    // A newer version counts only when a setup URL is also published. Without one,
                    // the answer is UpToDate.
                    if (!string.IsNullOrEmpty(stub.AppVersion) && !string.IsNullOrEmpty(stub.SetupUrl)
                        && Version.TryParse(stub.AppVersion, out Version serverVersion) && serverVersion > running)
                    {
                        // CheckForAppUpdate is async void. This method does not wait for its
                        // download or handover and returns NewerAvailable right after the call.
                        CheckForAppUpdate(stub, false);
                        return UpdateCheckOutcome.NewerAvailable;
                    }
                    return UpdateCheckOutcome.UpToDate;
                }
                catch (Exception ex)
                {
                    Logger.Error("Manual update check failed", ex);
                    return UpdateCheckOutcome.ServerUnreachable;
                }
            }
            finally
            {
                UpdateCheckStamp.Record(Configuration);
            }
        }

        // Asks before installing a newer manager, then downloads and verifies its setup and
        // hands over to it.
        private async void CheckForAppUpdate(CatalogData catalog, bool interactive = false)
        {
            try
            {
                Version running = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Same check as TrySelfUpdateAsync but without the failed-version guard, so a
                // manual check can offer a version that failed at startup.
                if (catalog == null || string.IsNullOrEmpty(catalog.AppVersion) || string.IsNullOrEmpty(catalog.SetupUrl)
                    || !Version.TryParse(catalog.AppVersion, out Version serverVersion) || serverVersion <= running)
                {
                    if (interactive)
                        AppDialog.Show(TryFindResource("Update.UpToDate") as string ?? "You are running the latest version.",
                            TryFindResource("Update.AppUpdateTitle") as string ?? "App update",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                string title = TryFindResource("Update.Title") as string ?? "Update available";
                if (AppDialog.Show(string.Format(TryFindResource("Update.Message") as string
                        ?? "A new version ({0}) is available. Install now?", catalog.AppVersion),
                    title, MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                    return;
                // Fixed file name in the temp folder. DownloadSetupVerified removes any earlier
                // copy before each attempt.
                string setupPath = Path.Combine(Path.GetTempPath(), "Calvomex.WoTModManager.Setup.exe");
                string setupUrl = catalog.SetupUrl;
                await Task.Run(() => DownloadSetupVerified(setupUrl, setupPath, catalog, catalog.AppVersion, null));
                // Checked after the download, right before handing over. If another copy is
                // running, the verified setup stays in the temp folder unused.
                if (UpdateBlockedByOtherInstance(interactive: true))
                    return;

                // A running installation is left to finish before the app is replaced.
                var mods = ((MainWindow as MainWindow)?.DataContext as MainViewModel)?.Mods;
                // Polls every 500 ms until the running install finishes, so the setup never
                // replaces files while mods are being written.
                if (mods != null && mods.IsBusy)
                {
                    Logger.Info("App update waits for the running installation to finish");
                    while (mods.IsBusy) await Task.Delay(500);
                }

                Logger.Info("Starting app update setup: " + setupPath);
                // Released before Process.Start, so a copy the setup starts cannot find this one
                // still holding the mutex.
                ReleaseInstanceMutexForSetup();
                Process.Start(setupPath, "/SILENT /SUPPRESSMSGBOXES");
                (MainWindow as MainWindow)?.CloseWithoutAsking();
                Shutdown();
            }
            catch (SetupCorruptException ex)
            {
                Logger.Error("Self-update: the installer failed verification, nothing was run", ex);
                AppDialog.Show(
                    TryFindResource("Update.AppUpdateCorrupt") as string
                        ?? "The downloaded update was damaged and was not installed - running the current version. Check your connection; it will be retried on the next start.",
                    TryFindResource("Update.AppUpdateTitle") as string ?? "App update",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error("Self-update failed", ex);
                AppDialog.Show(
                    IsAntivirusRefusal(ex)
                        ? TryFindResource("Update.AppUpdateBlockedByAv") as string
                            ?? "Your antivirus removed the downloaded update before it could be installed, so the current version keeps running. Allow the file in your antivirus and try again."
                        : TryFindResource("Update.AppUpdateInstallFailed") as string
                            ?? "The update could not be installed, so the current version keeps running. The diagnostic log has the reason.",
                    TryFindResource("Update.AppUpdateTitle") as string ?? "App update",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ERROR_VIRUS_INFECTED and ERROR_VIRUS_DELETED anywhere in the chain.
        private static bool IsAntivirusRefusal(Exception exception)
        {
            // Walks the whole InnerException chain, so a refusal wrapped by the downloader or by
            // Process.Start is still recognized.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                // HResult is cast to uint so it compares directly with the hex error codes.
                uint code = (uint)current.HResult;
                if (code == 0x800700E1u || code == 0x800700E2u) return true;
            }
            return false;
        }

        /// <summary>
        /// Thrown only after three digest mismatches. Callers can tell a damaged download apart
        /// from an ordinary download or start failure.
        /// </summary>
        private sealed class SetupCorruptException : Exception
        {
            public SetupCorruptException(string message) : base(message) { }
        }

        /// <summary>
        /// Fetches the setup and checks it against its expected digest, with up to three attempts.
        /// Only a digest mismatch leads to another attempt. An exception from the download or copy
        /// goes straight to the caller. With no digest available, the file is accepted unverified.
        /// </summary>
        private static void DownloadSetupVerified(string setupUrl, string setupPath, CatalogData catalog, string displayName,
                                                  Action<InstallProgress> report)
        {
            // Worked out once. Every attempt is checked against the same value and the same full
            // or prefix mode.
            string expected = ExpectedSetupDigest(catalog, out bool isPrefix);
            for (int attempt = 1; ; attempt++)
            {
                // Both the target and its ".tmp" file are removed, so a leftover partial file
                // cannot be mistaken for a new download.
                foreach (var leftover in new[] { setupPath, setupPath + ".tmp" })
                    try { if (File.Exists(leftover)) File.Delete(leftover); }
                    catch (Exception ex) { Logger.Warn("Could not remove a previous setup file: " + leftover, ex); }
                // A URL starting with http is downloaded. Anything else is copied as a local file
                // path.
                if (setupUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    Downloader.DownloadFile(setupUrl, setupPath, displayName, report, null, 0L, false, null);
                else
                    File.Copy(setupUrl, setupPath, true);
                if (string.IsNullOrEmpty(expected))
                {
                    Logger.Warn("Setup download: no digest published, cannot verify the file");
                    return;
                }
                string actual = Sha256OfFile(setupPath);
                // In prefix mode only the start of the digest must match. For example, expected
                // a1b2c3d4 accepts any actual digest beginning with a1b2c3d4. Case is ignored in
                // both modes.
                if (isPrefix
                    ? actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first 12 hex characters are logged, enough to tell builds apart.
                    Logger.Info("Setup verified, sha256=" + actual.Substring(0, 12)
                                + (isPrefix ? " (prefix from the URL)" : " (full digest from root.xml)"));
                    return;
                }
                // The size is only for the log. It stays 0 when the file cannot be read.
                long size = 0;
                try { size = new FileInfo(setupPath).Length; } catch { }
                Logger.Error("Setup does not match its digest (attempt " + attempt + " of 3): expected "
                             + expected + ", got " + actual + ", " + size + " bytes", null);
                // On the third mismatch the bad file is deleted, so nothing left in the temp
                // folder can be started by mistake, and SetupCorruptException is thrown.
                if (attempt >= 3)
                {
                    try { if (File.Exists(setupPath)) File.Delete(setupPath); }
                    catch (Exception ex) { Logger.Warn("Could not remove the corrupt setup file", ex); }
                    throw new SetupCorruptException("The downloaded installer failed verification 3 times. Expected "
                                + expected + ", last download was " + actual + " (" + size + " bytes).");
                }
                // A truncated or corrupted copy is downloaded again.
            }
        }

        // The full digest lives in the catalog (SetupSha256); otherwise the URL's "?v=" suffix
        // carries a hex prefix of it, at least 8 characters. Returns an empty string when
        // neither is available.
        private static string ExpectedSetupDigest(CatalogData catalog, out bool isPrefix)
        {
            // A published full digest wins over the URL prefix. It is trimmed and lowercased but
            // not checked for hex characters.
            isPrefix = false;
            string fullDigest = catalog?.SetupSha256;
            if (!string.IsNullOrEmpty(fullDigest)) return fullDigest.Trim().ToLowerInvariant();
            string url = catalog?.SetupUrl ?? string.Empty;
            // For example, ".../setup.exe?v=A1B2C3D4&x=1" yields "a1b2c3d4" in prefix mode. A URL
            // without "?v=" gives an empty string.
            int marker = url.IndexOf("?v=", StringComparison.OrdinalIgnoreCase);
            if (marker < 0) return string.Empty;
            string candidate = url.Substring(marker + 3);
            int del = candidate.IndexOf('&');
            if (del >= 0) candidate = candidate.Substring(0, del);
            candidate = candidate.Trim().ToLowerInvariant();
            // Any character other than 0-9 or a-f after lowercasing makes the whole value
            // unusable, and an empty string is returned.
            foreach (char c in candidate)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return string.Empty;
            // Fewer than 8 hex characters is too short a prefix, and an empty string is returned.
            if (candidate.Length < 8) return string.Empty;
            isPrefix = true;
            return candidate;
        }

        private static string Sha256OfFile(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // SHA-256 gives 32 bytes. Written as two lowercase hex digits each, that is a
                // 64-character string, the form ExpectedSetupDigest returns.
                byte[] hash = sha.ComputeHash(stream);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // The automatic app update at startup: a newer manager published with the catalog is
        // downloaded, verified and installed silently, and the app restarts. True when the
        // setup was started and this copy is shutting down.
        private async Task<bool> TrySelfUpdateAsync(CatalogData catalog, SplashWindow splash)
        {
            try
            {
                // Optional, and turned on in the settings.
                if (!Configuration.Config.Options.AutoUpdateApp)
                {
                    Logger.Info("App auto-update: off (manual check only)");
                    return false;
                }
                Version running = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Nothing to install when the catalog has no version or setup URL, the version
                // does not parse, or it is not newer than the running app.
                if (catalog == null || string.IsNullOrEmpty(catalog.AppVersion)
                    || string.IsNullOrEmpty(catalog.SetupUrl)
                    || !Version.TryParse(catalog.AppVersion, out Version serverVersion) || serverVersion <= running)
                {
                    // No update needed - and a running version at or above the one that failed
                    // clears the failure guard.
                    if (!string.IsNullOrEmpty(Configuration.Config.Options.FailedUpdateVersion)
                        && Version.TryParse(Configuration.Config.Options.FailedUpdateVersion, out Version failed)
                        && running >= failed)
                    {
                        // For example, a guard of 2.5.0 while the app now runs 2.5.0 or later is
                        // cleared. A later failure of that version can then be guarded again.
                        Configuration.Config.Options.FailedUpdateVersion = string.Empty;
                        Configuration.Save();
                    }
                    return false;
                }
                // A version that already failed on this machine is not retried by itself: every start
                // would otherwise download and run the same setup again, forever. The manual check asks
                // anyway - there it is the user's decision.
                if (string.Equals(Configuration.Config.Options.FailedUpdateVersion, catalog.AppVersion, StringComparison.OrdinalIgnoreCase))
                {
                    // The guard is an exact, case-insensitive match. A newer version than the
                    // failed one is still installed automatically.
                    Logger.Info("Self-update: " + catalog.AppVersion + " already failed once - not retrying automatically");
                    return false;
                }
                Logger.Info("Self-update: " + running + " -> " + catalog.AppVersion);
                string setupPath = Path.Combine(Path.GetTempPath(), "Calvomex.WoTModManager.Setup.exe");
                string setupUrl = catalog.SetupUrl;
                string phase = Application.Current.TryFindResource("Update.Downloading") as string ?? "Downloading update {0}...";
                // The splash changes to the download phase and shows the version being fetched.
                splash.BeginPhase(string.Format(phase, catalog.AppVersion));
                // The download runs on the thread pool. Each progress report is posted to the
                // dispatcher and moves only the splash bar.
                await Task.Run(() => DownloadSetupVerified(setupUrl, setupPath, catalog, catalog.AppVersion,
                    p => Dispatcher.BeginInvoke((Action)(() => splash.SetProgress(null, p.Percent, -1, -1)))));
                splash.BeginPhase(Application.Current.TryFindResource("Update.Installing") as string
                    ?? "Installing update, the app will restart...");
                splash.SetProgress(null, 100, -1, -1);
                // A short pause so the install phase is readable before the app closes.
                await Task.Delay(800);

                // Another account's copy blocks the replacement. The splash says so for 2.5
                // seconds and the current version carries on starting.
                if (UpdateBlockedByOtherInstance(interactive: false))
                {
                    splash.BeginPhase(Application.Current.TryFindResource("Update.OtherSessionShort") as string
                        ?? "Update postponed - the app is open on another account");
                    await Task.Delay(2500);
                    return false;
                }
                Logger.Info("Starting app update setup: " + setupPath);
                // The Windows-startup launch and the preset the user came here for are passed on
                // to the setup, which relaunches the app with them.
                string setupArgs = "/VERYSILENT /SUPPRESSMSGBOXES";
                // The Windows-startup flag and the preset are passed to the setup, which
                // relaunches the app with them.
                if (_cli.AutoStart) setupArgs += " /AUTOSTART";
                if (!string.IsNullOrEmpty(_cli.ImportPreset))
                    setupArgs += " /RELAUNCHPRESET=\"" + _cli.ImportPreset + "\"";
                // Recorded before the handoff: if the update does not succeed, the next start does
                // not try the same version again by itself.
                Configuration.Config.Options.FailedUpdateVersion = catalog.AppVersion;
                Configuration.Save();
                ReleaseInstanceMutexForSetup();
                // The setup starts and Shutdown follows at once. The true result stops StartAsync
                // before a window is built.
                Process.Start(setupPath, setupArgs);
                Shutdown();
                return true;
            }
            catch (SetupCorruptException ex)
            {
                Logger.Error("Self-update: the installer failed verification, nothing was run", ex);
                // Only the flag is set here. StartAsync shows the matching notice once the window
                // exists.
                _startupUpdateCorrupt = true;
                return false;
            }
            catch (Exception ex)
            {
                // A failed self-update must never stop the user from running their mods; it is
                // reported as a notice once the window is up.
                Logger.Error("Self-update failed, continuing with the current version", ex);
                // The antivirus check decides which of the two failure notices StartAsync shows.
                _startupUpdateFailed = true;
                _startupUpdateBlockedByAv = IsAntivirusRefusal(ex);
                return false;
            }
        }

        // Background checks: the gate, the app update, mod auto-update, new packages and live counts.
        private void StartBackgroundUpdates(MainViewModel mainViewModel, MainWindow window)
        {
            // A setting below 5, such as 0 or 2, gives a 5-minute timer. A setting of 30 gives 30
            // minutes.
            int minutes = Math.Max(5, Configuration.Config.Options.AutoUpdateIntervalMinutes);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
            // Each tick runs the checks one after another. The gate goes first, so a newly arrived
            // catalog is in place before the app, mod and package checks read it.
            timer.Tick += async (sender, e) =>
            {
                await TryLiftGateAsync(mainViewModel, window);
                await AnnounceAppUpdateAsync(mainViewModel, window);
                await RunModsAutoUpdateAsync(mainViewModel, window);
                await AnnounceNewPackageAsync(mainViewModel, window);
                await mainViewModel.Mods.RefreshLiveCountsAsync();
            };
            timer.Start();
            Logger.Info("Background update timer started (" + minutes + " min)");
        }

        /// <summary>
        /// Another running copy of the manager, most likely on another Windows account, means the
        /// program cannot be replaced right now. <paramref name="interactive"/> says whether the user
        /// is told so in a dialog.
        /// </summary>
        private bool UpdateBlockedByOtherInstance(bool interactive)
        {
            // Any other copy with the same process name blocks the update. Failing to list
            // processes counts as none.
            int others = OtherInstancesRunning();
            if (others <= 0) return false;
            Logger.Warn("Update not started: " + others + " other instance(s) of this app are running, most likely on another Windows account - the running program cannot be replaced");
            // The automatic startup path passes false and shows its message on the splash instead.
            if (interactive)
                AppDialog.Show(MainWindow,
                    TryFindResource("Update.OtherSession") as string
                        ?? "This program is also running on another Windows account, and a running program cannot be replaced.\n\nSign out of that account, or close the app there, then check for updates again.",
                    TryFindResource("Clients.RemoveTitle") as string ?? "Attention",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        /// <summary>
        /// Counts other processes with this program's name.
        /// </summary>
        /// <returns>0..n; 0 as well when the processes cannot be listed.</returns>
        private static int OtherInstancesRunning()
        {
            try
            {
                // Processes are matched by this program's process name. Copies started under
                // another name are not counted.
                var current = Process.GetCurrentProcess();
                int others = 0;
                foreach (var other in Process.GetProcessesByName(current.ProcessName))
                {
                    try
                    {
                        // Every Process returned is disposed, including this one's own entry,
                        // whether or not it is counted.
                        if (other.Id != current.Id) others++;
                    }
                    finally { other.Dispose(); }
                }
                return others;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not count other instances: " + ex.Message);
                // Returns 0 when the list cannot be read, so an update is not held up by that
                // failure.
                return 0;
            }
        }

        // Offered once per run: missing files of the app are repaired by running its installer
        // again; files Windows refused to load get an explanation instead.
        internal void OfferRepair(IList<string> missing, bool stoppedByWindows = false)
        {
            // The flag is set before anything is shown, so a second call in the same run, blocked
            // or missing, is ignored.
            if (_repairOffered) return;
            _repairOffered = true;
            if (stoppedByWindows)
            {
                ExplainSmartAppControl();
                return;
            }
            if (missing != null && missing.Count > 0)
                Logger.Info("Offering to repair the application, missing: " + string.Join(", ", missing));
            // A Yes result from the two-button dialog starts RepairApp. Any other result leaves
            // the app as it is for this run.
            if (AppDialog.Show(
                    TryFindResource("App.RepairText") as string
                        ?? "Some of this application's own files are missing. Another program most likely removed them, for example an antivirus or a cleanup tool such as WGCheck. Mods cannot be installed until the application is repaired.\n\nRepair downloads the installer and installs the application again in the same place. Your settings and downloaded mods stay.",
                    TryFindResource("App.RepairTitle") as string ?? "The application needs repair",
                    TryFindResource("App.RepairButton") as string ?? "Repair",
                    TryFindResource("App.RepairLater") as string ?? "Later",
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
                RepairApp();
        }

        private void ExplainSmartAppControl()
        {
            Logger.Info("Explaining Smart App Control instead of offering a repair");
            if (AppDialog.Show(
                    TryFindResource("App.SmartAppControlText") as string
                        ?? "Smart App Control in Windows did not let one of this application's files load, so mods cannot be installed. It also stops safe files when they are new to it and have no digital signature, and the files of this application are not digitally signed. Repairing or reinstalling the application would not change this.\n\nIf you trust this application, you can turn Smart App Control off in Windows Security and start the application again. The choice is yours.",
                    TryFindResource("App.SmartAppControlTitle") as string ?? "Smart App Control",
                    TryFindResource("App.SmartAppControlOpen") as string ?? "Open Windows Security",
                    TryFindResource("App.SmartAppControlClose") as string ?? "Close",
                    MessageBoxImage.Information) != MessageBoxResult.Yes)
                return;
            try
            {
                // The windowsdefender: URI opens Windows Security through the shell, on the Smart
                // App Control page.
                Process.Start("windowsdefender://smartapp/");
                Logger.Info("Opened Windows Security on the Smart App Control page");
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open Windows Security", ex);
            }
        }

        /// <summary>
        /// Reinstalls whatever setup the root configuration currently lists, whatever its version.
        /// Unlike the update checks, it reads the root only from an http download. Any failure,
        /// including one in the download, ends in the repair-failed dialog.
        /// </summary>
        private async void RepairApp()
        {
            try
            {
                string rootText = null;
                await Task.Run(() =>
                {
                    using (var http = new AppWebClient())
                        rootText = http.DownloadString(Brand.RootConfigUrl);
                });
                var root = XDocument.Parse(rootText).Root;
                var stub = new CatalogData
                {
                    SetupUrl = root?.Element("SetupUrl")?.Value?.Trim(),
                    SetupSha256 = root?.Element("SetupSha256")?.Value?.Trim(),
                    AppVersion = root?.Element("AppVersion")?.Value?.Trim()
                };
                // Without a setup URL, the exception goes straight to the repair-failed dialog.
                if (string.IsNullOrEmpty(stub.SetupUrl))
                    throw new InvalidOperationException("root.xml names no installer");
                string setupPath = Path.Combine(Path.GetTempPath(), "Calvomex.WoTModManager.Setup.exe");
                // Checked with the same digest rules as an update, using the digest taken from the
                // root configuration.
                await Task.Run(() => DownloadSetupVerified(stub.SetupUrl, setupPath, stub, stub.AppVersion, null));
                if (UpdateBlockedByOtherInstance(interactive: true))
                    return;
                var mods = ((MainWindow as MainWindow)?.DataContext as MainViewModel)?.Mods;
                if (mods != null && mods.IsBusy)
                {
                    Logger.Info("Repair waits for the running installation to finish");
                    while (mods.IsBusy) await Task.Delay(500);
                }
                Logger.Info("Repairing the application: starting " + setupPath);
                ReleaseInstanceMutexForSetup();
                Process.Start(setupPath, "/SILENT /SUPPRESSMSGBOXES");
                (MainWindow as MainWindow)?.CloseWithoutAsking();
                Shutdown();
            }
            catch (Exception ex)
            {
                Logger.Error("Repairing the application failed", ex);
                AppDialog.Show(
                    TryFindResource("App.RepairFailed") as string
                        ?? "The installer could not be downloaded, so nothing was repaired. Check your connection and try again, or run the application's installer again yourself.",
                    TryFindResource("App.RepairTitle") as string ?? "The application needs repair",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs on the UI thread for every second launch. The listener thread has already set the
        /// answer event before posting this.
        /// </summary>
        private void ActivateMainWindow()
        {
            // During startup MainWindow is the splash or null, so this type test fails and the
            // starting branch answers.
            if (MainWindow is MainWindow window)
            {
                window.ShowFromExternal();
                Logger.Info("Second launch detected - existing window activated");
                _answerEvent?.Set();
                return;
            }
            // Still starting: the window opens when ready, and a queued preset is offered then.
            if (_starting)
            {
                // The window is not built yet. Setting the answer again keeps the second copy from
                // treating this copy as hung.
                Logger.Info("Second launch detected while starting - the window opens when ready");
                _answerEvent?.Set();
                return;
            }
            // Reached only after startup, with no main window, for example after the welcome was
            // closed without a choice.
            Logger.Warn("Second launch detected, but this copy has no window to show");
        }

        // A second copy asks the running one to come forward. When that copy does not answer,
        // the user is offered to end it; this copy then takes the mutex and carries on as the
        // only copy. Returns true when this copy became the (one) copy.
        private bool TakeOverFromSilentCopy(string activationName, string answerName)
        {
            // Any reply other than Silent means the running copy answered. The method then returns
            // false and the caller ends this copy.
            EventWaitHandle running;
            if (RunningCopy.Ask(activationName, answerName, RunningCopy.AnswerTimeout, out running)
                != RunningCopy.Reply.Silent)
                return false;
            // The copy that was running may have closed by now.
            if (TakeInstanceMutex(TimeSpan.Zero))
            {
                // A zero-wait attempt. The running copy may have exited between the question and
                // now, leaving the mutex free.
                running?.Dispose();
                Logger.Info("Second launch: the copy that was running has closed meanwhile, starting as the only copy");
                return true;
            }
            // The other processes found in this session are kept for the log, the end request and
            // disposal in the finally block.
            var others = RunningCopy.OthersInThisSession();
            try
            {
                // Settings are read for the theme and language of the question only; nothing is
                // written from this branch, the running copy still owns them.
                Configuration = new ConfigurationService();
                Configuration.Load();
                // The log starts here, so StartAsync skips its own Initialize.
                Logger.Initialize(Configuration.DataDirectory);
                Logger.Warn("Second launch: the copy already running did not come forward within "
                    + RunningCopy.AnswerTimeout.TotalSeconds + " s ("
                    + (others.Count == 0 ? "no other copy found"
                        : string.Join("; ", others.Select(RunningCopy.Describe))) + ")");
                ThemeService.AccentChoice = Configuration.Config.Options.AccentChoice;
                ThemeService.Apply(Configuration.Config.Options.Theme != "Light");
                // Without a settings file, the language comes from Windows, so the question is
                // still in a language the user reads.
                LocalizationService.Apply(Configuration.LoadedFromDisk
                    ? Configuration.Config.Language
                    : LocalizationService.PickForWindows());
                // The dialog may become the MainWindow. With this shutdown mode, closing it does
                // not end the app before the choice is handled.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // If the running copy answers while the question is up, the question closes by itself.
                RegisteredWaitHandle superseded = running == null ? null : ThreadPool.RegisterWaitForSingleObject(
                    running, (state, timedOut) => Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Runs when the running copy answers while the question is up. It closes
                        // every open AppDialog, which ends the question.
                        foreach (var dialog in Windows.OfType<AppDialog>().ToList()) dialog.Close();
                    })), null, Timeout.Infinite, executeOnlyOnce: true);
                MessageBoxResult choice = AppDialog.Show(
                    TryFindResource("App.HungCopyText") as string
                        ?? "The application is already running, but it is not responding, so its window does not come up.\n\nEnd the running copy and start the application again?",
                    TryFindResource("App.HungCopyTitle") as string ?? "The application is not responding",
                    TryFindResource("App.HungCopyEnd") as string ?? "End and restart",
                    TryFindResource("Dialog.Cancel") as string ?? "Cancel",
                    MessageBoxImage.Warning);
                // Unregistered once the dialog is gone, so a late answer no longer closes dialogs
                // that appear later.
                superseded?.Unregister(null);
                // WaitOne(0) checks without blocking. A late answer wins over the choice, and this
                // copy exits without ending anything.
                if (running != null && running.WaitOne(0))
                {
                    // The copy answered while the dialog was up - it will be showing itself
                    // shortly, and this copy has nothing more to do.
                    Logger.Info("Second launch: the running copy answered late and came forward, nothing was ended");
                    return false;
                }
                if (choice != MessageBoxResult.Yes)
                {
                    Logger.Info("Second launch: the running copy was left as it is");
                    return false;
                }
                // Up to 10 seconds for the other copies to end, then up to 5 seconds to take the
                // mutex they held.
                RunningCopy.End(others, TimeSpan.FromSeconds(10));
                if (!TakeInstanceMutex(TimeSpan.FromSeconds(5)))
                {
                    Logger.Warn("Second launch: the copy that did not answer could not be ended");
                    AppDialog.Show(
                        TryFindResource("App.HungCopyFailed") as string
                            ?? "The running copy could not be ended. Restart the computer, then start the application again.",
                        TryFindResource("App.HungCopyTitle") as string ?? "The application is not responding",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                Logger.Info("Second launch: ended the copy that did not answer, starting as the only copy");
                return true;
            }
            finally
            {
                // Always runs. It releases the handles, clears MainWindow in case the dialog
                // became it, and restores the default shutdown mode for the rest of StartAsync.
                running?.Dispose();
                foreach (var other in others) other.Dispose();
                MainWindow = null;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
        }

        // Released before the setup starts: the installer can relaunch the new copy before this
        // process has exited, and that copy must not find the old one still holding the mutex.
        private void ReleaseInstanceMutexForSetup()
        {
            // ReleaseMutex throws when this thread does not own the mutex. That is swallowed, and
            // disposal still follows.
            try { _instanceMutex?.ReleaseMutex(); }
            catch { }
            try { _instanceMutex?.Dispose(); }
            catch { }
            // Cleared, so OnExit finds nothing left to dispose.
            _instanceMutex = null;
        }

        /// <summary>
        /// Takes the single-instance mutex, tolerating one a killed copy left behind
        /// (.NET reports that as AbandonedMutexException, with the mutex acquired).
        /// </summary>
        private bool TakeInstanceMutex(TimeSpan wait)
        {
            try
            {
                // A zero timeout makes WaitOne return at once. Otherwise it blocks the calling
                // thread for up to the given time.
                return _instanceMutex.WaitOne(wait);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex counts as taken, because the exception means ownership passed
                // to this thread.
                return true;
            }
        }

        // Queue file for presets that arrive while the manager is already running: the
        // Explorer double-click starts a disposable copy, and the running copy performs the
        // actual import. One stashed path per line.
        private static string PendingPresetsPath =>
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "Calvomex", "WoTModManager", "pending_presets.txt");

        private static void QueuePresetForRunningInstance(string path)
        {
            // A second launch without a preset queues nothing and only asks the running copy to
            // come forward.
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // A copy of the preset is queued, so the original file may be moved or deleted
                // meanwhile.
                string stashed = StashPreset(Path.GetFullPath(path));
                string queuePath = PendingPresetsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(queuePath));
                // One line per preset is appended. TakeQueuedPresets reads all lines and deletes
                // the file.
                File.AppendAllText(queuePath, stashed + System.Environment.NewLine);
            }
            catch (Exception)
            {
                // A preset can simply be opened again if this hand-over is lost.
            }
        }

        // Stashed copies get a fresh id in their name, so two double-clicks never collide.
        private static string PendingPresetsFolder =>
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "Calvomex", "WoTModManager", "pending_presets");

        /// <summary>
        /// For example, "my.preset" is copied to a file named 32 hex characters, an underscore,
        /// then my.preset, in the stash folder. When the copy fails, the original path is returned
        /// and queued instead.
        /// </summary>
        private static string StashPreset(string path)
        {
            try
            {
                string folder = PendingPresetsFolder;
                Directory.CreateDirectory(folder);
                string target = Path.Combine(folder, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(path));
                File.Copy(path, target, true);
                return target;
            }
            catch (Exception)
            {
                return path;
            }
        }

        /// <summary>
        /// Deletes only files inside the stash folder. An original preset that was queued directly,
        /// or given on the command line, is never removed.
        /// </summary>
        private static void DropStashedPreset(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                string folder = PendingPresetsFolder;
                // A case-insensitive prefix test on full paths. Anything outside the stash folder
                // is left alone.
                if (!Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
                    return;
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }

        /// <summary>Empties the queue and returns what was waiting - read on the listener thread, offered once the window is ready.</summary>
        private static List<string> TakeQueuedPresets()
        {
            var paths = new List<string>();
            try
            {
                string queuePath = PendingPresetsPath;
                if (!File.Exists(queuePath)) return paths;
                // Lines are trimmed and blank ones dropped, so stray line breaks never become
                // empty paths.
                paths.AddRange(File.ReadAllLines(queuePath)
                    .Select(line => line.Trim())
                    .Where(line => line.Length > 0));
                // Deleted right after reading, so each queued preset is taken only once.
                File.Delete(queuePath);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not read the queued preset files", ex);
            }
            return paths;
        }

        // The import happens only after the window exists, so the decision dialog belongs
        // to the user who is looking at it (never to the disposable copy behind Explorer).
        private void OfferQueuedPresets(List<string> paths)
        {
            // A null or empty list does nothing.
            if (paths == null || paths.Count == 0) return;
            // Only the finished main window carries a MainViewModel. While the splash or nothing
            // is MainWindow, presets are held.
            var mainVm = MainWindow?.DataContext as MainViewModel;
            if (mainVm == null)
            {
                // Held presets are merged into the list StartAsync offers once the window is
                // ready.
                _deferredPresets.AddRange(paths);
                Logger.Info("Preset file received during startup, held: " + string.Join(", ", paths));
                return;
            }
            foreach (string path in paths)
            {
                // Each preset is offered, and only then is its stashed copy removed from the stash
                // folder.
                mainVm.Mods.OfferPresetImport(path);
                DropStashedPreset(path);
            }
        }

        private void InstallCrashHandlers()
        {
            // Three known faults that change nothing are logged as warnings and marked handled.
            // Every other UI exception is logged as an error, also marked handled so the app keeps
            // running, and followed by the single crash notice.
            DispatcherUnhandledException += (sender, args) =>
            {
                if (IsCompositionDisabled(args.Exception))
                {
                    Logger.Warn("Desktop composition went away under the window chrome; usually a graphics driver reset. Ignored.");
                    args.Handled = true;
                    return;
                }
                if (IsCaretMeasureFault(args.Exception))
                {
                    Logger.Warn("WPF lost count of the caret inside a text box under the pointer. Nothing was changed and nothing is lost. Usual on Wine or CrossOver, where text measurement differs from Windows.");
                    args.Handled = true;
                    return;
                }
                if (IsWindowClassStillInUse(args.Exception))
                {
                    Logger.Warn("Wine kept a window class WPF no longer needs (UnregisterClass: class has open windows). Nothing is affected. Usual on Wine or CrossOver.");
                    args.Handled = true;
                    return;
                }
                Logger.Error("Unhandled UI exception", args.Exception);
                args.Handled = true;
                ShowCrashNoticeOnce();
            };
            // Exceptions on the Windows Forms message loop are logged and get the same one-time
            // notice.
            System.Windows.Forms.Application.ThreadException += (sender, args) =>
            {
                Logger.Error("Unhandled tray exception", args.Exception);
                ShowCrashNoticeOnce();
            };
            // Marked observed, so faulted background tasks that nobody awaited are only logged.
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                Logger.Error("Unobserved background task exception", args.Exception);
                args.SetObserved();
            };
        }

        // DWM_E_COMPOSITIONDISABLED anywhere in the chain.
        private static bool IsCompositionDisabled(Exception exception)
        {
            // Matches only a COMException with that HResult, at any depth of the chain.
            for (Exception current = exception; current != null; current = current.InnerException)
                if (current is COMException com && com.HResult == unchecked((int)0x80263001))
                    return true;
            return false;
        }

        /// <summary>
        /// Recognizes an ArgumentOutOfRangeException thrown inside WPF text formatting or the text
        /// editor by the namespace text in its stack trace. Any other range error is treated as a
        /// real fault.
        /// </summary>
        private static bool IsCaretMeasureFault(Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (!(current is ArgumentOutOfRangeException)) continue;
                string stack = current.StackTrace ?? string.Empty;
                if (stack.IndexOf("MS.Internal.TextFormatting", StringComparison.Ordinal) >= 0
                    || stack.IndexOf("System.Windows.Documents.TextEditor", StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        // ERROR_CLASS_HAS_WINDOWS from WPF's own window class cleanup.
        private static bool IsWindowClassStillInUse(Exception exception)
        {
            // Needs both the native error code and the HwndWrapper.UnregisterClass frame. The same
            // code thrown elsewhere is a real fault.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == 1412
                    && (win32.StackTrace ?? string.Empty).IndexOf("MS.Win32.HwndWrapper.UnregisterClass", StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        // One friendly message instead of a stack trace popping up; the log keeps the real error,
        // and a report can be sent when reporting is available.
        private void ShowCrashNoticeOnce()
        {
            // The flag is set before the dialog. Errors raised while it is shown, or later, do not
            // open another one.
            if (_crashNoticeShown) return;
            _crashNoticeShown = true;
            try
            {
                var mainVm = Application.Current?.MainWindow?.DataContext as MainViewModel;
                // A report is offered only when the view model provides a SendReport action and
                // the brand's webhook address passes LooksLikeWebhook.
                bool offerReport = mainVm?.Mods?.SendReport != null && ProblemReportService.LooksLikeWebhook(Brand.ReportWebhook);
                string notice;
                if (!offerReport)
                {
                    notice = Application.Current.TryFindResource("App.CrashNotice") as string
                        ?? "Something went wrong. The details were written to the log file.\n\n"
                        + "If this keeps happening, use Report a problem in Settings, Maintenance.";
                }
                else
                {
                    notice = Application.Current.TryFindResource("App.CrashNoticeAsk") as string
                        ?? "Something went wrong. The details were written to the log file.\n\n"
                        + "Would you like to send a report so it can be looked at?";
                }
                // The log path is appended to the text, so the user can find the file without
                // searching.
                var answer = AppDialog.Show(
                    notice + "\n\n" + (Logger.LogPath ?? string.Empty),
                    "Calvomex's WoT Mod Manager",
                    offerReport ? MessageBoxButton.YesNo : MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Yes sends the report with a prefilled description. Any other answer only closes
                // the notice.
                if (offerReport && answer == MessageBoxResult.Yes)
                    mainVm.Mods.SendReport(Application.Current.TryFindResource("Report.CrashPrefill") as string
                        ?? "The app showed an error message.");
            }
            catch { }
        }

        /// <summary>
        /// Copies the log to the /LOG path once more, so it holds the final lines, then disposes
        /// the mutex and both events. Each may be null if startup ended early.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info("Application exiting");
            CopyLogIfRequested();
            _instanceMutex?.Dispose();
            _activationEvent?.Dispose();
            _answerEvent?.Dispose();
            base.OnExit(e);
        }
    }
}

/*
 * Builds the top-level view model. It creates the clients, debug, mods and settings view models,
 * then wires them together with delegates and event handlers, so a change in one (the active
 * client, outdated counts, imported settings) is pushed into the others. CurrentViewModel holds
 * whichever of them is the visible page, and each real change to it raises the tab flags the
 * toolbar binds to. Settings remembers the page it was opened from, so Back can return there.
 * Language and theme changes are applied at once, written into the configuration and saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    public class MainViewModel : ObservableObject
    {
        private readonly ConfigurationService _configuration;
        private readonly CatalogData _catalog;
        public ClientsViewModel Clients { get; }

        /// <summary>
        /// Returns the screenshots folder under the active client's path. It is null when there is
        /// no clients view model, no active client or an empty path; the folder is only combined,
        /// not checked on disk.
        /// </summary>
        private string ScreenshotsFolder()
        {
            var path = Clients == null || Clients.ActiveClient == null ? null : Clients.ActiveClient.Path;
            return string.IsNullOrEmpty(path) ? null : Path.Combine(path, "screenshots");
        }

        private object _currentViewModel;
        private object _viewModelBeforeSettings;
        private LanguageOption _selectedLanguage;

        /// <summary>
        /// The headline of a report: the manager's version, the game version and realm, Windows, and the
        /// interface language.
        /// </summary>
        private string ReportHeadline()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Windows 11 still reports major version 10, so builds from 22000 up are labelled
            // Windows 11. Anything else shows the raw version, for example 10.0.19045.0 becomes
            // "Windows 10.0.19045.0".
            var windows = Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 22000
                ? "Windows 11"
                : "Windows " + Environment.OSVersion.Version;
            var realm = Clients == null || Clients.ActiveClient == null ? null
                : GameClientService.GameCenterRealm(Clients.ActiveClient.Path);
            return "**Calvomex's WoT Mod Manager " + (version == null ? "?" : version.ToString(3)) + "**"
                + "  |  game " + (string.IsNullOrEmpty(Mods.GameVersion) ? "?" : Mods.GameVersion)
                + (string.IsNullOrEmpty(realm) ? string.Empty : " " + realm)
                + "  |  " + windows
                + "  |  UI: " + LocalizationService.CurrentCode;
        }

        public ModsViewModel Mods { get; }
        public SettingsViewModel Settings { get; }
        public DebugViewModel Debug { get; }

        public IReadOnlyList<LanguageOption> Languages => LocalizationService.Languages;

        public RelayCommand ShowClientsCommand { get; }
        public RelayCommand ShowModsCommand { get; }
        public RelayCommand ShowSettingsCommand { get; }

        /// <summary>
        /// Opens Settings on its Updates section.
        /// </summary>
        public RelayCommand ShowUpdatesCommand { get; }
        public RelayCommand BackFromSettingsCommand { get; }
        public RelayCommand ToggleThemeCommand { get; }

        private bool _isDarkTheme = true;

        /// <summary>
        /// Construction order matters: Clients must exist before Mods is seeded with the active
        /// client's details, and Mods before Settings, whose delegates read from it. catalog may be
        /// null; the catalog info and changelog calls below reach it through null checks.
        /// </summary>
        public MainViewModel(ConfigurationService configuration, CatalogData catalog = null)
        {
            _configuration = configuration;
            _catalog = catalog;

            Clients = new ClientsViewModel(configuration, catalog);
            Debug = new DebugViewModel();
            Mods = new ModsViewModel(configuration, catalog);

            // The Mods page refreshes its installed state when mods change in the client it is showing.
            Clients.ModsChanged += path =>
            {
                // Paths are compared ignoring case, so a change reported under a differently cased
                // form of the same folder still refreshes the page.
                if (string.Equals(path, Mods.ActiveClientPath, StringComparison.OrdinalIgnoreCase))
                    Mods.RefreshInstalledState();
            };

            // Seeded from the client already active at construction, because the
            // ActiveClientChanged handler further down only runs on later changes. With no active
            // client the version reads ? and the region and path are null.
            Mods.GameVersion = Clients.ActiveClient?.Version ?? "?";
            Mods.GameRegion = Clients.ActiveClient?.Region;
            Mods.ActiveClientPath = Clients.ActiveClient?.Path;
            Mods.UpdateGateState();

            Settings = new SettingsViewModel(configuration);
            Settings.GetPresetSnapshot = () => Mods.BuildPresetSnapshot();
            // The catalog is fetched first so the outdated check compares against it, and the
            // count is read only after both awaits finish.
            Settings.CountModUpdates = async () =>
            {
                await Mods.FetchCatalogAsync();
                await Mods.RefreshOutdatedAsync();
                return Mods.OutdatedCount;
            };
            Settings.ReloadChangelog = () => CatalogService.ReloadUpdates(catalog, configuration.Config.Language);
            // Both Mods and Settings report through the same dialog; a sent report is confirmed on the
            // Mods page.
            Action<string> send = prefill =>
            {
                // The dialog returns true only when the report was sent, and only then does Mods
                // show the thanks notice, in localized text or its English fallback. The archive
                // is passed as a delegate, so it is built only if the dialog calls it.
                if (ReportDialog.Show(System.Windows.Application.Current?.MainWindow, Brand.ReportWebhook,
                                      () => Settings.BuildDiagnosticArchive(), ReportHeadline(), prefill, ScreenshotsFolder()))
                    Mods.SetNotice(System.Windows.Application.Current?.TryFindResource("Report.Sent") as string ?? "Report sent. Thank you.", 10);
            };
            Mods.SendReport = send;
            Settings.SendReport = send;

            // Copied once now and then kept in step by the event, so Settings shows a pending app
            // update found before this point as well as one found later.
            Settings.PendingAppVersion = Mods.AppUpdateVersion;
            Mods.AppUpdateVersionChanged += () => Settings.PendingAppVersion = Mods.AppUpdateVersion;

            Mods.ShowModsRequested += () => CurrentViewModel = Mods;

            // Settings shows the same outdated count and size the Mods page works out.
            Settings.OutdatedCount = Mods.OutdatedCount;
            Settings.OutdatedSizeText = Mods.OutdatedSizeText;
            Mods.OutdatedChanged += () =>
            {
                Settings.OutdatedCount = Mods.OutdatedCount;
                Settings.OutdatedSizeText = Mods.OutdatedSizeText;
            };

            Settings.ShowOutdatedMods = () =>
            {
                // Set the filter before switching tabs, so the collection is already filtered by the
                // time Mods becomes the visible page rather than showing a flash of unfiltered rows.
                Mods.ShowOutdatedOnlyCommand.Execute(null);
                CurrentViewModel = Mods;
            };

            // Updating from Settings switches to Mods and runs its install there.
            Settings.UpdateModsNow = () =>
            {
                CurrentViewModel = Mods;
                Mods.InstallOrPlayCommand.Execute(null);
            };

            Settings.SetCatalogInfo(_catalog?.ContentVersion, _catalog?.GameVersion);

            if (_catalog != null && _catalog.Updates.Count > 0)
                Settings.SetChangelog(_catalog.Updates);

            // Mods gets the new version, region and path before EnsureCatalogForActiveClient runs,
            // so that call works against the newly chosen client.
            Clients.ActiveClientChanged += () =>
            {
                Mods.GameVersion = Clients.ActiveClient?.Version ?? "?";
                Mods.GameRegion = Clients.ActiveClient?.Region;
                Mods.ActiveClientPath = Clients.ActiveClient?.Path;
                Mods.EnsureCatalogForActiveClient();
            };

            Settings.Debug = Debug;

            // The argument is ignored. The catalog is reloaded from the server, and the callback
            // passes whatever was loaded back to Settings to report.
            Settings.RunApplyTestCatalog = _ => Mods.ReloadCatalogFromServer(loaded => Settings.ReportTestCatalog(loaded));
            Settings.AfterSettingsImported = () =>
            {
                // Any theme other than Light, including null, counts as dark, matching the
                // constructor. Writing the field instead of IsDarkTheme applies the theme without
                // the setter's save and log.
                var dark = _configuration.Config.Options.Theme != "Light";
                ThemeService.Apply(dark);
                _isDarkTheme = dark;
                OnPropertyChanged("IsDarkTheme");

                var code = _configuration.Config.Language;
                if (!string.IsNullOrWhiteSpace(code))
                {
                    LocalizationService.Apply(code);
                    // An imported code with no matching language keeps the current selection. The
                    // field is set directly, so the language setter does not save or reload the
                    // changelog again.
                    _selectedLanguage = Languages.FirstOrDefault(l => l.Code == code) ?? _selectedLanguage;
                    OnPropertyChanged("SelectedLanguage");
                }

                Logger.Info("Imported settings applied: theme=" + _configuration.Config.Options.Theme + " language=" + code);
            };

            Settings.ReinstallAllCommand = new RelayCommand(_ =>
            {
                CurrentViewModel = Mods;
                Mods.ReinstallCommand.Execute(null);
            });

            Settings.ShowCategoryNamesChanged += () => Mods.NotifyCategoryNamesChanged();
            Settings.ShowSelectedPanelChanged += () => Mods.NotifySelectedPanelChanged();
            Settings.ShowAllCategoriesChanged += () => Mods.NotifyShowAllCategoriesChanged();
            Settings.SearchJumpModeChanged += () => Mods.NotifySearchModeChanged();

            ShowClientsCommand = new RelayCommand(_ => { Clients.RefreshCounts(); CurrentViewModel = Clients; });
            ShowModsCommand = new RelayCommand(_ => CurrentViewModel = Mods);
            // The return page is recorded only when Settings is not already showing, so reopening
            // it does not overwrite that page with Settings itself.
            ShowSettingsCommand = new RelayCommand(_ => { if (CurrentViewModel != Settings) _viewModelBeforeSettings = CurrentViewModel; CurrentViewModel = Settings; });
            ShowUpdatesCommand = new RelayCommand(_ =>
            {
                if (CurrentViewModel != Settings) _viewModelBeforeSettings = CurrentViewModel;
                Settings.SelectedSection = "Updates";
                CurrentViewModel = Settings;
                // Raised here as well because, when Settings is already showing, CurrentViewModel
                // does not change and its setter would not raise this flag.
                OnPropertyChanged("IsUpdatesTabActive");
            });
            // Falls back to Mods when no return page was recorded.
            BackFromSettingsCommand = new RelayCommand(_ => CurrentViewModel = _viewModelBeforeSettings ?? Mods);
            ToggleThemeCommand = new RelayCommand(_ => IsDarkTheme = !IsDarkTheme);

            // An unknown configured language falls back to the first entry, so Languages must hold
            // at least one.
            _selectedLanguage = Languages.FirstOrDefault(l => l.Code == configuration.Config.Language) ?? Languages[0];
            _isDarkTheme = configuration.Config.Options.Theme != "Light";

            // Anything installed means there is something to manage, so open straight on Mods rather
            // than making the user click a tab. Clients stays reachable from the toolbar.
            CurrentViewModel = Clients.Clients.Any(c => c.IsActive) ? (object)Mods : Clients;
        }

        public object CurrentViewModel
        {
            get => _currentViewModel;
            set
            {
                // Set returns false for an unchanged value, so the tab flags are raised only on a
                // real page switch.
                if (Set(ref _currentViewModel, value))
                {
                    OnPropertyChanged("IsClientsTabActive");
                    OnPropertyChanged("IsModsTabActive");
                    OnPropertyChanged("IsSettingsActive");
                    OnPropertyChanged("IsUpdatesTabActive");
                }
            }
        }

        public bool IsClientsTabActive => CurrentViewModel == (object)Clients;
        public bool IsModsTabActive => CurrentViewModel == (object)Mods;
        public bool IsSettingsActive => CurrentViewModel == (object)Settings;

        /// <summary>
        /// Whether Settings is shown on its Updates section.
        /// </summary>
        public bool IsUpdatesTabActive => CurrentViewModel == (object)Settings && Settings.SelectedSection == "Updates";

        public LanguageOption SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                // Returns early on an unchanged value or on null. In either case nothing is
                // applied, saved or logged.
                if (!Set(ref _selectedLanguage, value) || value == null) return;
                LocalizationService.Apply(value.Code);
                _configuration.Config.Language = value.Code;
                _configuration.Save();
                Logger.Info("Language switched to " + value.Code);
                // The changelog is reloaded in the new language; an empty result keeps the current one.
                if (_catalog != null)
                {
                    // The reload runs on a worker thread, and the continuation is scheduled on the
                    // captured UI synchronization context, so SetChangelog runs on the thread that
                    // owns Settings. The code passed is the one chosen at the time of the switch.
                    Task.Run(() => CatalogService.ReloadUpdates(_catalog, value.Code))
                        .ContinueWith(t => { if (t.Result.Count > 0) Settings.SetChangelog(t.Result); },
                                      TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
        }

        public bool IsDarkTheme
        {
            get => _isDarkTheme;
            set
            {
                // An unchanged value returns before anything is applied or saved. True is stored
                // as Dark and false as Light, which the constructor and the import handler read
                // back through their check against Light.
                if (!Set(ref _isDarkTheme, value)) return;
                ThemeService.Apply(value);
                _configuration.Config.Options.Theme = value ? "Dark" : "Light";
                _configuration.Save();
                Logger.Info("Theme switched to " + _configuration.Config.Options.Theme);
            }
        }
    }
}

/*
 * Coordinates the main window by building the clients, mods, settings and debug view models from
 * one configuration and an optional catalog, then wiring their events and delegate hooks together.
 * For example, a change of active client pushes its version, region and path into the mods view. A
 * catalog replaced by the mods view updates the settings page's catalog info and changelogs.
 * CurrentViewModel holds the panel on screen, and every tab flag is derived from it plus mods and
 * settings state. Theme and language choices are applied, stored in the configuration and saved at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels;

/// <summary>
/// Owns the child view models for the window's lifetime and relays state between them, so the
/// children never subscribe to each other directly.
/// </summary>
public class MainViewModel : ObservableObject
{
    private readonly ConfigurationService _configuration;
    /// <summary>
    /// Starts as the constructor's catalog and is swapped on CatalogReplaced; while null,
    /// MarkChangelogSeen does nothing.
    /// </summary>
    private CatalogData? _catalog;
    private object? _currentViewModel;
    /// <summary>
    /// The panel that was on screen when Settings opened; Back returns to it, or to Mods when it is
    /// null.
    /// </summary>
    private object? _viewModelBeforeSettings;
    private LanguageOption _selectedLanguage;
    /// <summary>
    /// Defaults to dark but is overwritten in the constructor from the stored theme.
    /// </summary>
    private bool _isDarkTheme = true;

    public ClientsViewModel Clients { get; }
    public CatalogData? Catalog => _catalog;
    /// <summary>
    /// Raised with the new catalog only when a refreshed, non-draft catalog's game version differs,
    /// ignoring case, from the previous catalog's.
    /// </summary>
    public event Action<CatalogData>? CatalogGameVersionChanged;

    /// <summary>
    /// Gives the screenshots subfolder of the active client's folder, or null when there is no
    /// active client or its path is empty; the report dialog receives it.
    /// </summary>
    string? ScreenshotsFolder()
    {
        var game = Clients is null || Clients.ActiveClient is null ? null : Clients.ActiveClient.Path;
        return !string.IsNullOrEmpty(game) ? Path.Combine(game, "screenshots") : null;
    }

    /// <summary>
    /// Builds the one-line header for a problem report: app version, game version with realm,
    /// Windows name and UI language code.
    /// </summary>
    string ReportHeadline()
    {
        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Windows 11 still reports major version 10, so a build of 22000 or more is what marks it;
        // 10.0.22631 gives "Windows 11", while 10.0.19045 gives "Windows 10.0.19045".
        string windows = Environment.OSVersion.Version.Major >= 10 &&
            Environment.OSVersion.Version.Build >= 22000
            ? "Windows 11"
            : "Windows " + Environment.OSVersion.Version?.ToString();
        var active = Clients?.ActiveClient;
        // With no active client, a client found for reporting supplies the version and folder;
        // otherwise the mods view's game version and the active folder are used.
        var found = active is null ? GameClientService.FoundForReport() : null;
        var game = found is not null ? found.Version : Mods.GameVersion;
        var folder = active?.Path ?? found?.Path;
        // A realm is looked up only when some folder is known.
        var realm = folder is not null
            ? GameClientService.GameCenterRealm(folder)
            : null;
        return $"**Calvomex's WoT Mod Manager {(ver is null ? "?" : ver.ToString(3))}**  |  game {(string.IsNullOrEmpty(game) ? "?" : game)}{(string.IsNullOrEmpty(realm) ? string.Empty : " " + realm)}  |  {windows}  |  UI: {LocalizationService.CurrentCode}";
    }

    public ModsViewModel Mods { get; }
    public SettingsViewModel Settings { get; }
    public DebugViewModel Debug { get; }

    public IReadOnlyList<LanguageOption> Languages => LocalizationService.Languages;

    public RelayCommand ShowClientsCommand { get; }
    public RelayCommand ShowModsCommand { get; }
    public RelayCommand ShowAuthorsCommand { get; }
    public RelayCommand ShowSettingsCommand { get; }
    public RelayCommand ShowUpdatesCommand { get; }
    public RelayCommand BackFromSettingsCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }

    /// <summary>
    /// A null catalog is allowed; settings then get null versions and a not-unavailable server
    /// flag, and no changelog is set.
    /// </summary>
    public MainViewModel(ConfigurationService configuration, CatalogData? catalog = null)
    {
        _configuration = configuration;
        _catalog = catalog;
        // Clients is built first because the mods view's version, region and path are copied from
        // its active client a few lines below.
        Clients = new ClientsViewModel(configuration, catalog);
        Debug = new DebugViewModel();
        Mods = new ModsViewModel(configuration, catalog);
        // A change to the active client's mods refreshes the installed
        // state shown here.
        Clients.ModsChanged += path =>
        {
            // Paths are compared without case, so the same folder typed differently still triggers
            // the refresh.
            if (string.Equals(path, Mods.ActiveClientPath, StringComparison.OrdinalIgnoreCase))
                Mods.RefreshInstalledState();
        };
        // "?" stands in the mods view for a client whose version is unknown or absent.
        Mods.GameVersion = Clients.ActiveClient?.Version ?? "?";
        Mods.GameRegion = Clients.ActiveClient?.Region;
        Mods.ActiveClientPath = Clients.ActiveClient?.Path;
        // Runs only after version, region and path are all set, since the gate state is computed
        // from them.
        Mods.UpdateGateState();
        Settings = new SettingsViewModel(configuration);
        Settings.GetPresetSnapshot = () => Mods.BuildPresetSnapshot();
        // Refetches the catalog, recomputes outdated mods, then runs the edition check if one was
        // set, in that order, and returns the mods view's combined outdated count.
        Settings.CountModUpdates = async () =>
        {
            await Mods.FetchCatalogAsync();
            await Mods.RefreshOutdatedAsync();
            if (EditionUpdateCheck is not null) await EditionUpdateCheck();
            return Mods.AllOutdatedCount;
        };
        Settings.ReloadChangelog = () => CatalogService.ReloadUpdates(_catalog, configuration.Config.Language);
        Settings.ReloadAppChangelog = () => CatalogService.ReloadAppChanges(_catalog, configuration.Config.Language);
        // One report action serves both the mods and settings pages; the archive is built only
        // when the dialog calls the factory, and a sent notice, with English fallback text, is set
        // only when the dialog returns true.
        Action<string?> sendReport = prefill =>
        {
            var owner = Application.Current?.MainWindow;
            if (ReportDialog.Show(owner, Brand.ReportWebhook, () => Settings.BuildDiagnosticArchive(), ReportHeadline(), prefill, ScreenshotsFolder()))
                Mods.SetNotice(Application.Current?.TryFindResource("Report.Sent") as string ?? "Report sent. Thank you.", 10, false);
        };
        Mods.SendReport = sendReport;
        Settings.SendReport = sendReport;
        // Copied once now and then kept in step through the change event, so Settings never shows
        // a stale pending version.
        Settings.PendingAppVersion = Mods.AppUpdateVersion;
        Mods.AppUpdateVersionChanged += () => Settings.PendingAppVersion = Mods.AppUpdateVersion;
        // Requests for the mod list take the same route as the tab.
        Mods.ShowModsRequested += ShowModList;
        // Same pattern as the pending version: initial values here, later values through
        // OutdatedChanged.
        Settings.OutdatedCount = Mods.AllOutdatedCount;
        Settings.OutdatedSizeText = Mods.AllOutdatedSizeText;
        Settings.CanListOutdatedMods = Mods.CanShowOutdatedList;
        Mods.OutdatedChanged += () =>
        {
            Settings.OutdatedCount = Mods.AllOutdatedCount;
            Settings.OutdatedSizeText = Mods.AllOutdatedSizeText;
            Settings.CanListOutdatedMods = Mods.CanShowOutdatedList;
        };
        Settings.ShowOutdatedMods = () =>
        {
            // A tile click always shows what the tile counts. When the only
            // news is edition work there is no mod list to light outdated
            // rows.
            if (Mods.OutdatedListedCount == 0 && Mods.HasEditionUpdates)
            {
                Mods.ShowEditionUpdates();
                return;
            }

            // Otherwise the outdated-only filter is switched on before the list is brought on
            // screen.
            Mods.ShowOutdatedOnlyCommand.Execute(null);
            ShowModList();
        };
        // The list is shown first so the install runs with the mod list visible.
        Settings.UpdateModsNow = () =>
        {
            ShowModList();
            Mods.InstallOrPlayCommand.Execute(null);
        };
        // A null catalog passes nulls and an available server; ServerUnavailable only reports
        // offline or stale copies.
        Settings.SetCatalogInfo(
            catalog?.ContentVersion,
            catalog?.GameVersion,
            ServerUnavailable(catalog));
        Settings.SetInstalledCatalog(Mods.CatalogInstalled);
        Mods.CatalogInstalledChanged += () => Settings.SetInstalledCatalog(Mods.CatalogInstalled);
        Mods.ServerCopyChanged += current => Settings.SetCatalogInfo(
            current.ContentVersion,
            current.GameVersion,
            ServerUnavailable(current));
        // Only non-empty changelogs are handed on, so an empty one never clears what Settings
        // shows.
        if (catalog is not null && catalog.Updates.Count > 0)
            Settings.SetChangelog(catalog.Updates);
        if (catalog is not null && catalog.AppChanges.Count > 0)
            Settings.SetAppChangelog(catalog.AppChanges);
        Settings.ChangelogViewed += MarkChangelogSeen;
        // The Settings page's own Updates tab lights the title bar's and marks the log seen, as
        // ShowUpdatesCommand does.
        Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SettingsViewModel.SelectedSection))
                return;
            // Raised on every section change, so the title bar's Updates tab goes dark when
            // leaving Updates, not only when entering.
            OnPropertyChanged(nameof(IsUpdatesTabActive));
            if (IsUpdatesTabActive)
                MarkChangelogSeen(Settings.IsAppChangelog);
        };
        // A catalog refreshed after start carries the changelog too; it is
        // handed on once it lands.
        Mods.CatalogReplaced += replaced =>
        {
            // The previous catalog's game version decides whether the
            // change is announced.
            var previous = _catalog;
            _catalog = replaced;
            Settings.SetCatalogInfo(
                replaced.ContentVersion,
                replaced.GameVersion,
                ServerUnavailable(replaced));
            if (replaced.Updates.Count > 0)
                Settings.SetChangelog(replaced.Updates);
            if (replaced.AppChanges.Count > 0)
                Settings.SetAppChangelog(replaced.AppChanges);
            // Client versions are reread because they can depend on the new catalog.
            Clients.RefreshVersions();
            // Neither the first catalog (no previous) nor a draft is announced; a previous game
            // version of "1.25" replaced by "1.26" raises the event, while "1.26" to "1.26" does
            // not.
            if (previous is not null && !replaced.IsDraft &&
                !string.Equals(previous.GameVersion, replaced.GameVersion,
                    StringComparison.OrdinalIgnoreCase))
                CatalogGameVersionChanged?.Invoke(replaced);
        };
        // A moved game folder changes where the clients live; the grid
        // rereads their versions.
        Mods.GameFolderMoved += () => Clients.RefreshVersions();
        // The mods follow whichever client is active.
        Clients.ActiveClientChanged += () =>
        {
            // Mirrors the initial wiring; EnsureCatalogForActiveClient runs last, after the new
            // client's values are in place.
            Mods.GameVersion = Clients.ActiveClient?.Version ?? "?";
            Mods.GameRegion = Clients.ActiveClient?.Region;
            Mods.ActiveClientPath = Clients.ActiveClient?.Path;
            Mods.EnsureCatalogForActiveClient();
        };
        Settings.Debug = Debug;
        // A session import that brought its own client activates it.
        Mods.ActivateClientForImport = path => Clients.ActivateClientFolder(path);
        // The test catalog is reloaded from the server and reported back.
        Settings.RunApplyTestCatalog = _ => Mods.ReloadCatalogFromServer(loaded => Settings.ReportTestCatalog(loaded));
        Settings.CollectTransferredMods = () => Mods.CollectTransferredMods();
        Settings.RestoreTransferredMods = mods => Mods.RestoreTransferredMods(mods);
        Settings.HasReadyMadeSetups = () => Mods.ReadyMadeSetups.Count > 0;
        Settings.AfterSettingsImported = () =>
        {
            // Imported preferences replace the settings file; the running
            // window repaints from them.
            ThemeService.AccentChoice = _configuration.Config.Options.AccentChoice;
            ScrollBarAutoHide.Apply(_configuration.Config.Options.AutoHideScrollbars);
            Mods.NotifyCategoryNamesChanged();
            Mods.NotifySelectedPanelChanged();
            Mods.NotifyShowAllCategoriesChanged();
            Mods.NotifySearchModeChanged();
            OnAuthorsPlacementChanged();
            // Any stored theme other than "Light" counts as dark, so a missing or unknown value
            // gives dark.
            bool dark = _configuration.Config.Options.Theme != "Light";
            ThemeService.Apply(dark);
            // The field is set directly rather than through IsDarkTheme, so the imported file is
            // not saved again and the theme is not applied twice.
            _isDarkTheme = dark;
            OnPropertyChanged(nameof(IsDarkTheme));
            string code = _configuration.Config.Language;
            // A blank language code leaves the current language untouched.
            if (!string.IsNullOrWhiteSpace(code))
            {
                LocalizationService.Apply(code);
                // An unknown code keeps the previous selection; the field is set directly so the
                // setter does not save or reload changelogs.
                _selectedLanguage = Languages.FirstOrDefault(l => l.Code == code) ?? _selectedLanguage;
                OnPropertyChanged(nameof(SelectedLanguage));
            }
            Logger.Info($"Imported settings applied: theme={_configuration.Config.Options.Theme} language={code}");
        };
        // The mod list is shown before reinstalling, so the work is visible.
        Settings.ReinstallAllCommand = new RelayCommand(_ =>
        {
            ShowModList();
            Mods.ReinstallCommand.Execute(null);
        });
        Settings.ImportClassicCommand = new RelayCommand(_ =>
        {
            // The list is shown only when the import reports success.
            if (Mods.ImportFromClassic())
                ShowModList();
        });
        Settings.ShowCategoryNamesChanged += () => Mods.NotifyCategoryNamesChanged();
        Settings.ShowSelectedPanelChanged += () => Mods.NotifySelectedPanelChanged();
        Settings.AutoUpdateAppChanged += () => Mods.NotifyAutoUpdateAppChanged();
        Settings.AuthorsPlacementChanged += OnAuthorsPlacementChanged;
        Settings.ShowAllCategoriesChanged += () => Mods.NotifyShowAllCategoriesChanged();
        Settings.SearchJumpModeChanged += () => Mods.NotifySearchModeChanged();
        // A new presets folder reloads the preset list.
        Settings.PresetsFolderChanged += () => Mods.ReloadPresets();
        // Copy to <client> rows ask the mods view why a copy is refused.
        Clients.CopyBlockedReason = path => Mods.CopyBlockedReason(path);
        // The clients page shares the mods view's command instance rather than a copy of its
        // logic.
        Clients.CopyShareCodeCommand = Mods.CopyShareCodeCommand;
        // The ticked picks are copied onto the target client, which then
        // becomes active.
        Clients.CopySelectionRequested += CopySelection;
        // Counts are refreshed each time the clients page is opened.
        ShowClientsCommand = new RelayCommand(_ =>
        {
            Clients.RefreshCounts();
            CurrentViewModel = Clients;
        });
        ShowModsCommand = new RelayCommand(_ => ShowModList());
        ShowAuthorsCommand = new RelayCommand(_ =>
        {
            Mods.ShowAuthorsDirectory();
            CurrentViewModel = Mods;
        });
        ShowSettingsCommand = new RelayCommand(_ =>
        {
            // The panel left behind is remembered so Back returns to it; Settings itself is not.
            if (CurrentViewModel != Settings)
                _viewModelBeforeSettings = CurrentViewModel;
            CurrentViewModel = Settings;
        });
        // Unlike the section change handler, this raises the Updates flag and marks the log after
        // CurrentViewModel is Settings; at the moment SelectedSection changes, Settings may not be
        // on screen yet, so that handler can see the flag as false.
        ShowUpdatesCommand = new RelayCommand(_ =>
        {
            if (CurrentViewModel != Settings)
                _viewModelBeforeSettings = CurrentViewModel;
            Settings.SelectedSection = "Updates";
            CurrentViewModel = Settings;
            OnPropertyChanged(nameof(IsUpdatesTabActive));
            MarkChangelogSeen(Settings.IsAppChangelog);
        });
        // Falls back to Mods when Settings was the first panel remembered or nothing was.
        BackFromSettingsCommand = new RelayCommand(_ => CurrentViewModel = _viewModelBeforeSettings ?? Mods);
        ToggleThemeCommand = new RelayCommand(_ => IsDarkTheme = !IsDarkTheme);
        // A stored code not in the list falls back to the first language, so Languages must not be
        // empty.
        _selectedLanguage = Languages.FirstOrDefault(l => l.Code == configuration.Config.Language) ?? Languages[0];
        _isDarkTheme = configuration.Config.Options.Theme != "Light";
        // Mods properties that feed this view model's derived flags are re-announced here.
        Mods.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ModsViewModel.SearchJumpActive))
            {
                OnPropertyChanged(nameof(ShowSearchJump));
            }
            else if (e.PropertyName == nameof(ModsViewModel.IsAuthorsDirectory))
            {
                // The Mods tab lights whenever the Mods panel is the one on
                // screen, except while the authors directory owns the panel.
                OnPropertyChanged(nameof(IsModsTabLit));
                OnPropertyChanged(nameof(IsAuthorsTabActive));
                OnPropertyChanged(nameof(IsAuthorsListOnScreen));
                OnPropertyChanged(nameof(ShowSearchJump));
            }
        };
        // The app opens on the mod list when any client is active, otherwise on the clients page.
        CurrentViewModel = Clients.Clients.Any(c => c.IsActive) ? Mods : Clients;
    }

    /// <summary>
    /// Set returns true only on a real change; each derived tab flag is then re-announced, because
    /// all of them read CurrentViewModel.
    /// </summary>
    public object? CurrentViewModel
    {
        get => _currentViewModel;
        set
        {
            if (Set(ref _currentViewModel, value))
            {
                OnPropertyChanged(nameof(IsClientsTabActive));
                OnPropertyChanged(nameof(IsModsTabActive));
                OnPropertyChanged(nameof(IsModsTabLit));
                OnPropertyChanged(nameof(IsAuthorsTabActive));
                OnPropertyChanged(nameof(IsAuthorsListOnScreen));
                OnPropertyChanged(nameof(IsSettingsActive));
                OnPropertyChanged(nameof(IsUpdatesTabActive));
                OnPropertyChanged(nameof(IsSearchTabActive));
                OnPropertyChanged(nameof(ShowSearchJump));
            }
        }
    }

    /// <summary>
    /// Optional hook run by CountModUpdates after the outdated refresh; when null the step is
    /// skipped.
    /// </summary>
    internal Func<Task>? EditionUpdateCheck { get; set; }

    // The snapshot's Copy: the ticked picks move onto the target client,
    // which becomes the active client so its grid shows them. Refused
    // while a mod operation is running.
    void CopySelection(GameClientItem source, GameClientItem target)
    {
        if (Mods.IsBusy)
        {
            Logger.Info($"Copy to {target.Path} refused: the mods are being changed");
            return;
        }

        // The ticked ids are read before the target is activated, while the current view still
        // shows the source's picks.
        var picked = Mods.TickedIds();
        var edition = new EditionCopy();
        Clients.Activate(target);
        // The source is described as "name (path)" for the mods view.
        Mods.ApplyCopiedSelection(picked, $"{source.DisplayName} ({source.Path})", edition.Count);
        ShowModList();
    }

    /// <summary>
    /// The search jump hides while the authors directory fills the Mods panel.
    /// </summary>
    public bool ShowSearchJump => Mods.SearchJumpActive && !IsAuthorsListOnScreen;
    /// <summary>
    /// Search has no panel of its own and lights with the Mods tab.
    /// </summary>
    public bool IsSearchTabActive => IsModsTabActive;

    // A placement switch while the directory is on screen rebuilds the
    // panel and the tab lights with it.
    void OnAuthorsPlacementChanged()
    {
        // The tab flags are raised because placement can change whether the Authors tab exists.
        Mods.ApplyAuthorsPlacement();
        OnPropertyChanged(nameof(IsModsTabLit));
        OnPropertyChanged(nameof(IsAuthorsTabActive));
    }

    /// <summary>
    /// Shared by the Mods tab, the mods view's own requests and the settings actions that need the
    /// list on screen.
    /// </summary>
    public void ShowModList()
    {
        // The mod list itself was chosen, so the authors directory is left.
        Mods.LeaveAuthorsDirectory();
        CurrentViewModel = Mods;
    }
    /// <summary>
    /// The log kind is set before running the Updates command, so the command marks that log as
    /// seen.
    /// </summary>
    public void ShowChangelog(bool app)
    {
        Settings.IsAppChangelog = app;
        ShowUpdatesCommand.Execute(null);
    }
    /// <summary>
    /// A null catalog counts as available; only an offline or stale server copy counts as
    /// unavailable.
    /// </summary>
    static bool ServerUnavailable(CatalogData? catalog) =>
        catalog is not null && (catalog.Offline || catalog.ServerCopyStale);
    void MarkChangelogSeen(bool app)
    {
        if (_catalog is null)
            return;
        var options = _configuration.Config.Options;
        // The value before marking is kept so the comparison below can tell whether marking
        // changed it.
        string openedWith = app ? options.WhatsNewAppSeen : options.WhatsNewModpackSeen;
        if (app)
            WhatsNewService.MarkAppSeen(_configuration, _catalog);
        else
            WhatsNewService.MarkModpackSeen(_configuration, _catalog);
        // The file is saved only when marking actually changed the stored
        // value.
        string seen = app ? options.WhatsNewAppSeen : options.WhatsNewModpackSeen;
        if (!string.Equals(openedWith, seen, StringComparison.Ordinal))
            _configuration.Save();
    }

    public bool IsClientsTabActive => CurrentViewModel == Clients;
    public bool IsModsTabActive => CurrentViewModel == Mods;
    // The Mods tab stays dark while the Authors tab is lit.
    public bool IsModsTabLit => IsModsTabActive && !IsAuthorsTabActive;
    // The Authors tab lights whenever the directory is on screen, and only
    // where the tab is actually shown.
    public bool IsAuthorsTabActive => IsAuthorsListOnScreen && Settings.ShowAuthorsTab;
    /// <summary>
    /// True only when the Mods panel is on screen and the mods view is in its authors directory.
    /// </summary>
    public bool IsAuthorsListOnScreen => IsModsTabActive && Mods.IsAuthorsDirectory;
    public bool IsSettingsActive => CurrentViewModel == Settings;
    /// <summary>
    /// "Updates" must match the section name ShowUpdatesCommand sets.
    /// </summary>
    public bool IsUpdatesTabActive => CurrentViewModel == Settings && Settings.SelectedSection == "Updates";

    /// <summary>
    /// On a real, non-null change the language is applied, stored, saved and logged; outdated mods
    /// are recomputed and both changelogs are reloaded in the background.
    /// </summary>
    public LanguageOption SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (Set(ref _selectedLanguage, value) && value is not null)
            {
                LocalizationService.Apply(value.Code);
                _configuration.Config.Language = value.Code;
                _configuration.Save();
                Logger.Info($"Language switched to {value.Code}");
                Mods.RefreshOutdatedAsync();
                // A change-log written for another language would keep its
                // foreign lines on screen until the next start; the opened
                // catalog is re-read in the new language and the banner
                // text moves with it the moment the entries come back.
                var current = _catalog;
                if (current is not null)
                {
                    // The catalog is captured in current so a later swap does not change which one
                    // is reloaded; reading runs on the thread pool and the continuation returns to
                    // the captured UI context, and an empty result keeps the log already shown.
                    _ = Task.Run(() => CatalogService.ReloadUpdates(current, value.Code))
                        .ContinueWith(t =>
                        {
                            if (t.Result.Count > 0)
                                Settings.SetChangelog(t.Result);
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    _ = Task.Run(() => CatalogService.ReloadAppChanges(current, value.Code))
                        .ContinueWith(t =>
                        {
                            if (t.Result.Count > 0)
                                Settings.SetAppChangelog(t.Result);
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
        }
    }

    /// <summary>
    /// Only a real change applies the theme and saves it, stored as "Dark" or "Light".
    /// </summary>
    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        set
        {
            if (Set(ref _isDarkTheme, value))
            {
                ThemeService.Apply(value);
                _configuration.Config.Options.Theme = value ? "Dark" : "Light";
                _configuration.Save();
                Logger.Info($"Theme switched to {_configuration.Config.Options.Theme}");
            }
        }
    }

    /// <summary>
    /// Carries a pick set and count for a copy; CopySelection passes its Count on to the mods view.
    /// </summary>
    private sealed class EditionCopy
    {
        public object? Picks { get; set; }
        public int Count { get; set; }
    }
}

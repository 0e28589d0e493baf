/*
 * Backs the settings page: every option getter and setter goes straight to
 * ConfigurationService.Config.Options, and each change goes through Store, which applies it, saves
 * the configuration, logs it and raises PropertyChanged. MainViewModel wires in the delegate
 * properties and listens to the events. The commands either call those delegates or run this
 * class's own actions, such as checking for an app update, exporting or importing settings,
 * clearing the cache and choosing the presets folder. Catalog versions and change logs are pushed
 * in from outside through the Set methods. The methods that repaint the UI (dialogs, theme, scale)
 * expect to run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;
using Ookii.Dialogs.Wpf;

namespace Calvomex.ModManager.ViewModels;

/// <summary>
/// The settings page with its Updates, Maintenance and Help sections. Every option is saved the
/// moment it changes; what the mods page must follow is raised as an event MainViewModel wires.
/// </summary>
public class SettingsViewModel : ObservableObject
{
    private readonly ConfigurationService _configuration;
    private string _selectedSection = "General";
    private bool _isAppChangelog;
    private string _pendingAppVersion;
    private int _outdatedCount;
    private string _outdatedSizeText;
    private bool _canListOutdatedMods;
    private string _cacheSizeText;
    private string _testCatalogResult;

    public SettingsViewModel(ConfigurationService configuration)
    {
        _configuration = configuration;
        // When no counter is wired, the command does nothing and OutdatedCount keeps its previous
        // value.
        CheckModUpdatesCommand = new RelayCommand(async _ =>
        {
            if (CountModUpdates is not null)
                OutdatedCount = await CountModUpdates();
        });
        ShowOutdatedModsCommand = new RelayCommand(_ => ShowOutdatedMods?.Invoke());
        UpdateModsNowCommand = new RelayCommand(_ => UpdateModsNow?.Invoke());
        CheckAppUpdateCommand = new RelayCommand(_ => CheckAppUpdate());
        // The report is sent with a null argument; what that means is up to the wired SendReport.
        ReportProblemCommand = new RelayCommand(_ => SendReport?.Invoke(null));
        ExportSettingsCommand = new RelayCommand(_ => ExportSettings());
        ImportSettingsCommand = new RelayCommand(_ => ImportSettings());
        ClearCacheCommand = new RelayCommand(_ => ClearCache());
        ChoosePresetsFolderCommand = new RelayCommand(_ => ChoosePresetsFolder());
        // The current TestCatalog text is read when the command runs, not when it is created.
        ApplyTestCatalogCommand = new RelayCommand(_ => RunApplyTestCatalog?.Invoke(TestCatalog));
        // A check that found nothing still shows when it ran.
        UpdateCheckStamp.Changed += () => OnPropertyChanged(nameof(LastUpdateCheck));
        // This runs without being awaited, so CacheSizeText stays null until the first size
        // calculation finishes.
        RefreshCacheSize();
    }

    /// <summary>
    /// This is read again on every access, so the getters below follow whatever Config holds at
    /// that moment, including after an import.
    /// </summary>
    private OptionsConfig Options => _configuration.Config.Options;

    // ----- Wired by MainViewModel -----

    public DebugViewModel Debug { get; set; }
    public Func<XDocument> GetPresetSnapshot { get; set; }
    public Func<Task<int>> CountModUpdates { get; set; }
    public Func<List<CatalogUpdateEntry>> ReloadChangelog { get; set; }
    public Func<List<AppChangeEntry>> ReloadAppChangelog { get; set; }
    public Action<string> SendReport { get; set; }
    public Action ShowOutdatedMods { get; set; }
    public Action UpdateModsNow { get; set; }
    public Action<string> RunApplyTestCatalog { get; set; }
    public Func<SettingsTransferService.TransferredMods> CollectTransferredMods { get; set; }
    public Action<SettingsTransferService.TransferredMods> RestoreTransferredMods { get; set; }
    public Func<bool> HasReadyMadeSetups { get; set; }
    public Action AfterSettingsImported { get; set; }
    public RelayCommand ReinstallAllCommand { get; set; }
    public RelayCommand ImportClassicCommand { get; set; }

    /// <summary>Raised with true for the app's change log, false for the modpack's.</summary>
    public event Action<bool> ChangelogViewed;
    public event Action ShowCategoryNamesChanged;
    public event Action ShowSelectedPanelChanged;
    public event Action AutoUpdateAppChanged;
    public event Action AuthorsPlacementChanged;
    public event Action ShowAllCategoriesChanged;
    public event Action SearchJumpModeChanged;
    public event Action PresetsFolderChanged;

    // ----- Page state -----

    /// <summary>"General", "Updates", "Maintenance" or "Help".</summary>
    public string SelectedSection
    {
        get => _selectedSection;
        set => Set(ref _selectedSection, value);
    }

    /// <summary>
    /// Which change log the Updates section shows. Switching while it is on screen marks that log
    /// seen, and a log still empty is read again.
    /// </summary>
    public bool IsAppChangelog
    {
        get => _isAppChangelog;
        set
        {
            // The log is marked seen and reloaded only when the value actually changed and the
            // Updates section is the one on screen.
            if (!Set(ref _isAppChangelog, value) || SelectedSection != "Updates")
                return;
            ChangelogViewed?.Invoke(value);
            ReloadIfEmpty(value);
        }
    }

    /// <summary>The reading may fetch from the server, so it runs off the UI thread.</summary>
    private async void ReloadIfEmpty(bool app)
    {
        // A log is loaded only while it is empty, and an empty result leaves it unchanged, so a
        // later switch back tries again.
        if (app && AppChangelog.Count == 0 && ReloadAppChangelog is not null)
        {
            var entries = await Task.Run(ReloadAppChangelog);
            if (entries.Count > 0)
                SetAppChangelog(entries);
        }
        else if (!app && Changelog.Count == 0 && ReloadChangelog is not null)
        {
            var entries = await Task.Run(ReloadChangelog);
            if (entries.Count > 0)
                SetChangelog(entries);
        }
    }

    public List<ChangelogEntry> Changelog { get; private set; } = new();
    public List<ChangelogEntry> AppChangelog { get; private set; } = new();

    public string PendingAppVersion
    {
        get => _pendingAppVersion;
        set => Set(ref _pendingAppVersion, value);
    }

    public int OutdatedCount
    {
        get => _outdatedCount;
        set => Set(ref _outdatedCount, value);
    }

    public string OutdatedSizeText
    {
        get => _outdatedSizeText;
        set => Set(ref _outdatedSizeText, value);
    }

    public bool CanListOutdatedMods
    {
        get => _canListOutdatedMods;
        set => Set(ref _canListOutdatedMods, value);
    }

    public string CatalogContentVersion { get; private set; }
    public string CatalogGameVersion { get; private set; }
    public bool CatalogUnavailable { get; private set; }
    /// <summary>
    /// This starts as Unknown until SetInstalledCatalog is called.
    /// </summary>
    public InstalledCatalog CatalogInstalled { get; private set; } = InstalledCatalog.Unknown;

    /// <summary>The mods list installed against the server's, as one line.</summary>
    public string ModsVersionText =>
        CatalogVersionText.About(CatalogInstalled, CatalogContentVersion, CatalogGameVersion, CatalogUnavailable, Loc);

    /// <summary>Null until a version check has finished once.</summary>
    public DateTime? LastUpdateCheck => UpdateCheckStamp.Read(_configuration);

    public string CacheSizeText
    {
        get => _cacheSizeText;
        private set => Set(ref _cacheSizeText, value);
    }

    /// <summary>Where presets are kept now: the chosen folder, or the default one.</summary>
    public string PresetsFolder => ModsViewModel.PresetsDirectory;

    public bool DeveloperMode => Options.DeveloperMode;

    /// <summary>The draft catalog the server is asked for in developer mode; empty for the live one.</summary>
    public string TestCatalog { get => Options.TestCatalog; set => Store(Options.TestCatalog, value, v => Options.TestCatalog = v); }

    /// <summary>The game version the last test load serves; empty when nothing loaded.</summary>
    public string TestCatalogResult
    {
        get => _testCatalogResult;
        private set => Set(ref _testCatalogResult, value);
    }

    public RelayCommand CheckModUpdatesCommand { get; }
    public RelayCommand ShowOutdatedModsCommand { get; }
    public RelayCommand UpdateModsNowCommand { get; }
    public RelayCommand CheckAppUpdateCommand { get; }
    public RelayCommand ReportProblemCommand { get; }
    public RelayCommand ExportSettingsCommand { get; }
    public RelayCommand ImportSettingsCommand { get; }
    public RelayCommand ClearCacheCommand { get; }
    public RelayCommand ChoosePresetsFolderCommand { get; }
    public RelayCommand ApplyTestCatalogCommand { get; }

    // ----- Options -----

    public bool AutoUpdateApp
    {
        get => Options.AutoUpdateApp;
        set { if (Store(Options.AutoUpdateApp, value, v => Options.AutoUpdateApp = v)) AutoUpdateAppChanged?.Invoke(); }
    }

    public bool AutoUpdateMods { get => Options.AutoUpdateMods; set => Store(Options.AutoUpdateMods, value, v => Options.AutoUpdateMods = v); }
    public int AutoUpdateIntervalMinutes { get => Options.AutoUpdateIntervalMinutes; set => Store(Options.AutoUpdateIntervalMinutes, value, v => Options.AutoUpdateIntervalMinutes = v); }
    public bool MinimizeToTray { get => Options.MinimizeToTray; set => Store(Options.MinimizeToTray, value, v => Options.MinimizeToTray = v); }
    public bool MinimizeOnPlay { get => Options.MinimizeOnPlay; set => Store(Options.MinimizeOnPlay, value, v => Options.MinimizeOnPlay = v); }
    public bool CleanInstall { get => Options.CleanInstall; set => Store(Options.CleanInstall, value, v => Options.CleanInstall = v); }
    public bool CleanInstallConfigs { get => Options.CleanInstallConfigs; set => Store(Options.CleanInstallConfigs, value, v => Options.CleanInstallConfigs = v); }
    public bool ShareStatistics { get => Options.ShareStatistics; set => Store(Options.ShareStatistics, value, v => Options.ShareStatistics = v); }
    public bool ShowWhatsNew { get => Options.ShowWhatsNew; set => Store(Options.ShowWhatsNew, value, v => Options.ShowWhatsNew = v); }

    public double UiScale
    {
        get => Options.UiScale;
        // The stored value is what UiScaleService reports after applying, not v itself, so the
        // saved scale matches the scale that is actually in use.
        set => Store(Options.UiScale, value, v =>
        {
            UiScaleService.Apply(v);
            Options.UiScale = UiScaleService.Current;
        });
    }

    public bool AutoHideScrollbars
    {
        get => Options.AutoHideScrollbars;
        set => Store(Options.AutoHideScrollbars, value, v =>
        {
            Options.AutoHideScrollbars = v;
            ScrollBarAutoHide.Apply(v);
        });
    }

    /// <summary>Blue, Red, Green, Orange or System (the Windows accent).</summary>
    public string AccentChoice
    {
        get => Options.AccentChoice;
        set => Store(Options.AccentChoice, value, v =>
        {
            Options.AccentChoice = v;
            // The accent is set on the service first, then the theme is applied again with its
            // current dark flag, so only the accent changes.
            ThemeService.AccentChoice = v;
            ThemeService.Apply(ThemeService.IsDark);
        });
    }

    /// <summary>Where the authors directory is offered: "Tab", "Rail" or "Off".</summary>
    public string AuthorsPlacement
    {
        // A null stored value is shown as "Tab", which also makes ShowAuthorsTab true by default.
        get => Options.AuthorsPlacement ?? "Tab";
        set
        {
            if (!Store(Options.AuthorsPlacement, value, v => Options.AuthorsPlacement = v))
                return;
            // ShowAuthorsTab is derived from this property, so its change has to be raised here.
            OnPropertyChanged(nameof(ShowAuthorsTab));
            AuthorsPlacementChanged?.Invoke();
        }
    }

    public bool ShowAuthorsTab => AuthorsPlacement == "Tab";

    public bool ShowCategoryNames
    {
        get => Options.ShowCategoryNames;
        set { if (Store(Options.ShowCategoryNames, value, v => Options.ShowCategoryNames = v)) ShowCategoryNamesChanged?.Invoke(); }
    }

    public bool ShowSelectedPanel
    {
        get => Options.ShowSelectedPanel;
        set { if (Store(Options.ShowSelectedPanel, value, v => Options.ShowSelectedPanel = v)) ShowSelectedPanelChanged?.Invoke(); }
    }

    public bool ShowAllCategories
    {
        get => Options.ShowAllCategories;
        set { if (Store(Options.ShowAllCategories, value, v => Options.ShowAllCategories = v)) ShowAllCategoriesChanged?.Invoke(); }
    }

    public bool SearchJumpMode
    {
        get => Options.SearchJumpMode;
        set { if (Store(Options.SearchJumpMode, value, v => Options.SearchJumpMode = v)) SearchJumpModeChanged?.Invoke(); }
    }

    /// <summary>Applies and saves a changed option and raises it; an equal value gives false.</summary>
    private bool Store<T>(T current, T value, Action<T> apply, [CallerMemberName] string name = null)
    {
        // The default comparer is used, so strings are compared ordinally and case-sensitively,
        // and an unchanged value is neither saved nor logged.
        if (EqualityComparer<T>.Default.Equals(current, value))
            return false;
        // The value is applied before Save, so the saved file already holds it; for UiScale, apply
        // also repaints the UI.
        apply(value);
        _configuration.Save();
        // name comes from CallerMemberName; since Store is called from a setter, it is that
        // property's name, for example "AutoUpdateMods".
        Logger.Info("Setting changed: " + name + " = " + value);
        OnPropertyChanged(name);
        return true;
    }

    // ----- Called by MainViewModel, App and MainWindow -----

    public void SetCatalogInfo(string content, string game, bool unavailable)
    {
        CatalogContentVersion = content;
        CatalogGameVersion = game;
        CatalogUnavailable = unavailable;
        OnPropertyChanged(nameof(CatalogContentVersion));
        OnPropertyChanged(nameof(CatalogGameVersion));
        OnPropertyChanged(nameof(CatalogUnavailable));
        // ModsVersionText is computed from the three values, so it is raised after all of them are
        // set.
        OnPropertyChanged(nameof(ModsVersionText));
    }

    public void SetInstalledCatalog(InstalledCatalog installed)
    {
        CatalogInstalled = installed;
        OnPropertyChanged(nameof(CatalogInstalled));
        OnPropertyChanged(nameof(ModsVersionText));
    }

    public void SetChangelog(List<CatalogUpdateEntry> entries)
    {
        Changelog = FromModpack(entries);
        OnPropertyChanged(nameof(Changelog));
    }

    public void SetAppChangelog(List<AppChangeEntry> entries)
    {
        AppChangelog = FromApp(entries);
        OnPropertyChanged(nameof(AppChangelog));
    }

    /// <summary>The modpack's change list, one group per release.</summary>
    public static List<ChangelogEntry> FromModpack(List<CatalogUpdateEntry> entries) =>
        entries.Select(entry =>
        {
            // A modpack release has no labels, so all of its items go into a single unlabelled
            // group, copied with ToList.
            var item = new ChangelogEntry { Title = entry.Title, Date = entry.Date };
            item.Groups.Add(new ChangelogGroup { Items = entry.Items.ToList() });
            return item;
        }).ToList();

    /// <summary>The app's change list, with the labelled groups each release has.</summary>
    public static List<ChangelogEntry> FromApp(List<AppChangeEntry> entries) =>
        entries.Select(entry =>
        {
            // The app's Released value fills Date, so both kinds of log are displayed the same
            // way.
            var item = new ChangelogEntry { Title = entry.Title, Date = entry.Released };
            item.Groups.AddRange(entry.Groups.Select(group => new ChangelogGroup { Label = group.Label, Items = group.Items.ToList() }));
            return item;
        }).ToList();

    public void ReportTestCatalog(string loaded)
    {
        Logger.Info("Test catalog load: " + (string.IsNullOrEmpty(loaded) ? "nothing loaded" : "serves " + loaded));
        // A null or empty value means nothing was loaded, matching the log message above.
        TestCatalogResult = loaded;
    }

    /// <summary>What's new was turned off from its own dialog.</summary>
    public void NotifyShowWhatsNewChanged() => OnPropertyChanged(nameof(ShowWhatsNew));

    /// <summary>The Windows accent changed; repainted only where it is the chosen accent.</summary>
    public void NotifyWindowsAccentChanged()
    {
        // The theme is repainted only when AccentChoice equals AccentSystem (ignoring case); any
        // fixed accent ignores changes to the Windows accent.
        if (ThemeService.AccentSystem.Equals(Options.AccentChoice, StringComparison.OrdinalIgnoreCase))
            ThemeService.Apply(ThemeService.IsDark);
    }

    /// <summary>
    /// Zips the logs, the settings file and the current selection into the temp folder for a
    /// problem report. Runs off the UI thread; the selection is read on it.
    /// </summary>
    public string BuildDiagnosticArchive()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no delegate the selection is null. With no Application, or when already on the UI
        // thread, the snapshot is taken directly; otherwise it is marshalled to the UI thread with
        // Invoke.
        XDocument selection = GetPresetSnapshot is null ? null
            : dispatcher is null || dispatcher.CheckAccess() ? GetPresetSnapshot() : dispatcher.Invoke(GetPresetSnapshot);
        // The active client's path is null when no client is marked active.
        return ProblemReportService.BuildArchive(Path.GetDirectoryName(Logger.LogPath), _configuration.ConfigPath, selection,
            _configuration.Config.Clients.FirstOrDefault(c => c.IsActive)?.Path);
    }

    // ----- Page actions -----

    private async void CheckAppUpdate()
    {
        if (Application.Current is not App app)
            return;
        var outcome = await app.CheckForAppUpdateManualAsync();
        // A newer app was offered by the check itself.
        if (outcome == App.UpdateCheckOutcome.NewerAvailable)
            return;
        // Only UpToDate is shown as information; InvalidResponse and every other outcome are shown
        // as network or data warnings.
        AppDialog.Show(outcome switch
            {
                App.UpdateCheckOutcome.UpToDate => Loc("Update.UpToDate", "You have the latest version."),
                App.UpdateCheckOutcome.InvalidResponse => Loc("Update.CheckFailedData", "Unable to check for updates - the server answered with unexpected data.\nA proxy or captive portal may be interfering."),
                _ => Loc("Update.CheckFailedNet", "Unable to check for updates - the server could not be reached.\nCheck your internet connection, firewall or antivirus."),
            },
            Loc("Update.AppUpdateTitle", "App update"), MessageBoxButton.OK,
            outcome == App.UpdateCheckOutcome.UpToDate ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>The options, the presets and the ticked mods go into one .settingswot file.</summary>
    private void ExportSettings()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Calvomex's WoT Mod Manager settings (*" + SettingsTransferService.FileExtension + ")|*" + SettingsTransferService.FileExtension,
            FileName = "WoT_settings" + SettingsTransferService.FileExtension,
        };
        // Comparing with true treats both cancel and a null result as "do nothing".
        if (LocalizationService.ShowInWindowsLanguage(dialog, null) != true)
            return;
        try
        {
            // If CollectTransferredMods is not wired, null is passed for the mods.
            SettingsTransferService.Export(_configuration.Config, dialog.FileName, CollectTransferredMods?.Invoke());
        }
        catch (Exception ex)
        {
            Logger.Error("Settings export failed: " + dialog.FileName, ex);
            AppDialog.Show(string.Format(Loc("Settings.ExportFailed", "The settings could not be saved to\n{0}\n\n{1}"), dialog.FileName, ex.Message),
                Loc("Settings.Transfer", "Settings file"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads a .settingswot file over the current settings and repaints the window from them. The
    /// presets and selection it carries are restored only when it comes from this game.
    /// </summary>
    private void ImportSettings()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Calvomex's WoT Mod Manager settings (*" + SettingsTransferService.FileExtension + ")|*" + SettingsTransferService.FileExtension,
        };
        if (LocalizationService.ShowInWindowsLanguage(dialog, null) != true)
            return;
        int applied;
        string game;
        SettingsTransferService.TransferredMods mods;
        try
        {
            applied = SettingsTransferService.Import(_configuration.Config, dialog.FileName, out game, out mods);
        }
        catch (Exception ex)
        {
            Logger.Error("Settings import failed: " + dialog.FileName, ex);
            // An exception is handled the same way as a negative count, so both show the "not
            // ours" message.
            applied = -1;
            game = null;
            mods = null;
        }
        if (applied < 0)
        {
            AppDialog.Show(Loc("Settings.ImportNotOurs", "This file holds no settings of the mod manager."),
                Loc("Settings.Transfer", "Settings file"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The configuration is saved only after a successful import, and before the rest of the
        // window is told to refresh.
        _configuration.Save();
        AfterSettingsImported?.Invoke();
        // Every option shown here may have changed.
        OnPropertyChanged(string.Empty);
        // A missing or empty game name counts as this game, so the presets and selection are
        // restored; mods may still be null.
        if (!string.IsNullOrEmpty(game) && !game.Equals("WoT", StringComparison.OrdinalIgnoreCase))
            Logger.Info("Settings file comes from " + game + ": its presets and selection are left out");
        else
            RestoreTransferredMods?.Invoke(mods);
        AppDialog.Show(string.Format(Loc("Settings.Imported", "{0} settings were imported."), applied),
            Loc("Settings.Transfer", "Settings file"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void RefreshCacheSize()
    {
        // Summing the cache size runs on the thread pool; the text is set back on the calling
        // context after the await.
        long bytes = await Task.Run(() => CacheInfo.TotalBytes(_configuration.DataDirectory));
        CacheSizeText = Downloader.FormatSize(bytes);
    }

    /// <summary>Empties the package cache after asking; packages download again when needed.</summary>
    private async void ClearCache()
    {
        if (AppDialog.Show(string.Format(Loc("Settings.ClearCacheQuestion", "Clear the downloaded packages ({0})? They download again when needed."), CacheSizeText),
                Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // A failed clear is only logged; the size is refreshed either way, so the page shows
            // whatever is left.
            await Task.Run(() => CacheInfo.Clear(CacheInfo.RootFor(_configuration.DataDirectory)));
            Logger.Info("Package cache cleared");
        }
        catch (Exception ex)
        {
            Logger.Warn("Package cache could not be cleared", ex);
        }
        RefreshCacheSize();
    }

    private void ChoosePresetsFolder()
    {
        var dialog = new VistaFolderBrowserDialog
        {
            Description = Loc("Settings.PresetsFolderTitle", "Choose the presets folder"),
            UseDescriptionForTitle = true,
            SelectedPath = PresetsFolder + "\\",
        };
        if (dialog.ShowDialog() != true)
            return;
        // The choice is saved before ModsViewModel is told, and PresetsFolder is read back from
        // ModsViewModel afterwards, so the log shows the folder it resolved.
        Options.PresetsFolder = dialog.SelectedPath;
        _configuration.Save();
        ModsViewModel.SetPresetsFolderChoice(dialog.SelectedPath);
        Logger.Info("Presets folder: " + PresetsFolder);
        OnPropertyChanged(nameof(PresetsFolder));
        PresetsFolderChanged?.Invoke();
    }

    /// <summary>
    /// Falls back to the English text when there is no Application, the key is missing, or the
    /// resource is not a string.
    /// </summary>
    private static string Loc(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;
}

/// <summary>One release in a change log, as the Updates section and What's new show it.</summary>
public sealed class ChangelogEntry
{
    public string Title { get; set; }
    /// <summary>Kept as the catalog gives it; nothing parses it.</summary>
    public string Date { get; set; }
    /// <summary>
    /// This is get-only, so the converters fill it with Add and AddRange rather than replacing it.
    /// </summary>
    public List<ChangelogGroup> Groups { get; } = new();
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        public RelayCommand ReinstallCommand { get; }
        public RelayCommand ToggleExpandAllCommand { get; }

        public RelayCommand OpenPresetsCommand { get; }
        public RelayCommand SavePresetCommand { get; }
        public RelayCommand LoadPresetCommand { get; }
        public Func<string, bool> ActivateClientForImport { get; set; }
        public RelayCommand UpdatePresetCommand { get; }
        public RelayCommand DeletePresetCommand { get; }
        public RelayCommand DeletePresetItemCommand { get; }
        public RelayCommand DismissNoticeCommand { get; }
        public RelayCommand RefreshPresetsCommand { get; }
        public RelayCommand CopyShareCodeCommand { get; }
        public RelayCommand ImportShareCodeCommand { get; }

        public string ShareCodeText
        {
            get => _shareCodeText;
            set => Set(ref _shareCodeText, value);
        }

        public string SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                // Set returns false for an unchanged value. Without the clear-and-reset cycle
                // below, a second click on the already selected preset would do nothing.
                if (!Set(ref _selectedPreset, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasSelectedPreset));
                // While _reselecting is set, only the selection and HasSelectedPreset change.
                // Nothing is applied, saved or queued again, so the null-then-value cycle below
                // can neither loop nor apply the preset twice.
                if (_reselecting)
                {
                    return;
                }
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                // A click on a preset applies it; afterwards the selection is cleared and set again, so a second
                // click on the same preset applies it once more
                _configuration.Config.Options.LastPreset = value;
                _configuration.Save();
                ApplyPresetFile(PresetPath(value));
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // This is queued at Background priority so the cycle runs after the current click
                // has been handled. Without a running Application there is no dispatcher and no
                // cycle, and Set then ignores a repeated click on the same name.
                dispatcher?.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() =>
                    {
                        _reselecting = true;
                        try
                        {
                            // Setting null first makes the following assignment a real change
                            // again. Both assignments stop at the _reselecting guard.
                            SelectedPreset = null;
                            SelectedPreset = value;
                        }
                        finally
                        {
                            _reselecting = false;
                        }
                    }));
            }
        }

        /// <summary>Applies the named preset, exactly as a click on its tile would.</summary>
        public void ApplyPresetByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            _configuration.Config.Options.LastPreset = name;
            _configuration.Save();
            ApplyPresetFile(PresetPath(name));
            ShowModsRequested?.Invoke();
            // The selection follows without applying the preset a second time
            if (!string.Equals(_selectedPreset, name, StringComparison.OrdinalIgnoreCase))
            {
                // The flag makes the setter skip the apply, the LastPreset write and the queued
                // reselect cycle, because the preset was already applied above.
                _reselecting = true;
                try
                {
                    SelectedPreset = name;
                }
                finally
                {
                    _reselecting = false;
                }
            }
        }

        public bool HasSelectedPreset => !string.IsNullOrEmpty(SelectedPreset);

        /// <summary>Whether the Expand-all button expands (true) or collapses (false) what is shown right now.</summary>
        public bool AreAllVisibleExpanded
        {
            get
            {
                // The toggle does nothing while a search is filtering, so the state it reports
                // stays fixed at expanded.
                if (IsSearchFiltering)
                {
                    return true;
                }
                if (ShowAllCategories)
                {
                    return VisibleGroups.Where(g => g.ShowCategoryBanner).All(g => g.CategoryExpanded);
                }
                // All returns true on an empty sequence, so with no visible block or no branch
                // mods the view counts as fully expanded.
                return VisibleGroups.Where(g => g.BlockVisible).All(g => g.IsExpanded)
                    && VisibleGroups.Where(g => g.BlockVisible)
                        .SelectMany(g => g.Mods).SelectMany(Flatten).Where(m => m.HasChildren)
                        .All(m => m.IsExpanded);
            }
        }

        // ----- Selection sets (.wotpreset) -----

        private static string PresetPath(string name)
        {
            // A name always resolves to a .wotpreset file.
            return Path.Combine(PresetsDirectory, name + ".wotpreset");
        }

        /// <summary>
        /// This is lazy: nothing is read until the result is enumerated, and an error from GetFiles
        /// surfaces then rather than at the call. All .wotpreset files come before the .aslpreset
        /// ones.
        /// </summary>
        private static IEnumerable<string> PresetFiles()
        {
            foreach (var extension in new[] { "*.wotpreset", "*.aslpreset" })
            {
                foreach (var file in Directory.GetFiles(PresetsDirectory, extension))
                {
                    yield return file;
                }
            }
        }

        /// <summary>The folder the presets are kept in, an empty string for the default.</summary>
        public static void SetPresetsFolderChoice(string folder)
        {
            // Null, empty or whitespace-only means the default folder. Any other value is trimmed.
            _presetsFolderChoice = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();
            // Clearing the cache makes the next PresetsDirectory read resolve the folder again.
            _presetsDirectory = null;
        }

        /// <summary>Scans the presets folder again, the preset wizard opens onto a current list.</summary>
        public void ReloadPresets()
        {
            RefreshPresets();
        }

        /// <summary>The preset files in one folder.</summary>
        public static List<string> PresetFilesIn(string folder)
        {
            var result = new List<string>();
            // A missing or empty folder name gives an empty list instead of the exception GetFiles
            // would raise.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return result;
            }
            foreach (var pattern in new[] { "*.wotpreset", "*.aslpreset" })
            {
                result.AddRange(Directory.GetFiles(folder, pattern));
            }
            return result;
        }

        public static string PresetsDirectory
        {
            get
            {
                // The folder is resolved once and then cached. Only SetPresetsFolderChoice clears
                // the cache, so a changed choice takes effect on the next read.
                if (_presetsDirectory != null)
                {
                    return _presetsDirectory;
                }
                // The default path can refuse the write or the walk, OneDrive and a Documents folder on another
                // drive do it. The first usable home, the chosen folder, the shell's Documents folder or the
                // profile's, settles it for good.
                if (_presetsFolderChoice != null)
                {
                    try
                    {
                        // CreateDirectory returns without error when the folder already exists, so
                        // an existing folder also passes this test.
                        Directory.CreateDirectory(_presetsFolderChoice);
                        _presetsDirectory = _presetsFolderChoice;
                        return _presetsDirectory;
                    }
                    catch (Exception ex)
                    {
                        // The choice stays stored but is not tried again: the default found below
                        // is cached until SetPresetsFolderChoice runs again.
                        Logger.Warn("The chosen presets folder cannot be used, the default is used instead: "
                            + _presetsFolderChoice + " (" + ex.Message + ")");
                    }
                }
                var relative = Path.Combine("Calvomex_Modpack_Presets", "WoT_Manager");
                var homes = new[]
                {
                    SafeFolder(Environment.SpecialFolder.Personal),
                    ProfileDocuments()
                };
                foreach (var home in homes)
                {
                    // A null comes from a shell folder that threw or from an unset USERPROFILE.
                    // GetFolderPath returns an empty string for a folder it cannot find. Both
                    // cases are skipped.
                    if (string.IsNullOrEmpty(home))
                    {
                        continue;
                    }
                    var candidate = Path.Combine(home, relative);
                    try
                    {
                        Directory.CreateDirectory(candidate);
                        _presetsDirectory = candidate;
                        return _presetsDirectory;
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Presets cannot live in " + candidate + ": " + ex.Message);
                    }
                }
                // This is reached only when every candidate failed. The path is not created, yet
                // it is cached like the others, so later file access in it can still throw.
                _presetsDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal), relative);
                return _presetsDirectory;
            }
        }

        private static string SafeFolder(Environment.SpecialFolder folder)
        {
            try
            {
                // Any failure reading the shell folder yields null, which the loop then skips.
                return Environment.GetFolderPath(folder);
            }
            catch (Exception ex)
            {
                Logger.Info("Shell folder " + folder + " could not be read: " + ex.Message);
                return null;
            }
        }

        private static string ProfileDocuments()
        {
            // The Documents folder under the user profile variable, for when the shell folder cannot be used
            var profile = Environment.GetEnvironmentVariable("USERPROFILE");
            return string.IsNullOrEmpty(profile) ? null : Path.Combine(profile, "Documents");
        }

        private readonly CategoryItem _authorsCategory = new() { NameKey = "Mods.Authors", IconGlyph = "\uE716" };

        private string _authorsQuery = string.Empty;

        /// <summary>The author directory, one entry per mod author.</summary>
        public ObservableCollection<AuthorEntry> AuthorsShown { get; } = new();

        private readonly CategoryItem _allCategory = new() { NameKey = "Mods.AllCategories", IconGlyph = "\uE71D" };
        public ObservableCollection<CategoryItem> Categories { get; } = new();

        private readonly ObservableCollection<CategoryItem> _categoryRail = new();
        public ObservableCollection<ModGroup> VisibleGroups { get; } = new();
        public ObservableCollection<SelectedCategoryGroup> SelectedGroups { get; } = new();
        public ObservableCollection<NewModEntry> NewMods { get; } = new();

        /// <summary>The installed mods that slipped away from the catalog and came back.</summary>
        public ObservableCollection<NewModEntry> ReturnedMods { get; } = new();
        public ObservableCollection<RemovedModEntry> RemovedMods { get; } = new();

        private readonly List<ModItem> _searchMatches = new();
        private string _searchText = string.Empty;

        private string _installStatus = string.Empty;
        private string _statusSize = string.Empty;
        private string _statusSizeDone = string.Empty;
        private string _statusSizeTotal = string.Empty;
        private string _statusPercent = string.Empty;
        private string _statusSpeed = string.Empty;
        private string _statusEta = string.Empty;
        private readonly Queue<double> _speedSamples = new();
        private readonly Queue<double> _recent = new();

        private string _gateMessage = string.Empty;
        private string _draftMessage = string.Empty;
        private SelectionSync _manifestRetrySync = SelectionSync.FromManifest;
        private bool _windowActive = true;

        private string _gameVersion = "?";
        private string _gameRegion = string.Empty;

        /// <summary>When the live per-mod final-installed figures were last read from the manifest on disk.</summary>
        private DateTime _liveCountsUtc = DateTime.MinValue;
        private string _noticeText = string.Empty;

        /// <summary>A mod that failed during the install.</summary>
        private string _installFailureText = string.Empty;

        private List<CatalogFont> _missingFonts = new();
        private List<CatalogMod> _outdated = new();

        /// <summary>Outdated entries the user asked to keep installed.</summary>
        private List<CatalogMod> _outdatedKept = new();

        /// <summary>Patch sizes of outdated mods, keyed by catalog id.</summary>
        private Dictionary<string, int> _outdatedPatchKb = new();
        private string _appUpdateVersion = string.Empty;

        public InstalledCatalog CatalogInstalled { get; private set; } = InstalledCatalog.Unknown;

        /// <summary>Mods whose installed files were changed by hand, for the choice between putting the changed
        /// files back and keeping them. An empty list when nothing changed.</summary>
        private List<CatalogMod> _handChanged = new();

        private readonly HashSet<string> _restoreIds = new(StringComparer.OrdinalIgnoreCase);

        private List<ModConflict> _conflicts = new();

        public ObservableCollection<string> AvailablePresets { get; } = new();
        public ObservableCollection<PresetEntry> PresetEntries { get; } = new();

        /// <summary>Selection snapshots for undo and redo, newest last.</summary>
        private readonly List<Dictionary<ModItem, bool>> _history = new();
        /// <summary>
        /// The index stays -1 until the first snapshot is taken.
        /// </summary>
        private int _historyIndex = -1;

        /// <summary>The last WoT launch.</summary>
        private DateTime _lastPlayClick = DateTime.MinValue;

        /// <summary>One family per visible branch of exclusive options, several branches leave an item out.</summary>
        private List<List<ModItem>> _sharedOptionFamilies = new();

        /// <summary>The items the whole visible set agrees on, an empty list when none is shared or there are branches.</summary>
        private List<ModItem> _sharedOptions = new();

        // Editions mode

        /// <summary>New edition mods.</summary>
        public ObservableCollection<EditionNewEntry> EditionNewMods { get; } = new();

        /// <summary>The ready-made setups on offer.</summary>
        public ObservableCollection<ReadyMadeSetup> ReadyMadeSetups { get; } = new();

        public ModsViewModel(ConfigurationService configuration, CatalogData catalog = null)
        {
            _configuration = configuration;
            _catalog = catalog;

            ResetCommand = new RelayCommand(_ => ResetSelection());
            RetryCatalogCommand = new RelayCommand(_ => RetryCatalogLoad());
            UndoCommand = new RelayCommand(_ => StepHistory(-1));
            RedoCommand = new RelayCommand(_ => StepHistory(1));
            PlayCommand = new RelayCommand(_ => Play(null));
            ToggleSelectedPanelCommand = new RelayCommand(_ =>
            {
                var options = _configuration.Config.Options;
                options.ShowSelectedPanel = !options.ShowSelectedPanel;
                _configuration.Save();
                NotifySelectedPanelChanged();
            });
            PlaySafeModeCommand = new RelayCommand(_ => Play("-safe"));
            PlayDefaultGraphicsCommand = new RelayCommand(_ => Play("-rg"));
            ShowOutdatedOnlyCommand = new RelayCommand(_ =>
            {
                // With nothing outdated left but an app component waiting, the button would otherwise just clear a
                // filter the user never set: take him to the component, the place that actually needs him.
                if (_outdatedListed == 0 && HasEditionUpdates)
                {
                    ShowEditionUpdates();
                    return;
                }
                // With nothing outdated and no edition update waiting, the click is ignored.
                if (_outdatedListed == 0)
                {
                    return;
                }
                // Search, author page and author directory are left behind
                SearchText = string.Empty;
                LeaveAuthorView();
                LeaveAuthorsDirectory();
                OutdatedFilterActive = true;
            });
            ShowConflictsOnlyCommand = new RelayCommand(_ =>
            {
                // Conflicts only among editions: the editions view shows them
                if (OnlyEditionConflicts())
                {
                    EditionShowConflicts();
                    return;
                }
                SearchText = string.Empty;
                LeaveAuthorView();
                LeaveAuthorsDirectory();
                ConflictFilterActive = true;
            });
            ShowAllModsCommand = new RelayCommand(_ =>
            {
                OutdatedFilterActive = false;
                ConflictFilterActive = false;
                LeaveAuthorView();
                LeaveAuthorsDirectory();
            });
            ShowAuthorModsCommand = new RelayCommand(parameter =>
            {
                // Non-string or blank parameters are ignored. The name is trimmed before it
                // becomes the filter.
                var author = (parameter as string)?.Trim();
                if (string.IsNullOrEmpty(author))
                {
                    return;
                }
                // A fresh author page, every section under the mods search is deliberately left behind
                SearchText = string.Empty;
                OutdatedFilterActive = false;
                ConflictFilterActive = false;
                ClearKeyboardCursor();
                LeaveAuthorsDirectory();
                AuthorFilter = author;
                // Scroll to the first block of the author's mods
                var first = VisibleGroups.FirstOrDefault(g => g.BlockVisible);
                if (first != null)
                {
                    ScrollToGroupRequested?.Invoke(first);
                }
            });
            InstallDespiteManifestCommand = new RelayCommand(_ => OverrideManifestBlock());
            InstallOrPlayCommand = new RelayCommand(_ =>
            {
                // One button, several outcomes, chosen top down so an install can never start while the game is
                // refused or while a ticked pair clashes.
                // A second click while the mods are still being written must not stack a second install behind the
                // running one.
                if (IsBusy)
                {
                    return;
                }
                // Gated, no mods for the game version on file: Play bare, the Play button is the one way in then
                if (IsGated)
                {
                    Logger.Info("Play while gated: no mods for this game version yet, starting the game as it is");
                    PlayCommand.Execute(null);
                    return;
                }
                // Flush first, the gates below must read fresh marks
                FlushHeavyRefresh();
                // Refused first, a clashing pair wins over every other offer of the button
                if (HasConflicts)
                {
                    Logger.Info("Install refused: a clashing pair is ticked");
                    // Showing the conflicts ends the else chain, so nothing installs or launches
                    // on this click.
                    ShowConflictsOnlyCommand.Execute(null);
                }
                // Pending changes next
                else if (HasPendingChanges)
                {
                    ApplyPendingChanges();
                }
                else if (EditionHasChanges)
                {
                    RunEditionInstall();
                }
                // An app update waits: it goes before the outdated mods
                else if (HasAnyOutdated && AppUpdatePending)
                {
                    UpdateAppFirst();
                }
                else if (HasOutdated)
                {
                    ApplyPendingChanges();
                }
                else if (EditionHasWork)
                {
                    RunEditionInstall();
                }
                else if (HasMissingFonts)
                {
                    InstallMissingFonts();
                }
                else
                {
                    // Nothing to install or update, the same as the Play button
                    PlayCommand.Execute(null);
                }
            });
            ToggleModCommand = new RelayCommand(p =>
            {
                if (p is ModItem item)
                {
                    item.ToggleSelection();
                    SelectedMod = item;
                }
            });
            OpenNewModCommand = new RelayCommand(p =>
            {
                // Accepts the New badge row and the clicked item itself
                var item = (p as NewModEntry)?.Mod ?? p as ModItem;
                if (item == null)
                {
                    return;
                }
                IsNewPopupOpen = false;
                // Filters and search are cleared, so the mod is in view
                SearchText = string.Empty;
                OutdatedFilterActive = false;
                ConflictFilterActive = false;
                LeaveAuthorView();
                ShowModsRequested?.Invoke();
                // Later than the view switch above, the mods grid is laid out by then
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    // Without a dispatcher the jump runs at once.
                    JumpToMod(item, true);
                    return;
                }
                // Loaded priority runs after layout, so the grid rows for the mod exist by then.
                dispatcher.BeginInvoke((Action)(() => JumpToMod(item, true)), System.Windows.Threading.DispatcherPriority.Loaded);
            });
            ClearNewListCommand = new RelayCommand(_ => ClearNewList());
            RestoreHandChangedCommand = new RelayCommand(_ => RestoreHandChanged());
            KeepHandChangedCommand = new RelayCommand(_ => KeepHandChanged());
            MarkAllNewCommand = new RelayCommand(_ =>
            {
                MarkAllNewSeen();
                MarkReturnedSeen();
                RecomputeBadges();
                // The editions' new entries are marked read as well
                EditionMarkAllRead?.Invoke();
            });
            JumpToModCommand = new RelayCommand(p =>
            {
                // Filters and search are cleared first, so the mod is in view
                if (p is ModItem item)
                {
                    SearchText = string.Empty;
                    OutdatedFilterActive = false;
                    ConflictFilterActive = false;
                    LeaveAuthorView();
                    JumpToMod(item, true);
                }
            });
            UncheckModCommand = new RelayCommand(p =>
            {
                if (p is ModItem item)
                {
                    item.RemoveSelection();
                }
            });
            UncheckCategoryCommand = new RelayCommand(p =>
            {
                if (p is SelectedCategoryGroup group && group.Category != null)
                {
                    // The mods are copied into a list first, so clearing selections cannot disturb
                    // an enumeration over the live collections.
                    foreach (var item in group.Category.Groups.SelectMany(g => g.Mods).ToList())
                    {
                        item.ClearSelection();
                    }
                }
            });
            PlayMovieCommand = new RelayCommand(_ => PlayMovie());
            // Nothing is stopped here. Only the flag and the status text change.
            StopCommand = new RelayCommand(_ => { _cancelRequested = true; InstallStatus = Loc("Mods.Stopping", "Stopping..."); });
            ToggleExpandAllCommand = new RelayCommand(_ =>
            {
                if (IsSearchFiltering)
                {
                    return;
                }
                if (ShowAllCategories)
                {
                    // The overview shows the category banners, only the banners take the click
                    var banners = VisibleGroups.Where(g => g.ShowCategoryBanner).ToList();
                    // Banners follow the same rule: any closed banner means all banners open.
                    var expandAllCategories = banners.Any(b => !b.CategoryExpanded);
                    foreach (var banner in banners)
                    {
                        banner.CategoryExpanded = expandAllCategories;
                    }
                    OnPropertyChanged(nameof(AreAllVisibleExpanded));
                    return;
                }
                var groups = VisibleGroups.Where(g => g.BlockVisible).ToList();
                var headers = groups.Where(g => g.ShowGroupHeader).ToList();
                var branches = groups.SelectMany(g => g.Mods).SelectMany(Flatten).Where(m => m.HasChildren).ToList();
                // This expands when anything is collapsed and collapses only when everything is
                // open. It is the same test AreAllVisibleExpanded makes, so the button's label and
                // its action agree.
                var expandAll = groups.Any(g => !g.IsExpanded) || branches.Any(m => !m.IsExpanded);
                // The flag is cleared in finally, so an exception from a setter cannot leave it
                // on.
                _bulkExpansion = true;
                try
                {
                    // Collapsing leaves groups without a header open, their mods would otherwise vanish
                    foreach (var group in expandAll ? groups : headers)
                    {
                        group.IsExpanded = expandAll;
                    }
                    foreach (var mod in branches)
                    {
                        mod.IsExpanded = expandAll;
                    }
                }
                finally
                {
                    _bulkExpansion = false;
                }
                // Settings are saved once after the whole batch, not once per group or mod.
                _configuration.Save();
                OnPropertyChanged(nameof(AreAllVisibleExpanded));
            });

            ReinstallCommand = new RelayCommand(_ =>
            {
                // Busy, a plain manager launch that never reached the mods, or a manifest this version cannot
                // read: the fallback selection mirrors the manifest then, and ticking everything from there is no
                // reinstall
                if (IsBusy || IsGated || ManifestUnreadable)
                {
                    Logger.Info("Reinstall all ignored (busy: " + IsBusy + ", gated: " + IsGated + ", manifest unreadable: " + ManifestUnreadable + ")");
                    return;
                }
                if (HasConflicts)
                {
                    // Ticking every installed mod can bring a clashing pair back on, no install runs then
                    Logger.Info("Reinstall all refused: a clashing pair is ticked");
                    ShowConflictsOnlyCommand.Execute(null);
                    return;
                }
                if (AppDialog.Show(System.Windows.Application.Current.MainWindow,
                        Loc("Mods.ReinstallConfirm", "Reinstall all mods?\n\nEvery installed mod is downloaded and installed again from scratch. This helps when something in the game stopped working, when mod files were changed or deleted by hand, or when an antivirus removed some of them. Regular updates do not need it: Install already keeps your mods up to date.\n\nDepending on the size of your mods this may take a long time."),
                        Loc("Clients.RemoveTitle", "Attention"),
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
                // Only installed mods are ticked. A mod that is not installed keeps its current
                // tick.
                foreach (var mod in AllMods().Where(m => m.IsInstalled))
                {
                    mod.IsChecked = true;
                }
                RaisePendingChanged();
                RefreshConflicts();
                // Conflicts are checked again after ticking, because mods that were unticked
                // before can now form a clashing pair.
                if (HasConflicts)
                {
                    Logger.Info("Reinstall all stopped: putting every installed mod back on brought a clashing pair with it");
                    ShowConflictsOnlyCommand.Execute(null);
                    return;
                }
                // Installed mods not in this game version's catalog have no file to download, they stay as they are
                if (AllMods().Any(m => m.IsChecked))
                {
                    ApplyPendingChanges(forceReinstall: true);
                }
            });
            OpenPresetsCommand = new RelayCommand(_ => OpenPresetsRequested?.Invoke());
            SavePresetCommand = new RelayCommand(_ => SavePreset());
            LoadPresetCommand = new RelayCommand(_ => LoadPreset());
            UpdatePresetCommand = new RelayCommand(_ => UpdateSelectedPreset());
            DeletePresetCommand = new RelayCommand(_ => DeleteSelectedPreset());
            DeletePresetItemCommand = new RelayCommand(p => DeletePresetItem(p as PresetEntry));
            DismissNoticeCommand = new RelayCommand(_ => SetNotice(string.Empty));
            HideForeignToolCommand = new RelayCommand(_ => HideForeignToolWarning());
            ShowGameScriptsCommand = new RelayCommand(_ => ShowGameScripts());
            RemoveGameScriptsCommand = new RelayCommand(_ => RemoveGameScripts());
            CopyShareCodeCommand = new RelayCommand(_ => CopyShareCode());
            ImportShareCodeCommand = new RelayCommand(_ => ImportShareCode());

            SearchNextCommand = new RelayCommand(_ => SearchStep(1));
            SearchPrevCommand = new RelayCommand(_ => SearchStep(-1));

            RefreshPresetsCommand = new RelayCommand(_ => RefreshPresets());

            // A link (from a missing font list) opens in the default browser
            OpenLinkCommand = new RelayCommand(p =>
            {
                // Only strings starting with "http", which includes https, are opened. Anything
                // else is ignored.
                if (p is string link && link.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        System.Diagnostics.Process.Start(link);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to open link " + link, ex);
                    }
                }
            });

            // The static event keeps a reference to this instance for as long as the subscription
            // lasts.
            LocalizationService.LanguageChanged += OnLanguageChanged;

            // Without catalog data no groups are built, and the categories and visible groups stay
            // as they are at this point.
            if (_catalog != null)
            {
                BuildFromCatalog(_catalog);
            }
            RefreshReadyMadeSetups();

            ResetCategoryRail();
            // This picks the first category that is not unavailable, otherwise the first one at
            // all. It is null when there are no categories.
            SelectedCategory = Categories.FirstOrDefault(cat => !cat.IsUnavailable) ?? Categories.FirstOrDefault();
            // This is null when no block is visible.
            SelectedMod = VisibleGroups.Where(g => g.BlockVisible).SelectMany(g => g.Mods).FirstOrDefault();
            // The base selection of this session, undo and redo start from here
            ResetSelectionHistory();

            // This must run before SyncStarterPresets and RefreshPresets, which read
            // PresetsDirectory. Setting the choice also drops the cached folder.
            SetPresetsFolderChoice(_configuration.Config.Options.PresetsFolder);
            SyncStarterPresets();
            RefreshPresets();
            // Restore the last used preset by name, without applying it again
            var last = _configuration.Config.Options.LastPreset;
            // This relies on RefreshPresets having filled AvailablePresets. Contains compares
            // case-sensitively, so a stored name that differs only in case is not restored.
            if (!string.IsNullOrEmpty(last) && AvailablePresets.Contains(last))
            {
                // The field is set directly so the setter neither applies the preset nor saves
                // LastPreset again. Only the change notifications are raised.
                _selectedPreset = last;
                OnPropertyChanged(nameof(SelectedPreset));
                OnPropertyChanged(nameof(HasSelectedPreset));
            }
        }
    }
}

/*
 * Holds the mod page's observable collections and private state, wires every command to its
 * handler in the constructor, and manages presets and the record of mods that left the modpack.
 * The constructor creates the commands first, then builds from the catalog if one was given, picks
 * the first category and mod, resets the selection history, syncs the starter presets, lists the
 * presets, and restores the last picked preset. Presets are XML files whose root holds "Mod"
 * elements carrying an Id attribute or a name as text. Persistent settings live in
 * _configuration.Config.Options, and every change to them is written back with
 * _configuration.Save().
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        private string _searchText = string.Empty;

        public ObservableCollection<CategoryItem> Categories { get; } = new ObservableCollection<CategoryItem>();
        public ObservableCollection<ModGroup> VisibleGroups { get; } = new ObservableCollection<ModGroup>();
        public ObservableCollection<SelectedCategoryGroup> SelectedGroups { get; } = new ObservableCollection<SelectedCategoryGroup>();
        public ObservableCollection<NewModEntry> NewMods { get; } = new ObservableCollection<NewModEntry>();
        public ObservableCollection<RemovedModEntry> RemovedMods { get; } = new ObservableCollection<RemovedModEntry>();
        private readonly List<ModItem> _searchMatches = new List<ModItem>();

        private string _installStatus = string.Empty;
        private string _statusSize = string.Empty;
        private string _statusPercent = string.Empty;
        private string _statusSpeed = string.Empty;
        private string _statusEta = string.Empty;
        private readonly Queue<double> _speedSamples = new Queue<double>();
        private readonly Queue<double> _recent = new Queue<double>();
        private string _gateMessage = string.Empty;
        private string _draftMessage = string.Empty;
        private SelectionSync _manifestRetrySync = SelectionSync.FromManifest;
        private bool _windowActive = true;
        private string _gameVersion = "?";
        private string _gameRegion = string.Empty;
        private string _noticeText = string.Empty;
        private string _installFailureText = string.Empty;
        private List<CatalogMod> _outdated = new List<CatalogMod>();
        private string _appUpdateVersion = string.Empty;
        private List<ModConflict> _conflicts = new List<ModConflict>();

        public ObservableCollection<string> AvailablePresets { get; } = new ObservableCollection<string>();
        public ObservableCollection<PresetEntry> PresetEntries { get; } = new ObservableCollection<PresetEntry>();

        // Selection history for undo and redo
        private readonly List<Dictionary<ModItem, bool>> _history = new List<Dictionary<ModItem, bool>>();
        /// <summary>
        /// Points into _history. It is -1 while no snapshot has been taken, and
        /// ResetSelectionHistory runs at the end of the constructor.
        /// </summary>
        private int _historyIndex = -1;

        private DateTime _lastPlayClick = DateTime.MinValue;

        private List<List<ModItem>> _sharedOptionFamilies = new List<List<ModItem>>();
        private List<ModItem> _sharedOptions = new List<ModItem>();

        /// <summary>
        /// The catalog is optional. Without one, BuildFromCatalog is skipped, Categories stays
        /// empty and SelectedCategory ends up null.
        /// </summary>
        public ModsViewModel(ConfigurationService configuration, CatalogData catalog = null)
        {
            _configuration = configuration;
            _catalog = catalog;

            ResetCommand = new RelayCommand(_ => ResetSelection(), null);
            RetryCatalogCommand = new RelayCommand(_ => RetryCatalogLoad(), null);
            // Undo and redo share one handler and differ only in the step direction through the
            // history.
            UndoCommand = new RelayCommand(_ => StepHistory(-1), null);
            RedoCommand = new RelayCommand(_ => StepHistory(1), null);
            PlayCommand = new RelayCommand(_ => LaunchGame(null), null);
            ToggleSelectedPanelCommand = new RelayCommand(_ =>
            {
                // The flag is flipped on the stored options and saved at once, so the panel state
                // survives a restart, before the bound properties are notified.
                OptionsConfig options = _configuration.Config.Options;
                options.ShowSelectedPanel = !options.ShowSelectedPanel;
                _configuration.Save();
                NotifySelectedPanelChanged();
            }, null);
            // Both variants go through LaunchGame with a single extra argument. PlayCommand passes
            // null for a plain start.
            PlaySafeModeCommand = new RelayCommand(_ => LaunchGame("-safe"), null);
            PlayDefaultGraphicsCommand = new RelayCommand(_ => LaunchGame("-rg"), null);
            ShowOutdatedOnlyCommand = new RelayCommand(_ =>
            {
                // The search text is cleared before the filter is switched on, so only the
                // outdated filter narrows the list.
                SearchText = string.Empty;
                OutdatedFilterActive = true;
            }, null);
            ShowAllModsCommand = new RelayCommand(_ => OutdatedFilterActive = false, null);
            InstallDespiteManifestCommand = new RelayCommand(_ => OverrideManifestBlock(), null);

            // One button instead of two: pending changes and updates are
            // installed first, otherwise the game is started
            InstallOrPlayCommand = new RelayCommand(_ =>
            {
                if (IsBusy) return;
                if (HasPendingChanges)
                {
                    ApplyPendingChanges(false);
                    return;
                }
                // Outdated mods trigger an install only while no app update is pending. With an
                // app update pending and nothing else to do, the button starts the game.
                if (HasOutdated && !AppUpdatePending)
                {
                    ApplyPendingChanges(false);
                    return;
                }
                PlayCommand.Execute(null);
            }, null);

            ToggleModCommand = new RelayCommand(p =>
            {
                // Anything other than a ModItem is ignored. The toggled mod also becomes the
                // selected mod.
                if (p is ModItem mod)
                {
                    mod.ToggleSelection();
                    SelectedMod = mod;
                }
            }, null);

            OpenNewModCommand = new RelayCommand(p =>
            {
                // The parameter may be a NewModEntry, which is unwrapped to its mod, or a bare
                // ModItem. Anything else ends the command.
                ModItem mod = (p as NewModEntry)?.Mod ?? p as ModItem;
                if (mod == null) return;
                IsNewPopupOpen = false;
                SearchText = string.Empty;
                ShowModsRequested?.Invoke();
                // The mods page has to be laid out before the jump can scroll to it
                Dispatcher dispatcher = Application.Current?.Dispatcher;
                // When there is no application dispatcher, the jump runs at once instead of being
                // queued.
                if (dispatcher == null)
                {
                    JumpToMod(mod, true);
                    return;
                }
                // Loaded priority runs the jump after the pending layout pass, so the mods page
                // requested above has its size when the scroll happens.
                dispatcher.BeginInvoke(new Action(() => JumpToMod(mod, true)), DispatcherPriority.Loaded);
            }, null);

            ClearNewListCommand = new RelayCommand(_ => ClearNewList(), null);
            MarkAllNewCommand = new RelayCommand(_ =>
            {
                MarkAllNewSeen();
                RecomputeBadges();
            }, null);

            JumpToModCommand = new RelayCommand(p =>
            {
                if (p is ModItem mod)
                {
                    SearchText = string.Empty;
                    JumpToMod(mod, true);
                }
            }, null);

            UncheckModCommand = new RelayCommand(p =>
            {
                if (p is ModItem mod) mod.RemoveSelection();
            }, null);

            UncheckCategoryCommand = new RelayCommand(p =>
            {
                if (p is SelectedCategoryGroup selected && selected.Category != null)
                {
                    // ToList takes the category's mods up front, so clearing the selections runs
                    // over a fixed list.
                    foreach (ModItem mod in selected.Category.Groups.SelectMany(group => group.Mods).ToList())
                        mod.ClearSelection();
                }
            }, null);

            PlayMovieCommand = new RelayCommand(_ => PlayMovie(), null);
            StopCommand = new RelayCommand(_ =>
            {
                // Stopping only raises _cancelRequested and changes the status text. The work ends
                // wherever that flag is checked.
                _cancelRequested = true;
                InstallStatus = "Stopping...";
            }, null);

            ToggleExpandAllCommand = new RelayCommand(_ =>
            {
                // Nothing happens while a search filters the list.
                if (IsSearchFiltering) return;
                if (ShowAllCategories)
                {
                    // Category banners: all open unless every one already is
                    List<ModGroup> banners = VisibleGroups.Where(g => g.ShowCategoryBanner).ToList();
                    // Example: with three banners and one of them closed, open is true and all
                    // three open. With all three open, they all close.
                    bool open = banners.Any(g => !g.CategoryExpanded);
                    foreach (ModGroup banner in banners) banner.CategoryExpanded = open;
                    OnPropertyChanged(nameof(AreAllVisibleExpanded));
                    return;
                }
                List<ModGroup> shown = VisibleGroups.Where(g => g.BlockVisible).ToList();
                List<ModGroup> headed = shown.Where(g => g.ShowGroupHeader).ToList();
                // Flatten walks each mod and its descendants, so nested parents at any depth are
                // expanded or collapsed as well.
                List<ModItem> parents = shown.SelectMany(g => g.Mods).SelectMany(Flatten).Where(m => m.HasChildren).ToList();
                // One collapsed group or one collapsed parent is enough to make this pass expand
                // everything. Only when all are open does it collapse them.
                bool expand = shown.Any(g => !g.IsExpanded) || parents.Any(m => !m.IsExpanded);
                // The flag stays true only for the bulk change. The finally block clears it even
                // if a setter throws, and one Save follows the whole batch.
                _bulkExpansion = true;
                try
                {
                    // Collapsing leaves groups without a header alone
                    foreach (ModGroup group in expand ? shown : headed) group.IsExpanded = expand;
                    foreach (ModItem parent in parents) parent.IsExpanded = expand;
                }
                finally
                {
                    _bulkExpansion = false;
                }
                _configuration.Save();
                OnPropertyChanged(nameof(AreAllVisibleExpanded));
            }, null);

            ReinstallCommand = new RelayCommand(_ =>
            {
                // A reinstall is refused in any of these three states, and the log records which
                // one held.
                if (IsBusy || IsGated || ManifestUnreadable)
                {
                    Logger.Info("Reinstall all ignored (busy: " + IsBusy + ", gated: " + IsGated + ", manifest unreadable: " + ManifestUnreadable + ")");
                    return;
                }
                if (AppDialog.Show(Application.Current.MainWindow,
                        Loc("Mods.ReinstallConfirm", "Reinstall all mods? Depending on their size this may take a long time."),
                        Loc("Clients.RemoveTitle", "Attention"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // Every installed mod is checked again, so the install that follows treats it as
                // pending.
                foreach (ModItem mod in AllMods())
                {
                    if (mod.IsInstalled) mod.IsChecked = true;
                }
                RaisePendingChanged();
                // The install only starts when at least one mod ended up checked.
                if (AllMods().Any(m => m.IsChecked)) ApplyPendingChanges(true);
            }, null);

            SavePresetCommand = new RelayCommand(_ => SavePreset(), null);
            LoadPresetCommand = new RelayCommand(_ => LoadPreset(), null);
            UpdatePresetCommand = new RelayCommand(_ => UpdateSelectedPreset(), null);
            DeletePresetCommand = new RelayCommand(_ => DeleteSelectedPreset(), null);
            DeletePresetItemCommand = new RelayCommand(p => DeletePresetItem(p as PresetEntry), null);
            DismissNoticeCommand = new RelayCommand(_ => SetNotice(string.Empty, 0), null);
            CopyShareCodeCommand = new RelayCommand(_ => CopyShareCode(), null);
            ImportShareCodeCommand = new RelayCommand(_ => ImportShareCode(), null);
            SearchNextCommand = new RelayCommand(_ => SearchStep(1), null);
            SearchPrevCommand = new RelayCommand(_ => SearchStep(-1), null);
            RefreshPresetsCommand = new RelayCommand(_ => RefreshPresets(), null);

            OpenLinkCommand = new RelayCommand(p =>
            {
                // Only strings beginning with "http", compared without case (so "https" too), are
                // opened. Failures are logged and never reach the caller.
                if (p is string link && link.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Process.Start(link);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to open link " + link, ex);
                    }
                }
            }, null);

            LocalizationService.LanguageChanged += OnLanguageChanged;
            if (_catalog != null) BuildFromCatalog(_catalog);

            // Falls back to the first category even when all of them are unavailable, and to null
            // when there are none.
            SelectedCategory = Categories.FirstOrDefault(cat => !cat.IsUnavailable) ?? Categories.FirstOrDefault();
            // Picks the first mod of the first visible group block, or null.
            SelectedMod = VisibleGroups.Where(g => g.BlockVisible).SelectMany(g => g.Mods).FirstOrDefault();
            // The history is reset only after the catalog and the first selection are in place, so
            // that state is its starting point.
            ResetSelectionHistory();
            // The starter presets are synced before the preset list is read, so the listing
            // includes them.
            SyncStarterPresets();
            RefreshPresets();

            // The preset picked last time comes back selected, with a notice
            // when the app has just rewritten it
            string lastPreset = _configuration.Config.Options.LastPreset;
            // The stored preset name is only restored when a file of that name is still listed.
            if (!string.IsNullOrEmpty(lastPreset) && AvailablePresets.Contains(lastPreset))
            {
                // The backing field is written and both notifications are raised by hand.
                _selectedPreset = lastPreset;
                OnPropertyChanged(nameof(SelectedPreset));
                OnPropertyChanged(nameof(HasSelectedPreset));
                // The notice appears only when the restored preset is one of the names in
                // _refreshedPresets.
                if (_refreshedPresets.Contains(lastPreset))
                    SetNotice(string.Format(Loc("Presets.RefreshedNotice", "The preset '{0}' has been updated. Load it again to take the changes."), lastPreset), 0);
            }
        }


        private void RefreshPresets()
        {
            // The selection is remembered and put back, not left to clear out
            string kept = SelectedPreset ?? _configuration.Config.Options.LastPreset;
            try
            {
                AvailablePresets.Clear();
                if (Directory.Exists(PresetsDirectory))
                {
                    PresetEntries.Clear();
                    foreach (string file in PresetFiles())
                    {
                        string name = Path.GetFileNameWithoutExtension(file);
                        AvailablePresets.Add(name);
                        // Each entry carries the count from CountPresetMods, which is -1 for a
                        // file that cannot be read.
                        PresetEntries.Add(new PresetEntry(name, CountPresetMods(file)));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to list presets", ex);
            }
            // The selection is only put back when the name is still listed and differs from the
            // current one. Otherwise no notification is raised.
            if (!string.IsNullOrEmpty(kept) && AvailablePresets.Contains(kept) && _selectedPreset != kept)
            {
                _selectedPreset = kept;
                OnPropertyChanged(nameof(SelectedPreset));
                OnPropertyChanged(nameof(HasSelectedPreset));
            }
        }

        // Top-level mods a preset holds: 0 when the preset does not hold
        // any, -1 when the file cannot be read
        private int CountPresetMods(string file)
        {
            try
            {
                // Shortcuts are counted by the mod they point at, shortcuts
                // included: one drawn twice is one mod
                var ids = new HashSet<string>(XDocument.Load(file).Root.Elements("Mod").Select(element => (string)element.Attribute("Id")).Where(id => !string.IsNullOrEmpty(id)), StringComparer.OrdinalIgnoreCase);
                // Name-only presets are counted by their "Mod" elements. Example: three elements
                // without an Id give 3.
                if (ids.Count == 0) return XDocument.Load(file).Root.Elements("Mod").Count();
                var tops = new HashSet<ModItem>();
                int unknown = 0;
                var resolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every catalog mod whose id is listed is walked up to its topmost parent, and the
                // set keeps each top mod once. Example: ids {a, a_opt, x}, where a_opt is a child
                // of a and x is not in the catalog: tops holds a (1) and unknown is 1, giving 2.
                foreach (ModItem mod in AllMods())
                {
                    if (mod.Id == null || !ids.Contains(mod.Id)) continue;
                    resolved.Add(mod.Id);
                    ModItem top = mod;
                    while (top.Parent != null) top = top.Parent;
                    tops.Add(top);
                }
                // Ids that match no catalog mod still count once each, since their parent cannot
                // be known.
                unknown = ids.Count(id => !resolved.Contains(id));
                return tops.Count + unknown;
            }
            catch (Exception ex)
            {
                Logger.Warn("Cannot count mods in preset " + file, ex);
                // Any load or parse failure is logged as a warning and reported as -1 instead of
                // being thrown.
                return -1;
            }
        }

        // Throwaway test notices, not part of the application.
        private void ShowTestMessages()
        {
            NoticeText = "Test notice: this is what a transient message looks like.";
            InstallFailureText = "Test failure: 12 mods could not be downloaded, among them Contour icons by Calvomex, Team Panels by AutoSpy, Smart Horizon crosshair. They stay checked, so Install retries exactly those.";
        }

        // A mod that disappears from the modpack or is switched off there is
        // announced once; back in the modpack it may be announced again
        private void RecordRemovedMods(ICollection<string> selected, ICollection<string> installed)
        {
            // Without loaded options there is nowhere to record anything, so the method returns.
            OptionsConfig options = _configuration?.Config?.Options;
            if (options == null) return;
            try
            {
                // live holds every catalog id. namesById keeps the first non-empty name seen for
                // each id.
                var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var namesById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (ModItem mod in AllMods())
                {
                    if (mod.Id == null) continue;
                    live.Add(mod.Id);
                    if (!namesById.ContainsKey(mod.Id) && !string.IsNullOrEmpty(mod.Name)) namesById[mod.Id] = mod.Name;
                }
                // Off but still in the catalog: most likely the generation no
                // longer carries it
                var off = new HashSet<string>(AllMods().Where(m => m.Id != null && m.IsUnavailable).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
                bool changed = false;
                // Every mod that has been ticked or installed leaves its name
                // behind: without it, a removed mod would only show its raw id
                List<NamedMod> known = options.KnownModNames;
                foreach (ModItem mod in AllMods())
                {
                    // Only mods with an id that are checked or installed leave a name. An existing
                    // entry is renamed when the catalog name has changed.
                    if (mod.Id == null || !(mod.IsChecked || mod.IsInstalled)) continue;
                    NamedMod entry = known.FirstOrDefault(n => string.Equals(n.Id, mod.Id, StringComparison.OrdinalIgnoreCase));
                    if (entry == null) { known.Add(new NamedMod { Id = mod.Id, Name = mod.Name }); changed = true; }
                    else if (!string.Equals(entry.Name, mod.Name, StringComparison.Ordinal)) { entry.Name = mod.Name; changed = true; }
                }
                // The candidates are the union of the selected and installed ids passed in,
                // compared without case.
                var candidates = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
                candidates.UnionWith(installed);
                foreach (string id in candidates)
                {
                    if (string.IsNullOrEmpty(id)) continue;
                    bool isGone = !live.Contains(id);
                    // Ids still in the catalog and not switched off are skipped, as are the
                    // "_implicit" id and any id already announced.
                    if (!isGone && !off.Contains(id)) continue;
                    if (string.Equals(id, "_implicit", StringComparison.OrdinalIgnoreCase)) continue;
                    if (options.AnnouncedGone.Any(seen => string.Equals(seen, id, StringComparison.OrdinalIgnoreCase))) continue;
                    NamedMod remembered = known.FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));
                    namesById.TryGetValue(id, out string name);
                    // The name falls back in order: the current catalog name, then the remembered
                    // name, then the id with underscores as spaces, e.g. "team_panels" becomes
                    // "team panels". Reason is "removed" for an id missing from the catalog and
                    // "disabled" for one that is present but unavailable.
                    options.RemovedMods.Add(new RemovedMod { Id = id, Name = !string.IsNullOrEmpty(name) ? name : (remembered != null && !string.IsNullOrEmpty(remembered.Name) ? remembered.Name : id.Replace('_', ' ')), Reason = isGone ? "removed" : "disabled" });
                    options.AnnouncedGone.Add(id);
                    changed = true;
                }
                // Back in the modpack: a later removal is announced as new news
                int unmarked = options.AnnouncedGone.RemoveAll(seen => seen != null && live.Contains(seen) && !off.Contains(seen));
                if (unmarked > 0)
                {
                    options.RemovedMods.RemoveAll(entry => entry.Id != null && live.Contains(entry.Id) && !off.Contains(entry.Id));
                    changed = true;
                }
                // Names of mods that left the catalog are no longer needed
                int pruned = known.RemoveAll(n => n.Id == null || !live.Contains(n.Id));
                if (pruned > 0) changed = true;
                // All changes above are saved once. RebuildRemovedMods runs even when nothing
                // changed.
                if (changed) _configuration.Save();
                RebuildRemovedMods();
            }
            catch (Exception ex)
            {
                // Failures are logged and not thrown, and the options may keep the changes made
                // before the failure.
                Logger.Error("Failed to note the mods that left the modpack", ex);
            }
        }

        // Replaces the current selection with the one a preset file holds
        private void ApplyPresetFile(string path)
        {
            try
            {
                XElement root = XDocument.Load(path).Root;
                string game = (string)root?.Attribute("Game");
                // A preset without a Game attribute is accepted. Only one naming a game other than
                // "WoT" is refused, with a dialog.
                if (!string.IsNullOrEmpty(game) && !game.Equals("WoT", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Preset rejected (game " + game + "): " + path);
                    AppDialog.Show(string.Format(Loc("Presets.PresetOtherGame", "This preset was saved by the mod manager for a different game ({0})."), game),
                        Loc("Presets.Title", "Presets"), MessageBoxButton.OK, MessageBoxImage.Exclamation, null);
                    return;
                }
                // Descendants also picks up nested "Mod" elements, unlike CountPresetMods, which
                // reads only the root's direct children.
                List<XElement> entries = root?.Descendants("Mod").ToList() ?? new List<XElement>();
                // Entries without an id are matched by their name
                var names = new HashSet<string>(entries.Where(e => string.IsNullOrEmpty((string)e.Attribute("Id"))).Select(e => e.Value), StringComparer.OrdinalIgnoreCase);
                var ids = new HashSet<string>(entries.Select(e => (string)e.Attribute("Id")).Where(id => !string.IsNullOrEmpty(id)), StringComparer.OrdinalIgnoreCase);
                List<ModItem> matched = AllMods().Where(mod => names.Contains(mod.Name) || (mod.Id != null && ids.Contains(mod.Id))).ToList();
                var wanted = new HashSet<ModItem>(matched);
                // Every mod is unchecked first, so the preset replaces the current selection
                // instead of adding to it.
                foreach (ModItem mod in AllMods()) mod.IsChecked = false;
                // A listed mod none of whose options are listed gets its default option
                foreach (ModItem mod in matched)
                {
                    // Flatten(mod).Skip(1) is the mod's descendants without the mod itself.
                    // Example: mod A with options A1 and A2; a preset listing only A gives A its
                    // default option, while one listing A and A2 leaves A to the loop's skip.
                    if (!Flatten(mod).Skip(1).Any(wanted.Contains)) mod.SelectDefaultDescendant(false);
                }
                // The logged count covers all entries in the file, matched or not.
                Logger.Info("Preset applied: " + path + " (" + entries.Count + " mods)");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to apply preset " + path, ex);
            }
        }
    }
}

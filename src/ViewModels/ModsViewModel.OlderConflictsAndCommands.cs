/*
 * Works out which ticked mods clash under the catalog's conflict rules, pushes the result to mods,
 * categories and the bound view, and holds this view model's panel, preset and command members.
 * RefreshConflicts swaps in a new list from FindConflicts. FindConflicts tests each rule against a
 * set of ticked mod ids, group ids and category keys, and uses ResolveToMods to turn rule
 * identifiers into installable mods. Each clash is stored as two mirrored ModConflict entries.
 * Presets are files named after the preset, kept in a directory that PresetsDirectory picks on
 * first use and caches in a static field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        private void RefreshConflicts()
        {
            // The old list is kept so that mods which had a conflict before, but have none now,
            // are still cleared and notified below.
            var oldPairs = _conflicts;
            _conflicts = FindConflicts();

            var involved = oldPairs.Select(c => c.Mod)
                .Concat(_conflicts.Select(c => c.Mod))
                .Distinct().ToList();

            foreach (ModItem mod in involved)
            {
                mod.ConflictsWith.Clear();
            }
            // Contains keeps each partner name once, even if two entries for the same mod carry
            // the same Other.Name.
            foreach (ModConflict pair in _conflicts)
            {
                if (!pair.Mod.ConflictsWith.Contains(pair.Other.Name))
                {
                    pair.Mod.ConflictsWith.Add(pair.Other.Name);
                }
            }
            // Notifications are sent only after every list is rebuilt, so each mod reports its
            // final state once.
            foreach (ModItem mod in involved)
            {
                mod.NotifyConflictChanged();
            }

            // Every property listed here is raised after each refresh, whether or not its value
            // changed.
            OnPropertyChanged(nameof(Conflicts));
            OnPropertyChanged(nameof(HasConflicts));
            OnPropertyChanged(nameof(MainButtonEnabled));
            OnPropertyChanged(nameof(ShowInstallButton));
            OnPropertyChanged(nameof(ShowUpdateButton));
            OnPropertyChanged(nameof(ShowApplyButton));
            OnPropertyChanged(nameof(ShowPlayButton));
            OnPropertyChanged(nameof(PlayBlockedByRunningGame));
            OnPropertyChanged(nameof(ShowPlayLabel));
            OnPropertyChanged(nameof(ShowRunningLabel));
            OnPropertyChanged(nameof(ShowLaunchingLabel));
            OnPropertyChanged(nameof(HasOutdatedNotice));
            OnPropertyChanged(nameof(OutdatedNoticeText));
            OnPropertyChanged(nameof(ConflictBlockText));
            OnPropertyChanged(nameof(HasConflictBlock));
            OnPropertyChanged(nameof(HasAnyMessage));

            // A category is flagged when any mod under it, after Flatten, has HasConflict. The
            // notification fires only when the flag actually flips.
            foreach (CategoryItem category in Categories)
            {
                bool any = category.Groups.SelectMany(g => g.Mods)
                    .SelectMany(Flatten).Any(m => m.HasConflict);
                if (category.HasConflict != any)
                {
                    category.HasConflict = any;
                    category.NotifyConflictChanged();
                }
            }

            if (_conflicts.Count > 0)
            {
                // Each clash is stored twice, so Count / 2 is the pair count and the even indices
                // hold one entry per pair. For entries (B,A),(A,B) the log shows one pair, "B vs
                // A".
                Logger.Info($"Conflicting picks: {_conflicts.Count / 2} pair(s) - " +
                            $"{string.Join(", ", _conflicts.Where((c, index) => index % 2 == 0).Select(c => $"{c.Mod.Id} vs {c.Other.Id}"))}");
            }
        }

        private List<ModConflict> FindConflicts()
        {
            var pairs = new List<ModConflict>();
            // A missing catalog, no rules or no ticked mods all give an empty list, which makes
            // RefreshConflicts clear every conflict flag.
            var rules = _catalog?.Conflicts;
            if (rules == null || rules.Count == 0)
            {
                return pairs;
            }

            var ticked = new HashSet<string>(
                AllMods().Where(m => m.WillInstall).Select(m => m.Id), System.StringComparer.OrdinalIgnoreCase);
            if (ticked.Count == 0)
            {
                return pairs;
            }

            // A group or category counts as ticked when any mod in it will install. This lets a
            // rule condition name a whole group by PersistId or a whole category by NameKey.
            foreach (CategoryItem category in Categories)
            {
                bool covered = false;
                foreach (ModGroup group in category.Groups)
                {
                    if (group.Mods.SelectMany(Flatten).Any(m => m.WillInstall))
                    {
                        covered = true;
                        if (!string.IsNullOrEmpty(group.PersistId))
                        {
                            ticked.Add(group.PersistId);
                        }
                    }
                }
                if (covered && !string.IsNullOrEmpty(category.NameKey))
                {
                    ticked.Add(category.NameKey);
                }
            }

            // Mods that share an id, ignoring case, collapse to the first one found, and mods with
            // a null id are left out.
            var byId = AllMods().Where(m => m.Id != null).GroupBy(m => m.Id, System.StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            foreach (CatalogConflictRule rule in rules.Where(r => r.Enabled && r.Condition != null))
            {
                if (!Expression.Eval(rule.Condition, ticked))
                {
                    continue;
                }
                // Only Drop-side mods that will install can be put in a pair, so a rule whose drop
                // targets are all unticked adds nothing even when its condition holds.
                var dropping = ResolveToMods(rule.Drop, byId).Where(m => m.WillInstall).ToList();
                if (dropping.Count == 0)
                {
                    continue;
                }

                var droppedIds = new HashSet<string>(dropping.Select(m => m.Id), System.StringComparer.OrdinalIgnoreCase);
                // Blockers are the identifiers from Expression.Identifiers that are ticked and not
                // among the dropped ids, expanded to installable mods. Example: a condition naming
                // A and B, Drop B, both ticked, gives dropping=[B], blockers=[A] and key "A|B",
                // and adds (B,A) then (A,B).
                var blockers = Expression.Identifiers(rule.Condition)
                    .Where(id => ticked.Contains(id) && !droppedIds.Contains(id))
                    .SelectMany(id => ResolveToMods(id, byId))
                    .Where(m => m.WillInstall).Distinct().ToList();

                foreach (ModItem d in dropping)
                {
                    foreach (ModItem b in blockers)
                    {
                        // A group or category identifier can expand to include a dropped mod
                        // itself. A mod is never paired with itself.
                        if (ReferenceEquals(d, b))
                        {
                            continue;
                        }
                        // Ordering the two ids ordinally gives (d,b) and (b,d) the same key. A
                        // pair that a later rule finds again, in either order, is then skipped and
                        // keeps the first rule.
                        string key = string.CompareOrdinal(d.Id, b.Id) < 0 ? d.Id + "|" + b.Id : b.Id + "|" + d.Id;
                        if (!seen.Add(key))
                        {
                            continue;
                        }
                        pairs.Add(new ModConflict(d, b, rule));
                        pairs.Add(new ModConflict(b, d, rule));
                    }
                }
            }

            return pairs;
        }

        /// <summary>
        /// Looks an identifier up as a mod id first, then as a group PersistId, then as a category
        /// NameKey. It returns the first match's mods after Flatten, keeping only those with a
        /// payload or actions. An empty or unknown id gives an empty sequence.
        /// </summary>
        private IEnumerable<ModItem> ResolveToMods(string id, Dictionary<string, ModItem> byId)
        {
            if (string.IsNullOrEmpty(id))
            {
                return Enumerable.Empty<ModItem>();
            }
            if (byId.TryGetValue(id, out ModItem mod))
            {
                return Flatten(mod).Where(m => m.HasPayload || m.HasActions);
            }
            ModGroup group = Categories.SelectMany(c => c.Groups)
                .FirstOrDefault(g => string.Equals(g.PersistId, id, System.StringComparison.OrdinalIgnoreCase));
            if (group != null)
            {
                return group.Mods.SelectMany(Flatten).Where(m => m.HasPayload || m.HasActions);
            }
            CategoryItem category = Categories.FirstOrDefault(c =>
                string.Equals(c.NameKey, id, System.StringComparison.OrdinalIgnoreCase));
            if (category != null)
            {
                return category.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Where(m => m.HasPayload || m.HasActions);
            }
            return Enumerable.Empty<ModItem>();
        }

        /// <summary>
        /// The panel shows only when there is a selection and the saved option allows it. The value
        /// is computed, so NotifySelectedPanelChanged has to be called when either input changes.
        /// </summary>
        public bool IsSelectedPanelVisible => HasSelection && _configuration.Config.Options.ShowSelectedPanel;

        public void NotifySelectedPanelChanged()
        {
            OnPropertyChanged(nameof(IsSelectedPanelVisible));
            OnPropertyChanged(nameof(IsSelectedPanelHandleVisible));
            OnPropertyChanged(nameof(SelectedPanelHandleGlyph));
            OnPropertyChanged(nameof(SelectedPanelHandleTip));
        }

        public bool IsSelectedPanelHandleVisible => HasSelection;

        /// <summary>
        /// The glyph and tip both follow IsSelectedPanelVisible, so they change together when the
        /// panel is shown or hidden.
        /// </summary>
        public string SelectedPanelHandleGlyph => IsSelectedPanelVisible ? "\uE76C" : "\uE76B";

        public string SelectedPanelHandleTip => IsSelectedPanelVisible
            ? Loc("Mods.HideSelectedPanel", "Hide the selected mods panel")
            : Loc("Mods.ShowSelectedPanel", "Show the selected mods panel");

        public RelayCommand ToggleSelectedPanelCommand { get; }

        public RelayCommand ResetCommand { get; }

        public RelayCommand UndoCommand { get; }

        public RelayCommand RedoCommand { get; }

        public RelayCommand PlayCommand { get; }

        public RelayCommand PlaySafeModeCommand { get; }

        public RelayCommand PlayDefaultGraphicsCommand { get; }

        public RelayCommand InstallOrPlayCommand { get; }

        public RelayCommand ToggleModCommand { get; }

        public RelayCommand JumpToModCommand { get; }

        public RelayCommand OpenNewModCommand { get; }

        public RelayCommand MarkAllNewCommand { get; }

        public RelayCommand ClearNewListCommand { get; }

        public RelayCommand UncheckModCommand { get; }

        public RelayCommand UncheckCategoryCommand { get; }

        public RelayCommand OpenLinkCommand { get; }

        public RelayCommand PlayMovieCommand { get; }

        public RelayCommand StopCommand { get; }

        public RelayCommand ReinstallCommand { get; }

        public RelayCommand ToggleExpandAllCommand { get; }

        public RelayCommand SavePresetCommand { get; }

        public RelayCommand LoadPresetCommand { get; }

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
                // Set returns false when the value is unchanged, so picking the preset that is
                // already selected does nothing.
                if (!Set(ref _selectedPreset, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasSelectedPreset));
                // _reselecting is set while this class writes the property itself, so those writes
                // update bindings without saving or reapplying the preset.
                if (_reselecting)
                {
                    return;
                }

                // Clearing the selection only raises HasSelectedPreset. LastPreset and the loaded
                // mods are left as they are.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                _configuration.Config.Options.LastPreset = value;
                _configuration.Save();
                ApplyPresetFile(PresetPath(value));
                // After the apply, the selection is posted back at Background priority as null and
                // then the same name. This raises two change notifications for bindings, and
                // _reselecting stops both writes from saving or applying. Without a current
                // Application nothing is posted.
                Dispatcher dispatcher = Application.Current?.Dispatcher;
                dispatcher?.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    _reselecting = true;
                    try
                    {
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

        /// <summary>
        /// Applies a preset by name without going through the setter: it saves LastPreset, applies
        /// the file and raises ShowModsRequested. It then syncs SelectedPreset under _reselecting
        /// so the setter does not apply the same file again. The sync is skipped when the name
        /// already matches, ignoring case.
        /// </summary>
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

            if (!string.Equals(_selectedPreset, name, System.StringComparison.OrdinalIgnoreCase))
            {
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

        /// <summary>
        /// Search filtering counts as fully expanded. In all-categories mode only the category
        /// banners are checked. Otherwise every visible block group, and every mod with children
        /// under those groups, must be expanded. The &amp;&amp; belongs to the false branch of the
        /// ?:, and an empty set counts as expanded because All is true on empty input.
        /// </summary>
        public bool AreAllVisibleExpanded
        {
            get
            {
                if (IsSearchFiltering)
                {
                    return true;
                }

                bool expansionInScope = ShowAllCategories
                    ? VisibleGroups.Where(g => g.ShowCategoryBanner).All(g => g.CategoryExpanded)
                    : VisibleGroups.Where(g => g.BlockVisible).All(g => g.IsExpanded)
                      && VisibleGroups.Where(g => g.BlockVisible).SelectMany(g => g.Mods)
                          .SelectMany(Flatten).Where(m => m.HasChildren).All(m => m.IsExpanded);
                return expansionInScope;
            }
        }

        /// <summary>
        /// New preset paths always use the .wotpreset extension, with the name used as given.
        /// </summary>
        private static string PresetPath(string name) => Path.Combine(PresetsDirectory, name + ".wotpreset");

        /// <summary>
        /// Lists files with both extensions, yielding every .wotpreset file before any .aslpreset
        /// file.
        /// </summary>
        private static IEnumerable<string> PresetFiles()
        {
            var extensions = new[] { "*.wotpreset", "*.aslpreset" };
            foreach (string ext in extensions)
            {
                foreach (string file in Directory.GetFiles(PresetsDirectory, ext))
                {
                    yield return file;
                }
            }
        }

        /// <summary>
        /// The directory is picked on the first read and cached in _presetsDirectory for all later
        /// reads.
        /// </summary>
        public static string PresetsDirectory
        {
            get
            {
                if (_presetsDirectory != null)
                {
                    return _presetsDirectory;
                }

                string subPath = Path.Combine("Calvomex_Modpack_Presets", "WoT_Manager");

                // Candidates are tried in order, the Personal shell folder and then
                // USERPROFILE\Documents, and a null or empty root is skipped.
                var candidates = new[]
                {
                    SafeFolder(System.Environment.SpecialFolder.Personal),
                    ProfileDocuments(),
                };

                string path = null;
                foreach (string root in candidates)
                {
                    if (string.IsNullOrEmpty(root))
                    {
                        continue;
                    }

                    path = Path.Combine(root, subPath);
                    try
                    {
                        // The first root under which the subfolder can be created wins. A failure
                        // is logged and the next candidate is tried.
                        Directory.CreateDirectory(path);
                        _presetsDirectory = path;
                        return _presetsDirectory;
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Info($"Presets cannot live in {path}: {ex.Message}");
                    }
                }

                // When no candidate works, the Personal path is cached anyway without being
                // created, so later reads return it without trying again.
                _presetsDirectory = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), subPath);
                return _presetsDirectory;
            }
        }

        /// <summary>
        /// Wraps GetFolderPath so that a failure becomes null plus a log line, which the candidate
        /// loop then skips.
        /// </summary>
        private static string SafeFolder(System.Environment.SpecialFolder folder)
        {
            try
            {
                return System.Environment.GetFolderPath(folder);
            }
            catch (System.Exception ex)
            {
                Logger.Info($"Shell folder {folder} could not be read: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds the Documents path from USERPROFILE. It returns null when the variable is unset
        /// or empty, and the candidate loop skips that.
        /// </summary>
        private static string ProfileDocuments()
        {
            string profile = System.Environment.GetEnvironmentVariable("USERPROFILE");
            return string.IsNullOrEmpty(profile) ? null : Path.Combine(profile, "Documents");
        }
    }
}

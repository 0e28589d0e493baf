using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>How long the pointer rests on a row before its preview is decoded.</summary>
        private static readonly TimeSpan HoverSettle = TimeSpan.FromMilliseconds(150);

        /// <summary>How long a NEW mod stays shown before its badge counts as read.</summary>
        private static readonly TimeSpan NewSeenDwell = TimeSpan.FromSeconds(1.5);

        /// <summary>The install counters are read from the server at most this often.</summary>
        private static readonly TimeSpan LiveCountsEvery = TimeSpan.FromMinutes(30);

        /// <summary>The "[3/8] " step counter the installer puts before its status text.</summary>
        private static readonly Regex StepPattern = new Regex(@"^\[(\d+)/(\d+)\]");

        /// <summary>A credit line in a description, "Author: A, B"; group 1 holds the names.</summary>
        private static readonly Regex AuthorCredit = new Regex(@"^[ \t]*(?:authors?|made by|created by)[ \t]*:[ \t]*(.+?)[ \t]*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>A Polish credit line, "Autor: A"; group 1 holds the names.</summary>
        private static readonly Regex PolishCredit = new Regex(@"^[ \t]*(?:autor|autorzy|autorka)[ \t]*:[ \t]*(.+?)[ \t]*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>What stands between two names in one credit.</summary>
        private static readonly Regex AuthorSeparators = new Regex(@"\s*(?:,|;|&|\+|/|\band\b)\s*", RegexOptions.IgnoreCase);

        /// <summary>The list modes whose first layout this session was timed.</summary>
        private static readonly HashSet<string> LaidOutModes = new HashSet<string>();

        /// <summary>Asks the page to play a sound sample, by its local file.</summary>
        public event Action<string> PlayAudioRequested;

        /// <summary>Every mod row of every category, parents before their children.</summary>
        private IEnumerable<ModItem> AllMods() =>
            Categories.SelectMany(category => category.Groups).SelectMany(group => group.Mods).SelectMany(Flatten);

        /// <summary>The mod and every row below it, parents first.</summary>
        private static IEnumerable<ModItem> Flatten(ModItem mod)
        {
            yield return mod;
            foreach (ModItem child in mod.Children)
                foreach (ModItem row in Flatten(child))
                    yield return row;
        }

        /// <summary>Clears the notice at once.</summary>
        public void SetNotice(string text) => SetNotice(text, 0);

        /// <summary>
        /// The ticks changed: what reads them is raised now; conflicts, sizes, the outdated count and
        /// the selected panel follow once the click is handled, a burst of changes only once.
        /// </summary>
        private void RaisePendingChanged()
        {
            OnPropertyChanged(nameof(HasPendingChanges));
            OnPropertyChanged(nameof(HasAnyPending));
            OnPropertyChanged(nameof(PendingCount));
            OnPropertyChanged(nameof(PendingInstallCount));
            OnPropertyChanged(nameof(PendingRemoveCount));
            OnPropertyChanged(nameof(PendingInstallNames));
            OnPropertyChanged(nameof(PendingRemoveNames));
            OnPropertyChanged(nameof(HasPendingInstalls));
            OnPropertyChanged(nameof(HasPendingRemovals));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(CanReset));
            OnPropertyChanged(nameof(HasInstalledMods));
            OnPropertyChanged(nameof(CanReinstall));
            OnPropertyChanged(nameof(IsIdlePending));
            OnPropertyChanged(nameof(IsIdleNoPending));
            OnPropertyChanged(nameof(FontsOnlyPending));
            OnPropertyChanged(nameof(ShowInstallButton));
            OnPropertyChanged(nameof(ShowApplyButton));
            OnPropertyChanged(nameof(ShowUpdateButton));
            OnPropertyChanged(nameof(ShowPlayButton));
            OnPropertyChanged(nameof(PlayBlockedByRunningGame));
            OnPropertyChanged(nameof(ShowPlayLabel));
            OnPropertyChanged(nameof(ShowRunningLabel));
            OnPropertyChanged(nameof(ShowLaunchingLabel));
            OnPropertyChanged(nameof(MainButtonEnabled));
            OnPropertyChanged(nameof(ShowGameRunningBar));
            OnPropertyChanged(nameof(HasAnyMessage));
            NotifySelectedPanelChanged();
            // One refresh is queued at a time; it reads the ticks as they are when it runs.
            if (_heavyRefresh != null)
                return;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                HeavyRefresh();
                return;
            }
            _heavyRefresh = dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(HeavyRefresh));
        }

        /// <summary>Runs a queued refresh now, so what follows reads fresh conflicts and counts.</summary>
        private void FlushHeavyRefresh()
        {
            if (_heavyRefresh == null || _heavyRefresh.Status != DispatcherOperationStatus.Pending)
                return;
            _heavyRefresh.Abort();
            HeavyRefresh();
        }

        private void HeavyRefresh()
        {
            try
            {
                // Shared options first: they tick and untick rows the rest then counts.
                EnforceSharedOptions();
                RefreshResolvedSizes();
                RefreshConflicts();
                if (RecountOutdated())
                    RaiseOutdatedChanged();
                RebuildSelectedPanel();
                RecountCopiedNotice();
                OnPropertyChanged(nameof(PendingDownloadKb));
                OnPropertyChanged(nameof(PendingDownloadText));
                OnPropertyChanged(nameof(HasPendingDownloadText));
            }
            finally
            {
                _heavyRefresh = null;
            }
        }

        // ----- Undo and redo of the ticks -----

        public bool CanUndo => _historyIndex > 0 || _historyTimer?.IsEnabled == true;

        public bool CanRedo => _historyIndex < _history.Count - 1 && _historyTimer?.IsEnabled != true;

        /// <summary>A tick changed by hand: the selection is taken for undo once the changes settle.</summary>
        private void NoteSelectionChanged(ModItem item)
        {
            // A saved selection being put back is no choice of the user's.
            if (_restoringHistory || ModItem.RestoringSelection > 0)
                return;
            _historyFocus = item;
            if (_historyTimer == null)
            {
                _historyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HistoryQuietMs) };
                _historyTimer.Tick += (_, _) =>
                {
                    _historyTimer.Stop();
                    TakeHistorySnapshot();
                };
            }
            _historyTimer.Stop();
            _historyTimer.Start();
            RaiseHistoryChanged();
        }

        private Dictionary<ModItem, bool> SelectionSnapshot()
        {
            var snapshot = new Dictionary<ModItem, bool>();
            foreach (ModItem mod in AllMods())
                snapshot[mod] = mod.IsChecked;
            return snapshot;
        }

        private void TakeHistorySnapshot()
        {
            var snapshot = SelectionSnapshot();
            // A change that ends where it started adds no step.
            if (_historyIndex >= 0 && snapshot.All(pair => _history[_historyIndex].TryGetValue(pair.Key, out bool was) && was == pair.Value))
            {
                RaiseHistoryChanged();
                return;
            }
            // A new change drops the steps that could have been redone.
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            _history.Add(snapshot);
            if (_history.Count > HistoryDepth)
                _history.RemoveAt(0);
            _historyIndex = _history.Count - 1;
            RaiseHistoryChanged();
        }

        /// <summary>Goes back (-1) or forward (1) one step in the selection history.</summary>
        private void StepHistory(int step)
        {
            if (IsBusy)
                return;
            // A change still settling is taken first, so undo starts from it.
            if (_historyTimer?.IsEnabled == true)
            {
                _historyTimer.Stop();
                TakeHistorySnapshot();
            }
            int target = _historyIndex + step;
            if (target < 0 || target >= _history.Count)
                return;
            _historyIndex = target;
            _historyFocus = null;
            _restoringHistory = true;
            ModItem.RestoringSelection++;
            try
            {
                foreach (var pair in _history[target])
                {
                    if (pair.Key.IsChecked == pair.Value)
                        continue;
                    _historyFocus = _historyFocus ?? pair.Key;
                    pair.Key.IsChecked = pair.Value;
                }
            }
            finally
            {
                ModItem.RestoringSelection--;
                _restoringHistory = false;
            }
            Logger.Info((step < 0 ? "Undo" : "Redo") + ": selection step " + (target + 1) + " of " + _history.Count);
            RaisePendingChanged();
            RaiseHistoryChanged();
            // The details show the mod the step changed.
            if (_historyFocus != null)
                SelectedMod = _historyFocus;
        }

        /// <summary>What is ticked now becomes the start of the history; earlier steps are dropped.</summary>
        private void ResetSelectionHistory()
        {
            _historyTimer?.Stop();
            _history.Clear();
            _history.Add(SelectionSnapshot());
            _historyIndex = 0;
            _historyFocus = null;
            RaiseHistoryChanged();
        }

        private void RaiseHistoryChanged()
        {
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
        }

        // ----- The selected mods panel -----

        /// <summary>
        /// One heading per category with the picks in it: the deepest ticked rows. Mod is the pick
        /// (what its remove button clears), Target the top row it sits under.
        /// </summary>
        private void RebuildSelectedPanel()
        {
            SelectedGroups.Clear();
            foreach (CategoryItem category in Categories)
            {
                SelectedCategoryGroup heading = null;
                foreach (ModItem root in category.Groups.SelectMany(group => group.Mods))
                {
                    foreach (ModItem pick in Flatten(root).Where(m => m.IsChecked && !m.Children.Any(child => child.IsBranchChecked)))
                    {
                        if (heading == null)
                        {
                            heading = new SelectedCategoryGroup { CategoryDisplayName = category.DisplayName, Category = category };
                            SelectedGroups.Add(heading);
                        }
                        heading.Items.Add(new SelectedEntry
                        {
                            Text = SelectedEntryText(pick, null),
                            Mod = pick,
                            Target = root,
                            // A nested pick shows its rows one under the other in the tip.
                            Structure = pick.Parent == null ? null : SelectedEntryText(pick, null).Replace(" › ", Environment.NewLine)
                        });
                    }
                }
            }
        }

        /// <summary>A pick named with the rows above it, from below <paramref name="under"/> (from the top row when null).</summary>
        private static string SelectedEntryText(ModItem mod, ModItem under)
        {
            var names = new List<string>();
            for (ModItem row = mod; row != null && !ReferenceEquals(row, under); row = row.Parent)
                names.Insert(0, row.Name);
            return string.Join(" › ", names);
        }

        // ----- Conflicts -----

        /// <summary>Notes whether the catalog's own rules find a clash among the picks.</summary>
        private void NoteCatalogConflicts()
        {
            bool inConflict = _conflicts.Count > 0;
            if (inConflict == _catalogInConflict)
                return;
            _catalogInConflict = inConflict;
            OnPropertyChanged(nameof(HasCatalogConflicts));
        }

        /// <summary>No catalog pick clashes, so what clashes is in the editions, which show it themselves.</summary>
        private bool OnlyEditionConflicts() => !_catalogInConflict && EditionShowConflicts != null;

        // ----- Editions (driven from outside this view model) -----

        internal Action EditionClearList { get; set; }

        internal Action EditionMarkAllRead { get; set; }

        private int EditionUnreadCount => EditionNewMods.Count(entry => entry.IsUnread);

        private bool EditionHasChanges => _edition?.HasChanges == true;

        private bool EditionHasWork => _edition?.HasWork == true;

        private int EditionInstalls => _edition?.Installs ?? 0;

        private int EditionRemovals => _edition?.Removals ?? 0;

        public bool HasEditionUpdates => (_edition?.Updates ?? 0) > 0;

        public bool HasAnyPending => HasPendingChanges || EditionHasChanges;

        private void RunEditionInstall() => EditionInstall?.Invoke();

        /// <summary>Shows the editions' updates.</summary>
        public void ShowEditionUpdates() => EditionShowUpdates?.Invoke();

        // ----- The bell -----

        public string BellGlyph => HasAnyNewMods ? "\uEA8F" : "\uE7ED";

        /// <summary>The filled bell is a glyph change, not a styled overlay circle.</summary>
        public double BellGlyphSize => HasAnyNewMods ? 17 : 19;

        // ----- Movie and sound of the mod shown -----

        /// <summary>
        /// Plays the shown mod's movie in the preview, or its sound sample; a YouTube movie opens in
        /// the browser. A file not mirrored yet is fetched first.
        /// </summary>
        private async void PlayMovie()
        {
            ModItem mod = SelectedMod;
            CatalogData catalog = _catalog;
            if (mod == null || !mod.HasPreviewMedia || _previewBusy)
                return;
            if (mod.HasMovie && mod.IsYouTubeMovie)
            {
                try
                {
                    System.Diagnostics.Process.Start(mod.MoviePath);
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to open the movie " + mod.MoviePath, ex);
                }
                return;
            }
            string relative = mod.HasMovie ? mod.MoviePath : mod.AudioPath;
            string local = string.IsNullOrEmpty(catalog?.LocalCacheDirectory) ? null : CatalogService.MirrorPathOrNull(catalog.LocalCacheDirectory, relative);
            if (local == null)
                return;
            _previewBusy = true;
            try
            {
                if (!File.Exists(local) && !string.IsNullOrEmpty(catalog.Source) && catalog.Source != "local mirror")
                    await Task.Run(() => CatalogService.FetchPreviewFile(catalog.Source, catalog.LocalCacheDirectory, relative));
            }
            catch (Exception ex)
            {
                Logger.Warn("Preview media could not be fetched: " + relative, ex);
            }
            finally
            {
                _previewBusy = false;
            }
            // Another mod picked meanwhile plays nothing.
            if (!ReferenceEquals(mod, SelectedMod))
                return;
            if (!File.Exists(local))
            {
                SetNotice(Loc("Mods.PreviewUnavailable", "This preview is not available."), 5);
                return;
            }
            if (mod.HasMovie)
                MovieSource = local;
            else
                PlayAudioRequested?.Invoke(local);
        }
    }
}

/*
 * Builds and runs the author directory, a page that can replace the mod list. BuildAuthors merges
 * the author credits of every mod into one entry per trimmed, lower-cased name and totals each
 * entry's figures. OrderAuthors sorts the entries by a column kept in the configuration options,
 * and ShowAuthorsInOrder numbers and lists them. FilterAuthors then hides entries through the
 * default collection view. The list is built only when the directory first shows and is kept after
 * leaving it; InvalidateAuthors drops it and rebuilds it at once if the directory is open.
 * RailSelection and ShowAuthorsDirectory/LeaveAuthorsDirectory switch between the directory and
 * the category pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using Ookii.Dialogs.Wpf;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Catalog = Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
#region Author directory
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>Authors named by one or more mods; built on the first look at the directory.</summary>
        List<AuthorEntry> _authors;

        const int AuthorCategoriesShown = 4;
        const int AuthorModsShown = 4;

        /// <summary>How many authors the current query leaves shown.</summary>
        int _authorsMatching;

        /// <summary>The directory has taken over the page.</summary>
        bool _isAuthorsDirectory;

        /// <summary>The columns of the author table; clicking one again turns it around.</summary>
        RelayCommand _sortAuthorsCommand;

        RelayCommand _showEditionAuthorCommand;

        bool _browseAllCategories;
        string _copiedNotice;
        string _copiedClient;
        string _copiedFrom;
        int _copiedEditionCount;
        readonly ConfigurationService _configuration;
        Catalog.CatalogData _catalog;
        CategoryItem _selectedCategory;
        ModItem _selectedMod;
        bool _suppressCategoryJump;
        public static volatile bool PreviewMirrorActive;
        DispatcherTimer _hoverSettle;
        ModItem _pendingHover;
        ModItem _keyboardCursor;
        bool _testGoneCleared;
        bool _testGoneSeen;
        bool _isNewPopupOpen;
        bool _removedShown;
        string _movieSource;
        int _searchMatchIndex;
        string _authorFilter;
        string _activeClientPath;
        bool _isBusy;
        volatile bool _cancelRequested;
        double _progressValue;
        int _stepDone;
        int _stepTotal;
        int _lastStep;
        DateTime _lastStepAt;
        DateTime _runStarted;
        bool _isGated;
        string _newerListVersion;
        string _newerListClientVersion;
        bool _isDraftCatalog;
        bool _manifestUnreadable;
        HashSet<string> _manifestRetryTicks;
        bool _manifestOverride;
        bool _isLaunching;
        BusyAction _busyAction;
        bool _isGameRunning;
        DispatcherTimer _gameWatchTimer;
        const double LaunchGraceSeconds = 90;
        const double SteamLaunchGraceSeconds = 180;
        bool _launchedThroughSteam;
        Task _gameUpdateFollow;
        bool _gameWentBack;
        string _gameFilesMark;
        string _gameFilesMarkClient;
        Dictionary<string, long> _liveCounts;
        bool _retryingCatalog;
        bool _noticeHasPresets;
        DispatcherTimer _noticeTimer;
        string _gameUpdatedNotice;
        string _offlineNotice;
        string _foreignToolNotice;
        string _foreignToolTextKey;
        string _foreignToolTextFallback;
        string _foreignToolClient;
        List<string> _gameScriptsFiles;
        string _gameScriptsClient;
        bool _removingGameScripts;
        string _gameTextsVerdict;
        bool _gameTextsForeign;
        const int PendingNamesToList = 15;
        const int FailedNamesToList = 3;
        bool _canFixPermissions;
        bool _fixingPermissions;
        int _outdatedListed;
        bool _appUpdatePending;
        bool _updatingAppFromButton;
        int _outdatedTicket;
        const int HandChangedNamed = 3;
        string _shareCodeText;
        string _selectedPreset;
        bool _reselecting;
        static string _presetsDirectory;
        static string _presetsFolderChoice;
        const int HistoryDepth = 25;
        const int HistoryQuietMs = 250;
        bool _restoringHistory;
        ModItem _historyFocus;
        DispatcherTimer _historyTimer;
        DispatcherOperation _heavyRefresh;
        bool _applyStarting;
        bool _previewBusy;
        HashSet<string> _manifestSelection;
        string _manifestClientPath;
        string _seenModsFolder;
        string _seenModsFolderClient;
        bool _followingGameUpdate;
        const double GameCenterCheckSeconds = 20;
        bool _conflictFilterActive;
        bool _outdatedFilterActive;
        bool _searchListActive;
        DispatcherTimer _newSeenTimer;
        ModItem _newSeenCandidate;
        bool _bulkExpansion;
        bool _propagatingChecks;
        const char NewBadgeKeySeparator = '|';
        bool _enforcingSharedOptions;
        EditionPending _edition;
        bool _catalogInConflict;
        RelayCommand _openEditionNewCommand;
        SelectionReviewDialog _reviewDialog;
        string _currentSetupName;

        public bool IsAuthorsDirectory { get { return _isAuthorsDirectory; } }

        /// <summary>The entry marked on the category rail: the Authors entry while the directory shows and sits on the rail.</summary>
        public CategoryItem RailSelection
        {
            get
            {
                // With the directory closed, the rail marks the selected category. With the
                // directory open but offered as a tab, nothing on the rail is marked.
                if (!_isAuthorsDirectory)
                    return _selectedCategory;
                return AuthorsOnRail ? _authorsCategory : null;
            }
            set
            {
                // Picking the Authors entry opens the directory instead of making it the selected
                // category. The change is raised so the binding reads the getter's answer back.
                if (ReferenceEquals(value, _authorsCategory))
                {
                    ShowAuthorsDirectory();
                    OnPropertyChanged("RailSelection");
                    return;
                }
                // A null written while the directory is open is ignored, so the directory stays
                // open. The getter itself hands out null in tab placement, so this null can come
                // back through the binding.
                if (value == null && _isAuthorsDirectory)
                    return;
                // Any real category closes the directory first, so the category page is not left
                // hidden behind it.
                LeaveAuthorsDirectory();
                SelectedCategory = value;
                OnPropertyChanged("RailSelection");
            }
        }

        /// <summary>Where the directory is offered: "Tab", "Rail" or "Off".</summary>
        string AuthorsPlacement
        {
            // A missing setting counts as "Tab".
            get { return _configuration.Config.Options.AuthorsPlacement ?? "Tab"; }
        }

        bool AuthorsOnRail { get { return AuthorsPlacement == "Rail"; } }

        public string AuthorsCountText
        {
            // Shows zero before the directory is built. N0 groups thousands in the current
            // culture, so 1234 shows as "1,234" under en-US.
            get { return (_authors == null ? 0 : _authors.Count).ToString("N0", CultureInfo.CurrentCulture); }
        }

        public bool HasNoAuthorMatch
        {
            // Tells "no author matches the query" apart from an empty or unbuilt directory. It is
            // true only when authors exist and the query hid every one of them.
            get { return _authors != null && _authors.Count > 0 && _authorsMatching == 0; }
        }

        /// <summary>The column the author table is ordered by; installs unless another is chosen.</summary>
        string AuthorsSortKey
        {
            get
            {
                // Any stored value not handled below, null included, falls through to Installs.
                // The edition keys are accepted only while the edition columns exist, so a saved
                // edition sort reads as Installs when they are absent.
                switch (_configuration.Config.Options.AuthorsSort)
                {
                    case "Entries": return "Entries";
                    case "Name": return "Name";
                    case "EditionCount":
                    case "EditionDownloads":
                        if (HasEditionAuthorColumn)
                            return _configuration.Config.Options.AuthorsSort;
                        break;
                }
                return "Installs";
            }
        }

        public bool AuthorsSortedByName { get { return AuthorsSortKey == "Name"; } }
        public bool AuthorsSortedByEntries { get { return AuthorsSortKey == "Entries"; } }
        public bool AuthorsSortedByInstalls { get { return AuthorsSortKey == "Installs"; } }
        public bool AuthorsSortedByEditionCount { get { return AuthorsSortKey == "EditionCount"; } }
        public bool AuthorsSortedByEditionDownloads { get { return AuthorsSortKey == "EditionDownloads"; } }

        /// <summary>True when the arrow of the current sort points up: ordered by name, unless reversed.</summary>
        bool AuthorsSortReversed { get { return _configuration.Config.Options.AuthorsSortReversed; } }
        /// <summary>
        /// Name runs ascending (arrow up) and the numeric columns run descending (arrow down);
        /// reversing flips either one. Installs reversed gives false != true, which is up.
        /// </summary>
        public bool AuthorsSortArrowUp { get { return (AuthorsSortKey == "Name") != AuthorsSortReversed; } }

        /// <summary>The order named in words; the arrow only says which way it runs.</summary>
        public string AuthorsSortText
        {
            get
            {
                switch (AuthorsSortKey)
                {
                    case "Entries": return Loc("Mods.AuthorsSortEntries", "Ordered by entries in the mod list");
                    case "Name": return Loc("Mods.AuthorsSortName", "Ordered by name");
                    // The edition orders have no sort text.
                    case "EditionCount": return null;
                    case "EditionDownloads": return null;
                    default: return Loc("Mods.AuthorsSort", "Ordered by installs through the app");
                }
            }
        }

        public string EditionAuthorCountTitle { get { return null; } }
        
        public string EditionAuthorDownloadsTitle { get { return null; } }

        /// <summary>Orders the table by a column; the column already ordered by is reversed.</summary>
        public RelayCommand SortAuthorsCommand
        {
            // A parameter that is not a string arrives as null, and SortAuthorsBy ignores it.
            get { return _sortAuthorsCommand ?? (_sortAuthorsCommand = new RelayCommand(delegate(object parameter) { SortAuthorsBy(parameter as string); }, null)); }
        }

        void SortAuthorsBy(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;
            var options = _configuration.Config.Options;
            // This compares against the effective key, not the stored one. If an edition sort is
            // stored but falls back to Installs, clicking Installs reverses the order instead of
            // storing Installs.
            if (key == AuthorsSortKey)
                options.AuthorsSortReversed = !options.AuthorsSortReversed;
            else
            {
                options.AuthorsSort = key;
                options.AuthorsSortReversed = false;
            }
            // The choice is saved even when the directory has not been built yet, so BuildAuthors
            // applies it later through OrderAuthors.
            _configuration.Save();
            Logger.Info("Authors list ordered by: " + AuthorsSortKey + (AuthorsSortReversed ? " (reversed)" : string.Empty));
            RaiseAuthorsSortChanged();
            if (_authors == null)
                return;

            // OrderAuthors is lazy and reads _authors itself, so the result is materialized before
            // _authors is replaced.
            _authors = OrderAuthors(_authors).ToList();
            ShowAuthorsInOrder();
        }

        void RaiseAuthorsSortChanged()
        {
            OnPropertyChanged("AuthorsSortText");
            OnPropertyChanged("AuthorsSortedByName");
            OnPropertyChanged("AuthorsSortedByEntries");
            OnPropertyChanged("AuthorsSortedByInstalls");
            OnPropertyChanged("AuthorsSortedByEditionCount");
            OnPropertyChanged("AuthorsSortedByEditionDownloads");
            OnPropertyChanged("AuthorsSortArrowUp");
        }

        /// <summary>
        /// Picks the number a column sorts by, widened to long so counts and download totals share
        /// one selector.
        /// </summary>
        static Func<AuthorEntry, long> AuthorsSortValue(string key)
        {
            switch (key)
            {
                case "Entries": return entry => entry.ModCount;
                case "EditionCount": return entry => entry.EditionWork.Count;
                case "EditionDownloads": return entry => entry.EditionDownloads;
                default: return entry => entry.Installs;
            }
        }

        /// <summary>The order the columns name; reversed, authors with nothing in the column still come last.</summary>
        IEnumerable<AuthorEntry> OrderAuthors(IEnumerable<AuthorEntry> authors)
        {
            // Names compare case-insensitively in the current culture and break every remaining
            // tie, so equal figures list alphabetically.
            var names = StringComparer.CurrentCultureIgnoreCase;
            if (AuthorsSortReversed)
            {
                if (AuthorsSortKey == "Name")
                    return authors.OrderByDescending(entry => entry.Name, names);

                var value = AuthorsSortValue(AuthorsSortKey);
                // A reversed numeric column runs ascending, but the first key ranks zeros after
                // everything else. Installs of 0, 5 and 12 come out as 5, 12, 0, so authors with
                // nothing in the column stay at the bottom.
                return authors.OrderBy(entry => value(entry) == 0 ? 1 : 0).ThenBy(value).ThenBy(entry => entry.Name, names);
            }
            
            // Unreversed numeric columns run descending, each with its own chain of tie-breaks
            // before the name.
            switch (AuthorsSortKey)
            {
                case "Name":
                    return authors.OrderBy(entry => entry.Name, names);
                case "Entries":
                    return authors.OrderByDescending(entry => entry.ModCount).ThenByDescending(entry => entry.Installs)
                        .ThenByDescending(entry => entry.EditionWork.Count).ThenBy(entry => entry.Name, names);
                case "EditionCount":
                    return authors.OrderByDescending(entry => entry.EditionWork.Count).ThenByDescending(entry => entry.EditionDownloads)
                        .ThenByDescending(entry => entry.Installs).ThenBy(entry => entry.Name, names);
                case "EditionDownloads":
                    return authors.OrderByDescending(entry => entry.EditionDownloads).ThenByDescending(entry => entry.EditionWork.Count)
                        .ThenByDescending(entry => entry.Installs).ThenBy(entry => entry.Name, names);
            }
            return authors.OrderByDescending(entry => entry.Installs).ThenByDescending(entry => entry.ModCount)
                .ThenByDescending(entry => entry.EditionDownloads).ThenByDescending(entry => entry.EditionWork.Count)
                .ThenBy(entry => entry.Name, names);
        }

        /// <summary>Numbers the order at hand and lays it out, then keeps the directory to its filter.</summary>
        void ShowAuthorsInOrder()
        {
            // Ranks come from the position in the full ordered list and are set before filtering.
            // A filtered author keeps its overall rank instead of being renumbered.
            for (var index = 0; index < _authors.Count; index++)
                _authors[index].Rank = index + 1;
            // The shown collection is refilled in the new order. IsShown is then set again for
            // every entry, since the refilled list carries no filter state of its own.
            AuthorsShown.Clear();
            foreach (var author in _authors)
                AuthorsShown.Add(author);
            FilterAuthors();
        }
        
        public string EditionAuthorColumnTitle
        {
            get
            {
                return null;
            }
        }

        public string EditionAuthorShowText
        {
            get
            {
                return null;
            }
        }

        /// <summary>Whether the author table shows the edition columns.</summary>
        public bool HasEditionAuthorColumn
        {
            // A null or empty title hides the edition columns. This also gates which sort keys
            // AuthorsSortKey accepts.
            get { return !string.IsNullOrEmpty(EditionAuthorColumnTitle); }
        }

        /// <summary>How wide the author table takes at most; wider with the edition columns.</summary>
        public double AuthorsTableMaxWidth
        {
            // The extra 160 units make room for the two edition columns.
            get { return HasEditionAuthorColumn ? 830 : 670; }
        }

        public RelayCommand ShowEditionAuthorCommand
        {
            get { return _showEditionAuthorCommand ?? (_showEditionAuthorCommand = new RelayCommand(delegate {  }, null)); }
        }

        /// <summary>What is typed to filter the directory; matched against author names ignoring case.</summary>
        public string AuthorsQuery
        {
            get { return _authorsQuery; }
            set
            {
                // Null is stored as empty, and the filter reruns only when Set reports a change.
                if (Set(ref _authorsQuery, value ?? string.Empty))
                    FilterAuthors();
            }
        }

        /// <summary>The one name of an author however the categories wrote it: trimmed and lower-cased.</summary>
        internal static string AuthorKey(string name)
        {
            // For example, "  Mod Maker " becomes "mod maker". Null, empty or whitespace-only
            // names give an empty key, which BuildAuthors skips.
            return string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim().ToLowerInvariant();
        }

        static bool SameAuthor(string name, string other)
        {
            // Two credits are the same author when their keys match exactly, so only case and
            // surrounding spaces are ignored.
            return string.Equals(AuthorKey(name), AuthorKey(other), StringComparison.Ordinal);
        }

        /// <summary>Drops the directory so it is built again, at once when it shows.</summary>
        void InvalidateAuthors()
        {
            // Bindings are told about every derived property so the column titles, width and sort
            // flags are read again. An open directory is rebuilt at once so it never shows an
            // empty table.
            _authors = null;
            AuthorsShown.Clear();
            OnPropertyChanged("EditionAuthorColumnTitle");
            OnPropertyChanged("EditionAuthorShowText");
            OnPropertyChanged("AuthorsTableMaxWidth");
            OnPropertyChanged("EditionAuthorCountTitle");
            OnPropertyChanged("EditionAuthorDownloadsTitle");
            RaiseAuthorsSortChanged();
            if (IsAuthorsDirectory)
                BuildAuthors();
        }

        public void ShowAuthorsDirectory()
        {
            // Calling this again while the directory is open does nothing. LeaveAuthorView runs
            // before the flag is set.
            if (_isAuthorsDirectory)
                return;
            LeaveAuthorView();
            _isAuthorsDirectory = true;
            // A list built earlier is reused, so leaving and reopening the directory keeps the
            // order, the ranks and the query.
            if (_authors == null)
                BuildAuthors();
            OnAuthorsDirectoryMoved();
        }

        public void LeaveAuthorsDirectory()
        {
            if (!_isAuthorsDirectory)
                return;
            _isAuthorsDirectory = false;
            OnAuthorsDirectoryMoved();
        }

        void OnAuthorsDirectoryMoved()
        {
            OnPropertyChanged("IsAuthorsDirectory");
            OnPropertyChanged("RailSelection");
        }

        /// <summary>Follows the placement setting: leaves the directory when it is turned off and puts the rail entry in or out.</summary>
        public void ApplyAuthorsPlacement()
        {
            // With "Off" the directory closes. PlaceAuthorsOnRail then also removes the rail
            // entry, because AuthorsOnRail is false.
            if (AuthorsPlacement == "Off")
                LeaveAuthorsDirectory();
            PlaceAuthorsOnRail();
            OnPropertyChanged("RailSelection");
        }

        void PlaceAuthorsOnRail()
        {
            // The entry goes on the rail only while there are categories. It is added or removed
            // only when the rail disagrees, so repeated calls never add it twice.
            var wanted = AuthorsOnRail && Categories.Count > 0;
            var placed = _categoryRail.Contains(_authorsCategory);
            if (wanted && !placed)
            {
                _categoryRail.Add(_authorsCategory);
                return;
            }
            if (!wanted && placed)
                _categoryRail.Remove(_authorsCategory);
        }

        /// <summary>Gathers every author credited by a mod, under the spelling used most, and totals their figures.</summary>
        void BuildAuthors()
        {
            // Environment.TickCount is read only to log how many milliseconds the build took.
            var started = Environment.TickCount;
            var byKey = new Dictionary<string, AuthorEntry>(StringComparer.Ordinal);
            // Per author key, counts how often each exact spelling was used, so a display name can
            // be picked later.
            var spellings = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);

            foreach (var mod in AllMods())
            {
                foreach (var credit in mod.Authors)
                {
                    var key = AuthorKey(credit);
                    if (key.Length == 0)
                        continue;
                    AuthorEntry entry;
                    if (!byKey.TryGetValue(key, out entry))
                    {
                        entry = new AuthorEntry { Key = key, Fill = FillAuthorDetails };
                        byKey[key] = entry;
                        spellings[key] = new Dictionary<string, int>(StringComparer.Ordinal);
                    }
                    // A mod that credits one author under two spellings counts once. Only the
                    // first spelling found on that mod is tallied.
                    if (entry.Mods.Contains(mod))
                        continue;
                    entry.Mods.Add(mod);
                    var counts = spellings[key];
                    int seen;
                    // Adds one to this spelling's tally, starting at 1 the first time it is seen.
                    counts[credit] = counts.TryGetValue(credit, out seen) ? seen + 1 : 1;
                }
            }

            var editionWork = new List<EditionAuthorWork>();
            foreach (var work in editionWork)
            {
                var key = AuthorKey(work.Author);
                if (key.Length == 0)
                    continue;
                AuthorEntry entry;
                if (!byKey.TryGetValue(key, out entry))
                {
                    entry = new AuthorEntry { Key = key, Fill = FillAuthorDetails };
                    byKey[key] = entry;
                    spellings[key] = new Dictionary<string, int>(StringComparer.Ordinal);
                }
                entry.EditionWork.Add(work);
                // An edition spelling is tallied only for authors no mod credits, so spellings
                // from the mods decide the name whenever any exist.
                if (entry.Mods.Count == 0)
                {
                    var spelling = work.Author.Trim();
                    var counts = spellings[key];
                    int seen;
                    counts[spelling] = counts.TryGetValue(spelling, out seen) ? seen + 1 : 1;
                }
            }

            foreach (var entry in byKey.Values)
            {
                // The display name is the most used spelling. Ties prefer a spelling that is not
                // all lower case, then ordinal order. With "ModMaker" and "modmaker" twice each,
                // the name is "ModMaker".
                entry.Name = spellings[entry.Key]
                    .OrderByDescending(pair => pair.Value)
                    .ThenBy(pair => pair.Key == pair.Key.ToLowerInvariant() ? 1 : 0)
                    .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => pair.Key)
                    .First();
                entry.ModCount = entry.Mods.Count;
                // HasInstalls tells "no figures known" apart from a real total of zero. The total
                // sums only mods that have an install count.
                var counted = entry.Mods.Where(mod => mod.Installs.HasValue).ToList();
                entry.HasInstalls = counted.Count > 0;
                entry.Installs = counted.Sum(mod => mod.Installs.Value);
                // Downloads follow the same rule: the flag records whether any edition work had a
                // figure, and the sum covers only those.
                var downloaded = entry.EditionWork.Where(work => work.Downloads.HasValue).ToList();
                entry.HasEditionDownloads = downloaded.Count > 0;
                entry.EditionDownloads = downloaded.Sum(work => work.Downloads.Value);
            }

            // Built in the saved order, so a sort chosen before the first build already applies
            // here.
            _authors = OrderAuthors(byKey.Values).ToList();
            Logger.Info("Authors list: " + _authors.Count + " author(s) from " + byKey.Values.Sum(entry => entry.ModCount) + " credit(s)"
                + (editionWork.Count > 0 ? " and " + editionWork.Count + " edition mod(s)" : string.Empty)
                + " in " + (Environment.TickCount - started) + " ms");
            OnPropertyChanged("AuthorsCountText");
            ShowAuthorsInOrder();
        }

        /// <summary>Shows the authors whose name holds the query and counts them.</summary>
        void FilterAuthors()
        {
            var query = AuthorKey(_authorsQuery);
            var matching = 0;
            foreach (var entry in AuthorsShown)
            {
                // The query goes through AuthorKey, so "  MAK " searches for "mak" and matches any
                // key containing it, such as "mod maker". An empty query shows everyone.
                entry.IsShown = query.Length == 0 || entry.Key.IndexOf(query, StringComparison.Ordinal) >= 0;
                if (entry.IsShown)
                    matching++;
            }
            _authorsMatching = matching;
            var view = CollectionViewSource.GetDefaultView(AuthorsShown);
            // The filter delegate is attached to the default view once. Later calls only refresh
            // it so it reads the IsShown values set above.
            if (view.Filter == null)
                view.Filter = item => ((AuthorEntry)item).IsShown;
            view.Refresh();
            OnPropertyChanged("HasNoAuthorMatch");
        }
    }
#endregion
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using LogEntry = Calvomex.ModManager.Services.Logger.LogEntry;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// The log made readable. The same log is split into steps, failures are marked as errors, and the raw
    /// lines stay available for copying into a report.
    /// </summary>
    public class DebugViewModel : ObservableObject
    {
        /// <summary>
        /// Polls the shared log every 500 ms, so new entries appear at most about half a second
        /// after they are written.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        private readonly System.DateTime _startedAt = System.DateTime.Now;
        private readonly List<LogEntry> _all = new List<LogEntry>();
        /// <summary>
        /// Sequence of the newest entry already pulled; only entries above it are taken on the next
        /// pull.
        /// </summary>
        private long _lastSeen;
        /// <summary>
        /// Entries at or below this sequence are hidden by Clear. They stay in _all but are never
        /// shown or counted.
        /// </summary>
        private long _clearedBefore;

        // Searches shorter than this find nothing.
        private const int MinSearch = 2;
        /// <summary>
        /// Cached row indices of matches for _matchesFor. They are positions in Rows, so any change
        /// to Rows drops them.
        /// </summary>
        private List<int> _matches;
        private string _matchesFor;

        public DebugRows Rows { get; } = new DebugRows();
        private string _filter = "all";
        private string _search = string.Empty;
        private int _matchIndex = -1;

        /// <summary>
        /// The row the current match is on, or -1 when there is no match to show.
        /// </summary>
        public int ShownRow { get; private set; } = -1;
        private string _summary = string.Empty;

        /// <summary>
        /// Whether the page scrolls back to the top when the list is rebuilt.
        /// </summary>
        public bool ResetScrollOnRebuild { get; set; } = true;

        public DebugViewModel()
        {
            // Every add, trim, rebuild or clear shifts row positions, so the cached match indices
            // go stale.
            Rows.CollectionChanged += (sender, e) => { _matches = null; };

            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (sender, e) => Pull();
            _timer.Start();
            // First pull right away, so the page does not sit empty until the first tick.
            Pull();
        }

        #region Filtering

        /// <summary>all, download, install, patch or errors.</summary>
        public string Filter
        {
            get { return _filter; }
            set
            {
                // Set returns false when the value is unchanged, so picking the current filter
                // again does not rebuild.
                if (!Set(ref _filter, value)) return;
                OnPropertyChanged("IsAll"); OnPropertyChanged("IsDownload"); OnPropertyChanged("IsInstall");
                OnPropertyChanged("IsPatch"); OnPropertyChanged("IsErrors");
                Rebuild();
            }
        }

        public bool IsAll { get { return _filter == "all"; } }
        public bool IsDownload { get { return _filter == "download"; } }
        public bool IsInstall { get { return _filter == "install"; } }
        public bool IsPatch { get { return _filter == "patch"; } }
        public bool IsErrors { get { return _filter == "errors"; } }

        public RelayCommand ShowAllCommand { get { return new RelayCommand(delegate { Filter = "all"; }); } }
        public RelayCommand ShowDownloadCommand { get { return new RelayCommand(delegate { Filter = "download"; }); } }
        public RelayCommand ShowInstallCommand { get { return new RelayCommand(delegate { Filter = "install"; }); } }
        public RelayCommand ShowPatchCommand { get { return new RelayCommand(delegate { Filter = "patch"; }); } }
        public RelayCommand ShowErrorsCommand { get { return new RelayCommand(delegate { Filter = "errors"; }); } }

        #endregion

        #region Search

        /// <summary>
        /// Finds the shown rows whose raw line contains the text, and counts them so the match label can
        /// tell how far through them you are.
        ///
        /// Below two characters there are thousands of matches and none of them mean anything, so the
        /// search waits until there are two.
        /// </summary>
        public string Search
        {
            get { return _search; }
            set
            {
                // Captured before Set overwrites the field, so the emptied-search check can see
                // the old length.
                var before = _search ?? string.Empty;
                if (!Set(ref _search, value)) return;

                // A search that was in effect and is now emptied tells the page it has ended.
                if (before.Length > MinSearch - 1 && _search.Length == 0) Cleared?.Invoke();

                // The first thing a search wants is the end of the run, because that is where the failure
                // usually is. The count shows the position and Next and Back move it.
                _matchIndex = MatchCount - 1;
                AnnounceMatches();
                RequestJump();
            }
        }

        private List<int> MatchRows()
        {
            // Reused only while the search text is unchanged and Rows has not changed since the
            // list was built.
            if (_matches != null && _matchesFor == _search) return _matches;

            var found = new List<int>();
            // Below MinSearch the empty list is still cached, so MatchCount stays 0 without
            // scanning.
            if (_search.Length >= MinSearch)
                for (int i = 0; i < Rows.Count; i++)
                    if (Rows[i].Raw.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0) found.Add(i);

            _matches = found;
            _matchesFor = _search;
            return found;
        }

        public int MatchCount { get { return MatchRows().Count; } }
        public bool HasMatches { get { return MatchCount > 0; } }
        public bool HasSearch { get { return _search.Length >= MinSearch; } }

        public string MatchLabel
        {
            get
            {
                if (_search.Length < MinSearch) return string.Empty;
                int matches = MatchCount;
                // For example, the third of twelve matches reads "3 / 12".
                return matches == 0 ? Loc("Debug.NoMatches", "no matches") : (_matchIndex + 1) + " / " + matches;
            }
        }

        public RelayCommand NextMatchCommand { get { return new RelayCommand(delegate { Step(1); }); } }
        public RelayCommand PreviousMatchCommand { get { return new RelayCommand(delegate { Step(-1); }); } }

        /// <summary>Wraps both ways, so running off either end starts over from the other.</summary>
        private void Step(int direction)
        {
            int matches = MatchCount;
            if (matches == 0) return;
            // C# % keeps the sign of the left side, so the extra "+ matches" is needed. With 5
            // matches, stepping back from 0 gives (-1 % 5 + 5) % 5 = 4.
            _matchIndex = ((_matchIndex + direction) % matches + matches) % matches;

            AnnounceMatches();
            RequestJump();
        }

        private void AnnounceMatches()
        {
            OnPropertyChanged("MatchCount");
            OnPropertyChanged("HasMatches");
            OnPropertyChanged("HasSearch");
            OnPropertyChanged("MatchLabel");
        }

        /// <summary>The page brings the shown row into view when this fires.</summary>
        public event Action<int> JumpRequested;

        /// <summary>Fires when a search is emptied.</summary>
        public event Action Cleared;

        private void RequestJump()
        {
            var matches = MatchRows();
            // The index can fall outside the list after rows were added or trimmed. Then nothing
            // is shown and no jump is raised.
            if (matches.Count == 0 || _matchIndex < 0 || _matchIndex >= matches.Count)
            {
                ShownRow = -1;
                return;
            }
            ShownRow = matches[_matchIndex];
            JumpRequested?.Invoke(ShownRow);
        }

        #endregion

        #region Masthead

        private int _errorCount;

        /// <summary>
        /// Errors among the entries since the last clear.
        /// </summary>
        public int ErrorCount { get => _errorCount; private set { if (Set(ref _errorCount, value)) OnPropertyChanged("HasErrors"); } }
        public bool HasErrors { get => _errorCount > 0; }
        public string Summary { get => _summary; private set => Set(ref _summary, value); }

        #endregion

        #region Commands

        public RelayCommand ClearCommand { get { return new RelayCommand(delegate { Clear(); }); } }
        public RelayCommand CopyCommand { get { return new RelayCommand(delegate { Copy(); }); } }

        #endregion

        #region Pulling

        private void Pull()
        {
            // Relies on the snapshot being in ascending sequence order, since its last entry
            // becomes _lastSeen.
            var fresh = Logger.Snapshot().Where(e => e.Sequence > _lastSeen).ToArray();
            if (fresh.Length != 0)
            {
                _lastSeen = fresh[fresh.Length - 1].Sequence;
                _all.AddRange(fresh);
                // Only entries passing the current filter become rows, added with one collection
                // notice.
                Rows.AddRange(fresh.Where(Matches).Select(entry => new DebugRow(entry)).ToList());
                Trim();
                // AddRange already dropped the cached matches. This refreshes the count and label,
                // but the current match index is left as it was.
                if (_search.Length > 0)
                    AnnounceMatches();
            }

            // Counted over the whole log, so the number does not move when the trim takes off the top.
            ErrorCount = _all.Count(e => e.Sequence > _clearedBefore && IsError(e));
            UpdateSummary();
        }

        private static bool IsError(LogEntry entry)
        {
            // DebugRow marks the same entries as "error", so the count and the red rows agree.
            return entry.Level == "ERROR"
                || entry.Stage == "FAIL" || entry.Stage == "PATCHFAIL" || entry.Stage == "BINARYFAIL"
                || entry.Text.StartsWith("FAIL ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Filter names are looked up case-insensitively. The errors and all filters are not
        /// buckets and are handled before the lookup.
        /// </summary>
        private static readonly Dictionary<string, string[]> Buckets = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["download"] = new[] { "DOWNLOAD", "CACHE" },
            // PREFLIGHT is checked before anything is changed, PRESERVE keeps your own files from being
            // overwritten and RESTORE puts them back.
            ["install"] = new[] { "BEGIN", "PLAN", "PREFLIGHT", "EXTRACT", "WRITE", "VERIFY", "OK", "FAIL", "CANCELED", "SHARED", "PRESERVE", "RESTORE", "IMPORT", "CLIENT", "WGC" },
            ["patch"] = new[] { "PATCH", "PATCHBASE", "PATCHPLAN", "PATCHDIFF", "PATCHSKIP", "PATCHWARN", "PATCHGATE", "PATCHDELETE", "PATCHFAIL", "BINARY", "BINARYBASE", "BINARYFAIL", "ACTION" }
        };

        private bool Matches(LogEntry entry)
        {
            // Clear drops what is on screen rather than stopping the log, so what has gone by must never
            // come back when the filter changes.
            if (entry.Sequence <= _clearedBefore) return false;

            if (_filter == "errors") return IsError(entry);
            if (_filter == "all") return true;
            // A filter name with no bucket shows no rows.
            return Buckets.TryGetValue(_filter, out var stages) && stages.Contains(entry.Stage, StringComparer.OrdinalIgnoreCase);
        }

        private void Rebuild()
        {
            // Rebuilt from the whole log and cut to the newest MaxRows. For example, 15,200
            // matching entries drop their oldest 200.
            var rows = _all.Where(Matches).Select(entry => new DebugRow(entry)).ToList();
            if (rows.Count > MaxRows) rows.RemoveRange(0, rows.Count - MaxRows);
            Rows.ReplaceAll(rows);
        }

        /// <summary>
        /// The whole log is kept for the filters; the shown rows are capped at this many.
        /// </summary>
        private const int MaxRows = 15000;

        /// <summary>How far past the cap the rows may grow before they are trimmed, so a busy run is not trimmed on every row.</summary>
        private const int TrimBlock = 1000;

        private void Trim()
        {
            // Trims only past 16,000 rows, then back to 15,000. At 16,001 rows the oldest 1,001
            // go.
            if (Rows.Count > MaxRows + TrimBlock) Rows.ReplaceAll(Rows.Skip(Rows.Count - MaxRows).ToList());
        }

        private void UpdateSummary()
        {
            var elapsed = DateTime.Now - _startedAt;
            // For example, 65 minutes reads "1h 05m" and 7 minutes 3 seconds reads "7m 03s".
            string duration = elapsed.TotalHours >= 1
                ? string.Format("{0}h {1:00}m", (int)elapsed.TotalHours, elapsed.Minutes)
                : string.Format("{0}m {1:00}s", (int)elapsed.TotalMinutes, elapsed.Seconds);

            // Counts every entry since the last clear, whatever the filter. So a narrower filter
            // also gives the "showing the last" form.
            int shown = _all.Count(e => e.Sequence > _clearedBefore);
            var parts = new List<string>
            {
                Loc("Debug.SummarySession", "session {0}").Replace("{0}", duration),
                Loc("Debug.SummaryDownloaded", "downloaded {0}").Replace("{0}", Downloader.FormatSize(Downloader.SessionBytes))
            };
            // "Showing" when rows were trimmed, so the count is not read as the size of the whole log.
            parts.Add(Rows.Count < shown
                ? Loc("Debug.SummaryTrimmed", "showing the last {0} of {1} entries").Replace("{0}", Rows.Count.ToString()).Replace("{1}", shown.ToString())
                : Loc("Debug.SummaryEntries", "{0} entries").Replace("{0}", shown.ToString()));
            if (ErrorCount > 0) parts.Add(Loc("Debug.SummaryErrors", "{0} error(s)").Replace("{0}", ErrorCount.ToString()));

            Summary = string.Join("     ", parts);
        }

        private void Clear()
        {
            // Hides everything pulled so far. Entries arriving after this still show, and _all is
            // not emptied.
            _clearedBefore = _lastSeen;
            Rows.Clear();
            ErrorCount = 0;
            UpdateSummary();
        }

        #endregion

        private static string Loc(string key, string fallback)
        {
            // Falls back when there is no application, when the resource is missing or not a
            // string, or when the lookup throws.
            try { return System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback; }
            catch { return fallback; }
        }

        /// <summary>
        /// Every line that is on screen, in the same order, for pasting into a bug report. Raw rather than
        /// the readable rows, so the report keeps the full lines.
        /// </summary>
        private void Copy()
        {
            try
            {
                var builder = new StringBuilder();
                foreach (var row in Rows) builder.AppendLine(row.Raw);
                // With nothing on screen the clipboard is left untouched.
                if (builder.Length == 0) return;
                System.Windows.Clipboard.SetText(builder.ToString());
            }
            catch (Exception ex)
            {
                // A clipboard failure is logged rather than thrown out of the command.
                Logger.Error("Copying the debug log failed", ex);
            }
        }
    }

    /// <summary>
    /// One log entry as a row: its time, its stage and text, the raw line and the kind it is shown as.
    /// </summary>
    public class DebugRow
    {
        public string Time { get; }
        public string Text { get; }
        public string Raw { get; }
        public string Kind { get; }

        public DebugRow(LogEntry entry)
        {
            Time = entry.Time;
            // Stage and text are separated by two spaces. An entry with no stage shows its text
            // alone.
            Text = entry.Stage.Length == 0 ? entry.Text : entry.Stage + "  " + entry.Text;
            Raw = entry.Raw;

            // Checked in this order, so an entry that is both an error and a warning is shown as
            // an error.
            if (entry.Level == "ERROR" || entry.Stage == "FAIL" || entry.Stage == "PATCHFAIL" || entry.Stage == "BINARYFAIL" || entry.Text.StartsWith("FAIL ", StringComparison.Ordinal)) Kind = "error";
            else if (entry.Level == "WARN" || entry.Stage == "PATCHWARN") Kind = "warn";
            else if (entry.Stage == "OK") Kind = "done";
            else if (entry.Level == "STAGE") Kind = "step";
            else Kind = "plain";
        }
    }

    /// <summary>
    /// Rows that can be replaced or extended in bulk with a single collection-changed notice.
    /// </summary>
    public class DebugRows : ObservableCollection<DebugRow>
    {
        public void ReplaceAll(IEnumerable<DebugRow> rows)
        {
            // Items is changed directly so no notice is raised per row. A single Reset follows.
            Items.Clear();
            foreach (var row in rows) Items.Add(row);
            Announce(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void AddRange(IList<DebugRow> rows)
        {
            if (rows == null || rows.Count == 0) return;
            int at = Items.Count;
            foreach (var row in rows) Items.Add(row);
            // A single new row is announced as an Add at its index; a larger batch is announced as one Reset.
            Announce(rows.Count == 1
                ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, rows[0], at)
                : new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void Announce(NotifyCollectionChangedEventArgs change)
        {
            // Items bypasses the notices ObservableCollection would raise itself, so Count and the
            // indexer are announced here.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(change);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Every write to the file happens under Sync. Messages logged before Initialize are queued,
    /// and muting applies per thread.
    /// </summary>
    public static class Logger
    {
        /// <summary>One line of the application log, cut into its parts.</summary>
        public sealed class LogEntry
        {
            /// <summary>1-based counter of all entries written this session, oldest first.</summary>
            public long Sequence;
            /// <summary>When it was written, e.g. "03-09 13:10:19".</summary>
            public string Time = string.Empty;
            /// <summary>INFO, WARN, ERROR, STAGE, SESSION, or CONT (a continuation line of the one before).</summary>
            public string Level = string.Empty;
            /// <summary>For STAGE entries, the stage name.</summary>
            public string Stage = string.Empty;
            /// <summary>The message itself.</summary>
            public string Text = string.Empty;
            /// <summary>The line exactly as it is in the file.</summary>
            public string Raw = string.Empty;
        }

        /// <summary>
        /// Size limit in bytes (4 MiB). Append compares it with _written, which counts UTF-8 bytes.
        /// </summary>
        private const long MaxBytes = 4 * 1024 * 1024;
        private const int MaxDays = 2;
        /// <summary>
        /// Counted in characters, not bytes: at most the last 524,288 characters are looked at when
        /// trimming.
        /// </summary>
        private const int KeepChars = 512 * 1024;
        /// <summary>
        /// Marks a session header. KeepRecentEnd searches for it to find where a session begins.
        /// </summary>
        private const string SessionRule = "========================================================";
        /// <summary>
        /// Now() writes with this format and the trimming and age checks parse it back, so all of
        /// them must keep using this one constant. The line-length check also relies on it being 19
        /// characters long.
        /// </summary>
        private const string TimeFormat = "dd.MM.yyyy HH:mm:ss";
        private static readonly object Sync = new object();
        // Messages that arrive before Initialize() runs - an early exception must reach the log file too.
        private static readonly List<ICollection<string>> Pending = new List<ICollection<string>>();
        /// <summary>
        /// Counts records, not lines. Once 200 are queued, further early records are dropped.
        /// </summary>
        private const int MaxPending = 200;

        // Recent entries kept in memory, for the Log page - without re-reading the file every time it is opened.
        private const int MaxRecent = 15000;
        private static readonly List<LogEntry> Recent = new List<LogEntry>();
        /// <summary>
        /// Only changed inside Append, which always runs under Sync.
        /// </summary>
        private static long _sequence;

        private static string _logPath;

        /// <summary>The recent entries, oldest first - at most the last 15000.</summary>
        public static LogEntry[] Snapshot()
        {
            lock (Sync) return Recent.ToArray();
        }

        // Keeps a written line in memory for the Log page, cut into time, level, stage and text.
        private static void Remember(string line)
        {
            // If parsing throws below, the entry is still kept, with the whole line as its text.
            var entry = new LogEntry { Raw = line, Sequence = ++_sequence, Text = line };
            try
            {
                int close = line.IndexOf(']');
                if (line.StartsWith("[") && close > 0)
                {
                    // The stamp's "dd.MM" part is kept as "dd-MM", and the year is dropped.
                    string stamp = line.Substring(1, close - 1).Trim();
                    int cut = stamp.LastIndexOf(' ');
                    if (cut > 0)
                    {
                        string date = stamp.Substring(0, cut);
                        if (date.Length >= 5)
                            date = date.Substring(0, 5).Replace('.', '-');
                        entry.Time = date + " " + stamp.Substring(cut + 1);
                    }
                    else entry.Time = stamp;

                    string body = line.Substring(close + 1).TrimStart();
                    // Format puts two spaces after the level, so the first double space ends it.
                    // "INFO " trims to "INFO".
                    int split = body.IndexOf("  ", StringComparison.Ordinal);
                    if (split > 0)
                    {
                        entry.Level = body.Substring(0, split).Trim();
                        entry.Text = body.Substring(split).Trim();
                    }
                    else entry.Text = body;

                    if (entry.Level == "STAGE")
                    {
                        // Stage() writes the stage name, then two spaces, then the detail.
                        int itemEnd = entry.Text.IndexOf("  ", StringComparison.Ordinal);
                        if (itemEnd > 0)
                        {
                            entry.Stage = entry.Text.Substring(0, itemEnd).Trim();
                            entry.Text = entry.Text.Substring(itemEnd).Trim();
                        }
                    }
                }
                else
                {
                    // Block() writes a title and then indented lines without a timestamp - those are continuations.
                    entry.Level = "CONT";
                    entry.Text = line.Trim();
                }
            }
            catch { }

            // The oldest entries are dropped so that at most MaxRecent remain.
            Recent.Add(entry);
            if (Recent.Count > MaxRecent)
                Recent.RemoveRange(0, Recent.Count - MaxRecent);
        }

        /// <summary>The application's own location - recorded for the record.</summary>
        private static string AppLocation()
        {
            try
            {
                // GetEntryAssembly can be null when the app is started from unmanaged code.
                return Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location;
            }
            catch (Exception)
            {
                return "(unknown)";
            }
        }

        public static string LogPath => _logPath;

        public static bool IsStarted => _logPath != null;

        /// <summary>The rotated log file's path.</summary>
        public static string PreviousLogPath => _logPath == null ? null : System.IO.Path.ChangeExtension(_logPath, ".1.log");

        /// <summary>Trims the old log when needed, writes the session header and starts it all.</summary>
        public static void Initialize(string dataDirectory)
        {
            try
            {
                string primary = System.IO.Path.Combine(dataDirectory, "Calvomex.WoTModManager.log");
                // When the data folder takes no writes, the log drops to the per-user folder and everything still works.
                _logPath = WritableLogPath(primary);
                // Cleared here, so a second Initialize does not carry repeat state or byte counts
                // over.
                _lastKey = null;
                _repeats = 0;
                _written = 0;
                try
                {
                    // Seeded from the existing file, so the 4 MiB limit also counts earlier
                    // sessions.
                    if (System.IO.File.Exists(_logPath))
                        _written = new System.IO.FileInfo(_logPath).Length;
                }
                catch { }
                // The rotation check runs before the header is written, so the new session's
                // header lands in the trimmed file.
                if (_written >= MaxBytes || TooOld())
                    lock (Sync) Rotate();

                Block(null, new[]
                {
                    string.Empty,
                    SessionRule,
                    "[" + Now() + "] SESSION Calvomex's WoT Mod Manager " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
                    "Started from: " + AppLocation(),
                    SessionRule,
                });
                // Runs after the header, so early records follow it even though their timestamps
                // are older.
                FlushPending();
                if (!string.Equals(_logPath, primary, StringComparison.OrdinalIgnoreCase))
                    Info("The data folder takes no writes, so this log is kept in the per-user folder: " + _logPath + " (data folder " + dataDirectory + ")");
            }
            catch
            {
                // With no path, later messages are queued again, up to MaxPending.
                _logPath = null;
            }
        }

        /// <summary>The primary log location when the app can write there, otherwise the per-user folder.</summary>
        private static string WritableLogPath(string primary)
        {
            if (CanAppend(primary))
                return primary;

            string fallback = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calvomex", "WoTModManager", System.IO.Path.GetFileName(primary));
            // When neither location takes writes, the primary path is kept, and later failed
            // writes are swallowed in WriteRecord.
            return CanAppend(fallback) ? fallback : primary;
        }

        /// <summary>Whether a file can be written at the path, probed by opening it for appending.</summary>
        private static bool CanAppend(string path)
        {
            try
            {
                // GetDirectoryName is null for a root path. CreateDirectory then throws on the
                // empty string, and the probe reports false.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path) ?? string.Empty);
                // FileMode.Append creates the file when it is missing, so the probe leaves an
                // empty log behind. FileShare.ReadWrite lets the probe succeed while a viewer has
                // the file open.
                using (new System.IO.FileStream(path, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                    return true;
            }
            catch { return false; }
        }

        /// <summary>Writes everything that was logged before the log file could be set up, such as an early exception.</summary>
        private static void FlushPending()
        {
            ICollection<string>[] queued;
            lock (Sync)
            {
                if (Pending.Count == 0)
                    return;
                // The queue is copied and cleared under the lock, so each record is written only
                // once.
                queued = Pending.ToArray();
                Pending.Clear();
            }

            foreach (var lines in queued)
                WriteRecord(null, lines);
        }

        public static void Info(string message) => Write("INFO ", message);

        // Set while this thread's log output is muted.
        [ThreadStatic]
        private static int _muted;

        /// <summary>Runs the block while this thread writes nothing to the log; nests, so a called method that mutes too is fine.</summary>
        public static IDisposable Mute()
        {
            // The returned scope must be disposed on the same thread, because Dispose decrements
            // this thread's counter.
            _muted++;
            return new MuteScope();
        }

        private sealed class MuteScope : IDisposable
        {
            private bool _ended;

            public void Dispose()
            {
                // A second Dispose does nothing, so the count cannot go below the number of open
                // scopes.
                if (_ended) return;
                _ended = true;
                _muted--;
            }
        }

        public static void Warn(string message) => Write("WARN ", message);

        // Milestones of what the app is doing, with the stage name in capitals ahead of the detail.
        public static void Stage(string stage, string detail) => Write("STAGE", (stage ?? "?").ToUpperInvariant() + "  " + detail);

        /// <summary>Writes a block of lines as one record - behind an INFO title and indented, or as they are when there is no title.</summary>
        public static void Block(string title, IEnumerable<string> lines)
        {
            var block = new List<string>();
            if (title != null) block.Add(Format("INFO ", title));
            if (lines != null)
            {
                try
                {
                    // Lines are enumerated here, so an enumerator that throws still leaves the
                    // lines read so far plus a note.
                    foreach (string line in lines)
                        block.Add(title == null ? Safe(line) : "    " + Safe(line));
                }
                catch (Exception exception)
                {
                    block.Add("    (block could not be built: " + exception.GetType().Name + ")");
                }
            }
            WriteRecord(null, block);
        }

        /// <summary>Writes a warning with the exception's text, line by line, and its network error codes.</summary>
        public static void Warn(string message, Exception exception)
        {
            var lines = new List<string> { Format("WARN ", message) };
            if (exception != null)
            {
                try
                {
                    foreach (string line in exception.ToString().Replace("\r\n", "\n").Split('\n'))
                        lines.Add("    " + Safe(line));
                }
                catch
                {
                    lines.Add("    (exception could not be formatted)");
                }

                var codes = InvariantCodes(exception);
                if (codes != null)
                    lines.Add("    " + codes);
            }

            // The key leaves out the stack trace, so the same warning from the same exception type
            // and message counts as a repeat.
            WriteRecord("WARN|" + message + "|" + exception?.GetType().FullName + "|" + exception?.Message, lines);
        }

        /// <summary>The WebExceptionStatus and SocketError of the exception and its inner exceptions - the message alone does not tell why a connection failed.</summary>
        private static string InvariantCodes(Exception exception)
        {
            var codes = new List<string>();
            // Follows InnerException only; the other inner exceptions of an AggregateException are
            // not visited.
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (e is System.Net.WebException web)
                    codes.Add("WebExceptionStatus=" + web.Status);
                if (e is System.Net.Sockets.SocketException socket)
                    codes.Add("SocketError=" + socket.SocketErrorCode);
            }
            return codes.Count > 0 ? string.Join(", ", codes) : null;
        }

        public static void Error(string message, Exception exception = null)
        {
            var lines = new List<string> { Format("ERROR", message) };

            if (exception != null)
            {
                try
                {
                    foreach (string line in exception.ToString().Replace("\r\n", "\n").Split('\n'))
                        lines.Add("    " + Safe(line));
                }
                catch
                {
                    lines.Add("    (exception could not be formatted)");
                }

                var codes = InvariantCodes(exception);
                if (codes != null)
                    lines.Add("    " + codes);
            }

            WriteRecord("ERROR|" + message + "|" + exception?.GetType().FullName + "|" + exception?.Message, lines);
        }

        // Key of the previous message and how many times in a row it has been repeated - so a message logged in a loop doesn't fill the disk. Guarded by Sync.
        private static string _lastKey;
        private static long _repeats;

        // "[dd.MM.yyyy HH:mm:ss] LEVEL  message" - with a two-space gap between the level and the message.

        private static void Write(string level, string message) => WriteRecord(level + "|" + message, new[] { Format(level, message) });

        private static string Format(string level, string message)
            => "[" + Now() + "] " + level + "  " + Safe(message);

        private static void WriteRecord(string key, ICollection<string> lines)
        {
            // Muted messages are dropped entirely, not queued.
            if (_muted > 0)
                return;

            if (_logPath == null)
            {
                lock (Sync)
                    if (Pending.Count < MaxPending)
                        Pending.Add(lines);
                return;
            }

            try
            {
                lock (Sync)
                {
                    // A null key never counts as a repeat, even when the previous key was null
                    // too.
                    if (key != null && key == _lastKey)
                    {
                        // At 10 repeats, 100, then every thousand - loudly enough that a loop is seen, quietly enough that the file stays small.
                        _repeats++;
                        // The repeat count covers copies after the first. Notices go out at 10,
                        // 100, 1000, 2000, and so on.
                        if (_repeats == 10 || _repeats == 100 || _repeats % 1000 == 0)
                            Append("[" + Now() + "] WARN   (last message repeated " + _repeats + " times, still repeating)");
                        return;
                    }

                    // A summary such as "repeated 12 more times" comes before the next different
                    // message.
                    FlushRepeats();
                    _lastKey = key;
                    foreach (string line in lines)
                        Append(line);
                }
            }
            catch
            {
                // Logging must never crash the app.
            }
        }

        private static void FlushRepeats()
        {
            if (_repeats <= 0)
                return;
            long count = _repeats;
            _repeats = 0;
            Append("[" + Now() + "] INFO   (last message repeated " + count + " more times)");
        }

        private static long _written;

        /// <summary>
        /// Must be called under Sync. _written grows by the UTF-8 byte count of the line plus its
        /// newline.
        /// </summary>
        private static void Append(string line)
        {
            // Checked before the write, so the file can go past MaxBytes by one line before it is
            // trimmed.
            if (_written >= MaxBytes)
                Rotate();   // rotate before the write, so the new line lands in the trimmed file.

            string entry = line + Environment.NewLine;
            System.IO.File.AppendAllText(_logPath, entry, Encoding.UTF8);
            // Runs only after the write succeeded, so a failed write leaves neither the memory
            // view nor _written changed.
            Remember(line);
            _written += Encoding.UTF8.GetByteCount(entry);
        }

        /// <summary>Cuts the log down to its recent end and deletes the rotated file. Called under the lock.</summary>
        private static void Rotate()
        {
            long kept = 0;
            try
            {
                if (_logPath != null && System.IO.File.Exists(_logPath))
                    kept = KeepRecentEnd(_logPath);

                string previous = PreviousLogPath;
                if (previous != null && System.IO.File.Exists(previous))
                    System.IO.File.Delete(previous);
            }
            catch { }
            finally
            {
                // _written ends as the trimmed file's length, or 0 when trimming threw.
                _written = kept;
            }
        }

        /// <summary>Keeps the log from the first session header of the last day within its last KeepChars characters; without one, and when the newest line is from the last day, keeps the last KeepChars characters from a line start. Returns the new file length.</summary>
        private static long KeepRecentEnd(string path)
        {
            string text = System.IO.File.ReadAllText(path, Encoding.UTF8);
            DateTime now = DateTime.Now;
            // One day here, while TooOld uses MaxDays, which is two days.
            DateTime cutoff = now - TimeSpan.FromDays(1);
            // With 600,000 characters, floor is 600,000 - 524,288 = 75,712, and nothing before it
            // is kept.
            int floor = Math.Max(0, text.Length - KeepChars);

            int cut = -1;
            for (int found = text.IndexOf(SessionRule, floor, StringComparison.Ordinal); found >= 0; found = text.IndexOf(SessionRule, found + SessionRule.Length, StringComparison.Ordinal))
            {
                // The header's empty first line comes before the rule, so cutting at the rule
                // drops only that empty line.
                DateTime? when = TimestampOfLineAfter(text, found);
                if (when.HasValue && when.Value >= cutoff)
                {
                    cut = found;
                    break;
                }
            }

            if (cut < 0)
            {
                // The newest line that starts with a timestamp.
                int start = text.LastIndexOf("\n[", StringComparison.Ordinal);
                var when = start >= 0 ? TimestampOfLineAfter(text, start) : null;
                if (when.HasValue && when.Value >= cutoff)
                {
                    // Start the kept part at the first whole line after the floor.
                    int lineEnd = text.IndexOf('\n', floor);
                    cut = floor == 0 ? 0 : lineEnd < 0 ? -1 : lineEnd + 1;
                }
            }

            // When nothing qualifies, the file is emptied.
            string keep = cut < 0 ? string.Empty : text.Substring(cut);
            System.IO.File.WriteAllText(path, keep, Encoding.UTF8);
            // Returns the length on disk in bytes, to match what _written counts.
            return new System.IO.FileInfo(path).Length;
        }

        /// <summary>The timestamp at the start of the line after the newline at an index - null when the line has none.</summary>
        private static DateTime? TimestampOfLineAfter(string text, int index)
        {
            int newline = text.IndexOf('\n', index);
            if (newline < 0 || newline + 2 >= text.Length || text[newline + 1] != '[')
                return null;
            int close = text.IndexOf(']', newline + 1);
            // The bracket must close exactly after the 19 characters of TimeFormat, or the line is
            // not taken as timestamped.
            if (close < 0 || close - newline - 2 != TimeFormat.Length)
                return null;
            return DateTime.TryParseExact(text.Substring(newline + 2, TimeFormat.Length),
                TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when) ? when : (DateTime?)null;
        }

        /// <summary>Whether the file's first entry is older than MaxDays.</summary>
        private static bool TooOld()
        {
            try
            {
                if (_logPath == null || !System.IO.File.Exists(_logPath))
                    return false;

                DateTime? first = FirstTimestamp(_logPath);
                return first != null && DateTime.Now - first.Value > TimeSpan.FromDays(MaxDays);
            }
            catch { return false; }
        }

        /// <summary>The first timestamp that opens one of the file's first eight lines.</summary>
        private static DateTime? FirstTimestamp(string path)
        {
            try
            {
                using (var reader = new System.IO.StreamReader(path))
                    for (int tried = 0; tried < 8; tried++)
                    {
                        string line = reader.ReadLine();
                        if (line == null) return null;
                        int close = line.IndexOf(']');
                        // The session header starts with an empty line and the rule, so its
                        // timestamped line is only the third line.
                        if (line.Length >= 2 && line[0] == '[' && close >= 2 &&
                            DateTime.TryParseExact(line.Substring(1, close - 1), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime first))
                            return first;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The ':' in a custom format is the culture's time separator, so the invariant culture
        /// keeps the text parsable with TimeFormat.
        /// </summary>
        private static string Now() => DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);

        /// <summary>Line breaks in a message would break one-line-per-event parsing later on, so they are shown as a separator; tabs become spaces and other control characters '?'.</summary>
        private static string Safe(string message)
        {
            if (string.IsNullOrEmpty(message))
                return string.Empty;

            var text = new StringBuilder(message.Length);
            foreach (char character in message)
            {
                // Each of '\r' and '\n' becomes its own separator, so "a\r\nb" turns into "a |  |
                // b".
                if (character == '\r' || character == '\n')
                    text.Append(" | ");
                else if (character == '\t')
                    text.Append("    ");
                else if (char.IsControl(character))
                    text.Append('?');
                else
                    text.Append(character);
            }
            return text.ToString();
        }
    }
}

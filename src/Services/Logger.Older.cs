using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// The application's own log file, capped in size and age, with the most recent entries
    /// also kept in memory for the in-app viewer.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// One log line kept in memory for the in-app viewer. Parsed once, at write time, so
        /// the viewer's search, level filter and tint never re-split or re-match a line.
        /// </summary>
        public sealed class LogEntry
        {
            public long Sequence;
            public string Time = string.Empty;
            public string Level = string.Empty;
            public string Stage = string.Empty;
            public string Text = string.Empty;
            public string Raw = string.Empty;
        }

        private static readonly object Sync = new object();
        /// <summary>
        /// Batches logged before Initialize sets the path. Each is a finished record, timestamped
        /// when it was logged rather than when it reaches the file.
        /// </summary>
        private static readonly List<ICollection<string>> Pending = new List<ICollection<string>>();
        /// <summary>
        /// Holds the newest MaxRecent entries, oldest first. Sync guards this list, Pending, the
        /// sequence and every file write.
        /// </summary>
        private static readonly List<LogEntry> Recent = new List<LogEntry>();

        /// <summary>Most batches held before the log is opened.</summary>
        private const int MaxPending = 200;

        /// <summary>Most entries kept in memory for the viewer.</summary>
        private const int MaxRecent = 15000;

        private static long _sequence;

        /// <summary>Copy of the ring buffer (never the tail of the file).</summary>
        public static LogEntry[] Snapshot()
        {
            // ToArray copies the list, not the entries. Callers can iterate while writing goes on,
            // but each LogEntry is still shared with the buffer.
            lock (Sync)
                return Recent.ToArray();
        }

        /// <summary>
        /// Runs only inside Sync, through Append, so the counter and list need no lock of their
        /// own. If parsing fails, the entry is still kept with the fields filled so far, and Text
        /// starts as the whole line.
        /// </summary>
        private static void Remember(string line)
        {
            // Sequence keeps rising after old entries are trimmed, so a later snapshot can be told
            // apart by it.
            var entry = new LogEntry { Raw = line, Sequence = ++_sequence, Text = line };
            try
            {
                var bracketEnd = line.IndexOf(']');
                if (line.StartsWith("[", StringComparison.Ordinal) && bracketEnd > 0)
                {
                    var stamp = line.Substring(1, bracketEnd - 1).Trim();
                    var split = stamp.LastIndexOf(' ');
                    if (split > 0)
                    {
                        var date = stamp.Substring(0, split);
                        // Keeps only day and month, so "dd.MM.yyyy HH:mm:ss" becomes "dd-MM
                        // HH:mm:ss".
                        if (date.Length >= 5)
                            date = date.Substring(0, 5).Replace('.', '-');
                        entry.Time = date + " " + stamp.Substring(split + 1);
                    }
                    else
                    {
                        entry.Time = stamp;
                    }

                    var rest = line.Substring(bracketEnd + 1).TrimStart();
                    // Format pads the level to five characters and adds two spaces. "INFO " plus "
                    // " puts the first double space right after "INFO", and Level trims to "INFO".
                    // A line without a double space, such as the SESSION header, keeps an empty
                    // Level.
                    var gap = rest.IndexOf("  ", StringComparison.Ordinal);
                    if (gap > 0)
                    {
                        entry.Level = rest.Substring(0, gap).Trim();
                        entry.Text = rest.Substring(gap).Trim();
                    }
                    else
                    {
                        entry.Text = rest;
                    }

                    // Stage() writes "STAGE  NAME  detail", so a second double-space split takes
                    // the stage name off the text.
                    if (entry.Level == "STAGE")
                    {
                        var stageGap = entry.Text.IndexOf("  ", StringComparison.Ordinal);
                        if (stageGap > 0)
                        {
                            entry.Stage = entry.Text.Substring(0, stageGap).Trim();
                            entry.Text = entry.Text.Substring(stageGap).Trim();
                        }
                    }
                }
                else
                {
                    // Lines without a leading bracket are mostly the indented exception lines,
                    // untitled block lines and separator rules.
                    entry.Level = "CONT";
                    entry.Text = line.Trim();
                }
            }
            catch
            {
            }

            Recent.Add(entry);
            // Trims from the front, so the newest MaxRecent entries stay.
            if (Recent.Count > MaxRecent)
                Recent.RemoveRange(0, Recent.Count - MaxRecent);
        }

        /// <summary>
        /// 4 MiB is 4,194,304 bytes, counted as UTF-8 including line breaks.
        /// </summary>
        private const long MaxBytes = 4L * 1024 * 1024;
        private const int MaxDays = 2;

        /// <summary>Format of every timestamp in the log; also parsed back when checking the log's age.</summary>
        private const string TimeFormat = "dd.MM.yyyy HH:mm:ss";

        private static string _logPath;
        private static long _written;

        // A message identical to the last one is counted rather than written again.
        private static string _lastKey;
        private static long _repeats;

        /// <summary>The file in the application's own data folder, or null if it could not be opened.</summary>
        public static string LogPath
        {
            get { return _logPath; }
        }

        /// <summary>
        /// An older copy of the log; removed whenever the log is rolled.
        /// </summary>
        public static string PreviousLogPath
        {
            // With the log's own name this gives "Calvomex.WoTModManager.1.log" in the same folder.
            get { return _logPath == null ? null : Path.ChangeExtension(_logPath, ".1.log"); }
        }

        /// <summary>
        /// Opens the log, rolling it first if it is past <see cref="MaxBytes"/> or its first
        /// entry is older than <see cref="MaxDays"/> days.
        /// </summary>
        public static void Initialize(string dataDirectory)
        {
            // Any failure leaves _logPath null. Later records then queue in Pending, up to
            // MaxPending batches, instead of throwing.
            try
            {
                _logPath = Path.Combine(dataDirectory, "Calvomex.WoTModManager.log");
                // Reset so a repeat is never folded across a fresh Initialize.
                _lastKey = null;
                _repeats = 0;
                _written = 0;
                // Seeded from the existing file so the size cap also counts earlier sessions. If
                // the length can't be read, counting starts at 0.
                try { if (File.Exists(_logPath)) _written = new FileInfo(_logPath).Length; }
                catch { }

                // The age test reads the file's first timestamp. A log appended to over many
                // sessions rolls once its oldest entry is more than MaxDays old.
                if (_written >= MaxBytes || TooOld())
                {
                    lock (Sync)
                        Rotate();
                }

                // The header goes out before the pending batches. Records logged before Initialize
                // therefore follow it while carrying their earlier timestamps.
                Block(null, new[]
                {
                    string.Empty,
                    "========================================================",
                    "[" + Now() + "] SESSION Calvomex's WoT Mod Manager " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
                    "========================================================",
                });

                FlushPending();
            }
            catch
            {
                // A log that cannot be written must never take the program down with it.
                _logPath = null;
            }
        }

        /// <summary>
        /// Puts down any early pending batches to the file. Safe to call more than once.
        /// </summary>
        private static void FlushPending()
        {
            ICollection<string>[] batches;
            lock (Sync)
            {
                if (Pending.Count == 0)
                    return;
                // Taken out under the lock and written outside it, because WriteRecord takes Sync
                // for each batch. The null key means early records are never folded into each
                // other. Batches beyond MaxPending were never kept.
                batches = Pending.ToArray();
                Pending.Clear();
            }

            foreach (var batch in batches)
                WriteRecord(null, batch);
        }

        /// <summary>
        /// Records an informational message.
        /// </summary>
        public static void Info(string message)
        {
            Write("INFO ", message);
        }

        /// <summary>
        /// Records something that went wrong and was dealt with.
        /// </summary>
        public static void Warn(string message)
        {
            Write("WARN ", message);
        }

        /// <summary>A stage of a long operation, so a log reads as what it did rather than what it checked.</summary>
        public static void Stage(string stage, string detail)
        {
            // The uppercased name followed by two spaces is what Remember splits on. A null stage
            // shows as "?".
            Write("STAGE", (stage ?? "?").ToUpperInvariant() + "  " + detail);
        }

        public static void Warn(string message, Exception exception)
        {
            var formatted = new List<string> { Format("WARN ", message) };
            if (exception != null)
            {
                try
                {
                    foreach (var line in exception.ToString().Replace("\r\n", "\n").Split('\n'))
                        formatted.Add("    " + Safe(line));
                }
                catch
                {
                    formatted.Add("    (exception could not be formatted)");
                }

                var codes = InvariantCodes(exception);
                if (codes != null)
                    formatted.Add("    " + codes);
            }

            // The key includes the exception type and message. The same warning with a different
            // cause is written in full rather than counted.
            WriteRecord("WARN|" + message + "|" + exception?.GetType().FullName + "|" + exception?.Message, formatted);
        }

        /// <summary>The machine-readable status codes of the web and socket exceptions in the chain.</summary>
        private static string InvariantCodes(Exception exception)
        {
            // Enum names, unlike Message, don't depend on the system language, so they read the
            // same in every log. Only the InnerException chain is followed.
            var codes = new List<string>();
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is WebException web)
                    codes.Add("WebExceptionStatus=" + web.Status);
                if (current is System.Net.Sockets.SocketException socket)
                    codes.Add("SocketError=" + socket.SocketErrorCode);
            }

            return codes.Count > 0 ? string.Join(", ", codes) : null;
        }

        /// <summary>
        /// Records an exception with enough detail to explain it a week later, when the
        /// screen it happened on is long gone.
        /// </summary>
        public static void Error(string message, Exception exception = null)
        {
            var formatted = new List<string> { Format("ERROR", message) };

            if (exception != null)
            {
                // ToString() walks the whole inner chain, which is what makes this useful, and
                // is also the one part a hostile value can throw inside — so a botched
                // rendering has to degrade to a note rather than take the rest of the record with it.
                try
                {
                    foreach (var line in exception.ToString().Replace("\r\n", "\n").Split('\n'))
                        formatted.Add("    " + Safe(line));
                }
                catch
                {
                    formatted.Add("    (exception could not be formatted)");
                }

                var codes = InvariantCodes(exception);
                if (codes != null)
                    formatted.Add("    " + codes);
            }

            // A null exception gives the key "ERROR|message||", which repeats only for another
            // such call with the same message.
            WriteRecord("ERROR|" + message + "|" + exception?.GetType().FullName+ "|" + exception?.Message, formatted);
        }

        /// <summary>
        /// A useful block: a title and then any number of already-composed lines, kept together.
        /// </summary>
        public static void Block(string title, IEnumerable<string> lines)
        {
            var composed = new List<string>();
            if (title != null)
                composed.Add(Format("INFO ", title));
            if (lines != null)
            {
                try
                {
                    // If a lazy sequence throws partway, the lines already gathered are kept and
                    // the note follows them. Untitled lines get no timestamp.
                    foreach (var line in lines)
                        composed.Add(title == null ? Safe(line) : "    " + Safe(line));
                }
                catch (Exception exception)
                {
                    composed.Add("    (block could not be built: " + exception.GetType().Name + ")");
                }
            }

            // No key: a block is never collapsed as a repeat.
            WriteRecord(null, composed);
        }

        private static void Write(string level, string message)
        {
            WriteRecord(level + "|" + message, new[] { Format(level, message) });
        }

        private static string Format(string level, string message)
        {
            return "[" + Now() + "] " + level + "  " + Safe(message);
        }

        /// <param name="key">A repeat of the last written key is counted rather than written again.</param>
        private static void WriteRecord(string key, ICollection<string> lines)
        {
            if (_logPath == null)
            {
                // Not opened yet: kept, up to a cap, until Initialize writes them out.
                lock (Sync)
                {
                    if (Pending.Count < MaxPending)
                        Pending.Add(lines);
                }
                return;
            }

            try
            {
                lock (Sync)
                {
                    // A null key never matches. Storing it as _lastKey means the next keyed record
                    // is always written.
                    if (key != null && key == _lastKey)
                    {
                        _repeats++;
                        // Interim notes come at 10, 100 and every 1000th repeat, and the full
                        // count is written when a different record arrives. For example, 25
                        // repeats give one note at 10, then "repeated 25 more times".
                        if (_repeats == 10 || _repeats == 100 || _repeats % 1000 == 0)
                            Append("[" + Now() + "] WARN   (last message repeated " + _repeats + " times, still repeating)");
                    }
                    else
                    {
                        FlushRepeats();
                        _lastKey = key;
                        foreach (var line in lines)
                            Append(line);
                    }
                }
            }
            catch
            {
                // An unwritable log must never be the reason an operation fails, and it must
                // never throw from inside another one's catch block and mask it.
            }
        }

        private static void FlushRepeats()
        {
            if (_repeats <= 0)
                return;

            var total = _repeats;
            _repeats = 0;
            // Three spaces after INFO, or WARN above, reproduce Format's five-wide level plus its
            // two-space gap, so Remember reads the level correctly.
            Append("[" + Now() + "] INFO   (last message repeated " + total + " more times)");
        }

        private static void Append(string line)
        {
            // Rolling is checked before each line, so no line is split. The file can pass MaxBytes
            // by at most one line.
            if (_written >= MaxBytes)
                Rotate();

            var text = line + Environment.NewLine;
            File.AppendAllText(_logPath, text, Encoding.UTF8);
            // Runs only after the write returned, so the viewer never shows a line that failed to
            // reach the file.
            Remember(line);
            _written += Encoding.UTF8.GetByteCount(text);
        }

        /// <summary>
        /// Deletes the log and any older copy of it, so writing starts over from an empty file.
        /// </summary>
        private static void Rotate()
        {
            try
            {
                if (_logPath != null && File.Exists(_logPath))
                    File.Delete(_logPath);
                var previous = PreviousLogPath;
                if (previous != null && File.Exists(previous))
                    File.Delete(previous);
            }
            catch
            {
            }
            finally
            {
                // Zeroed even when a delete failed, so the next attempt comes only after another
                // MaxBytes of writing, not on every line.
                _written = 0;
            }
        }

        /// <summary>Parses the first timestamp in the file, which is how old the oldest kept record is.</summary>
        private static bool TooOld()
        {
            try
            {
                if (_logPath == null || !File.Exists(_logPath))
                    return false;

                var oldest = FirstTimestamp(_logPath);
                // Both sides use local time, as Now writes it. A file with no readable timestamp
                // is never too old.
                return oldest.HasValue && DateTime.Now - oldest.Value > TimeSpan.FromDays(MaxDays);
            }
            catch
            {
                return false;
            }
        }

        private static DateTime? FirstTimestamp(string path)
        {
            try
            {
                using (var reader = new StreamReader(path))
                {
                    // A freshly started file opens with an empty line and a rule before the
                    // timestamped SESSION line, so the search reaches a few lines in.
                    for (var i = 0; i < 8; i++)
                    {
                        var line = reader.ReadLine();
                        if (line == null)
                            return null;

                        var close = line.IndexOf(']');
                        // close >= 2 leaves at least one character between the brackets. The exact
                        // parse accepts only TimeFormat.
                        if (line.Length >= 2 && line[0] == '[' && close >= 2
                            && DateTime.TryParseExact(line.Substring(1, close - 1), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp))
                        {
                            return stamp;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static string Now()
        {
            // The invariant culture keeps the time separators matching TimeFormat whatever the
            // system locale, so FirstTimestamp can parse the value back.
            return DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Flattens a message to one line. An exception needs several, so that goes through
        /// this only a line at a time.
        /// </summary>
        private static string Safe(string message)
        {
            if (string.IsNullOrEmpty(message))
                return string.Empty;

            var builder = new StringBuilder(message.Length);
            foreach (var character in message)
            {
                // CR and LF each become their own separator, so "a\r\nb" turns into "a |  | b".
                // This keeps one record to one file line, which Remember's parsing relies on.
                if (character == '\r' || character == '\n')
                    builder.Append(" | ");
                else if (character == '\t')
                    builder.Append("    ");
                else if (char.IsControl(character))
                    builder.Append('?');
                else
                    builder.Append(character);
            }

            return builder.ToString();
        }
    }
}

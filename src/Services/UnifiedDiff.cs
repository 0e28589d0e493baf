using System;
using System.Collections.Generic;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Applies unified diffs to text files. Each hunk is located by its own context in the file as it
    /// is now rather than trusted to its line number, so a patch still applies when the file has
    /// moved a little.
    /// </summary>
    internal static class UnifiedDiff
    {
        // How many leading and trailing context lines may be given up when a hunk's full context
        // cannot be found. Only lines the hunk keeps unchanged are ever given up.
        private const int MaxFuzz = 2;

        /// <summary>
        /// Before holds the hunk's context and removed lines in patch order, After its context and
        /// added lines. OldStart is taken from the header as written.
        /// </summary>
        internal sealed class Hunk
        {
            public int OldStart;
            public int OldCount;
            public int NewCount;
            public List<string> Before = new List<string>();
            public List<string> After = new List<string>();

            /// <summary>
            /// Once both sides hold as many lines as the header counts, the hunk is finished. Any
            /// further lines up to the next "@@" are ignored, so trailing text is not read as
            /// context.
            /// </summary>
            public bool Complete
            {
                get { return Before.Count >= OldCount && After.Count >= NewCount; }
            }
        }

        internal sealed class PatchException : Exception
        {
            public PatchException(string message) : base(message) { }
        }

        /// <summary>
        /// Lines before the first "@@" are skipped. A patch with no hunk header at all throws
        /// PatchException.
        /// </summary>
        internal static List<Hunk> Parse(string patchText)
        {
            var hunks = new List<Hunk>();
            Hunk current = null;

            // "\r\n" has to be replaced before the lone '\r'. In the other order each CRLF would
            // become two breaks, and every extra empty line would be read as context.
            string[] lines = patchText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string line in lines)
            {
                if (line.StartsWith("@@", StringComparison.Ordinal))
                {
                    current = ParseHeader(line);
                    hunks.Add(current);
                    continue;
                }

                if (current == null || current.Complete)
                    continue;

                // "---" and "+++" on a side that already holds all its lines belong to the file header,
                // which means nothing to a single-file patch. Otherwise they are removed or added lines.
                if ((line.StartsWith("---", StringComparison.Ordinal) && current.Before.Count >= current.OldCount)
                    || (line.StartsWith("+++", StringComparison.Ordinal) && current.After.Count >= current.NewCount))
                    continue;

                // A patch handed over by hand may have lost an empty context line's leading space.
                // An empty line is context either way.
                if (line.Length == 0)
                {
                    current.Before.Add(string.Empty);
                    current.After.Add(string.Empty);
                    continue;
                }

                // The line is at least one character long here, because empty lines were handled
                // above.
                string text = line.Substring(1);
                switch (line[0])
                {
                    case ' ':  current.Before.Add(text); current.After.Add(text); break;
                    case '-':  current.Before.Add(text); break;
                    case '+':  current.After.Add(text); break;
                    // The "\ No newline at end of file" marker and lines with any other first
                    // character go into neither side.
                    case '\\': break;
                    default:   break;
                }
            }

            if (hunks.Count == 0)
                throw new PatchException("the patch contains no hunks");
            return hunks;
        }

        private static Hunk ParseHeader(string header)
        {
            // The first '-' and the first '+' in the header are taken, and the old range comes
            // first. In "@@ -21,4 +21,5 @@" that gives (21,4) and (21,5).
            Tuple<int, int> oldRange = Range(header, '-');
            Tuple<int, int> newRange = Range(header, '+');
            return new Hunk { OldStart = oldRange.Item1, OldCount = oldRange.Item2, NewCount = newRange.Item2 };
        }

        // A count-less range is counted as one line; "@@ -21,4 ..." and "@@ -21 +21,5 @@" both appear.
        private static Tuple<int, int> Range(string header, char sign)
        {
            int at = header.IndexOf(sign);
            if (at < 0)
                throw new PatchException("malformed hunk header: " + header);
            int i = at + 1;
            while (i < header.Length && (char.IsDigit(header[i]) || header[i] == ','))
                i++;
            // A sign with no digits after it leaves an empty first part, which fails to parse and
            // throws.
            string[] parts = header.Substring(at + 1, i - at - 1).Split(',');
            int start;
            int count = 1;
            if (!int.TryParse(parts[0], out start) || (parts.Length > 1 && !int.TryParse(parts[1], out count)))
                throw new PatchException("malformed hunk header: " + header);
            return Tuple.Create(start, count);
        }

        /// <summary>
        /// Applies a unified diff to <paramref name="text"/>, locating each hunk by its own context
        /// within the file rather than by its line number. A hunk whose context is found nowhere is
        /// skipped rather than forced, while the hunks that fit are applied.
        /// </summary>
        internal static string Apply(string text, string patchText, out int hunksApplied, out int hunksSkipped)
        {
            // The file's own line ending is kept for the result.
            string newline = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 ? "\r\n" : "\n";
            // Splitting a text that ends in a newline leaves one empty last element. It is removed
            // here and the newline is restored when the lines are joined again.
            var lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
            bool endedWithNewline = lines.Count > 0 && lines[lines.Count - 1].Length == 0;
            if (endedWithNewline)
                lines.RemoveAt(lines.Count - 1);

            List<Hunk> hunks = Parse(patchText);
            // Running drift between where hunks claim to be and where lines now stand. Later hunks
            // search from the corrected position.
            int offset = 0;
            hunksApplied = 0;
            hunksSkipped = 0;
            int alreadyInFile = 0;

            foreach (Hunk hunk in hunks)
            {
                int expected = hunk.OldStart + offset;
                // With lines to remove, OldStart is 1-based, so "-21,4" expects index 20. With a
                // count of zero it names the line after which to insert, which is already the
                // insert index: "-5,0" gives index 5.
                if (hunk.OldCount > 0)
                    expected--;   // a range starting at zero points before the first line

                int dropHead;
                int dropTail;
                int at = Locate(lines, hunk, expected, out dropHead, out dropTail);
                if (at < 0)
                {
                    // An unmatched hunk is either already in the file or built for another version.
                    // Only hunks already present may let the patch be reported as applied.
                    if (AlreadyApplied(lines, hunk))
                        alreadyInFile++;
                    hunksSkipped++;
                    continue;
                }

                // Context given up by fuzz was never matched, so it is neither removed nor
                // reinserted. Example: Before 7, After 9, dropHead 1, dropTail 2 removes 4 lines
                // and inserts After[1..7], 6 lines.
                int removed = hunk.Before.Count - dropHead - dropTail;
                int added = hunk.After.Count - dropHead - dropTail;
                lines.RemoveRange(at, removed);
                lines.InsertRange(at, hunk.After.GetRange(dropHead, added));
                // Drift found plus net growth. Expected 20, dropHead 1, found at 24: drift 3.
                // Removing 4 and adding 6 adds 2. Offset grows by 5.
                offset += (at - (expected + dropHead)) + (added - removed);
                hunksApplied++;
            }

            // Hunks found already present still count in hunksSkipped. They only stand in for the
            // applied count when nothing was applied.
            if (hunksApplied == 0 && alreadyInFile == 0)
                throw new PatchException("not one of the " + hunks.Count + " hunks matches the file - the patch does not belong to this game version");
            if (hunksApplied == 0)
                hunksApplied = alreadyInFile;

            string result = string.Join(newline, lines.ToArray());
            if (endedWithNewline)
                result += newline;
            return result;
        }

        // A hunk counts as already applied when its whole new content appears somewhere in the file.
        private static bool AlreadyApplied(List<string> lines, Hunk hunk)
        {
            List<string> after = hunk.After;
            // A hunk with no new content, a pure deletion, never counts as already applied.
            if (after.Count == 0 || after.Count > lines.Count)
                return false;
            for (int i = 0; i + after.Count <= lines.Count; i++)
            {
                bool same = true;
                for (int j = 0; j < after.Count; j++)
                {
                    if (!string.Equals(lines[i + j], after[j], StringComparison.Ordinal)) { same = false; break; }
                }
                if (same)
                    return true;
            }
            return false;
        }

        // Counts the unchanged context lines at the start and at the end of a hunk.
        private static void ContextEdges(Hunk hunk, out int lead, out int tail)
        {
            // Lead and tail never overlap, because tail stops at paired - lead. For Before
            // [a,b,X,c] and After [a,b,Y,Z,c] this gives lead 2 and tail 1.
            int paired = Math.Min(hunk.Before.Count, hunk.After.Count);
            lead = 0;
            while (lead < paired && string.Equals(hunk.Before[lead], hunk.After[lead], StringComparison.Ordinal))
                lead++;
            tail = 0;
            while (tail < paired - lead && string.Equals(
                hunk.Before[hunk.Before.Count - 1 - tail], hunk.After[hunk.After.Count - 1 - tail], StringComparison.Ordinal))
                tail++;
        }

        // Exact context is tried first; only when it is found nowhere are leading and trailing context
        // lines given up, a little more on each round, up to MaxFuzz lines on either side.
        private static int Locate(List<string> lines, Hunk hunk, int expected, out int dropHead, out int dropTail)
        {
            int lead;
            int tail;
            ContextEdges(hunk, out lead, out tail);

            // Only pairs whose larger value equals slack are tried in each round, so no pair is
            // tried twice. Head is bounded by lead and cut by tail, so changed lines are never
            // given up. With lead 3, tail 1 and slack 2 the pairs are (2,0) and (2,1).
            for (int slack = 0; slack <= MaxFuzz; slack++)
            {
                int boundLead = Math.Min(slack, lead);
                int boundTail = Math.Min(slack, tail);
                for (int head = 0; head <= boundLead; head++)
                {
                    for (int cut = 0; cut <= boundTail; cut++)
                    {
                        if (Math.Max(head, cut) != slack)
                            continue;
                        // Length cannot go negative, since head + cut never exceeds the context
                        // lines. A non-empty hunk reduced to nothing is skipped. An empty Before
                        // is kept and matches at the expected position at once.
                        int length = hunk.Before.Count - head - cut;
                        if (hunk.Before.Count > 0 && length <= 0)
                            continue;
                        List<string> core = hunk.Before.GetRange(head, length);
                        // The core starts head lines after the hunk's first line.
                        int at = Locate(lines, core, expected + head);
                        if (at >= 0)
                        {
                            dropHead = head;
                            dropTail = cut;
                            return at;
                        }
                    }
                }
            }
            dropHead = 0;
            dropTail = 0;
            return -1;
        }

        // The block is tried first at the position the hunk claims, then ever farther away from it,
        // the nearer side first, so a duplicate elsewhere in the file is not picked over the intended
        // place.
        private static int Locate(List<string> lines, List<string> block, int expected)
        {
            if (Matches(lines, block, expected))
                return expected;

            // The radius reaches every start position on both sides. At equal distance the earlier
            // position is tried first: expected 10 tries 10, 9, 11, 8, 12 and so on.
            for (int radius = Math.Max(expected, lines.Count - expected) + 1, distance = 1; distance <= radius; distance++)
            {
                if (Matches(lines, block, expected - distance))
                    return expected - distance;
                if (Matches(lines, block, expected + distance))
                    return expected + distance;
            }
            return -1;
        }

        private static bool Matches(List<string> lines, List<string> block, int at)
        {
            // Out-of-range starts are simply non-matches, so the widening search can step past
            // either end. An empty block matches anywhere from 0 to lines.Count.
            if (at < 0 || at + block.Count > lines.Count)
                return false;
            for (int i = 0; i < block.Count; i++)
            {
                if (!string.Equals(lines[at + i], block[i], StringComparison.Ordinal))
                    return false;
            }
            return true;
        }
    }
}

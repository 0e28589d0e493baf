/*
 * Collects recent storage and hardware faults from the Windows System event log as report lines.
 * Collect walks the entries from newest to oldest and keeps errors and warnings whose source
 * starts with one of the listed prefixes. It stops at the 30-day cutoff, after 20000 scanned
 * entries, or after 200 reported ones. When the walk ends it puts a summary header in front and
 * appends a count line. Under Wine it returns a single explanatory line, and any failure becomes a
 * line rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// Recent storage/hardware faults from the Windows System event log, for report.txt.
    /// A checksum or read error behind a corrupt archive shows up nowhere else in the report.
    /// Read-only, last 30 days, capped output.
    /// </summary>
    public static class HardwareEvents
    {
        /// <summary>
        /// MaxReported also caps the length of each flattened message in FirstLine.
        /// </summary>
        const int DaysBack = 30, MaxScanned = 20000, MaxReported = 200;

        /// <summary>
        /// Lowercase prefixes, matched with StartsWith against the lowercased source.
        /// "Microsoft-Windows-WHEA-Logger" matches its entry, and "disk" matches any source that
        /// begins with it.
        /// </summary>
        static readonly string[] Sources =
        {
            "disk", "ntfs", "volmgr", "volsnap", "storahci", "stornvme", "iastor",
            "whea-logger", "microsoft-windows-whea-logger", "bugcheck",
            "nvlddmkm", "amdkmdag", "atikmdag", "igfx", "display",
        };

        public static List<string> Collect()
        {
            var lines = new List<string>();
            if (EnvironmentInfo.IsWine) { lines.Add("Not available under Wine (no Windows event log)."); return lines; }

            EventLog log = null;
            try
            {
                log = new EventLog("System");
                // The count is read once; the indices below count down from it.
                int total = log.Entries.Count;
                DateTime cutoff = DateTime.Now.AddDays(-DaysBack);
                int scanned = 0, reported = 0;
                // Starts at now, so an empty log gives a header of "now .. now".
                DateTime oldest = DateTime.Now;

                // Newest entries are what matter; walk backwards and stop at the age cutoff.
                for (int i = total - 1; i >= 0 && scanned < MaxScanned && reported < MaxReported; i--)
                {
                    EventLogEntry entry;
                    // An entry that cannot be read is skipped and is not counted as scanned.
                    try { entry = log.Entries[i]; }
                    catch { continue; }
                    scanned++;
                    // oldest is updated before the cutoff test, so the header's range includes the
                    // first entry past the cutoff.
                    oldest = entry.TimeGenerated;
                    // Stopping here relies on entries being in time order; nothing older is looked
                    // at.
                    if (entry.TimeGenerated < cutoff) break;

                    if (entry.EntryType != EventLogEntryType.Error && entry.EntryType != EventLogEntryType.Warning) continue;
                    string source = (entry.Source ?? string.Empty).ToLowerInvariant();
                    bool known = false;
                    foreach (string s in Sources) if (source.StartsWith(s, StringComparison.Ordinal)) { known = true; break; }
                    if (!known) continue;

                    reported++;
                    // The low 16 bits of InstanceId are the event ID as Event Viewer shows it; the
                    // high bits carry qualifiers.
                    lines.Add(entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                              + "  " + entry.EntryType + "  " + entry.Source + "  id=" + (entry.InstanceId & 0xFFFF)
                              + "  " + FirstLine(entry.Message));
                }

                // The header is inserted only after the loop, because it needs the final scanned
                // count and the oldest time reached.
                lines.Insert(0, "System event log: " + total + " entries total. Scanned the " + scanned
                                + " newest, covering " + oldest.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " .. now" + (scanned >= MaxScanned ? " (stopped at the scan limit)" : "") + ".");
                // For example, 1 gives "1 entry found." and 200 gives "200 entries found (report
                // limit reached, there may be more)."
                lines.Add(reported == 0
                    ? "No storage or hardware faults in that window - the machine looks healthy."
                    : reported + " entr" + (reported == 1 ? "y" : "ies") + " found" + (reported >= MaxReported ? " (report limit reached, there may be more)" : "") + ".");
            }
            catch (Exception ex)
            {
                lines.Add("Could not read the System event log: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                try { if (log != null) log.Dispose(); } catch { }
            }
            return lines;
        }

        static string FirstLine(string message)
        {
            if (string.IsNullOrEmpty(message)) return "(no message)";
            // Joins every line of the message into one. Repeated spaces are then collapsed, and
            // the text is cut to 200 characters plus "...".
            string text = message.Replace("\r", " ").Replace("\n", " ").Trim();
            while (text.Contains("  ")) text = text.Replace("  ", " ");
            return text.Length > MaxReported ? text.Substring(0, MaxReported) + "..." : text;
        }
    }
}

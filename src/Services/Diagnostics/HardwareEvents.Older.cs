using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calvomex.ModManager.Services.Diagnostics;

/// <summary>
/// Recent storage and hardware faults from the System event log. A crash log alone cannot tell
/// a bad patch from a failing disk the installer happened to be writing to.
/// </summary>
public static class HardwareEvents
{
	// Sources that point at storage or the machine itself rather than at an application
	private static readonly string[] Sources =
	{
		"disk", "ntfs", "volmgr", "volsnap", "storahci", "stornvme", "iastor",
		"whea-logger", "microsoft-windows-whea-logger", "bugcheck", "nvlddmkm", "amdkmdag", "atikmdag", "igfx", "display"
	};

	private const int DaysBack = 30;
	private const int MaxScanned = 20000;
	private const int MaxReported = 200;

	public static List<string> Collect()
	{
		var lines = new List<string>();
		if (EnvironmentInfo.IsWine)
		{
			lines.Add("Not available under Wine (no Windows event log).");
			return lines;
		}

		System.Diagnostics.EventLog log = null;
		try
		{
			log = new System.Diagnostics.EventLog("System");
			// Read once: entries written during the scan are not examined.
			var total = log.Entries.Count;

			var since = DateTime.Now.AddDays(-DaysBack);
			var scanned = 0;
			var hits = 0;
			// Starts at now, so when nothing is read the coverage line reports "now .. now".
			var oldest = DateTime.Now;

			// Read one entry at a time so an unreadable entry is skipped. Stops as soon as it is
			// past the window, since Entries is in chronological order.
			for (var i = total - 1; i >= 0 && scanned < MaxScanned && hits < MaxReported; i--)
			{
				System.Diagnostics.EventLogEntry entry;
				try
				{
					entry = log.Entries[i];
				}
				catch
				{
					continue;
				}

				// Unreadable entries are skipped without counting towards MaxScanned.
				scanned++;
				// Set before the window check, so the coverage span includes the first entry found
				// outside the window.
				oldest = entry.TimeGenerated;
				if (entry.TimeGenerated < since)
				{
					break;
				}

				if (entry.EntryType != System.Diagnostics.EventLogEntryType.Error
					&& entry.EntryType != System.Diagnostics.EventLogEntryType.Warning)
				{
					continue;
				}

				// Matched lowercase by prefix, so any source starting with "disk" or "igfx"
				// counts.
				var source = (entry.Source ?? "").ToLowerInvariant();
				if (!Sources.Any(known => source.StartsWith(known, StringComparison.Ordinal)))
				{
					continue;
				}

				hits++;
				// The low 16 bits of InstanceId are kept, e.g. 0x40000007 is shown as id=7.
				lines.Add(
					entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "  " +
					entry.EntryType + "  " + entry.Source + "  id=" + (entry.InstanceId & 0xFFFF) + "  " +
					FirstLine(entry.Message));
			}

			// State what was examined and how far back it reaches
			var coverage = "System event log: " + total + " entries total. " +
				"Scanned the " + scanned + " newest, covering " +
				oldest.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " .. now" +
				(scanned >= MaxScanned ? " (stopped at the scan limit)" : "") + ".";
			// Inserted last because scanned and oldest are known only after the loop.
			lines.Insert(0, coverage);
			lines.Add(hits == 0
				? "No storage or hardware faults in that window - the machine looks healthy."
				: hits + " entr" + (hits == 1 ? "y" : "ies") + " found" +
					(hits >= MaxReported ? " (report limit reached, there may be more)" : "") + ".");
		}
		catch (Exception failure)
		{
			lines.Add("Could not read the System event log: " + failure.GetType().Name + ": " + failure.Message);
		}
		finally
		{
			try
			{
				log?.Dispose();
			}
			catch
			{
			}
		}

		return lines;
	}

	private static string FirstLine(string message)
	{
		if (string.IsNullOrEmpty(message))
		{
			return "(no message)";
		}

		var text = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
		// Repeated because one pass only halves a run: four spaces become two, then one.
		while (text.Contains("  "))
		{
			text = text.Replace("  ", " ");
		}

		// MaxReported doubles as a character cap: longer messages are cut to 200 characters plus
		// "...".
		return text.Length > MaxReported ? text.Substring(0, MaxReported) + "..." : text;
	}
}

/*
 * Reports the state of the game's text library in each numeric folder under the client's bin
 * directory. Inspect walks those folders and uses GameLibraryIdentity to inspect gettext_x64r.dll,
 * the kept gettext_x64r_orig.dll and any other gettext*.dll in bin64. Verdict judges each pair by
 * the kind of file found, and Inspect replaces that judgement with a neutral text for folders the
 * game does not load. ActiveBinBroken runs the same Verdict on the active folder only, and Log and
 * ReportLines render Inspect's results for the log and for report.txt. Nothing is inspected unless
 * Brand.VersionIsBinFolder is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// What is behind the game's text library: the Wargaming gettext_x64r.dll, or LocalizationLoader in the
    /// same place with the original kept as gettext_x64r_orig.dll (see GameLibraryIdentity). Reports go both
    /// as a log section and as rows in report.txt, one line per fact.
    ///
    /// The report has to show whether the loader eats its own chain - a saved "original" that is the loader
    /// or a localization build.
    /// </summary>
    internal static class GettextState
    {
        internal const string LibraryName = "gettext_x64r.dll";
        internal const string KeptName = "gettext_x64r_orig.dll";
        internal const string LoaderLogName = "gettext_proxy.log";

        /// <summary>
        /// One record per bin folder. For folders other than the active one, Verdict and Broken are
        /// overwritten after Verdict has run.
        /// </summary>
        internal sealed class BinState
        {
            public string Bin { get; set; }
            public string Bin64 { get; set; }
            public bool Active { get; set; }
            public GameLibraryIdentity.LibraryInfo Library { get; set; }
            public GameLibraryIdentity.LibraryInfo Kept { get; set; }
            /// <summary>
            /// gettext DLLs in bin64 other than the library and its kept original.
            /// </summary>
            public List<GameLibraryIdentity.LibraryInfo> Others { get; } = new List<GameLibraryIdentity.LibraryInfo>();
            public string Verdict { get; set; }
            public bool Broken { get; set; }
        }

        /// <summary>Every language folder that carries a bin64 directory, newest folder (by number) first.</summary>
        internal static List<BinState> Inspect(string clientPath, string activeBin)
        {
            var result = new List<BinState>();
            // An empty list is also what ReportLines reports as "no bin folder".
            if (!Brand.VersionIsBinFolder || string.IsNullOrEmpty(clientPath)) return result;
            string binRoot = Path.Combine(clientPath, "bin");
            if (!Directory.Exists(binRoot)) return result;

            // Only all-digit names are kept, sorted by numeric value, so "1000" comes before "999"
            // where string order would reverse them. A name too long for a long parses as 0 and
            // sorts last.
            foreach (string bin in Directory.GetDirectories(binRoot).Select(Path.GetFileName)
                .Where(name => name.All(char.IsDigit)).OrderByDescending(name => { long v; return long.TryParse(name, out v) ? v : 0L; }).ToList())
            {
                string bin64 = Path.Combine(binRoot, bin, "bin64");
                bool active = bin.Equals(activeBin, StringComparison.OrdinalIgnoreCase);
                // The active folder is kept even without a bin64 folder, so the report still shows
                // it.
                if (!Directory.Exists(bin64) && !active) continue;

                var state = new BinState
                {
                    Bin = bin, Bin64 = bin64, Active = active,
                    Library = GameLibraryIdentity.Inspect(Path.Combine(bin64, LibraryName), KeptName),
                    Kept = GameLibraryIdentity.Inspect(Path.Combine(bin64, KeptName), KeptName)
                };
                // This guard matters for an active folder with no bin64, where GetFiles would
                // throw. The other DLLs are sorted by path for stable output.
                if (Directory.Exists(bin64))
                    foreach (string path in Directory.GetFiles(bin64, "gettext*.dll").Where(path =>
                        !Path.GetFileName(path).Equals(LibraryName, StringComparison.OrdinalIgnoreCase) &&
                        !Path.GetFileName(path).Equals(KeptName, StringComparison.OrdinalIgnoreCase)).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                        state.Others.Add(GameLibraryIdentity.Inspect(path, KeptName));

                // The verdict is computed for every folder and then overridden below for the
                // inactive ones.
                state.Verdict = Verdict(state.Library, state.Kept, out bool broken);
                state.Broken = broken;
                // The loader log of a folder that is not loaded says "not injected", which reads like a fault.
                if (!active)
                {
                    state.Broken = false;
                    // An inactive folder reads, for example, "not loaded by the game -
                    // gettext_x64r.dll <kind>, gettext_x64r_orig.dll <kind>". It is never counted
                    // as broken.
                    state.Verdict = state.Library.Exists || state.Kept.Exists
                        ? "not loaded by the game - gettext_x64r.dll " + state.Library.KindText + ", gettext_x64r_orig.dll " + state.Kept.KindText
                        : "no library - a folder left from an older build, the game does not load it";
                }
                result.Add(state);
            }
            return result;
        }

        /// <summary>Verdict for the active bin only, and whether it is broken - for the window and the pre-launch gate.</summary>
        internal static string ActiveBinBroken(string clientPath, string activeBin)
            => ActiveBinBroken(clientPath, activeBin, out _);

        /// <summary>Like the two-argument form, but tells the caller the problem names another wrapper's files, so the gate can offer removing them.</summary>
        internal static string ActiveBinBroken(string clientPath, string activeBin, out bool foreign)
        {
            foreign = false;
            // "?" counts as an unknown active bin. A null return means either nothing to judge or
            // not broken.
            if (!Brand.VersionIsBinFolder || string.IsNullOrEmpty(clientPath) || string.IsNullOrEmpty(activeBin) || activeBin == "?") return null;
            string bin64 = Path.Combine(clientPath, "bin", activeBin, "bin64");
            if (!Directory.Exists(bin64)) return null;
            var library = GameLibraryIdentity.Inspect(Path.Combine(bin64, LibraryName), KeptName);
            var kept = GameLibraryIdentity.Inspect(Path.Combine(bin64, KeptName), KeptName);
            string verdict = Verdict(library, kept, out bool broken);
            // foreign is only set for a broken state in which either file is identified by
            // GameLibraryIdentity.IsForeign.
            foreign = broken && (GameLibraryIdentity.IsForeign(library) || GameLibraryIdentity.IsForeign(kept));
            return broken ? verdict : null;
        }

        /// <summary>
        /// Verdict from the bytes in hand, not from file names.
        /// </summary>
        internal static string Verdict(GameLibraryIdentity.LibraryInfo library, GameLibraryIdentity.LibraryInfo kept, out bool broken)
        {
            // broken starts true. Only the vanilla case and a loader with a real original clear
            // it, so a missing library, an unknown kind or any other combination stays broken.
            broken = true;
            switch (library.Kind)
            {
                case GameLibraryIdentity.LibraryKind.Missing:
                    return kept.IsOriginal
                        ? "BROKEN - gettext_x64r.dll is missing, the game will not start; the original sits aside as gettext_x64r_orig.dll"
                        : "BROKEN - gettext_x64r.dll is missing, the game will not start (gettext_x64r_orig.dll: " + kept.KindText + ")";
                case GameLibraryIdentity.LibraryKind.WargamingOriginal:
                    broken = false;
                    // Vanilla is never broken: the game starts, only text mods are not read,
                    // whatever sits in the kept slot.
                    if (!kept.Exists) return "vanilla - the game's own library, no loader, so text mods are not read";
                    return kept.IsOriginal
                        ? "vanilla - the game's own library, no loader, a spare original sits aside as gettext_x64r_orig.dll"
                        : "vanilla - the game's own library, no loader; gettext_x64r_orig.dll beside it is " + kept.KindText;
                case GameLibraryIdentity.LibraryKind.LocalizationLoader:
                    // The only working loader setup: the loader in front of a kept file identified
                    // as the original.
                    if (kept.IsOriginal)
                    {
                        broken = false;
                        return "OK - LocalizationLoader active in front of the Wargaming original";
                    }
                    if (!kept.Exists) return "BROKEN - LocalizationLoader without the original, every text shows as an IDS_ key";
                    // A kept file that is itself the loader.
                    if (kept.Kind == GameLibraryIdentity.LibraryKind.LocalizationLoader)
                        return "BROKEN - gettext_x64r_orig.dll is a copy of the loader, it refuses to load itself and every text shows as an IDS_ key";
                    return "BROKEN - LocalizationLoader in front of " + kept.KindText + ", not the Wargaming library";
                default:
                    return "UNKNOWN - gettext_x64r.dll is " + library.KindText + ", neither the Wargaming library nor LocalizationLoader";
            }
        }

        /// <summary>One INFO log block per bin - the state of the game's text library is the first thing support asks about.</summary>
        internal static void Log(string clientPath, string activeBin, string moment)
        {
            try
            {
                // An exception from Inspect (for example a directory read failing) ends the loop
                // and becomes one warning. Lines already logged stay, and Log itself does not
                // throw.
                foreach (var state in Inspect(clientPath, activeBin))
                {
                    // Inactive folders get one line; the active folder also gets one line per
                    // inspected file.
                    if (!state.Active)
                    {
                        Logger.Stage("GETTEXT", moment + ": bin " + state.Bin + " (not active): " + state.Verdict);
                        continue;
                    }
                    Logger.Stage("GETTEXT", moment + ": bin " + state.Bin + " (active): " + state.Verdict);
                    Logger.Stage("GETTEXT", "  gettext_x64r.dll: " + state.Library.Describe());
                    Logger.Stage("GETTEXT", "  gettext_x64r_orig.dll: " + state.Kept.Describe());
                    foreach (var other in state.Others) Logger.Stage("GETTEXT", "  " + Path.GetFileName(other.Path) + ": " + other.Describe());
                }
            }
            catch (Exception ex) { Logger.Warn("Could not read the state of the game's text library in " + clientPath, ex); }
        }

        /// <summary>report.txt lines, one fact per line.</summary>
        internal static List<string> ReportLines(string clientPath, string activeBin, IEnumerable<string> preservedRecords)
        {
            var lines = new List<string>
            {
                "The game's text library (gettext_x64r.dll) in every bin of this client.",
                "Judged by content and digital signature, not by file name.",
                "Active bin: " + (string.IsNullOrEmpty(activeBin) ? "(unknown)" : activeBin),
                string.Empty
            };
            // ReportLines has no try block, so an exception from Inspect reaches its caller.
            var states = Inspect(clientPath, activeBin);
            if (states.Count == 0) lines.Add("No bin folder with a bin64 folder was found.");
            foreach (var state in states)
            {
                lines.Add("bin " + state.Bin + (state.Active ? " (active)" : string.Empty));
                lines.Add("  verdict: " + state.Verdict);
                AddFile(lines, LibraryName, state.Library);
                AddFile(lines, KeptName, state.Kept);
                foreach (var other in state.Others) AddFile(lines, Path.GetFileName(other.Path), other);
                string loader = Path.Combine(state.Bin64, LoaderLogName);
                // The loader log is described by size and UTC write time. The line names its copy
                // after the bin, e.g. bin 1234 gives client_logs/gettext_proxy_1234.log.
                lines.Add("  gettext_proxy.log: " + (File.Exists(loader)
                    ? new FileInfo(loader).Length + " B, written " + new FileInfo(loader).LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC (in this report as client_logs/gettext_proxy_" + state.Bin + ".log)"
                    : "not there - the loader has never run in this bin"));
                lines.Add(string.Empty);
            }
            lines.Add("What the manager recorded as moved aside (manifest):");
            // A null record list is treated as empty and reported as "nothing".
            var preserved = (preservedRecords ?? Enumerable.Empty<string>()).ToList();
            if (preserved.Count == 0) lines.Add("  nothing");
            foreach (string record in preserved) lines.Add("  " + record);
            return lines;
        }

        static void AddFile(List<string> lines, string name, GameLibraryIdentity.LibraryInfo info)
        {
            lines.Add("  " + name + ": " + info.KindText);
            // A missing or unreadable file gets only its kind line. The signature line appears
            // only for images, with " by <signer>" only when a signer is known.
            if (!info.Exists || info.Kind == GameLibraryIdentity.LibraryKind.Unreadable) return;
            lines.Add("    size      " + info.Length + " B");
            lines.Add("    written   " + info.LastWriteUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
            lines.Add("    sha256    " + info.Sha256);
            if (info.IsImage) lines.Add("    signature " + info.Signature + (string.IsNullOrEmpty(info.Signer) ? string.Empty : " by " + info.Signer));
            if (!string.IsNullOrEmpty(info.Detail)) lines.Add("    detail    " + info.Detail);
        }
    }
}

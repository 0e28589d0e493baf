/*
 * Works out, for each numbered bin folder of a game client, which gettext library the game will
 * load and what sits parked beside it, and turns that into a one-line verdict. Inspect walks the
 * bin folders from the highest number down and has GameLibraryIdentity classify the loaded file,
 * the parked file and any other gettext DLL. Verdict is the one decision table, and Inspect and
 * ActiveBinBroken both use it. Log and ReportLines only format what Inspect returns. Nothing is
 * cached, so every call reads the disk again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Calvomex.ModManager.Services.Diagnostics
{
    // Which gettext_x64r.dll a game bin loads, judged by content and signature rather than by
    // file name.
    internal static class GettextState
    {
        /// <summary>
        /// The name the game loads; it and KeptName are the two names left out of Others.
        /// </summary>
        internal const string LibraryName = "gettext_x64r.dll";

        // Where the Wargaming library is parked while a loader stands in its place.
        internal const string KeptName = "gettext_x64r_orig.dll";

        /// <summary>
        /// Sits in a bin64 folder; ReportLines only reports whether it exists, its size and when it
        /// was written.
        /// </summary>
        internal const string LoaderLogName = "gettext_proxy.log";

        /// <summary>
        /// Result for one bin folder. Verdict and Broken first come from Verdict, and Inspect
        /// replaces them when the folder is not the active one.
        /// </summary>
        internal sealed class BinState
        {
            public string Bin { get; set; }
            /// <summary>
            /// Full path of the bin64 subfolder, filled in even when that folder does not exist,
            /// which can only happen for the active bin.
            /// </summary>
            public string Bin64 { get; set; }
            public bool Active { get; set; }

            // What the game loads when it starts.
            public GameLibraryIdentity.LibraryInfo Library { get; set; }

            // What is parked aside.
            public GameLibraryIdentity.LibraryInfo Kept { get; set; }

            public string Verdict { get; set; }

            /// <summary>
            /// True only for the active bin, and only when Verdict says so.
            /// </summary>
            public bool Broken { get; set; }

            // gettext files in the bin under neither of the two names this program knows.
            public List<GameLibraryIdentity.LibraryInfo> Others { get; } = new List<GameLibraryIdentity.LibraryInfo>();
        }

        // The state of every bin folder of a client, with the current one marked.
        internal static List<BinState> Inspect(string clientPath, string activeBin)
        {
            List<BinState> states = new List<BinState>();
            // An empty list rather than null, so Log and ReportLines can loop over the result
            // without a check.
            if (!Brand.VersionIsBinFolder || string.IsNullOrEmpty(clientPath))
            {
                return states;
            }

            string binRoot = Path.Combine(clientPath, "bin");
            if (!Directory.Exists(binRoot))
            {
                return states;
            }

            // Only all-digit folder names count. They are ordered by numeric value, so "1000"
            // comes before "999", where string order would put it after; a name too long for a
            // long falls back to 0 and sorts last.
            foreach (string binFolderName in Directory.GetDirectories(binRoot)
                .Select(Path.GetFileName)
                .Where(delegate(string name) { return name.All(char.IsDigit); })
                .OrderByDescending(delegate(string name)
                {
                    long number;
                    return long.TryParse(name, out number) ? number : 0L;
                })
                .ToList())
            {
                string bin64 = Path.Combine(binRoot, binFolderName, "bin64");
                bool active = binFolderName.Equals(activeBin, StringComparison.OrdinalIgnoreCase);
                // A folder without bin64 is dropped unless it is the active one, so the active bin
                // always shows up in the report.
                if (!Directory.Exists(bin64) && !active)
                {
                    continue;
                }

                BinState state = new BinState
                {
                    Bin = binFolderName,
                    Bin64 = bin64,
                    Active = active,
                    Library = GameLibraryIdentity.Inspect(Path.Combine(bin64, LibraryName), KeptName),
                    Kept = GameLibraryIdentity.Inspect(Path.Combine(bin64, KeptName), KeptName)
                };
                // Directory.GetFiles throws on a missing folder, and the active bin may lack
                // bin64.
                if (Directory.Exists(bin64))
                {
                    // The pattern also matches the two known names, so the filter leaves them out.
                    // The ignore-case sort keeps the order of the remaining files stable from run
                    // to run.
                    foreach (string extra in Directory.GetFiles(bin64, "gettext*.dll")
                        .Where(delegate(string path)
                        {
                            return !Path.GetFileName(path).Equals(LibraryName, StringComparison.OrdinalIgnoreCase)
                                && !Path.GetFileName(path).Equals(KeptName, StringComparison.OrdinalIgnoreCase);
                        })
                        .OrderBy(delegate(string path) { return path; }, StringComparer.OrdinalIgnoreCase))
                    {
                        state.Others.Add(GameLibraryIdentity.Inspect(extra, KeptName));
                    }
                }

                bool broken;
                // The verdict is computed as if the bin were active and then overwritten below for
                // the others.
                state.Verdict = Verdict(state.Library, state.Kept, out broken);
                state.Broken = broken;
                if (!active)
                {
                    // This folder is not loaded by the client at all, so whatever sits in it is
                    // not a fault.
                    state.Broken = false;
                    // For example: "not loaded by the game - gettext_x64r.dll <kind>,
                    // gettext_x64r_orig.dll <kind>".
                    state.Verdict = state.Library.Exists || state.Kept.Exists
                        ? "not loaded by the game - " + LibraryName + " " + state.Library.KindText + ", " + KeptName + " " + state.Kept.KindText
                        : "no library - a folder left from an older build, the game does not load it";
                }
                states.Add(state);
            }

            return states;
        }

        // The game bin's state as one line, or null when it is sound.
        internal static string ActiveBinBroken(string clientPath, string activeBin)
        {
            // Same check, with the foreign flag thrown away.
            bool foreign;
            return ActiveBinBroken(clientPath, activeBin, out foreign);
        }

        internal static string ActiveBinBroken(string clientPath, string activeBin, out bool foreign)
        {
            foreign = false;
            // A "?" active bin is treated as unknown, so nothing is reported rather than guessing
            // a folder.
            if (!Brand.VersionIsBinFolder || string.IsNullOrEmpty(clientPath) || string.IsNullOrEmpty(activeBin) || activeBin == "?")
            {
                return null;
            }

            string bin64 = Path.Combine(clientPath, "bin", activeBin, "bin64");
            if (!Directory.Exists(bin64))
            {
                return null;
            }

            GameLibraryIdentity.LibraryInfo library = GameLibraryIdentity.Inspect(Path.Combine(bin64, LibraryName), KeptName);
            GameLibraryIdentity.LibraryInfo kept = GameLibraryIdentity.Inspect(Path.Combine(bin64, KeptName), KeptName);
            bool broken;
            string verdict = Verdict(library, kept, out broken);
            // Foreign is only set for a broken bin, and only when either file is judged foreign by
            // GameLibraryIdentity.IsForeign.
            foreign = broken && (GameLibraryIdentity.IsForeign(library) || GameLibraryIdentity.IsForeign(kept));
            return broken ? verdict : null;
        }

        /// <summary>
        /// Decides first on the kind of the loaded file, then on what is parked. broken starts
        /// true, and only two cases clear it: the game's own library whatever is parked, or the
        /// loader with an original parked behind it. A missing library is broken whatever is
        /// parked, and any other kind falls through to UNKNOWN, which is also broken.
        /// </summary>
        internal static string Verdict(GameLibraryIdentity.LibraryInfo library, GameLibraryIdentity.LibraryInfo kept, out bool broken)
        {
            broken = true;
            switch (library.Kind)
            {
                case GameLibraryIdentity.LibraryKind.Missing:
                    return kept.IsOriginal
                        ? "BROKEN - " + LibraryName + " is missing, the game will not start; the original sits aside as " + KeptName
                        : "BROKEN - " + LibraryName + " is missing, the game will not start (" + KeptName + ": " + kept.KindText + ")";

                case GameLibraryIdentity.LibraryKind.WargamingOriginal:
                    broken = false;
                    if (!kept.Exists)
                    {
                        return "vanilla - the game's own library, no loader, so text mods are not read";
                    }

                    return kept.IsOriginal
                        ? "vanilla - the game's own library, no loader, a spare original sits aside as " + KeptName
                        : "vanilla - the game's own library, no loader; " + KeptName + " beside it is " + kept.KindText;

                case GameLibraryIdentity.LibraryKind.LocalizationLoader:
                    if (kept.IsOriginal)
                    {
                        broken = false;
                        return "OK - LocalizationLoader active in front of the Wargaming original";
                    }

                    if (!kept.Exists)
                    {
                        return "BROKEN - LocalizationLoader without the original, every text shows as an IDS_ key";
                    }

                    // The loader parked under KeptName as well, so the loader finds itself where
                    // it looks for the game's library.
                    if (kept.Kind == GameLibraryIdentity.LibraryKind.LocalizationLoader)
                    {
                        return "BROKEN - " + KeptName + " is a copy of the loader, it refuses to load itself and every text shows as an IDS_ key";
                    }

                    return "BROKEN - LocalizationLoader in front of " + kept.KindText + ", not the Wargaming library";

                default:
                    return "UNKNOWN - " + LibraryName + " is " + library.KindText + ", neither the Wargaming library nor LocalizationLoader";
            }
        }

        // Record the state of the text library in each bin at a turn of an install.
        internal static void Log(string clientPath, string activeBin, string moment)
        {
            // The whole walk sits in a try, so a failure to read the disk becomes a warning and
            // never interrupts the install that called this.
            try
            {
                foreach (BinState state in Inspect(clientPath, activeBin))
                {
                    // A bin that is not active gets one line; the active bin also gets a line for
                    // each file.
                    if (!state.Active)
                    {
                        Logger.Stage("GETTEXT", moment + ": bin " + state.Bin + " (not active): " + state.Verdict);
                        continue;
                    }

                    Logger.Stage("GETTEXT", moment + ": bin " + state.Bin + " (active): " + state.Verdict);
                    Logger.Stage("GETTEXT", "  " + LibraryName + ": " + state.Library.Describe());
                    Logger.Stage("GETTEXT", "  " + KeptName + ": " + state.Kept.Describe());
                    foreach (GameLibraryIdentity.LibraryInfo info in state.Others)
                    {
                        Logger.Stage("GETTEXT", "  " + Path.GetFileName(info.Path) + ": " + info.Describe());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not read the state of the game's text library in " + clientPath, ex);
            }
        }

        // The lines of the state report: every bin of the client, every gettext file in it,
        // when the loader last wrote a log, and what the manager records as having moved aside.
        internal static List<string> ReportLines(string clientPath, string activeBin, IEnumerable<string> preservedRecords)
        {
            // Header lines; an empty or null active bin shows as "(unknown)".
            List<string> lines = new List<string>
            {
                "The game's text library (" + LibraryName + ") in every bin of this client.",
                "Judged by content and digital signature, not by file name.",
                "Active bin: " + (string.IsNullOrEmpty(activeBin) ? "(unknown)" : activeBin),
                string.Empty
            };

            List<BinState> states = Inspect(clientPath, activeBin);
            if (states.Count == 0)
            {
                // Inspect also returns nothing when the client path is empty or
                // Brand.VersionIsBinFolder is false, so this line covers those cases too.
                lines.Add("No bin folder with a bin64 folder was found.");
            }

            foreach (BinState state in states)
            {
                lines.Add("bin " + state.Bin + (state.Active ? " (active)" : string.Empty));
                lines.Add("  verdict: " + state.Verdict);
                AddFile(lines, LibraryName, state.Library);
                AddFile(lines, KeptName, state.Kept);
                foreach (GameLibraryIdentity.LibraryInfo info in state.Others)
                {
                    AddFile(lines, Path.GetFileName(info.Path), info);
                }

                // The bin number is put into the name of the log's copy in the report: bin "123"
                // gives "client_logs/gettext_proxy_123.log".
                string log = Path.Combine(state.Bin64, LoaderLogName);
                lines.Add("  " + LoaderLogName + ": " + (File.Exists(log)
                    ? new FileInfo(log).Length + " B, written " + new FileInfo(log).LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC (in this report as client_logs/" + LoaderLogName.Replace(".", "_" + state.Bin + ".") + ")"
                    : "not there - the loader has never run in this bin"));
                lines.Add(string.Empty);
            }

            lines.Add("What the manager recorded as moved aside (manifest):");
            // A null set of records is treated as empty and prints "nothing".
            List<string> records = (preservedRecords ?? Enumerable.Empty<string>()).ToList();
            if (records.Count == 0)
            {
                lines.Add("  nothing");
            }

            foreach (string record in records)
            {
                lines.Add("  " + record);
            }

            return lines;
        }

        /// <summary>
        /// The name line is always written. Size, time and hash are skipped for a missing or
        /// unreadable file, the signature is shown only for an image, and the detail only when one
        /// is present.
        /// </summary>
        private static void AddFile(List<string> lines, string name, GameLibraryIdentity.LibraryInfo info)
        {
            lines.Add("  " + name + ": " + info.KindText);
            if (!info.Exists || info.Kind == GameLibraryIdentity.LibraryKind.Unreadable)
            {
                return;
            }

            lines.Add("    size      " + info.Length + " B");
            lines.Add("    written   " + info.LastWriteUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
            lines.Add("    sha256    " + info.Sha256);
            if (info.IsImage)
            {
                lines.Add("    signature " + info.Signature + (string.IsNullOrEmpty(info.Signer) ? string.Empty : " by " + info.Signer));
            }

            if (!string.IsNullOrEmpty(info.Detail))
            {
                lines.Add("    detail    " + info.Detail);
            }
        }
    }
}

/*
 * Unpacks a mod package into the client folder and keeps track of every file it writes. ExtractZip
 * tries .NET's zip reader first and returns false before writing anything if it cannot read the
 * package, so the package can go to ExtractWithSharpCompress instead. ExtractSevenZip drives a
 * native 7z reader through a per-file callback. In each route an entry path passes through the
 * optional mapper, the junk filter, RemapEntryPath and the keep-existing check, then goes to
 * WriteEntryFile or CreateEntryFile. Progress goes through a shared ExtractState that is reported
 * at most every 250 ms. Callers pass in the written list and the skip counters, and these methods
 * add to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Calvomex.ModManager.Services.Archives;
using Calvomex.ModManager.Services.Diagnostics;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// Returns false only from the two early exits, both before any file is written; otherwise
        /// returns true after every entry is handled, and a write failure propagates. The counters
        /// and currentFile are ref parameters, so the caller still sees how far extraction got if
        /// an exception escapes.
        /// </summary>
        static bool ExtractZip(string packagePath, string clientPath, string version, string statusPrefix, Action<InstallProgress> report, Func<bool> canceled, string unpackTo, ICollection<string> keepExisting, ICollection<KeptFile> kept, Func<string, string> mapEntry, List<string> written, ref string currentFile, ref int skippedMapped, ref int skippedJunk, ref int skippedForeignRoot)
        {
            ZipArchive zip;
            try { zip = ZipFile.OpenRead(packagePath); }
            catch (InvalidDataException exception)
            {
                // A package .NET cannot open as a zip is left to SharpCompress.
                Logger.Stage("EXTRACT", "package=" + Path.GetFileName(packagePath) + " not readable as a zip by .NET, SharpCompress takes it: " + exception.Message);
                return false;
            }
            // Disposes the archive on every exit, including the early return from the scan below.
            using (zip)
            {
                // Every entry is opened once up front, so an entry .NET cannot read hands
                // the whole package to SharpCompress before anything is written.
                long total = 0;
                int entries = 0;
                foreach (ZipArchiveEntry scanned in zip.Entries)
                {
                    if (IsZipDirectory(scanned)) continue;
                    // Opening the stream and closing it at once is enough to surface an entry
                    // whose format .NET rejects, such as one packed with a compression method it
                    // does not support.
                    try { using (scanned.Open()) { } }
                    catch (InvalidDataException exception)
                    {
                        Logger.Stage("EXTRACT", "package=" + Path.GetFileName(packagePath) + " entry '" + scanned.FullName + "' not readable by .NET, SharpCompress takes the package: " + exception.Message);
                        return false;
                    }
                    // Length is the uncompressed size, so Total and the later percentages count
                    // bytes written to disk.
                    total += scanned.Length;
                    entries++;
                }
                Logger.Stage("EXTRACT", "package=" + Path.GetFileName(packagePath) + " type=Zip entries=" + entries + " bytes=" + Downloader.FormatSize(total));
                ExtractState state = new ExtractState { StatusPrefix = statusPrefix, Total = total };
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (IsZipDirectory(entry)) continue;
                    // With no mapper, entry names are used as they are; a mapper returning null
                    // drops the entry.
                    string path = mapEntry == null ? entry.FullName : mapEntry(entry.FullName);
                    if (path == null) { skippedMapped++; continue; }
                    if (IsJunkEntry(path)) { skippedJunk++; continue; }
                    string relative = RemapEntryPath(path, version, unpackTo);
                    if (relative == null) { skippedForeignRoot++; continue; }
                    currentFile = relative;
                    // The keep list is matched against the entry's own name, not the mapped or
                    // remapped path.
                    bool keep = keepExisting != null && keepExisting.Contains(NormalizeKeepPath(entry.FullName));
                    // When KeepClientCopy returns true, nothing is written or added to written;
                    // when it returns false, the file is written and RecordEntry is told it was a
                    // keep entry.
                    if (keep && KeepClientCopy(clientPath, relative, kept)) continue;
                    // WriteEntryFile throws on failure, so RecordEntry runs only after the file
                    // has been fully written and closed.
                    using (Stream input = entry.Open()) WriteEntryFile(input, clientPath, relative, state, report, canceled);
                    RecordEntry(keep, relative, written, kept);
                }
            }
            return true;
        }

        // Folder entries in a zip end with a slash.
        static bool IsZipDirectory(ZipArchiveEntry entry)
        {
            // Both separators are checked because some zip tools store backslashes in entry names.
            return entry.FullName.EndsWith("/", StringComparison.Ordinal)
                || entry.FullName.EndsWith("\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// NoInlining keeps this method a separate JIT unit, so its SharpCompress types are only
        /// resolved when it first runs and not when a caller is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void ExtractWithSharpCompress(string packagePath, string clientPath, string version, string statusPrefix, Action<InstallProgress> report, Func<bool> canceled, string unpackTo, ICollection<string> keepExisting, ICollection<KeptFile> kept, Func<string, string> mapEntry, List<string> written, ref string currentFile, ref int skippedMapped, ref int skippedJunk, ref int skippedForeignRoot)
        {
            // ArchiveFactory works out the format from the file contents rather than the
            // extension.
            using (IArchive archive = ArchiveFactory.Open(packagePath))
            {
                long total = 0;
                int entries = 0;
                foreach (IArchiveEntry scanned in archive.Entries)
                {
                    if (scanned.IsDirectory) continue;
                    total += scanned.Size;
                    entries++;
                }
                Logger.Stage("EXTRACT", "package=" + Path.GetFileName(packagePath) + " type=" + archive.Type + (archive.IsSolid ? " solid" : "") + " entries=" + entries + " bytes=" + Downloader.FormatSize(total));
                ExtractState state = new ExtractState { StatusPrefix = statusPrefix, Total = total };
                // A reader moves forward through the entries once. Asking a solid archive for an
                // entry directly can mean decompressing from the start of its block each time.
                if (archive.Type == ArchiveType.SevenZip || archive.IsSolid)
                {
                    // 7z and solid archives are read in order, entry after entry.
                    using (IReader reader = archive.ExtractAllEntries())
                    {
                        while (reader.MoveToNextEntry())
                        {
                            if (reader.Entry.IsDirectory) continue;
                            // Key holds the entry's path inside the archive. The filters below are
                            // the same as in the random-access branch.
                            string sequential = mapEntry == null ? reader.Entry.Key : mapEntry(reader.Entry.Key);
                            if (sequential == null) { skippedMapped++; continue; }
                            if (IsJunkEntry(sequential)) { skippedJunk++; continue; }
                            string relativePath = RemapEntryPath(sequential, version, unpackTo);
                            if (relativePath == null) { skippedForeignRoot++; continue; }
                            currentFile = relativePath;
                            bool keep = keepExisting != null && keepExisting.Contains(NormalizeKeepPath(reader.Entry.Key));
                            if (keep && KeepClientCopy(clientPath, relativePath, kept)) continue;
                            using (EntryStream input = reader.OpenEntryStream()) WriteEntryFile(input, clientPath, relativePath, state, report, canceled);
                            RecordEntry(keep, relativePath, written, kept);
                        }
                    }
                }
                else
                {
                    // Non-solid formats are read entry by entry through random access.
                    foreach (IArchiveEntry entry in archive.Entries)
                    {
                        if (entry.IsDirectory) continue;
                        string path = mapEntry == null ? entry.Key : mapEntry(entry.Key);
                        if (path == null) { skippedMapped++; continue; }
                        if (IsJunkEntry(path)) { skippedJunk++; continue; }
                        string relativePath = RemapEntryPath(path, version, unpackTo);
                        if (relativePath == null) { skippedForeignRoot++; continue; }
                        currentFile = relativePath;
                        bool keep = keepExisting != null && keepExisting.Contains(NormalizeKeepPath(entry.Key));
                        if (keep && KeepClientCopy(clientPath, relativePath, kept)) continue;
                        // The same order of steps as in ExtractZip: the stream is closed before
                        // the entry is recorded.
                        using (Stream input = entry.OpenEntryStream()) WriteEntryFile(input, clientPath, relativePath, state, report, canceled);
                        RecordEntry(keep, relativePath, written, kept);
                    }
                }
            }
        }

        // Long paths get the \\?\ prefix; shorter ones are left as they are.
        static string LongPath(string path)
        {
            // Empty paths and paths that already carry the prefix are returned unchanged.
            if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
            // Paths well under the classic 260-character limit stay as they are. A 250-character
            // "C:\Games\...\f.txt" becomes "\\?\C:\Games\...\f.txt", and a UNC "\\host\share\f"
            // becomes "\\?\UNC\host\share\f".
            if (path.Length < 240) return path;
            // GetFullPath resolves relative parts first, because Windows does not normalise a path
            // that has the \\?\ prefix.
            string full = Path.GetFullPath(path);
            return full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;
        }

        /// <summary>
        /// Used by ExtractSevenZip's callback. The caller gets the open stream and must close it;
        /// this method does no cancel checks and does not delete the file on failure.
        /// </summary>
        static Stream CreateEntryFile(string clientPath, string relative)
        {
            string target = Path.Combine(clientPath, relative);
            Directory.CreateDirectory(LongPath(Path.GetDirectoryName(target)));
            // A hidden file cannot be overwritten by File.Create, so the flag is cleared first.
            ClearHiddenAttribute(target);
            return CreateForWriting(target, relative);
        }

        // Waits a while for a file another program holds before giving up on it.
        static FileStream CreateForWriting(string target, string relative, Func<bool> canceled = null)
        {
            // The total time slept, used only in the log line when the file finally opens.
            int waited = 0;
            // The loop ends either by returning a stream or when the filter below no longer
            // matches and the exception propagates. With N entries in LockedFileWaitsMs there are
            // at most N+1 attempts.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    FileStream stream = File.Create(LongPath(target));
                    if (waited > 0) Logger.Stage("EXTRACT", "free after " + waited + " ms: " + relative);
                    return stream;
                }
                catch (IOException exception) when (attempt < LockedFileWaitsMs.Length
                    && ErrorClassifier.Classify(exception, "UNKNOWN") == "FILE_LOCKED"
                    && (canceled == null || !canceled()))
                {
                    // Logged once, on the first wait, together with the longest total wait.
                    if (attempt == 0) Logger.Stage("EXTRACT", "in use by another program, waiting up to " + LockedFileWaitsMs.Sum() + " ms: " + relative);
                    Thread.Sleep(LockedFileWaitsMs[attempt]);
                    waited += LockedFileWaitsMs[attempt];
                }
            }
        }

        /// <summary>
        /// Done is always updated, but a report is sent at most once every 250 ms of
        /// Environment.TickCount, and never when Total is 0, so Percent never divides by zero.
        /// </summary>
        static void ReportExtractProgress(ExtractState state, long done, Action<InstallProgress> report)
        {
            state.Done = done;
            int now = Environment.TickCount;
            if (state.Total <= 0 || now - state.LastReport < 250) return;
            int dt = now - state.LastTick;
            if (dt > 0)
            {
                // Example: 500 bytes written over 250 ms gives an instant speed of 2000 B/s. With
                // a previous speed of 1000 B/s, the smoothed speed becomes 1000×0.7 + 2000×0.3 =
                // 1300 B/s.
                double instant = (state.Done - state.LastDone) * 1000.0 / dt;
                // The first measurement is taken as it is; after that, 30% of each new sample is
                // mixed into the running speed.
                state.Speed = state.Speed <= 0 ? instant : state.Speed * 0.7 + instant * 0.3;
            }
            state.LastTick = now; state.LastDone = state.Done; state.LastReport = now;
            if (report != null) report(new InstallProgress
            {
                Text = state.StatusPrefix, Done = state.Done, Total = state.Total,
                Speed = state.Speed, Percent = state.Done * 100.0 / state.Total,
                EtaSeconds = Downloader.EtaFrom(state.Total - state.Done, state.Speed)
            });
        }

        // 7-Zip's own magic bytes.
        static bool IsSevenZip(string path)
        {
            // Any error opening or reading the file counts as "not 7z".
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] signature = new byte[6];
                    // A file shorter than the signature cannot be a 7z archive.
                    if (stream.Read(signature, 0, 6) < 6) return false;
                    return signature[0] == (byte)'7' && signature[1] == 0x7A && signature[2] == 0xBC
                        && signature[3] == 0xAF && signature[4] == 0x27 && signature[5] == 0x1C;
                }
            }
            catch { return false; }
        }

        // PK\x03\x04 (or an empty archive's PK\x05\x06) - what a zip starts with.
        static bool IsZip(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] signature = new byte[4];
                    // A file shorter than four bytes is not treated as a zip.
                    if (stream.Read(signature, 0, 4) < 4) return false;
                    return signature[0] == (byte)'P' && signature[1] == (byte)'K'
                        && ((signature[2] == 3 && signature[3] == 4) || (signature[2] == 5 && signature[3] == 6));
                }
            }
            catch { return false; }
        }

        // Files the operating system leaves behind in folders that must not be unpacked.
        static bool IsJunkEntry(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string name = path;
            // Only the last path segment is compared, ignoring case: "res_mods/Thumbs.db" is junk,
            // but "Thumbs.db/a.txt" is not.
            int slash = name.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0) name = name.Substring(slash + 1);
            return name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
                || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
                || name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the other two routes, there is no entry mapper. Target paths are worked out in a
        /// first pass, then the archive writes every selected file through a callback. On any
        /// failure the files recorded so far are removed before the exception goes on. Returns the
        /// same written list it was given.
        /// </summary>
        static List<string> ExtractSevenZip(string packagePath, string clientPath, string version, string statusPrefix, Action<InstallProgress> report, Func<bool> canceled, ICollection<string> protectedFiles, string unpackTo, List<string> written, ICollection<string> keepExisting, ICollection<KeptFile> kept, ICollection<string> lockHolders = null)
        {
            string currentFile = string.Empty;
            int skippedForeignRoot = 0, skippedJunk = 0;
            // Indexes of keep entries that KeepClientCopy did not handle, so RecordEntry is still
            // told they were keep entries when they are written.
            var defaultPrepared = new HashSet<uint>();
            try
            {
                using (SevenZipArchive archive = SevenZipArchive.Open(packagePath))
                {
                    List<SevenZipArchive.Entry> entries = archive.ReadEntries();
                    var files = new List<SevenZipArchive.Entry>();
                    // Where each entry lands is decided once here and used for the write.
                    var targets = new Dictionary<uint, string>();
                    long total = 0;
                    foreach (SevenZipArchive.Entry entry in entries)
                    {
                        // Entries with no path are dropped without being counted.
                        if (entry.IsDirectory || string.IsNullOrEmpty(entry.Path)) continue;
                        if (IsJunkEntry(entry.Path)) { skippedJunk++; continue; }
                        string target = RemapEntryPath(entry.Path, version, unpackTo);
                        if (target == null) { skippedForeignRoot++; continue; }
                        // When KeepClientCopy handles a keep entry, it is left out of the file
                        // list, the target map and the byte total.
                        if (keepExisting != null && keepExisting.Contains(NormalizeKeepPath(entry.Path))
                            && KeepClientCopy(clientPath, target, kept)) continue;
                        if (keepExisting != null && keepExisting.Contains(NormalizeKeepPath(entry.Path))) defaultPrepared.Add(entry.Index);
                        targets[entry.Index] = target;
                        files.Add(entry);
                        total += entry.Size;
                    }
                    Logger.Stage("EXTRACT", "package=" + Path.GetFileName(packagePath) + " type=SevenZip native entries=" + files.Count + " bytes=" + Downloader.FormatSize(total));
                    ExtractState state = new ExtractState { StatusPrefix = statusPrefix, Total = total };
                    // The callback records each file as soon as its stream is created, before any
                    // data is written. A file that fails halfway is therefore already in written,
                    // and RemoveFiles deletes it.
                    archive.Extract(files, entry =>
                    {
                        string relativePath = targets[entry.Index];
                        currentFile = relativePath;
                        Stream stream = CreateEntryFile(clientPath, relativePath);
                        RecordEntry(defaultPrepared.Contains(entry.Index), relativePath, written, kept);
                        return stream;
                    }, (done, _) => ReportExtractProgress(state, done, report), canceled);
                    // Every path in written is considered, including any the caller put in before
                    // this call; only names starting with a dot get hidden.
                    foreach (string file in written) HideDotFile(Path.Combine(clientPath, file));
                }
            }
            catch (Exception exception)
            {
                // Cleanup runs before the exception is looked at, so a canceled extraction also
                // removes what it wrote.
                RemoveFiles(clientPath, version, written, protectedFiles);
                // An operation the user stopped is passed on as it is.
                if (exception is OperationCanceledException) throw;
                // currentFile stays empty until the first callback, so an empty value means the
                // failure happened while opening or reading the archive header.
                string where = !string.IsNullOrEmpty(currentFile) ? "on '" + currentFile + "' after " + written.Count + " file(s)" : "while opening the package";
                string fullPath = Path.Combine(clientPath, currentFile ?? string.Empty);
                Logger.Stage("EXTRACT", "FAIL " + where + ": " + ErrorClassifier.Describe(exception, fullPath, "ARCHIVE_CORRUPT"));
                // Processes holding the file are added to the caller's list without duplicates,
                // and only for a lock on a known file.
                if (lockHolders != null && !string.IsNullOrEmpty(currentFile) && ErrorClassifier.Classify(exception, "UNKNOWN") == "FILE_LOCKED")
                    foreach (string holder in FileLockInfo.GetNamedLockingProcesses(fullPath)) { if (!lockHolders.Contains(holder)) lockHolders.Add(holder); }
                // An unclassified error is wrapped as InvalidDataException. A classified one is
                // rethrown unchanged.
                if (ErrorClassifier.Classify(exception, "UNKNOWN") == "UNKNOWN")
                    throw new InvalidDataException("Package could not be unpacked: " + exception.Message, exception);
                throw;
            }
            if (skippedJunk > 0) Logger.Info("Skipped " + skippedJunk + " Windows leftover(s) in the package (Thumbs.db and the like)");
            // Counts entries that RemapEntryPath rejected by returning null.
            if (skippedForeignRoot > 0) Logger.Warn("Skipped " + skippedForeignRoot + " archive entry(s) under mods\\ - this edition installs to res_mods\\ only");
            Logger.Stage("WRITE", written.Count + " file(s) into " + Path.Combine(clientPath, Brand.ResModsRoot(version)));
            return written;
        }

        /// <summary>
        /// The wrote flag marks whether the target was opened. A lock hit before opening leaves an
        /// existing file alone. Any other failure, including a cancel or an error before opening,
        /// runs TryDelete on the target.
        /// </summary>
        static void WriteEntryFile(Stream input, string clientPath, string relative, ExtractState state, Action<InstallProgress> report, Func<bool> canceled)
        {
            string target = Path.Combine(clientPath, relative);
            Directory.CreateDirectory(LongPath(Path.GetDirectoryName(target)));
            bool wrote = false;
            try
            {
                ClearHiddenAttribute(target);
                using (var output = CreateForWriting(target, relative, canceled))
                {
                    wrote = true;
                    // 81920 bytes, the same buffer size Stream.CopyTo uses by default.
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each read and before that chunk is written. The exception
                        // falls into the catch-all below, which deletes the partial file.
                        if (canceled != null && canceled()) throw new OperationCanceledException("Unpacking stopped: " + state.StatusPrefix);
                        output.Write(buffer, 0, read);
                        // The same 250 ms throttle and 0.7/0.3 speed smoothing as
                        // ReportExtractProgress.
                        state.Done += read;
                        int now = Environment.TickCount;
                        if (state.Total > 0 && now - state.LastReport >= 250)
                        {
                            int dt = now - state.LastTick;
                            if (dt > 0) { double instant = (state.Done - state.LastDone) * 1000.0 / dt; state.Speed = state.Speed <= 0 ? instant : state.Speed * 0.7 + instant * 0.3; }
                            state.LastTick = now; state.LastDone = state.Done; state.LastReport = now;
                            if (report != null) report(new InstallProgress
                            {
                                Text = state.StatusPrefix, Done = state.Done, Total = state.Total,
                                Speed = state.Speed, Percent = state.Done * 100.0 / state.Total,
                                EtaSeconds = Downloader.EtaFrom(state.Total - state.Done, state.Speed)
                            });
                        }
                    }
                }
                // Runs after the stream is closed, so the attribute is set on the finished file.
                HideDotFile(target);
            }
            catch (IOException exception) when (!wrote && ErrorClassifier.Classify(exception, "UNKNOWN") == "FILE_LOCKED")
            {
                // The file was never opened for writing, so it is left in place.
                HideDotFile(target);
                throw;
            }
            catch
            {
                TryDelete(target);
                throw;
            }
        }

        // Tries the atomic replace up to four times while the file is in use.
        static bool TryReplaceManifest(string temp, string path)
        {
            // Up to four tries with 250 ms between them, so at most 750 ms of waiting. The null
            // argument means no backup copy is kept.
            for (int attempt = 1; ; attempt++)
            {
                try { File.Replace(temp, path, null); return true; }
                catch (UnauthorizedAccessException exception)
                {
                    // An access refusal is not retried; false is returned straight away.
                    Logger.Warn("Atomic manifest save refused for " + path + ": " + exception.Message);
                    return false;
                }
                catch (IOException exception)
                {
                    if (attempt >= 4) { Logger.Warn("Atomic manifest save failed for " + path + " after " + 4 + " tries", exception); return false; }
                    Thread.Sleep(250);
                }
            }
        }

        // When a write is refused, the current account is given Modify on the given
        // items and the write is tried once more; without any change the refusal stands.
        static void WithOwnWrites(Action write, params string[] ownItems)
        {
            // If the write is refused, the retry below is not guarded, so a second failure goes to
            // the caller.
            try { write(); }
            catch (UnauthorizedAccessException)
            {
                bool granted = false;
                // |= does not short-circuit, so every item gets a rule even after an earlier one
                // has succeeded.
                foreach (string item in ownItems) granted |= AllowOwnWrites(item);
                if (!granted) throw;
                write();
            }
        }

        // Adds a Modify rule for the current account; the SDDL is read back to make
        // sure something was actually added.
        static bool AllowOwnWrites(string path)
        {
            // Any exception, such as being unable to read or set the ACL, becomes a warning and
            // false.
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    // Without a user SID there is no account to grant anything to.
                    if (identity.User == null) return false;
                    if (Directory.Exists(path))
                    {
                        DirectorySecurity acl = Directory.GetAccessControl(path);
                        string before = acl.GetSecurityDescriptorSddlForm(AccessControlSections.Access);
                        // On a folder the rule is inherited by subfolders and files.
                        acl.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.Modify,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                        // AddAccessRule merges into an equal existing rule. If the SDDL text does
                        // not change, the account already had the right, so the ACL is not
                        // rewritten and false is returned.
                        if (acl.GetSecurityDescriptorSddlForm(AccessControlSections.Access) == before) return false;
                        Directory.SetAccessControl(path, acl);
                    }
                    else if (File.Exists(path))
                    {
                        FileSecurity acl = File.GetAccessControl(path);
                        string before = acl.GetSecurityDescriptorSddlForm(AccessControlSections.Access);
                        acl.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.Modify, AccessControlType.Allow));
                        if (acl.GetSecurityDescriptorSddlForm(AccessControlSections.Access) == before) return false;
                        File.SetAccessControl(path, acl);
                    }
                    else return false;
                }
                Logger.Info("Own item this account could not write to, gave it Modify: " + path);
                return true;
            }
            catch (Exception exception)
            {
                Logger.Warn("Write access refused on " + path + " and could not be given: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates and removes an empty probe folder to test write access. A refusal leads to one
        /// grant-and-retry through WithOwnWrites, and a failure after that is only logged.
        /// </summary>
        static void CheckOwnFolder(string folder)
        {
            string probe = Path.Combine(folder, ".probe");
            try
            {
                WithOwnWrites(() =>
                {
                    Directory.CreateDirectory(probe);
                    Directory.Delete(probe);
                }, folder);
            }
            catch (Exception exception)
            {
                Logger.Warn("Cannot put anything in " + folder + ": " + exception.Message);
            }
        }

        /// <summary>
        /// All errors are ignored, and a missing file is left alone. Only the Hidden bit is
        /// removed; every other attribute stays as it was.
        /// </summary>
        static void ClearHiddenAttribute(string path)
        {
            try
            {
                string full = LongPath(path);
                if (!File.Exists(full)) return;
                FileAttributes attributes = File.GetAttributes(full);
                if ((attributes & FileAttributes.Hidden) != 0) File.SetAttributes(full, attributes & ~FileAttributes.Hidden);
            }
            catch { }
        }

        /// <summary>
        /// Only names that start with a dot are hidden. A failure is logged and does not stop the
        /// install.
        /// </summary>
        static void HideDotFile(string path)
        {
            string name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name) || name[0] != '.') return;
            try
            {
                string full = LongPath(path);
                File.SetAttributes(full, File.GetAttributes(full) | FileAttributes.Hidden);
            }
            catch (Exception exception) { Logger.Info("Could not hide " + name + ": " + exception.Message); }
        }

        /// <summary>
        /// Turns an archive entry path into a path relative to the client folder, or returns null
        /// when the edition has no mods folder for the entry. Throws InvalidDataException for a
        /// drive-rooted path or any ".." segment, which stops the extraction.
        /// </summary>
        static string RemapEntryPath(string entryPath, string version, string unpackTo = null)
        {
            // Leading separators are trimmed, so "/res_mods/a" is handled the same as
            // "res_mods/a".
            string path = entryPath.Replace('/', '\\').TrimStart('\\');
            // Catches forms like "C:\x" or "C:x" once the leading separators are gone.
            if (path.Length > 1 && path[1] == ':') throw new InvalidDataException("Package contains an absolute path: " + entryPath);
            string[] parts = path.Split('\\');
            foreach (string part in parts)
                if (part == "..") throw new InvalidDataException("Package contains an unsafe path: " + entryPath);
            string root = parts[0];
            // With a chosen unpack folder, everything not already under mods or res_mods
            // lands under that folder.
            if (!string.IsNullOrEmpty(unpackTo)
                && !root.Equals("mods", StringComparison.OrdinalIgnoreCase)
                && !root.Equals("res_mods", StringComparison.OrdinalIgnoreCase))
            {
                // Example: unpackTo "res_mods\sub" with entry "scripts/a.py" gives
                // ModRootFor("res_mods", version) + "\sub\scripts\a.py".
                string[] target = unpackTo.Split('\\');
                string destination = ModRootFor(target[0], version);
                if (target.Length > 1) destination += "\\" + string.Join("\\", target.Skip(1));
                return destination + "\\" + path;
            }
            // An edition without a mods\ folder has no use for what that root would install.
            if (!Brand.HasModsDir && root.Equals("mods", StringComparison.OrdinalIgnoreCase)) return null;
            if (parts.Length > 1)
            {
                if (root.Equals("mods", StringComparison.OrdinalIgnoreCase) || root.Equals("res_mods", StringComparison.OrdinalIgnoreCase))
                {
                    // When this edition's configs folder is not res_mods\configs, a "configs"
                    // second segment keeps the path as written, with no version added.
                    if (!Brand.ResModsConfigsRoot(version).Equals(Path.Combine(Brand.ResModsRoot(version), "configs"), StringComparison.OrdinalIgnoreCase)
                        && parts[1].Equals("configs", StringComparison.OrdinalIgnoreCase))
                        return string.Join("\\", parts);
                    // Example with version "9.0": "res_mods/x.txt" becomes "res_mods\9.0\x.txt".
                    if (parts.Length == 2) return root + "\\" + version + "\\" + parts[1];
                    string placeholder = parts[1];
                    // A second segment that is "version", or two to four dot-separated numbers, is
                    // replaced. "res_mods/1.2/x.txt" becomes "res_mods\9.0\x.txt", while
                    // "1.2.3.4.5" is left unchanged.
                    if (placeholder.Equals("version", StringComparison.OrdinalIgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(placeholder, @"^\d+(\.\d+){1,3}$")) { parts[1] = version; return string.Join("\\", parts); }
                }
            }
            // Single-segment paths and other roots come back unchanged apart from separators and
            // trimming.
            return path;
        }

        /// <summary>
        /// "mods" is allowed only when the edition has a mods folder; "res_mods" and the edition's
        /// extra roots always are. Matching ignores case.
        /// </summary>
        static bool IsAllowedUnpackRoot(string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            if (Brand.HasModsDir && root.Equals("mods", StringComparison.OrdinalIgnoreCase)) return true;
            if (root.Equals("res_mods", StringComparison.OrdinalIgnoreCase)) return true;
            return Brand.ExtraUnpackRoots.Any(extra => extra.Equals(root, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns null for a rooted path, an unknown first segment, "." or "..", or invalid
        /// filename characters. Otherwise separators are normalised and empty segments dropped:
        /// "res_mods//a/" becomes "res_mods\a".
        /// </summary>
        static string NormalizeUnpackTo(string unpackTo)
        {
            if (string.IsNullOrWhiteSpace(unpackTo) || Path.IsPathRooted(unpackTo)) return null;
            string[] parts = unpackTo.Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !IsAllowedUnpackRoot(parts[0])
                || parts.Any(s => s == "." || s == ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                return null;
            return string.Join("\\", parts);
        }

        // A lock on a file under the .Cache directory is told apart from an ordinary
        // FILE_LOCKED.
        static string ClassifyDownloadFailure(Exception exception)
        {
            // Only a FILE_LOCKED result can be refined; any other category is returned as it is.
            string category = ErrorClassifier.Classify(exception, "UNKNOWN");
            if (category != "FILE_LOCKED") return category;
            string marker = Path.DirectorySeparatorChar + ".Cache" + Path.DirectorySeparatorChar;
            // Every inner exception's message is searched, since the path can appear only deeper
            // in the chain.
            for (Exception current = exception; current != null; current = current.InnerException)
                if ((current.Message ?? string.Empty).IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    return "CACHE_LOCKED";
            return category;
        }

        static string ModRootFor(string root, string version)
        {
            // An edition's extra unpack root has its own place.
            string extra = Brand.ExtraUnpackRootPath(root, version);
            if (!string.IsNullOrEmpty(extra)) return extra;
            // Only "mods" goes to the mods folder; anything else goes under res_mods.
            return root.Equals("mods", StringComparison.OrdinalIgnoreCase)
                ? Brand.ModsRoot(version)
                : Brand.ResModsRoot(version);
        }

        static bool IsHttp(string location)
        {
            // Only the scheme prefix is checked, ignoring case.
            return location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        // Top-level folders that exist in the client folder.
        static HashSet<string> TopLevelFolders(string clientPath)
        {
            // Folder names only, compared ignoring case. An unreadable client folder gives an
            // empty set rather than an error.
            try { return new HashSet<string>(Directory.GetDirectories(clientPath).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase); }
            catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        // Top-level folders outside the mod folders that the given files create and
        // that did not exist before.
        static List<string> OwnFoldersUnderClient(string clientPath, string version, IEnumerable<string> files, HashSet<string> existedBefore)
        {
            // Example: "tools\a.dll", where "tools" did not exist before, adds "tools". "a.dll" at
            // the client root is skipped, having only one segment.
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string relative in files ?? Enumerable.Empty<string>())
            {
                // Files under the mods or res_mods roots are never reported.
                if (string.IsNullOrEmpty(relative) || IsInsideModFolders(relative, version)) continue;
                string[] parts = relative.Replace('/', '\\').TrimStart('\\').Split('\\');
                if (parts.Length < 2) continue;
                string top = parts[0];
                if (existedBefore != null && existedBefore.Contains(top)) continue;
                folders.Add(top);
            }
            return folders.ToList();
        }

        static bool IsInsideModFolders(string relative, string version)
        {
            // An empty path counts as inside, so callers skip it.
            if (string.IsNullOrEmpty(relative)) return true;
            string path = relative.Replace('/', '\\').TrimStart('\\');
            foreach (string root in new[] { Brand.ModsRoot(version), Brand.ResModsRoot(version) })
            {
                if (string.IsNullOrEmpty(root)) continue;
                // The trailing backslash stops a sibling folder whose name merely starts with the
                // root's name from matching.
                string prefix = root.Replace('/', '\\').TrimEnd('\\') + "\\";
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Tracked ModsInstaller instruction files: PnFMods\ModsInstaller*\mods\*.xml
        /// under res_mods, sorted.
        /// </summary>
        static List<string> ModsInstallerInstructions(string version, IEnumerable<string> trackedFiles)
        {
            string boot = NormalizeOwnedPath(Path.Combine(Brand.ResModsRoot(version), "PnFMods")) + "\\";
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string relative in trackedFiles)
            {
                string path = NormalizeOwnedPath(relative);
                if (!path.StartsWith(boot, StringComparison.OrdinalIgnoreCase)
                    || !path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                // Only exactly three segments below PnFMods count: a ModsInstaller* folder,
                // "mods", and the .xml file. Deeper files are skipped.
                string[] parts = path.Substring(boot.Length).Split('\\');
                if (parts.Length == 3 && parts[0].StartsWith("ModsInstaller", StringComparison.OrdinalIgnoreCase)
                    && parts[1].Equals("mods", StringComparison.OrdinalIgnoreCase)) found.Add(path);
            }
            // The set removes duplicates that differ only in case, and the result is sorted the
            // same way, ignoring case.
            return found.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}

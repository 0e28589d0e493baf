using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Archives;
using Calvomex.ModManager.Services.Catalog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        /// <summary>True when removal stopped on files that would not delete: only those files stay 
        /// recorded for the mod, and the failure is reported.</summary>
        private static bool KeepWhatStayed(string clientPath, string id, ManifestEntry entry,
            Dictionary<string, Exception> stuck, InstallResult result)
        {
            // An empty or null map means every file went, so the entry is left as it is.
            if (stuck == null || stuck.Count == 0)
                return false;

            // Only what actually stayed is recorded.
            entry.Files = entry.Files.Where(stuck.ContainsKey).ToList();
            entry.Keeps = entry.Keeps.Where(keep => keep.Created && stuck.ContainsKey(keep.Path)).ToList();
            // Restores are cleared, so nothing is put back for this entry later.
            entry.Restores = new List<ClientRestore>();
            // Only the first stuck file is described, classified and probed for lock holders. The
            // count covers the rest.
            var first = stuck.First();
            string firstPath = Path.Combine(clientPath, first.Key);
            Logger.Warn(id + ": " + stuck.Count + " file(s) could not be removed and stay recorded, first "
                + first.Key + " - " + Diagnostics.ErrorClassifier.Describe(first.Value, firstPath, "UNKNOWN"));
            if (result != null)
            {
                result.Errors.Add(id + ": " + stuck.Count + " file(s) could not be removed: " + first.Key);
                string tag = Diagnostics.ErrorClassifier.Classify(first.Value, "UNKNOWN");
                result.FailureTags.Add(tag);
                if (first.Value is KeptFileLockedException locked && !result.BlockedFiles.Contains(locked.FullPath))
                    result.BlockedFiles.Add(locked.FullPath);
                if (tag == "FILE_LOCKED")
                {
                    // Lock holders are looked up for the first stuck path only, and each name is
                    // added once.
                    foreach (string holder in Diagnostics.FileLockInfo.GetNamedLockingProcesses(firstPath))
                        if (!result.LockHolders.Contains(holder)) result.LockHolders.Add(holder);
                }
            }
            return true;
        }

        private static void TryDeleteDirectory(string directory)
        {
            // A folder that HoldsOwnFolder reports is only emptied, never deleted whole.
            if (HoldsOwnFolder(directory))
            {
                WipeDirectory(directory);
                return;
            }
            // A failed delete is only logged. Callers must check what is left themselves.
            try
            {
                if (Directory.Exists(directory))
                    Directory.Delete(directory, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete directory " + directory, ex);
            }
        }

        private static long DirectorySize(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                    return 0;
                long total = 0;
                foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                    total += new FileInfo(file).Length;
                return total;
            }
            catch
            {
                // Any failure during the walk gives 0, not a partial total.
                return 0;
            }
        }

        /// <summary>True when the drive holding the client has room for the given number of bytes.</summary>
        private static bool HasFreeSpace(string clientPath, long needed)
        {
            // Zero or negative needs no check.
            if (needed <= 0)
                return true;
            try
            {
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(clientPath)))
                    .AvailableFreeSpace >= needed;
            }
            catch
            {
                // Any failure to measure counts as enough room.
                return true;                                // not measurable here (a UNC path, say) - do not refuse on a guess
            }
        }

        /// <summary>Gets a folder out of the way so a clean install can start from nothing - by renaming it 
        /// whole into the rollback folder, or by emptying it in place when it holds its own folder or 
        /// cannot be moved.</summary>
        private static bool ClearForCleanInstall(string source, string backupTarget)
        {
            if (!Directory.Exists(source))
                return true;
            // A rename is tried first. It needs no disk space and keeps the folder for a rollback.
            // Emptying in place leaves no rollback copy.
            if (!HoldsOwnFolder(source) && MoveAside(source, backupTarget))
                return true;
            Logger.Info("No rollback backup for " + source + " - cleaning it in place instead");
            try
            {
                WipeDirectory(source);
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot clean " + source, ex);
                return false;
            }
            // The result comes from what remains, not from WipeDirectory returning. Files under
            // the application's own folder are not counted.
            return !HasFiles(source);
        }

        private static bool HasFiles(string directory)
        {
            try
            {
                return Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                    .Any(file => !IsOwnFolderOrBelow(file));
            }
            catch (Exception ex)               // cannot be read here - counted as not empty
            {
                Logger.Warn("Cannot inspect " + directory, ex);
                // An unreadable folder counts as not empty, so ClearForCleanInstall reports
                // failure rather than a clean start.
                return true;
            }
        }

        private static bool MoveAside(string source, string destination)
        {
            try
            {
                // A source that does not exist counts as moved. Directory.Move throws when the
                // destination exists or lies on another volume, and that ends as false.
                if (Directory.Exists(source))
                    Directory.Move(source, destination);       // atomic rename, no extra disk space
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to move aside " + source, ex);
                return false;
            }
        }

        /// <summary>Sets a client file aside into the rollback folder - moved when <paramref name="move"/> 
        /// is set, copied otherwise.</summary>
        private static void SetAside(string clientPath, string rollbackDir, string bucket,
                                     string relative, bool move)
        {
            try
            {
                string client = LongPath(Path.Combine(clientPath, relative));
                // A file missing from the client is nothing to set aside, not a failure.
                if (!File.Exists(client)) return;
                string target = LongPath(Path.Combine(rollbackDir, bucket, relative));
                Directory.CreateDirectory(Path.GetDirectoryName(target) ?? string.Empty);
                if (move)
                    File.Move(client, target);
                else
                    File.Copy(client, target, true);
            }
            catch (Exception ex)
            {
                // A failure is only logged, so that file has no rollback copy.
                Logger.Warn("Clean install: could not set " + relative + " aside for a rollback", ex);
            }
        }

        /// <summary>Put everything <see cref="SetAside"/> kept back - the rollback folder's files are moved 
        /// back into the client, replacing whatever stands there now.</summary>
        private static bool BringBackSetAside(string clientPath, string rollbackDir, string bucket)
        {
            string source = LongPath(Path.Combine(rollbackDir, bucket));
            if (!Directory.Exists(source)) return true;
            bool ok = true;
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The relative path is the file path minus the source prefix. This works because
                // GetFiles returns paths beginning with source exactly as passed, LongPath prefix
                // included.
                string relative = file.Substring(source.Length).TrimStart('\\', '/');
                try
                {
                    string target = LongPath(Path.Combine(clientPath, relative));
                    Directory.CreateDirectory(Path.GetDirectoryName(target) ?? string.Empty);
                    if (File.Exists(target)) File.Delete(target);   // the install may have written its own copy
                    File.Move(file, target);
                    Logger.Info("Rollback: put " + relative + " back");
                }
                catch (Exception ex)
                {
                    // One failed file does not stop the rest. The result is false if any failed.
                    ok = false;
                    Logger.Error("Rollback: could not put " + relative + " back", ex);
                }
            }
            return ok;
        }

        /// <summary>A preserved file is moved back to its original name - only when nothing stands there 
        /// now and the rollback folder holds the copy that was set aside for it.</summary>
        private static void RefilePreserved(string clientPath, string rollbackDir, IEnumerable<ManifestEntry> entries)
        {
            foreach (PreservedFile keep in entries.SelectMany(entry => entry.Preserved))
            {
                if (keep == null || string.IsNullOrEmpty(keep.Path) || string.IsNullOrEmpty(keep.OriginalAs)) continue;
                string original = LongPath(Path.Combine(clientPath, keep.OriginalAs));
                string kept = LongPath(Path.Combine(clientPath, keep.Path));
                string saved = LongPath(Path.Combine(rollbackDir, RollbackOutsideDir, keep.Path));
                try
                {
                    // The checks stay in this order: an occupied original name is never
                    // overwritten, and a file is moved only when a rollback copy shows this
                    // install set it aside.
                    if (File.Exists(original)) continue;     // something stands there now - do not trample it
                    if (!File.Exists(kept) || !File.Exists(saved)) continue;   // not what this install kept, or already handed off
                    File.Move(kept, original);
                    Logger.Stage("PRESERVE", "rollback: " + keep.Path + " kept as " + keep.OriginalAs + " again");
                }
                catch (Exception ex)
                {
                    Logger.Error("Rollback: could not keep " + keep.Path + " as " + keep.OriginalAs + " again", ex);
                }
            }
        }

        /// <summary>Put a previously captured folder back in place - by moving it back whole when the 
        /// target is gone, and by moving its files back one by one when the target still stands.</summary>
        private static bool RestoreDirectory(string target, string backup)
        {
            // The target is cleared first. If it still stands afterwards, because its own folder
            // was only emptied or the delete failed, files go back one by one instead of by one
            // rename.
            TryDeleteDirectory(target);
            if (!Directory.Exists(backup)) return true;
            try
            {
                if (!Directory.Exists(target)) { Directory.Move(backup, target); return true; }
            }
            catch (Exception ex) { Logger.Error("Failed to restore " + target, ex); }

            bool ok = MoveFilesBack(backup, target);
            // The backup is deleted only when every file went back, so a partial restore keeps
            // what could not be moved.
            if (ok) TryDeleteDirectory(backup);
            return ok;
        }

        private static bool MoveFilesBack(string source, string target)
        {
            string longSource = LongPath(source);
            bool ok = true;
            try
            {
                foreach (string file in Directory.GetFiles(longSource, "*", SearchOption.AllDirectories))
                {
                    string relative = file.Substring(longSource.Length).TrimStart('\\', '/');
                    try
                    {
                        string dest = LongPath(Path.Combine(target, relative));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? string.Empty);
                        if (File.Exists(dest))
                        {
                            // File.Delete throws on a read-only file, so attributes are reset
                            // first.
                            File.SetAttributes(dest, FileAttributes.Normal);
                            File.Delete(dest);
                        }
                        File.Move(file, dest);
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        Logger.Error("Rollback: could not put " + Path.Combine(target, relative) + " back", ex);
                    }
                }
            }
            catch (Exception ex) { ok = false; Logger.Error("Rollback: could not list " + source, ex); }
            return ok;
        }

        /// <summary>Last resort when a rollback could not put everything back: the rollback folder is kept 
        /// under the client as <c>Calvomex_previous_mods_</c> plus a timestamp, made visible, and the user 
        /// is told where it is.</summary>
        private void KeepRollback(string clientPath, string rollbackDir, InstallResult result)
        {
            // The invariant-culture stamp yyyyMMdd_HHmmss keeps the name free of culture-specific
            // digits and separators. Names from different seconds never collide.
            string kept = Path.Combine(clientPath, KeptRollbackPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
            try
            {
                Directory.Move(rollbackDir, kept);
                var info = new DirectoryInfo(kept);
                // The rollback folder is hidden, and the kept copy is made visible so the user can
                // find it.
                info.Attributes &= ~FileAttributes.Hidden;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not rename the rollback folder " + rollbackDir, ex);
                // After a failed rename the message names whichever folder actually exists.
                if (!Directory.Exists(kept)) kept = rollbackDir;    // still the original folder
            }
            Logger.Error("Clean install stopped, but not every previous file could be put back. They are kept in " + kept, new IOException(kept));
            result.Errors.Add(string.Format(Labels.RollbackKept, kept));
        }

        /// <summary>Resolves the package to a local file: a URL is downloaded into the cache, a rooted path 
        /// is used where it stands, and anything else comes from the catalog source - downloaded with a 
        /// hash check, copied, or downloaded from the server when the local source lacks it.</summary>
        private string EnsureLocalPackage(CatalogPackage package, string modId, string prefix, string label,
                                          Action<InstallProgress> report, Func<bool> canceled = null)
        {
            if (string.IsNullOrEmpty(package?.File))
                throw new InvalidOperationException("Mod has no package reference");

            string cached;
            // SizeKb of zero or below gives 0, meaning no known size. The L suffix keeps the
            // product in long, so 2048 KB gives 2,097,152 bytes and sizes over 2 GB do not wrap.
            long knownSize = package.SizeKb > 0 ? package.SizeKb * 1024L : 0;
            if (IsHttp(package.File))
            {
                cached = CachePackagePath(_catalog, package);
                if (File.Exists(cached))
                    Logger.Stage("CACHE", "hit " + Path.GetFileName(cached) + " for " + modId);
                else
                {
                    Logger.Stage("CACHE", "miss for " + modId + " - downloading");
                    Downloader.DownloadFile(package.File, cached, prefix + Labels.Downloading + " " + label,
                        report, canceled, knownSize, false, null);
                    Downloader.DropSplitParts(cached);
                }
                return cached;
            }
            if (Path.IsPathRooted(package.File))
            {
                // a local path the user pointed at is used where it stands
                if (File.Exists(package.File))
                {
                    Logger.Stage("CACHE", "local file for " + modId + ": " + package.File);
                    return package.File;
                }
                throw new InvalidOperationException("Package not found: " + package.File);
            }

            cached = CachePackagePath(_catalog, package);
            if (File.Exists(cached))
                Logger.Stage("CACHE", "hit " + Path.GetFileName(cached) + " for " + modId);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cached));
                string source = _catalog.Source;
                if (IsHttp(source))
                {
                    Logger.Stage("CACHE", "miss for " + modId + " - downloading");
                    Downloader.DownloadFile(Catalog.CatalogService.Combine(source, package.File), cached,
                        prefix + Labels.Downloading + " " + label, report, canceled, knownSize, false, null);
                    // Only packages taken from an HTTP catalog source are hash-checked here. The
                    // cached copy is deleted before each retry so the download starts from
                    // nothing, and there is at most one retry.
                    if (!VerifyPackageHash(cached, modId))
                    {
                        TryDelete(cached);
                        Logger.Stage("CACHE", "hash mismatch for " + modId + " - one clean re-download");
                        Downloader.DownloadFile(Catalog.CatalogService.Combine(source, package.File), cached,
                            prefix + Labels.Downloading + " " + label, report, canceled, knownSize, false, null);
                        if (!VerifyPackageHash(cached, modId))
                        {
                            TryDelete(cached);
                            throw new InvalidDataException("Package failed the content check twice (antivirus or proxy interfering?): "
                                + Path.GetFileName(cached));
                        }
                    }
                    // Split parts are dropped only after the package has passed the check. A
                    // package that failed twice has already thrown above.
                    Downloader.DropSplitParts(cached);
                }
                else
                {
                    string copyFrom = Catalog.CatalogService.Combine(source, package.File);
                    if (File.Exists(copyFrom))
                    {
                        Logger.Stage("CACHE", "miss for " + modId + " - copying from " + source);
                        // The copy overwrites, so a leftover partial file at the cache path is
                        // replaced.
                        File.Copy(copyFrom, cached, true);
                    }
                    else
                    {
                        // the local source lacks the package - the server still seeds the cache
                        string serverPackages = Catalog.CatalogService.ServerPackageBase(_catalog?.GameVersion);
                        // A null server base means there is nowhere else to fetch from, so the
                        // missing local file is reported as the failure.
                        if (serverPackages == null)
                            throw new FileNotFoundException("Package not found in the local catalog source", copyFrom);
                        Logger.Stage("CACHE", "miss for " + modId + " - not in the local source, downloading instead");
                        Downloader.DownloadFile(Catalog.CatalogService.Combine(serverPackages, package.File), cached,
                            prefix + Labels.Downloading + " " + label, report, canceled, knownSize, false, null);
                    }
                }
            }
            return cached;
        }

        /// <summary>Checks a downloaded package against the content hash its file name carries (the first 
        /// eight hex digits of its MD5). True when the name carries none; false on a mismatch or when the 
        /// file cannot be read.</summary>
        private static bool VerifyPackageHash(string path, string modId)
        {
            try
            {
                var match = PackageHashPattern.Match(Path.GetFileName(path).ToLowerInvariant());
                // A file name without the hash pattern cannot be checked, so it passes.
                if (!match.Success) return true;
                string actual;
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                    actual = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").Substring(0, 8).ToLowerInvariant();
                if (actual == match.Groups[1].Value) return true;
                Logger.Stage("VERIFY", "hash mismatch for " + modId + ": name says "
                    + match.Groups[1].Value + ", content is " + actual);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn("Package hash check failed for " + path, ex);
                // An unreadable file counts as a mismatch, so the caller deletes and re-downloads
                // it.
                return false;
            }
        }

        /// <summary>True when <paramref name="path"/> lies under this application's cache folder or the 
        /// App Changes folder. Nothing else is ever deleted as a bad package.</summary>
        private bool IsInCache(string path)
        {
            try
            {
                // With no cache folder configured, nothing counts as cached, so no package is ever
                // dropped or fetched again.
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(_catalog?.LocalCacheDirectory))
                    return false;
                string full = Path.GetFullPath(path);
                return new[] { _catalog.LocalCacheDirectory, _catalog.AppChangesDirectory }
                    .Where(root => !string.IsNullOrEmpty(root))
                    .Any(root => full.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>Checks that a .zip, .7z or .rar package starts like an archive. When it does not, the 
        /// failure names a web page (a network problem) apart from a damaged file.</summary>
        private static void VerifyArchiveSignature(string path, string modId, bool mayDelete)
        {
            string extension = Path.GetExtension(path)?.ToLowerInvariant();
            if (extension != ".zip" && extension != ".7z" && extension != ".rar") return;

            byte[] head;
            try
            {
                head = new byte[6];
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int read = file.Read(head, 0, head.Length);
                    // A short file keeps only the bytes read. Fewer than 4 bytes then fails both
                    // signature checks and is reported as not an archive.
                    if (read < head.Length) Array.Resize(ref head, Math.Max(0, read));
                }
            }
            catch (Exception ex) { Logger.Warn("VERIFY could not read the package header for " + modId + ": " + ex.Message); return; }

            if (LooksLikeArchive(head))
            {
                Logger.Stage("VERIFY", "archive signature ok for " + modId);
                return;
            }

            Logger.Stage("VERIFY", "FAIL not an archive for " + modId + " (first bytes: " + BitConverter.ToString(head) + ")"
                + (mayDelete ? " - dropped, it will be fetched again next time" : " - left alone, the file is not ours"));
            // Printable leading bytes, such as the opening of an HTML page, point at something on
            // the network answering in place of the server. Other bytes point at a damaged file.
            if (LooksLikeText(head))
                throw new InvalidDataException("The download returned a web page instead of the package - something on the network answered for the server (proxy, filter or captive portal): " + modId);
            throw new InvalidDataException("Package is not a valid archive (damaged, or the server returned something else): " + modId);
        }

        /// <summary>True when the opening bytes are printable ASCII text - a web page rather than an archive.</summary>
        private static bool LooksLikeText(byte[] head)
        {
            // Only the header's bytes are examined, up to 6. Tab, LF and CR are the only control
            // bytes allowed.
            if (head == null || head.Length < 4) return false;
            foreach (byte b in head)
            {
                if (b == 0) return false;                           // binary - not a page at all
                if (b < 0x20 && b != 9 && b != 10 && b != 13) return false;
                if (b > 0x7E) return false;                         // non-ASCII
            }
            return true;
        }

        /// <summary>True when the opening bytes are those of a ZIP (PK), 7-Zip (7z BC AF 27 1C), 
        /// RAR (Rar!) or gzip (1F 8B) stream.</summary>
        private static bool LooksLikeArchive(byte[] head)
        {
            if (head == null || head.Length < 4) return false;
            // ZIP is matched on two bytes only, and gzip is accepted although the extension filter
            // admits only .zip, .7z and .rar.
            if (head[0] == 0x50 && head[1] == 0x4B) return true;                    // ZIP
            if (head.Length >= 6 && head[0] == 0x37 && head[1] == 0x7A && head[2] == 0xBC && head[3] == 0xAF
                && head[4] == 0x27 && head[5] == 0x1C) return true;                 // 7z
            if (head[0] == 0x52 && head[1] == 0x61 && head[2] == 0x72 && head[3] == 0x21) return true; // RAR
            if (head[0] == 0x1F && head[1] == 0x8B) return true;                    // gzip
            return false;
        }

        /// <summary>After a package turns out to be bad: drops the cached copy unless the failure is not the 
        /// package's fault or the file is not in this application's cache. True when the dropped copy was 
        /// saved before this run.</summary>
        private bool DropBadPackage(string package, Exception exception)
        {
            if (string.IsNullOrEmpty(package) || exception is OperationCanceledException) return false;
            // These tags describe the disk, the computer or the process, not the archive's
            // content. Deleting the package for them would only force a needless re-download.
            switch (Diagnostics.ErrorClassifier.Classify(exception, "UNKNOWN"))
            {                                   // none of these prove the package damaged, so it is never dropped:
                case "DISK_FULL":
                case "APP_FILES":
                case "FILE_LOCKED":
                case "APP_BLOCKED":
                case "UNSTABLE_PC":
                case "ACCESS_DENIED":
                case "PATH_TOO_LONG":
                case "PATH_NOT_FOUND":
                case "CANCELED":
                case "GAME_LIBRARY":
                case "GAME_LIBRARY_FOREIGN":
                case "KEPT_FILE_LOCKED":
                    return false;
            }
            // The cache check comes after the tag check. A package the user pointed at outside the
            // cache is never deleted, whatever the failure.
            if (!IsInCache(package)) return false;
            try
            {
                bool savedBeforeThisRun = false;
                if (File.Exists(package))
                {
                    // MinValue means no run start was recorded, and then the copy is never treated
                    // as saved earlier. Only a file last written before the run started returns
                    // true.
                    savedBeforeThisRun = _runStartedUtc != DateTime.MinValue
                        && File.GetLastWriteTimeUtc(package) < _runStartedUtc;
                    File.Delete(package);
                    Logger.Stage("CACHE", "dropped bad package " + Path.GetFileName(package)
                        + (savedBeforeThisRun ? " (saved before this install)" : string.Empty) + " - it will be downloaded again next time");
                }
                return savedBeforeThisRun;
            }
            catch (Exception ex) { Logger.Warn("Could not drop the bad package " + package + ": " + ex.Message); }
            return false;
        }

        /// <summary>When a 7z package failed on a named entry, tests it once more: if the file is unchanged 
        /// on disk but the second pass fails elsewhere or not at all, the computer changed the data while 
        /// unpacking. Returns that note, or null when there is no such verdict.</summary>
        private static string ProbeUnstableComputer(string package, Exception failure)
        {
            try
            {
                if (string.IsNullOrEmpty(package) || !File.Exists(package) || !IsSevenZip(package)
                    || !Archives.SevenZipArchive.IsAvailable) return null;
                string failedOn = DecodeFailureEntry(failure);
                if (string.IsNullOrEmpty(failedOn)) return null;   // it named no file - nothing to compare
                string name = Path.GetFileName(package);
                string before = FileSha256(package);
                string thenFailed = DecodeFailureEntry(TestSevenZip(package));
                string after = FileSha256(package);
                // The verdict needs the package byte-identical before and after the second pass. A
                // null or changed hash means the file itself moved under the check, so nothing can
                // be said about the computer.
                if (before == null || !string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Stage("UNSTABLE", "no verdict: " + name + " changed on disk during the check");
                    return null;
                }
                // DecodeFailureEntry returns three kinds of answer. Null means the second pass
                // unpacked whole, empty means it failed without naming an entry, and text is the
                // entry it named. Only null and a differing name lead to a verdict.
                if (thenFailed == string.Empty)
                {                   // failed again, but never named a file - inconclusive, say nothing
                    Logger.Stage("UNSTABLE", "no verdict: " + name + " failed again in a way that names no entry");
                    return null;
                }
                // The same entry failing on both passes points at the package, not the machine. A
                // different entry on the same unchanged bytes is what marks the computer as
                // unstable.
                if (thenFailed != null && string.Equals(thenFailed, failedOn, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Stage("UNSTABLE", "no verdict: " + name + " failed on '" + failedOn
                        + "' again - the package itself is damaged");
                    return null;   // the same entry failed both times - that is the package, believe it
                }
                // Only the first 12 hex digits of the sha256 go into the note.
                string note = "the same file " + name + " (sha256 " + before.Substring(0, 12)
                    + ", unchanged) failed on '" + failedOn + "' and then "
                    + (thenFailed == null ? "unpacked whole" : "failed on '" + thenFailed + "'")
                    + " - the computer changed the data while unpacking";
                Logger.Stage("UNSTABLE", note);
                return note;
            }
            catch (Exception ex) { Logger.Warn("The unstable computer check could not run: " + ex.Message); }
            return null;
        }

        /// <summary>Reads every file entry once, each into Stream.Null. Returns the exception it produced, 
        /// or null.</summary>
        private static Exception TestSevenZip(string package)
        {
            try
            {
                using (var archive = Archives.SevenZipArchive.Open(package))
                {
                    var entries = archive.ReadEntries().Where(entry => !entry.IsDirectory && !string.IsNullOrEmpty(entry.Path)).ToList();
                    // Every entry is decoded into Stream.Null, so the whole archive is read
                    // without writing anything.
                    archive.Extract(entries, _ => Stream.Null, null, null);
                }
                // Failures are returned, not thrown, so the probe can compare them.
                return null;
            }
            catch (Exception ex) { return ex; }
        }

        /// <summary>Path of the entry a 7z decode failure names, taken from the exception chain. Null for 
        /// no exception; empty string when no message names one.</summary>
        private static string DecodeFailureEntry(Exception exception)
        {
            // Null and empty are kept apart on purpose. ProbeUnstableComputer reads null as a
            // clean pass and empty as a failure that cannot be compared.
            if (exception == null) return null;
            // The whole InnerException chain is searched because the decoder's message can sit
            // below a wrapping exception. The first match wins.
            for (Exception step = exception; step != null; step = step.InnerException)
            {
                var match = DecodeFailure.Match(step.Message ?? string.Empty);
                if (match.Success) return match.Groups[2].Value.Trim();
            }
            return string.Empty;
        }

        /// <summary>sha256 of the whole file, read in one pass - null when it cannot be read.</summary>
        private static string FileSha256(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
            catch (Exception) { return null; }
        }

        /// <summary>True only when the failure says the archive is corrupt and the file is in this 
        /// application's cache, so it may be fetched again.</summary>
        private bool MayFetchAgain(string package, Exception exception)
        {
            // Cancellation and files outside the cache never qualify. Only an ARCHIVE_CORRUPT
            // classification allows a new fetch.
            if (string.IsNullOrEmpty(package) || exception is OperationCanceledException || !IsInCache(package)) return false;
            return Diagnostics.ErrorClassifier.Classify(exception, "UNKNOWN") == "ARCHIVE_CORRUPT";
        }

        /// <summary>For a package saved from an earlier run, a corrupt or mismatching archive is reported as a 
        /// damaged cached copy instead.</summary>
        private static string SavedCopyTag(string tag, bool savedCopy)
        {
            // For example, ARCHIVE_CORRUPT on a copy saved by an earlier run becomes
            // CACHE_CORRUPT. Tags on fresh downloads pass through unchanged.
            if (savedCopy && (string.Equals(tag, "ARCHIVE_CORRUPT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tag, "PACKAGE_MISMATCH", StringComparison.OrdinalIgnoreCase)))
                return "CACHE_CORRUPT";
            return tag;
        }

        /// <summary>The extension the URL's path carries, lower case - ".zip" when it has none or cannot be 
        /// parsed.</summary>
        private static string UrlExtension(string url)
        {
            try
            {
                // Only AbsolutePath is used, so a query string does not affect the extension. A
                // path ending in .7Z gives ".7z".
                string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
                string extension = Path.GetExtension(fileName);
                return string.IsNullOrEmpty(extension) ? ".zip" : extension.ToLowerInvariant();
            }
            catch
            {
                return ".zip";
            }
        }

        /// <summary>An archive's path shape to its on-disk shape - backslashes and no leading slash.</summary>
        private static string NormalizeKeepPath(string path)
        {
            // For example, "/res/a.xml" becomes "res\a.xml". Null gives an empty string.
            return (path ?? string.Empty).Replace('/', '\\').TrimStart('\\');
        }

        /// <summary>True when the client already holds this file and KeepExisting says the mod only ships 
        /// it as a default: the client's own copy stays and is recorded as kept.</summary>
        private static bool KeepClientCopy(string clientPath, string relative, ICollection<KeptFile> kept)
        {
            if (!File.Exists(LongPath(Path.Combine(clientPath, relative)))) return false;
            Logger.Info("Kept the client's own " + relative + " - the mod ships it as a default only (KeepExisting)");
            // Created false marks the file as the client's own, so it is not counted as written by
            // this run.
            kept?.Add(new KeptFile { Path = relative, Created = false });
            return true;
        }

        /// <summary>Records one written entry - as written, or, for a placed default, as a kept file the 
        /// install created.</summary>
        private static void RecordEntry(bool isDefault, string relative, List<string> written, ICollection<KeptFile> kept)
        {
            if (!isDefault)
            {
                written.Add(relative);
                return;
            }
            Logger.Info("Placed the default " + relative + " - the client had none (KeepExisting)");
            kept?.Add(new KeptFile { Path = relative, Created = true });
        }

        /// <summary>Everything this run wrote: the written files plus the defaults it placed, distinct 
        /// case-insensitively.</summary>
        private static List<string> WrittenThisRun(List<string> written, IEnumerable<KeptFile> kept)
        {
            // Only defaults this run created are added. Client copies that were kept are not.
            // Duplicates differing only in case collapse to the first.
            return written.Concat(kept.Where(keep => keep.Created).Select(keep => keep.Path))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<KeptFile> DistinctKeeps(IEnumerable<KeptFile> keeps)
        {
            // Matching ignores case, as Windows paths do, so "A.xml" and "a.xml" are one keep.
            return keeps.GroupBy(keep => keep.Path, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First()).ToList();    // one path, one answer - the first one recorded wins
        }

        private static List<string> ExtractPackage(string packagePath, string clientPath, string version,
            string statusPrefix, Action<InstallProgress> report, Func<bool> canceled, ICollection<string> protectedFiles,
            string unpackTo = null, ICollection<string> keepExisting = null, ICollection<KeptFile> kept = null,
            ICollection<string> lockHolders = null, Func<string, string> mapEntry = null)
        {
            string requestedUnpackTo = unpackTo;
            unpackTo = NormalizeUnpackTo(unpackTo);
            // A requested path that normalizes to nothing is dropped with a warning, and unpacking
            // then goes to the default place.
            if (!string.IsNullOrEmpty(requestedUnpackTo) && string.IsNullOrEmpty(unpackTo))
                Logger.Warn("UnpackTo '" + requestedUnpackTo + "' is not a safe mod path - ignored");

            var written = new List<string>();
            string current = string.Empty;
            int outside = 0;
            int systemFiles = 0;
            int leftOut = 0;

            // This check must come before the 7z branch. Otherwise a mapped 7z package would be
            // unpacked by ExtractSevenZip, which receives no mapEntry.
            if (mapEntry != null && IsSevenZip(packagePath))
                throw new InvalidDataException("A mapped package must be a zip or rar archive");
            if (IsSevenZip(packagePath))
            {
                if (SevenZipArchive.IsAvailable)
                    return ExtractSevenZip(packagePath, clientPath, version, statusPrefix, report, canceled,
                        protectedFiles, unpackTo, written, keepExisting, kept, lockHolders);
                // With no 7z decoder the package falls through to SharpCompress below rather than
                // failing here.
                Logger.Warn("7z decoder unavailable, falling back to the slow path ("
                    + SevenZipArchive.UnavailableReason + ")");
            }

            // A 7z package returned above never reaches this try. A failure on that path does not
            // go through the cleanup below.
            try
            {
                // only a file that carries the ZIP signature goes through the ZIP reader; anything else,
                // or a ZIP it could not handle, goes through SharpCompress
                if (!IsZip(packagePath) || !ExtractZip(packagePath, clientPath, version, statusPrefix, report, canceled, unpackTo,
                        keepExisting, kept, mapEntry, written, ref current, ref leftOut, ref systemFiles, ref outside))
                    ExtractWithSharpCompress(packagePath, clientPath, version, statusPrefix, report, canceled, unpackTo,
                        keepExisting, kept, mapEntry, written, ref current, ref leftOut, ref systemFiles, ref outside);
            }
            catch (Exception ex)
            {                   // remove what already landed
                // Cleanup runs before the cancellation check, so files from a canceled run are
                // removed as well. Only then is the exception rethrown unchanged.
                RemoveFiles(clientPath, version, written, protectedFiles, null, null);
                // a run stopped from outside is not a broken package - never dressed up as one
                if (ex is OperationCanceledException) throw;
                // An empty current means the failure came before any entry was reached.
                string where = string.IsNullOrEmpty(current)
                    ? "while opening the package"
                    : "on '" + current + "' after " + written.Count + " file(s)";
                string failingPath = Path.Combine(clientPath, current ?? string.Empty);
                Logger.Stage("EXTRACT", "FAIL " + where + ": " + Diagnostics.ErrorClassifier.Describe(ex, failingPath, "ARCHIVE_CORRUPT"));
                if (lockHolders != null && !string.IsNullOrEmpty(current)
                    && Diagnostics.ErrorClassifier.Classify(ex, "UNKNOWN") == "FILE_LOCKED")
                    foreach (string holder in Diagnostics.FileLockInfo.GetNamedLockingProcesses(failingPath))
                        if (!lockHolders.Contains(holder)) lockHolders.Add(holder);
                // an unclassified failure is reported as a package that could not be unpacked
                if (Diagnostics.ErrorClassifier.Classify(ex, "UNKNOWN") == "UNKNOWN")
                    throw new InvalidDataException("Package could not be unpacked: " + ex.Message, ex);
                throw;
            }
            // These counts are only logged. Skipped entries never fail the install.
            if (leftOut > 0) Logger.Info("Left out " + leftOut + " archive entry(s) the package map does not install");
            if (systemFiles > 0) Logger.Info("Skipped " + systemFiles + " Windows leftover(s) in the package (Thumbs.db and the like)");
            if (outside > 0) Logger.Warn("Skipped " + outside + " archive entry(s) under mods\\ - this edition installs to res_mods\\ only");
            Logger.Stage("WRITE", written.Count + " file(s) into " + Path.Combine(clientPath, Brand.ResModsRoot(version)));
            return written;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;
using Calvomex.ModManager.Services.Games;
using SharpCompress.Archives;
using SharpCompress.Common;
using SevenZipExtractor = Calvomex.ModManager.Services.Archives.SevenZipArchive;

namespace Calvomex.ModManager.Services;

/// <summary>
/// The install pipeline: puts mod files into the game client's version folders
/// and keeps a manifest of what it placed where.
/// </summary>
public partial class InstallService
{
    /// <summary>Carried-over mods (workarounds, custom mods): same destination for each edition, and the same change check.</summary>
    private void ApplyCustomMods(string clientPath, string version, List<CustomItem> toInstall,
        Dictionary<string, ManifestEntry> manifest, InstallResult result,
        Action<InstallProgress> report, Func<bool>? canceled, int startIndex, int totalWork)
    {
        var current = startIndex;

        foreach (var item in toInstall)
        {
            // Items finished before cancellation stay installed and recorded.
            if (canceled?.Invoke() == true)
            {
                result.Canceled = true;
                return;
            }

            current++;
            // A count prefix appears only when there is more than one item. For example, the
            // second of five gives "[2/5] ".
            var prefix = totalWork > 1 ? $"[{current}/{totalWork}] " : string.Empty;
            var name = Path.GetFileName(item.Source);

            try
            {
                report?.Invoke(new InstallProgress { Text = prefix + Labels.Installing + " " + name });

                // Installed before: back out the version that was put there
                if (manifest.TryGetValue(item.Id, out var previous))
                {
                    // Files another manifest entry also lists stay on disk. Only this mod's own
                    // previous files are removed before the new copy goes in. If the install below
                    // then fails, the catch leaves no manifest entry for this id.
                    RemoveFiles(clientPath, version, previous.Files, AllFilesExcept(manifest, item.Id));
                    manifest.Remove(item.Id);
                }

                List<string> written;

                if (item.DirectTarget != null)
                {
                    var destination = Path.Combine(clientPath, item.DirectTarget);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // An overwriting File.Copy fails on a hidden destination, so the attribute is
                    // cleared first.
                    ClearHiddenAttribute(destination);
                    File.Copy(item.Source, destination, overwrite: true);
                    HideDotFile(destination);
                    written = [item.DirectTarget];
                }
                else if (item.Extract)
                {
                    written = ExtractPackage(item.Source, clientPath, version, prefix + Labels.Installing + " " + name,
                        report, canceled, protectedFiles: AllFilesExcept(manifest, item.Id));
                }
                else
                {
                    var relative = $"mods\\{version}\\{name}";
                    var destination = Path.Combine(clientPath, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    ClearHiddenAttribute(destination);
                    File.Copy(item.Source, destination, overwrite: true);
                    HideDotFile(destination);
                    written = [relative];
                }

                manifest[item.Id] = new ManifestEntry { Package = CustomStamp(item.Source), Files = written };
                result.Installed++;
            }
            catch (OperationCanceledException)
            {
                Logger.Info("Install stopped by the user during " + item.Id);
                result.Canceled = true;
                return;
            }
            catch (Exception exception)
            {
                Logger.Error("Custom mod failed: " + name, exception);
                result.Errors.Add(item.Id + ": " + exception.Message);
                // A failing item is recorded, and the remaining items are still processed.
                result.FailureTags.Add(ErrorClassifier.Classify(exception));
            }
        }
    }

    /// <summary>Newest version folder in the client (mods\x.y.z or res_mods\x.y.z).</summary>
    public static string? DetectVersionFolder(string clientPath)
    {
        var found = new List<Version>();

        foreach (var root in new[] { "mods", "res_mods" })
        {
            var full = Path.Combine(clientPath, root);
            if (!Directory.Exists(full))
            {
                continue;
            }

            foreach (var directory in Directory.GetDirectories(full))
            {
                var name = Path.GetFileName(directory);
                // Only purely numeric names with 2 to 4 parts count, such as 1.24 or 1.24.0.1.
                // Names like "temp" or "1" are ignored.
                if (Regex.IsMatch(name, @"^\d+(\.\d+){1,3}$") && Version.TryParse(name, out var version))
                {
                    found.Add(version);
                }
            }
        }

        // Newest version folder that is not ahead of the game itself - a client updated
        // mid-session (stale versions.xml or data\version.xml) must not point at a folder
        // the game will not load.
        var installed = GameClientService.ReadVersion(clientPath);
        if (found.Count > 0)
        {
            // Client older than every existing folder: fall back to the newest folder overall
            // instead of returning nothing and failing on name guesswork.
            if (installed != "?" && Version.TryParse(installed, out var installedVersion))
            {
                // Versions compare numerically, so 1.10 is newer than 1.9. A missing component
                // counts as lower, so folder 1.2 is within client 1.2.0, but folder 1.2.0 is ahead
                // of client 1.2.
                var within = found.Where(v => v <= installedVersion).ToList();
                if (within.Count > 0)
                {
                    return within.Max()!.ToString();
                }
            }

            // The mods and res_mods folders share one list. For example, folders 1.9 and 1.10 with
            // client 1.9.5 return 1.9 above. With client 1.8, this line returns 1.10.
            return found.Max()!.ToString();
        }

        // With no version folders at all, the client's own version is returned even though no such
        // folder exists yet.
        if (installed != "?")
        {
            return installed;
        }

        throw new InvalidOperationException("Cannot determine the game version folder");
    }

    private static void WipeDirectory(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        // Files go one at a time, so a single locked file does not stop the rest. The folder
        // itself always stays.
        foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
        {
            TryDelete(file);
        }

        foreach (var folder in Directory.GetDirectories(directory))
        {
            try
            {
                Directory.Delete(folder, recursive: true);      // deep leftovers; the files were already removed one by one
            }
            catch (Exception exception)
            {
                Logger.Error("Failed to remove directory " + folder, exception);
            }
        }
    }

    /// <summary>Paths owned by every manifest entry except the given one - those are never deleted from under their owner.</summary>
    private static HashSet<string> AllFilesExcept(Dictionary<string, ManifestEntry> manifest, string exceptId)
    {
        // Paths compare case-insensitively but by text. "mods/x" and "mods\x" are different keys,
        // so stored paths must use one separator form.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in manifest)
        {
            if (item.Key.Equals(exceptId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var file in item.Value.Files)
            {
                set.Add(file);
            }
        }

        return set;
    }

    /// <summary>How many installed versions reference each file - the ownership refcount, rebuilt from the manifest.</summary>
    private static Dictionary<string, int> CountOwners(Dictionary<string, ManifestEntry> manifest)
    {
        var owners = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Values)
        {
            foreach (var file in entry.Files)
            {
                // A file listed by two entries counts 2, so FilesOwnedByOthers then reports it as
                // shared for both.
                owners[file] = owners.TryGetValue(file, out var current) ? current + 1 : 1;
            }
        }

        return owners;
    }

    /// <summary>The entry's files that another installed version also claims: never deleted along with this entry.</summary>
    private static HashSet<string> FilesOwnedByOthers(Dictionary<string, int> owners, ManifestEntry entry)
    {
        var shared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in entry.Files)
        {
            // A file missing from the counts is treated as unshared.
            if (owners.TryGetValue(file, out var count) && count > 1)
            {
                shared.Add(file);
            }
        }
        return shared;
    }

    /// <summary>The entry's refcounts are paid off: after this, its owned files can be deleted.</summary>
    private static void ReleaseOwnership(Dictionary<string, int> owners, ManifestEntry entry)
    {
        foreach (var file in entry.Files)
        {
            if (owners.TryGetValue(file, out var count))
            {
                // Counts only go down and entries stay in the dictionary. Releasing the same entry
                // twice takes 2 off, so that other owner's copy can then look unshared.
                owners[file] = count - 1;
            }
        }
    }

    /// <summary>Delete files by relative path, tidy up the folders they leave empty, and never throw.</summary>
    /// <param name="ownFolders">Top-level folders the caller owns: only these may be removed directly under the client folder once empty.</param>
    private static void RemoveFiles(string clientPath, string version, List<string> relativeFiles,
        ICollection<string>? keep = null, ICollection<string>? ownFolders = null)
    {
        var modFolderRoot = Path.Combine(clientPath, Brand.ModsRoot(version));
        var resModFolderRoot = Path.Combine(clientPath, Brand.ResModsRoot(version));
        var ownRoots = ownFolders == null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(ownFolders, StringComparer.OrdinalIgnoreCase);

        foreach (var relative in relativeFiles)
        {
            if (keep != null && keep.Contains(relative))
            {
                continue;
            }

            var full = Path.Combine(clientPath, relative);
            TryDelete(full);

            // Climb the empty folders left behind - but never past the version folders.
            var topFolder = relative.Replace('/', '\\').TrimStart('\\').Split('\\')[0];
            // Files outside the mod folders may take their emptied top folder with them only when
            // that folder is in ownFolders. Otherwise the client's own top folders survive.
            var mayRemoveOwn = !IsInsideModFolders(relative, version) && ownRoots.Contains(topFolder);
            try
            {
                var parent = Path.GetDirectoryName(full);
                // The client folder and both version roots stop the climb, so version folders stay
                // even when empty. Each step needs the folder to exist and to be empty.
                while (!string.IsNullOrEmpty(parent)
                       && parent.Length > clientPath.Length
                       && !parent.Equals(modFolderRoot, StringComparison.OrdinalIgnoreCase)
                       && !parent.Equals(resModFolderRoot, StringComparison.OrdinalIgnoreCase)
                       && Directory.Exists(LongPath(parent))
                       && !Directory.EnumerateFileSystemEntries(LongPath(parent)).Any())
                {
                    var grandparent = Path.GetDirectoryName(parent);
                    if (grandparent == null)
                    {
                        break;
                    }

                    // The grandparent is the client folder, so the parent is a top-level folder
                    // such as res_mods. It is deleted only when the caller owns it, and the climb
                    // always ends there.
                    var removingVersionFolder = grandparent.Equals(clientPath, StringComparison.OrdinalIgnoreCase);
                    if (removingVersionFolder && !mayRemoveOwn)
                    {
                        break;
                    }

                    // A non-recursive delete throws if something appeared in the folder meanwhile.
                    // The catch below then ends the climb for this file only.
                    Directory.Delete(LongPath(parent));
                    if (removingVersionFolder)
                    {
                        break;
                    }

                    parent = grandparent;
                }
            }
            catch
            {
                // folder still holds other files, or something keeps them open - that is fine
            }
        }
    }

    /// <summary>Recreate the edition's version folders (possibly empty).</summary>
    private static void EnsureVersionFolders(string clientPath, string version)
    {
        try
        {
            if (Brand.HasModsDir)
            {
                Directory.CreateDirectory(Path.Combine(clientPath, Brand.ModsRoot(version)));
            }

            Directory.CreateDirectory(Path.Combine(clientPath, Brand.ResModsRoot(version)));
        }
        catch (Exception exception)
        {
            Logger.Error("Failed to recreate version folders", exception);
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            var longFile = LongPath(file);
            if (File.Exists(longFile))
            {
                File.Delete(longFile);
            }
        }
        catch (Exception exception)
        {
            Logger.Error("Failed to delete " + file, exception);
        }
    }

    /// <summary>
    /// Remove a whole folder tree. A locked folder (game running, a tool with a handle) -
    /// log it and keep on going.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception)
        {
            Logger.Error("Failed to delete directory " + directory, exception);
        }
    }

    /// <summary>Size of a folder tree in bytes; 0 when unreadable.</summary>
    private static long DirectorySize(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return 0;
            }

            long total = 0;
            foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                // Any unreadable file makes the whole result 0, not a partial sum.
                total += new FileInfo(file).Length;
            }

            return total;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Whether the drive holding the client has the space; unreadable drives count as enough.</summary>
    private static bool HasFreeSpace(string clientPath, long needed)
    {
        if (needed <= 0)
        {
            return true;
        }

        try
        {
            // A share root that DriveInfo rejects, or any other error, is answered with "enough
            // space".
            var root = Path.GetPathRoot(Path.GetFullPath(clientPath));
            return new DriveInfo(root!).AvailableFreeSpace >= needed;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// A folder is being wiped wholesale: move it aside first so it can be restored on rollback,
    /// cleaning in place only when that move is impossible - and then never reporting success over leftovers.
    /// </summary>
    private static bool ClearForCleanInstall(string source, string backupTarget)
    {
        if (!Directory.Exists(source))
        {
            return true;
        }

        if (MoveAside(source, backupTarget))
        {
            return true;
        }

        // No rollback backup for this one folder only - the rest of the install still gets its safety net
        Logger.Info("No rollback backup for " + source + " - cleaning it in place instead");
        try
        {
            WipeDirectory(source);
        }
        catch (Exception exception)
        {
            Logger.Error("Cannot clean " + source, exception);
            return false;
        }

        // The wipe swallows its own errors, so success is judged by what is left on disk. Empty
        // subfolders do not count as leftovers.
        return !HasFiles(source);
    }

    /// <summary>Any file anywhere below the folder; unreadable counts as present.</summary>
    private static bool HasFiles(string directory)
    {
        try
        {
            return Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Any();
        }
        catch (Exception exception)
        {
            Logger.Warn("Cannot inspect " + directory, exception);
            // An unreadable folder counts as not empty, so ClearForCleanInstall reports failure
            // instead of success.
            return true;
        }
    }

    /// <summary>Move a folder out of the way for the rollback: true when the folder is no longer at the original path.</summary>
    private static bool MoveAside(string source, string destination)
    {
        try
        {
            if (Directory.Exists(source))
            {
                // Directory.Move fails when the destination exists or lies on another volume, and
                // the caller then cleans in place.
                Directory.Move(source, destination);
            }

            // A missing source also counts as moved aside.
            return true;
        }
        catch (Exception exception)
        {
            Logger.Error("Failed to move aside " + source, exception);
            return false;
        }
    }

    /// <summary>Undo MoveAside: the original folder goes back.</summary>
    private static void RestoreDirectory(string target, string backup)
    {
        // A wipe that failed half way can leave the original path half filled,
        // and Directory.Move refuses to rename over an existing folder
        TryDeleteDirectory(target);
        try
        {
            if (Directory.Exists(backup))
            {
                Directory.Move(backup, target);
            }
        }
        catch (Exception exception)
        {
            Logger.Error("Failed to restore " + target, exception);
        }
    }

    /// <summary>
    /// Make sure the package is a local file: cache for URLs, the catalog folder for local
    /// sources - copied only when not already there, never moved or renamed. A catalog entry
    /// with an empty/missing package reference ends in a clear error, not a null
    /// reference further down the pipeline.
    /// </summary>
    private string EnsureLocalPackage(CatalogPackage package, string modId, string prefix,
        string label, Action<InstallProgress>? report, Func<bool>? canceled = null)
    {
        if (string.IsNullOrEmpty(package?.File))
        {
            throw new InvalidOperationException("Mod has no package reference");
        }

        // The 1024L keeps the product in long, so a large SizeKb cannot overflow int. For example,
        // 1500 becomes 1,536,000 bytes. Zero or negative means the size is unknown.
        var expectedSize = package.SizeKb > 0 ? package.SizeKb * 1024L : 0;

        if (IsHttp(package.File))
        {
            var cached = CachePackagePath(_catalog, package);
            // Existence alone counts as a cache hit. The content-hash check runs only for relative
            // packages fetched from an HTTP catalog source.
            if (File.Exists(cached))
            {
                Logger.Stage("CACHE", "hit " + Path.GetFileName(cached) + " for " + modId);
            }
            else
            {
                Logger.Stage("CACHE", "miss for " + modId + " - downloading");
                Downloader.DownloadFile(package.File, cached, prefix + Labels.Downloading + " " + label, report, canceled, expectedSize);
            }

            return cached;
        }

        if (Path.IsPathRooted(package.File))
        {
            // Absolute path from the catalog: use it where it is, copy nothing (no duplicate
            // in the cache) - but only when it actually exists
            if (File.Exists(package.File))
            {
                Logger.Stage("CACHE", "local file for " + modId + ": " + package.File);
                return package.File;
            }

            throw new InvalidOperationException("Package not found: " + package.File);
        }

        var localCache = CachePackagePath(_catalog, package);
        if (File.Exists(localCache))
        {
            Logger.Stage("CACHE", "hit " + Path.GetFileName(localCache) + " for " + modId);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localCache)!);
            var source = _catalog.Source;
            if (IsHttp(source))
            {
                Logger.Stage("CACHE", "miss for " + modId + " - downloading");
                Downloader.DownloadFile(CatalogService.Combine(source, package.File), localCache,
                    prefix + Labels.Downloading + " " + label, report, canceled, expectedSize);

                // A mirror can serve a bad copy (caches kept by proxies and gateways): the content
                // hash in the name is checked against the downloaded bytes, and a mismatch earns
                // exactly one clean download
                if (!VerifyPackageHash(localCache, modId))
                {
                    TryDelete(localCache);
                    Logger.Stage("CACHE", "hash mismatch for " + modId + " - one clean re-download");
                    Downloader.DownloadFile(CatalogService.Combine(source, package.File), localCache,
                        prefix + Labels.Downloading + " " + label, report, canceled, expectedSize);
                    if (!VerifyPackageHash(localCache, modId))
                    {
                        TryDelete(localCache);
                        throw new InvalidDataException("Package failed the content check twice (antivirus or proxy interfering?): " + Path.GetFileName(localCache));
                    }
                }
            }
            else
            {
                var local = CatalogService.Combine(source, package.File);
                if (File.Exists(local))
                {
                    Logger.Stage("CACHE", "miss for " + modId + " - copying from " + source);
                    // A copy, never a move, so the local catalog source keeps its file. A stale
                    // partial cache file is overwritten.
                    File.Copy(local, localCache, overwrite: true);
                }
                else if (CatalogService.ServerPackageBase(_catalog?.GameVersion) is { } fallback)
                {
                    Logger.Stage("CACHE", "miss for " + modId + " - not in the local source, downloading instead");
                    Downloader.DownloadFile(CatalogService.Combine(fallback, package.File), localCache,
                        prefix + Labels.Downloading + " " + label, report, canceled, expectedSize);
                }
                else
                {
                    throw new FileNotFoundException("Package not found in the local catalog source", local);
                }
            }
        }

        return localCache;
    }

    /// <summary>True when the name carries no content hash or the hash matches the file's bytes; false on a mismatch or when the file cannot be read.</summary>
    private static bool VerifyPackageHash(string path, string modId)
    {
        try
        {
            var match = PackageHashPattern.Match(Path.GetFileName(path).ToLowerInvariant());
            if (!match.Success)
            {
                // A name without an embedded hash passes unchecked.
                return true;
            }

            string actual;
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                // The first 8 hex characters of the MD5 are compared in lower case. For example, a
                // digest starting 9E107D9D compares as "9e107d9d".
                actual = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).Substring(0, 8).ToLowerInvariant();
            }

            if (actual == match.Groups[1].Value)
            {
                return true;
            }

            Logger.Stage("VERIFY", "hash mismatch for " + modId + ": name says " + match.Groups[1].Value + ", content is " + actual);
            return false;
        }
        catch (Exception exception)
        {
            Logger.Warn("Package hash check failed for " + path, exception);
            // An unreadable file counts as a mismatch, so the caller deletes it and downloads
            // again.
            return false;
        }
    }

    /// <summary>True for files inside the cache folder - the only packages this tool may ever delete.</summary>
    private bool IsInCache(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(_catalog?.LocalCacheDirectory))
            {
                return false;
            }

            // Both sides are made full paths first, so relative or ".." forms of the same file
            // compare equal. Any error means "not in cache", so nothing gets deleted.
            var full = Path.GetFullPath(path);
            var cacheRoot = Path.GetFullPath(_catalog.LocalCacheDirectory);
            return full.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Refuse to unpack anything that is not an archive: a download page instead of a package,
    /// a truncated transfer, or a file of another format. Only the first bytes are read. A cache
    /// file (owned by the tool) is deleted when it fails; a package the user points at directly
    /// is left untouched.
    /// </summary>
    private static void VerifyArchiveSignature(string path, string modId, bool mayDelete)
    {
        var extension = Path.GetExtension(path)?.ToLowerInvariant();
        // Only .zip, .7z and .rar files are checked. Any other extension passes without reading a
        // byte.
        if (extension != ".zip" && extension != ".7z" && extension != ".rar")
        {
            return;
        }

        byte[] head;
        try
        {
            // Six bytes cover the longest signature tested, the 7z one.
            head = new byte[6];
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var read = stream.Read(head, 0, head.Length);
            if (read < head.Length)
            {
                // A short file keeps only the bytes read, so the log shows them. Fewer than 4
                // bytes fail both checks and end in the generic error.
                Array.Resize(ref head, Math.Max(0, read));
            }
        }
        catch (Exception exception)
        {
            Logger.Warn("VERIFY could not read the package header for " + modId + ": " + exception.Message);
            // An unreadable header is not treated as a failure here. The extraction step will fail
            // on it if the file is really unusable.
            return;
        }

        if (LooksLikeArchive(head))
        {
            Logger.Stage("VERIFY", "archive signature ok for " + modId);
            return;
        }

        if (mayDelete)
        {
            // The file is deleted before the throw, so the next run fetches it again instead of
            // failing on the same file.
            TryDelete(path);
        }

        Logger.Stage("VERIFY", "FAIL not an archive for " + modId
            + " (first bytes: " + BitConverter.ToString(head)
            + ")" + (mayDelete ? " - dropped, it will be fetched again next time" : " - left alone, the file is not ours"));

        // The text check only chooses the error message. Both branches throw.
        if (LooksLikeText(head))
        {
            throw new InvalidDataException("The download returned a web page instead of the package - something on the network answered for the server (proxy, filter or captive portal): " + modId);
        }

        throw new InvalidDataException("Package is not a valid archive (damaged, or the server returned something else): " + modId);
    }

    /// <summary>True when every byte is printable ASCII or a tab or line break: an HTML page, plain-text reply or error dump.</summary>
    private static bool LooksLikeText(byte[] head)
    {
        if (head == null || head.Length < 4)
        {
            return false;
        }

        foreach (var value in head)
        {
            if (value == 0)
            {
                return false;
            }

            if (value < 0x20 && value != 0x9 && value != 0xA && value != 0xD)
            {
                return false;
            }

            if (value > 0x7E)
            {
                return false;
            }
        }

        // Six printable bytes such as "<!DOCT" count as text. Tab, LF and CR are allowed so that
        // line-broken replies also qualify.
        return true;
    }

    /// <summary>Signatures of the archives this tool unpacks.</summary>
    private static bool LooksLikeArchive(byte[] head)
    {
        if (head == null || head.Length < 4)
        {
            return false;
        }

        // Only two bytes are checked for zip, so every "PK" header variant passes.
        if (head[0] == 0x50 && head[1] == 0x4B)
        {
            return true;                                        // PK.. zip
        }

        if (head.Length >= 6 && head[0] == 0x37 && head[1] == 0x7A && head[2] == 0xBC
            && head[3] == 0xAF && head[4] == 0x27 && head[5] == 0x1C)
        {
            return true;                                        // 7z
        }

        if (head[0] == 0x52 && head[1] == 0x61 && head[2] == 0x72 && head[3] == 0x21)
        {
            return true;                                        // Rar!
        }

        // gzip is accepted although the extension check above never sends a .gz file here.
        if (head[0] == 0x1F && head[1] == 0x8B)
        {
            return true;                                        // gz
        }

        return false;
    }

    /// <summary>Drop a cached package after a failure that points at the package itself, so the next run downloads it again; environment failures leave the cache alone.</summary>
    private void DropBadPackage(string package, Exception exception)
    {
        // A canceled download says nothing about the package, so the cache is kept.
        if (string.IsNullOrEmpty(package) || exception is OperationCanceledException)
        {
            return;
        }

        var tag = ErrorClassifier.Classify(exception);
        // Environment failures fail the same way on the next run, whatever the cache holds:
        // clearing the cache for them would only cost another download
        if (tag == "DISK_FULL" || tag == "FILE_LOCKED" || tag == "ACCESS_DENIED" || tag == "PATH_TOO_LONG" || tag == "PATH_NOT_FOUND" || tag == "CANCELED")
        {
            return;
        }

        // Only files under the cache folder are ever deleted. A package the user pointed at stays.
        if (!IsInCache(package))
        {
            return;
        }

        try
        {
            if (!File.Exists(package))
            {
                return;
            }

            File.Delete(package);
            Logger.Stage("CACHE", "dropped bad package " + Path.GetFileName(package) + " - it will be downloaded again next time");
        }
        catch (Exception cleanup)
        {
            Logger.Warn("Could not drop the bad package " + package + ": " + cleanup.Message);
        }
    }

    /// <summary>Extension of the file the URL points at; .zip when there is none or the URL cannot be parsed.</summary>
    private static string UrlExtension(string url)
    {
        try
        {
            // AbsolutePath excludes the query, so a path "/files/pack.7z" followed by a query
            // still gives ".7z".
            var extension = Path.GetExtension(new Uri(url).AbsolutePath);
            return string.IsNullOrEmpty(extension) ? ".zip" : extension.ToLowerInvariant();
        }
        catch
        {
            return ".zip";
        }
    }

    /// <summary>KEEP-rule paths use backslashes, rooted at the client folder: same shape as relative UnpackTo values.</summary>
    private static string NormalizeKeepPath(string path) => (path ?? string.Empty).Replace('/', '\\').TrimStart('\\');

    /// <summary>
    /// KeepExisting branch (custom mods): the client's own copy stays - true when it exists,
    /// so the package entry is skipped; recorded with Created=false so the user's copy is
    /// never treated as ours.
    /// </summary>
    private static bool KeepClientCopy(string clientPath, string relative, ICollection<KeptFile>? kept)
    {
        if (!File.Exists(Path.Combine(clientPath, relative)))
        {
            return false;
        }

        Logger.Info("Kept the client's own " + relative + " - the mod ships it as a default only (KeepExisting)");
        // A Created=false record keeps this file out of the files this run wrote, so later removal
        // leaves it alone.
        kept?.Add(new KeptFile { Path = relative, Created = false });
        return true;
    }

    /// <summary>KeepExisting entries that put their own default in are remembered as ours (Created=true); everything else goes to the plain written list.</summary>
    private static void RecordEntry(bool isDefault, string relative, List<string> written, ICollection<KeptFile>? kept)
    {
        if (!isDefault)
        {
            written.Add(relative);
            return;
        }

        Logger.Info("Placed the default " + relative + " - the client had none (KeepExisting)");
        kept?.Add(new KeptFile { Path = relative, Created = true });
    }

    /// <summary>Files the package really wrote this run: never delete what we did not put there.</summary>
    private static List<string> WrittenThisRun(List<string> written, IEnumerable<KeptFile> kept)
    {
        // Kept client copies (Created=false) are left out, and duplicates are merged
        // case-insensitively.
        return written.Concat(kept.Where(keep => keep.Created).Select(keep => keep.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Never store the same path twice.</summary>
    private static List<KeptFile> DistinctKeeps(IEnumerable<KeptFile> keeps)
    {
        // The first entry per path wins, so the input order decides between Created=true and
        // Created=false for a duplicate path.
        return keeps.GroupBy(keep => keep.Path, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
    }

    /// <summary>Unpack a zip/7z/rar package into the client's version folders; files written before a failure are removed again.</summary>
    private static List<string> ExtractPackage(string packagePath, string clientPath, string version, string statusPrefix,
        Action<InstallProgress>? report, Func<bool>? canceled, ICollection<string>? protectedFiles,
        string? unpackTo = null, ICollection<string>? keepExisting = null, ICollection<KeptFile>? kept = null)
    {
        var requestedUnpackTo = unpackTo;
        // An UnpackTo that normalises to empty is dropped with a warning rather than failing the
        // install.
        unpackTo = NormalizeUnpackTo(unpackTo);
        if (!string.IsNullOrEmpty(requestedUnpackTo) && string.IsNullOrEmpty(unpackTo))
        {
            Logger.Warn("UnpackTo '" + requestedUnpackTo + "' is not a safe mod path - ignored");
        }

        var written = new List<string>();
        var lastPath = string.Empty;
        var outsideModFolders = 0;
        var junkSkipped = 0;

        // The 7z check reads signature bytes, not the extension. When the native decoder is
        // missing, SharpCompress handles the file below.
        if (IsSevenZip(packagePath))
        {
            if (SevenZipExtractor.IsAvailable)
            {
                return ExtractSevenZip(packagePath, clientPath, version, statusPrefix, report, canceled, protectedFiles, unpackTo, written, keepExisting, kept);
            }

            Logger.Warn("7z decoder unavailable, falling back to the slow path (" + SevenZipExtractor.UnavailableReason + ")");
        }

        try
        {
            using var archive = ArchiveFactory.Open(packagePath);

            long totalBytes = 0;
            var entryCount = 0;
            foreach (var entry in archive.Entries)
            {
                if (!entry.IsDirectory)
                {
                    totalBytes += entry.Size;
                    entryCount++;
                }
            }

            Logger.Stage("EXTRACT", "package=" + Path.GetFileName(packagePath) + " type=" + archive.Type
                + (archive.IsSolid ? " solid" : string.Empty) + " entries=" + entryCount + " bytes=" + Downloader.FormatSize(totalBytes));

            // A Total of 0 (an empty package) means ReportExtractProgress never reports.
            var state = new ExtractState { StatusPrefix = statusPrefix, Total = totalBytes };

            // Solid archives (7z) decode on a sequential pass: the random-access path redoes
            // the decompression from zero for every single file
            if (archive.Type == ArchiveType.SevenZip || archive.IsSolid)
            {
                using var reader = archive.ExtractAllEntries();
                while (reader.MoveToNextEntry())
                {
                    if (reader.Entry.IsDirectory)
                    {
                        continue;
                    }

                    if (IsJunkEntry(reader.Entry.Key))
                    {
                        junkSkipped++;
                        continue;
                    }

                    var relative = RemapEntryPath(reader.Entry.Key, version, unpackTo);
                    if (relative == null)
                    {
                        outsideModFolders++;
                        continue;
                    }

                    // Set before the write, so a failure message names the entry that was being
                    // written.
                    lastPath = relative;
                    // The KEEP rule is matched against the raw archive key after normalising it,
                    // not against the remapped destination.
                    var keep = keepExisting != null && keepExisting.Contains(NormalizeKeepPath(reader.Entry.Key));
                    // For a KeepExisting entry, an existing client copy wins and nothing is
                    // written. With no copy, the package's default is written and recorded as
                    // created.
                    if (keep && KeepClientCopy(clientPath, relative, kept))
                    {
                        continue;
                    }

                    using (var source = reader.OpenEntryStream())
                    {
                        WriteEntryFile(source, clientPath, relative, state, report, canceled);
                    }
                    // An entry is recorded only after its write finished. A KeepExisting default
                    // that got written goes into kept, not into written.
                    RecordEntry(keep, relative, written, kept);
                }
            }
            else
            {
                foreach (var archiveEntry in archive.Entries)
                {
                    if (archiveEntry.IsDirectory)
                    {
                        continue;
                    }

                    if (IsJunkEntry(archiveEntry.Key))
                    {
                        junkSkipped++;
                        continue;
                    }

                    // mods\<ver>\... and res_mods\<ver>\... entries both map to the client's folders
                    var relative = RemapEntryPath(archiveEntry.Key, version, unpackTo);
                    if (relative == null)
                    {
                        outsideModFolders++;
                        continue;
                    }

                    lastPath = relative;
                    var keep = keepExisting != null && keepExisting.Contains(NormalizeKeepPath(archiveEntry.Key));
                    if (keep && KeepClientCopy(clientPath, relative, kept))
                    {
                        continue;
                    }

                    using (var source = archiveEntry.OpenEntryStream())
                    {
                        WriteEntryFile(source, clientPath, relative, state, report, canceled);
                    }
                    RecordEntry(keep, relative, written, kept);
                }
            }
        }
        catch (Exception exception)
        {
            // Nothing half-written stays behind, as far as this tool owns it
            RemoveFiles(clientPath, version, written, protectedFiles);
            if (exception is OperationCanceledException)
            {
                throw;
            }

            var where = string.IsNullOrEmpty(lastPath) ? "while opening the package" : "on '" + lastPath + "' after " + written.Count + " file(s)";
            Logger.Stage("EXTRACT", "FAIL " + where + ": "
                + ErrorClassifier.Describe(exception, Path.Combine(clientPath, lastPath ?? string.Empty), "ARCHIVE_CORRUPT"));
            // Unclassified failures are reported as a package that could not be unpacked;
            // everything that classifies otherwise goes to the caller unchanged
            if (ErrorClassifier.Classify(exception) == "UNKNOWN")
            {
                throw new InvalidDataException("Package could not be unpacked: " + exception.Message, exception);
            }
            throw;
        }

        if (junkSkipped > 0)
        {
            Logger.Info("Skipped " + junkSkipped + " Windows leftover(s) in the package (Thumbs.db and the like)");
        }

        if (outsideModFolders > 0)
        {
            Logger.Warn("Skipped " + outsideModFolders + " archive entry(s) under mods\\ - this edition installs to res_mods\\ only");
        }

        Logger.Stage("WRITE", written.Count + " file(s) into " + Path.Combine(clientPath, Brand.ResModsRoot(version)));
        return written;
    }

    /// <summary>Paths from a package can exceed 260 characters, which plain APIs refuse - \\?\ lifts the limit.</summary>
    private static string LongPath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return path;
        }

        // Below the limit the inline DOS path is safe everywhere: the \\?\ form also switches
        // the APIs to component names where a name with a space or a trailing dot resolves to
        // a different file, so it is only worth that risk past the boundary
        if (path.Length < 240)
        {
            return path;
        }

        // GetFullPath comes first because the \\?\ form turns off path normalisation. After that
        // point, "..", "." and forward slashes would no longer be resolved.
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return @"\\?\" + full;
        }

        // A UNC path needs the UNC variant of the prefix. For example, \\server\share\x becomes
        // \\?\UNC\server\share\x.
        return @"\\?\UNC\" + full.Substring(2);
    }

    /// <summary>The destination file stream, folders created and the long-path form applied.</summary>
    private static Stream CreateEntryFile(string clientPath, string relative)
    {
        var destination = Path.Combine(clientPath, relative);
        Directory.CreateDirectory(LongPath(Path.GetDirectoryName(destination)!));
        // File.Create truncates an existing file, so a package file replaces the client's copy.
        return File.Create(LongPath(destination));
    }

    /// <summary>Report extraction progress at most every quarter second, so the bar moves and the speed means something.</summary>
    private static void ReportExtractProgress(ExtractState state, long done, Action<InstallProgress>? report)
    {
        // Done is stored before the throttle check, so the next report starts from the latest byte
        // count.
        state.Done = done;
        var now = Environment.TickCount;
        if (state.Total <= 0 || now - state.LastReport < 250)
        {
            return;
        }

        // Speed is smoothed at 70% old and 30% new. For example, 10 MB/s and a 20 MB/s sample give
        // 13 MB/s.
        var elapsed = now - state.LastTick;
        if (elapsed > 0)
        {
            var instantaneous = (state.Done - state.LastDone) * 1000.0 / elapsed;
            state.Speed = state.Speed <= 0 ? instantaneous : state.Speed * 0.7 + instantaneous * 0.3;
        }

        state.LastTick = now;
        state.LastDone = state.Done;
        state.LastReport = now;

        report?.Invoke(new InstallProgress
        {
            Text = state.StatusPrefix,
            Done = state.Done,
            Total = state.Total,
            Speed = state.Speed,
            Percent = state.Done * 100.0 / state.Total,
            EtaSeconds = state.Total > state.Done && state.Speed > 0 ? (long)((state.Total - state.Done) / state.Speed) : -1
        });
    }

    /// <summary>7z archives: '7' 'z' BC AF 27 1C.</summary>
    private static bool IsSevenZip(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var signature = new byte[6];
            if (stream.Read(signature, 0, 6) < 6)
            {
                // A short or unreadable file counts as not 7z and goes the SharpCompress way.
                return false;
            }

            return signature[0] == 0x37 && signature[1] == 0x7A && signature[2] == 0xBC
                && signature[3] == 0xAF && signature[4] == 0x27 && signature[5] == 0x1C;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Operating-system leftovers that can travel inside a legitimate archive (Thumbs.db,
    /// desktop.ini, .DS_Store): never game content, always discarded.
    /// </summary>
    private static bool IsJunkEntry(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var name = path;
        // Archive keys may use either separator. Only the last segment is compared, ignoring case.
        var separator = name.LastIndexOfAny(['/', '\\']);
        if (separator >= 0)
        {
            name = name.Substring(separator + 1);
        }

        return name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
            || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
            || name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase);
    }
}

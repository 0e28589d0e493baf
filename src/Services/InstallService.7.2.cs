using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Calvomex.ModManager.Services.Archives;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Services;

public partial class InstallService
{
    private static List<string> ExtractSevenZip(
        string packagePath, string clientPath, string version, string statusPrefix,
        Action<InstallProgress>? report, Func<bool>? canceled,
        ICollection<string> protectedFiles, string? unpackTo, List<string> written,
        ICollection<string>? keepExisting, ICollection<KeptFile>? kept)
    {
        // Stays empty until the first output file is opened, which tells an open or read failure
        // apart from a failure on a specific file.
        var currentFile = string.Empty;
        var skipped = 0;
        var janitorSkipped = 0;
        // Indices of kept files that were absent on disk and are extracted as first-time defaults.
        // RecordEntry receives this flag per entry.
        var defaults = new HashSet<uint>();
        try
        {
            using var archive = SevenZipArchive.Open(packagePath);
            var entries = archive.ReadEntries();
            var files = new List<SevenZipArchive.Entry>();
            // Targets are keyed by entry index because the extraction callback gets the entry
            // back, not the remapped path.
            var targets = new Dictionary<uint, string>();
            // Counts only the entries that will actually be extracted, so progress percent tracks
            // bytes written, not the whole archive.
            long totalBytes = 0;
            foreach (var entry in entries)
            {
                if (entry.IsDirectory || string.IsNullOrEmpty(entry.Path))
                {
                    continue;
                }

                // Windows leftovers carried inside some .7z packages, such as
                // Thumbs.db, which would otherwise land in the client folder as clutter.
                if (IsJunkEntry(entry.Path))
                {
                    janitorSkipped++;
                    continue;
                }

                // This throws on an absolute or ".." path, which the catch below turns into a full
                // rollback. Null means a mods\ entry on an edition without mods\, and it is
                // counted as skipped.
                var target = RemapEntryPath(entry.Path, version, unpackTo);
                if (target == null)
                {
                    skipped++;
                    continue;
                }

                // A kept user file already on disk is never handed to the extractor.
                // One that is NOT on disk is a first-time default, so the archive's
                // copy is exactly right.
                if (keepExisting != null && keepExisting.Contains(NormalizeKeepPath(entry.Path)))
                {
                    if (KeepClientCopy(clientPath, target, kept))
                    {
                        continue;
                    }
                    defaults.Add(entry.Index);
                }

                targets[entry.Index] = target;
                files.Add(entry);
                totalBytes += (long)entry.Size;
            }
            Logger.Stage("EXTRACT", $"package={Path.GetFileName(packagePath)} type=SevenZip native entries={files.Count} bytes={Downloader.FormatSize(totalBytes)}");

            var state = new ExtractState { StatusPrefix = statusPrefix, Total = totalBytes };
            archive.Extract(files,
                entry =>
                {
                    var target = targets[entry.Index];
                    currentFile = target;
                    var stream = CreateEntryFile(clientPath, target);
                    // The entry is recorded only after CreateEntryFile has returned its stream.
                    RecordEntry(defaults.Contains(entry.Index), target, written, kept);
                    return stream;
                },
                (done, _) => ReportExtractProgress(state, done, report),
                canceled);
        }
        catch (Exception ex)
        {
            // Rollback runs before the cancellation check, so a canceled unpack and a failed one
            // both remove every file recorded in written, except those in protectedFiles.
            RemoveFiles(clientPath, version, written, protectedFiles, null);

            if (ex is OperationCanceledException)
            {
                throw;
            }

            var where = string.IsNullOrEmpty(currentFile)
                ? "while opening the package"
                : $"on '{currentFile}' after {written.Count} file(s)";
            Logger.Stage("EXTRACT", $"FAIL {where}: {ErrorClassifier.Describe(ex, Path.Combine(clientPath, currentFile ?? string.Empty), "ARCHIVE_CORRUPT")}");
            // Only errors the classifier cannot name are wrapped, with the original as inner
            // exception. A classified error, such as a locked file, is rethrown unchanged so its
            // code survives to the caller.
            if (ErrorClassifier.Classify(ex, "UNKNOWN") == "UNKNOWN")
            {
                throw new InvalidDataException("Package could not be unpacked: " + ex.Message, ex);
            }

            throw;
        }
        // The skip counts are logged only after a successful unpack. A thrown package logs nothing
        // here.
        if (janitorSkipped > 0)
        {
            Logger.Info($"Skipped {janitorSkipped} Windows leftover(s) in the package (Thumbs.db and the like)");
        }
        if (skipped > 0)
        {
            Logger.Warn($"Skipped {skipped} archive entry(s) under mods\\ - this edition installs to res_mods\\ only");
        }

        Logger.Stage("WRITE", $"{written.Count} file(s) into {Path.Combine(clientPath, Brand.ResModsRoot(version))}");
        return written;
    }

    /// <summary>
    /// Streams an archive entry to disk in bounded chunks and reports byte-level
    /// progress - large mod archives must never be buffered fully in memory.
    /// </summary>
    private static void WriteEntryFile(
        Stream input, string clientPath, string relative, ExtractState state,
        Action<InstallProgress>? report, Func<bool>? canceled)
    {
        var path = Path.Combine(clientPath, relative);
        Directory.CreateDirectory(LongPath(Path.GetDirectoryName(path)!));
        try
        {
            // Must run before File.Create, since creating over a hidden file is denied.
            ClearHiddenAttribute(path);
            using (var output = File.Create(LongPath(path)))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked once per chunk. The throw reaches the catch below,
                    // which deletes the partial file.
                    if (canceled != null && canceled())
                    {
                        throw new OperationCanceledException("Unpacking stopped: " + state.StatusPrefix);
                    }

                    output.Write(buffer, 0, read);
                    state.Done += read;

                    var now = Environment.TickCount;
                    // The Total > 0 guard keeps Percent from dividing by zero. Reports are
                    // throttled to one per 250 ms.
                    if (state.Total > 0 && now - state.LastReport >= 250)
                    {
                        var elapsed = now - state.LastTick;
                        if (elapsed > 0)
                        {
                            var instant = (state.Done - state.LastDone) * 1000.0 / elapsed;
                            // Exponential smoothing with weight 0.3 on the newest sample; the
                            // first sample is taken as is. For example, a previous speed of 10
                            // MB/s and an instant speed of 20 MB/s give 13 MB/s.
                            state.Speed = state.Speed <= 0 ? instant : state.Speed * 0.7 + instant * 0.3;
                        }

                        state.LastTick = now;
                        state.LastDone = state.Done;
                        state.LastReport = now;
                        if (report != null)
                        {
                            report(new InstallProgress
                            {
                                Text = state.StatusPrefix,
                                Done = state.Done,
                                Total = state.Total,
                                Speed = state.Speed,
                                Percent = state.Done * 100.0 / state.Total,
                                EtaSeconds = state.Total > state.Done && state.Speed > 0
                                    ? (long)((state.Total - state.Done) / state.Speed)
                                    : -1
                            });
                        }
                    }
                }
            }
            // The attribute is set only after the output stream is closed.
            HideDotFile(path);
        }
        catch
        {
            // Any failure, cancellation included, deletes the partly written file before
            // rethrowing.
            TryDelete(path);
            throw;
        }
    }

    /// <summary>
    /// Clears the Hidden bit on a file that already exists in the client.
    /// Unpacking writes over whatever is on disk, and creating over a hidden
    /// file is denied - a repack or update would then fail on exactly the files
    /// that used to be hidden. Clearing it is harmless: HideDotFile re-applies
    /// it to any dotted file afterwards.
    /// </summary>
    private static void ClearHiddenAttribute(string path)
    {
        try
        {
            var full = LongPath(path);
            if (!File.Exists(full))
            {
                return;
            }

            var attributes = File.GetAttributes(full);
            if ((attributes & FileAttributes.Hidden) != 0)
            {
                File.SetAttributes(full, attributes & ~FileAttributes.Hidden);
            }
        }
        catch
        {
            // Best effort: the write that follows reports any real failure.
        }
    }

    /// <summary>
    /// The disk, not the opinion of whoever packed the file, decides whether a
    /// file reads as hidden - so a dotted configuration file is marked on extract.
    /// The check runs before LongPath because its leading-dot rule must not see a
    /// seam prefix.
    /// </summary>
    private static void HideDotFile(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        // An empty name, as from a path ending in a separator, is ignored.
        if (string.IsNullOrEmpty(name) || name[0] != '.')
        {
            return;
        }

        try
        {
            var full = LongPath(path);
            File.SetAttributes(full, File.GetAttributes(full) | FileAttributes.Hidden);
        }
        catch (Exception ex)
        {
            Logger.Info($"Could not hide {name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps an archive entry path onto the game folder by the package anatomy:
    /// entries under mods\ or res_mods\ are routed into the version folder,
    /// everything else as-is.
    ///
    /// When <paramref name="unpackTo"/> names an installer action ("unpack to"):
    ///   - entries under mods\ or res_mods\ ignore the override and keep their
    ///     semantic routing;
    ///   - all other entries are rewritten under that root, with the package's
    ///     own sub-structure preserved.
    ///
    /// Absolute paths and ".." segments fail the package.
    /// </summary>
    private static string? RemapEntryPath(string entryPath, string version, string? unpackTo = null)
    {
        // Leading separators are trimmed, so "\res_mods\a" is read as a relative entry.
        var normalized = entryPath.Replace('/', '\\').TrimStart('\\');
        // A drive-letter path such as "C:..." is rejected before any path is built.
        if (normalized.Length > 1 && normalized[1] == ':')
        {
            throw new InvalidDataException("Package contains an absolute path: " + entryPath);
        }

        // Zip-slip guard: a traversal segment must never reach Path.Combine,
        // which would let a crafted package write outside the client folder.
        // No mod archive needs "..", so fail the package outright - the caller
        // removes whatever the package had written so far.
        foreach (var segment in normalized.Split('\\'))
        {
            if (segment == "..")
            {
                throw new InvalidDataException("Package contains an unsafe path: " + entryPath);
            }
        }

        var parts = normalized.Split('\\');
        var root = parts[0];

        // Example: unpackTo "res_mods\configs" with entry "foo\a.xml" gives
        // <ResModsRoot>\configs\foo\a.xml.
        if (!string.IsNullOrEmpty(unpackTo)
            && !root.Equals("mods", StringComparison.OrdinalIgnoreCase)
            && !root.Equals("res_mods", StringComparison.OrdinalIgnoreCase))
        {
            // Rebuild <root>[\<subpath>]\<package content>.
            var unpackParts = unpackTo!.Split('\\');
            var target = ModRootFor(unpackParts[0], version);
            if (unpackParts.Length > 1)
            {
                target += "\\" + string.Join("\\", unpackParts.Skip(1));
            }

            return target + "\\" + normalized;
        }

        // Null tells the caller to skip and count this entry rather than fail the package.
        if (!Brand.HasModsDir && root.Equals("mods", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (parts.Length > 1)
        {
            if (root.Equals("mods", StringComparison.OrdinalIgnoreCase)
                || root.Equals("res_mods", StringComparison.OrdinalIgnoreCase))
            {
                // Where this edition keeps configs outside res_mods\<version>\configs,
                // a configs folder is installed as packed, without a version folder.
                if (!Brand.ResModsConfigsRoot(version).Equals(System.IO.Path.Combine(Brand.ResModsRoot(version), "configs"), StringComparison.OrdinalIgnoreCase)
                    && parts[1].Equals("configs", StringComparison.OrdinalIgnoreCase))
                {
                    return string.Join("\\", parts);
                }

                if (parts.Length == 2)
                {
                    // An entry straight under mods\ or res_mods\ goes into the version folder.
                    return root + "\\" + version + "\\" + parts[1];
                }

                // A numeric wrapper of two to four dotted groups, or a literal "version" folder,
                // is replaced by the target version. For example, res_mods\1.2.3\scripts\a.py with
                // version 1.24.0 becomes res_mods\1.24.0\scripts\a.py. A plain "1" or a five-group
                // name is not treated as a wrapper.
                var wrapper = parts[1];
                if (wrapper.Equals("version", StringComparison.OrdinalIgnoreCase)
                    || System.Text.RegularExpressions.Regex.IsMatch(wrapper, @"^\d+(\.\d+){1,3}$"))
                {
                    parts[1] = version;
                    return string.Join("\\", parts);
                }
            }
        }

        // Anything not rerouted above, including a file directly under res_mods\ with no deeper
        // path, stays at its packed path relative to the client folder.
        return normalized;
    }

    /// <summary>
    /// Roots a pack "unpack to" action may name: mods\ (where the edition has
    /// one), res_mods\ and the edition's extra unpack roots.
    /// </summary>
    private static bool IsAllowedUnpackRoot(string root)
    {
        if (string.IsNullOrEmpty(root))
        {
            return false;
        }

        if (Brand.HasModsDir && root.Equals("mods", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (root.Equals("res_mods", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var extra in Brand.ExtraUnpackRoots)
        {
            if (extra.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Validates a pack "unpack to" action and returns it as a relative client
    /// path of allowed segments, or null when the action must be ignored.
    /// The whitelist is the edition's own catalog roots plus the Brand
    /// extras; everything the catalog does not own is rejected.
    /// </summary>
    private static string? NormalizeUnpackTo(string? unpackTo)
    {
        if (string.IsNullOrWhiteSpace(unpackTo) || Path.IsPathRooted(unpackTo))
        {
            return null;
        }

        // Doubled or trailing separators collapse: "res_mods//configs/" becomes
        // "res_mods\configs".
        var parts = unpackTo.Replace('/', '\\')
            .Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !IsAllowedUnpackRoot(parts[0]))
        {
            return null;
        }

        // "." and ".." segments, and characters that are invalid in file names, reject the whole
        // action.
        if (parts.Any(s => s == "." || s == ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
        {
            return null;
        }

        return string.Join("\\", parts);
    }

    /// <summary>
    /// Splits FILE_LOCKED into CACHE_LOCKED when any message in the inner-exception chain names a
    /// folder called .Cache. The whole chain is searched, because the path may sit only in an inner
    /// message.
    /// </summary>
    private static string ClassifyDownloadFailure(Exception exception)
    {
        var code = ErrorClassifier.Classify(exception, "UNKNOWN");
        if (code != "FILE_LOCKED")
        {
            return code;
        }

        // A lock under the download cache folder is told apart from a lock on
        // an extraction target.
        var marker = System.IO.Path.DirectorySeparatorChar + ".Cache" + System.IO.Path.DirectorySeparatorChar;
        for (var cursor = exception; cursor != null; cursor = cursor.InnerException)
        {
            if ((cursor.Message ?? string.Empty).IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "CACHE_LOCKED";
            }
        }

        return code;
    }

    private static string ModRootFor(string root, string version)
    {
        // A declared extra unpack root has its own path; anything else goes to
        // the version's mods\ or res_mods\ folder.
        var extra = Brand.ExtraUnpackRootPath(root, version);
        if (!string.IsNullOrEmpty(extra))
        {
            return extra;
        }

        // Any root other than mods, including an extra root that yields no path, falls back to
        // res_mods.
        return root.Equals("mods", StringComparison.OrdinalIgnoreCase) ? Brand.ModsRoot(version) : Brand.ResModsRoot(version);
    }

    private static bool IsHttp(string location) => location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Top-level folder names present in the client before an install -
    /// compared against afterwards to learn which folders the package created.
    /// </summary>
    private static HashSet<string> TopLevelFolders(string clientPath)
    {
        try
        {
            return new HashSet<string>(
                Directory.GetDirectories(clientPath).Select(Path.GetFileName)!,
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // An unreadable client folder gives an empty set, so every top folder holding package
            // files then counts as created by the package.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Top-level client folders that hold the package's files outside mods\ and
    /// res_mods\ and did not exist before the install - those whole folders
    /// belong to this mod.
    /// </summary>
    private static List<string> OwnFoldersUnderClient(
        string clientPath, string version, IEnumerable<string>? files,
        HashSet<string>? existedBefore)
    {
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrEmpty(file) || IsInsideModFolders(file, version))
            {
                continue;
            }

            var parts = file.Replace('/', '\\').TrimStart('\\').Split('\\');
            // A file directly in the client root has no folder to claim.
            if (parts.Length >= 2)
            {
                var top = parts[0];
                // With no snapshot (null), every such top folder is claimed.
                if (existedBefore == null || !existedBefore.Contains(top))
                {
                    folders.Add(top);
                }
            }
        }

        return folders.ToList();
    }

    private static bool IsInsideModFolders(string relative, string version)
    {
        if (string.IsNullOrEmpty(relative))
        {
            // An empty path counts as inside, so callers skip it.
            return true;
        }

        var normalized = relative.Replace('/', '\\').TrimStart('\\');
        foreach (var root in new[] { Brand.ModsRoot(version), Brand.ResModsRoot(version) })
        {
            if (!string.IsNullOrEmpty(root))
            {
                // The trailing separator keeps "res_mods\1.2\" from matching "res_mods\1.20\a".
                var prefix = root.Replace('/', '\\').TrimEnd('\\') + "\\";
                if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }


    /// <summary>
    /// Desktop shortcuts of mods in DesktopShortcut categories, re-derived by a
    /// rescan or a recheck: each such installed mod with a launchable executable
    /// gets its shortcut written again, stale ones - mod uninstalled or no
    /// executable found - are removed.
    /// </summary>
    private void SyncDesktopShortcuts(string clientPath, Dictionary<string, ManifestEntry> manifest, List<string>? before = null)
    {
        try
        {
            var survived = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var wanted = new Dictionary<string, CatalogMod>(StringComparer.OrdinalIgnoreCase);
            foreach (var category in _catalog?.Categories ?? Enumerable.Empty<CatalogCategory>())
            {
                if (!category.DesktopShortcut)
                {
                    continue;
                }

                // If a mod appears in several shortcut categories, the last one seen wins.
                foreach (var mod in category.Groups.SelectMany(group => group.Mods).SelectMany(FlattenCatalogMod))
                {
                    wanted[mod.Id] = mod;
                }
            }

            foreach (var pair in manifest)
            {
                var kept = new List<string>();
                if (wanted.TryGetValue(pair.Key, out var mod))
                {
                    var exe = FindLaunchable(clientPath, pair.Value.Files);
                    if (exe != null)
                    {
                        var link = ShortcutPath(ModLabel(mod));
                        if (CreateShortcut(link, exe))
                        {
                            kept.Add(link);
                        }
                    }
                }

                // Recorded shortcuts that were not re-created are deleted. This includes the same
                // path when CreateShortcut failed for it this time.
                foreach (var stale in pair.Value.Shortcuts.Except(kept, StringComparer.OrdinalIgnoreCase))
                {
                    TryDelete(stale);
                }

                // The manifest entry is changed in place.
                pair.Value.Shortcuts = kept;
                foreach (var link in kept)
                {
                    survived.Add(link);
                }
            }

            // Shortcuts listed before the sync but owned by no surviving entry are deleted; this
            // covers mods that have left the manifest.
            foreach (var shortcut in (before ?? new List<string>()).Where(shortcut => !survived.Contains(shortcut)))
            {
                if (File.Exists(shortcut))
                {
                    Logger.Info("Removing desktop shortcut of an uninstalled mod: " + Path.GetFileName(shortcut));
                }

                // The delete is attempted even when the file is already gone; only the log line
                // depends on it existing.
                TryDelete(shortcut);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Desktop shortcut sync failed", ex);
        }
    }

    /// <summary>Removes the shortcuts a manifest entry recorded, before the entry dies.</summary>
    private static void DropShortcuts(ManifestEntry? entry)
    {
        foreach (var shortcut in entry?.Shortcuts ?? Enumerable.Empty<string>())
        {
            TryDelete(shortcut);
        }
    }

    /// <summary>
    /// The executable a desktop shortcut should open: a .exe among the files the
    /// mod installed, preferring one that reads as the mod itself - its file or
    /// folder name matching the mod's own folder - so a launcher mod never links
    /// to a console buried in its archive.
    /// </summary>
    private static string? FindLaunchable(string clientPath, IEnumerable<string>? files)
    {
        // Helper executables and files no longer on disk are excluded before any name matching.
        var candidates = (files ?? Enumerable.Empty<string>())
            .Where(file => file != null && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .Where(file => !IsHelperExecutable(file))
            .Select(file => new { File = file, Full = Path.Combine(clientPath, file) })
            .Where(item => File.Exists(item.Full))
            .ToList();

        if (candidates.Count == 0)
        {
            return null;
        }

        // A single candidate is used without any name check.
        if (candidates.Count == 1)
        {
            return candidates[0].Full;
        }

        // With several executables the mod's own one is the tell: the installer
        // routes a bare .exe next to its siblings, so its own folder holds it, and
        // its name is the folder's name in one of the layouts mods ship.
        var folder = candidates.FirstOrDefault(candidate =>
        {
            // Both names pass through Simplify, and containment is tested both ways. For example,
            // "ModLauncher" matches a folder "ModLauncher_v2" because "modlauncherv2" contains
            // "modlauncher".
            var exe = Simplify(Path.GetFileNameWithoutExtension(candidate.Full));
            var dir = Simplify(Path.GetFileName(Path.GetDirectoryName(candidate.Full) ?? string.Empty));
            return exe.Length > 0 && dir.Length > 0 && (exe.Contains(dir) || dir.Contains(exe));
        });
        if (folder != null)
        {
            return folder.Full;
        }

        // Otherwise the folder one level up may carry the mod's name.
        var related = candidates.FirstOrDefault(candidate =>
        {
            var exe = Simplify(Path.GetFileNameWithoutExtension(candidate.Full));
            var part = Simplify(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(candidate.Full) ?? string.Empty) ?? string.Empty));
            return exe.Length > 0 && part.Length > 0 && (exe.Contains(part) || part.Contains(exe));
        });
        // A null result means no shortcut is written for this mod.
        if (related == null)
        {
            Logger.Info($"No desktop shortcut: {candidates.Count} executables and none matching its folder name");
        }

        return related?.Full;
    }

    /// <summary>Whether a manifest-recorded executable is a mod's helper utility rather than the game.</summary>
    private static bool IsHelperExecutable(string file)
    {
        var name = Path.GetFileNameWithoutExtension(file) ?? string.Empty;
        return HelperExecutableNames.Any(helper => name.StartsWith(helper, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits, so "My_Tool-2" becomes "mytool2".
    /// </summary>
    private static string Simplify(string text) => new string((text ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static string ShortcutPath(string label)
    {
        // Characters that are invalid in file names are stripped. Two mods with the same label
        // resolve to the same shortcut path.
        var safe = new string((label ?? string.Empty).Where(character => !Path.GetInvalidFileNameChars().Contains(character)).ToArray()).Trim();
        if (safe.Length == 0)
        {
            safe = "WoT app";
        }

        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), safe + ".lnk");
    }

    /// <summary>
    /// Writes a Windows .lnk through the ubiquitous WScript.Shell automation
    /// object - late-bound so no COM import is needed.
    /// Returns whether the shortcut was saved.
    /// </summary>
    private static bool CreateShortcut(string path, string target)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                return false;
            }

            var shell = Activator.CreateInstance(shellType);
            try
            {
                var link = shellType.InvokeMember(
                    "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path })!;
                var linkType = link.GetType();
                void Set(string member, object? value)
                    => linkType.InvokeMember(member, System.Reflection.BindingFlags.SetProperty, null, link, new[] { value });
                Set("TargetPath", target);
                // The working directory is the executable's own folder, so its relative paths
                // resolve.
                Set("WorkingDirectory", Path.GetDirectoryName(target) ?? string.Empty);
                // ",0" selects the first icon embedded in the executable.
                Set("IconLocation", target + ",0");
                linkType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell))
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                }
            }

            Logger.Info("Desktop shortcut: " + Path.GetFileName(path) + " -> " + target);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not create desktop shortcut " + path, ex);
            return false;
        }
    }

    /// <summary>
    /// Any detection failure reads as "no version".
    /// </summary>
    private static string? TryDetectVersion(string clientPath)
    {
        try
        {
            return DetectVersionFolder(clientPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Version whose mod folders the manifest entries point into, per the last
    /// install state read from the client.
    /// </summary>
    public static string? InstalledVersion(string clientPath) => ReadState(clientPath).Version;

    /// <summary>
    /// This forces a fresh read even when the timestamp and length look unchanged, for example
    /// after a same-length rewrite within the file time resolution.
    /// </summary>
    private static void InvalidateManifestCache()
    {
        lock (ManifestCacheLock)
        {
            _manifestCachePath = null;
            _manifestCache = null;
        }
    }

    private static Dictionary<string, ManifestEntry> LoadManifest(string clientPath)
    {
        var path = Path.Combine(clientPath, ManifestFileName);
        try
        {
            var info = new FileInfo(path);
            if (info.Exists)
            {
                lock (ManifestCacheLock)
                {
                    // A cache hit returns the cached dictionary instance itself, so a caller that
                    // mutates it mutates the cache.
                    if (_manifestCache != null
                        && string.Equals(_manifestCachePath, path, StringComparison.OrdinalIgnoreCase)
                        && _manifestCacheStamp == info.LastWriteTimeUtc
                        && _manifestCacheLength == info.Length)
                    {
                        return _manifestCache;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Cannot stat the install manifest", ex);
        }

        // The read happens outside the lock, so concurrent callers may each read, and the last
        // store wins.
        var result = ReadManifest(clientPath);
        try
        {
            var info = new FileInfo(path);
            if (info.Exists)
            {
                lock (ManifestCacheLock)
                {
                    _manifestCachePath = path;
                    _manifestCacheStamp = info.LastWriteTimeUtc;
                    _manifestCacheLength = info.Length;
                    _manifestCache = result;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Cannot cache the install manifest", ex);
        }

        return result;
    }

    private static Dictionary<string, ManifestEntry> ReadManifest(string clientPath)
    {
        // Mod ids compare case-insensitively. A duplicate Id replaces the earlier entry.
        var entries = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(clientPath, ManifestFileName);
        try
        {
            if (File.Exists(path))
            {
                foreach (var element in XDocument.Load(path).Root?.Elements("Mod") ?? Enumerable.Empty<XElement>())
                {
                    var id = (string?)element.Attribute("Id");
                    if (string.IsNullOrEmpty(id))
                    {
                        // An element without an Id cannot be keyed and is dropped.
                        continue;
                    }

                    entries[id!] = new ManifestEntry
                    {
                        Package = (string?)element.Attribute("Package") ?? string.Empty,
                        Files = element.Elements("File").Select(f => f.Value).ToList(),
                        Restores = element.Elements("Restore").Select(r => new ClientRestore
                        {
                            Path = (string?)r.Attribute("Path") ?? string.Empty,
                            Type = (string?)r.Attribute("Type") ?? string.Empty,
                            Match = (string?)r.Attribute("Match") ?? string.Empty,
                            Was = (string?)r.Attribute("Was") ?? string.Empty,
                            Now = (string?)r.Attribute("Now") ?? string.Empty,
                            Anchor = (string?)r.Attribute("Anchor") ?? string.Empty
                        }).ToList(),
                        Preserved = element.Elements("Preserved").Select(p => new PreservedFile
                        {
                            Path = (string?)p.Attribute("Path") ?? string.Empty,
                            OriginalAs = (string?)p.Attribute("As") ?? string.Empty
                        }).ToList(),
                        Shortcuts = element.Elements("Shortcut").Select(s => s.Value).ToList(),
                        Bytes = (long?)element.Attribute("Bytes") ?? 0,
                        OwnFolders = element.Elements("OwnFolder").Select(f => f.Value).ToList(),
                        Keeps = element.Elements("Keep").Select(k => new KeptFile
                        {
                            Path = k.Value,
                            Created = (bool?)k.Attribute("Created") == true
                        }).ToList()
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // A parse error keeps whatever entries were read before it and returns them.
            Logger.Error("Failed to load install manifest", ex);
        }
        return entries;
    }

    /// <summary>
    /// Sums the sizes of recorded files still present. A missing or unreadable file counts as zero.
    /// </summary>
    private static long MeasureEntry(string clientPath, ManifestEntry entry)
    {
        long total = 0;
        foreach (var relative in entry.Files)
        {
            try
            {
                var file = new FileInfo(Path.Combine(clientPath, relative));
                if (file.Exists)
                {
                    total += file.Length;
                }
            }
            catch (Exception)
            {
                // Unreadable entry - contributes nothing to the footprint.
            }
        }

        return total;
    }
}

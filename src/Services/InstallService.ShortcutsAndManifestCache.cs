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
        var name = Path.GetFileName(file) ?? string.Empty;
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
        var result = ReadManifest(clientPath, out _, out _);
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
}

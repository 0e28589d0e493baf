/*
 * Part of the install service that moves staged patched files into the client, writes and
 * refreshes the version stamp JSON file a catalog mod declares, and works out and installs the
 * fonts that selected mods need. Catalog walks go through FlattenCatalogMod, which yields each mod
 * before its children, so id lookups and stamp discovery cover every nested mod. A stamp is first
 * written from the catalog's game version and the build parsed from its content version, then
 * later rewritten in place by regex so the rest of the file's text is kept. Font selection removes
 * blocked ids first, then takes fonts from selected mods, their ancestors and implicit font
 * groups, deduplicated by file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        // Moves the staged patched files over their targets in the client; a file already staged in place is
        // only recorded.
        private static void LayDownPatchedFiles(string clientPath, List<PatchedFile> files, List<string> written,
            System.Func<bool> canceled)
        {
            // Every file ends up in written, whether it was moved here or was already sitting at
            // its target.
            foreach (var file in files)
            {
                var target = Path.Combine(clientPath, file.Target);
                // A staged file whose source already is the long-path form of its target needs no
                // move; the comparison ignores case.
                if (!string.Equals(LongPath(target), file.Source, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(LongPath(Path.GetDirectoryName(target)));
                    ClearHiddenAttribute(target);
                    if (File.Exists(LongPath(target)))
                    {
                        // The target is opened through CreateForWriting and closed again at once
                        // before it is deleted, with the canceled callback passed along.
                        using (CreateForWriting(target, file.Target, canceled))
                        {
                        }
                        File.Delete(LongPath(target));
                    }
                    // File.Move does not replace an existing file, so the old target has to be
                    // deleted first.
                    File.Move(file.Source, LongPath(target));
                    // Only for files with Kept set is the source's folder removed afterwards, and
                    // only if this move left it empty.
                    if (file.Kept != null)
                        DropIfEmpty(Path.GetDirectoryName(file.Source));
                }
                written.Add(file.Target);
            }
        }

        /// <summary>
        /// Any failure, such as a missing or busy folder, is logged at info level and swallowed, so
        /// a cleanup miss does not stop the lay-down loop.
        /// </summary>
        private static void DropIfEmpty(string folder)
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
            catch (Exception ex)
            {
                Logger.Info("Could not remove the emptied folder " + folder + ": " + ex.Message);
            }
        }

        private static void DropPatchWork(string clientPath)
        {
            // An empty client path or a missing work folder makes this a no-op.
            if (string.IsNullOrEmpty(clientPath)) return;
            var work = Path.Combine(clientPath, PatchWorkDirName);
            if (Directory.Exists(work))
                TryDeleteDirectory(work);
        }

        public bool AcceptUnreadableManifest { get; set; }

        public InstallLabels Labels { get; set; } = new InstallLabels();

        private DateTime _runStartedUtc = DateTime.MinValue;

        public InstallService(CatalogData catalog)
        {
            _catalog = catalog;
            // NetworkPolicy.EnsureTls runs on every construction, ahead of any package download
            // this instance makes.
            NetworkPolicy.EnsureTls();
        }

        public static bool IsReservedId(string id)
        {
            // Matches the implicit id exactly, or the custom and mod hub prefixes, all ignoring
            // case; null or empty ids are never reserved.
            return !string.IsNullOrEmpty(id) && (id.Equals(ImplicitId, StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith(CustomIdPrefix, StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith(ModHubIdPrefix, StringComparison.OrdinalIgnoreCase));
        }

        private CatalogMod ImplicitMod()
        {
            // Null when the catalog has neither implicit packages nor implicit actions, so callers
            // can skip the implicit mod entirely.
            if (_catalog == null || ((_catalog.Implicit?.Count ?? 0) == 0 && (_catalog.ImplicitActions?.Count ?? 0) == 0))
                return null;
            // int.MinValue is the lowest install order value any mod can have.
            var m = new CatalogMod { Id = ImplicitId, Enabled = true, InstallOrder = int.MinValue };
            m.Packages.AddRange(_catalog.Implicit);
            m.Actions.AddRange(_catalog.ImplicitActions);
            return m;
        }

        // The mod's name in the current language; falls back to the id when the catalog gives no name.
        private static string ModLabel(CatalogMod mod)
        {
            // A null mod gives an empty label; a mod without localizations, or whose picked
            // localization has a blank name, gives its id.
            if (mod?.Locs == null || mod.Locs.Count == 0) return mod?.Id ?? string.Empty;
            var loc = CatalogData.PickLoc(mod?.Locs, LocalizationService.CurrentCode)?.Name;
            if (!string.IsNullOrWhiteSpace(loc)) return loc;
            return mod?.Id ?? string.Empty;
        }

        private string ModLabel(string modId)
        {
            if (string.IsNullOrEmpty(modId) || _catalog?.Categories == null) return modId;
            // Every nested mod in every category and group is searched; the first case-insensitive
            // id match wins, and an unknown id comes back unchanged as its own label.
            var mod = _catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods)
                .SelectMany(FlattenCatalogMod)
                .FirstOrDefault(m => string.Equals(m.Id, modId, StringComparison.OrdinalIgnoreCase));
            return mod != null ? ModLabel(mod) : modId;
        }

        // What makes two package files the same content: the hex hash after the last underscore of the file
        // name, falling back to the whole name when there is none.
        private static string ContentKeyOf(string file)
        {
            // Example: "pkg/ui_3FA9.zip" becomes "ui_3FA9.zip", then "ui_3FA9", and the tail
            // "3FA9" gives "3fa9"; "pkg/readme_v2.zip" has the non-hex tail "v2", so the whole
            // path is the key.
            var name = PackageDisplayName(file);
            var dot = name.LastIndexOf('.');
            // dot > 0 leaves a name that only starts with a dot untouched.
            if (dot > 0) name = name.Substring(0, dot);
            var us = name.LastIndexOf('_');
            // No underscore, or one at the very end, means there is no hash, so the full input
            // path, not the display name, is the key.
            if (us < 0 || us == name.Length - 1) return file ?? string.Empty;
            var tail = name.Substring(us + 1);
            foreach (var ch in tail)
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F')))
                    return file ?? string.Empty;
            return tail.ToLowerInvariant();
        }

        private static string PackageDisplayName(string file)
        {
            // Only forward slashes separate folders here; a backslash path is returned whole.
            if (string.IsNullOrEmpty(file)) return "(none)";
            var slash = file.LastIndexOf('/');
            return slash >= 0 ? file.Substring(slash + 1) : file;
        }

        private string WriteVersionStamp(string clientPath, CatalogMod mod)
        {
            // Returns the relative stamp path written, or null when the mod declares none, the
            // catalog lacks values, or writing fails.
            if (mod == null || string.IsNullOrEmpty(mod.VersionFile)) return null;
            try
            {
                // Leading separators are trimmed because Path.Combine would treat a rooted second
                // part as absolute and drop clientPath.
                var relative = mod.VersionFile.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                var path = Path.Combine(clientPath, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var version = _catalog?.GameVersion ?? string.Empty;
                // Example: a content version of "1.2 # 4711b (beta)" gives the build "4711b".
                var build = BuildNumberOf(_catalog?.ContentVersion);
                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(build))
                {
                    Logger.Warn("Version stamp NOT written for " + mod.Id + ": catalog gives version=\"" + version + "\" build=\"" + build +
                                "\" - a half-filled stamp reads as unusable and sends the checker to the registry instead");
                    return null;
                }
                // The date is the local day in dd-MM-yyyy form with the invariant culture, so it
                // does not depend on the user's locale.
                var json = "{" + Environment.NewLine +
                           "    \"version\": \"" + version + "\"," + Environment.NewLine +
                           "    \"build\": \"" + build + "\"," + Environment.NewLine +
                           "    \"date\": \"" + DateTime.Now.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) + "\"" + Environment.NewLine +
                           "}" + Environment.NewLine;
                File.WriteAllText(path, json);
                Logger.Info("Version stamp written: " + relative + " (" + version + " #" + build + ")");
                return relative;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not write the version stamp for " + mod.Id, ex);
                return null;
            }
        }

        private void RefreshVersionStamp(string clientPath, Dictionary<string, ManifestEntry> manifest, bool forwardOnly = false)
        {
            try
            {
                // The stamp is recognised by file name alone: the default stamp name or the file
                // name of any version file a catalog mod declares.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { VersionStampFileName };
                foreach (var file in _catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods)
                             .SelectMany(FlattenCatalogMod).Select(m => m.VersionFile).Where(f => !string.IsNullOrEmpty(f)))
                    names.Add(Path.GetFileName(file));

                // The first installed manifest file with a stamp name wins; only if none is listed
                // is the disk searched for a declared stamp.
                var relative = manifest.Values.Where(entry => entry?.Files != null).SelectMany(entry => entry.Files)
                    .FirstOrDefault(file => !string.IsNullOrEmpty(file) && names.Contains(Path.GetFileName(file)));
                if (string.IsNullOrEmpty(relative))
                    relative = DeclaredStampOnDisk(clientPath);
                if (string.IsNullOrEmpty(relative)) return;

                var path = Path.Combine(clientPath, relative);
                if (!File.Exists(path)) return;

                var values = InstallValues();
                // Both the four-part game version and the release are required, because the fields
                // are rewritten unconditionally below.
                if (string.IsNullOrEmpty(values["GameVersion4"]) || string.IsNullOrEmpty(values["Release"]))
                {
                    Logger.Warn("Version stamp left alone: catalog gives version=\"" + values["GameVersion4"] + "\" build=\"" + values["Release"] +
                                "\" - refusing to blank a stamp that is already correct");
                    return;
                }

                var original = File.ReadAllText(path);
                // In forward-only mode a stamp at or ahead of the catalog, or a catalog value that
                // does not parse, leaves the file alone.
                if (forwardOnly && !StampIsBehind(ReadJsonField(original, "version"), ReadJsonField(original, "build"),
                        values["GameVersion4"], values["Release"]))
                    return;

                var text = original;
                var missing = new List<string>();
                // All three fields are replaced in memory before anything is written, so a stamp
                // lacking any one of them is left as it was rather than half-updated.
                foreach (var field in new[] { "version", "build", "date" })
                {
                    var key = field == "version" ? "GameVersion4" : field == "build" ? "Release" : "Date";
                    var replaced = ReplaceJsonField(text, field, values[key]);
                    if (replaced == null)
                        missing.Add(field);
                    else
                        text = replaced;
                }
                if (missing.Count > 0)
                {
                    Logger.Warn("Version stamp left alone, fields not found: " + string.Join(", ", missing) + " in " + relative);
                    return;
                }
                // Identical text is not written back, so an up-to-date stamp file is not touched.
                if (string.Equals(text, original, StringComparison.Ordinal)) return;

                File.WriteAllText(path, text);
                Logger.Info("Version stamp refreshed: " + relative + " (" + values["GameVersion4"] + " #" + values["Release"] + ")" +
                            (forwardOnly ? ", the mods on disk were already this catalog's" : string.Empty));
            }
            catch (IOException ex) when (forwardOnly)
            {
                // Only in forward-only mode is an IO failure such as a locked file logged at info
                // level; otherwise it reaches the general handler and is logged as an error.
                Logger.Info("Version stamp not brought up to the catalog now: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not refresh the version stamp", ex);
            }
        }

        public void BringVersionStampUpToDate(string clientPath)
        {
            // Public entry that only moves the stamp forward; a missing client path or catalog
            // does nothing.
            if (string.IsNullOrEmpty(clientPath) || _catalog == null) return;
            Dictionary<string, ManifestEntry> manifest;
            try
            {
                manifest = LoadManifest(clientPath);
            }
            catch (Exception ex)
            {
                Logger.Info("Version stamp not checked, the list of installed mods could not be read: " + ex.Message);
                return;
            }
            // A null manifest becomes an empty one so the stamp can still be found through the
            // catalog's declared files on disk.
            RefreshVersionStamp(clientPath, manifest ?? new Dictionary<string, ManifestEntry>(), true);
        }

        private string DeclaredStampOnDisk(string clientPath)
        {
            // Declared version files are tried in catalog order; the first that exists under the
            // client is returned in relative, normalized form.
            foreach (var file in _catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods)
                         .SelectMany(FlattenCatalogMod).Select(mod => mod.VersionFile).Where(f => !string.IsNullOrEmpty(f)))
            {
                var relative = file.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                if (File.Exists(Path.Combine(clientPath, relative)))
                    return relative;
            }
            return null;
        }

        private static string ReplaceJsonField(string text, string field, string value)
        {
            // Group 1 captures the quoted key, colon and opening quote; the old value runs up to
            // the next quote.
            var regex = new Regex("(\"" + Regex.Escape(field) + "\"\\s*:\\s*\")[^\"]*");
            if (!regex.IsMatch(text)) return null;
            // Only the first occurrence is replaced; the value is inserted through a match
            // evaluator, so a "$" in it is taken literally rather than as a substitution.
            return regex.Replace(text, match => match.Groups[1].Value + (value ?? string.Empty), 1);
        }

        private static string ReadJsonField(string text, string field)
        {
            // A field counts only if its value is a quoted string with a closing quote; otherwise
            // null.
            var match = Regex.Match(text ?? string.Empty, "\"" + Regex.Escape(field) + "\"\\s*:\\s*\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static bool StampIsBehind(string stampVersion, string stampBuild, string version, string build)
        {
            // A catalog version or build that does not parse never counts as newer, so the stamp
            // is kept.
            if (!Version.TryParse(version ?? string.Empty, out var target) || !int.TryParse(build, out var targetBuild))
                return false;
            // A stamp whose own version or build does not parse is treated as behind and gets
            // rewritten.
            if (!Version.TryParse(stampVersion ?? string.Empty, out var stamp) || !int.TryParse(stampBuild, out var stampBuildNumber))
                return true;
            var cmp = Padded(stamp).CompareTo(Padded(target));
            return cmp < 0 || (cmp == 0 && stampBuildNumber < targetBuild);
        }

        private static Version Padded(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }

        private static string BuildNumberOf(string contentVersion)
        {
            // No "#" means no build; the build is the run of letters and digits right after it,
            // leading spaces skipped.
            if (string.IsNullOrEmpty(contentVersion)) return string.Empty;
            var hash = contentVersion.IndexOf('#');
            if (hash < 0) return string.Empty;
            var rest = contentVersion.Substring(hash + 1).TrimStart();
            var length = 0;
            while (length < rest.Length && char.IsLetterOrDigit(rest[length]))
                length++;
            return rest.Substring(0, length);
        }

        private static System.Collections.Generic.IEnumerable<CatalogMod> FlattenCatalogMod(CatalogMod mod)
        {
            // Depth-first and parent first, so the order matches the catalog's nesting; it reads
            // Children without a null check.
            yield return mod;
            foreach (var child in mod.Children)
                foreach (var sub in FlattenCatalogMod(child))
                    yield return sub;
        }

        private static bool HasSelectedDescendant(CatalogMod mod, ISet<string> selectedIds)
        {
            // Searches every depth below mod, not just direct children.
            return mod.Children.Any(child => selectedIds.Contains(child.Id) || HasSelectedDescendant(child, selectedIds));
        }

        // Ids of mods that are disabled, or sit under a disabled category, group or parent mod.
        private HashSet<string> BlockedIds()
        {
            var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void Walk(CatalogMod mod, bool inherited)
            {
                // The blocked state is passed down, so enabled children under a disabled parent
                // are blocked too; mods without an id are walked but not recorded.
                var isBlocked = inherited || !mod.Enabled;
                if (isBlocked && !string.IsNullOrEmpty(mod.Id))
                    blocked.Add(mod.Id);
                foreach (var child in mod.Children)
                    Walk(child, isBlocked);
            }

            if (_catalog == null) return blocked;
            foreach (var category in _catalog.Categories)
                foreach (var group in category.Groups)
                    foreach (var mod in group.Mods)
                        Walk(mod, !category.Enabled || !group.Enabled);
            return blocked;
        }

        public List<CatalogFont> FontsFor(IEnumerable<string> desiredIds)
        {
            var fonts = new List<CatalogFont>();
            if (_catalog == null || desiredIds == null) return fonts;

            // Blocked ids are removed even when requested, so their fonts and the implicit groups
            // they would trigger drop out.
            var selectedIds = new HashSet<string>(desiredIds, StringComparer.OrdinalIgnoreCase);
            selectedIds.ExceptWith(BlockedIds());
            if (selectedIds.Count == 0) return fonts;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void Add(IEnumerable<CatalogFont> list)
            {
                // Fonts are deduplicated by file name ignoring case; the first occurrence, in
                // catalog order and then implicit groups, is kept.
                foreach (var font in list)
                    if (font != null && seen.Add(font.File))
                        fonts.Add(font);
            }

            foreach (var mod in _catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).SelectMany(FlattenCatalogMod))
            {
                // A mod's fonts count when it is selected or any descendant is, so parents supply
                // fonts to their selected children.
                if (mod.Fonts.Count > 0 && (selectedIds.Contains(mod.Id) || HasSelectedDescendant(mod, selectedIds)))
                    Add(mod.Fonts);
            }
            // An implicit font group is included when any one of its mod ids is still selected.
            foreach (var group in _catalog.ImplicitFonts.Where(g => g.ModIds.Any(id => selectedIds.Contains(id))))
                Add(group.Fonts);
            return fonts;
        }

        private static List<CatalogFont> NotInWindows(List<CatalogFont> fonts)
        {
            // An empty list is returned as is, without reading the registered font names.
            if (fonts.Count == 0) return fonts;
            var registered = FontService.RegisteredNames();
            return fonts.Where(font => !FontService.IsPresent(font, registered)).ToList();
        }

        public List<CatalogFont> MissingFonts(string clientPath)
        {
            // Uses the selection recorded for the installed client, so the answer reflects what is
            // on disk.
            var needed = FontsFor(InstalledSelectionIds(clientPath));
            var missing = NotInWindows(needed);
            if (needed.Count > 0)
                Logger.Info("Fonts the installed mods need: " + needed.Count + ", " +
                            (missing.Count == 0 ? "all in Windows" : "missing: " + string.Join(", ", missing.Select(font => font.Name))));
            return missing;
        }

        /// <summary>
        /// Returns null when no font failed, otherwise the FontsFailed text built from the failed
        /// names and the first error message.
        /// </summary>
        public string EnsureFonts(IEnumerable<string> desiredIds, System.Action<InstallProgress> report, System.Func<bool> canceled = null)
        {
            var failed = new List<string>();
            string firstError = null;
            var installed = 0;
            try
            {
                var needed = FontsFor(desiredIds);
                var missing = NotInWindows(needed);
                if (needed.Count > 0)
                    Logger.Info("Fonts: " + needed.Count + " needed by the selection, " +
                                (missing.Count == 0 ? "all in Windows already" : missing.Count + " to install"));
                foreach (var font in missing)
                {
                    // Fonts left after cancellation are neither installed nor reported as
                    // failures.
                    if (canceled != null && canceled())
                    {
                        Logger.Info("Fonts: stopped by the user, " + installed + " installed");
                        break;
                    }
                    try
                    {
                        var local = LocalFont(font, report, canceled);
                        report?.Invoke(new InstallProgress { Text = Labels.Installing + " " + font.Name });
                        // A null result from FontService.Install is counted neither as installed
                        // nor as failed.
                        if (FontService.Install(font, local) != null)
                            installed++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Font " + font.Name + " could not be installed", ex);
                        failed.Add(font.Name);
                        firstError = firstError ?? ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Fonts could not be checked", ex);
                firstError = firstError ?? ex.Message;
                // A failure outside the per-font loop still needs a name in the list so a message
                // is returned; "?" stands in for it.
                if (failed.Count == 0) failed.Add("?");
            }
            finally
            {
                // The change is announced only when at least one font went in, including when the
                // loop stopped early or threw.
                if (installed > 0)
                    FontService.AnnounceChange();
            }
            return failed.Count != 0 ? string.Format(Labels.FontsFailed, string.Join(", ", failed), firstError) : null;
        }

        private string LocalFont(CatalogFont font, System.Action<InstallProgress> report, System.Func<bool> canceled)
        {
            // The font is fetched through the same local package path as mod packages, keyed by
            // its file and size.
            var package = new CatalogPackage { File = font.File, SizeKb = font.SizeKb };
            var label = "font " + font.Name;
            var path = EnsureLocalPackage(package, label, string.Empty, font.Name, report, canceled);
            if (VerifyPackageHash(path, label)) return path;
            // A failed check on a file outside the cache throws at once; only a cached copy is
            // deleted and downloaded a second time.
            if (!IsInCache(path))
                throw new InvalidDataException("The font file is not the one the catalog describes: " + path);
            TryDelete(path);
            path = EnsureLocalPackage(package, label, string.Empty, font.Name, report, canceled);
            if (VerifyPackageHash(path, label)) return path;
            TryDelete(path);
            throw new InvalidDataException("The font file failed the content check twice (antivirus or proxy interfering?): " + Path.GetFileName(path));
        }

        // Logs a manifest read failure once, not again while the same file fails for the same reason.
        private static void NoteManifestFailure(string clientPath, string path, string reason)
        {
            // Path and reason together form the key; the field is static, so all instances share
            // it, and a new path or reason logs again and replaces it.
            var key = path + "|" + reason;
            if (string.Equals(_lastManifestReadError, key, StringComparison.Ordinal)) return;
            _lastManifestReadError = key;
            Logger.Warn("Cannot read the install manifest in " + clientPath + ": " + reason);
        }
    }
}

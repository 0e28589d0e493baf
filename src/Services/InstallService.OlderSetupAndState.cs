/*
 * Manages what the installer records about a game client. It reads the ownership manifest XML into
 * a ManifestState, derives installed counts and selection ids from it, removes every recorded mod,
 * and writes or refreshes a small JSON version stamp. Catalog helpers flatten the nested mod tree,
 * collect the ids blocked by disabled ancestors, build the implicit pseudo-mod and produce log
 * labels. Instance members work from the catalog given to the constructor. The static manifest
 * readers share one remembered failure string, so a repeated read error is logged once until a
 * read succeeds or a different failure appears.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;
using Wpf.Ui.Controls;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services;

/// <summary>
/// Reads the modpack catalog and installs the selected mods into a World of Tanks client.
/// </summary>
public partial class InstallService
{
    /// <summary>
    /// Name of the ownership manifest kept in the client root. ReadState treats a recently written
    /// sibling with a ".tmp" suffix as a write still in progress.
    /// </summary>
    public const string ManifestFileName = "calvomex_installed.xml";

    // User-maintained folder merged into the game into every install.
    public const string CustomModsDirName = "Calvomex_custom_mods";

    private const string RollbackDirName = ".calvomex_rollback";

    /// <summary>
    /// Readme text for the custom mods folder, in English and then Polish, with CRLF line endings.
    /// It describes the archive and direct-folder modes and the order: direct res_mods, then direct
    /// mods, then archives.
    /// </summary>
    private const string CustomModsReadme =
        "Calvomex_custom_mods\r\n" +
        "==================\r\n" +
        "\r\n" +
        "This folder installs your own mods automatically at the end of every apply\r\n" +
        "(after the catalog mods, so yours override them).\r\n" +
        "\r\n" +
        "Two ways to use it:\r\n" +
        "\r\n" +
        "1) Archives\r\n" +
        "   Put .zip / .7z / .rar archives in this folder or its subfolders. The\r\n" +
        "   archive should contain the game folder structure to extract, e.g.:\r\n" +
        "     res_mods\\version\\gui\\flash\\application.swf\r\n" +
        "     mods\\version\\my_mod.wotmod\r\n" +
        "\r\n" +
        "2) Direct folders\r\n" +
        "   Drop files straight into:\r\n" +
        "     mods\\version\\\r\n" +
        "     res_mods\\version\\\r\n" +
        "   The folder name \"version\" is replaced with the current game version on\r\n" +
        "   install. If you use a real version number instead, it is kept as is.\r\n" +
        "   Only the mods\\ and res_mods\\ folders are processed in direct mode;\r\n" +
        "   other folders placed here are ignored (use an archive for those).\r\n" +
        "\r\n" +
        "Order: direct res_mods first, then direct mods, then archives.\r\n" +
        "Existing files are overwritten. Remove a file from this folder and its\r\n" +
        "content is removed from the game on the next apply.\r\n" +
        "\r\n" +
        "------------------------------------------------------------------------\r\n" +
        "\r\n" +
        "Ten folder instaluje Twoje wlasne mody automatycznie na koncu kazdej\r\n" +
        "instalacji (po modach z katalogu, wiec Twoje je nadpisuja).\r\n" +
        "\r\n" +
        "Dwa sposoby uzycia:\r\n" +
        "\r\n" +
        "1) Archiwa\r\n" +
        "   Umiesc pliki .zip / .7z / .rar w tym folderze lub jego podfolderach.\r\n" +
        "   Archiwum ma zawierac strukture folderow gry do wypakowania, np.:\r\n" +
        "     res_mods\\version\\gui\\flash\\application.swf\r\n" +
        "     mods\\version\\my_mod.wotmod\r\n" +
        "\r\n" +
        "2) Foldery bezposrednie\r\n" +
        "   Wrzucaj pliki wprost do:\r\n" +
        "     mods\\version\\\r\n" +
        "     res_mods\\version\\\r\n" +
        "   Nazwa \"version\" jest zamieniana na aktualna wersje gry przy instalacji.\r\n" +
        "   Jesli uzyjesz prawdziwego numeru wersji, zostanie zachowany.\r\n" +
        "   W trybie bezposrednim przetwarzane sa tylko foldery mods\\ i res_mods\\;\r\n" +
        "   inne foldery tutaj sa ignorowane (uzyj dla nich archiwum).\r\n" +
        "\r\n" +
        "Kolejnosc: najpierw bezposredni res_mods, potem mods, na koncu archiwa.\r\n" +
        "Istniejace pliki sa nadpisywane. Usun plik z tego folderu, a jego\r\n" +
        "zawartosc zostanie usunieta z gry przy nastepnej instalacji.\r\n";

    /// <summary>
    /// Stored as given. ImplicitMod, both ModLabel overloads and BlockedIds cope with a null
    /// catalog, while the stamp helpers read its Categories directly.
    /// </summary>
    private readonly CatalogData _catalog;
    public InstallLabels Labels { get; set; } = new InstallLabels();

    public InstallService(CatalogData catalog)
    {
        _catalog = catalog;
        // Older .NET Framework defaults may leave TLS 1.2 out; make sure modern HTTPS services work.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
    }

    // Built-in pseudo-mod id (the catalog's implicit packages).
    public const string ImplicitId = "_implicit";

    // IDs that belong to the installer itself and must never collide with a
    // catalog mod.
    public const string CustomIdPrefix = "custom:";

    /// <summary>
    /// Always counted as a version stamp name by RefreshVersionStamp, together with the file names
    /// of every catalog-declared VersionFile.
    /// </summary>
    private const string VersionStampFileName = "AslainsModpackVersion.json";

    // The last manifest read failure, so each one is logged only once.
    static string? _lastManifestReadError;

    /// <summary>
    /// Archive extensions for the custom mods folder, the same three the readme lists.
    /// </summary>
    static readonly string[] CustomArchiveExtensions = { ".zip", ".7z", ".rar" };

    /// <summary>
    /// Matches a run of exactly 16 lower-case hex digits with no hex digit of either case on either
    /// side. A 17-digit run, or a 16-digit run that contains upper-case letters, yields no match.
    /// </summary>
    static readonly Regex PackageHashPattern = new Regex(@"(?<![0-9a-fA-F])[0-9a-f]{16}(?![0-9a-fA-F])");

    /// <summary>
    /// Helper file names, each base name listed with several alternative extensions.
    /// </summary>
    static readonly string[] HelperExecutableNames =
    {
        "CefSharp.BrowserSubprocess.exe", "CefSharp.BrowserSubprocess.old",
        "_panmod_msg.exe", "_panmod_msg.old", "_panmod_msg.pyd", "_panmod_msg.pyo", "_panmod_msg.pyquark", "_panmod_msg.pyc",
        "uninstall_helper.exe", "uninstall_helper.old", "uninstall_helper.pyd", "uninstall_helper.pyo", "uninstall_helper.pyquark", "uninstall_helper.pyc"
    };

    // In-memory cache of the ownership manifest (calvomex_installed.xml).
    static readonly object ManifestCacheLock = new object();
    /// <summary>
    /// Path of the cached manifest, guarded by ManifestCacheLock together with the stamp, length
    /// and entries below.
    /// </summary>
    static string? _manifestCachePath;
    static DateTime _manifestCacheStamp;
    /// <summary>
    /// Starts at -1, a value no real file length takes.
    /// </summary>
    static long _manifestCacheLength = -1;
    /// <summary>
    /// Parsed manifest entries keyed by string; null until something is cached.
    /// </summary>
    static Dictionary<string, ManifestEntry>? _manifestCache;

    public static bool IsReservedId(string id)
    {
        // Null or empty is never reserved. Matching ignores case, so "_IMPLICIT" and "Custom:foo"
        // are both reserved.
        return !string.IsNullOrEmpty(id)
            && (id.Equals(ImplicitId, StringComparison.OrdinalIgnoreCase)
                || id.StartsWith(CustomIdPrefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The catalog's implicit packages and actions as a pseudo-mod.
    /// </summary>
    private CatalogMod? ImplicitMod()
    {
        // No pseudo-mod when there is no catalog, or when it has neither implicit packages nor
        // implicit actions. A null list counts as empty.
        if (_catalog == null
            || ((_catalog.Implicit?.Count ?? 0) == 0 && (_catalog.ImplicitActions?.Count ?? 0) == 0))
        {
            return null;
        }
        var mod = new CatalogMod
        {
            Id = ImplicitId,
            Enabled = true,
            // Always first in install order.
            InstallOrder = int.MinValue
        };
        mod.Packages.AddRange(_catalog.Implicit);
        // Catalog-defined follow-up actions run together with the bundle.
        mod.Actions.AddRange(_catalog.ImplicitActions);
        return mod;
    }

    // Mod name for logs, preferring the localized one (falls back to Id).
    private static string ModLabel(CatalogMod? mod)
    {
        // Without localized entries the Id is used, and a null mod gives an empty string.
        if (mod?.Locs == null || mod.Locs.Count == 0) return mod?.Id ?? string.Empty;
        // PickLoc chooses the entry for the current language code. An empty or whitespace name
        // falls back to the Id.
        var loc = CatalogData.PickLoc(mod?.Locs, LocalizationService.CurrentCode);
        return !string.IsNullOrWhiteSpace(loc?.Name) ? loc.Name : mod?.Id ?? string.Empty;
    }

    // Mod name by Id, looked up in the catalog. Falls back to the Id.
    private string ModLabel(string modId)
    {
        // A null or empty id comes back unchanged, as does any id when the catalog has no
        // categories.
        if (string.IsNullOrEmpty(modId) || _catalog?.Categories == null) return modId;
        // Searches every mod and all nested children. The first case-insensitive Id match wins.
        var hit = _catalog.Categories
            .SelectMany(c => c.Groups).SelectMany(g => g.Mods)
            .SelectMany(FlattenCatalogMod)
            .FirstOrDefault(m => string.Equals(m.Id, modId, StringComparison.OrdinalIgnoreCase));
        return hit != null ? ModLabel(hit) : modId;
    }

    // The hex hash after the last underscore of a package file name, lower-cased;
    // the whole path when the name carries no such hash.
    private static string ContentKeyOf(string file)
    {
        // Example: "res/pack_9F3a.wotmod" gives display name "pack_9F3a.wotmod", then "pack_9F3a",
        // then hash "9F3a", returned as "9f3a". "pack_v2.zip" has non-hex "v2", so the full path
        // is returned. Unlike PackageHashPattern, this accepts any length and either case.
        string name = PackageDisplayName(file);
        int dot = name.LastIndexOf('.');
        // Requiring dot > 0 keeps a name that starts with a dot whole.
        if (dot > 0) name = name.Substring(0, dot);
        int underscore = name.LastIndexOf('_');
        // No underscore, or an underscore as the last character, means there is no hash to take.
        if (underscore < 0 || underscore == name.Length - 1) return file ?? string.Empty;
        string hash = name.Substring(underscore + 1);
        foreach (char ch in hash)
        {
            bool hex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
            if (!hex) return file ?? string.Empty;
        }
        return hash.ToLowerInvariant();
    }

    private static string PackageDisplayName(string file)
    {
        // Only '/' counts as a separator, so a backslash path is returned whole. Null or empty
        // gives "(none)".
        if (string.IsNullOrEmpty(file)) return "(none)";
        int slash = file.LastIndexOf('/');
        return slash >= 0 ? file.Substring(slash + 1) : file;
    }

    // Writes the mod's version stamp file; returns its client-relative path, or null.
    private string? WriteVersionStamp(string clientPath, CatalogMod mod)
    {
        // Mods without a VersionFile get no stamp.
        if (mod == null || string.IsNullOrEmpty(mod.VersionFile)) return null;
        try
        {
            // Catalog paths use '/'. They are converted to the platform separator and stripped of
            // leading separators, so Path.Combine does not treat them as rooted and discard
            // clientPath.
            string rel = mod.VersionFile.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            string path = Path.Combine(clientPath, rel);
            // Creates any missing parent folders before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string version = _catalog?.GameVersion ?? string.Empty;
            string build = BuildNumberOf(_catalog?.ContentVersion);
            // Both values are required. When either is empty nothing is written and an existing
            // stamp file stays as it was.
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(build))
            {
                Logger.Warn("Version stamp NOT written for " + mod.Id + ": catalog gives version=\"" + version + "\" build=\"" + build
                    + "\" - a half-filled stamp reads as unusable and sends the checker to the registry instead");
                return null;
            }
            // Values are inserted as they are. The date is local time in day-month-year form.
            string json = "{" + Environment.NewLine
                + "    \"version\": \"" + version + "\"," + Environment.NewLine
                + "    \"build\": \"" + build + "\"," + Environment.NewLine
                + "    \"date\": \"" + DateTime.Now.ToString("dd-MM-yyyy") + "\"" + Environment.NewLine
                + "}" + Environment.NewLine;
            File.WriteAllText(path, json);
            Logger.Info("Version stamp written: " + rel + " (" + version + " #" + build + ")");
            return rel;
        }
        catch (Exception ex)
        {
            // Failures are logged and reported as null, the same result as a mod without a stamp.
            Logger.Error("Could not write the version stamp for " + mod.Id, ex);
            return null;
        }
    }

    // Updates the fields of an existing version stamp in place.
    private void RefreshVersionStamp(string clientPath, Dictionary<string, ManifestEntry> manifest)
    {
        // Best effort: every exception is logged and none reaches the caller.
        try
        {
            // Candidate names are the fixed stamp name plus the file name of each catalog
            // VersionFile, compared case-insensitively by file name only.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { VersionStampFileName };
            foreach (string file in _catalog.Categories
                .SelectMany(c => c.Groups).SelectMany(g => g.Mods)
                .SelectMany(FlattenCatalogMod)
                .Select(m => m.VersionFile)
                .Where(f => !string.IsNullOrEmpty(f)))
            {
                names.Add(Path.GetFileName(file));
            }

            // The first manifest-recorded file whose name matches wins, and its path is used as
            // stored in the manifest.
            string? rel = manifest.Values
                .Where(entry => entry?.Files != null)
                .SelectMany(entry => entry.Files)
                .FirstOrDefault(f => !string.IsNullOrEmpty(f) && names.Contains(Path.GetFileName(f)));
            // Falls back to a catalog-declared stamp found on disk when the manifest records none.
            if (string.IsNullOrEmpty(rel)) rel = DeclaredStampOnDisk(clientPath);
            if (string.IsNullOrEmpty(rel)) return;

            string path = Path.Combine(clientPath, rel);
            // Only an existing file is edited; this method never creates one.
            if (!File.Exists(path)) return;

            // InstallValues supplies the GameVersion4, Release and Date values read below.
            var values = InstallValues();
            if (string.IsNullOrEmpty(values["GameVersion4"]) || string.IsNullOrEmpty(values["Release"]))
            {
                Logger.Warn("Version stamp left alone: catalog gives version=\"" + values["GameVersion4"] + "\" build=\"" + values["Release"]
                    + "\" - refusing to blank a stamp that is already correct");
                return;
            }

            string original = File.ReadAllText(path);
            string text = original;
            var missing = new List<string>();
            // The JSON fields version, build and date take GameVersion4, Release and Date. All
            // three must be found; if any is missing the file is left untouched, even though the
            // others could be replaced.
            foreach (string field in new[] { "version", "build", "date" })
            {
                string key = field == "version" ? "GameVersion4" : field == "build" ? "Release" : "Date";
                string? replaced = ReplaceJsonField(text, field, values[key]);
                if (replaced == null) missing.Add(field);
                else text = replaced;
            }
            if (missing.Count > 0)
            {
                Logger.Warn("Version stamp left alone, fields not found: " + string.Join(", ", missing) + " in " + rel);
                return;
            }
            // Skips the write when nothing changed, so the file's timestamp is kept.
            if (string.Equals(text, original, StringComparison.Ordinal)) return;

            File.WriteAllText(path, text);
            Logger.Info("Version stamp refreshed: " + rel + " (" + values["GameVersion4"] + " #" + values["Release"] + ")");
        }
        catch (Exception ex)
        {
            Logger.Error("Could not refresh the version stamp", ex);
        }
    }

    // The first catalog-declared version stamp that exists in the client.
    private string? DeclaredStampOnDisk(string clientPath)
    {
        // Walk order is category, group, mod, then each mod before its children. The first
        // declared stamp that exists wins.
        foreach (string file in _catalog.Categories
            .SelectMany(c => c.Groups).SelectMany(g => g.Mods)
            .SelectMany(FlattenCatalogMod)
            .Select(mod => mod.VersionFile)
            .Where(f => !string.IsNullOrEmpty(f)))
        {
            // Same normalization as WriteVersionStamp, so the path returned matches the one
            // written there.
            string rel = file.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            if (File.Exists(Path.Combine(clientPath, rel))) return rel;
        }
        return null;
    }

    // Replaces the first string value of a JSON field; null when the field is absent.
    private static string? ReplaceJsonField(string text, string field, string value)
    {
        // Group 1 holds the quoted field name, the colon and the opening quote. The value runs to
        // the next double quote. Example: "build" : "123" with value "456" becomes "build" :
        // "456". A non-string value such as a number does not match, so null is returned.
        var pattern = new Regex("(\"" + Regex.Escape(field) + "\"\\s*:\\s*\")[^\"]*");
        if (!pattern.IsMatch(text)) return null;
        // A count of 1 replaces only the first occurrence, and a null value becomes empty.
        return pattern.Replace(text, match => match.Groups[1].Value + (value ?? string.Empty), 1);
    }

    // The build number after '#' in the catalog's content version.
    private static string BuildNumberOf(string? contentVersion)
    {
        // Example: "1.2 # 45b-x" gives "45b-x" after '#' and trimming, and the leading run of
        // letters and digits is "45b". Input with no '#' gives an empty string.
        if (string.IsNullOrEmpty(contentVersion)) return string.Empty;
        int hash = contentVersion.IndexOf('#');
        if (hash < 0) return string.Empty;
        string rest = contentVersion.Substring(hash + 1).TrimStart();
        int length = 0;
        while (length < rest.Length && char.IsLetterOrDigit(rest[length])) length++;
        return rest.Substring(0, length);
    }

    /// <summary>
    /// Pre-order, depth-first: the mod itself, then each child's subtree in list order.
    /// </summary>
    private static IEnumerable<CatalogMod> FlattenCatalogMod(CatalogMod mod)
    {
        yield return mod;
        foreach (var child in mod.Children)
            foreach (var descendant in FlattenCatalogMod(child))
                yield return descendant;
    }

    private static bool HasSelectedDescendant(CatalogMod mod, ISet<string> selectedIds)
    {
        // Looks only at descendants, at any depth; the mod's own id is not checked.
        return mod.Children.Any(child => selectedIds.Contains(child.Id) || HasSelectedDescendant(child, selectedIds));
    }

    // Ids of mods that are disabled themselves or sit under a disabled category, group or parent.
    private HashSet<string> BlockedIds()
    {
        // Walk passes the off state down, so a disabled ancestor blocks every descendant even when
        // they are enabled. Mods with an empty Id are not added but still pass the state on.
        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Walk(CatalogMod mod, bool inherited)
        {
            bool off = inherited || !mod.Enabled;
            if (off && !string.IsNullOrEmpty(mod.Id)) blocked.Add(mod.Id);
            foreach (var child in mod.Children) Walk(child, off);
        }
        // A null catalog yields an empty set.
        if (_catalog == null) return blocked;
        foreach (var category in _catalog.Categories)
            foreach (var group in category.Groups)
                foreach (var mod in group.Mods)
                    Walk(mod, !category.Enabled || !group.Enabled);
        return blocked;
    }

    private static void NoteManifestFailure(string clientPath, string path, string reason)
    {
        // Only the last path-and-reason pair is remembered. The same failure repeats silently, a
        // different one is logged, and a successful ReadState clears it so a later recurrence is
        // logged again.
        string key = path + "|" + reason;
        if (string.Equals(_lastManifestReadError, key, StringComparison.Ordinal)) return;
        _lastManifestReadError = key;
        Logger.Warn($"Cannot read the install manifest in {clientPath}: {reason}");
    }

    public static ManifestState ReadState(string clientPath)
    {
        var state = new ManifestState();
        // An empty client path is reported as a missing manifest, not as an error.
        if (string.IsNullOrEmpty(clientPath)) { state.Missing = true; return state; }
        string path = Path.Combine(clientPath, ManifestFileName);
        try
        {
            if (!File.Exists(path))
            {
                var tmp = new FileInfo(path + ".tmp");
                // A missing manifest with a ".tmp" file written within the last minute is reported
                // as a failure rather than as missing. An older ".tmp" is ignored.
                if (tmp.Exists && DateTime.UtcNow - tmp.LastWriteTimeUtc < TimeSpan.FromMinutes(1))
                {
                    state.Ok = false;
                    state.Error = "the manifest is being written";
                    NoteManifestFailure(clientPath, path, state.Error);
                    return state;
                }
                state.Missing = true;
                // A clean "missing" result clears the remembered failure.
                _lastManifestReadError = null;
                return state;
            }
            var root = XDocument.Load(path).Root;
            if (root == null) { state.Ok = false; state.Error = "the manifest has no root element"; NoteManifestFailure(clientPath, path, state.Error); return state; }
            state.Version = (string?)root.Attribute("Version") ?? string.Empty;
            // Installed comes from the Id attribute of top-level Mod elements. Blank ids are
            // dropped and duplicates are kept.
            state.Installed = root.Elements("Mod")
                .Select(m => (string?)m.Attribute("Id"))
                .Where(id => !string.IsNullOrEmpty(id)).Cast<string>().ToList();
            // Without a Selections element, SavedSelection is not assigned. InstalledCount and
            // ReadSelectionIds treat null as "no saved selection".
            var sel = root.Element("Selections");
            if (sel != null)
                state.SavedSelection = sel.Elements("Mod")
                    .Select(m => (string?)m.Attribute("Id"))
                    .Where(id => !string.IsNullOrEmpty(id)).Cast<string>().ToList();
            _lastManifestReadError = null;
            return state;
        }
        catch (Exception ex)
        {
            // Parse and I/O errors become Ok = false with the exception message; nothing is
            // thrown.
            state.Ok = false; state.Error = ex.Message;
            NoteManifestFailure(clientPath, path, ex.Message);
            return state;
        }
    }

    public static int InstalledCount(string clientPath)
    {
        return InstalledCount(ReadState(clientPath));
    }

    // Installed mods, limited to the saved selection when there is one; custom mods always count.
    public static int InstalledCount(ManifestState state)
    {
        // Duplicates are removed case-insensitively. Example: installed A, a, custom:x, B with
        // saved selection [B] gives distinct A, custom:x, B, and custom:x plus B count, so the
        // result is 2.
        var installed = state.Installed.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (state.SavedSelection == null) return installed.Count;
        var selectedIds = new HashSet<string>(state.SavedSelection, StringComparer.OrdinalIgnoreCase);
        return installed.Count(id => id.StartsWith(CustomIdPrefix, StringComparison.OrdinalIgnoreCase) || selectedIds.Contains(id));
    }

    public static List<string> InstalledIds(string clientPath)
    {
        return ReadState(clientPath).Installed;
    }

    public static List<string> InstalledSelectionIds(string clientPath)
    {
        return ReadState(clientPath).Selection;
    }

    // The manifest situation behind a selection read: NoManifest for a missing
    // manifest, InstalledMods for one without saved selections, Selections for
    // one with them, Unreadable when it could not be read at all.
    public static ManifestSelectionSource ReadSelectionIds(string clientPath, out List<string> ids)
    {
        var state = ReadState(clientPath);
        // ids is set in every case, even Unreadable or NoManifest: the saved selection when there
        // is one, otherwise the installed list. Ok is checked before Missing.
        ids = state.SavedSelection ?? state.Installed;
        if (!state.Ok) return ManifestSelectionSource.Unreadable;
        if (state.Missing) return ManifestSelectionSource.NoManifest;
        if (state.SavedSelection == null) return ManifestSelectionSource.InstalledMods;
        return ManifestSelectionSource.Selections;
    }

    public static void UninstallAll(string clientPath, Action<InstallProgress>? report = null)
    {
        string? version = null;
        // A failed version detection is ignored. A null version is passed to RemoveFiles and skips
        // recreating the version folders.
        try { version = DetectVersionFolder(clientPath); }
        catch { }

        var manifest = LoadManifest(clientPath);
        // Total file count across entries, used only for the progress percentage.
        long totalFiles = manifest.Values.Sum(entry => (long)entry.Files.Count);
        // Owner counts are taken over the whole manifest before anything is removed. For each
        // entry they are passed to ReleaseOwnership, and the set from FilesOwnedByOthers goes to
        // RemoveFiles.
        var owners = CountOwners(manifest);
        DateTime started = DateTime.UtcNow;
        int modCount = manifest.Count;
        long done = 0;

        // Iterates a ToList snapshot because entries are removed from the dictionary inside the
        // loop, and changing a Dictionary during its own enumeration throws.
        foreach (var pair in manifest.ToList())
        {
            // Reported before each entry with the files done so far. An ETA of -1 means no
            // estimate.
            report?.Invoke(new InstallProgress
            {
                Text = pair.Key,
                Done = done,
                Total = totalFiles,
                Percent = totalFiles > 0 ? done * 100.0 / totalFiles : 0,
                EtaSeconds = -1
            });
            // Per entry: restore client files, release ownership, remove files, remove keeps not
            // marked KeepOnDelete, then drop shortcuts.
            CatalogActionInstaller.RestoreClientFiles(clientPath, pair.Value.Restores);
            ReleaseOwnership(owners, pair.Value);
            RemoveFiles(clientPath, version, pair.Value.Files, FilesOwnedByOthers(owners, pair.Value), pair.Value.OwnFolders);
            RemoveFiles(clientPath, version,
                pair.Value.Keeps.Where(kept => !kept.KeepOnDelete).Select(kept => kept.Path).ToList(),
                null, null);
            DropShortcuts(pair.Value);
            manifest.Remove(pair.Key);
            done += pair.Value.Files.Count;
        }

        report?.Invoke(new InstallProgress
        {
            Text = string.Empty,
            Done = totalFiles,
            Total = totalFiles,
            Percent = 100,
            EtaSeconds = -1
        });
        Logger.Info($"Removed {modCount} mod(s), {totalFiles} file(s) in {(long)(DateTime.UtcNow - started).TotalSeconds}s");
        // The manifest file is deleted only after every entry has been processed.
        TryDelete(Path.Combine(clientPath, ManifestFileName));
        // Version folders are recreated only when the version was detected.
        if (version != null) EnsureVersionFolders(clientPath, version);
        TryClearGameDataCache(clientPath);
        Logger.Info($"All mods uninstalled from {clientPath}");
    }

    private static void TryClearGameDataCache(string clientPath)
    {
        try
        {
            // The cache file in the client root; nothing happens when it is absent. Failures are
            // logged only.
            string path = Path.Combine(clientPath, "data.wgpdc");
            if (File.Exists(path))
            {
                File.Delete(path);
                Logger.Info("Cleared game data cache (data.wgpdc)");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to clear game data cache", ex);
        }
    }

    // The first of the client, mods and res_mods folders that cannot be written to, or null.
    private static string? FirstUnwritableFolder(string clientPath, string version)
    {
        // Checks the client root, then the mods root, then the res_mods root for the version,
        // stopping at the first failure.
        foreach (string folder in new[]
        {
            clientPath,
            Path.Combine(clientPath, Brand.ModsRoot(version)),
            Path.Combine(clientPath, Brand.ResModsRoot(version))
        })
        {
            var refusal = WriteRefusal(folder);
            if (refusal != null)
            {
                Logger.Error($"Install refused: cannot write into {folder}", refusal);
                return folder;
            }
        }
        return null;
    }

    private static Exception? WriteRefusal(string folder)
    {
        // A folder not yet created is tested at its nearest existing ancestor, where it would be
        // created.
        string? existing = NearestExistingFolder(folder);
        if (existing == null) return new DirectoryNotFoundException(folder);
        // The probe file is written and deleted. On failure a delete is still tried and the
        // exception is returned; null means the write succeeded.
        string probe = Path.Combine(existing, ".calvomex_write_test");
        try
        {
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return null;
        }
        catch (Exception ex)
        {
            TryDelete(probe);
            return ex;
        }
    }

    private static string? NearestExistingFolder(string folder)
    {
        // Walks upward through GetDirectoryName until it returns null or empty past the root.
        for (string? current = folder; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (Directory.Exists(current)) return current;
        }
        return null;
    }

    public static long InstalledBytes(string clientPath)
    {
        long total = 0;
        try
        {
            foreach (var entry in LoadManifest(clientPath).Values)
            {
                // A positive recorded byte count is used as it is. Otherwise the sizes of the
                // listed files still on disk are summed. A scan error is logged and the partial
                // total is returned.
                if (entry.Bytes > 0)
                {
                    total += entry.Bytes;
                    continue;
                }
                foreach (string file in entry.Files)
                {
                    var info = new FileInfo(Path.Combine(clientPath, file));
                    if (info.Exists) total += info.Length;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Installed size scan failed for {clientPath}", ex);
        }
        return total;
    }

    public static int ForeignFileCount(string clientPath)
    {
        return ForeignFiles(clientPath).Count;
    }
}

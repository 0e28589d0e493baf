/*
 * Builds the mod catalog the manager shows. It reads a root document that lists one catalog
 * location per game build, picks a build, mirrors that build's catalog files into a folder under
 * the data directory, and parses the mirrored copies into a CatalogData. LoadCatalog drives the
 * sequence: TryReadRoot fills the setup, version and message fields that LoadCatalog later copies
 * onto the catalog. LoadCatalog then sets _localDirectory, which TryMirrorFile, ParseCatalog,
 * ReadLocalizations and LoadConflicts all read, so it has to be set before they run. Sources can
 * be HTTP URLs or local folders, and IsHttp decides which branch each fetch takes, while every
 * mirror copy passes through ResolveInsideMirror so it cannot land outside the Server mirror
 * folder. Preview files are fetched later and in parallel, with a static claim set keeping two
 * threads off the same destination.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Services.Catalog;

public class CatalogService
{
    /// <summary>
    /// Supplies the data directory, the developer options and the user's language that the load
    /// reads.
    /// </summary>
    private readonly ConfigurationService _configuration;

    /// <summary>
    /// Mirror folder of the build picked by the last LoadCatalog. The private readers use it with
    /// the null-forgiving operator, so they rely on LoadCatalog having set it first.
    /// </summary>
    private string? _localDirectory;
    /// <summary>
    /// Source location chosen by the last LoadCatalog, or null when no source was picked.
    /// MirrorDeferredPreviews does nothing while it is null.
    /// </summary>
    private string? _cacheLocation;
    /// <summary>
    /// Filled by TryReadRoot from the root document and copied onto every loaded catalog. When the
    /// server does not answer they keep the values from the last successful read, or null if there
    /// was none.
    /// </summary>
    private string? _setupUrl;
    private string? _setupSha256;
    private string? _appVersion;

    /// <summary>
    /// Reset to null on every answer from the server, so a message removed from the root document
    /// disappears on the next load.
    /// </summary>
    private string? _messageId;

    /// <summary>
    /// Total tries per HTTP fetch in FetchText. The failure of the last try is not caught there and
    /// reaches the caller.
    /// </summary>
    private const int FetchAttempts = 3;
    /// <summary>
    /// Milliseconds, so 15 seconds, applied by CompressedWebClient to both the response wait and
    /// each stream read.
    /// </summary>
    private const int FetchTimeoutMs = 15000;
    /// <summary>
    /// File kept in each build's mirror folder that holds one tab-separated ETag line per mirrored
    /// catalog file.
    /// </summary>
    private const string ValidatorsFileName = "validators";
    /// <summary>
    /// Message texts keyed by language code. The case-insensitive comparer makes "EN" and "en"
    /// share one slot.
    /// </summary>
    private readonly Dictionary<string, string> _messageTexts = new(StringComparer.OrdinalIgnoreCase);

    public CatalogService(ConfigurationService configuration)
    {
        _configuration = configuration;
        // The OR adds TLS 1.2 to the process-wide protocols that WebClient requests may use, and
        // keeps any protocols that were already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// &lt;DataDirectory&gt;\.Cache\Server. An unversioned catalog is mirrored directly here, and
    /// each build goes into a subfolder named after its version.
    /// </summary>
    private string ServerMirrorRoot =>
        Path.Combine(_configuration.DataDirectory, ".Cache", "Server");
    
    /// <summary>
    /// One download's worth of catalog: the shared catalog root, then - per entry - that build's own
    /// folder, its own Configuration and its own mods. A folder without a Configuration is not a
    /// build. gameVersion picks the build.
    /// </summary>
    public CatalogData? LoadCatalog(string? gameVersion = null,
        Action<string, double, int, int>? progress = null)
    {
        // Any exception anywhere in the load, a malformed Configuration included, ends in null,
        // the same result as having no catalog at all.
        try
        {
            // Progress is reported as a message key plus a percentage: 5 before the root read, 15
            // after mirroring and 20 before parsing.
            progress?.Invoke("Splash.Reading", 5, 0, 0);

            var versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // versions maps a build version to its catalog URL. legacyUrl is the single CacheUrl
            // of an older root document.
            var fromServer = TryReadRoot(versions, out var legacyUrl);
            // Recorded whether or not the server answered.
            UpdateCheckStamp.Record(_configuration);

            // A fresh answer from the server wins over everything else.
            // The offline mirror is used only when the server is unreachable.
            string? baseLocation = null;
            string? pickedVersion = null;
            var availableVersions = versions.Keys.ToList();
            // A test catalog name counts only in developer mode. Outside it, draft is empty and
            // testing stays false.
            var draft = _configuration.Config.Options.DeveloperMode
                ? (_configuration.Config.Options.TestCatalog ?? string.Empty).Trim()
                : string.Empty;
            var testing = draft.Length > 0;

            if (fromServer)
            {
                // If the server answered with neither Cache entries nor a CacheUrl, baseLocation
                // stays null and pickedVersion stays null. Nothing is mirrored and the unversioned
                // mirror root is read.
                if (versions.Count > 0)
                {
                    // Against the server's list the order is: the draft build if it is listed,
                    // else the requested gameVersion, else the highest version. Every lookup is
                    // case-insensitive through the dictionary's comparer.
                    if (testing && versions.TryGetValue(draft, out var draftBase))
                    {
                        baseLocation = draftBase;
                        pickedVersion = draft;
                        Logger.Info($"Draft catalog requested: {draft}");
                    }
                    else if (gameVersion != null && versions.TryGetValue(gameVersion, out var matchedBase))
                    {
                        baseLocation = matchedBase;
                        pickedVersion = gameVersion;
                    }
                    else
                    {
                        // Keys that do not parse as a Version sort as 0.0. With keys 1.20.1, 1.21
                        // and beta the pick is 1.21. OrderByDescending is stable, so equal keys
                        // keep dictionary order.
                        pickedVersion = versions.Keys
                            .OrderByDescending(v => Version.TryParse(v, out var parsed) ? parsed : new Version(0, 0))
                            .First();
                        baseLocation = versions[pickedVersion];
                    }
                }
                else
                {
                    // Legacy single-catalog server.
                    baseLocation = legacyUrl;
                }
            }
            else
            {
                // Server unreachable: what is mirrored at all, and the newest mirrored build as a
                // fallback.
                availableVersions = LocalMirrorVersions();
                // Offline, the requested build is used if it is mirrored. Otherwise the newest
                // mirrored build is used, but only when no unversioned Configuration sits at the
                // mirror root. If neither case applies, pickedVersion stays null and the root
                // folder is read.
                if (gameVersion != null &&
                    availableVersions.Any(v => v.Equals(gameVersion, StringComparison.OrdinalIgnoreCase)))
                    pickedVersion = gameVersion;
                else if (!File.Exists(Path.Combine(ServerMirrorRoot, "Configuration"))
                         && availableVersions.Count > 0)
                    pickedVersion = availableVersions
                        .OrderByDescending(v => Version.TryParse(v, out var parsed) ? parsed : new Version(0, 0))
                        .First();
            }

            // Picking 1.21 gives <DataDirectory>\.Cache\Server\1.21. With no pick, the Server
            // folder itself is used.
            _localDirectory = pickedVersion == null
                ? ServerMirrorRoot
                : Path.Combine(ServerMirrorRoot, pickedVersion);

            // Overwritten on every load, so an offline load clears it and later preview mirroring
            // is skipped.
            _cacheLocation = baseLocation;
            if (baseLocation != null)
            {
                // Created before validators are read or files are written, because the build
                // folder may not exist yet.
                Directory.CreateDirectory(_localDirectory);
                // Validators are read once here and updated in memory by each TryMirrorFile. They
                // are written back once, after all files have been tried.
                var validators = ReadValidators();
                // A failure on Configuration or Localizations is logged. Updates and Conflicts are
                // optional files whose absence stays quiet.
                foreach (var relative in new[]
                         {
                             "Configuration", 
                             "Localizations", 
                             "Updates",
                             "Conflicts"
                         })
                {
                    TryMirrorFile(baseLocation, relative, validators);
                }

                // Only the language the user reads gets mirrored.
                var currentLanguage = LocalizationService.ShortCodeFor(_configuration.Config.Language);
                // English text lives in the bare Updates file fetched just above, so only a
                // non-English language needs its suffixed file as well.
                if (currentLanguage != "en")
                    TryMirrorFile(baseLocation, $"Updates_{currentLanguage}", validators);

                // Written even when nothing changed. An empty map deletes the file.
                WriteValidators(validators);
            }

            progress?.Invoke("Splash.Reading", 15, 0, 0);

            // Reached online and offline alike. A failed download leaves the earlier mirrored
            // Configuration in place, and that copy is what gets parsed.
            var configurationPath = Path.Combine(_localDirectory, "Configuration");
            if (!File.Exists(configurationPath))
            {
                Logger.Info("Catalog: server unreachable and no local mirror - nothing to show");
                // Deliberately null: whatever is shown has to be the server's word.
                return null;
            }

            progress?.Invoke("Splash.Reading", 20, 0, 0);

            // Also reads Localizations, the Updates file and Conflicts from _localDirectory, so
            // all of them come from the same build folder.
            var catalog = ParseCatalog(configurationPath);
            // ReloadUpdates checks for the literal "local mirror" to decide that there is no
            // source to refresh from.
            catalog.Source = baseLocation ?? "local mirror";
            catalog.LocalCacheDirectory = _localDirectory;

            catalog.SetupUrl = _setupUrl;
            catalog.SetupSha256 = _setupSha256;
            catalog.AppVersion = _appVersion;
            catalog.MessageId = _messageId;
            foreach (var pair in _messageTexts) catalog.MessageTexts[pair.Key] = pair.Value;

            catalog.GameVersion = pickedVersion;
            // True only when testing and the picked version equals the draft name. A draft the
            // server does not list falls through to the normal choice, and IsDraft stays false.
            catalog.IsDraft = testing && string.Equals(pickedVersion, draft, StringComparison.OrdinalIgnoreCase);
            // The server's list when online, and the builds mirrored on disk when offline.
            catalog.AvailableVersions.AddRange(availableVersions);
            // Depends only on whether the root read got an answer, not on whether the file
            // downloads succeeded.
            catalog.Offline = !fromServer;

            // The mod count covers the mods directly in groups only; nested child mods are not
            // counted.
            Logger.Info(
                $"Catalog loaded: {catalog.Categories.Count} categories, " +
                $"{catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).Count()} mods " +
                $"(game version: {pickedVersion ?? "unversioned"}, source: {catalog.Source})");

            return catalog;
        }
        catch (Exception ex)
        {
            Logger.Error("Catalog load failed, using built-in demo catalog", ex);
            return null;
        }
    }

    /// <summary>
    /// Builds whose configurations are mirrored on disk - the set the offline user still has a
    /// catalog for. A folder is only a build when a Configuration was actually copied into it.
    /// </summary>
    private List<string> LocalMirrorVersions()
    {
        // Lists the builds on disk, so offline users can still choose among the catalogs they
        // already have.
        var versions = new List<string>();
        try
        {
            // Returns an empty list when no mirror exists. A scan error is logged, and whatever
            // was collected before it is returned.
            if (!Directory.Exists(ServerMirrorRoot)) return versions;
            foreach (var directory in Directory.GetDirectories(ServerMirrorRoot))
            {
                var name = Path.GetFileName(directory);
                // A folder name must be two to four dot-separated numbers, such as 1.21 or
                // 1.21.0.1. A bare 1, a non-numeric name or a folder without a Configuration file
                // is not listed.
                if (Regex.IsMatch(name, @"^\d+(\.\d+){1,3}$")
                    && File.Exists(Path.Combine(directory, "Configuration")))
                    versions.Add(name);
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Local mirror scan failed", ex);
        }
        return versions;
    }

    /// <summary>
    /// Reads the shared catalog root at <see cref="Brand.RootConfigUrl"/>. The old single-catalog
    /// shape is still honoured.
    /// </summary>
    /// <returns>True when the server answered.</returns>
    private bool TryReadRoot(IDictionary<string, string> versions, out string? legacyUrl)
    {
        legacyUrl = null;
        try
        {
            // FetchText returns null only for a local path that does not exist. An HTTP failure on
            // the last attempt throws and lands in the catch below.
            var text = FetchText(Brand.RootConfigUrl);
            // Returning here leaves the setup and message fields from any earlier read untouched.
            if (text == null) return false;
            var root = XDocument.Parse(text).Root;
            // A missing element leaves the field null, and a present one is trimmed.
            _setupUrl = root?.Element("SetupUrl")?.Value.Trim();
            _setupSha256 = root?.Element("SetupSha256")?.Value.Trim();
            _appVersion = root?.Element("AppVersion")?.Value.Trim();
            // Message state is cleared on every answer and rebuilt from this document only.
            _messageId = null;
            _messageTexts.Clear();
            var message = root?.Element("Message");
            if (message != null)
            {
                _messageId = (string?)message.Attribute("Id");
                // One text per language; an untagged message counts as English.
                foreach (var translation in message.Elements("Text"))
                    _messageTexts[(string?)translation.Attribute("Lang") ?? "en"] = translation.Value;
                // A Message with no Text children but with text of its own is stored under en.
                // Whitespace-only text stores nothing.
                if (_messageTexts.Count == 0 && !string.IsNullOrWhiteSpace(message.Value))
                    _messageTexts["en"] = message.Value;
            }

            var url = root?.Element("CacheUrl")?.Value.Trim();
            // An empty CacheUrl counts as absent.
            legacyUrl = string.IsNullOrEmpty(url) ? null : url;
            foreach (var cache in root?.Elements("Cache") ?? Enumerable.Empty<XElement>())
            {
                var version = (string?)cache.Attribute("Version");
                var cacheUrl = (string?)cache.Attribute("Url");
                // A Cache entry missing either attribute is skipped. A repeated Version keeps the
                // last Url.
                if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(cacheUrl))
                    versions[version] = cacheUrl;
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error($"Root config unavailable: {Brand.RootConfigUrl}", ex);
            return false;
        }
    }

    /// <summary>
    /// A case-insensitive scheme check only. Anything that is not http or https is treated as a
    /// file system path by every caller.
    /// </summary>
    private static bool IsHttp(string location) =>
        location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads a catalog file: over HTTP when the source is a server, straight off disk when the
    /// source is a folder on the PC.
    /// </summary>
    private static string? FetchText(string location)
    {
        // A missing local file yields null rather than an exception, which TryReadRoot takes to
        // mean the server is unreachable.
        if (!IsHttp(location))
            return File.Exists(location) ? File.ReadAllText(location) : null;

        // Tries up to FetchAttempts times, with no delay between tries. The exception filter turns
        // false on the last attempt, so that attempt's exception escapes to the caller.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                // A fresh client for each attempt, so the timeouts and decompression from
                // CompressedWebClient apply to every try.
                using var client = new CompressedWebClient();
                // The User-Agent carries the executing assembly's version, cut to three parts.
                client.Headers[HttpRequestHeader.UserAgent] =
                    $"Calvomex.WoTModManager/{Assembly.GetExecutingAssembly().GetName().Version.ToString(3)}";
                return client.DownloadString(location);
            }
            catch (Exception ex) when (attempt < FetchAttempts)
            {
                Logger.Warn($"Fetch attempt {attempt} of {FetchAttempts} failed for {location}", ex);
            }
        }
    }

    /// <summary>
    /// The Updates file for the language's <see cref="LocalizationService.ShortCodeFor"/> suffix
    /// when there is one; the English text stays in the bare Updates file.
    /// </summary>
    private static string PickUpdatesFile(string directory, string language)
    {
        // A short code of pl returns Updates_pl when that file exists, and Updates otherwise. For
        // en the result is always Updates.
        var code = LocalizationService.ShortCodeFor(language);
        if (code != "en")
        {
            var localized = Path.Combine(directory, $"Updates_{code}");
            if (File.Exists(localized)) return localized;
        }
        return Path.Combine(directory, "Updates");
    }

    /// <summary>
    /// Rereads only the changelog notes: server first (so a revision shows without a restart),
    /// the local mirror when offline.
    /// </summary>
    public static List<CatalogUpdateEntry> ReloadUpdates(CatalogData? catalog, string language)
    {
        // Rereads only the changelog notes, fetching from the server first so a revision shows
        // without a restart, and falling back to the local mirror when offline.
        var result = new List<CatalogUpdateEntry>();
        try
        {
            // Without a catalog or its mirror folder there is nothing to read, and an empty list
            // comes back.
            if (catalog == null || string.IsNullOrEmpty(catalog.LocalCacheDirectory)) return result;
            var shortCode = LocalizationService.ShortCodeFor(language);

            // Source may be a folder path as well as a URL, and EnsureLocalFile copies from a
            // folder instead of downloading. A failed refresh leaves the mirrored copies to be
            // read.
            if (!string.IsNullOrEmpty(catalog.Source) && catalog.Source != "local mirror")
            {
                // The English file and the one for the language being shown.
                EnsureLocalFile(catalog.Source, catalog.LocalCacheDirectory, "Updates");
                if (shortCode != "en")
                    EnsureLocalFile(catalog.Source, catalog.LocalCacheDirectory, $"Updates_{shortCode}");
            }

            // Parsed the same way as in ParseCatalog. A parse error is logged, and the entries
            // gathered before it are returned.
            var file = PickUpdatesFile(catalog.LocalCacheDirectory, language);
            if (!File.Exists(file)) return result;
            foreach (var entry in XDocument.Load(file).Root?.Elements("Entry") ?? Enumerable.Empty<XElement>())
            {
                var update = new CatalogUpdateEntry
                {
                    Date = (string?)entry.Attribute("Date") ?? string.Empty,
                    Title = (string?)entry.Attribute("Title") ?? string.Empty
                };
                update.Items.AddRange(entry.Elements("Item").Select(i => i.Value));
                result.Add(update);
            }
            Logger.Info($"Changelog reloaded: {result.Count} entries");
        }
        catch (Exception ex)
        {
            Logger.Warn("Changelog reload failed", ex);
        }
        return result;
    }

    /// <summary>
    /// The HTTP prefix under which a server keeps one build's packages. Null when the catalog
    /// lives on a disk rather than a server.
    /// </summary>
    public static string? ServerPackageBase(string? gameVersion)
    {
        // Takes everything up to the root URL's last slash. For a root path ending in mods/root
        // and gameVersion 1.21 the result ends in mods/1.21. Without a gameVersion it ends in
        // mods, with no trailing slash.
        var root = Brand.RootConfigUrl;
        if (!IsHttp(root)) return null;
        var slash = root.LastIndexOf('/');
        if (slash < 0) return null;
        var directory = root.Substring(0, slash + 1);
        return string.IsNullOrEmpty(gameVersion)
            ? directory.TrimEnd('/')
            : Combine(directory, gameVersion!);
    }

    /// <summary>
    /// Joins a source path/URL with a catalog-relative path.
    /// </summary>
    public static string Combine(string baseLocation, string relative)
    {
        // Backslashes become slashes first, so one relative form serves both branches. Local paths
        // are then converted back to backslashes and made absolute.
        relative = relative.Replace('\\', '/');
        if (!IsHttp(baseLocation))
            return Path.GetFullPath(Path.Combine(baseLocation, relative.Replace('/', '\\')));
        // The slash added to the base makes Uri resolution append to the base rather than replace
        // its last segment: base .../mods plus 1.21/Configuration gives
        // .../mods/1.21/Configuration.
        return new Uri(new Uri(baseLocation.TrimEnd('/') + "/"), relative).AbsoluteUri;
    }

    /// <summary>
    /// Optional catalog files (the "Conflicts" rules, the "Updates" changelog and its per-language
    /// "Updates_xx" files) come back 404 whenever a server has not shipped one - that is not an
    /// error to report.
    /// </summary>
    private static bool IsOptionalCatalogFile(string relative) =>
        relative == "Conflicts" || relative == "Updates" ||
        relative.StartsWith("Updates_", StringComparison.Ordinal);

    /// <summary>
    /// Each mirrored catalog file keeps the validator the server answered it with, in a file beside
    /// the mirror, one tab-separated line per file.
    /// </summary>
    private Dictionary<string, string> ReadValidators()
    {
        // Lines with no tab, or starting with one, are skipped, and a repeated key keeps the last
        // value. If the file cannot be read, the map comes back empty, so every file is fetched
        // without a stored tag.
        var validators = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Reads from _localDirectory, so LoadCatalog has to have set it first.
            var path = Path.Combine(_localDirectory!, ValidatorsFileName);
            if (!File.Exists(path)) return validators;
            foreach (var line in File.ReadAllLines(path))
            {
                var separator = line.IndexOf('\t');
                if (separator > 0) validators[line.Substring(0, separator)] = line.Substring(separator + 1);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not read the catalog validators", ex);
        }
        return validators;
    }

    /// <summary>
    /// Rewrites the whole file from the map, one key, tab, value line per entry. An empty map
    /// removes the file instead, so no stale tags remain.
    /// </summary>
    private void WriteValidators(Dictionary<string, string> validators)
    {
        try
        {
            var path = Path.Combine(_localDirectory!, ValidatorsFileName);
            if (validators.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            File.WriteAllLines(path, validators.Select(pair => $"{pair.Key}\t{pair.Value}").ToArray());
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not write the catalog validators", ex);
        }
    }

    /// <summary>
    /// Refreshes one catalog-relative file in the local mirror from the active source. A failure
    /// here is logged and swallowed: the mirror just keeps its old copy, or nothing at all, and the
    /// catalog loads either way.
    /// <para>
    /// A server source gets the stored ETag (see <see cref="FileValidator"/>), and the new one is
    /// remembered once the file has changed.
    /// </para>
    /// </summary>
    private void TryMirrorFile(string cacheLocation, string relative, Dictionary<string, string>? validators = null)
    {
        // A validator is made only for HTTP sources and only when a map was passed. It starts with
        // the stored ETag for this file, or null if there is none, and goes to the download.
        var validator = validators != null && IsHttp(cacheLocation)
            ? new FileValidator
            {
                ETag = validators.TryGetValue(relative, out var etag) ? etag : null
            }
            : null;

        // After a success, Unchanged means the stored copy was current, so the map is left alone.
        // Otherwise the validator's current ETag replaces the stored one, and an empty one removes
        // the entry, so the next request carries no stored tag.
        if (EnsureLocalFile(cacheLocation, _localDirectory!, relative, validator: validator))
        {
            if (validator != null && !validator.Unchanged)
            {
                if (string.IsNullOrEmpty(validator.ETag)) validators!.Remove(relative);
                else validators![relative] = validator.ETag!;
            }
            return;
        }

        // Only required files such as Configuration and Localizations get this extra line.
        // Optional files stay quiet here.
        if (!IsOptionalCatalogFile(relative)) Logger.Info($"Catalog mirror skipped for {relative}");
    }

    /// <summary>
    /// Absolute location of a catalog-relative path inside the active mirror, or null if it would
    /// resolve outside it.
    /// </summary>
    public static string? MirrorPathOrNull(string localBase, string relative) =>
        ResolveInsideMirror(localBase, relative);

    /// <summary>
    /// Claiming a file keeps two downloads of the same preview off the same temporary file.
    /// </summary>
    private static bool ClaimPreview(string path)
    {
        // HashSet.Add returns false when the path is already present, which is how a second caller
        // learns it lost the claim. Every access to the set is under a lock on the set itself.
        lock (PreviewsInFlight) return PreviewsInFlight.Add(path);
    }

    /// <summary>
    /// Called from a finally block, so a failed download still frees the path for the next caller.
    /// </summary>
    private static void ReleasePreview(string path)
    {
        lock (PreviewsInFlight) PreviewsInFlight.Remove(path);
    }

    /// <summary>
    /// Polled by callers that lost the claim, to see when the holder has finished.
    /// </summary>
    private static bool IsPreviewClaimed(string path)
    {
        lock (PreviewsInFlight) return PreviewsInFlight.Contains(path);
    }

    /// <summary>
    /// Mirrors one preview file. A file already being fetched is not fetched a second time:
    /// whoever holds the claim is the single writer of that path, and whoever else asks waits for
    /// it and then reports whether the file is there.
    /// </summary>
    public static bool FetchPreviewFile(string sourceBase, string localBase, string relative, Action<InstallProgress>? report = null, string? displayName = null)
    {
        // Resolved first so the claim key is the absolute destination. Spellings such as a/b and
        // a\b share one claim, and the set's comparer also ignores case.
        var destination = ResolveInsideMirror(localBase, relative);
        if (destination == null) return false;

        // A caller that loses the claim polls every 50 ms for up to PreviewClaimWaitMs, at most
        // 300 polls. It then reports only whether the file exists and never downloads it itself,
        // even when the wait ran out.
        if (!ClaimPreview(destination))
        {
            for (var waited = 0; waited < PreviewClaimWaitMs; waited += 50)
            {
                Thread.Sleep(50);
                if (!IsPreviewClaimed(destination)) break;
            }
            return File.Exists(destination);
        }

        try
        {
            // The claim is held for the whole download and released in finally, whether the
            // download succeeds or throws.
            return EnsureLocalFile(sourceBase, localBase, relative, report, displayName);
        }
        finally
        {
            ReleasePreview(destination);
        }
    }

    /// <summary>
    /// Upper bound, in milliseconds, on how long a second caller waits for another caller's
    /// download of the same preview.
    /// </summary>
    private const int PreviewClaimWaitMs = 15000;

    /// <summary>
    /// Mirrors every mod's preview images and audio into the local mirror when they are missing.
    /// </summary>
    public void MirrorDeferredPreviews(CatalogData data, Action? arrived = null)
    {
        // Does nothing when no source was picked by the last load, which includes every offline
        // load.
        if (data == null || _cacheLocation == null) return;
        MirrorPreviews(_cacheLocation, data, arrived);
    }

    private void MirrorPreviews(string cacheLocation, CatalogData data, Action? arrived)
    {
        // Gathers every preview and audio path of every mod, nested children included, and drops
        // empty paths and case-insensitive duplicates. It keeps only paths with no file yet in the
        // mirror, resolving each path the same way ResolveInsideMirror does.
        var relatives = data.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods)
            .SelectMany(FlattenMods)
            .SelectMany(m => m.Previews.Concat(new[] { m.Audio }))
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => !File.Exists(Path.GetFullPath(Path.Combine(_localDirectory!, p.Replace('/', '\\')))))
            .ToList();
        // With nothing to fetch there is no log line and no arrived callback.
        if (relatives.Count == 0) return;

        Logger.Info($"Preview mirror: fetching {relatives.Count} file(s)");
        var started = DateTime.UtcNow;
        var fetched = 0;
        // Up to eight downloads run at once. fetched is shared across threads, so it is only
        // changed through Interlocked.
        System.Threading.Tasks.Parallel.ForEach(relatives,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 8 },
            relative =>
            {
                // arrived is invoked after every attempt, successful or not, and runs on the
                // parallel worker threads rather than on the caller's thread.
                if (FetchPreviewFile(cacheLocation, _localDirectory!, relative))
                    System.Threading.Interlocked.Increment(ref fetched);
                else
                    Logger.Info($"Catalog mirror skipped for {relative}");
                // One file landed, which is all the interface waits for.
                arrived?.Invoke();
            });
        // The invariant culture keeps the elapsed time printed with a dot, as in 3.4s, whatever
        // the user's locale.
        Logger.Info($"Preview mirror finished: {fetched} of {relatives.Count} file(s) in {(DateTime.UtcNow - started).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)}s");
    }

    /// <summary>
    /// Yields a mod before its children, depth first and to any depth. Mod A with child B, which
    /// has child C, yields A, B, C.
    /// </summary>
    private static IEnumerable<CatalogMod> FlattenMods(CatalogMod mod)
    {
        yield return mod;
        foreach (var child in mod.Children)
            foreach (var nested in FlattenMods(child))
                yield return nested;
    }
    
    /// <summary>
    /// Maps one Mod element and recurses into nested Mod elements with the same localization
    /// lookup. Radio and FileOrder stay null when absent, InstallOrder defaults to int.MaxValue and
    /// Enabled to true. A malformed int or bool attribute throws FormatException, which ends the
    /// whole load with null.
    /// </summary>
    private static CatalogMod ParseMod(XElement modElement, Func<string?, List<CatalogLoc>> locsFor)
    {
        // Preview holds a pipe-separated list: "a.png | b.png" gives two entries, and the first
        // one also becomes Preview.
        var previews = ((string?)modElement.Attribute("Preview") ?? string.Empty).Split('|')
            .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        var mod = new CatalogMod
        {
            Id = (string?)modElement.Attribute("Id"),
            Legacy = (string?)modElement.Attribute("Legacy"),
            Author = (string?)modElement.Attribute("Author") ?? string.Empty,
            AuthorUrl = (string?)modElement.Attribute("AuthorUrl") ?? string.Empty,
            UnpackTo = (string?)modElement.Attribute("UnpackTo") ?? string.Empty,
            SizeKb = (int?)modElement.Attribute("SizeKb") ?? 0,
            File = (string?)modElement.Attribute("File") ?? string.Empty,
            Preview = previews.FirstOrDefault() ?? string.Empty,
            Movie = (string?)modElement.Attribute("Movie") ?? string.Empty,
            Audio = (string?)modElement.Attribute("Audio") ?? string.Empty,
            Enabled = (bool?)modElement.Attribute("Enabled") ?? true,
            InstallOrder = (int?)modElement.Attribute("InstallOrder") ?? int.MaxValue,
            DisabledReason = (string?)modElement.Attribute("DisabledReason"),
            DisabledReasonPl = (string?)modElement.Attribute("DisabledReasonPl"),
            New = (bool?)modElement.Attribute("New") ?? false,
            NewSince = (string?)modElement.Attribute("NewSince") ?? string.Empty,
            Radio = (bool?)modElement.Attribute("Radio"),
            RequireRadio = (bool?)modElement.Attribute("RequireRadio") ?? false,
            RequireChild = (bool?)modElement.Attribute("RequireChild") ?? false,
            DontInheritCheck = (bool?)modElement.Attribute("DontInheritCheck") ?? false,
            CheckableAlone = (bool?)modElement.Attribute("CheckableAlone") ?? false,
            FileOrder = (int?)modElement.Attribute("FileOrder"),
            SelectionContainer = (bool?)modElement.Attribute("SelectionContainer") ?? false,
            AffectsPackages = (bool?)modElement.Attribute("AffectsPackages") ?? false,
            VersionFile = (string?)modElement.Attribute("VersionFile") ?? string.Empty
        };
        // The whole gallery, not just the card's picture.
        mod.Previews.AddRange(previews);
        // locsFor returns an empty list for a null or unknown Id.
        mod.Locs.AddRange(locsFor(mod.Id));
        // KeepExisting is a pipe-separated id list, like Requires and Excludes below.
        mod.KeepExisting.AddRange(SplitIds((string?)modElement.Attribute("KeepExisting")));

        foreach (var packageElement in modElement.Elements("Package"))
        {
            var package = new CatalogPackage
            {
                File = (string?)packageElement.Attribute("File") ?? string.Empty,
                SizeKb = (int?)packageElement.Attribute("SizeKb") ?? 0,
                UnpackTo = (string?)packageElement.Attribute("UnpackTo") ?? string.Empty,
                Preserve = (string?)packageElement.Attribute("Preserve") ?? string.Empty,
                PreserveAs = (string?)packageElement.Attribute("PreserveAs") ?? string.Empty,
                Choice = (string?)packageElement.Attribute("Choice") ?? string.Empty,
                Order = (int?)packageElement.Attribute("Order"),
                Language = (string?)packageElement.Attribute("Language") ?? string.Empty
            };
            package.Requires.AddRange(SplitIds((string?)packageElement.Attribute("Requires")));
            package.Excludes.AddRange(SplitIds((string?)packageElement.Attribute("Excludes")));
            // Semicolons separate alternatives and pipes separate the ids inside one, so "a|b;c"
            // gives [[a,b],[c]]. Empty alternatives are dropped.
            foreach (var alternative in ((string?)packageElement.Attribute("RequiresAny") ?? string.Empty).Split(';'))
            {
                var ids = SplitIds(alternative).ToList();
                if (ids.Count > 0) package.RequiresAny.Add(ids);
            }
            mod.Packages.Add(package);
        }
        foreach (var actionElement in modElement.Elements("Action"))
            mod.Actions.Add(ParseAction(actionElement));
        // Children are parsed recursively and keep document order.
        foreach (var childElement in modElement.Elements("Mod"))
            mod.Children.Add(ParseMod(childElement, locsFor));
        return mod;
    }

    /// <summary>
    /// Absent string attributes default to empty and booleans to false, except Inner, which
    /// defaults to true. Order defaults to 100 and BaseOrder to -1. Text comes from a child
    /// element, not an attribute.
    /// </summary>
    private static CatalogAction ParseAction(XElement actionElement)
    {
        var action = new CatalogAction
        {
            Type = (string?)actionElement.Attribute("Type") ?? string.Empty,
            Target = (string?)actionElement.Attribute("Target") ?? string.Empty,
            Path = (string?)actionElement.Attribute("Path") ?? string.Empty,
            Value = (string?)actionElement.Attribute("Value") ?? string.Empty,
            Scope = (string?)actionElement.Attribute("Scope") ?? string.Empty,
            Expect = (string?)actionElement.Attribute("Expect") ?? string.Empty,
            ExpectFiles = (string?)actionElement.Attribute("ExpectFiles") ?? string.Empty,
            Reason = (string?)actionElement.Attribute("Reason") ?? string.Empty,
            Order = (int?)actionElement.Attribute("Order") ?? 100,
            Eol = (string?)actionElement.Attribute("Eol") ?? string.Empty,
            Regex = (bool?)actionElement.Attribute("Regex") ?? false,
            All = (bool?)actionElement.Attribute("All") ?? false,
            Match = (string?)actionElement.Attribute("Match") ?? string.Empty,
            Anchor = (string?)actionElement.Attribute("Anchor") ?? string.Empty,
            Where = (string?)actionElement.Attribute("Where") ?? string.Empty,
            Select = (string?)actionElement.Attribute("Select") ?? string.Empty,
            If = (string?)actionElement.Attribute("If") ?? string.Empty,
            From = (string?)actionElement.Attribute("From") ?? string.Empty,
            To = (string?)actionElement.Attribute("To") ?? string.Empty,
            Inner = (bool?)actionElement.Attribute("Inner") ?? true,
            Diff = (string?)actionElement.Attribute("Diff") ?? string.Empty,
            Image = (string?)actionElement.Attribute("Image") ?? string.Empty,
            Base = (string?)actionElement.Attribute("Base") ?? string.Empty,
            BaseFrom = (string?)actionElement.Attribute("BaseFrom") ?? string.Empty,
            BaseOrder = (int?)actionElement.Attribute("BaseOrder") ?? -1,
            Text = (string?)actionElement.Element("Text") ?? string.Empty
        };
        // Unlike a package's RequiresAny, an action's is a flat pipe-separated list, with no
        // semicolon grouping.
        action.RequiresAny.AddRange(SplitIds((string?)actionElement.Attribute("RequiresAny")));
        action.ExcludesAny.AddRange(SplitIds((string?)actionElement.Attribute("ExcludesAny")));
        // Every attribute the element carries, recognised ones included, in document order.
        foreach (var attribute in actionElement.Attributes())
            action.AttributeNames.Add(attribute.Name.LocalName);
        return action;
    }

    /// <summary>
    /// Splits on pipes, trims each part and drops empty ones: " a| |b " gives a and b, and null
    /// gives nothing.
    /// </summary>
    private static IEnumerable<string> SplitIds(string? value) =>
        (value ?? string.Empty).Split('|').Select(id => id.Trim()).Where(id => id.Length > 0);
    
    /// <summary>
    /// Errors from Configuration, Localizations or Updates propagate to LoadCatalog, which then
    /// returns null. Only errors in Conflicts are contained.
    /// </summary>
    private CatalogData ParseCatalog(string configurationPath)
    {
        var document = XDocument.Load(configurationPath);
        var root = document.Root ?? throw new InvalidDataException("Empty Configuration");

        var catalog = new CatalogData
        {
            ContentVersion = (string?)root.Attribute("ContentVersion") ?? "?"
        };

        var locByItem = ReadLocalizations();
        // One lookup shared by categories, groups and mods. A null or unknown id gives an empty
        // list.
        List<CatalogLoc> Locs(string? id) => id != null && locByItem.TryGetValue(id, out var list) ? list : new List<CatalogLoc>();
        // Covers Package elements under every Implicit element of the root. Implicit packages read
        // fewer attributes than mod packages: no Choice, Order or Language.
        foreach (var implicitPackage in root.Elements("Implicit").Elements("Package"))
        {
            var package = new CatalogPackage
            {
                File = (string?)implicitPackage.Attribute("File") ?? string.Empty,
                SizeKb = (int?)implicitPackage.Attribute("SizeKb") ?? 0,
                UnpackTo = (string?)implicitPackage.Attribute("UnpackTo") ?? string.Empty,
                Preserve = (string?)implicitPackage.Attribute("Preserve") ?? string.Empty,
                PreserveAs = (string?)implicitPackage.Attribute("PreserveAs") ?? string.Empty
            };
            package.Requires.AddRange(SplitIds((string?)implicitPackage.Attribute("Requires")));
            package.Excludes.AddRange(SplitIds((string?)implicitPackage.Attribute("Excludes")));
            foreach (var alternative in ((string?)implicitPackage.Attribute("RequiresAny") ?? string.Empty).Split(';'))
            {
                var ids = SplitIds(alternative).ToList();
                if (ids.Count > 0) package.RequiresAny.Add(ids);
            }
            catalog.Implicit.Add(package);
        }

        foreach (var actionElement in root.Elements("Implicit").Elements("Action"))
        {
            var action = ParseAction(actionElement);
            catalog.ImplicitActions.Add(action);
        }

        if (root.Element("Contested") is { } contested)
        {
            // Present at all, even empty, is what turns the gate on: a catalog that simply forgot
            // the element leaves it off.
            catalog.DeclaresContestedPaths = true;
            foreach (var pathElement in contested.Elements("Path"))
            {
                var path = ((string?)pathElement ?? string.Empty).Trim();
                // Paths are stored with backslashes, and blank entries are dropped.
                if (path.Length > 0) catalog.ContestedPaths.Add(path.Replace('/', '\\'));
            }
        }

        // Categories, groups and mods keep their document order.
        foreach (var categoryElement in root.Elements("Category"))
        {
            var category = new CatalogCategory
            {
                Id = (string?)categoryElement.Attribute("Id"),
                Icon = (string?)categoryElement.Attribute("Icon") ?? "E712",
                Enabled = (bool?)categoryElement.Attribute("Enabled") ?? true,
                DesktopShortcut = (bool?)categoryElement.Attribute("DesktopShortcut") ?? false
            };
            category.Locs.AddRange(Locs(category.Id));

            foreach (var groupElement in categoryElement.Elements("Group"))
            {
                var group = new CatalogGroup
                {
                    Id = (string?)groupElement.Attribute("Id"),
                    Exclusive = (bool?)groupElement.Attribute("Exclusive") ?? false,
                    Enabled = (bool?)groupElement.Attribute("Enabled") ?? true
                };
                group.Locs.AddRange(Locs(group.Id));

                foreach (var modElement in groupElement.Elements("Mod"))
                    group.Mods.Add(ParseMod(modElement, Locs));

                category.Groups.Add(group);
            }

            catalog.Categories.Add(category);
        }

        // Read from the same build folder as the Configuration. English, and a language without
        // its own file, both fall back to Updates.
        var updatesPath = PickUpdatesFile(_localDirectory!, _configuration.Config.Language);
        if (File.Exists(updatesPath))
        {
            foreach (var entryElement in XDocument.Load(updatesPath).Root?.Elements("Entry")
                         ?? Enumerable.Empty<XElement>())
            {
                var entry = new CatalogUpdateEntry
                {
                    Date = (string?)entryElement.Attribute("Date") ?? string.Empty,
                    Title = (string?)entryElement.Attribute("Title") ?? string.Empty
                };
                entry.Items.AddRange(entryElement.Elements("Item").Select(i => i.Value));
                catalog.Updates.Add(entry);
            }
        }

        LoadConflicts(catalog);
        return catalog;
    }

    /// <summary>
    /// The catalog-shipped diagnosis rules from the "Conflicts" file. A rule whose condition does
    /// not parse is skipped with a note - one bad rule must not take the whole diagnosis down.
    /// </summary>
    private void LoadConflicts(CatalogData data)
    {
        // Reads from the build folder set by LoadCatalog. With no file there are no rules and no
        // log line.
        var path = Path.Combine(_localDirectory!, "Conflicts");
        if (!File.Exists(path)) return;

        var skipped = 0;
        try
        {
            foreach (var element in XDocument.Load(path).Root?.Elements("Rule") ?? Enumerable.Empty<XElement>())
            {
                var rule = new CatalogConflictRule
                {
                    When = ((string?)element.Attribute("When") ?? string.Empty).Trim(),
                    Drop = ((string?)element.Attribute("Drop") ?? string.Empty).Trim(),
                    Source = (string?)element.Attribute("Src") ?? string.Empty,
                    Enabled = (bool?)element.Attribute("Enabled") ?? true,
                    Note = (string?)element.Attribute("Note")
                };
                // A rule missing When or Drop is skipped silently and not counted as unreadable.
                if (rule.When.Length == 0 || rule.Drop.Length == 0) continue;
                try
                {
                    // A parse failure drops only this rule, which is counted in skipped.
                    rule.Condition = Expression.Parse(rule.When);
                }
                catch (Exception ex)
                {
                    skipped++;
                    Logger.Warn($"Conflict rule {rule.Source} ignored, its condition does not parse: {rule.When}", ex);
                    continue;
                }
                // Disabled rules are still added, and the summary counts them apart from the live
                // ones.
                data.Conflicts.Add(rule);
            }
            Logger.Info($"Conflict rules: {data.Conflicts.Count(rule => rule.Enabled)} live, " +
                        $"{data.Conflicts.Count(rule => !rule.Enabled)} kept for the record" +
                        $"{(skipped > 0 ? $", {skipped} unreadable" : string.Empty)}");
        }
        catch (Exception ex)
        {
            // A failure here keeps any rules added before it, since each rule is appended as soon
            // as it parses.
            Logger.Error("Failed to read the conflict rules", ex);
        }
    }

    /// <summary>
    /// Absolute destinations being downloaded by FetchPreviewFile right now. Being static, the
    /// claims span every CatalogService instance.
    /// </summary>
    private static readonly HashSet<string> PreviewsInFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// WebClient with gzip/deflate decompression and bounded connect and read timeouts.
    /// </summary>
    private sealed class CompressedWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            // Only HTTP requests are changed. Timeout bounds the wait for the response, and
            // ReadWriteTimeout bounds each read or write on the stream.
            var request = base.GetWebRequest(address);
            if (request is HttpWebRequest http)
            {
                http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                http.Timeout = FetchTimeoutMs;
                http.ReadWriteTimeout = FetchTimeoutMs;
            }
            return request;
        }
    }

    /// <summary>
    /// The catalog's <c>Localizations</c> document, keyed by item id. An absent document just
    /// leaves every item unlocalized.
    /// </summary>
    private Dictionary<string, List<CatalogLoc>> ReadLocalizations()
    {
        var result = new Dictionary<string, List<CatalogLoc>>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(_localDirectory!, "Localizations");
        if (!File.Exists(path)) return result;

        foreach (var item in XDocument.Load(path).Root?.Elements("Item") ?? Enumerable.Empty<XElement>())
        {
            var id = (string?)item.Attribute("Id");
            // Items without an Id are skipped, and a repeated Id replaces the earlier list. Loc
            // attributes stay null when absent.
            if (id == null) continue;
            result[id] = item.Elements("Loc").Select(loc => new CatalogLoc
            {
                Lang = (string?)loc.Attribute("Lang"),
                Name = (string?)loc.Attribute("Name"),
                Description = (string?)loc.Attribute("Description")
            }).ToList();
        }
        return result;
    }

    /// <summary>
    /// The destination of a mirror copy, or null when it would land outside the Server mirror
    /// folder. A build folder is bounded by the Server folder above it.
    /// </summary>
    private static string? ResolveInsideMirror(string localBase, string relative)
    {
        string destination;
        try
        {
            // The bound is localBase itself when its last segment is named Server, and otherwise
            // its parent. From Server\1.21, the path ../1.20/Configuration stays inside, while
            // ../../x resolves into .Cache and is refused.
            destination = Path.GetFullPath(Path.Combine(localBase, relative.Replace('/', '\\')));
            var serverRoot = Path.GetFullPath(localBase).TrimEnd('\\');
            var mirrorRoot = string.Equals(Path.GetFileName(serverRoot), "Server", StringComparison.OrdinalIgnoreCase)
                ? serverRoot
                : Path.GetDirectoryName(serverRoot) ?? serverRoot;
            // The trailing backslash keeps a sibling such as ServerOld from passing the prefix
            // test, and keeps the bound folder itself from counting as inside.
            var prefix = mirrorRoot.TrimEnd('\\') + "\\";
            if (!destination.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Warn($"Catalog path points outside the mirror and was refused: {relative} -> {destination}");
                return null;
            }
        }
        catch (Exception ex)
        {
            // GetFullPath throws on invalid path characters or forms. Such paths are refused with
            // null instead of the exception reaching the caller.
            Logger.Warn($"Catalog path could not be resolved: {relative}", ex);
            return null;
        }
        return destination;
    }

    /// <summary>
    /// Copies one catalog file from the source into the mirror: downloaded when the source is a
    /// server, copied when it is a local folder. Failures are logged and reported as false; a
    /// missing optional file stays quiet.
    /// </summary>
    public static bool EnsureLocalFile(string sourceBase, string localBase, string relative, Action<InstallProgress>? report = null, string? displayName = null, FileValidator? validator = null)
    {
        var destination = ResolveInsideMirror(localBase, relative);
        if (destination == null) return false;

        try
        {
            // The destination's folder is created first, so nested paths such as previews/a/b.png
            // can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var source = Combine(sourceBase, relative);

            if (IsHttp(source))
            {
                // The optional flag and the validator go to the downloader. This branch counts as
                // success once the call returns without throwing.
                Downloader.DownloadFile(source, destination, displayName ?? Path.GetFileName(destination), report,
                    null, 0L, IsOptionalCatalogFile(relative), validator);
                return true;
            }

            if (File.Exists(source))
            {
                // Local sources are copied to a .tmp beside the destination and then moved into
                // place. The read-only attribute is cleared first, because File.Delete throws on a
                // read-only file.
                var temporary = destination + ".tmp";
                File.Copy(source, temporary, overwrite: true);
                if (File.Exists(destination))
                {
                    File.SetAttributes(destination, FileAttributes.Normal);
                    File.Delete(destination);
                }
                File.Move(temporary, destination);
                return true;
            }
            // A missing local source returns false without logging.
            return false;
        }
        catch (Exception ex)
        {
            // A missing optional file is everyone's normal case, not worth a warning.
            if (IsOptionalCatalogFile(relative) && ErrorClassifier.Classify(ex, "UNKNOWN") == "NET_HTTP_404")
                return false;
            // Every other failure is logged with the classifier's description and reported as
            // false. Nothing is rethrown.
            Logger.Warn($"Mirror copy failed for {relative} (offline copy not refreshed): {ErrorClassifier.Describe(ex, destination, "UNKNOWN")}");
            return false;
        }
    }
}

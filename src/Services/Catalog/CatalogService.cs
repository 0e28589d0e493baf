/*
 * Loads the mod catalog and keeps a local mirror of it. LoadCatalog reads the root config, which
 * maps game versions to server folders and also carries setup, app-version and message fields. It
 * picks one folder: a listed draft, the caller's game version, or the highest version. It then
 * copies that folder's files into a version subfolder of the mirror, using stored ETags, and
 * ParseCatalog turns the mirrored XML into CatalogData. When the root config cannot be fetched,
 * only folders already mirrored are used. LoadCatalog sets _localDirectory and _cacheLocation,
 * which parsing, the ETag file and MirrorDeferredPreviews read afterwards, so it must run first;
 * the static helpers confine every mirror path to the mirror and let only one thread download a
 * given preview at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Calvomex.ModManager.Services.Catalog
{
    /// <summary>
    /// Each LoadCatalog call overwrites the instance fields, so the catalog directory and
    /// root-config fields always describe the most recent load.
    /// </summary>
    public class CatalogService
    {
        private readonly ConfigurationService _configuration;
        /// <summary>
        /// Version subfolder of the mirror, or the mirror root itself when no version was chosen;
        /// ReadValidators, WriteValidators, ParseCatalog and MirrorPreviews all resolve files
        /// against it.
        /// </summary>
        private string _localDirectory;
        /// <summary>
        /// Server folder chosen by the last load; stays null when offline or when the root config
        /// named no folder, and then MirrorDeferredPreviews does nothing.
        /// </summary>
        private string _cacheLocation;

        /// <summary>
        /// Tries of the root config at one address before the last error is rethrown; a switch to
        /// another address starts a fresh count.
        /// </summary>
        private const int FetchAttempts = 3;
        private const int FetchTimeoutMs = 15000;
        /// <summary>
        /// Tab-separated "relative path, ETag" lines stored inside the version folder beside the
        /// mirrored files.
        /// </summary>
        private const string ValidatorsFileName = "validators";
        /// <summary>
        /// FetchPreviewFile polls every 50 ms, so this allows up to 300 checks for another thread's
        /// claim to be released.
        /// </summary>
        private const int PreviewClaimWaitMs = 15000;

        public CatalogService(ConfigurationService configuration)
        {
            _configuration = configuration;
            
            NetworkPolicy.EnsureTls();
        }

        /// <summary>
        /// Holds one subfolder per game version, the app changelog files shared by all versions,
        /// and the Configuration of an unversioned catalog.
        /// </summary>
        private string ServerMirrorRoot
        {
            get { return Path.Combine(_configuration.DataDirectory, ".Cache", "Server"); }
        }

        /// <summary>
        /// Steps run in order: read root config, choose a version and folder, mirror the files,
        /// parse, then save the new ETags and copy the root-config fields onto the result. Progress
        /// gets a key, a percentage (5, 15, 20) and two zeros. Returns null when no Configuration
        /// exists locally after mirroring, or when anything throws.
        /// </summary>
        public CatalogData LoadCatalog(string gameVersion = null, System.Action<string, double, int, int> progress = null)
        {
            try
            {
                if (progress != null)
                {
                    progress("Splash.Reading", 5, 0, 0);
                }

                // Version key to server folder URL; keys compare case-insensitively, so "Beta" and
                // "beta" are one entry.
                var versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string legacyCacheUrl;
                // Besides filling versions, this refreshes the setup, app-version and message
                // fields; it returns false when the fetch or XML parse fails.
                bool reachable = TryReadRoot(versions, out legacyCacheUrl);
                // Recorded whether or not the server answered.
                UpdateCheckStamp.Record(_configuration);
                string location = null;
                string selectedVersion = null;
                string newerGameVersion = null;
                // Starts as the server's list; replaced by the locally mirrored versions when
                // offline.
                var available = versions.Keys.ToList();

                // The draft switch is a developer setting. A name the root config does not
                // list falls through to the catalog matching the game itself.
                string draft = _configuration.Config.Options.DeveloperMode ? (_configuration.Config.Options.TestCatalog ?? string.Empty).Trim() : string.Empty;
                // An empty or whitespace setting, or developer mode off, means no draft.
                bool draftRequested = draft.Length > 0;

                if (reachable)
                {
                    // A reachable root config with no Cache entries falls back to the single
                    // CacheUrl folder; selectedVersion stays null, so that catalog is mirrored
                    // straight into the mirror root.
                    if (versions.Count > 0)
                    {
                        // A draft name wins only when the root config lists it; otherwise
                        // selection continues as if none was asked for.
                        if (draftRequested && versions.TryGetValue(draft, out var draftUrl))
                        {
                            location = draftUrl;
                            selectedVersion = draft;
                            Logger.Info("Draft catalog requested: " + draft);
                        }
                        else if (gameVersion != null && versions.TryGetValue(gameVersion, out var caches))
                        {
                            // Only this branch looks for a newer game version, since only here is
                            // the game's own version known to be listed.
                            location = caches;
                            selectedVersion = gameVersion;
                            newerGameVersion = NewerGameVersion(versions, gameVersion);
                        }
                        else
                        {
                            // Highest by System.Version, with unparsable keys ranked as 0.0. For
                            // keys "1.9", "1.25" and "beta", 1.25 parses as minor 25 and beats
                            // 1.9, so "1.25" is chosen.
                            selectedVersion = versions.Keys.OrderByDescending(v =>
                            {
                                Version ver;
                                return Version.TryParse(v, out ver) ? ver : new Version(0, 0);
                            }).First();
                            location = versions[selectedVersion];
                        }
                    }
                    else
                    {
                        location = legacyCacheUrl;
                    }
                }
                else
                {
                    // Offline: only version folders that already hold a Configuration file count,
                    // and they become the AvailableVersions.
                    var mirroredVersions = LocalMirrorVersions();
                    available = mirroredVersions;
                    if (gameVersion != null && mirroredVersions.Any(v => v.Equals(gameVersion, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The game's version is taken when it was mirrored, whatever other
                        // versions exist.
                        selectedVersion = gameVersion;
                    }
                    else if (!File.Exists(Path.Combine(ServerMirrorRoot, "Configuration")) && mirroredVersions.Count > 0)
                    {
                        // Reached only when no Configuration sits in the mirror root, so an
                        // unversioned mirror takes precedence over versioned ones. With neither,
                        // selectedVersion stays null and the root itself is read.
                        selectedVersion = mirroredVersions.OrderByDescending(v =>
                        {
                            Version ver;
                            return Version.TryParse(v, out ver) ? ver : new Version(0, 0);
                        }).First();
                    }
                }

                // Must be set before ReadValidators and ParseCatalog, which both read it.
                _localDirectory = selectedVersion != null ? Path.Combine(ServerMirrorRoot, selectedVersion) : ServerMirrorRoot;
                _cacheLocation = location;
                Dictionary<string, string> previousValidators = null;
                bool serverCopyStale = false;
                // Null when offline, or when the root config listed no folder and no CacheUrl; the
                // existing local files are then read as they are.
                if (location != null)
                {
                    Directory.CreateDirectory(_localDirectory);
                    // ETags from the previous run; TryMirrorFile updates this dictionary in
                    // memory.
                    var validators = ReadValidators();
                    // Configuration is the only file whose failure matters: the older local copy
                    // then stays in use and the result is marked stale.
                    foreach (string relative in new[] { "Configuration", "Localizations", "Updates", "Conflicts", "Setups" })
                    {
                        if (!TryMirrorFile(location, relative, validators) && relative == "Configuration")
                        {
                            serverCopyStale = true;
                        }
                    }
                    // The changelog in the user's language, when that is not English.
                    string language = LocalizationService.ShortCodeFor(_configuration.Config.Language);
                    if (language != "en")
                    {
                        // The English Updates file was mirrored above; this adds the translated
                        // one, whose absence is tolerated.
                        TryMirrorFile(location, "Updates_" + language, validators);
                    }
                    // Saved only after ParseCatalog succeeds. If parsing throws, the old ETags
                    // stay on disk, so the next load does not take the freshly written files as
                    // unchanged.
                    previousValidators = validators;
                    // App changelog files go to the mirror root, not the version folder, since
                    // they are shared by every version.
                    MirrorAppChanges(ServerMirrorRoot, _configuration.Config.Language);
                }

                if (progress != null)
                {
                    progress("Splash.Reading", 15, 0, 0);
                }

                var configurationPath = Path.Combine(_localDirectory, "Configuration");
                // Happens offline with nothing mirrored, or online when the first Configuration
                // download failed.
                if (!File.Exists(configurationPath))
                {
                    Logger.Info("Catalog: server unreachable and no local mirror - nothing to show");
                    return null;
                }

                if (progress != null)
                {
                    progress("Splash.Reading", 20, 0, 0);
                }

                var catalog = ParseCatalog(configurationPath);
                if (previousValidators != null)
                {
                    WriteValidators(previousValidators);
                }
                // "local mirror" is the marker ReloadUpdates and ReloadAppChanges test to skip
                // refreshing from a server.
                catalog.Source = location ?? "local mirror";
                catalog.LocalCacheDirectory = _localDirectory;
                catalog.AppChangesDirectory = ServerMirrorRoot;
                catalog.SetupUrl = _setupUrl;
                catalog.SetupSha256 = _setupSha256;
                catalog.AppVersion = _appVersion;
                catalog.MessageId = _messageId;
                foreach (var text in _messageTexts)
                {
                    catalog.MessageTexts[text.Key] = text.Value;
                }
                catalog.GameVersion = selectedVersion;
                // True only when the draft was actually selected, not merely requested.
                catalog.IsDraft = draftRequested && string.Equals(selectedVersion, draft, StringComparison.OrdinalIgnoreCase);
                catalog.AvailableVersions.AddRange(available);
                catalog.NewerGameVersion = newerGameVersion;
                catalog.Offline = !reachable;
                // Only meaningful online: the Configuration download failed, and the older
                // mirrored copy was parsed instead.
                catalog.ServerCopyStale = reachable && serverCopyStale;
                Logger.Info("Catalog loaded: " + catalog.Categories.Count + " categories, " +
                    catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods).Count() + " mods (" +
                    "game version: " + (selectedVersion ?? "unversioned") + ", source: " + catalog.Source + ")");
                return catalog;
            }
            catch (Exception ex)
            {
                // Any failure from mirroring or parsing ends here, and the caller receives null.
                Logger.Error("Catalog load failed, using built-in demo catalog", ex);
                return null;
            }
        }

        /// <summary>
        /// The catalog for <paramref name="clientVersion"/>, fetched from the server when it answers,
        /// otherwise read from the local mirror.
        /// </summary>
        public CatalogData LoadOrFetchCatalog(string clientVersion)
        {
            return LoadCatalog(clientVersion);
        }

        /// <summary>
        /// Every load asks the server first (ETags only spare unchanged files), so a refresh is
        /// always forced.
        /// </summary>
        public CatalogData GetCatalog(string clientVersion, bool forceRefresh)
        {
            return LoadCatalog(clientVersion);
        }

        /// <summary>
        /// Highest listed version above gameVersion whose folder URL differs from gameVersion's own
        /// (URLs compared case-insensitively). Null when gameVersion is not listed or not
        /// parseable. With 1.24 and 1.25 sharing folder A and 1.26 on B, game 1.24 skips 1.25 and
        /// gets "1.26".
        /// </summary>
        public static string NewerGameVersion(IDictionary<string, string> versions, string gameVersion)
        {
            string caches;
            Version reference;
            if (versions == null || gameVersion == null ||
                !versions.TryGetValue(gameVersion, out caches) || !Version.TryParse(gameVersion, out reference))
            {
                return null;
            }

            string best = null;
            Version bestVersion = null;
            foreach (var pair in versions)
            {
                Version other;
                if (string.Equals(pair.Value, caches, StringComparison.OrdinalIgnoreCase) ||
                    !Version.TryParse(pair.Key, out other) || other <= reference)
                {
                    continue;
                }
                if (bestVersion == null || other > bestVersion)
                {
                    best = pair.Key;
                    bestVersion = other;
                }
            }
            return best;
        }

        /// <summary>
        /// Lowest parseable candidate, but only when every parseable candidate is above
        /// gameVersion; the first one at or below it returns null at once. For game 1.25,
        /// ["1.26","1.27"] gives "1.26", while ["1.24","1.26"] gives null. Unparsable candidates
        /// are skipped.
        /// </summary>
        public static string OldestVersionAbove(IEnumerable<string> versions, string gameVersion)
        {
            Version reference;
            if (versions == null || gameVersion == null || !Version.TryParse(gameVersion, out reference))
            {
                return null;
            }

            string best = null;
            Version bestVersion = null;
            foreach (var candidate in versions)
            {
                Version other;
                if (!Version.TryParse(candidate, out other))
                {
                    continue;
                }
                if (other <= reference)
                {
                    return null;
                }
                if (bestVersion == null || other < bestVersion)
                {
                    best = candidate;
                    bestVersion = other;
                }
            }
            return best;
        }

        private List<string> LocalMirrorVersions()
        {
            var versions = new List<string>();
            try
            {
                if (!Directory.Exists(ServerMirrorRoot))
                {
                    return versions;
                }
                foreach (var directory in Directory.GetDirectories(ServerMirrorRoot))
                {
                    string name = Path.GetFileName(directory);
                    if (Regex.IsMatch(name, @"^\d+(\.\d+){1,3}$") && File.Exists(Path.Combine(directory, "Configuration")))
                    {
                        versions.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Local mirror scan failed", ex);
            }
            return versions;
        }

        /// <summary>
        /// These five are filled by TryReadRoot and copied onto each loaded catalog. A failed fetch
        /// leaves them as they were, so an offline load on the same instance repeats the previous
        /// online values.
        /// </summary>
        private string _setupUrl;
        private string _setupSha256;
        private string _appVersion;
        private string _messageId;
        private readonly Dictionary<string, string> _messageTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false on any fetch or XML failure (logged), true on success even if no Cache
        /// entry exists; legacyUrl is null when CacheUrl is absent or empty.
        /// </summary>
        private bool TryReadRoot(IDictionary<string, string> versions, out string legacyUrl)
        {
            legacyUrl = null;
            try
            {
                // Returns null only for a local path that does not exist; HTTP failures arrive as
                // exceptions after the retries.
                var text = FetchText(Brand.RootConfigUrl);
                if (text == null)
                {
                    return false;
                }

                var root = XDocument.Parse(text).Root;
                _setupUrl = root?.Element("SetupUrl")?.Value?.Trim();
                _setupSha256 = root?.Element("SetupSha256")?.Value?.Trim();
                _appVersion = root?.Element("AppVersion")?.Value?.Trim();
                // Cleared first so a root config without a Message removes the previous one.
                _messageId = null;
                _messageTexts.Clear();
                var message = root?.Element("Message");
                if (message != null)
                {
                    _messageId = (string)message.Attribute("Id");
                    foreach (var node in message.Elements("Text"))
                    {
                        // Text without Lang counts as English; a repeated Lang keeps the last
                        // text.
                        _messageTexts[(string)node.Attribute("Lang") ?? "en"] = node.Value;
                    }
                    // A Message holding plain text and no Text children becomes the English
                    // message.
                    if (_messageTexts.Count == 0 && !string.IsNullOrWhiteSpace(message.Value))
                    {
                        _messageTexts["en"] = message.Value;
                    }
                }
                var legacy = root?.Element("CacheUrl")?.Value?.Trim();
                legacyUrl = string.IsNullOrEmpty(legacy) ? null : legacy;

                foreach (var element in (root?.Elements("Cache") ?? Enumerable.Empty<XElement>()))
                {
                    var version = (string)element.Attribute("Version");
                    var url = (string)element.Attribute("Url");
                    // Entries lacking Version or Url are skipped; a repeated version (ignoring
                    // case) keeps the last URL.
                    if (!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(url))
                    {
                        versions[version] = url;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Root config unavailable: " + Brand.RootConfigUrl, ex);
                return false;
            }
        }

        /// <summary>
        /// Only the scheme prefix is checked; anything else is treated as a file-system path.
        /// </summary>
        private static bool IsHttp(string location)
        {
            return location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Local paths are read once without retries. For HTTP, each attempt asks Downloader for
        /// the address to use, and errors are classified to decide whether to go on.
        /// </summary>
        private static string FetchText(string location)
        {
            if (!IsHttp(location))
            {
                return File.Exists(location) ? File.ReadAllText(location) : null;
            }
            const int attempts = CatalogService.FetchAttempts;
            for (int attempt = 1; ; attempt++)
            {
                string address = Downloader.Address(location);
                try
                {
                    using (var client = new CompressedWebClient())
                    {
                        // The user agent carries the assembly version trimmed to three parts.
                        client.Headers[HttpRequestHeader.UserAgent] = "Calvomex.WoTModManager/" +
                            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                        return client.DownloadString(address);
                    }
                }
                catch (Exception ex)
                {
                    string kind = Calvomex.ModManager.Services.Diagnostics.ErrorClassifier.Classify(ex);
                    // True only when the error kind is worth retrying and Downloader reports it
                    // has moved away from this address.
                    bool switched = Downloader.IsWorthRetrying(kind) && Downloader.SwitchedAway(location, address, kind);
                    // Three plain failures rethrow the last error with its stack intact.
                    if (attempt >= attempts && !switched)
                    {
                        throw;
                    }
                    Logger.Warn("Fetch attempt " + attempt + " of " + attempts + " failed for " + address, ex);
                    if (switched)
                    {
                        // The loop's increment makes this 1, so the new address gets its own full
                        // set of tries.
                        attempt = 0;
                    }
                }
            }
        }

        // The changelog in the user's language when the folder holds one, the English
        // one otherwise.
        private static string PickUpdatesFile(string directory, string language)
        {
            string code = LocalizationService.ShortCodeFor(language);
            if (code != "en")
            {
                string localized = Path.Combine(directory, "Updates_" + code);
                if (File.Exists(localized))
                {
                    return localized;
                }
            }
            // The English path is returned even when missing; callers test for the file.
            return Path.Combine(directory, "Updates");
        }

        /// <summary>
        /// Re-reads the changelog of the current catalog in the user's current language,
        /// refreshing the mirror first when the catalog came from the server.
        /// </summary>
        public static List<CatalogUpdateEntry> ReloadUpdates(CatalogData catalog, string language)
        {
            // Never throws: missing catalog data, a missing file or a read error all yield an
            // empty or partial list.
            var entries = new List<CatalogUpdateEntry>();
            try
            {
                if (catalog == null || string.IsNullOrEmpty(catalog.LocalCacheDirectory))
                {
                    return entries;
                }

                string code = LocalizationService.ShortCodeFor(language);
                // Catalogs from the server re-download the English and the current-language
                // changelog before reading, so a language switch finds its file.
                if (!string.IsNullOrEmpty(catalog.Source) && catalog.Source != "local mirror")
                {
                    EnsureLocalFile(catalog.Source, catalog.LocalCacheDirectory, "Updates");
                    if (code != "en")
                    {
                        EnsureLocalFile(catalog.Source, catalog.LocalCacheDirectory, "Updates_" + code);
                    }
                }

                string path = PickUpdatesFile(catalog.LocalCacheDirectory, language);
                if (!File.Exists(path))
                {
                    return entries;
                }

                var root = XDocument.Load(path).Root;
                foreach (var element in (root?.Elements("Entry") ?? Enumerable.Empty<XElement>()))
                {
                    // Missing Date or Title become empty strings; Item texts are kept untrimmed.
                    var entry = new CatalogUpdateEntry { Date = (string)element.Attribute("Date") ?? string.Empty, Title = (string)element.Attribute("Title") ?? string.Empty };
                    entry.Items.AddRange(element.Elements("Item").Select(i => i.Value));
                    entries.Add(entry);
                }
                Logger.Info("Changelog reloaded: " + entries.Count + " entries");
            }
            catch (Exception ex)
            {
                Logger.Warn("Changelog reload failed", ex);
            }
            return entries;
        }

        private static void MirrorAppChanges(string mirrorRoot, string language)
        {
            // Null when the root config is not HTTP, and then nothing is mirrored.
            var serverBase = ServerPackageBase(null);
            if (serverBase == null || string.IsNullOrEmpty(mirrorRoot))
            {
                return;
            }
            // English and Polish are always fetched; another language is fetched only when it is
            // the user's. All three are optional, so a 404 is silent.
            EnsureLocalFile(serverBase, mirrorRoot, "AppChanges");
            EnsureLocalFile(serverBase, mirrorRoot, "AppChanges_pl");
            string code = LocalizationService.ShortCodeFor(language);
            if (code != "en" && code != "pl")
            {
                EnsureLocalFile(serverBase, mirrorRoot, "AppChanges_" + code);
            }
        }

        /// <summary>
        /// Prefers the file in the user's language and falls back to English; returns an empty or
        /// partial list on a missing or broken file.
        /// </summary>
        public static List<AppChangeEntry> ReadAppChanges(string directory, string language)
        {
            var entries = new List<AppChangeEntry>();
            try
            {
                if (string.IsNullOrEmpty(directory))
                {
                    return entries;
                }
                var path = Path.Combine(directory, "AppChanges");
                string code = LocalizationService.ShortCodeFor(language);
                if (code != "en")
                {
                    var localized = Path.Combine(directory, "AppChanges_" + code);
                    if (File.Exists(localized))
                    {
                        path = localized;
                    }
                }
                if (!File.Exists(path))
                {
                    return entries;
                }
                var root = XDocument.Load(path).Root;
                if (root == null)
                {
                    return entries;
                }
                var kinds = new[] { "Fixed", "Updated", "Added", "Removed" };
                foreach (var element in root.Elements("Entry"))
                {
                    // A Released value starting with "@" is shown as no date.
                    var date = ((string)element.Attribute("Released") ?? string.Empty).Trim();
                    var entry = new AppChangeEntry
                    {
                        Id = ((string)element.Attribute("Id") ?? string.Empty).Trim(),
                        Title = ((string)element.Attribute("Title") ?? string.Empty).Trim(),
                        Released = date.StartsWith("@", StringComparison.Ordinal) ? string.Empty : date
                    };
                    // Entries without an Id are dropped.
                    if (entry.Id.Length == 0)
                    {
                        continue;
                    }
                    // Groups appear in the fixed order Fixed, Updated, Added, Removed, whatever
                    // the XML order; blank items are dropped and a kind with no items adds no
                    // group.
                    foreach (var kind in kinds)
                    {
                        var items = element.Elements(kind).Select(item => item.Value.Trim()).Where(text => text.Length > 0).ToList();
                        if (items.Count > 0)
                        {
                            // The label comes from the root attribute named after the kind, so a
                            // translated file can rename it; otherwise the kind name itself is
                            // used.
                            var group = new AppChangeGroup { Label = (string)root.Attribute(kind) ?? kind };
                            group.Items.AddRange(items);
                            entry.Groups.Add(group);
                        }
                    }
                    entries.Add(entry);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("App changelog could not be read", ex);
            }
            return entries;
        }

        /// <summary>
        /// Reloads the app changelog of the catalog; when the catalog came from the server
        /// the mirror is refreshed first.
        /// </summary>
        public static List<AppChangeEntry> ReloadAppChanges(CatalogData catalog, string language)
        {
            try
            {
                // The mirror root set by LoadCatalog; a catalog without one yields an empty list.
                var directory = catalog == null ? null : catalog.AppChangesDirectory;
                if (string.IsNullOrEmpty(directory))
                {
                    return new List<AppChangeEntry>();
                }
                if (!string.IsNullOrEmpty(catalog.Source) && catalog.Source != "local mirror")
                {
                    // Refreshes from the server folder beside the root config, not from
                    // catalog.Source.
                    MirrorAppChanges(directory, language);
                }
                return ReadAppChanges(directory, language);
            }
            catch (Exception ex)
            {
                Logger.Warn("App changelog reload failed", ex);
                return new List<AppChangeEntry>();
            }
        }

        /// <summary>
        /// The server folder beside the root config, or its <paramref name="gameVersion"/>
        /// subfolder. Null when the root config is not an HTTP endpoint.
        /// </summary>
        public static string ServerPackageBase(string gameVersion)
        {
            // Example: when the root URL ends in /d/f, the parent ends in /d/; version 1.25 yields
            // .../d/1.25, and no version yields .../d without the trailing slash.
            var root = Brand.RootConfigUrl;
            if (!IsHttp(root))
            {
                return null;
            }
            var slash = root.LastIndexOf('/');
            if (slash < 0)
            {
                return null;
            }
            var parent = root.Substring(0, slash + 1);
            if (!string.IsNullOrEmpty(gameVersion))
            {
                return Combine(parent, gameVersion);
            }
            return parent.TrimEnd('/');
        }

        /// <summary>
        /// Backslashes become slashes first. Local bases give a full Windows path; HTTP bases get a
        /// trailing slash before Uri resolution, so the relative part is appended under the base
        /// instead of replacing its last segment.
        /// </summary>
        public static string Combine(string baseLocation, string relative)
        {
            relative = relative.Replace('\\', '/');
            if (!IsHttp(baseLocation))
            {
                return Path.GetFullPath(Path.Combine(baseLocation, relative.Replace('/', '\\')));
            }
            return new Uri(new Uri(baseLocation.TrimEnd('/') + "/"), relative).AbsoluteUri;
        }

        // Files a catalog folder may lack; a 404 for them is not worth a warning line.
        private static bool IsOptionalCatalogFile(string relative)
        {
            // Configuration and Localizations are not in this list, so their failures are always
            // reported. EnsureLocalFile also passes this flag to the downloader and returns false
            // silently on a 404 for these files.
            return relative == "Conflicts" || relative == "Setups" ||
                   relative == "Updates" || relative.StartsWith("Updates_", StringComparison.Ordinal) ||
                   relative.StartsWith("AppChanges", StringComparison.Ordinal);
        }

        /// <summary>
        /// Validators of the previous mirror: the ETag per server file, kept in one text
        /// file beside the mirror.
        /// </summary>
        private Dictionary<string, string> ReadValidators()
        {
            // Lines without a tab, or starting with one, are skipped; a repeated path keeps the
            // last ETag. A read error yields an empty dictionary, so no known ETag is sent.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var path = Path.Combine(_localDirectory, ValidatorsFileName);
                if (!File.Exists(path))
                {
                    return result;
                }
                foreach (var line in File.ReadAllLines(path))
                {
                    var cut = line.IndexOf('\t');
                    if (cut > 0)
                    {
                        result[line.Substring(0, cut)] = line.Substring(cut + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not read the catalog validators", ex);
            }
            return result;
        }

        /// <summary>
        /// An empty dictionary deletes the file rather than leaving old ETags behind. Write errors
        /// are only logged.
        /// </summary>
        private void WriteValidators(Dictionary<string, string> validators)
        {
            try
            {
                var path = Path.Combine(_localDirectory, ValidatorsFileName);
                if (validators.Count == 0)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    return;
                }
                File.WriteAllLines(path, validators.Select(pair => pair.Key + "\t" + pair.Value).ToArray());
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not write the catalog validators", ex);
            }
        }

        /// <summary>
        /// Returns true when the file was downloaded or copied. ETags are tracked only for HTTP
        /// sources given a dictionary, and the stored one is sent with the request.
        /// </summary>
        private bool TryMirrorFile(string cacheLocation, string relative, Dictionary<string, string> validators = null)
        {
            var validator = validators != null && IsHttp(cacheLocation)
                ? new FileValidator { ETag = validators.TryGetValue(relative, out var known) ? known : null }
                : null;
            if (EnsureLocalFile(cacheLocation, _localDirectory, relative, null, null, validator))
            {
                // After a real transfer, the new ETag is stored, or the entry is removed when the
                // server sent none; an unchanged file keeps its entry.
                if (validator != null && !validator.Unchanged)
                {
                    if (string.IsNullOrEmpty(validator.ETag))
                    {
                        validators.Remove(relative);
                    }
                    else
                    {
                        validators[relative] = validator.ETag;
                    }
                }
                return true;
            }
            // The log line is for required files only, since optional ones may be missing.
            if (!IsOptionalCatalogFile(relative))
            {
                Logger.Info("Catalog mirror skipped for " + relative);
            }
            return false;
        }

        /// <summary>
        /// Maps a catalog-relative path to its place under <paramref name="localBase"/>; a
        /// path that escapes the folder (../.., an absolute path — the catalog is the
        /// publisher's own text) maps to null, and every reader of the mirror refuses it.
        /// </summary>
        public static string MirrorPathOrNull(string localBase, string relative)
        {
            // Public entry to the same containment check used for every mirror read and write.
            return ResolveInsideMirror(localBase, relative);
        }

        /// <summary>
        /// The allowed area is the mirror root. It is localBase itself when that folder is named
        /// Server, otherwise localBase's parent. From ...\Server\1.25, "../1.24/x" resolves into
        /// ...\Server\1.24 and is accepted, while "../../x" lands in .Cache and is refused. Ending
        /// the prefix with a separator keeps a sibling such as Server2 from matching. Paths that
        /// GetFullPath rejects also return null.
        /// </summary>
        private static string ResolveInsideMirror(string localBase, string relative)
        {
            try
            {
                var fullPath = Path.GetFullPath(Path.Combine(localBase, relative.Replace('/', '\\')));
                var root = Path.GetFullPath(localBase).TrimEnd('\\');
                var mirrorRoot = string.Equals(Path.GetFileName(root), "Server", StringComparison.OrdinalIgnoreCase)
                    ? root
                    : Path.GetDirectoryName(root) ?? root;
                var prefix = mirrorRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Warn("Catalog path points outside the mirror and was refused: " + relative + " -> " + fullPath);
                    return null;
                }
                return fullPath;
            }
            catch (Exception ex)
            {
                Logger.Warn("Catalog path could not be resolved: " + relative, ex);
                return null;
            }
        }

        public static bool EnsureLocalFile(string sourceBase, string localBase, string relative, System.Action<InstallProgress> report = null, string displayName = null, FileValidator validator = null)
        {
            // Refused paths return false before any folder is created.
            var localPath = ResolveInsideMirror(localBase, relative);
            if (localPath == null)
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                var source = Combine(sourceBase, relative);
                if (IsHttp(source))
                {
                    // Success means the downloader returned without throwing; the ETag exchange
                    // happens inside it through validator.
                    Downloader.DownloadFile(source, localPath, displayName ?? Path.GetFileName(localPath), report, null, 0, IsOptionalCatalogFile(relative), validator);
                    return true;
                }
                if (File.Exists(source))
                {
                    // Copying to a temporary file first means a failed copy leaves the previous
                    // mirror file in place; the read-only flag is cleared so the delete succeeds.
                    var temporary = localPath + ".tmp";
                    File.Copy(source, temporary, overwrite: true);
                    if (File.Exists(localPath))
                    {
                        File.SetAttributes(localPath, FileAttributes.Normal);
                        File.Delete(localPath);
                    }
                    File.Move(temporary, localPath);
                    return true;
                }
                // A missing local source returns false without a log line.
                return false;
            }
            catch (Exception ex)
            {
                // A 404 for an optional file is expected and returns false silently; every other
                // error is logged, and the method still returns false instead of throwing.
                if (IsOptionalCatalogFile(relative) && Calvomex.ModManager.Services.Diagnostics.ErrorClassifier.Classify(ex) == "NET_HTTP_404")
                {
                    return false;
                }
                Logger.Warn("Mirror copy failed for " + relative + " (offline copy not refreshed): " + Calvomex.ModManager.Services.Diagnostics.ErrorClassifier.Describe(ex, localPath));
                return false;
            }
        }

        /// <summary>
        /// Runs on the caller's thread until every queued file is done, since Parallel.ForEach
        /// blocks. The arrived callback is raised from worker threads.
        /// </summary>
        public void MirrorDeferredPreviews(CatalogData data, Action arrived = null)
        {
            if (data == null || _cacheLocation == null)
            {
                return;
            }
            MirrorPreviews(_cacheLocation, data, arrived);
        }

        // Paths whose download is in flight, so the manual recovery hands over instead of
        // racing the background mirror on the same temporary file.
        private static readonly HashSet<string> PreviewsInFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Web client for the root config: shared proxy, compression and timeouts.
        private sealed class CompressedWebClient : WebClient
        {
            /// <summary>
            /// The shared proxy replaces the default only when one is set; gzip and deflate replies
            /// are decoded automatically.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var proxy = Downloader.SharedProxy;
                var request = NetworkPolicy.Apply(base.GetWebRequest(address));
                if (request is HttpWebRequest http)
                {
                    if (proxy != null)
                    {
                        http.Proxy = proxy;
                    }
                    http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    // Both timeouts are in milliseconds, 15 s each.
                    http.Timeout = FetchTimeoutMs;
                    http.ReadWriteTimeout = FetchTimeoutMs;
                }
                return request;
            }
        }

        /// <summary>
        /// HashSet.Add returns false when another thread already holds the path; all three helpers
        /// lock the set itself.
        /// </summary>
        private static bool ClaimPreview(string path)
        {
            lock (PreviewsInFlight)
            {
                return PreviewsInFlight.Add(path);
            }
        }

        private static void ReleasePreview(string path)
        {
            lock (PreviewsInFlight)
            {
                PreviewsInFlight.Remove(path);
            }
        }

        private static bool IsPreviewClaimed(string path)
        {
            lock (PreviewsInFlight)
            {
                return PreviewsInFlight.Contains(path);
            }
        }

        /// <summary>
        /// The first caller for a path downloads it, and finally releases the claim even when the
        /// download throws. Later callers wait for the release, then report whether the file
        /// exists.
        /// </summary>
        public static bool FetchPreviewFile(string sourceBase, string localBase, string relative, System.Action<InstallProgress> report = null, string displayName = null)
        {
            var localPath = ResolveInsideMirror(localBase, relative);
            if (localPath == null)
            {
                return false;
            }
            if (ClaimPreview(localPath))
            {
                try
                {
                    return EnsureLocalFile(sourceBase, localBase, relative, report, displayName);
                }
                finally
                {
                    ReleasePreview(localPath);
                }
            }

            // After 300 polls the answer is simply whether the file exists, even if the other
            // download is still running.
            for (int waited = 0; waited < PreviewClaimWaitMs; waited += 50)
            {
                Thread.Sleep(50);
                if (!IsPreviewClaimed(localPath))
                {
                    break;
                }
            }
            return File.Exists(localPath);
        }

        private void MirrorPreviews(string cacheLocation, CatalogData data, Action arrived)
        {
            // Collects preview and audio paths of every mod, nested ones included; duplicates
            // (ignoring case) and files already on disk are removed. Paths escaping the mirror are
            // refused later, inside FetchPreviewFile.
            var relatives = data.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods)
                .SelectMany(FlattenMods)
                .SelectMany(m => m.Previews.Concat(new[] { m.Audio }))
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(p => !File.Exists(Path.GetFullPath(Path.Combine(_localDirectory, p.Replace('/', '\\')))))
                .ToList();
            if (relatives.Count == 0)
            {
                return;
            }
            Logger.Info("Preview mirror: fetching " + relatives.Count + " file(s)");
            var started = DateTime.UtcNow;
            int fetched = 0;
            // At most eight downloads at once; the counter uses Interlocked because workers
            // increment it together.
            Parallel.ForEach(relatives, new ParallelOptions { MaxDegreeOfParallelism = 8 }, relative =>
            {
                // Through the manual recovery too: a row scrolled into view takes the
                // claim over, so the worker queue and the visible tile are never two
                // downloaders fighting over one file.
                if (FetchPreviewFile(cacheLocation, _localDirectory, relative))
                {
                    Interlocked.Increment(ref fetched);
                }
                else
                {
                    Logger.Info("Catalog mirror skipped for " + relative);
                }
                // Raised after each file, whether it arrived or not.
                arrived?.Invoke();
            });
            Logger.Info("Preview mirror finished: " + fetched + " of " + relatives.Count + " file(s) in " + (DateTime.UtcNow - started).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s");
        }

        /// <summary>
        /// Depth-first, with each mod yielded before its children.
        /// </summary>
        internal static IEnumerable<CatalogMod> FlattenMods(CatalogMod mod)
        {
            yield return mod;
            foreach (var child in mod.Children)
            {
                foreach (var nested in FlattenMods(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Numeric and boolean attributes are cast, so a malformed value throws and fails the whole
        /// catalog load. Preview holds '|' separated paths, and the first becomes the main Preview.
        /// Absent values default to Enabled true, InstallOrder int.MaxValue, and null for Installs,
        /// Radio and FileOrder.
        /// </summary>
        private static CatalogMod ParseMod(XElement modElement, Func<string, List<CatalogLoc>> locsFor)
        {
            var previews = ((string)modElement.Attribute("Preview") ?? string.Empty).Split('|').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            var mod = new CatalogMod { Id = (string)modElement.Attribute("Id"), Legacy = (string)modElement.Attribute("Legacy"), Author = (string)modElement.Attribute("Author") ?? string.Empty, AuthorUrl = (string)modElement.Attribute("AuthorUrl") ?? string.Empty, UnpackTo = (string)modElement.Attribute("UnpackTo") ?? string.Empty, SizeKb = (int?)modElement.Attribute("SizeKb") ?? 0, File = (string)modElement.Attribute("File") ?? string.Empty, Preview = previews.FirstOrDefault() ?? string.Empty, Movie = (string)modElement.Attribute("Movie") ?? string.Empty, Audio = (string)modElement.Attribute("Audio") ?? string.Empty, Enabled = (bool?)modElement.Attribute("Enabled") ?? true, InstallOrder = (int?)modElement.Attribute("InstallOrder") ?? int.MaxValue, DisabledReason = (string)modElement.Attribute("DisabledReason"), DisabledReasonPl = (string)modElement.Attribute("DisabledReasonPl"), New = (bool?)modElement.Attribute("New") ?? false, NewSince = (string)modElement.Attribute("NewSince") ?? string.Empty, Installs = (long?)modElement.Attribute("Installs"), Radio = (bool?)modElement.Attribute("Radio"), RequireRadio = (bool?)modElement.Attribute("RequireRadio") ?? false, RequireChild = (bool?)modElement.Attribute("RequireChild") ?? false, DontInheritCheck = (bool?)modElement.Attribute("DontInheritCheck") ?? false, CheckableAlone = (bool?)modElement.Attribute("CheckableAlone") ?? false, FileOrder = (int?)modElement.Attribute("FileOrder"), SelectionContainer = (bool?)modElement.Attribute("SelectionContainer") ?? false, AffectsPackages = (bool?)modElement.Attribute("AffectsPackages") ?? false, VersionFile = (string)modElement.Attribute("VersionFile") ?? string.Empty };
            mod.Previews.AddRange(previews);
            mod.Locs.AddRange(locsFor(mod.Id));
            foreach (var attribute in modElement.Attributes())
            {
                var name = attribute.Name.LocalName;
                if (name.StartsWith("DisabledReason_", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(attribute.Value))
                {
                    // Each DisabledReason_xx attribute is stored under its suffix xx; blank values
                    // are ignored.
                    mod.DisabledReasons[name.Substring("DisabledReason_".Length)] = attribute.Value;
                }
            }
            mod.KeepExisting.AddRange(SplitIds((string)modElement.Attribute("KeepExisting")));
            foreach (var packageElement in modElement.Elements("Package"))
            {
                var package = new CatalogPackage { File = (string)packageElement.Attribute("File") ?? string.Empty, SizeKb = (int?)packageElement.Attribute("SizeKb") ?? 0, UnpackTo = (string)packageElement.Attribute("UnpackTo") ?? string.Empty, Preserve = (string)packageElement.Attribute("Preserve") ?? string.Empty, PreserveAs = (string)packageElement.Attribute("PreserveAs") ?? string.Empty, Choice = (string)packageElement.Attribute("Choice") ?? string.Empty, Order = (int?)packageElement.Attribute("Order"), Language = (string)packageElement.Attribute("Language") ?? string.Empty };
                package.Requires.AddRange(SplitIds((string)packageElement.Attribute("Requires")));
                package.Excludes.AddRange(SplitIds((string)packageElement.Attribute("Excludes")));
                // ';' separates alternatives and '|' separates ids within one: "a|b;c" gives
                // [[a,b],[c]], and empty alternatives are dropped.
                foreach (var alternative in ((string)packageElement.Attribute("RequiresAny") ?? string.Empty).Split(';'))
                {
                    var ids = SplitIds(alternative).ToList();
                    if (ids.Count > 0)
                    {
                        package.RequiresAny.Add(ids);
                    }
                }
                mod.Packages.Add(package);
            }
            foreach (var actionElement in modElement.Elements("Action"))
            {
                mod.Actions.Add(ParseAction(actionElement));
            }
            foreach (var fontElement in modElement.Elements("Font"))
            {
                mod.Fonts.Add(ParseFont(fontElement));
            }
            foreach (var child in modElement.Elements("Mod"))
            {
                // Nested mods are parsed recursively with the same localization lookup.
                mod.Children.Add(ParseMod(child, locsFor));
            }

            return mod;
        }

        private static CatalogFont ParseFont(XElement fontElement)
        {
            return new CatalogFont
            {
                File = (string)fontElement.Attribute("File") ?? string.Empty,
                InstallAs = (string)fontElement.Attribute("InstallAs") ?? string.Empty,
                Name = (string)fontElement.Attribute("Name") ?? string.Empty,
                SizeKb = (int?)fontElement.Attribute("SizeKb") ?? 0
            };
        }

        private static CatalogAction ParseAction(XElement actionElement)
        {
            // Absent attributes default to empty strings, except Order 100, Inner true, BaseOrder
            // -1, and false for Regex and All; Text comes from a child element.
            var action = new CatalogAction { Type = (string)actionElement.Attribute("Type") ?? string.Empty, Target = (string)actionElement.Attribute("Target") ?? string.Empty, Path = (string)actionElement.Attribute("Path") ?? string.Empty, Value = (string)actionElement.Attribute("Value") ?? string.Empty, Scope = (string)actionElement.Attribute("Scope") ?? string.Empty, Expect = (string)actionElement.Attribute("Expect") ?? string.Empty, ExpectFiles = (string)actionElement.Attribute("ExpectFiles") ?? string.Empty, Reason = (string)actionElement.Attribute("Reason") ?? string.Empty, Order = (int?)actionElement.Attribute("Order") ?? 100, Eol = (string)actionElement.Attribute("Eol") ?? string.Empty, Regex = (bool?)actionElement.Attribute("Regex") ?? false, All = (bool?)actionElement.Attribute("All") ?? false, Match = (string)actionElement.Attribute("Match") ?? string.Empty, Anchor = (string)actionElement.Attribute("Anchor") ?? string.Empty, Where = (string)actionElement.Attribute("Where") ?? string.Empty, Select = (string)actionElement.Attribute("Select") ?? string.Empty, If = (string)actionElement.Attribute("If") ?? string.Empty, From = (string)actionElement.Attribute("From") ?? string.Empty, To = (string)actionElement.Attribute("To") ?? string.Empty, Inner = (bool?)actionElement.Attribute("Inner") ?? true, Diff = (string)actionElement.Attribute("Diff") ?? string.Empty, Image = (string)actionElement.Attribute("Image") ?? string.Empty, Base = (string)actionElement.Attribute("Base") ?? string.Empty, BaseFrom = (string)actionElement.Attribute("BaseFrom") ?? string.Empty, BaseOrder = (int?)actionElement.Attribute("BaseOrder") ?? -1, Text = (string)actionElement.Element("Text") ?? string.Empty };
            action.RequiresAny.AddRange(SplitIds((string)actionElement.Attribute("RequiresAny")));
            action.ExcludesAny.AddRange(SplitIds((string)actionElement.Attribute("ExcludesAny")));
            // Because absent and empty attributes both become empty strings above, this list is
            // the only record of which attributes were written.
            foreach (var attribute in actionElement.Attributes())
            {
                action.AttributeNames.Add(attribute.Name.LocalName);
            }
            return action;
        }

        private static IEnumerable<string> SplitIds(string value)
        {
            // Splits on '|', trims, drops blanks; null gives an empty sequence. The result is lazy
            // and is enumerated where it is used.
            return (value ?? string.Empty).Split('|').Select(id => id.Trim()).Where(id => id.Length > 0);
        }

        /// <summary>
        /// One SHA-256 over the bytes of the existing files in the given order; missing files are
        /// skipped, so adding or removing an optional file changes the stamp. Returns uppercase hex
        /// without dashes, or null on a read error.
        /// </summary>
        private static string StampOf(params string[] paths)
        {
            try
            {
                using (var hash = SHA256.Create())
                {
                    foreach (var path in paths)
                    {
                        if (File.Exists(path))
                        {
                            var bytes = File.ReadAllBytes(path);
                            hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
                        }
                    }
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    return BitConverter.ToString(hash.Hash).Replace("-", string.Empty);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not stamp the catalog files", ex);
                return null;
            }
        }

        /// <summary>
        /// XML and cast errors propagate to LoadCatalog, which then returns null; only
        /// LoadConflicts and LoadSetups contain their own failures.
        /// </summary>
        private CatalogData ParseCatalog(string configurationPath)
        {
            var document = XDocument.Load(configurationPath);
            var root = document.Root ?? throw new InvalidDataException("Empty Configuration");
            var data = new CatalogData();
            data.ContentVersion = (string)root.Attribute("ContentVersion") ?? "?";
            // Covers Configuration, Localizations, Conflicts and Setups, but not the changelogs.
            data.ContentStamp = StampOf(configurationPath, Path.Combine(_localDirectory, "Localizations"), Path.Combine(_localDirectory, "Conflicts"), Path.Combine(_localDirectory, "Setups"));
            int configCheck;
            // Absent or unparsable gives 1, and values below 1 are raised to 1: "0" gives 1, "3"
            // stays 3.
            data.ConfigCheckRound = int.TryParse((string)root.Attribute("ConfigCheck"), out configCheck) ? Math.Max(1, configCheck) : 1;
            var locByItem = new Dictionary<string, List<CatalogLoc>>(StringComparer.OrdinalIgnoreCase);
            var localizationPath = Path.Combine(_localDirectory, "Localizations");
            if (File.Exists(localizationPath))
            {
                foreach (var element in XDocument.Load(localizationPath).Root?.Elements("Item") ?? Enumerable.Empty<XElement>())
                {
                    var id = (string)element.Attribute("Id");
                    // Items without Id are skipped; a repeated Id keeps the last list.
                    if (id != null)
                    {
                        locByItem[id] = element.Elements("Loc").Select(l => new CatalogLoc { Lang = (string)l.Attribute("Lang"), Name = (string)l.Attribute("Name"), Description = (string)l.Attribute("Description") }).ToList();
                    }
                }
            }
            // Ids without localizations get a fresh empty list; repeated lookups of one Id share
            // the same list.
            List<CatalogLoc> locsFor(string id)
            {
                List<CatalogLoc> locs;
                return id != null && locByItem.TryGetValue(id, out locs) ? locs : new List<CatalogLoc>();
            }
            foreach (var packageElement in root.Elements("Implicit").Elements("Package"))
            {
                // Implicit packages read fewer attributes than mod packages: Choice, Order and
                // Language are not read.
                var package = new CatalogPackage { File = (string)packageElement.Attribute("File") ?? string.Empty, SizeKb = (int?)packageElement.Attribute("SizeKb") ?? 0, UnpackTo = (string)packageElement.Attribute("UnpackTo") ?? string.Empty, Preserve = (string)packageElement.Attribute("Preserve") ?? string.Empty, PreserveAs = (string)packageElement.Attribute("PreserveAs") ?? string.Empty };
                package.Requires.AddRange(SplitIds((string)packageElement.Attribute("Requires")));
                package.Excludes.AddRange(SplitIds((string)packageElement.Attribute("Excludes")));
                foreach (var alternative in ((string)packageElement.Attribute("RequiresAny") ?? string.Empty).Split(';'))
                {
                    var ids = SplitIds(alternative).ToList();
                    if (ids.Count > 0)
                    {
                        package.RequiresAny.Add(ids);
                    }
                }
                data.Implicit.Add(package);
            }
            foreach (var actionElement in root.Elements("Implicit").Elements("Action"))
            {
                data.ImplicitActions.Add(ParseAction(actionElement));
            }
            // Each Fonts element becomes one group whose fonts share one Requires, Excludes and
            // RequiresAny condition.
            foreach (var fontsElement in root.Elements("Implicit").Elements("Fonts"))
            {
                var group = new CatalogFontGroup();
                group.Condition.Requires.AddRange(SplitIds((string)fontsElement.Attribute("Requires")));
                group.Condition.Excludes.AddRange(SplitIds((string)fontsElement.Attribute("Excludes")));
                foreach (var alternative in ((string)fontsElement.Attribute("RequiresAny") ?? string.Empty).Split(';'))
                {
                    var ids = SplitIds(alternative).ToList();
                    if (ids.Count > 0)
                    {
                        group.Condition.RequiresAny.Add(ids);
                    }
                }
                foreach (var fontElement in fontsElement.Elements("Font"))
                {
                    group.Fonts.Add(ParseFont(fontElement));
                }
                data.ImplicitFonts.Add(group);
            }
            var contested = root.Element("Contested");
            if (contested != null)
            {
                // Set even when Contested holds no usable Path, so an empty list still counts as
                // declared.
                data.DeclaresContestedPaths = true;
                foreach (var pathElement in contested.Elements("Path"))
                {
                    var fragment = ((string)pathElement ?? string.Empty).Trim();
                    if (fragment.Length > 0)
                    {
                        // Blank fragments are dropped; slashes become backslashes.
                        data.ContestedPaths.Add(fragment.Replace('/', '\\'));
                    }
                }
            }
            foreach (var categoryElement in root.Elements("Category"))
            {
                var category = new CatalogCategory { Id = (string)categoryElement.Attribute("Id"), Icon = (string)categoryElement.Attribute("Icon") ?? "E712", Enabled = (bool?)categoryElement.Attribute("Enabled") ?? true, DesktopShortcut = (bool?)categoryElement.Attribute("DesktopShortcut") ?? false };
                category.Locs.AddRange(locsFor(category.Id));
                foreach (var groupElement in categoryElement.Elements("Group"))
                {
                    var group = new CatalogGroup { Id = (string)groupElement.Attribute("Id"), Exclusive = (bool?)groupElement.Attribute("Exclusive") ?? false, Enabled = (bool?)groupElement.Attribute("Enabled") ?? true };
                    group.Locs.AddRange(locsFor(group.Id));
                    foreach (var modElement in groupElement.Elements("Mod"))
                    {
                        group.Mods.Add(ParseMod(modElement, locsFor));
                    }
                    category.Groups.Add(group);
                }
                data.Categories.Add(category);
            }
            // Same language choice as ReloadUpdates, so first load and reload pick the same file.
            var updatesPath = PickUpdatesFile(_localDirectory, _configuration.Config.Language);
            if (File.Exists(updatesPath))
            {
                foreach (var element in XDocument.Load(updatesPath).Root?.Elements("Entry") ?? Enumerable.Empty<XElement>())
                {
                    var entry = new CatalogUpdateEntry { Date = (string)element.Attribute("Date") ?? string.Empty, Title = (string)element.Attribute("Title") ?? string.Empty };
                    entry.Items.AddRange(element.Elements("Item").Select(i => i.Value));
                    data.Updates.Add(entry);
                }
            }
            // App changes come from the mirror root, shared by every game version.
            data.AppChanges.AddRange(ReadAppChanges(ServerMirrorRoot, _configuration.Config.Language));
            // Both log their own errors, so a broken Conflicts or Setups file leaves the rest of
            // the catalog usable.
            LoadConflicts(data);
            LoadSetups(data);
            return data;
        }

        /// <summary>
        /// Setups need a non-empty name and at least one mod Id; others are skipped without a log
        /// line.
        /// </summary>
        private void LoadSetups(CatalogData data)
        {
            var path = Path.Combine(_localDirectory, "Setups");
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                var root = XDocument.Load(path).Root;
                foreach (var element in root?.Elements("Setup") ?? Enumerable.Empty<XElement>())
                {
                    var setup = new CatalogSetup
                    {
                        Name = ((string)element.Attribute("Name") ?? string.Empty).Trim(),
                        Own = (bool?)element.Attribute("Own") ?? false
                    };
                    setup.ModIds.AddRange(element.Elements("Mod")
                        .Select(mod => (string)mod.Attribute("Id"))
                        .Where(id => !string.IsNullOrEmpty(id)));
                    if (setup.Name.Length > 0 && setup.ModIds.Count > 0)
                    {
                        data.Setups.Add(setup);
                    }
                }
                Logger.Info("Ready-made setups: " + data.Setups.Count);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to read the ready-made setups", ex);
            }
        }

        /// <summary>
        /// Rules lacking When or Drop are skipped silently. Rules whose condition fails to parse
        /// are counted and logged, and disabled rules are still kept so the log can report them. A
        /// file-level error keeps the rules parsed before it.
        /// </summary>
        private void LoadConflicts(CatalogData data)
        {
            var path = Path.Combine(_localDirectory, "Conflicts");
            if (!File.Exists(path))
            {
                return;
            }

            int broken = 0;
            try
            {
                var root = XDocument.Load(path).Root;
                foreach (var element in root?.Elements("Rule") ?? Enumerable.Empty<XElement>())
                {
                    var rule = new CatalogConflictRule
                    {
                        When = ((string)element.Attribute("When") ?? string.Empty).Trim(),
                        Drop = ((string)element.Attribute("Drop") ?? string.Empty).Trim(),
                        Source = (string)element.Attribute("Src") ?? string.Empty,
                        Enabled = (bool?)element.Attribute("Enabled") ?? true,
                        Note = (string)element.Attribute("Note")
                    };
                    if (rule.When.Length == 0 || rule.Drop.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        rule.Condition = Expression.Parse(rule.When);
                    }
                    catch (Exception ex)
                    {
                        broken++;
                        Logger.Warn("Conflict rule " + rule.Source + " ignored, its condition does not parse: " + rule.When, ex);
                        continue;
                    }
                    data.Conflicts.Add(rule);
                }
                Logger.Info("Conflict rules: " + data.Conflicts.Count(rule => rule.Enabled) + " live, " + data.Conflicts.Count(rule => !rule.Enabled) + " kept for the record" + (broken > 0 ? ", " + broken + " unreadable" : string.Empty));
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to read the conflict rules", ex);
            }
        }
    }
}

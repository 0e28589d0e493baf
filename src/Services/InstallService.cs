using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Http;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Installs and uninstalls mod packages.
    /// </summary>
    public partial class InstallService
    {
        /// <summary>
        /// Folder inside the client root where patched files are built while an install is running.
        /// </summary>
        private const string PatchWorkDirName = ".calvomex_patches";

        /// <summary>
        /// Longest chain of patches accepted; a longer chain takes the full download.
        /// </summary>
        private const int MaxPatchSteps = 8;

        /// <summary>
        /// Bytes read from the end of an archive to find its file table.
        /// </summary>
        private const int ZipTailBytes = 128 * 1024;

        /// <summary>
        /// Times a patch server is asked before giving up.
        /// </summary>
        private const int PatchAskAttempts = 3;

        /// <summary>
        /// Matches a package name ending in " hd_v12.wotmod" or "_sd_v3.wotmod", case ignored. For
        /// "camo_hd_v12.wotmod" the quality is "hd" and the version 12.
        /// </summary>
        private static readonly Regex CleanCamoPackage =
            new Regex(@"[ _](?<quality>hd|sd)_v(?<version>\d+)\.wotmod$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Readings older than this are asked for again.
        /// </summary>
        private static readonly TimeSpan PatchSizeLifetime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Keyed by client, mod, installed and target version. The value holds when it was read and
        /// the KB, or null when the plan refused or the check failed.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<DateTime, int?>> PatchSizes =
            new Dictionary<string, KeyValuePair<DateTime, int?>>();

        public const string ManifestFileName = "calvomex_installed.xml";
        public const string CustomModsDirName = "Calvomex_custom_mods";
        internal const string RollbackDirName = ".calvomex_rollback";
        internal const string KeptRollbackPrefix = "Calvomex_previous_mods_";
        private const string RollbackOutsideDir = "outside";
        private const string RollbackClientDir = "client";

        private const string CustomModsReadme =
            "Calvomex_custom_mods\n==================\n\nThis folder installs your own mods automatically at the end of every apply\n(after the catalog mods, so yours override them).\n\nTwo ways to use it:\n\n1) Archives\n   Put .zip / .7z / .rar archives in this folder or its subfolders. The\n   archive should contain the game folder structure to extract, e.g.:\n     res_mods\\version\\gui\\flash\\application.swf\n     mods\\version\\my_mod.wotmod\n\n2) Direct folders\n   Drop files straight into:\n     mods\\version\\\n     res_mods\\version\\\n   The folder name \"version\" is replaced with the current game version on\n   install. If you use a real version number instead, it is kept as is.\n   Only the mods\\ and res_mods\\ folders are processed in direct mode;\n   other folders placed here are ignored (use an archive for those).\n\nOrder: direct res_mods first, then direct mods, then archives.\nExisting files are overwritten. Remove a file from this folder and its\ncontent is removed from the game on the next apply.\n\n------------------------------------------------------------------------\n\nTen folder instaluje Twoje wlasne mody automatycznie na koncu kazdej\ninstalacji (po modach z katalogu, wiec Twoje je nadpisuja).\n\nDwa sposoby uzycia:\n\n1) Archiwa\n   Umiesc pliki .zip / .7z / .rar w tym folderze lub jego podfolderach.\n   Archiwum ma zawierac strukture folderow gry do wypakowania, np.:\n     res_mods\\version\\gui\\flash\\application.swf\n     mods\\version\\my_mod.wotmod\n\n2) Foldery bezposrednie\n   Wrzucaj pliki wprost do:\n     mods\\version\\\n     res_mods\\version\\\n   Nazwa \"version\" jest zamieniana na aktualna wersje gry przy instalacji.\n   Jesli uzyjesz prawdziwego numeru wersji, zostanie zachowany.\n   W trybie bezposrednim przetwarzane sa tylko foldery mods\\ i res_mods\\;\n   inne foldery tutaj sa ignorowane (uzyj dla nich archiwum).\n\nKolejnosc: najpierw bezposredni res_mods, potem mods, na koncu archiwa.\nIstniejace pliki sa nadpisywane. Usun plik z tego folderu, a jego\nzawartosc zostanie usunieta z gry przy nastepnej instalacji.\n";

        private readonly CatalogData _catalog;

        public const string ImplicitId = "_implicit";
        public const string CustomIdPrefix = "custom:";
        public const string ModHubIdPrefix = "modhub:";
        private const string VersionStampFileName = "AslainsModpackVersion.json";
        private static string _lastManifestReadError;
        private static readonly HashSet<string> ClientsInOperation = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private const string PackageChangedReason = "package changed";
        private const string HandChangedReason = "file missing from the client";
        private static readonly string[] CustomArchiveExtensions = { ".zip", ".7z", ".rar" };
        private static readonly Regex PackageHashPattern;
        private static readonly Regex DecodeFailure;
        private static readonly int[] LockedFileWaitsMs;
        private const string ModForgeFolder = "PnFMods\\ModForge";
        private static readonly string[] HelperExecutableNames;
        private static readonly object ManifestCacheLock = new object();
        private static string _manifestCachePath;
        private static DateTime _manifestCacheStamp;
        private static long _manifestCacheLength;
        private static Dictionary<string, ManifestEntry> _manifestCache;
        private static XElement _manifestCacheModHub;
        private const int PrefetchFailureLimit = 3;

        /// <summary>
        /// Configuration of the clean camo patch service.
        /// </summary>
        public static string CleanCamoConfigUrl { get; set; } =
            "https://camo-patches.example/api/version/live/clean/settings";

        public static void ForgetCleanCamoPatchSizes()
        {
            // Drops every remembered reading, so the next CleanCamoPatchKb asks the servers again.
            lock (PatchSizes) PatchSizes.Clear();
        }

        /// <summary>
        /// A file of a patched mod: where it goes, where the finished copy is, and the installed file that is kept
        /// as it is when nothing had to be written.
        /// </summary>
        private sealed class PatchedFile
        {
            public string Target = "";
            public string Source = "";
            public string? Kept;
        }

        /// <summary>
        /// Rebuilds each clean camo mod to the official package contents incrementally: the installed version is
        /// taken from the file name and every published patch from that one to the newest is applied over the files
        /// that are already there. A chain that cannot be followed or a result that does not match the official
        /// file byte for byte is refused and the full download is used.
        /// </summary>
        private Dictionary<string, List<PatchedFile>> PrepareCleanCamoPatches(
            string clientPath, string version, Dictionary<string, ManifestEntry> manifest,
            IEnumerable<CatalogMod> mods, ISet<string> selectedIds, bool cleanInstall,
            Action<InstallProgress>? report, Func<bool>? canceled)
        {
            var sets = new Dictionary<string, List<PatchedFile>>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in mods)
            {
                // A mod with no manifest entry is not installed, so there is nothing to patch
                // from.
                if (!manifest.TryGetValue(mod.Id, out var previous)
                    || !CleanCamoCanBePatched(mod, previous, selectedIds, out var packages, out var quality, out var installed, out var target))
                    continue;

                var work = Path.Combine(clientPath, PatchWorkDirName, mod.Id);
                try
                {
                    // CleanCamoCanBePatched only returns true after ReadCleanCamoVersion found a
                    // quality, so quality is not null here.
                    var patched = PatchCleanCamo(clientPath, version, mod, previous, packages, quality!, installed, target, work, cleanInstall, report, canceled);
                    if (patched != null) sets[mod.Id] = patched;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A failure only costs this mod its patch, it falls back to the full download.
                    Logger.Stage("DELTA", $"mod={mod.Id} {installed} to {target} did not work, taking the full download: {ex.GetType().Name}: {ex.Message}");
                    // Removes half-built files of this mod, so nothing from a failed patch is left
                    // for the install to pick up.
                    TryDeleteDirectory(work);
                }
            }
            return sets;
        }

        /// <summary>
        /// The mod's packages are all clean camo packages of one quality and version, the installed package is of
        /// the same quality and not newer, and not every package is already in the cache.
        /// </summary>
        private bool CleanCamoCanBePatched(CatalogMod mod, ManifestEntry previous, ISet<string>? selectedIds,
            out List<CatalogPackage> packages, out string? quality, out int installed, out int target)
        {
            packages = mod.EffectivePackages(selectedIds).ToList();
            quality = null; installed = 0; target = 0;
            if (packages.Count == 0
                || !packages.All(package => CleanCamoPackage.IsMatch(PackageDisplayName(package.File))))
                return false;
            if (!ReadCleanCamoVersion(string.Join("|", packages.Select(package => package.File)), out quality, out target)
                || !ReadCleanCamoVersion(previous.Package, out var earlier, out installed)
                || !string.Equals(quality, earlier, StringComparison.OrdinalIgnoreCase)
                || installed > target)
                return false;
            // Packages that are all in the cache already need no download, so there is nothing to patch.
            return !packages.All(package => File.Exists(CachePackagePath(_catalog, package)));
        }

        /// <summary>
        /// Quality and version from package file names. Every name has to say the same thing about which quality
        /// and which version, otherwise there is nothing to patch from.
        /// </summary>
        private static bool ReadCleanCamoVersion(string text, out string? quality, out int version)
        {
            quality = null; version = 0;
            foreach (Match match in CleanCamoPackage.Matches(text ?? ""))
            {
                // The groups have no unnamed siblings, so they are numbered in order: 1 is quality
                // and 2 is version.
                if (!int.TryParse(match.Groups[2].Value, out var number)) return false;
                if (quality != null &&
                    (number != version || !string.Equals(quality, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)))
                    return false;
                // Kept lower case so it can go straight into the patch URL. The comparison above
                // ignores case anyway.
                quality = match.Groups[1].Value.ToLowerInvariant();
                version = number;
            }
            return quality != null;
        }

        private List<PatchedFile> PatchCleanCamo(string clientPath, string version, CatalogMod mod, ManifestEntry previous,
            List<CatalogPackage> packages, string quality, int installed, int target, string work, bool cleanInstall,
            Action<InstallProgress>? report, Func<bool>? canceled)
        {
            // Start time for the duration in the final log line.
            var begun = Environment.TickCount;
            // The whole decision (what the server has and what is already here) is made before a single patch is
            // downloaded. The previous copies and server sizes below come from the plan.
            var plan = PlanCleanCamo(clientPath, version, previous, packages, quality, installed, target, PatchAskAttempts, canceled);
            if (plan.Refusal != null)
            {
                Logger.Stage("DELTA", $"mod={mod.Id} {plan.Refusal}, taking the full download");
                return null;
            }
            var entries = plan.Expected;
            var bases = plan.Bases;
            var steps = plan.Steps;
            var patchBytes = plan.PatchBytes;
            var fullBytes = plan.FullBytes;
            Logger.Stage("DELTA", $"mod={mod.Id} {quality} {installed} to {target}: {steps.Count} patch(es) of {Downloader.FormatSize(patchBytes)} " +
                $"instead of {Downloader.FormatSize(fullBytes)}");

            var temporary = Path.Combine(clientPath, PatchWorkDirName);
            // Clears leftovers of an earlier run for this mod, so no old step output is mistaken
            // for a new one.
            TryDeleteDirectory(work);
            Directory.CreateDirectory(temporary);
            CheckOwnFolder(temporary);
            Directory.CreateDirectory(work);

            // Every downloaded patch stays open until all files are built and is disposed in the
            // finally below.
            var archives = new List<ZipArchive>();
            try
            {
                for (var i = 0; i < steps.Count; i++)
                {
                    // Step i goes to patch.i.zip, so the archives list keeps the order of the
                    // chain.
                    var archive = Path.Combine(work, "patch." + i + ".zip");
                    var part = steps.Count > 1 ? " (" + (i + 1) + "/" + steps.Count + ")" : "";
                    Downloader.DownloadFile(steps[i].Url, archive, Labels.Downloading + " " + ModLabel(mod) + part,
                        report, canceled, steps[i].Bytes);
                    archives.Add(ZipFile.OpenRead(archive));
                }

                // In step one the copy being patched lives in the client, afterwards in the work folder, and the
                // resulting file is what the next step reads.
                long total = entries.Sum(entry => entry.Size * Math.Max(1, archives.Count(archive => archive.GetEntry(DeltaName(entry)) != null)));
                long done = 0;
                int lastReport = 0;
                // Bytes per time here means bytes written per time spent there, every step works against the same
                // clock so the whole run shows one figure and one estimate instead of resetting at each patch.
                int patchStarted = Environment.TickCount;
                var label = Labels.Patching + " " + ModLabel(mod);
                Action<long> tick = bytes =>
                {
                    done += bytes;
                    var now = Environment.TickCount;
                    // Limits progress reports to about four a second.
                    if (now - lastReport < 250) return;
                    lastReport = now;
                    var ran = now - patchStarted;
                    // Bytes per second since patching began, for all steps together.
                    var speed = ran > 0 ? done * 1000d / ran : 0;
                    report?.Invoke(new InstallProgress {
                        Text = label, Batch = true,
                        Speed = speed,
                        Percent = Math.Min(100, done * 100d / Math.Max(1L, total)),
                        EtaSeconds = speed > 0 ? Downloader.EtaFrom(total - done, speed) : -1
                    });
                };

                var set = new List<PatchedFile>();
                var changed = 0;
                foreach (var entry in entries)
                {
                    var name = Path.GetFileName(entry.Target);
                    var source = LongPath(Path.Combine(clientPath, bases[entry]));
                    uint crc = 0;
                    long size = 0;
                    var fromClient = true;
                    // Archives are visited in chain order. A step whose archive has no delta for
                    // this file leaves it as it was for the next step.
                    for (var i = 0; i < archives.Count; i++)
                    {
                        var archiveEntry = archives[i].GetEntry(DeltaName(entry));
                        if (archiveEntry == null) continue;
                        // Every step writes a new file in the work folder, the next step reads it.
                        var output = LongPath(Path.Combine(work, name + "." + i));
                        using (var stream = new BufferedStream(archiveEntry.Open(), 64 * 1024))
                        using (var basis = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var destination = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan))
                            RdiffDelta.Apply(stream, basis, destination, out crc, out size, tick, canceled);
                        // Only intermediate copies in the work folder are deleted, never the
                        // installed file the first step read.
                        if (!fromClient) File.Delete(source);
                        source = output;
                        fromClient = false;
                    }
                    // No step touched this file, so it is already the target version.
                    if (fromClient)
                    {
                        // An unchanged file is copied into the work folder on a clean install; otherwise the
                        // installed copy is kept where it is.
                        if (cleanInstall)
                        {
                            var output = LongPath(Path.Combine(work, name));
                            crc = RdiffDelta.CopyWithCrc32(source, output, out size, tick, canceled);
                            source = output;
                        }
                        else crc = RdiffDelta.Crc32OfFile(source, out size, tick, canceled);
                    }
                    // Size and CRC come from the last step that wrote the file, or from reading
                    // the unchanged one. Any mismatch throws, and the caller falls back to the
                    // full download.
                    if (size != entry.Size || crc != entry.Crc)
                        throw new InvalidDataException(name + " came out as " + size + " bytes, CRC " + crc.ToString("x8") +
                            ", the official package has " + entry.Size + " bytes, CRC " + entry.Crc.ToString("x8"));
                    if (!fromClient) changed++;
                    set.Add(new PatchedFile {
                        Target = entry.Target, Source = source,
                        Kept = fromClient && !cleanInstall ? bases[entry] : null
                    });
                }

                Logger.Stage("DELTA", $"mod={mod.Id} ready: {changed} file(s) patched, {entries.Count - changed} unchanged, " +
                    $"all match the official package, {Environment.TickCount - begun} ms");
                return set;
            }
            finally { foreach (var archive in archives) archive.Dispose(); }
        }

        /// <summary>
        /// Everything PatchCleanCamo does before it downloads any bytes: the files in the official packages, the
        /// installed copy each one is patched from, the chain from the installed version to the target and what it
        /// weighs against the full packages. A refusal in Refusal rather than an exception because the caller takes
        /// the full download either way, the reason ends up in its log line.
        /// </summary>
        private static CleanCamoPlan PlanCleanCamo(string clientPath, string version, ManifestEntry previous,
            List<CatalogPackage> packages, string quality, int installed, int target, int attempts, Func<bool>? canceled)
        {
            var plan = new CleanCamoPlan();

            // Every file in every package of the mod, placed where the game folders put it.
            foreach (var package in packages)
                foreach (var entry in ReadZipListing(package.File, attempts, canceled))
                {
                    // A null target throws, which the caller turns into the full download.
                    entry.Target = RemapEntryPath(entry.Name, version, NormalizeUnpackTo(package.UnpackTo));
                    if (entry.Target == null) throw new InvalidDataException("No place for " + entry.Name);
                    plan.Expected.Add(entry);
                }
            if (plan.Expected.Count == 0) throw new InvalidDataException("The official packages list no files");

            // Every official file is matched to the installed copy of the same file name, wherever it lies. A name
            // with no installed copy refuses the patch.
            foreach (var entry in plan.Expected)
            {
                var name = Path.GetFileName(entry.Target);
                // The first manifest file with the same name is taken, in whatever folder it lies.
                var basePath = previous.Files.FirstOrDefault(file => string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase));
                if (basePath == null || !File.Exists(LongPath(Path.Combine(clientPath, basePath))))
                {
                    plan.Refusal = name + " is not installed";
                    return plan;
                }
                plan.Bases[entry] = basePath;
            }

            // Equal versions need no steps. The files are then only checked, and copied on a clean
            // install, against the official listing.
            if (installed != target)
            {
                plan.Steps = CleanCamoRoute(quality, installed, target, attempts, canceled);
                if (plan.Steps == null)
                {
                    plan.Refusal = "no patches from " + installed + " to " + target;
                    return plan;
                }
            }

            // What every step weighs on the server.
            foreach (var step in plan.Steps) step.Bytes = SizeOnServer(step.Url, attempts, canceled);
            plan.PatchBytes = plan.Steps.Sum(step => step.Bytes);
            plan.FullBytes = plan.Expected.Sum(entry => entry.Packed);
            // The patches may weigh at most half the packed packages. With 400 MB full, 250 MB of
            // patches is refused (500 > 400) and 200 MB is taken (400 is not > 400).
            if (plan.PatchBytes * 2 > plan.FullBytes)
            {
                plan.Refusal = plan.Steps.Count + " patch(es) of " + Downloader.FormatSize(plan.PatchBytes) + " save too little over " + Downloader.FormatSize(plan.FullBytes);
                return plan;
            }

            // The patches, every patched file and room for the largest one while it is being built.
            var needed = plan.PatchBytes + plan.Expected.Sum(entry => entry.Size) + plan.Expected.Max(entry => entry.Size);
            if (!HasFreeSpace(clientPath, needed))
                plan.Refusal = "not enough free space for " + Downloader.FormatSize(needed);
            return plan;
        }

        /// <summary>
        /// How many KB the clean camo patches would download, per mod id, over the mods that would be patched.
        /// The readings are kept for a while. A mod whose plan is not there, or would not patch, is not in the
        /// result.
        /// </summary>
        public Dictionary<string, int> CleanCamoPatchKb(string clientPath, IEnumerable<CatalogMod>? mods)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ManifestEntry>? manifest = null;
            ISet<string>? selection = null;
            foreach (var mod in mods ?? Enumerable.Empty<CatalogMod>())
            {
                if (!mod.AllPackages().Any(package => CleanCamoPackage.IsMatch(PackageDisplayName(package.File))))
                    continue;
                // Manifest and selection are read only once a clean camo mod turns up, and at most
                // once per call.
                manifest ??= LoadManifest(clientPath);
                selection ??= new HashSet<string>(InstalledSelectionIds(clientPath), StringComparer.OrdinalIgnoreCase);
                if (!manifest.TryGetValue(mod.Id, out var previous)
                    || !CleanCamoCanBePatched(mod, previous, selection, out var packages, out var quality, out var installed, out var target))
                    continue;

                // The versions are part of the key, so a new release gets its own reading instead
                // of an old one.
                var key = clientPath + "|" + mod.Id + "|" + installed + "|" + target;
                bool known;
                int? kb;
                KeyValuePair<DateTime, int?> cached;
                // cached stays default when the key is missing, so kb is reset to default below in
                // that case.
                lock (PatchSizes) known = PatchSizes.TryGetValue(key, out cached) && DateTime.UtcNow - cached.Key < PatchSizeLifetime;
                kb = cached.Value;
                if (!known)
                {
                    kb = default;
                    try
                    {
                        // One attempt only, this runs from the info panel and a server that does not answer must
                        // not hold the panel up, the real install asks (and retries) for itself later.
                        var plan = PlanCleanCamo(clientPath, DetectVersionFolder(clientPath), previous, packages, quality!, installed, target, 1, null);
                        // Rounds up: 1025 bytes give 2 KB and 0 bytes give 0.
                        if (plan.Refusal == null) kb = (int)((plan.PatchBytes + 1023) / 1024);
                        Logger.Stage("DELTA", $"mod={mod.Id} {installed} to {target} would take " +
                            (plan.Refusal == null ? plan.Steps.Count + " patch(es) of " + Downloader.FormatSize(plan.PatchBytes) : "the full download: " + plan.Refusal));
                    }
                    catch (Exception ex)
                    {
                        // A failed check is remembered like any other answer, the reason goes to the log.
                        Logger.Info("Could not tell what the patches for " + mod.Id + " would download: " + ex.Message);
                    }
                    // A null is stored too, so a refused plan or a server that did not answer is
                    // not asked again within PatchSizeLifetime.
                    lock (PatchSizes) PatchSizes[key] = new KeyValuePair<DateTime, int?>(DateTime.UtcNow, kb);
                }
                // Mods whose reading is null are left out of the result.
                if (kb.HasValue) result[mod.Id] = kb.Value;
            }
            return result;
        }

        private static string DeltaName(ZipListed entry) => entry.Name + ".delta";

        /// <summary>
        /// The patch steps from one version to another, read from the patch service configuration: each version
        /// names its next version, or a direct patch to the latest one, until the target is reached. Null when no
        /// chain of at most <see cref="MaxPatchSteps"/> steps leads there.
        /// </summary>
        private static List<PatchStep>? CleanCamoRoute(string quality, int from, int to, int attempts, Func<bool>? canceled)
        {
            XElement root;
            // The JSON configuration is read as XML through the JSON reader. The quotas are lifted
            // so a long version list is not cut off.
            using (var response = JsonReaderWriterFactory.CreateJsonReader(AskServer(CleanCamoConfigUrl, attempts, canceled, () =>
                   {
                       using var client = new AppWebClient();
                       client.Headers[HttpRequestHeader.UserAgent] = PatchUserAgent();
                       return client.DownloadData(CleanCamoConfigUrl);
                   }), XmlDictionaryReaderQuotas.Max))
                root = XElement.Load(response);

            var latest = int.Parse(root.Element("latest_version")!.Value);
            var patch = root.Element("patch")!;
            // The file name template has three "{}" holes, filled with quality, from and to.
            // "camo_{}_{}_{}.zip" would give "camo_hd_3_4.zip" for hd from 3 to 4.
            var parts = patch.Element("file")!.Value.Split(new[] { "{}" }, StringSplitOptions.None);
            if (parts.Length != 4)
                throw new InvalidDataException("Unexpected patch file name in the list: " + patch.Element("file")!.Value);

            var versions = new Dictionary<int, XElement>();
            foreach (var item in root.Element("versions")!.Elements())
                if (int.TryParse(item.Attribute("item")?.Value ?? item.Name.LocalName, out var version)) versions[version] = item;

            var steps = new List<PatchStep>();
            int next;
            for (var version = from; version != to; version = next)
            {
                // A chain longer than MaxPatchSteps or a version the list does not know gives
                // null.
                if (steps.Count == MaxPatchSteps || !versions.TryGetValue(version, out var item)) return null;
                // A version marked direct is patched straight to the latest release.
                next = string.Equals(item.Element("patch")?.Value, "direct", StringComparison.OrdinalIgnoreCase)
                    ? latest : int.Parse(item.Element("next")!.Value);
                // Each step has to move forward and not past the target. This also makes sure the
                // loop ends. A direct patch to a latest that lies beyond the target is refused.
                if (next <= version || next > to) return null;
                steps.Add(new PatchStep {
                    From = version,
                    To = next,
                    Url = patch.Element("root")!.Value + parts[0] + quality + parts[1] + version + parts[2] + next + parts[3]
                });
            }
            return steps;
        }

        /// <summary>
        /// Three parts of the assembly version, major.minor.build.
        /// </summary>
        private static string PatchUserAgent() => "Calvomex.WoTModManager/" + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);

        /// <summary>
        /// Asks a server up to the given number of times, pausing between tries. Only errors worth retrying are
        /// repeated; a cancellation passes straight through.
        /// </summary>
        private static T AskServer<T>(string url, int attempts, Func<bool>? canceled, Func<T> question)
        {
            // The loop only ends by returning an answer or rethrowing.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var answer = question();
                    if (attempt > 1) Logger.Stage("DELTA", "answered on attempt " + attempt + "/" + attempts + ": " + url);
                    return answer;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    var category = Calvomex.ModManager.Services.Diagnostics.ErrorClassifier.Classify(ex, "UNKNOWN");
                    Logger.Stage("DELTA", "no answer on attempt " + attempt + "/" + attempts + " (" + category + ", " + ex.Message + "): " + url);
                    // The last attempt, or an error not worth retrying, rethrows to the caller.
                    if (attempt >= attempts || !Downloader.IsWorthRetrying(category)) throw;
                    // The pause grows with each attempt. With 3 attempts it waits 2 s, then 4 s,
                    // and the third failure throws.
                    Downloader.PauseBeforeRetry(attempt * 2000, canceled);
                }
            }
        }

        private static HttpWebRequest PatchRequest(string url)
        {
            var proxy = Downloader.SharedProxy;
            var request = (HttpWebRequest)NetworkPolicy.Apply(WebRequest.Create(url))!;
            if (proxy != null) request.Proxy = proxy;
            // 15 s for the connection and for each read, so a server that does not answer cannot
            // hold the plan up for long.
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = PatchUserAgent();
            return request;
        }

        /// <summary>
        /// Byte count of a file on a HTTP server, without downloading any of it.
        /// </summary>
        private static long SizeOnServer(string url, int attempts, Func<bool>? canceled)
        {
            return AskServer(url, attempts, canceled, () => {
                var request = PatchRequest(url);
                request.Method = "HEAD";
                using var response = request.GetResponse();
                // A missing Content-Length reads as -1. Zero is refused too, since a step with no
                // size would make the weighing meaningless.
                if (response.ContentLength <= 0) throw new InvalidDataException("No size for " + url);
                return response.ContentLength;
            });
        }

        /// <summary>
        /// End of central directory record of a zip on a HTTP server and every file entry before it, read off the
        /// last <see cref="ZipTailBytes"/> through a single range request.
        /// </summary>
        private static List<ZipListed> ReadZipListing(string url, int attempts, Func<bool>? canceled)
        {
            var tail = AskServer(url, attempts, canceled, () => {
                var request = PatchRequest(url);
                // A negative range asks for the last ZipTailBytes of the file ("bytes=-131072").
                request.AddRange(-ZipTailBytes);
                using var response = (HttpWebResponse)request.GetResponse();
                // Any status other than 206 means the range was not honoured, for example a 200
                // with the whole file.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                    throw new InvalidDataException("The server gives no part of " + url);
                using var stream = response.GetResponseStream();
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            });

            var end = -1;
            // The end record is at least 22 bytes, so the search starts 22 bytes before the end
            // and goes backwards.
            for (var at = tail.Length - 22; at >= 0; at--)
                if (BitConverter.ToUInt32(tail, at) == 0x06054B50) { end = at; break; }
            if (end < 0) throw new InvalidDataException("No zip end record in " + url);
            // Offset 10 of the end record is the total entry count and offset 12 the size of the
            // central directory.
            var count = BitConverter.ToUInt16(tail, end + 10);
            var directory = BitConverter.ToUInt32(tail, end + 12);
            // All-ones values mark a Zip64 archive, which this reader does not follow. A directory
            // larger than what was fetched does not fit in the tail.
            if (count == 0xFFFF || directory == 0xFFFFFFFF || directory > end)
                throw new InvalidDataException("Zip directory out of reach in " + url);

            var entries = new List<ZipListed>();
            // The central directory ends where the end record begins, so it starts at end minus
            // its size. With end at 131000 and a size of 5000 it starts at 126000.
            var at2 = end - (int)directory;
            for (var i = 0; i < count; i++)
            {
                // Each central directory header has 46 fixed bytes and starts with its own
                // signature.
                if (at2 + 46 > end || BitConverter.ToUInt32(tail, at2) != 0x02014B50)
                    throw new InvalidDataException("Damaged zip directory in " + url);
                var crc = BitConverter.ToUInt32(tail, at2 + 16);
                var packed = BitConverter.ToUInt32(tail, at2 + 20);
                var size = BitConverter.ToUInt32(tail, at2 + 24);
                var nameLength = BitConverter.ToUInt16(tail, at2 + 28);
                var extraLength = BitConverter.ToUInt16(tail, at2 + 30);
                var commentLength = BitConverter.ToUInt16(tail, at2 + 32);
                // All-ones sizes again mean Zip64 fields in the extra data.
                if (packed == 0xFFFFFFFF || size == 0xFFFFFFFF)
                    throw new InvalidDataException("Zip directory out of reach in " + url);
                var name = Encoding.UTF8.GetString(tail, at2 + 46, nameLength);
                // Names ending in "/" are folders and carry no content.
                if (!name.EndsWith("/", StringComparison.Ordinal))
                    entries.Add(new ZipListed {
                        Name = name,
                        Packed = packed,
                        // The server's own record of each entry, kept here only to check that what the delta
                        // produced for it is the same file the package was built from.
                        Size = size,
                        Crc = crc
                    });
                // The next header follows the name, extra field and comment. A 20-byte name with
                // no extra field and no comment moves 66 bytes.
                at2 += 46 + nameLength + extraLength + commentLength;
            }
            return entries;
        }
    }
}

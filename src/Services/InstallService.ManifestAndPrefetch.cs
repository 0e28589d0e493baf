/*
 * Reads and writes the hidden XML install manifest in the client folder, and downloads catalog
 * packages into the cache before an install. ReadManifest turns each Mod element into a
 * ManifestEntry keyed by mod id. SaveManifest writes those entries back with the selections and
 * the ModHub block, going through a temporary file and a swap. PrefetchJobs lists the cacheable
 * packages the selected mods still need, biggest first. PrefetchPackages fetches them on a
 * background thread, large files one by one and small ones in batches of up to four, while the
 * calling thread samples progress every 250 ms. Prefetch failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Calvomex.ModManager.Services.Catalog;
using Path = System.IO.Path;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        /// <summary>
        /// Loads the manifest into a case-insensitive map from mod id to entry. A missing file
        /// gives an empty map with complete still true, while a load or parse failure sets complete
        /// to false. Mod elements without an Id are skipped, and when an Id repeats, the last one
        /// read wins. modHubBlock is the ModHub element of the loaded document, or null.
        /// </summary>
        private static Dictionary<string, ManifestEntry> ReadManifest(string clientPath, out bool complete, out System.Xml.Linq.XElement modHubBlock)
        {
            // COMPLETE means the file could be read: attributes that are not present in every
            // build are read as empty, and that is a complete answer, since what is missing is
            // optional by construction.
            complete = true;
            modHubBlock = null;
            // OrdinalIgnoreCase makes "ModA" and "moda" the same entry, both here and in anything
            // that later looks entries up in this map.
            var result = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
            var manifestPath = Path.Combine(clientPath, ManifestFileName);
            try
            {
                if (File.Exists(manifestPath))
                {
                    var root = System.Xml.Linq.XDocument.Load(manifestPath).Root;
                    // The null-conditional turns a document without a root into zero entries
                    // instead of an exception.
                    foreach (var element in root?.Elements("Mod") ?? Enumerable.Empty<System.Xml.Linq.XElement>())
                    {
                        var id = (string)element.Attribute("Id");
                        if (string.IsNullOrEmpty(id)) continue;
                        // Absent attributes become empty strings, an absent Bytes becomes 0 and an
                        // absent Created becomes false. A Bytes value that is not a number throws
                        // and lands in the catch below. Bytes is only the size recorded at the
                        // last save, because SaveManifest measures it again.
                        result[id] = new ManifestEntry
                        {
                            Package = (string)element.Attribute("Package") ?? string.Empty,
                            Files = element.Elements("File").Select(f => f.Value).ToList(),
                            Restores = element.Elements("Restore").Select(r => new ClientRestore
                            {
                                Path = (string)r.Attribute("Path") ?? string.Empty,
                                Type = (string)r.Attribute("Type") ?? string.Empty,
                                Match = (string)r.Attribute("Match") ?? string.Empty,
                                Was = (string)r.Attribute("Was") ?? string.Empty,
                                Now = (string)r.Attribute("Now") ?? string.Empty,
                                Anchor = (string)r.Attribute("Anchor") ?? string.Empty,
                            }).ToList(),
                            Preserved = element.Elements("Preserved").Select(p => new PreservedFile
                            {
                                Path = (string)p.Attribute("Path") ?? string.Empty,
                                OriginalAs = (string)p.Attribute("As") ?? string.Empty
                            }).ToList(),
                            Shortcuts = element.Elements("Shortcut").Select(s => s.Value).ToList(),
                            Bytes = (long?)element.Attribute("Bytes") ?? 0,
                            OwnFolders = element.Elements("OwnFolder").Select(f => f.Value).ToList(),
                            Keeps = element.Elements("Keep")
                                .Select(k => new KeptFile { Path = k.Value, Created = (bool?)k.Attribute("Created") ?? false })
                                .ToList(),
                            Deleted = element.Elements("Deleted")
                                .Select(d => new DeletedFile { Path = d.Value, By = (string)d.Attribute("By") ?? string.Empty })
                                .ToList(),
                        };
                    }
                    // The element still belongs to the loaded document; SaveManifest writes a copy
                    // of it.
                    modHubBlock = root?.Element("ModHub");
                }
            }
            catch (Exception ex)
            {
                // Unreadable, not absent: a client it cannot read needs the same safe answer as one
                // it has never seen, everything downloaded again, none of it removed.
                complete = false;
                // Keeps the out value null on every failure path, whatever point the exception
                // came from.
                modHubBlock = null;
                Logger.Error("Failed to load install manifest", ex);
            }
            // After a failure the map can still hold the entries parsed before the exception, so
            // callers must look at complete and not at whether the map is empty.
            return result;
        }

        /// <summary>
        /// The size of one installed mod, read from the disk and not from the catalog.
        /// Files that are already gone count as nothing.
        /// </summary>
        private static long MeasureEntry(string clientPath, ManifestEntry entry)
        {
            long size = 0;
            foreach (string relative in entry.Files)
            {
                // A path that Path.Combine or FileInfo rejects throws and is swallowed, so it
                // counts as nothing, like a missing file. For example, files of 10 and 20 bytes
                // plus one that is gone give 30.
                try
                {
                    var info = new FileInfo(Path.Combine(clientPath, relative));
                    if (info.Exists) size += info.Length;
                }
                catch (Exception) { }
            }
            return size;
        }

        /// <summary>
        /// Writes the whole manifest and returns null on success, or the exception on failure,
        /// which is logged rather than thrown. version falls back to the detected client version
        /// and then to an empty string. Each entry's Bytes is measured from the disk now, not taken
        /// from entry.Bytes.
        /// </summary>
        private static Exception SaveManifest(string clientPath, Dictionary<string, ManifestEntry> manifest, IEnumerable<string> selectedIds, int configsChecked, string version = null, string catalog = null, string catalogGame = null, System.Xml.Linq.XElement modHubBlock = null)
        {
            try
            {
                // Children that evaluate to null are ignored by XElement, which is how
                // ConfigsChecked (written only above zero), Catalog and CatalogGame (only together
                // with a catalog) and ModHub get left out. Selections drops empty and reserved ids
                // and case-insensitive duplicates, keeping the first: "A", "a" and "" give one Mod
                // with Id "A". The ModHub block is copied, so the element passed in stays where it
                // was.
                var document = new System.Xml.Linq.XDocument(
                    new System.Xml.Linq.XElement("Installed",
                        new System.Xml.Linq.XAttribute("Game", "WoT"),
                        // The client version behind these records.
                        new System.Xml.Linq.XAttribute("Version", version ?? TryDetectVersion(clientPath) ?? string.Empty),
                        configsChecked > 0 ? new System.Xml.Linq.XAttribute("ConfigsChecked", configsChecked) : null,
                        // Recorded so the next open knows which catalog these mods came from.
                        string.IsNullOrEmpty(catalog) ? null : new System.Xml.Linq.XAttribute("Catalog", catalog),
                        string.IsNullOrEmpty(catalog) || string.IsNullOrEmpty(catalogGame) ? null : new System.Xml.Linq.XAttribute("CatalogGame", catalogGame),
                        manifest.Select(pair => new System.Xml.Linq.XElement("Mod",
                            new System.Xml.Linq.XAttribute("Id", pair.Key),
                            new System.Xml.Linq.XAttribute("Package", pair.Value.Package),
                            new System.Xml.Linq.XAttribute("Bytes", MeasureEntry(clientPath, pair.Value)),
                            pair.Value.Files.Select(f => new System.Xml.Linq.XElement("File", f)),
                            pair.Value.Restores.Select(restore => new System.Xml.Linq.XElement("Restore",
                                new System.Xml.Linq.XAttribute("Path", restore.Path ?? string.Empty),
                                new System.Xml.Linq.XAttribute("Type", restore.Type ?? string.Empty),
                                new System.Xml.Linq.XAttribute("Match", restore.Match ?? string.Empty),
                                new System.Xml.Linq.XAttribute("Was", restore.Was ?? string.Empty),
                                new System.Xml.Linq.XAttribute("Now", restore.Now ?? string.Empty),
                                new System.Xml.Linq.XAttribute("Anchor", restore.Anchor ?? string.Empty))),
                            pair.Value.Preserved.Select(p => new System.Xml.Linq.XElement("Preserved",
                                new System.Xml.Linq.XAttribute("Path", p.Path ?? string.Empty),
                                new System.Xml.Linq.XAttribute("As", p.OriginalAs ?? string.Empty))),
                            pair.Value.Shortcuts.Select(s => new System.Xml.Linq.XElement("Shortcut", s)),
                            pair.Value.OwnFolders.Select(f => new System.Xml.Linq.XElement("OwnFolder", f)),
                            // one kept file per entry, each tagged with whether the installer created it
                            pair.Value.Keeps.Select(keep => new System.Xml.Linq.XElement("Keep",
                                new System.Xml.Linq.XAttribute("Created", keep.Created), keep.Path)),
                            pair.Value.Deleted.Select(deleted => new System.Xml.Linq.XElement("Deleted",
                                new System.Xml.Linq.XAttribute("By", deleted.By ?? string.Empty), deleted.Path)))),
                        new System.Xml.Linq.XElement("Selections",
                            (selectedIds ?? Enumerable.Empty<string>())
                                .Where(id => !string.IsNullOrEmpty(id) && !IsReservedId(id))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Select(id => new System.Xml.Linq.XElement("Mod",
                                    new System.Xml.Linq.XAttribute("Id", id)))),
                        // What the ModHub install recorded, written back untouched.
                        modHubBlock == null ? null : new System.Xml.Linq.XElement(modHubBlock)));

                var path = Path.Combine(clientPath, ManifestFileName);
                // Written beside the manifest and swapped in, rather than rewritten where it is.
                var temp = path + ".tmp";
                WithOwnWrites(() =>
                {
                    if (File.Exists(temp))
                    {
                        // A .tmp left behind by a write that was killed: remove it, so a stale
                        // .tmp never turns into a save that fails forever.
                        try { File.Delete(temp); }
                        catch (Exception ex) { Logger.Warn($"Could not remove the old {temp}: {ex.Message}"); }
                    }
                    // FileShare.None keeps others off the temp file while it is written.
                    // Flush(true) pushes it to the disk before the swap, so the manifest is never
                    // replaced by a half-written file.
                    using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        document.Save(stream);
                        stream.Flush(true);
                    }
                    // On a first save there is nothing to replace, so the temp file is simply
                    // moved into place.
                    if (File.Exists(path))
                    {
                        // The Hidden attribute is cleared before the swap and set again after the
                        // save.
                        ClearHiddenAttribute(path);
                        // When Windows refuses the swap, fall back to writing the file in place.
                        if (!TryReplaceManifest(temp, path))
                        {
                            // The fallback overwrites the manifest directly and then drops the
                            // temp file. A failure here escapes to the outer catch and is returned
                            // to the caller.
                            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                            {
                                document.Save(stream);
                                stream.Flush(true);
                            }
                            TryDelete(temp);
                            Logger.Info($"Install manifest saved without the atomic swap (Windows refused to replace it): {path}");
                        }
                    }
                    else File.Move(temp, path);
                }, temp, path);
                // Failing to hide the file is only logged; the save still counts as a success.
                try { WithOwnWrites(() => File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden), path); }
                catch (Exception ex) { Logger.Info($"Could not hide the manifest: {ex.Message}"); }
                // Reached only after a successful write, so a failed save leaves any cached
                // manifest as it was.
                InvalidateManifestCache();
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save install manifest", ex);
                return ex;
            }
        }

        // ---- Packages in advance and in parallel ----

        /// <summary>
        /// Every file the installation is about to need, over every selected mod, declared and
        /// measured before the first one is fetched. Files that cannot be fetched from here are
        /// skipped, and a file already on the disk is no work.
        /// </summary>
        private List<PrefetchJob> PrefetchJobs(ICollection<CatalogMod> mods, ISet<string> selectedIds)
        {
            var jobs = new List<PrefetchJob>();
            // Keyed by local cache path, so two packages that resolve to the same cache file
            // produce a single job.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in mods)
            {
                List<CatalogPackage> packages;
                try
                {
                    // A mod with unanswered package choices is skipped whole. An exception while
                    // resolving its packages skips only that mod.
                    if (mod.MissingPackageChoices(selectedIds).Any()) continue;
                    packages = mod.EffectivePackages(selectedIds).ToList();
                }
                catch (Exception ex)
                {
                    // A listing that cannot be resolved is left out here and reported.
                    Logger.Warn($"Parallel download passed over {mod.Id}: {ex.Message}");
                    continue;
                }
                for (int i = 0; i < packages.Count; i++)
                {
                    var package = packages[i];
                    if (string.IsNullOrEmpty(package?.File)) continue;
                    string url;
                    bool trusted;
                    // A full http address is used as given, without a hash check.
                    if (IsHttp(package.File))
                    {
                        url = package.File;
                        trusted = false;
                    }
                    else
                    {
                        // A relative file name is resolved against the catalog source, and only
                        // when that source is itself http. These catalog files are the only ones
                        // given CheckHash.
                        if (Path.IsPathRooted(package.File) || !IsHttp(_catalog.Source)) continue;
                        url = CatalogService.Combine(_catalog.Source, package.File);
                        trusted = true;
                    }
                    var local = CachePackagePath(_catalog, package);
                    // The existence check runs before seen.Add, so a file already in the cache
                    // never enters the set and never becomes a job.
                    if (string.IsNullOrEmpty(local) || File.Exists(local) || !seen.Add(local)) continue;
                    // SizeKb 2048 gives 2,097,152 bytes. An unknown size stays 0 and sorts last.
                    long expected = package.SizeKb > 0 ? package.SizeKb * 1024L : 0L;
                    jobs.Add(new PrefetchJob
                    {
                        ModId = mod.Id,
                        Url = url,
                        Local = local,
                        Label = ModLabel(mod) + (packages.Count > 1 ? $" ({i + 1}/{packages.Count})" : string.Empty),
                        Expected = expected,
                        Total = expected,
                        CheckHash = trusted,
                    });
                }
            }
            // The biggest files first.
            return jobs.OrderByDescending(job => job.Expected).ToList();
        }

        /// <summary>
        /// Several files at once, because one download at a time is the part of the install that
        /// waits on the server instead of on the disk. Each file still lands at its own path, so
        /// this changes the speed and nothing about what is trusted.
        /// </summary>
        public bool ParallelDownloads { get; set; }

        /// <summary>
        /// Fills the package cache before the install. It returns without downloading when there is
        /// no catalog, no job, parallel downloads are off, or there is a single job below 4,194,304
        /// bytes (4 MiB). Cancellation and failures end it quietly, with log entries only.
        /// </summary>
        private void PrefetchPackages(ICollection<CatalogMod> mods, ISet<string> selectedIds, Action<InstallProgress> report, Func<bool> canceled)
        {
            if (_catalog == null) return;
            List<PrefetchJob> jobs = PrefetchJobs(mods, selectedIds);
            if (jobs.Count == 0) return;
            if (!ParallelDownloads)
            {
                // A single stage entry in the log and nothing else.
                Logger.Stage("DOWNLOAD", "parallel downloads are off, " + jobs.Count + " file(s) one at a time");
                return;
            }
            if (jobs.Count == 1 && jobs[0].Expected < 4194304L) return;
            const int Connections = 4;
            const int StateFetched = 1, StateFailed = 2;
            var failures = 0;
            var fetched = 0;
            long lastDone = 0;
            int lastTick = 0;
            double speed = 0;
            // True on cancel or once failures reaches PrefetchFailureLimit. Every download gets it
            // as its cancel callback, so hitting the limit also stops the transfers already in
            // flight.
            Func<bool> stopped = () => (canceled != null && canceled()) || failures >= PrefetchFailureLimit;
            // Split at 4 MiB. Large files run one after another on the worker, and small ones run
            // in parallel batches. Because jobs is sorted, both lists stay biggest first.
            var large = jobs.Where(job => job.Expected >= 4194304L).ToList();
            var small = new Queue<PrefetchJob>(jobs.Where(job => job.Expected < 4194304L));

            // A job counts as fetched only when DownloadPackage returns true and the file exists
            // with a nonzero length; anything else counts as a failure.
            void Fetch(PrefetchJob job)
            {
                long before = 0;
                // The callback reports cumulative bytes, and before turns them into deltas:
                // reports of 100 then 250 add 100 then 150 to Done. That lets Done be added to
                // safely from several threads.
                if (DownloadPackage(job.Url, job.Local, job.CheckHash, status => { }, (done, total) => { Interlocked.Add(ref job.Done, done - before); before = done; }, () => stopped())
                    && File.Exists(job.Local) && new FileInfo(job.Local).Length > 0)
                {
                    job.State = StateFetched;
                    Interlocked.Increment(ref fetched);
                    return;
                }
                job.State = StateFailed;
                Interlocked.Increment(ref failures);
            }

            // Sums Done and Total over every job and counts the fetched ones, then reports a
            // status line with the smoothed rate and the time left.
            void SamplePrefetch()
            {
                long done = 0, total = 0;
                int counted = 0;
                foreach (var queued in jobs)
                {
                    done += Interlocked.Read(ref queued.Done);
                    total += queued.Total;
                    if (queued.State == StateFetched) counted++;
                }
                // sinceLastTick > 0 skips two samples taken in the same tick, so the rate never divides
                // by zero.
                int now = Environment.TickCount;
                var sinceLastTick = now - lastTick;
                if (sinceLastTick > 0)
                {
                    // lastDone is -1 right after the worker starts, so the first sample only
                    // records a baseline.
                    if (lastDone >= 0)
                    {
                        double change = (done - lastDone) * 1000.0 / sinceLastTick;
                        // Moves the speed a fifth of the way toward the new rate: 1,000 B/s and a
                        // new rate of 2,000 give 1,200.
                        speed = speed <= 0 ? change : speed - 0.2 * (speed - change);
                    }
                    lastDone = done;
                    lastTick = now;
                }
                var line = "Downloading the packages for this install ahead of time, " + counted + " of " + jobs.Count
                           + (speed > 0 ? " (" + Downloader.FormatSize((long)speed) + "/s)" : string.Empty);
                // For example, 10,000,000 bytes left at 2,000,000 B/s passes 5 seconds to
                // ActivityStats.Remaining.
                if (speed > 0 && total > done) line += ", about " + ActivityStats.Remaining((long)((total - done) / speed));
                report(new InstallProgress
                {
                    Phase = "Downloading",
                    Status = line,
                    ModTotal = jobs.Count,
                    ModCompleted = counted,
                    FileTotal = total,
                    FileDone = done
                });
            }

            var worker = new Thread(() =>
            {
                foreach (var job in large) Fetch(job);
                var batch = new List<PrefetchJob>();
                // Each pass starts up to Connections threads, then waits until every one of them
                // has finished before starting the next batch.
                while (small.Count > 0 && !stopped())
                {
                    while (small.Count > 0 && batch.Count < Connections)
                    {
                        var next = small.Dequeue();
                        batch.Add(next);
                        // next is declared inside the loop, so each thread captures its own job.
                        new Thread(() => Fetch(next)) { IsBackground = true, Name = "Parallel download" }.Start();
                    }
                    SamplePrefetch();
                    int workers = Math.Min(Connections, batch.Count);
                    Logger.Stage("DOWNLOAD", $"parallel batch files={batch.Count} workers={workers}");
                    while (batch.Count > 0)
                    {
                        // On stop the wait ends with threads possibly still running; they end
                        // through the stopped check in their cancel callback.
                        if (stopped()) break;
                        for (int i = batch.Count - 1; i >= 0; i--)
                        {
                            if (batch[i].State == StateFetched || batch[i].State == StateFailed) batch.RemoveAt(i);
                        }
                        // Polls every 500 ms until all jobs in the batch are fetched or failed.
                        if (batch.Count > 0) Thread.Sleep(500);
                        SamplePrefetch();
                    }
                    SamplePrefetch();
                }
            }) { IsBackground = true, Name = "Parallel download" };
            long totalExpected = jobs.Sum(job => job.Expected);
            Logger.Stage("DOWNLOAD", $"parallel start files={jobs.Count} large={large.Count} size={Downloader.FormatSize(totalExpected)} connections={Connections}");
            var started = Environment.TickCount;
            worker.Start();
            // Resets the rate state after the start, so the first sample on either thread records
            // a baseline instead of a rate.
            lastDone = -1;
            lastTick = Environment.TickCount;
            speed = 0;
            while (!worker.Join(250)) SamplePrefetch();
            SamplePrefetch();
            // At least 1 ms, so the throughput in the log never divides by zero.
            var elapsed = Math.Max(1, Environment.TickCount - started);
            var measured = jobs.Sum(job => Interlocked.Read(ref job.Done));
            Logger.Stage("DOWNLOAD", $"parallel done: {fetched} of {jobs.Count} fetched, {failures} failed, {Downloader.FormatSize(measured)} in {elapsed}ms ({Downloader.FormatSize((long)(measured * 1000.0 / elapsed))}/s)");
            if (canceled != null && canceled()) { Logger.Stage("CANCELED", "parallel download"); return; }
            // Hitting the failure limit is only a warning; the method still returns normally.
            if (failures >= PrefetchFailureLimit) Logger.Warn($"Parallel download stopped after {failures} failed files, the rest go one at a time");
        }

        private sealed class ZipListed { public string Name; public long Packed, Size; public uint Crc; public string Target; }
        private sealed class CleanCamoPlan
        {
            public readonly List<ZipListed> Expected = new List<ZipListed>();
            /// <summary>
            /// ZipListed does not override equality, so these keys match by instance, not by
            /// content.
            /// </summary>
            public readonly Dictionary<ZipListed, string> Bases = new Dictionary<ZipListed, string>();
            public List<PatchStep> Steps = new List<PatchStep>();
            public long PatchBytes, FullBytes;
            public string Refusal;
        }
        private sealed class PatchStep { public int From, To; public string Url; public long Bytes; }

        private class CustomItem
        {
            public string Source;
            public string Id;
            public string DirectTarget;
            public bool Extract;
        }
        public class CustomModInfo
        {
            public string RelativePath { get; set; }
            public string FullPath { get; set; }
            public long SizeBytes { get; set; }
        }

        /// <summary>
        /// Progress reporting shared by every archive extraction.
        /// </summary>
        private class ExtractState
        {
            public string StatusPrefix;
            public long Total, Done, LastDone;
            /// <summary>
            /// LastTick starts at construction, so the first rate is measured from when the state
            /// was created.
            /// </summary>
            public int LastReport, LastTick = Environment.TickCount;
            public double Speed;
        }
        private class PreservedFile
        {
            public string Path { get; set; }
            public string OriginalAs { get; set; }
        }
        /// <summary>
        /// The lists start empty, so an entry built without some of them still saves, just with no
        /// child elements for those lists.
        /// </summary>
        private class ManifestEntry
        {
            public string Package { get; set; }
            public List<string> Files { get; set; } = new List<string>();
            public long Bytes { get; set; }
            public List<ClientRestore> Restores { get; set; } = new List<ClientRestore>();
            public List<PreservedFile> Preserved { get; set; } = new List<PreservedFile>();
            public List<string> OwnFolders { get; set; } = new List<string>();
            public List<string> Shortcuts { get; set; } = new List<string>();
            public List<KeptFile> Keeps { get; set; } = new List<KeptFile>();
            public List<DeletedFile> Deleted { get; set; } = new List<DeletedFile>();
        }
        private class DeletedFile
        {
            public string Path { get; set; }
            public string By { get; set; }
        }
        private class KeptFile
        {
            public string Path { get; set; }
            /// <summary>
            /// Written back as the Created attribute of each Keep element, and read as false when
            /// that attribute is absent.
            /// </summary>
            public bool Created { get; set; }
        }

        /// <summary>
        /// One file fetch across the parallel prefetch: where it comes from, where it goes, how
        /// large it is expected to be and how much of it has arrived.
        /// </summary>
        private sealed class PrefetchJob
        {
            public string ModId, Url, Local, Label;
            public long Expected;
            public bool CheckHash;
            /// <summary>
            /// Added to by the download threads with Interlocked.Add, and read with
            /// Interlocked.Read while sampling.
            /// </summary>
            public long Done;
            /// <summary>
            /// Set equal to Expected when the job is made, and summed as the progress total.
            /// </summary>
            public long Total;
            /// <summary>
            /// 0 while waiting or running, 1 once fetched, 2 once failed, following the constants
            /// in PrefetchPackages.
            /// </summary>
            public int State;
        }
    }
}

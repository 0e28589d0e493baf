using System;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Services
{
    public static class Downloader
    {
        // Bytes counted by finished transfers and by every part chunk written this session.
        private static long _sessionBytes;
        /// <summary>
        /// Attempts are counted per host and per stretch without progress. A reset to 0 gives three
        /// more.
        /// </summary>
        private const int MaxAttempts = 3;
        private const int ConnectTimeoutMs = 30000;
        private const int ReadTimeoutMs = 60000;
        private const int DropReconnectDelayMs = 2000;

        /// <summary>An unfinished download of unknown size older than this is dropped instead of resumed.</summary>
        private static readonly TimeSpan UnverifiedPartMaxAge = TimeSpan.FromMinutes(5);

        // One proxy object for the whole process, using the system settings and the user's default credentials.
        internal static readonly IWebProxy SharedProxy = ResolveProxy();

        /// <summary>The widest ETA worth showing at all (99 hours). Anything beyond it - an asymptotic speed on
        /// an old connection - is a guess, and a guess printed as a number is worse than no number.</summary>
        public const long MaxEtaSeconds = 99 * 3600;

        /// <summary>Below this, a transfer has no measurable ETA to give: it is either starting (EMA seeded with
        /// a partial window) or has already stalled.</summary>
        public const double MinEtaSpeed = 512;

        // The main download host and its backup.
        private const string PrimaryHost = "repo.calvomex.example";
        private const string MirrorHost = "dl.calvomex.example";

        /// <summary>A transfer on the main host slower than this moves to the backup host.</summary>
        internal const long SlowBytesPerSecond = 200 * 1024;

        private const int OnPrimary = 0;
        private const int OnMirror = 1;
        private const int BackOnPrimary = 2;
        private static int _addressState;

        public const long SplitThreshold = 4 * 1024 * 1024;
        public const int SplitParts = 4;

        /// <summary>A connection that brings fewer than <see cref="StallMinBytes"/> within this window is dropped.</summary>
        internal const int StallWindowMs = 20000;
        /// <summary>
        /// Also the gain that lets a dropped connection reconnect without using up an attempt.
        /// </summary>
        internal const long StallMinBytes = 8192;

        public static long SessionBytes
        {
            get { return Interlocked.Read(ref _sessionBytes); }
        }

        /// <summary>
        /// Runs before any other member of this class is used, so these settings are in place
        /// before the first request.
        /// </summary>
        static Downloader()
        {
            // Several parts run at once, so allow enough connections to the mirror for all of them.
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
        }

        /// <summary>
        /// On failure the proxy is null, and a request with a null proxy connects directly.
        /// </summary>
        private static IWebProxy ResolveProxy()
        {
            try
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultCredentials;
                return proxy;
            }
            catch { return null; }
        }

        /// <summary>
        /// Download <paramref name="url"/> into <paramref name="target"/> with reporting and cancel support.
        /// A missing optional file is logged quietly before the error is passed on.
        ///
        /// A transfer that drops after making progress is picked up where it left off without using up an
        /// attempt; other transient errors are retried up to three times, or moved to the other host.
        /// </summary>
        public static void DownloadFile(string url, string target, string displayName,
                                        Action<InstallProgress> report, Func<bool> canceled = null,
                                        long expectedBytes = 0, bool optional = false,
                                        FileValidator validator = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            long resumeFrom = TempLength(target);

            // There is no exit condition: the loop ends by break on success or by a throw.
            for (int attempt = 1; ; attempt++)
            {
                // Read again on every pass, so a host move made by another transfer or by the
                // watch applies to the next attempt.
                string address = Address(url);
                try
                {
                    // The address is fixed for this whole attempt. A host move only takes effect
                    // through the next call to Address.
                    DownloadOnce(address, target, displayName, report, canceled, expectedBytes, attempt, validator);
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch (DownloadStalledException stalled)
                    // A stalled connection that was making progress, or a move to the other host, carries on
                    // at once from where it stopped, on a fresh connection.
                    when (stalled.Received >= StallMinBytes || stalled is DownloadMovedException)
                {
                    Logger.Stage("DOWNLOAD", "reconnecting at byte " + stalled.Position + ": " + displayName);
                    // Set to 0 so the loop's increment starts the next attempt at 1 again.
                    attempt = 0;
                    // Keeps the highest offset seen, so a later drop measures its progress from
                    // the newest point.
                    resumeFrom = Math.Max(resumeFrom, TempLength(target));
                    // The reconnect skips the retry pause, so cancel is checked here instead.
                    if (canceled != null && canceled()) throw new OperationCanceledException();
                    continue;
                }
                catch (Exception ex)
                {
                    // A stall that brought fewer than StallMinBytes skips the filtered clause
                    // above and is classified here like any other error.
                    string tag = ErrorClassifier.Classify(ex);
                    long now = TempLength(target);
                    // Example: resumeFrom 1,000,000 and 1,005,000 on disk now is only 5,000 bytes
                    // gained, under 8192, so this does not count as progress.
                    bool progressed = now - resumeFrom >= StallMinBytes;

                    // The connection died after bringing data: reconnect for the rest without charging an
                    // attempt. A link that never gets StallMinBytes further is retried like any other failure.
                    if (IsWorthRetrying(tag) && progressed)
                    {
                        resumeFrom = now;
                        attempt = 0;
                        Logger.Stage("DOWNLOAD", "connection dropped (" + tag + "), reconnecting at byte " + now + ": " + displayName);
                        PauseBeforeRetry(DropReconnectDelayMs, canceled);
                        continue;
                    }

                    // A transient failure may move the download to the other host, which starts the count again.
                    if (IsWorthRetrying(tag) && SwitchedAway(url, address, tag))
                    {
                        attempt = 0;
                        Logger.Stage("DOWNLOAD", "trying again from " + new Uri(Address(url)).Host + " after " + tag + ": " + displayName);
                        continue;
                    }

                    // Only transient errors get another attempt, at most three in all. A missing optional
                    // file is noted quietly.
                    if (attempt >= MaxAttempts || !IsWorthRetrying(tag))
                    {
                        // A missing optional file is still thrown, but logged as information
                        // instead of a failure.
                        if (optional && tag == "NET_HTTP_404")
                            Logger.Info("Not published on the server: " + url);
                        else
                            Logger.Stage("DOWNLOAD", "FAIL attempt " + attempt + "/" + MaxAttempts + " " + ErrorClassifier.Describe(ex, target) + " url=" + address);
                        throw;
                    }

                    // Attempt 1 waits 2 s and attempt 2 waits 4 s. Attempt 3 has already thrown in
                    // the branch above.
                    int delay = attempt * DropReconnectDelayMs;
                    Logger.Warn("DOWNLOAD retry " + attempt + "/" + MaxAttempts + " in " + (delay / 1000) + "s after " + tag + " - " + displayName);
                    PauseBeforeRetry(delay, canceled);
                    continue;
                }
            }
        }

        /// <summary>
        /// The wait before the next attempt, checking for a cancel every fifth of a second.
        /// </summary>
        internal static void PauseBeforeRetry(int delay, Func<bool> canceled)
        {
            // The wait is rounded up to whole 200 ms steps, so a delay of 300 becomes 400 ms and a
            // delay of 0 waits nothing.
            for (int waited = 0; waited < delay; waited += 200)
            {
                if (canceled != null && canceled()) throw new OperationCanceledException();
                Thread.Sleep(200);
            }
        }

        private static long TempLength(string target)
        {
            try
            {
                // Only the usual .tmp name is measured. Bytes written under a fallback name are
                // not seen here.
                FileInfo info = new FileInfo(target + ".tmp");
                return info.Exists ? info.Length : 0;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not read the download file of " + target + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>Whether <paramref name="tag"/> is a transient network, server or disk error that another
        /// attempt may get past. A refused request or a file missing from the server is not.</summary>
        internal static bool IsWorthRetrying(string tag)
        {
            switch (tag)
            {
                case "NET_TIMEOUT": case "NET_CONNECTION": case "NET_INCOMPLETE":
                case "NET_INTERRUPTED": case "NET_DNS":
                case "NET_HTTP_408": case "NET_HTTP_429":
                case "NET_HTTP_500": case "NET_HTTP_520": case "NET_HTTP_502": case "NET_HTTP_522": case "NET_HTTP_503": case "NET_HTTP_523": case "NET_HTTP_504": case "NET_HTTP_524":
                case "NET_HTTP_521": case "NET_HTTP_525": case "NET_HTTP_526": case "NET_HTTP_527":
                case "IO_ERROR":
                    return true;
            }
            return false;
        }

        private static string WritableTempPath(string target)
        {
            string path = target + ".tmp";
            if (!File.Exists(path)) return path;

            try
            {
                // Opening for write with no sharing tests that nothing else holds the file.
                using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                    return path;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // The first 8 hex characters of a new GUID make a name unlikely to collide.
            string alternative = target + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            Logger.Warn("The usual download file is held by something else, writing to "
                        + Path.GetFileName(alternative) + " instead of " + Path.GetFileName(path));
            return alternative;
        }

        private static void DownloadOnce(string url, string target, string displayName,
                                         Action<InstallProgress> report, Func<bool> canceled,
                                         long expectedBytes, int attempt, FileValidator validator = null)
        {
            // The watch drops a connection that stalls, is cancelled or moves to the other host.
            using (TransferWatch watch = new TransferWatch(canceled, url))
            {
                // Only an error caused by the watch aborting the request is turned into its own failure.
                try { Transfer(url, target, displayName, report, canceled, expectedBytes, attempt, validator, watch); }
                catch (Exception dropped) when (!(dropped is OperationCanceledException) && watch.Tripped)
                    { throw watch.Failure(dropped, displayName); }
            }
        }

        private static void Transfer(string url, string target, string displayName,
                                     Action<InstallProgress> report, Func<bool> canceled,
                                     long expectedBytes, int attempt, FileValidator validator, TransferWatch watch)
        {
            // A fallback name is always new, so a transfer written there starts from zero.
            string temp = WritableTempPath(target);
            long offset = 0;

            // An unfinished copy of this file is picked up where it stopped instead of downloading from zero.
            // Without a known size to check it against, a leftover is only trusted while it is fresh; an
            // older one is dropped and the file is fetched in full.
            try
            {
                if (File.Exists(temp))
                {
                    FileInfo partial = new FileInfo(temp);
                    // A leftover is dropped only when there is no catalog size to check it against
                    // and it is older than five minutes. Otherwise its whole length becomes the
                    // resume offset.
                    if (expectedBytes <= 0
                        && DateTime.UtcNow - partial.LastWriteTimeUtc > UnverifiedPartMaxAge)
                    {
                        File.Delete(temp);
                        Logger.Stage("DOWNLOAD", "dropped a part from an earlier start, fetching in full: " + displayName);
                    }
                    else offset = partial.Length;
                }
            }
            catch { offset = 0; }

            WebRequest request = NetworkPolicy.Apply(WebRequest.Create(url));
            // The watch aborts this request when the transfer stalls, is cancelled or moves host.
            watch.Attach(request);

            HttpWebRequest http = request as HttpWebRequest;
            if (http != null)
            {
                if (offset > 0)
                    // A resumed range has to match the bytes on disk, so only a fresh download asks for compression.
                    http.AddRange(offset);
                else
                    http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                http.Timeout = ConnectTimeoutMs;
                http.ReadWriteTimeout = ReadTimeoutMs;
                http.Proxy = SharedProxy;
                http.KeepAlive = true;
                http.UserAgent = "Calvomex.WoTModManager/"
                                 + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

                // Only asked when the copy on disk is complete: with a part in the way, a 304 would leave
                // that part as the check's target.
                try
                {
                    // The ETag is only sent for a fresh start onto an existing target.
                    if (offset == 0 && !string.IsNullOrEmpty(validator?.ETag) && File.Exists(target))
                        http.Headers.Set(HttpRequestHeader.IfNoneMatch, validator.ETag);
                }
                catch (Exception ex) { Logger.Warn("Could not send If-None-Match for " + displayName + ", fetching in full: " + ex.Message); }
            }

            Logger.Stage("DOWNLOAD", "start attempt " + attempt + "/" + MaxAttempts
                         + (offset > 0 ? " resume-from=" + offset : "")
                         + (expectedBytes > 0 ? " expected=" + FormatSize(expectedBytes) : "")
                         + " url=" + url);

            int tickStart = Environment.TickCount;

            // A 304 comes back as a WebException: the copy on disk is kept as it is.
            WebResponse webResponse;
            try { webResponse = request.GetResponse(); }
            catch (WebException notModified) when ((notModified.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotModified)
            {
                notModified.Response.Dispose();
                // The target on disk stays as it is, and the caller learns this through Unchanged.
                if (validator != null) validator.Unchanged = true;
                Logger.Stage("DOWNLOAD", "not modified, kept the copy on disk: " + displayName);
                return;
            }
            // The resume offset overshot the file on the server: start again from zero.
            catch (WebException refused) when ((refused.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                Logger.Warn("DOWNLOAD range rejected, restarting from zero: " + displayName);
                refused.Response.Dispose();
                File.Delete(temp);
                watch.Dispose();
                // The watch for this attempt is stopped before the new call creates its own. The
                // temp file is deleted first, so the new call finds no offset and asks for the
                // whole file under the same attempt number.
                DownloadOnce(url, target, displayName, report, canceled, expectedBytes, attempt, validator);
                return;
            }

            string responseTag = null;

            using (WebResponse response = webResponse)
            using (Stream source = response.GetResponseStream())
            {
                HttpWebResponse httpResponse = response as HttpWebResponse;
                // Kept away from the download itself: an ETag that cannot be read costs the next check a fetch
                // in full, and must not take a good download down with it.
                try { responseTag = httpResponse != null ? httpResponse.Headers[HttpResponseHeader.ETag] : null; }
                catch (Exception ex) { Logger.Warn("Could not read the ETag of " + displayName + ", carrying on without it: " + ex.Message); }

                // A server that does not honour the range header answers 200 with the whole body, so the
                // bytes already on disk must not be a prefix the rest is appended to.
                bool resumed = offset > 0 && httpResponse != null && httpResponse.StatusCode == HttpStatusCode.PartialContent;
                // After a 200 answer, counting starts at zero even if a leftover existed.
                long writtenBefore = resumed ? offset : 0;
                long total = response.ContentLength;
                // ContentLength is what this transfer fetches, so on a resumed one it has to be
                // turned back into the size of the whole file before anything compares the two.
                if (total > 0 && resumed) total += offset;
                Logger.Stage("DOWNLOAD", "connected " + ShortName(url)
                             + " http=" + (httpResponse != null ? ((int)httpResponse.StatusCode).ToString() : "?")
                             + " length=" + (total > 0 ? FormatSize(total) : "unknown")
                             + (resumed ? " (resumed at " + FormatSize(offset) + ")" : "")
                             + " type=" + (response.ContentType ?? "?"));

                long received = writtenBefore;
                // Create truncates a leftover when the server sent the whole body with a 200, so
                // the old bytes are never kept in front of a full copy.
                using (FileStream file = new FileStream(temp, resumed ? FileMode.Append : FileMode.Create))
                {
                    // 81,920 bytes, just under the .NET large object heap threshold of 85,000
                    // bytes.
                    byte[] buffer = new byte[80 * 1024];
                    int windowStart = Environment.TickCount;
                    int lastReport = windowStart;
                    long lastBytes = writtenBefore;
                    double ema = 0;

                    // Bytes already in place are not throughput, so they must not count as an instant speed spike.
                    watch.Arm(writtenBefore);

                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (canceled != null && canceled())
                            throw new OperationCanceledException("Download stopped: " + displayName);
                        file.Write(buffer, 0, read);
                        received += read;
                        watch.Add(read);

                        int now = Environment.TickCount;
                        // Progress is reported at most every 250 ms, and the speed window spans
                        // the time since the last report.
                        if (now - lastReport >= 250)
                        {
                            int window = now - windowStart;
                            if (window > 0)
                            {
                                double windowSpeed = (received - lastBytes) * 1000.0 / window;
                                // The first measured window seeds the average, and each later one
                                // weighs 30%. Example: an average of 1,000,000 B/s and a window at
                                // 500,000 B/s give 850,000 B/s.
                                ema = ema <= 0 ? windowSpeed : ema * 0.7 + windowSpeed * 0.3;
                            }
                            windowStart = now;
                            lastBytes = received;
                            lastReport = now;
                            if (report != null) report(new InstallProgress
                            {
                                Text = displayName,
                                Done = received,
                                Total = total > 0 ? total : 0,
                                Speed = ema,
                                Percent = total > 0 ? received * 100.0 / total : 0,
                                EtaSeconds = EtaFrom(total - received, ema)
                            });
                        }
                    }

                    // A read that ended because the watch aborted the request is a dropped connection,
                    // unless the full length had already come in.
                    if (watch.Tripped && (total <= 0 || received < total))
                        throw new IOException("The connection was dropped: " + displayName);
                    if (total > 0 && received < total)
                        throw new DownloadIncompleteException("Download ended early (" + FormatSize(received)
                            + " of " + FormatSize(total) + "): " + displayName);
                    if (total <= 0)
                    {
                        // A compressed transfer often comes without a length, so that case is only noted.
                        if (http != null && http.AutomaticDecompression != DecompressionMethods.None)
                            Logger.Stage("DOWNLOAD", "no content length on a compressed transfer: " + displayName);
                        else Logger.Warn("DOWNLOAD server sent no content length, completeness cannot be verified from the transfer: " + displayName);
                    }
                    // With no length known, the total shown is the received count, so the bar
                    // completes.
                    if (report != null) report(new InstallProgress { Text = displayName, Done = received, Total = total > 0 ? total : received, Percent = 100 });
                }

                // When the transfer resumed, received starts at writtenBefore, so the bytes that
                // were already on disk are counted here too.
                Interlocked.Add(ref _sessionBytes, received);
                // At least 1 ms, so the speed never divides by zero.
                int ms = Math.Max(1, Environment.TickCount - tickStart);
                Logger.Stage("DOWNLOAD", "done " + ShortName(url) + " " + FormatSize(received)
                             + " in " + ms + "ms (" + FormatSize((long)(received * 1000.0 / ms)) + "/s): " + displayName);
            }

            // Checked before the temp file replaces the existing one.
            VerifySize(temp, expectedBytes, displayName);

            // File.Move fails when the destination exists, so the old copy is removed first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(temp, target);

            // deferred until the file is where it belongs, so a failed run never makes the next one skip a download
            if (validator != null) validator.ETag = responseTag;
        }

        /// <summary>Compare the downloaded size with the catalog's, allowing 2% (at least 4 KB) either way.
        /// A mismatch deletes the file and throws.</summary>
        private static void VerifySize(string temp, long expectedBytes, string displayName)
        {
            if (expectedBytes <= 0) return;

            long actual;
            // A size that cannot be read skips the check instead of failing the download.
            try { actual = new FileInfo(temp).Length; }
            catch { return; }

            // Example: 10,485,760 bytes expected allows ±209,715. At 100,000 bytes, 2% is only
            // 2,000, so the 4096 floor applies.
            long tolerance = Math.Max(4096, (long)(expectedBytes * 0.02));
            if (Math.Abs(actual - expectedBytes) <= tolerance)
            {
                Logger.Stage("VERIFY", "size ok " + FormatSize(actual) + " (expected " + FormatSize(expectedBytes) + "): " + displayName);
                return;
            }

            try { File.Delete(temp); }
            catch { }
            Logger.Stage("VERIFY", "FAIL size mismatch: got " + FormatSize(actual) + ", catalog says " + FormatSize(expectedBytes) + ": " + displayName);
            throw new PackageSizeMismatchException("Downloaded file size does not match the catalog ("
                + FormatSize(actual) + " instead of " + FormatSize(expectedBytes) + "): " + displayName);
        }

        /// <summary>The file name part of a URL, without its query.</summary>
        private static string ShortName(string url)
        {
            if (string.IsNullOrEmpty(url)) return "?";
            int query = url.IndexOf('?');
            if (query >= 0) url = url.Substring(0, query);
            int slash = url.LastIndexOf('/');
            // With no slash, or a slash at the very end, the whole URL is returned.
            if (slash < 0 || slash >= url.Length - 1) return url;
            return url.Substring(slash + 1);
        }

        public static string FormatSize(long bytes)
        {
            // The GB threshold is 1000 MiB, so 1,048,576,000 bytes already shows as "0.98 GB".
            if (bytes >= 1000L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            // Math.Round rounds halves to even by default, so exactly 2.5 MB shows as "2 MB".
            if (bytes >= 1024 * 1024) return Math.Round(bytes / (1024.0 * 1024)).ToString() + " MB";
            if (bytes >= 1024) return Math.Round(bytes / 1024.0).ToString() + " KB";
            return bytes + " B";
        }

        /// <summary>Seconds left at <paramref name="speed"/>, -1 when there is nothing to measure, and one past
        /// <see cref="MaxEtaSeconds"/> when the estimate is too far out to show.</summary>
        public static long EtaFrom(long bytesLeft, double speed)
        {
            // Returns -1 with nothing left, with no speed, or with a speed under 512 B/s.
            if (bytesLeft <= 0 || double.IsNaN(speed) || speed < MinEtaSpeed) return -1;
            double seconds = bytesLeft / speed;
            // One past the maximum marks an estimate too far out, which FormatEta prints as
            // "--:--".
            if (seconds > MaxEtaSeconds) return MaxEtaSeconds + 1;
            return (long)seconds;
        }

        public static string FormatEta(long seconds)
        {
            if (seconds > MaxEtaSeconds) return "--:--";
            // A -1 shows as "0:00". Example: 3725 s shows "1:02:05" and 125 s shows "2:05".
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
            if (span.TotalHours >= 1)
                return string.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
            return string.Format("{0}:{1:00}", span.Minutes, span.Seconds);
        }

        /// <summary>The address to use for <paramref name="url"/>: the backup host while the main one is avoided.</summary>
        internal static string Address(string url)
        {
            // Only the OnMirror state rewrites the address. OnPrimary and BackOnPrimary both use
            // the URL as given, and so does any URL that is not https on the main host.
            if (Volatile.Read(ref _addressState) != OnMirror || !IsOnHost(url, PrimaryHost)) return url;
            // IsOnHost has already confirmed an https URL on the main host, so the first match of
            // the host name is the authority. Everything after it (port, path, query) is kept
            // unchanged.
            return "https://" + MirrorHost
                   + url.Substring(url.IndexOf(PrimaryHost, StringComparison.OrdinalIgnoreCase) + PrimaryHost.Length);
        }

        /// <summary>Whether the next attempt goes to a different address than <paramref name="attempted"/>,
        /// leaving that host first if nothing else has.</summary>
        internal static bool SwitchedAway(string url, string attempted, string reason)
        {
            // Another transfer may already have moved hosts since this attempt began. In that case
            // the next attempt goes elsewhere without calling Leave.
            if (!string.Equals(Address(url), attempted, StringComparison.Ordinal)) return true;
            Leave(attempted, reason);
            return !string.Equals(Address(url), attempted, StringComparison.Ordinal);
        }

        // Main host -> backup host -> back to the main host for good.
        private static void Leave(string attempted, string reason)
        {
            if (IsOnHost(attempted, PrimaryHost))
            {
                // The compare-exchange lets only one thread make the move and log it. The state
                // only goes OnPrimary to OnMirror to BackOnPrimary. From BackOnPrimary, Leave
                // changes nothing, so SwitchedAway returns false and the error uses up an attempt.
                if (Interlocked.CompareExchange(ref _addressState, OnMirror, OnPrimary) == OnPrimary)
                    Logger.Stage("DOWNLOAD", "switched to the backup address " + MirrorHost + " after " + reason + " on " + PrimaryHost);
            }
            else if (IsOnHost(attempted, MirrorHost)
                     && Interlocked.CompareExchange(ref _addressState, BackOnPrimary, OnMirror) == OnMirror)
            {
                Logger.Stage("DOWNLOAD", "back to " + PrimaryHost + " after " + reason + " on the backup address " + MirrorHost);
            }
        }

        private static bool ShouldMove(string address)
        {
            return Volatile.Read(ref _addressState) == OnMirror && IsOnHost(address, PrimaryHost);
        }

        /// <summary>Leave the main host when a transfer on it runs below <see cref="SlowBytesPerSecond"/>.</summary>
        private static bool MoveWhenSlow(string address, long bytes, int milliseconds)
        {
            // The speed is compared by multiplication instead of division. Example: over a 20,000
            // ms window the limit is 204,800 × 20,000 / 1000 = 4,096,000 bytes, so fewer bytes
            // than that moves the transfer.
            if (Volatile.Read(ref _addressState) != OnPrimary || !IsOnHost(address, PrimaryHost)
                || bytes * 1000 >= SlowBytesPerSecond * milliseconds)
                return false;
            Leave(address, "a slow connection (" + FormatSize(bytes * 1000 / Math.Max(1, milliseconds)) + "/s)");
            // Leave can lose the compare-exchange to another thread or find the state already
            // changed, so the result is read back rather than assumed.
            return ShouldMove(address);
        }

        private static bool IsOnHost(string url, string host)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                   && uri.Scheme == Uri.UriSchemeHttps
                   && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Download a file as several HTTP range requests in parallel and splice the pieces back together.
        /// <paramref name="expectedBytes"/> is the size the catalog reported: the result is dropped when the
        /// assembled file does not match it, exactly like the single path would.
        ///
        /// Returns false - without touching the target - when the server cannot be split (no range support)
        /// or the file is too small for four connections; the caller then downloads it whole.
        /// <paramref name="onDisk"/> receives how many bytes came out of the previous run's part files, and
        /// <paramref name="received"/> every chunk that now comes over the wire once it is written.
        ///
        /// The pieces are kept between starts: a finished part is read off disk instead of taken again, and
        /// one that was cut short goes on from its last byte.
        /// </summary>
        public static bool DownloadFileSplit(string url, string target, string displayName,
                                             long expectedBytes, Action<long> onDisk,
                                             Action<long> received, Func<bool> canceled)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            long size;
            try { size = ProbeSize(Address(url), displayName); }
            catch (Exception ex)
            {
                Logger.Stage("DOWNLOAD", "split probe failed, fetching in one piece: " + ErrorClassifier.Describe(ex, target) + " url=" + url);
                return false;
            }
            // A ProbeSize of -1 (no range support) also returns here, since it is below the
            // minimum.
            if (size < 256 * 1024) return false;

            // Kept on disk between starts, named after the file, its size and the part number, so they are
            // told apart from the .tmp of a single download.
            long chunk = size / SplitParts;
            SplitPart[] parts = new SplitPart[SplitParts];
            long onDiskTotal = 0;
            for (int index = 0; index < SplitParts; index++)
            {
                SplitPart part = new SplitPart
                {
                    Index = index,
                    Path = target + ".split" + size + "." + (index + 1) + ".tmp",
                    From = index * chunk,
                    To = index == SplitParts - 1 ? size - 1 : (index + 1) * chunk - 1,
                    FileSize = size
                };
                onDiskTotal += PartOnDisk(part);
                parts[index] = part;
            }

            Logger.Stage("DOWNLOAD", "split start parts=" + SplitParts + " size=" + FormatSize(size)
                         + (onDiskTotal > 0 ? " resume-from=" + FormatSize(onDiskTotal) : "") + " url=" + url);
            if (onDiskTotal > 0 && onDisk != null) onDisk(onDiskTotal);

            int tickStart = Environment.TickCount;
            // The first failure stops the other parts too.
            Exception[] errors = new Exception[SplitParts];
            // The source only serves as a shared flag that any part can set.
            using (CancellationTokenSource abort = new CancellationTokenSource())
            {
                Func<bool> stop = () => abort.IsCancellationRequested || (canceled != null && canceled());
                Thread[] threads = new Thread[SplitParts];
                for (int index = 0; index < SplitParts; index++)
                {
                    // A for loop shares one index variable across all iterations, so the thread
                    // reads its part from this per-iteration local. Reading index from inside the
                    // lambda could see a later value, up to SplitParts.
                    SplitPart part = parts[index];
                    threads[index] = new Thread(() =>
                    {
                        // The error goes into the slot for this part, and the abort makes stop
                        // return true for every other part.
                        try { DownloadPart(url, part, displayName, received, stop); }
                        catch (Exception ex) { errors[part.Index] = ex; abort.Cancel(); }
                    }) { IsBackground = true, Name = "Download part " + (index + 1) };
                    threads[index].Start();
                }
                foreach (Thread thread in threads) thread.Join();
            }

            // A part whose range was not honoured outranks any other outcome, including a cancel.
            // The parts are removed and the caller fetches the file whole.
            foreach (Exception ex in errors) if (ex is RangeIgnoredException) { Logger.Stage("DOWNLOAD", "split not possible, fetching in one piece: " + ex.Message + ": " + displayName); DropSplitParts(target); return false; }
            // Checked before the other errors, so a user cancel is reported as a cancel even when
            // parts also failed.
            if (canceled != null && canceled()) throw new OperationCanceledException("Download stopped: " + displayName);
            // Parts that stopped because another part failed end with OperationCanceledException
            // and are skipped. The first real error is rethrown with its original stack.
            foreach (Exception ex in errors) if (ex != null && !(ex is OperationCanceledException))
                ExceptionDispatchInfo.Capture(ex).Throw();

            JoinParts(parts, target, expectedBytes, displayName);
            int ms = Math.Max(1, Environment.TickCount - tickStart);
            // Only the bytes fetched in this start are counted. Example: a size of 8,000,000 with
            // 3,000,000 already on disk reports 5,000,000.
            long downloaded = size - onDiskTotal;
            Logger.Stage("DOWNLOAD", "done (split) " + ShortName(url) + " " + FormatSize(downloaded)
                         + " in " + ms + "ms (" + FormatSize((long)(downloaded * 1000.0 / ms)) + "/s): " + displayName);
            return true;
        }

        /// <summary>Remove the unfinished pieces a split download leaves between starts.</summary>
        public static void DropSplitParts(string target)
        {
            try
            {
                string folder = Path.GetDirectoryName(target);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                string prefix = Path.GetFileName(target) + ".split";
                // Matches parts of every size, so leftovers from a changed file are removed too.
                foreach (string path in Directory.EnumerateFiles(folder, prefix + "*.tmp"))
                {
                    try { File.Delete(path); }
                    catch (Exception ex) { Logger.Warn("Could not remove a download part " + path + ": " + ex.Message); }
                }
            }
            catch (Exception ex) { Logger.Warn("Could not look for download parts of " + target + ": " + ex.Message); }
        }

        /// <summary>Total file size via a 1-byte range request, or -1 when the server ignores ranges.</summary>
        private static long ProbeSize(string url, string displayName)
        {
            HttpWebRequest request = CreateRangeRequest(url);
            // Asks for "bytes=0-0". A 206 answer's Content-Range then carries the total size.
            request.AddRange(0, 0);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.PartialContent)
                { request.Abort(); Logger.Stage("DOWNLOAD", "split not possible, the server answered a range with http=" + (int)response.StatusCode + ": " + displayName); return -1; }
                long start, total;
                if (!TryReadContentRange(response, out start, out total) || start != 0 || total <= 0)
                { Logger.Stage("DOWNLOAD", "split not possible, no usable Content-Range: " + displayName); return -1; }
                return total;
            }
        }

        /// <summary>Bytes this part has already written in an earlier start. A leftover longer than its own
        /// range does not belong to this part and is deleted instead of resumed.</summary>
        /// <returns>The length on disk, or 0 if nothing usable is kept.</returns>
        private static long PartOnDisk(SplitPart part)
        {
            try
            {
                if (!File.Exists(part.Path)) return 0;
                long length = new FileInfo(part.Path).Length;
                // A length up to the part's range is resumed, including exactly complete. Anything
                // longer cannot belong to this range.
                if (length <= part.Length) return length;
                File.Delete(part.Path);
            }
            catch (Exception ex) { Logger.Warn("Could not read the download part " + part.Path + ": " + ex.Message); }
            return 0;
        }

        /// <summary>
        /// One part of a split file, carried on until it is all on disk or the caller gives up. A dropped
        /// connection keeps what came before and the next connection asks only for what is missing.
        ///
        /// A server that does not answer the range it was asked for is handed back unretried, so the split
        /// stops and the caller fetches the file in one piece.
        /// </summary>
        private static void DownloadPart(string url, SplitPart part, string displayName,
                                         Action<long> received, Func<bool> stop)
        {
            long persisted = PartOnDisk(part);
            for (int attempt = 1; ; attempt++)
            {
                string address = Address(url);
                try
                {
                    DownloadPartOnce(address, part, displayName, received, stop, attempt);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (RangeIgnoredException)
                {
                    // Rethrown here so the general handler below never classifies or retries it.
                    throw;
                }
                catch (DownloadStalledException stalled)
                    // A stalled connection that was making progress, or a move to the other host, carries on
                    // at once without charging an attempt.
                    when (stalled.Received >= StallMinBytes || stalled is DownloadMovedException)
                {
                    Logger.Stage("DOWNLOAD", "part " + (part.Index + 1) + "/" + SplitParts + " reconnecting at byte " + stalled.Position + ": " + displayName);
                    attempt = 0;
                    persisted = Math.Max(persisted, PartOnDisk(part));
                    if (stop()) throw new OperationCanceledException();
                    continue;
                }
                catch (Exception ex)
                {
                    string tag = ErrorClassifier.Classify(ex);
                    long now = PartOnDisk(part);
                    bool progressed = now - persisted >= StallMinBytes;
                    if (IsWorthRetrying(tag) && progressed)
                    {
                        persisted = now;
                        attempt = 0;
                        Logger.Stage("DOWNLOAD", "part " + (part.Index + 1) + "/" + SplitParts + " connection dropped (" + tag + "), reconnecting at byte " + (part.From + now) + ": " + displayName);
                        PauseBeforeRetry(DropReconnectDelayMs, stop);
                        continue;
                    }

                    if (IsWorthRetrying(tag) && SwitchedAway(url, address, tag))
                    {
                        attempt = 0;
                        Logger.Stage("DOWNLOAD", "part " + (part.Index + 1) + "/" + SplitParts + " trying again from " + new Uri(Address(url)).Host + " after " + tag + ": " + displayName);
                        continue;
                    }

                    // Only transient errors get another attempt, at most three in all.
                    if (attempt >= MaxAttempts || !IsWorthRetrying(tag))
                    {
                        Logger.Stage("DOWNLOAD", "FAIL part " + (part.Index + 1) + "/" + SplitParts + " attempt " + attempt + "/" + MaxAttempts
                                     + " " + ErrorClassifier.Describe(ex, part.Path) + " url=" + address);
                        throw;
                    }

                    int delay = attempt * DropReconnectDelayMs;
                    Logger.Warn("DOWNLOAD retry part " + (part.Index + 1) + "/" + SplitParts + " " + attempt + "/" + MaxAttempts + " in " + (delay / 1000) + "s after " + tag + " - " + displayName);
                    PauseBeforeRetry(delay, stop);
                    continue;
                }
            }
        }

        /// <summary>One connection to one part, appended onto whatever is already on disk for it, under the
        /// same watch as a single download.</summary>
        private static void DownloadPartOnce(string url, SplitPart part, string displayName,
                                             Action<long> received, Func<bool> stop, int attempt)
        {
            using (TransferWatch watch = new TransferWatch(stop, url))
            {
                // See DownloadOnce: only a connection dropped by the watch gets its own failure here too.
                try { PartTransfer(url, part, displayName, received, stop, attempt, watch); }
                catch (Exception dropped) when (!(dropped is OperationCanceledException) && watch.Tripped)
                    { throw watch.Failure(dropped, displayName); }
            }
        }

        private static void PartTransfer(string url, SplitPart part, string displayName,
                                         Action<long> received, Func<bool> stop, int attempt, TransferWatch watch)
        {
            // Already whole from an earlier start: nothing left to ask the server
            long written = PartOnDisk(part);
            // A whole part asks the server for nothing, and the watch stays unarmed.
            if (written == part.Length) return;

            // Example: a part starting at 2,500,000 with 100,000 bytes on disk asks for
            // bytes=2,600,000-To.
            long offset = part.From + written;
            HttpWebRequest request = CreateRangeRequest(url);
            watch.Attach(request);
            request.AddRange(offset, part.To);
            Logger.Stage("DOWNLOAD", "part " + (part.Index + 1) + "/" + SplitParts + " attempt " + attempt + "/" + MaxAttempts
                         + " bytes=" + offset + "-" + part.To + ": " + displayName);

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // The Content-Range has to name exactly the bytes asked for: a server or proxy that sends
                // something else would otherwise slide the wrong bytes in at this offset.
                long start, total;
                if (response.StatusCode != HttpStatusCode.PartialContent
                    || !TryReadContentRange(response, out start, out total)
                    || start != offset || total != part.FileSize)
                {
                    request.Abort();
                    throw new RangeIgnoredException("part " + (part.Index + 1) + " came back as http=" + (int)response.StatusCode);
                }

                using (Stream source = response.GetResponseStream())
                using (FileStream file = new FileStream(part.Path, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    byte[] buffer = new byte[80 * 1024];
                    long left = part.Length - written;

                    // The part's position is tracked from here; bytes already on disk are not throughput.
                    watch.Arm(offset);

                    int read;
                    // Reads are capped at what the part still lacks, so bytes beyond To are never
                    // written even if the server sends more. The cast is safe because the value is
                    // at most buffer.Length.
                    while (left > 0 && (read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                    {
                        if (stop()) throw new OperationCanceledException("Download stopped: " + displayName);
                        file.Write(buffer, 0, read);
                        left -= read;
                        watch.Add(read);
                        // Counted per chunk as it is written, unlike the single download, which
                        // adds its total once at the end.
                        Interlocked.Add(ref _sessionBytes, read);
                        if (received != null) received(read);
                    }

                    if (left > 0)
                        throw new DownloadIncompleteException("Download part " + (part.Index + 1) + " ended early: " + displayName);
                }
            }
        }

        /// <summary>Join only complete parts, then hand the file over to the normal size check. A size
        /// mismatch drops all parts, since downloading them again would not change it.</summary>
        private static void JoinParts(SplitPart[] parts, string target, long expectedBytes, string displayName)
        {
            foreach (SplitPart part in parts)
            {
                // Every part must be exactly its range length before joining. A short part fails
                // here and is kept so it can resume.
                if (PartOnDisk(part) != part.Length)
                    throw new DownloadIncompleteException("Download part " + (part.Index + 1) + " is not complete: " + displayName);
            }

            // The first part's file becomes the assembled file, with parts 2 to 4 appended in
            // order. If a later step fails, that file is longer than its own range, so PartOnDisk
            // deletes it on the next start instead of resuming it.
            string assembled = parts[0].Path;
            using (FileStream output = new FileStream(assembled, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                for (int index = 1; index < parts.Length; index++)
                using (FileStream input = new FileStream(parts[index].Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    input.CopyTo(output, 80 * 1024);
            }

            // A size mismatch removes every part, since a new download would give the same size.
            try { VerifySize(assembled, expectedBytes, displayName); }
            catch (PackageSizeMismatchException)
            {
                DropSplitParts(target);
                throw;
            }

            // Move the assembled file over the destination and clear the remaining parts.
            if (File.Exists(target)) File.Delete(target);
            File.Move(assembled, target);
            // Clears parts 2 to 4. Part 1 has already become the target.
            DropSplitParts(target);
        }

        /// <summary>Range requests ask for bytes the server sends back exactly: no compression translation, and
        /// the shared proxy, timeouts and keep-alive of the single download.</summary>
        private static HttpWebRequest CreateRangeRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)NetworkPolicy.Apply(WebRequest.Create(url));
            // Decompression would change the byte count, and the offsets must match the file as
            // stored on the server.
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Timeout = ConnectTimeoutMs;
            request.ReadWriteTimeout = ReadTimeoutMs;
            request.Proxy = SharedProxy;
            request.KeepAlive = true;
            request.UserAgent = "Calvomex.WoTModManager/"
                                + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            return request;
        }

        /// <summary>
        /// Example: "bytes 0-0/123456" gives start 0 and total 123456. A "*" total does not match,
        /// so the range counts as unusable.
        /// </summary>
        private static readonly Regex ContentRangePattern = new Regex(
            @"^\s*bytes\s+(\d+)-\d+/(\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static bool TryReadContentRange(HttpWebResponse response, out long start, out long total)
        {
            start = -1;
            total = -1;
            string header;
            try { header = response.Headers[HttpResponseHeader.ContentRange]; }
            catch (Exception ex) { Logger.Warn("Could not read Content-Range: " + ex.Message); return false; }
            if (string.IsNullOrEmpty(header)) return false;
            Match match = ContentRangePattern.Match(header);
            // A number too large for a long fails TryParse, and the header counts as unusable.
            return match.Success && long.TryParse(match.Groups[1].Value, out start) && long.TryParse(match.Groups[2].Value, out total);
        }

        /// <summary>The server answered, but a request for a range did not come back as that range -
        /// retrying it would only waste the connections the single download needs.</summary>
        private sealed class RangeIgnoredException : Exception
        {
            public RangeIgnoredException(string message) : base(message)
            {
            }
        }

        /// <summary>The watch moved the transfer to the backup host; the reconnect goes on at the byte it
        /// stopped at.</summary>
        private sealed class DownloadMovedException : DownloadStalledException
        {
            public DownloadMovedException(string message, long received, long position) : base(message, received, position) { }
        }

        /// <summary>One part of a split download. <see cref="From"/>..<see cref="To"/> are the offsets this
        /// part is responsible for - together the four parts cover the file exactly once.</summary>
        private sealed class SplitPart
        {
            public int Index;
            public string Path;
            public long From;
            public long To;
            /// <summary>Whole file size, to check a part answers the offsets that were asked for.</summary>
            public long FileSize;
            /// <summary>
            /// Both ends are inclusive. Example: From 0, To 2,499,999 gives 2,500,000.
            /// </summary>
            public long Length { get { return To - From + 1; } }
        }

        /// <summary>Watches one connection from a timer and aborts its request when the caller cancels, when
        /// the download moves to the backup host, or when fewer than <see cref="StallMinBytes"/> arrive
        /// within <see cref="StallWindowMs"/>.</summary>
        private sealed class TransferWatch : IDisposable
        {
            private const int Running = 0;
            private const int Stalled = 1;
            private const int Stopped = 2;
            private const int Finished = 3;
            private const int Moved = 4;

            private readonly Func<bool> _canceled;
            private readonly string _address;
            private readonly Timer _timer;
            private WebRequest _request;
            private long _received;
            private long _position;
            private long _windowBytes;
            private int _windowStart;
            private bool _armed;
            private int _state;
            private readonly object _sync = new object();

            public TransferWatch(Func<bool> canceled, string address)
            {
                _canceled = canceled;
                _address = address;
                // The timer starts at once, before any request is attached, so a cancel or host
                // move can trip the watch first. Attach then aborts the request as soon as it
                // arrives.
                _timer = new Timer(Check, null, 500, 500);
            }

            public void Attach(WebRequest request)
            {
                lock (_sync)
                {
                    _request = request;
                }
                // Covers a trip that came before the request existed, when Abort had nothing to
                // abort.
                if (Tripped) Abort();
            }

            /// <summary>Start measuring from <paramref name="position"/> in the file.</summary>
            public void Arm(long position)
            {
                lock (_sync)
                {
                    Interlocked.Exchange(ref _position, position);
                    // The window counts from the bytes received so far, so data from before arming
                    // is never credited to it.
                    _windowBytes = Interlocked.Read(ref _received);
                    _windowStart = Environment.TickCount;
                    _armed = true;
                }
            }

            public void Add(long bytes)
            {
                Interlocked.Add(ref _received, bytes);
                // The position tracks the byte offset in the file, which is reported when a stall
                // or move reconnects.
                Interlocked.Add(ref _position, bytes);
            }

            public long Received
            {
                get { return Interlocked.Read(ref _received); }
            }

            public bool Tripped
            {
                get
                {
                    int state = Volatile.Read(ref _state);
                    return state == Stalled || state == Stopped || state == Moved;
                }
            }

            /// <summary>The exception that describes why the watch dropped the connection.</summary>
            public Exception Failure(Exception cause, string displayName)
            {
                // A stop becomes a cancel, which the download loops rethrow without retrying.
                if (Volatile.Read(ref _state) == Stopped)
                    return new OperationCanceledException("Download stopped: " + displayName, cause);

                long position = Interlocked.Read(ref _position);
                if (Volatile.Read(ref _state) == Moved)
                {
                    Logger.Stage("DOWNLOAD", "moving to " + MirrorHost + " at byte " + position + ": " + displayName);
                    return new DownloadMovedException("Download moved: " + displayName, Received, position);
                }

                Logger.Stage("DOWNLOAD", "stalled: under " + FormatSize(StallMinBytes) + " in " + (StallWindowMs / 1000) + " s, "
                             + FormatSize(Received) + " came over this connection, dropped at byte " + position + ": " + displayName);
                return new DownloadStalledException("Download stalled: " + displayName, Received, position);
            }

            private void Check(object state)
            {
                lock (_sync)
                {
                    // Once tripped or finished, the timer does nothing more, so the first reason
                    // wins.
                    if (Volatile.Read(ref _state) != Running) return;
                    if (_canceled != null && _canceled())
                    {
                        Trip(Stopped);
                        return;
                    }
                    // Checked on every tick, armed or not, so a move to the backup host drops even
                    // a connection that has not brought data yet.
                    if (ShouldMove(_address))
                    {
                        Trip(Moved);
                        return;
                    }
                    // Before Arm, only cancel and a host move are checked. Waiting for the
                    // response is bounded by the request's own timeouts.
                    if (!_armed || Environment.TickCount - _windowStart < StallWindowMs) return;

                    long received = Interlocked.Read(ref _received);
                    // Fewer than 8192 bytes over at least 20 seconds counts as stalled. Ticks are
                    // 500 ms apart, so a window can run up to about 20.5 s.
                    if (received - _windowBytes < StallMinBytes)
                    {
                        Trip(Stalled);
                        return;
                    }
                    // Checked only once the window shows real progress, so a stall and a slow move
                    // never both apply to one window.
                    if (MoveWhenSlow(_address, received - _windowBytes, Environment.TickCount - _windowStart))
                    {
                        Trip(Moved);
                        return;
                    }
                    // A window that passes both checks starts a fresh one from this point.
                    _windowBytes = received;
                    _windowStart = Environment.TickCount;
                }
            }

            private void Trip(int reason)
            {
                // Only a change away from Running aborts, so at most one reason is recorded and
                // the request is aborted once.
                if (Interlocked.CompareExchange(ref _state, reason, Running) == Running) Abort();
            }

            private void Abort()
            {
                WebRequest request;
                lock (_sync)
                {
                    request = _request;
                }
                try
                {
                    if (request != null) request.Abort();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not drop a download connection: " + ex.Message);
                }
            }

            public void Dispose()
            {
                // Only a running watch becomes Finished. A watch that already tripped keeps its
                // reason, so Tripped and Failure still report it after disposal.
                Interlocked.CompareExchange(ref _state, Finished, Running);
                _timer.Dispose();
            }
        }
    }
}

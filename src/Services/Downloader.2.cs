using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Services
{
    public class InstallProgress
    {
        public string Text = string.Empty;
        public long Done;
        public long Total;
        public double Speed;
        public double Percent;
        public bool Finishing;
        public long EtaSeconds = -1;
    }

    public class FileValidator
    {
        public string ETag;
        public bool Unchanged;
    }

    /// <summary>
    /// Static state and ServicePointManager settings apply to the whole process.
    /// </summary>
    public static class Downloader
    {
        /// <summary>
        /// Running total of bytes read by every download in this process; updated with Interlocked
        /// because downloads may run concurrently.
        /// </summary>
        private static long _sessionBytes;
        public static long SessionBytes => Interlocked.Read(ref _sessionBytes);

        private const int MaxAttempts = 3;
        private const int ConnectTimeoutMs = 30000;
        private const int ReadTimeoutMs = 60000;
        private static readonly IWebProxy SharedProxy = ResolveProxy();

        static Downloader()
        {
            // Process-wide: affects every HttpWebRequest, not only downloads started here.
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
        }

        private static IWebProxy ResolveProxy()
        {
            try
            {
                var proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultCredentials;
                return proxy;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Retries up to MaxAttempts only for transient tags; cancellation is rethrown at once and
        /// is never retried.
        /// </summary>
        public static void DownloadFile(string url, string target, string displayName,
            Action<InstallProgress> report, Func<bool> canceled = null,
            long expectedBytes = 0, bool optional = false, FileValidator validator = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    DownloadOnce(url, target, displayName, report, canceled, expectedBytes, attempt, validator);
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var tag = ErrorClassifier.Classify(ex);
                    if (attempt >= MaxAttempts || !IsWorthRetrying(tag))
                    {
                        // A 404 on an optional file is logged as info and still rethrown; the
                        // caller decides what to do.
                        if (optional && tag == "NET_HTTP_404")
                            Logger.Info("Not published on the server: " + url);
                        else
                            Logger.Stage("DOWNLOAD", "FAIL attempt " + attempt + "/" + MaxAttempts + " " + ErrorClassifier.Describe(ex, target) + " url=" + url);
                        throw;
                    }
                    // Linear backoff: 2 s after the first failure, then 4 s.
                    var delayMs = attempt * 2000;
                    Logger.Warn("DOWNLOAD retry " + attempt + "/" + MaxAttempts + " in " + (delayMs / 1000) + "s after " + tag + " - " + displayName);
                    Thread.Sleep(delayMs);
                }
            }
        }

        private static bool IsWorthRetrying(string tag)
        {
            switch (tag)
            {
                case "NET_TIMEOUT":
                case "NET_CONNECTION":
                case "NET_INCOMPLETE":
                case "NET_INTERRUPTED":
                case "NET_DNS":
                case "NET_HTTP_500":
                case "NET_HTTP_502":
                case "NET_HTTP_503":
                case "NET_HTTP_504":
                case "IO_ERROR":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A ".tmp" that another process holds would make every attempt fail, so a random-suffixed
        /// name is used instead; that attempt starts from zero.
        /// </summary>
        private static string WritableTempPath(string target)
        {
            var tmp = target + ".tmp";
            if (!File.Exists(tmp))
                return tmp;
            try
            {
                using (var probe = new FileStream(tmp, FileMode.Open, FileAccess.Write, FileShare.None))
                    return tmp;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            var alternate = target + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            Logger.Warn("The usual download file is held by something else, writing to " + Path.GetFileName(alternate) + " instead of " + Path.GetFileName(tmp));
            return alternate;
        }

        /// <summary>
        /// A partial ".tmp" is resumed with a Range request; the target is replaced only after the
        /// size check passes.
        /// </summary>
        private static void DownloadOnce(string url, string target, string displayName,
            Action<InstallProgress> report, Func<bool> canceled,
            long expectedBytes, int attempt, FileValidator validator = null)
        {
            var tmp = WritableTempPath(target);
            long existing = 0;
            try
            {
                if (File.Exists(tmp))
                    existing = new FileInfo(tmp).Length;
            }
            catch
            {
                existing = 0;
            }

            var request = WebRequest.Create(url);
            if (request is HttpWebRequest http)
            {
                // Decompression is left off when resuming, because the resume offset is the
                // on-disk length and has to match the server's raw byte positions.
                if (existing > 0)
                    http.AddRange(existing);
                else
                    http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                http.Timeout = ConnectTimeoutMs;
                http.ReadWriteTimeout = ReadTimeoutMs;
                http.Proxy = SharedProxy;
                http.KeepAlive = true;
                http.UserAgent = "Calvomex.WoTModManager/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                // If-None-Match is sent only when there is no partial file and a target exists, so
                // a 304 can mean "keep the file on disk".
                if (existing == 0
                    && validator != null && !string.IsNullOrEmpty(validator.ETag) && File.Exists(target))
                {
                    http.Headers[HttpRequestHeader.IfNoneMatch] = validator.ETag;
                }
            }

            Logger.Stage("DOWNLOAD", "start attempt " + attempt + "/" + MaxAttempts + (existing > 0 ? " resume-from=" + existing : "") + (expectedBytes > 0 ? " expected=" + FormatSize(expectedBytes) : "") + " url=" + url);
            var sw = System.Environment.TickCount;
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException wex) when (((wex.Response as HttpWebResponse)?.StatusCode) == HttpStatusCode.NotModified)
            {
                wex.Response.Dispose();
                if (validator != null)
                    validator.Unchanged = true;
                Logger.Stage("DOWNLOAD", "not modified, kept the copy on disk: " + displayName);
                return;
            }
            catch (WebException wex) when (((wex.Response as HttpWebResponse)?.StatusCode) == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // Server no longer honours the resume offset - restart cleanly.
                Logger.Warn("DOWNLOAD range rejected, restarting from zero: " + displayName);
                wex.Response.Dispose();
                File.Delete(tmp);
                // The partial file is deleted first, so this single retry starts with no Range
                // header.
                DownloadOnce(url, target, displayName, report, canceled, expectedBytes, attempt, validator);
                return;
            }

            string responseETag = null;
            using (response)
            using (var stream = response.GetResponseStream())
            {
                var http2 = response as HttpWebResponse;
                responseETag = http2?.Headers[HttpResponseHeader.ETag];
                // Only a 206 counts as a resume; a 200 means the range was ignored, so the file is
                // rewritten from zero.
                var resumed = existing > 0 && (http2?.StatusCode == HttpStatusCode.PartialContent);
                var done = resumed ? existing : 0L;
                var total = response.ContentLength;
                // On a 206, Content-Length covers only the remainder: 40 MB on disk plus 60 MB
                // sent gives a total of 100 MB.
                if (total > 0 && resumed)
                    total += existing;
                Logger.Stage("DOWNLOAD", "connected " + ShortName(url) + " http=" + (http2 != null ? ((int)http2.StatusCode).ToString() : "?") + " length=" + (total > 0 ? FormatSize(total) : "unknown") + (resumed ? " (resumed at " + FormatSize(existing) + ")" : "") + " type=" + (response.ContentType ?? "?"));
                using (var file = new FileStream(tmp, resumed ? FileMode.Append : FileMode.Create))
                {
                    var buffer = new byte[81920];
                    long windowStart = done;
                    int windowAt = System.Environment.TickCount;
                    int lastReport = windowAt;
                    double smoothSpeed = 0;
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each read and before the write, so a cancel stops within
                        // one 80 KB buffer and keeps the partial file for a later resume.
                        if (canceled != null && canceled())
                            throw new OperationCanceledException("Download stopped: " + displayName);
                        file.Write(buffer, 0, read);
                        done += read;
                        var now = System.Environment.TickCount;
                        var windowSpan = now - windowAt;
                        // Progress is reported at most every 250 ms; speed is measured over the
                        // window since the last report.
                        if (now - lastReport >= 250)
                        {
                            if (windowSpan > 0)
                            {
                                var instantSpeed = (done - windowStart) * 1000.0 / windowSpan;
                                // Exponential smoothing: 1 MB/s before and 2 MB/s now gives 1.3
                                // MB/s.
                                smoothSpeed = smoothSpeed <= 0 ? instantSpeed : (smoothSpeed * 0.7 + instantSpeed * 0.3);
                            }
                            windowAt = now;
                            windowStart = done;
                            lastReport = now;
                            if (report != null)
                                report(new InstallProgress
                                {
                                    Text = displayName,
                                    Done = done,
                                    Total = total > 0 ? total : 0,
                                    Speed = smoothSpeed,
                                    Percent = total > 0 ? done * 100.0 / total : 0,
                                    EtaSeconds = total > done && smoothSpeed > 0 ? (long)((total - done) / smoothSpeed) : -1
                                });
                        }
                    }
                    // A stream that ends short of the known length throws; NET_INCOMPLETE may be a
                    // retry tag, and the partial file stays for resuming.
                    if (total > 0 && done < total)
                        throw new DownloadIncompleteException("Download ended early (" + FormatSize(done) + " of " + FormatSize(total) + "): " + displayName);
                    if (total <= 0)
                        Logger.Warn("DOWNLOAD server sent no content length, completeness cannot be verified from the transfer: " + displayName);
                    if (report != null)
                        report(new InstallProgress
                        {
                            Text = displayName,
                            Done = done,
                            Total = total > 0 ? total : done,
                            Percent = 100
                        });
                }
                Interlocked.Add(ref _sessionBytes, done);
                var elapsedMs = System.Math.Max(1, System.Environment.TickCount - sw);
                Logger.Stage("DOWNLOAD", "done " + ShortName(url) + " " + FormatSize(done) + " in " + elapsedMs + "ms (" + FormatSize((long)(done * 1000.0 / elapsedMs)) + "/s): " + displayName);
            }

            VerifySize(tmp, expectedBytes, displayName);
            if (File.Exists(target))
                File.Delete(target);
            File.Move(tmp, target);
            if (validator != null)
                validator.ETag = responseETag;
        }

        /// <summary>
        /// Gives up silently when there is no expected size or the file can't be read.
        /// </summary>
        private static void VerifySize(string temp, long expectedBytes, string displayName)
        {
            if (expectedBytes <= 0)
                return;
            long actual;
            try
            {
                actual = new FileInfo(temp).Length;
            }
            catch
            {
                return;
            }
            // Allows 2% or 4 KB, whichever is larger: 100 MB expected allows about 2 MB, and 100
            // KB expected allows 4096 bytes.
            var tolerance = System.Math.Max(4096L, (long)(expectedBytes * 0.02));
            if (System.Math.Abs(actual - expectedBytes) <= tolerance)
            {
                Logger.Stage("VERIFY", "size ok " + FormatSize(actual) + " (expected " + FormatSize(expectedBytes) + "): " + displayName);
                return;
            }
            // The mismatched file is deleted so the next attempt doesn't resume from bad data.
            try { File.Delete(temp); } catch { }
            Logger.Stage("VERIFY", "FAIL size mismatch: got " + FormatSize(actual) + ", catalog says " + FormatSize(expectedBytes) + ": " + displayName);
            throw new PackageSizeMismatchException("Downloaded file size does not match the catalog (" + FormatSize(actual) + " instead of " + FormatSize(expectedBytes) + "): " + displayName);
        }

        private static string ShortName(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "?";
            var query = url.IndexOf('?');
            if (query >= 0)
                url = url.Substring(0, query);
            var slash = url.LastIndexOf('/');
            return slash >= 0 && slash < url.Length - 1 ? url.Substring(slash + 1) : url;
        }

        public static string FormatSize(long bytes)
        {
            // The switch to GB happens at 1000 MB, so the largest MB value shown is 1000 and
            // 1,048,576,000 bytes shows as "0.98 GB".
            if (bytes >= 1024L * 1024 * 1000)
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            if (bytes >= 1024L * 1024)
                return System.Math.Round(bytes / (1024.0 * 1024)).ToString() + " MB";
            if (bytes >= 1024)
                return System.Math.Round(bytes / 1024.0).ToString() + " KB";
            return bytes.ToString() + " B";
        }

        public static string FormatEta(long seconds)
        {
            // Negative values show as 0:00; the hours field appears only from one hour up, e.g.
            // 3725 s shows as "1:02:05".
            var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return t.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }
    }
}

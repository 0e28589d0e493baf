/*
 * Posts a problem report to a Discord webhook as one multipart/form-data request: a JSON message
 * part followed by the diagnostics zip and any screenshots as numbered file parts. Send checks the
 * address, reads the attachments into memory and refuses the report on file count or combined size
 * before any network call. It then builds the body with BuildMultipart and PayloadJson and turns
 * the HTTP outcome into a Result whose Problem text comes from Loc. BuildArchive separately writes
 * the zip into the temp folder and returns the path a caller later passes to Send, and
 * ArchiveFailure words a failed build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Sends a one-click problem report to the author's Discord channel as a webhook POST: a
    /// short message and the diagnostic bundle as an attachment.
    /// </summary>
    public static class ProblemReportService
    {
        /// <summary>
        /// The most a report's attachments may add up to; larger reports are declined before
        /// anything is uploaded.
        /// </summary>
        private const long MaxAttachmentBytes = 19L * 1024 * 1024;

        /// <summary>Ten files per message at most; the diagnostics archive is one of them.</summary>
        public const int MaxAttachments = 10;

        /// <summary>The size a report's attachments may add up to.</summary>
        public static long AttachmentBudgetBytes
        {
            // Exposed so a caller can check screenshots against the same 19 MB (19,922,944 bytes)
            // that Send enforces.
            get { return MaxAttachmentBytes; }
        }

        /// <summary>
        /// 45 seconds, used both for the whole request and for each stream read or write.
        /// </summary>
        private const int TimeoutMs = 45 * 1000;

        /// <summary>Screenshots a player might attach, by what their extension says, and no other test is made.</summary>
        /// <remarks>The list is only what is offered on the open-file dialog, never what a file is allowed to contain.</remarks>
        public static bool LooksLikeImage(string path)
        {
            // A null path or one without an extension gives an empty string here and so returns
            // false; lowering first means "SHOT.PNG" passes.
            var extension = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
            return extension == ".png" || extension == ".jpg" || extension == ".jpeg" ||
                   extension == ".gif" || extension == ".bmp" || extension == ".webp";
        }

        /// <summary>
        /// MIME type for a screenshot part, chosen from the extension alone; any extension not
        /// listed, including .png and none at all, is sent as image/png.
        /// </summary>
        private static string ContentTypeOf(string name)
        {
            switch ((Path.GetExtension(name) ?? string.Empty).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".gif":
                    return "image/gif";
                case ".bmp":
                    return "image/bmp";
                case ".webp":
                    return "image/webp";
                default:
                    return "image/png";
            }
        }

        /// <summary>True if this address at least looks like a Discord webhook.</summary>
        public static bool LooksLikeWebhook(string url)
        {
            // Only the prefix is checked, case-insensitively, for both host names; the rest of the
            // address is not examined, so a bad token only shows up as a 401 or 404 when sending.
            if (string.IsNullOrWhiteSpace(url))
                return false;

            return url.StartsWith("https://discord.com/api/webhooks/", StringComparison.OrdinalIgnoreCase)
                   || url.StartsWith("https://discordapp.com/api/webhooks/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends the report. <paramref name="headline"/> and <paramref name="body"/> are the
        /// message text, <paramref name="archivePath"/> the diagnostics zip (attached if given).
        /// Runs on the caller's thread, so the caller is responsible for keeping the UI alive.
        /// </summary>
        public static Result Send(string webhookUrl, string headline, string body, string archivePath,
            IList<string> imagePaths = null, CancellationToken cancel = default(CancellationToken))
        {
            // A fresh Result has Sent and Cancelled false and Problem null; each early return
            // fills in Problem only.
            var result = new Result();

            if (!LooksLikeWebhook(webhookUrl))
            {
                result.Problem = Loc("Report.NoChannel", "Reporting is not available right now.");
                return result;
            }

            // archiveName is replaced whenever the zip is read, and BuildMultipart writes no zip
            // part while archive stays null.
            byte[] archive = null;
            var archiveName = "report.zip";
            // An empty path or one naming no file is not an error: the report goes out without a
            // zip.
            if (!string.IsNullOrEmpty(archivePath) && File.Exists(archivePath))
            {
                var length = new FileInfo(archivePath).Length;
                // The zip is measured before it is read, so an oversized one is refused without
                // loading it; the figure divides by 1024 twice, e.g. 25,165,824 bytes shows as
                // 24.0.
                if (length > MaxAttachmentBytes)
                {
                    result.Problem = string.Format(
                        Loc("Report.TooBig", "The report is too large to send ({0:0.0} MB). Attach it by hand instead."),
                        length / 1024.0 / 1024.0);
                    return result;
                }

                archive = File.ReadAllBytes(archivePath);
                archiveName = Path.GetFileName(archivePath);
            }

            var pictures = new List<KeyValuePair<string, byte[]>>();
            // total starts at the zip's size and gathers each screenshot's, so the check below
            // covers all attachments together.
            long total = archive == null ? 0 : archive.Length;
            // Empty paths and missing files are skipped silently; each remaining image is read
            // whole before any size check.
            if (imagePaths != null)
                foreach (var path in imagePaths)
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        var bytes = File.ReadAllBytes(path);
                        total += bytes.Length;
                        pictures.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(path), bytes));
                    }

            // File count is checked before size: a zip plus ten screenshots makes 11, over
            // MaxAttachments, while ten screenshots and no zip still pass.
            if ((archive != null ? 1 : 0) + pictures.Count > MaxAttachments)
            {
                result.Problem = string.Format(Loc("Report.TooManyFiles", "A message can carry {0} files at most, and the log archive is one of them. Remove a screenshot and try again."), MaxAttachments);
                return result;
            }

            // Example: a 5 MB zip and 15 MB of screenshots total 20 MB, over the limit, so the
            // message reads 20.0 MB against 19.0 MB and nothing is uploaded.
            if (total > MaxAttachmentBytes)
            {
                result.Problem = string.Format(Loc("Report.TooBigTogether", "The report and its screenshots come to {0:0.0} MB, over the {1:0.0} MB a message can carry. Remove a screenshot and try again."),total / 1024.0 / 1024.0, MaxAttachmentBytes / 1024.0 / 1024.0);
                return result;
            }

            try
            {
                // TLS 1.2 is added to whatever the process already allows, never set in its place.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

                // A new GUID in "N" form (32 hex digits) makes the boundary different for every
                // request.
                var boundary = "----calvomex" + Guid.NewGuid().ToString("N");
                var payload = BuildMultipart(boundary, headline, body, archive, archiveName, pictures);
                var request = (HttpWebRequest)WebRequest.Create(webhookUrl);
                // Cancelling aborts the request, which makes a pending GetRequestStream or
                // GetResponse throw a WebException; disposing the registration when the block ends
                // stops a later cancel from aborting anything.
                using (cancel.Register(() => { try { request.Abort(); } catch { } }))
                {
                    request.Method = "POST";
                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    // The whole body is already in memory, so its exact length is declared before
                    // the request stream is opened.
                    request.ContentLength = payload.Length;
                    request.Timeout = TimeoutMs;
                    request.ReadWriteTimeout = TimeoutMs;
                    request.UserAgent = "Calvomex.WoTModManager/" + Assembly.GetExecutingAssembly().GetName().Version;
                    using (var stream = request.GetRequestStream())
                        stream.Write(payload, 0, payload.Length);
                    // GetResponse throws a WebException for error statuses, so those reach the
                    // handler below rather than this block.
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        var code = (int)response.StatusCode;
                        // Any status outside 200–299 that still arrives here counts as not sent,
                        // with the generic failure text.
                        result.Sent = code >= 200 && code < 300;
                        if (!result.Sent)
                            result.Problem = Loc("Report.Failed", "The report could not be sent. Please try again later.");
                    }
                }
            }
            catch (WebException exception)
            {
                // An abort caused by the token is reported only as Cancelled, with no log entry
                // and no Problem text.
                if (cancel.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    return result;
                }

                Logger.Warn("Problem report could not be sent: " + exception.Message);
                // Response is null when no HTTP reply came back, such as on a timeout, so code is
                // null and the generic failure text is chosen below.
                var code = (exception.Response as HttpWebResponse)?.StatusCode;
                // A 413, or a 400 whose body mentions the limit, gets the too-large advice instead
                // of the generic text.
                if (code == HttpStatusCode.RequestEntityTooLarge
                    || (code == HttpStatusCode.BadRequest && SaysTooLarge(exception)))
                {
                    result.Problem = Loc("Report.RejectedTooBig", "The channel refused the report for being too large. Remove a screenshot and try again.");
                    return result;
                }

                // A 401 or 404 means the webhook address itself is not accepted, so the player
                // sees the same text as for an address that failed LooksLikeWebhook.
                result.Problem = code == HttpStatusCode.Unauthorized || code == HttpStatusCode.NotFound
                    ? Loc("Report.NoChannel", "Reporting is not available right now.")
                    : Loc("Report.Failed", "The report could not be sent. Please try again later.");
            }
            catch (Exception exception)
            {
                // Any other exception thrown while building or sending the request is logged with
                // its stack and reported with the generic text instead of reaching the caller.
                Logger.Error("Problem report failed", exception);
                result.Problem = Loc("Report.Failed", "The report could not be sent. Please try again later.");
            }

            return result;
        }

        /// <summary>
        /// Reads the error body to tell a size rejection from other 400 responses, looking for the
        /// literal 40005 or the words "too large" in any case; no response, no stream or a failed
        /// read all give false.
        /// </summary>
        private static bool SaysTooLarge(WebException exception)
        {
            try
            {
                var stream = exception.Response == null ? null : exception.Response.GetResponseStream();
                if (stream == null)
                    return false;
                using (var reader = new StreamReader(stream))
                {
                    var text = reader.ReadToEnd() ?? string.Empty;
                    return text.IndexOf("40005", StringComparison.Ordinal) >= 0
                        || text.IndexOf("too large", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parts are written in order: payload_json, then the zip as files[0] when present, then
        /// each screenshot with the next index, so a zip and two images give files[0], files[1] and
        /// files[2]. Each part is a boundary line, headers, a blank line, the content and a CRLF;
        /// the closing boundary ends with two extra dashes.
        /// </summary>
        private static byte[] BuildMultipart(string boundary, string headline, string body, byte[] archive, string archiveName, IList<KeyValuePair<string, byte[]>> images)
        {
            var buffer = new MemoryStream();
            // Text goes in as UTF-8, while attachment bytes are copied into the buffer unchanged.
            Action<string> writeText = text =>
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                buffer.Write(bytes, 0, bytes.Length);
            };

            // A null headline or body becomes an empty string here, so PayloadJson never receives
            // a null body.
            var payload = new Dictionary<string, string>
            {
                ["headline"] = headline ?? string.Empty,
                ["body"] = body ?? string.Empty,
            };

            writeText("--" + boundary + "\r\n");
            writeText("Content-Disposition: form-data; name=\"payload_json\"\r\n");
            writeText("Content-Type: application/json\r\n\r\n");
            writeText(PayloadJson(payload["headline"], payload["body"]));
            writeText("\r\n");

            var index = 0;
            if (archive != null)
            {
                writeText("--" + boundary + "\r\n");
                writeText("Content-Disposition: form-data; name=\"files[" + index + "]\"; filename=\"" + archiveName + "\"\r\n");
                writeText("Content-Type: application/zip\r\n\r\n");
                buffer.Write(archive, 0, archive.Length);
                writeText("\r\n");
                index++;
            }

            if (images != null)
                foreach (var image in images)
                {
                    writeText("--" + boundary + "\r\n");
                    writeText("Content-Disposition: form-data; name=\"files[" + index + "]\"; filename=\"" + image.Key + "\"\r\n");
                    writeText("Content-Type: " + ContentTypeOf(image.Key) + "\r\n\r\n");
                    buffer.Write(image.Value, 0, image.Value.Length);
                    writeText("\r\n");
                    index++;
                }

            writeText("--" + boundary + "--\r\n");
            return buffer.ToArray();
        }

        /// <summary>
        /// Example: a 5,000-character body is cut to its first 3,800 characters plus a newline and
        /// "[...]", 3,806 in all; the headline is never shortened.
        /// </summary>
        private static string PayloadJson(string headline, string body)
        {
            // 4096 characters per embed description; 3800 leaves room for the json around it.
            if (body.Length > 3800)
                body = body.Substring(0, 3800) + "\n[...]";

            // The headline becomes the message content and the body a single embed's description;
            // an empty allowed_mentions parse list keeps mentions in the text from notifying
            // anyone.
            return "{\"content\":" + JsonString(headline) + ",\"embeds\":[{\"description\":" + JsonString(body) + "}],\"allowed_mentions\":{\"parse\":[]}}";
        }

        /// <summary>Minimal JSON string encoding — enough for a headline and a bug report.</summary>
        private static string JsonString(string value)
        {
            // Wraps the value in double quotes; null gives an empty JSON string.
            var builder = new StringBuilder("\"");
            foreach (var character in value ?? string.Empty)
            {
                switch (character)
                {
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    default:
                        if (character < 32 || character > 126)
                            builder.Append("\\u").Append(((int)character).ToString("x4"));
                        else
                            builder.Append(character);
                        break;
                }
            }

            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Zips the logs of <paramref name="logFolder"/>, the settings file, the current selection
        /// and report.txt (with the logs of the active client it names) into the temp folder for a
        /// report, and returns the zip's path. A log still open for writing is read as it stands;
        /// a missing file is left out.
        /// </summary>
        public static string BuildArchive(string logFolder, string configPath, XDocument selection, string clientPath)
        {
            // Named from the local time to the second in the user's temp folder; FileMode.Create
            // replaces a file already there with the same name.
            var path = Path.Combine(Path.GetTempPath(),
                "report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".zip");
            // Disposing the archive writes the zip's directory and closes the file stream, so the
            // file at path is complete only after this block ends.
            using (var zip = new ZipArchive(new FileStream(path, FileMode.Create), ZipArchiveMode.Create))
            {
                // Only *.log files directly in the folder are taken, each under its bare file
                // name.
                if (!string.IsNullOrEmpty(logFolder) && Directory.Exists(logFolder))
                    foreach (var log in Directory.GetFiles(logFolder, "*.log"))
                        AddFile(zip, log);
                // AddFile skips a null or missing settings path, so no entry appears for it.
                AddFile(zip, configPath);
                // The selection document is saved as an entry named selection.wotpreset.
                if (selection != null)
                    using (var stream = zip.CreateEntry("selection.wotpreset").Open())
                        selection.Save(stream);
                // report.txt is added last, after the logs, settings and selection.
                AddReport(zip, clientPath);
            }
            Logger.Info("Report archive built: " + path);
            return path;
        }

        // report.txt: the machine, its recent storage faults and, with an active client, the
        // game's text library and the moved-aside originals; the client logs it names go under
        // client_logs/.
        private static void AddReport(ZipArchive zip, string clientPath)
        {
            // Machine details come first, then a blank line and the hardware event lines.
            var lines = new List<string>(Diagnostics.EnvironmentInfo.Collect()) { string.Empty };
            lines.AddRange(Diagnostics.HardwareEvents.Collect());
            // Client sections and client logs are added only when a client path is given;
            // otherwise report.txt holds the machine part alone.
            if (!string.IsNullOrEmpty(clientPath))
            {
                string activeBin = GameClientService.ModsVersion(clientPath);
                lines.Add(string.Empty);
                lines.Add("Client: " + clientPath);
                // Each named game log that exists is copied under client_logs/ and listed in
                // report.txt; AddFile's false result keeps missing logs off the list.
                foreach (string name in Brand.GameLogNames)
                    if (AddFile(zip, Path.Combine(clientPath, name), "client_logs/" + name))
                        lines.Add(name + ": in this report as client_logs/" + name);
                lines.Add(string.Empty);
                lines.AddRange(Diagnostics.GettextState.ReportLines(clientPath, activeBin, InstallService.PreservedRecords(clientPath)));
                // One loader log is copied per entry Inspect returns, named gettext_proxy_ plus
                // that entry's Bin, so entries with different Bin values get separate files.
                foreach (var state in Diagnostics.GettextState.Inspect(clientPath, activeBin))
                    AddFile(zip, Path.Combine(state.Bin64, Diagnostics.GettextState.LoaderLogName), "client_logs/gettext_proxy_" + state.Bin + ".log");
            }
            // Lines go through a StreamWriter on the new entry, UTF-8 by default.
            using (var writer = new StreamWriter(zip.CreateEntry("report.txt").Open()))
                foreach (string line in lines)
                    writer.WriteLine(line);
        }

        /// <summary>
        /// Returns whether the file was copied, so callers can list only what is really in the zip;
        /// the entry name defaults to the file's bare name.
        /// </summary>
        private static bool AddFile(ZipArchive zip, string path, string entryName = null)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return false;
            // Sharing ReadWrite and Delete lets a file still open for writing elsewhere, this
            // app's own log included, be copied as it stands instead of failing.
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var target = zip.CreateEntry(entryName ?? Path.GetFileName(path)).Open())
                source.CopyTo(target);
            return true;
        }

        /// <summary>
        /// The line a report carries instead of its archive when building the archive threw: which
        /// error stopped it, so the report still says what went wrong.
        /// </summary>
        public static string ArchiveFailure(Exception exception)
        {
            // The localized template receives one value, the description of the exception that
            // stopped the build.
            return string.Format(Loc("Report.ArchiveFailed", "(The report archive could not be created: {0}. See the manager log.)"),
                Diagnostics.ErrorClassifier.Describe(exception));
        }

        /// <summary>
        /// Looks up a localized string in the running application's resources; with no application,
        /// no such key or a non-string resource, the English fallback is used.
        /// </summary>
        private static string Loc(string key, string fallback)
        {
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }

        /// <summary>Outcome of a send.</summary>
        public sealed class Result
        {
            /// <summary>
            /// True only when the server answered with a 2xx status.
            /// </summary>
            public bool Sent { get; set; }

            /// <summary>
            /// Set only when the cancellation token caused the failure; Problem stays null then.
            /// </summary>
            public bool Cancelled { get; set; }

            /// <summary>
            /// The user-facing reason when not sent; null on success and on cancel.
            /// </summary>
            public string Problem { get; set; }
        }
    }
}

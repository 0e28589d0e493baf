/*
 * Classify turns an exception into a stable tag by testing its runtime type in a fixed order,
 * reading the Win32 code from an IOException's HRESULT, and passing a WebException to ClassifyWeb;
 * anything it does not recognise is retried on its InnerException until one matches or the chain
 * ends in the fallback. Describe builds the reported sentence on top of that: the tag, the
 * exception message, a hint from Hint when the tag has one, and, for FILE_LOCKED with a path, the
 * holding processes from FileLockInfo. The order of the type tests matters, because several
 * specific types derive from IOException and would otherwise fall into the generic branch.
 */
using System;
using System.Net;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// Turns an exception into a short machine-readable tag plus a human sentence, so a bug report says
    /// "NET_TLS: could not establish trust relationship" instead of "icon failed: The underlying connection was closed".
    /// The tag is what a log search for, say, a wave of DNS failures should find; the sentence is what the user reads.
    /// </summary>
    public static class ErrorClassifier
    {
        /// <summary>
        /// Win32 error codes, compared with the low 16 bits that Win32Code takes from the HRESULT;
        /// a sharing violation arrives as 0x80070020, whose low word is 32.
        /// </summary>
        const int ErrorFileNotFound = 2;
        const int ErrorPathNotFound = 3;
        const int ErrorAccessDenied = 5;
        const int ErrorSharingViolation = 32;
        const int ErrorLockViolation = 33;
        const int ErrorHandleDiskFull = 39;
        const int ErrorDiskFull = 112;

        /// <summary>Stable tag for an exception, following InnerException chains down to the first one we understand.</summary>
        public static string Classify(Exception exception, string fallback = "UNKNOWN")
        {
            // A null exception gives the fallback directly, which also ends the InnerException
            // recursion below.
            if (exception == null) return fallback;
            // Runs before any type test, so whatever AppIntegrity.IsMissingLibrary recognises gets
            // an APP_ tag whatever exception type carries it.
            if (AppIntegrity.IsMissingLibrary(exception)) return AppIntegrity.IsBlockedLibrary(exception) ? "APP_BLOCKED" : "APP_FILES";

            // Also matches TaskCanceledException, which derives from OperationCanceledException.
            if (exception is OperationCanceledException) return "CANCELED";
            if (exception is GameLibraryException games) return games.ForeignLibrary ? "GAME_LIBRARY_FOREIGN" : "GAME_LIBRARY";
            // These custom types are tested before the IOException branch further down;
            // DownloadStalledException lands on NET_INCOMPLETE because it derives from
            // DownloadIncompleteException.
            if (exception is UnstableComputerException) return "UNSTABLE_PC";
            if (exception is KeptFileLockedException) return "KEPT_FILE_LOCKED";
            if (exception is PackageSizeMismatchException) return "PACKAGE_MISMATCH";
            if (exception is DownloadIncompleteException) return "NET_INCOMPLETE";
            // PathTooLong, DirectoryNotFound and FileNotFound are IOException subclasses, so they
            // must be matched here by type rather than by Win32 code.
            if (exception is System.IO.PathTooLongException) return "PATH_TOO_LONG";
            if (exception is UnauthorizedAccessException) return "ACCESS_DENIED";
            if (exception is System.IO.DirectoryNotFoundException || exception is System.IO.FileNotFoundException) return "PATH_NOT_FOUND";
            if (exception is WebException web) return ClassifyWeb(web);
            // An AuthenticationException thrown directly, not wrapped in a WebException, is still
            // a TLS failure.
            if (exception is System.Security.Authentication.AuthenticationException) return "NET_TLS";
            if (exception is System.IO.InvalidDataException) return "ARCHIVE_CORRUPT";

            // ObjectName can be null, hence the empty-string guard. A disposed System.Net object,
            // such as a network stream closed mid-read, is tagged as an interrupted transfer.
            if (exception is System.ObjectDisposedException disposed && (disposed.ObjectName ?? string.Empty).StartsWith("System.Net", StringComparison.Ordinal))
                return "NET_INTERRUPTED";

            // Matches every exception type in the SharpCompress namespace by its full name,
            // without listing each type.
            if ((exception.GetType().FullName ?? string.Empty).StartsWith("SharpCompress", StringComparison.Ordinal))
                return "ARCHIVE_CORRUPT";

            if (exception is System.IO.IOException)
            {
                // For example, a disk-full HRESULT of 0x80070070 masks to 0x70 = 112 and becomes
                // DISK_FULL.
                int win32 = Win32Code(exception);
                switch (win32)
                {
                    case ErrorDiskFull:
                    case ErrorHandleDiskFull: return "DISK_FULL";
                    case ErrorSharingViolation:
                    case ErrorLockViolation: return "FILE_LOCKED";
                    case ErrorAccessDenied: return "ACCESS_DENIED";
                    case ErrorFileNotFound:
                    case ErrorPathNotFound: return "PATH_NOT_FOUND";
                    default:
                        // An IOException wrapping a SocketException is a broken network read, not
                        // a local disk fault. This branch never recurses into InnerException.
                        if (exception.InnerException is System.Net.Sockets.SocketException) return "NET_INTERRUPTED";
                        return "IO_ERROR";
                }
            }

            // Only exceptions that matched no test recurse. The caller's fallback is passed down
            // so it survives to the end of the chain.
            return exception.InnerException != null ? Classify(exception.InnerException, fallback) : fallback;
        }

        /// <summary>
        /// Which answer the server gave, kept apart. A 404 is a missing file, 429 is rate limiting,
        /// 5xx is the server, 52x is the CDN in front of it failing, 403 is something in between.
        /// Every HTTP answer comes out as NET_HTTP_NNN rather than being lost.
        /// </summary>
        static string ClassifyWeb(WebException exception)
        {
            switch (exception.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return "NET_DNS";
                case WebExceptionStatus.ProxyNameResolutionFailure: return "NET_PROXY";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "NET_TLS";
                case WebExceptionStatus.Timeout: return "NET_TIMEOUT";
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure: return "NET_CONNECTION";
                case WebExceptionStatus.ProtocolError:
                    // A protocol error with a response turns its numeric status into the tag, so a
                    // 404 becomes "NET_HTTP_404".
                    if (exception.Response is HttpWebResponse http)
                    {
                        string family = "NET_HTTP_";
                        return family + ((int)http.StatusCode).ToString();
                    }
                    // A protocol error without an HttpWebResponse has no code to report.
                    return "NET_HTTP";
                // Any other status keeps its enum name, so WebExceptionStatus.RequestCanceled
                // becomes "NET_REQUESTCANCELED".
                default: return "NET_" + exception.Status.ToString().ToUpperInvariant();
            }
        }

        /// <summary>Tag plus message, with a direct remark and, for a locked file, the processes holding it.</summary>
        public static string Describe(Exception exception, string path = null, string fallback = "UNKNOWN")
        {
            string tag = Classify(exception, fallback);
            // With a null exception this gives "UNKNOWN: no message" under the default fallback.
            string text = tag + ": " + (exception?.Message ?? "no message");
            string hint = Hint(tag);
            if (hint != null) text += " [" + hint + "]";
            // The Restart Manager query only runs for a locked-file tag with a path.
            // GetLockingProcesses returns an empty list on any failure, so in that case nothing is
            // appended.
            if (tag == "FILE_LOCKED" && !string.IsNullOrEmpty(path))
            {
                var holders = FileLockInfo.GetLockingProcesses(path);
                if (holders.Count > 0) text += " held by: " + string.Join(", ", holders);
            }
            return text;
        }

        /// <summary>
        /// Tags without an entry return null and Describe adds no bracket. ADMIN_DECLINED and
        /// CACHE_CORRUPT are never returned by Classify, so they can only arrive here as the
        /// fallback a caller passes in.
        /// </summary>
        static string Hint(string tag)
        {
            switch (tag)
            {
                case "NET_DNS": return "no DNS resolution - offline, DNS server or firewall";
                case "NET_TLS": return "TLS handshake failed - old Windows without TLS 1.2 updates, or an antivirus/proxy intercepting HTTPS";
                case "NET_TIMEOUT": return "server did not answer in time";
                case "NET_PROXY": return "proxy could not be reached or rejected the request";
                case "NET_CONNECTION": return "connection dropped - unstable link, firewall or antivirus";
                case "NET_INCOMPLETE": return "transfer ended before the whole file arrived";
                case "NET_HTTP_403": return "the request was refused - a firewall, antivirus, proxy or the server itself";
                case "NET_HTTP_404": return "the file is not on the server";
                case "NET_HTTP_408": return "the server closed the request before it finished";
                case "NET_HTTP_429": return "the server is turning requests away for now - too many in a short time";
                case "NET_HTTP_503":
                case "NET_HTTP_504":
                case "NET_HTTP_500":
                case "NET_HTTP_502": return "the server failed the request - busy, restarting, or a gateway in between";
                case "NET_HTTP_523":
                case "NET_HTTP_524":
                case "NET_HTTP_520":
                case "NET_HTTP_522":
                case "NET_HTTP_521":
                case "NET_HTTP_525":
                case "NET_HTTP_526":
                case "NET_HTTP_527": return "the site answered but could not reach the file server behind it";
                case "DISK_FULL": return "no free space on the target drive";
                case "FILE_LOCKED": return "another process holds the file - game, launcher or antivirus";
                case "ACCESS_DENIED": return "permissions or an antivirus blocking the write";
                case "KEPT_FILE_LOCKED": return "a file kept for a replacement that Windows will not release - a restart frees it";
                case "UNSTABLE_PC": return "the same unchanged file unpacked differently twice - unstable RAM or CPU, not the package";
                case "ADMIN_DECLINED": return "the Windows administrator prompt was declined by the player";
                case "PATH_TOO_LONG": return "path over the Windows limit - game installed too deep";
                case "ARCHIVE_CORRUPT": return "package damaged or incompletely downloaded";
                case "PACKAGE_MISMATCH": return "the file on the server is not the one the catalog describes";
                case "CACHE_CORRUPT": return "a copy saved on disk earlier was damaged - removed, the next install downloads it again";
                default: return null;
            }
        }

        static int Win32Code(Exception exception)
        {
            // The mask keeps the low word of the HRESULT. A non-Win32 HRESULT yields a low word
            // that usually matches no case, and a failed call gives 0, which also matches none;
            // both end as IO_ERROR.
            try { return System.Runtime.InteropServices.Marshal.GetHRForException(exception) & 0xFFFF; }
            catch { return 0; }
        }
    }
}

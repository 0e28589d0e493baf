/*
 * Turns an exception into a short tag for the log. Describe then builds one line from the tag, the
 * message, an optional hint and, for locked files, the processes holding the path. Classify tries
 * specific exception types first, then SharpCompress types by name, then the Win32 code inside an
 * IOException, and finally recurses into the inner exception. A WebException is passed to
 * ClassifyWeb, which maps its status to a tag.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using SharpCompress.Common;

namespace Calvomex.ModManager.Services.Diagnostics;

/// <summary>
/// Maps raw install/download exceptions onto short stable tags (NET_*, IO_*, ARCHIVE_*) so the
/// log shows what actually went wrong instead of a generic "ERROR".
/// </summary>
public static class ErrorClassifier
{
        // ERROR_* codes Windows uses for file contention and disk space
        private const int ErrorFileNotFound = 2;
        private const int ErrorPathNotFound = 3;
        private const int ErrorAccessDenied = 5;
        private const int ErrorSharingViolation = 32;
        private const int ErrorLockViolation = 33;
        private const int ErrorHandleDiskFull = 39;
        private const int ErrorDiskFull = 112;

	/// <summary>
	/// fallback is returned for a null exception, and at the end of the inner-exception chain when
	/// nothing is recognised.
	/// </summary>
	public static string Classify(Exception exception, string fallback = "UNKNOWN")
	{
		if (exception == null)
		{
			return fallback;
		}

		// The first matching case wins. PathTooLong, DirectoryNotFound, FileNotFound and both
		// custom download exceptions derive from IOException, so they must be matched here, before
		// the generic IOException handling below.
		switch (exception)
		{
			case OperationCanceledException:
				return "CANCELED";
			case PackageSizeMismatchException:
				return "PACKAGE_MISMATCH";
			case DownloadIncompleteException:
				return "NET_INCOMPLETE";
			case PathTooLongException:
				return "PATH_TOO_LONG";
			case UnauthorizedAccessException:
				return "ACCESS_DENIED";
			case DirectoryNotFoundException or FileNotFoundException:
				return "PATH_NOT_FOUND";
			case WebException webFailure:
				return ClassifyWeb(webFailure);
			case AuthenticationException:
				return "NET_TLS";
			case InvalidDataException:
				return "ARCHIVE_CORRUPT";
			// Only disposed objects whose name starts with System.Net count as interrupted; any
			// other disposal falls through.
			case ObjectDisposedException disposed when (disposed.ObjectName ?? "").StartsWith("System.Net", StringComparison.Ordinal):
				return "NET_INTERRUPTED";
		}

		// SharpCompress exceptions are recognised by their type name
		if ((exception.GetType().FullName ?? "").StartsWith("SharpCompress", StringComparison.Ordinal))
		{
			return "ARCHIVE_CORRUPT";
		}

		// Any IOException not matched above ends here; this branch never recurses into the inner
		// exception.
		if (exception is IOException)
		{
			switch (Win32Code(exception))
			{
				case ErrorDiskFull or ErrorHandleDiskFull:
					return "DISK_FULL";
				case ErrorSharingViolation or ErrorLockViolation:
					return "FILE_LOCKED";
				case ErrorAccessDenied:
					return "ACCESS_DENIED";
				case ErrorPathNotFound or ErrorFileNotFound:
					return "PATH_NOT_FOUND";
			}

			// With no recognised Win32 code, a socket failure underneath marks a broken transfer;
			// anything else is a plain IO_ERROR.
			return exception.InnerException is SocketException ? "NET_INTERRUPTED" : "IO_ERROR";
		}

		// Unwraps wrapper exceptions, keeping the same fallback, until a match is found or there
		// is no inner exception left.
		return exception.InnerException != null ? Classify(exception.InnerException, fallback) : fallback;
	}

	/// <summary>
	/// ProtocolError with an HTTP response carries the status code, so a 404 becomes
	/// "NET_HTTP_404". Unlisted statuses use their enum name, so RequestCanceled becomes
	/// "NET_REQUESTCANCELED".
	/// </summary>
	private static string ClassifyWeb(WebException exception)
	{
		switch (exception.Status)
		{
			case WebExceptionStatus.NameResolutionFailure:
				return "NET_DNS";
			case WebExceptionStatus.ProxyNameResolutionFailure:
				return "NET_PROXY";
			case WebExceptionStatus.TrustFailure or WebExceptionStatus.SecureChannelFailure:
				return "NET_TLS";
			case WebExceptionStatus.Timeout:
				return "NET_TIMEOUT";
			case WebExceptionStatus.ConnectFailure or WebExceptionStatus.ReceiveFailure
				or WebExceptionStatus.SendFailure or WebExceptionStatus.ConnectionClosed
				or WebExceptionStatus.KeepAliveFailure:
				return "NET_CONNECTION";
			case WebExceptionStatus.ProtocolError
				when exception.Response is HttpWebResponse http:
				return "NET_HTTP_" + (int)http.StatusCode;
			case WebExceptionStatus.ProtocolError:
				return "NET_HTTP";
			default:
				return "NET_" + exception.Status.ToString().ToUpperInvariant();
		}
	}

	/// <summary>
	/// One log line per failure: "NET_TLS: ... [hint]".
	/// </summary>
	public static string Describe(Exception exception, string path = null, string fallback = "UNKNOWN")
	{
		// Example: a timeout WebException gives "NET_TIMEOUT: <message> [server did not answer in
		// time]"; a null exception gives "UNKNOWN: no message".
		var tag = Classify(exception, fallback);
		var text = tag + ": " + (exception?.Message ?? "no message");

		var hint = Hint(tag);
		if (hint != null)
		{
			text += " [" + hint + "]";
		}

		// Only FILE_LOCKED gets the, more expensive, holder lookup
		if (tag == "FILE_LOCKED" && !string.IsNullOrEmpty(path))
		{
			var holders = FileLockInfo.GetLockingProcesses(path);
			if (holders.Count > 0)
			{
				text += " held by: " + string.Join(", ", holders);
			}
		}

		return text;
	}

	/// <summary>
	/// Returns null for tags with no advice, such as IO_ERROR, CANCELED or NET_HTTP_404, and
	/// Describe then adds no bracket.
	/// </summary>
	private static string Hint(string tag)
	{
		return tag switch
		{
			"NET_DNS" => "no DNS resolution - offline, DNS server or firewall",
			"NET_TLS" => "TLS handshake failed - old Windows without TLS 1.2 updates, or an antivirus/proxy intercepting HTTPS",
			"NET_TIMEOUT" => "server did not answer in time",
			"NET_PROXY" => "proxy could not be reached or rejected the request",
			"NET_CONNECTION" => "connection dropped - unstable link, firewall or antivirus",
			"NET_INCOMPLETE" => "transfer ended before the whole file arrived",
			"DISK_FULL" => "no free space on the target drive",
			"FILE_LOCKED" => "another process holds the file - game, launcher or antivirus",
			"ACCESS_DENIED" => "permissions or an antivirus blocking the write",
			"PATH_TOO_LONG" => "path over the Windows limit - game installed too deep",
			"ARCHIVE_CORRUPT" => "package damaged or incompletely downloaded",
			"PACKAGE_MISMATCH" => "the file on the server is not the one the catalog describes",
			_ => null
		};
	}

	private static int Win32Code(Exception exception)
	{
		try
		{
			// For HRESULTs built from Win32 errors, the low 16 bits are the Win32 code; 0x80070020
			// gives 32, a sharing violation. A failure returns 0, which matches no case and leads
			// to IO_ERROR.
			return Marshal.GetHRForException(exception) & 0xFFFF;
		}
		catch
		{
			return 0;
		}
	}
}

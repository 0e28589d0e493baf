using System;
using System.IO;

namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// Raised when a HTTP transfer that declared a known length ends before that many bytes arrived.
    /// The response stream reports a premature close as success - a read of 0 bytes -
    /// so without this check a dropped connection leaves a truncated file that the next install's
    /// cache check then trusts.
    /// Subclasses IOException so the download retry loop treats it as the ordinary transient error it is;
    /// when the budget runs out it propagates and ErrorClassifier.Classify names it NET_INCOMPLETE.
    /// </summary>
    public class DownloadIncompleteException : IOException
    {
        public DownloadIncompleteException(string message) : base(message) { }
    }

    /// <summary>
    /// The transfer has delivered no data for the whole stall window. Deriving from
    /// DownloadIncompleteException is deliberate: it is handled as a drop, and the classifier
    /// names it NET_INCOMPLETE like any other incomplete transfer.
    /// </summary>
    public class DownloadStalledException : DownloadIncompleteException
    {
        /// <summary>
        /// Classify tags this NET_INCOMPLETE through its base type. Received and Position are only
        /// carried here, and the classifier never reads them.
        /// </summary>
        public DownloadStalledException(string message, long received, long position) : base(message)
        {
            Received = received;
            Position = position;
        }

        public long Received { get; }
        public long Position { get; }
    }

    /// <summary>
    /// The bytes on disk are not the package the server describes.
    /// Carries its own tag through ErrorClassifier instead of being lumped in with generic I/O errors.
    /// </summary>
    public class PackageSizeMismatchException : IOException
    {
        /// <summary>
        /// Classify tests this type before its IOException branch, which is what keeps
        /// PACKAGE_MISMATCH from becoming a Win32-code tag.
        /// </summary>
        public PackageSizeMismatchException(string message) : base(message) { }
    }

    /// <summary>
    /// The same unchanged file came out differently twice - the machine, not the package, is at fault.
    /// ErrorClassifier names it UNSTABLE_PC.
    /// </summary>
    public class UnstableComputerException : Exception
    {
        /// <summary>
        /// Classify returns UNSTABLE_PC at this type, so the inner exception is kept for logs but
        /// is never classified itself.
        /// </summary>
        public UnstableComputerException(string message, Exception inner) : base(message, inner) { }
    }
}

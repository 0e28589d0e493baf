using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Calvomex.ModManager.Services
{
    /// <summary>A problem with the game library that stops a launch.</summary>
    internal sealed class GameLibraryException : InvalidOperationException
    {
        /// <summary>
        /// foreignLibrary marks a failure caused by a library that is not the game's own, so a
        /// caller can word the message differently.
        /// </summary>
        public GameLibraryException(string message, Exception inner = null, bool foreignLibrary = false)
            : base(message, inner)
        {
            ForeignLibrary = foreignLibrary;
        }

        /// <summary>Whether the library in question is not the game's own.</summary>
        public bool ForeignLibrary { get; }
    }

    /// <summary>A kept file Windows will not let the app read, replace or delete.</summary>
    internal sealed class KeptFileLockedException : IOException
    {
        /// <summary>
        /// The cause's type name is added to the message, not its text, e.g. "
        /// (UnauthorizedAccessException)".
        /// </summary>
        public KeptFileLockedException(string fullPath, Exception cause)
            : base("Windows will not let " + fullPath + " be read, replaced or deleted"
                   + (cause == null ? string.Empty : " (" + cause.GetType().Name + ")"), cause)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    /// <summary>
    /// Which copy of a game library is on disk, and whether it is the one Wargaming shipped.
    /// </summary>
    internal static class GameLibraryIdentity
    {
        /// <summary>
        /// The largest library this reads in full; a bigger file is not inspected, so a file
        /// someone pointed this at cannot turn "inspect" into "allocate a gigabyte".
        /// </summary>
        private const long MaxScanBytes = 64L * 1024 * 1024;

        /// <summary>What a library on disk turned out to be.</summary>
        internal enum LibraryKind
        {
            /// <summary>No file there at all.</summary>
            Missing,

            /// <summary>Signed by Wargaming.</summary>
            WargamingOriginal,

            /// <summary>LocalizationLoader: accepted as a proxy, but not the game's own library.</summary>
            LocalizationLoader,

            /// <summary>A library that names the app's own proxy but is no known loader.</summary>
            OtherProxy,

            /// <summary>Signed, but by someone other than Wargaming.</summary>
            OtherPublisher,

            /// <summary>Unsigned and nothing that ties it to a known loader.</summary>
            Unsigned,

            /// <summary>Signed, but the bytes no longer match the signature.</summary>
            Tampered,

            /// <summary>Present, but not a Windows library at all.</summary>
            NotAnImage,

            /// <summary>Present but could not be read.</summary>
            Unreadable,
        }

        internal sealed class LibraryInfo
        {
            public string Path { get; set; }
            public LibraryKind Kind { get; set; }
            /// <summary>
            /// Empty until the file is read; stays empty for Missing and Unreadable.
            /// </summary>
            public string Sha256 { get; set; } = string.Empty;
            public long Length { get; set; }
            public DateTime LastWriteUtc { get; set; }

            /// <summary>The Authenticode verdict, or what stopped it from being asked.</summary>
            public string Signature { get; set; } = string.Empty;

            /// <summary>The signing certificate's subject, for "Signed by".</summary>
            public string Signer { get; set; } = string.Empty;

            /// <summary>Whatever narrowed the verdict down, or why the file was not inspected.</summary>
            public string Detail { get; set; } = string.Empty;

            /// <summary>The exception behind an <see cref="LibraryKind.Unreadable"/> verdict.</summary>
            public Exception Error { get; set; }

            public bool Exists => Kind != LibraryKind.Missing;
            public bool IsOriginal => Kind == LibraryKind.WargamingOriginal;
            /// <summary>
            /// True only when the bytes were read and passed the image check, so only then do the
            /// signature fields mean anything.
            /// </summary>
            public bool IsImage => Kind != LibraryKind.Missing
                && Kind != LibraryKind.NotAnImage && Kind != LibraryKind.Unreadable;

            /// <summary>What this file is, in the words the launch messages use.</summary>
            public string KindText
            {
                get
                {
                    switch (Kind)
                    {
                        case LibraryKind.Missing:
                            return "missing";
                        case LibraryKind.WargamingOriginal:
                            return "the Wargaming original";
                        case LibraryKind.LocalizationLoader:
                            return "LocalizationLoader (a proxy, not the game's library)";
                        case LibraryKind.OtherProxy:
                            return $"an unknown proxy ({Detail})";
                        case LibraryKind.OtherPublisher:
                            return $"a library signed by {Signer}, not by Wargaming";
                        case LibraryKind.Unsigned:
                            return "an unsigned library of unknown origin";
                        case LibraryKind.Tampered:
                            return "a signed library whose bytes were changed after signing";
                        case LibraryKind.NotAnImage:
                            return "not a Windows library";
                        default:
                            // Covers Unreadable, the only kind not named above, and any kind added
                            // later without a case here.
                            return $"unreadable ({Detail})";
                    }
                }
            }

            /// <summary>
            /// One line worth putting in a support log: what the file is, how big it is, and the
            /// signature that says so.
            /// </summary>
            public string Describe()
            {
                // A missing file has no size, date or hash worth printing.
                if (Kind == LibraryKind.Missing)
                    return "missing";
                // An unreadable file has no hash; KindText already carries the error in Detail.
                if (Kind == LibraryKind.Unreadable)
                    return KindText;

                var text = new StringBuilder(KindText);
                text.Append(" - ").Append(Length).Append(" B, written ")
                    .Append(LastWriteUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(" UTC, sha256 ")
                    .Append(Sha256);
                if (IsImage)
                {
                    text.Append(", signature ").Append(Signature);
                    if (!string.IsNullOrEmpty(Signer))
                        text.Append(" by ").Append(Signer);
                }
                // OtherProxy already shows Detail through KindText, so it is not appended twice.
                if (!string.IsNullOrEmpty(Detail) && Kind != LibraryKind.OtherProxy)
                    text.Append(", ").Append(Detail);

                return text.ToString();
            }
        }

        // --- WinVerifyTrust -------------------------------------------------

        /// <summary>WinTrust's WINTRUST_DATA request block.</summary>
        private struct WinTrustData
        {
            /// <summary>
            /// Field order and widths follow WINTRUST_DATA exactly; StructureToPtr lays them out
            /// sequentially, and reordering them breaks the call.
            /// </summary>
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Mirrors WINTRUST_FILE_INFO; only FilePath is set, the other handles stay zero.
        /// </summary>
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public IntPtr FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0x00000000;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionIgnore = 0x00000000;

        /// <summary>
        /// No revocation check: a library must not come out as untrusted purely because its
        /// signer's revocation list could not be reached.
        /// </summary>
        private const uint WtdRevocationCheckNone = 0x00000010;

        /// <summary>Do not fetch anything; rely on what the machine already has cached.</summary>
        private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;

        /// <summary>
        /// Returns an HRESULT-style int: zero when the signature verifies, otherwise one of the
        /// TRUST_E codes below or another error.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(
            IntPtr window, [In] ref Guid action, IntPtr data);

        /// <summary>TRUST_E_NOSIGNATURE: the file is not signed.</summary>
        private const int TrustENoSignature = unchecked((int)0x800B0100);
        /// <summary>TRUST_E_SUBJECT_FORM_UNKNOWN.</summary>
        private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
        /// <summary>TRUST_E_PROVIDER_UNKNOWN.</summary>
        private const int TrustEProviderUnknown = unchecked((int)0x800B0001);

        /// <summary>The bytes no longer match the signature: signed by someone, and altered afterwards.</summary>
        private const int TrustEBadDigest = unchecked((int)0x80096010);
        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode policy for a signed file.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Strings that mark a library as a known localization loader. The signature is the
        /// judgement; these only say which loader it is.
        /// </summary>
        private static readonly string[] LoaderMarkers = { "LocalizationLoader", "GettextProxy", "gettext_x64r_orig.dll" };

        /// <summary>
        /// Whether this library is something someone put there instead of the file Wargaming
        /// shipped: an unknown proxy, another publisher's, unsigned or tampered.
        /// </summary>
        internal static bool IsForeign(LibraryInfo info) => info != null && info.Kind switch
        {
            LibraryKind.OtherProxy => true,
            LibraryKind.OtherPublisher => true,
            LibraryKind.Unsigned => true,
            LibraryKind.Tampered => true,
            _ => false,
        };

        /// <summary>
        /// Inspects the library at <paramref name="path"/>. <paramref name="keptName"/> is the proxy
        /// name the app itself uses, used only to tell a library that names it from one it
        /// otherwise could not name.
        /// </summary>
        internal static LibraryInfo Inspect(string path, string keptName = null)
        {
            // Starts as Missing, so an absent file returns this unchanged.
            var info = new LibraryInfo { Path = path, Kind = LibraryKind.Missing };
            // The prefixed path is used for every file access, while the reported Path stays as
            // given.
            var reachable = Reachable(path);

            byte[] bytes;
            try
            {
                var file = new FileInfo(reachable);
                if (!file.Exists)
                    return info;

                info.Length = file.Length;
                info.LastWriteUtc = file.LastWriteTimeUtc;

                // Checked before reading, so a file over 64 MiB is never loaded into memory.
                if (file.Length > MaxScanBytes)
                {
                    info.Kind = LibraryKind.NotAnImage;
                    info.Detail = "too large to be a library, not inspected";
                    return info;
                }

                bytes = File.ReadAllBytes(reachable);
            }
            catch (Exception e)
            {
                info.Kind = LibraryKind.Unreadable;
                info.Detail = $"{e.GetType().Name}: {e.Message}";
                info.Error = e;
                return info;
            }

            // Hex in upper case with the dashes removed, 64 characters for a SHA-256 digest.
            using (var sha = SHA256.Create())
                info.Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);

            if (!IsWindowsImage(bytes))
            {
                info.Kind = LibraryKind.NotAnImage;
                return info;
            }

            var markedAsLoader = false;
            // |= keeps scanning for every marker; any one of them is enough.
            foreach (var marker in LoaderMarkers)
                markedAsLoader |= Contains(bytes, marker);

            // Without a kept name this is always false, so OtherProxy cannot result.
            var carriesOurName = !string.IsNullOrEmpty(keptName) && Contains(bytes, keptName);

            // The subject from the certificate the file claims to be signed with, read without
            // building a chain - meaningful even when WinVerifyTrust then rejects the file.
            info.Signer = SignerOf(reachable) ?? string.Empty;
            // A substring match on the subject alone; it only counts once WinVerifyTrust has not
            // rejected the file outright.
            var wargamingSigned = info.Signer.IndexOf("Wargaming", StringComparison.OrdinalIgnoreCase) >= 0;

            int verdict;
            try
            {
                verdict = VerifySignature(reachable);
            }
            catch (Exception e)
            {
                info.Signature = $"not verified ({e.GetType().Name})";
                // Without a trust verdict the kind rests on the markers and the claimed signer
                // alone, in the same order of precedence as below.
                info.Kind = markedAsLoader ? LibraryKind.LocalizationLoader
                    : wargamingSigned      ? LibraryKind.WargamingOriginal
                    : carriesOurName       ? LibraryKind.OtherProxy
                    : string.IsNullOrEmpty(info.Signer) ? LibraryKind.Unsigned : LibraryKind.OtherPublisher;
                if (info.Kind == LibraryKind.OtherProxy)
                    info.Detail = $"names {keptName}";
                return info;
            }

            // No signature at all: a loader marker or the app's own proxy name narrows it down,
            // otherwise it is unsigned. Any signature over bytes that no longer match is Tampered.
            if (verdict == TrustENoSignature || verdict == TrustESubjectFormUnknown || verdict == TrustEProviderUnknown)
            {
                info.Signature = "none";
                // Any signer read earlier is dropped, since Windows found no signature to back it.
                info.Signer = string.Empty;
                info.Kind = markedAsLoader ? LibraryKind.LocalizationLoader
                    : carriesOurName       ? LibraryKind.OtherProxy
                    : LibraryKind.Unsigned;
                if (info.Kind == LibraryKind.OtherProxy)
                    info.Detail = $"names {keptName}";
            }
            else if (verdict == TrustEBadDigest)
            {
                info.Signature = "broken - the bytes do not match it (0x80096010)";
                info.Kind = LibraryKind.Tampered;
            }
            else if (verdict == 0)
            {
                info.Signature = "valid";
                info.Kind = wargamingSigned ? LibraryKind.WargamingOriginal : LibraryKind.OtherPublisher;
            }
            else
            {
                // Something else - most likely the publisher's own root missing from this machine's
                // trust store, which is not tampering and must not be reported as such.
                info.Signature = $"present, chain not verified on this machine (0x{verdict:X8})";
                // Valid or not chain-verified, the signer decides between original and other
                // publisher; a loader marker does not count here.
                info.Kind = wargamingSigned ? LibraryKind.WargamingOriginal : LibraryKind.OtherPublisher;
            }

            return info;
        }

        /// <summary>
        /// MZ followed by a valid NT header. Deliberately not a full PE parse: it only has to tell
        /// "this is a DLL" apart from a text file under the proxy's name, and a bad e_lfanew must
        /// read as "no" rather than throw.
        /// </summary>
        private static bool IsWindowsImage(byte[] bytes)
        {
            // 64 bytes is the DOS header size and covers the e_lfanew field at 0x3C; "MZ" must
            // open the file.
            if (bytes.Length < 64 || bytes[0] != (byte)'M' || bytes[1] != (byte)'Z')
                return false;

            var offset = BitConverter.ToInt32(bytes, 0x3C);
            // The offset must leave room for the four signature bytes, e.g. in a 100-byte file it
            // may be at most 96.
            if (offset <= 0 || offset > bytes.Length - 4)
                return false;

            // Requires "PE" followed by two zero bytes at the offset e_lfanew gives.
            return bytes[offset] == (byte)'P' && bytes[offset + 1] == (byte)'E'
                && bytes[offset + 2] == 0 && bytes[offset + 3] == 0;
        }

        private static bool Contains(byte[] haystack, string text)
        {
            // ASCII only: a marker with non-ASCII characters would turn into '?' bytes and match
            // something else.
            var needle = Encoding.ASCII.GetBytes(text);
            if (needle.Length == 0 || haystack.Length < needle.Length)
                return false;

            // A plain byte scan, at worst haystack length times needle length, which MaxScanBytes
            // bounds.
            for (var i = 0; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                for (; j < needle.Length && haystack[i + j] == needle[j]; j++) { }
                if (j == needle.Length)
                    return true;
            }

            return false;
        }

        private static string SignerOf(string path)
        {
            try
            {
                // Reads the certificate the file carries without validating it; the subject's
                // simple name is the result.
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                    return certificate.GetNameInfo(X509NameType.SimpleName, false);
            }
            catch (Exception)
            {
                return null;   // most commonly: not signed at all, which is an answer, not a failure
            }
        }

        /// <summary>
        /// A path of 240 characters or more gets the long-path prefix, so a library under a deep
        /// folder can still be read and verified.
        /// </summary>
        private static string Reachable(string path)
        {
            // Null, short and already prefixed paths are returned as they are, so the prefix is
            // never added twice.
            if (path == null || path.Length < 240 || path.StartsWith(@"\\?\", StringComparison.Ordinal))
                return path;
            return @"\\?\" + path;
        }

        private static int VerifySignature(string path)
        {
            // Unmanaged memory holds the path because the structure below keeps only a pointer to
            // it.
            var pathPointer = Marshal.StringToHGlobalUni(path);
            var fileInfoPointer = IntPtr.Zero;
            var dataPointer = IntPtr.Zero;
            // Every buffer is freed in finally, whatever WinVerifyTrust returns or throws.
            try
            {
                var fileInfo = new WinTrustFileInfo
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                    FilePath = pathPointer,
                };
                fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

                var data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = WtdUiNone,
                    RevocationChecks = WtdRevokeNone,
                    UnionChoice = WtdChoiceFile,
                    FileInfo = fileInfoPointer,
                    StateAction = WtdStateActionIgnore,
                    ProvFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval,
                };
                dataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                Marshal.StructureToPtr(data, dataPointer, false);

                var action = GenericVerifyV2;

                // An invalid HWND: Authenticode runs with no UI at all.
                return WinVerifyTrust(new IntPtr(-1), ref action, dataPointer);
            }
            finally
            {
                if (dataPointer != IntPtr.Zero)
                    Marshal.FreeHGlobal(dataPointer);
                if (fileInfoPointer != IntPtr.Zero)
                    Marshal.FreeHGlobal(fileInfoPointer);
                Marshal.FreeHGlobal(pathPointer);
            }
        }
    }
}

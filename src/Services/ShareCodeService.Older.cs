using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Turns a mod selection into one short code so it can be handed to someone over a chat
    /// or a post. Only a four-byte hash prefix of each mod id travels, never the ids
    /// themselves. The decoder resolves those digests against the ids this build already
    /// knows; a mod it does not know is skipped with a note and the rest still apply.
    /// </summary>
    /// <remarks>
    /// Payload (v2): 1 byte name length, then the UTF-8 name, then concatenated 4-byte
    /// digests, all in one raw DEFLATE stream behind the <c>ASL-WOT2-</c> prefix. v1
    /// (<c>ASL-WOT1-</c>, no name) stays readable.
    /// </remarks>
    public static class ShareCodeService
    {
        /// <summary>
        /// Every mod takes this many bytes in the payload. DecodeDigests rejects any digest block
        /// whose length is not a multiple of it.
        /// </summary>
        private const int DigestBytes = 4;

        /// <summary>
        /// Both prefixes come out as upper case. Decode matches them case-insensitively, so a code
        /// pasted in lower case still reads.
        /// </summary>
        private static string PrefixV1 => "ASL-" + "WoT".ToUpperInvariant() + "1-";
        private static string PrefixV2 => "ASL-" + "WoT".ToUpperInvariant() + "2-";

        /// <summary>
        /// Keeps only what is safe to show back on the receiving side: no path characters, no
        /// control characters, 40 characters at most and 200 UTF-8 bytes at most.
        /// </summary>
        private static string CleanName(string name)
        {
            string cleaned = (name ?? string.Empty).Trim();
            if (cleaned.Length == 0)
            {
                return string.Empty;
            }

            // Path characters are dropped here and everything below a space is dropped by the
            // check below, which removes tabs, newlines and other control characters.
            var invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
            var builder = new StringBuilder(cleaned.Length);
            foreach (char character in cleaned)
            {
                if (!invalid.Contains(character) && character >= ' ')
                {
                    builder.Append(character);
                }
            }

            // Trimmed again after filtering, because removed characters can leave spaces or dots
            // at either end. Dots are only stripped at the ends.
            cleaned = builder.ToString().Trim().Trim('.').Trim();
            if (cleaned.Length > 40)
            {
                // The cut can leave a space at the end, hence the second trim.
                cleaned = cleaned.Substring(0, 40).Trim();
            }

            // A name under 256 bytes has a length that fits the single length byte of the v2
            // payload.
            while (cleaned.Length > 0 && Encoding.UTF8.GetByteCount(cleaned) > 200)
            {
                cleaned = cleaned.Substring(0, cleaned.Length - 1);
            }

            return cleaned;
        }

        internal static uint DigestOf(string modId)
        {
            using (MD5 md5 = MD5.Create())
            {
                // MD5 is a short identifier here, not a security boundary.
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(modId ?? string.Empty));
                // The first four hash bytes read big-endian. For example, hash bytes 12 34 56 78
                // (hex) give 0x12345678.
                return ((uint)hash[0] << 24) | ((uint)hash[1] << 16) | ((uint)hash[2] << 8) | hash[3];
            }
        }

        /// <summary>
        /// Encodes the selection; returns null when there is no non-empty mod id.
        /// A short name travels in the same code (<c>ASL-WOT2-</c>); with no name the code
        /// stays in the original v1 form.
        /// </summary>
        public static string Encode(IEnumerable<string> modIds, string name = null)
        {
            // A null collection and null or empty ids are ignored. If nothing is left, no code is
            // produced.
            var ids = (modIds ?? Enumerable.Empty<string>()).Where(id => !string.IsNullOrEmpty(id)).ToList();
            if (ids.Count == 0)
            {
                return null;
            }

            // Deduplicate and sort the digests.
            var digests = ids.Select(DigestOf).Distinct().OrderBy(value => value).ToList();
            // For example, three distinct mods give 12 bytes.
            var digestBytes = new byte[digests.Count * DigestBytes];
            for (int i = 0; i < digests.Count; i++)
            {
                uint digest = digests[i];
                // Written big-endian, the order DecodeDigests reads back.
                digestBytes[i * 4] = (byte)(digest >> 24);
                digestBytes[i * 4 + 1] = (byte)(digest >> 16);
                digestBytes[i * 4 + 2] = (byte)(digest >> 8);
                digestBytes[i * 4 + 3] = (byte)digest;
            }

            string cleanName = CleanName(name);
            // A missing name, or one that cleans down to nothing, keeps the v1 form, which has no
            // length byte.
            if (cleanName.Length == 0)
            {
                return PrefixV1 + Pack(digestBytes);
            }

            byte[] nameBytes = Encoding.UTF8.GetBytes(cleanName);
            var payload = new byte[1 + nameBytes.Length + digestBytes.Length];
            // CleanName caps the name at 200 bytes, so its length fits in this one byte.
            payload[0] = (byte)nameBytes.Length;
            Buffer.BlockCopy(nameBytes, 0, payload, 1, nameBytes.Length);
            Buffer.BlockCopy(digestBytes, 0, payload, 1 + nameBytes.Length, digestBytes.Length);
            return PrefixV2 + Pack(payload);
        }

        /// <summary>
        /// Decodes a share code back into the ids this build knows. Codes this build does
        /// not recognise come back as null.
        /// </summary>
        /// <remarks>The name, when there is one, is discarded. Use the other overload to keep it.</remarks>
        public static List<string> Decode(string code, IEnumerable<string> knownIds = null)
        {
            string ignored;
            return Decode(code, knownIds, out ignored);
        }

        /// <summary>
        /// Decodes a share code back into the ids this build knows and hands over the profile
        /// name the code carries, if any. Codes this build does not recognise come back as null.
        /// </summary>
        public static List<string> Decode(string code, IEnumerable<string> knownIds, out string name)
        {
            name = null;
            try
            {
                code = (code ?? string.Empty).Trim();
                if (code.StartsWith(PrefixV1, StringComparison.OrdinalIgnoreCase))
                {
                    // A v1 payload is digests only, with no length byte in front.
                    return DecodeDigests(Inflate(Unpack(code.Substring(PrefixV1.Length))), knownIds);
                }

                if (!code.StartsWith(PrefixV2, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                byte[] payload = Inflate(Unpack(code.Substring(PrefixV2.Length)));
                if (payload.Length < 1)
                {
                    return null;
                }

                // The length byte is 0 to 255. A length that runs past the payload means the code
                // is truncated or malformed, so the code is refused.
                int nameLength = payload[0];
                if (payload.Length < 1 + nameLength)
                {
                    return null;
                }

                // The name is cleaned again on receipt, because the code comes from outside. A
                // name that cleans to nothing leaves the out value null.
                string cleaned = CleanName(Encoding.UTF8.GetString(payload, 1, nameLength));
                if (cleaned.Length > 0)
                {
                    name = cleaned;
                }

                // The rest must be whole digests. If the name used up the whole payload,
                // DecodeDigests returns null.
                var digestRest = new byte[payload.Length - 1 - nameLength];
                Buffer.BlockCopy(payload, 1 + nameLength, digestRest, 0, digestRest.Length);
                return DecodeDigests(digestRest, knownIds);
            }
            catch (Exception exc)
            {
                // Bad Base64 and corrupt DEFLATE data both end here. Callers get null, never an
                // exception.
                Logger.Info("Share code rejected: " + exc.Message);
                return null;
            }
        }

        private static List<string> DecodeDigests(byte[] bytes, IEnumerable<string> knownIds)
        {
            // An empty or partial digest block rejects the whole code, not just the last entry.
            if (bytes.Length == 0 || bytes.Length % DigestBytes != 0)
            {
                return null;
            }

            var knownByDigest = new Dictionary<uint, string>();
            foreach (string id in (knownIds ?? Enumerable.Empty<string>()).Where(i => !string.IsNullOrEmpty(i)))
            {
                uint digest = DigestOf(id);
                // When two known ids share a digest, the first one wins. Ids that differ only in
                // case are not reported as a collision.
                if (knownByDigest.TryGetValue(digest, out string existing))
                {
                    if (!string.Equals(existing, id, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Warn("Share code digest collision: " + existing + " and " + id);
                    }
                }
                else
                {
                    knownByDigest[digest] = id;
                }
            }

            var ids = new List<string>();
            int skipped = 0;
            for (int offset = 0; offset < bytes.Length; offset += DigestBytes)
            {
                uint digest = ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16)
                            | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
                if (knownByDigest.TryGetValue(digest, out string modId))
                {
                    ids.Add(modId);
                }
                else
                {
                    // Unknown mods are counted and skipped, so one missing mod does not void the
                    // code.
                    skipped++;
                }
            }

            if (skipped > 0)
            {
                Logger.Info("Share code: " + skipped + " entry(s) not in this catalog - skipped");
            }

            // Null when no entry matched, the same result as an unreadable code.
            return ids.Count > 0 ? ids : null;
        }

        private static string Pack(byte[] payload)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream alive after the compressor is disposed.
                // Disposing it first flushes the final DEFLATE block before ToArray.
                using (var compressor = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    compressor.Write(payload, 0, payload.Length);
                }

                // URL-safe Base64 with no padding: '-' and '_' replace '+' and '/', so the code
                // stays one word in chats and links.
                return Convert.ToBase64String(output.ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            }
        }

        private static byte[] Unpack(string body)
        {
            string standard = body.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length: a remainder of 2 adds "==" and 3 adds "=". A
            // remainder of 1 never comes from valid Base64; FromBase64String then throws and
            // Decode returns null.
            switch (standard.Length % 4)
            {
                case 2: standard += "=="; break;
                case 3: standard += "="; break;
            }

            return Convert.FromBase64String(standard);
        }

        private static byte[] Inflate(byte[] compressed)
        {
            using (var input = new MemoryStream(compressed))
            using (var decompressor = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                decompressor.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}

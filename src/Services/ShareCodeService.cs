using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Calvomex.ModManager.Services
{
    // Shared mod-list codes.
    //
    // A code is the enabled list as 4-byte digests of the mod ids, deflated and
    // base64url-dressed behind a game-specific prefix plus an optional name.
    // A digest that matches no installed mod is skipped on import.
    //
    //   V1  "ASL-<game>1-" + body          (unnamed, kept for codes in the wild)
    //   V2  "ASL-<game>2-" + body          (body = inflated [nameLen][name][digests])
    //
    // The payload carries no version of its own - the prefix is the version,
    // so a code with a prefix this build does not know is refused.
    public static class ShareCodeService
    {
        /// <summary>
        /// Every digest is exactly this many bytes in a block, and DecodeDigests refuses any length
        /// that is not a multiple of it; changing it breaks all existing codes.
        /// </summary>
        private const int DigestBytes = 4;

        // "ASL-WoT1-" - World of Tanks, unnamed.
        private static string PrefixV1 => "ASL-" + "WoT".ToUpperInvariant() + "1-";

        // "ASL-WoT2-" - the same code with a name inside, see Encode.
        private static string PrefixV2 => "ASL-" + "WoT".ToUpperInvariant() + "2-";

        // Upper bound on the UTF-8 size of a name; it has to fit the one-byte length field.
        private const int MaxNameBytes = 200;

        // Trimmed, stripped of control characters and characters invalid in file
        // names, trimmed of dots, capped at forty characters, trimmed again, then
        // shortened one char at a time until the UTF-8 cost fits MaxNameBytes.
        private static string CleanName(string name)
        {
            string value = (name ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return string.Empty;
            }

            var invalidFileChars = new HashSet<char>(Path.GetInvalidFileNameChars());
            var filtered = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Characters below U+0020, such as tab and newline, are dropped.
                if (!invalidFileChars.Contains(c) && c >= ' ')
                {
                    filtered.Append(c);
                }
            }
            // The trims run in this order so that " .name. " becomes "name".
            string cleaned = filtered.ToString().Trim().Trim('.').Trim();
            if (cleaned.Length > 40)
            {
                cleaned = cleaned.Substring(0, 40).Trim();
            }
            // This keeps the byte count within the one-byte length field that Encode writes.
            while (cleaned.Length > 0 && Encoding.UTF8.GetByteCount(cleaned) > MaxNameBytes)
            {
                cleaned = cleaned.Substring(0, cleaned.Length - 1);
            }
            return cleaned;
        }

        // First four bytes of the MD5 of the id, packed big-endian.
        internal static uint DigestOf(string modId)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(modId ?? string.Empty));
                // The hash is packed big-endian, e.g. hash bytes 12 34 56 78 give 0x12345678;
                // Encode and DecodeDigests use the same byte order.
                return ((uint)hash[0] << 24) | ((uint)hash[1] << 16) | ((uint)hash[2] << 8) | hash[3];
            }
        }

        public static string Encode(IEnumerable<string> modIds, string name = null)
        {
            // Null and empty ids are ignored; with none left there is no code and the result is
            // null.
            List<string> ids = (modIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id)).ToList();
            if (ids.Count == 0)
            {
                return null;
            }

            // Duplicates dropped; sorted so the same set always gives the same block.
            List<uint> digests = ids.Select(DigestOf).Distinct().OrderBy(value => value).ToList();
            // For example, three distinct mods give a 12-byte block.
            byte[] block = new byte[digests.Count * DigestBytes];
            for (int i = 0; i < digests.Count; i++)
            {
                uint value = digests[i];
                block[i * DigestBytes] = (byte)(value >> 24);
                block[i * DigestBytes + 1] = (byte)(value >> 16);
                block[i * DigestBytes + 2] = (byte)(value >> 8);
                block[i * DigestBytes + 3] = (byte)value;
            }

            string cleaned = CleanName(name);
            if (cleaned.Length == 0)
            {
                return PrefixV1 + Pack(block); // unchanged unnamed format, kept for old codes in the wild.
            }

            byte[] nameBytes = Encoding.UTF8.GetBytes(cleaned);
            byte[] payload = new byte[1 + nameBytes.Length + block.Length];
            payload[0] = (byte)nameBytes.Length; // <= MaxNameBytes (200), always fits one byte.
            Buffer.BlockCopy(nameBytes, 0, payload, 1, nameBytes.Length);
            Buffer.BlockCopy(block, 0, payload, 1 + nameBytes.Length, block.Length);
            return PrefixV2 + Pack(payload);
        }

        // The known ids whose digests the code carries. Digests with no known id
        // are counted in unknown. Returns null when the code is not ours, cannot
        // be read, or matches nothing.
        public static List<string> Decode(string code, IEnumerable<string> knownIds = null)
        {
            string name;
            return Decode(code, knownIds, out name);
        }

        public static List<string> Decode(string code, IEnumerable<string> knownIds, out string name)
        {
            int unknown;
            return Decode(code, knownIds, out name, out unknown);
        }

        public static List<string> Decode(string code, IEnumerable<string> knownIds, out string name, out int unknown)
        {
            name = null;
            unknown = 0;
            try
            {
                string trimmed = (code ?? string.Empty).Trim();
                // Prefixes match without regard to case, so a code lower-cased along the way still
                // reads.
                if (trimmed.StartsWith(PrefixV1, StringComparison.OrdinalIgnoreCase))
                {
                    // A V1 body is the digest block alone, with no name length byte.
                    return DecodeDigests(Inflate(Unpack(trimmed.Substring(PrefixV1.Length))), knownIds, out unknown);
                }
                if (!trimmed.StartsWith(PrefixV2, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // V2 payload: [1-byte name length][UTF-8 name][digest block].
                byte[] payload = Inflate(Unpack(trimmed.Substring(PrefixV2.Length)));
                if (payload.Length < 1)
                {
                    return null;
                }
                int nameLen = payload[0];
                // A length byte that points past the end of the payload means a cut or altered
                // code.
                if (payload.Length < 1 + nameLen)
                {
                    return null; // structurally malformed.
                }
                // The imported name goes through the same cleaning as on Encode; a name that
                // cleans to empty leaves name null.
                string cleanedName = CleanName(Encoding.UTF8.GetString(payload, 1, nameLen));
                if (cleanedName.Length > 0)
                {
                    name = cleanedName;
                }
                // A name followed by no digests leaves an empty block, which DecodeDigests turns
                // into null.
                byte[] digests = new byte[payload.Length - 1 - nameLen];
                Buffer.BlockCopy(payload, 1 + nameLen, digests, 0, digests.Length);
                return DecodeDigests(digests, knownIds, out unknown);
            }
            catch (Exception ex)
            {
                // Bad base64, bad deflate data and the like all come back as null instead of
                // throwing.
                Logger.Info("Share code rejected: " + ex.Message);
                return null;
            }
        }

        private static List<string> DecodeDigests(byte[] bytes, IEnumerable<string> knownIds, out int unknown)
        {
            unknown = 0;
            if (bytes.Length == 0 || bytes.Length % DigestBytes != 0)
            {
                return null;
            }

            var catalog = new Dictionary<uint, string>();
            foreach (string id in (knownIds ?? Enumerable.Empty<string>()).Where(i => !string.IsNullOrEmpty(i)))
            {
                uint digest = DigestOf(id);
                string previous;
                if (catalog.TryGetValue(digest, out previous))
                {
                    // Two ids sharing one digest: the first one wins.
                    if (!string.Equals(previous, id, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Warn("Share code digest collision: " + previous + " and " + id);
                    }
                    continue;
                }
                catalog[digest] = id;
            }

            var ids = new List<string>();
            for (int i = 0; i < bytes.Length; i += DigestBytes)
            {
                uint digest = ((uint)bytes[i] << 24) | ((uint)bytes[i + 1] << 16) | ((uint)bytes[i + 2] << 8) | bytes[i + 3];
                string id;
                if (catalog.TryGetValue(digest, out id))
                {
                    // The order follows the digests in the code, which Encode writes sorted, not
                    // the catalog.
                    ids.Add(id);
                }
                else
                {
                    unknown++;
                }
            }

            if (unknown > 0)
            {
                Logger.Info("Share code: " + unknown + " entry(s) not in this catalog - skipped");
            }
            // No match gives null, as an unreadable code does; the unknown count tells the two
            // apart.
            return ids.Count > 0 ? ids : null;
        }

        // Raw deflate, base64url without padding.
        private static string Pack(byte[] payload)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen keeps output readable, and disposing the deflate stream flushes the
                // last block before ToArray.
                using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    deflate.Write(payload, 0, payload.Length);
                }
                // For example, 10 compressed bytes give "xxxxxxxxxxxxxx==" in base64, which leaves
                // 14 characters once the padding is dropped.
                return Convert.ToBase64String(output.ToArray())
                    .Replace('+', '-').Replace('/', '_').TrimEnd('=');
            }
        }

        private static byte[] Unpack(string body)
        {
            string base64 = body.Replace('-', '+').Replace('_', '/');
            // A remainder of 1 cannot come from Pack and is left for FromBase64String to reject.
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            return Convert.FromBase64String(base64);
        }

        private static byte[] Inflate(byte[] compressed)
        {
            using (var input = new MemoryStream(compressed))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}

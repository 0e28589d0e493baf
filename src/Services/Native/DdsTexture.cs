using System;
using System.IO;

namespace Calvomex.ModManager.Services.Native
{
    /// <summary>
    /// Decodes DDS textures down to plain 32-bit BGRA, in managed code.
    ///
    /// The layout is the published one: a "DDS " magic, a 124-byte header, then, 128 bytes in, the
    /// surface data. DXT1, DXT3, DXT5 and uncompressed 32-bit surfaces are read; anything else is
    /// refused.
    /// </summary>
    internal static class DdsTexture
    {
        // "DDS " read as a little-endian word, which is the form the file stores it in.
        private const uint Magic = 0x20534444;
        private const int HeaderBytes = 124;
        /// <summary>
        /// The pixel data starts at byte 128.
        /// </summary>
        private const int PixelDataStart = 4 + HeaderBytes;

        // FourCC codes and DDPF_* pixel-format flag bits, from the DDS header reference.
        private const uint FourCcDxt1 = 0x31545844;
        private const uint FourCcDxt3 = 0x33545844;
        private const uint FourCcDxt5 = 0x35545844;
        private const uint FourCcDx10 = 0x30315844;
        private const uint PixelFlagFourCc = 0x00000004;
        private const uint PixelFlagRgb = 0x00000040;

        public static bool LooksLikeDds(byte[] raw)
        {
            // Input shorter than four bytes is reported as not DDS rather than as an error.
            return raw != null && raw.Length >= 4 && BitConverter.ToUInt32(raw, 0) == Magic;
        }

        /// <returns>Top-down 32-bit BGRA rows, the layout a <see cref="System.Windows.Media.Imaging.BitmapSource"/> pixel buffer is handed in.</returns>
        public static byte[] Decode(byte[] raw, out int width, out int height)
        {
            if (!LooksLikeDds(raw))
                throw new InvalidDataException("not a DDS file");
            // The whole header has to be present before any field in it is read. The highest field
            // read sits at offset 100.
            if (raw.Length < PixelDataStart)
                throw new InvalidDataException("DDS is truncated: header does not fit");

            uint headerSize = BitConverter.ToUInt32(raw, 4);
            if (headerSize != HeaderBytes)
                throw new InvalidDataException("unexpected DDS header size " + headerSize);

            // A value above int.MaxValue wraps negative in the cast and is rejected below.
            height = (int)BitConverter.ToUInt32(raw, 12);
            width = (int)BitConverter.ToUInt32(raw, 16);
            if (width <= 0 || height <= 0)
                throw new InvalidDataException("DDS declares " + width + "x" + height);

            uint pixelFlags = BitConverter.ToUInt32(raw, 80);
            uint fourCc = BitConverter.ToUInt32(raw, 84);
            int rgbBitCount = (int)BitConverter.ToUInt32(raw, 88);

            // The declared size has to be backed by the pixel data present and has to fit one
            // buffer before anything is allocated for it.
            long blocks = (((long)width + 3) / 4) * (((long)height + 3) / 4);
            bool compressed = (pixelFlags & PixelFlagFourCc) != 0;
            // Formats outside these three branches get no size check here; they are refused
            // further down.
            if (compressed && fourCc == FourCcDxt1)
                Require(raw, PixelDataStart, blocks * 8, "DXT1");
            else if (compressed && (fourCc == FourCcDxt3 || fourCc == FourCcDxt5))
                Require(raw, PixelDataStart, blocks * 16, "DXT3/DXT5");
            else if (!compressed && (pixelFlags & PixelFlagRgb) != 0 && rgbBitCount == 32)
                Require(raw, PixelDataStart, (long)width * height * 4, "uncompressed 32-bit");

            // 32768x16384 needs 2^31 bytes, one more than int.MaxValue, so it is refused.
            long pixelBytes = (long)width * height * 4;
            if (pixelBytes > int.MaxValue)
                throw new InvalidDataException("DDS declares " + width + "x" + height + ", too large to decode");

            var pixels = new byte[pixelBytes];

            if ((pixelFlags & PixelFlagFourCc) != 0)
            {
                switch (fourCc)
                {
                    case FourCcDxt1:
                        DecodeDxt1(raw, PixelDataStart, width, height, pixels);
                        break;
                    case FourCcDxt3:
                    case FourCcDxt5:
                        DecodeDxtWithAlpha(raw, PixelDataStart, width, height, pixels, fourCc == FourCcDxt5);
                        break;
                    case FourCcDx10:
                        throw new InvalidDataException("DDS uses the DX10 header, which this decoder does not read");
                    default:
                        throw new InvalidDataException("unsupported DDS compression " + FourCcName(fourCc));
                }
            }
            else if ((pixelFlags & PixelFlagRgb) != 0 && rgbBitCount == 32)
            {
                DecodeUncompressed32(raw, PixelDataStart, width, height, pixels);
            }
            else
            {
                throw new InvalidDataException("unsupported DDS pixel format (flags=0x" + pixelFlags.ToString("x") +
                    ", bits=" + rgbBitCount + ")");
            }
            return pixels;
        }

        /// <summary>
        /// DXT1: one 64-bit block per 4x4 pixels holding two RGB565 reference colours, two more
        /// derived from them, and 16 two-bit pixel selectors.
        ///
        /// When the first reference colour is not the larger one the block is in 1-bit-alpha mode
        /// and the fourth colour is transparent black instead of an interpolation.
        /// </summary>
        private static void DecodeDxt1(byte[] raw, int start, int width, int height, byte[] pixels)
        {
            // Four BGRA entries, indexed by slot*4.
            var colors = new byte[4 * 4];
            int blocksWide = (width + 3) / 4;
            int blocksHigh = (height + 3) / 4;
            Require(raw, start, blocksWide * blocksHigh * 8, "DXT1");

            for (int by = 0; by < blocksHigh; by++)
            {
                for (int bx = 0; bx < blocksWide; bx++)
                {
                    int block = start + (by * blocksWide + bx) * 8;
                    bool transparent = BuildColors(raw, block, colors);
                    // The selectors take two bits per pixel, pixel 0 in the lowest bits, row by
                    // row within the block.
                    uint selectors = BitConverter.ToUInt32(raw, block + 4);

                    for (int i = 0; i < 16; i++)
                    {
                        int slot = (int)(selectors >> (i * 2) & 3);
                        // Only in 1-bit-alpha mode is slot 3 transparent; every other pixel is
                        // opaque.
                        bool clear = transparent && slot == 3;
                        Place(pixels, width, height, bx, by, i, colors, slot, clear ? (byte)0 : (byte)255);
                    }
                }
            }
        }

        /// <summary>
        /// DXT3/DXT5: an explicit or interpolated alpha block and a DXT1 colour block per 4x4 pixels.
        ///
        /// DXT5's alpha holds two reference alphas and 16 three-bit selectors packed in six bytes.
        /// The selectors are gathered a byte at a time into one little-endian word.
        /// </summary>
        private static void DecodeDxtWithAlpha(byte[] raw, int start, int width, int height, byte[] pixels, bool interpolatedAlpha)
        {
            var colors = new byte[4 * 4];
            var alpha = new byte[8];
            int blocksWide = (width + 3) / 4;
            int blocksHigh = (height + 3) / 4;
            Require(raw, start, blocksWide * blocksHigh * 16, "DXT3/DXT5");

            for (int by = 0; by < blocksHigh; by++)
            {
                for (int bx = 0; bx < blocksWide; bx++)
                {
                    // Each 16-byte block holds the alpha data in bytes 0..7 and a DXT1-style
                    // colour block in bytes 8..15.
                    int block = start + (by * blocksWide + bx) * 16;

                    ulong alphaBits = 0;
                    if (interpolatedAlpha)
                    {
                        BuildAlpha(raw[block], raw[block + 1], alpha);
                        // 16 three-bit selectors fill exactly the 48 bits of these six bytes;
                        // pixel i sits at bit i*3.
                        for (int i = 0; i < 6; i++)
                            alphaBits |= (ulong)raw[block + 2 + i] << (i * 8);
                    }

                    // Alpha comes from the alpha block, so the colour block here is always in
                    // four-colour mode, whatever the order of the reference colours.
                    BuildColors(raw, block + 8, colors, true);
                    uint selectors = BitConverter.ToUInt32(raw, block + 12);

                    for (int i = 0; i < 16; i++)
                    {
                        byte a;
                        if (interpolatedAlpha)
                        {
                            a = alpha[(int)(alphaBits >> (i * 3) & 7)];
                        }
                        else
                        {
                            // Explicit: four bits per pixel, low nibble first, scaled to 0..255.
                            byte pair = raw[block + i / 2];
                            // Multiplying by 17 maps 0..15 onto 0..255: 15 gives 255, 8 gives 136.
                            // Pixels 0 and 1 share byte 0.
                            a = (byte)(((i & 1) == 0 ? pair & 0xf : pair >> 4) * 17);
                        }

                        int slot = (int)(selectors >> (i * 2) & 3);
                        Place(pixels, width, height, bx, by, i, colors, slot, a);
                    }
                }
            }
        }

        /// <summary>
        /// Uncompressed 32-bit pixels. When the red mask selects the lowest byte and the blue mask the
        /// third, the file holds red first and red and blue are swapped; otherwise the bytes are
        /// already in BGRA order and copied as they are.
        /// </summary>
        private static void DecodeUncompressed32(byte[] raw, int start, int width, int height, byte[] pixels)
        {
            // Rows are read as tightly packed, width*4 bytes each, from byte 128 on.
            Require(raw, start, width * height * 4, "uncompressed 32-bit");
            uint redMask = BitConverter.ToUInt32(raw, 92);     // ddpfPixelFormat.dwRBitMask
            uint blueMask = BitConverter.ToUInt32(raw, 100);   // ddpfPixelFormat.dwBBitMask
            // Any other pair of masks is copied unchanged.
            bool redFirst = redMask == 0x000000ff && blueMask == 0x00ff0000;

            for (int i = 0; i < width * height; i++)
            {
                int at = start + i * 4;
                int into = i * 4;
                if (redFirst)
                {
                    pixels[into + 0] = raw[at + 2];
                    pixels[into + 1] = raw[at + 1];
                    pixels[into + 2] = raw[at + 0];
                }
                else
                {
                    pixels[into + 0] = raw[at + 0];
                    pixels[into + 1] = raw[at + 1];
                    pixels[into + 2] = raw[at + 2];
                }
                pixels[into + 3] = raw[at + 3];
            }
        }

        /// <summary>
        /// Fills <paramref name="colors"/> bytes 0..3 and 4..7 with the two reference colours (BGRA)
        /// and 8..15 with the derived pair: the 2:1 mixes when the first reference colour is the
        /// larger one or <paramref name="fourColours"/> is set, otherwise the midpoint and black.
        /// Returns true in the latter, 1-bit-alpha case.
        /// </summary>
        private static bool BuildColors(byte[] raw, int offset, byte[] colors, bool fourColours = false)
        {
            ushort first = BitConverter.ToUInt16(raw, offset);
            ushort second = BitConverter.ToUInt16(raw, offset + 2);
            Rgb565(first, colors, 0);
            Rgb565(second, colors, 4);

            // The colours are compared as raw 16-bit values, not by brightness.
            if (first > second || fourColours)
            {
                for (int channel = 0; channel < 3; channel++)
                {
                    // Adding 1 before dividing rounds to nearest: 255 and 0 give 170 and 85. The
                    // alpha bytes 11 and 15 are never read, because Place takes alpha separately.
                    colors[8 + channel] = (byte)((2 * colors[channel] + colors[4 + channel] + 1) / 3);
                    colors[12 + channel] = (byte)((colors[channel] + 2 * colors[4 + channel] + 1) / 3);
                }
                return false;
            }

            for (int channel = 0; channel < 3; channel++)
            {
                // The midpoint truncates: 255 and 0 give 127.
                colors[8 + channel] = (byte)((colors[channel] + colors[4 + channel]) / 2);
                colors[12 + channel] = 0;
            }
            return true;
        }

        /// <summary>
        /// The eight alphas of a DXT5 alpha block. With the first reference the larger of the two,
        /// six values blend linearly between them; otherwise four blend and the ends are 0 and 255.
        /// </summary>
        private static void BuildAlpha(byte first, byte second, byte[] alpha)
        {
            alpha[0] = first;
            alpha[1] = second;
            if (first > second)
            {
                for (int i = 1; i < 7; i++)
                    alpha[i + 1] = (byte)(((7 - i) * first + i * second) / 7);
            }
            else
            {
                for (int i = 1; i < 5; i++)
                    alpha[i + 1] = (byte)(((5 - i) * first + i * second) / 5);
                alpha[6] = 0;
                alpha[7] = 255;
            }
        }

        /// <summary>RGB565 expanded to 8-bit BGRA, the low bits of each channel filled from its high bits.</summary>
        private static void Rgb565(ushort packed, byte[] colors, int at)
        {
            int red = packed >> 11 & 0x1f;
            int green = packed >> 5 & 0x3f;
            int blue = packed & 0x1f;

            // Repeating the high bits fills the low ones, so the full 5-bit 31 becomes 255 rather
            // than 248, and 0 stays 0.
            colors[at + 0] = (byte)(blue << 3 | blue >> 2);
            colors[at + 1] = (byte)(green << 2 | green >> 4);
            colors[at + 2] = (byte)(red << 3 | red >> 2);
            colors[at + 3] = 255;
        }

        /// <summary>Writes one pixel of one block, clipping the blocks that overhang the right and bottom edges of a non-multiple-of-four image.</summary>
        private static void Place(byte[] pixels, int width, int height, int blockX, int blockY, int inner, byte[] colors, int slot, byte alpha)
        {
            // Inner runs 0..15 row by row within the block. Block (2,1) with inner 6 is pixel
            // (10,5).
            int x = blockX * 4 + (inner % 4);
            int y = blockY * 4 + (inner / 4);
            if (x >= width || y >= height)
                return;

            int into = (y * width + x) * 4;
            int from = slot * 4;
            pixels[into + 0] = colors[from + 0];
            pixels[into + 1] = colors[from + 1];
            pixels[into + 2] = colors[from + 2];
            pixels[into + 3] = alpha;
        }

        private static void Require(byte[] raw, int start, long needed, string what)
        {
            // The comparison is done in long, so a large requirement cannot wrap.
            if (raw.Length - start < needed)
                throw new InvalidDataException("DDS is truncated: " + what + " needs " + needed +
                    " bytes of pixel data, " + (raw.Length - start) + " are present");
        }

        /// <summary>
        /// The four characters of a FourCC code, low byte first. Unprintable bytes become "?" since
        /// the name ends up in error messages.
        /// </summary>
        private static string FourCcName(uint fourCc)
        {
            var name = new char[4];
            for (int i = 0; i < 4; i++)
            {
                // Low byte first, matching the order the code is stored in the file.
                byte letter = (byte)(fourCc >> (i * 8));
                name[i] = letter < 32 || letter >= 127 ? '?' : (char)letter;
            }
            return new string(name);
        }
    }
}

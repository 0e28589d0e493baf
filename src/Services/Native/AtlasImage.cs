using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Calvomex.ModManager.Services.Native
{
    /// <summary>
    /// A UI atlas: one image packing many small images, with an .xml giving each image's position.
    /// Replacing one of those images replaces one region of the whole sheet.
    ///
    /// The sheet is read from DDS or from any format the imaging codecs understand, and held as
    /// 32-bit BGRA pixels.
    /// </summary>
    internal sealed class AtlasImage
    {
        /// <summary>
        /// Width*Height*4 bytes, top-down rows with a stride of Width*4 and no padding. Replace
        /// writes into it in place.
        /// </summary>
        private readonly byte[] _pixels;

        public int Width { get; private set; }
        public int Height { get; private set; }

        private AtlasImage(byte[] pixels, int width, int height)
        {
            _pixels = pixels;
            Width = width;
            Height = height;
        }

        public static AtlasImage Load(byte[] raw)
        {
            if (raw == null || raw.Length == 0)
                throw new InvalidDataException("atlas file is empty");

            // Sheets ship as DDS and as PNG, told apart by the file's content.
            if (DdsTexture.LooksLikeDds(raw))
            {
                int ddsWidth;
                int ddsHeight;
                return new AtlasImage(DdsTexture.Decode(raw, out ddsWidth, out ddsHeight), ddsWidth, ddsHeight);
            }

            // Conversion to Bgra32 gives codec-decoded sheets the same buffer layout as the DDS
            // decoder output, whatever the source pixel format.
            var decoded = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                Decode(raw), PixelFormats.Bgra32, null, 0);
            int stride = decoded.PixelWidth * 4;
            var pixels = new byte[stride * decoded.PixelHeight];
            decoded.CopyPixels(pixels, stride, 0);
            return new AtlasImage(pixels, decoded.PixelWidth, decoded.PixelHeight);
        }

        /// <summary>
        /// Writes one source image into the sheet at its recorded position. The source has to cover
        /// that position exactly - no blending, resampling or trimming is done.
        /// </summary>
        public void Replace(Sprite sprite, byte[] source, int sourceWidth, int sourceHeight)
        {
            if (sourceWidth != sprite.Width || sourceHeight != sprite.Height)
                throw new InvalidDataException("sprite is " + sourceWidth + "x" + sourceHeight +
                    " but its place in the atlas is " + sprite.Width + "x" + sprite.Height);
            // The long casts keep X+Width and Y+Height from overflowing int and wrapping past the
            // bounds check.
            if (sprite.X < 0 || sprite.Y < 0 || (long)sprite.X + sprite.Width > Width || (long)sprite.Y + sprite.Height > Height)
                throw new InvalidDataException("sprite at " + sprite.X + "," + sprite.Y + " (" + sprite.Width + "x" + sprite.Height +
                    ") falls outside a " + Width + "x" + Height + " atlas");

            for (int row = 0; row < sprite.Height; row++)
            {
                // The sprite's rows are not contiguous in the sheet, so each row is copied on its
                // own. Row 0 of a sprite at (10,20) in a 512-wide sheet lands at byte
                // (20*512+10)*4 = 41000.
                Buffer.BlockCopy(source, row * sourceWidth * 4,
                    _pixels, ((sprite.Y + row) * Width + sprite.X) * 4,
                    sourceWidth * 4);
            }
        }

        /// <summary>
        /// A sprite's own image, decoded the same way the atlas that carries it is - DDS or PNG, told
        /// apart by what the file is rather than by its name.
        /// </summary>
        public static byte[] LoadSprite(byte[] raw, out int width, out int height)
        {
            // The DDS test comes first; anything else goes through the imaging codecs. The
            // returned size is what Replace compares against the sprite's place.
            BitmapSource decoded = DdsTexture.LooksLikeDds(raw) ? null : Decode(raw);
            if (decoded == null)
            {
                int ddsWidth;
                int ddsHeight;
                byte[] pixels = DdsTexture.Decode(raw, out ddsWidth, out ddsHeight);
                width = ddsWidth;
                height = ddsHeight;
                return pixels;
            }

            var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(decoded, PixelFormats.Bgra32, null, 0);
            width = converted.PixelWidth;
            height = converted.PixelHeight;
            int stride = width * 4;
            var result = new byte[stride * height];
            converted.CopyPixels(result, stride, 0);
            return result;
        }

        /// <summary>
        /// The sheet as a PNG, so that a sprite taken from it can be edited in an ordinary image
        /// editor.
        /// </summary>
        public byte[] ToPng()
        {
            // Dpi 96 makes one pixel one device-independent unit. The stride matches _pixels.
            var image = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgra32, null, _pixels, Width * 4);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var output = new MemoryStream())
            {
                encoder.Save(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Sprite name to rectangle, read from the SubTexture entries of the atlas's XML. Entries
        /// missing a name or any of the four numbers are left out.
        /// </summary>
        public static Dictionary<string, Sprite> ReadCoordinates(byte[] xml)
        {
            // Names compare ordinally, so case matters, and a later duplicate name overwrites an
            // earlier one. Only direct SubTexture children of the root are read. Malformed XML
            // throws from XDocument.Load.
            var result = new Dictionary<string, Sprite>(StringComparer.Ordinal);
            if (xml == null || xml.Length == 0)
                return result;

            XDocument document;
            using (var input = new MemoryStream(xml))
            {
                document = XDocument.Load(input);
            }
            if (document.Root == null)
                return result;

            foreach (XElement subTexture in document.Root.Elements("SubTexture"))
            {
                string name = Text(subTexture, "name");
                int x, y, width, height;
                if (!string.IsNullOrEmpty(name) &&
                    TryNumber(subTexture, "x", out x) && TryNumber(subTexture, "y", out y) &&
                    TryNumber(subTexture, "width", out width) && TryNumber(subTexture, "height", out height))
                {
                    // Negative positions parse here; Replace is what rejects them.
                    result[name] = new Sprite { X = x, Y = y, Width = width, Height = height };
                }
            }
            return result;
        }

        private static BitmapSource Decode(byte[] raw)
        {
            using (var source = new MemoryStream(raw))
            {
                // OnLoad reads every pixel before the stream is disposed. Otherwise the bitmap
                // would read from a closed stream later.
                return BitmapFrame.Create(source, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        private static string Text(XElement parent, string name)
        {
            XAttribute attribute = parent.Attribute(name);
            if (attribute != null)
                return attribute.Value.Trim();
            XElement child = parent.Element(name);
            return child == null ? null : child.Value.Trim();
        }

        private static bool TryNumber(XElement parent, string name, out int value)
        {
            value = 0;
            string text = Text(parent, name);
            return !string.IsNullOrEmpty(text) &&
                int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Position and size of one image in the atlas, both in pixels.</summary>
        internal struct Sprite
        {
            public int X;
            public int Y;
            public int Width;
            public int Height;
        }
    }
}

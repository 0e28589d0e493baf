using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>Preview pictures decoded once and kept by file path, so a row shows its picture again at once.</summary>
    public static class PreviewImageCache
    {
        private static readonly Dictionary<string, ImageSource> Images = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether the picture of this path is decoded already.</summary>
        public static bool IsLoaded(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            lock (Images)
                return Images.ContainsKey(path);
        }

        /// <summary>
        /// The decoded picture; null for no path, a file not there (yet: the mirror may still bring
        /// it, so nothing is remembered) or one that cannot be read.
        /// </summary>
        public static ImageSource Get(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            lock (Images)
            {
                if (Images.TryGetValue(path, out var cached))
                    return cached;
            }
            if (!File.Exists(path))
                return null;
            try
            {
                var image = new BitmapImage();
                using (var stream = File.OpenRead(path))
                {
                    image.BeginInit();
                    image.StreamSource = stream;
                    // OnLoad decodes before EndInit returns, so the file is not held open.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                }
                image.Freeze();
                lock (Images)
                    Images[path] = image;
                return image;
            }
            catch (Exception ex)
            {
                Logger.Warn("Preview image could not be read: " + path, ex);
                return null;
            }
        }
    }
}

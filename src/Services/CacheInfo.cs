using System;
using System.IO;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Tiny helpers for the app's on-disk cache footprint. The cache lives at
    /// <c>{dataDirectory}\.Cache\</c>.
    /// </summary>
    public static class CacheInfo
    {
        /// <summary>Single source of truth for the cache subfolder name.</summary>
        public const string DirName = ".Cache";

        /// <summary>The cache root for a given data directory: <c>{data}\.Cache</c>.</summary>
        public static string RootFor(string dataDirectory)
            => Path.Combine(dataDirectory, DirName);

        /// <summary>
        /// Sum of bytes on disk under <c>{dataDirectory}\.Cache\</c>. Returns 0
        /// when the dir doesn't exist.
        /// </summary>
        public static long TotalBytes(string dataDirectory)
            => Size(RootFor(dataDirectory));

        /// <summary>Sum of bytes on disk under <paramref name="root"/>; 0 when it doesn't exist.</summary>
        public static long Size(string root)
        {
            long total = 0;
            try
            {
                if (!Directory.Exists(root)) return 0;
                foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    // A per-file catch keeps one unreadable or deleted file from aborting the
                    // whole sum; that file simply adds nothing.
                    try { total += new FileInfo(f).Length; } catch { /* file vanished */ }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through the enumeration still returns whatever was summed
                // before it, so the result can be a partial count.
                Logger.Warn("Cache scan failed", ex);
            }
            return total;
        }

        /// <summary>
        /// Deletes <paramref name="root"/> with everything in it; the catalog mirror and packages come
        /// down again when needed. A failure is logged and what could not go stays.
        /// </summary>
        public static void Clear(string root)
        {
            try
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
            catch (Exception ex)
            {
                Logger.Warn("Cache clear failed", ex);
            }
        }
    }
}

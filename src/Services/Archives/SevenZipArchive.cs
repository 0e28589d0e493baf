using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SharpCompress.Common;
using SharpCompress.Crypto;
using SharpCompress.Readers;
using Decoder = SharpCompress.Archives.SevenZip.SevenZipArchive;

namespace Calvomex.ModManager.Services.Archives
{
    /// <summary>
    /// A 7z package read in one pass: entries by index, and a chosen set of them decoded in archive order, so a
    /// solid block is decoded once and not again for every file in it. The decoder is SharpCompress.
    /// </summary>
    public sealed class SevenZipArchive : IDisposable
    {
        public sealed class Entry
        {
            public uint Index { get; set; }
            public string Path { get; set; }
            public bool IsDirectory { get; set; }
            public long Size { get; set; }
        }

        public static bool IsAvailable { get; }
        /// <summary>Why the decoder cannot be loaded; null when it can.</summary>
        public static string UnavailableReason { get; }

        static SevenZipArchive()
        {
            try
            {
                LoadDecoder();
                IsAvailable = true;
            }
            catch (Exception ex)
            {
                UnavailableReason = ex.GetType().Name + ": " + ex.Message;
            }
        }

        // Kept out of line so a missing SharpCompress assembly fails here and not in the static constructor's own JIT.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadDecoder() => GC.KeepAlive(typeof(Decoder).Assembly);

        // Typed loosely so this class loads (and IsAvailable can answer) without SharpCompress.
        private readonly IDisposable _archive;

        private SevenZipArchive(IDisposable archive)
        {
            _archive = archive;
        }

        public static SevenZipArchive Open(string path) => new SevenZipArchive(Decoder.Open(path));

        public List<Entry> ReadEntries()
        {
            return ((Decoder)_archive).Entries.Select((entry, index) => new Entry
            {
                Index = (uint)index,
                Path = entry.Key,
                IsDirectory = entry.IsDirectory,
                Size = entry.Size
            }).ToList();
        }

        /// <summary>
        /// Decodes the given entries, each into the stream openOutput returns for it (disposed when the entry is
        /// written). progress gets (bytes written, bytes of all given entries). A damaged entry throws an
        /// InvalidDataException that names it; a failure of the output stream is passed on as it is.
        /// </summary>
        public void Extract(IEnumerable<Entry> entries, Func<Entry, Stream> openOutput, Action<long, long> progress, Func<bool> canceled)
        {
            var wanted = entries.ToDictionary(entry => entry.Index);
            long total = wanted.Values.Sum(entry => entry.Size);
            long done = 0;
            var byItem = new Dictionary<IEntry, Entry>();
            uint index = 0;
            foreach (var item in ((Decoder)_archive).Entries)
            {
                if (wanted.TryGetValue(index, out var entry)) byItem[item] = entry;
                index++;
            }

            var buffer = new byte[81920];
            // The entry whose data is being decoded, and whether a failure now is the output's own.
            string at = null;
            bool writing = false;
            try
            {
                using (IReader reader = ((Decoder)_archive).ExtractAllEntries())
                {
                    while (byItem.Count > 0 && reader.MoveToNextEntry())
                    {
                        at = reader.Entry.Key;
                        if (canceled != null && canceled()) throw new OperationCanceledException("Unpacking stopped");
                        if (!byItem.TryGetValue(reader.Entry, out var entry)) continue;
                        byItem.Remove(reader.Entry);
                        writing = true;
                        using (Stream output = openOutput(entry))
                        {
                            writing = false;
                            var check = new Crc32Stream(output);
                            using (Stream input = reader.OpenEntryStream())
                            {
                                int read;
                                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    writing = true;
                                    check.Write(buffer, 0, read);
                                    writing = false;
                                    done += read;
                                    progress?.Invoke(done, total);
                                    if (canceled != null && canceled()) throw new OperationCanceledException("Unpacking stopped");
                                }
                            }
                            // The decoder does not check the CRC the archive stores for each file (0: none stored).
                            if (reader.Entry.Crc != 0 && check.Crc != (uint)reader.Entry.Crc) throw new InvalidDataException("CRC mismatch");
                            writing = true;
                        }
                        writing = false;
                    }
                }
            }
            catch (Exception ex) when (!writing && !(ex is OperationCanceledException))
            {
                throw new InvalidDataException("Data error" + (at != null ? " in '" + at + "'" : string.Empty) + ": " + ex.Message, ex);
            }
        }

        public void Dispose() => _archive.Dispose();
    }
}

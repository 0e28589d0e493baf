/*
 * Applies an rdiff delta to a basis stream and computes a CRC32 of every byte it writes, and can
 * also copy or just read a file while taking the same CRC32. Apply reads a four-byte magic, then a
 * run of one-byte commands that either carry literal bytes inside the delta or copy a range of the
 * basis, until a zero command ends it. CopyWithCrc32 and Crc32OfFile open the files and share
 * Pass, which pumps one stream into another. All paths write through a Crc32Stream in 64 KiB
 * chunks, report progress through tick and poll canceled between chunks.
 */
using System;
using System.IO;
using SharpCompress.Crypto;

namespace Calvomex.ModManager.Services.Http
{
    /// <summary>
    /// Applies rdiff (librsync) deltas and takes the CRC32 (the zip one) of what is written, so a patched file can
    /// be checked against the official package listing without reading it again.
    /// </summary>
    public static class RdiffDelta
    {
        private const uint DeltaMagic = 0x72730236;
        private const int ChunkSize = 64 * 1024;

        /// <summary>Writes basis + delta to output. tick gets the bytes written since the last call.</summary>
        public static void Apply(Stream delta, Stream basis, Stream output, out uint crc, out long size, Action<long> tick, Func<bool> canceled)
        {
            // The magic is read big-endian like every other number, so the delta's first four
            // bytes must match DeltaMagic in that order.
            if (ReadNumber(delta, 4) != DeltaMagic) throw new InvalidDataException("Not an rdiff delta");
            var buffer = new byte[ChunkSize];
            // Every output byte goes through this wrapper, so the CRC and the written file always
            // see the same bytes.
            var check = new Crc32Stream(output);
            size = 0;
            while (true)
            {
                int command = delta.ReadByte();
                if (command < 0) throw new InvalidDataException("The delta ends without its end mark");
                // A zero command ends the delta and is accepted even if cancellation was asked for
                // in the meantime.
                if (command == 0) break;
                if (canceled != null && canceled()) throw new OperationCanceledException("Patching stopped");
                Stream from;
                long length;
                // Commands 1 to 0x40 are literals whose length is the command itself, with the
                // bytes following inline in the delta.
                if (command <= 0x40)
                {
                    from = delta;
                    length = command;
                }
                else if (command <= 0x44)
                {
                    from = delta;
                    // For 0x41 to 0x44 the literal's length follows as a 1-, 2-, 4- or 8-byte
                    // number; 0x43, for example, gives 1 << 2 = 4 bytes.
                    length = (long)ReadNumber(delta, 1 << (command - 0x41));
                }
                else if (command <= 0x54)
                {
                    // 0x45..0x54: offset and length each take 1, 2, 4 or 8 bytes, the offset width changing slowest.
                    long offset = (long)ReadNumber(delta, 1 << ((command - 0x45) / 4));
                    // Example: 0x46 gives (0x46 - 0x45) / 4 = 0, a 1-byte offset, and 1 % 4 = 1, a
                    // 2-byte length.
                    length = (long)ReadNumber(delta, 1 << ((command - 0x45) % 4));
                    if (offset < 0 || length < 0 || offset + length > basis.Length)
                        throw new InvalidDataException("The delta copies past the end of the file it patches");
                    // The basis must be seekable, since each copy command sets its position and
                    // the checks above read its Length.
                    basis.Position = offset;
                    from = basis;
                }
                else throw new InvalidDataException("Unknown delta command 0x" + command.ToString("x2"));

                while (length > 0)
                {
                    int read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    // A short read from either the delta or the basis means the data is truncated,
                    // so it is treated as corrupt rather than as the end.
                    if (read <= 0) throw new InvalidDataException("The delta or its basis ends too early");
                    check.Write(buffer, 0, read);
                    size += read;
                    length -= read;
                    tick?.Invoke(read);
                    // Cancellation is checked only while bytes of this command remain, so the last
                    // chunk of a command never throws after being written.
                    if (length > 0 && canceled != null && canceled()) throw new OperationCanceledException("Patching stopped");
                }
            }
            crc = check.Crc;
        }

        public static uint CopyWithCrc32(string source, string output, out long size, Action<long> tick, Func<bool> canceled)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, ChunkSize, FileOptions.SequentialScan))
            using (var destination = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize, FileOptions.SequentialScan))
                return Pass(input, destination, out size, tick, canceled);
        }

        public static uint Crc32OfFile(string source, out long size, Action<long> tick, Func<bool> canceled)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, ChunkSize, FileOptions.SequentialScan))
                return Pass(input, null, out size, tick, canceled);
        }

        private static uint Pass(Stream input, Stream output, out long size, Action<long> tick, Func<bool> canceled)
        {
            var buffer = new byte[ChunkSize];
            // With no output, Stream.Null takes the writes, so only the CRC and the size are
            // produced.
            var check = new Crc32Stream(output ?? Stream.Null);
            size = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (canceled != null && canceled()) throw new OperationCanceledException("Patching stopped");
                check.Write(buffer, 0, read);
                size += read;
                tick?.Invoke(read);
            }
            return check.Crc;
        }

        // Big-endian unsigned number of the given width, as librsync writes them.
        private static ulong ReadNumber(Stream stream, int bytes)
        {
            ulong value = 0;
            for (int i = 0; i < bytes; i++)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new InvalidDataException("The delta ends inside a command");
                // Each byte shifts into the low end, so the first byte read is the most
                // significant.
                value = (value << 8) | (uint)b;
            }
            return value;
        }
    }
}

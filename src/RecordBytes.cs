/*
 * Inflates and deflates records through buffers kept for each thread. ReadAll fills an array that
 * it keeps for the next call on the same thread and returns a stream over it, so that stream's
 * bytes last only until the next read on that thread. Raw hands out a kept MemoryStream to build a
 * record in, and Deflate compresses its contents into a target stream without closing it.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace FarLands
{
    // deflated records, and the buffers they are built and read in, kept
    // per thread
    internal static class RecordBytes
    {
        // buffers larger than this are not kept between reuses
        const int KeepBytes = 1 << 20;
        /// <summary>
        /// Both kept buffers start at 64 KiB; anything grown past 1 MiB is dropped and starts again
        /// at this size.
        /// </summary>
        const int FirstBytes = 1 << 16;

        [ThreadStatic]
        static byte[] s_inflated;  // the previous inflate's bytes

        // the inflated bytes of a record
        public static MemoryStream Inflate(byte[] data, int length)
            => ReadAll(new DeflateStream(
                new MemoryStream(data, 0, length, false),
                CompressionMode.Decompress));

        // the decompressed bytes of any stream, reusing a kept array when one
        // is left over, doubling it as it fills
        public static MemoryStream ReadAll(Stream decompressing)
        {
            // The returned stream shares this array, so its caller must be done with it before the
            // next ReadAll on the same thread.
            var buffer = s_inflated ?? new byte[FirstBytes];
            var length = 0;
            using (decompressing)
            {
                while (true)
                {
                    // Growing before the read keeps the count passed to Read above zero, so a zero
                    // return means only that the input has ended; 64 KiB doubles to 128 KiB, then
                    // 256 KiB and so on.
                    if (length == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);
                    var read = decompressing.Read(
                        buffer, length, buffer.Length - length);
                    if (read <= 0)
                        break;
                    length += read;
                }
            }
            // A buffer that grew past 1 MiB is let go, so one large record does not keep that
            // memory on the thread.
            s_inflated = buffer.Length <= KeepBytes ? buffer : null;
            // Publicly visible, so readers can call GetBuffer; only the first length bytes belong
            // to the record.
            return new MemoryStream(buffer, 0, length, false,
                publiclyVisible: true);
        }

        // raw bytes into a kept buffer: every record starts as this
        [ThreadStatic]
        static MemoryStream s_raw;

        // the buffer to build a record in; the caller must be done with it
        // before its next record is built
        public static MemoryStream Raw()
        {
            var raw = s_raw;
            // A stream that grew past 1 MiB is replaced, not reused.
            if (raw == null || raw.Capacity > KeepBytes)
                s_raw = raw = new MemoryStream(FirstBytes);
            raw.SetLength(0);
            return raw;
        }

        // the deflate of a record built with Raw, written into the store
        public static void Deflate(MemoryStream raw, Stream to)
        {
            // Left open, so the target stream survives; disposing the deflate stream writes the
            // final block, and GetBuffer with Length passes the bytes without a copy.
            using (var deflate = new DeflateStream(to, CompressionLevel.Fastest, true))
                deflate.Write(raw.GetBuffer(), 0, (int)raw.Length);
        }
    }
}

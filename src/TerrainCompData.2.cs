using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace FarLands
{
    /// <summary>
    /// Reads the level and smoothing changes saved for one zone, together
    /// with the paint recorded beside them. Pure, so it is tested on its own.
    /// </summary>
    public static class TerrainCompData
    {
        /// <summary>
        /// 65 x 65 = 4225 heights, one per vertex of a zone.
        /// </summary>
        const int Vertices = 65 * 65;
        const int OldPaintWidth = 64;

        /// <summary>
        /// The edits recorded against one zone, whole and as they stand;
        /// <see cref="Pick"/> chooses between several of them.
        /// </summary>
        /// <param name="compressed">The bytes as they sit in the file.</param>
        /// <exception cref="InvalidDataException">The data is damaged or does not
        /// hold a 65x65 grid of heights.</exception>
        public static ZoneEdit Parse(int zoneX, int zoneZ, byte[] compressed)
        {
            try
            {
                // The buffer is wrapped read-only, so the caller's bytes are never changed.
                using var stream = new GZipStream(new MemoryStream(compressed, false), CompressionMode.Decompress);
                using var reader = new BinaryReader(stream);
                // These header values are read only to step past them. Their position in the
                // stream is all that matters here.
                reader.ReadInt32();
                var worldVersion = reader.ReadInt32();
                reader.ReadSingle();
                reader.ReadSingle();
                reader.ReadSingle();
                reader.ReadSingle();

                var vertices = reader.ReadInt32();
                if (vertices != Vertices)
                    throw new InvalidDataException(
                        $"terrain data holds {vertices} heights, expected {Vertices}");

                var heights = new float[Vertices];
                // A vertex whose flag is false keeps a height change of zero.
                for (var i = 0; i < vertices; i++)
                {
                    if (!reader.ReadBoolean())
                        continue;
                    var level = reader.ReadSingle();
                    var smooth = reader.ReadSingle();
                    heights[i] = Delta(level, smooth);
                }

                var paintCount = reader.ReadInt32();
                // The count is checked before it sizes two arrays. A negative count, or one above
                // 4225, is refused rather than allocated.
                if (paintCount < 0 || paintCount > Vertices)
                    throw new InvalidDataException($"terrain data holds {paintCount} paint entries");
                var paint = new uint[paintCount];
                var painted = new bool[paintCount];
                for (var i = 0; i < paintCount; i++)
                {
                    if (!reader.ReadBoolean())
                        continue;
                    painted[i] = true;

                    var ground = Byte(reader.ReadSingle());
                    var paths = Byte(reader.ReadSingle());
                    var grass = Byte(reader.ReadSingle());
                    var fields = Byte(reader.ReadSingle());

                    // Packs four bytes, ground in the lowest. For example, ground 1.0, paths 0.5
                    // and the rest 0 give 0x000080FF.
                    paint[i] = ground | (paths << 8) | (grass << 16) | (fields << 24);
                }

                // Reads the compressed remainder to its end, so damage anywhere after the paint
                // raises an error here and is not passed over.
                stream.CopyTo(Stream.Null);

                // A count of exactly 4096 is the old 64x64 layout. Any other count under 4225 is
                // padded with unpainted zero entries.
                if (paintCount == OldPaintWidth * OldPaintWidth)
                    Respread(ref paint, ref painted);
                else if (paintCount != Vertices) { Array.Resize(ref paint, Vertices); Array.Resize(ref painted, Vertices); }

                return new ZoneEdit(zoneX, zoneZ, worldVersion, heights, paint, painted);
            }
            catch (Exception e) when (e is IOException or ArgumentException or OverflowException)
            {
                throw new InvalidDataException("terrain data is damaged: " + e.Message, e);
            }
        }

        /// <summary>
        /// What a vertex becomes once its two recorded changes are applied.
        /// Where the sum is no number at all it is nothing, and where a change
        /// is out of its usual range the sum is cut down to eight metres
        /// either way.
        /// </summary>
        public static float Delta(float level, float smooth)
        {
            // For example, level 3 and smooth 0.5 give 3.5 unchanged. Level 10 and smooth 0 are
            // out of range and give 8. Level 7 and smooth 2 give 9, cut to 8.
            var sum = level + smooth;
            if (float.IsNaN(sum) || float.IsInfinity(sum)) return 0;
            return Math.Abs(level) <= 8 && Math.Abs(smooth) <= 1 ? sum : Math.Max(-8, Math.Min(8, sum));
        }

        /// <summary>
        /// Of several edits recorded for one zone, the one that holds the most
        /// operations.
        /// </summary>
        public static ZoneEdit Pick(IEnumerable<ZoneEdit> compilers)
        {
            // Returns null for an empty sequence. On a tie the first one seen is kept, because
            // only a strictly larger count replaces it.
            ZoneEdit best = null;
            foreach (var c in compilers)
                if (best == null || c.Operations > best.Operations)
                    best = c;
            return best;
        }

        /// <summary>A paint strength as a byte: clamped to -1..2, scaled by 255
        /// and clamped again to 0..255; nothing where it is no number.</summary>
        static uint Byte(float c)
        {
            if (float.IsNaN(c)) return 0;
            // The inner clamp keeps the product within int range before the cast. For example, 0.5
            // gives 127.5, which rounds to even 128. A value of 2 gives 510, clamped to 255. A
            // value of -1 gives 0.
            return (uint)Math.Max(0, Math.Min(255, (int)Math.Round(Math.Max(-1, Math.Min(2, c)) * 255)));
        }

        /// <summary>
        /// Spreads paint recorded on the old 64x64 grid across the 65x65 grid
        /// of vertices.
        /// </summary>
        static void Respread(ref uint[] paint, ref bool[] painted)
        {
            const int oldV = OldPaintWidth + 1;
            var newPaint = new uint[Vertices];
            var newPainted = new bool[Vertices];

            // New vertex i has row i/65 and column i%65 and takes the old cell at the same row and
            // column. The extra column 64 and row 64 repeat old column 63 and row 63.
            for (var i = 0; i < Vertices; i++)
            {
                var vx = i / oldV;
                var vz = (i + 1) / oldV;
                var source = i - vx;
                // Row 64 steps back a further 64 so it reads old row 63. For example, i = 4160
                // reads 4032.
                if (vx == OldPaintWidth) source -= OldPaintWidth;
                // Both tests hold only in column 64, which then reads one cell back. For example,
                // i = 64 reads 63 and i = 129 reads 127. Without the i > 0 test, vertex 0 would
                // read from -1.
                if (i > 0 && (i - vx) % OldPaintWidth == 0 && (i + 1 - vz) % OldPaintWidth == 0)
                    source--;
                // Any source outside the old array leaves the vertex unpainted.
                if (source < 0 || source >= paint.Length) continue;
                newPaint[i] = paint[source];
                newPainted[i] = painted[source];
            }

            paint = newPaint;
            painted = newPainted;
        }
    }
}

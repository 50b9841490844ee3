/*
 * Writes a ForestCell to a Deflate-compressed binary stream and reads it back. The layout is the
 * version, then key level, X and Z, the observed mask and the record count. Each record follows as
 * a type byte and seven floats: X, Y, Z, yaw, scale, tilt X, tilt Z. Decode checks the version and
 * the count, and reports every malformed input as InvalidDataException. Clearings is not stored,
 * so decoded cells carry 0.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace FarLands
{
    /// <summary>
    /// Self-contained forest cell format.
    /// </summary>
    public sealed class ForestCodec : ITileCodec<ForestCell>
    {
        /// <summary>
        /// Written first. Decode rejects any other value, so a layout change needs a new number.
        /// </summary>
        public const int Version = 2;

        public static readonly ForestCodec Instance = new ForestCodec();

        public TileKey KeyOf(ForestCell cell) { return cell.Key; }

        public void Encode(ForestCell cell, Stream to)
        {
            // leaveOpen keeps the caller's stream usable. Disposing the writer and the deflater
            // flushes the final compressed block.
            using (var z = new DeflateStream(to, CompressionLevel.Fastest, leaveOpen: true))
            using (var w = new BinaryWriter(z))
            {
                w.Write(Version);
                w.Write(cell.Key.Level);
                w.Write(cell.Key.X);
                w.Write(cell.Key.Z);
                w.Write(cell.Observed);
                w.Write(cell.Trees.Length);
                foreach (var t in cell.Trees)
                {
                    w.Write(t.Type);
                    w.Write(t.X);
                    w.Write(t.Y);
                    w.Write(t.Z);
                    w.Write(t.Yaw);
                    w.Write(t.Scale);
                    w.Write(t.TiltX);
                    w.Write(t.TiltZ);
                }
            }
        }

        public ForestCell Decode(byte[] data, int length)
        {
            try
            {
                // Reads only the first length bytes, so a larger reused buffer can be passed.
                using (var z = new DeflateStream(new MemoryStream(data, 0, length, writable: false), CompressionMode.Decompress))
                using (var r = new BinaryReader(z))
                {
                    int version = r.ReadInt32();
                    if (version != Version)
                        throw new InvalidDataException($"forest cell format {version}, expected {Version}");

                    var key = new TileKey(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    ulong observed = r.ReadUInt64();
                    int n = r.ReadInt32();
                    // Caps the count at 1 << 20 (1,048,576) before allocating, so a damaged count
                    // cannot request a huge array.
                    if (n < 0 || n > 1 << 20) throw new InvalidDataException($"forest cell of {n} trees");

                    var trees = new TreeInstance[n];
                    for (int i = 0; i < n; i++)
                    {
                        trees[i] = new TreeInstance
                        {
                            Type = r.ReadByte(), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                            Yaw = r.ReadSingle(), Scale = r.ReadSingle(), TiltX = r.ReadSingle(), TiltZ = r.ReadSingle(),
                        };
                    }
                    // A key of nonzero level makes this constructor throw ArgumentException, which
                    // is converted below.
                    return new ForestCell(key, trees, observed);
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception e) when (e is EndOfStreamException || e is IOException || e is ArgumentException)
            {
                // Truncation, stream errors and bad keys all surface as InvalidDataException, with
                // the cause kept inside. An InvalidDataException raised above is rethrown
                // unchanged.
                throw new InvalidDataException("damaged forest cell: " + e.Message, e);
            }
        }
    }
}

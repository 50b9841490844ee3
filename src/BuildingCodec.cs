/*
 * Turns a building cell into a deflated binary record and back. Encode writes the version, the
 * cell key, the zone count, then each zone in Z-then-X order: its coordinates and print, its
 * pieces and glows, and an optional sparse edit. Decode reads the same sequence, accepts version 2
 * or 3, and checks every count and index before using it. Piece scale is read only from version 3
 * records. Stream and argument failures come out as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace FarLands
{
    /// <summary>
    /// The binary form of a <see cref="BuildingCell"/>: deflated, zones in Z-major order.
    ///
    /// Version 3 adds the per-instance piece scale; version 2 reads as every instance
    /// at identity. Decoding throws <see cref="InvalidDataException"/> on data that is
    /// damaged or makes no sense.
    /// </summary>
    public sealed class BuildingCodec : ITileCodec<BuildingCell>
    {
        /// <summary>3: per-instance piece scale at the end of a record. 2 still reads: every instance at identity.</summary>
        public const int Version = 3;

        public const int Store = 2;

        /// <summary>
        /// The codec keeps no fields, so one shared instance serves every caller.
        /// </summary>
        public static readonly BuildingCodec Instance = new BuildingCodec();

        public TileKey KeyOf(BuildingCell cell) => cell.Key;

        public void Encode(BuildingCell cell, Stream to)
        {
            // leaveOpen keeps the caller's stream usable after the deflate stream is disposed.
            // Disposing the writer and then the deflate stream flushes the compressed tail into
            // it.
            using var deflate = new DeflateStream(to, CompressionLevel.Fastest, leaveOpen: true);
            using var w = new BinaryWriter(deflate);
            w.Write(Version);
            w.Write(cell.Key.Level);
            w.Write(cell.Key.X);
            w.Write(cell.Key.Z);

            w.Write(cell.Zones.Count);
            // Sorting makes the bytes independent of dictionary order, so the same cell always
            // encodes the same way.
            foreach (var view in cell.Zones.Values
                                          .OrderBy(v => v.ZoneZ).ThenBy(v => v.ZoneX))
            {
                w.Write(view.ZoneX);
                w.Write(view.ZoneZ);
                w.Write(view.Print);
                Write(w, view.Pieces);
                Write(w, view.Glows);

                var edit = view.Edit;
                w.Write(edit != null);
                if (edit != null)
                {
                    w.Write(edit.Operations);
                    // Each sparse list is written as a count followed by its entries, so a first
                    // pass counts the entries before either list is written.
                    int surviving = 0, painted = 0;
                    for (int i = 0; i < edit.Delta.Length; i++)
                    {
                        if (edit.Delta[i] != 0f) surviving++;
                        if (edit.Painted[i])     painted++;
                    }
                    w.Write(surviving);
                    for (int i = 0; i < edit.Delta.Length; i++)
                        if (edit.Delta[i] != 0f) { w.Write((ushort)i); w.Write(edit.Delta[i]); }
                    w.Write(painted);
                    for (int i = 0; i < edit.Painted.Length; i++)
                        if (edit.Painted[i]) { w.Write((ushort)i); w.Write(edit.Paint[i]); }
                }
            }
        }

        private static void Write(BinaryWriter w, PlacedPiece[] placed)
        {
            w.Write(placed.Length);
            foreach (var p in placed)
            {
                w.Write(p.Prefab);
                w.Write(p.X); w.Write(p.Y); w.Write(p.Z);
                w.Write(p.Qx); w.Write(p.Qy); w.Write(p.Qz); w.Write(p.Qw);
                // The flag is followed by the three scale floats only when it is set. Version 2
                // records have neither the flag nor the floats.
                w.Write(p.Scaled);
                if (p.Scaled)
                {
                    w.Write(p.Sx);
                    w.Write(p.Sy);
                    w.Write(p.Sz);
                }
            }
        }

        private static PlacedPiece[] Read(BinaryReader r, string what, int version)
        {
            int n = r.ReadInt32();
            // Capping the count at 1<<20 (1,048,576) stops a damaged length from forcing a huge
            // allocation.
            if (n < 0 || n > 1 << 20) throw new InvalidDataException($"building zone of {n} {what}");
            var placed = new PlacedPiece[n];
            for (int i = 0; i < n; i++)
            {
                var p = new PlacedPiece
                {
                    Prefab = r.ReadInt32(),
                    X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                    Qx = r.ReadSingle(), Qy = r.ReadSingle(), Qz = r.ReadSingle(), Qw = r.ReadSingle(),
                };
                // The && short-circuits, so a version 2 record reads no flag byte at all and its
                // instances keep the default scale.
                if (version >= 3 && r.ReadBoolean())
                {
                    p.Sx = r.ReadSingle();
                    p.Sy = r.ReadSingle();
                    p.Sz = r.ReadSingle();
                    // Scaled is checked again after reading, so a record flagged as scaled whose
                    // stored scale does not count as scaled is rejected.
                    if (!p.Scaled) throw new InvalidDataException($"building piece of {what} with a zero scale");
                }
                placed[i] = p;
            }
            return placed;
        }

        public BuildingCell Decode(byte[] data, int length)
        {
            try
            {
                using var deflate = new DeflateStream(new MemoryStream(data, 0, length, writable: false),
                                                      CompressionMode.Decompress);
                using var r = new BinaryReader(deflate);
                int version = r.ReadInt32();
                if (version is not (Version or 2))
                    throw new InvalidDataException($"building cell format {version}, expected {2} or {Version}");

                var key = new TileKey(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                int zones = r.ReadInt32();
                // A cell holds at most ForestCell.Zones squared zones, so any larger count means
                // damaged data.
                if (zones < 0 || zones > ForestCell.Zones * ForestCell.Zones)
                    throw new InvalidDataException($"building cell of {zones} zones");

                var views = new List<ZoneBuildings>(zones);
                // n is the vertex count of one zone edit's grid. It bounds both the sparse counts
                // and each vertex index.
                const int n = ZoneEdit.Pitch * ZoneEdit.Pitch;
                for (int i = 0; i < zones; i++)
                {
                    int zx = r.ReadInt32(), zz = r.ReadInt32();
                    uint print = r.ReadUInt32();
                    var pieces = Read(r, "pieces", version);
                    var glows  = Read(r, "glows", version);

                    ZoneEdit edit = null;
                    if (r.ReadBoolean())
                    {
                        int ops = r.ReadInt32();
                        var delta  = new float[n];
                        var paint  = new uint[n];
                        // made records which vertices were listed as painted, rebuilding the flags
                        // the encoder wrote from.
                        var made   = new bool[n];
                        int deltas = r.ReadInt32();
                        if (deltas < 0 || deltas > n) throw new InvalidDataException($"zone edit of {deltas} deltas");
                        for (int j = 0; j < deltas; j++)
                        {
                            // An index of n or more would fall outside the arrays, so it is
                            // rejected before anything is stored at it.
                            int v = r.ReadUInt16();
                            if (v >= n) throw new InvalidDataException("zone edit vertex out of range");
                            delta[v] = r.ReadSingle();
                        }
                        int paints = r.ReadInt32();
                        if (paints < 0 || paints > n) throw new InvalidDataException($"zone edit of {paints} paints");
                        for (int j = 0; j < paints; j++)
                        {
                            int v = r.ReadUInt16();
                            if (v >= n) throw new InvalidDataException("zone edit vertex out of range");
                            made[v] = true;
                            paint[v] = r.ReadUInt32();
                        }
                        edit = new ZoneEdit(zx, zz, ops, delta, paint, made);
                    }
                    views.Add(new ZoneBuildings(zx, zz, print, pieces, glows, edit));
                }
                // The cell is built from an empty cell for the key, with the decoded zones added
                // to it.
                return BuildingCell.Empty(key).With(views);
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentException)
            {
                // Truncated or malformed streams surface as one exception type, with the cause
                // kept as the inner exception. Decode's own InvalidDataExceptions are rethrown
                // unchanged.
                throw new InvalidDataException("damaged building cell: " + ex.Message, ex);
            }
        }
    }
}

/*
 * Holds an immutable snapshot of one level-0 cell: its tree records, a 64-bit mask of which of its
 * 8×8 zones have been observed, and the clearings stamp. Zones are 64 m squares centred on
 * multiples of 64, and a cell spans eight of them per side, starting at zone Key × 8. Updates
 * never change a cell in place. Cleared drops unobserved trees in clearings, and WithZone and
 * WithZones replace whole zones. Each returns a new cell, or this one when nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FarLands
{
    /// <summary>
    /// Forest in one 512 m cell as tree records, eight zones to a side.
    /// </summary>
    public sealed class ForestCell
    {
        public const int ZonesPerSide = 8;
        /// <summary>The name the cell's callers read ZonesPerSide under.</summary>
        public const int Zones = ZonesPerSide;

        public readonly TileKey Key;
        /// <summary>Every record of the cell.</summary>
        public readonly TreeInstance[] Trees;
        /// <summary>Which of the cell's own zones have been observed, by <see cref="ZoneBit"/>.</summary>
        public readonly ulong Observed;
        /// <summary>
        /// The clearings this cell was last laid out under.
        /// </summary>
        public readonly uint Clearings;

        public ForestCell(TileKey key, TreeInstance[] trees, ulong observed, uint clearings = 0)
        {
            // Only level-0 keys are accepted. ForestCodec.Decode turns this exception into
            // InvalidDataException.
            if (key.Level != 0) throw new ArgumentException($"forest cell {key}: cells are level-0 tiles");
            Key = key;
            Trees = trees;
            Observed = observed;
            Clearings = clearings;
        }

        /// <summary>The zone a coordinate stands in.</summary>
        public static int ZoneOf(float coordinate) { return (int)Math.Floor((coordinate + 32f) / 64f); }

        /// <summary>Cell of a zone pair.</summary>
        public static TileKey CellOf(int zoneX, int zoneZ)
        {
            // Floor division, so negative zones map correctly: zone -1 and zone -8 give cell -1,
            // and zone -9 gives cell -2. Truncating integer division would put zone -1 in cell 0.
            return new TileKey(0, (int)Math.Floor(zoneX / 8d), (int)Math.Floor(zoneZ / 8d));
        }

        /// <summary>How far a point lies from a cell's bounds, in metres; 0 inside it.</summary>
        public static float Distance(TileKey key, float x, float z)
        {
            Bounds(key, out float minX, out float minZ, out float maxX, out float maxZ);
            float dx = Math.Max(0f, Math.Max(minX - x, x - maxX)), dz = Math.Max(0f, Math.Max(minZ - z, z - maxZ));
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>A cell's horizontal bounds, in metres.</summary>
        public static void Bounds(TileKey key, out float minX, out float minZ, out float maxX, out float maxZ)
        {
            // Offset by 32 m because zone 0 spans -32 to 32, since a coordinate c lies in zone
            // floor((c + 32) / 64). Example: cell 1 spans 480 to 992.
            minX = key.X * 512f - 32f;
            minZ = key.Z * 512f - 32f;
            maxX = minX + 512f;
            maxZ = minZ + 512f;
        }

        /// <summary>
        /// The cell under a new set of clearings: records of observed zones are kept, the others
        /// only where they do not stand in a clearing, with the zone bits left where they were.
        /// </summary>
        public ForestCell Cleared(uint clearings, Func<float, float, bool> cleared)
        {
            var trees = new List<TreeInstance>(Trees.Length);
            foreach (var t in Trees)
            {
                // Zone indices relative to the cell; a record lying outside the cell's zones
                // counts as unobserved.
                int zx = ZoneOf(t.X) - Key.X * 8, zz = ZoneOf(t.Z) - Key.Z * 8;
                bool observed = zx >= 0 && zz >= 0 && zx < 8 && zz < 8 && (Observed & 1UL << (zz * 8 + zx)) != 0;
                // Records in observed zones survive even inside a clearing.
                if (!observed && cleared(t.X, t.Z)) continue;
                trees.Add(t);
            }
            // Observed is carried over, and only Clearings takes the new value.
            return new ForestCell(Key, trees.ToArray(), Observed, clearings);
        }

        public int ZoneBit(int zoneX, int zoneZ)
        {
            // Bit index z × 8 + x, in 0..63. Example: zone (10, 3) in cell (1, 0) is x 2, z 3, bit
            // 26. A zone outside the cell throws rather than land on another zone's bit.
            int x = zoneX - Key.X * ZonesPerSide, z = zoneZ - Key.Z * ZonesPerSide;
            if (x < 0 || z < 0 || x >= ZonesPerSide || z >= ZonesPerSide)
                throw new ArgumentOutOfRangeException(nameof(zoneX),
                    $"zone ({zoneX}, {zoneZ}) is not in cell {Key}");
            return z * ZonesPerSide + x;
        }

        /// <summary>
        /// Throws through ZoneBit for a zone outside this cell.
        /// </summary>
        public bool IsObserved(int zoneX, int zoneZ) { return (Observed & 1UL << ZoneBit(zoneX, zoneZ)) != 0; }

        /// <summary>
        /// The cell with one zone's observation applied: <paramref name="seen"/> are that zone's
        /// records. Returns this cell unchanged when nothing was added.
        /// </summary>
        public ForestCell WithZone(int zoneX, int zoneZ, IReadOnlyList<TreeInstance> seen)
        {
            // Copies seen into a one-entry map, so both paths share WithZones' comparison and
            // replacement.
            return WithZones(new Dictionary<(int, int), List<TreeInstance>>()
            {
                {
                    (zoneX, zoneZ),
                    seen.ToList()
                }
            });
        }

        /// <summary>
        /// The cell with every zone in <paramref name="seen"/>'s observation applied, each to exactly
        /// its own zone's records. Returns this cell unchanged when nothing was added.
        /// </summary>
        public ForestCell WithZones(IReadOnlyDictionary<(int, int), List<TreeInstance>> seen)
        {
            ulong bits = 0;
            bool nothing = true;
            foreach (var zone in seen)
            {
                // ZoneBit throws, before any new cell is built, if a zone lies outside this cell.
                bits |= 1UL << ZoneBit(zone.Key.Item1, zone.Key.Item2);
                // Compared order-free, since a zone's records may come in a different order each time.
                nothing = nothing && IsObserved(zone.Key.Item1, zone.Key.Item2)
                          && SameTrees(Trees.Where(t => ZoneOf(t.X) == zone.Key.Item1 && ZoneOf(t.Z) == zone.Key.Item2), zone.Value);
            }
            // Every zone was already observed with identical records, so this same instance is
            // returned. An empty seen also lands here.
            if (nothing) return this;
            // Existing records of the listed zones are dropped and the supplied ones appended as
            // given, without checking that they fall in their zone.
            var trees = Trees.Where(t => !seen.ContainsKey((ZoneOf(t.X), ZoneOf(t.Z)))).Concat(seen.SelectMany(v => v.Value)).ToArray();
            // Clearings is carried over, so the new cell keeps this cell's stamp.
            return new ForestCell(Key, trees, Observed | bits, Clearings);
        }

        static bool SameTrees(IEnumerable<TreeInstance> a, IEnumerable<TreeInstance> b)
        {
            Func<TreeInstance, (byte, float, float, float, float, float, float, float)> k = t => (t.Type, t.X, t.Z, t.Y, t.Yaw, t.Scale, t.TiltX, t.TiltZ);
            // Sorting whole tuples makes the comparison order-free but still sensitive to counts:
            // one duplicated record makes the lists differ.
            return a.Select(k).OrderBy(t => t).SequenceEqual(b.Select(k).OrderBy(t => t));
        }
    }
}

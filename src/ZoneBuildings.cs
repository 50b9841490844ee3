/*
 * Records the building pieces, lights and land edits of game zones, hashes them into a print, and
 * groups zones into cells. A zone usually starts with Unparsed, holding its land compilers as raw
 * bytes. Parsed turns those bytes into one ZoneEdit through TerrainCompData. BuildingCell.With
 * accepts only parsed zones, so a cell never holds raw bytes. PrintOf sorts its inputs by owner
 * and id before hashing, so machines that list the same objects in different orders get the same
 * print. Cells and zones are never changed in place: With and WithoutInteriors build new ones.
 */
namespace FarLands
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// One placed building piece: its prefab, position, rotation and optional scale (all zero when unscaled).
    /// </summary>
    public struct PlacedPiece : IEquatable<PlacedPiece>
    {
        public int Prefab;
        public float X, Y, Z;
        public float Qx, Qy, Qz, Qw;
        public float Sx, Sy, Sz;

        /// <summary>
        /// An all-zero scale marks an unscaled piece, so the scale properties below read 1 for it.
        /// </summary>
        public bool Scaled => Sx != 0 || Sy != 0 || Sz != 0;

        public float ScaleX => Scaled ? Sx : 1f;

        public float ScaleY => Scaled ? Sy : 1f;

        public float ScaleZ => Scaled ? Sz : 1f;

        /// <summary>
        /// Compares absolute values, so a negative scale counts by its size; a scale of (-3, 1, 1)
        /// gives 3.
        /// </summary>
        public float MaxScale
        {
            get
            {
                return Scaled ? Math.Max(Math.Abs(Sx), Math.Max(Math.Abs(Sy), Math.Abs(Sz))) : 1f;
            }
        }

        /// <summary>
        /// Every field is compared exactly with ==, with no tolerance.
        /// </summary>
        public bool Equals(PlacedPiece o)
        {
            return Prefab == o.Prefab &&
                   X == o.X &&
                   Y == o.Y &&
                   Z == o.Z &&
                   Qx == o.Qx &&
                   Qy == o.Qy &&
                   Qz == o.Qz &&
                   Qw == o.Qw &&
                   Sx == o.Sx &&
                   Sy == o.Sy &&
                   Sz == o.Sz;
        }

        public override bool Equals(object o)
        {
            return o is PlacedPiece && Equals((PlacedPiece)o);
        }

        /// <summary>
        /// Only the prefab and position feed the hash, so pieces at one spot with different
        /// rotations share a hash and are told apart by Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return Prefab ^ (X.GetHashCode() * 31) ^ (Z.GetHashCode() * 17) ^ Y.GetHashCode();
        }
    }

    /// <summary>Buildings a zone held. The compilers stay raw bytes until the zone is parsed.</summary>
    public sealed class ZoneBuildings
    {
        /// <summary>
        /// One shared empty array, so zones without pieces or glows need not allocate.
        /// </summary>
        private static readonly PlacedPiece[] None = new PlacedPiece[0];
        /// <summary>
        /// Passed by the two-list PrintOf; Placed is only called for glows when there are some, so
        /// this shared list is never sorted or changed.
        /// </summary>
        private static readonly List<(long User, uint Id, PlacedPiece Piece)> NoGlows =
            new List<(long User, uint Id, PlacedPiece Piece)>();

        public readonly int ZoneX, ZoneZ;
        public readonly uint Print;
        public readonly PlacedPiece[] Pieces;

        /// <summary>Pieces that carry their own light.</summary>
        public readonly PlacedPiece[] Glows;

        public readonly ZoneEdit Edit;
        /// <summary>
        /// Null once the zone is parsed, and for a zone that never had compilers.
        /// </summary>
        public readonly byte[][] Compilers;

        public ZoneBuildings(int zoneX, int zoneZ, uint print, PlacedPiece[] pieces, ZoneEdit edit)
            : this(zoneX, zoneZ, print, pieces, None, edit, null)
        {
        }

        public ZoneBuildings(int zoneX, int zoneZ, uint print, PlacedPiece[] pieces, PlacedPiece[] glows, ZoneEdit edit)
            : this(zoneX, zoneZ, print, pieces, glows, edit, null)
        {
        }

        private ZoneBuildings(int zoneX, int zoneZ, uint print, PlacedPiece[] pieces, PlacedPiece[] glows,
            ZoneEdit edit, byte[][] compilers)
        {
            ZoneX = zoneX;
            ZoneZ = zoneZ;
            Print = print;
            Pieces = pieces;
            Glows = glows ?? None;
            Edit = edit;
            Compilers = compilers;
        }

        public static ZoneBuildings Unparsed(int zoneX, int zoneZ, uint print, PlacedPiece[] pieces, byte[][] compilers,
            PlacedPiece[] glows = null)
        {
            // An empty compiler array is stored as null, so a zone with no land data counts as
            // parsed and can go straight into a cell.
            return new ZoneBuildings(zoneX, zoneZ, print, pieces, glows, null,
                compilers != null && compilers.Length > 0 ? compilers : null);
        }

        /// <summary>Resolves the compilers this zone still holds; the ones that fail to parse are counted in <paramref name="bad"/>.</summary>
        public ZoneBuildings Parsed(out int bad)
        {
            // Returns the zone itself when it holds no compilers, because it is already parsed.
            bad = 0;
            if (Compilers == null)
            {
                return this;
            }

            var edits = new List<ZoneEdit>(Compilers.Length);
            foreach (var bytes in Compilers)
            {
                try
                {
                    edits.Add(TerrainCompData.Parse(ZoneX, ZoneZ, bytes));
                }
                catch (InvalidDataException)
                {
                    // Only InvalidDataException is counted as a bad compiler; any other exception
                    // leaves this method.
                    bad++;
                }
            }

            var edit = TerrainCompData.Pick(edits);
            // The result holds no compilers, and an empty edit is stored as null so it does not
            // make the zone look non-empty.
            return new ZoneBuildings(ZoneX, ZoneZ, Print, Pieces, Glows, edit != null && !edit.IsEmpty ? edit : null);
        }

        /// <summary>
        /// A zone that still holds compilers is never empty, even with no pieces, because its land
        /// edit is not yet known.
        /// </summary>
        public bool IsEmpty => Pieces.Length == 0 && Glows.Length == 0 && (Edit == null || Edit.IsEmpty) &&
                               Compilers == null;

        /// <summary>FNV-1a over every piece the zone holds. Unordered within the zone, so it matches across machines.</summary>
        public static uint PrintOf(List<(long User, uint Id, PlacedPiece Piece)> pieces, List<(long User, uint Id, uint First)> compilers)
        {
            return PrintOf(pieces, NoGlows, compilers);
        }

        public static uint PrintOf(List<(long User, uint Id, PlacedPiece Piece)> pieces,
            List<(long User, uint Id, PlacedPiece Piece)> glows, List<(long User, uint Id, uint First)> compilers)
        {
            if (pieces.Count == 0 && glows.Count == 0 && compilers.Count == 0)
            {
                // Zero is returned only here; the final step turns a computed 0 into 1, so 0
                // always means nothing to hash.
                return 0;
            }

            // Sorts the caller's list in place, by User, then Id, then First.
            compilers.Sort();
            // 2166136261 and the 16777619 used in Mix are the 32-bit FNV offset basis and prime.
            var h = Placed(2166136261u, pieces);

            // The glows shift the sum only when there are some, so a zone without any keeps the hash of its
            // pieces alone.
            if (glows.Count > 0)
            {
                // A separator constant goes in before the glows, so a list boundary enters the
                // hash.
                h = Placed(Mix(h, 397397u), glows);
            }

            // This separator is mixed in even when there are no compilers.
            h = Mix(h, 12648430u);
            foreach (var c in compilers)
            {
                h = Id(h, c.User, c.Id);
                h = Mix(h, c.First);
            }

            return h == 0 ? 1u : h;
        }

        /// <summary>Hashed in a fixed order whatever the two lists hold, so two sums of the same objects match.</summary>
        private static uint Placed(uint h, List<(long User, uint Id, PlacedPiece Piece)> placed)
        {
            // Sorts the caller's list in place by owner and then id, which makes the input order
            // irrelevant.
            placed.Sort((p, q) => p.User != q.User ? p.User.CompareTo(q.User) : p.Id.CompareTo(q.Id));
            foreach (var p in placed)
            {
                h = Id(h, p.User, p.Id);
                h = Mix(h, (uint)p.Piece.Prefab);
                h = Mix(h, Bits(p.Piece.X));
                h = Mix(h, Bits(p.Piece.Y));
                h = Mix(h, Bits(p.Piece.Z));
                h = Mix(h, Bits(p.Piece.Qx));
                h = Mix(h, Bits(p.Piece.Qy));
                h = Mix(h, Bits(p.Piece.Qz));
                h = Mix(h, Bits(p.Piece.Qw));
                // Scale is hashed only for scaled pieces, so an unscaled piece hashes without its
                // all-zero scale fields.
                if (p.Piece.Scaled)
                {
                    h = Mix(h, Bits(p.Piece.Sx));
                    h = Mix(h, Bits(p.Piece.Sy));
                    h = Mix(h, Bits(p.Piece.Sz));
                }
            }

            return h;
        }

        /// <summary>The id with the owner folded in, since an id alone does not tell two owners apart.</summary>
        private static uint Id(uint h, long user, uint id)
        {
            // The 64-bit owner is folded in as its low and then its high 32 bits, each as four
            // bytes, followed by the id.
            return Mix(Mix(Mix(h, (uint)user), (uint)(user >> 32)), id);
        }

        /// <summary>The float's bit pattern, so two zones that store the same value agree.</summary>
        private static uint Bits(float f)
        {
            // Uses bit patterns, so 0 and -0 hash differently even though == treats them as equal.
            return unchecked((uint)BitConverter.SingleToInt32Bits(f));
        }

        private static uint Mix(uint h, uint v)
        {
            for (var i = 0; i < 4; i++)
            {
                // One FNV-1a step per byte, lowest byte first: xor in the byte, then multiply by
                // the prime, letting the product wrap.
                h = unchecked(h ^ ((v >> (8 * i)) & 0xFF)) * 16777619u;
            }

            return h;
        }
    }

    /// <summary>The buildings of the zones in one cell.</summary>
    public sealed class BuildingCell
    {
        public readonly TileKey Key;
        public readonly IReadOnlyDictionary<(int X, int Z), ZoneBuildings> Zones;

        /// <summary>
        /// Takes a Dictionary but exposes it read-only; With and WithoutInteriors always build a
        /// new map, so an existing cell never changes.
        /// </summary>
        private BuildingCell(TileKey key, Dictionary<(int X, int Z), ZoneBuildings> zones)
        {
            Key = key;
            Zones = zones;
        }

        public static BuildingCell Empty(TileKey key)
        {
            return new BuildingCell(key, new Dictionary<(int X, int Z), ZoneBuildings>());
        }

        /// <summary>
        /// Copies the current zones, then adds or replaces each given zone by its coordinates; a
        /// later duplicate overwrites an earlier one. An empty zone removes its entry instead.
        /// </summary>
        public BuildingCell With(IEnumerable<ZoneBuildings> zones)
        {
            var map = new Dictionary<(int X, int Z), ZoneBuildings>();
            foreach (var kv in Zones)
            {
                map[kv.Key] = kv.Value;
            }

            foreach (var z in zones)
            {
                // Each zone must lie in this cell and be parsed, or the call throws; this cell is
                // left unchanged because only the copy was touched.
                if (!EditMap.CellOf(z.ZoneX, z.ZoneZ).Equals(Key))
                {
                    throw new ArgumentException($"zone ({z.ZoneX}, {z.ZoneZ}) is not in cell {Key}");
                }

                if (z.Compilers != null)
                {
                    throw new ArgumentException($"zone ({z.ZoneX}, {z.ZoneZ}) has its land compilers not parsed");
                }

                if (z.IsEmpty)
                {
                    map.Remove((z.ZoneX, z.ZoneZ));
                }
                else
                {
                    map[(z.ZoneX, z.ZoneZ)] = z;
                }
            }

            return new BuildingCell(Key, map);
        }

        /// <summary>
        /// This cell without the pieces and glows at the height interiors are built at; the same cell when it holds none.
        /// </summary>
        public BuildingCell WithoutInteriors()
        {
            // Anything placed at or above InteriorHeight counts as interior.
            static bool Interior(PlacedPiece p) => p.Y >= ZoneBuildingsReader.InteriorHeight;
            // Returns the same instance when there is nothing to strip.
            if (!Zones.Values.Any(z => z.Pieces.Any(Interior) || z.Glows.Any(Interior))) return this;
            var map = new Dictionary<(int X, int Z), ZoneBuildings>();
            foreach (var kv in Zones)
            {
                var z = kv.Value;
                // The kept zone keeps its old Print and Edit, so the print still covers the
                // removed interior pieces; a zone left empty is dropped.
                var kept = new ZoneBuildings(z.ZoneX, z.ZoneZ, z.Print, z.Pieces.Where(p => !Interior(p)).ToArray(), z.Glows.Where(p => !Interior(p)).ToArray(), z.Edit);
                if (!kept.IsEmpty) map[kv.Key] = kept;
            }

            return new BuildingCell(Key, map);
        }

        public IEnumerable<ZoneEdit> Edits
        {
            // Evaluated again on each enumeration; zones without an edit, or with an empty one,
            // are skipped.
            get { return Zones.Values.Where(z => z.Edit != null && !z.Edit.IsEmpty).Select(z => z.Edit); }
        }
    }
}

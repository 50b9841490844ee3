using System;
using System.Collections.Generic;

namespace FarLands
{
    /// <summary>
    /// The tile lattice of every detail level, and which tiles a camera
    /// position needs.
    /// </summary>
    public static class TileGrid
    {
        /// <summary>Quads per tile edge.</summary>
        public const int Quads = 64;
        /// <summary>
        /// Adjacent tiles share their edge row of vertices, hence one more than the quads.
        /// </summary>
        public const int Verts = Quads + 1;
        /// <summary>Quads per tile edge, as the mesh layout and surface read it.</summary>
        public const int GridSize = Quads;
        /// <summary>Metres between samples at level 0.</summary>
        public const float BaseSpacing = 8f;
        /// <summary>Coarsest detail level.</summary>
        public const int MaxLevel = 6;
        /// <summary>Finest detail level.</summary>
        public const int MinLevel = -2;
        public const float NearReach = 600f;
        public const float NearStep = 64f;
        public const float NearSlack = 96f;
        public const float GameWorldRadius = 10500f;

        /// <summary>Tiles whose footprint lies further than this from the
        /// world's centre are never selected.</summary>
        public static float WorldRadius { get; set; } = 10500f;

        /// <summary>Metres between samples at a level: each level up doubles
        /// it, each level down halves it.</summary>
        public static float Spacing(int level)
        {
            // Levels -2..6 give 2, 4, 8 ... 512 metres. At level 0 a tile is 8 x 64 = 512 metres
            // across.
            if (level < 0)
                return BaseSpacing / (1 << -level);
            return BaseSpacing * (1 << level);
        }

        /// <summary>The finest level in use for a wanted near spacing.</summary>
        public static int FinestLevel(float nearSpacing)
        {
            // For example, a near spacing of 3 gives level -1. Anything above 5 gives level 0.
            if (nearSpacing <= 2.5f)
                return -2;
            return nearSpacing <= 5f ? -1 : 0;
        }
        /// <summary>World size of a level's tile, both ways.</summary>
        public static float Size(int level) => Spacing(level) * NearStep;

        /// <summary>World X of a tile's sample (0,0) corner.</summary>
        public static float MinX(TileKey k) => k.X * Size(k.Level);
        public static float MinZ(TileKey k) => k.Z * Size(k.Level);

        /// <summary>Euclidean distance from a world position to a tile's
        /// footprint: zero inside it, otherwise the way back to its edge.</summary>
        public static float Distance(TileKey k, float x, float z)
        {
            float size = Size(k.Level);
            float minX = MinX(k);
            float minZ = MinZ(k);
            // Zero inside on each axis. For example, level 0 tile (0,0) spans 0..512, and a point
            // at (600, 100) is 88 away.
            float dx = Math.Max(Math.Max(minX - x, 0f), x - (minX + size));
            float dz = Math.Max(Math.Max(minZ - z, 0f), z - (minZ + size));
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// The tiles LOD requires for a camera at world position (cx, cz),
        /// all within a square of side 2*reach. A tile above level 0 is
        /// subdivided while it is nearer than splitFactor * Size(level) to
        /// the camera; a tile at level 0 or below, down to the finest level,
        /// while it is nearer than <see cref="NearSplit"/> to (nearX, nearZ),
        /// which defaults to the camera.
        /// </summary>
        public static List<TileKey> Select(float cx, float cz, float reach, float splitFactor,
            float nearSpacing = BaseSpacing, float nearX = float.NaN, float nearZ = float.NaN)
        {
            int finest = FinestLevel(nearSpacing);
            if (float.IsNaN(nearX) || float.IsNaN(nearZ)) { nearX = cx; nearZ = cz; }
            var result = new List<TileKey>();
            float coarsest = Size(MaxLevel);
            // Floor keeps negative positions on the correct tile. Position -1 is tile -1, not 0.
            int tx0 = (int)Math.Floor((cx - reach) / coarsest);
            int tx1 = (int)Math.Floor((cx + reach) / coarsest);
            int tz0 = (int)Math.Floor((cz - reach) / coarsest);
            int tz1 = (int)Math.Floor((cz + reach) / coarsest);
            for (int i = tx0; i <= tx1; i++)
                for (int j = tz0; j <= tz1; j++)
                    Visit(new TileKey(MaxLevel, i, j), cx, cz, nearX, nearZ, reach, splitFactor, finest, result);
            return result;
        }

        /// <summary>How near a tile at or below level 0 must be to the near
        /// point to be subdivided.</summary>
        public static float NearSplit(int level, int finest)
            => NearReach * (1 << level - 1 - finest) + NearSlack;

        static void Visit(TileKey k, float cx, float cz, float nearX, float nearZ,
            float reach, float split, int finest, List<TileKey> result)
        {
            // A tile is dropped whole if it misses the reach square or lies entirely beyond
            // WorldRadius from the origin.
            if (!Overlaps(k, cx, cz, reach) || Distance(k, 0, 0) > WorldRadius)
                return;
            // For example, with splitFactor 2, a level 1 tile (1024 metres) splits while the
            // camera is within 2048 metres of it.
            bool done = k.Level > 0
                ? Distance(k, cx, cz) >= split * Size(k.Level)
                : k.Level <= finest || Distance(k, nearX, nearZ) >= NearSplit(k.Level, finest);
            if (done)
            {
                result.Add(k);
                return;
            }
            int childLevel = k.Level - 1;
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    Visit(new TileKey(childLevel, k.X * 2 + i, k.Z * 2 + j),
                        cx, cz, nearX, nearZ, reach, split, finest, result);
        }

        static bool Overlaps(TileKey k, float cx, float cz, float reach)
        {
            float size = Size(k.Level);
            float minX = MinX(k);
            float minZ = MinZ(k);
            // The comparisons are strict, so a tile that only touches the square's edge is left
            // out.
            return minX < cx + reach && minX + size > cx - reach
                && minZ < cz + reach && minZ + size > cz - reach;
        }

    }
}

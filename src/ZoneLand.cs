using System;

namespace FarLands
{
    /// <summary>
    /// One 64x64 zone of the land, centred on world zone (zoneX * 64, zoneZ * 64): its corner
    /// biomes, point biome by the corners' weighted vote, heights blended between the corner
    /// biomes, the vegetation mask, the ocean depth and the surface normal.
    /// </summary>
    public sealed class ZoneLand
    {
        public const float ZoneSize = 64f;
        /// <summary>
        /// Heights are absolute, and altitude and ocean depth are measured from this level.
        /// </summary>
        public const float WaterLevel = 30f;

        /// <summary>
        /// Grid vertices run from 0 to 64 along each axis.
        /// </summary>
        const int Width = 64;

        readonly IVegetationWorld _world;
        readonly bool _uniform;
        readonly int[] _corners = new int[4]; // (X0, Z0), (X0 + 64, Z0), (X0, Z0 + 64), (X0 + 64, Z0 + 64)
        readonly float[] _ocean = new float[4]; // ocean depth at the corner vertices
        /// <summary>
        /// Biome refills this shared scratch, so one ZoneLand must not answer Biome on two threads
        /// at once.
        /// </summary>
        readonly float[] _weights = new float[IndexBiomes.Length]; // Biome()'s corner histogram

        /// <summary>Biome codes by weight slot; slot 0 is no biome.</summary>
        static readonly int[] IndexBiomes =
        {
            (int)Heightmap.Biome.None, (int)Heightmap.Biome.Meadows, (int)Heightmap.Biome.Swamp, (int)Heightmap.Biome.Mountain,
            (int)Heightmap.Biome.BlackForest, (int)Heightmap.Biome.Plains, (int)Heightmap.Biome.AshLands, (int)Heightmap.Biome.DeepNorth,
            (int)Heightmap.Biome.Ocean, (int)Heightmap.Biome.Mistlands,
        };

        public readonly float X0, Z0;

        public ZoneLand(IVegetationWorld world, int zoneX, int zoneZ)
        {
            _world = world;
            // X0, Z0 is the zone's low corner: zone 1 starts at 32.
            X0 = zoneX * ZoneSize - ZoneSize / 2f;
            Z0 = zoneZ * ZoneSize - ZoneSize / 2f;
            _corners[0] = world.Biome(X0, Z0);
            _corners[1] = world.Biome(X0 + ZoneSize, Z0);
            _corners[2] = world.Biome(X0, Z0 + ZoneSize);
            _corners[3] = world.Biome(X0 + ZoneSize, Z0 + ZoneSize);
            // This must be set before the ocean depths below, which blend heights through it.
            _uniform = _corners[0] == _corners[1] && _corners[0] == _corners[2] && _corners[0] == _corners[3];
            // _ocean runs (0, 64), (64, 64), (64, 0), (0, 0) in grid steps, unlike _corners.
            // OceanDepth lerps 3 to 2 along the z = 0 row and 0 to 1 along z = 64. Depth is
            // clamped to 0 above water.
            _ocean[0] = Math.Max(0f, WaterLevel - VertexHeight(0, Width, out _));
            _ocean[1] = Math.Max(0f, WaterLevel - VertexHeight(Width, Width, out _));
            _ocean[2] = Math.Max(0f, WaterLevel - VertexHeight(Width, 0, out _));
            _ocean[3] = Math.Max(0f, WaterLevel - VertexHeight(0, 0, out _));
        }

        /// <summary>Whether any of the zone's corners has one of the given biome bits.</summary>
        public bool HaveBiome(int biome) =>
            (_corners[0] & biome) != 0 || (_corners[1] & biome) != 0 ||
            (_corners[2] & biome) != 0 || (_corners[3] & biome) != 0;

        /// <summary>The zone's biome area: 2 = a single biome at every corner, 1 = a transition.</summary>
        public int BiomeArea() => AreaOf(_corners[0], _corners[1], _corners[2], _corners[3]);

        /// <summary>The same area test as <see cref="BiomeArea"/>, from the four corner biome
        /// codes directly.</summary>
        public static int AreaOf(int c0, int c1, int c2, int c3) =>
            ((c0 == c1 && c0 == c2) && c0 == c3) ? 2 : 1;

        /// <summary>Point biome by the 4-corner weighted vote, over the corners cached in
        /// this zone.</summary>
        public int Biome(float x, float z)
        {
            if (_uniform) { return _corners[0]; }
            // The normalized position is 0 at X0 and 1 at X0 + 64.
            return BiomeAt(_corners[0], _corners[1], _corners[2], _corners[3], (x - X0) / ZoneSize, (z - Z0) / ZoneSize, _weights);
        }

        /// <summary>
        /// The pure worker behind <see cref="Biome(float,float)"/>, taking the four corners and the
        /// normalized position directly. Uniform corners return at once; otherwise the caller's
        /// scratch of weights is cleared and refilled.
        /// </summary>
        public static int BiomeAt(int c0, int c1, int c2, int c3, float nx, float nz, float[] weights)
        {
            if (c0 == c1 && c0 == c2 && c0 == c3) { return c0; }
            // Only the non-uniform path touches the scratch.
            Array.Clear(weights, 0, weights.Length);
            // Codes outside IndexBiomes vote into slot 0.
            weights[Index(c0)] += Weight(nx, nz, 0f, 0f);
            weights[Index(c1)] += Weight(nx, nz, 1f, 0f);
            weights[Index(c2)] += Weight(nx, nz, 0f, 1f);
            weights[Index(c3)] += Weight(nx, nz, 1f, 1f);
            int best = 0;
            float max = -99999f;
            // Slot 0 is skipped, and only a strictly larger weight replaces best, so ties keep the
            // lower slot.
            for (int i = 1; i < weights.Length; i++)
            {
                if (weights[i] > max) { max = weights[i]; best = i; }
            }
            return IndexBiomes[best];
        }

        /// <summary>A fresh scratch sized for <see cref="BiomeAt"/>.</summary>
        public static float[] NewBiomeWeights() => new float[IndexBiomes.Length];

        /// <summary>Height at a world position: the corner biomes' heights blended by
        /// smoothstepped offsets across the zone.</summary>
        public float Height(float x, float z)
        {
            // Outside the zone the weights clamp to 0 or 1, holding the edge corners' blend.
            float sx = Weight(x - X0), sz = Weight(z - Z0);
            return Blend(x, z, sx, sz, out _);
        }

        /// <summary>
        /// The distance from a spot to the nearest zone that is not loaded, searched over the
        /// zones within <paramref name="max"/> (plus one ring), capped at <paramref name="max"/>.
        /// </summary>
        public static float CoveredRadius(float x, float z, float max, Func<int, int, bool> loaded)
        {
            // Zones are centred on multiples of 64, so ZoneOf(31.9) is 0 and ZoneOf(32) is 1.
            int cx = ZoneOf(x), cz = ZoneOf(z);
            // One extra ring covers zones whose squares reach within max: a max of 100 gives 3
            // rings, a 7 x 7 block.
            int rings = (int)Math.Ceiling(max / ZoneSize) + 1;
            float reach = max;
            for (int cz1 = cz - rings; cz1 <= cz + rings; cz1++)
            {
                for (int cx1 = cx - rings; cx1 <= cx + rings; cx1++)
                {
                    if (loaded(cx1, cz1)) { continue; }
                    // This is the distance from the spot to that zone's square, 0 inside it. With
                    // every zone loaded, the result is max.
                    float dx = Math.Max(0f, Math.Abs(x - cx1 * ZoneSize) - ZoneSize / 2f);
                    float dz = Math.Max(0f, Math.Abs(z - cz1 * ZoneSize) - ZoneSize / 2f);
                    reach = Math.Min(reach, (float)Math.Sqrt(dx * dx + dz * dz));
                }
            }
            return reach;
        }

        /// <summary>
        /// The zone a world coordinate lies in on one axis: ZoneSize wide, centred on multiples of
        /// ZoneSize.
        /// </summary>
        public static int ZoneOf(float x) => (int)Math.Floor((x + ZoneSize / 2f) / ZoneSize);

        /// <summary>
        /// Whether every zone a grid position touches is loaded: its own zone, and on a zone edge
        /// the neighbour across it (both neighbours and the diagonal at a corner).
        /// </summary>
        public static bool UnderLoaded(int x, int z, Func<int, int, bool> loaded)
        {
            // Shifting by 32 puts zone boundaries on multiples of 64: x = 32 gives t = 64, which
            // is zone 1 and on its edge with zone 0.
            int t = x + Width / 2, u = z + Width / 2;
            int zx = FloorDiv(t, Width), zz = FloorDiv(u, Width);
            // % is 0 on multiples of 64 for negative t as well, so edges are found on both sides
            // of the origin.
            bool onEdgeX = t % Width == 0, onEdgeZ = u % Width == 0;
            return loaded(zx, zz)
                && (!onEdgeX || loaded(zx - 1, zz))
                && (!onEdgeZ || loaded(zx, zz - 1))
                && (!onEdgeX || !onEdgeZ || loaded(zx - 1, zz - 1));
        }

        /// <summary>
        /// This rounds toward negative infinity: FloorDiv(-1, 64) is -1, where -1 / 64 is 0.
        /// </summary>
        static int FloorDiv(int a, int b) => a < 0 ? -(((-a) + b - 1) / b) : a / b;

        /// <summary>Blend weight at an offset along one axis: SmoothStep over [0, 64].</summary>
        public static float Weight(float offset) => SmoothStep(offset / ZoneSize);

        /// <summary>
        /// Bilinear blend of four per-corner values, tz blending the two x-lerped rows.
        /// </summary>
        public static float Blend(float v0, float v1, float v2, float v3, float tx, float tz) =>
            Lerp(Lerp(v0, v1, tx), Lerp(v2, v3, tx), tz);

        /// <summary>
        /// The vegetation mask at a world coordinate, read at the zone's grid vertex below it
        /// (clamped to the zone).
        /// </summary>
        public float VegetationMask(float x, float z)
        {
            // Floor, then clamp to 0..64: x - X0 = 10.7 reads vertex 10.
            int ix = Math.Min(Width, Math.Max(0, (int)Math.Floor(x - X0)));
            int iz = Math.Min(Width, Math.Max(0, (int)Math.Floor(z - Z0)));
            VertexHeight(ix, iz, out float mask);
            return mask;
        }

        /// <summary>
        /// The ocean's depth at a world coordinate, bilinearly over the zone-corner ocean depths
        /// at the nearest grid column and row.
        /// </summary>
        public float OceanDepth(float x, float z)
        {
            // col rounds x - X0 half up and is not clamped, so Lerp's clamp holds spots outside
            // the zone at the edge depths. x - X0 = 10.5 gives col 11 and tx 0.171875.
            int col = (int)Math.Floor((x - (X0 + Width / 2f)) + 0.5f) + Width / 2;
            int row = (int)Math.Floor((z - (Z0 + Width / 2f)) + 0.5f) + Width / 2;
            float tx = col / ZoneSize, tz = row / ZoneSize;
            float lower = Lerp(_ocean[3], _ocean[2], tx), upper = Lerp(_ocean[0], _ocean[1], tx);
            return Lerp(lower, upper, tz);
        }

        /// <summary>The surface normal's Y component at a world position.</summary>
        public float NormalY(float x, float z)
        {
            Normal(x, z, out _, out float ny, out _);
            return ny;
        }

        /// <summary>The surface normal from height differences half a unit either side.</summary>
        public void Normal(float x, float z, out float nx, out float ny, out float nz)
        {
            // Central differences over one unit give the unnormalised normal (-dx, 1, -dz).
            float dx = Height(x + 0.5f, z) - Height(x - 0.5f, z);
            float dz = Height(x, z + 0.5f) - Height(x, z - 0.5f);
            // ny is always positive: dx = 1 and dz = 0 give ny = 0.707, a 45 degree slope.
            float inverse = 1f / (float)Math.Sqrt(dx * dx + 1f + dz * dz);
            nx = -dx * inverse;
            ny = inverse;
            nz = -dz * inverse;
        }

        /// <summary>Composed terrain height at integer grid position (ix, iz); writes the
        /// blended vegetation mask there.</summary>
        float VertexHeight(int ix, int iz, out float mask)
        {
            // These are the same weights Height uses at integer offsets, so Height(X0 + ix, Z0 +
            // iz) matches this.
            float tx = SmoothStep(ix / ZoneSize), tz = SmoothStep(iz / ZoneSize);
            return Blend(X0 + ix, Z0 + iz, tx, tz, out mask);
        }

        /// <summary>
        /// The four corner biomes' heights and masks at a world position, blended bilinearly by
        /// the given weights. A uniform zone is one sample.
        /// </summary>
        float Blend(float x, float z, float tx, float tz, out float mask)
        {
            if (_uniform)
            {
                // A uniform zone takes its mask straight from the single sample.
                return _world.BiomeHeight(_corners[0], x, z, out mask);
            }
            float v0 = _world.BiomeHeight(_corners[0], x, z, out float m0);
            float v1 = _world.BiomeHeight(_corners[1], x, z, out float m1);
            float v2 = _world.BiomeHeight(_corners[2], x, z, out float m2);
            float v3 = _world.BiomeHeight(_corners[3], x, z, out float m3);
            // Mask and height share the same weights.
            mask = Blend(m0, m1, m2, m3, tx, tz);
            return Blend(v0, v1, v2, v3, tx, tz);
        }

        static int Index(int biome)
        {
            int i = Array.IndexOf(IndexBiomes, biome);
            return i >= 0 ? i : 0;
        }

        /// <summary>
        /// A corner's vote weight at a normalized position: (1.414 - distance)^3.
        /// </summary>
        static float Weight(float x, float z, float rx, float rz)
        {
            // The distance is taken in double and narrowed to float before being subtracted from
            // 1.414, which is widened from float. A corner scores about 2.827 at its own position,
            // 0.353 at the zone's centre and about 0 at the opposite corner.
            double distance = Math.Sqrt((double)(x - rx) * (x - rx) + (double)(z - rz) * (z - rz));
            double falloff = 1.4140000343322754 - (float)distance;
            return (float)(falloff * falloff * falloff);
        }

        static float SmoothStep(float x)
        {
            // The clamp to [0, 1] gives offsets outside the zone a weight of 0 or 1; 0.25 gives
            // 0.15625.
            double t = Math.Min(1.0, Math.Max(0.0, x));
            return (float)(t * t * (3.0 - 2.0 * t));
        }

        static float Lerp(float a, float b, float t)
        {
            // Endpoints are returned exactly for t at or beyond 0 or 1.
            if (t <= 0f) { return a; }
            if (t >= 1f) { return b; }
            return (float)(a * (1.0 - t) + b * (double)t);
        }
    }
}

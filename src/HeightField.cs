/*
 * Rasterises terrain tiles into a square grid of height texels centred on a point, and samples the
 * grid bilinearly. Build fills every texel with None, then each tile writes the texels whose
 * centres fall inside its square. Texels no tile covers stay None, and where tiles overlap, the
 * later tile in the sequence wins.
 */
using System;
using System.Collections.Generic;

namespace FarLands
{
    /// <summary>
    /// Tile heights sampled on a square grid of texels.
    /// </summary>
    public sealed class HeightField
    {
        /// <summary>
        /// Marks a texel that no tile covered.
        /// </summary>
        public const float None = -10000f;

        public readonly float OriginX, OriginZ;
        public readonly float Texel;
        public readonly int Size;
        public readonly float[] Heights;

        public HeightField(float originX, float originZ, float texel, int size, float[] heights = null)
        {
            if (heights != null && heights.Length != size * size)
                throw new ArgumentException($"{heights.Length} heights for a {size}x{size} field");
            OriginX = originX;
            OriginZ = originZ;
            Texel = texel;
            Size = size;
            // A passed array is kept as is, not copied, so Build can reuse a caller's buffer.
            Heights = heights ?? new float[size * size];
        }

        /// <summary>Over <paramref name="reach"/> metres of <paramref name="cx"/>, <paramref name="cz"/>, <paramref name="size"/> texels a side. <paramref name="into"/>, if given and of that many texels, is painted instead.</summary>
        public static HeightField Build(IEnumerable<TerrainTile> tiles, float cx, float cz, float reach, int size, float[] into = null)
        {
            // Example: reach 1000 and size 256 give texels of 7.8125 m, with the field spanning cx
            // − 1000 to cx + 1000.
            float texel = 2 * reach / size;
            var field = new HeightField(cx - reach, cz - reach, texel, size, into);
            // A reused buffer is reset to None first, so heights from a previous build do not
            // survive.
            for (int i = 0; i < field.Heights.Length; i++) field.Heights[i] = None;

            foreach (var tile in tiles) field.Paint(tile);
            return field;
        }

        /// <summary>
        /// Writes the texels the tile's square covers with the tile's own height there.
        /// </summary>
        void Paint(TerrainTile tile)
        {
            var k = tile.Key;
            float size = TileGrid.Size(k.Level);
            float x0 = TileGrid.MinX(k), z0 = TileGrid.MinZ(k);
            // Texel i's centre is OriginX + (i + 0.5) × Texel. The ceiling gives the first index
            // whose centre is at or past the tile's edge, and the floor gives the last at or
            // before the far edge. Both edges count, so a centre exactly on a shared edge is
            // written by both tiles and the later one wins.
            int i0 = Math.Max(0, (int)Math.Ceiling((x0 - OriginX) / Texel - 0.5f));
            int i1 = Math.Min(Size - 1, (int)Math.Floor((x0 + size - OriginX) / Texel - 0.5f));
            int j0 = Math.Max(0, (int)Math.Ceiling((z0 - OriginZ) / Texel - 0.5f));
            // Clamped to the grid. A tile entirely outside gives an empty range and writes
            // nothing.
            int j1 = Math.Min(Size - 1, (int)Math.Floor((z0 + size - OriginZ) / Texel - 0.5f));
            for (int j = j0; j <= j1; j++)
            {
                float z = OriginZ + (j + 0.5f) * Texel;
                for (int i = i0; i <= i1; i++)
                    Heights[j * Size + i] = TileSurface.Height(tile, OriginX + (i + 0.5f) * Texel, z);
            }
        }

        /// <summary>Bilinear, clamped at the texel centres' extent. None mixes into the answer where a corner is one.</summary>
        public float Sample(float x, float z)
        {
            // Position in texel-centre units, clamped so points beyond the outer centres take the
            // edge value.
            float fx = Math.Max(0, Math.Min(Size - 1, (x - OriginX) / Texel - 0.5f));
            float fz = Math.Max(0, Math.Min(Size - 1, (z - OriginZ) / Texel - 0.5f));
            // Capping at Size − 2 keeps i + 1 in range: at the far edge, i is Size − 2 and u is 1.
            // This needs a Size of at least 2.
            int i = Math.Min((int)fx, Size - 2), j = Math.Min((int)fz, Size - 2);
            float u = fx - i, v = fz - j;
            int o = j * Size + i;
            float a = Heights[o] + (Heights[o + 1] - Heights[o]) * u;
            float b = Heights[o + Size] + (Heights[o + Size + 1] - Heights[o + Size]) * u;
            // None is blended as a number: half-way between 50 and None gives −4975.
            return a + (b - a) * v;
        }
    }
}

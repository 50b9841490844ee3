using System;

namespace FarLands
{
    /// <summary>
    /// One tile, as the builder delivers it: heights, normals, colours and
    /// the ground mask over a 65x65 sample grid in world space. Edits and
    /// paint are already in the heights and the mask.
    /// </summary>
    public sealed class TerrainTile
    {
        public readonly TileKey Key;
        /// <summary>65x65, world Y.</summary>
        public readonly float[] Heights;
        /// <summary>65x65x3, unit world normals (what a Unity mesh wants).</summary>
        public readonly float[] Normals;
        /// <summary>
        /// This array is 65x65 like Heights. The constructor checks the size of all four arrays.
        /// </summary>
        public readonly uint[] Colors;
        /// <summary>65x65, one mask value per sample.</summary>
        public readonly uint[] Mask;

        /// <summary>
        /// How many edit operations had been folded into this tile when it was
        /// generated. Kept in memory and on disk. Zero for a tile that has
        /// never been changed.
        /// </summary>
        public readonly uint Edits;

        /// <summary>
        /// Which recolour pass this tile's colours come from: zero for a
        /// generated or cached tile, set by <see cref="WithColours"/>.
        /// </summary>
        public int ColourEpoch { get; private set; }

        public TerrainTile(TileKey key, float[] heights, float[] normals,
            uint[] colors, uint[] mask, uint edits = 0)
        {
            // Every array must match the 65x65 grid, with three floats per sample for the normals.
            // A null or a wrong length throws, naming the key.
            var v = TileGrid.Verts;
            if (heights == null || heights.Length != v * v
                || normals == null || normals.Length != v * v * 3
                || colors == null || colors.Length != v * v
                || mask == null || mask.Length != v * v)
                throw new ArgumentException(
                    $"tile {key}: arrays do not match a {v}x{v} grid");
            // The arrays are kept as given, not copied. A tile made by WithColours shares every
            // array with this one except the colours.
            Key = key;
            Heights = heights;
            Normals = normals;
            Colors = colors;
            Mask = mask;
            Edits = edits;
        }

        /// <summary>Same tile, new colours, at the given epoch.</summary>
        public TerrainTile WithColours(uint[] colors, int epoch)
            => new TerrainTile(Key, Heights, Normals, colors, Mask,
                Edits) { ColourEpoch = epoch };
    }

}

using System;

namespace FarLands {
    // The height inside a tile: its 65 by 65 grid interpolated in position, each cell's two
    // triangles split the same way as the tile mesh, from the south-west corner's two
    // neighbours. This is what defines the land between the grid points, so where objects are
    // placed according to their height is where the finished terrain falls.
    public static class TileSurface {
        // The three grid vertices spanning the point and their weights; the weights are
        // non-negative and sum to one. A cell is split into the lower and upper triangle by the
        // diagonal between its south-east and north-west corners, the same split the tile mesh uses.
        public static void Weights(TileKey key, float x, float z,
            out int i0, out int i1, out int i2, out float w0, out float w1, out float w2) {
            var side = TileGrid.GridSize + 1;
            var spacing = TileGrid.Spacing(key.Level);
            // Grid coordinates are clamped to [0, GridSize], so a point outside the tile takes the
            // height at its nearest edge.
            var u = Math.Max(0f, Math.Min((float)TileGrid.GridSize, (x - TileGrid.MinX(key)) / spacing));
            var v = Math.Max(0f, Math.Min((float)TileGrid.GridSize, (z - TileGrid.MinZ(key)) / spacing));
            // On the far edge u equals GridSize; the last cell is used with fx = 1 rather than a
            // cell past the grid.
            var cx = Math.Min((int)u, TileGrid.GridSize - 1);
            var cz = Math.Min((int)v, TileGrid.GridSize - 1);
            var fx = u - cx;
            var fz = v - cz;
            var sw = cz * side + cx;
            var se = sw + 1;
            var nw = sw + side;
            var ne = nw + 1;
            // Example: fx = 0.25, fz = 0.5 lies in the lower triangle with weights 0.25, 0.25,
            // 0.5. On the diagonal both branches give the same height.
            if (fx + fz <= 1f) {
                i0 = sw; i1 = se; i2 = nw;
                w0 = 1f - fx - fz; w1 = fx; w2 = fz;
            } else {
                i0 = ne; i1 = nw; i2 = se;
                w0 = fx + fz - 1f; w1 = 1f - fx; w2 = 1f - fz;
            }
        }

        // The height at a position; its tile is the caller's to know, and the position within the
        // tile is clamped to the grid.
        public static float Height(TerrainTile tile, float x, float z) {
            Weights(tile.Key, x, z, out var i0, out var i1, out var i2, out var w0, out var w1, out var w2);
            // Heights is read row by row with z outer, so it must hold (GridSize + 1) squared
            // values.
            return tile.Heights[i0] * w0 + tile.Heights[i1] * w1 + tile.Heights[i2] * w2;
        }

        // Whether the position is within the tile's own grid, edges included; an edge shared
        // between neighbours counts as belonging to both.
        public static bool Covers(TileKey key, float x, float z) {
            var size = TileGrid.Size(key.Level);
            var minX = TileGrid.MinX(key);
            var minZ = TileGrid.MinZ(key);
            return x >= minX && x <= minX + size && z >= minZ && z <= minZ + size;
        }
    }
}

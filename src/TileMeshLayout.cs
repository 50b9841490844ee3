/*
 * Lays out a tile mesh's vertex buffer as the grid row by row, vertex (x, z) at z * V + x,
 * followed by four runs of V skirt vertices, and builds the matching index buffer. Indices gives
 * each grid cell two triangles and each skirt segment four, the skirt pair emitted in both
 * windings so it shows from either side.
 */
namespace FarLands {
    // The fixed triangle layout of a tile mesh: a 65 by 65 grid and its skirt.
    public static class TileMeshLayout {
        const int V = TileGrid.GridSize + 1;

        // A tile mesh: the 65 by 65 grid, then the skirt around it. The skirt's four edges copy
        // grid vertices on the border and drop 2 spacings so it hides the seam.
        public const int GridVertexCount = V * V;
        /// <summary>
        /// Each corner sits on two sides, so it appears twice among the skirt vertices, giving 4 *
        /// V of them rather than 4 * V - 4.
        /// </summary>
        public const int VertexCount = GridVertexCount + 4 * V;

        /// <summary>
        /// Side 0 is row z = 0, side 1 row z = GridSize, side 2 column x = 0, side 3 column x =
        /// GridSize; for example i = V + 3 maps to GridSize * V + 3.
        /// </summary>
        public static int SkirtSource(int i) {
            int side = i / V;
            int k = i % V;
            switch (side) {
                case 0: return k;
                case 1: return (TileGrid.GridSize * V) + k;
                case 2: return k * V;
                default: return (k * V) + TileGrid.GridSize;
            }
        }

        public static float SkirtDepth(int level) {
            return 2.0f * TileGrid.Spacing(level);
        }

        public static int[] Indices() {
            var triangles = new int[(TileGrid.GridSize * TileGrid.GridSize * 6) + (4 * TileGrid.GridSize * 12)];
            var n = 0;
            for (var z = 0; z < TileGrid.GridSize; z++) {
                for (var x = 0; x < TileGrid.GridSize; x++) {
                    // a and b are the cell's south corners, c and d its north ones; both triangles
                    // share the b to c diagonal.
                    var a = (z * V) + x;
                    var b = a + 1;
                    var c = a + V;
                    var d = c + 1;
                    triangles[n++] = a;
                    triangles[n++] = c;
                    triangles[n++] = b;
                    triangles[n++] = b;
                    triangles[n++] = c;
                    triangles[n++] = d;
                }
            }
            for (var side = 0; side < 4; side++) {
                for (var k = 0; k < TileGrid.GridSize; k++) {
                    // k stops at GridSize - 1, so k + 1 stays within the same side's run of V.
                    var o0 = SkirtSource((side * V) + k);
                    var o1 = SkirtSource((side * V) + k + 1);
                    var n0 = GridVertexCount + (side * V) + k;
                    var n1 = n0 + 1;
                    triangles[n++] = o0;
                    triangles[n++] = n0;
                    triangles[n++] = o1;
                    triangles[n++] = o1;
                    triangles[n++] = n0;
                    triangles[n++] = n1;

                    triangles[n++] = o0;
                    triangles[n++] = o1;
                    triangles[n++] = n0;
                    triangles[n++] = o1;
                    triangles[n++] = n1;
                    triangles[n++] = n0;
                }
            }
            return triangles;
        }
    }
}

/*
 * Holds a merged mesh as raw interleaved vertex bytes and an index array, with the bounds of its
 * positions measured from the merge's origin.
 */
namespace FarLands
{
    // the vertices and indices of a merge, with its bounds
    //
    // the vertex format, 28 bytes a vertex
    //   position   3 floats                                      12
    //   normal     3 signed bytes and a brightness byte           4
    //   tangent    3 signed bytes and the handedness byte         4
    //   colour     RGBA bytes                                     4
    //   uv         2 half floats                                  4
    public sealed class MergedGeometry
    {
        public int VertexCount;
        public int IndexCount;
        public int[] Indices;
        public byte[] Vertices;
        public float MinX;
        public float MinY;
        public float MinZ;
        public float MaxX;
        public float MaxY;
        public float MaxZ;

        public static class Layout
        {
            /// <summary>
            /// A vertex n starts at n × 28, so vertex 3's normal begins at 84 + 12 = 96 and its uv
            /// at 84 + 24 = 108.
            /// </summary>
            public const int Stride = 28;
            public const int Position = 0;
            public const int Normal = 12;
            public const int Tangent = 16;
            public const int Color = 20;
            public const int TexCoord0 = 24;
        }
    }
}

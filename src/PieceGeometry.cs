/*
 * Holds one model part's vertex arrays and triangle indices. The constructor checks that the
 * arrays agree in length and that every index is in range, and measures the longest side of the
 * part's bounding box.
 */
using System;

namespace FarLands
{
    // one part of one model, in the part's own space: its vertex streams and
    // triangles, checked for lengths that agree, with the longest side of its
    // bounding box
    public sealed class PieceGeometry
    {
        public readonly float[] Positions;    // 3 per vertex
        public readonly float[] Normals;      // 3 per vertex
        public readonly float[] Tangents;     // 4 per vertex, the handedness sign
        // in the w
        public readonly float[] Uvs;          // 2 per vertex
        public readonly uint[] Colors;        // per vertex, rgba; null where
        // the mesh has none
        public readonly int[] Indices;        // 3 per triangle
        public readonly float Size;           // longest bounding-box side

        public int VertexCount => Positions.Length / 3;

        public PieceGeometry(float[] positions, float[] normals,
            float[] tangents, float[] uvs, uint[] colors, int[] indices)
        {
            Positions = positions;
            Normals = normals;
            Tangents = tangents;
            Uvs = uvs;
            Colors = colors;
            Indices = indices;
            var vertices = positions.Length / 3;
            // The first test rejects a positions array whose length is not a multiple of 3: 10
            // floats give 3 vertices, and 9 is not 10.
            if (positions.Length != vertices * 3
                || normals.Length != vertices * 3
                || tangents.Length != vertices * 4
                || uvs.Length != vertices * 2
                || (colors != null && colors.Length != vertices))
                throw new ArgumentException(
                    "the vertex arrays disagree in length");
            if (indices.Length % 3 != 0)
                throw new ArgumentException(
                    "the index count is not a multiple of 3");
            // Every index is checked here, so later readers such as MeshMerge can index the vertex
            // arrays without checks of their own.
            foreach (var i in indices)
                if (i < 0 || i >= vertices)
                    throw new ArgumentException(
                        "an index lies outside the vertices");
            // An empty part keeps a Size of 0.
            if (vertices == 0)
                return;
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var minZ = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            var maxZ = float.MinValue;
            for (int i = 0; i < vertices; i++)
            {
                var x = positions[i * 3];
                var y = positions[i * 3 + 1];
                var z = positions[i * 3 + 2];
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }
            // A box from (0, 0, 0) to (2, 5, 1) has Size 5.
            Size = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
        }
    }
}

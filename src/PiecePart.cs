using UnityEngine;

namespace FarLands
{
    /// <summary>One sub-mesh with one of the piece's own materials, placed in the piece's space.</summary>
    internal sealed class PiecePart
    {
        /// <summary>The clustering cell in metres, in the piece's own space.</summary>
        public const float ClusterCell = 1f;

        public Material Material;
        public int Layer;
        public Matrix4x4 Local;
        public Mesh Mesh;
        public int SubMesh;

        /// <summary>Read from the mesh by <see cref="Read"/>; null until then.</summary>
        public PieceGeometry Geometry { get; private set; }

        /// <summary>This part's geometry clustered to <see cref="ClusterCell"/> in the piece's space, computed once.</summary>
        public PieceGeometry Clustered
        {
            get
            {
                PieceGeometry g = Geometry;
                // The cell is divided by the matrix's scale so it stays 1 m in the piece's space:
                // under a scale of 2 the mesh is clustered at 0.5 units. This stays null until
                // Read has succeeded.
                return g == null ? null : _clustered ?? (_clustered = VertexCluster.Simplify(g, ClusterCell / LargestScale(Local)));
            }
        }
        PieceGeometry _clustered;

        /// <returns>False if the mesh can't be read.</returns>
        public bool Read()
        {
            // A second Read keeps the first geometry, so Clustered stays in step with it.
            if (Geometry != null) return true;
            if (!MeshGeometry.TryRead(Mesh, SubMesh, out PieceGeometry g)) return false;
            Geometry = g;
            return true;
        }

        // The largest of the matrix's axis scales, so the cell keeps its size in the piece's space.
        static float LargestScale(Matrix4x4 m)
        {
            float s = Mathf.Max(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
            // A scale near zero would make the cell huge or infinite, so it falls back to 1.
            return s > 1e-6f ? s : 1f;
        }
    }
}

using System;
using System.Collections.Generic;

namespace FarLands
{
    /// <summary>
    /// Vertex clustering: overlay every vertex onto a coarse world grid and keep one vertex per
    /// cell and dominant normal direction (the six axis signs), so faces turned different ways
    /// keep their own vertices while near-parallel ones in a cell merge.
    /// </summary>
    public static class VertexCluster
    {
        /// <summary>
        /// Clusters <paramref name="g"/>'s mesh: one vertex per (world cell, dominant normal
        /// direction) remains, carrying that key's averaged position and attributes, with every
        /// triangle remapped onto the survivors and the collapsed or repeated triangles dropped.
        /// </summary>
        public static PieceGeometry Simplify(PieceGeometry g, float cell)
        {
            if (!(cell > 0f))
            {
                // `!(cell > 0)` catches NaN as well.
                throw new ArgumentOutOfRangeException(nameof(cell), "the cluster cell must be positive");
            }
            int n = g.VertexCount;
            // An empty mesh comes back as the same instance.
            if (n == 0) { return g; }

            // The cell plus the vertex's dominant normal sign is the key.
            var survivors = new Dictionary<(int, int, int, int), int>();
            // map[v] is the survivor index that vertex v collapses into.
            var map = new int[n];
            var count = new List<int>();
            var posSum = new List<double>();
            var normalSum = new List<double>();
            var tangentSum = new List<double>();
            var uvSum = new List<double>();
            var colorSum = new List<double>();
            for (int v = 0; v < n; v++)
            {
                float nx = g.Normals[v * 3], ny = g.Normals[v * 3 + 1], nz = g.Normals[v * 3 + 2];
                float ax = MathF.Abs(nx), ay = MathF.Abs(ny), az = MathF.Abs(nz);
                // Ties go to x, then y. Even faces mean a positive sign and odd faces a negative
                // one, so (0.5, -0.7, 0.5) gives 3.
                int face = ax >= ay && ax >= az ? (nx < 0 ? 1 : 0) :
                    ay >= az ? (ny < 0 ? 3 : 2) : (nz < 0 ? 5 : 4);
                // Floor rather than truncation keeps cells uniform across zero: with cell 1, -0.3
                // falls in cell -1, not 0.
                var key = ((int)MathF.Floor(g.Positions[v * 3] / cell),
                    (int)MathF.Floor(g.Positions[v * 3 + 1] / cell),
                    (int)MathF.Floor(g.Positions[v * 3 + 2] / cell), face);
                if (!survivors.TryGetValue(key, out int s))
                {
                    // Survivors are numbered in first-seen vertex order, so output vertices follow
                    // input order.
                    s = count.Count;
                    survivors[key] = s;
                    count.Add(0);
                    // The sums grow in lockstep: 3 slots per survivor for position and normal, 4
                    // for tangent and colour, and 2 for UV.
                    for (int i = 0; i < 3; i++) { posSum.Add(0); normalSum.Add(0); }
                    for (int i = 0; i < 4; i++) { tangentSum.Add(0); colorSum.Add(0); }
                    for (int i = 0; i < 2; i++) { uvSum.Add(0); }
                }
                map[v] = s;
                count[s]++;
                for (int i = 0; i < 3; i++)
                {
                    posSum[s * 3 + i] += g.Positions[v * 3 + i];
                    normalSum[s * 3 + i] += g.Normals[v * 3 + i];
                }
                // Tangents and Uvs are read for every vertex, so they must hold 4 and 2 values per
                // vertex.
                for (int i = 0; i < 4; i++) { tangentSum[s * 4 + i] += g.Tangents[v * 4 + i]; }
                for (int i = 0; i < 2; i++) { uvSum[s * 2 + i] += g.Uvs[v * 2 + i]; }
                // Colour channels are averaged byte by byte.
                if (g.Colors != null)
                {
                    // Each colour is one packed uint, with channel i in bits 8i to 8i+7.
                    for (int i = 0; i < 4; i++) { colorSum[s * 4 + i] += (g.Colors[v] >> (8 * i)) & 255; }
                }
            }

            int m = count.Count;
            var positions = new float[m * 3];
            var normals = new float[m * 3];
            var tangents = new float[m * 4];
            var uvs = new float[m * 2];
            var colors = g.Colors == null ? null : new uint[m];
            for (int s = 0; s < m; s++)
            {
                // count[s] is at least 1, since a survivor exists only once a vertex maps to it.
                double inverse = 1.0 / count[s];
                for (int i = 0; i < 3; i++) { positions[s * 3 + i] = (float)(posSum[s * 3 + i] * inverse); }
                Normalise(normalSum, normals, s * 3, s * 3);
                Normalise(tangentSum, tangents, s * 4, s * 4);
                // The tangent's w is the sign of the summed handedness, and a zero sum gives +1.
                tangents[s * 4 + 3] = tangentSum[s * 4 + 3] >= 0 ? 1 : -1;
                for (int i = 0; i < 2; i++) { uvs[s * 2 + i] = (float)(uvSum[s * 2 + i] * inverse); }
                if (colors != null)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Each rounded average stays within 0..255, so channels cannot overlap.
                        // The fresh array starts at zero for the OR.
                        colors[s] |= (uint)Math.Round(colorSum[s * 4 + i] * inverse) << (8 * i);
                    }
                }
            }

            var indices = new List<int>();
            var seen = new HashSet<(int, int, int)>();
            // Trailing indices short of a full triangle are ignored.
            for (int j = 0; j + 2 < g.Indices.Length; j += 3)
            {
                int a = map[g.Indices[j]], b = map[g.Indices[j + 1]], c = map[g.Indices[j + 2]];
                if (a == b || b == c || a == c || !HasArea(positions, a, b, c)) { continue; }
                int low = Math.Min(a, Math.Min(b, c)), high = Math.Max(a, Math.Max(b, c));
                // The key sorts the triangle's survivors, the middle one being the sum minus low
                // minus high: (7, 2, 5) gives (2, 5, 7). Both windings of one set share a key, and
                // the first one keeps its winding.
                if (!seen.Add((low, a + b + c - low - high, high))) { continue; }
                indices.Add(a);
                indices.Add(b);
                indices.Add(c);
            }

            return new PieceGeometry(positions, normals, tangents, uvs, colors, indices.ToArray());
        }

        /// <summary>A key's summed attribute normalised to unit length from <paramref name="from"/>;
        /// a near-cancelled one keeps zero.</summary>
        static void Normalise(List<double> sum, float[] into, int from, int to)
        {
            double x = sum[from], y = sum[from + 1], z = sum[from + 2];
            double length = Math.Sqrt(x * x + y * y + z * z);
            // Below this length the sum has cancelled, and the output keeps the array's zero.
            if (length < 1e-12) { return; }
            into[to] = (float)(x / length);
            into[to + 1] = (float)(y / length);
            into[to + 2] = (float)(z / length);
        }

        static bool HasArea(float[] p, int a, int b, int c)
        {
            float e1x = p[b * 3] - p[a * 3], e1y = p[b * 3 + 1] - p[a * 3 + 1], e1z = p[b * 3 + 2] - p[a * 3 + 2];
            float e2x = p[c * 3] - p[a * 3], e2y = p[c * 3 + 1] - p[a * 3 + 1], e2z = p[c * 3 + 2] - p[a * 3 + 2];
            float cx = e1y * e2z - e1z * e2y, cy = e1z * e2x - e1x * e2z, cz = e1x * e2y - e1y * e2x;
            // The squared cross product is (2 x area)^2, so this keeps triangles with an area
            // above 5e-8.
            return cx * cx + cy * cy + cz * cz > 1e-14f;
        }
    }
}

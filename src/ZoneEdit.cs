using System;

namespace FarLands
{
    /// <summary>
    /// One zone's worth of terrain edits: a height delta and a paint override on the zone's 65x65
    /// world-grid vertex lattice (x = X0 .. X0+64 at 1 unit). The zone's seams are shared lattice
    /// columns, so neighbouring fields match by construction.
    /// </summary>
    public sealed class ZoneEdit
    {
        /// <summary>
        /// 65 points span 64 units with both edges included, so a zone's column 64 is the same
        /// world x as the next zone's column 0.
        /// </summary>
        public const int Pitch = 65; // the lattice: x = ZoneX * 64 - 32 + col, one sample per world unit
        public const float MaxDelta = 8f;
        public const float MaxSmooth = 1f;

        public readonly int ZoneX;
        public readonly int ZoneZ;
        public readonly int Operations;
        public readonly float[] Delta; // Pitch x Pitch, index row * Pitch + col with row along z
        public readonly uint[] Paint;
        public readonly bool[] Painted;
        public readonly float Reach; // the largest |delta|
        public readonly uint Print; // 0 = empty edit

        public ZoneEdit(int zoneX, int zoneZ, int operations, float[] delta, uint[] paint, bool[] painted)
        {
            // All three arrays must hold 65 x 65 = 4225 entries.
            if (delta.Length != Pitch * Pitch || paint.Length != Pitch * Pitch || painted.Length != Pitch * Pitch)
            {
                throw new ArgumentException($"zone edit arrays must hold {Pitch * Pitch} vertices");
            }
            ZoneX = zoneX;
            ZoneZ = zoneZ;
            Operations = operations;
            // The arrays are kept, not copied, so writing to them later leaves Print and Reach
            // stale.
            Delta = delta;
            Paint = paint;
            Painted = painted;
            uint h = 2166136261;
            bool any = false;
            for (int i = 0; i < delta.Length; i++)
            {
                if (delta[i] != 0f)
                {
                    any = true;
                    Reach = Math.Max(Reach, Math.Abs(delta[i]));
                }
                // Any zero delta, negative zero included, folds as 0, so the sign of zero does not
                // change Print.
                h = (h ^ (delta[i] == 0f ? 0u : (uint)BitConverter.SingleToInt32Bits(delta[i]))) * 16777619u;
                // Paint is folded only where a point is painted, so values under unpainted points
                // leave Print alone.
                if (painted[i]) { any = true; h = (h ^ paint[i]) * 16777619u; }
                h = (h ^ (painted[i] ? 1u : 0u)) * 16777619u;
            }
            // 0 is reserved for an empty edit, so a non-empty edit hashing to 0 is stored as 1.
            Print = any ? (h == 0u ? 1u : h) : 0u;
        }

        public bool IsEmpty => Print == 0u;

        public float X0 => ZoneX * ZoneLand.ZoneSize - 32f;
        public float Z0 => ZoneZ * ZoneLand.ZoneSize - 32f;

        /// <summary>
        /// Bilinear delta at a world coordinate over the lattice points. Outside the zone: 0.
        /// </summary>
        public float DeltaAt(float x, float z)
        {
            float fx = x - X0, fz = z - Z0;
            // The negated tests also reject NaN coordinates.
            if (!(fx >= 0f) || !(fz >= 0f) || !(fx <= ZoneLand.ZoneSize) || !(fz <= ZoneLand.ZoneSize))
            {
                return 0f;
            }
            // The clamp puts the far edge in the last cell: fx = 64 gives col 63 and tx = 1.
            int col = Math.Min((int)fx, Pitch - 2), row = Math.Min((int)fz, Pitch - 2);
            float tx = fx - col, tz = fz - row;
            float d00 = Delta[row * Pitch + col], d10 = Delta[row * Pitch + col + 1];
            float d01 = Delta[(row + 1) * Pitch + col], d11 = Delta[(row + 1) * Pitch + col + 1];
            float a = d00 + (d10 - d00) * tx;
            float b = d01 + (d11 - d01) * tx;
            return a + (b - a) * tz;
        }

        /// <summary>
        /// The paint override at a world coordinate (nearest lattice point): false outside the
        /// zone or where the point is unpainted.
        /// </summary>
        public bool PaintAt(float x, float z, out uint paint)
        {
            paint = 0u;
            float fx = x - X0, fz = z - Z0;
            // Half a cell of slack around the lattice.
            if (!(fx >= -0.5f) || !(fz >= -0.5f) || !(fx <= ZoneLand.ZoneSize + 0.5f) || !(fz <= ZoneLand.ZoneSize + 0.5f))
            {
                return false;
            }
            // This rounds to the nearest lattice point and clamps to 0..64, so the half-unit slack
            // maps onto the edge points.
            int col = Math.Max(0, Math.Min(Pitch - 1, (int)Math.Floor(fx + 0.5f)));
            int row = Math.Max(0, Math.Min(Pitch - 1, (int)Math.Floor(fz + 0.5f)));
            if (!Painted[row * Pitch + col]) { return false; }
            paint = Paint[row * Pitch + col];
            return true;
        }
    }
}

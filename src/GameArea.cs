using System;

namespace FarLands
{
    /// <summary>
    /// The area the game itself builds around its focus, in zones, measured off the game's own
    /// drawing setting rather than fixed.
    /// </summary>
    public static class GameArea
    {
        /// <summary>Would a zone (dx, dz) from the focus be built by the game?</summary>
        public static bool Near(int dx, int dz, int near, bool classic)
        {
            // Chebyshev distance. A zone beyond near is never built; the focus zone always is.
            var cheb = Math.Max(Math.Abs(dx), Math.Abs(dz));
            if (cheb == 0) return true;
            if (cheb > near) return false;
            // Classic builds the full square. Otherwise a disc is built: dx² + dz² < (near +
            // 0.5)², kept in integers and long. With near 2, (2,1) gives 20 < 25 and is built;
            // (2,2) gives 32 and is not.
            return classic
                || 4L * ((long)dx * dx + (long)dz * dz) < ((long)(2 * near + 1)) * (2 * near + 1);
        }

        /// <summary>
        /// The distance from the focus to the nearest zone the game doesn't build, measured one
        /// zone in.
        /// </summary>
        public static float Edge(int near, bool classic)
        {
            near = Math.Max(0, near);
            var edge = float.MaxValue;
            // Near ignores sign, so one quadrant suffices. Going to near + 1 always reaches an
            // unbuilt zone, so the edge never stays at MaxValue.
            for (int dz = 0; dz <= near + 1; dz++)
                for (int dx = 0; dx <= near + 1; dx++)
                    if (!Near(dx, dz, near, classic))
                        edge = Math.Min(edge, Gap(Math.Max(0, dx - 1), Math.Max(0, dz - 1)));
            return edge;
        }

        /// <summary>The distance from the focus to the farthest zone the game builds.</summary>
        public static float Reach(int near, bool classic)
        {
            near = Math.Max(0, near);
            var reach = 0f;
            for (int dz = 0; dz <= near; dz++)
                for (int dx = 0; dx <= near; dx++)
                    if (Near(dx, dz, near, classic))
                        reach = Math.Max(reach, Gap(dx, dz));
            return reach;
        }

        /// <summary>A zone offset as a distance in world units.</summary>
        private static float Gap(int zonesX, int zonesZ) =>
            (float)Math.Sqrt((double)zonesX * zonesX + zonesZ * zonesZ) * 64f;
    }
}

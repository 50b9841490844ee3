/*
 * Computes how far far tiles are lowered to stay hidden under nearer land. Inside a radius they
 * get a full depth that fades linearly to zero over the last NoHiding metres. UnderDug adds an
 * allowance for dig reach, and Depth gives a distance-based depth for a surface.
 */
using System;

namespace FarLands
{
    /// <summary>
    /// How far a tile must sit below the land near the camera.
    /// </summary>
    public static class FarSink
    {
        /// <summary>The width of the stretch over which the sinking fades out.</summary>
        public const float NoHiding = 30f;

        /// <summary>How deep a tile must be sunk, with no margin.</summary>
        public static float UnderLoaded(float distance, float radius, float depth)
        {
            return UnderLoaded(distance, radius, depth, depth);
        }

        /// <summary><paramref name="deep"/> inside the fade; <paramref name="depth"/> scaled down across it; 0 at and beyond the radius.</summary>
        public static float UnderLoaded(float distance, float radius, float depth, float deep)
        {
            // Example with radius 100, so start is 70: distance 50 gives deep, 85 gives depth × 15
            // / 30 = depth / 2, and 100 or more gives 0. When deep differs from depth, the value
            // jumps at start.
            if (distance >= radius) return 0f;
            float start = radius - NoHiding;
            if (distance <= start) return deep;
            return depth * (radius - distance) / NoHiding;
        }

        /// <summary>
        /// The depth plus twice the reach beyond eight metres.
        /// </summary>
        public static float UnderDug(float depth, float reach)
        {
            // A reach up to 8 adds nothing. Example: depth 5 and reach 20 give 5 + 2 × 12 = 29.
            return depth + 2f * Math.Max(0f, reach - 8f);
        }

        public static float Depth(float distance, float hide, float height)
        {
            // near falls linearly from 80 at distance 0 to 0 at hide − 30. When hide is 30 the
            // division by zero yields an infinity or NaN, and both end as 0.
            float t = 1f - distance / (hide - 30f);
            float near = 80f * (float.IsNaN(t) ? 0f : Clamp01(t));

            float far = Clamp01((distance - 100f) * 0.005f);
            // A smoothstep of far, doubled: 0 up to 100 m, 1 at 200 m, 2 from 300 m on.
            float crown = 2f * far * far * (3f - 2f * far);

            // Heights above NoHiding have crown subtracted; others have it added. Example:
            // distance 200, hide 330, height 10 give near = 80 × (1 − 200/300) ≈ 26.7 and crown =
            // 1, so about 27.7.
            return NoHiding < height ? near - crown : near + crown;
        }

        static float Clamp01(float v) { return Math.Max(0f, Math.Min(1f, v)); }
    }
}

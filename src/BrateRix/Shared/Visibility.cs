namespace BrateRix.Shared
{
    using System;

    /// <summary>Fog density to view distance and fog height, with the Koschmieder relation 3.912 / visibility.</summary>
    internal static class Visibility
    {
        /// <summary>Clarity factor at clear fog.</summary>
        public const float ClarityClear = 5f;

        /// <summary>Clarity factor at dense fog.</summary>
        public const float ClarityDense = 8f;

        /// <summary>Fog density where the dense ramp starts.</summary>
        public const float ClearFog = 0.004f;

        /// <summary>Fog density where the dense ramp ends.</summary>
        public const float DenseFog = 0.02f;

        /// <summary>Upper limit of a reported view distance.</summary>
        public const float MaxView = 40000f;

        /// <summary>Fog height on a clear day.</summary>
        public const float HeightClear = 1200f;

        /// <summary>Fog height in full dry fog.</summary>
        public const float HeightFog = 120f;

        /// <summary>Fog height in full rain.</summary>
        public const float HeightRain = 800f;

        /// <summary>Fog height in snow with light fog.</summary>
        public const float HeightSnow = 500f;

        /// <summary>Fog height in snow with heavy fog.</summary>
        public const float HeightBlizzard = 250f;

        /// <summary>Fog density span of the snow-to-blizzard ramp.</summary>
        public const float FogFrom = 0.015f;

        /// <summary>The extinction density a view distance corresponds to under the Koschmieder model.</summary>
        public static float Koschmieder(float visibility)
        {
            // Views under 1 count as 1, capping the density at 3.912. A 1000 view gives 0.003912.
            return 3.912f / Math.Max(visibility, 1f);
        }

        /// <summary>
        /// A smooth ramp from ClarityClear to ClarityDense over the dense share of the fog.
        /// </summary>
        public static float Clarity(float fog)
        {
            var t = DenseShare(fog);
            // Smoothstep: fog 0.012 gives t = 0.5 and a clarity of 6.5.
            return ClarityClear + ((ClarityDense - ClarityClear) * t * t * (3f - (2f * t)));
        }

        /// <summary>Where a fog density sits between ClearFog (0) and DenseFog (1).</summary>
        public static float DenseShare(float fog)
        {
            return Clamp01((fog - ClearFog) / (DenseFog - ClearFog));
        }

        /// <summary>
        /// The view distance a fog density reports, scaled and capped at MaxView. No fog reports the cap;
        /// Mistlands environments skip the clarity factor.
        /// </summary>
        public static float Of(float fog, float scale, string environment = null)
        {
            // Scale is clamped to 0.1 to 10; NaN counts as 1.
            var s = Single.IsNaN(scale) ? 1f : Math.Min(10f, Math.Max(0.1f, scale));
            // Written as a negation, so NaN, zero and negative fog all report the cap.
            if (!(fog > 1e-5f))
            {
                return 40000f * s;
            }

            var clarity = OwnView(environment) ? 1f : Clarity(fog);
            // The cap comes before the scale, so the result reaches 400000 at scale 10. Fog 0.002
            // gives 3.912 / 0.002 * 5 = 9780.
            return Math.Min(40000f, (3.912f / fog) * clarity) * s;
        }

        /// <summary>
        /// Whether the environment is a Mistlands one, whose view is not raised.
        /// </summary>
        public static bool OwnView(string environment)
        {
            return environment != null && environment.StartsWith("Mistlands", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The fog height for the weather, blended between the clear, fog, rain, snow and blizzard heights.
        /// </summary>
        public static float HeightOf(float rain, float snow, float fog)
        {
            fog = Positive(fog);
            // The clear-to-fog ramp runs from 0.004 to 0.015; dry fog 0.0095 gives 660.
            var plain = Lerp(HeightClear, Visibility.HeightFog, FogShare(DryFog(rain, snow, fog)));
            var wind = Lerp(HeightSnow, HeightBlizzard, BlizzardShare(fog));
            // Rain pulls towards 800, then snow towards the snow height, so full snow outweighs
            // rain entirely.
            return Lerp(Lerp(plain, HeightRain, Clamp01(rain)), wind, Clamp01(snow));
        }

        /// <summary>Where the dry fog sits in the clear-to-fog height ramp.</summary>
        private static float FogShare(float fog)
        {
            return Clamp01((fog - ClearFog) / 0.011f);
        }

        /// <summary>The fog with the rain and snow shares taken out.</summary>
        private static float DryFog(float rain, float snow, float fog)
        {
            // Rain 0.5 halves the fog counted as dry.
            return fog * (1f - Clamp01(rain)) * (1f - Clamp01(snow));
        }

        /// <summary>Where the fog sits in the snow-to-blizzard height ramp.</summary>
        private static float BlizzardShare(float fog)
        {
            // Ramp from fog 0.03 to 0.045.
            return Clamp01((fog - 0.03f) / FogFrom);
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + ((b - a) * t);
        }

        private static float Positive(float v)
        {
            return Single.IsNaN(v) ? 0f : Math.Max(0f, v);
        }

        private static float Clamp01(float v)
        {
            return Single.IsNaN(v) ? 0f : Math.Min(1f, Math.Max(0f, v));
        }
    }
}

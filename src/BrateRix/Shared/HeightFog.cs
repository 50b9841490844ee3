namespace BrateRix.Shared
{
    using System;

    /// <summary>The haze, mist and sea mist layers and how they add up to one fog density.</summary>
    internal static class HeightFog
    {
        public const float MistVisibility = 400f;
        public const float MistHeight = 25f;
        public const float NearHazeMaxGameFog = 0.006f;
        public const float FarRate = 0.17f;
        public const float MistMaxDepth = 0.8f;
        public const float SeaMistView = 1500f;
        public const float SeaMistLayerHeight = 150f;
        public const float SeaSampleNear = 60f;
        public const float SeaSampleFar = 150f;
        public const int SeaSamples = 16;
        public const float MoonGlowBelow = -0.15f;

        public static AirLayer SeaMist(float amount, float view = SeaMistView, float height = SeaMistLayerHeight)
        {
            // A 1500 view gives a density of 3.912 / 1500, about 0.0026, times the clamped amount.
            return new AirLayer { Density = Visibility.Koschmieder(view) * Clamp01(amount), Height = height };
        }

        /// <summary>How much sea mist shows for the share of water in view.</summary>
        public static float SeaMistAmount(float waterShare)
        {
            // No sea mist below 40% water, full from 85%.
            return Smooth(0.4f, 0.85f, waterShare);
        }

        /// <summary>An optical depth that eases towards the cap instead of passing it.</summary>
        public static double MistDepth(double raw, float cap)
        {
            if (cap > 0f && raw > 0d)
            {
                // Raw equal to the cap gives cap * (1 - 1/e), about 0.63 of it. Without a positive
                // cap raw passes through, with negatives as 0.
                return cap * (1d - Math.Exp(-raw / cap));
            }

            return Math.Max(raw, 0d);
        }

        /// <summary>The far rate, raised towards 1 by dense fog, rain or snow.</summary>
        public static float FarRateFor(float rain, float snow, float fog, float rate = FarRate)
        {
            var weather = Math.Max(Visibility.DenseShare(fog), Math.Max(Clamp01(rain), Clamp01(snow)));
            rate = Clamp01(rate);
            // Rate 0.17 with weather 0.5 gives 0.17 + 0.83 * 0.5 = 0.585.
            return rate + ((1f - rate) * weather);
        }

        /// <summary>The optical depth of a near haze that fades out over its reach, up to a distance.</summary>
        public static double NearOpticalDepth(float density, float reach, float distance)
        {
            // Negated tests, so NaN inputs give 0.
            if (!(density > 0f) || !(reach > 0f) || !(distance > 0f) || Single.IsInfinity(density))
            {
                return 0d;
            }

            if (Single.IsInfinity(distance))
            {
                // The limit of the formula below as distance grows.
                return (double)density * reach;
            }

            return (double)density * reach * (1d - Math.Exp(-(double)distance / reach));
        }

        /// <summary>The even density that gives the near haze's optical depth over twice its reach.</summary>
        public static double NearEquivalentDensity(float density, float reach)
        {
            if (!(reach > 0f))
            {
                return 0d;
            }

            // Over twice the reach the depth is about 0.865 * density * reach, so the result is
            // about 0.43 * density.
            return NearOpticalDepth(density, reach, 2f * reach) / (2d * reach);
        }

        public static AirLayer Haze(float view, float height)
        {
            return new AirLayer { Density = Visibility.Koschmieder(view), Height = height };
        }

        public static AirLayer Mist(float amount)
        {
            return new AirLayer { Density = Visibility.Koschmieder(MistVisibility) * amount, Height = MistHeight };
        }

        /// <summary>The density all layers give at a height, with the near haze as an even density.</summary>
        public static float BuiltInDensity(in AirLayer haze, in AirLayer mist, float near, float nearReach, float aboveSea,
            in AirLayer sea = default)
        {
            return haze.At(aboveSea) + mist.At(aboveSea) + sea.At(aboveSea) +
                   (float)NearEquivalentDensity(near, nearReach);
        }

        /// <summary>The mean density all layers give looking from a height down to the sea.</summary>
        public static float SeaViewDensity(in AirLayer haze, in AirLayer mist, in AirLayer sea, float near, float nearReach,
            float aboveSea)
        {
            return haze.MeanToSea(aboveSea) + mist.MeanToSea(aboveSea) + sea.MeanToSea(aboveSea) +
                   (float)NearEquivalentDensity(near, nearReach);
        }

        /// <summary>
        /// The unit direction of the glow for a sky light: the light itself, or its opposite once it has sunk
        /// below MoonGlowBelow. Straight up when the direction has no length.
        /// </summary>
        public static void GlowDirection(float sx, float sy, float sz, out float x, out float y, out float z)
        {
            var length = (float)Math.Sqrt((sx * sx) + (sy * sy) + (sz * sz));
            // A NaN component fails this test too and gives straight up.
            if (!(length > 1e-05f))
            {
                x = 0f;
                y = 1f;
                z = 0f;
                return;
            }

            // A light at (0, -1, 0) has sunk below -0.15 and glows from (0, 1, 0).
            var sign = sy / length < MoonGlowBelow ? -1f : 1f;
            x = sign * sx / length;
            y = sign * sy / length;
            z = sign * sz / length;
        }

        /// <summary>The morning mist for the time of day, thinned by rain and snow.</summary>
        public static float MistAmount(float dayFraction, float morningMist, float rain, float snow)
        {
            // Mist rises over day fractions 0.2 to 0.25 and fades over 0.32 to 0.42; outside 0.2
            // to 0.42 it is zero.
            var rise = Smooth(0.2f, 0.25f, dayFraction);
            var fall = 1f - Smooth(0.32f, 0.42f, dayFraction);
            return Clamp01(morningMist) * rise * fall * (1f - Clamp01(rain)) * (1f - Clamp01(snow));
        }

        private static float Smooth(float from, float to, float x)
        {
            var t = Clamp01((x - from) / (to - from));
            return t * t * (3f - (2f * t));
        }

        private static float Clamp01(float v)
        {
            return Single.IsNaN(v) ? 0f : Math.Min(1f, Math.Max(0f, v));
        }
    }
}

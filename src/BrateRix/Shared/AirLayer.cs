namespace BrateRix.Shared
{
    using System;

    /// <summary>An exponential air layer: a density at sea level that falls off with height.</summary>
    internal struct AirLayer
    {
        public float Density;
        public float Height;

        /// <summary>The density at a height above sea level.</summary>
        public float At(float aboveSea)
        {
            var height = Single.IsNaN(aboveSea) ? 0f : aboveSea;
            // Heights under -200 count as -200, and layer heights under 1 count as 1.
            return Density * (float)Math.Exp(-Math.Max(-200f, height) / Math.Max(Height, 1f));
        }

        /// <summary>The mean density along a vertical line from a height down to sea level.</summary>
        public float MeanToSea(float aboveSea)
        {
            var height = Single.IsNaN(aboveSea) ? 0f : aboveSea;
            var scale = Math.Max(Height, 1f);
            // Below 1% of the layer height the local density stands in, which avoids dividing by a
            // height near zero.
            if (height < 0.01f * scale)
            {
                return At(height);
            }

            return Density * (float)((double)scale / height * (1d - Math.Exp(-(double)height / scale)));
        }
    }
}

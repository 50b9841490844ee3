namespace BrateRix.Shared
{
    using System;

    /// <summary>The three haze settings, compared with a small tolerance.</summary>
    public readonly struct HazeValues : IEquatable<HazeValues>
    {
        public readonly float NearHaze;
        public readonly float NearHazeDistance;
        public readonly float FarLandsHaze;

        public HazeValues(float nearHaze, float nearHazeDistance, float farLandsHaze)
        {
            NearHaze = nearHaze;
            NearHazeDistance = nearHazeDistance;
            FarLandsHaze = farLandsHaze;
        }

        public bool Equals(HazeValues o)
        {
            // Near hazes within 0.005 and distances within 0.5 count as equal, e.g. 180 and 180.4.
            return Math.Abs(NearHaze - o.NearHaze) < 0.005f &&
                   Math.Abs(NearHazeDistance - o.NearHazeDistance) < 0.5f &&
                   Math.Abs(FarLandsHaze - o.FarLandsHaze) < 0.005f;
        }

        public override bool Equals(object o)
        {
            return o is HazeValues && Equals((HazeValues)o);
        }

        public override int GetHashCode()
        {
            // Tolerant equality allows no field to feed the hash, so all values share one.
            return 0;
        }
    }
}

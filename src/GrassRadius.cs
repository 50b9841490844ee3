using BrateRix.Shared;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// FarLands' claim on the game's grass circle: the GrassDistance setting, passed on to
    /// GrassRadiusClaims while it is wanted, and let go of otherwise.
    /// </summary>
    internal static class GrassRadius
    {
        // The rank of FarLands' claim among the mods that claim the circle.
        private const int Rank = 1;

        // The radius last passed on; 0 while nothing is claimed.
        private static float _claimed;

        /// <summary>A distance above 0, on a device that can run the GPU grass it needs.</summary>
        public static bool Wanted => FarLandsPlugin.GrassDistance != null && FarLandsPlugin.GrassDistance.Value > 0f
                                     && SystemInfo.supportsComputeShaders;

        /// <summary>Claims the set radius, or lets it go when it is not wanted; only a change is passed on.</summary>
        public static void Bind()
        {
            float radius = Wanted ? FarLandsPlugin.GrassDistance.Value : 0f;
            if (radius == _claimed)
                return;
            if (radius > 0f)
                GrassRadiusClaims.Claim(FarLandsPlugin.Guid, Rank, radius);
            else
                GrassRadiusClaims.Release(FarLandsPlugin.Guid);
            _claimed = radius;
        }

        /// <summary>Lets go of the claim, so the game's own circle comes back.</summary>
        public static void Restore()
        {
            if (_claimed == 0f)
                return;
            GrassRadiusClaims.Release(FarLandsPlugin.Guid);
            _claimed = 0f;
        }
    }
}

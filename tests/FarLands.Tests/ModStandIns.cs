// Stand-ins for the other mods FarLands links with, for the tests: only the members it reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;

namespace WorldRegionShader
{
    /// <summary>The continents mod's shader API: its mode, ring scale and the game shaders it covers.</summary>
    public static class API
    {
        public static int Version = 1;
        public static string Mode { get; set; } = "off";
        public static float RingScale { get; set; } = 1f;
        public static IReadOnlyList<string> CoveredShaders { get; set; } = new[] { "Custom/Heightmap", "Custom/Piece" };
        public static event Action Changed;
    }
}

namespace Seasonality
{
    /// <summary>The seasons mod's plug-in, whose change of season FarLands follows.</summary>
    [BepInPlugin("RustyMods.Seasonality", "Seasonality", "1.0.0")]
    public class SeasonalityPlugin : BaseUnityPlugin
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSeasonChange() { }
    }
}

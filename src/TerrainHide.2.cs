using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarLands;

/// <summary>Where the game's land stops: the game's own LOD hide distance when
/// it has one, else the near simulation distance in zone diagonals.</summary>
internal static class TerrainHide
{
    private static readonly System.Func<float> GameDistance;

    public static float Distance()
    {
        // 128 is used until networking and the zone system exist.
        if (ZNet.instance == null || ZoneSystem.instance == null) return 128f;
        if (GameDistance != null) return GameDistance();
        float zone = ZoneSystem.instance.m_zoneSize;
        int simulation = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        // With zones of 64 and a simulation distance of 2: √(64² × 2) ≈ 90.5, times 2 ≈ 181. At
        // least one diagonal is used even when the distance is 0.
        return Mathf.Max(1, simulation) * Mathf.Sqrt(zone * zone * 2f);
    }

    static TerrainHide()
    {
        // Looked up by name once; without it, the fallback below is used.
        MethodInfo method = AccessTools.Method(typeof(Heightmap), "GetLodHideDistance");
        GameDistance = method != null
            ? AccessTools.MethodDelegate<System.Func<float>>(method)
            : null;
    }
}

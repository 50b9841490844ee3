/*
 * Binds Heightmap.GetLodHideDistance once, in the static constructor, as a delegate. Distance
 * calls it when it was found and otherwise computes a value from zone size and near simulation
 * distance.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarLands;

/// <summary>
/// The distance past which the game hides its terrain LOD (Heightmap.GetLodHideDistance, bound by name).
/// Where that method is missing, it is worked out from the zone size and the near simulation distance.
/// </summary>
internal static class TerrainHide
{
    private static readonly Func<float> GameDistance;

    /// <summary>The game's terrain hide distance; 128 with no world.</summary>
    public static float Distance()
    {
        if (ZNet.instance == null || ZoneSystem.instance == null) return 128f;
        if (GameDistance != null) return GameDistance();
        float zone = ZoneSystem.instance.m_zoneSize;
        // Zone diagonal times near distance, at least 1: a 64 m zone gives sqrt(8192) ≈ 90.5, and
        // a near distance of 2 gives about 181.
        return Mathf.Max(1, ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance) * Mathf.Sqrt(zone * zone * 2);
    }
    static TerrainHide()
    {
        MethodInfo method = AccessTools.Method(typeof(Heightmap), "GetLodHideDistance");
        GameDistance = method != null ? AccessTools.MethodDelegate<Func<float>>(method, null, true) : null;
    }
}

/*
 * Holds one process-wide area, made of a centre on the X–Z plane, a size and an update step, which
 * Set publishes and marks active.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using BrateRix.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FarLands;

public static class FarLandsReach {
    public static bool Active { get; private set; }
    public static float CenterX { get; private set; }
    public static float CenterZ { get; private set; }
    public static float Size { get; private set; }
    public static float UpdateStep { get; private set; }

    internal static void Set(float centerX, float centerZ, float size, float updateStep) {
        CenterX = centerX;
        CenterZ = centerZ;
        Size = size;
        UpdateStep = updateStep;
        Active = true;
    }

    /// <summary>
    /// Clear lowers only Active; the last centre, size and step stay readable.
    /// </summary>
    internal static void Clear() {
        Active = false;
    }
}

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarLands;

/// <summary>
/// The loaded footprint: the game's generated-zone set with its bounds, and a circle around the camera.
/// </summary>
internal sealed class LoadedLand
{
    /// <summary>
    /// Starts at float.MaxValue so the first Refresh always places the circle.
    /// </summary>
    public float Radius { get; private set; } = float.MaxValue;
    public float CentreX { get; private set; }
    public float CentreZ { get; private set; }
    public const float Step = 4f;

    private ZoneSystem _system;
    private ICollection<Vector2s> _keys;

    /// <summary>Resolved once.</summary>
    private static readonly FieldInfo ZonesField = AccessTools.Field(typeof(ZoneSystem), "m_zones");
    private readonly HashSet<(int, int)> _zones = new();
    private Vector2s[] _scratch = new Vector2s[512];
    /// <summary>
    /// Sentinels that no real read matches, so the first read always rebuilds the set.
    /// </summary>
    private long _sum = -1;
    private int _count = -1;
    /// <summary>
    /// Min above max marks bounds that hold no zone.
    /// </summary>
    public int MinX { get; private set; } = 1;
    public int MinZ { get; private set; } = 1;
    public int MaxX { get; private set; }
    public int MaxZ { get; private set; }

    /// <summary>False when the game's generated-zone set cannot be read.</summary>
    public bool Readable => Keys() != null;

    /// <summary>
    /// Whether the game held the zone at the last change of its generated-zone set.
    /// </summary>
    public bool Has(int zoneX, int zoneZ) => _zones.Contains((zoneX, zoneZ));

    /// <summary>
    /// Moves the circle when the radius changes or the camera has gone a step from its centre, then rereads the zones.
    /// </summary>
    public void Refresh(float cameraX, float cameraZ, float radius, out bool zones, out bool circle)
    {
        // Moves once the camera is more than Step (4 units) from the centre, compared squared
        // against 16.
        circle = radius != Radius || (cameraX - CentreX) * (cameraX - CentreX) + (cameraZ - CentreZ) * (cameraZ - CentreZ) > Step * Step;
        if (circle)
        {
            CentreX = cameraX;
            CentreZ = cameraZ;
            Radius = radius;
        }
        zones = RefreshZones();
    }

    /// <summary>
    /// Fingerprints the game's zone keys by count and a sum of mixed per-key hashes; on a change, rebuilds the zone set and its bounds.
    /// Returns true when it changed.
    /// </summary>
    public bool RefreshZones()
    {
        ICollection<Vector2s> keys = Keys();
        int count = keys?.Count ?? 0;
        // Doubles the needed size to leave room for growth.
        if (_scratch.Length < count) _scratch = new Vector2s[count * 2];
        keys?.CopyTo(_scratch, 0);
        long sum = 0;
        for (int i = 0; i < count; ++i)
        {
            unchecked
            {
                // Each key is mixed on its own and the results are summed, so the fingerprint does
                // not depend on the order the keys are enumerated.
                ulong h = (uint)(_scratch[i].x * 73856093 ^ _scratch[i].y * 19349663);
                h = (h ^ (h >> 15)) * 0x9E3779B97F4A7C15UL;
                // Setting the low bit keeps every term nonzero.
                sum += (long)((h ^ (h >> 29)) | 1UL);
            }
        }
        // Two different sets with equal count and sum would be taken as unchanged.
        if (count == _count && sum == _sum) return false;
        _count = count;
        _sum = sum;
        _zones.Clear();
        int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
        for (int i = 0; i < count; ++i)
        {
            int tx = _scratch[i].x, tz = _scratch[i].y;
            _zones.Add((tx, tz));
            minX = Mathf.Min(minX, tx);
            maxX = Mathf.Max(maxX, tx);
            minZ = Mathf.Min(minZ, tz);
            maxZ = Mathf.Max(maxZ, tz);
        }
        if (count == 0)  // Empty: bounds that hold no zone
        {
            minX = minZ = 1;
            maxX = maxZ = 0;
        }
        MinX = minX; MaxX = maxX; MinZ = minZ; MaxZ = maxZ;
        return true;
    }

    private ICollection<Vector2s> Keys()
    {
        ZoneSystem instance = ZoneSystem.instance;
        // The reflected lookup runs only when the game's zone system instance changes.
        if (instance != _system)
        {
            _system = instance;
            // Null when the field is missing or its keys are not a collection of Vector2s.
            _keys = instance != null && ZonesField?.GetValue(instance) is System.Collections.IDictionary zones ? zones.Keys as ICollection<Vector2s> : null;
        }
        return FarLandsDiagnostics.LandUnreadable ? null : _keys;
    }
}

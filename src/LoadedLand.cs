/*
 * Tracks which zones the game has loaded by reading, through reflection, the keys of ZoneSystem's
 * zone map, looked up again only when the zone system instance changes. RefreshZones sums a mixed
 * hash of every key, which ignores order, and compares that sum and the count with the last read.
 * Only on a difference does it rebuild the zone set and the min/max bounds. Refresh also moves the
 * remembered camera circle when the camera has moved more than 4 units or the radius changed, and
 * reports both results separately.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarLands;

/// <summary>
/// Which zones the game has loaded, and the circle around the camera they were last looked at for.
/// </summary>
internal sealed class LoadedLand
{
    public const float Step = 4f;

    public float CentreX { get; private set; }
    public float CentreZ { get; private set; }
    /// <summary>
    /// MaxValue means the first Refresh always sets the circle.
    /// </summary>
    public float Radius { get; private set; } = float.MaxValue;
    /// <summary>
    /// Minimum above maximum (1 and 0) marks an empty range, both before the first read and when no
    /// zones are loaded.
    /// </summary>
    public int MinX { get; private set; } = 1;
    public int MinZ { get; private set; } = 1;
    public int MaxX { get; private set; }
    public int MaxZ { get; private set; }

    /// <summary>Whether this answers anything yet.  Before the game has logged anyone in it cannot, and a caller
    ///   must hold what it knows until then rather than answer about a world that is not there.</summary>
    public bool Readable => Keys() != null;

    private ZoneSystem _system;
    private ICollection<Vector2s> _keys;

    /// <summary>Whether the game has loaded the zone at this place.</summary>
    public bool Has(int zoneX, int zoneZ) => _zones.Contains((zoneX, zoneZ));

    private readonly HashSet<(int x, int z)> _zones = new();

    /// <summary>
    /// Moves the circle where the camera has gone far enough or the radius has changed, and re-reads the game's
    /// list of zones.
    /// </summary>
    public void Refresh(float cameraX, float cameraZ, float radius, out bool zones, out bool circle)
    {
        // More than 4 units of movement, compared as squares against 16: a move from (0, 0) to (3,
        // 3) gives 18 and moves the circle.
        circle = radius != Radius || (cameraX - CentreX) * (cameraX - CentreX)
            + (cameraZ - CentreZ) * (cameraZ - CentreZ) > 4f * 4f;
        if (circle)
        {
            CentreX = cameraX;
            CentreZ = cameraZ;
            Radius = radius;
        }
        // Zones are re-read on every call, whether or not the circle moved.
        zones = RefreshZones();
    }

    /// <summary>Re-reads the game's loaded zones; a sum that ignores their order tells whether the set has
    ///   changed.</summary>
    public bool RefreshZones()
    {
        var keys = Keys();
        var count = keys?.Count ?? 0;
        // Grows to twice the count, so a slowly growing zone list does not regrow the array on
        // every read.
        if (_scratch.Length < count) _scratch = new Vector2s[count * 2];
        keys?.CopyTo(_scratch, 0);
        long sum = 0;
        for (var index = 0; index < count; index++)
        {
            ulong hash = (uint)(_scratch[index].x * 73856093 ^ _scratch[index].y * 19349663);
            hash = (hash ^ (hash >> 15)) * 0x9E3779B97F4A7C15UL;
            // Each term is forced odd and the sum may wrap; addition ignores order, and together
            // with the count it detects a changed set.
            sum += (long)hash ^ (long)(hash >> 29) | 1;
        }
        // An unchanged count and sum are taken as an unchanged set, so the set and bounds are left
        // alone.
        if (count == _count && sum == _sum) return false;
        _count = count;
        _sum = sum;
        _zones.Clear();
        var minX = int.MaxValue; var maxX = int.MinValue; var minZ = int.MaxValue; var maxZ = int.MinValue;
        for (var index = 0; index < count; index++)
        {
            var x = _scratch[index].x;
            var z = _scratch[index].y;
            _zones.Add((x, z));
            minX = System.Math.Min(minX, x);
            maxX = System.Math.Max(maxX, x);
            minZ = System.Math.Min(minZ, z);
            maxZ = System.Math.Max(maxZ, z);
        }
        (MinX, MaxX, MinZ, MaxZ) = count == 0 ? (1, 0, 1, 0) : (minX, maxX, minZ, maxZ);
        return true;
    }

    private Vector2s[] _scratch = new Vector2s[512];
    /// <summary>
    /// The starting -1 count never matches a real one, so the first read always rebuilds, even with
    /// no zones.
    /// </summary>
    private long _sum = -1;
    private int _count = -1;

    private static readonly FieldInfo ZonesField = AccessTools.Field(typeof(ZoneSystem), "m_zones");

    /// <summary>The keys of the game's zone map, or nothing while there is no world.</summary>
    private ICollection<Vector2s> Keys()
    {
        // The game's map is one instance for the whole session, so its keys are looked up once per zone system.
        var system = ZoneSystem.instance;
        if (system != _system)
        {
            _system = system;
            // Null when there is no zone system, the field is missing, or its keys are not a
            // collection of Vector2s; Readable reports false then.
            _keys = system != null && ZonesField?.GetValue(system) is IDictionary map ? map.Keys as ICollection<Vector2s> : null;
        }
        return _keys;
    }
}

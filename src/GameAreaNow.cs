/*
 * Takes one snapshot of the game's zone system, centre zone and near and total simulation
 * distances. Many zone questions can then be answered against the same state, and Same can tell
 * when any of it changed. Merge holds one group's merged meshes and their display state.
 */
using UnityEngine;

namespace FarLands;

/// <summary>
/// The game's active area as of one read: the zone system, the centre zone and the simulation distances.
/// </summary>
internal readonly struct GameAreaNow
{
    private readonly ZoneSystem _zones;
    private readonly Vector2s _centre;
    public readonly int Near;
    public readonly int Total;
    public readonly bool Classic;

    private GameAreaNow(ZoneSystem zones, Vector2s centre, int near, int total, bool classic)
    {
        _zones = zones; _centre = centre; Near = near; Total = total; Classic = classic;
    }

    public static GameAreaNow Read()
    {
        // Without ZNet or ZoneSystem the snapshot has no zone system, and Ring, Draws and Look
        // then answer false for every zone.
        if (ZNet.instance == null || ZoneSystem.instance == null) return new GameAreaNow(null, default, 1, 1, false);
        var sim = ZNet.instance.GetSyncedSimulationDistance();
        return new GameAreaNow(ZoneSystem.instance,
            ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()),
            sim.NearSimulationDistance, sim.TotalSimulationDistance, sim.IsClassic);
    }

    /// <summary>
    /// The zone system is compared by reference, so a new ZoneSystem counts as a change even with
    /// the same centre and distances.
    /// </summary>
    public bool Same(in GameAreaNow other) => _zones == other._zones
                                              && _centre.x == other._centre.x && _centre.y == other._centre.y
                                              && Near == other.Near && Total == other.Total && Classic == other.Classic;

    /// <summary>
    /// Whether the zone lies outside the near area but inside the game's distant area.
    /// </summary>
    public bool Ring(int zoneX, int zoneZ)
    {
        // Offsets are taken from the centre zone: centre (10, 4) and zone (12, 4) ask
        // GameArea.Near about (2, 0).
        return _zones != null && !GameArea.Near(zoneX - _centre.x, zoneZ - _centre.y, Near, Classic)
               && LoadedZoneMask.InDistantArea(_centre, new Vector2s(zoneX, zoneZ), Total, Classic);
    }

    /// <summary>
    /// Inside the near area and loaded.
    /// </summary>
    public bool Draws(int zoneX, int zoneZ) => _zones != null && GameArea.Near(zoneX - _centre.x, zoneZ - _centre.y, Near, Classic) && _zones.IsZoneLoaded(new Vector2s(zoneX, zoneZ));

    public void Look(int zoneX, int zoneZ, out bool draws, out bool loaded)
    {
        loaded = _zones != null && _zones.IsZoneLoaded(new Vector2s(zoneX, zoneZ));
        // This is the same test as Draws, and it also hands back whether the zone is loaded at
        // all.
        draws = loaded && GameArea.Near(zoneX - _centre.x, zoneZ - _centre.y, Near, Classic);
    }
}

/// <summary>
/// A merged mesh for a group of pieces.
/// </summary>
internal sealed class Merge
{
    public MergedMesh[] Meshes;
    public int Vertices;
    public float Height;
    public GameObject Object;
    public int[] Prefabs;
    public bool Shown;
    public bool Freed;

    public Vector3 At;

    /// <summary>
    /// NaN while no lift is set.
    /// </summary>
    public float Lift = float.NaN;
    public int Frame = -1;
}

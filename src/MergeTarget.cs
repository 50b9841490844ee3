/*
 * Square areas, either single zones or eight-by-eight cells of zones, each carrying a merged mesh
 * and version numbers that tell when it must be rebuilt. A cell lists its zones and reports
 * whether each of them has a merge yet.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarLands;

/// <summary>
/// A square area whose pieces are merged: a zone or a cell of zones.
/// </summary>
internal abstract class MergeTarget
{
    public float OriginX, OriginZ;
    public float MinX, MinZ, MaxX, MaxZ;
    public Merge Merge;
    public int MergeVersion, Version = 1;
    /// <summary>
    /// Version starts at 1 and MergeVersion at 0, so a target is stale until a merge exists and
    /// MergeVersion has caught up.
    /// </summary>
    public bool Stale => Merge == null || MergeVersion != Version;
    public bool Posted;

    public bool OverBudget;
    public bool Gone;
    public float Distance;
    public float CentreX => (MinX + MaxX) * .5f;
    public float CentreZ => (MinZ + MaxZ) * .5f;

    protected void Square(float minX, float minZ, float size)
    {
        OriginX = MinX = minX; OriginZ = MinZ = minZ;
        MaxX = minX + size; MaxZ = minZ + size;
    }

    /// <summary>
    /// The point's distance to this square.
    /// </summary>
    public float NearestFrom(Vector3 p) => BuildingLevels.Nearest(p.x, p.z, MinX, MinZ, MaxX, MaxZ);
}

internal sealed class ZoneTarget : MergeTarget
{
    public readonly int X, Z;
    public readonly CellTarget Cell;
    public ZoneBuildings Record;
    public int[] Prefabs;
    public LodBox[] Lods;
    public int LodsVersion;

    public bool Distant;

    public bool Ours;

    public ZoneTarget(ZoneBuildings record, CellTarget cell)
    {
        X = record.ZoneX; Z = record.ZoneZ;
        Record = record;
        Cell = cell;
        // Zone X spans from X * ZoneSize - 32 to one zone size further, the same shift of 32 that
        // cells use.
        Square(X * ZoneSystem.ZoneSize - 32f, Z * ZoneSystem.ZoneSize - 32f, ZoneSystem.ZoneSize);
    }
}

internal sealed class CellTarget : MergeTarget
{
    public readonly TileKey Key;
    public BuildingCell Record;
    public bool ZonesReady;
    public readonly List<ZoneTarget> Zones = [];

    public CellTarget(TileKey key)
    {
        Key = key;
        // Cell key k starts where zone 8k starts and covers zones 8k to 8k + 7 on each axis: key
        // (1, 0) begins at 8 * ZoneSize - 32 in x.
        Square(key.X * 8 * ZoneSystem.ZoneSize - 32f, key.Z * 8 * ZoneSystem.ZoneSize - 32f, 8 * ZoneSystem.ZoneSize);
    }

    public bool ComputeZonesReady()
    {
        foreach (var zone in Zones)
        {
            if (zone.Merge == null)
            {
                ZonesReady = false; return false;
            }
        }
        // An empty zone list counts as ready.
        return ZonesReady = true;
    }
}

/*
 * Decides each frame which merged building meshes to show at a distance, and shows them. Prepare
 * reads the game's current loaded area and then does one of two things. It rechecks the last
 * frame's choices, or, when the eye, the settings or the loaded zones have changed, it runs
 * Decide. Decide picks, for each 8x8 cell, either the cell's whole merge or its per-zone merges,
 * and passes zones to the piece hider. Draw then places and enables the chosen merges and disables
 * those left over from the previous pass. Prepare must run before Draw, because Draw reads the
 * lists and the kept flag that Prepare leaves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarLands;

/// <summary>
/// Snapshot of the game's own simulated area: the zone system, the zone holding the reference
/// position, and the synced near distance and classic flag.
/// </summary>
internal readonly struct GameAreaNow
{
    private readonly ZoneSystem _zones;
    private readonly Vector2s _centre;
    public readonly int Near;
    public readonly bool Classic;

    private GameAreaNow(ZoneSystem zones, Vector2s centre, int near, bool classic)
    {
        _zones = zones;
        _centre = centre;
        Near = near;
        Classic = classic;
    }

    /// <summary>
    /// When either game singleton is missing, the snapshot has no zone system, so Draws and Look
    /// report false for every zone.
    /// </summary>
    public static GameAreaNow Read()
    {
        if (ZNet.instance == null || ZoneSystem.instance == null)
            return new GameAreaNow(null, default, 1, false);
        SimulationDistance distance = ZNet.instance.GetSyncedSimulationDistance();
        return new GameAreaNow(
            ZoneSystem.instance,
            ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()),
            distance.NearSimulationDistance,
            distance.IsClassic);
    }

    public bool Same(in GameAreaNow other) =>
        _zones == other._zones &&
        _centre.x == other._centre.x && _centre.y == other._centre.y &&
        Near == other.Near && Classic == other.Classic;

    /// <summary>
    /// A zone counts only if it lies within the near area around the centre zone and the zone
    /// system reports it loaded.
    /// </summary>
    public bool Draws(int zoneX, int zoneZ) => _zones != null &&
        GameArea.Near(zoneX - _centre.x, zoneZ - _centre.y, Near, Classic) &&
        _zones.IsZoneLoaded(new Vector2s(zoneX, zoneZ));

    /// <summary>
    /// Same test as Draws, but it also reports loaded on its own, so callers can tell a loaded zone
    /// outside the near area from an unloaded one.
    /// </summary>
    public void Look(int zoneX, int zoneZ, out bool draws, out bool loaded)
    {
        loaded = _zones != null && _zones.IsZoneLoaded(new Vector2s(zoneX, zoneZ));
        draws = loaded && GameArea.Near(zoneX - _centre.x, zoneZ - _centre.y, Near, Classic);
    }
}

/// <summary>
/// One merged mesh group plus the scene object that carries it; Shown mirrors whether its renderers
/// are enabled.
/// </summary>
internal sealed class Merge
{
    public MergedMesh[] Meshes;
    public int Vertices;
    public float Height;
    public GameObject Object;

    public bool Shown;
    public bool Freed;

    /// <summary>
    /// NaN marks a merge that has never been placed, so the first Show always sets its position.
    /// </summary>
    public float Lift = float.NaN;
    public Vector3 At;
    /// <summary>
    /// Frame stamps the frame a merge was last shown; Draw uses it to find merges left over from
    /// the previous pass.
    /// </summary>
    public int Frame = -1;
}

// A thing you can ask to be drawn as one mesh: a zone, or an 8x8 rung of the ladder.
internal abstract class MergeTarget
{
    public float OriginX, OriginZ;

    public float MinX, MinZ, MaxX, MaxZ;

    public Merge Merge;

    public int MergeVersion;
    /// <summary>
    /// A target needs a new merge when it has none or when its Version has moved past the version
    /// the merge was built from.
    /// </summary>
    public bool Stale => Merge == null || MergeVersion != Version;
    public bool Posted;
    public bool OverBudget;
    public bool Gone;
    public int Version = 1;

    public float CentreX => (MinX + MaxX) * 0.5f;
    public float CentreZ => (MinZ + MaxZ) * 0.5f;

    /// <summary>
    /// Origin and minimum corner are the same point, so merges are placed by their low corner.
    /// </summary>
    protected void Square(float minX, float minZ, float size)
    {
        OriginX = MinX = minX;
        OriginZ = MinZ = minZ;
        MaxX = minX + size;
        MaxZ = minZ + size;
    }

    public float Distance;

    public float NearestFrom(Vector3 p) =>
        BuildingLevels.Nearest(p.x, p.z, MinX, MinZ, MaxX, MaxZ);
}

internal sealed class ZoneTarget : MergeTarget
{
    public readonly int X, Z;
    public readonly CellTarget Cell;
    public ZoneBuildings Record;
    public int[] Prefabs;
    public LodBox[] Lods;
    public int LodsVersion;
    public bool Ours;
    /// <summary>
    /// Zones are 64 units wide and centred on X*64, so zone X=2 spans 96 to 160.
    /// </summary>
    public ZoneTarget(ZoneBuildings record, CellTarget cell)
    {
        X = record.ZoneX;
        Z = record.ZoneZ;
        Record = record;
        Cell = cell;
        Square(X * 64f - 32f, Z * 64f - 32f, 64f);
    }
}

internal sealed class CellTarget : MergeTarget
{
    public readonly TileKey Key;
    public BuildingCell Record;

    public bool ZonesReady;
    public readonly List<ZoneTarget> Zones = new();

    public CellTarget(TileKey key)
    {
        Key = key;
        // A cell spans 8x8 zones; key X=1 gives 480 to 992, which is zone 8's low edge (8*64-32)
        // to zone 15's high edge (15*64+32).
        Square(key.X * 8 * 64f - 32f, key.Z * 8 * 64f - 32f, 512f);
    }

    /// <summary>
    /// Ready only when every zone has a merge; an empty zone list counts as ready.
    /// </summary>
    public bool ComputeZonesReady()
    {
        foreach (ZoneTarget zone in Zones)
            if (zone.Merge == null) return ZonesReady = false;
        return ZonesReady = true;
    }
}

// What highest-lod asks Unity for each frame: which cells, which zones, which to hide.
internal sealed class BuildingDrawer : IDisposable
{
    private readonly PieceHider _hider;
    /// <summary>
    /// Milliseconds of frame time requested for the piece hider in each Prepare.
    /// </summary>
    public const double HideBudgetMs = 0.2;

    public int Draws { get; private set; }
    public int OursZones { get; private set; }
    public int Hidden => _hider.Hidden;

    public BuildingDrawer(Action<Vector2s, List<ZDO>> piecesOf, Func<ZDO, bool> merged)
    {
        _hider = new PieceHider(piecesOf, merged);
    }

    /// <summary>
    /// Depth changes within this distance leave a merge where it is, so small wobbles do not move
    /// scene objects.
    /// </summary>
    public const float LiftStep = 0.01f;
    public const float StillStep = 0.5f;

    public bool Holds(ZoneTarget zone) => _hider.Holds(zone.X, zone.Z);

    /// <summary>
    /// Hands the zone back to the piece hider, which restores it.
    /// </summary>
    public void Forget(ZoneTarget zone) => _hider.Restore(zone.X, zone.Z);

    private bool _prepared, _kept;
    private Vector3 _preparedAt;

    private GameAreaNow _preparedArea;   // the vanilla area when it was decided

    private float _preparedHandoff;          // and how far the handoff reached
    private float _preparedLodScale;
    private float _preparedCellFrom;
    private float _preparedWholeFrom;
    private int _preparedTargets;

    /// <summary>
    /// Call once per frame before Draw; targets is compared with the previous call's count so that
    /// adding or removing targets forces a full Decide.
    /// </summary>
    public void Prepare(Vector3 p, List<CellTarget> cells,
        float handoff, float lodScale, float cellFrom, float wholeFrom, int targets)
    {
        int frame = Time.frameCount;
        GameAreaNow game = GameAreaNow.Read();
        bool zonesLoaded = _loaded.RefreshZones();

        // Whether the decision could differ from the last one: the eye has not moved
        // far enough for a different group to win, and the same things are in it.
        _kept = _prepared && !zonesLoaded && _loaded.Readable && targets == _preparedTargets &&
                game.Same(in _preparedArea) &&
                (p - _preparedAt).sqrMagnitude < 0.25f && handoff == _preparedHandoff &&
                lodScale == _preparedLodScale && cellFrom == _preparedCellFrom &&
                wholeFrom == _preparedWholeFrom;
        // The eye must stay within 0.5 units (squared 0.25) of the position used last time. Even a
        // kept decision is rechecked, because zones can enter or leave the game's area without any
        // of these inputs changing.
        if (_kept)
        {
            Recheck(game, frame);
        }
        else
        {
            Decide(p, cells, handoff, lodScale, cellFrom, wholeFrom, game, frame);
            _prepared = true;
            _preparedAt = p;
            _preparedArea = game;
            _preparedHandoff = handoff;
            _preparedLodScale = lodScale;
            _preparedCellFrom = cellFrom;
            _preparedWholeFrom = wholeFrom;
            _preparedTargets = targets;
        }
        // The hider works under the shared frame budget, whichever branch ran, and Done closes
        // this frame's use of it.
        _hider.Step(frame, FrameBudget.Shared.Grant(frame, HideBudgetMs));
        FrameBudget.Shared.Done();
    }

    /// <summary>
    /// Walks last decision's zone list and refreshes only the game-area flags, leaving the choice
    /// between cells and zones untouched.
    /// </summary>
    private void Recheck(GameAreaNow game, int frame)
    {
        int minX = _loaded.MinX, maxX = _loaded.MaxX, minZ = _loaded.MinZ, maxZ = _loaded.MaxZ;
        for (int i = 0; i < _zoneDraws.Count; i++)
        {
            (ZoneTarget zone, bool ours, bool was) = _zoneDraws[i];
            // Entries with both flags false that lie outside the loaded range cannot have changed,
            // so they are skipped.
            if (!was && !ours && (zone.X < minX || zone.X > maxX || zone.Z < minZ || zone.Z > maxZ))
                continue;
            game.Look(zone.X, zone.Z, out bool draws, out bool loaded);
            // Any changed flag clears _kept, which makes the next Draw do a full pass instead of
            // its shortcut.
            if (draws != ours || loaded != was) { _zoneDraws[i] = (zone, draws, loaded); _kept = false; }
            if (draws && Held(zone, frame)) _hider.Want(zone.X, zone.Z, frame);
        }
    }

    private readonly List<CellTarget> _cellDraws = new();
    /// <summary>
    /// The two flags are the game's draws and loaded results from Look, stored in that order.
    /// </summary>
    private readonly List<(ZoneTarget Zone, bool Ours, bool Was)> _zoneDraws = new();
    private List<Merge> _shown = new();
    private List<Merge> _showing = new();
    private readonly LoadedLand _loaded = new();

    /// <summary>
    /// Rebuilds both draw lists from scratch; a cell goes either into the cell list or contributes
    /// its zones, never both.
    /// </summary>
    private void Decide(Vector3 p, List<CellTarget> cells,
        float handoff, float lodScale, float cellFrom, float wholeFrom,
        GameAreaNow game, int frame)
    {
        _cellDraws.Clear();
        _zoneDraws.Clear();
        bool readable = _loaded.Readable;
        int minX = _loaded.MinX, maxX = _loaded.MaxX, minZ = _loaded.MinZ, maxZ = _loaded.MaxZ;
        for (int c = 0; c < cells.Count; c++)
        {
            CellTarget cell = cells[c];
            float cellNear = cell.NearestFrom(p);
            // A cell with a merge is drawn whole when CellLevel accepts its distance, or when it
            // is at least wholeFrom away and some zone still lacks a merge.
            if (cell.Merge != null &&
                (BuildingLevels.CellLevel(cellNear, cellFrom) ||
                 (cellNear >= wholeFrom && !cell.ZonesReady)))
            {
                _cellDraws.Add(cell);
                continue;
            }

            for (int k = 0; k < cell.Zones.Count; k++)
            {
                ZoneTarget zone = cell.Zones[k];
                // Zones without a merge lose their Ours flag and are left out of the draw list
                // entirely.
                if (zone.Merge == null) { zone.Ours = false; continue; }
                zone.Ours = BuildingLevels.Ours(
                    zone.Ours, zone.NearestFrom(p), handoff, BuildingLevels.PastLod(p.x, p.y, p.z, zone.Lods, lodScale));
                bool draws = false, loaded = false;
                // Outside the loaded range the game is not asked and both flags stay false; if the
                // range is unreadable, every zone is asked.
                if (!readable || (zone.X >= minX && zone.X <= maxX && zone.Z >= minZ && zone.Z <= maxZ))
                {
                    game.Look(zone.X, zone.Z, out draws, out loaded);
                }
                if (draws && Held(zone, frame))
                    _hider.Want(zone.X, zone.Z, frame);
                _zoneDraws.Add((zone, draws, loaded));
            }
        }
    }

    /// <summary>
    /// True when the zone is ours, or when the hider's Made returns false for it this frame.
    /// </summary>
    private bool Held(ZoneTarget zone, int frame) =>
        zone.Ours || !_hider.Made(zone.X, zone.Z, frame);

    private bool _drawn;
    private FarSurface _drawnSurface;
    private int _drawnHider;

    /// <summary>
    /// repeat is clamped to at least 1, and each extra copy beyond the first is rendered through
    /// Repeat.
    /// </summary>
    public void Draw(Camera camera, FarSurface surface, int repeat, int targets)
    {
        repeat = Math.Max(1, repeat);

        // Nothing relevant changed since the last full pass, so the enabled renderers already show
        // the right set and only the extra copies need issuing.
        if (_kept && _drawn && targets == _preparedTargets && surface.Equals(_drawnSurface) && _hider.Version == _drawnHider)
        {
            if (repeat > 1)
                foreach (Merge merge in _shown)
                    if (!merge.Freed)
                        Repeat(camera, merge, repeat);
            return;
        }
        _drawn = true;
        _drawnSurface = surface;
        _drawnHider = _hider.Version;

        Vector3 p = camera.transform.position;
        int frame = Time.frameCount;
        OursZones = 0;
        Draws = 0;

        foreach (CellTarget cell in _cellDraws)
        {
            if (cell.Merge == null) continue;
            float horizontal = Horizontal(p, cell);
            Show(camera, cell, cell.Merge, surface.Depth(horizontal, cell.Merge.Height), frame, repeat);
        }

        foreach ((ZoneTarget zone, bool ours, bool was) in _zoneDraws)
        {
            if (zone.Merge == null) continue;
            // A zone the game draws is skipped unless the hider holds it.
            if (ours && !_hider.Holds(zone.X, zone.Z)) continue;

            float horizontal = Horizontal(p, zone);
            // Zones the game reports loaded take their depth from FarSink with 30 as its second
            // argument; others use the surface.
            float depth = was ? FarSink.Depth(horizontal, 30f, zone.Merge.Height) : surface.Depth(horizontal, zone.Merge.Height);
            Show(camera, zone, zone.Merge, depth, frame, repeat);
            OursZones++;
        }

        // Anything shown last frame that the new pass did not show this one.
        foreach (Merge merge in _shown)
            if (merge.Frame != frame && merge.Shown && !merge.Freed) Switch(merge, false);
        // The old list is emptied and swapped in as the next pass's _showing, so _shown always
        // holds exactly this pass's merges.
        _shown.Clear();
        (_shown, _showing) = (_showing, _shown);
    }

    private static float Horizontal(Vector3 p, MergeTarget t)
    {
        float dx = t.CentreX - p.x, dz = t.CentreZ - p.z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// The lift is the negated depth, so a depth of 2 places the merge's origin at height -2.
    /// </summary>
    private void Show(Camera camera, MergeTarget t, Merge merge, float depth, int frame, int repeat)
    {
        merge.Frame = frame;
        _showing.Add(merge);
        // With Lift at -2 and a new depth of 2.005, the difference 0.005 is within LiftStep, so
        // the object stays put.
        if (float.IsNaN(merge.Lift) || Math.Abs(merge.Lift + depth) > LiftStep)
        {
            merge.Lift = -depth;
            merge.At = new Vector3(t.OriginX, merge.Lift, t.OriginZ);
            merge.Object.transform.position = merge.At;
        }
        if (!merge.Shown) Switch(merge, true);
        Draws += merge.Meshes.Length;
        if (repeat > 1) Repeat(camera, merge, repeat);
    }

    /// <summary>
    /// The enabled renderers already draw each mesh once, so the loop starts at 1 and adds repeat
    /// minus 1 copies at the merge's position, without casting shadows.
    /// </summary>
    private static void Repeat(Camera camera, Merge merge, int repeat)
    {
        Matrix4x4 matrix = Matrix4x4.Translate(merge.At);
        foreach (MergedMesh part in merge.Meshes)
        {
            Bounds bounds = part.Bounds;
            // Mesh bounds are local to the merge, so they are shifted by its position to give
            // world bounds for culling.
            bounds.center += merge.At;
            RenderParams rp = new(part.Material) { camera = camera, layer = part.Layer, worldBounds = bounds, shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, receiveShadows = true };
            for (int i = 1; i < repeat; i++) Graphics.RenderMesh(ref rp, part.Mesh, 0, matrix);
        }
    }

    /// <summary>
    /// Toggles every part's renderer together, keeping Shown equal to their state.
    /// </summary>
    private static void Switch(Merge merge, bool on)
    {
        merge.Shown = on;
        foreach (MergedMesh part in merge.Meshes) part.Renderer.enabled = on;
    }

    /// <summary>
    /// Resetting the flags makes the next Prepare run Decide and the next Draw do a full pass.
    /// </summary>
    public void Dispose()
    {
        _hider.Dispose();
        _cellDraws.Clear();
        _zoneDraws.Clear();
        _shown.Clear();
        _showing.Clear();
        _prepared = _kept = _drawn = false;
    }
}

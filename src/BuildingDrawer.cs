using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands;

internal sealed class BuildingDrawer : IDisposable
{
    /// <summary>
    /// Milliseconds of the shared frame budget that each Prepare call requests for hider work.
    /// </summary>
    public const double HideBudgetMs = 0.2;

    private readonly PieceHider _hider;

    /// <summary>
    /// A lift change no larger than this leaves a merge where it is, so small jitter in terrain
    /// depth does not move its transform on every draw.
    /// </summary>
    public const float LiftStep = 0.01f;
    public const float StillStep = 0.5f;

    /// <summary>
    /// Inputs from the last Decide; Prepare compares the next call against them to decide whether
    /// the draw lists can be kept.
    /// </summary>
    private bool _prepared;
    private bool _kept;
    private Vector3 _preparedAt;
    private GameAreaNow _preparedArea;
    private float _preparedHandoff;
    private float _preparedLodScale;
    private float _preparedCellFrom;
    private float _preparedWholeFrom;
    private int _preparedTargets;
    /// <summary>
    /// State from the last full Draw; together with _kept it lets Draw skip rebuilding, and a
    /// change in the hider's Version forces a full redraw.
    /// </summary>
    private bool _drawn;
    private FarSurface _drawnSurface;
    private int _drawnHider;

    public int Hidden => _hider.Hidden;

    private readonly List<CellTarget> _cellDraws = new List<CellTarget>();
    private readonly List<(ZoneTarget, bool, bool)> _zoneDraws = new List<(ZoneTarget, bool, bool)>();
    /// <summary>
    /// Ring zones inside cells that are drawn as one merge; Recheck keeps wanting them hidden.
    /// </summary>
    private readonly List<ZoneTarget> _ringHeld = new List<ZoneTarget>();
    private List<Merge> _shown = new List<Merge>();
    private List<Merge> _showing = new List<Merge>();
    private readonly LoadedLand _loaded = new LoadedLand();

    public BuildingDrawer(Action<Vector2s, List<ZDO>> piecesOf, Func<ZDO, bool> merged,
        Func<int, LocationParts> partsOf) =>
        _hider = new PieceHider(piecesOf, merged);

    /// <summary>
    /// Draw shows the merge of a whole-flagged zone only when this is true for it.
    /// </summary>
    public bool Holds(ZoneTarget zone) => _hider.Holds(zone.X, zone.Z);

    public void Forget(ZoneTarget zone) => _hider.Restore(zone.X, zone.Z);

    public void Prepare(Vector3 p, List<CellTarget> cells,
        float handoff, float lodScale, float cellFrom, float wholeFrom, int targets)
    {
        var frame = Time.frameCount;
        var game = GameAreaNow.Read();
        var zones = _loaded.RefreshZones();
        // The previous decision is kept only if nothing it depends on has changed and the camera
        // moved less than 0.5 units (squared, 0.25); a move of 0.4 keeps it and a move of 0.6
        // rebuilds. Float parameters are compared exactly.
        _kept = _prepared && !zones && _loaded.Readable && targets == _preparedTargets
            && game.Same(in _preparedArea)
            && (p - _preparedAt).sqrMagnitude < 0.25f
            && handoff == _preparedHandoff && lodScale == _preparedLodScale
            && cellFrom == _preparedCellFrom
            && wholeFrom == _preparedWholeFrom;
        if (_kept)
            Recheck(game, frame);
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
        // Hider work runs on both paths, capped by the slice granted from the shared budget, and
        // then the frame's budget use is closed.
        _hider.Step(frame, FrameBudget.Shared.Grant(frame, HideBudgetMs));
        FrameBudget.Shared.Done();
    }

    /// <summary>
    /// Refreshes the whole and FarSink flags of kept zones without rebuilding the lists; any
    /// changed flag clears _kept, so the next Draw does a full pass.
    /// </summary>
    private void Recheck(GameAreaNow game, int frame)
    {
        var w = _loaded.MinX;
        var e = _loaded.MaxX;
        var s = _loaded.MinZ;
        var n = _loaded.MaxZ;
        for (var i = 0; i < _zoneDraws.Count; i++)
        {
            var (zone, ring, wholeold) = _zoneDraws[i];
            // Zones that are already flagged are always re-read so they can drop back; other zones
            // are read only when inside the loaded bounds.
            if (!(ring || wholeold || zone.X >= w && zone.X <= e
                && zone.Z >= s && zone.Z <= n))
                continue;
            game.Look(zone.X, zone.Z, out var whole, out var cell);
            whole |= InRing(in game, zone);
            if (whole != ring || cell != wholeold)
            {
                _zoneDraws[i] = (zone, whole, cell);
                _kept = false;
            }
            if (whole && Held(zone, frame)) _hider.Want(zone.X, zone.Z, frame);
        }
        // Asked again every frame, because ring zones under cell merges are not in _zoneDraws.
        foreach (var zone in _ringHeld) _hider.Want(zone.X, zone.Z, frame);
    }

    private static bool InRing(in GameAreaNow game, ZoneTarget zone) =>
        zone.Distant && game.Ring(zone.X, zone.Z);

    private void Decide(Vector3 p, List<CellTarget> cells, float handoff,
        float lodScale, float cellFrom, float wholeFrom, GameAreaNow game, int frame)
    {
        _cellDraws.Clear();
        _zoneDraws.Clear();
        _ringHeld.Clear();
        var readable = _loaded.Readable;
        var w = _loaded.MinX;
        var e = _loaded.MaxX;
        var s = _loaded.MinZ;
        var n = _loaded.MaxZ;
        for (var i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            var from = cell.NearestFrom(p);
            // The cell is drawn as one merge when its distance puts it at cell level, or when it
            // lies past wholeFrom but its zones are not ready to be drawn on their own.
            if (cell.Merge is not null
                && (BuildingLevels.CellLevel(from, cellFrom)
                || from >= wholeFrom && !cell.ZonesReady))
            {
                _cellDraws.Add(cell);
                foreach (var zone in cell.Zones)
                    if (InRing(in game, zone))
                    {
                        _ringHeld.Add(zone);
                        _hider.Want(zone.X, zone.Z, frame);
                    }
                continue;
            }
            for (var z = 0; z < cell.Zones.Count; z++)
            {
                var zone = cell.Zones[z];
                if (zone.Merge is null) { zone.Ours = false; continue; }
                var ring = InRing(in game, zone);
                // The previous Ours value is passed back in, so the result depends on the last
                // decision as well as on distance, handoff and LOD; the ring forces it to true.
                zone.Ours = ring || BuildingLevels.Ours(zone.Ours,
                    zone.NearestFrom(p), handoff,
                    BuildingLevels.PastLod(p.x, p.y, p.z, zone.Lods, lodScale));
                var whole = false;
                var wholeold = false;
                // Outside the loaded bounds both flags stay false, unless the loaded area is not
                // readable, in which case every zone is looked up.
                if (!readable || zone.X >= w && zone.X <= e && zone.Z >= s && zone.Z <= n)
                    game.Look(zone.X, zone.Z, out whole, out wholeold);
                whole |= ring;
                if (whole && Held(zone, frame)) _hider.Want(zone.X, zone.Z, frame);
                _zoneDraws.Add((zone, whole, wholeold));
            }
        }
    }

    /// <summary>
    /// Pieces are wanted hidden when the zone is ours, or while _hider.Made still reports false for
    /// it this frame.
    /// </summary>
    private bool Held(ZoneTarget zone, int frame) =>
        zone.Ours || !_hider.Made(zone.X, zone.Z, frame);

    public void Draw(Camera camera, FarSurface surface, int repeat, int targets)
    {
        repeat = Math.Max(1, repeat);
        // Fast path: nothing has changed since the last full draw, so the renderers keep their
        // state and only the extra copies are issued again, because RenderMesh draws for a single
        // frame.
        if (_kept && _drawn && targets == _preparedTargets && surface.Equals(_drawnSurface)
            && _hider.Version == _drawnHider)
        {
            if (repeat > 1)
                foreach (var merge in _shown)
                    if (!merge.Freed)
                        Repeat(camera, merge, repeat);
            return;
        }
        _drawn = true;
        _drawnSurface = surface;
        _drawnHider = _hider.Version;
        var p = camera.transform.position;
        var frame = Time.frameCount;
        foreach (var cell in _cellDraws)
            if (cell.Merge is { } m)
                Show(camera, cell, m, surface.Depth(Horizontal(p, cell), m.Height),
                    frame, repeat);
        foreach (var (zone, ring, wholeCell) in _zoneDraws)
            if (zone.Merge is { } merge
                && (!ring || _hider.Holds(zone.X, zone.Z)))
            {
                var horizontal = Horizontal(p, zone);
                // Zones whose cell flag the game's lookup set take their depth from FarSink; all
                // others follow the far surface.
                var depth = wholeCell
                    ? FarSink.Depth(horizontal, 30, merge.Height)
                    : surface.Depth(horizontal, merge.Height);
                Show(camera, zone, merge, depth, frame, repeat);
            }
        // Merges from the previous draw that were not marked this frame are turned off, skipping
        // freed ones.
        foreach (var merge in _shown)
            if (merge.Frame != frame && merge.Shown && !merge.Freed)
                Switch(merge, false);
        // After the swap, _shown holds this frame's merges and _showing is an empty list for the
        // next draw.
        _shown.Clear();
        (_shown, _showing) = (_showing, _shown);
    }

    /// <summary>
    /// Ground-plane distance from the camera to the target centre, ignoring height.
    /// </summary>
    private static float Horizontal(Vector3 p, MergeTarget t) =>
        Mathf.Sqrt((t.CentreX - p.x) * (t.CentreX - p.x)
            + (t.CentreZ - p.z) * (t.CentreZ - p.z));

    private void Show(Camera camera, MergeTarget t, Merge merge, float depth, int frame,
        int repeat)
    {
        merge.Frame = frame;
        _showing.Add(merge);
        // NaN marks a merge that has never been placed. Lift is the negated depth: with depth 2.0
        // and Lift -1.995 the difference is 0.005, within LiftStep, so nothing moves; depth 2.02
        // moves it to -2.02.
        if (float.IsNaN(merge.Lift) || Math.Abs(merge.Lift + depth) > LiftStep)
        {
            merge.Lift = -depth;
            merge.At = new Vector3(t.OriginX, merge.Lift, t.OriginZ);
            merge.Object.transform.position = merge.At;
        }
        if (!merge.Shown) Switch(merge, true);
        if (repeat > 1) Repeat(camera, merge, repeat);
    }

    /// <summary>
    /// Draws repeat minus one extra copies at the merge's position, since the enabled renderer
    /// supplies the first; bounds are shifted by At into world space, and the copies cast no
    /// shadows but do receive them.
    /// </summary>
    private static void Repeat(Camera camera, Merge merge, int repeat)
    {
        var trs = Matrix4x4.Translate(merge.At);
        foreach (var mesh in merge.Meshes)
        {
            var bounds = mesh.Bounds;
            bounds.center += merge.At;
            var mp = new RenderParams(mesh.Material)
            {
                camera = camera, layer = mesh.Layer, worldBounds = bounds,
                shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true,
            };
            for (var i = 1; i < repeat; i++)
                Graphics.RenderMesh(ref mp, mesh.Mesh, 0, trs);
        }
    }

    private static void Switch(Merge merge, bool on)
    {
        // Shown mirrors the renderers' enabled state, so Show and Draw toggle only when it
        // differs.
        merge.Shown = on;
        foreach (var mesh in merge.Meshes) mesh.Renderer.enabled = on;
    }

    public void Dispose()
    {
        _hider.Dispose();
        _cellDraws.Clear();
        _zoneDraws.Clear();
        _shown.Clear();
        _showing.Clear();
        // With the flags reset, a later Prepare cannot reuse the old decision and Draw cannot take
        // its fast path.
        _prepared = _kept = _drawn = false;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FarLands;

/// <summary>
/// The player's builds far away: the pieces of each cell are read from the world, merged into meshes
/// per zone near by and per cell further out, and their fires, lamps and beacons are lit by FarLights.
/// </summary>
internal sealed class FarBuildings : IDisposable
{
    /// <summary>
    /// The camera has to move this far on x or on z, whichever is larger, before the cells are
    /// picked again.
    /// </summary>
    public const float UpdateStep = 256f;
    /// <summary>
    /// Used both ways: a held cell is released only this far past the distance, and zones and cells
    /// both merge within this much either side of the cell level.
    /// </summary>
    public const float LevelMargin = 256f;
    public const float MergeLead = 96f;
    /// <summary>
    /// Held by MakeRoom. A merge that would push the total past this first frees farther merges or
    /// is refused.
    /// </summary>
    public const int MaxVertices = 4000000;
    private const double WorldBudgetMs = 0.3;
    private const double MeshBudgetMs = 0.5;
    private const float PlanEvery = 0.5f;

    private readonly EditMap _edits;
    private readonly ZoneBuildingsReader _reader;
    private readonly BuildingWatch _watch;
    private readonly TileBuilder<BuildingCell> _builder;
    private readonly BuildingMerges _merges;
    private readonly BuildingDrawer _drawer;
    private readonly FarLights _lights;

    /// <summary>Set once the lights have thrown; they stay off until the next world.</summary>
    private bool _lightsFailed;

    /// <summary>Hands a cell's freshly read zones to the builder.</summary>
    private readonly Action<TileKey, List<ZoneBuildings>> _onRead;

    /// <summary>Zdos whose prefab isn't drawn here - held as a field so reading a zone's pieces
    /// doesn't make a closure every time.</summary>
    private readonly Predicate<ZDO> _notDrawn;

    /// <summary>Whether the first selection has been made, and the distance it was made at.</summary>
    private bool _selected;
    private float _distance;

    /// <summary>The next target in the work list, and when the next plan is due.</summary>
    private int _workAt;
    private float _nextPlan;

    /// <summary>When the game's area was last read - once a second, never per frame.</summary>
    private float _nextLook;

    /// <summary>How far the game's own area reaches and where its edge is, refreshed once a second.</summary>
    private float _areaReach;
    private float _areaEdge;

    /// <summary>The zone targets made by the current frame's arrivals.</summary>
    private int _zonesMade;

    /// <summary>Bumped whenever a cell or zone target comes or goes.</summary>
    private int _targetsVersion;

    /// <summary>Whether the first selection's cells have all arrived.</summary>
    public bool Primed => _selected && _initial.Count == 0;

    /// <summary>Whether everything planned has been merged.</summary>
    public bool Settled => Primed && !_planDue && _workAt >= _work.Count && _merges.Idle;

    public int LooksVersion => _types.LooksVersion;

    public float Distance { get; set; } = 2500f;

    public float HandoffDistance { get; set; } = 250f;

    public float CellLevelDistance { get; set; } = 1000f;

    public float SmallPieceSize { get; set; } = 1f;

    /// <summary>Whether the fires, lamps and beacons glow.</summary>
    public bool Lights { get; set; } = true;

    public float LightFalloff { get; set; } = 1.5f;

    /// <summary>How far the beacon rays reach far away.</summary>
    public float BeaconDistance { get; set; } = 650f;

    private readonly PieceTypes _types = new();
    private readonly GlowTypes _glowTypes = new();
    private readonly LandSurface _land = new();

    private readonly Dictionary<TileKey, CellTarget> _cells = new();
    private readonly List<CellTarget> _cellList = new();
    private readonly Dictionary<(int X, int Z), ZoneTarget> _zones = new();
    private readonly HashSet<TileKey> _wanted = new();
    private readonly HashSet<TileKey> _initial = new();
    /// <summary>
    /// NaN until the first Select. That Select is forced by _selected anyway.
    /// </summary>
    private float _wantedX = float.NaN;
    private float _wantedZ = float.NaN;

    /// <summary>The small piece size the targets were last merged at.</summary>
    private float _small = float.NaN;

    private readonly HashSet<int> _typesRead = new();
    private readonly HashSet<int> _drawn = new();
    private readonly HashSet<int> _prefabSet = new();

    /// <summary>The built-in LODs' scale factor, read at the start of each step.</summary>
    private float _lodScale = 1f;

    /// <summary>Each prefab's box of a zone, built while its LOD boxes are gathered.</summary>
    private readonly List<LodBox> _lodBoxes = new();
    /// <summary>Each prefab's index in _lodBoxes, so a zone's many pieces don't mean a linear search apiece.</summary>
    private readonly Dictionary<int, int> _lodBoxOf = new();

    private readonly GameLods _lods = new(PieceHider.Hides);

    private readonly List<MergeTarget> _work = new();
    private bool _planDue = true;
    private readonly List<MergeTarget> _evict = new();
    private readonly Stopwatch _clock = new();
    private readonly List<(TileKey Cell, IEnumerable<ZoneEdit> Edits)> _arrivedEdits = new();

    public FarBuildings(WorldGenerator world, EditMap edits)
    {
        _edits = edits;
        _reader = new ZoneBuildingsReader(_types, _glowTypes);
        _watch = new BuildingWatch(_reader);
        _notDrawn = zdo => !_drawn.Contains(zdo.GetPrefab());
        // _builder is assigned further down. The lambda reads the field only when called, after
        // construction.
        _onRead = (cell, zones) => _builder.Update(cell, c => With(c, _reader.Parsed(zones)));
        // Each of these takes a native buffer at most - every one is disposed if a later one throws.
        try
        {
            _merges = new BuildingMerges(MakeRoom, () => _planDue = true);
            _drawer = new BuildingDrawer(PiecesOf, Merged);
            _lights = new FarLights(_glowTypes);
            var seed = world.GetSeed();
            var uid = ZNet.instance.GetWorldUID();
            var dir = FarLandsDiagnostics.CacheDirOverride
                ?? Path.Combine(BepInEx.Paths.CachePath, "FarLands");
            var file = TileStore.WorldFileName(uid, "buildings");
            var identity = $"buildings{2}|u{uid:x16}";
            _builder = new TileBuilder<BuildingCell>(
                () => TileStore.Open(Path.Combine(dir, file), identity, BuildingCodec.Instance,
                    seed, uid, "buildings"),
                BuildingCell.Empty);
            FarLandsDiagnostics.BuildingHidden = FarLandsDiagnostics.BuildingDraws =
                FarLandsDiagnostics.BuildingVertices = 0;
            FarLandsDiagnostics.BuildingCellSets =
                FarLandsDiagnostics.BuildingCellsFromCache =
                FarLandsDiagnostics.BuildingOursZones = 0;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// A failure in the builder or the merging is thrown again on every Tick. The lights only log
    /// once and turn off.
    /// </summary>
    public void Tick(Camera camera)
    {
        if (_builder.Failure != null)
        {
            throw new Exception("the buildings builder failed", _builder.Failure);
        }
        if (_merges.Failure != null)
        {
            throw new Exception("the buildings' merging failed", _merges.Failure);
        }
        CacheLog.Report(_builder, "Buildings cache", "the far buildings are");
        PieceSnow.Tick();
        var cam = camera.transform.position;
        // Never reaches past the terrain distance.
        var distance = Mathf.Min(Distance, FarLandsPlugin.TerrainDistance.Value);
        if (SmallPieceSize != _small)
        {
            _small = SmallPieceSize;
            // Every cell merges again at the new size.
            foreach (var cell in _cellList) cell.Version++;
            _planDue = true;
        }
        // Picks again on the first Tick, when the distance changes, or after a move past
        // UpdateStep.
        if (!_selected || distance != _distance
            || Mathf.Max(Mathf.Abs(cam.x - _wantedX), Mathf.Abs(cam.z - _wantedZ)) > UpdateStep)
        {
            Select(cam, distance);
        }
        Arrive();
        var now = Time.unscaledTime;
        if (now >= _nextLook)
        {
            _nextLook = now + 1f;
            LookAtArea();
        }
        // The cell level never begins inside the reach of the game's own area or the handoff.
        var reach = Mathf.Max(HandoffDistance, _areaReach);
        var levelFrom = Mathf.Max(CellLevelDistance, reach);
        _lodScale = BuildingLevels.LodScale(QualitySettings.lodBias, camera.fieldOfView);
        // The sum changes whenever a target comes or goes or a merge changes, so the drawer can
        // tell its lists are out of date.
        _drawer.Prepare(cam, _cellList, HandoffDistance, _lodScale, levelFrom, reach, _targetsVersion + _merges.Changes);
        _lods.On = FarLandsDiagnostics.BuildingKeepLods;
        // Each Grant on the shared budget is paired with Done before the next one.
        _lods.Step(FrameBudget.Shared.Grant(Time.frameCount, 0.1));
        FrameBudget.Shared.Done();
        _watch.Tick(FrameBudget.Shared.Grant(Time.frameCount, WorldBudgetMs), _onRead);
        FrameBudget.Shared.Done();
        if (_planDue || now >= _nextPlan)
        {
            Plan(cam, levelFrom, now);
        }
        // While teleporting, nothing is read, posted or uploaded, but what's merged is still
        // drawn.
        if (!Paused())
        {
            ReadAndPost();
            _merges.Upload();
        }
        var area = _land.Now();
        _drawer.Draw(camera, area, FarLandsDiagnostics.BuildingRepeat, _targetsVersion + _merges.Changes);
        if (Lights && !_lightsFailed)
        {
            _lights.Falloff = LightFalloff;
            _lights.BeamReach = BeaconDistance;
            try
            {
                _lights.Tick(camera, distance, area);
            }
            catch (Exception e)
            {
                _lightsFailed = true;
                FarLandsPlugin.Log.LogError($"The far fires and lamps are off until the next world: {e}");
            }
        }
        else
        {
            FarLandsDiagnostics.LightsDrawn = 0;
        }
        FarLandsDiagnostics.BuildingVertices = _merges.Vertices;
        FarLandsDiagnostics.BuildingDraws = _drawer.Draws;
        FarLandsDiagnostics.BuildingHidden = _drawer.Hidden;
        FarLandsDiagnostics.BuildingOursZones = _drawer.OursZones;
        FarLandsDiagnostics.BuildingCellsFromCache = _builder.Loaded;
        FarLandsDiagnostics.BuildingLodsKept = _lods.Kept;
    }

    private static bool Paused() =>
        Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();

    /// <summary>
    /// The game's own area, read once a second: how far it reaches and where its edge is.
    /// </summary>
    private void LookAtArea()
    {
        var area = GameAreaNow.Read();
        // Without ZNet the reach is zero, but the edge is still read.
        _areaReach = ZNet.instance != null
            ? GameArea.Reach(area.Near, area.Classic) + 90.50967f
            : 0f;
        _areaEdge = GameArea.Edge(area.Near, area.Classic);
    }

    /// <summary>
    /// Picks the cells wanted around the point, releases those past the distance and its margin, and
    /// asks the builder and the watch for what's wanted.
    /// </summary>
    private void Select(Vector3 p, float distance)
    {
        _wantedX = p.x;
        _wantedZ = p.z;
        _distance = distance;
        var cells = ForestSelection.Cells(p.x, p.z, distance);
        // Cells still held but no longer picked are added back below if within the margin.
        // Otherwise they are released.
        _wanted.Clear();
        foreach (var key in cells) _wanted.Add(key);
        // A cell already held stays until it's a margin past the distance.
        var keep = distance + LevelMargin;
        // Backwards, since Release removes the cell from _cellList.
        for (var i = _cellList.Count - 1; i >= 0; i--)
        {
            var cell = _cellList[i];
            if (_wanted.Contains(cell.Key)) continue;
            if (TileGrid.Distance(cell.Key, p.x, p.z) <= keep)
            {
                _wanted.Add(cell.Key);
            }
            else
            {
                Release(cell);
            }
        }
        if (!_selected)
        {
            _selected = true;
            // Only the first selection's cells count towards Primed. Later selections only drop
            // those no longer wanted.
            foreach (var key in cells) _initial.Add(key);
        }
        else
        {
            _initial.RemoveWhere(k => !_wanted.Contains(k));
        }
        // The builder is asked only for cells not already held. The watch gets every wanted cell,
        // including the ones kept by the margin.
        _builder.Want(cells.Where(k => !_cells.ContainsKey(k)), p.x, p.z);
        _watch.Want(_wanted, p.x, p.z);
        foreach (var cell in _cellList)
        {
            // Targets evicted for the vertex cap get another try after each selection.
            cell.OverBudget = false;
            foreach (var zone in cell.Zones) zone.OverBudget = false;
        }
        _planDue = true;
    }

    /// <summary>The cell with the zones read, or the cell itself when none of them changed.</summary>
    private static BuildingCell With(BuildingCell cell, List<ZoneBuildings> zones)
    {
        foreach (var zone in zones)
        {
            var had = cell.Zones.TryGetValue((zone.ZoneX, zone.ZoneZ), out var was);
            // An empty zone counts as a change only if the cell had it. A non-empty zone counts if
            // it's new or its Print differs. Otherwise the same instance comes back.
            if (zone.IsEmpty ? had : !had || was.Print != zone.Print)
            {
                return cell.With(zones);
            }
        }
        return cell;
    }

    /// <summary>Takes the cells the builder has finished, and hands their edits to the edit map in one batch.</summary>
    private void Arrive()
    {
        var start = Stopwatch.GetTimestamp();
        var came = 0;
        _zonesMade = 0;
        _arrivedEdits.Clear();
        while (_builder.TryTake(out var record))
        {
            // Records for cells no longer wanted are dropped here.
            if (!_wanted.Contains(record.Key)) continue;
            came++;
            _initial.Remove(record.Key);
            _cells.TryGetValue(record.Key, out var cell);
            // Only edits that differ from the held record go to the edit map. All of them go in
            // one SetCells call after the loop.
            if (cell == null || !SameEdits(cell.Record, record))
            {
                _arrivedEdits.Add((record.Key, record.Edits));
                FarLandsDiagnostics.BuildingCellSets++;
            }
            if (cell == null)
            {
                cell = new CellTarget(record.Key);
                _cells[record.Key] = cell;
                _cellList.Add(cell);
                _targetsVersion++;
            }
            // Run after the new cell is registered, so Take always has a target.
            Take(cell, record);
        }
        if (came == 0) return;
        var edited = _arrivedEdits.Count;
        var editMs = 0d;
        if (edited > 0)
        {
            var editStart = Stopwatch.GetTimestamp();
            _edits.SetCells(_arrivedEdits);
            editMs = FarLandsDiagnostics.Ms(editStart, Stopwatch.GetTimestamp());
            _arrivedEdits.Clear();
        }
        var ms = FarLandsDiagnostics.Ms(start, Stopwatch.GetTimestamp());
        // Only the slowest Arrive so far is kept.
        if (ms <= FarLandsDiagnostics.BuildingWorstArriveMs) return;
        FarLandsDiagnostics.BuildingWorstArriveMs = ms;
        FarLandsDiagnostics.BuildingWorstArrive =
            $"{ms:F2} ms: {came} cells came, {_zonesMade} zone targets made, {edited} edit cells set in the EditMap (one batch) {editMs:F2} ms; {_cellList.Count} cells, {_zones.Count} zones held";
    }

    /// <summary>Whether both cells hold the same non-empty zone edits.</summary>
    private static bool SameEdits(BuildingCell a, BuildingCell b)
    {
        // Counts a's non-empty edits that b matches, then subtracts b's non-empty edits. For
        // example, 2 matching in a against 3 in b gives -1, so not the same.
        var count = 0;
        foreach (var pair in a.Zones)
        {
            var edit = pair.Value.Edit;
            if (edit == null || edit.IsEmpty) continue;
            count++;
            if (!b.Zones.TryGetValue(pair.Key, out var other) || other.Edit == null || other.Edit.IsEmpty
                || other.Edit.Print != edit.Print)
            {
                return false;
            }
        }
        foreach (var pair in b.Zones)
        {
            if (pair.Value.Edit != null && !pair.Value.Edit.IsEmpty) count--;
        }
        return count == 0;
    }

    /// <summary>Puts a cell's new record in place: zones that emptied are freed, new ones get targets,
    /// and those whose pieces changed merge again.</summary>
    private void Take(CellTarget cell, BuildingCell record)
    {
        // Must run before cell.Record is replaced, since it compares against the old record.
        TakeLights(cell.Record, record);
        var changed = false;
        // Backwards for RemoveAt. A zone read with no pieces is treated as gone.
        for (var i = cell.Zones.Count - 1; i >= 0; i--)
        {
            var zone = cell.Zones[i];
            if (!record.Zones.TryGetValue((zone.X, zone.Z), out var read) || read.Pieces.Length == 0)
            {
                FreeZone(zone);
                cell.Zones.RemoveAt(i);
                changed = true;
            }
        }
        foreach (var read in record.Zones.Values)
        {
            if (read.Pieces.Length == 0) continue;
            if (_zones.TryGetValue((read.ZoneX, read.ZoneZ), out var zone))
            {
                var same = SamePieces(zone.Record.Pieces, read.Pieces);
                // The new record is kept even when its pieces are the same, but only changed
                // pieces clear the prefab list and merge again.
                zone.Record = read;
                if (same) continue;
                zone.Prefabs = null;
                zone.Version++;
            }
            else
            {
                zone = new ZoneTarget(read, cell);
                _zones[(read.ZoneX, read.ZoneZ)] = zone;
                cell.Zones.Add(zone);
                _zonesMade++;
            }
            changed = true;
        }
        cell.Record = record;
        if (!changed) return;
        _targetsVersion++;
        cell.Version++;
        cell.ComputeZonesReady();
        _planDue = true;
    }

    /// <summary>Hands the lights the zones that went or changed.</summary>
    private void TakeLights(BuildingCell was, BuildingCell record)
    {
        if (was != null)
        {
            foreach (var key in was.Zones.Keys)
            {
                if (!record.Zones.ContainsKey(key)) _lights.Forget(key.Item1, key.Item2);
            }
        }
        foreach (var zone in record.Zones.Values)
        {
            ZoneBuildings old = null;
            // Lights are set again only for new zones, or where the pieces or the glows changed.
            if (was == null || !was.Zones.TryGetValue((zone.ZoneX, zone.ZoneZ), out old)
                || !SamePieces(old.Pieces, zone.Pieces) || !SamePieces(old.Glows, zone.Glows))
            {
                _lights.Set(zone.ZoneX, zone.ZoneZ, zone.Pieces, zone.Glows);
            }
        }
    }

    private static bool SamePieces(PlacedPiece[] a, PlacedPiece[] b)
    {
        // Order matters: the same pieces in another order count as a change.
        if (a == b) return true;
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
        {
            if (!a[i].Equals(b[i])) return false;
        }
        return true;
    }

    private void Release(CellTarget cell)
    {
        // Zones are marked Gone so work queued before the release is skipped in ReadAndPost.
        _targetsVersion++;
        _edits.ForgetCell(cell.Key);
        foreach (var zone in cell.Zones) FreeZone(zone);
        cell.Zones.Clear();
        if (cell.Record != null)
        {
            // Forgets the lights of every zone in the record, including zones without pieces,
            // which have no target.
            foreach (var key in cell.Record.Zones.Keys) _lights.Forget(key.Item1, key.Item2);
        }
        _merges.Free(cell);
        cell.Gone = true;
        _cells.Remove(cell.Key);
        _cellList.Remove(cell);
    }

    private void FreeZone(ZoneTarget zone)
    {
        _drawer.Forget(zone);
        _merges.Free(zone);
        zone.Gone = true;
        _zones.Remove((zone.X, zone.Z));
    }

    /// <summary>
    /// Lists the targets to merge, nearest first: zones nearer than the cell level, cells past it.
    /// Merges on the wrong side of the level are freed.
    /// </summary>
    private void Plan(Vector3 p, float cellFrom, float now)
    {
        var start = Stopwatch.GetTimestamp();
        _nextPlan = now + PlanEvery;
        _planDue = false;
        _work.Clear();
        _workAt = 0;
        // Zones nearer than this never merge. The handoff is capped at 64 for this.
        var mergesFrom = BuildingLevels.ZoneMergesFrom(Mathf.Min(HandoffDistance, 64f), _areaEdge, MergeLead);
        var reach = Mathf.Max(HandoffDistance, _areaReach);
        var area = GameAreaNow.Read();
        foreach (var cell in _cellList)
        {
            cell.Distance = cell.NearestFrom(p);
            // Zones and cells overlap by LevelMargin either side of cellFrom. With cellFrom at
            // 1000, zones merge below 1256 and cells from 744.
            var zonesMerge = cell.Distance < cellFrom + LevelMargin;
            var cellMerges = cell.Distance >= cellFrom - LevelMargin && cell.Zones.Count > 0;
            foreach (var zone in cell.Zones)
            {
                zone.Distance = zone.NearestFrom(p);
                if (!zonesMerge)
                {
                    // A zone's merge is freed past the level only once its cell has a merge, and
                    // only if the drawer isn't holding it, so nothing goes blank in between.
                    if (zone.Merge != null && cell.Merge != null && !_drawer.Holds(zone)) _merges.Free(zone);
                }
                else if (zone.Stale && !zone.Posted && !zone.OverBudget && zone.Distance >= mergesFrom
                    && BuildingLevels.RemergeNow(zone.Merge != null, area.Draws(zone.X, zone.Z), zone.Distance,
                        HandoffDistance, BuildingLevels.PastLod(p.x, p.y, p.z, zone.Lods, _lodScale)))
                {
                    _work.Add(zone);
                }
            }
            cell.ComputeZonesReady();
            if (!cellMerges)
            {
                // A cell's merge is freed inside the level only once its zones are ready, or
                // within the reach.
                if (cell.Merge != null && (cell.ZonesReady || cell.Distance < reach)) _merges.Free(cell);
            }
            else if (cell.Stale && !cell.Posted && !cell.OverBudget)
            {
                _work.Add(cell);
            }
        }
        _work.Sort(Nearer);
        var ms = FarLandsDiagnostics.Ms(start, Stopwatch.GetTimestamp());
        if (ms <= FarLandsDiagnostics.BuildingWorstPlanMs) return;
        FarLandsDiagnostics.BuildingWorstPlanMs = ms;
        FarLandsDiagnostics.BuildingWorstPlan =
            $"{ms:F2} ms: {_cellList.Count} cells, {_zones.Count} zones, {_work.Count} targets to merge";
    }

    /// <summary>Reads the piece types the next targets need and posts them for merging, within the frame's budget.</summary>
    private void ReadAndPost()
    {
        // _work comes from the last Plan, so entries may since have gone, been posted or merged.
        if (_workAt >= _work.Count || !_merges.CanPost) return;
        _clock.Restart();
        var budget = FrameBudget.Shared.Grant(Time.frameCount, MeshBudgetMs);
        while (_workAt < _work.Count && _merges.CanPost && _clock.Elapsed.TotalMilliseconds < budget)
        {
            var target = _work[_workAt];
            if (target.Gone || target.Posted || !target.Stale)
            {
                _workAt++;
                continue;
            }
            // Out of budget: _workAt isn't advanced, so the same target picks up next frame.
            if (!ReadTypes(target, budget)) break;
            _merges.Post(target, _types, _drawn, SmallPieceSize);
            _workAt++;
        }
        FrameBudget.Shared.Done();
    }

    private bool ReadTypes(MergeTarget target, double budget)
    {
        if (target is ZoneTarget zone) return ReadTypes(zone, budget);
        foreach (var cellZone in ((CellTarget)target).Zones)
        {
            if (!ReadTypes(cellZone, budget)) return false;
        }
        return true;
    }

    /// <summary>Reads the parts of each prefab the zone uses, once per prefab; false when the budget ran out.</summary>
    private bool ReadTypes(ZoneTarget zone, double budget)
    {
        // The prefab list is built once per change of pieces, since Take clears it.
        if (zone.Prefabs == null)
        {
            foreach (var piece in zone.Record.Pieces) _prefabSet.Add(piece.Prefab);
            zone.Prefabs = _prefabSet.ToArray();
            _prefabSet.Clear();
        }
        foreach (var prefab in zone.Prefabs)
        {
            // Each prefab is tried once. One without a type, or with a part that fails to read, is
            // never drawn.
            if (_typesRead.Contains(prefab)) continue;
            var type = _types.Get(prefab);
            var drawn = type != null;
            if (type != null)
            {
                foreach (var part in type.Parts)
                {
                    // Leaving before _typesRead is set means this prefab is tried again on the
                    // next call.
                    if (_clock.Elapsed.TotalMilliseconds >= budget) return false;
                    if (!part.Read())
                    {
                        drawn = false;
                        break;
                    }
                }
            }
            _typesRead.Add(prefab);
            if (drawn)
            {
                _drawn.Add(prefab);
                // Small decor gets no kept LODs.
                if (!type.SmallDecor) _lods.Keep(prefab);
            }
        }
        // The LOD boxes are rebuilt only when the zone's pieces have changed since they were last
        // built.
        if (zone.LodsVersion != zone.Version)
        {
            zone.Lods = LodBoxes(zone.Record.Pieces);
            zone.LodsVersion = zone.Version;
        }
        return true;
    }

    /// <summary>One box per drawn prefab with a LOD size, around all its pieces, sized by its largest.</summary>
    private LodBox[] LodBoxes(PlacedPiece[] pieces)
    {
        foreach (var piece in pieces)
        {
            if (!_drawn.Contains(piece.Prefab)) continue;
            var type = _types.Get(piece.Prefab);
            // An infinite LodSize gets no box.
            if (type.SmallDecor || float.IsPositiveInfinity(type.LodSize)) continue;
            if (!_lodBoxOf.TryGetValue(piece.Prefab, out var index))
            {
                _lodBoxOf[piece.Prefab] = index = _lodBoxes.Count;
                _lodBoxes.Add(new LodBox
                {
                    MinX = piece.X, MinY = piece.Y, MinZ = piece.Z,
                    MaxX = piece.X, MaxY = piece.Y, MaxZ = piece.Z,
                    LodSize = type.LodSize * piece.MaxScale,
                });
            }
            else
            {
                var box = _lodBoxes[index];
                box.LodSize = Mathf.Max(box.LodSize, type.LodSize * piece.MaxScale);
                box.MinX = Mathf.Min(box.MinX, piece.X);
                box.MinY = Mathf.Min(box.MinY, piece.Y);
                box.MinZ = Mathf.Min(box.MinZ, piece.Z);
                box.MaxX = Mathf.Max(box.MaxX, piece.X);
                box.MaxY = Mathf.Max(box.MaxY, piece.Y);
                box.MaxZ = Mathf.Max(box.MaxZ, piece.Z);
                _lodBoxes[index] = box;
            }
        }
        var boxes = _lodBoxes.ToArray();
        _lodBoxes.Clear();
        _lodBoxOf.Clear();
        return boxes;
    }

    /// <summary>
    /// Makes room under the vertex cap for a merge that grows by the given count, freeing the farthest
    /// merges further than the target; false when even those wouldn't be enough.
    /// </summary>
    private bool MakeRoom(MergeTarget target, int grow)
    {
        // With the total at 3.9M and a growth of 200k, 100k vertices must be freed first.
        if (_merges.Vertices + grow <= MaxVertices) return true;
        _evict.Clear();
        var freeable = 0;
        foreach (var cell in _cellList)
        {
            // Only merges farther than the target may be freed, and never a zone the drawer is
            // holding.
            if (!ReferenceEquals(cell, target) && cell.Merge != null && cell.Distance > target.Distance)
            {
                _evict.Add(cell);
                freeable += cell.Merge.Vertices;
            }
            foreach (var zone in cell.Zones)
            {
                if (!ReferenceEquals(zone, target) && zone.Merge != null && zone.Distance > target.Distance
                    && !_drawer.Holds(zone))
                {
                    _evict.Add(zone);
                    freeable += zone.Merge.Vertices;
                }
            }
        }
        // Checks that every candidate together is enough before freeing any, so nothing is freed
        // for a merge that still can't fit.
        if (_merges.Vertices + grow - freeable > MaxVertices) return false;
        _evict.Sort(Farther);
        // Farthest first, stopping as soon as the merge fits.
        foreach (var evicted in _evict)
        {
            if (_merges.Vertices + grow <= MaxVertices) break;
            _merges.Free(evicted);
            // OverBudget keeps the target out of Plan until the next Select.
            evicted.OverBudget = true;
            // So Plan won't free the cell's merge while this zone has none.
            if (evicted is ZoneTarget zone) zone.Cell.ZonesReady = false;
        }
        _planDue = true;
        return true;
    }

    private void PiecesOf(Vector2s zone, List<ZDO> into)
    {
        _reader.PiecesOf(ZoneTrees.Sectors(), zone, into);
        // The field predicate avoids a closure on every call.
        into.RemoveAll(_notDrawn);
    }

    private bool Merged(ZDO zdo) => _drawn.Contains(zdo.GetPrefab()) && _reader.Stands(zdo);

    public void Dispose()
    {
        // Every step runs even if one before it threw; the first failure is thrown at the end.
        Exception first = null;
        void Try(Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                first ??= e;
            }
        }
        // The drawer goes first, and _merges is disposed only after every target's merge has been
        // freed.
        Try(() => _drawer?.Dispose());
        Try(() => _lods.Dispose());
        Try(() => _builder?.Dispose());
        Try(() =>
        {
            // Null when the constructor threw before it was made.
            if (_merges == null) return;
            foreach (var cell in _cellList)
            {
                foreach (var zone in cell.Zones)
                {
                    _merges.Free(zone);
                    zone.Gone = true;
                }
                _merges.Free(cell);
                cell.Gone = true;
            }
        });
        Try(() => _lights?.Dispose());
        Try(PieceSnow.Clear);
        Try(() => _merges?.Dispose());
        _cellList.Clear();
        _cells.Clear();
        _zones.Clear();
        Try(MeshGeometry.Clear);
        FarLandsDiagnostics.BuildingHidden = FarLandsDiagnostics.BuildingDraws =
            FarLandsDiagnostics.BuildingVertices = 0;
        FarLandsDiagnostics.BuildingOursZones = FarLandsDiagnostics.BuildingLodsKept = 0;
        if (first != null)
        {
            throw new Exception("the far buildings' tidying up failed", first);
        }
    }

    /// <summary>
    /// Sorts the work list nearest first.
    /// </summary>
    private static readonly Comparison<MergeTarget> Nearer = (a, b) => a.Distance.CompareTo(b.Distance);

    /// <summary>
    /// Sorts evictions farthest first.
    /// </summary>
    private static readonly Comparison<MergeTarget> Farther = (a, b) => b.Distance.CompareTo(a.Distance);
}

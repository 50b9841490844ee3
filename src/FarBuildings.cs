/*
 * Keeps far cell and zone targets around the camera and merges their saved pieces into meshes
 * under a shared vertex budget, nearest target first. The records come from a tile builder. The
 * watch of the world's pieces pushes changed zones back into that builder through _onRead. Tick
 * drives each frame in a fixed order: it reselects cells when the camera has moved far enough,
 * takes arrived records into targets, replans the merge work, reads piece types and posts merges
 * within a time budget, then draws and lights. Zones are merged near the camera and whole cells
 * farther out, and the two ranges overlap by LevelMargin on each side. Piece types that no zone or
 * merge has used for a while are forgotten, and the merges then release their assets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// Draws the players' buildings in the far reach. Each cell's saved pieces are read
    /// as the camera moves, merged per zone near by and per cell farther out, and drawn
    /// with the lights of their fires, torches and lamps.
    /// </summary>
    internal sealed class FarBuildings : IDisposable
    {
        /// <summary>How far the camera can move before the targets are changed.</summary>
        public const float UpdateStep = 256f;

        /// <summary>The distance past the selected one that a kept cell is forgotten at.</summary>
        public const float LevelMargin = 256f;

        /// <summary>
        /// Passed with the game area's edge to BuildingLevels.ZoneMergesFrom, which gives the
        /// nearest distance at which a zone may be merged.
        /// </summary>
        public const float MergeLead = 96f;

        /// <summary>How many vertices the merged meshes may hold together at most.</summary>
        public const int MaxVertices = 4000000;

        /// <summary>How much time each frame may spend watching the world's pieces.</summary>
        private const double WorldBudgetMs = 0.3;

        /// <summary>How much time each frame may spend reading and posting merges.</summary>
        private const double MeshBudgetMs = 0.5;

        /// <summary>How often the zone targets are re-ordered.</summary>
        private const float PlanEvery = 0.5f;

        /// <summary>
        /// Seconds between ForgetLocations passes while a forget is due.
        /// </summary>
        private const float ForgetEvery = 5f;
        /// <summary>
        /// Seconds a held location prefab may go unused by every zone and merge before it is no
        /// longer kept live.
        /// </summary>
        private const float ForgetAfter = 30f;

        /// <summary>
        /// Per-cell zone edits: cells are set here when arriving records bring new or changed
        /// edits, and forgotten when their cells are released.
        /// </summary>
        private readonly EditMap _edits;
        private readonly ZoneBuildingsReader _reader;
        private readonly BuildingWatch _watch;
        private readonly TileBuilder<BuildingCell> _builder;
        private readonly BuildingMerges _merges;
        private readonly BuildingDrawer _drawer;
        private readonly FarLights _lights;
        /// <summary>
        /// Set once, when the lights throw. The lights then stay suspended for the rest of this
        /// instance's life.
        /// </summary>
        private bool _lightsFailed;
        /// <summary>
        /// Built once in the constructor. The watch calls it with freshly read zones, and With
        /// leaves the builder's cell unchanged unless some zone differs.
        /// </summary>
        private readonly Action<TileKey, List<ZoneBuildings>> _onRead;
        /// <summary>
        /// True for a world piece whose prefab isn't drawn and that has no part in a drawn prefab,
        /// so PiecesOf drops it.
        /// </summary>
        private readonly Predicate<ZDO> _notDrawn;
        /// <summary>
        /// False until the first Select. That first selection seeds _initial and drops every known
        /// edit cell outside the wanted set.
        /// </summary>
        private bool _selected;
        private float _distance;
        /// <summary>
        /// Set by FreeZone and by ForgetLocations itself, so a pass runs at most every ForgetEvery
        /// seconds and only while something may have become unused.
        /// </summary>
        private bool _forgetDue;
        private float _nextForget;
        /// <summary>
        /// Index of the next entry in _work. Plan resets it to zero and ReadAndPost advances it, so
        /// one plan's work spreads over many frames.
        /// </summary>
        private int _workAt;
        private float _nextPlan;
        private float _nextLook;
        /// <summary>
        /// Refreshed at most once a second by LookAtArea; zero reach when there is no network
        /// instance.
        /// </summary>
        private float _areaReach;
        private float _areaEdge;
        /// <summary>
        /// Bumped whenever a target is added, changed or released. It is summed with the merges'
        /// change count and handed to the drawer as one change stamp each frame.
        /// </summary>
        private int _targetsVersion;

        /// <summary>Everything known about the pieces' types, loaded from the game.</summary>
        private readonly PieceTypes _types = new PieceTypes();

        /// <summary>The glow that burning fires and lit torches give off, with its colours.</summary>
        private readonly GlowTypes _glowTypes = new GlowTypes();

        /// <summary>
        /// True once a selection exists and every cell of the first selection has either arrived or
        /// left the wanted set.
        /// </summary>
        public bool Primed => _selected && _initial.Count == 0;

        /// <summary>
        /// Primed, with no replan pending, every planned target passed over, and the merges idle.
        /// </summary>
        public bool Settled => Primed && !_planDue && _workAt >= _work.Count && _merges.Idle;

        public int LooksVersion => _types.LooksVersion;

        /// <summary>How far the buildings are drawn, capped by the terrain distance.</summary>
        public float Distance { get; set; } = 2500f;

        /// <summary>
        /// Used as given by the drawer, and also raised to the game area's reach in Tick and Plan
        /// to set where cell merges may start and where a cell merge is freed.
        /// </summary>
        public float HandoffDistance { get; set; } = 250f;

        /// <summary>The distance from which whole cells are merged instead of their zones.</summary>
        public float CellLevelDistance { get; set; } = 1000f;

        /// <summary>The smallest size, in metres, a piece may have when drawn far out.</summary>
        public float SmallPieceSize { get; set; } = 1f;

        /// <summary>
        /// Read once per frame, and the same snapshot is shared by the drawer and the lights.
        /// </summary>
        private readonly LandSurface _land = new LandSurface();

        /// <summary>Whether the far fires, torches and lamps are lit.</summary>
        public bool Lights { get; set; } = true;

        /// <summary>How quickly the lights fade out.</summary>
        public float LightFalloff { get; set; } = 1.5f;

        /// <summary>How far the lights reach through distance fog and darkness.</summary>
        public float LightThroughFog { get; set; } = 10f;

        /// <summary>How far the lights' beams reach.</summary>
        public float BeaconDistance { get; set; } = 650f;

        /// <summary>
        /// Holds the same targets as _cellList, keyed by cell. Arrive and Release always change
        /// both together.
        /// </summary>
        private readonly Dictionary<TileKey, CellTarget> _cells = new Dictionary<TileKey, CellTarget>();
        private readonly List<CellTarget> _cellList = new List<CellTarget>();
        /// <summary>
        /// Zone targets of every cell, keyed by zone coordinates, so a record's zone finds its
        /// existing target.
        /// </summary>
        private readonly Dictionary<(int, int), ZoneTarget> _zones = new Dictionary<(int, int), ZoneTarget>();
        /// <summary>
        /// The current selection plus earlier cells still within distance plus LevelMargin.
        /// </summary>
        private readonly HashSet<TileKey> _wanted = new HashSet<TileKey>();
        /// <summary>
        /// Cells of the first selection that haven't arrived yet. Primed waits for it to empty.
        /// </summary>
        private readonly HashSet<TileKey> _initial = new HashSet<TileKey>();
        /// <summary>
        /// Camera position at the last Select. It is NaN before then, but the first Tick selects
        /// anyway because _selected is false.
        /// </summary>
        private float _wantedX = float.NaN;
        private float _wantedZ = float.NaN;
        /// <summary>
        /// NaN never equals SmallPieceSize, so the first Tick always takes the change branch and
        /// marks a plan due.
        /// </summary>
        private float _small = float.NaN;
        /// <summary>
        /// Prefabs whose types were read, readable or not, so none is tried twice. _drawn is the
        /// subset that read fully.
        /// </summary>
        private readonly HashSet<int> _typesRead = new HashSet<int>();
        private readonly HashSet<int> _drawn = new HashSet<int>();
        /// <summary>
        /// Scratch set for PrefabsOf, emptied after each use.
        /// </summary>
        private readonly HashSet<int> _prefabSet = new HashSet<int>();
        /// <summary>
        /// Prefabs in use during the current forget pass, together with held ones still inside
        /// their grace time.
        /// </summary>
        private readonly HashSet<int> _live = new HashSet<int>();
        private readonly List<int> _held = new List<int>();
        /// <summary>
        /// When each held location prefab was first found unused. The entry is cleared once it is
        /// used again or forgotten.
        /// </summary>
        private readonly Dictionary<int, float> _unheldSince = new Dictionary<int, float>();
        /// <summary>
        /// Filled by _types.Forget and emptied at the end of each pass.
        /// </summary>
        private readonly List<int> _forgotten = new List<int>();
        private readonly List<PieceType> _forgottenTypes = new List<PieceType>();
        private readonly HashSet<Material> _usedMaterials = new HashSet<Material>();
        /// <summary>
        /// Recomputed each frame from the quality LOD bias and the camera's field of view.
        /// </summary>
        private float _lodScale = 1f;
        /// <summary>
        /// Scratch for LodBoxes: the boxes, and each prefab's index into them.
        /// </summary>
        private readonly List<LodBox> _lodBoxes = new List<LodBox>();
        private readonly Dictionary<int, int> _lodBoxOf = new Dictionary<int, int>();
        private readonly GameLods _lods = new GameLods(PieceHider.Hides);
        /// <summary>
        /// Targets to merge for the current plan, sorted nearest first.
        /// </summary>
        private readonly List<MergeTarget> _work = new List<MergeTarget>();
        /// <summary>
        /// Starts true so the first Tick plans.
        /// </summary>
        private bool _planDue = true;
        /// <summary>
        /// Scratch list for MakeRoom's eviction candidates.
        /// </summary>
        private readonly List<MergeTarget> _evict = new List<MergeTarget>();
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly List<(TileKey, IEnumerable<ZoneEdit>)> _arrivedEdits = new List<(TileKey, IEnumerable<ZoneEdit>)>();
        /// <summary>
        /// Cells whose edits are dropped from _edits at the end of Select.
        /// </summary>
        private readonly List<TileKey> _released = new List<TileKey>();

        /// <summary>
        /// Wires the reader, watch, merges, drawer, lights and tile builder together. If any of
        /// them throws, Dispose tears down what was already built and the exception is rethrown,
        /// which is why Dispose null-checks these fields.
        /// </summary>
        public FarBuildings(WorldGenerator world, EditMap edits)
        {
            _edits = edits;
            _reader = new ZoneBuildingsReader(_types, _glowTypes);
            _watch = new BuildingWatch(_reader);
            _notDrawn = zdo => !_drawn.Contains(zdo.GetPrefab()) && !_reader.HasPartIn(zdo, _drawn);
            // The lambda reads _builder only when it runs, so assigning _builder further down is
            // enough.
            _onRead = (cell, zones) => _builder.Update(cell, c => With(c, _reader.Parsed(zones)));
            try
            {
                // Merges ask MakeRoom before growing and RoomFor for their limit. The third
                // callback marks a replan due.
                _merges = new BuildingMerges(MakeRoom, RoomFor, () => _planDue = true);
                // The last callback gives a location prefab's parts only when that prefab is
                // drawn, and null otherwise.
                _drawer = new BuildingDrawer(PiecesOf, Merged, hash =>
                {
                    if (!_drawn.Contains(hash))
                        return null;
                    return _types.Locations.Parts(hash);
                });
                _lights = new FarLights(_glowTypes);
                int seed = world.GetSeed();
                long uid = ZNet.instance.GetWorldUID();
                string cacheFolder = Path.Combine(Paths.CachePath, "FarLands");
                // One cache file per world uid. The identity string holds the uid as 16 hex
                // digits, and the seed and uid are also passed to the store.
                string path = Path.Combine(cacheFolder, TileStore.WorldFileName(uid, "buildings"));
                string identity = string.Format("buildings{0}|u{1:x16}", 2, uid);
                // The builder gets an empty cell value and a function that strips a cell's
                // interiors.
                _builder = new TileBuilder<BuildingCell>(
                    () => TileStore.Open<BuildingCell>(path, identity, BuildingCodec.Instance, seed, uid, "buildings"),
                    BuildingCell.Empty, null, false, cell => cell.WithoutInteriors());
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Called once per frame with the active camera. Failures from the builder or the merges
        /// are raised first. Selection and arrival then update the targets before the drawer is
        /// prepared. Planning runs after the piece watch, and merging is skipped while the local
        /// player teleports.
        /// </summary>
        public void Tick(Camera camera)
        {
            if (_builder.Failure != null)
                throw new Exception("the buildings builder failed", _builder.Failure);
            if (_merges.Failure != null)
                throw new Exception("the buildings' merging failed", _merges.Failure);
            CacheLog.Report(_builder, "Buildings cache", "the far buildings are");
            PieceSnow.Tick();

            Vector3 position = camera.transform.position;
            // Capped by the terrain distance: Distance 2500 with a terrain distance of 2000 gives
            // 2000.
            float distance = Mathf.Min(Distance, FarLandsPlugin.TerrainDistance.Value);

            // Merges are posted with SmallPieceSize, so a change bumps every cell's version and
            // forces a replan.
            if (SmallPieceSize != _small)
            {
                _small = SmallPieceSize;
                foreach (CellTarget cell in _cellList)
                    cell.Version++;
                _planDue = true;
            }

            // Reselects on the first tick, when the distance changes, or when the camera moves
            // more than UpdateStep on either axis, for example from x=0 to x=300.
            if (!_selected || distance != _distance
                || Mathf.Max(Mathf.Abs(position.x - _wantedX), Mathf.Abs(position.z - _wantedZ)) > UpdateStep)
                Select(position, distance);
            Arrive();

            float now = Time.unscaledTime;
            if (now >= _nextLook)
            {
                _nextLook = now + 1f;
                LookAtArea();
            }

            // With HandoffDistance 250, an area reach of 400 and CellLevelDistance 1000, handoff
            // is 400 and cellFrom is 1000.
            float handoff = Mathf.Max(HandoffDistance, _areaReach);
            float cellFrom = Mathf.Max(CellLevelDistance, handoff);
            _lodScale = BuildingLevels.LodScale(QualitySettings.lodBias, camera.fieldOfView);
            _drawer.Prepare(position, _cellList, HandoffDistance, _lodScale, cellFrom, handoff, _targetsVersion + _merges.Changes);

            _lods.On = true;
            // Each grant from the shared frame budget is closed with Done before the next grant is
            // asked for.
            _lods.Step(FrameBudget.Shared.Grant(Time.frameCount, 0.1));
            FrameBudget.Shared.Done();
            // Zones that the watch re-reads go to the builder through _onRead and come back
            // through Arrive on a later tick.
            _watch.Tick(FrameBudget.Shared.Grant(Time.frameCount, WorldBudgetMs), _onRead);
            FrameBudget.Shared.Done();

            // Plans when something marked it due, and otherwise every PlanEvery seconds so
            // distances follow the camera.
            if (_planDue || now >= _nextPlan)
                Plan(position, cellFrom, now);
            if (_forgetDue && now >= _nextForget)
                ForgetLocations(now);
            // Only merging pauses during a teleport. Drawing and lights carry on.
            if (!Paused())
            {
                ReadAndPost();
                _merges.Upload();
            }

            FarSurface surface = _land.Now();
            _drawer.Draw(camera, surface, 1, _targetsVersion + _merges.Changes);

            // A throw from the lights turns them off for good and suspends them. While they are
            // off they are suspended every frame.
            if (Lights && !_lightsFailed)
            {
                _lights.Falloff = LightFalloff;
                _lights.Pierce = LightThroughFog;
                _lights.BeamReach = BeaconDistance;
                try
                {
                    _lights.Tick(camera, distance, surface);
                }
                catch (Exception e)
                {
                    _lightsFailed = true;
                    FarLandsPlugin.Log.LogError($"The far fires and lamps are off until the next world: {e}");
                    _lights.Suspend();
                }
            }
            else
            {
                _lights.Suspend();
            }
        }

        private static bool Paused()
        {
            return Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();
        }

        private void LookAtArea()
        {
            GameAreaNow area = GameAreaNow.Read();
            // The reach is zero without a network instance, which leaves the handoff at
            // HandoffDistance.
            _areaReach = ZNet.instance != null ? GameArea.Reach(area.Near, area.Classic) + 90.50967f : 0f;
            _areaEdge = GameArea.Edge(area.Near, area.Classic);
        }

        /// <summary>
        /// Rebuilds the wanted set around p. Earlier cells within distance plus LevelMargin are
        /// kept so cells at the edge don't churn, and the rest are released. With a distance of
        /// 2000, a cell 2200 away is kept and one 2300 away is released.
        /// </summary>
        private void Select(Vector3 p, float distance)
        {
            _wantedX = p.x;
            _wantedZ = p.z;
            _distance = distance;
            List<TileKey> cells = ForestSelection.Cells(p.x, p.z, distance);
            _wanted.Clear();
            foreach (TileKey key in cells)
                _wanted.Add(key);

            float keep = distance + LevelMargin;
            _released.Clear();
            // Walks backwards because Release removes the cell from _cellList.
            for (int i = _cellList.Count - 1; i >= 0; i--)
            {
                CellTarget cell = _cellList[i];
                if (_wanted.Contains(cell.Key))
                    continue;
                if (ForestCell.Distance(cell.Key, p.x, p.z) <= keep)
                {
                    _wanted.Add(cell.Key);
                }
                else
                {
                    Release(cell);
                    _released.Add(cell.Key);
                }
            }
            // On the first selection, edits already known for cells outside the wanted set are
            // dropped too.
            if (!_selected)
            {
                foreach (TileKey key in _edits.KnownCells)
                {
                    if (!_wanted.Contains(key))
                        _released.Add(key);
                }
            }
            _edits.ForgetCells(_released);

            if (!_selected)
            {
                _selected = true;
                foreach (TileKey key in cells)
                    _initial.Add(key);
            }
            else
            {
                // Cells that left the wanted set can no longer arrive, so they must not hold
                // Primed back.
                _initial.RemoveWhere(k => !_wanted.Contains(k));
            }

            // Only cells without a target are asked of the builder. The watch gets the whole
            // wanted set, kept cells included.
            _builder.Want(cells.Where(k => !_cells.ContainsKey(k)), p.x, p.z);
            _watch.Want(_wanted, p.x, p.z);
            // Over-budget flags are cleared on every selection, so evicted targets get another try
            // from the new position.
            foreach (CellTarget cell in _cellList)
            {
                cell.OverBudget = false;
                foreach (ZoneTarget zone in cell.Zones)
                    zone.OverBudget = false;
            }
            _planDue = true;
        }

        /// <summary>
        /// Returns the cell itself unless a read zone differs from what it holds. A zone differs
        /// when it is read empty and the cell has it, or read non-empty and the cell lacks it or
        /// has a different Print. Any difference rebuilds the cell with all the read zones. For
        /// example, an empty zone the cell doesn't have changes nothing.
        /// </summary>
        private static BuildingCell With(BuildingCell cell, List<ZoneBuildings> zones)
        {
            foreach (ZoneBuildings zone in zones)
            {
                bool known = cell.Zones.TryGetValue((zone.ZoneX, zone.ZoneZ), out ZoneBuildings was);
                if (zone.IsEmpty ? known : !known || !(was.Print == zone.Print))
                    return cell.With(zones);
            }
            return cell;
        }

        /// <summary>
        /// Drains every record the builder has ready. Records for cells no longer wanted are
        /// dropped. New cells get targets. Edits are handed to _edits only for new cells or cells
        /// whose edits changed.
        /// </summary>
        private void Arrive()
        {
            int arrived = 0;
            _arrivedEdits.Clear();
            while (_builder.TryTake(out BuildingCell taken))
            {
                if (!_wanted.Contains(taken.Key))
                    continue;
                arrived++;
                _initial.Remove(taken.Key);
                _cells.TryGetValue(taken.Key, out CellTarget cell);
                if (cell == null || !SameEdits(cell.Record, taken))
                    _arrivedEdits.Add((taken.Key, taken.Edits));
                if (cell == null)
                {
                    cell = new CellTarget(taken.Key);
                    _cells[taken.Key] = cell;
                    _cellList.Add(cell);
                    _targetsVersion++;
                }
                Take(cell, taken);
            }
            // Nothing arrived, so _arrivedEdits is still empty.
            if (arrived == 0)
                return;
            if (_arrivedEdits.Count > 0)
            {
                _edits.SetCells(_arrivedEdits);
                _arrivedEdits.Clear();
            }
        }

        /// <summary>
        /// Counts a's non-empty edits, and each must appear in b under the same zone with the same
        /// Print. Then b's non-empty edits are subtracted. For example, if a has matching edits in
        /// two zones and b has a third, the count is 2-3=-1 and the result is false.
        /// </summary>
        private static bool SameEdits(BuildingCell a, BuildingCell b)
        {
            int count = 0;
            foreach (KeyValuePair<(int, int), ZoneBuildings> pair in a.Zones)
            {
                ZoneEdit edit = pair.Value.Edit;
                if (edit == null || edit.IsEmpty)
                    continue;
                count++;
                if (!b.Zones.TryGetValue(pair.Key, out ZoneBuildings other) || other.Edit == null
                    || other.Edit.IsEmpty || other.Edit.Print != edit.Print)
                    return false;
            }
            foreach (KeyValuePair<(int, int), ZoneBuildings> pair in b.Zones)
            {
                if (pair.Value.Edit != null && !pair.Value.Edit.IsEmpty)
                    count--;
            }
            return count == 0;
        }

        /// <summary>
        /// Lights are updated first, against the previous record. Zones that are missing or empty
        /// in the new record are then freed. Remaining zones are updated or added, and a zone whose
        /// pieces are the same keeps its prefabs and version. The cell's version moves only when
        /// some zone was freed, added or changed.
        /// </summary>
        private void Take(CellTarget cell, BuildingCell record)
        {
            TakeLights(cell.Record, record);
            bool changed = false;
            for (int i = cell.Zones.Count - 1; i >= 0; i--)
            {
                ZoneTarget zone = cell.Zones[i];
                if (!record.Zones.TryGetValue((zone.X, zone.Z), out ZoneBuildings now) || now.Pieces.Length == 0)
                {
                    FreeZone(zone);
                    cell.Zones.RemoveAt(i);
                    changed = true;
                }
            }
            foreach (ZoneBuildings buildings in record.Zones.Values)
            {
                if (buildings.Pieces.Length == 0)
                    continue;
                if (_zones.TryGetValue((buildings.ZoneX, buildings.ZoneZ), out ZoneTarget zone))
                {
                    bool same = SamePieces(zone.Record.Pieces, buildings.Pieces);
                    zone.Record = buildings;
                    if (same)
                        continue;
                    // Clearing Prefabs makes PrefabsOf recount them. The new Version no longer
                    // matches LodsVersion, so ReadTypes rebuilds the LOD boxes.
                    zone.Prefabs = null;
                    zone.Version++;
                }
                else
                {
                    zone = new ZoneTarget(buildings, cell);
                    _zones[(buildings.ZoneX, buildings.ZoneZ)] = zone;
                    cell.Zones.Add(zone);
                }
                changed = true;
            }
            cell.Record = record;
            if (!changed)
                return;
            _targetsVersion++;
            cell.Version++;
            cell.ComputeZonesReady();
            _planDue = true;
        }

        /// <summary>
        /// Forgets lights of zones that left the record. Lights are set again only for zones that
        /// are new or whose pieces or glows changed.
        /// </summary>
        private void TakeLights(BuildingCell was, BuildingCell record)
        {
            if (was != null)
            {
                foreach ((int, int) key in was.Zones.Keys)
                {
                    if (!record.Zones.ContainsKey(key))
                        _lights.Forget(key.Item1, key.Item2);
                }
            }
            foreach (ZoneBuildings zone in record.Zones.Values)
            {
                ZoneBuildings old = null;
                if (was == null || !was.Zones.TryGetValue((zone.ZoneX, zone.ZoneZ), out old)
                    || !SamePieces(old.Pieces, zone.Pieces) || !SamePieces(old.Glows, zone.Glows))
                    _lights.Set(zone.ZoneX, zone.ZoneZ, zone.Pieces, zone.Glows);
            }
        }

        /// <summary>
        /// Same reference counts as equal without a walk. Otherwise the arrays must match element
        /// by element, in order.
        /// </summary>
        private static bool SamePieces(PlacedPiece[] a, PlacedPiece[] b)
        {
            if (a == b)
                return true;
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (!a[i].Equals(b[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Frees every zone, forgets the lights of every zone in the record, and frees the cell's
        /// merge. Gone lets queued work in _work skip the cell.
        /// </summary>
        private void Release(CellTarget cell)
        {
            _targetsVersion++;
            foreach (ZoneTarget zone in cell.Zones)
                FreeZone(zone);
            cell.Zones.Clear();
            if (cell.Record != null)
            {
                foreach ((int, int) key in cell.Record.Zones.Keys)
                    _lights.Forget(key.Item1, key.Item2);
            }
            _merges.Free(cell);
            cell.Gone = true;
            _cells.Remove(cell.Key);
            _cellList.Remove(cell);
        }

        /// <summary>
        /// The zone's prefabs may now be unused, so a forget pass is made due.
        /// </summary>
        private void FreeZone(ZoneTarget zone)
        {
            _drawer.Forget(zone);
            _merges.Free(zone);
            zone.Gone = true;
            _zones.Remove((zone.X, zone.Z));
            _forgetDue = true;
        }

        /// <summary>
        /// Builds the live set from every zone's prefabs and every existing merge. A held location
        /// prefab that is unused stays live for ForgetAfter seconds and keeps forgets due until
        /// then. For example, one first found unused at 100 is first let go on a pass at 130 or
        /// later. All types outside the live set are then forgotten.
        /// </summary>
        private void ForgetLocations(float now)
        {
            _forgetDue = false;
            _nextForget = now + ForgetEvery;
            _live.Clear();
            foreach (CellTarget cell in _cellList)
            {
                foreach (ZoneTarget zone in cell.Zones)
                {
                    if (zone.Prefabs == null)
                        continue;
                    foreach (int prefab in zone.Prefabs)
                        _live.Add(prefab);
                }
            }
            foreach (CellTarget cell in _cellList)
            {
                KeepDrawn(cell);
                foreach (ZoneTarget zone in cell.Zones)
                    KeepDrawn(zone);
            }

            _types.Locations.Held(_held);
            foreach (int prefab in _held)
            {
                if (_live.Contains(prefab))
                {
                    _unheldSince.Remove(prefab);
                    continue;
                }
                if (!_unheldSince.TryGetValue(prefab, out float since))
                    _unheldSince[prefab] = since = now;
                if (now - since < ForgetAfter)
                {
                    _live.Add(prefab);
                    _forgetDue = true;
                }
            }

            // Forgotten prefabs leave the read and drawn sets so they are read again if they
            // return. The merges are told which materials are still in use.
            _types.Forget(_live, _forgotten, _forgottenTypes);
            if (_forgotten.Count > 0)
            {
                foreach (int prefab in _forgotten)
                {
                    _typesRead.Remove(prefab);
                    _drawn.Remove(prefab);
                    _unheldSince.Remove(prefab);
                }
                _types.Materials(_usedMaterials);
                _merges.Forget(_forgottenTypes, _usedMaterials);
            }
            _forgotten.Clear();
            _forgottenTypes.Clear();
            _usedMaterials.Clear();
        }

        /// <summary>
        /// Prefabs baked into an existing merge stay live even if its zone changed since. A
        /// location prefab that only a merge still uses keeps another pass due.
        /// </summary>
        private void KeepDrawn(MergeTarget t)
        {
            if (t.Merge?.Prefabs == null)
                return;
            foreach (int prefab in t.Merge.Prefabs)
            {
                if (_live.Add(prefab) && LocationPrefabs.Known(prefab))
                    _forgetDue = true;
            }
        }

        /// <summary>
        /// Recomputes each target's distance and queues stale targets. Zones are wanted below
        /// cellFrom plus LevelMargin and cells from cellFrom minus LevelMargin, so with cellFrom
        /// 1000 zones run to 1256 and cells start at 744.
        /// </summary>
        private void Plan(Vector3 p, float cellFrom, float now)
        {
            _nextPlan = now + PlanEvery;
            _planDue = false;
            _work.Clear();
            _workAt = 0;
            float zonesFrom = BuildingLevels.ZoneMergesFrom(Mathf.Min(HandoffDistance, 64f), _areaEdge, MergeLead);
            float handoff = Mathf.Max(HandoffDistance, _areaReach);
            GameAreaNow area = GameAreaNow.Read();
            foreach (CellTarget cell in _cellList)
            {
                cell.Distance = cell.NearestFrom(p);
                bool zonesWanted = cell.Distance < cellFrom + LevelMargin;
                bool cellWanted = cell.Distance >= cellFrom - LevelMargin && cell.Zones.Count > 0;
                foreach (ZoneTarget zone in cell.Zones)
                {
                    zone.Distance = zone.NearestFrom(p);
                    if (!zonesWanted)
                    {
                        // A zone merge outside zone range is freed only once its cell has a merge
                        // and the drawer doesn't hold the zone.
                        if (zone.Merge != null && cell.Merge != null && !_drawer.Holds(zone))
                            _merges.Free(zone);
                    }
                    else if (zone.Stale && !zone.Posted && !zone.OverBudget && zone.Distance >= zonesFrom
                        && BuildingLevels.RemergeNow(zone.Merge != null, area.Draws(zone.X, zone.Z), zone.Distance,
                            HandoffDistance, BuildingLevels.PastLod(p.x, p.y, p.z, zone.Lods, _lodScale)))
                    {
                        _work.Add(zone);
                    }
                }
                // Recomputed here because zone merges may have just been freed.
                cell.ComputeZonesReady();
                if (!cellWanted)
                {
                    // Outside its range, a cell merge is freed only once its zones are ready or it
                    // lies within the raised handoff.
                    if (cell.Merge != null && (cell.ZonesReady || cell.Distance < handoff))
                        _merges.Free(cell);
                }
                else if (cell.Stale && !cell.Posted && !cell.OverBudget)
                {
                    _work.Add(cell);
                }
            }
            // Nearest first, so both the time budget and the vertex budget favour what is near.
            _work.Sort(Nearer);
        }

        /// <summary>
        /// Works through _work from _workAt within a time grant. Targets that are gone, posted,
        /// fresh or still waiting for types are passed over. If reading types runs out of time, the
        /// loop stops without advancing, and the same target is resumed next frame.
        /// </summary>
        private void ReadAndPost()
        {
            if (_workAt >= _work.Count || !_merges.CanPost)
                return;
            _clock.Restart();
            double budget = FrameBudget.Shared.Grant(Time.frameCount, MeshBudgetMs);
            while (_workAt < _work.Count && _merges.CanPost && _clock.Elapsed.TotalMilliseconds < budget)
            {
                MergeTarget target = _work[_workAt];
                if (target.Gone || target.Posted || !target.Stale || Waits(target))
                {
                    _workAt++;
                    continue;
                }
                if (!ReadTypes(target, budget))
                    break;
                _merges.Post(target, _types, _drawn, SmallPieceSize);
                _workAt++;
            }
            FrameBudget.Shared.Done();
        }

        /// <summary>
        /// A cell waits while any of its zones waits.
        /// </summary>
        private bool Waits(MergeTarget t)
        {
            if (t is ZoneTarget zone)
                return Waits(zone);
            foreach (ZoneTarget z in ((CellTarget)t).Zones)
            {
                if (Waits(z))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A zone waits while any prefab not yet read has its type still pending.
        /// </summary>
        private bool Waits(ZoneTarget zone)
        {
            foreach (int prefab in PrefabsOf(zone))
            {
                if (!_typesRead.Contains(prefab) && _types.Pending(prefab))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Distinct prefabs of the zone's pieces, cached on the zone until Take clears them.
        /// </summary>
        private int[] PrefabsOf(ZoneTarget zone)
        {
            if (zone.Prefabs == null)
            {
                foreach (PlacedPiece piece in zone.Record.Pieces)
                    _prefabSet.Add(piece.Prefab);
                zone.Prefabs = _prefabSet.ToArray();
                _prefabSet.Clear();
            }
            return zone.Prefabs;
        }

        private bool ReadTypes(MergeTarget t, double budget)
        {
            if (t is ZoneTarget zone)
                return ReadTypes(zone, budget);
            foreach (ZoneTarget z in ((CellTarget)t).Zones)
            {
                if (!ReadTypes(z, budget))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads each prefab's type once. A null type or a failing part makes the prefab read but
        /// not drawn. The time check comes before the prefab is marked read, so an interrupted
        /// prefab is retried next time.
        /// </summary>
        private bool ReadTypes(ZoneTarget zone, double budget)
        {
            foreach (int prefab in PrefabsOf(zone))
            {
                if (_typesRead.Contains(prefab))
                    continue;
                PieceType type = _types.Get(prefab);
                bool readable = type != null;
                if (type != null)
                {
                    foreach (PiecePart part in type.Parts)
                    {
                        if (_clock.Elapsed.TotalMilliseconds >= budget)
                            return false;
                        if (!part.Read())
                        {
                            readable = false;
                            break;
                        }
                    }
                }
                _typesRead.Add(prefab);
                if (readable)
                {
                    _drawn.Add(prefab);
                    // Only drawn prefabs that aren't small decor are handed to the game's LODs.
                    if (!type.SmallDecor)
                        _lods.Keep(prefab);
                }
            }
            // LOD boxes and the Distant flag are rebuilt only when the zone's version moved since
            // the last build.
            if (zone.LodsVersion != zone.Version)
            {
                zone.Lods = LodBoxes(zone.Record.Pieces);
                zone.Distant = false;
                foreach (int prefab in zone.Prefabs)
                {
                    if (_drawn.Contains(prefab) && _types.Get(prefab).Distant)
                    {
                        zone.Distant = true;
                        break;
                    }
                }
                zone.LodsVersion = zone.Version;
            }
            return true;
        }

        /// <summary>
        /// Builds one box per drawn prefab that isn't small decor and has a finite LodSize. The box
        /// bounds the positions of that prefab's pieces and takes the largest LodSize times piece
        /// scale. For example, pieces at x=10 with scale 1 and x=30 with scale 2, with LodSize 4,
        /// give X from 10 to 30 and LodSize 8.
        /// </summary>
        private LodBox[] LodBoxes(PlacedPiece[] pieces)
        {
            foreach (PlacedPiece piece in pieces)
            {
                if (!_drawn.Contains(piece.Prefab))
                    continue;
                PieceType type = _types.Get(piece.Prefab);
                if (type.SmallDecor || float.IsPositiveInfinity(type.LodSize))
                    continue;
                if (!_lodBoxOf.TryGetValue(piece.Prefab, out int index))
                {
                    _lodBoxOf[piece.Prefab] = _lodBoxes.Count;
                    _lodBoxes.Add(new LodBox
                    {
                        MinX = piece.X, MinY = piece.Y, MinZ = piece.Z,
                        MaxX = piece.X, MaxY = piece.Y, MaxZ = piece.Z,
                        LodSize = type.LodSize * piece.MaxScale,
                    });
                }
                else
                {
                    LodBox box = _lodBoxes[index];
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
            LodBox[] boxes = _lodBoxes.ToArray();
            _lodBoxes.Clear();
            _lodBoxOf.Clear();
            return boxes;
        }

        /// <summary>
        /// Returns true at once when the growth fits. Otherwise merges farther than t that can be
        /// evicted are counted. If even all of them aren't enough it returns false. Otherwise the
        /// farthest are freed until the growth fits. For example, 3,900,000 vertices growing by
        /// 200,000 needs at least 100,000 from farther targets.
        /// </summary>
        private bool MakeRoom(MergeTarget t, int grow)
        {
            if (_merges.Vertices + grow <= MaxVertices)
                return true;
            _evict.Clear();
            int evictable = Evictable(t, _evict);
            if (_merges.Vertices + grow - evictable > MaxVertices)
                return false;
            _evict.Sort(Farther);
            foreach (MergeTarget target in _evict)
            {
                if (_merges.Vertices + grow <= MaxVertices)
                    break;
                _merges.Free(target);
                // OverBudget keeps Plan from queueing this target again until the next Select.
                target.OverBudget = true;
                if (target is ZoneTarget zone)
                    zone.Cell.ZonesReady = false;
            }
            _planDue = true;
            return true;
        }

        private int RoomFor(MergeTarget t)
        {
            // Budget left, plus the vertices t's own merge already holds, plus everything farther
            // that could be evicted.
            return MaxVertices - _merges.Vertices + (t.Merge?.Vertices ?? 0) + Evictable(t, null);
        }

        /// <summary>
        /// Counts the vertices of merges farther than t, leaving out t itself and zones the drawer
        /// holds. When into isn't null it also collects those targets.
        /// </summary>
        private int Evictable(MergeTarget t, List<MergeTarget> into)
        {
            int vertices = 0;
            foreach (CellTarget cell in _cellList)
            {
                if (!ReferenceEquals(cell, t) && cell.Merge != null && cell.Distance > t.Distance)
                {
                    into?.Add(cell);
                    vertices += cell.Merge.Vertices;
                }
                foreach (ZoneTarget zone in cell.Zones)
                {
                    if (!ReferenceEquals(zone, t) && zone.Merge != null && zone.Distance > t.Distance && !_drawer.Holds(zone))
                    {
                        into?.Add(zone);
                        vertices += zone.Merge.Vertices;
                    }
                }
            }
            return vertices;
        }

        /// <summary>
        /// The world's pieces in the zone, less those with nothing drawn.
        /// </summary>
        private void PiecesOf(Vector2s zone, List<ZDO> into)
        {
            _reader.PiecesOf(ZoneTrees.Sectors(), zone, into);
            into.RemoveAll(_notDrawn);
        }

        private bool Merged(ZDO zdo)
        {
            // A piece whose prefab isn't drawn counts as merged if it has a part in a drawn
            // prefab. A drawn one counts as merged if it stands.
            if (!_drawn.Contains(zdo.GetPrefab()))
                return _reader.HasPartIn(zdo, _drawn);
            return _reader.Stands(zdo);
        }

        /// <summary>
        /// Every step runs even if an earlier one threw. The first exception is rethrown wrapped
        /// once all steps are done. Merges are freed before the merges object is disposed.
        /// </summary>
        public void Dispose()
        {
            Exception first = null;

            void Step(Action step)
            {
                try
                {
                    step();
                }
                catch (Exception e)
                {
                    if (first == null)
                        first = e;
                }
            }

            Step(() => _drawer?.Dispose());
            Step(() => _lods.Dispose());
            Step(() => _builder?.Dispose());
            Step(FreeMerges);
            Step(() => _lights?.Dispose());
            Step(PieceSnow.Clear);
            Step(() => _merges?.Dispose());
            Step(_types.Dispose);
            _cellList.Clear();
            _cells.Clear();
            _zones.Clear();
            Step(MeshGeometry.Clear);
            if (first != null)
                throw new Exception("the far buildings' tidying up failed", first);
        }

        /// <summary>
        /// Frees every zone merge and cell merge and marks each target gone.
        /// </summary>
        private void FreeMerges()
        {
            if (_merges == null)
                return;
            foreach (CellTarget cell in _cellList)
            {
                foreach (ZoneTarget zone in cell.Zones)
                {
                    _merges.Free(zone);
                    zone.Gone = true;
                }
                _merges.Free(cell);
                cell.Gone = true;
            }
        }

        private static readonly Comparison<MergeTarget> Nearer = (a, b) => a.Distance.CompareTo(b.Distance);

        private static readonly Comparison<MergeTarget> Farther = (a, b) => b.Distance.CompareTo(a.Distance);
    }
}

/*
 * Streams the far forest in tiles and draws it each frame from Tick. Tick advances the impostor
 * baker and re-selects the wanted tiles when the player has moved or the distance setting changed.
 * It moves finished tiles from the background builder into the tree, rock, understorey and mist
 * layers within a time budget, then culls and draws them. Held tiles become stale when their
 * cleared land or a leviathan in them changes, and WantMissing queues them again with the missing
 * and refused ones. The Complete flag is recomputed only when the cell version, bake state,
 * understorey state or refusal count moves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// The far forest: trees, rocks, undergrowth and mist on the far land, built per tile in the background, cached on disk, and drawn
    /// as models near the camera and as impostors farther out. Tiles are re-selected as the player moves, and rebuilt when the land under
    /// them is cleared or a leviathan they hold is gone.
    /// </summary>
    internal sealed class FarForest : IDisposable
    {
        /// <summary>The player must have moved this far from where the forest was last selected for it to be re-selected.</summary>
        public const float UpdateStep = 256f;

        /// <summary>
        /// Tree capacity of the impostor layer; a cell whose trees do not fit is refused and
        /// recorded in _refused.
        /// </summary>
        public const int Capacity = 524288;

        /// <summary>
        /// Rock capacity of the rock buffer; a cell whose rocks do not fit still keeps its trees
        /// but is recorded in _rocksRefused.
        /// </summary>
        public const int RockCapacity = 262144;

        /// <summary>
        /// Per-frame budgets in milliseconds, each requested from the shared FrameBudget and closed
        /// with Done after the work it covers.
        /// </summary>
        private const double UploadBudgetMs = 0.5;
        private const double BakeBudgetMs = 2d;
        private const double WorldBudgetMs = 0.3;
        private const double ObserveBudgetMs = 0.5;
        /// <summary>
        /// Read by reflection; if the field is not found, the version in the cache identity is 0.
        /// </summary>
        private static readonly FieldInfo WorldGenVersion = AccessTools.Field(typeof(WorldGenerator), "m_version");

        private readonly TreeTypes _types;

        private readonly RockTypes _rockTypes;
        private readonly GameLods _lods = new GameLods(null);
        private readonly InstanceBuffer _rockObjects;
        private readonly ModelLayer _rocks;
        private readonly Predicate<int> _leviathanKinds;
        /// <summary>
        /// Indexed directly by a tree instance's Type; rock kind k is flagged at 32 + k, and every
        /// other entry stays false.
        /// </summary>
        private readonly bool[] _leviathanTypes = new bool[256];
        /// <summary>
        /// Leviathan positions per held cell as last seen in Standing, all of them whether gone or
        /// not.
        /// </summary>
        private readonly Dictionary<TileKey, Vector2[]> _leviathans = new Dictionary<TileKey, Vector2[]>();
        private readonly List<Vector2> _leviathansHeld = new List<Vector2>();
        private readonly List<Vector2> _leviathansChanged = new List<Vector2>();
        private readonly TreeMeshes _treeKinds;
        private readonly ModelLayer _treeModels;
        /// <summary>
        /// Bumped only when a cell's leviathan positions are added, changed or removed;
        /// LeviathanLink uses it to decide when to ask again.
        /// </summary>
        private int _leviathansVersion;
        /// <summary>
        /// Bumped on each selection, upload and release, so Complete and the shade can tell that
        /// the held cells changed.
        /// </summary>
        private int _cellsVersion;

        /// <summary>The cells worth keeping, reselected only when the player moves.</summary>
        private HashSet<TileKey> _wanted = new HashSet<TileKey>();
        /// <summary>
        /// Bake, understorey and refusal states as of the last Complete computation, compared in
        /// Tick to skip recomputing.
        /// </summary>
        private bool _completeBaked;
        private bool _completeUnderstorey;
        private readonly ImpostorBaker _baker;
        private ForestShade _shade;
        /// <summary>
        /// Set once ForestShade.TryCreate returns null, so creation is not retried every frame.
        /// </summary>
        private bool _shadeFailed;
        private readonly ForestCulling _culling;
        private readonly ImpostorLayer _layer;
        private readonly FarUnderstorey _understorey;
        private readonly FarMist _mist;
        private readonly TileBuilder<ForestCell> _builder;
        private readonly TreeObserver _observer;
        private readonly Action<ZDO> _onDestroyed;
        private readonly WorldForest _worldForest;
        private readonly VegetationWorld _vegetation;
        private readonly EditMap _edits;
        private readonly FarLandsLand.ZoneFeed _landZones;
        private int _landVersion = FarLandsLand.Version;
        private readonly List<ValueTuple<int, int>> _landChanged = new List<ValueTuple<int, int>>();
        /// <summary>
        /// The cleared-land print each held cell was uploaded with; Restale compares it with the
        /// land's current print.
        /// </summary>
        private readonly Dictionary<TileKey, uint> _clearings = new Dictionary<TileKey, uint>();
        /// <summary>
        /// Held cells to be rebuilt; a cell leaves the set when it is uploaded again or released.
        /// </summary>
        private readonly HashSet<TileKey> _stale = new HashSet<TileKey>();
        /// <summary>
        /// -1 differs from any real version or count, so the first Tick always computes Complete.
        /// </summary>
        private int _completeVersion = -1;
        private bool _rocksFullLogged;
        /// <summary>
        /// Wanted cells whose trees did not fit; WantMissing queues them again, and Complete counts
        /// them as done.
        /// </summary>
        private readonly HashSet<TileKey> _refused = new HashSet<TileKey>();
        private readonly HashSet<TileKey> _rocksRefused = new HashSet<TileKey>();
        private int _completeRefusals = -1;
        /// <summary>
        /// Counts every entry into and exit from _refused, so Tick sees a change even when the
        /// set's size ends up the same.
        /// </summary>
        private int _refusals;
        /// <summary>
        /// Made once in Tick and reused each frame.
        /// </summary>
        private Action<TileKey, Dictionary<ValueTuple<int, int>, List<SeenTree>>> _onSeen;
        private Action<TileKey, Dictionary<ValueTuple<int, int>, List<SeenTree>>> _onRead;
        private readonly LoadedZoneMask _mask;
        private readonly Plane[] _planes = new Plane[6];
        private readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// NaN until the first Select, which forces a selection on the first Tick.
        /// </summary>
        private float _wantedX = float.NaN;
        private float _wantedZ = float.NaN;
        private float _distance;
        private FarSurface _surface = FarSurface.Game(128f);
        private readonly LandSurface _land = new LandSurface();
        private bool _fullLogged;
        /// <summary>
        /// Recomputed in Tick: true once baking and understorey are done and every wanted cell is
        /// held or refused.
        /// </summary>
        public bool Complete { get; private set; }

        public FarForest(
            WorldGenerator world,
            TreeTypes types,
            ImpostorBaker baker,
            TreeTypes understorey,
            ImpostorBaker understoreyBaker,
            EditMap edits)
        {
            _edits = edits;

            // Checked before anything is allocated, so throwing here leaves nothing to dispose.
            if (!SystemInfo.supportsComputeShaders || !SystemInfo.supportsIndirectArgumentsBuffer)
            {
                throw new NotSupportedException(
                    "this GPU has no compute shaders or indirect draws: the far forest is off, the terrain is not affected");
            }

            _types = types;
            _baker = baker;

            // If any step fails, Dispose releases what has been built so far before the exception
            // is rethrown.
            try
            {
                _landZones = FarLandsLand.Follow();
                _culling = new ForestCulling();
                _rockTypes = RockTypes.FromGame();
                _rockObjects = new InstanceBuffer(32, _rockTypes.Count, RockCapacity, null);
                _rocks = new ModelLayer(_rockTypes, _rockObjects);
                _leviathanKinds = _rockTypes.Leviathan;

                for (int k = 0; k < _rockTypes.Count; k++)
                {
                    _leviathanTypes[32 + k] = _rockTypes.Leviathan(k);
                }

                // Counts the distinct rock kinds across all parts, and those among them the rock
                // layer has no models for.
                int kinds = _rockTypes.Parts.Select(part => part.Kind).Distinct().Count();
                int missing = _rockTypes.Parts.Select(part => part.Kind).Distinct().Count(k => !_rocks.HasModels(k));
                if (missing > 0)
                {
                    FarLandsPlugin.Log.LogWarning(
                        $"{missing} of {kinds} rock kinds cannot be drawn as models: the far forest has none of them.");
                }

                _treeKinds = new TreeMeshes(types);
                _layer = new ImpostorLayer(types, baker, _culling, Capacity, 65536);
                _treeModels = new ModelLayer(_treeKinds, _layer.Objects);

                if (understorey != null && understorey.Count > 0 && understoreyBaker != null)
                {
                    _understorey = new FarUnderstorey(understorey, understoreyBaker, _culling);
                }
                else
                {
                    // Without a usable understorey the parameter is nulled, so the rules, zone
                    // trees and kept LODs below leave it out.
                    understorey = null;
                }

                // Keeps each prefab's LODs keyed by the stable hash of its name: trees, rocks with
                // their broken variants, and understorey.
                for (int k = 0; k < types.Count; k++)
                {
                    _lods.Keep(StableHash.Of(types.Name(k)), types.Prefab(k));
                }
                for (int k = 0; k < _rockTypes.Count; k++)
                {
                    _lods.Keep(StableHash.Of(_rockTypes.Name(k)), _rockTypes.Prefab(k));

                    GameObject broken = _rockTypes.Broken(k);
                    if (broken is object)
                    {
                        _lods.Keep(StableHash.Of(broken.name), broken);
                    }
                }

                for (int k = 0; k < (understorey?.Count ?? 0); k++)
                {
                    _lods.Keep(StableHash.Of(understorey.Name(k)), understorey.Prefab(k));
                }
                MistTypes mist = MistTypes.FromGame();
                _mist = FarMist.TryCreate(mist);
                if (_mist == null)
                {
                    // Nulled when the mist layer could not be made, so the rules and zone trees
                    // leave mist out as well.
                    mist = null;
                }

                int seed = world.GetSeed();
                int version = WorldGenVersion != null ? Convert.ToInt32(WorldGenVersion.GetValue(world)) : 0;
                string gameVersion = Version.GetVersionString(false);
                string folder = Path.Combine(Paths.CachePath, "FarLands");
                List<VegetationRule> rules = VegetationWorld.Rules(types, _rockTypes, understorey, mist);
                // Seed, world-generator version, game version and rules hash all go into the store
                // identity, so a change in any of them gives a different identity.
                string identity = $"{seed}|{version}|{gameVersion}|forest{2}|gen{8}|rules{VegetationRule.Hash(rules)}";
                long worldUid = ZNet.instance.GetWorldUID();
                string path = Path.Combine(folder, TileStore.FileName(seed, version, gameVersion, worldUid, "forest"));

                VegetationWorld vegetation = new VegetationWorld(world);
                WorldSampler land = new WorldSampler(world, false);
                int epoch = WorldEpoch.Current;
                float radius = TileGrid.WorldRadius;
                // The builder is given the store factory, the generator for missing cells and
                // Clear.
                _builder = new TileBuilder<ForestCell>(
                    () => TileStore.Open(path, $"{identity}|{WorldIdentity.Of(land, world, epoch, radius)}", ForestCodec.Instance, seed, worldUid, "forest"),
                    key => ForestGenerator.Generate(key, rules, vegetation, seed),
                    null,
                    false,
                    Clear);
                _vegetation = vegetation;
                ZoneTrees zoneTrees = new ZoneTrees(types, _rockTypes, understorey, mist);
                _mask = new LoadedZoneMask(zoneTrees);
                _observer = new TreeObserver(zoneTrees);
                // When a destroyed object's prefab is a leviathan, the observer rechecks the zone
                // it stood in.
                _onDestroyed = zdo =>
                {
                    if (zoneTrees.Leviathan(zdo.GetPrefab()))
                    {
                        _observer.Recheck(ZoneSystem.GetZone(zdo.GetPosition()));
                    }
                };
                ZDOMan.instance.m_onZDODestroyed += _onDestroyed;

                if (WorldForest.Available)
                {
                    _worldForest = new WorldForest(zoneTrees);
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Tick(Camera camera)
        {
            // A failure in the background builder is rethrown here, on the caller of Tick.
            if (_builder.Failure != null)
            {
                throw new Exception("the forest builder failed", _builder.Failure);
            }

            CacheLog.Report(_builder, "Forest cache", "the forest is");

            // Baking advances a budgeted step each frame until the baker reports Done.
            if (!_baker.Done)
            {
                _baker.Step(FrameBudget.Shared.Grant(Time.frameCount, BakeBudgetMs));
                FrameBudget.Shared.Done();
            }

            Vector3 eye = camera.transform.position;

            ViewFrustum.Calculate(camera, _planes);

            // The forest never reaches past the terrain; for example, forest 6000 and terrain 4000
            // give 4000.
            float distance = Mathf.Min(FarLandsPlugin.ForestDistance.Value, FarLandsPlugin.TerrainDistance.Value);

            FollowClearings();

            // Measured as the larger axis offset: a selection at (0, 0) and an eye at (200, -300)
            // give 300, above 256, so the cells are selected again.
            if (float.IsNaN(_wantedX)
                || distance != _distance
                || Mathf.Max(Mathf.Abs(eye.x - _wantedX), Mathf.Abs(eye.z - _wantedZ)) > UpdateStep)
            {
                Select(eye, distance);
            }

            // While the local player is teleporting, built cells stay with the builder and are
            // taken on a later frame.
            if (!Paused())
            {
                Upload();
            }

            FollowLeviathans();

            TickShade();

            _mask.Refresh(eye);

            _lods.On = true;
            _lods.Step(FrameBudget.Shared.Grant(Time.frameCount, 0.1));
            FrameBudget.Shared.Done();

            if (_onSeen == null)
            {
                _onSeen = (cell, zones) => _builder.Update(cell, c => c.WithZones(SeenLand.OnFarLand(_vegetation, zones, _edits)));
                _onRead = (cell, zones) => _builder.Update(cell, c => c.WithZones(SeenLand.OnFarLand(_vegetation, zones, _edits)));
            }

            // Observation is centred on the local player, or on the camera when there is none.
            _observer.Tick(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : eye, FrameBudget.Shared.Grant(Time.frameCount, ObserveBudgetMs), _onSeen);
            FrameBudget.Shared.Done();

            if (_worldForest != null)
            {
                _worldForest.Tick(FrameBudget.Shared.Grant(Time.frameCount, WorldBudgetMs), _onRead);
                FrameBudget.Shared.Done();
            }

            // One surface is sampled per frame and shared by every layer's cull and draw below.
            _surface = _land.Now();

            // Tree models never reach past the forest distance; at 0 the model draw is skipped.
            float modelDistance = Mathf.Min(FarLandsPlugin.TreeModelDistance.Value, _distance);

            // The impostor cull runs first, with the tree models and their distance, before either
            // is drawn.
            _layer.Cull(_planes, eye, _distance, _surface, _mask, _treeModels, modelDistance, null);

            if (modelDistance > 0f)
            {
                _treeModels.Draw(camera, _surface, null);
            }

            _layer.Draw(camera, _surface, null, _treeKinds);
            _culling.Run(_rockObjects, default, _rocks, _distance, _planes, eye, _distance, _surface, _mask);
            _rocks.Draw(camera, _surface, HiddenRocks);

            _understorey?.Tick(camera, _planes, _distance, _surface, _mask, BakeBudgetMs, _baker.Done);
            _mist?.Draw(camera, _distance);

            // With no understorey layer, the understorey counts as complete.
            bool understorey = _understorey?.Complete ?? true;
            if (_completeVersion != _cellsVersion
                || _completeBaked != _baker.Done
                || _completeUnderstorey != understorey
                || _completeRefusals != _refusals)
            {
                _completeVersion = _cellsVersion;
                _completeBaked = _baker.Done;
                _completeUnderstorey = understorey;
                _completeRefusals = _refusals;

                bool everything = _baker.Done && understorey;
                // Example: baker and understorey done, 10 wanted cells, 8 held and 2 refused gives
                // true; one of them neither held nor refused gives false. Cells refused only for
                // rocks do not hold this back.
                Complete = (everything && _wanted.All(_layer.Holds))
                    || (everything && _refused.Count > 0 && _wanted.All(key => _layer.Holds(key) || _refused.Contains(key)));
            }
        }

        /// <summary>Uploads wait while the local player is teleporting.</summary>
        private static bool Paused() => Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();

        /// <summary>
        /// Records the centre and distance of this selection, releases every held cell no longer
        /// wanted, and narrows the stale and refused sets to the wanted ones.
        /// </summary>
        private void Select(Vector3 eye, float distance)
        {
            _wantedX = eye.x;
            _wantedZ = eye.z;
            _distance = distance;

            List<TileKey> wanted = ForestSelection.Cells(eye.x, eye.z, distance);
            _wanted = new HashSet<TileKey>(wanted);
            _cellsVersion++;
            foreach (TileKey key in _layer.Keys.Where(key => !_wanted.Contains(key)).ToList())
            {
                Release(key);
            }

            _stale.IntersectWith(_wanted);
            _refused.IntersectWith(_wanted);
            _rocksRefused.IntersectWith(_wanted);
            WantMissing();
            _worldForest?.Want(wanted, eye.x, eye.z);
        }

        /// <summary>Queues what is wanted and not held, or held but stale or refused.</summary>
        private void WantMissing()
        {
            // The builder is given the centre of the last selection with the cells.
            _builder.Want(_wanted.Where(key => !_layer.Holds(key) || _stale.Contains(key) || _refused.Contains(key) || _rocksRefused.Contains(key)), _wantedX, _wantedZ);
        }

        /// <summary>Takes out of a built cell whatever stands on land that has been cleared.</summary>
        private static ForestCell Clear(ForestCell cell)
        {
            uint print = Clearings(cell.Key);
            // A print of 0 means nothing has been cleared there, and the cell is returned as
            // built.
            return print == 0 ? cell : cell.Cleared(print, FarLandsLand.Cleared);
        }

        private static uint Clearings(TileKey key)
        {
            ForestCell.Bounds(key, out float minX, out float minZ, out float maxX, out float maxZ);
            return FarLandsLand.ClearedPrint(minX, minZ, maxX, maxZ);
        }

        private void TickShade()
        {
            // Turning shadows off disposes the shade; turning them on again recreates it unless
            // creation has already failed.
            if (!FarLandsPlugin.TerrainShadows.Value)
            {
                _shade?.Dispose();
                _shade = null;
                return;
            }

            if (_shade == null && !_shadeFailed)
            {
                _shade = ForestShade.TryCreate();
                _shadeFailed = _shade == null;
            }

            _shade?.Tick(_layer.Trees, _layer.HighWater, _cellsVersion, _wantedX, _wantedZ, _distance, _types, _baker);
        }

        /// <summary>
        /// Marks as stale every held tile whose cleared land changed: all of them when the land's version changed, otherwise only those
        /// under the zones reported since the last look.
        /// </summary>
        private void FollowClearings()
        {
            // Zones reported as changed since the last call are moved into _landChanged, which is
            // emptied again below.
            _landZones.Take(_landChanged, 256);
            int version = FarLandsLand.Version;
            if (version == _landVersion && _landChanged.Count == 0)
            {
                return;
            }

            bool changed = false;
            // When the land's version changed, every held cell is rechecked, and the zone list is
            // only cleared.
            if (version != _landVersion)
            {
                _landVersion = version;
                foreach (KeyValuePair<TileKey, uint> tile in _clearings)
                {
                    changed |= Restale(tile.Key, tile.Value);
                }
            }
            else
            {
                foreach ((int x, int z) in _landChanged)
                {
                    // Each changed zone is mapped to its cell; cells not held have no recorded
                    // print and are skipped.
                    TileKey key = ForestCell.CellOf(x, z);
                    if (_clearings.TryGetValue(key, out uint print))
                    {
                        changed |= Restale(key, print);
                    }
                }
            }
            _landChanged.Clear();

            if (changed)
            {
                WantMissing();
            }
        }

        /// <summary>Marks a tile stale once if its recorded clearings are no longer the land's.</summary>
        private bool Restale(TileKey key, uint clearings)
        {
            // Already stale cells are skipped; otherwise Add returns true and the cell is marked
            // stale only when its print differs from the land's current one.
            return !_stale.Contains(key) && Clearings(key) != clearings && _stale.Add(key);
        }

        private void Upload()
        {
            _clock.Restart();
            double budget = FrameBudget.Shared.Grant(Time.frameCount, UploadBudgetMs);
            bool changed = false;

            // Takes built cells until the granted time is used or the builder has none left; cells
            // no longer wanted are dropped.
            while (_clock.Elapsed.TotalMilliseconds < budget && _builder.TryTake(out ForestCell cell))
            {
                if (!_wanted.Contains(cell.Key))
                {
                    continue;
                }
                // A cell built with an older print than the land's current one is marked stale
                // again right away and queued after the loop.
                _stale.Remove(cell.Key);
                if (cell.Clearings != Clearings(cell.Key))
                {
                    changed |= _stale.Add(cell.Key);
                }

                // When the trees do not fit, the cell is refused as a whole: its rocks,
                // understorey, mist and print are not stored.
                if (!_layer.Put(cell.Key, cell.Trees))
                {
                    if (!_fullLogged)
                    {
                        FarLandsPlugin.Log.LogWarning(
                            $"The far forest's buffer is full ({_layer.Used} trees): farther cells are left out.");
                    }

                    _fullLogged = true;
                    if (_refused.Add(cell.Key))
                    {
                        _refusals++;
                    }
                }
                else
                {
                    if (_refused.Remove(cell.Key))
                    {
                        _refusals++;
                    }

                    // The rocks put are the cell's own with any gone leviathans removed; if they
                    // do not fit, the trees stay and only the rocks are left out.
                    if (_rockObjects.Put(cell.Key, Standing(cell)))
                    {
                        _rocksRefused.Remove(cell.Key);
                    }
                    else
                    {
                        _rocksRefused.Add(cell.Key);
                        if (!_rocksFullLogged)
                        {
                            FarLandsPlugin.Log.LogWarning(
                                $"The far rocks' buffer is full ({_rockObjects.Used} rocks): farther cells' rocks are left out.");
                        }

                        _rocksFullLogged = true;
                    }

                    _understorey?.Set(cell.Key, cell.Trees);
                    _mist?.Set(cell.Key, cell.Trees);

                    // The print is recorded only for cells whose trees were stored, so
                    // FollowClearings follows only held cells.
                    _clearings[cell.Key] = cell.Clearings;
                    _cellsVersion++;
                }
            }

            FrameBudget.Shared.Done();

            if (changed)
            {
                WantMissing();
            }
        }

        /// <summary>
        /// Which rock kinds are hidden in the draw: the leviathan kinds while the sea is frozen or leviathans are to be hidden, none otherwise.
        /// </summary>
        private Predicate<int> HiddenRocks => SeasonsLink.SeaFrozen || LeviathanLink.HideAll ? _leviathanKinds : null;

        /// <summary>
        /// Keeps the list of leviathan positions per cell up to date, and returns the cell's own rocks with the leviathans that are gone taken out.
        /// </summary>
        private TreeInstance[] Standing(ForestCell cell)
        {
            // Example: a cell with three leviathans, one of them gone, records all three positions
            // but returns its instances without the gone one.
            TreeInstance[] trees = cell.Trees;

            List<Vector2> positions = null;
            int gone = 0;
            foreach (TreeInstance tree in trees)
            {
                if (_leviathanTypes[tree.Type])
                {
                    (positions ??= new List<Vector2>()).Add(new Vector2(tree.X, tree.Z));

                    if (LeviathanLink.IsGone(tree.X, tree.Z))
                    {
                        gone++;
                    }
                }
            }

            bool had = _leviathans.TryGetValue(cell.Key, out Vector2[] before);
            if (positions == null)
            {
                if (had)
                {
                    _leviathans.Remove(cell.Key);
                    _leviathansVersion++;
                }
            }
            else if (!had || !before.SequenceEqual(positions))
            {
                _leviathans[cell.Key] = positions.ToArray();
                _leviathansVersion++;
            }

            return gone == 0
                ? trees
                : trees.Where(t => !_leviathanTypes[t.Type] || !LeviathanLink.IsGone(t.X, t.Z)).ToArray();
        }

        /// <summary>
        /// Asks about all held leviathan positions when due, and marks as stale every held cell with a leviathan whose answer changed.
        /// </summary>
        private void FollowLeviathans()
        {

            // All held positions are sent in one list, only when there are some and LeviathanLink
            // reports a question due for this version.
            if (_leviathans.Count > 0 && LeviathanLink.Due(_leviathansVersion))
            {
                _leviathansHeld.Clear();
                foreach (Vector2[] positions in _leviathans.Values)
                {
                    _leviathansHeld.AddRange(positions);
                }

                LeviathanLink.Ask(_leviathansVersion, _leviathansHeld);
            }

            if (!LeviathanLink.TakeChanged(_leviathansChanged))
            {
                return;
            }

            bool changed = false;
            foreach (Vector2 position in _leviathansChanged)
            {
                // The position's y holds the world z, and both axes are mapped to zones and then
                // to a cell.
                TileKey key = ForestCell.CellOf(ForestCell.ZoneOf(position.x), ForestCell.ZoneOf(position.y));
                // Only held cells are marked stale; others are built fresh when wanted.
                if (_layer.Holds(key))
                {
                    changed |= _stale.Add(key);
                }
            }

            if (changed)
            {
                WantMissing();
            }
        }

        /// <summary>
        /// Drops every trace of a cell: its print, stale and rock-refused marks, and its trees,
        /// rocks, leviathans, understorey and mist, bumping the versions that follow them.
        /// </summary>
        private void Release(TileKey key)
        {
            _clearings.Remove(key);
            _stale.Remove(key);
            _rocksRefused.Remove(key);
            _layer.Remove(key);
            _cellsVersion++;
            _rockObjects.Remove(key);
            if (_leviathans.Remove(key))
            {
                _leviathansVersion++;
            }
            _understorey?.Remove(key);
            _mist?.Remove(key);
        }

        /// <summary>
        /// The LODs are disposed first; the finally block releases everything else even if that
        /// throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _lods.Dispose();
            }
            finally
            {
            FarLandsLand.Unfollow(_landZones);
            if (_onDestroyed != null && ZDOMan.instance != null)
            {
                ZDOMan.instance.m_onZDODestroyed -= _onDestroyed;
            }

            _builder?.Dispose();
            _treeModels?.Dispose();
            _rocks?.Dispose();
            _rockObjects?.Dispose();
            _layer?.Dispose();
            _understorey?.Dispose();
            _mist?.Dispose();
            _shade?.Dispose();
            _mask?.Dispose();
            _culling?.Dispose();
            }
        }
    }
}

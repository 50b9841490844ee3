/*
 * Keeps the far forest's trees, rocks, understorey and mist in step with the camera, and folds far
 * lands' haze, mist and near layer into the game's fog density. Each Tick picks the wanted cells
 * around the camera, then moves cells the builder has generated or loaded into the GPU layers
 * within a time budget. It then culls and draws them against the mask of zones the game already
 * shows, and works out whether every wanted cell is held. A fingerprint of the land's clearings is
 * kept per held cell. When the land changes, a cell whose fingerprint differs is marked stale and
 * asked of the builder again. FarLandsAir stands apart: it returns the game's own fog density
 * unless far lands owns the fog.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using BrateRix.Shared;
using static UnityEngine.Mathf;

namespace FarLands;

/// <summary>The far forest, everything the trees need on that side: the ground they stand on, the rules that decide where a tree stands, the threads that generate cells away from the frame, and the mask that keeps both renderings from drawing the same tree.</summary>
internal sealed class FarForest : IDisposable
{
  // The wanted set is collected again once the camera has moved this far from where it was last collected.
  public const float UpdateStep = 256f;

  /// <summary>Impostor slots for the far trees.</summary>
  public const int Capacity = 524288;

  /// <summary>Model slots for the far rocks.</summary>
  public const int RockCapacity = 262144;

  /// <summary>
  /// Per-frame millisecond shares asked of the shared frame budget for uploading cells, baking
  /// impostors, reading the game's own trees and observing trees near the player. Every Grant in
  /// Tick is followed by FrameBudget.Shared.Done().
  /// </summary>
  private const double UploadBudgetMs = 0.5;
  private const double BakeBudgetMs = 2.0;
  private const double WorldBudgetMs = 0.3;
  private const double ObserveBudgetMs = 0.5;

  private readonly TreeTypes _types;
  private readonly RockTypes _rockTypes;

  private readonly InstanceBuffer _rockObjects;
  private readonly ModelLayer _rocks;
  private readonly TreeMeshes _treeKinds;

  /// <summary>Tree models drawn from the impostor layer's slots, near the camera.</summary>
  private readonly ModelLayer _treeModels;
  private readonly ImpostorBaker _baker;
  private readonly ForestShade _shade;
  private readonly ForestCulling _culling;
  private readonly ImpostorLayer _layer;
  private readonly FarUnderstorey _understorey;
  private readonly FarMist _mist;
  private readonly TileBuilder<ForestCell> _builder;
  private readonly TreeObserver _observer;
  private readonly WorldForest _worldForest;
  private readonly VegetationWorld _vegetation;
  private readonly EditMap _edits;
  private readonly FarLandsLand.ZoneFeed _landZones;

  /// <summary>Bumped whenever the set of held cells or their contents changes.</summary>
  private int _cellsVersion;
  /// <summary>
  /// Together with _completeVersion and _completeRefusals, these remember the inputs of the last
  /// completeness check. Complete is worked out again only when one of them differs.
  /// </summary>
  private bool _completeBaked;
  private bool _completeUnderstorey;
  /// <summary>
  /// Counts each add to and removal from _refused rather than its size, so a cell swapping in and
  /// out still changes the value and forces a new completeness check.
  /// </summary>
  private int _refusals;
  /// <summary>
  /// Compared by reference in Tick, so a new string instance, not only new text, rewrites the
  /// diagnostic line.
  /// </summary>
  private string _slowestSeen;
  /// <summary>
  /// Built once, on the first Tick, and reused every frame. Both write observed zones back into the
  /// builder's cell.
  /// </summary>
  private System.Action<TileKey, Dictionary<(int, int), List<SeenTree>>> _onSeen, _onRead;

  /// <summary>The mask of the zones the game has loaded, refreshed every frame and culled against.</summary>
  private readonly LoadedZoneMask _mask;

  /// <summary>How far the wanted set is collected: the smaller of the tree distance and the terrain distance. The step comparison compares against what the set was collected at, not against the live slider.</summary>
  private float _distance;

  /// <summary>When the layers are next read back (once a second), and whether the buffers' full warnings have been logged yet.</summary>
  private float _nextReadback;
  private bool _fullLogged, _rocksFullLogged;

  public bool Complete { get; private set; }

  /// <summary>What the far forest should contain, collected at the last selection position. Empty until the first selection.</summary>
  private HashSet<TileKey> _wanted = new HashSet<TileKey>();

  /// <summary>The land version last followed: when it changes, every held cell's clearings are checked again.</summary>
  private int _landVersion = FarLandsLand.Version;
  private readonly List<(int X, int Z)> _landChanged = [];

  /// <summary>The clearings print each held cell was cleared with: a cell whose print no longer matches is generated again.</summary>
  private readonly Dictionary<TileKey, uint> _clearings = [];

  /// <summary>Cells that must be generated again (their clearings moved), queued by <see cref="WantMissing"/> along with the missing ones.</summary>
  private readonly HashSet<TileKey> _stale = [];
  /// <summary>
  /// Restarted at the top of each Upload and checked against the granted budget before each cell is
  /// taken.
  /// </summary>
  private readonly Stopwatch _clock = new Stopwatch();

  private int _completeVersion = -1;

  /// <summary>
  /// Start at -1 so the first Tick that has a world forest always writes the slowest-zone line.
  /// </summary>
  private int _slowZonesSeen = -1, _collectionsSeen = -1;

  /// <summary>Cells left out because a buffer was full: the forest counts as complete without them.</summary>
  private readonly HashSet<TileKey> _refused = [];
  /// <summary>
  /// Cells whose trees fitted but whose rocks did not. WantMissing asks the builder for them again.
  /// </summary>
  private readonly HashSet<TileKey> _rocksRefused = [];

  /// <summary>
  /// -1 forces the first completeness check, since _refusals starts at 0.
  /// </summary>
  private int _completeRefusals = -1;

  /// <summary>Keeps the LODs of the prefabs the far forest draws from: the trees, the rocks and their broken forms, and the understorey.</summary>
  private readonly GameLods _lods = new GameLods(null);

  /// <summary>
  /// Filled by ViewFrustum.Calculate each Tick and shared by the tree, rock and understorey
  /// culling.
  /// </summary>
  private readonly Plane[] _planes = new Plane[6];

  /// <summary>The wanted set's centre: NaN until the first selection.</summary>
  private float _wantedX = float.NaN;
  private float _wantedZ = float.NaN;

  /// <summary>Gives the surface the trees are drawn on, each frame.</summary>
  private readonly LandSurface _land = new LandSurface();

  /// <summary>
  /// Only a starting value: Tick replaces it from _land.Now() before anything is culled.
  /// </summary>
  private FarSurface _surface = FarSurface.Game(128f);

  /// <summary>
  /// Read by reflection. If the field is not found, this is null and version 0 goes into the cache
  /// identity.
  /// </summary>
  private static readonly FieldInfo WorldGenVersion = AccessTools.Field(typeof(WorldGenerator), "m_version");

  public FarForest(WorldGenerator world, TreeTypes types, ImpostorBaker baker, TreeTypes understorey, ImpostorBaker understoreyBaker, EditMap edits)
  {
    _edits = edits;
    // Checked before anything is allocated, so this throw needs no cleanup.
    if (!SystemInfo.supportsComputeShaders || !SystemInfo.supportsIndirectArgumentsBuffer)
      throw new NotSupportedException("this GPU has no compute shaders or indirect draws: the far forest is off, the terrain is not affected");
    _types = types;
    _baker = baker;
    try
    {
      _landZones = FarLandsLand.Follow();
      _shade = ForestShade.TryCreate();
      _culling = new ForestCulling();
      _rockTypes = RockTypes.FromGame();
      _rockObjects = new InstanceBuffer(32, _rockTypes.Count, RockCapacity, null);
      _rocks = new ModelLayer(_rockTypes, _rockObjects);
      // A deferred query, enumerated twice: once for the number of distinct rock kinds and once
      // for those with no model. Those are only warned about, not removed.
      var rockKinds = _rockTypes.Parts.Select(part => part.Kind).Distinct();
      int kindCount = rockKinds.Count();
      int undrawable = rockKinds.Count(k => !_rocks.HasModels(k));
      if (undrawable > 0)
        FarLandsPlugin.Log.LogWarning($"{undrawable} of {kindCount} rock kinds cannot be drawn as models: the far forest has none of them.");

      _treeKinds = new TreeMeshes(types);
      _layer = new ImpostorLayer(types, baker, _culling, Capacity, FarLandsDiagnostics.ForestSection);
      // The tree models are built over the impostor layer's object buffer, so each tree's single
      // slot serves both forms.
      _treeModels = new ModelLayer(_treeKinds, _layer.Objects);
      // The understorey is nulled when it cannot be used, so the LODs, rules and zone trees below
      // all leave it out together.
      if (understorey != null && understorey.Count > 0 && understoreyBaker != null)
        _understorey = new FarUnderstorey(understorey, understoreyBaker, _culling);
      else
        understorey = null;

      // Each prefab is kept under the StableHash of its name. The same is done for rocks, their
      // broken forms and the understorey.
      for (int i = 0; i < types.Count; i++)
        _lods.Keep(StableHash.Of(types.Name(i)), types.Prefab(i));
      for (int i = 0; i < _rockTypes.Count; i++)
      {
        _lods.Keep(StableHash.Of(_rockTypes.Name(i)), _rockTypes.Prefab(i));
        GameObject broken = _rockTypes.Broken(i);
        if (broken is not null)
          _lods.Keep(StableHash.Of(broken.name), broken);
      }
      for (int i = 0; i < (understorey?.Count ?? 0); i++)
        _lods.Keep(StableHash.Of(understorey.Name(i)), understorey.Prefab(i));

      MistTypes mistTypes = MistTypes.FromGame();
      _mist = FarMist.TryCreate(mistTypes);
      // Without a mist renderer the mist types are dropped, so the rules and zone trees carry no
      // mist either.
      if (_mist == null)
        mistTypes = null;

      int seed = world.GetSeed();
      int genVersion = WorldGenVersion != null ? Convert.ToInt32(WorldGenVersion.GetValue(world)) : 0;
      string gameVersion = Version.GetVersionString(false);
      string cacheDir = FarLandsDiagnostics.CacheDirOverride ?? Path.Combine(BepInEx.Paths.CachePath, "FarLands");
      List<VegetationRule> rules = VegetationWorld.Rules(types, _rockTypes, understorey, mistTypes);
      // The seed, generator version, game version and a hash of the rules all go into the cache
      // identity, so changing any rule opens the cache as a different store. The world identity is
      // appended when the store is opened.
      string identity = $"{seed}|{genVersion}|{gameVersion}|forest2|gen8|rules{VegetationRule.Hash(rules)}";
      long uid = ZNet.instance.GetWorldUID();
      string path = Path.Combine(cacheDir, TileStore.FileName(seed, genVersion, gameVersion, uid, "forest"));
      var vegetation = new VegetationWorld(world);
      var land = new WorldSampler(world, false);
      int epoch = WorldEpoch.Current;
      float radius = TileGrid.WorldRadius;
      // Generation uses the same rules list whose hash is in the identity, so cached and freshly
      // generated cells agree.
      _builder = new TileBuilder<ForestCell>(
        () => TileStore.Open<ForestCell>(path, identity + "|" + WorldIdentity.Of(land, world, epoch, radius), ForestCodec.Instance, seed, uid, "forest"),
        key => ForestGenerator.Generate(key, rules, vegetation, seed),
        null, false, Clear);
      _vegetation = vegetation;

      // One ZoneTrees instance is shared by the mask, the observer and the world forest.
      var zoneTrees = new ZoneTrees(types, _rockTypes, understorey, mistTypes);
      _mask = new LoadedZoneMask(zoneTrees);
      _observer = new TreeObserver(zoneTrees);
      if (WorldForest.Available && !FarLandsDiagnostics.ForestWorldOff)
        _worldForest = new WorldForest(zoneTrees);

      FarLandsDiagnostics.ForestComplete = false;
      FarLandsDiagnostics.ForestCells = FarLandsDiagnostics.ForestTrees = FarLandsDiagnostics.ForestGenerated = FarLandsDiagnostics.ForestLoaded = 0;
    }
    catch
    {
      // Dispose releases whatever was created before the failure, using null checks on the fields
      // not yet set. The exception is then rethrown.
      Dispose();
      throw;
    }
  }

  public void Tick(Camera camera)
  {
    // A failure on the builder's side is raised here, on the main thread, with the original as the
    // inner exception.
    if (_builder.Failure != null)
      throw new Exception("the forest builder failed", _builder.Failure);
    CacheLog.Report<ForestCell>(_builder, "Forest cache", "the forest is");

    long start = Stopwatch.GetTimestamp();
    // Baking runs only until the baker reports done.
    if (!_baker.Done)
    {
      _baker.Step(FrameBudget.Shared.Grant(Time.frameCount, BakeBudgetMs));
      FrameBudget.Shared.Done();
    }
    long baked = Stopwatch.GetTimestamp();

    Vector3 position = camera.transform.position;
    ViewFrustum.Calculate(camera, _planes);
    float distance = Min(FarLandsPlugin.ForestDistance.Value, FarLandsPlugin.TerrainDistance.Value);
    // Runs before Select, so cells re-staled by land changes are in the request that Select may
    // make this frame.
    FollowClearings();
    // The wanted set is collected again on the first frame, when the distance changes, or when the
    // camera has moved more than UpdateStep along x or z. For example, from a centre of (0, 0),
    // the position (200, 200) keeps the set and (257, 0) collects it again.
    if (float.IsNaN(_wantedX) || distance != _distance || Max(Abs(position.x - _wantedX), Abs(position.z - _wantedZ)) > UpdateStep)
      Select(position, distance);
    // While the player teleports, nothing is taken from the builder; finished cells wait there.
    if (!Paused())
      Upload();
    long uploaded = Stopwatch.GetTimestamp();

    // The cells version lets the shade see when the held cells changed.
    _shade?.Tick(_layer.Trees, _layer.HighWater, _cellsVersion, _wantedX, _wantedZ, _distance, _types, _baker);
    long shaded = Stopwatch.GetTimestamp();

    // Refreshed before culling, so this frame's draws hide trees in zones the game has loaded.
    _mask.Refresh(position);
    _lods.On = FarLandsDiagnostics.ForestKeepLods;
    _lods.Step(FrameBudget.Shared.Grant(Time.frameCount, 0.1));
    FrameBudget.Shared.Done();
    long masked = Stopwatch.GetTimestamp();

    if (FarLandsDiagnostics.CountHoles)
      _mask.Count(out FarLandsDiagnostics.ForestHolesDistant, out FarLandsDiagnostics.ForestHolesOther, out FarLandsDiagnostics.ForestDoubledDistant, out FarLandsDiagnostics.ForestDoubledOther);

    if (_onSeen == null)
    {
      _onSeen = (cell, zones) =>
      {
        // Identical to _onRead except that cells seen near the player also add to the
        // observed-zone count.
        _builder.Update(cell, c => c.WithZones(SeenLand.OnFarLand(_vegetation, zones, _edits)));
        FarLandsDiagnostics.ForestObservedZones += zones.Count;
      };
      _onRead = (cell, zones) =>
      {
        _builder.Update(cell, c => c.WithZones(SeenLand.OnFarLand(_vegetation, zones, _edits)));
      };
    }
    // Observes around the local player when there is one, otherwise around the camera.
    _observer.Tick(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : position, FrameBudget.Shared.Grant(Time.frameCount, ObserveBudgetMs), _onSeen);
    FrameBudget.Shared.Done();
    if (_worldForest != null)
    {
      _worldForest.Tick(FrameBudget.Shared.Grant(Time.frameCount, WorldBudgetMs), _onRead);
      FrameBudget.Shared.Done();
    }
    long observed = Stopwatch.GetTimestamp();

    _surface = _land.Now();
    bool ignoreMask = FarLandsDiagnostics.ForestIgnoreMask;
    // Zero turns tree models off. Otherwise the setting is capped at the forest distance, so 500
    // with a forest distance of 300 gives 300.
    float modelDistance = FarLandsDiagnostics.ForestTreeMeshesOff ? 0f : Min(FarLandsPlugin.TreeModelDistance.Value, _distance);
    _layer.Cull(_planes, position, _distance, _surface, _mask, _treeModels, modelDistance, null, ignoreMask);
    long culled = Stopwatch.GetTimestamp();
    if (modelDistance > 0f)
      _treeModels.Draw(camera, _surface);
    long modelsDrawn = Stopwatch.GetTimestamp();
    _layer.Draw(camera, _surface, null, _treeKinds);
    long impostorsDrawn = Stopwatch.GetTimestamp();

    if (!FarLandsDiagnostics.ForestRocksOff)
    {
      // Rocks go through the same culling with an empty Impostors value, and only as models.
      var impostors = default(ForestCulling.Impostors);
      _culling.Run(_rockObjects, in impostors, _rocks, _distance, _planes, position, _distance, _surface, _mask, ignoreMask);
      _rocks.Draw(camera, _surface);
    }
    long rocksDrawn = Stopwatch.GetTimestamp();

    _understorey?.Tick(camera, _planes, _distance, _surface, _mask, 2.0, _baker.Done);
    long understoreyDone = Stopwatch.GetTimestamp();

    _mist?.Draw(camera, _distance);
    // Readback happens at most once a second of unscaled time, so pausing game time does not stop
    // it.
    if (Time.unscaledTime >= _nextReadback)
    {
      _nextReadback = Time.unscaledTime + 1f;
      _layer.Readback();
      _treeModels.Readback();
      if (!FarLandsDiagnostics.ForestRocksOff)
        _rocks.Readback();
    }
    long end = Stopwatch.GetTimestamp();

    // Section 6 adds culling and impostor drawing together, with the model draw between them
    // counted alone in section 5.
    double[] sections = FarLandsDiagnostics.ForestSectionMsLast;
    sections[0] = FarLandsDiagnostics.Ms(start, baked);
    sections[1] = FarLandsDiagnostics.Ms(baked, uploaded);
    sections[2] = FarLandsDiagnostics.Ms(uploaded, shaded);
    sections[3] = FarLandsDiagnostics.Ms(shaded, masked);
    sections[4] = FarLandsDiagnostics.Ms(masked, observed);
    sections[5] = FarLandsDiagnostics.Ms(culled, modelsDrawn);
    sections[6] = FarLandsDiagnostics.Ms(observed, culled) + FarLandsDiagnostics.Ms(modelsDrawn, impostorsDrawn);
    sections[7] = FarLandsDiagnostics.Ms(impostorsDrawn, rocksDrawn);
    sections[8] = FarLandsDiagnostics.Ms(rocksDrawn, understoreyDone);
    sections[9] = FarLandsDiagnostics.Ms(understoreyDone, end);

    FarLandsDiagnostics.ForestVisible = _layer.Visible;
    FarLandsDiagnostics.ForestVisibleMax = _layer.VisibleMax;
    FarLandsDiagnostics.ForestBaked = _baker.Done;
    FarLandsDiagnostics.ForestCells = _layer.Cells;
    FarLandsDiagnostics.ForestWanted = _wanted.Count;
    FarLandsDiagnostics.ForestTrees = _layer.Used;
    FarLandsDiagnostics.ForestLodsKept = _lods.Kept;
    FarLandsDiagnostics.ForestRocks = _rockObjects.Used;
    FarLandsDiagnostics.ForestRocksDrawn = FarLandsDiagnostics.ForestRocksOff ? 0 : _rocks.Drawn;
    FarLandsDiagnostics.ForestTreeMeshes = modelDistance > 0f ? _treeModels.Drawn : 0;
    FarLandsDiagnostics.ForestMaskVersion = _mask.Version;
    FarLandsDiagnostics.ForestWorldZones = _worldForest?.ZonesRead ?? 0;
    FarLandsDiagnostics.ForestWorldCells = _worldForest?.CellsRead ?? 0;
    FarLandsDiagnostics.ForestWorldMsMax = _worldForest?.LongestMs ?? 0.0;
    FarLandsDiagnostics.ForestWorldSlowZones = _worldForest?.SlowZones ?? 0;
    // The diagnostic string is built only when one of the world forest's figures changed since it
    // was last written.
    if (_worldForest != null
        && (!ReferenceEquals(_worldForest.SlowestZone, _slowestSeen) || _worldForest.SlowZones != _slowZonesSeen || _worldForest.TicksWithCollection != _collectionsSeen))
    {
      _slowestSeen = _worldForest.SlowestZone;
      _slowZonesSeen = _worldForest.SlowZones;
      _collectionsSeen = _worldForest.TicksWithCollection;
      FarLandsDiagnostics.ForestWorldSlowestZone = _slowestSeen + $"; {_slowZonesSeen} zones over 1 ms; {_collectionsSeen} reads with a garbage collection in them (not counted)";
    }

    bool understoreyComplete = _understorey?.Complete ?? true;
    // Each check scans the whole wanted set, so it runs only when one of its inputs changed.
    if (_completeVersion != _cellsVersion || _completeBaked != _baker.Done || _completeUnderstorey != understoreyComplete || _completeRefusals != _refusals)
    {
      _completeVersion = _cellsVersion;
      _completeBaked = _baker.Done;
      _completeUnderstorey = understoreyComplete;
      _completeRefusals = _refusals;
      bool ready = _baker.Done && understoreyComplete;
      // ForestComplete needs every wanted cell held. Complete also accepts cells refused for a
      // full buffer: with 100 wanted, 95 held and 5 refused, ForestComplete is false and Complete
      // is true.
      FarLandsDiagnostics.ForestComplete = ready && _wanted.All(k => _layer.Holds(k));
      Complete = FarLandsDiagnostics.ForestComplete
        || ready && _refused.Count > 0 && _wanted.All(k => _layer.Holds(k) || _refused.Contains(k));
    }

    FarLandsDiagnostics.ForestGenerated = _builder.Generated;
    FarLandsDiagnostics.ForestLoaded = _builder.Loaded;
  }

  private static bool Paused() => Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();

  /// <summary>
  /// Replaces the wanted set and its centre, releases held cells outside it and trims the per-cell
  /// sets to it. It then asks the builder for what is missing and tells the world forest which
  /// cells to read.
  /// </summary>
  private void Select(Vector3 p, float distance)
  {
    _wantedX = p.x;
    _wantedZ = p.z;
    _distance = distance;
    List<TileKey> cells = ForestSelection.Cells(p.x, p.z, distance);
    _wanted = new HashSet<TileKey>(cells);
    _cellsVersion++;
    // Copied to a list first because Release removes keys from the layer being enumerated.
    foreach (TileKey key in _layer.Keys.Where(k => !_wanted.Contains(k)).ToList())
      Release(key);
    _stale.IntersectWith(_wanted);
    _refused.IntersectWith(_wanted);
    _rocksRefused.IntersectWith(_wanted);
    WantMissing();
    _worldForest?.Want(cells, p.x, p.z);
  }

  private void WantMissing()
  {
    // Cells refused for a full tree buffer are not held, so they are asked again too, along with
    // stale cells and those whose rocks were left out.
    _builder.Want(_wanted.Where(k => !_layer.Holds(k) || _stale.Contains(k) || _rocksRefused.Contains(k)), _wantedX, _wantedZ);
  }

  /// <summary>
  /// A zero print means the cell's bounds have no clearings, so the cell is returned as generated.
  /// </summary>
  private static ForestCell Clear(ForestCell cell)
  {
    uint clearings = Clearings(cell.Key);
    if (clearings != 0u)
      return cell.Cleared(clearings, FarLandsLand.Cleared);
    return cell;
  }

  private static uint Clearings(TileKey key)
  {
    ForestCell.Bounds(key, out float minX, out float minZ, out float maxX, out float maxZ);
    // One print covers the cell's whole world rectangle, so any clearing change inside it changes
    // the print.
    return FarLandsLand.ClearedPrint(minX, minZ, maxX, maxZ);
  }

  private void FollowClearings()
  {
    // Takes at most 256 changed zones per frame. The rest stay in the feed for later frames.
    _landZones.Take(_landChanged, 256);
    int version = FarLandsLand.Version;
    if (version == _landVersion && _landChanged.Count == 0)
      return;

    bool restaled = false;
    // A new land version checks every held cell, and the zones taken this frame are then dropped
    // unused. Otherwise only the cells containing the changed zones are checked.
    if (version != _landVersion)
    {
      _landVersion = version;
      foreach (KeyValuePair<TileKey, uint> held in _clearings)
        restaled |= Restale(held.Key, held.Value);
    }
    else
    {
      foreach ((int X, int Z) zone in _landChanged)
      {
        TileKey cell = ForestCell.CellOf(zone.X, zone.Z);
        if (_clearings.TryGetValue(cell, out uint clearings))
          restaled |= Restale(cell, clearings);
      }
    }
    _landChanged.Clear();
    if (restaled)
      WantMissing();
  }

  private bool Restale(TileKey key, uint clearings)
  {
    // True only when the cell is newly marked. The stale check comes first, so an already stale
    // cell's print is not computed again.
    return !_stale.Contains(key) && Clearings(key) != clearings && _stale.Add(key);
  }

  private void Upload()
  {
    _clock.Restart();
    double budget = FrameBudget.Shared.Grant(Time.frameCount, UploadBudgetMs);
    bool restaled = false;
    // The time is checked before a cell is taken, so a taken cell is always handled within this
    // loop.
    while (_clock.Elapsed.TotalMilliseconds < budget && _builder.TryTake(out ForestCell cell))
    {
      // A cell that left the wanted set while it was being built is dropped here.
      if (!_wanted.Contains(cell.Key))
        continue;

      _stale.Remove(cell.Key);
      // The land moved while the cell was built. The cell is still shown, but it is marked stale
      // and asked for again after the loop.
      if (cell.Clearings != Clearings(cell.Key))
        restaled |= _stale.Add(cell.Key);

      // A refused cell gets no rocks, understorey, mist or clearings entry and does not bump the
      // cells version.
      if (!_layer.Put(cell.Key, cell.Trees))
      {
        if (!_fullLogged)
          FarLandsPlugin.Log.LogWarning($"The far forest's buffer is full ({_layer.Used} trees): farther cells are left out.");
        _fullLogged = true;
        if (_refused.Add(cell.Key))
          _refusals++;
        continue;
      }

      if (_refused.Remove(cell.Key))
        _refusals++;
      // Rocks have their own buffer, so a cell can hold its trees while its rocks are left out.
      if (_rockObjects.Put(cell.Key, cell.Trees))
      {
        _rocksRefused.Remove(cell.Key);
      }
      else
      {
        _rocksRefused.Add(cell.Key);
        if (!_rocksFullLogged)
          FarLandsPlugin.Log.LogWarning($"The far rocks' buffer is full ({_rockObjects.Used} rocks): farther cells' rocks are left out.");
        _rocksFullLogged = true;
      }
      _understorey?.Set(cell.Key, cell.Trees);
      _mist?.Set(cell.Key, cell.Trees);
      // Prints are recorded only for cells the tree layer holds, so FollowClearings checks only
      // those.
      _clearings[cell.Key] = cell.Clearings;
      _cellsVersion++;
    }
    FrameBudget.Shared.Done();
    if (restaled)
      WantMissing();
  }

  /// <summary>
  /// _refused is not touched here; Select trims it to the wanted set.
  /// </summary>
  private void Release(TileKey key)
  {
    _clearings.Remove(key);
    _stale.Remove(key);
    _rocksRefused.Remove(key);
    _layer.Remove(key);
    _cellsVersion++;
    _rockObjects.Remove(key);
    _understorey?.Remove(key);
    _mist?.Remove(key);
  }

  public void Dispose()
  {
    try
    {
      // Disposed inside try so the finally block still unfollows the land and disposes every layer
      // if this throws.
      _lods.Dispose();
    }
    finally
    {
      FarLandsLand.Unfollow(_landZones);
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
      // Resets the diagnostics so they do not keep showing a forest that is gone.
      FarLandsDiagnostics.ForestComplete = false;
      FarLandsDiagnostics.ForestCells = FarLandsDiagnostics.ForestTrees = FarLandsDiagnostics.ForestVisible = 0;
      FarLandsDiagnostics.ForestRocks = FarLandsDiagnostics.ForestRocksDrawn = FarLandsDiagnostics.ForestLodsKept = 0;
      FarLandsDiagnostics.UnderstoreyCells = FarLandsDiagnostics.UnderstoreyHeld = FarLandsDiagnostics.UnderstoreyVisible = 0;
      FarLandsDiagnostics.UnderstoreyTypes = null;
    }
  }
}

/// <summary>The density the game's built-in fog uses while far lands owns the fog.</summary>
public static class FarLandsAir
{
  /// <summary>True while far lands owns the fog.</summary>
  public static bool OwnsFog { get; internal set; }

  /// <summary>What the fog's built-in exponential should be while far lands owns the fog: the haze, the mist and the near layer folded into one density. Identity while far lands does not own the fog.</summary>
  public static float Density(EnvSetup env, float fogDensity, float dayFraction, float height)
  {
    // Without fog ownership or an environment, the game's density passes through unchanged.
    if (!OwnsFog || env is null) return fogDensity;
    float rain = AirWeather.RainOf(env), snow = AirWeather.SnowOf(env);
    float haze = Visibility.Of(fogDensity, FarLandsPlugin.AirVisibility.Value, env.m_name);
    EnvMan? em = EnvMan.instance;
    int day = em != null ? em.GetDay() : 0;
    // With no world the seed is 0, and with no EnvMan the day is 0. The morning mist then comes
    // from those values and the environment's name.
    int seed = ZNet.World is null ? 0 : ZNet.World.m_seed;
    float mist = HeightFog.MistAmount(dayFraction, DayVariations.For(seed, day, env.m_name).MorningMist, rain, snow);
    // If there is no zone system, 30 is used as the water level. The height is measured above it
    // for the near layer.
    float waterLevel = ZoneSystem.instance is null ? 30f : ZoneSystem.instance.m_waterLevel;
    var h = HeightFog.Haze(haze, Visibility.HeightOf(rain, snow, fogDensity));
    var m = HeightFog.Mist(mist);
    float near = FarAir.Near(fogDensity), reach = FarAir.NearReach, above = height - waterLevel;
    var n = default(AirLayer);
    return HeightFog.BuiltInDensity(in h, in m, near, reach, above, in n);
  }
}

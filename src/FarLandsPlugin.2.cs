/*
 * A BepInEx plugin whose Update follows the current world generator and drives four far-view parts
 * in turn each frame: the far land, the far forest with its baked tree impostors, the far
 * buildings and the air, timing each part for the diagnostics. A new world, or the same world
 * given a new seed, disposes every part through Stop and clears the failure flags. A part that
 * throws is disposed and stays off until then, and a terrain failure takes all parts down. The
 * land, forest and buildings share one lazily made EditMap, and the land waits on the buildings
 * through LandMayStart. BindSettings ties the Quality and Haze presets to the entries they cover:
 * a named preset writes its values, and a change made by hand moves the preset to the one it
 * matches, or to Custom.
 */
using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = System.Random;
using BrateRix.Shared;

namespace FarLands
{
    [BepInPlugin(Guid, Name, Version)]
    public class FarLandsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The plugin's identity for BepInEx. Guid also keys the settings window, the shared GPU
        /// grass and the grass radius claim in Awake, and Name and Version go into log lines.
        /// </summary>
        public const string Guid = "ru.renvitia.farlands";
        public const string Name = "FarLands";
        public const string Version = "1.6.1";

        /// <summary>
        /// Static so that the static helpers here (Guarded, TurnOffVcpBatching) and the
        /// FarLandsLand warning hook can log. It is set first thing in Awake and is null before
        /// that.
        /// </summary>
        internal static new ManualLogSource Log;

        // The presets' values, which the settings window's defaults follow.
        internal static readonly BrateRix.Shared.PresetDefaults Defaults = new BrateRix.Shared.PresetDefaults()
            .Add(() => QualityLevel != null && QualityLevel.Value != Quality.Custom
                ? QualitySettings(QualityPresets.Get(QualityLevel.Value)) : null)
            .Add(() => AirHaze != null && AirHaze.Value != Haze.Custom
                ? HazeSettings(HazePresets.Get(AirHaze.Value)) : null);

        /// <summary>
        /// Set by the Application.quitting handler that Awake adds, and never set back to false.
        /// </summary>
        internal static bool Quitting { get; private set; }

        /// <summary>
        /// Each far part is null while off. Its Tick path makes it on demand, and its Stop method
        /// disposes it and sets it back to null.
        /// </summary>
        private FarTerrain _terrain;
        private FarAir _air;
        /// <summary>
        /// The failure flags (this one and the three below) keep a part off until Tick sees a new
        /// world or a reseed, which is the only place they are cleared.
        /// </summary>
        private bool _airFailed;
        private FarForest _forest;
        private FarBuildings _buildings;
        /// <summary>
        /// _types and _baker are set together in TickForest and cleared together in StopForest, so
        /// a non-null _types means a bake exists. LetLooksGo relies on that.
        /// </summary>
        private TreeTypes _types;
        /// <summary>
        /// The understorey's kinds and their baker, made with the main bake and disposed with it.
        /// The baker is null when the game has no understorey kinds.
        /// </summary>
        private TreeTypes _understorey;
        private ImpostorBaker _baker;
        private ImpostorBaker _understoreyBaker;
        // What the bake was made for: the resolution setting, and the screen. Changing the
        // setting, or a frame that must grow, takes the forest down and bakes anew; see TickForest.
        private int _bakedFor;
        /// <summary>
        /// The camera's pixel height and field of view when the bake was made. ImpostorFrame sizes
        /// frames from these, not from the camera of the moment, so a later screen change only
        /// matters once WantsLargerFrame finds a frame that would grow.
        /// </summary>
        private float _frameHeight;
        private float _frameFov;
        // The seasons' looks the bake was made with: a change takes the forest down and
        // bakes anew, as a settings change does. See GameLooks.
        private int _forestLooks;
        /// <summary>
        /// The generator last seen, compared by reference, so that any other instance, or null on
        /// leaving a world, counts as a change of world.
        /// </summary>
        private WorldGenerator _world;
        // The terrain edits, made with the first thing that needs them: the far land, the
        // far forest and the far buildings all read the same map.
        private EditMap _edits;
        /// <summary>
        /// Tells when the same generator is regenerated with a new seed; see the second branch in
        /// Tick.
        /// </summary>
        private readonly WorldEpoch _epoch = new WorldEpoch();
        /// <summary>
        /// Begin is called on every live frame past Tick's gates, Loaded from TickLoaded once the
        /// wanted parts are complete, and Reset from Stop.
        /// </summary>
        private readonly LoadedNotice _loaded = new LoadedNotice();
        /// <summary>
        /// Tick keeps everything stopped until the unscaled time passes this. Only a reseed moves
        /// it, one second ahead.
        /// </summary>
        private float _settledAt;
        // The buildings load first (LandMayStart); a bounded wait, so that a world FarLands
        // cannot load the buildings at all is not waited on for the whole session.
        private float _buildingsMadeAt = float.NaN;
        private bool _failed;
        private bool _forestFailed;
        private bool _buildingsFailed;
        /// <summary>
        /// Once LandMayStart opens this it stays open until a new world or a reseed, so buildings
        /// made again later do not hold the land back.
        /// </summary>
        private bool _landGateOpen;
        /// <summary>
        /// Earliest unscaled times for the next try at making the terrain or the forest. A try that
        /// finds nothing is repeated every 2 s rather than every frame.
        /// </summary>
        private float _nextLook;
        private float _nextForestLook;
        /// <summary>
        /// Time the terrain tick and the forest tick (the looks watch included) for
        /// FarLandsDiagnostics.TickPartMsLast.
        /// </summary>
        private readonly Stopwatch _tick = new Stopwatch();
        private readonly Stopwatch _forestTick = new Stopwatch();
        // Asked once on the first far buildings of a session; see TurnOffVcpBatching.
        private static bool _vcpBatchingAsked;
        /// <summary>
        /// Makes a failing GameLooks.Watch log once. The flag is never cleared, so the warning
        /// appears once for the plugin's whole life.
        /// </summary>
        private bool _looksWarned;

        /// <summary>
        /// All entries are bound in BindSettings. They stay null when Awake found no graphics
        /// device, which Start and OnDestroy detect through Enabled.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> LoadedMessage;
        internal static ConfigEntry<float> TerrainDistance;
        internal static ConfigEntry<float> ForestDistance;
        // The presets: Quality sets the distances and the detail settings together;
        // Haze sets the air settings. The entries' own changes move the Quality and Haze
        // entries through SyncQuality and SyncHaze. s_applying guards the handlers against
        // their own writes.
        internal static ConfigEntry<Quality> QualityLevel;
        internal static ConfigEntry<float> TerrainDetail;
        internal static ConfigEntry<int> ImpostorResolution;
        internal static ConfigEntry<bool> SmoothImpostors;
        internal static ConfigEntry<float> TreeModelDistance;
        internal static ConfigEntry<bool> TerrainShadows;
        internal static ConfigEntry<float> GrassDistance;
        // Thinning of the far grass past 50 m.
        internal static ConfigEntry<GrassThinning> GrassThin;
        // The far grass, drawn from the grass texture's smaller copies that keep as much
        // of each blade as the full one.
        internal static ConfigEntry<bool> GrassCoverage;
        // The far grass shaded by itself, darker towards the foot of each blade, instead
        // of by the game's SSAO, which flickers far off.
        internal static ConfigEntry<bool> GrassOwnShade;
        // Past 25 m the grass is lit as the ground under it, slopes and all, so that
        // blades thinner than a pixel do not flicker bright and dark against each other.
        internal static ConfigEntry<bool> GrassGroundLight;
        internal static ConfigEntry<bool> AutoDetail;
        /// <summary>
        /// Metres between points of the near land, limited by its bound to 8, 4 or 2.
        /// </summary>
        internal static ConfigEntry<int> NearDetail;
        // The player's own buildings, structures, furniture and decor drawn past the game's
        // loaded world (FarBuildings).
        internal static ConfigEntry<bool> BuildingsOn;
        /// <summary>
        /// These four and the light settings below are copied into FarBuildings on every
        /// TickBuildings, so a change takes hold the next frame without remaking the buildings.
        /// </summary>
        internal static ConfigEntry<float> BuildingDistance;
        internal static ConfigEntry<float> BuildingHandoff;
        internal static ConfigEntry<float> BuildingCellLevel;
        internal static ConfigEntry<float> BuildingSmallPiece;
        // The far buildings' fires, torches and lamps at night.
        internal static ConfigEntry<bool> BuildingLights;
        internal static ConfigEntry<float> BuildingLightFalloff;
        // The green pillars over the Ashlands' fortresses, out past the few the game
        // keeps loaded close by.
        internal static ConfigEntry<float> BuildingBeaconDistance;
        // The air: the game's own fog colours seen farther, hazier up high, mist in the lowlands
        // at dawn and a sea mist off the coasts.
        internal static ConfigEntry<bool> AirOn;
        internal static ConfigEntry<bool> AirInReflections;
        /// <summary>
        /// A named Haze writes AirNearHaze, AirNearHazeDistance and AirFarHaze. Changing any of
        /// those three by hand moves AirHaze through SyncHaze.
        /// </summary>
        internal static ConfigEntry<Haze> AirHaze;
        internal static ConfigEntry<float> AirVisibility;
        internal static ConfigEntry<float> AirNearHaze;
        internal static ConfigEntry<float> AirNearHazeDistance;
        internal static ConfigEntry<float> AirFarHaze;
        internal static ConfigEntry<float> AirMistLimit;
        internal static ConfigEntry<float> AirSeaMistVisibility;
        internal static ConfigEntry<float> AirSeaMistHeight;
        internal static ConfigEntry<bool> AirSeaMist;
        internal static ConfigEntry<bool> AirSeaMistOnlyAtSea;

        /// <summary>
        /// Set around every write that ApplyHaze, ApplyQuality, SyncHaze and SyncQuality make. For
        /// example, while ApplyQuality writes the first of its eight values, Config.SettingChanged
        /// fires; with the flag set, SyncQuality is not run on the half-written settings, and the
        /// preset's own handler does not apply anything back.
        /// </summary>
        private static bool s_applying;

        /// <summary>
        /// Made on the first read and handed to FarLandsLand.Edits at once, so the static hook and
        /// all three parts read one map. Stop clears both, and the next read after that makes a
        /// fresh map for the new world.
        /// </summary>
        private EditMap Edits
        {
            get
            {
                var edits = _edits;
                if (edits == null)
                {
                    edits = _edits = new EditMap();
                    FarLandsLand.Edits = edits;
                }
                return edits;
            }
        }

        private void Awake()
        {
            Log = this.Logger;
            // FarLandsLand's warnings are logged here as errors.
            FarLandsLand.Warn = message => Log.LogError(message);
            // Once the game starts quitting, the memory belonging to meshes Unity has already
            // cleared may be the game's own; see ResidentMesh.ReleaseThen.
            Application.quitting += () => Quitting = true;
            // With no graphics device nothing is bound, so Start and OnDestroy return early.
            // Turning the behaviour off also stops Unity from calling Update and LateUpdate.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Log.LogInfo(Name + " " + Version + ": no graphics device (dedicated server); off.");
                enabled = false;
                return;
            }
            // Binding comes first: the settings window offer passes Config, and the Defaults
            // lambdas read QualityLevel and AirHaze.
            BindSettings();
            // Each shared service is offered here and elected in Start. A throw in any offer is
            // logged by Guarded and leaves the others and the plugin running.
            Guarded("the settings window", () => SettingsHub.Offer(3, Guid, Name, Version, Config,
                ConfigLayout.Sections, null, null, null, SettingsRussian.Words,
                new Func<string, string, string>(Defaults.Of),
                new[] { 9414234, 10716255 }, 10, "roots"));
            // The grass update other mods can share, with the game's own update as the
            // fallback; see GrassPatches.cs.
            Guarded("the shared grass update", () => GrassPatches.Offer(Name, () => GrassRadius.Wanted, null));
            // GPU grass, asked for while the grass radius is wanted.
            Guarded("the shared GPU grass", () => GpuGrass.Offer(Guid, () => GrassRadius.Wanted ? true : (bool?)null, null));
            // Which mod's grass radius takes hold; see GrassRadius.
            Guarded("the grass radius", () => GrassRadiusClaims.Offer(Guid));
        }

        /// <summary>
        /// The finally records UpdateMsLast even when Tick throws, so the timing covers every
        /// frame.
        /// </summary>
        private void Update()
        {
            var start = Stopwatch.GetTimestamp();
            try { Tick(); }
            finally { FarLandsDiagnostics.UpdateMsLast = FarLandsDiagnostics.Ms(start, Stopwatch.GetTimestamp()); }
        }

        /// <summary>
        /// Per frame: world change or reseed handling, the on/off, world and delay gates, the
        /// world's edge, then terrain, looks, forest, buildings and air in that order, each timed
        /// into TickPartMsLast, and finally the loaded notice.
        /// </summary>
        private void Tick()
        {
            var world = WorldGenerator.instance;
            // Live needs both a generator and ZNet. A generator alone still updates _world above,
            // but everything stays stopped.
            var live = world != null && ZNet.instance != null;

            // A different generator instance, including null on leaving a world: the old parts are
            // disposed, the flags and diagnostics start over, and the shader bundle gets another
            // try.
            if (!ReferenceEquals(world, _world))
            {
                Stop();
                _world = world;
                _failed = _forestFailed = _airFailed = _buildingsFailed = _landGateOpen = false;
                FarLandsDiagnostics.NewWorld();
                ShaderBundle.Retry();
                // Called so _epoch records this world's state; its result is not used here. The
                // reseed branch below then compares later frames against this world.
                if (world != null) _epoch.Changed(world);
                // The old world's edge goes with it; NaN until this one's is read.
                TileGrid.WorldRadius = float.NaN;
            }
            else if (world != null && _epoch.Changed(world))
            {
                // A new seed rolled in place: the old edits and meshes are the old world's.
                // A short delay lets other mods lay their own edits at the new world first.
                Log.LogInfo("The world was generated again: FarLands starts over on it.");
                Stop();
                _failed = _forestFailed = _airFailed = _buildingsFailed = _landGateOpen = false;
                FarLandsDiagnostics.NewWorld();
                TileGrid.WorldRadius = float.NaN;
                // The gates below stop and return for the next second.
                _settledAt = Time.unscaledTime + 1f;
            }

            // Off, not in a world, or after a terrain failure: Stop runs every such frame, and
            // finds the parts already null after the first.
            if (!Enabled.Value || !live || _failed)
            {
                Stop();
                return;
            }
            // Inside the second after a reseed.
            if (Time.unscaledTime < _settledAt)
            {
                Stop();
                return;
            }
            _loaded.Begin();

            // The edge is read once per world. TileGrid.WorldRadius stays NaN until
            // WorldEdge.Radius gives a number.
            if (float.IsNaN(TileGrid.WorldRadius))
            {
                var radius = WorldEdge.Radius();
                // The world's seeds are not settled yet; look again next frame, while
                // the vanilla terrain still shows.
                if (float.IsNaN(radius)) return;
                TileGrid.WorldRadius = radius;
                // Only an edge other than 10500 m is logged.
                if (radius != 10500f)
                    Log.LogInfo("The world ends at " + radius.ToString("F0") + " m.");
            }

            var camera = Utils.GetMainCamera();
            // Without a camera nothing ticks this frame, and the parts keep their state.
            if (camera == null) return;

            // Index 0 is the terrain, 1 the forest with the looks watch, 2 the buildings and 3 the
            // air.
            var part = FarLandsDiagnostics.TickPartMsLast;
            System.Array.Clear(part, 0, part.Length);
            _tick.Restart();
            // TickGc records whether a generation-0 collection happened during the terrain tick.
            var gcOnEntry = GC.CollectionCount(0);
            try { TickTerrain(world, camera); }
            finally
            {
                FarLandsDiagnostics.TickGc = GC.CollectionCount(0) != gcOnEntry;
                part[0] = _tick.Elapsed.TotalMilliseconds;
                FarLandsDiagnostics.TickMsTotal += part[0];
                FarLandsDiagnostics.TickCount++;
            }
            _forestTick.Restart();
            try
            {
                // The looks of what FarLands draws far off (the season's trees and rocks);
                // see GameLooks.
                GameLooks.Watch();
            }
            catch (Exception ex)
            {
                // Logged once; later failures only set the flag again.
                if (!_looksWarned)
                    Log.LogWarning("The seasons' looks could not be followed: " + ex);
                _looksWarned = true;
            }
            // The looks are watched before both the forest and the buildings tick, so both compare
            // their bakes against the same GameLooks.Version this frame.
            try { TickForest(world, camera); }
            finally
            {
                part[1] = _forestTick.Elapsed.TotalMilliseconds;
                FarLandsDiagnostics.ForestTickMsTotal += part[1];
                FarLandsDiagnostics.ForestTickCount++;
            }
            // Buildings and air are timed with raw timestamps. Each catches its own exceptions, so
            // the timestamps are always taken.
            var beforeBuildings = Stopwatch.GetTimestamp();
            TickBuildings(world, camera);
            var afterBuildings = Stopwatch.GetTimestamp();
            TickAir(camera);
            part[2] = FarLandsDiagnostics.Ms(beforeBuildings, afterBuildings);
            part[3] = FarLandsDiagnostics.Ms(afterBuildings, Stopwatch.GetTimestamp());
            // Last, so it sees this frame's state of every part.
            TickLoaded();
        }

        /// <summary>
        /// Does nothing unless _loaded is waiting. For example, with ForestDistance 0 and buildings
        /// on, the notice reads "land, buildings" once the terrain is Complete and the buildings
        /// are Settled.
        /// </summary>
        private void TickLoaded()
        {
            if (!_loaded.Waiting) return;
            // A far forest or far buildings that are off or have failed are not waited for.
            bool forest = !_forestFailed && ForestDistance.Value > 0f;
            bool buildings = !_buildingsFailed && BuildingsOn.Value;
            bool complete = _terrain != null && _terrain.Complete && (!forest || _forest != null && _forest.Complete)
                && (!buildings || _buildings != null && _buildings.Settled);
            if (complete)
                _loaded.Loaded(forest ? (buildings ? "land, trees, buildings" : "land, trees")
                    : (buildings ? "land, buildings" : "land"));
        }

        /// <summary>
        /// The air is made on its first tick. A throw disposes it and sets _airFailed, which only a
        /// new world or a reseed clears.
        /// </summary>
        private void TickAir(Camera camera)
        {
            if (_airFailed)
                return;
            try
            {
                (_air ?? (_air = new FarAir())).Tick(camera);
            }
            catch (Exception ex)
            {
                Log.LogError("The air is off until the next world: " + ex);
                _airFailed = true;
                StopAir();
            }
        }

        /// <summary>
        /// _air is cleared even when Dispose throws, so a failing Dispose is not tried again.
        /// </summary>
        private void StopAir()
        {
            if (_air == null) return;
            try { _air.Dispose(); }
            catch (Exception ex) { Log.LogWarning("The air could not tidy up: " + ex); }
            _air = null;
        }

        /// <summary>
        /// The timing is zeroed first, so a frame without terrain reports 0. SyncLand runs in
        /// LateUpdate, after every Update of the frame, and a throw here is handled as a terrain
        /// failure in TickTerrain is.
        /// </summary>
        private void LateUpdate()
        {
            FarLandsDiagnostics.LateUpdateMsLast = 0;
            if (_terrain == null) return;
            var start = Stopwatch.GetTimestamp();
            try
            {
                _terrain.SyncLand();
                FarLandsDiagnostics.LateUpdateMsLast = FarLandsDiagnostics.Ms(start, Stopwatch.GetTimestamp());
            }
            catch (Exception ex)
            {
                Log.LogError("FarLands is off until the next world: " + ex);
                _failed = true;
                FarLandsDiagnostics.Failed = true;
                Stop();
            }
        }

        private void TickTerrain(WorldGenerator world, Camera camera)
        {
            try
            {
                if (_terrain == null)
                {
                    // Started only after the far buildings are: see LandMayStart.
                    if (!LandMayStart() || Time.unscaledTime < _nextLook) return;
                    _nextLook = Time.unscaledTime + 2f;
                    var vanilla = VanillaLod.Find();
                    // Not found yet; look again later.
                    if (vanilla == null) return;
                    // The far land reads the shared edits; the first part to read Edits makes the
                    // map.
                    _terrain = new FarTerrain(vanilla, world, Edits);
                }
                _terrain.Tick(camera);
            }
            catch (Exception ex)
            {
                // _failed also stops the forest and the buildings, which both test it, and keeps
                // Tick stopping and returning until the world changes.
                Log.LogError("FarLands is off until the next world: " + ex);
                _failed = true;
                FarLandsDiagnostics.Failed = true;
                Stop();
            }
        }

        // A tree kind's impostor frame, in pixels across (square): sized to what its
        // pictures need on the screen, or the setting itself while the diagnostics fix it.
        private int ImpostorFrame(TreeTypes types, int type, float quad)
        {
            // Sized from the resolution setting, the kind's largest quad (quad times its
            // MaxScale), the distance where models give way to pictures, and the screen recorded
            // at bake time.
            if (!FarLandsDiagnostics.ImpostorFrameFixed)
                return ImpostorMath.FrameSize(ImpostorResolution.Value, quad * types.MaxScale(type),
                    TreeModelDistance.Value, _frameHeight, _frameFov);
            return ImpostorResolution.Value;
        }

        // Whether a kind's frame would now be larger than the one it was baked with.
        private bool WantsLargerFrame()
        {
            // The atlas diameter (2 times Radius) stands in for the quad, and kinds with no atlas
            // yet are skipped. _frameHeight and _frameFov keep their bake-time values, so what can
            // change the answer is TreeModelDistance, the diagnostics' fixed-frame switch or a
            // kind's MaxScale. Only growth counts: a smaller wanted frame keeps the bake.
            for (int type = 0; type < _types.Count; type++)
            {
                var atlas = _baker.Get(type);
                if (atlas != null && ImpostorFrame(_types, type, 2f * atlas.Radius) > _baker.FrameOf(type))
                    return true;
            }
            return false;
        }

        private void TickForest(WorldGenerator world, Camera camera)
        {
            // Off, a terrain failure, or a forest failure: the forest and its bakes are disposed
            // every such frame.
            if (_failed || _forestFailed || ForestDistance.Value <= 0f)
            {
                StopForest();
                return;
            }
            // Changed settings take the bake down; the far forest is remade next.
            if (_baker != null && (_bakedFor != ImpostorResolution.Value || WantsLargerFrame()))
                StopForest();
            // The seasons' looks changed; see GameLooks.Version.
            if (_types != null && _forestLooks != GameLooks.Version)
            {
                Log.LogInfo("The trees and rocks look otherwise now (Seasons, Seasonality): "
                    + "the far forest is made anew.");
                StopForest();
            }
            try
            {
                if (_forest == null)
                {
                    // Forest tries wait for the zone system and repeat at most every 2 s.
                    if (Time.unscaledTime < _nextForestLook || ZoneSystem.instance == null) return;
                    _nextForestLook = Time.unscaledTime + 2f;
                    if (_types == null)
                    {
                        // The looks version is taken before the game's trees are read, so a change
                        // after this point shows as a mismatch on a later frame and brings a new
                        // bake.
                        _forestLooks = GameLooks.Version;
                        var types = TreeTypes.FromGame();
                        // No tree kinds yet: _types stays null, and the next try comes 2 s later.
                        if (types.Count == 0) return;
                        // The screen at this moment fixes _frameHeight and _frameFov for every
                        // frame size of this bake.
                        _frameHeight = camera.pixelHeight;
                        _frameFov = camera.fieldOfView;
                        _bakedFor = ImpostorResolution.Value;
                        // The frame callback captures the local types and reads the settings and
                        // the recorded screen each time it is called.
                        _baker = new ImpostorBaker(types, _bakedFor, (type, quad) => ImpostorFrame(types, type, quad));
                        _types = types;
                        FarLandsDiagnostics.ImpostorResolution = _bakedFor;
                        _understorey = TreeTypes.Understorey();
                        if (_understorey.Count > 0)
                            _understoreyBaker = new ImpostorBaker(_understorey,
                                Math.Max(32, _bakedFor / 2), null);
                    }
                    // ForestMakeMsMax keeps the longest FarForest construction seen, in
                    // milliseconds.
                    var timer = Stopwatch.StartNew();
                    _forest = new FarForest(world, _types, _baker, _understorey, _understoreyBaker, Edits);
                    FarLandsDiagnostics.ForestMakeMsMax = Math.Max(FarLandsDiagnostics.ForestMakeMsMax,
                        timer.Elapsed.TotalMilliseconds);
                }
                _forest.Tick(camera);
            }
            catch (Exception ex)
            {
                Log.LogError("The far forest is off until the next world: " + ex);
                _forestFailed = true;
                FarLandsDiagnostics.ForestFailed = true;
                StopForest();
            }
        }

        private void TickBuildings(WorldGenerator world, Camera camera)
        {
            if (_failed || _buildingsFailed || !BuildingsOn.Value)
            {
                StopBuildings();
                return;
            }
            try
            {
                // A negative LooksVersion skips the check. Otherwise a looks version other than
                // the current one disposes the buildings, and the code below makes them anew.
                if (_buildings != null && _buildings.LooksVersion >= 0
                    && _buildings.LooksVersion != GameLooks.Version)
                {
                    Log.LogInfo("The pieces look otherwise now (Seasons, Seasonality): "
                        + "the far buildings are made anew.");
                    StopBuildings();
                }
                if (_buildings == null)
                {
                    // Buildings are made as soon as the zone system exists, with no retry timer.
                    if (ZoneSystem.instance == null) return;
                    _buildings = new FarBuildings(world, Edits);
                    // Starts the 3 s wait in LandMayStart.
                    _buildingsMadeAt = Time.unscaledTime;
                    // Runs only once per process, however many times the buildings are made.
                    TurnOffVcpBatching();
                }
                _buildings.Distance = BuildingDistance.Value;
                _buildings.HandoffDistance = BuildingHandoff.Value;
                _buildings.CellLevelDistance = BuildingCellLevel.Value;
                _buildings.SmallPieceSize = BuildingSmallPiece.Value;
                _buildings.Lights = BuildingLights.Value;
                _buildings.LightFalloff = BuildingLightFalloff.Value;
                _buildings.BeaconDistance = BuildingBeaconDistance.Value;
                _buildings.Tick(camera);
            }
            catch (Exception ex)
            {
                Log.LogError("Far buildings are off until the next world: " + ex);
                _buildingsFailed = true;
                FarLandsDiagnostics.BuildingsFailed = true;
                StopBuildings();
            }
        }

        // The far land starts only after the far buildings are primed, or once they are off,
        // have failed, or have been waited on for a few seconds.
        private bool LandMayStart()
        {
            if (_landGateOpen)
                return true;
            // Cases: with buildings on and none made, the land waits while the zone system exists.
            // With buildings made at t = 10 s and not primed, it waits at t = 12 s and starts at t
            // = 13 s. Buildings off or failed, or a terrain failure, start it at once.
            bool waitForBuildings = !_failed && !_buildingsFailed && BuildingsOn.Value
                && (_buildings == null
                    ? ZoneSystem.instance != null
                    : !_buildings.Primed && Time.unscaledTime - _buildingsMadeAt < 3f);
            if (waitForBuildings)
                return false;
            _landGateOpen = true;
            return true;
        }

        // Asked once on the first far buildings of a session: VCP's piece batching is turned
        // off while FarLands draws the buildings. A VCP that lacks the patch, or has it off
        // already, is left alone.
        private static void TurnOffVcpBatching()
        {
            // Static, so the question is asked once per process, not once per world.
            if (_vcpBatchingAsked)
                return;
            _vcpBatchingAsked = true;
            // Only a FixState of 1 leads to a Disable call; any other state, or the API being
            // unavailable, leaves the patch as it is.
            if (!VcpApi.Available || VcpApi.FixState("PieceRenderBatchPatch") != 1)
                return;
            if (VcpApi.Disable("PieceRenderBatchPatch", "FarLands draws the buildings"))
            {
                Log.LogInfo("[buildings] VCP's PieceRenderBatchPatch turned off for the session: "
                    + "the far buildings hide and draw the pieces.");
                return;
            }
            Log.LogWarning("[buildings] VCP's PieceRenderBatchPatch stays on: VCP would not turn it off.");
        }

        private void StopBuildings()
        {
            // Clears _buildings even when Dispose throws, then lets the looks go if the forest
            // bake is gone too.
            if (_buildings == null)
                return;
            try { _buildings.Dispose(); }
            catch (Exception ex) { Log.LogError("The far buildings could not give everything back to the game: " + ex); }
            _buildings = null;
            LetLooksGo();
        }

        // The seasons' looks are kept while the far forest or the far buildings use them.
        private void LetLooksGo()
        {
            // _types stands for the forest bake here, since StopForest clears it together with the
            // baker.
            if (_types == null && _buildings == null)
                GameLooks.Clear();
        }

        /// <summary>
        /// Order: air, buildings, forest, then the shared edits, then the terrain. Dropping _edits
        /// makes the next Edits read build a new map.
        /// </summary>
        private void Stop()
        {
            _loaded.Reset();
            StopAir();
            StopBuildings();
            StopForest();
            FarLandsLand.Edits = null;
            _edits = null;
            if (_terrain == null)
                return;
            try
            {
                _terrain.Dispose();
            }
            catch (Exception e)
            {
                Log.LogError("FarLands could not give everything back to the game: " + e);
            }
            _terrain = null;
        }

        private void StopForest()
        {
            // Each part is cleared even when its Dispose throws.
            if (_forest != null)
            {
                try { _forest.Dispose(); }
                catch (Exception e) { Log.LogWarning("The far forest could not tidy up: " + e); }
                _forest = null;
            }
            if (_baker != null)
            {
                try { _baker.Dispose(); }
                catch (Exception e) { Log.LogWarning("The impostors could not tidy up: " + e); }
                _baker = null;
                // Clearing _types with the baker makes the next TickForest read the tree kinds,
                // record the screen and bake again.
                _types = null;
                FarLandsDiagnostics.ForestBaked = false;
            }
            if (_understoreyBaker != null)
            {
                try { _understoreyBaker.Dispose(); }
                catch (Exception e) { Log.LogWarning("The understorey's impostors could not tidy up: " + e); }
                _understoreyBaker = null;
                FarLandsDiagnostics.UnderstoreyBaked = false;
            }
            // Cleared on every call, whether or not an understorey baker existed.
            _understorey = null;
            LetLooksGo();
        }

        private void Start()
        {
            // Nothing was set up when Awake turned the plugin off.
            if (Enabled == null)
                return;
            // So that a release that lost a manifest entry shows in the log.
            try { PortManifest.Check(); }
            catch (Exception e) { Log.LogDebug("The port manifest could not be checked: " + e); }
            // The Elect calls match the offers from Awake, each guarded so a failure keeps the
            // game's own behaviour.
            Guarded("the shared grass update", GrassPatches.Elect);
            Guarded("the shared GPU grass", GpuGrass.Elect);
            Guarded("the settings window", SettingsHub.Elect);
        }

        // A step that must not stop FarLands; the name says what gives way.
        private static void Guarded(string what, Action step)
        {
            // Any exception is logged as a warning and not passed on.
            try { step(); }
            catch (Exception ex) { Log.LogWarning(what + " is off, the game's own stays: " + ex); }
        }

        private void OnDestroy()
        {
            // Nothing to take down when Awake turned the plugin off.
            if (Enabled == null)
                return;
            Stop();
            StopForest();
            // Unloads the shader bundle after the parts are disposed.
            ShaderBundle.Unload();
        }

        private void BindSettings()
        {
            // The General section: on/off, the Quality preset, the two main distances and the
            // loaded notice.
            Enabled = ConfigLayout.BindListed(Config, "General", "Enabled", true,
                "Draws the land out to the horizon instead of the game's own distant terrain. "
                + "Off brings the game's back (the cache stays on disk).");
            QualityLevel = ConfigLayout.BindListed(Config, "General", "Quality", Quality.Medium,
                "Low, Medium or High sets the distances and the Detail settings together "
                + "(High: land 6 km, trees 3.5 km). Changing one of them by hand makes it Custom.");
            TerrainDistance = ConfigLayout.BindListed(Config, "General", "TerrainDistance", 4000f,
                new ConfigDescription("How far the land is drawn, in metres from you.",
                    new AcceptableValueRange<float>(1500f, 10000f)));
            ForestDistance = ConfigLayout.BindListed(Config, "General", "ForestDistance", 2500f,
                new ConfigDescription("How far the trees are drawn, in metres from you; "
                    + "0: no far trees. Never farther than the land.",
                    new AcceptableValueRange<float>(0f, 6000f)));
            LoadedMessage = ConfigLayout.BindListed(Config, "General", "LoadedMessage", false,
                "On: a message in the top-left corner when FarLands has finished loading the far "
                + "land, trees and buildings, after you enter a world or turn it on (the game's own "
                + "messages: mods that restyle them restyle it too). The log says it either way.");

            TerrainDetail = ConfigLayout.BindListed(Config, "Detail", "TerrainDetail", 1.4f,
                new ConfigDescription("How far out hills keep their fine shape: higher is sharper far off and "
                    + "costs more on the GPU.",
                    new AcceptableValueRange<float>(1f, 2.5f)));
            // Asked before binding: binding a key takes it out of the file's orphaned entries, so
            // asking afterwards would not show whether the file held it.
            bool hadNear = HasSaved(Config, "Detail", "NearDetail");
            NearDetail = ConfigLayout.BindListed(Config, "Detail", "NearDetail", 4,
                new ConfigDescription("How fine the land just past the loaded world is, in metres between its points: "
                    + "2 is closest to the game's own land, 8 is the cheapest.",
                    new AcceptableValueList<int>(8, 4, 2)));
            AutoDetail = ConfigLayout.BindListed(Config, "Detail", "AutoDetail", true,
                "While the graphics card has time to spare, hills keep their fine shape farther out and the "
                + "near land is a step finer; taken back when the card gets busy.");
            // Same question for TreeModelDistance, NearDetail's sibling in the quality presets.
            bool hadModels = HasSaved(Config, "Detail", "TreeModelDistance");
            TreeModelDistance = ConfigLayout.BindListed(Config, "Detail", "TreeModelDistance", 1200f,
                new ConfigDescription("Out to this distance the far trees are the game's own 3D models, past it "
                    + "pictures of them. Farther looks better and costs more on the GPU; 0: pictures only.",
                    new AcceptableValueRange<float>(0f, 3500f)));
            // Only 64 or 128 are accepted; 128 is a ceiling that ImpostorFrame may lower per kind.
            ImpostorResolution = ConfigLayout.BindListed(Config, "Detail", "ImpostorResolution", 128,
                new ConfigDescription("Resolution of the far tree pictures, at most: 64 takes a quarter of the "
                    + "video memory (about 76 MB instead of 303) and looks softer up close. At 128 each kind "
                    + "of tree is baked at 64 anyway where its pictures are no taller than that on the screen "
                    + "(at TreeModelDistance, at the screen's height when the world loaded), which looks the "
                    + "same: at 1440p most kinds.",
                    new AcceptableValueList<int>(64, 128)));
            SmoothImpostors = ConfigLayout.BindListed(Config, "Detail", "SmoothImpostors", true,
                "The far tree pictures turn smoothly as you move; off is a little cheaper on the GPU.");
            TerrainShadows = ConfigLayout.BindListed(Config, "Detail", "TerrainShadows", true,
                "Mountains and hills cast shadows across the far land, past where the game's "
                + "own shadows end. Needs the game's shadows on.");
            // 0 to 300 m.
            GrassDistance = ConfigLayout.BindListed(Config, "Detail", "GrassDistance", 100f,
                new ConfigDescription("How far the game's own grass reaches, in metres; 0 leaves it to the game. "
                    + "Needs compute shaders; it is drawn on the GPU, without which the game's radius stays.",
                    new AcceptableValueRange<float>(0f, 300f)));
            GrassThin = ConfigLayout.BindListed(Config, "Detail", "GrassThinning", GrassThinning.Off,
                "Past 50 m fewer blades of the far grass, those left wider so the ground stays as covered: "
                + "Light draws about a third fewer, Strong about half (some 0.15 and 0.25 ms less GPU time a "
                + "frame in a meadow at 2560x1440 on an RTX 4070 Super). Seen from a height, the thinned "
                + "grass loses some of its texture. Off draws all of it.");
            GrassCoverage = ConfigLayout.BindListed(Config, "Detail", "FarGrassCoverage", false,
                "The grass texture's smaller copies, which the far grass is drawn with, keep as much of each "
                + "blade as the full one, as Horizon Zero Dawn does: without it the far blades thin out into "
                + "specks that come and go. Built once per kind of grass when first drawn; nothing a frame. "
                + "Off draws the far grass as the game does.");
            GrassOwnShade = ConfigLayout.BindListed(Config, "Detail", "FarGrassOwnShade", true,
                "Far grass ripples much less: from 20 to 40 m on the grass is shaded by itself, darker towards "
                + "the foot of each blade, instead of by the game's SSAO, which takes its shade from whichever "
                + "blade a pixel happens to hit and so turns far grass into grain that flickers; the shade cast "
                + "on the grass (under trees, by rocks and walls) stays, smoothed. About 0.5 ms of GPU time a "
                + "frame at 2560x1440 on an RTX 4070 Super. Needs the grass drawn on the GPU (GrassDistance "
                + "above 0, or SteadyFrame's Draw on the GPU) and the game's SSAO on. Off: the game's SSAO on "
                + "all of it.");
            GrassGroundLight = ConfigLayout.BindListed(Config, "Detail", "FarGrassGroundLight", true,
                "Past 25 m the grass is lit as the ground under it, slopes and all, so that blades thinner than a pixel do not flicker bright and dark "
                + "against each other (about 30% less flicker at 55 m). Needs the grass drawn on the GPU (GrassDistance above 0, or "
                + "SteadyFrame's Draw on the GPU). Off: each far blade lit by its own normal, as the game does.");

            // Whether the file already held the buildings distance, asked before the Buildings
            // entries are bound.
            bool hadBuildings = HasSaved(Config, "Buildings", "Distance");
            BuildingsOn = ConfigLayout.BindListed(Config, "Buildings", "Enabled", true,
                "Draws the player's buildings and other pieces past the game's loaded world, as merged meshes "
                + "(small furniture and decor, such as chests, torches and signs, left out): up to about 180 MB "
                + "of video memory, a little GPU time and a cache file on disk. Off leaves only the game's own pieces.");
            BuildingDistance = ConfigLayout.BindListed(Config, "Buildings", "Distance", 2500f,
                new ConfigDescription("How far the far buildings are drawn, in metres from you; 0: none. Never farther "
                    + "than the land. Farther shows more bases and costs more video memory and GPU time.",
                    new AcceptableValueRange<float>(0f, 6000f)));
            BuildingHandoff = ConfigLayout.BindListed(Config, "Buildings", "HandoffDistance", 250f,
                new ConfigDescription("Past this distance a zone's buildings are drawn by FarLands instead of the "
                    + "game. Nearer takes load off the game but makes the switch easier to see; farther leaves "
                    + "more of the work to the game. A zone is switched nearer (never under 64 m) where the game's own detail levels would start "
                    + "dropping its pieces, so that a base does not thin out first.",
                    new AcceptableValueRange<float>(150f, 600f)));
            BuildingCellLevel = ConfigLayout.BindListed(Config, "Buildings", "CellLevelDistance", 1000f,
                new ConfigDescription("Past this distance the buildings of a whole 512 m cell are drawn as one mesh: "
                    + "fewer draw calls and less memory, coarser detail. Farther keeps the detail longer and "
                    + "costs more.",
                    new AcceptableValueRange<float>(500f, 6000f)));
            BuildingSmallPiece = ConfigLayout.BindListed(Config, "Buildings", "SmallPieceSize", 1f,
                new ConfigDescription("Past CellLevelDistance, where a whole cell's buildings are one mesh, pieces "
                    + "of any kind whose longest side is below this many metres are left out of it (small "
                    + "furniture and decor, such as chests and torches, are left out of the far view at any "
                    + "distance already). Lower shows more and costs more vertices; 0 keeps every piece.",
                    new AcceptableValueRange<float>(0f, 4f)));
            BuildingLights = ConfigLayout.BindListed(Config, "Buildings", "Lights", true,
                "At night the fires, torches and lamps of the far buildings glow, as far as the buildings are "
                + "drawn: a fire only while it has fuel. Ovens, forges, smelters and other workshops stay dark.");
            BuildingLightFalloff = ConfigLayout.BindListed(Config, "Buildings", "LightFalloff", 1.5f,
                new ConfigDescription("How fast the far fires and lamps dim with distance. 1 keeps them bright far off; "
                    + "2 dims them as a real light does, a torch fading long before a bonfire.",
                            new AcceptableValueRange<float>(1f, 2f)));
            BuildingBeaconDistance = ConfigLayout.BindListed(Config, "Buildings", "BeaconDistance", 650f,
                new ConfigDescription("How far the green pillars over the Ashlands' fortresses are seen, in metres "
                    + "from you, fading out over the last third of the way. Never farther than Distance; needs "
                    + "Lights. 0 leaves only the game's own, close by.",
                    new AcceptableValueRange<float>(0f, 6000f)));

            AirOn = ConfigLayout.BindListed(Config, "Air", "Enabled", true,
                "Clearer air instead of the game's fog, so that the far land shows: the game's own fog colours, "
                + "seen 5 to 8 times farther; haze thins out with height and mist lies in the lowlands at dawn. "
                + "Does nothing while WeatherOverhaul's air is on.");
            // Passed to HazePresets.OnLoad below.
            bool hadHaze = HasSaved(Config, "Air", "Haze");
            AirHaze = ConfigLayout.BindListed(Config, "Air", "Haze", Haze.Standard,
                "How hazy the air is: Clear, Light, Standard or Thick sets NearHaze, NearHazeDistance and "
                + "FarLandsHaze together (Light: the near haze reaches farther, the far land is clearer). "
                + "Changing one of them by hand makes it Custom.");
            AirVisibility = ConfigLayout.BindListed(Config, "Air", "VisibilityScale", 1f,
                new ConfigDescription("How far you see in every weather: below 1 thicker air, above 1 clearer.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            AirNearHaze = ConfigLayout.BindListed(Config, "Air", "NearHaze", 0.6f,
                new ConfigDescription("How much of the game's haze stays on things near you: 1 as in the game, 0 none. "
                    + "It fades out over NearHazeDistance, so far views stay clear.",
                    new AcceptableValueRange<float>(0f, 3f)));
            AirNearHazeDistance = ConfigLayout.BindListed(Config, "Air", "NearHazeDistance", 180f,
                new ConfigDescription("Over how many metres the near haze fades out.",
                    new AcceptableValueRange<float>(50f, 1000f)));
            AirFarHaze = ConfigLayout.BindListed(Config, "Air", "FarLandsHaze", 0.6f,
                new ConfigDescription("How much haze stays over the far land in clear weather: 1 all, 0 none. "
                    + "Rain, snow and fog keep all of theirs.",
                    new AcceptableValueRange<float>(0f, 1f)));
            AirMistLimit = ConfigLayout.BindListed(Config, "Air", "MistLimit", 0.8f,
                new ConfigDescription("How much of the far land the morning mist may hide: higher thickens it towards "
                    + "a flat grey wall; 0: no limit.",
                    new AcceptableValueRange<float>(0f, 10f)));
            AirSeaMist = ConfigLayout.BindListed(Config, "Air", "SeaMist", false,
                "A mist over the sea: out on the water the shores a kilometre or two off fade into it, so the "
                + "sea keeps its size instead of showing every shore for kilometres. Gives way to the haze of "
                + "rain and snow.");
            AirSeaMistOnlyAtSea = ConfigLayout.BindListed(Config, "Air", "SeaMistOnlyAtSea", true,
                "The sea mist only while you are out at sea (the Ocean biome; not over lakes); off: everywhere, "
                + "on land too.");
            AirSeaMistVisibility = ConfigLayout.BindListed(Config, "Air", "SeaMistVisibility", 1500f,
                new ConfigDescription("How far you see through the sea mist at the water, in metres: less is thicker.",
                    new AcceptableValueRange<float>(500f, 20000f)));
            AirSeaMistHeight = ConfigLayout.BindListed(Config, "Air", "SeaMistHeight", 150f,
                new ConfigDescription("How high above the sea the mist reaches, in metres: low keeps the hills above "
                    + "it, high hides them too.",
                    new AcceptableValueRange<float>(5f, 200f)));
            AirInReflections = ConfigLayout.BindListed(Config, "Air", "HazeInReflections", true,
                "The water mirrors the far shores through the same haze you see them through. Off: the reflections "
                + "stay clear, as without the air (sharper, though a mirrored shore then stands out of the haze over "
                + "it).");

            // The settings format, once: a file without it gets the air's new defaults where
            // it still holds a former one.
            bool formatSaved = HasSaved(Config, "General", "SettingsVersion");
            // Bound directly with Config.Bind and hidden from the settings manager by Browsable =
            // false.
            var formatVersion = Config.Bind("General", "SettingsVersion", 1,
                new ConfigDescription("Format of this file, for updates of the mod; do not change.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            // A file without the key: AirDefaults.OnOldFile receives each air value, the current
            // default and the list of former defaults, and the result is written back. The key is
            // then saved as 1, so this runs once per file.
            if (!formatSaved)
            {
                float wasDistance = AirNearHazeDistance.Value;
                float wasFarHaze = AirFarHaze.Value;
                AirNearHazeDistance.Value = AirDefaults.OnOldFile(wasDistance, 180f, AirDefaults.FormerNearHazeDistances);
                AirFarHaze.Value = AirDefaults.OnOldFile(wasFarHaze, 0.6f, AirDefaults.FormerFarLandsHazes);
                formatVersion.Value = 1;
                // Logged only when a value was actually moved.
                if (AirNearHazeDistance.Value != wasDistance || AirFarHaze.Value != wasFarHaze)
                    Log.LogInfo("The air's new defaults: NearHazeDistance " + wasDistance + " -> "
                        + AirNearHazeDistance.Value + ", FarLandsHaze " + wasFarHaze + " -> "
                        + AirFarHaze.Value + ".");
            }

            // Settings added since an earlier format, for files that predate them: they take
            // the named preset's value; a saved setting is not written over.
            if (!hadModels || !hadNear || !hadBuildings)
            {
                // A Custom file keeps the bound defaults for any missing keys.
                if (QualityLevel.Value != Quality.Custom)
                {
                    var file = CurrentQuality();
                    var adjusted = QualityPresets.ForOldFile(QualityLevel.Value, preset =>
                    {
                        var r = file;
                        if (!hadModels) r = r.WithModels(preset.TreeModelDistance);
                        if (!hadNear) r = r.WithNear(preset.NearDetail);
                        if (!hadBuildings) r = r.WithBuildings(preset.BuildingDistance);
                        return r;
                    });
                    if (!hadModels) TreeModelDistance.Value = adjusted.TreeModelDistance;
                    if (!hadNear) NearDetail.Value = adjusted.NearDetail;
                    if (!hadBuildings) BuildingDistance.Value = adjusted.BuildingDistance;
                }
            }

            // The presets: a named one writes its settings, and a setting changed by hand
            // moves the preset to the one it matches, or Custom.
            AirHaze.Value = HazePresets.OnLoad(AirHaze.Value, hadHaze, CurrentHaze(), out bool hazeApply);
            if (hazeApply)
            {
                ApplyHaze(HazePresets.Get(AirHaze.Value));
                Log.LogInfo("Haze " + AirHaze.Value + ": its settings applied (near haze "
                    + AirNearHaze.Value + " over " + AirNearHazeDistance.Value + " m, far lands haze "
                    + AirFarHaze.Value + ").");
            }
            // Subscribed after the load step above, so that step's own write to AirHaze does not
            // apply the preset a second time.
            AirHaze.SettingChanged += (s, e) =>
            {
                if (!s_applying && AirHaze.Value != Haze.Custom)
                    ApplyHaze(HazePresets.Get(AirHaze.Value));
            };
            // Quality is settled after Haze, in the same way.
            QualityLevel.Value = QualityPresets.OnLoad(QualityLevel.Value, CurrentQuality(), out bool applyQuality);
            if (applyQuality)
            {
                ApplyQuality(QualityPresets.Get(QualityLevel.Value));
                Log.LogInfo("Quality " + QualityLevel.Value + ": its settings applied (land "
                    + TerrainDistance.Value + " m, trees " + ForestDistance.Value + " m, tree models "
                    + TreeModelDistance.Value + " m, near land " + NearDetail.Value + " m, buildings "
                    + BuildingDistance.Value + " m).");
            }
            // Picking a named preset by hand writes its eight values. Choosing Custom writes
            // nothing.
            QualityLevel.SettingChanged += (s, e) =>
            {
                if (!s_applying && QualityLevel.Value != Quality.Custom)
                    ApplyQuality(QualityPresets.Get(QualityLevel.Value));
            };
            // Same eight entries, in the same order, as QualitySettings and CurrentQuality.
            var presetSettings = new ConfigEntryBase[]
            {
                TerrainDistance, ForestDistance, TerrainDetail, ImpostorResolution, SmoothImpostors,
                TreeModelDistance, NearDetail, BuildingDistance,
            };
            var hazeSettings = new ConfigEntryBase[] { AirNearHaze, AirNearHazeDistance, AirFarHaze };
            // Fires for every entry of the file. Example: setting TerrainDistance to 5000 under
            // Medium runs SyncQuality, which sets QualityLevel to whatever QualityPresets.Match
            // returns for the new values.
            Config.SettingChanged += (_, e) =>
            {
                if (s_applying) return;
                if (Array.IndexOf(presetSettings, e.ChangedSetting) >= 0)
                    SyncQuality();
                if (Array.IndexOf(hazeSettings, e.ChangedSetting) >= 0)
                    SyncHaze();
            };
        }

        /// <summary>
        /// Reads the config file's OrphanedEntries by reflection: keys read from the file that no
        /// entry has bound yet. If the property is missing, this returns false.
        /// </summary>
        private static bool HasSaved(ConfigFile cfg, string section, string key)
        {
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(cfg)
                as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            return orphans != null && orphans.ContainsKey(new ConfigDefinition(section, key));
        }

        // The settings a quality preset sets, as they stand now.
        private static QualityValues CurrentQuality()
        {
            return new QualityValues(TerrainDistance.Value, ForestDistance.Value, TerrainDetail.Value,
                ImpostorResolution.Value, SmoothImpostors.Value, TreeModelDistance.Value, NearDetail.Value,
                BuildingDistance.Value);
        }

        // The air settings a haze preset sets, as they stand now.
        private static HazeValues CurrentHaze()
        {
            return new HazeValues(AirNearHaze.Value, AirNearHazeDistance.Value, AirFarHaze.Value);
        }

        /// <summary>
        /// Pairs each haze entry with its value in h, for ApplyHaze and for the Defaults shown in
        /// the settings window.
        /// </summary>
        private static (ConfigEntryBase setting, object value)[] HazeSettings(HazeValues h)
        {
            return new (ConfigEntryBase setting, object value)[]
            {
                (AirNearHaze, h.NearHaze), (AirNearHazeDistance, h.NearHazeDistance), (AirFarHaze, h.FarLandsHaze),
            };
        }

        /// <summary>
        /// Writes through BoxedValue with s_applying set, so neither SettingChanged handler reacts.
        /// The finally clears the flag even when a write throws.
        /// </summary>
        private static void ApplyHaze(HazeValues h)
        {
            s_applying = true;
            try
            {
                foreach (var (setting, value) in HazeSettings(h))
                    setting.BoxedValue = value;
            }
            finally
            {
                s_applying = false;
            }
        }

        /// <summary>
        /// Writing AirHaze fires its own handler; s_applying keeps that handler from writing the
        /// matched preset's values back over the settings.
        /// </summary>
        private static void SyncHaze()
        {
            s_applying = true;
            try { AirHaze.Value = HazePresets.Match(CurrentHaze()); }
            finally { s_applying = false; }
        }

        /// <summary>
        /// The eight settings a quality preset covers, paired with q's values for ApplyQuality and
        /// for Defaults.
        /// </summary>
        private static (ConfigEntryBase setting, object value)[] QualitySettings(QualityValues q)
        {
            return new (ConfigEntryBase setting, object value)[]
            {
                (TerrainDistance, q.TerrainDistance), (ForestDistance, q.ForestDistance),
                (TerrainDetail, q.TerrainDetail), (ImpostorResolution, q.ImpostorResolution),
                (SmoothImpostors, q.SmoothImpostors), (TreeModelDistance, q.TreeModelDistance),
                (NearDetail, q.NearDetail), (BuildingDistance, q.BuildingDistance),
            };
        }

        /// <summary>
        /// Writes all eight with s_applying set, so SyncQuality does not run on the partly written
        /// values, and clears the flag in the finally.
        /// </summary>
        private static void ApplyQuality(QualityValues q)
        {
            s_applying = true;
            try
            {
                foreach (var (setting, value) in QualitySettings(q))
                    setting.BoxedValue = value;
            }
            finally
            {
                s_applying = false;
            }
        }

        /// <summary>
        /// Sets QualityLevel to the preset the current values match, or to whatever
        /// QualityPresets.Match returns otherwise, with the guard keeping the preset's handler from
        /// applying it back.
        /// </summary>
        private static void SyncQuality()
        {
            s_applying = true;
            try { QualityLevel.Value = QualityPresets.Match(CurrentQuality()); }
            finally { s_applying = false; }
        }
    }
}

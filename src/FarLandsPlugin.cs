/*
 * Runs the mod's whole life in the game. It binds the settings, then each frame follows the
 * current world and starts, ticks and tears down the far terrain, forest, buildings and air, in
 * that order, each part with its own failure flag. A new or regenerated world stops everything and
 * clears the flags. Each part is built lazily once the game's prefabs exist, and all of them share
 * one EditMap of the player's edits. The Quality and Haze presets are kept in step with their
 * eight and three settings through SettingChanged handlers guarded by s_applying, and older
 * settings files are brought up to date while binding.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using BrateRix.Shared;

namespace FarLands
{
    /// <summary>
    /// BepInEx loads the plugin under these three constants; as a MonoBehaviour it gets Awake,
    /// Start, Update, LateUpdate and OnDestroy from Unity, and those drive everything below.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class FarLandsPlugin : BaseUnityPlugin
    {
        public const string Guid = "ru.renvitia.farlands";
        public const string Name = "FarLands";
        public const string Version = "1.6.6";

        /// <summary>
        /// Null until BindSettings runs, which a headless server skips; Start and OnDestroy test it
        /// to tell that case apart.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        // On: a message in the corner when the far world has loaded (the game's own messages).
        internal static BepInEx.Configuration.ConfigEntry<bool> LoadedMessage;
        /// <summary>
        /// One of the eight settings a Quality preset writes and matches, with ForestDistance,
        /// TerrainDetail, ImpostorResolution, SmoothImpostors, TreeModelDistance, NearDetail and
        /// BuildingDistance.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> TerrainDistance;
        internal static BepInEx.Configuration.ConfigEntry<float> ForestDistance;
        /// <summary>
        /// Any value but Custom pushes its preset onto the eight settings when chosen; a hand edit
        /// of one of them sets this to whatever QualityPresets.Match finds.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<Quality> QualityLevel;
        internal static BepInEx.Configuration.ConfigEntry<float> TerrainDetail;
        /// <summary>
        /// TickForest compares this with _bakedFor every tick, so changing it rebakes the tree
        /// pictures on the next frame.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> ImpostorResolution;
        internal static BepInEx.Configuration.ConfigEntry<bool> SmoothImpostors;
        /// <summary>
        /// Also goes into the picture size of each kind of tree, through ImpostorFrame.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> TreeModelDistance;

        internal static BepInEx.Configuration.ConfigEntry<bool> TerrainShadows;
        // The game's grass out to this many metres, drawn on the GPU; 0 leaves the grass to the game.
        internal static BepInEx.Configuration.ConfigEntry<float> GrassDistance;
        // Fewer, wider blades of the far grass past 50 m.
        internal static BepInEx.Configuration.ConfigEntry<GrassThinning> GrassThin;
        // The grass texture's smaller copies keep as much of each blade as the full one.
        internal static BepInEx.Configuration.ConfigEntry<bool> GrassCoverage;
        // The far grass shaded by itself instead of by the game's SSAO.
        internal static BepInEx.Configuration.ConfigEntry<bool> GrassOwnShade;
        // The far grass lit as the ground under it.
        internal static BepInEx.Configuration.ConfigEntry<bool> GrassGroundLight;

        internal static BepInEx.Configuration.ConfigEntry<bool> AutoDetail;
        internal static BepInEx.Configuration.ConfigEntry<int> NearDetail;
        /// <summary>
        /// BuildingsOn and BuildingDistance together make BuildingsWanted, so a distance of 0 turns
        /// the buildings off as the switch does.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> BuildingsOn;
        internal static BepInEx.Configuration.ConfigEntry<float> BuildingDistance;
        /// <summary>
        /// These distances and the light settings are copied onto the running FarBuildings every
        /// tick, so changing them needs no rebuild.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> BuildingHandoff;
        internal static BepInEx.Configuration.ConfigEntry<float> BuildingCellLevel;
        internal static BepInEx.Configuration.ConfigEntry<float> BuildingSmallPiece;
        // Lights on the far buildings' burning torches, fires and lamps, by night; off leaves them dark.
        internal static BepInEx.Configuration.ConfigEntry<bool> BuildingLights;
        // How fast those lights dim with distance; 2 is plausible for a real light, 1 keeps them bright far off.
        internal static BepInEx.Configuration.ConfigEntry<float> BuildingLightFalloff;
        // How far those lights show through fog, mist and rain; 0 lets the far fog eat them, as the far land,
        //  so a fire far off was lost at night; 10 lets them burn through as a real fire does.
        internal static BepInEx.Configuration.ConfigEntry<float> BuildingLightThroughFog;

        // The green pillars over the Ashlands fortresses, seen across the sea; 0, none.
        internal static BepInEx.Configuration.ConfigEntry<float> BuildingBeaconDistance;

        // The air near and far, instead of the fog the land was drawn onto.
        internal static BepInEx.Configuration.ConfigEntry<bool> AirOn;
        // Off, the reflections stay clear, as without the air.
        internal static BepInEx.Configuration.ConfigEntry<bool> AirInReflections;
        /// <summary>
        /// Works as QualityLevel does, but for the three settings AirNearHaze, AirNearHazeDistance
        /// and AirFarHaze.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<Haze> AirHaze;
        internal static BepInEx.Configuration.ConfigEntry<float> AirVisibility;
        internal static BepInEx.Configuration.ConfigEntry<float> AirNearHaze;
        internal static BepInEx.Configuration.ConfigEntry<float> AirNearHazeDistance;
        internal static BepInEx.Configuration.ConfigEntry<float> AirFarHaze;
        internal static BepInEx.Configuration.ConfigEntry<float> AirMistLimit;
        internal static BepInEx.Configuration.ConfigEntry<float> AirSeaMistVisibility;
        internal static BepInEx.Configuration.ConfigEntry<float> AirSeaMistHeight;
        // A mist over the sea.
        internal static BepInEx.Configuration.ConfigEntry<bool> AirSeaMist;
        internal static BepInEx.Configuration.ConfigEntry<bool> AirSeaMistOnlyAtSea;

        /// <summary>
        /// Set first thing in Awake; static so the static helpers and the other types can write to
        /// it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set from Application.quitting in Awake and never cleared here.
        /// </summary>
        internal static bool Quitting { get; private set; }

        FarTerrain _terrain;
        /// <summary>
        /// The air, forest and buildings each have a flag of their own, so one failing leaves the
        /// others drawing; only a terrain failure sets _failed, which stops them all.
        /// </summary>
        FarAir _air; bool _airFailed;
        FarForest _forest; bool _forestFailed;
        FarBuildings _buildings; bool _buildingsFailed;
        // The far trees' kinds and pictures, made from the game's trees the first time a forest is wanted.
        TreeTypes _types; TreeTypes _understorey;
        /// <summary>
        /// _bakedFor is the ImpostorResolution the current bakers were made at; any other value
        /// tears the forest down for a rebake.
        /// </summary>
        ImpostorBaker _baker; ImpostorBaker _understoreyBaker; int _bakedFor;
        /// <summary>
        /// The camera's pixel height and field of view, taken when the trees are first baked; they
        /// stay fixed until the forest is rebuilt, so within one bake only the settings passed to
        /// FrameSize change the size a kind of tree needs.
        /// </summary>
        float _frameHeight, _frameFov;
        // The unscaled time before which a missing game prefab is not looked for again.
        float _nextLook, _nextForestLook;
        // The version of the game's looks (Seasons, Seasonality) the trees and rocks were rendered with.
        int _forestLooks;

        /// <summary>
        /// Tells a regenerated world from the one already seen, even when WorldGenerator.instance
        /// is still the same object.
        /// </summary>
        readonly WorldEpoch _epoch = new WorldEpoch();

        /// <summary>
        /// The generator seen on the last tick; a different reference means a new world.
        /// </summary>
        WorldGenerator _world;
        /// <summary>
        /// Set in Awake when there is no graphics device; Update then ticks LeviathanLink alone.
        /// </summary>
        bool _serverOnly;
        EditMap _edits;           // the player's edits to the world, one copy shared by every thing drawn
        /// <summary>
        /// Unscaled time before which nothing is drawn after a regeneration; Tick sets it 1 s
        /// ahead.
        /// </summary>
        float _settledAt;
        /// <summary>
        /// Set by a terrain failure in TickTerrain or LateUpdate; it keeps every part stopped until
        /// the world changes.
        /// </summary>
        bool _failed;

        /// <summary>
        /// Made on first use and published to FarLandsLand.Edits at the same moment, so the
        /// terrain, forest and buildings of one world all get the same map; Stop drops both
        /// references, so the next world starts with a new one.
        /// </summary>
        EditMap Edits
        {
            get
            {
                EditMap e = _edits;
                if (e == null) { e = _edits = new EditMap(); FarLandsLand.Edits = e; }
                return e;
            }
        }
        /// <summary>
        /// Begun on each active tick, reset by Stop, and told once by TickLoaded when everything
        /// wanted is complete.
        /// </summary>
        readonly LoadedNotice _loaded = new LoadedNotice();

        /// <summary>
        /// Runs before Start: it wires the log and the quitting flag, and on a client with a GPU
        /// binds the settings and makes the Offers that Start later settles with Elect.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            FarLandsLand.Warn = m => Log.LogError(m);

            Application.quitting += () => Quitting = true;

            // A headless server has no GPU to show the land, so it does none of that; the message kept
            //  below (LeviathanLink) is what it is here for.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                Log.LogInfo("FarLands " + Version + ": no graphics device (dedicated server); only the clients' far leviathans are served.");
                _serverOnly = true;
                // Returning here leaves every ConfigEntry null, which Start and OnDestroy read as
                // the headless case.
                return;
            }

            // The settings must exist before SettingsHub.Offer is handed Config and Defaults.Of,
            // whose sources read QualityLevel and AirHaze.
            BindSettings();
            // Nothing of the settings above depends on the settings window, so a failed registration is
            //  swept into the log instead of abandoning the rest of Awake.
            Guarded("the settings window",
                delegate { SettingsHub.Offer(3, Guid, Name, Version, Config,
                    ConfigLayout.Sections, null, null, null, SettingsRussian.Words, Defaults.Of,
                    new[] { 0x8FA65A, 0xA3845F }, 10,
                    "roots"); });
            // An update that sits in the grass mods is taken once, by whichever adds it first (see GrassPatches).
            Guarded("the shared grass update", () => GrassPatches.Offer(Name, delegate { return GrassRadius.Wanted; }, null));
            // Each Offer is guarded on its own, so one that fails does not stop the next; this
            // delegate answers true while GrassRadius.Wanted holds and null otherwise.
            Guarded("the shared GPU grass", () => GpuGrass.Offer(Guid,
                delegate { return GrassRadius.Wanted ? (bool?)true : null; }, null));
            Guarded("the grass radius", () => GrassRadiusClaims.Offer(Guid));
        }

        /// <summary>
        /// Tick also ticks LeviathanLink first, so a client and a headless server both tick it once
        /// a frame.
        /// </summary>
        void Update()
        {
            if (_serverOnly) { LeviathanLink.Tick(); return; }
            Tick();
        }

        /// <summary>
        /// The order within one frame matters: the world change is detected first, then the gates,
        /// the world radius, the terrain before the forest and buildings, and the air and loaded
        /// notice last.
        /// </summary>
        void Tick()
        {
            LeviathanLink.Tick();
            // The generator may be kept over a save-over that generates the world again: the epoch tells them apart.
            var world = WorldGenerator.instance;
            // A generator alone is not enough: ZNet must exist too, or the gate below stops
            // everything.
            bool inWorld = world != null && ZNet.instance != null;
            if (!ReferenceEquals(world, _world))
            {
                Stop();                                       // no-op while not running; the field reset below is the cleanup
                _world = world;
                // Every failure flag and the land gate are cleared, so the new world gets a fresh
                // try at each part.
                _failed = _forestFailed = _airFailed = _buildingsFailed = _landGateOpen = false;
                ShaderBundle.Retry();                         // a bundle that failed stays failed; a new world retries it
                if (world != null) _epoch.Changed(world);     // already handles this world: no restart below
                TileGrid.WorldRadius = float.NaN;             // it is asked of the new world, once the far terrain starts
                FarRings.WorldChanged();                      // the poles' far lands belong to the next world's
            }
            else if (world != null && _epoch.Changed(world))
            {
                // Save-over into a freshly generated world without the act of destroying the world first.
                Log.LogInfo("The world was generated again: FarLands starts over on it.");
                Stop();
                // The same reset as for a new world, plus the one-second wait below.
                _failed = _forestFailed = _airFailed = _buildingsFailed = _landGateOpen = false;
                TileGrid.WorldRadius = float.NaN;
                FarRings.WorldChanged();
                _settledAt = Time.unscaledTime + 1f;          // zones are still being placed
            }

            // Stop does little when repeated every frame while off, since each part's stop returns
            // at once on null.
            if (!Enabled.Value || !inWorld || _failed) { Stop(); return; }
            // For example, a world regenerated at unscaled time 100 s draws nothing until 101 s.
            if (Time.unscaledTime < _settledAt) { Stop(); return; }
            _loaded.Begin();

            // The world's edge, measured straight off the generator once per world (mods may change the world's size).
            if (float.IsNaN(TileGrid.WorldRadius))
            {
                // While the edge cannot be measured the tick returns before anything is drawn, and
                // it tries again next frame.
                float near = WorldEdge.Radius();
                if (float.IsNaN(near)) return;                // not measurable yet
                TileGrid.WorldRadius = near;
                // Only a radius other than 10500 m is logged.
                if (near != 10500f) Log.LogInfo(string.Format("The world ends at {0:F0} m.", near));
            }

            // A failure here is logged once per session, since _ringsWarned is never cleared, and
            // the tick goes on.
            try { FarRings.Tick(TileGrid.WorldRadius); }      // the poles' far lands surround the world, out to the horizon
            catch (Exception e)
            {
                if (!_ringsWarned) Log.LogWarning(string.Format("The poles' rings could not be followed: {0}", e));
                _ringsWarned = true;
            }

            // Without a main camera the tick ends before any part is ticked, and nothing is
            // stopped.
            var cam = Utils.GetMainCamera();
            if (cam == null) return;

            // The terrain comes first: TickForest and TickBuildings check _failed, which
            // TickTerrain may have just set. On the first frame LandMayStart runs before
            // TickBuildings has made the buildings.
            TickTerrain(world, cam);
            // Mods that change the trees', rocks' and pieces' looks by season are watched, so that the far
            //  forest and the far buildings can follow them.
            try { GameLooks.Watch(); }
            catch (Exception e) { if (!_looksWarned) Log.LogWarning(string.Format("The seasons' looks could not be followed: {0}", e)); _looksWarned = true; }
            TickForest(world, cam);
            TickBuildings(world, cam);
            TickAir(cam);
            TickLoaded();
        }

        // Says the installation is done, once, with what has been drawn.
        void TickLoaded()
        {
            // A part that is off, set to 0 or failed is not waited for. For example, with trees on
            // and buildings off, a complete terrain and forest give "land, trees".
            if (!_loaded.Waiting) return;
            bool forest = !_forestFailed && ForestDistance.Value > 0f;
            bool placed = !_buildingsFailed && BuildingsWanted;
            if (_terrain != null && _terrain.Complete
                && (!forest || (_forest != null && _forest.Complete))
                && (!placed || (_buildings != null && _buildings.Settled)))
                _loaded.Loaded(forest
                    ? (placed ? "land, trees, buildings" : "land, trees")
                    : (placed ? "land, buildings" : "land"));
        }

        /// <summary>
        /// FarAir is made on the first tick that reaches here. A throw turns only the air off and
        /// disposes it, and it stays off until a new world clears _airFailed.
        /// </summary>
        void TickAir(Camera camera)
        {
            if (_airFailed) return;
            try { (_air ?? (_air = new FarAir())).Tick(camera); }
            catch (Exception e) { Log.LogError("The air is off until the next world: " + e); _airFailed = true; StopAir(); }
        }

        /// <summary>
        /// A failing Dispose is only logged; the reference is dropped anyway, so a fresh FarAir can
        /// be made later.
        /// </summary>
        void StopAir()
        {
            if (_air == null) return;
            try { _air.Dispose(); }
            catch (Exception e) { Log.LogWarning("The air could not tidy up: " + e); }
            _air = null;
        }

        // LateUpdate, not Update: FarTerrain learns in its own Update what happened to the near land just before
        //  (a dig, a plant, a build), and must act on it before the camera draws.
        void LateUpdate()
        {
            if (_terrain == null) return;
            // A throw here counts as a terrain failure: _failed stops every part until the next
            // world.
            try { _terrain.SyncLand(); }
            catch (Exception e) { Log.LogError("FarLands is off until the next world: " + e); _failed = true; Stop(); }
        }

        /// <summary>
        /// The terrain is made only when three gates pass: LandMayStart, the 2 s retry timer, and
        /// the game's own far terrain found by VanillaLod.Find.
        /// </summary>
        void TickTerrain(WorldGenerator world, Camera camera)
        {
            try
            {
                if (_terrain == null)
                {
                    if (!LandMayStart() || Time.unscaledTime < _nextLook) return;   // a missing game prefab is looked for once a couple of seconds, not every frame
                    // The timer moves ahead before the search, so a search that finds nothing
                    // waits before the next one; a miss at 10 s is retried at 12 s.
                    _nextLook = Time.unscaledTime + 2f;
                    var vanilla = VanillaLod.Find();
                    if (vanilla == null) return;          // the game's own terrain may appear a little later
                    // At the latest, the shared EditMap is made here.
                    _terrain = new FarTerrain(vanilla, world, Edits);
                }
                _terrain.Tick(camera);
            }
            catch (Exception e) { Log.LogError("FarLands is off until the next world: " + e); _failed = true; Stop(); }
        }

        // The far pictures' size for a type of tree, from the screen and the cutover's distance (see ImpostorMath.FrameSize).
        int ImpostorFrame(TreeTypes types, int type, float quad)
        {
            // The kind's quad is scaled by the largest scale that kind is drawn at, so its biggest
            // instance sets the picture size; the screen height and field of view are the ones
            // captured at bake time.
            return ImpostorMath.FrameSize(ImpostorResolution.Value, quad * types.MaxScale(type),
                TreeModelDistance.Value, _frameHeight, _frameFov);
        }

        bool WantsLargerFrame()
        {
            // Asks of every kind of tree whether the frame it needs now, from twice its atlas
            // radius, is larger than the one it was baked at; kinds without an atlas are skipped.
            // A smaller need never counts, so the pictures only grow.
            for (int type = 0; type < _types.Count; type++)
            {
                var atlas = _baker.Get(type);
                if (atlas != null && ImpostorFrame(_types, type, 2f * atlas.Radius) > _baker.FrameOf(type)) return true;
            }
            return false;
        }

        void TickForest(WorldGenerator world, Camera camera)
        {
            // While the forest is off, failed or stopped with everything else, whatever is left of
            // it is torn down on each tick.
            if (_failed || _forestFailed || ForestDistance.Value <= 0f) { StopForest(); return; }
            // The picture size follows the screen and the cutover's width, and the atlases are only redone
            //  when the size a type of tree needs has grown past the one it was baked at (nothing is ever shrunk).
            if (_baker != null && (_bakedFor != ImpostorResolution.Value || WantsLargerFrame())) StopForest();
            // New looks for the trees and the rocks: the far forest is rebuilt.
            if (_types != null && _forestLooks != GameLooks.Version)
            {
                Log.LogInfo("The trees and rocks look otherwise now (Seasons, Seasonality): the far forest is made anew.");
                StopForest();
            }

            try
            {
                if (_forest == null)
                {
                    // Like the terrain, a missing ZoneSystem or a pending 2 s timer skips the
                    // whole creation for this tick.
                    if (Time.unscaledTime < _nextForestLook || ZoneSystem.instance == null) return;
                    _nextForestLook = Time.unscaledTime + 2f;
                    if (_types == null)
                    {
                        _forestLooks = GameLooks.Version;        // before the trees are copied, so that a change after them is seen
                        var types = TreeTypes.FromGame();
                        if (types.Count == 0) return;        // the game's prefabs are still loading
                        _frameHeight = camera.pixelHeight;
                        _frameFov = camera.fieldOfView;
                        _bakedFor = ImpostorResolution.Value;
                        // The baker's frame function uses the local types list, not _types, which
                        // is still null at this point.
                        _baker = new ImpostorBaker(types, _bakedFor,
                            delegate(int type, float quad) { return ImpostorFrame(types, type, quad); });
                        // _types is set only after the baker exists; a throw above goes to the
                        // catch, whose StopForest leaves the types null for the next world's
                        // attempt.
                        _types = types;
                        _understorey = TreeTypes.Understorey();
                        // The understorey's pictures are half the main resolution but never under
                        // 32: 128 gives 64 and 64 gives 32. They get no frame function.
                        if (_understorey.Count > 0) _understoreyBaker = new ImpostorBaker(_understorey, Math.Max(32, _bakedFor / 2), null);
                    }
                    _forest = new FarForest(world, _types, _baker, _understorey, _understoreyBaker, Edits);
                }
                _forest.Tick(camera);
            }
            catch (Exception e) { Log.LogError("The far forest is off until the next world: " + e); _forestFailed = true; StopForest(); }
        }

        void TickBuildings(WorldGenerator world, Camera camera)
        {
            // The same gate as the forest's: failed, off or set to 0 tears the buildings down on
            // each tick.
            if (_failed || _buildingsFailed || !BuildingsWanted) { StopBuildings(); return; }
            try
            {
                // New looks (Seasons): the far pieces are made anew with them; a LooksVersion below 0 is not followed.
                if (_buildings != null && _buildings.LooksVersion >= 0 && _buildings.LooksVersion != GameLooks.Version)
                {
                    Log.LogInfo("The pieces look otherwise now (Seasons, Seasonality): the far buildings are made anew.");
                    StopBuildings();
                }
                if (_buildings == null)
                {
                    if (ZoneSystem.instance == null) return;     // the game's prefabs are still loading
                    // The buildings get the same EditMap as the land and the forest.
                    _buildings = new FarBuildings(world, Edits);
                    _buildingsMadeAt = Time.unscaledTime;        // the land waits a moment for it (LandMayStart)
                    TurnOffVcpBatching();                        // VCP's batching would draw the pieces a second time
                }
                // The distances follow the settings, without redoing the pieces.
                _buildings.Distance = BuildingDistance.Value;
                _buildings.HandoffDistance = BuildingHandoff.Value;
                _buildings.CellLevelDistance = BuildingCellLevel.Value;
                _buildings.SmallPieceSize = BuildingSmallPiece.Value;
                _buildings.Lights = BuildingLights.Value;
                _buildings.LightFalloff = BuildingLightFalloff.Value;
                _buildings.LightThroughFog = BuildingLightThroughFog.Value;
                _buildings.BeaconDistance = BuildingBeaconDistance.Value;
                // Tick runs after the settings are copied, so a change shows in the same frame.
                _buildings.Tick(camera);
            }
            catch (Exception e) { Log.LogError("Far buildings are off until the next world: " + e); _buildingsFailed = true; StopBuildings(); }
        }

        // The land waits for the far buildings while they are being primed (at most 3 s after they were
        //  made); once open, the gate stays open until the next world.
        bool _landGateOpen;
        /// <summary>
        /// NaN until the first FarBuildings of a world is made.
        /// </summary>
        float _buildingsMadeAt = float.NaN;
        /// <summary>
        /// With buildings wanted, the first time the terrain asks there is no FarBuildings yet but
        /// a ZoneSystem exists, so the land waits while TickBuildings makes it. After that the land
        /// waits while the buildings are not Primed and are under 3 s old: made at 20 s and still
        /// unprimed, the land starts at 23 s. With buildings off or failed, the gate opens at once.
        /// </summary>
        bool LandMayStart()
        {
            if (_landGateOpen) return true;
            if (_failed || _buildingsFailed || !BuildingsWanted
                ? false
                : _buildings == null ? ZoneSystem.instance != null : (!_buildings.Primed && Time.unscaledTime - _buildingsMadeAt < 3f))
                return false;
            // Only a world change closes the gate again, so turning the buildings on later does
            // not make the land wait.
            _landGateOpen = true;
            return true;
        }

        // The far buildings draw the player's pieces themselves; VCP's piece batching would draw them a
        //  second time, so it is turned off for the session, asked once.
        static bool _vcpBatchingAsked;
        static void TurnOffVcpBatching()
        {
            if (_vcpBatchingAsked) return;
            _vcpBatchingAsked = true;
            // The static flag is set before any check, so whatever the answer, the batching is
            // asked about only once per session, across worlds; only a FixState of 1 goes on to
            // Disable.
            if (!VcpApi.Available || VcpApi.FixState("PieceRenderBatchPatch") != 1) return;
            if (VcpApi.Disable("PieceRenderBatchPatch", "FarLands draws the buildings"))
                Log.LogInfo("[buildings] VCP's PieceRenderBatchPatch turned off for the session: the far buildings hide and draw the pieces.");
            else
                Log.LogWarning("[buildings] VCP's PieceRenderBatchPatch stays on: VCP would not turn it off.");
        }

        /// <summary>
        /// TickLoaded, TickBuildings and LandMayStart all read this one rule.
        /// </summary>
        static bool BuildingsWanted { get { return BuildingsOn.Value && BuildingDistance.Value > 0f; } }
        /// <summary>
        /// Each of these warnings is written once per session; neither flag is cleared on a new
        /// world.
        /// </summary>
        bool _looksWarned, _ringsWarned;

        /// <summary>
        /// Dispose hands the pieces back to the game; a throw is logged, the reference is dropped
        /// anyway, and then the looks may be released.
        /// </summary>
        void StopBuildings()
        {
            if (_buildings == null) return;
            try { _buildings.Dispose(); }
            catch (Exception e) { Log.LogError("The far buildings could not give everything back to the game: " + e); }
            _buildings = null;
            LetLooksGo();
        }

        // The game's looks are let go once neither the far forest nor the far buildings use them.
        void LetLooksGo()
        {
            // _types stands for the forest's hold on the looks; it is null once StopForest has
            // run.
            if (_types == null && _buildings == null) GameLooks.Clear();
        }

        /// <summary>
        /// The notice is reset, then the air, buildings and forest are stopped, the shared edits
        /// are dropped, and the terrain is disposed last. Each step returns quietly when its part
        /// is null.
        /// </summary>
        void Stop()
        {
            _loaded.Reset();
            StopAir();
            StopBuildings();
            StopForest();
            // Both the published and the private reference are cleared, so the Edits property
            // makes a new map for the next parts.
            FarLandsLand.Edits = null;
            _edits = null;
            if (_terrain == null) return;
            try { _terrain.Dispose(); }
            catch (Exception e) { Log.LogError("FarLands could not give everything back to the game: " + e); }
            _terrain = null;
        }

        /// <summary>
        /// The forest, the two bakers and the tree types are let go separately, and each failure is
        /// only warned. With _types gone, the next TickForest copies the game's trees again and
        /// records GameLooks.Version anew.
        /// </summary>
        void StopForest()
        {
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
                _types = null;
            }
            if (_understoreyBaker != null)
            {
                try { _understoreyBaker.Dispose(); }
                catch (Exception e) { Log.LogWarning("The understorey's impostors could not tidy up: " + e); }
                _understoreyBaker = null;
            }
            _understorey = null;
            LetLooksGo();
        }

        /// <summary>
        /// Unity calls this after Awake, so each Elect here follows the Offer made there.
        /// </summary>
        void Start()
        {
            // Enabled is null only on the headless path, where nothing was offered.
            if (Enabled == null) return;
            try { PortManifest.Check(); }
            catch (Exception e) { Log.LogDebug("The port manifest could not be checked: " + e); }
            Guarded("the shared grass update", GrassPatches.Elect);
            Guarded("the shared GPU grass", GpuGrass.Elect);
            Guarded("the settings window", SettingsHub.Elect);
        }

        // A mod never takes another mod down with an exception: a step that fails is swept into the log
        //  and the rest goes on; what it would have done stays off.
        static void Guarded(string what, Action step)
        {
            // The text given by the caller starts the warning, as in "the settings window is off,
            // the game's own stays:" followed by the exception.
            try { step(); }
            catch (Exception e) { Log.LogWarning(string.Format("{0} is off, the game's own stays: {1}", what, e)); }
        }

        void OnDestroy()
        {
            // The server path bound no settings and built nothing, so there is nothing to stop or
            // unload.
            if (Enabled == null) return;                 // a headless server: it never ran
            Stop();
            StopForest();
            // The shader bundle is unloaded last, once every part has been stopped.
            ShaderBundle.Unload();
        }

        /// <summary>
        /// All settings are bound first. Older files are then updated in three steps (air defaults,
        /// missing preset keys, haze), and finally the presets are applied and their change
        /// handlers hooked. Each HasSaved check sits just before the Bind of its key, because a key
        /// read from the file stays among BepInEx's orphaned entries only until it is bound.
        /// </summary>
        void BindSettings()
        {
            Enabled = ConfigLayout.BindListed(Config, "General", "Enabled", true,
                "Draws the land out to the horizon instead of the game's own distant terrain. Off brings the game's back (the cache stays on disk).");
            QualityLevel = ConfigLayout.BindListed(Config, "General", "Quality", Quality.Medium,
                "Low, Medium or High sets the distances and the Detail settings together (High: land 6 km, trees 3.5 km). " +
                "Changing one of them by hand makes it Custom.");
            TerrainDistance = ConfigLayout.BindListed(Config, "General", "TerrainDistance", 4000f,
                new ConfigDescription("How far the land is drawn, in metres from you.", new AcceptableValueRange<float>(1500f, 10000f)));
            ForestDistance = ConfigLayout.BindListed(Config, "General", "ForestDistance", 2500f,
                new ConfigDescription("How far the trees are drawn, in metres from you; 0: no far trees. Never farther than the land.", new AcceptableValueRange<float>(0f, 6000f)));
            LoadedMessage = ConfigLayout.BindListed(Config, "General", "LoadedMessage", false,
                "On: a message in the top-left corner when FarLands has finished loading the far land, trees and buildings, after you enter a world or turn it on (the game's own messages: mods that restyle them restyle it too). The log says it either way.");
            TerrainDetail = ConfigLayout.BindListed(Config, "Detail", "TerrainDetail", 1.4f,
                new ConfigDescription("How far out hills keep their fine shape: higher is sharper far off and costs more on the GPU.", new AcceptableValueRange<float>(1f, 2.5f)));
            // hadNear, hadModels, hadBuildings and hadHaze record whether the file already held
            // these keys; an older file lacks keys added since.
            bool hadNear = HasSaved(Config, "Detail", "NearDetail");
            NearDetail = ConfigLayout.BindListed(Config, "Detail", "NearDetail", 4,
                new ConfigDescription("How fine the land just past the loaded world is, in metres between its points: 2 is closest to the game's own land, 8 is the cheapest.", new AcceptableValueList<int>(8, 4, 2)));
            AutoDetail = ConfigLayout.BindListed(Config, "Detail", "AutoDetail", true,
                "While the graphics card has time to spare, hills keep their fine shape farther out and the near land is a step finer; taken back when the card gets busy.");
            bool hadModels = HasSaved(Config, "Detail", "TreeModelDistance");
            TreeModelDistance = ConfigLayout.BindListed(Config, "Detail", "TreeModelDistance", 1200f,
                new ConfigDescription("Out to this distance the far trees are the game's own 3D models, past it pictures of them. Farther looks better and costs more on the GPU; 0: pictures only.", new AcceptableValueRange<float>(0f, 3500f)));
            ImpostorResolution = ConfigLayout.BindListed(Config, "Detail", "ImpostorResolution", 128,
                new ConfigDescription("Resolution of the far tree pictures, at most: 64 takes a quarter of the video memory (about 76 MB instead of 303) and looks softer up close. At 128 each kind of tree is baked at 64 anyway where its pictures are no taller than that on the screen (at TreeModelDistance, at the screen's height when the world loaded), which looks the same: at 1440p most kinds.", new AcceptableValueList<int>(64, 128)));
            SmoothImpostors = ConfigLayout.BindListed(Config, "Detail", "SmoothImpostors", true,
                "The far tree pictures turn smoothly as you move; off is a little cheaper on the GPU.");
            TerrainShadows = ConfigLayout.BindListed(Config, "Detail", "TerrainShadows", true,
                "Mountains and hills cast shadows across the far land, past where the game's own shadows end. Needs the game's shadows on.");
            GrassDistance = ConfigLayout.BindListed(Config, "Detail", "GrassDistance", 100f,
                new ConfigDescription("How far the game's own grass reaches, in metres; 0 leaves it to the game. Needs compute shaders; it is drawn on the GPU, without which the game's radius stays.",
                    new AcceptableValueRange<float>(0f, 300f)));
            GrassThin = ConfigLayout.BindListed(Config, "Detail", "GrassThinning", GrassThinning.Off,
                "Past 50 m fewer blades of the far grass, those left wider so the ground stays as covered: Light draws about a third fewer, Strong about half (some 0.15 and 0.25 ms less GPU time a frame in a meadow at 2560x1440 on an RTX 4070 Super). Seen from a height, the thinned grass loses some of its texture. Off draws all of it.");
            GrassCoverage = ConfigLayout.BindListed(Config, "Detail", "FarGrassCoverage", false,
                "The grass texture's smaller copies, which the far grass is drawn with, keep as much of each blade as the full one, as Horizon Zero Dawn does: without it the far blades thin out into specks that come and go. Built once per kind of grass when first drawn; nothing a frame. Off draws the far grass as the game does.");
            GrassOwnShade = ConfigLayout.BindListed(Config, "Detail", "FarGrassOwnShade", true,
                "Far grass ripples much less: from 20 to 40 m on the grass is shaded by itself, darker towards the foot of each blade, instead of by the game's SSAO, which takes its shade from whichever blade a pixel happens to hit and so turns far grass into grain that flickers; the shade cast on the grass (under trees, by rocks and walls) stays, smoothed. About 0.5 ms of GPU time a frame at 2560x1440 on an RTX 4070 Super. Needs the grass drawn on the GPU (GrassDistance above 0, or SteadyFrame's Draw on the GPU) and the game's SSAO on. Off: the game's SSAO on all of it.");
            GrassGroundLight = ConfigLayout.BindListed(Config, "Detail", "FarGrassGroundLight", true,
                "Past 25 m the grass is lit as the ground under it, slopes and all, so that blades thinner than a pixel do not flicker bright and dark against each other (about 30% less flicker at 55 m). Needs the grass drawn on the GPU (GrassDistance above 0, or SteadyFrame's Draw on the GPU). Off: each far blade lit by its own normal, as the game does.");
            bool hadBuildings = HasSaved(Config, "Buildings", "Distance");
            BuildingsOn = ConfigLayout.BindListed(Config, "Buildings", "Enabled", true,
                "Draws the player's buildings and other pieces past the game's loaded world, as merged meshes (small furniture and decor, such as chests, torches and signs, left out): up to about 180 MB of video memory, a little GPU time and a cache file on disk. Off leaves only the game's own pieces.");
            BuildingDistance = ConfigLayout.BindListed(Config, "Buildings", "Distance", 2500f,
                new ConfigDescription("How far the far buildings are drawn, in metres from you; 0: none. Never farther than the land. Farther shows more bases and costs more video memory and GPU time.", new AcceptableValueRange<float>(0f, 6000f)));
            BuildingHandoff = ConfigLayout.BindListed(Config, "Buildings", "HandoffDistance", 250f,
                new ConfigDescription("Past this distance a zone's buildings are drawn by FarLands instead of the game. Nearer takes load off the game but makes the switch easier to see; farther leaves more of the work to the game. A zone is switched nearer (never under 64 m) where the game's own detail levels would start dropping its pieces, so that a base does not thin out first.", new AcceptableValueRange<float>(150f, 600f)));
            BuildingCellLevel = ConfigLayout.BindListed(Config, "Buildings", "CellLevelDistance", 1000f,
                new ConfigDescription("Past this distance the buildings of a whole 512 m cell are drawn as one mesh: fewer draw calls and less memory, coarser detail. Farther keeps the detail longer and costs more.", new AcceptableValueRange<float>(500f, 6000f)));
            BuildingSmallPiece = ConfigLayout.BindListed(Config, "Buildings", "SmallPieceSize", 1f,
                new ConfigDescription("Past CellLevelDistance, where a whole cell's buildings are one mesh, pieces of any kind whose longest side is below this many metres are left out of it (small furniture and decor, such as chests and torches, are left out of the far view at any distance already). Lower shows more and costs more vertices; 0 keeps every piece.", new AcceptableValueRange<float>(0f, 4f)));
            BuildingLights = ConfigLayout.BindListed(Config, "Buildings", "Lights", true,
                "At night the fires, torches and lamps of the far buildings glow, as far as the buildings are drawn: a fire only while it has fuel. Ovens, forges, smelters and other workshops stay dark.");
            BuildingLightFalloff = ConfigLayout.BindListed(Config, "Buildings", "LightFalloff", 1.5f,
                new ConfigDescription("How fast the far fires and lamps dim with distance. 1 keeps them bright far off; 2 dims them as a real light does, a torch fading long before a bonfire.", new AcceptableValueRange<float>(1f, 2f)));
            BuildingLightThroughFog = ConfigLayout.BindListed(Config, "Buildings", "LightThroughFog", 10f,
                new ConfigDescription("How well the far fires and lamps shine through fog, mist and rain. 0 fogs them as the land, so they are lost with it; 10 lets them show through fog thick enough to hide the land, as a real fire does at night. Lower if far lights look too bright in fog: thick fog dims them from about 7 down, rain only below about 3.", new AcceptableValueRange<float>(0f, 10f)));
            BuildingBeaconDistance = ConfigLayout.BindListed(Config, "Buildings", "BeaconDistance", 650f,
                new ConfigDescription("How far the green pillars over the Ashlands' fortresses are seen, in metres from you, fading out over the last third of the way. Never farther than Distance; needs Lights. 0 leaves only the game's own, close by.", new AcceptableValueRange<float>(0f, 6000f)));
            AirOn = ConfigLayout.BindListed(Config, "Air", "Enabled", true,
                "Clearer air instead of the game's fog, so that the far land shows: the game's own fog colours, seen 5 to 8 times farther; haze thins out with height and mist lies in the lowlands at dawn. Does nothing while WeatherOverhaul's air is on.");
            bool hadHaze = HasSaved(Config, "Air", "Haze");
            AirHaze = ConfigLayout.BindListed(Config, "Air", "Haze", Haze.Standard,
                "How hazy the air is: Clear, Light, Standard or Thick sets NearHaze, NearHazeDistance and FarLandsHaze together (Light: the near haze reaches farther, the far land is clearer). Changing one of them by hand makes it Custom.");
            AirVisibility = ConfigLayout.BindListed(Config, "Air", "VisibilityScale", 1f,
                new ConfigDescription("How far you see in every weather: below 1 thicker air, above 1 clearer.", new AcceptableValueRange<float>(0.1f, 10f)));
            AirNearHaze = ConfigLayout.BindListed(Config, "Air", "NearHaze", 0.6f,
                new ConfigDescription("How much of the game's haze stays on things near you: 1 as in the game, 0 none. It fades out over NearHazeDistance, so far views stay clear.", new AcceptableValueRange<float>(0f, 3f)));
            AirNearHazeDistance = ConfigLayout.BindListed(Config, "Air", "NearHazeDistance", 180f,
                new ConfigDescription("Over how many metres the near haze fades out.", new AcceptableValueRange<float>(50f, 1000f)));
            AirFarHaze = ConfigLayout.BindListed(Config, "Air", "FarLandsHaze", 0.6f,
                new ConfigDescription("How much haze stays over the far land in clear weather: 1 all, 0 none. Rain, snow and fog keep all of theirs.", new AcceptableValueRange<float>(0f, 1f)));
            AirMistLimit = ConfigLayout.BindListed(Config, "Air", "MistLimit", 0.8f,
                new ConfigDescription("How much of the far land the morning mist may hide: higher thickens it towards a flat grey wall; 0: no limit.", new AcceptableValueRange<float>(0f, 10f)));
            AirSeaMist = ConfigLayout.BindListed(Config, "Air", "SeaMist", false,
                "A mist over the sea: out on the water the shores a kilometre or two off fade into it, so the sea keeps its size instead of showing every shore for kilometres. Gives way to the haze of rain and snow.");
            AirSeaMistOnlyAtSea = ConfigLayout.BindListed(Config, "Air", "SeaMistOnlyAtSea", true,
                "The sea mist only while you are out at sea (the Ocean biome; not over lakes); off: everywhere, on land too.");
            AirSeaMistVisibility = ConfigLayout.BindListed(Config, "Air", "SeaMistVisibility", 1500f,
                new ConfigDescription("How far you see through the sea mist at the water, in metres: less is thicker.", new AcceptableValueRange<float>(500f, 20000f)));
            AirSeaMistHeight = ConfigLayout.BindListed(Config, "Air", "SeaMistHeight", 150f,
                new ConfigDescription("How high above the sea the mist reaches, in metres: low keeps the hills above it, high hides them too.", new AcceptableValueRange<float>(5f, 200f)));
            AirInReflections = ConfigLayout.BindListed(Config, "Air", "HazeInReflections", true,
                "The water mirrors the far shores through the same haze you see them through. Off: the reflections stay clear, as without the air (sharper, though a mirrored shore then stands out of the haze over it).");

            // A file without a format version predates the air's current defaults: former defaults move to the new ones.
            bool hadVersion = HasSaved(Config, "General", "SettingsVersion");
            // Bound with a default of 1 and hidden from the settings window; a file that lacked it
            // gets 1 written below, so the update runs once per file.
            var settingsVersion = Config.Bind("General", "SettingsVersion", 1,
                new ConfigDescription("Format of this file, for updates of the mod; do not change.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            if (!hadVersion)
            {
                float nearHazeDistance = AirNearHazeDistance.Value;
                float farHaze = AirFarHaze.Value;
                // OnOldFile is given the file's value, the current default and the former
                // defaults, and returns the value to keep.
                AirNearHazeDistance.Value = AirDefaults.OnOldFile(nearHazeDistance, 180f, AirDefaults.FormerNearHazeDistances);
                AirFarHaze.Value = AirDefaults.OnOldFile(farHaze, 0.6f, AirDefaults.FormerFarLandsHazes);
                settingsVersion.Value = 1;
                // Compared with the values read before the update, so the log line appears only
                // when something moved.
                if (AirNearHazeDistance.Value != nearHazeDistance || AirFarHaze.Value != farHaze)
                    Log.LogInfo(string.Format("The air's new defaults: NearHazeDistance {0} -> {1}, FarLandsHaze {2} -> {3}.",
                        nearHazeDistance, AirNearHazeDistance.Value, farHaze, AirFarHaze.Value));
            }

            // Settings missing from an older file take the preset's value, as the quality would have set them.
            if ((!hadModels || !hadNear || !hadBuildings) && QualityLevel.Value != Quality.Custom)
            {
                // A Custom file is left alone. Otherwise the preset fills in only the keys the
                // file lacked, and the keys it had keep their values.
                QualityValues file = CurrentQuality();
                // ForOldFile is handed a function that, for a given preset, returns the file's
                // current values with only the missing keys taken from that preset.
                QualityValues updated = QualityPresets.ForOldFile(QualityLevel.Value, preset =>
                {
                    QualityValues values = file;
                    if (!hadModels) values = values.WithModels(preset.TreeModelDistance);
                    if (!hadNear) values = values.WithNear(preset.NearDetail);
                    if (!hadBuildings) values = values.WithBuildings(preset.BuildingDistance);
                    return values;
                });
                if (!hadModels) TreeModelDistance.Value = updated.TreeModelDistance;
                if (!hadNear) NearDetail.Value = updated.NearDetail;
                if (!hadBuildings) BuildingDistance.Value = updated.BuildingDistance;
            }

            bool applyHaze;
            // OnLoad decides, from the saved Haze, whether the file had it, and the three current
            // values, which haze to keep and whether to write its values out.
            AirHaze.Value = HazePresets.OnLoad(AirHaze.Value, hadHaze, CurrentHaze(), out applyHaze);
            if (applyHaze)
            {
                ApplyHaze(HazePresets.Get(AirHaze.Value));
                Log.LogInfo(string.Format("Haze {0}: its settings applied (near haze {1} over {2} m, far lands haze {3}).",
                    AirHaze.Value, AirNearHaze.Value, AirNearHazeDistance.Value, AirFarHaze.Value));
            }
            // After loading, picking a named haze writes its three values and Custom writes
            // nothing; the guard stops SyncHaze's own write of AirHaze from applying a preset
            // back.
            AirHaze.SettingChanged += (s, e) =>
            {
                if (!s_applying && AirHaze.Value != Haze.Custom) ApplyHaze(HazePresets.Get(AirHaze.Value));
            };

            bool applyQuality;
            // Decided as for the haze, from the saved quality and the eight current values.
            QualityLevel.Value = QualityPresets.OnLoad(QualityLevel.Value, CurrentQuality(), out applyQuality);
            if (applyQuality)
            {
                ApplyQuality(QualityPresets.Get(QualityLevel.Value));
                Log.LogInfo(string.Format("Quality {0}: its settings applied (land {1} m, trees {2} m, tree models {3} m, near land {4} m, buildings {5} m).",
                    QualityLevel.Value, TerrainDistance.Value, ForestDistance.Value, TreeModelDistance.Value, NearDetail.Value, BuildingDistance.Value));
            }
            // Choosing a named quality writes its eight values; the guard stops SyncQuality's
            // write of QualityLevel from applying them again.
            QualityLevel.SettingChanged += (s, e) =>
            {
                if (!s_applying && QualityLevel.Value != Quality.Custom) ApplyQuality(QualityPresets.Get(QualityLevel.Value));
            };

            // A hand edit of one of the preset settings makes the preset the settings actually are.
            ConfigEntryBase[] presetSettings = { TerrainDistance, ForestDistance, TerrainDetail, ImpostorResolution, SmoothImpostors, TreeModelDistance, NearDetail, BuildingDistance };
            // These eight entries must match QualitySettings and CurrentQuality, and the three in
            // hazeSettings must match HazeSettings and CurrentHaze, or a hand edit is not matched
            // back to its preset.
            ConfigEntryBase[] hazeSettings = { AirNearHaze, AirNearHazeDistance, AirFarHaze };
            // This fires for every entry, including the writes ApplyQuality and ApplyHaze make,
            // and s_applying turns those away. Without it, choosing a preset would write
            // TerrainDistance first, and SyncQuality would then see a mix of old and new values
            // matching no preset.
            Config.SettingChanged += (s, e) =>
            {
                if (s_applying) return;
                if (Array.IndexOf(presetSettings, e.ChangedSetting) >= 0) SyncQuality();
                if (Array.IndexOf(hazeSettings, e.ChangedSetting) >= 0) SyncHaze();
            };
        }

        /// <summary>
        /// True while a preset or a match is being written; all three change handlers return early
        /// while it is set.
        /// </summary>
        static bool s_applying;
        /// <summary>
        /// Each source returns the (entry, value) pairs of the preset now chosen, or null while its
        /// entries are unbound or the choice is Custom; SettingsHub reads them through Defaults.Of.
        /// </summary>
        internal static readonly PresetDefaults Defaults = new PresetDefaults()
            .Add(() => QualityLevel != null && QualityLevel.Value != Quality.Custom ? QualitySettings(QualityPresets.Get(QualityLevel.Value)) : null)
            .Add(() => AirHaze != null && AirHaze.Value != Haze.Custom ? HazeSettings(HazePresets.Get(AirHaze.Value)) : null);
        /// <summary>
        /// Reads BepInEx's OrphanedEntries through reflection: the keys loaded from the file but
        /// not yet bound. If the property cannot be read, every key counts as not saved, so the
        /// old-file updates run.
        /// </summary>
        static bool HasSaved(BepInEx.Configuration.ConfigFile cfg, string section, string key)
        {
            var orphans = HarmonyLib.AccessTools.Property(typeof(BepInEx.Configuration.ConfigFile), "OrphanedEntries")?.GetValue(cfg)
                as Dictionary<BepInEx.Configuration.ConfigDefinition, string>;
            return orphans != null && orphans.ContainsKey(new BepInEx.Configuration.ConfigDefinition(section, key));
        }

        /// <summary>
        /// One row per preset setting; ApplyQuality writes them through BoxedValue, and Defaults
        /// offers them as the current defaults.
        /// </summary>
        static (BepInEx.Configuration.ConfigEntryBase, object)[] QualitySettings(QualityValues q)
        {
            return new (BepInEx.Configuration.ConfigEntryBase, object)[] {
                (TerrainDistance, q.TerrainDistance), (ForestDistance, q.ForestDistance), (TerrainDetail, q.TerrainDetail),
                (ImpostorResolution, q.ImpostorResolution), (SmoothImpostors, q.SmoothImpostors), (TreeModelDistance, q.TreeModelDistance),
                (NearDetail, q.NearDetail), (BuildingDistance, q.BuildingDistance)
            };
        }

        static void ApplyQuality(QualityValues q)
        {
            s_applying = true;
            // The flag is cleared in finally, so a throwing setter cannot leave every handler
            // turned away for good.
            try { foreach (var (entry, value) in QualitySettings(q)) entry.BoxedValue = value; }
            finally { s_applying = false; }
        }

        // A hand edit of one of the preset settings makes the quality the settings actually are.
        static void SyncQuality()
        {
            s_applying = true;
            // Match gets the eight values as they now stand; the guard stops the QualityLevel
            // write from pushing a preset back onto them.
            try { QualityLevel.Value = QualityPresets.Match(CurrentQuality()); }
            finally { s_applying = false; }
        }

        static HazeValues CurrentHaze()
        {
            // The argument order follows the HazeValues constructor: near haze, its distance, then
            // the far lands' haze.
            return new HazeValues(AirNearHaze.Value, AirNearHazeDistance.Value, AirFarHaze.Value);
        }

        static (BepInEx.Configuration.ConfigEntryBase, object)[] HazeSettings(HazeValues h)
        {
            return new (BepInEx.Configuration.ConfigEntryBase, object)[] {
                (AirNearHaze, h.NearHaze), (AirNearHazeDistance, h.NearHazeDistance), (AirFarHaze, h.FarLandsHaze)
            };
        }

        static void ApplyHaze(HazeValues h)
        {
            s_applying = true;
            // Cleared in finally, as in ApplyQuality.
            try { foreach (var (entry, value) in HazeSettings(h)) entry.BoxedValue = value; }
            finally { s_applying = false; }
        }

        static void SyncHaze()
        {
            s_applying = true;
            // The AirHaze write is guarded, so it does not reapply the matched haze.
            try { AirHaze.Value = HazePresets.Match(CurrentHaze()); }
            finally { s_applying = false; }
        }

        static QualityValues CurrentQuality()
        {
            // The argument order must follow the QualityValues constructor, the same order as
            // QualitySettings lists them.
            return new QualityValues(TerrainDistance.Value, ForestDistance.Value, TerrainDetail.Value,
                ImpostorResolution.Value, SmoothImpostors.Value, TreeModelDistance.Value,
                NearDetail.Value, BuildingDistance.Value);
        }
    }
}

using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using Shader = UnityEngine.Shader;
using VM = BrateRix.Shared;

namespace FarLands;

// The air over the horizon – see Shaders/FarAir.shader for the geometry.
internal sealed class FarAir : System.IDisposable
{
    private const string AirShader = "Assets/Shaders/FarAir.shader";
    private const string AirWaterShader = "Assets/Shaders/FarAirWater.shader";
    public const float FadeStart = 0.75f, FadeEnd = 0.97f;
    private const float MinEdge = 200f;

    private sealed class ProfileFog(PostProcessingProfile profile) : VM.IFogSwitch
    {
        public readonly PostProcessingProfile Profile = profile;
        /// <summary>
        /// Key is the profile, so the keeper treats switches on the same profile as one.
        /// </summary>
        public bool FogEnabled { get => Profile.fog.enabled; set => Profile.fog.enabled = value; }
        public object Key => Profile;
    }

    // The fog switch of the camera's post-processing profile, handed to the keeper while the pass runs.
    private ProfileFog _postFog;
    private AirPass _pass;
    private bool _unavailable, _active;

    // The air's height layers.
    private VM.AirLayer _haze, _mist, _sea;
    private float _seaShare;
    private const float SeaSampleSeconds = 0.25f;
    private float _near;
    private Camera _camera;  // the camera Tick works on, for the pre-cull acknowledgement below.
    private static bool s_toldGiveWay, s_toldUnder;
    private bool _underWater;
    /// <summary>
    /// Once under the water, the camera must rise this far above the level to count as surfaced.
    /// This keeps the state from flickering at the surface.
    /// </summary>
    private const float SurfacedMargin = 0.1f;

    // WeatherOverhaul's BuiltInFog.Air, resolved once per process.
    private static System.Reflection.FieldInfo s_otherAir;
    private static bool s_probed, s_otherUnreadable;
    private const string WeatherOverhaulId = "ru.ivest.weatheroverhaul";

    /// <summary>WeatherOverhaul is overriding the game's fog with its own (its BuiltInFog.Air is set).</summary>
    public static bool OtherAir()
    {
        // Static, so the probe and its warning happen once per process.
        if (!s_probed) {
            s_probed = true;
            var client = AccessTools.TypeByName("WeatherOverhaul.BuiltInFog");
            s_otherAir = client != null ? AccessTools.Field(client, "Air") : null;
            // The member not found while the mod is there: the air stays off rather than guess.
            s_otherUnreadable = s_otherAir == null &&
                (client != null || Chainloader.PluginInfos.ContainsKey(WeatherOverhaulId));
            if (s_otherUnreadable)
                FarLandsPlugin.Log.LogWarning(
                    "WeatherOverhaul's air could not be read: FarLands' air stays off while WeatherOverhaul is installed.");
        }
        // With no field to read: true (air off) when the mod is there, false when it is absent.
        if (s_otherAir == null) return s_otherUnreadable;
        // A failed read counts as the other mod owning the fog.
        try { return s_otherAir.GetValue(null) != null; } catch { return true; }
    }

    private readonly AirWeather _weather = new();
    private readonly VM.AirEase _ease = new();
    // Holds the profile's fog switch while the pass runs; released in Off.
    private readonly VM.PostFogKeeper _keeper = new();

    private float _seaSampled = float.NegativeInfinity;
    private float _nearReach = 200f;
    private float _water = 30f;

    public FarAir()
    {
        Camera.onPreCull += OnPreCull;
    }

    /// <summary>
    /// Only the camera Tick last used counts. Other cameras' culls are ignored.
    /// </summary>
    private void OnPreCull(Camera cam) { if (cam != null && cam == _camera) _weather.Rendered(); }

    /// <summary>Draws the air for the camera, or hands the fog back to the game when it can't or
    /// shouldn't.</summary>
    public void Tick(Camera cam)
    {
        _camera = cam;
        // Logged once per process, because the flag is static.
        if (_weather.Overridden && FarLandsPlugin.AirOn.Value && !s_toldGiveWay) {
            s_toldGiveWay = true;
            FarLandsPlugin.Log.LogInfo(
                "Another mod puts its own fog in (Dive In under the water, say): the air gives way to it while it does.");
        }
        // The previous state is passed in so the surfacing margin applies.
        _underWater = cam != null && UnderWater(cam.transform.position, _underWater);
        if (_underWater && FarLandsPlugin.AirOn.Value && !s_toldUnder) {
            s_toldUnder = true;
            FarLandsPlugin.Log.LogInfo(
                "The camera is under the water (a diving mod): the air gives way to the fog there while it is.");
        }
        // Every frame any condition holds, the air is switched off and the game's fog restored.
        if (!FarLandsPlugin.AirOn.Value || !FarLandsReach.Active || cam == null || OtherAir() ||
            !_weather.Read() || _weather.Forced || _weather.Overridden || _underWater) {
            Off();
            return;
        }

        if (_pass == null) {
            // A failed shader load is not retried.
            if (_unavailable) return;
            var shader = ShaderBundle.Load<Shader>(AirShader);
            var way = ShaderBundle.Load<Shader>(AirWaterShader);
            if (shader == null || !shader.isSupported || way == null || !way.isSupported) {
                _unavailable = true;
                FarLandsPlugin.Log.LogWarning("The air shader is unavailable: the game's fog stays.");
                return;
            }

            _pass = new AirPass(shader, way);
        }

        _water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        float gameFog = _weather.GameFog;
        float view = VM.Visibility.Of(gameFog, FarLandsPlugin.AirVisibility.Value, _weather.Environment);
        // A diagnostic override of the mist, else the weather's own amount.
        float? mistFill = FarLandsDiagnostics.AirMistOverride;
        float fill = mistFill ?? VM.HeightFog.MistAmount(_weather.DayFraction, _weather.MorningMist,
            _weather.Rain, _weather.Snow);
        _ease.Step(view, VM.Visibility.HeightOf(_weather.Rain, _weather.Snow, gameFog), fill,
            Time.deltaTime, SeaTarget(cam.transform.position, _weather.Rain, _weather.Snow));
        _haze = VM.HeightFog.Haze(_ease.View, _ease.Height);
        _mist = VM.HeightFog.Mist(_ease.Mist);
        _sea = VM.HeightFog.SeaMist(_ease.Sea, FarLandsPlugin.AirSeaMistVisibility.Value, FarLandsPlugin.AirSeaMistHeight.Value);
        FarLandsDiagnostics.AirMist = _ease.Mist;

        // The air's bands run out to half the reach's size.
        float reach = FarLandsReach.Size * 0.5f;
        // For example, a reach Size of 4000 and an UpdateStep of 500 give reach 2000 and start
        // 1500. The start is never below 200.
        float start = Mathf.Max(MinEdge, reach - FarLandsReach.UpdateStep);

        // The game's fog color, in linear space when the project renders in it.
        var color = _weather.GameColor;
        if (QualitySettings.activeColorSpace == ColorSpace.Linear) color = color.linear;
        var sun = _weather.SkySun;
        VM.HeightFog.GlowDirection(sun.x, sun.y, sun.z, out float dx, out float dy, out float dz);
        float farRate = VM.HeightFog.FarRateFor(_weather.Rain, _weather.Snow, gameFog,
            FarLandsPlugin.AirFarHaze.Value);
        _near = Near(gameFog);
        _nearReach = NearReach;
        _pass.Set(_water, in _haze, in _mist, in _sea, FarLandsReach.CenterX, FarLandsReach.CenterZ, reach, start, color,
            new Vector3(dx, dy, dz), TerrainHide.Distance(), farRate,
            FarLandsPlugin.AirMistLimit.Value, _near, _nearReach);

        _pass.Show(cam);
        EngagePostFog(cam);
        // The camera's height over the sea level this pass reads.
        float eyeHeight = ((Component)cam).transform.position.y - _water;
        _weather.Write(VM.HeightFog.SeaViewDensity(in _haze, in _mist, in _sea, _near, _nearReach,
            eyeHeight));
        // Logged only on the switch from off to on.
        if (!_active) FarLandsPlugin.Log.LogInfo("The air is on: the game's fog gives way to clearer air.");
        _active = true;
        FarLandsAir.OwnsFog = true;
        FarLandsDiagnostics.AirActive = true;
        FarLandsDiagnostics.AirVisibility = _ease.View;
        FarLandsDiagnostics.AirGameFog = gameFog;
    }

    /// <summary>The sea mist's target: none in rain or snow, and, when asked for, only as much as the
    /// share of sea in two rings around the camera (sampled every SeaSampleSeconds).</summary>
    private float SeaTarget(Vector3 eye, float rain, float snow)
    {
        if (!FarLandsPlugin.AirSeaMist.Value) return 0f;
        // For example, rain 0.5 and no snow leave half the sea mist.
        float clear = (1f - Mathf.Clamp01(rain)) * (1f - Mathf.Clamp01(snow));
        if (!FarLandsPlugin.AirSeaMistOnlyAtSea.Value) return clear;
        float now = Time.unscaledTime;
        // Also resamples when the clock went back. The starting value of negative infinity forces
        // the first sample.
        if (now - _seaSampled >= SeaSampleSeconds || now < _seaSampled) {
            _seaSampled = now;
            var world = WorldGenerator.instance;
            if (world != null) {
                int sea = 0;
                // 16 directions 22.5° apart, at 60 m and 150 m, give 32 samples. For example, 8
                // sea samples give a share of 0.25. With no world generator the last share stays.
                for (int i = 0; i < 16; i++) {
                    float angle = i * (Mathf.PI / 8f);
                    float cos = Mathf.Cos(angle);
                    float sin = Mathf.Sin(angle);
                    if (IsSea(world, eye.x + cos * 60f, eye.z + sin * 60f)) sea++;
                    if (IsSea(world, eye.x + cos * 150f, eye.z + sin * 150f)) sea++;
                }
                _seaShare = sea / 32f;
            }
        }
        return VM.HeightFog.SeaMistAmount(_seaShare) * clear;
    }

    private bool IsSea(WorldGenerator world, float x, float z)
    {
        var biome = world.GetBiome(x, z, 0.02f, false);
        // Ashlands count as sea only where the ground is more than 1 m below the water level.
        return biome == Heightmap.Biome.Ocean ||
            biome == Heightmap.Biome.AshLands && world.GetHeight(x, z) < _water - 1f;
    }

    /// <summary>The near haze's distance, at least one metre.</summary>
    internal static float NearReach => Mathf.Max(1f, FarLandsPlugin.AirNearHazeDistance.Value);

    /// <summary>
    /// Game fog is capped at 0.006, then scaled by the setting, with negative settings giving 0.
    /// For example, fog 0.01 and a setting of 0.5 give 0.003.
    /// </summary>
    internal static float Near(float gameFog) =>
        Mathf.Min(gameFog, 0.006f) * Mathf.Max(0f, FarLandsPlugin.AirNearHaze.Value);

    // Hands the camera's post-processing fog switch to the keeper.
    private void EngagePostFog(Camera cam)
    {
        var post = ((Component)cam).GetComponent<PostProcessingBehaviour>();
        var profile = post != null ? post.profile : null;
        // A new switch is made only when the profile changes, so the keeper keeps seeing the same
        // key.
        if (profile == null) _postFog = null;
        else if (_postFog == null || _postFog.Profile != profile) _postFog = new ProfileFog(profile);
        _keeper.Engage(_postFog, false);
    }

    private static bool UnderWater(Vector3 camera, bool wasUnder)
    {
        float level = Floating.GetLiquidLevel(camera, 1, LiquidType.All);
        // A level of -10000 or less is taken as no liquid here.
        return level > -10000 && camera.y < level + (wasUnder ? SurfacedMargin : 0f);
    }

    private void Off()
    {
        if (_active) FarLandsPlugin.Log.LogInfo("The air is off: the game's fog is back.");
        _active = false;
        FarLandsAir.OwnsFog = false;
        FarLandsDiagnostics.AirActive = false;
        _pass?.Show(null);
        _keeper.Release();
        _postFog = null;
        _weather.Restore();
        _ease.Reset();
    }

    /// <summary>
    /// Unsubscribed first, so no pre-cull reaches a disposed instance.
    /// </summary>
    public void Dispose()
    {
        Camera.onPreCull -= OnPreCull;
        Off();
        _weather.Reset();
        _pass?.Destroy();
        _pass = null;
    }
}

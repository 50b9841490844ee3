/*
 * Keeps, per zone, the lit pieces FarLands has stored, matches each to its ZDO over time, and
 * draws a glow for each light that should shine from one structured buffer with procedural draws.
 * Set and Forget change the zone map and mark it dirty. Each Tick runs FindOne for at most one
 * zone, then Check once a second, which tracks fuel, zone nearness, live instances and the flicker
 * setting. Then Upload rebuilds the whole buffer when dirty, or Follow patches single entries of
 * held lights. Draw binds shared properties and issues the seen-row, glow, flame and beam draws.
 * Lit.Index ties a light to its buffer slot and is valid only until the next Upload.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands;

/// <summary>
/// Draws the glow of fires, torches and lamps in the zones FarLands has seen, past the loaded
/// world: one procedural draw for all glows, one for their flames and the beam meshes of the
/// lights that have them. In the loaded world the game's own lights carry a fire, and its glow
/// eases out as they do, so it never doubles.
/// </summary>
internal sealed class FarLights : IDisposable
{
    /// <summary>
    /// Property IDs are looked up once, so the per-frame binds in Bind and DrawBeams pass integers
    /// instead of strings.
    /// </summary>
    private static readonly int GlowsId = Shader.PropertyToID("_Glows");
    private static readonly int GlowId = Shader.PropertyToID("_Glow");
    private static readonly int GlowWaterId = Shader.PropertyToID("_GlowWater");
    private static readonly int GlowSeenId = Shader.PropertyToID("_GlowSeen");
    private static readonly int GlowRowsId = Shader.PropertyToID("_GlowRows");
    private static readonly int GlowPixelId = Shader.PropertyToID("_GlowPixel");
    private static readonly int GlowLightId = Shader.PropertyToID("_GlowLight");
    private static readonly int GlowFogId = Shader.PropertyToID("_GlowFog");
    private static readonly int HideId = Shader.PropertyToID("_Hide");
    private static readonly int DeferredId = Shader.PropertyToID("_GlowDeferred");
    private static readonly int BeamColorId = Shader.PropertyToID("_Color");

    private const float CheckEvery = 1f;

    /// <summary>Seconds before a zone's unknown lights are looked for again.</summary>
    private const float LookAgain = 10f;

    /// <summary>The share of the beam reach drawn at full strength before the beams fade.</summary>
    private const float BeamFullShare = 0.6666667f;

    /// <summary>
    /// Maps a piece prefab to its glow type; a null result means the piece gives no light and Set
    /// skips it.
    /// </summary>
    private readonly GlowTypes _types;

    /// <summary>How fast the glow falls off. Live while drawn.</summary>
    public float Falloff { get; set; } = 1.5f;

    /// <summary>How far a distant fire's glow pierces fog. Live while drawn.</summary>
    public float Pierce { get; set; } = 10f;

    /// <summary>
    /// How far from the camera, in metres, a light's beam is drawn (never past the drawn
    /// distance). Live while drawn.
    /// </summary>
    public float BeamReach { get; set; } = 650f;

    /// <summary>One light of a zone, matched to its ZDO or not.</summary>
    private sealed class Lit
    {
        /// <summary>
        /// Set gives every Lit it creates a type, so later code dereferences it with the
        /// null-forgiving operator.
        /// </summary>
        public GlowType? Type;
        public Vector3 Position;
        /// <summary>
        /// Set matches a kept light to a new piece with Equals on this record, and FindOne compares
        /// its exact position with a ZDO's.
        /// </summary>
        public PlacedPiece Piece;
        /// <summary>
        /// Meaningful only while Known is true; Check clears Known when this ZDO disappears.
        /// </summary>
        public ZDOID Id;
        public bool Known;
        /// <summary>
        /// A light that is not a fire counts as burning once known; a fire follows Burning's fuel
        /// forecast.
        /// </summary>
        public bool Burning;
        /// <summary>The fire's live instance in the scene, the game's lights on it and its
        /// renderers.</summary>
        public GameObject? Instance;
        /// <summary>
        /// Entries line up with the type's GameLights paths and ranges, and any entry may be null
        /// when its path is not found.
        /// </summary>
        public Light[]? Game;
        public Renderer[]? Parts;
        /// <summary>How much of its range the glow gives, and whether it draws its flame.</summary>
        public float Far = 1f;
        /// <summary>
        /// Far is 1 when the far glow gives its whole range and 0 when the game's lights carry it
        /// all. Flame is 1 while the game draws none of the instance's renderers.
        /// </summary>
        public float Flame = 1f;
        /// <summary>This light's entry in the uploaded glows, or -1.</summary>
        public int Index = -1;
    }

    private sealed class ZoneLights
    {
        /// <summary>Some of its lights are not matched to a ZDO yet.</summary>
        public bool Unknown;

        /// <summary>The time to look for them again.</summary>
        public float LookAt;

        /// <summary>The zone is within the near simulation distance.</summary>
        public bool Near;
        /// <summary>
        /// A Lit kept from an earlier Set is the same object here, so its Id, Known, instance and
        /// Index carry over.
        /// </summary>
        public readonly List<Lit> Lights = [];
    }

    /// <summary>
    /// Keyed by zone coordinates; a zone is present only while it has at least one lit piece.
    /// </summary>
    private readonly Dictionary<(int X, int Z), ZoneLights> _zones = [];
    /// <summary>
    /// A scratch set reused by FindOne, holding the prefabs still unmatched in the zone being
    /// walked.
    /// </summary>
    private readonly HashSet<int> _looking = [];
    /// <summary>
    /// Lights whose live instance carries game lights, which Follow updates each frame; Check
    /// rebuilds it and FindOne adds to it between checks.
    /// </summary>
    private readonly List<Lit> _held = [];

    public FarLights(GlowTypes types)
    {
        _types = types;
        var shader = ShaderBundle.Load<Shader>("Assets/Shaders/FarGlow.shader");
        // Without the shader, _material stays null and Tick returns at its first check every
        // frame, so nothing is drawn.
        if (shader == null || !shader.isSupported)
        {
            FarLandsPlugin.Log.LogWarning("FarLands' glow shader is unavailable: the far fires and lamps stay dark.");
            return;
        }
        _material = new Material(shader) { name = "FarLands glow", hideFlags = HideFlags.HideAndDontSave };
        _flames = new Material(shader)
        {
            name = "FarLands flames", hideFlags = HideFlags.HideAndDontSave, renderQueue = FlamesQueue
        };
        var layer = LayerMask.NameToLayer("piece");
        // Falls back to layer 0 when no layer named "piece" exists.
        _layer = layer >= 0 ? layer : 0;
    }

    /// <summary>
    /// Sets the lit pieces of a zone, each light placed with the piece's own transform. Pieces
    /// seen before keep what is known of them; a zone without any lit piece is forgotten.
    /// </summary>
    public void Set(int x, int z, PlacedPiece[] pieces, PlacedPiece[] glows)
    {
        _zones.TryGetValue((x, z), out var was);
        // Stays null when no piece has a glow type, which makes the zone forgotten below.
        ZoneLights? now = null;
        Add(pieces);
        Add(glows);

        void Add(PlacedPiece[] placed)
        {
            foreach (var piece in placed)
            {
                var type = _types.Get(piece.Prefab);
                if (type == null) continue;
                now ??= new();
                // A linear search per piece, so a zone of n lights costs about n squared
                // comparisons; a match reuses everything already known of that light.
                var kept = was?.Lights.Find(l => l.Piece.Equals(piece));
                if (kept == null)
                {
                    // The light sits at the piece origin plus the type's local offset, scaled per
                    // axis and then rotated. For example, a local offset of (0, 1, 0) with scale 2
                    // becomes (0, 2, 0) before the piece's rotation is applied.
                    var rot = new Quaternion(piece.Qx, piece.Qy, piece.Qz, piece.Qw);
                    var local = Vector3.Scale(type.Local,
                        new Vector3(piece.ScaleX, piece.ScaleY, piece.ScaleZ));
                    kept = new() { Type = type, Piece = piece,
                        Position = new Vector3(piece.X, piece.Y, piece.Z) + rot * local };
                }
                // A new ZoneLights has LookAt 0, so FindOne can take an unknown zone on the next
                // Tick.
                if (!kept.Known) now.Unknown = true;
                now.Lights.Add(kept);
            }
        }

        if (now == null) { Forget(x, z); return; }
        // Nearness decides in Upload whether a light needs a live instance to be drawn.
        now.Near = Near(x, z);
        _zones[(x, z)] = now;
        _dirty = true;
    }

    public void Forget(int x, int z)
    {
        // Marks dirty only when a zone was actually removed, so forgetting an unknown zone costs
        // no upload.
        if (_zones.Remove((x, z))) _dirty = true;
    }

    /// <summary>Whether the zone is within the near simulation distance of the reference
    /// position.</summary>
    private static bool Near(int x, int z)
    {
        var net = ZNet.instance;
        var zones = ZoneSystem.instance;
        if (net == null || zones == null) return false;
        // Vector2s keeps the zone's z in its y field, which the comparisons below rely on.
        var here = ZoneSystem.GetZone(net.GetReferencePosition());
        var simulation = net.GetSyncedSimulationDistance();
        var reach = simulation.NearSimulationDistance;
        // A cheap square test first. With reach 2 and the reference at zone (10, 10), zone (13,
        // 10) is out at once.
        if (Math.Abs(x - here.x) > reach || Math.Abs(z - here.y) > reach) return false;
        var zone = new Vector2s(x, z);
        // The classic setting counts the whole square as near; otherwise the zone system's radius
        // test decides.
        return simulation.IsClassic || zone == here || zones.ZonesWithinRadius(here, zone, reach, false);
    }

    /// <summary>Follows a light's live instance in the scene, with the game's lights and the
    /// renderers on it; true when the instance changed.</summary>
    private static bool Hold(Lit lit, ZNetScene? scene)
    {
        // A null scene releases the instance, which Check uses when the ZDO is gone.
        var instance = scene != null ? scene.FindInstance(lit.Id) : null;
        // Returns false when nothing changed, so callers mark dirty only on a real change.
        if (instance == lit.Instance) return false;
        lit.Instance = instance;
        lit.Game = instance != null ? GameLights(instance.transform, lit.Type!) : null;
        lit.Parts = instance != null ? instance.GetComponentsInChildren<Renderer>(true) : null;
        // The glow returns to full until Follow or Upload measures the game's lights again.
        lit.Far = 1f;
        return true;
    }

    public void Tick(Camera camera, float distance, FarSurface surface)
    {
        if (_material == null || ZDOMan.instance == null || ZNet.instance == null) return;
        // Unscaled time paces the checks and look-ups; the network time in ticks drives the fuel
        // forecast.
        var now = Time.unscaledTime;
        var time = ZNet.instance.GetTime().Ticks;

        // A light whose ZDO was not found yet is looked for again, one zone per call.
        FindOne(now, time);

        if (now >= _nextCheck)
        {
            _nextCheck = now + 1f;
            Check(now, time);
        }
        // Upload recomputes Far and Flame for every light, so Follow only runs on frames without
        // an upload. Follow may set _dirty for the next frame.
        if (_dirty) Upload();
        else Follow();
        Draw(camera, distance, surface);
    }

    /// <summary>Matches a zone's unknown lights to the ZDOs of its sector, at most one zone's
    /// walk per call, and each zone again only after <see cref="LookAgain"/> seconds.</summary>
    private void FindOne(float now, long time)
    {
        // Handles the first zone that is due and returns, which spreads sector walks over frames.
        foreach (var (id, zone) in _zones)
        {
            if (!zone.Unknown || now < zone.LookAt) continue;
            // Set before the sector test, so a zone whose sector is missing is tried again only
            // after LookAgain seconds.
            zone.LookAt = now + LookAgain;
            var sectors = ZoneTrees.Sectors();
            var index = ZoneSystem.SectorToIndex(new Vector2s(id.X, id.Z)).Sector;
            // An index past the array, or an empty slot, leaves nothing to walk this time.
            var sector = index < sectors.Length ? sectors[index] : null;
            if (sector == null) return;

            // One walk for every unknown place in it, not one walk per place.
            _looking.Clear();
            foreach (var light in zone.Lights)
                if (!light.Known) _looking.Add(light.Piece.Prefab);
            foreach (var zdo in sector)
            {
                var prefab = zdo.GetPrefab();
                if (!_looking.Contains(prefab)) continue;
                var position = zdo.GetPosition();
                foreach (var light in zone.Lights)
                {
                    if (light.Known || light.Piece.Prefab != prefab) continue;
                    // The stored piece position must equal the ZDO's position exactly on each
                    // axis.
                    if (position.x != light.Piece.X || position.y != light.Piece.Y
                        || position.z != light.Piece.Z) continue;
                    light.Id = zdo.m_uid;
                    light.Known = true;
                    // Burning is taken at the moment of matching, so the light can show before the
                    // next Check.
                    light.Burning = !light.Type!.Fire || Burning(zdo, light.Type, time);
                    // Held this frame, too: the game's fire close by is the light's own.
                    Hold(light, ZNetScene.instance);
                    // Hold leaves Game null when no instance is found, so only lights with a live
                    // instance are added.
                    if (light.Game != null) _held.Add(light);
                    _dirty = true;
                    // One ZDO matches at most one light; another identical piece waits for a later
                    // ZDO.
                    break;
                }
            }
            zone.Unknown = false;
            // The zone stays unknown while any light is still unmatched, so it is looked for again
            // after LookAgain.
            foreach (var light in zone.Lights) zone.Unknown |= !light.Known;
            return;
        }
    }

    /// <summary>The game's lights on an instance, at the paths its glow type names.</summary>
    private static Light?[] GameLights(Transform root, GlowType type)
    {
        // Sized to the type's path list, so index i here pairs with range i in GameShare.
        var lights = new Light?[type.GameLights.Length];
        for (var i = 0; i < lights.Length; i++)
        {
            var (path, _) = type.GameLights[i];
            // An empty path means the light sits on the instance's root.
            var part = path.Length == 0 ? root : root.Find(path);
            lights[i] = part != null ? part.GetComponent<Light>() : null;
        }
        return lights;
    }

    /// <summary>How much of a light's own glow the game's lights give this frame: the largest
    /// range ratio over the lamps still lit.</summary>
    internal static float GameShare(Light?[] lights, GlowType type)
    {
        var share = 0f;
        for (var i = 0; i < lights.Length; i++)
        {
            var light = lights[i];
            // The reference range from the glow type; the share is the live range over it, capped
            // at 1.
            var range = type.GameLights[i].Item2;
            // Disabled or inactive lamps, and entries without a positive reference range, add
            // nothing. For example, a live range of 5 against a reference of 10 gives 0.5, and the
            // far glow keeps the other half.
            if (light != null && light.enabled && range > 0f && light.gameObject.activeInHierarchy)
                share = Mathf.Max(share, Mathf.Clamp01(light.range / range));
        }
        return share;
    }

    /// <summary>Whether a live instance still draws any of its parts.</summary>
    internal static bool GameDraws(Renderer[]? parts)
    {
        if (parts == null) return false;
        // Any renderer that Unity reports visible to some camera counts, so the far flame yields
        // while the game draws the fire itself.
        foreach (var part in parts)
            if (part != null && part.isVisible) return true;
        return false;
    }

    /// <summary>A held fire's glow follows it in the loaded world: the share of its range the
    /// game's lights leave it this frame, and its flame while the game draws none of its parts.</summary>
    private void Follow()
    {
        foreach (var lit in _held)
        {
            // Lights left out of the last upload have no slot to patch.
            if (lit.Index < 0) continue;
            // Unity's null comparison is also true for a destroyed instance, which covers an
            // unloaded fire.
            if (lit.Instance == null)
            {
                // The instance is gone.
                if (lit.Game is not null)
                {
                    (lit.Instance, lit.Game, lit.Parts, lit.Far) = (null, null, null, 1f);
                    _dirty = true;
                }
                continue;
            }
            var far = 1f - GameShare(lit.Game!, lit.Type!);
            var flame = GameDraws(lit.Parts) ? 0f : 1f;
            const float epsilon = 0.01f;
            // Changes under 0.01 are ignored, but reaching exactly 0 or 1 is always written. For
            // example, Far at 0.005 with a new value of 0 is not steady, so the glow fully hands
            // over.
            var steady = Math.Abs(far - lit.Far) < epsilon
                && (far > 0f || lit.Far == 0f) && (far < 1f || lit.Far == 1f);
            if (steady && flame == lit.Flame) continue;

            if (!steady) lit.Far = far;
            lit.Flame = flame;
            // Glow is a struct, so the copy is changed, stored back, and only that one element is
            // uploaded.
            var slot = _glows[lit.Index];
            // The stored share is multiplied by the flashing-light factor, as Upload does.
            slot.Foot.y = lit.Far * Accessible(lit.Type!, out _);
            slot.Foot.z = flame;
            _glows[lit.Index] = slot;
            _buffer!.SetData(_glows, lit.Index, lit.Index, 1);
        }
    }

    /// <summary>
    /// The share of a light's glow that the game's reduce-flashing-lights setting leaves, and
    /// the flicker amount it keeps.
    /// </summary>
    private float Accessible(GlowType type, out float flicker)
    {
        flicker = type.FlickerIntensity;
        // Without the reduce-flashing setting, the glow keeps its full share and its type's
        // flicker.
        if (!_reduceFlashing) return 1f;
        switch (type.FlashSetting)
        {
            case LightFlicker.LightFlashSettings.None:
                flicker = 0f;
                // None turns the glow off.
                return 0f;
            case LightFlicker.LightFlashSettings.Lower:
                flicker = 0f;
                // Lower divides by the light's intensity. An intensity of 2 leaves 0.5, and an
                // intensity of zero or less leaves nothing.
                return type.Intensity <= 0f ? 0f : 1f / type.Intensity;
            case LightFlicker.LightFlashSettings.Higher:
                flicker = 0f;
                // Higher keeps the multiplier but drops the flicker; other settings keep both.
                return type.FlashMultiplier;
            default:
                return type.FlashMultiplier;
        }
    }

    /// <summary>A fire burning by the game's rules and ZDO fields, its fuel forecast to the
    /// given time.</summary>
    internal static bool Burning(ZDO zdo, GlowType type, long now)
    {
        // A missing state reads as 1, and any other state means the fire is out.
        if (zdo.GetInt(ZDOVars.s_state, 1) != 1) return false;
        var fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (!type.InfiniteFuel && type.SecPerFuel > 0f)
        {
            // Network time is in 100-nanosecond ticks, hence the division by ten million. A
            // missing last time reads as now and burns no fuel.
            var seconds = (now - zdo.GetLong(ZDOVars.s_lastTime, now)) / 10000000.0;
            // For example, 2 fuel at 5000 seconds per fuel, after 6000 seconds, forecasts 0.8
            // fuel, so the fire still burns.
            if (seconds > 0) fuel -= (float)(seconds / type.SecPerFuel);
        }
        // A fire with infinite fuel burns even at zero fuel.
        return fuel > 0f || type.InfiniteFuel;
    }

    private void Check(float now, long time)
    {
        // A change to the flicker reduction uploads the glows again.
        if (Settings.ReduceFlashingLights != _reduceFlashing)
        {
            _reduceFlashing = Settings.ReduceFlashingLights;
            _dirty = true;
        }
        // Rebuilt from scratch each check, from every known light that still has a live instance.
        _held.Clear();
        var scene = ZNetScene.instance;
        foreach (var (zone, state) in _zones)
        {
            var near = Near(zone.X, zone.Z);
            if (near != state.Near)
            {
                state.Near = near;
                _dirty = true;
                // A zone coming near looks for its unknown lights at once.
                if (near && state.Unknown) state.LookAt = now;
            }
            foreach (var light in state.Lights)
            {
                if (light.Known)
                {
                    // A light whose ZDO is gone is looked for again.
                    var zdo = ZDOMan.instance.GetZDO(light.Id);
                    // A vanished ZDO counts as not burning.
                    var burning = zdo != null && (!light.Type!.Fire || Burning(zdo, light.Type, time));
                    if (zdo == null)
                    {
                        light.Known = false;
                        state.Unknown = true;
                        state.LookAt = now;
                    }
                    // A vanished ZDO always marks dirty, so its glow is dropped or re-placed.
                    if (burning != light.Burning || zdo == null) _dirty = true;
                    light.Burning = burning;
                    // Passing no scene for a vanished ZDO releases the instance held for it.
                    if (Hold(light, zdo != null ? scene : null)) _dirty = true;
                    if (light.Game != null) _held.Add(light);
                }
            }
        }
    }

    /// <summary>The render queue of the flames' material.</summary>
    private const int FlamesQueue = 3050;

    /// <summary>
    /// Draws the flames into the seen texture on the camera, ahead of its transparent pass
    /// (<see cref="SeenAt"/>).
    /// </summary>
    private readonly CommandBuffer _seenDraw = new() { name = "FarLands flames seen" };

    /// <summary>The rows of the seen texture, one per frame in turn.</summary>
    private const int SeenRows = 8;

    /// <summary>The shader pass that draws into the seen texture.</summary>
    private const int SeenPass = 3;

    /// <summary>Before the camera's transparent objects.</summary>
    private const CameraEvent SeenAt = CameraEvent.BeforeForwardAlpha;

    private readonly Material? _material;
    private readonly Material? _flames;
    private RenderTexture? _seen;
    private Camera? _seenCamera;
    /// <summary>
    /// Frames drawn into the seen texture since it was last reset; the row in use is this count
    /// modulo SeenRows.
    /// </summary>
    private int _seenFrames;
    /// <summary>
    /// Holds the texture width, the number of rows filled so far, and the row drawn this frame.
    /// </summary>
    private Vector4 _seenRows;
    private readonly int _layer;
    private ComputeBuffer? _buffer;
    /// <summary>
    /// Starts at 64 entries and doubles whenever Upload fills it.
    /// </summary>
    private Glow[] _glows = new Glow[64];
    private int _count;
    private bool _dirty;
    private float _nextCheck;
    private bool _reduceFlashing;
    private readonly MaterialPropertyBlock _props = new();
    private readonly MaterialPropertyBlock _flameProps = new();
    private readonly MaterialPropertyBlock _seenProps = new();
    private readonly MaterialPropertyBlock _beamProps = new();

    /// <summary>The flames' strength.</summary>
    private const float GlowStrength = 0.75f;

    /// <summary>The glow's blur, in pixels.</summary>
    private const float GlowBlurPixels = 0.9f;

    private const float GlowSlack = 0.5f;

    /// <summary>The glow's own weight against the lighting.</summary>
    private const float GlowAlbedo = 0.3f;

    private const bool GlowLit = true;

    /// <summary>The glow's streak along water.</summary>
    private const float GlowStreak = 0.15f;

    /// <summary>The glow's ripple on water.</summary>
    private const float GlowRipple = 0.02f;

    /// <summary>Uploads the glows of every light to draw: a fire only while it burns, and in a
    /// near zone only while its instance is held.</summary>
    private void Upload()
    {
        _dirty = false;
        _count = 0;
        // Held lights whose zone was forgotten also lose their slot, so Follow skips them.
        foreach (var lit in _held) lit.Index = -1;
        foreach (var zone in _zones.Values)
        {
            foreach (var lit in zone.Lights)
            {
                lit.Index = -1;
                // A fire is drawn only once matched and burning; other lights are drawn even
                // before they are matched.
                if (lit.Type!.Fire && !(lit.Known && lit.Burning)) continue;
                // In a near zone, a light is drawn only while its instance is held.
                if (zone.Near && lit.Instance == null) continue;
                if (_count == _glows.Length) Array.Resize(ref _glows, _glows.Length * 2);
                var type = lit.Type;
                var colour = type.Colour;
                // Lights without game lights keep the Far they already had.
                if (lit.Game != null) lit.Far = 1f - GameShare(lit.Game, type);
                lit.Flame = GameDraws(lit.Parts) ? 0f : 1f;
                var far = lit.Far * Accessible(type, out var flicker);
                lit.Index = _count;
                // Five Vector4 fields, 80 bytes, match the stride of the buffer below.
                _glows[_count++] = new Glow
                {
                    Position = new Vector4(lit.Position.x, lit.Position.y, lit.Position.z, type.FlameBlue),
                    ColourRange = new Vector4(colour.x, colour.y, colour.z, type.Range),
                    Foot = new Vector4(lit.Piece.Y, far, lit.Flame, 0f),
                    Flame = new Vector4(flicker, type.FlickerSpeed, type.FlameSize.x, type.FlameSize.y),
                    Halo = new Vector4(type.HaloColour.x, type.HaloColour.y, type.HaloColour.z, type.HaloRadius),
                };
            }
        }
        // With nothing to draw, the old buffer is kept and Draw returns early.
        if (_count == 0) return;
        if (_buffer == null || _buffer.count < _count)
        {
            _buffer?.Release();
            // Sized to the array's length, not the count, so the buffer can grow up to that size
            // without another allocation.
            _buffer = new ComputeBuffer(_glows.Length, 80, ComputeBufferType.Structured);
        }
        _buffer.SetData(_glows, 0, 0, _count);
        // Slots may have moved, so the seen rows are filled again from the first frame.
        _seenFrames = 0;
    }

    private void Draw(Camera camera, float distance, FarSurface surface)
    {
        var night = NightShare();
        // Cleared every frame, even when nothing is drawn, so the camera's command buffer never
        // replays an old draw.
        _seenDraw.Clear();
        if (_count == 0 || camera == null) return;
        // The flames pass gets GlowStrength in x; the glow pass gets 0 in x and the albedo weight
        // in w.
        var flames = new Vector4(GlowStrength, distance, 0.5f, 0f);
        DrawSeen(camera, night, flames, surface);
        Draw(_material!, _props, camera, night, new Vector4(0f, distance, 0.5f, GlowAlbedo), surface);
        Draw(_flames!, _flameProps, camera, night, flames, surface);
        DrawBeams(camera, distance);
    }

    /// <summary>Draws the beam meshes of the lights whose flames are drawn, fading out towards
    /// the beam reach.</summary>
    private void DrawBeams(Camera camera, float distance)
    {
        var eye = camera.transform.position;
        // Beams stop at whichever is nearer, the beam reach or the drawn distance.
        var reach = Mathf.Min(BeamReach, distance);
        foreach (var zone in _zones.Values)
        {
            foreach (var lit in zone.Lights)
            {
                var type = lit.Type!;
                // Skips lights without a beam mesh, lights not uploaded, and lights whose flame
                // the game is drawing.
                if (type.BeamMesh == null || lit.Index < 0 || _glows[lit.Index].Foot.z < 0.5f) continue;
                // The beam is placed from the piece's own origin, rotation and scale, then its
                // type's local matrix.
                var at = new Vector3(lit.Piece.X, lit.Piece.Y, lit.Piece.Z);
                var away = (at - eye).magnitude;
                if (away >= reach) continue;
                // With a reach of 650, beams are full out to about 433 metres. At about 542 metres
                // the inverse lerp is 0.5, smoothstep stays at 0.5, and the fade is 0.5.
                var fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(reach * BeamFullShare, reach, away));
                var matrix = Matrix4x4.TRS(at,
                    new Quaternion(lit.Piece.Qx, lit.Piece.Qy, lit.Piece.Qz, lit.Piece.Qw),
                    new Vector3(lit.Piece.ScaleX, lit.Piece.ScaleY, lit.Piece.ScaleZ)) * type.BeamLocal;
                for (var i = 0; i < type.BeamMaterials.Length && i < type.BeamMesh.subMeshCount; i++)
                {
                    var material = type.BeamMaterials[i];
                    if (material == null) continue;
                    var render = new RenderParams(material)
                    {
                        camera = camera,
                        layer = _layer,
                        shadowCastingMode = ShadowCastingMode.Off,
                        receiveShadows = false,
                        lightProbeUsage = LightProbeUsage.Off,
                        reflectionProbeUsage = ReflectionProbeUsage.Off,
                    };
                    if (material.HasProperty(BeamColorId))
                    {
                        var colour = material.GetColor(BeamColorId);
                        // In linear colour space the colour is scaled in linear terms and
                        // converted back; alpha keeps its own value.
                        var faded = QualitySettings.activeColorSpace == ColorSpace.Linear
                            ? (colour.linear * fade).gamma
                            : colour * fade;
                        faded.a = colour.a;
                        _beamProps.SetColor(BeamColorId, faded);
                        render.matProps = _beamProps;
                    }
                    Graphics.RenderMesh(ref render, type.BeamMesh, i, matrix);
                }
            }
        }
    }

    /// <summary>Draws the flames into a row of the seen texture on the camera's command buffer,
    /// a row per frame in turn.</summary>
    private void DrawSeen(Camera camera, float night, Vector4 flames, FarSurface surface)
    {
        if (camera != _seenCamera)
        {
            // Moving to another camera takes the command buffer off the previous one first.
            LeaveCamera();
            camera.AddCommandBuffer(SeenAt, _seenDraw);
            _seenCamera = camera;
            _seenFrames = 0;
        }
        // Width is the next power of two of the glow count, capped by the device limit. For
        // example, 100 glows need 128.
        var width = Mathf.Min(Mathf.NextPowerOfTwo(_count), SystemInfo.maxTextureSize);
        // The texture only grows; a smaller count keeps the wider texture.
        if (_seen == null || _seen.width < width)
        {
            ReleaseSeen();
            _seen = new RenderTexture(width, SeenRows, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            {
                name = "FarLands flames seen",
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.HideAndDontSave,
            };
            _seenFrames = 0;
        }
        // With no flame strength, the rows are marked empty and nothing is drawn into them.
        if (flames.x <= 0f)
        {
            _seenFrames = 0;
            _seenRows = new Vector4(_seen.width, 0f, 0f, 0f);
            return;
        }
        // The row cycles from 0 to 7. On the third frame after a reset, the row is 2 and three
        // rows count as filled.
        var row = _seenFrames++ % SeenRows;
        _seenRows = new Vector4(_seen.width, Mathf.Min(_seenFrames, SeenRows), row, 0f);
        Bind(_seenProps, camera, night, flames, surface);
        // Only this pass sets the fourth component to 1; the other passes bind the rows with 0
        // there.
        _seenProps.SetVector(GlowRowsId, new Vector4(_seenRows.x, _seenRows.y, _seenRows.z, 1f));
        _seenDraw.SetRenderTarget(_seen);
        // Six vertices per instance make two triangles, one quad for each glow.
        _seenDraw.DrawProcedural(Matrix4x4.identity, _material!, SeenPass, MeshTopology.Triangles, 6, _count, _seenProps);
    }

    private void LeaveCamera()
    {
        if (_seenCamera != null) _seenCamera.RemoveCommandBuffer(SeenAt, _seenDraw);
        _seenCamera = null;
    }

    /// <summary>
    /// The next DrawSeen attaches the command buffer again, because the camera is forgotten here.
    /// </summary>
    public void Suspend()
    {
        LeaveCamera();
        _seenDraw.Clear();
        _seenFrames = 0;
    }

    private void ReleaseSeen()
    {
        if (_seen == null) return;
        _seen.Release();
        // Release frees the GPU memory; Destroy removes the texture object itself.
        UnityEngine.Object.Destroy(_seen);
        _seen = null;
    }

    private void Draw(Material material, MaterialPropertyBlock props, Camera camera, float night,
        Vector4 glowLight, FarSurface surface)
    {
        Bind(props, camera, night, glowLight, surface);
        var render = new RenderParams(material)
        {
            camera = camera,
            layer = _layer,
            worldBounds = WorldEdge.DrawBounds(),
            matProps = props,
            shadowCastingMode = ShadowCastingMode.Off,
            receiveShadows = false,
            lightProbeUsage = LightProbeUsage.Off,
            reflectionProbeUsage = ReflectionProbeUsage.Off,
        };
        // The same six vertices per instance as the seen pass, one instance per uploaded glow.
        Graphics.RenderPrimitives(ref render, MeshTopology.Triangles, 6, _count);
    }

    private void Bind(MaterialPropertyBlock props, Camera camera, float night, Vector4 glowLight,
        FarSurface surface)
    {
        props.SetBuffer(GlowsId, _buffer);
        props.SetTexture(GlowSeenId, _seen);
        props.SetVector(GlowRowsId, _seenRows);
        // The size of one pixel at unit distance. A 60 degree field of view at 1080 pixels high
        // gives about 0.00107.
        props.SetFloat(GlowPixelId, 2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / camera.pixelHeight);
        // The last component is 0 while flashing lights are reduced, and 1 otherwise.
        props.SetVector(GlowId, new Vector4(GlowBlurPixels, Falloff, night, _reduceFlashing ? 0f : 1f));
        props.SetVector(GlowLightId, glowLight);
        props.SetVector(GlowWaterId, new Vector2(GlowStreak, GlowRipple));
        props.SetFloat(HideId, surface.Hide);
        props.SetFloat(DeferredId, camera.actualRenderingPath == RenderingPath.DeferredShading ? 1f : 0f);
        // Unity's fog modes start at 1, so 0 here stands for no fog.
        props.SetVector(GlowFogId, new Vector4(RenderSettings.fog ? (int)RenderSettings.fogMode : 0f,
            Pierce, FarLandsAir.OwnsFog ? 1f : 0f, 30f));
    }

    /// <summary>How much of the day is not full daylight, weighted over night, noon, dawn and
    /// dusk (1 without an environment).</summary>
    internal static float NightShare()
    {
        var env = EnvMan.instance;
        if (env == null) return 1f;
        var day = env.GetDayFraction();
        // Night is 1 at the start and end of the day and reaches 0 at a quarter and three
        // quarters, eased by a square root; noon peaks at the day's middle.
        var night = Mathf.Pow(Mathf.Max(1f - Mathf.Clamp01(day / 0.25f), Mathf.Clamp01((day - 0.75f) / 0.25f)), 0.5f);
        var noon = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(day - 0.5f) / 0.25f), 0.5f);
        // Dawn and dusk are tents around 0.26 and 0.74, whose widths come from the environment's
        // horizon transition fields.
        var dawn = Mathf.Min(Mathf.Clamp01(1f - (day - 0.26f) / -env.m_sunHorizonTransitionL),
            Mathf.Clamp01(1f - (day - 0.26f) / env.m_sunHorizonTransitionH));
        var dusk = Mathf.Min(Mathf.Clamp01(1f - (day - 0.74f) / -env.m_sunHorizonTransitionH),
            Mathf.Clamp01(1f - (day - 0.74f) / env.m_sunHorizonTransitionL));
        var sum = night + noon + dawn + dusk;
        // Also catches a NaN sum. At day 0.5, where noon is 1 and night 0, the result is 0 when
        // dawn and dusk are both 0.
        if (!(sum > 0f)) return 1f;
        return 1f - noon / sum;
    }

    public void Dispose()
    {
        // Detaches the command buffer from the camera before releasing it.
        LeaveCamera();
        _seenDraw.Release();
        ReleaseSeen();
        _buffer?.Release();
        _buffer = null;
        _zones.Clear();
        if (_material != null) UnityEngine.Object.Destroy(_material);
        if (_flames != null) UnityEngine.Object.Destroy(_flames);
    }

    /// <summary>One light's entry in the glow buffer.</summary>
    private struct Glow
    {
        /// <summary>
        /// Five Vector4 fields, 80 bytes, the stride Upload gives the compute buffer.
        /// </summary>
        public Vector4 Position, ColourRange, Foot, Flame, Halo;
    }
}

/*
 * Tracks, zone by zone, the placed pieces whose prefab has a glow type, and draws the lit ones far
 * off as instanced glow quads and flames, plus the game's own beam meshes. Set and Forget replace
 * or drop a zone's lights and mark the set dirty. Each frame Tick matches at most one zone's
 * unfound pieces to their networked objects, re-reads every found light once a second, and then
 * either rebuilds the whole glow buffer or patches single entries. Each light's Index ties it to
 * its slot in both the _glows array and the compute buffer, and is -1 while it has none. The seen
 * texture is written by a command buffer on the current camera, and the glow and flame draws read
 * it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands
{
    /// <summary>
    /// Owns two materials, a compute buffer, a render texture and a command buffer attached to a
    /// camera, so Dispose must run for them to be freed and detached.
    /// </summary>
    internal sealed class FarLights : IDisposable
    {
        /// <summary>
        /// Seconds of unscaled time between two runs of Check.
        /// </summary>
        private const float CheckEvery = 1f;
        /// <summary>
        /// Seconds before FindOne searches a zone with unfound lights again.
        /// </summary>
        private const float LookAgain = 10f;

        // The share of the beam reach at which beams start to fade.
        private const float BeamFullShare = 2f / 3f;

        /// <summary>
        /// Maps a prefab to its glow type; a null from it means the piece gives no light and is
        /// skipped.
        /// </summary>
        private readonly GlowTypes _types;

        private const int FlamesQueue = 3050;
        /// <summary>
        /// The seen texture keeps one row per frame in a ring, so up to this many frames of results
        /// are held at once.
        /// </summary>
        private const int SeenRows = 8;
        /// <summary>
        /// The pass of the glow material that the seen draw uses.
        /// </summary>
        private const int SeenPass = 3;
        /// <summary>
        /// The seen command buffer runs at this camera event, before the camera's forward
        /// transparent stage.
        /// </summary>
        private const CameraEvent SeenAt = CameraEvent.BeforeForwardAlpha;

        private readonly Material _material;
        private readonly Material _flames;
        /// <summary>
        /// One column per light; rebuilt only when a wider one is needed.
        /// </summary>
        private RenderTexture _seen;
        private Camera _seenCamera;
        /// <summary>
        /// Frames written since the history was last reset; it picks the ring slot and the count of
        /// filled rows.
        /// </summary>
        private int _seenFrames;
        /// <summary>
        /// Sent to the shader as texture width, rows filled and current slot; w is 1 only for the
        /// seen pass itself.
        /// </summary>
        private Vector4 _seenRows;
        /// <summary>
        /// The piece layer, or layer 0 when the game has none by that name.
        /// </summary>
        private readonly int _layer;

        /// <summary>
        /// One placed light. Id is only valid while Known; Instance, Game and Parts are set only
        /// while the game has the piece loaded.
        /// </summary>
        private sealed class Lit
        {
            public GlowType Type;
            public Vector3 Position;
            public PlacedPiece Piece;
            public ZDOID Id;
            public bool Known;
            /// <summary>
            /// Only read for fire types, and only meaningful once Known.
            /// </summary>
            public bool Burning;
            public GameObject Instance;
            public Light[] Game;
            public Renderer[] Parts;
            /// <summary>
            /// One minus the share of their range that the game's own lights still reach; 1
            /// whenever Game is null, since a change of instance resets it.
            /// </summary>
            public float Far = 1f;
            /// <summary>
            /// 1 while the mod draws the flame, 0 while the game's own renderers are visible.
            /// </summary>
            public float Flame = 1f;
            /// <summary>
            /// Slot in _glows and the buffer, or -1 when the last upload gave it none.
            /// </summary>
            public int Index = -1;
        }

        private sealed class ZoneLights
        {
            /// <summary>
            /// True while any of the zone's lights is not Known.
            /// </summary>
            public bool Unknown;
            /// <summary>
            /// Unscaled time before which FindOne passes this zone by.
            /// </summary>
            public float LookAt;
            public readonly List<Lit> Lights = new List<Lit>();
        }

        /// <summary>
        /// One element of the structured buffer, five Vector4s packed in this order, so its layout
        /// must match what the shader reads. Foot holds the piece's height, the far scale and the
        /// flame flag; the w of Position and ColourRange hold flame blue and range.
        /// </summary>
        private struct Glow
        {
            public Vector4 Position;
            public Vector4 ColourRange;
            public Vector4 Foot;
            public Vector4 Flame;
            public Vector4 Halo;
        }

        /// <summary>
        /// Keyed by zone coordinates; each value holds only glowing pieces, never an empty list.
        /// </summary>
        private readonly Dictionary<(int X, int Z), ZoneLights> _zones = new Dictionary<(int X, int Z), ZoneLights>();
        /// <summary>
        /// Scratch set of prefabs still unfound, reused by FindOne.
        /// </summary>
        private readonly HashSet<int> _looking = new HashSet<int>();
        /// <summary>
        /// Found lights with cached game lights, rebuilt by each Check and followed every frame by
        /// Follow.
        /// </summary>
        private readonly List<Lit> _held = new List<Lit>();

        private ComputeBuffer _buffer;
        /// <summary>
        /// Starts at 64 and doubles when full; it never shrinks.
        /// </summary>
        private Glow[] _glows = new Glow[64];
        /// <summary>
        /// Entries in the buffer, and the instance count of every draw.
        /// </summary>
        private int _count;
        /// <summary>
        /// When set, the next Tick rebuilds every entry through Upload instead of patching with
        /// Follow.
        /// </summary>
        private bool _dirty;
        private float _nextCheck;

        // The console's glow test version last uploaded; it is polled every frame
        // and uploads once per change.
        private int _testVersion;

        /// <summary>
        /// Cached setting; a change seen in Check marks the set dirty, since Accessible depends on
        /// it.
        /// </summary>
        private bool _reduceFlashing;

        /// <summary>
        /// Sent to the shader as the y of _Glow.
        /// </summary>
        public float Falloff { get; set; } = 1.5f;
        /// <summary>
        /// The furthest distance, in world units, at which beams are drawn; DrawBeams also caps it
        /// by the draw distance.
        /// </summary>
        public float BeamReach { get; set; } = 650f;

        /// <summary>
        /// Each draw has its own block, so binding one cannot change the values set on another,
        /// such as the seen pass's rows.
        /// </summary>
        private readonly MaterialPropertyBlock _props = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock _flameProps = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock _seenProps = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock _beamProps = new MaterialPropertyBlock();
        /// <summary>
        /// Cleared at the start of every Draw and recorded again by DrawSeen.
        /// </summary>
        private readonly CommandBuffer _seenDraw = new CommandBuffer { name = "FarLands flames seen" };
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
        /// <summary>
        /// Bounds given to the procedural draws, 40000 units wide about the origin, so culling
        /// keeps them.
        /// </summary>
        private static readonly Bounds World = new Bounds(Vector3.zero, Vector3.one * 40000f);

        /// <summary>
        /// When the shader is missing or unsupported, both materials stay null and Tick returns at
        /// once from then on.
        /// </summary>
        public FarLights(GlowTypes types)
        {
            _types = types;

            Shader shader = ShaderBundle.Load<Shader>("Assets/Shaders/FarGlow.shader");
            if (shader == null || !shader.isSupported)
            {
                FarLandsPlugin.Log.LogWarning("FarLands' glow shader is unavailable: the far fires and lamps stay dark.");
                return;
            }

            _material = new Material(shader) { name = "FarLands glow", hideFlags = HideFlags.HideAndDontSave };

            // The flames draw after the opaque queue has laid depth in front of them.
            _flames = new Material(shader) { name = "FarLands flames", hideFlags = HideFlags.HideAndDontSave, renderQueue = FlamesQueue };

            int piece = LayerMask.NameToLayer("piece");
            _layer = piece >= 0 ? piece : 0;
        }

        // Both lists are this zone's own, so placing or ruining anything else in the
        // world cannot reach these lights. An unchanged placement keeps what has
        // already been learnt about it.
        public void Set(int x, int z, PlacedPiece[] pieces, PlacedPiece[] glows)
        {
            // was is null for a zone that has not been set before.
            _zones.TryGetValue((x, z), out ZoneLights was);
            ZoneLights now = null;

            // now is created only once a piece with a glow type is met; both arrays add to the
            // same zone.
            Add(pieces, was, ref now);
            Add(glows, was, ref now);

            // A zone with no glowing pieces is dropped rather than kept empty.
            if (now == null)
            {
                Forget(x, z);
                return;
            }

            // The whole zone is replaced, but lights matching an earlier piece carry over their
            // Lit with its Id, Known and cached instance.
            _zones[(x, z)] = now;
            _dirty = true;
        }

        /// <summary>
        /// A piece equal to one in the previous list reuses that Lit; otherwise its light's
        /// position is the type's local offset scaled by the piece's scale, rotated by its rotation
        /// and added to its position. For example an offset of (0, 1, 0) on a piece scaled by 2 and
        /// not rotated sits 2 units above it.
        /// </summary>
        private void Add(PlacedPiece[] pieces, ZoneLights was, ref ZoneLights now)
        {
            foreach (PlacedPiece p in pieces)
            {
                GlowType type = _types.Get(p.Prefab);
                if (type == null)
                {
                    continue;
                }

                now = now ?? new ZoneLights();
                Lit old = was != null ? Same(was, p) : null;
                if (old == null)
                {
                    var rotation = new Quaternion(p.Qx, p.Qy, p.Qz, p.Qw);
                    var local = Vector3.Scale(type.Local, new Vector3(p.ScaleX, p.ScaleY, p.ScaleZ));
                    old = new Lit { Type = type, Piece = p, Position = new Vector3(p.X, p.Y, p.Z) + rotation * local };
                }

                // New lights are never Known, so a zone with any new or still unfound light is
                // searched by FindOne.
                if (!old.Known)
                {
                    now.Unknown = true;
                }

                now.Lights.Add(old);
            }
        }

        /// <summary>
        /// Marks dirty only when the zone was actually held.
        /// </summary>
        public void Forget(int x, int z)
        {
            if (_zones.Remove((x, z)))
            {
                _dirty = true;
            }
        }

        /// <summary>
        /// Linear search that returns the first Lit whose piece equals p.
        /// </summary>
        private static Lit Same(ZoneLights zone, PlacedPiece p)
        {
            foreach (Lit lit in zone.Lights)
            {
                if (lit.Piece.Equals(p))
                {
                    return lit;
                }
            }

            return null;
        }

        /// <summary>
        /// Order matters: FindOne and Check may set _dirty, and Upload runs before Draw so the draw
        /// sees the current buffer. Follow runs only when no upload happened, because Upload
        /// already sets Far and Flame afresh.
        /// </summary>
        public void Tick(Camera camera, float distance, FarSurface surface)
        {
            if (_material == null || ZDOMan.instance == null || ZNet.instance == null)
            {
                return;
            }

            // Unscaled time drives the timers; network time in ticks drives the fuel sums in
            // Burning.
            float now = Time.unscaledTime;
            long time = ZNet.instance.GetTime().Ticks;

            FindOne(now, time);

            if (now >= _nextCheck)
            {
                _nextCheck = now + CheckEvery;
                Check(now, time);
            }

            if (_testVersion != FarLandsDiagnostics.GlowTestVersion)
            {
                _testVersion = FarLandsDiagnostics.GlowTestVersion;
                _dirty = true;
            }

            if (_dirty)
            {
                Upload();
            }
            else
            {
                // Follow is told flames are wanted whenever the night share is above zero.
                Follow(NightShare() > 0f);
            }

            Draw(camera, distance, surface);
        }

        // One sector is read per tick, and only one that holds a lit piece that
        // has not yet been found.
        private void FindOne(float now, long time)
        {
            foreach (KeyValuePair<(int X, int Z), ZoneLights> pair in _zones)
            {
                ZoneLights zone = pair.Value;
                if (!zone.Unknown || now < zone.LookAt)
                {
                    continue;
                }

                zone.LookAt = now + LookAgain;

                List<ZDO>[] sectors = ZoneTrees.Sectors();
                // The bounds check keeps an index outside the array from being read; nothing is
                // searched this tick, and the zone keeps its later LookAt.
                uint index = ZoneSystem.SectorToIndex(new Vector2s(pair.Key.X, pair.Key.Z)).Sector;
                List<ZDO> area = index < (uint)sectors.Length ? sectors[index] : null;
                if (area == null)
                {
                    break;
                }

                // Only prefabs still missing are looked for, so other objects in the sector are
                // passed by with one set lookup.
                _looking.Clear();
                foreach (Lit l in zone.Lights)
                {
                    if (!l.Known)
                    {
                        _looking.Add(l.Piece.Prefab);
                    }
                }

                foreach (ZDO z in area)
                {
                    int prefab = z.GetPrefab();
                    if (!_looking.Contains(prefab))
                    {
                        continue;
                    }

                    Vector3 at = z.GetPosition();
                    foreach (Lit l in zone.Lights)
                    {
                        // A match needs the prefab and the exact stored coordinates, so an object
                        // not at its piece's position is never found.
                        if (l.Known || l.Piece.Prefab != prefab || at.x != l.Piece.X || at.y != l.Piece.Y || at.z != l.Piece.Z)
                        {
                            continue;
                        }

                        l.Id = z.m_uid;
                        l.Known = true;
                        // A fire found here is judged at once, rather than glowing
                        // until the next check when it is really out.
                        l.Burning = !l.Type.Fire || Burning(z, l.Type, time);
                        _dirty = true;
                        // Each object fills at most one light.
                        break;
                    }
                }

                // The zone stays unknown while any of its lights is unfound, and is looked at
                // again after LookAgain.
                bool any = false;
                foreach (Lit l in zone.Lights)
                {
                    any |= !l.Known;
                }

                zone.Unknown = any;
                break;
            }
        }

        /// <summary>
        /// Re-reads every found light and counts them for the diagnostics: held counts all, unknown
        /// counts only unfound fires, and lit counts lights that are not fires plus burning fires.
        /// </summary>
        private void Check(float now, long time)
        {
            int held = 0, lit = 0, unknown = 0;
            if (Settings.ReduceFlashingLights != _reduceFlashing)
            {
                _reduceFlashing = Settings.ReduceFlashingLights;
                _dirty = true;
            }

            // _held is rebuilt from scratch, so a light whose instance has gone drops out of
            // Follow here.
            _held.Clear();
            ZNetScene scene = ZNetScene.instance;

            foreach (ZoneLights zone in _zones.Values)
            {
                foreach (Lit l in zone.Lights)
                {
                    held++;

                    if (l.Known)
                    {
                        // A lit piece is re-read every check, because its state and
                        // its remaining fuel both change while nobody is there.
                        ZDO z = ZDOMan.instance.GetZDO(l.Id);
                        bool burning = z != null && (!l.Type.Fire || Burning(z, l.Type, time));
                        // The object is gone: the light is unfound again and its zone is due at
                        // once in the next FindOne.
                        if (z == null)
                        {
                            l.Known = false;
                            zone.Unknown = true;
                            zone.LookAt = now;
                        }

                        if (burning != l.Burning || z == null)
                        {
                            _dirty = true;
                        }

                        l.Burning = burning;

                        // An instance is only looked up while the object exists and the scene is
                        // present.
                        GameObject instance = z != null && scene != null ? scene.FindInstance(l.Id) : null;
                        // On a change of instance, its lights and all renderers, including
                        // inactive ones, are cached again and Far restarts at 1.
                        if (instance != l.Instance)
                        {
                            l.Instance = instance;
                            l.Game = instance != null ? GameLights(instance.transform, l.Type) : null;
                            l.Parts = instance != null ? instance.GetComponentsInChildren<Renderer>(true) : null;
                            l.Far = 1f;
                            _dirty = true;
                        }

                        if (l.Game != null)
                        {
                            // Followed between the checks, because the game's own
                            // lights change their range from frame to frame.
                            _held.Add(l);
                        }
                    }

                    if (l.Type.Fire && !l.Known)
                    {
                        unknown++;
                    }
                    else if (!l.Type.Fire || l.Burning)
                    {
                        lit++;
                    }
                }
            }

            FarLandsDiagnostics.LightsHeld = held;
            FarLandsDiagnostics.LightsLit = lit;
            FarLandsDiagnostics.LightsUnknown = unknown;
        }

        // The game's own lights on a placed instance, by the paths its type lists;
        // null where one is missing.
        private static Light[] GameLights(Transform root, GlowType type)
        {
            // One entry per listed path; an empty path means the root itself, and an entry stays
            // null when the path or its Light is missing.
            var result = new Light[type.GameLights.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Transform found = type.GameLights[i].Item1.Length == 0 ? root : root.Find(type.GameLights[i].Item1);
                result[i] = found != null ? found.GetComponent<Light>() : null;
            }

            return result;
        }

        // The furthest its game's own lights reach, as a share of each of their
        // ranges: the biggest flame must be gone for a placement to take the glow,
        // not just one light of it. Zero when there are none, or they are off.
        internal static float GameShare(Light[] lights, GlowType type)
        {
            float share = 0f;
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                float range = type.GameLights[i].Item2;
                if (light != null && light.enabled && range > 0f && light.gameObject.activeInHierarchy)
                {
                    share = Mathf.Max(share, Mathf.Clamp01(light.range / range));
                }
            }

            return share;
        }

        // Whether anything the game draws for a placement is on the screen now,
        // so that its flame is left where the game has put it. False when there
        // is nothing to look for.
        internal static bool GameDraws(Renderer[] parts)
        {
            if (parts == null)
            {
                return false;
            }

            foreach (Renderer part in parts)
            {
                if (part != null && part.isVisible)
                {
                    return true;
                }
            }

            return false;
        }

        // Between the checks: hides a flame the instant its placement is on the
        // screen, and takes back the share of its range the game still lights.
        private void Follow(bool flames)
        {
            foreach (Lit l in _held)
            {
                if (l.Index < 0)
                {
                    continue;
                }

                float far = 1f - GameShare(l.Game, l.Type);

                // The flame is only given to the mod once its placement is not on
                // the screen at all, so the two are never drawn together.
                float flame = !flames && l.Type.BeamMesh == null ? l.Flame : (GameDraws(l.Parts) ? 0f : 1f);

                // Small changes are let be, but either end is always reached.
                bool same = Math.Abs(far - l.Far) < 0.01f && (far > 0f || l.Far == 0f) && (far < 1f || l.Far == 1f);
                if (same && flame == l.Flame)
                {
                    continue;
                }

                if (!same)
                {
                    l.Far = far;
                }

                l.Flame = flame;
                // Written the same way Upload writes Foot.y, so a patch and a full rebuild agree.
                _glows[l.Index].Foot.y = l.Far * Accessible(l.Type, out _);
                _glows[l.Index].Foot.z = flame;
                _buffer.SetData(_glows, l.Index, l.Index, 1);
            }
        }

        // The game's own flicker as the reduced flashing setting leaves it: off,
        // steady at full strength, or steady at its flash multiplier.
        private float Accessible(GlowType type, out float flicker)
        {
            flicker = type.FlickerIntensity;
            if (!_reduceFlashing)
            {
                return 1f;
            }

            switch (type.FlashSetting)
            {
                case LightFlicker.LightFlashSettings.Off:
                    flicker = 0f;
                    return 0f;
                case LightFlicker.LightFlashSettings.AlwaysOn:
                    flicker = 0f;
                    return type.Intensity > 0f ? 1f / type.Intensity : 0f;
                case LightFlicker.LightFlashSettings.OnIncludeFade:
                    flicker = 0f;
                    return type.FlashMultiplier;
                default:
                    return type.FlashMultiplier;
            }
        }

        /// <summary>
        /// A missing state counts as 1 and any other state as out. Fuel drops by the elapsed
        /// seconds over SecPerFuel since the stored last time; a missing last time gives no time
        /// elapsed, and time running backwards is ignored. For example fuel 2, 100 seconds per fuel
        /// and 150 seconds gone leave 0.5, so it still burns. Infinite fuel burns whenever the
        /// state is 1.
        /// </summary>
        internal static bool Burning(ZDO z, GlowType type, long now)
        {
            if (z.GetInt(ZDOVars.s_state, 1) != 1)
            {
                return false;
            }

            float fuel = z.GetFloat(ZDOVars.s_fuel, 0f);
            if (!type.InfiniteFuel && type.SecPerFuel > 0f)
            {
                double seconds = (now - z.GetLong(ZDOVars.s_lastTime, now)) / (double)TimeSpan.TicksPerSecond;
                if (seconds > 0d)
                {
                    fuel -= (float)(seconds / type.SecPerFuel);
                }
            }

            return fuel > 0f || type.InfiniteFuel;
        }

        /// <summary>
        /// Rebuilds every entry from scratch. Each Index is reset first, so lights left out keep
        /// -1, and fires that are unfound or out get no slot.
        /// </summary>
        private void Upload()
        {
            _dirty = false;
            _count = 0;

            foreach (ZoneLights zone in _zones.Values)
            {
                foreach (Lit l in zone.Lights)
                {
                    l.Index = -1;
                    if (l.Type.Fire && (!l.Known || !l.Burning))
                    {
                        continue;
                    }

                    if (_count == _glows.Length)
                    {
                        Array.Resize(ref _glows, _glows.Length * 2);
                    }

                    GlowType type = l.Type;
                    Vector3 colour = type.Colour;
                    // Without cached game lights Far keeps its value, which is then 1.
                    if (l.Game != null)
                    {
                        l.Far = 1f - GameShare(l.Game, type);
                    }

                    l.Flame = GameDraws(l.Parts) ? 0f : 1f;
                    float far = l.Far * Accessible(type, out float flicker);
                    l.Index = _count;
                    _glows[_count++] = new Glow
                    {
                        Position = new Vector4(l.Position.x, l.Position.y, l.Position.z, type.FlameBlue),
                        ColourRange = new Vector4(colour.x, colour.y, colour.z, type.Range),
                        Foot = new Vector4(l.Piece.Y, far, l.Flame, 0f),
                        Flame = new Vector4(flicker, type.FlickerSpeed, type.FlameSize.x, type.FlameSize.y),
                        Halo = new Vector4(type.HaloColour.x, type.HaloColour.y, type.HaloColour.z, type.HaloRadius)
                    };
                }
            }

            // The console's glow test points, each drawn as a plain flame.
            foreach (Vector3 p in FarLandsDiagnostics.GlowTestPoints)
            {
                if (_count == _glows.Length)
                {
                    Array.Resize(ref _glows, _glows.Length * 2);
                }

                _glows[_count++] = new Glow
                {
                    Position = new Vector4(p.x, p.y, p.z, 0.3f),
                    ColourRange = new Vector4(1.5f, 0.51f, 0.3f, 10f),
                    Foot = new Vector4(p.y, 0f, 1f, 0f),
                    Flame = new Vector4(0f, 0f, FarLandsDiagnostics.GlowTestFlame.x, FarLandsDiagnostics.GlowTestFlame.y),
                    Halo = new Vector4(0.025f, 0.012f, 0.005f, 0.5f)
                };
            }

            // With no entries the old buffer is left as it is; Draw returns before using it.
            if (_count == 0)
            {
                return;
            }

            // Sized to the array's capacity, which is at least the count, so it grows in doubling
            // steps and never shrinks.
            if (_buffer == null || _buffer.count < _count)
            {
                _buffer?.Release();
                _buffer = new ComputeBuffer(_glows.Length, Marshal.SizeOf(typeof(Glow)), ComputeBufferType.Structured);
            }

            _buffer.SetData(_glows, 0, 0, _count);
            // Slots may now belong to other lights, so the seen history starts over.
            _seenFrames = 0;
        }

        private void Draw(Camera camera, float distance, FarSurface surface)
        {
            float night = NightShare();
            float glow = FarLandsDiagnostics.GlowStrength * night;

            // The counts are cleared first, so that a pass that draws nothing
            // shows none.
            FarLandsDiagnostics.LightsDrawn = FarLandsDiagnostics.BeamsDrawn = 0;
            _seenDraw.Clear();

            // The seen command buffer was just cleared, so with nothing to draw the camera runs it
            // empty.
            if (_count == 0 || camera == null)
            {
                return;
            }

            // x is the glow strength scaled by night, y the draw distance and z the slack; the
            // light pass gets 0 in x and the albedo in w only while GlowLit is on.
            var flames = new Vector4(glow, distance, FarLandsDiagnostics.GlowSlack, 0f);
            // Recorded first, so the shared rows are updated before the two passes below bind
            // them.
            DrawSeen(camera, night, flames, surface);

            var glowLight = new Vector4(0f, distance, FarLandsDiagnostics.GlowSlack,
                FarLandsDiagnostics.GlowLit ? FarLandsDiagnostics.GlowAlbedo : 0f);
            Draw(_material, _props, camera, night, glowLight, surface);
            Draw(_flames, _flameProps, camera, night, flames, surface);
            DrawBeams(camera, distance);

            FarLandsDiagnostics.LightsDrawn = _count;
        }

        // A light's beam draws the game's own mesh and materials, and fades out
        // over the last third of its reach from this camera.
        private void DrawBeams(Camera camera, float distance)
        {
            var props = _beamProps;

            int drawn = 0;
            Vector3 eye = camera.transform.position;
            float beam = Mathf.Min(BeamReach, distance);
            foreach (ZoneLights zone in _zones.Values)
            {
                foreach (Lit l in zone.Lights)
                {
                    GlowType type = l.Type;
                    if (type.BeamMesh == null || l.Index < 0 || _glows[l.Index].Foot.z < 0.5f)
                    {
                        continue;
                    }

                    var center = new Vector3(l.Piece.X, l.Piece.Y, l.Piece.Z);
                    float range = (center - eye).magnitude;
                    if (range >= beam)
                    {
                        continue;
                    }

                    float brightness = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(beam * BeamFullShare, beam, range));
                    // The piece's own position, rotation and scale, followed by the type's local
                    // matrix for the beam.
                    Matrix4x4 local = Matrix4x4.TRS(center,
                        new Quaternion(l.Piece.Qx, l.Piece.Qy, l.Piece.Qz, l.Piece.Qw),
                        new Vector3(l.Piece.ScaleX, l.Piece.ScaleY, l.Piece.ScaleZ)) * type.BeamLocal;
                    // Stops at whichever runs out first, materials or sub-meshes.
                    for (int m = 0; m < type.BeamMaterials.Length && m < type.BeamMesh.subMeshCount; m++)
                    {
                        Material material = type.BeamMaterials[m];
                        if (material == null)
                        {
                            continue;
                        }

                        var rp = new RenderParams(material)
                        {
                            camera = camera,
                            layer = _layer,
                            shadowCastingMode = ShadowCastingMode.Off,
                            receiveShadows = false,
                            lightProbeUsage = LightProbeUsage.Off,
                            reflectionProbeUsage = ReflectionProbeUsage.Off
                        };
                        // Only materials with a colour are dimmed; in linear colour space the
                        // scale is applied to the linear colour and turned back, and alpha is
                        // kept.
                        if (material.HasProperty(BeamColorId))
                        {
                            Color source = material.GetColor(BeamColorId);
                            Color tinted = QualitySettings.activeColorSpace == ColorSpace.Linear
                                ? (source.linear * brightness).gamma : source * brightness;
                            tinted.a = source.a;
                            props.SetColor(BeamColorId, tinted);
                            rp.matProps = props;
                        }

                        Graphics.RenderMesh(in rp, type.BeamMesh, m, local);
                    }

                    drawn++;
                }
            }

            FarLandsDiagnostics.BeamsDrawn = drawn;
        }

        private static readonly int BeamColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// A new camera takes over the command buffer and the old one loses it. Width is the next
        /// power of two above the count, 37 lights giving 64.
        /// </summary>
        private void DrawSeen(Camera camera, float night, Vector4 flames, FarSurface surface)
        {
            if (camera != _seenCamera)
            {
                LeaveCamera();
                camera.AddCommandBuffer(SeenAt, _seenDraw);
                _seenCamera = camera;
                _seenFrames = 0;
            }

            // One column per light, padded to the next power of two, and never
            // past what the card will hold.
            int width = Mathf.Min(Mathf.NextPowerOfTwo(_count), SystemInfo.maxTextureSize);
            if (_seen == null || _seen.width < width)
            {
                ReleaseSeen();
                _seen = new RenderTexture(width, SeenRows, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                {
                    name = "FarLands flames seen",
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _seenFrames = 0;
            }

            // With no glow there is nothing to judge.
            if (flames.x <= 0f)
            {
                _seenFrames = 0;
                _seenRows = new Vector4(_seen.width, 0f, 0f, 0f);
                return;
            }

            // For example with 9 frames written before, the slot is 1 and all 8 rows count as
            // filled.
            int slot = _seenFrames++ % SeenRows;
            _seenRows = new Vector4(_seen.width, Mathf.Min(_seenFrames, SeenRows), slot, 0f);

            // The same bindings the per-pixel pass reads, against the same
            // view-projection matrix, or the fades would judge a moved camera
            // by where it was.
            Bind(_seenProps, camera, night, flames, surface);
            // w set to 1 marks this as the seen pass; the other passes bind the rows with w at 0.
            _seenProps.SetVector(GlowRowsId, new Vector4(_seenRows.x, _seenRows.y, _seenRows.z, 1f));
            _seenDraw.SetRenderTarget(_seen);
            // Six vertices per instance, one instance per light.
            _seenDraw.DrawProcedural(Matrix4x4.identity, _material, SeenPass, MeshTopology.Triangles, 6, _count, _seenProps);
        }

        private void LeaveCamera()
        {
            if (_seenCamera != null)
            {
                _seenCamera.RemoveCommandBuffer(SeenAt, _seenDraw);
            }

            _seenCamera = null;
        }

        /// <summary>
        /// Frees the texture's memory and destroys the object.
        /// </summary>
        private void ReleaseSeen()
        {
            if (_seen == null)
            {
                return;
            }

            _seen.Release();
            UnityEngine.Object.Destroy(_seen);
            _seen = null;
        }

        /// <summary>
        /// Six vertices per instance, one instance per entry, under the wide World bounds.
        /// </summary>
        private void Draw(Material material, MaterialPropertyBlock props, Camera camera, float night, Vector4 glowLight, FarSurface surface)
        {
            Bind(props, camera, night, glowLight, surface);

            var rp = new RenderParams(material)
            {
                camera = camera,
                layer = _layer,
                worldBounds = World,
                matProps = props,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = ReflectionProbeUsage.Off
            };

            Graphics.RenderPrimitives(in rp, MeshTopology.Triangles, 6, _count);
        }

        private void Bind(MaterialPropertyBlock props, Camera camera, float night, Vector4 glowLight, FarSurface surface)
        {
            props.SetBuffer(GlowsId, _buffer);
            props.SetTexture(GlowSeenId, _seen);
            props.SetVector(GlowRowsId, _seenRows);
            // Height in world units of one pixel per unit of distance: 2 tan(fov / 2) over the
            // pixel height. For example a 60 degree view 1080 pixels high gives about 0.00107.
            props.SetFloat(GlowPixelId, 2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / camera.pixelHeight);
            // x is the blur in pixels, y the falloff, z the night share and w 0 under reduced
            // flashing.
            props.SetVector(GlowId, new Vector4(FarLandsDiagnostics.GlowBlurPixels, Falloff, night, _reduceFlashing ? 0f : 1f));
            props.SetVector(GlowLightId, glowLight);
            props.SetVector(GlowWaterId, new Vector2(FarLandsDiagnostics.GlowStreak, FarLandsDiagnostics.GlowRipple));
            props.SetFloat(HideId, surface.Hide);
            props.SetFloat(DeferredId, camera.actualRenderingPath == RenderingPath.DeferredShading ? 1f : 0f);
            // The x is the fog mode, or 0 when fog is off.
            props.SetVector(GlowFogId, new Vector4(RenderSettings.fog ? (float)RenderSettings.fogMode : 0f, FarLandsDiagnostics.GlowPierce, FarLandsAir.OwnsFog ? 1f : 0f, 30f));
        }

        // Zero at noon, one at night, shared between the night, noon and the
        // game's dusk and dawn gates. Day fraction: midnight 0, sunrise 0.25,
        // noon 0.5, sunset 0.75.
        internal static float NightShare()
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return 1f;
            }

            float day = env.GetDayFraction();
            float sunset = Mathf.Pow(Mathf.Max(1f - Mathf.Clamp01(day / 0.25f), Mathf.Clamp01((day - 0.75f) / 0.25f)), 0.5f);
            float high = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(day - 0.5f) / 0.25f), 0.5f);

            // The game's own horizon transitions around sunrise and sunset.
            const float HorizonTransitionOffset = 0.26f;
            float dusk = Mathf.Min(Mathf.Clamp01(1f - (day - HorizonTransitionOffset) / -env.m_sunHorizonTransitionL),
                Mathf.Clamp01(1f - (day - HorizonTransitionOffset) / env.m_sunHorizonTransitionH));
            float dawn = Mathf.Min(Mathf.Clamp01(1f - (day - (1f - HorizonTransitionOffset)) / -env.m_sunHorizonTransitionH),
                Mathf.Clamp01(1f - (day - (1f - HorizonTransitionOffset)) / env.m_sunHorizonTransitionL));

            float total = sunset + high + dusk + dawn;
            return total > 0f ? 1f - high / total : 1f;
        }

        /// <summary>
        /// Detaches the command buffer before releasing it, frees the texture, buffer and
        /// materials, and zeroes every diagnostic count this class writes.
        /// </summary>
        public void Dispose()
        {
            LeaveCamera();
            _seenDraw.Release();
            ReleaseSeen();
            _buffer?.Release();
            _buffer = null;
            _zones.Clear();

            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
            }

            if (_flames != null)
            {
                UnityEngine.Object.Destroy(_flames);
            }

            FarLandsDiagnostics.BeamsDrawn = FarLandsDiagnostics.LightsDrawn = FarLandsDiagnostics.LightsUnknown = FarLandsDiagnostics.LightsLit = FarLandsDiagnostics.LightsHeld = 0;
        }
    }
}

/*
 * Draws mist banks among a distant forest's trees as one procedural draw per frame, recorded into
 * a command buffer on the rendering camera. Set and Remove keep one array of bank positions per
 * area and mark the set dirty. Draw rebuilds the single GPU buffer from every area when dirty,
 * moves the command buffer and depth request to the current camera, pushes the material's
 * properties and records the draw. OnPostRender empties the buffer after that camera renders, so a
 * frame in which Draw is not called draws no mist. Follow eases the hand-off distance toward the
 * game's mist reach, and the colour is read once from the game's mist particles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands
{
    internal sealed class FarMist : IDisposable
    {
        /// <summary>
        /// Hooks the post-render clear and sets the fallback colour before any game mist exists;
        /// each kind's shape is stored at its kind index, which Set and the shader both use to look
        /// it up.
        /// </summary>
        private FarMist(MistTypes kinds, Shader shader)
        {
            _kinds = kinds;
            _material = new Material(shader) { name = "FarLands mist", hideFlags = HideFlags.HideAndDontSave };
            Camera.onPostRender += OnPostRender;
            SetColor(GameColor, GameTint);
            for (int kind = 0; kind < kinds.Count; kind++) _shapes[kind] = kinds.Shape(kind);
        }

        /// <summary>
        /// The mist banks drawn among a distant forest's trees.
        /// Null when the mod ships no mist kinds or its shader can't draw them: the Mistlands' mist ends where
        /// the game's does.
        /// </summary>
        public static FarMist TryCreate(MistTypes kinds)
        {
            if (kinds == null || kinds.Count == 0) return null;
            Shader shader = ShaderBundle.Load<Shader>(ShaderAsset);
            if (shader == null || !shader.isSupported)
            {
                FarLandsPlugin.Log.LogWarning("The far mist's shader is unavailable: the Mistlands' mist ends where the game's does.");
                return null;
            }
            return new FarMist(kinds, shader);
        }

        private const string ShaderAsset = "Assets/Shaders/FarMist.shader";

        /// <summary>
        /// Fallback albedo and particle tint, used until the game's mist exists and whenever its
        /// renderer material or particle system can't be read.
        /// </summary>
        private static readonly Color GameColor = new Color(0.600f, 0.663f, 0.750f, 1f);
        private static readonly Color GameTint = new Color(0.2965f, 0.3365f, 0.4510f, 1f);
        private const float HandOff = 100f;
        private const float FollowTime = 1.5f;
        private const float SunLight = 1f;
        private const float AmbientLight = 1f;
        private const float Density = 1.5f;
        /// <summary>
        /// The command buffer is added at this event, so a camera change and Dispose must remove it
        /// at the same event.
        /// </summary>
        private const CameraEvent Event = CameraEvent.BeforeImageEffectsOpaque;

        private static readonly int MistsId = Shader.PropertyToID("_Mists");
        private static readonly int KindsId = Shader.PropertyToID("_Kinds");
        private static readonly int EyeId = Shader.PropertyToID("_Eye");
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int FarId = Shader.PropertyToID("_Far");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int LightId = Shader.PropertyToID("_Light");

        /// <summary>How many banks the quota holds right now.</summary>
        public int Held => _count;


        /// <summary>Replaces one area's banks.</summary>
        public void Set(TileKey key, TreeInstance[] instances)
        {
            // Counting first gives each area an array of its exact size; an area with no mist
            // trees is removed rather than stored empty.
            int held = 0;
            foreach (TreeInstance t in instances)
                if (Own(t)) held++;
            if (held == 0)
            {
                if (_cells.Remove(key)) _dirty = true;
                return;
            }
            Vector4[] built = new Vector4[held];
            int at = 0;
            foreach (TreeInstance t in instances)
            {
                if (!Own(t)) continue;
                // By Own's check the kind runs from 0 to Count-1, which indexes _shapes and is
                // stored in w for the shader.
                int kind = t.Type - 220;
                Vector4 shape = _shapes[kind];

                // The shape's z and w are an offset from the tree, rotated by its yaw: with yaw 0
                // and z = 2, w = 0 the bank sits 2 units along +x from the tree, while y is kept
                // as the tree's.
                float cos = Mathf.Cos(t.Yaw), sin = Mathf.Sin(t.Yaw);
                built[at++] = new Vector4(t.X + cos * shape.z + sin * shape.w, t.Y, t.Z - sin * shape.z + cos * shape.w, kind);
            }
            // Only the CPU copy changes here; the dirty flag defers the GPU upload to the next
            // Draw, so many Set calls in a frame cost one Rebuild.
            _cells[key] = built;
            _dirty = true;
        }

        /// <summary>
        /// Mist trees are those whose type lies from 220 up to 220 plus the number of kinds,
        /// exclusive.
        /// </summary>
        private bool Own(TreeInstance t) => t.Type >= 220 && t.Type < 220 + _kinds.Count;

        /// <summary>Drops an area's banks.</summary>
        public void Remove(TileKey key)
        {
            if (_cells.Remove(key)) _dirty = true;
        }

        /// <summary>Draws every bank held.</summary>
        public void Draw(Camera camera, float distance)
        {
            // Rebuilding first makes _count current for both the diagnostics and the instance
            // count of the draw.
            if (_dirty) Rebuild();
            FarLandsDiagnostics.ForestMistAreas = _count;
            // Returning before recording leaves the command buffer as OnPostRender emptied it, so
            // nothing is drawn.
            if (_count == 0 || FarLandsDiagnostics.ForestMistOff) return;
            // When the camera changes, the old camera's depth request and command buffer are
            // dropped before the new one gets both; a null old camera is handed to
            // CameraDepth.Release as it is.
            if (!ReferenceEquals(_depthCamera, camera))
            {
                CameraDepth.Release(_depthCamera, this);
                if (_depthCamera != null) _depthCamera.RemoveCommandBuffer(Event, _cb);
                CameraDepth.Want(camera, this);
                camera.AddCommandBuffer(Event, _cb);
                _depthCamera = camera;
            }

            // The game's mist: its edge is followed, and its colour is read once it exists.
            ParticleMist game = ParticleMist.instance;
            Follow(game);
            // Read only once, so later changes to the game's mist material don't reach the far
            // mist unless a colour override is lifted.
            if (!_colorRead && game != null)
            {
                _colorRead = true;
                Material screen = game.GetComponent<ParticleSystemRenderer>()?.sharedMaterial;
                ParticleSystem system = game.GetComponent<ParticleSystem>();
                Color albedo = screen != null && screen.HasProperty(ColorId) ? screen.GetColor(ColorId) : GameColor;
                // The particle tint is the mean start colour, times the mean colour over lifetime
                // when that module is enabled.
                Color particle = system != null
                    ? Mean(system.main.startColor) * (system.colorOverLifetime.enabled ? Mean(system.colorOverLifetime.color) : Color.white)
                    : GameTint;
                SetColor(albedo, particle);
            }

            // The mist's centre is the game's mist object, else the local player, else the camera.
            Vector3 eye = game != null ? game.transform.position
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
                : camera.transform.position;
            _material.SetBuffer(MistsId, _buffer);
            _material.SetVectorArray(KindsId, _shapes);
            _material.SetVector(EyeId, eye);
            if (FarLandsDiagnostics.MistColorOverride is Color tuned) _material.SetColor(ColorId, tuned);
            else if (_overridden) _colorRead = false;                // put back what was tuned away
            _overridden = FarLandsDiagnostics.MistColorOverride != null;

            float handOff = FarLandsDiagnostics.MistHandOffOverride ?? _handOff;
            // The fade runs 50 units either side of the hand-off: a hand-off of 270 gives 220 to
            // 320.
            _material.SetVector(FadeId, new Vector4(handOff - 50f, handOff + 50f, 0f, 0f));
            _material.SetVector(LightId, new Vector4(SunLight * FarLandsDiagnostics.MistSun,
                AmbientLight * FarLandsDiagnostics.MistAmbient, Density * FarLandsDiagnostics.MistDensity, 0f));
            // With a draw distance of 1000 the far fade runs from 750 to 970.
            _material.SetVector(FarId, new Vector4(0.75f * distance, 0.97f * distance, 0f, 0f));
            _cb.Clear();
            _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // Six vertices make two triangles per bank, drawn as one instance per bank held in
            // _buffer.
            _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 6, _count);
        }

        private readonly MistTypes _kinds;
        /// <summary>
        /// One shape per kind, indexed by kind and sent whole to the shader as _Kinds.
        /// </summary>
        private readonly Vector4[] _shapes = new Vector4[4];
        private readonly Dictionary<TileKey, Vector4[]> _cells = new Dictionary<TileKey, Vector4[]>();
        /// <summary>
        /// Grows only, in Rebuild, and is reused so that rebuilding doesn't allocate every time.
        /// </summary>
        private Vector4[] _upload = new Vector4[0];

        private readonly Material _material;
        private readonly CommandBuffer _cb = new CommandBuffer { name = "FarLands far mist" };
        private ComputeBuffer _buffer;
        private int _count;
        private bool _dirty;
        private bool _colorRead;
        private bool _overridden;

        /// <summary>How far the game's own mist reaches.</summary>
        private readonly GameMistReach _reach = new GameMistReach();
        private bool _followFailed;
        private Camera _depthCamera;
        private float _followed;
        private float _handOff = 270f;        // where the mist lifts today: the player's, still there

        private void OnPostRender(Camera camera)
        {
            // Emptying after each render of the camera means the draw must be recorded again by
            // the next Draw.
            if (ReferenceEquals(camera, _depthCamera)) _cb.Clear();
        }

        /// <summary>Sets the mist's colour: the material's tinted by the particles', in the active
        /// colour space.</summary>
        private void SetColor(Color material, Color particles)
        {
            // In linear space both colours are converted to linear, multiplied and converted back;
            // in gamma space they are multiplied directly, e.g. red 0.600 × 0.2965 ≈ 0.178.
            _material.SetColor(ColorId, QualitySettings.activeColorSpace == ColorSpace.Linear ? (material.linear * particles.linear).gamma : material * particles);
        }

        /// <summary>The average colour a particle gradient gives.</summary>
        internal static Color Mean(ParticleSystem.MinMaxGradient g) =>
            g.mode switch
            {
                ParticleSystemGradientMode.Color => g.color,
                ParticleSystemGradientMode.TwoColors => (g.colorMin + g.colorMax) * 0.5f,
                ParticleSystemGradientMode.TwoGradients => (Mean(g.gradientMin) + Mean(g.gradientMax)) * 0.5f,
                _ => Mean(g.gradient)
            };

        private static Color Mean(Gradient g)
        {
            if (g == null) return Color.white;
            Color total = Color.clear;
            // Samples the gradient at 16 evenly spaced midpoints, 1/32, 3/32 … 31/32, and averages
            // them.
            for (int i = 0; i < 16; i++) total += g.Evaluate((i + 0.5f) / 16f);
            return total / 16f;
        }

        private void Follow(ParticleMist game)
        {
            if (_followFailed) return;
            if (_followed == Time.unscaledTime) return;     // more than one layer in the frame
            // The first follow has dt 0, so the lerp factor 1 − e⁰ is 0 and the hand-off stays at
            // its start value.
            float dt = _followed > 0f ? Time.unscaledTime - _followed : 0f;
            _followed = Time.unscaledTime;
            try { _reach.Update(game); }
            catch (Exception e)
            {
                FarLandsPlugin.Log.LogError($"The far mist no longer follows the game's until the next world: {e}");
                // After a failure following stops for the life of this instance, and the hand-off
                // is held fixed.
                _followFailed = true;
                _handOff = 270f;         // where the mist always lifted from the player
                FarLandsDiagnostics.MistHandOff = _handOff;
                return;
            }
            // Exponential easing independent of frame rate: dt 0.5 s with FollowTime 1.5 gives a
            // factor of 1 − e^(−1/3) ≈ 0.283, so from 270 toward a reach of 200 the hand-off
            // becomes about 250.2.
            _handOff = Mathf.Lerp(_handOff, _reach.Reach, 1f - Mathf.Exp(-dt / FollowTime));
            FarLandsDiagnostics.MistHandOff = _handOff;
        }


        private void Rebuild()
        {
            _dirty = false;
            _count = 0;
            foreach (Vector4[] cell in _cells.Values) _count += cell.Length;
            if (_count == 0) return;

            // Sized to a power of two and at least 256: 100 banks give 256 slots, 300 give 512.
            if (_upload.Length < _count) _upload = new Vector4[Mathf.NextPowerOfTwo(Math.Max(_count, 256))];
            int at = 0;
            foreach (Vector4[] cell in _cells.Values)
            {
                Array.Copy(cell, 0, _upload, at, cell.Length);
                at += cell.Length;
            }
            // The GPU buffer matches _upload's length with a 16-byte stride, one Vector4 per bank,
            // and is replaced only when too small.
            if (_buffer == null || _buffer.count < _count)
            {
                _buffer?.Release();
                _buffer = new ComputeBuffer(_upload.Length, 16);
            }
            // Only the first _count entries are uploaded; slots past them keep stale data that the
            // draw never reaches.
            _buffer.SetData(_upload, 0, 0, _count);
        }

        public void Dispose()
        {
            // Unhooks the post-render clear and detaches the command buffer from the camera before
            // releasing it, then drops the depth request, the GPU buffer and the material, and
            // zeroes the diagnostic count.
            Camera.onPostRender -= OnPostRender;
            if (_depthCamera != null) _depthCamera.RemoveCommandBuffer(Event, _cb);
            _cb.Release();
            CameraDepth.Release(_depthCamera, this);
            _depthCamera = null;
            _buffer?.Release();
            _buffer = null;
            if (_material != null) UnityEngine.Object.Destroy(_material);
            FarLandsDiagnostics.ForestMistAreas = 0;
        }
    }
}

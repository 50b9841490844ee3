/*
 * Draws mist over far forest tiles as one instanced quad per mist cell. Callers feed tiles of tree
 * instances through Set and Remove. Trees whose type falls in the mist range become cells, which
 * are kept per tile and marked dirty. Draw packs those cells into one compute buffer and moves the
 * command buffer to the camera being drawn. It then eases the fade's near edge towards the game's
 * mist reach once per frame, sets the material values and records one procedural draw. After that
 * camera renders the buffer is emptied, so each frame needs a fresh Draw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands
{
    /// <summary>
    /// <para>
    /// The mist over the far forests. Each mist cell is one procedural quad, drawn by a command buffer
    /// over the camera's depth. Its near edge fades in where the game's own mist ends, and its far edge
    /// fades out towards the draw distance.
    /// </para>
    /// </summary>
    internal sealed class FarMist : IDisposable
    {
        private const string ShaderAsset = "Assets/Shaders/FarMist.shader";

        private const float HandOff = 100f;

        /// <summary>The time constant, in seconds, with which the fade's near end follows the game's mist reach.</summary>
        private const float FollowTime = 1.5f;

        /// <summary>The light the far mist is drawn with.</summary>
        private const float SunLight = 1f, AmbientLight = 1f;

        /// <summary>The far mist's density.</summary>
        private const float Density = 1.5f;

        /// <summary>Where the far mist's command buffer goes.</summary>
        private const CameraEvent Event = CameraEvent.BeforeImageEffectsOpaque;

        /// <summary>
        /// Mist colour and particle tint used until the game's particle mist can be read, and
        /// whenever a part of it is missing.
        /// </summary>
        private static readonly Color GameColor = new Color(0.600f, 0.663f, 0.750f, 1f);
        private static readonly Color GameTint = new Color(0.2965f, 0.3365f, 0.4510f, 1f);

        /// <summary>
        /// Property IDs of the mist shader, looked up once.
        /// </summary>
        private static readonly int MistsId = Shader.PropertyToID("_Mists");
        private static readonly int KindsId = Shader.PropertyToID("_Kinds");
        private static readonly int EyeId = Shader.PropertyToID("_Eye");
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int FarId = Shader.PropertyToID("_Far");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int LightId = Shader.PropertyToID("_Light");

        private readonly MistTypes _kinds;
        private readonly Material _material;
        /// <summary>
        /// Each mist kind's shape, whose z and w are a cell's offset from its tree; the whole array
        /// also goes to the shader as _Kinds.
        /// </summary>
        private readonly Vector4[] _shapes = new Vector4[4];
        /// <summary>
        /// The compute buffer of packed cells is only replaced when it must grow, _count is how
        /// many cells are live, and _dirty says _cells changed since the last pack.
        /// </summary>
        private ComputeBuffer _buffer;
        private int _count;
        private bool _dirty;
        /// <summary>
        /// _colorRead is set once the game's mist colour has been read; _followFailed stops
        /// following for the rest of this instance's life.
        /// </summary>
        private bool _colorRead, _followFailed;
        /// <summary>
        /// The one camera that currently carries the command buffer and the depth request.
        /// </summary>
        private Camera _depthCamera;
        /// <summary>
        /// Unscaled time of the last Follow, 0 before the first; it keeps Follow to once per frame
        /// across cameras.
        /// </summary>
        private float _followed;

        /// <summary>
        /// Cells per tile: x, y, z are a world position and w the kind index.
        /// </summary>
        private readonly Dictionary<TileKey, Vector4[]> _cells = new Dictionary<TileKey, Vector4[]>();
        /// <summary>
        /// Packing array, reused between rebuilds and grown to a power of two.
        /// </summary>
        private Vector4[] _upload = new Vector4[0];
        private readonly CommandBuffer _cb = new CommandBuffer { name = "FarLands far mist" };
        private readonly GameMistReach _reach = new GameMistReach();
        /// <summary>
        /// Current near end of the fade: 270 before any reach is followed and after a failure.
        /// </summary>
        private float _handOff = 270f;

        /// <summary>
        /// Subscribes to post-render so the command buffer can be emptied after each draw, starts
        /// with the fallback colours, and copies each kind's shape.
        /// </summary>
        private FarMist(MistTypes kinds, Shader shader)
        {
            _kinds = kinds;
            _material = new Material(shader) { name = "FarLands mist", hideFlags = HideFlags.HideAndDontSave };
            Camera.onPostRender += OnPostRender;
            SetColor(GameColor, GameTint);
            for (int i = 0; i < kinds.Count; i++)
                _shapes[i] = kinds.Shape(i);
        }

        /// <summary>
        /// <para>Null when there are no mist kinds or the shader is unavailable.</para>
        /// </summary>
        public static FarMist TryCreate(MistTypes kinds)
        {
            if (kinds == null || kinds.Count == 0)
                return null;
            Shader shader = ShaderBundle.Load<Shader>(ShaderAsset);
            if (shader == null || !shader.isSupported)
            {
                FarLandsPlugin.Log.LogWarning("The far mist's shader is unavailable: the Mistlands' mist ends where the game's does.");
                return null;
            }
            return new FarMist(kinds, shader);
        }

        /// <summary>The number of mist cells held.</summary>
        public int Held => _count;

        /// <summary>
        /// <para>
        /// Replaces the mist cells of one tile's trees: each is offset by its kind's shape, turned by the
        /// tree's yaw, and carries the kind's index.
        /// </para>
        /// </summary>
        public void Set(TileKey key, TreeInstance[] instances)
        {
            // Owned trees are counted first so the tile's array is exactly sized; a tile with none
            // drops its entry and marks dirty only if it had one.
            int owned = 0;
            foreach (TreeInstance t in instances)
                if (Own(t))
                    owned++;
            if (owned == 0)
            {
                if (_cells.Remove(key))
                    _dirty = true;
                return;
            }
            var cells = new Vector4[owned];
            int at = 0;
            foreach (TreeInstance t in instances)
                if (Own(t))
                {
                    // Kind index from the tree type: types 220, 221, ... map to kinds 0, 1, ....
                    int index = t.Type - 220;
                    Vector4 shape = _shapes[index];
                    // Rotates the shape's (z, w) offset by the yaw, z along x and w along z: yaw 0
                    // gives (X + z, Z + w), yaw π/2 gives (X + w, Z − z). The kind index rides in
                    // w as a float.
                    float cos = Mathf.Cos(t.Yaw), sin = Mathf.Sin(t.Yaw);
                    cells[at++] = new Vector4(t.X + cos * shape.z + sin * shape.w, t.Y, t.Z - sin * shape.z + cos * shape.w, index);
                }
            // Replaces the tile's previous cells rather than merging with them.
            _cells[key] = cells;
            _dirty = true;
        }

        /// <summary>
        /// Tree types from 220 up to, not including, 220 plus the kind count are mist; with three
        /// kinds that is 220 to 222.
        /// </summary>
        private bool Own(TreeInstance t) => t.Type >= 220 && t.Type < 220 + _kinds.Count;

        public void Remove(TileKey key)
        {
            if (_cells.Remove(key))
                _dirty = true;
        }

        /// <summary>Draws the mist for one camera, fading out towards <paramref name="distance"/>.</summary>
        public void Draw(Camera camera, float distance)
        {
            // Packs changed cells first, so _count is current before the empty check.
            if (_dirty)
                Rebuild();
            if (_count == 0)
                return;
            // Only one camera carries the command buffer: when another camera draws, the buffer
            // and depth request leave the previous camera and join this one.
            if (_depthCamera != camera)
            {
                CameraDepth.Release(_depthCamera, this);
                if (_depthCamera)
                    _depthCamera.RemoveCommandBuffer(Event, _cb);
                CameraDepth.Want(camera, this);
                camera.AddCommandBuffer(Event, _cb);
                _depthCamera = camera;
            }

            ParticleMist game = ParticleMist.instance;
            Follow(game);

            // Reads the game's mist colour once, the first time its particle mist exists: the
            // material's _Color times the particles' mean start colour, times the mean colour over
            // lifetime when that module is on; missing parts fall back to the constants.
            if (!_colorRead && game != null)
            {
                _colorRead = true;
                Material matter = game.GetComponent<ParticleSystemRenderer>()?.sharedMaterial;
                ParticleSystem system = game.GetComponent<ParticleSystem>();
                Color read = matter != null && matter.HasProperty(ColorId) ? matter.GetColor(ColorId) : GameColor;
                Color tint = system != null ? Mean(system.main.startColor)
                    * (system.colorOverLifetime.enabled ? Mean(system.colorOverLifetime.color) : Color.white) : GameTint;
                SetColor(read, tint);
            }

            // The fade is measured from the game mist's position, else the local player's, else
            // the camera's.
            Vector3 eye = game != null ? game.transform.position
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : camera.transform.position;

            _material.SetBuffer(MistsId, _buffer);
            _material.SetVectorArray(KindsId, _shapes);
            _material.SetVector(EyeId, eye);
            // Near fade spans 50 either side of the hand-off; at the default 270 that is 220 to
            // 320.
            _material.SetVector(FadeId, new Vector4(_handOff - 50f, _handOff + 50f, 0f, 0f));
            _material.SetVector(LightId, new Vector4(SunLight, AmbientLight, Density, 0f));
            // Far fade pair: a distance of 1000 gives 750 to 970.
            _material.SetVector(FarId, new Vector4(0.75f * distance, 0.97f * distance, 0f, 0f));
            // Re-recorded on every draw; six vertices per instance make one quad of two triangles,
            // and there is one instance per cell.
            _cb.Clear();
            _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 6, _count);
        }

        private void OnPostRender(Camera camera)
        {
            // Empties the buffer once the carrying camera has rendered, so a frame without Draw
            // shows no stale mist.
            if (camera == _depthCamera)
                _cb.Clear();
        }

        /// <summary>
        /// In linear colour space the product is formed in linear and turned back to gamma; in
        /// gamma space the two colours are multiplied directly.
        /// </summary>
        private void SetColor(Color material, Color particles)
            => _material.SetColor(ColorId, QualitySettings.activeColorSpace == ColorSpace.Linear
                ? (material.linear * particles.linear).gamma : material * particles);

        internal static Color Mean(ParticleSystem.MinMaxGradient g)
        {
            // A fixed colour is returned as is, two colours or two gradients are averaged, and any
            // other mode is averaged over its one gradient.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return g.color;
                case ParticleSystemGradientMode.TwoColors: return (g.colorMin + g.colorMax) * 0.5f;
                case ParticleSystemGradientMode.TwoGradients: return (Mean(g.gradientMin) + Mean(g.gradientMax)) * 0.5f;
                default: return Mean(g.gradient);
            }
        }

        private static Color Mean(Gradient g)
        {
            if (g == null)
                return Color.white;
            // Averages 16 samples at the midpoints of equal steps, 1/32, 3/32, ... 31/32; a null
            // gradient counts as white.
            const int Steps = 16;
            Color sum = Color.clear;
            for (int i = 0; i < Steps; i++)
                sum += g.Evaluate((i + 0.5f) / Steps);
            return sum / Steps;
        }

        /// <summary>
        /// <para>
        /// Eases the fade's near end towards how far the game's own mist reaches, once per frame. If that
        /// fails, the near end returns to its default until the next world.
        /// </para>
        /// </summary>
        private void Follow(ParticleMist game)
        {
            // The first call has dt 0, so the lerp factor is 0 and _handOff holds its value.
            if (_followFailed || _followed == Time.unscaledTime)
                return;
            float dt = _followed > 0f ? Time.unscaledTime - _followed : 0f;
            _followed = Time.unscaledTime;
            try
            {
                _reach.Update(game);
            }
            catch (Exception e)
            {
                FarLandsPlugin.Log.LogError($"The far mist no longer follows the game's until the next world: {e}");
                _followFailed = true;
                _handOff = 270f;
                return;
            }
            // Frame-rate independent easing: after 1.5 s the factor is 1 − e^−1 ≈ 0.63, so from
            // 270 towards a reach of 400 it moves to about 352.
            _handOff = Mathf.Lerp(_handOff, _reach.Reach, 1f - Mathf.Exp(-dt / FollowTime));
        }

        private void Rebuild()
        {
            // Recounts from all tiles; with none left _count is 0 and Draw returns before touching
            // the buffer.
            _dirty = false;
            _count = 0;
            foreach (Vector4[] cells in _cells.Values)
                _count += cells.Length;
            if (_count == 0)
                return;
            // The packing array grows to the next power of two, at least 256: 300 cells give 512.
            if (_upload.Length < _count)
                _upload = new Vector4[Mathf.NextPowerOfTwo(Math.Max(_count, 256))];
            int at = 0;
            foreach (Vector4[] cells in _cells.Values)
            {
                Array.Copy(cells, 0, _upload, at, cells.Length);
                at += cells.Length;
            }
            // The compute buffer is replaced only when too small, sized to the packing array with
            // a 16-byte stride; only the live _count elements are uploaded.
            if (_buffer == null || _buffer.count < _count)
            {
                _buffer?.Release();
                _buffer = new ComputeBuffer(_upload.Length, 4 * sizeof(float));
            }
            _buffer.SetData(_upload, 0, 0, _count);
        }

        public void Dispose()
        {
            // Undoes the constructor's subscription and the camera hookup, then frees the command
            // buffer, the GPU buffer and the material.
            Camera.onPostRender -= OnPostRender;
            if (_depthCamera)
                _depthCamera.RemoveCommandBuffer(Event, _cb);
            _cb.Release();
            CameraDepth.Release(_depthCamera, this);
            _depthCamera = null;
            _buffer?.Release();
            _buffer = null;
            if (_material != null)
                UnityEngine.Object.Destroy(_material);
        }
    }
}

/*
 * Maps each building material drawn far away to a cheaper material, once per source, and caches
 * the answer. The shaders load lazily on the first request. A source with a mapped, opaque shader
 * gets one of two results. The first is a slot in one shared material, where per-slot arrays and a
 * texture array layer describe it. The second is its own copy on the far shader. Any other source
 * is handed back unchanged. Forget returns the slots, layers and copies of sources no longer used
 * so they can be reused. Tell logs a one-time summary of the counts.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace FarLands
{
    /// <summary>
    /// <para>
    /// The far pieces' materials. The game's building materials are copied onto
    /// <c>Assets/Shaders/FarPiece.shader</c>, one copy per source material.
    /// </para>
    /// <para>
    /// Where a texture array is available, the copies are folded into one shared material instead. Each
    /// source gets an index into its per-index arrays, and its texture gets a layer of the array, up to
    /// <see cref="MaxShared"/> indices. A material whose shader is not mapped is kept as it was.
    /// </para>
    /// </summary>
    internal sealed class FarPieceMaterials : System.IDisposable
    {
        private const string ShaderAsset = "Assets/Shaders/FarPiece.shader";
        private const string SliceAsset = "Assets/Shaders/FarPieceSlice.shader";
        /// <summary>
        /// Shader keywords: Snow turns on snow in a standalone copy, and Array makes the shared
        /// material read its per-slot arrays.
        /// </summary>
        private const string Snow = "_FARLANDS_SNOW", Array = "_FARLANDS_ARRAY";

        /// <summary>
        /// <para>How many source materials the shared material may index.</para>
        /// </summary>
        public const int MaxShared = 256;

        /// <summary>How long after the first material the summary is logged.</summary>
        private const float TellAfterSeconds = 30f;

        /// <summary>
        /// Shader names whose materials are copied; anything else is kept as the game's own.
        /// </summary>
        private static readonly HashSet<string> Mapped = new HashSet<string>
        {
            "Custom/Piece", "Custom/StaticRock", "Custom/Creature", "Custom/Rug", "Standard", "Custom/Vegetation"
        };

        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int Cutoff = Shader.PropertyToID("_Cutoff");
        private static readonly int Glossiness = Shader.PropertyToID("_Glossiness");
        private static readonly int GlossMapScale = Shader.PropertyToID("_GlossMapScale");
        private static readonly int GlossRgb = Shader.PropertyToID("_GlossRgb");
        private static readonly int GlossAlpha = Shader.PropertyToID("_GlossAlpha");
        private static readonly int AddSnow = Shader.PropertyToID("_AddSnow");
        private static readonly int Moveable = Shader.PropertyToID("_MoveableObject");
        private static readonly int Mode = Shader.PropertyToID("_Mode");

        /// <summary>
        /// Per-slot arrays of the shared material, indexed by the slot each source gets.
        /// </summary>
        private static readonly int ArrayTex = Shader.PropertyToID("_FarPieceTex");
        private static readonly int ArraySt = Shader.PropertyToID("_FarPieceST");
        private static readonly int ArrayColor = Shader.PropertyToID("_FarPieceColor");
        private static readonly int ArrayLook = Shader.PropertyToID("_FarPieceLook");
        private static readonly int ArrayMore = Shader.PropertyToID("_FarPieceMore");

        /// <summary>What <see cref="Copy"/> takes from a source material.</summary>
        private struct Look
        {
            public Texture Texture;
            public Vector2 Scale, Offset;
            public Color Color;
            /// <summary>
            /// Cutoff is 0 for materials that aren't cutout; Gloss, GlossRgb and GlossAlpha are set
            /// by LookOf according to the source's shader and keywords.
            /// </summary>
            public float Cutoff, Gloss, GlossRgb, GlossAlpha;
            public bool Snowy;
        }

        private static readonly int ValueNoiseId = Shader.PropertyToID("_ValueNoise");
        private static readonly int ValueNoiseVertexId = Shader.PropertyToID("_ValueNoiseVertex");

        /// <summary>
        /// _textures and _shared exist only when Load found the slice shader and 2D array support.
        /// </summary>
        private PieceTextureArray _textures;
        private Material _shared;
        /// <summary>
        /// High-water mark of slots ever handed out; freed slots wait in _freeIndices and are
        /// reused first.
        /// </summary>
        private int _indexed;
        private Shader _shader;
        private bool _loaded;
        /// <summary>
        /// Summary counters: _mapped and _kept count sources when first answered, and _snowy counts
        /// the mapped ones with snow.
        /// </summary>
        private int _mapped;
        private int _kept;
        private int _snowy;
        private bool _told;
        /// <summary>
        /// Real time after which Tell may log; negative until the first material is seen.
        /// </summary>
        private float _tellAt = -1f;

        /// <summary>
        /// Cache from source to answer: a copy with index -1, the shared material with its slot, or
        /// the source itself with -1 when kept.
        /// </summary>
        private readonly Dictionary<Material, (Material Copy, int Index)> _of =
            new Dictionary<Material, (Material, int)>();
        /// <summary>
        /// Shader name to number of kept materials, for the summary.
        /// </summary>
        private readonly Dictionary<string, int> _keptShaders = new Dictionary<string, int>();

        /// <summary>The shared material's per-index arrangements.</summary>
        private readonly Vector4[] _st = new Vector4[MaxShared], _color = new Vector4[MaxShared],
            _look = new Vector4[MaxShared], _more = new Vector4[MaxShared];
        private readonly Stack<int> _freeIndices = new Stack<int>();
        /// <summary>
        /// Scratch list reused between calls, so _of isn't changed while its keys are enumerated.
        /// </summary>
        private readonly List<Material> _gone = new List<Material>();

        /// <summary>The material to draw a source material's far copy with, and its index in the shared material, or -1.</summary>
        public (Material Material, int Index) Of(Material source)
        {
            // A null source is answered but not cached.
            if (source == null)
                return (null, -1);
            if (_of.TryGetValue(source, out (Material Material, int Index) of))
                return of;
            if (!_loaded)
                Load();
            // Without the far shader every source is kept.
            of = _shader != null ? Copy(source) : (null, -1);
            if (of.Material != null)
                _mapped++;
            else
            {
                _kept++;
                string name = source.shader != null ? source.shader.name : "no shader";
                _keptShaders[name] = _keptShaders.TryGetValue(name, out int count) ? count + 1 : 1;
                // Kept sources are cached as themselves, so each is counted once and drawn as it
                // is.
                of = (source, -1);
            }
            // The first answered source starts the 30-second wait before Tell logs.
            if (_tellAt < 0f)
                _tellAt = Time.realtimeSinceStartup + TellAfterSeconds;
            return _of[source] = of;
        }

        /// <summary>Releases the copies, indices and layers of the source materials no longer in use.</summary>
        public void Forget(HashSet<Material> used)
        {
            foreach (Material m in _of.Keys)
                if (!used.Contains(m))
                    _gone.Add(m);
            foreach (Material m in _gone)
            {
                (Material copy, int index) = _of[m];
                _of.Remove(m);
                // A slot frees its texture layer, read from _more's x, and goes back on the free
                // stack; a standalone copy is destroyed, while a kept source is left alone.
                if (index >= 0)
                {
                    _textures.Free((int)_more[index].x);
                    _freeIndices.Push(index);
                }
                else if (copy != null && copy != m)
                    Object.Destroy(copy);
            }
            _gone.Clear();
        }

        /// <summary>Passes on to the texture array's <c>Keep</c>.</summary>
        public void Keep() => _textures?.Keep();

        /// <summary>Once, some time after the first material, or now: logs how the far buildings are drawn.</summary>
        public void Tell(bool now = false)
        {
            // Logs once, only after some material was seen, and before the timer only when asked
            // to log now.
            if (_told || _tellAt < 0f || (!now && Time.realtimeSinceStartup < _tellAt))
                return;
            _told = true;
            // Kept shaders are listed by count, largest first, as "name ×count".
            string kept = _keptShaders.Count > 0
                ? " (" + string.Join(", ", _keptShaders.OrderByDescending(p => p.Value)
                    .Select(p => $"{p.Key} ×{p.Value}")) + ")" : "";
            string array = _shared == null ? ""
                : $"; {_indexed} of them share one material, their textures {_textures.Layers} layers of an array ({_textures.Megabytes:F0} MB)";
            FarLandsPlugin.Log.LogInfo($"The far buildings draw {_mapped} materials with FarLands' far piece shader ({_snowy} of them snowy) "
                                   + $"and keep {_kept} of the game's own{kept}"
                                   + (_shader == null ? ": the shader is unavailable" : "") + array + ".");
        }

        private void Load()
        {
            // Marked first, so a failed load isn't retried on later requests.
            _loaded = true;
            Shader shader = ShaderBundle.Load<Shader>(ShaderAsset);
            if (shader != null && shader.isSupported)
                _shader = shader;
            else
            {
                FarLandsPlugin.Log.LogWarning("The far piece shader is unavailable: the far buildings are drawn with the game's own shaders (their full cost).");
                return;
            }
            Shader slice = ShaderBundle.Load<Shader>(SliceAsset);
            // Without the slice shader or 2D array support there is no shared material, and every
            // mapped source gets a copy of its own.
            if (slice == null || !slice.isSupported || !SystemInfo.supports2DArrayTextures)
            {
                FarLandsPlugin.Log.LogWarning("The far pieces' texture array is unavailable: the far buildings are drawn a material at a time (more draws).");
                return;
            }
            _textures = new PieceTextureArray(slice);
            _shared = new Material(_shader) { name = "FarLands far pieces (shared)", hideFlags = HideFlags.HideAndDontSave };
            _shared.EnableKeyword(Array);
            // Sets the four arrays at their full length from the start.
            SetArrays();
        }

        private void SetArrays()
        {
            _shared.SetVectorArray(ArraySt, _st);
            _shared.SetVectorArray(ArrayColor, _color);
            _shared.SetVectorArray(ArrayLook, _look);
            _shared.SetVectorArray(ArrayMore, _more);
        }

        private (Material Copy, int Index) Copy(Material source)
        {
            // A source LookOf refuses gets (null, -1), which Of then keeps as the game's own.
            if (!LookOf(source, out Look look))
                return (null, -1);
            if (look.Snowy)
                _snowy++;
            // A layer is asked for only when the shared material exists and a slot is free, either
            // recycled or below 256; with no slot or no layer the source falls through to a copy
            // of its own.
            int layer = _shared != null && (_freeIndices.Count > 0 || _indexed < MaxShared)
                ? _textures.LayerOf(look.Texture) : -1;
            if (layer >= 0)
            {
                // Recycled slots go first; a new slot raises the high-water mark.
                int index = _freeIndices.Count > 0 ? _freeIndices.Pop() : _indexed++;
                _st[index] = new Vector4(look.Scale.x, look.Scale.y, look.Offset.x, look.Offset.y);
                _color[index] = look.Color;
                _look[index] = new Vector4(look.Cutoff, look.Gloss, look.GlossRgb, look.GlossAlpha);
                // x holds the texture layer so Forget can free it, and y holds the snow flag as 1
                // or 0.
                _more[index] = new Vector4(layer, look.Snowy ? 1f : 0f, 0f, 0f);
                // The array texture and all four arrays are set again so the new slot's values
                // reach the shader.
                _shared.SetTexture(ArrayTex, _textures.Texture);
                SetArrays();
                return (_shared, index);
            }
            // A standalone copy keeps the source's render queue and takes its look as plain
            // properties.
            var copy = new Material(_shader)
            {
                name = source.name + " (FarLands far)",
                renderQueue = source.renderQueue,
                hideFlags = HideFlags.HideAndDontSave
            };
            copy.SetTexture(MainTex, look.Texture);
            copy.SetTextureScale(MainTex, look.Scale);
            copy.SetTextureOffset(MainTex, look.Offset);
            copy.SetColor(ColorId, look.Color);
            copy.SetFloat(Cutoff, look.Cutoff);
            copy.SetFloat(Glossiness, look.Gloss);
            copy.SetFloat(GlossRgb, look.GlossRgb);
            copy.SetFloat(GlossAlpha, look.GlossAlpha);
            if (look.Snowy)
                copy.EnableKeyword(Snow);
            return (copy, -1);
        }

        private static bool LookOf(Material source, out Look look)
        {
            look = new Look();
            Shader shader = source.shader;
            // Refuses a missing shader and anything queued after the opaque geometry range, such
            // as transparent materials.
            if (shader == null || source.renderQueue > (int)RenderQueue.GeometryLast)
                return false;
            string name = shader.name;
            if (!Mapped.Contains(name))
                return false;
            bool standard = name == "Standard";
            // Standard's _Mode 2 and above are its fade and transparent modes, which are refused
            // as well.
            if (standard && source.HasProperty(Mode) && source.GetFloat(Mode) >= 2f)
                return false;

            // Without _MainTex the texture stays null, with scale one and offset zero.
            look.Scale = Vector2.one;
            if (source.HasProperty(MainTex))
            {
                look.Texture = source.GetTexture(MainTex);
                look.Scale = source.GetTextureScale(MainTex);
                look.Offset = source.GetTextureOffset(MainTex);
            }
            look.Color = source.HasProperty(ColorId) ? source.GetColor(ColorId) : Color.white;
            // Custom/Piece always counts as cutout, other shaders only with alpha test on;
            // non-cutout materials get cutoff 0.
            bool cutout = name == "Custom/Piece" || source.IsKeywordEnabled("_ALPHATEST_ON");
            look.Cutoff = cutout && source.HasProperty(Cutoff) ? source.GetFloat(Cutoff) : 0f;
            look.Gloss = source.HasProperty(Glossiness) ? source.GetFloat(Glossiness) : 0f;
            // Custom/Piece sets GlossRgb to 1; Standard with smoothness in albedo alpha uses
            // GlossAlpha in place of Gloss; Standard with a metallic gloss map gets half the map
            // scale, so 0.8 gives 0.4.
            if (name == "Custom/Piece")
                look.GlossRgb = 1f;
            else if (standard && source.IsKeywordEnabled("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A"))
            {
                look.GlossAlpha = source.HasProperty(GlossMapScale) ? source.GetFloat(GlossMapScale) : 1f;
                look.Gloss = 0f;
            }
            else if (standard && source.IsKeywordEnabled("_METALLICGLOSSMAP"))
                look.Gloss = 0.5f * (source.HasProperty(GlossMapScale) ? source.GetFloat(GlossMapScale) : 1f);

            // The _AddSnow property decides when present, else the keyword does; moveable objects
            // never get snow.
            look.Snowy = Toggle(source, AddSnow) ?? source.IsKeywordEnabled("_ADDSNOW_ON");
            if (look.Snowy && Toggle(source, Moveable) == true)
                look.Snowy = false;
            return true;
        }
        internal static ValueNoise NoiseOf(Material source)
        {
            // Only Custom/Piece materials with a _ValueNoise float carry noise; the vertex flag is
            // on when _ValueNoiseVertex exceeds 0.5.
            if (source == null || source.shader == null
                || source.shader.name != "Custom/Piece" || !source.HasFloat(ValueNoiseId))
                return ValueNoise.None;
            return new ValueNoise(source.GetFloat(ValueNoiseId),
                source.HasFloat(ValueNoiseVertexId) && source.GetFloat(ValueNoiseVertexId) > 0.5f);
        }

        internal static bool? Toggle(Material m, int id)
        {
            // Tries an integer property first, then a float; non-zero means on, and null when the
            // material has neither lets callers fall back.
            if (m.HasInteger(id))
                return m.GetInteger(id) != 0;
            if (m.HasFloat(id))
                return m.GetFloat(id) != 0f;
            return null;
        }

        public void Dispose()
        {
            // Logs the summary now if it hasn't been logged yet.
            Tell(now: true);
            // Destroys only standalone copies: neither a kept source, which wasn't created here,
            // nor the shared material, which is destroyed once below.
            foreach (KeyValuePair<Material, (Material Copy, int Index)> pair in _of)
                if (pair.Value.Copy != null && pair.Value.Copy != pair.Key && pair.Value.Copy != _shared)
                    Object.Destroy(pair.Value.Copy);
            _of.Clear();
            _keptShaders.Clear();
            if (_shared != null)
                Object.Destroy(_shared);
            _shared = null;
            _textures?.Dispose();
            _textures = null;
        }
    }
}

/*
 * Maps each material of the far buildings to the material and shared-array index they are drawn
 * with, building that answer on a source's first lookup and caching it for good. The first miss
 * loads the far shader and, when supported, the slice shader, texture array and shared material;
 * later sources then go through LookOf and Copy. Copy fills one slot of four parallel vector
 * arrays on the shared material when the texture gets an array layer and slots remain, and
 * otherwise builds a material of its own. Tell reads the counters these steps keep, and Dispose
 * destroys only the materials made here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// Copies of the far buildings' materials that the far piece shader can draw. Materials whose shader
    /// it knows are read into a look (texture, colour, alpha cut, gloss, snow); up to 256 of them share one
    /// material whose textures are layers of an array, the rest get a copy of their own. Anything else is
    /// kept as it is, and counted, and a summary is logged once the world has run for half a minute.
    /// </summary>
    internal sealed class FarPieceMaterials : IDisposable
    {
        private const string ShaderAsset = "Assets/Shaders/FarPiece.shader";
        private const string SliceAsset = "Assets/Shaders/FarPieceSlice.shader";
        /// <summary>
        /// Shader keywords: Snow turns snow on for a material of its own, and Array switches the
        /// shared material to reading its look from the arrays.
        /// </summary>
        private const string Snow = "_FARLANDS_SNOW";
        private const string Array = "_FARLANDS_ARRAY";
        public const int MaxShared = 256;
        private const float TellAfterSeconds = 30f;

        /// <summary>
        /// The source shaders LookOf can read; a material with any other shader is kept as it is.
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
        private static readonly int ArrayTex = Shader.PropertyToID("_FarPieceTex");
        private static readonly int ArraySt = Shader.PropertyToID("_FarPieceST");
        private static readonly int ArrayColor = Shader.PropertyToID("_FarPieceColor");
        private static readonly int ArrayLook = Shader.PropertyToID("_FarPieceLook");
        private static readonly int ArrayMore = Shader.PropertyToID("_FarPieceMore");

        /// <summary>
        /// Cache of every answer by source, kept ones included, so each source is read and counted
        /// once.
        /// </summary>
        private readonly Dictionary<Material, (Material, int)> _of = new Dictionary<Material, (Material, int)>();
        private readonly Dictionary<string, int> _keptShaders = new Dictionary<string, int>();
        /// <summary>
        /// Parallel arrays indexed by shared slot: texture scale and offset, colour, cutoff and
        /// gloss, and the array layer with a snow flag.
        /// </summary>
        private readonly Vector4[] _st = new Vector4[MaxShared];
        private readonly Vector4[] _color = new Vector4[MaxShared];
        private readonly Vector4[] _look = new Vector4[MaxShared];
        private readonly Vector4[] _more = new Vector4[MaxShared];

        private PieceTextureArray _textures;
        private Material _shared;
        private int _indexed;
        private Shader _shader;
        private bool _loaded;
        private int _mapped;
        private int _kept;
        private int _snowy;
        private bool _told;
        /// <summary>
        /// Negative until the first lookup, so the summary waits until something has been mapped or
        /// kept.
        /// </summary>
        private float _tellAt = -1f;

        /// <summary>The material to draw a source with, and its index in the shared arrays (-1 when it
        /// has a material of its own).</summary>
        public (Material, int) Of(Material source)
        {
            // A null source is answered without being cached or counted.
            if (source == null) return ((Material)null, -1);
            if (_of.TryGetValue(source, out (Material, int) found)) return found;
            // The shaders are loaded on the first miss, not at construction.
            if (!_loaded) Load();
            (Material, int) result = _shader != null ? Copy(source) : ((Material)null, -1);
            if (result.Item1 != null) _mapped++;
            else
            {
                _kept++;
                string name = source.shader != null ? source.shader.name : "no shader";
                // Counts kept materials by shader name, with "no shader" for a material lacking
                // one.
                _keptShaders[name] = _keptShaders.TryGetValue(name, out int count) ? count + 1 : 1;
                result = (source, -1);
            }
            if (_tellAt < 0f) _tellAt = Time.realtimeSinceStartup + TellAfterSeconds;
            return _of[source] = result;
        }

        /// <summary>The texture a source already looked up is drawn with.</summary>
        internal Texture TextureOf(Material source)
        {
            if (source == null || !_of.TryGetValue(source, out (Material, int) found)) return null;
            // A shared slot finds its texture through the array layer stored in x of _more.
            if (found.Item2 >= 0) return _textures.Source((int)_more[found.Item2].x);
            if (found.Item1 == null || !found.Item1.HasProperty(MainTex)) return null;
            return found.Item1.GetTexture(MainTex);
        }

        public void Keep()
        {
            // Does nothing when no texture array was made.
            _textures?.Keep();
        }

        /// <summary>Logs what was mapped and kept, once, half a minute in (or now).</summary>
        public void Tell(bool now = false)
        {
            // Logs once: never before any lookup, and otherwise once 30 seconds have passed since
            // the first lookup or when called with now.
            if (_told || _tellAt < 0f || !now && Time.realtimeSinceStartup < _tellAt) return;
            _told = true;
            string kept = _keptShaders.Count > 0
                ? " (" + string.Join(", ", _keptShaders.OrderByDescending(p => p.Value).Select(p => $"{p.Key} ×{p.Value}")) + ")"
                : "";
            string shared = _shared == null
                ? ""
                : $"; {_indexed} of them share one material, their textures {_textures.Layers} layers of an array ({_textures.Megabytes:F0} MB)";
            FarLandsPlugin.Log.LogInfo($"The far buildings draw {_mapped} materials with FarLands' far piece shader ({_snowy} of them snowy) "
                + $"and keep {_kept} of the game's own{kept}{(_shader == null ? ": the shader is unavailable" : "")}{shared}.");
        }

        private void Load()
        {
            // Set before trying, so a shader that fails to load is not retried for each later
            // source.
            _loaded = true;
            Shader shader = ShaderBundle.Load<Shader>(ShaderAsset);
            if (shader != null && shader.isSupported) _shader = shader;
            else
            {
                FarLandsPlugin.Log.LogWarning("The far piece shader is unavailable: the far buildings are drawn with the game's own shaders (their full cost).");
                return;
            }
            Shader slice = ShaderBundle.Load<Shader>(SliceAsset);
            // Without the slice shader or 2D array support, only materials of their own are made;
            // _shared stays null.
            if (slice == null || !slice.isSupported || !SystemInfo.supports2DArrayTextures)
            {
                FarLandsPlugin.Log.LogWarning("The far pieces' texture array is unavailable: the far buildings are drawn a material at a time (more draws).");
                return;
            }
            _textures = new PieceTextureArray(slice);
            _shared = new Material(_shader) { name = "FarLands far pieces (shared)", hideFlags = HideFlags.HideAndDontSave };
            _shared.EnableKeyword(Array);
            // Sets all four full-length arrays, so every slot up to MaxShared − 1 has a defined
            // value.
            SetArrays();
        }

        private void SetArrays()
        {
            _shared.SetVectorArray(ArraySt, _st);
            _shared.SetVectorArray(ArrayColor, _color);
            _shared.SetVectorArray(ArrayLook, _look);
            _shared.SetVectorArray(ArrayMore, _more);
        }

        private (Material, int) Copy(Material source)
        {
            if (!LookOf(source, out Look look)) return ((Material)null, -1);
            // Counted for every mapped snowy material, shared or not.
            if (look.Snowy) _snowy++;

            // A layer of −1 means no shared material, all 256 slots taken, or a texture LayerOf
            // didn't place, and the source gets a material of its own.
            int layer = _shared != null && _indexed < MaxShared ? _textures.LayerOf(look.Texture) : -1;
            if (layer >= 0)
            {
                int index = _indexed++;
                _st[index] = new Vector4(look.Scale.x, look.Scale.y, look.Offset.x, look.Offset.y);
                _color[index] = look.Color;
                _look[index] = new Vector4(look.Cutoff, look.Gloss, look.GlossRgb, look.GlossAlpha);
                // x holds the array layer and y is 1 for snow, 0 otherwise.
                _more[index] = new Vector4(layer, look.Snowy ? 1f : 0f, 0f, 0f);
                // The texture and all arrays are set again after each addition, so the shared
                // material always holds the latest slots.
                _shared.SetTexture(ArrayTex, _textures.Texture);
                SetArrays();
                return (_shared, index);
            }

            // A material of its own keeps the source's render queue and takes the look as ordinary
            // properties.
            Material copy = new Material(_shader)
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
            if (look.Snowy) copy.EnableKeyword(Snow);
            return (copy, -1);
        }

        /// <summary>Reads a source's look; false for a shader the far shader has no path for, a
        /// transparent queue, or a Standard material that isn't opaque or cut out.</summary>
        private static bool LookOf(Material source, out Look look)
        {
            look = default;
            Shader shader = source.shader;
            // Queues above 2500 are refused before the shader name is checked.
            if (shader == null || source.renderQueue > 2500) return false;
            string name = shader.name;
            if (!Mapped.Contains(name)) return false;
            bool standard = name == "Standard";
            // A Standard material whose _Mode is 2 or more is refused.
            if (standard && source.HasProperty(Mode) && source.GetFloat(Mode) >= 2f) return false;

            // Scale defaults to one and offset to zero when the source has no main texture.
            look.Scale = Vector2.one;
            if (source.HasProperty(MainTex))
            {
                look.Texture = source.GetTexture(MainTex);
                look.Scale = source.GetTextureScale(MainTex);
                look.Offset = source.GetTextureOffset(MainTex);
            }
            look.Color = source.HasProperty(ColorId) ? source.GetColor(ColorId) : Color.white;
            // Custom/Piece is always cut out; others only when alpha testing is enabled, and a cut
            // material without _Cutoff gets 0.
            bool cut = name == "Custom/Piece" || source.IsKeywordEnabled("_ALPHATEST_ON");
            look.Cutoff = cut && source.HasProperty(Cutoff) ? source.GetFloat(Cutoff) : 0f;
            look.Gloss = source.HasProperty(Glossiness) ? source.GetFloat(Glossiness) : 0f;
            // Custom/Piece takes its gloss from the texture's colour; a Standard material smooth
            // from albedo alpha takes it from alpha scaled by _GlossMapScale instead of the flat
            // gloss.
            if (name == "Custom/Piece") look.GlossRgb = 1f;
            else if (standard && source.IsKeywordEnabled("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A"))
            {
                look.GlossAlpha = source.HasProperty(GlossMapScale) ? source.GetFloat(GlossMapScale) : 1f;
                look.Gloss = 0f;
            }
            else if (standard && source.IsKeywordEnabled("_METALLICGLOSSMAP"))
                look.Gloss = 0.5f * (source.HasProperty(GlossMapScale) ? source.GetFloat(GlossMapScale) : 1f);

            // The _AddSnow property decides when present; otherwise the _ADDSNOW_ON keyword does,
            // and a moveable object never gets snow.
            look.Snowy = Toggle(source, AddSnow) ?? source.IsKeywordEnabled("_ADDSNOW_ON");
            if (look.Snowy && Toggle(source, Moveable) == true) look.Snowy = false;
            return true;
        }

        /// <summary>A toggle property, whether stored as an int or a float; null when the material has none.</summary>
        internal static bool? Toggle(Material m, int id)
        {
            // An integer property is checked before a float one.
            if (m.HasInteger(id)) return m.GetInteger(id) != 0;
            if (m.HasFloat(id)) return m.GetFloat(id) != 0f;
            return null;
        }

        public void Dispose()
        {
            // Tell runs first, so the summary is logged before the kept shader counts are cleared.
            Tell(true);
            foreach (KeyValuePair<Material, (Material, int)> pair in _of)
            {
                Material drawn = pair.Value.Item1;
                // Destroys only copies made here: a kept source belongs to the game, and the
                // shared material is destroyed once below.
                if (drawn != null && drawn != pair.Key && drawn != _shared) UnityEngine.Object.Destroy(drawn);
            }
            _of.Clear();
            _keptShaders.Clear();
            if (_shared != null) UnityEngine.Object.Destroy(_shared);
            _shared = null;
            _textures?.Dispose();
            _textures = null;
        }

        /// <summary>
        /// The values LookOf reads from a source, as Copy writes them into a slot or a material of
        /// its own.
        /// </summary>
        private struct Look
        {
            public Texture Texture;
            public Vector2 Scale;
            public Vector2 Offset;
            public Color Color;
            public float Cutoff;
            public float Gloss;
            public float GlossRgb;
            public float GlossAlpha;
            public bool Snowy;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands
{
    /// <summary>
    /// Every far piece's texture in one 2D texture array with mipmaps, so the far pieces can be drawn
    /// with one material. Each texture is baked into its own layer on the render thread through a
    /// command buffer, every mip drawn from the source by a slice shader.
    /// </summary>
    internal sealed class PieceTextureArray : IDisposable
    {
        static readonly int SourceId = Shader.PropertyToID("_FarPieceSliceSource");
        static readonly int LodId = Shader.PropertyToID("_FarPieceSliceLod");

        /// <summary>The array's side in pixels.</summary>
        public const int Size = 256;

        /// <summary>The most layers the array grows to.</summary>
        public const int MaxLayers = 256;
        /// <summary>
        /// The array starts at 32 layers and doubles: 32, 64, 128, then 256.
        /// </summary>
        const int FirstLayers = 32;
        /// <summary>
        /// Nine levels for a 256-pixel side: 256, 128 and so on down to 1.
        /// </summary>
        static readonly int Mips = (int)Math.Log(Size, 2) + 1;

        readonly Material _slice;
        RenderTexture _array;
        readonly List<Texture> _sources = new List<Texture>();
        readonly Dictionary<Texture, int> _layerOf = new Dictionary<Texture, int>();
        readonly Stack<int> _free = new Stack<int>();
        readonly CommandBuffer _commands = new CommandBuffer { name = "FarLands far pieces' texture layers" };

        public PieceTextureArray(Shader slice) => _slice = new Material(slice) { hideFlags = HideFlags.HideAndDontSave };

        public RenderTexture Texture => _array;
        public int Layers => _sources.Count;

        /// <summary>The array's memory in megabytes, mipmaps included.</summary>
        public float Megabytes => _array == null ? 0f : _array.volumeDepth * Size * Size * 4f * 4f / 3f / 1048576f;

        /// <summary>The source texture baked at a layer.</summary>
        public Texture Source(int layer) => _sources[layer];

        /// <summary>
        /// The layer a texture's baked at, baked now if it's new; -1 if it can't be: not a Texture2D, not
        /// repeating in both directions (the white texture excepted), or the array is full. A null texture
        /// is taken as white.
        /// </summary>
        public int LayerOf(Texture source)
        {
            if (source == null) source = Texture2D.whiteTexture;
            // A texture is baked once, and later asks get its cached layer. This includes the
            // white texture that a null source becomes.
            if (_layerOf.TryGetValue(source, out int layer)) return layer;
            bool white = source.wrapModeU == TextureWrapMode.Repeat && source.wrapModeV == TextureWrapMode.Repeat;
            if (!(source is Texture2D) || (!white && source != (Texture)Texture2D.whiteTexture) || (_sources.Count == MaxLayers && _free.Count == 0)) return -1;
            if (_free.Count > 0)
                _sources[layer = _free.Pop()] = source;
            else
            {
                // Growing before adding keeps the new layer's index below the array's depth.
                if (_array == null || _sources.Count == _array.volumeDepth) Grow();
                layer = _sources.Count;
                _sources.Add(source);
            }
            _layerOf[source] = layer;
            // Only the new layer is drawn, because Grow's copy carried the earlier ones over.
            Draw(layer, layer + 1);
            return layer;
        }

        /// <summary>Gives a layer back: its source is forgotten and the next new texture is baked into it.</summary>
        public void Free(int layer)
        {
            if (layer < 0 || layer >= _sources.Count || _sources[layer] == null) return;
            _layerOf.Remove(_sources[layer]);
            _sources[layer] = null;
            _free.Push(layer);
        }

        /// <summary>Recreates a released array and bakes every layer back into it from its source.</summary>
        public void Keep()
        {
            // There is nothing to do before the first layer, or while the render texture still
            // holds its contents; once they are lost, every layer is drawn again from the kept
            // sources.
            if (_array == null || _array.IsCreated()) return;
            _array.Create();
            Draw(0, _sources.Count);
        }

        void Grow()
        {
            // This never goes past MaxLayers, because LayerOf refuses a new texture once 256 are
            // held.
            int layers = _array == null ? FirstLayers : Math.Min(MaxLayers, _array.volumeDepth * 2);
            var array = new RenderTexture(new RenderTextureDescriptor(Size, Size, RenderTextureFormat.ARGB32, 0, Mips)
            {
                dimension = UnityEngine.Rendering.TextureDimension.Tex2DArray,
                volumeDepth = layers,
                useMipMap = true, autoGenerateMips = false,
                sRGB = QualitySettings.activeColorSpace == ColorSpace.Linear,
                msaaSamples = 1,
            })
            {
                name = "FarLands far pieces' textures",
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The new array has to exist on the GPU before the old layers can be copied into it.
            array.Create();
            if (_array != null)
            {
                // Only the filled layers are copied, each one with all its mips.
                for (int i = 0; i < _sources.Count; i++) Graphics.CopyTexture(_array, i, array, i);
                _array.Release();
                UnityEngine.Object.Destroy(_array);
            }
            _array = array;
        }

        void Draw(int from, int to)
        {
            // Clearing first drops anything left over from an earlier call.
            _commands.Clear();
            for (int layer = from; layer < to; layer++)
            {
                Texture source = _sources[layer];
                if (source == null) continue;
                _commands.SetGlobalTexture(SourceId, source);
                // For a 1024-pixel source, mip 0 (256) samples level 2 and mip 3 (32) samples
                // level 5. A source of 256 or smaller samples level 0 at mip 0.
                for (int mip = 0; mip < Mips; mip++)
                {
                    // Each mip samples the source at the level matching its own size.
                    float lod = Mathf.Max(0f, Mathf.Log((float)Mathf.Max(source.width, source.height) / (Size >> mip), 2f));
                    _commands.SetRenderTarget(_array, mip, CubemapFace.Unknown, layer);
                    _commands.SetGlobalFloat(LodId, lod);
                    // Three vertices and no mesh; the slice shader places them.
                    _commands.DrawProcedural(Matrix4x4.identity, _slice, 0, MeshTopology.Triangles, 3);
                }
            }
            // The buffer runs at once rather than with a camera, so the layer is filled before
            // LayerOf returns its index.
            Graphics.ExecuteCommandBuffer(_commands);
            _commands.Clear();
        }

        public void Dispose()
        {
            if (_array != null)
            {
                _array.Release();
                UnityEngine.Object.Destroy(_array);
                _array = null;
            }
            _commands.Release();
            UnityEngine.Object.Destroy(_slice);
            _sources.Clear();
            _layerOf.Clear();
            _free.Clear();
        }
    }
}

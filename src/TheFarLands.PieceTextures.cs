/*
 * Keeps one 256×256 mipmapped texture array whose layers hold copies of the textures far pieces
 * use, counting users per layer. LayerOf finds or assigns a layer and draws the source into it
 * with the slice material; Free drops a user and frees the layer at zero. Freed layers are reused
 * before new ones are appended. The array starts at 32 layers and doubles when full, and Keep
 * redraws it after its contents are lost.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands {
  // The textures far pieces draw with, each copied into one layer of a texture array, shared by all users
  // of one texture and freed when the last one lets it go again.
  sealed class PieceTextureArray: IDisposable {
    // The size each layer is drawn at, and the most layers the array grows to: textures past that many get
    // no layer.
    public const int Size = 256, MaxLayers = 256;
    const int FirstLayers = 32;
    /// <summary>
    /// log2(256) + 1 = 9 mip levels, from 256 down to 1.
    /// </summary>
    static readonly int Mips = (int)Math.Log(Size, 2) + 1;
    static readonly int SourceId = Shader.PropertyToID("_FarPieceSliceSource"),
      LodId = Shader.PropertyToID("_FarPieceSliceLod");

    readonly Material _slice;
    RenderTexture _array;
    readonly List<Texture> _sources = new();
    readonly Dictionary<Texture, int> _layerOf = new();
    readonly List<int> _users = new();
    readonly Stack<int> _free = new();
    readonly CommandBuffer _commands = new CommandBuffer { name = "FarLands far pieces' texture layers" };

    public PieceTextureArray(Shader slice) {
      _slice = new Material(slice) { hideFlags = HideFlags.HideAndDontSave };
    }

    public RenderTexture Texture => _array;
    /// <summary>
    /// Layers in use: slots ever made less those on the free stack.
    /// </summary>
    public int Layers => _sources.Count - _free.Count;
    // One layer is 256 kB, its mips a third more.
    public float Megabytes => _array != null ? _array.volumeDepth * Size * Size * 4f * 4f / 3f / (1024 * 1024) : 0f;

    public Texture Source(int layer) => _sources[layer];

    // Only 2D textures that repeat both ways, or the white texture, get a layer; -1 for any other and when
    // all layers are taken.
    public int LayerOf(Texture source) {
      if (source == null) source = Texture2D.whiteTexture; // what a renderer gets with no albedo set
      // A texture already in a layer just gains a user.
      if (_layerOf.TryGetValue(source, out int layer)) { _users[layer]++; return layer; }
      bool wraps = source.wrapModeU == TextureWrapMode.Repeat && source.wrapModeV == TextureWrapMode.Repeat;
      // The cap counts slots ever made; a freed slot can still be handed out after MaxLayers is
      // reached.
      if (source is not Texture2D || (!wraps && source != (Texture)Texture2D.whiteTexture)
        || (_free.Count == 0 && _sources.Count == MaxLayers)) return -1;
      if (_free.Count > 0) {
        // The most recently freed layer is reused first.
        layer = _free.Pop();
        (_sources[layer], _users[layer]) = (source, 1);
      } else {
        // Grows only when every allocated layer holds a slot.
        if (_array == null || _sources.Count == _array.volumeDepth) Grow();
        layer = _sources.Count;
        _sources.Add(source);
        _users.Add(1);
      }
      _layerOf[source] = layer;
      Draw(layer, layer + 1);
      return layer;
    }

    public void Free(int layer) {
      // Each call must match one successful LayerOf; the layer is emptied when its count reaches
      // 0.
      if (--_users[layer] > 0) return;
      _layerOf.Remove(_sources[layer]);
      _sources[layer] = null;
      _free.Push(layer);
    }

    // Makes the array again and draws every layer anew if its contents were lost.
    public void Keep() {
      // A render texture that is no longer created has lost its contents, and every layer is drawn
      // again.
      if (_array == null || _array.IsCreated()) return;
      _array.Create();
      Draw(0, _sources.Count);
    }

    // Doubles the layers, up to MaxLayers, copying the ones drawn so far into the new render texture.
    void Grow() {
      // 32, then 64, 128 and 256.
      int depth = _array == null ? FirstLayers : Math.Min(MaxLayers, _array.volumeDepth * 2);
      var grown = new RenderTexture(new RenderTextureDescriptor(Size, Size, RenderTextureFormat.ARGB32, 0, Mips) {
        dimension = TextureDimension.Tex2DArray, volumeDepth = depth,
        useMipMap = true, autoGenerateMips = false,
        sRGB = QualitySettings.activeColorSpace == ColorSpace.Linear, msaaSamples = 1
      }) { name = "FarLands far pieces' textures", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.HideAndDontSave };
      grown.Create();
      if (_array != null) {
        // Copies each layer with all its mips, then releases the old array.
        for (int layer = 0; layer < _sources.Count; layer++)
          Graphics.CopyTexture(_array, layer, grown, layer);
        _array.Release();
        UnityEngine.Object.Destroy(_array);
      }
      _array = grown;
    }

    void Draw(int from, int to) {
      _commands.Clear();
      for (int layer = from; layer < to; layer++) {
        var source = _sources[layer];
        // Freed layers are skipped.
        if (source == null) continue;
        // Each level drawn from the source itself rather than from the level above.
        _commands.SetGlobalTexture(SourceId, source);
        for (int level = 0; level < Mips; level++) {
          // Picks the source mip whose size is nearest this level. A 1024 texture gives lod 2 at
          // level 0 (256) and lod 4 at level 2 (64); a 128 texture gives log2(0.5) = -1, clamped
          // to 0.
          float lod = Mathf.Max(0f, Mathf.Log((float)Mathf.Max(source.width, source.height) / (Size >> level), 2f));
          _commands.SetRenderTarget(_array, level, CubemapFace.Unknown, layer);
          _commands.SetGlobalFloat(LodId, lod);
          _commands.DrawProcedural(Matrix4x4.identity, _slice, 0, MeshTopology.Triangles, 3);
        }
      }
      // Runs every queued draw at once, then clears the buffer for the next call.
      Graphics.ExecuteCommandBuffer(_commands);
      _commands.Clear();
    }

    public void Dispose() {
      if (_array != null) {
        _array.Release();
        UnityEngine.Object.Destroy(_array);
        _array = null;
      }
      // Releases the command buffer and destroys the slice material.
      _commands.Release();
      UnityEngine.Object.Destroy(_slice);
      _sources.Clear();
      _layerOf.Clear();
    }
  }
}

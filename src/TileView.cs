/*
 * Builds and updates the mesh for one 65×65-point terrain tile, plus a skirt of 260 extra vertices
 * along its edges, from a TerrainTile. Fill uploads the full tile. Sink and Apply recompute
 * per-point sink depths so the tile drops below loaded zones. PrepareMorph, then ApplyMorphStart
 * or StartMorph, then StepMorph calls ease the heights, normals and colours toward or away from
 * another tile's surface. Vertex buffers are static and shared by every view, and each call
 * refills them before uploading. Morph buffers come from a small locked pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace FarLands
{
  internal sealed class TileView: IEasedTile
  {
    /// <summary>
    /// Base depth a point is lowered under loaded land; a point sunk this far or more counts as
    /// fully hidden.
    /// </summary>
    public const float SinkDepth = 80f;
    /// <summary>
    /// Triangle indices are built on first use and shared by every view, since the grid layout
    /// never changes.
    /// </summary>
    private static int[] s_indices;
    public readonly GameObject Object;
    private readonly MeshRenderer _renderer;
    private readonly Mesh _mesh;
    private readonly Texture2D _mask;
    private Material _material;
    private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
    private TerrainTile _tile;
    /// <summary>
    /// Per-point depth subtracted from _shape in SendVertices.
    /// </summary>
    private readonly float[] _sink = new float[TileMeshLayout.GridVertexCount];
    /// <summary>
    /// Points at the tile's own Heights, or at the pooled Morph.Shape while a morph runs; Send's
    /// lerp writes into it.
    /// </summary>
    private float[] _shape;
    /// <summary>
    /// Negative means no morph is running.
    /// </summary>
    private float _morphStart = -1f;
    private Morph _morph;
    private float _morphLength;
    private bool _morphToOwn;
    private float _lastStep;
    public const float StepsPerSecond = 20f;
    /// <summary>
    /// Coverage of the zone window around the tile: row is the z offset, column the x offset, with
    /// _zones per side.
    /// </summary>
    private bool[] _covered = Array.Empty<bool>();
    private int _zoneX0;
    private int _zoneZ0;
    private int _zones;
    /// <summary>
    /// 0 when the tile is outside the loaded circle, 2 when fully inside it with 30 units to spare,
    /// and 1 when it straddles the edge; -1 until first computed.
    /// </summary>
    private int _ring = -1;
    private bool _anySunk;
    private bool _indexed;
    /// <summary>
    /// Circle last used for sink depths, compared in SetHeights to detect movement in ring 1.
    /// </summary>
    private float _ringX;
    private float _ringZ;
    private float _ringR;
    private static readonly int ClearedMask = Shader.PropertyToID("_ClearedMaskTex");
    private static readonly int LodHide = Shader.PropertyToID("_LodHideDistance");
    private static readonly int SnowGloss = Shader.PropertyToID("_SnowGloss");
    private static readonly int UvScale = Shader.PropertyToID("_UVScale");
    private static readonly int SnowGlintStrength = Shader.PropertyToID("_SnowGlintStrength");
    public TileKey Key
    {
      get
      {
        return _tile.Key;
      }
    }
    public TerrainTile Tile
    {
      get
      {
        return _tile;
      }
    }
    public TileView(Transform parent, Material material, int layer)
    {
      Object = new GameObject("FarLands tile")
      {
        layer = layer
      };
      Object.SetActive(false);
      Object.transform.SetParent(parent, false);
      MeshFilter meshFilter = Object.AddComponent<MeshFilter>();
      _renderer = Object.AddComponent<MeshRenderer>();
      _renderer.sharedMaterial = material;
      _material = material;
      _renderer.receiveShadows = false;
      _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
      Object.AddComponent<RenderGroupSubscriber>().Group = RenderGroup.Overworld;
      _mesh = new Mesh
      {
        name = "FarLands tile"
      };
      meshFilter.sharedMesh = _mesh;
      _mask = new Texture2D(TileGrid.Verts, TileGrid.Verts)
      {
        name = "FarLands mask",
        wrapMode = TextureWrapMode.Clamp
      };
      // Maps absolute zone coordinates to window offsets for ZoneLand.UnderLoaded; built once so
      // SetHeights allocates no closure.
      _loaded = (i, j) => Covered(i - _zoneX0, j - _zoneZ0);
    }
    /// <summary>
    /// 4225 grid points plus 4×65 skirt vertices.
    /// </summary>
    private static readonly Vector3[] s_vertices = new Vector3[TileMeshLayout.VertexCount];
    private static readonly Vector3[] s_normals = new Vector3[TileMeshLayout.VertexCount];
    private static readonly Vector4[] s_tangents = new Vector4[TileMeshLayout.VertexCount];
    private static readonly Color32[] s_colors = new Color32[TileMeshLayout.VertexCount];
    private static readonly Vector2[] s_uvs = new Vector2[TileMeshLayout.VertexCount];
    private static readonly Color32[] s_maskPixels = new Color32[TileMeshLayout.GridVertexCount];
    private FarSurface _surface;
    /// <summary>
    /// Resets any morph, rebuilds every vertex attribute and the mask texture, computes coverage
    /// and sinking from scratch, then applies material settings.
    /// </summary>
    public void Fill(TerrainTile tile, ShadowCastingMode shadows, FarSurface surface, LoadedLand land)
    {
      _tile = tile;
      _shape = tile.Heights;
      _morphStart = -1f;
      GiveBackMorph();
      _surface = surface;
      TileKey key = tile.Key;
      float spacing = TileGrid.Spacing(key.Level);
      float half = TileGrid.Size(key.Level) * 0.5f;
      // Placed at the tile centre; SendVertices offsets vertices by half the tile size.
      Object.transform.position = new Vector3(TileGrid.MinX(key) + half, 0f, TileGrid.MinZ(key) + half);
      for (int i = 0; i < TileGrid.Verts; i++)
      {
        for (int j = 0; j < TileGrid.Verts; j++)
        {
          int point = i * TileGrid.Verts + j;
          s_normals[point] = new Vector3(tile.Normals[point * 3], tile.Normals[point * 3 + 1], tile.Normals[point * 3 + 2]);
          // Neighbours along x, clamped at the edges, so the tangent uses a central difference
          // inside and a one-sided difference at j=0 and j=64.
          int left = (j > 0) ? (point - 1) : point;
          int right = (j < TileGrid.Verts - 1) ? (point + 1) : point;
          Vector3 along = new Vector3((right - left) * spacing, tile.Heights[right] - tile.Heights[left], 0f);
          // Removes the normal component so the tangent is perpendicular to the normal.
          Vector3 tangent = (along - s_normals[point] * Vector3.Dot(along, s_normals[point])).normalized;
          s_tangents[point] = new Vector4(tangent.x, tangent.y, tangent.z, -1f);
          s_colors[point] = WorldSampler.Unpack(tile.Colors[point]);
          // Dividing by 64 maps the 65 points to UVs 0..1.
          s_uvs[point] = new Vector2((float)j / TileGrid.Quads, (float)i / TileGrid.Quads);
          s_maskPixels[point] = WorldSampler.Unpack(tile.Mask[point]);
        }
      }
      // Skirt vertices copy the attributes of the edge point they hang from.
      for (int k = 0; k < 4 * TileGrid.Verts; k++)
      {
        int source = TileMeshLayout.SkirtSource(k);
        int skirt = TileMeshLayout.GridVertexCount + k;
        s_normals[skirt] = s_normals[source];
        s_tangents[skirt] = s_tangents[source];
        s_colors[skirt] = s_colors[source];
        s_uvs[skirt] = s_uvs[source];
      }
      // Window starts one zone before the tile. Example: the tile's min edge is in zone 10 and its
      // max edge in zone 12, so x0=9 and _zones=5, covering zones 9..13. The x count is reused for
      // z.
      _zoneX0 = ZoneLand.ZoneOf(TileGrid.MinX(key)) - 1;
      _zoneZ0 = ZoneLand.ZoneOf(TileGrid.MinZ(key)) - 1;
      _zones = ZoneLand.ZoneOf(TileGrid.MinX(key) + TileGrid.Size(key.Level)) + 2 - _zoneX0;
      // Reallocated only when the window size changes; otherwise cleared so stale coverage cannot
      // suppress the change check.
      if (_covered.Length != _zones * _zones)
      {
        _covered = new bool[_zones * _zones];
      }
      else
      {
        Array.Clear(_covered, 0, _covered.Length);
      }
      _anySunk = false;
      // fill=true makes SetHeights skip its early exits, so _sink is always rewritten here.
      SetHeights(land, true);
      // Only the first fill clears the mesh; later fills keep the index buffer and overwrite the
      // same-sized vertex streams.
      if (!_indexed)
      {
        _mesh.Clear();
      }
      SendVertices();
      _mesh.SetNormals(s_normals);
      _mesh.SetTangents(s_tangents);
      _mesh.SetColors(s_colors);
      _mesh.SetUVs(0, s_uvs);
      if (!_indexed)
      {
        _mesh.SetTriangles(s_indices ?? (s_indices = TileMeshLayout.Indices()), 0);
      }
      _indexed = true;
      _mask.SetPixels32(s_maskPixels);
      _mask.Apply();
      _block.SetTexture(ClearedMask, _mask);
      Apply(shadows, surface, land);
    }
    /// <summary>
    /// Returns true only when sink depths were recomputed and re-uploaded. zonesOnly ignores
    /// movement of the circle while coverage is unchanged.
    /// </summary>
    public bool Sink(LoadedLand land, bool zonesOnly = false)
    {
      if (_tile == null || !SetHeights(land, false, zonesOnly))
      {
        return false;
      }
      SendVertices();
      return true;
    }
    /// <summary>
    /// Classifies the tile against the loaded circle, refreshes zone coverage, and rewrites _sink.
    /// It returns false when nothing needed recomputing.
    /// </summary>
    private bool SetHeights(LoadedLand land, bool fill, bool zonesOnly = false)
    {
      TileKey key = _tile.Key;
      float centreX = land.CentreX;
      float centreZ = land.CentreZ;
      float radius = land.Radius;
      float nearest = TileGrid.Distance(key, centreX, centreZ);
      float farthest = FarthestCorner(key, centreX, centreZ);
      // Example: radius 500, nearest tile point 200 away, farthest corner 480 away; 480 > 470, so
      // ring 1.
      int ring = (nearest >= radius) ? 0 : ((farthest <= radius - 30f) ? 2 : 1);
      // The loaded zone rectangle must overlap the tile's zone window.
      bool loaded = ring > 0 && land.MinX <= _zoneX0 + _zones - 1 && land.MaxX >= _zoneX0 && land.MinZ <= _zoneZ0 + _zones - 1 && land.MaxZ >= _zoneZ0;
      // Nothing is loaded here and nothing was sunk before, so the flat shape already holds.
      if (!loaded && !_anySunk && !fill)
      {
        _ring = ring;
        return false;
      }
      // In ring 1 depth depends on distance to the centre, so any move or resize of the circle
      // needs a recompute; rings 0 and 2 only care about a ring change.
      bool moved = ring != _ring || (ring == 1 && (centreX != _ringX || centreZ != _ringZ || radius != _ringR));
      bool changed = false;
      for (int i = 0; i < _zones; i++)
      {
        for (int j = 0; j < _zones; j++)
        {
          bool covered = loaded && land.Has(_zoneX0 + j, _zoneZ0 + i);
          changed |= _covered[i * _zones + j] != covered;
          _covered[i * _zones + j] = covered;
        }
      }
      if (!fill && !changed)
      {
        if (zonesOnly || !moved)
        {
          return false;
        }
      }
      _ring = ring;
      _ringX = centreX;
      _ringZ = centreZ;
      _ringR = radius;
      // Point coordinates are truncated to integers for the zone lookup.
      int step = (int)TileGrid.Spacing(key.Level);
      int x0 = (int)TileGrid.MinX(key);
      int z0 = (int)TileGrid.MinZ(key);
      int hidden = 0;
      bool partly = false;
      float dugSink = SinkDepth;
      float size = TileGrid.Size(key.Level);
      // Terrain edits inside the tile's square can change the depth used for fully covered points.
      if (loaded)
      {
        EditMap editMap = FarLandsLand.Edits;
        if (editMap != null)
        {
          dugSink = FarSink.UnderDug(SinkDepth, editMap.ReachOver(x0, z0, x0 + size, z0 + size));
        }
      }
      for (int k = 0; k < TileGrid.Verts; k++)
      {
        for (int l = 0; l < TileGrid.Verts; l++)
        {
          int x = x0 + l * step;
          int z = z0 + k * step;
          float depth = 0f;
          // Points stay at depth 0 unless they lie under a loaded zone. Inside the circle's core
          // they take the full dug depth; near its edge FarSink grades the depth by distance.
          if (loaded && ZoneLand.UnderLoaded(x, z, _loaded))
          {
            depth = (ring == 2) ? dugSink : FarSink.UnderLoaded((float)Math.Sqrt((x - centreX) * (x - centreX) + (z - centreZ) * (z - centreZ)), radius, SinkDepth, dugSink);
          }
          _sink[k * TileGrid.Verts + l] = depth;
          // Points at or beyond SinkDepth are fully hidden; points between 0 and SinkDepth are
          // partly lowered.
          if (depth >= SinkDepth)
          {
            hidden++;
          }
          else if (depth > 0f)
          {
            partly = true;
          }
        }
      }
      // Remembered so a later call still resets points after the land leaves.
      _anySunk = hidden > 0 || partly;
      // Rendering is skipped only when all 4225 points are fully sunk.
      _renderer.enabled = hidden < TileMeshLayout.GridVertexCount;
      return true;
    }
    /// <summary>
    /// Distance to the tile corner farthest from (x,z). Example: min 0, size 100, x=30, z=0 gives
    /// axis maxima 70 and 100, so the distance is about 122.
    /// </summary>
    private static float FarthestCorner(TileKey k, float x, float z)
    {
      float size = TileGrid.Size(k.Level);
      float minX = TileGrid.MinX(k);
      float minZ = TileGrid.MinZ(k);
      float dx = Math.Max(Math.Abs(x - minX), Math.Abs(x - minX - size));
      float dz = Math.Max(Math.Abs(z - minZ), Math.Abs(z - minZ - size));
      return (float)Math.Sqrt(dx * dx + dz * dz);
    }
    private readonly Func<int, int, bool> _loaded;
    /// <summary>
    /// Uploads positions as shape minus sink, centred on the object, then hangs each skirt vertex
    /// SkirtDepth below its edge point.
    /// </summary>
    private void SendVertices()
    {
      TileKey key = _tile.Key;
      float spacing = TileGrid.Spacing(key.Level);
      float half = TileGrid.Size(key.Level) * 0.5f;
      for (int i = 0; i < TileGrid.Verts; i++)
      {
        for (int j = 0; j < TileGrid.Verts; j++)
        {
          int point = i * TileGrid.Verts + j;
          s_vertices[point] = new Vector3(j * spacing - half, _shape[point] - _sink[point], i * spacing - half);
        }
      }
      float depth = TileMeshLayout.SkirtDepth(key.Level);
      for (int k = 0; k < 4 * TileGrid.Verts; k++)
      {
        s_vertices[TileMeshLayout.GridVertexCount + k] = s_vertices[TileMeshLayout.SkirtSource(k)] + Vector3.down * depth;
      }
      _mesh.SetVertices(s_vertices);
      // Sinking changes the vertical extent, and WorldBounds reads these bounds.
      _mesh.RecalculateBounds();
    }
    public bool Morphing
    {
      get
      {
        return _morphStart >= 0f;
      }
    }
    /// <summary>
    /// Samples the other tile at each of this tile's points and fills a pooled Morph with both
    /// endpoints. It returns the largest height difference. Nothing is shown until ApplyMorphStart
    /// or StartMorph.
    /// </summary>
    public float PrepareMorph(TerrainTile other, bool toOther)
    {
      Morph morph = _morph ?? (_morph = Morph.Take());
      float[] fromH = morph.FromH;
      float[] toH = morph.ToH;
      Vector3[] fromN = morph.FromN;
      Vector3[] toN = morph.ToN;
      Color32[] fromC = morph.FromC;
      Color32[] toC = morph.ToC;
      TileKey key = _tile.Key;
      float spacing = TileGrid.Spacing(key.Level);
      float minX = TileGrid.MinX(key);
      float minZ = TileGrid.MinZ(key);
      float largest = 0f;
      float[] heights = other.Heights;
      float[] normals = other.Normals;
      float[] ownNormals = _tile.Normals;
      uint[] colors = other.Colors;
      uint[] ownColors = _tile.Colors;
      for (int i = 0; i < TileGrid.Verts; i++)
      {
        for (int j = 0; j < TileGrid.Verts; j++)
        {
          int point = i * TileGrid.Verts + j;
          // Barycentric weights of the other tile's triangle containing this world point.
          TileSurface.Weights(other.Key, minX + j * spacing, minZ + i * spacing, out int a, out int b, out int c, out float wa, out float wb, out float wc);
          float height = heights[a] * wa + heights[b] * wb + heights[c] * wc;
          Vector3 normal = new Vector3(normals[a * 3] * wa + normals[b * 3] * wb + normals[c * 3] * wc, normals[a * 3 + 1] * wa + normals[b * 3 + 1] * wb + normals[c * 3 + 1] * wc, normals[a * 3 + 2] * wa + normals[b * 3 + 2] * wb + normals[c * 3 + 2] * wc).normalized;
          Color32 color = TileView.Blend(WorldSampler.Unpack(colors[a]), WorldSampler.Unpack(colors[b]), WorldSampler.Unpack(colors[c]), wa, wb, wc);
          // Largest absolute height gap over all points, returned to the caller.
          largest = Math.Max(largest, Math.Abs(height - _tile.Heights[point]));
          Vector3 ownNormal = new Vector3(ownNormals[point * 3], ownNormals[point * 3 + 1], ownNormals[point * 3 + 2]);
          Color32 ownColor = WorldSampler.Unpack(ownColors[point]);
          if (toOther)
          {
            fromH[point] = _tile.Heights[point];
            fromN[point] = ownNormal;
            fromC[point] = ownColor;
            toH[point] = height;
            toN[point] = normal;
            toC[point] = color;
          }
          else
          {
            fromH[point] = height;
            fromN[point] = normal;
            fromC[point] = color;
            toH[point] = _tile.Heights[point];
            toN[point] = ownNormal;
            toC[point] = ownColor;
          }
        }
      }
      // Shape starts at the from heights, so the first Send(0) matches the start state.
      Array.Copy(fromH, morph.Shape, TileMeshLayout.GridVertexCount);
      _morphToOwn = !toOther;
      return largest;
    }
    public static void DropSpareMorphs()
    {
      Morph.DropSpare();
    }
    private void GiveBackMorph()
    {
      if (_morph == null)
      {
        return;
      }
      Morph.GiveBack(_morph);
      _morph = null;
    }
    /// <summary>
    /// Hides the tile. A prepared but unstarted morph is dropped and the own heights restored; a
    /// running morph is kept so it can finish.
    /// </summary>
    public void PutAway()
    {
      Show(false);
      if (Morphing || _morph == null)
      {
        return;
      }
      if (_tile != null)
      {
        _shape = _tile.Heights;
      }
      GiveBackMorph();
    }
    /// <summary>
    /// Shows the morph's start state at once without starting the clock.
    /// </summary>
    public void ApplyMorphStart()
    {
      _shape = _morph.Shape;
      Send(0f);
    }
    /// <summary>
    /// Setting _lastStep to now delays the first visible step by one step interval.
    /// </summary>
    public void StartMorph(float now, float seconds)
    {
      _shape = _morph.Shape;
      _morphStart = _lastStep = now;
      _morphLength = seconds;
    }
    private static Color32 Blend(Color32 a, Color32 b, Color32 c, float wa, float wb, float wc)
    {
      // Adding 0.5 before truncating rounds each channel to the nearest byte.
      return new Color32((byte)(a.r * wa + b.r * wb + c.r * wc + 0.5f), (byte)(a.g * wa + b.g * wb + c.g * wc + 0.5f), (byte)(a.b * wa + b.b * wb + c.b * wc + 0.5f), (byte)(a.a * wa + b.a * wb + c.a * wc + 0.5f));
    }
    /// <summary>
    /// Returns true while the morph is still running.
    /// </summary>
    public bool StepMorph(float now)
    {
      if (_morphStart < 0f)
      {
        return false;
      }
      float progress = Mathf.Clamp01((now - _morphStart) / _morphLength);
      bool done = progress >= 1f;
      // Limits updates to 20 per second (0.05 s apart); the final step is never skipped.
      if (!done && now - _lastStep < 1f / StepsPerSecond)
      {
        return true;
      }
      _lastStep = now;
      Send(progress);
      if (done)
      {
        _morphStart = -1f;
      }
      return !done;
    }
    /// <summary>
    /// Applies morph progress t after a smoothstep. Tangents are not touched during a morph.
    /// </summary>
    private void Send(float t)
    {
      // Smoothstep: t=0.25 gives 0.15625, and t=0.5 gives 0.5.
      float eased = t * t * (3f - 2f * t);
      bool done = t >= 1f;
      Morph morph = _morph;
      // A finished morph back to the own tile returns to the tile's own arrays and hands the Morph
      // back to the pool.
      if (done && _morphToOwn)
      {
        _shape = _tile.Heights;
        for (int i = 0; i < TileMeshLayout.GridVertexCount; i++)
        {
          s_normals[i] = morph.ToN[i];
          s_colors[i] = morph.ToC[i];
        }
        GiveBackMorph();
      }
      else
      {
        for (int j = 0; j < TileMeshLayout.GridVertexCount; j++)
        {
          // _shape is the Morph.Shape buffer here, so the tile's own heights are not overwritten.
          _shape[j] = Mathf.LerpUnclamped(morph.FromH[j], morph.ToH[j], eased);
          s_normals[j] = Vector3.LerpUnclamped(morph.FromN[j], morph.ToN[j], eased).normalized;
          s_colors[j] = Color32.LerpUnclamped(morph.FromC[j], morph.ToC[j], eased);
        }
      }
      // Skirt vertices follow their edge points.
      for (int k = 0; k < 4 * TileGrid.Verts; k++)
      {
        int source = TileMeshLayout.SkirtSource(k);
        int skirt = TileMeshLayout.GridVertexCount + k;
        s_normals[skirt] = s_normals[source];
        s_colors[skirt] = s_colors[source];
      }
      SendVertices();
      _mesh.SetNormals(s_normals);
      _mesh.SetColors(s_colors);
    }
    /// <summary>
    /// Window-relative lookup; zones outside the window count as unloaded.
    /// </summary>
    private bool Covered(int i, int j)
    {
      return i >= 0 && j >= 0 && i < _zones && j < _zones && _covered[j * _zones + i];
    }
    /// <summary>
    /// A changed surface forces a full sink recompute. Material values go through the property
    /// block so views sharing one material can differ.
    /// </summary>
    public void Apply(ShadowCastingMode shadows, FarSurface surface, LoadedLand land)
    {
      if (!surface.Equals(_surface))
      {
        _surface = surface;
        if (_tile != null && SetHeights(land, true))
        {
          SendVertices();
        }
      }
      _block.SetFloat(LodHide, surface.Hide);
      // UV scale is copied from the current material on every call.
      _block.SetFloat(UvScale, _material.GetFloat(UvScale));
      if (_material.HasFloat(SnowGloss))
      {
        _block.SetFloat(SnowGloss, _material.GetFloat(SnowGloss));
      }
      if (EnvMan.instance != null)
      {
        _block.SetFloat(SnowGlintStrength, EnvMan.instance._SnowGlintStrength);
      }
      _renderer.SetPropertyBlock(_block);
      _renderer.shadowCastingMode = shadows;
    }
    public void Show(bool on)
    {
      Object.SetActive(on);
    }
    /// <summary>
    /// Adds the object position to the local mesh bounds; the mesh's own bounds are relative to the
    /// tile centre.
    /// </summary>
    public Bounds WorldBounds
    {
      get
      {
        return new Bounds(Object.transform.position + _mesh.bounds.center, _mesh.bounds.size);
      }
    }
    /// <summary>
    /// False while hidden or when every point is fully sunk.
    /// </summary>
    public bool Drawn
    {
      get
      {
        return Object.activeSelf && _renderer.enabled;
      }
    }
    /// <summary>
    /// Destroys the object, mesh and mask texture that this view created.
    /// </summary>
    public void Destroy()
    {
      if (Object != null)
      {
        UnityEngine.Object.Destroy(Object);
      }
      if (_mesh != null)
      {
        UnityEngine.Object.Destroy(_mesh);
      }
      if (_mask != null)
      {
        UnityEngine.Object.Destroy(_mask);
      }
    }
    /// <summary>
    /// Per-point morph buffers, pooled because each holds about 4225×7 entries.
    /// </summary>
    private sealed class Morph
    {
      public readonly float[] Shape = new float[TileMeshLayout.GridVertexCount];
      public readonly float[] FromH = new float[TileMeshLayout.GridVertexCount];
      public readonly float[] ToH = new float[TileMeshLayout.GridVertexCount];
      public readonly Vector3[] FromN = new Vector3[TileMeshLayout.GridVertexCount];
      public readonly Vector3[] ToN = new Vector3[TileMeshLayout.GridVertexCount];
      public readonly Color32[] FromC = new Color32[TileMeshLayout.GridVertexCount];
      public readonly Color32[] ToC = new Color32[TileMeshLayout.GridVertexCount];
      /// <summary>
      /// Views beyond this many returned Morphs are not kept and are left to the garbage collector.
      /// </summary>
      private const int Spare = 32;
      private static readonly Stack<Morph> s_spare = new Stack<Morph>();
      public static Morph Take()
      {
        lock (s_spare)
        {
          if (s_spare.Count > 0)
          {
            return s_spare.Pop();
          }
        }
        return new Morph();
      }
      public static void GiveBack(Morph m)
      {
        lock (s_spare)
        {
          if (s_spare.Count < Spare)
          {
            s_spare.Push(m);
          }
        }
      }
      public static void DropSpare()
      {
        lock (s_spare)
        {
          s_spare.Clear();
        }
      }
    }
  }
}

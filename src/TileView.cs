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
    private readonly float[] _sink = new float[4225];
    /// <summary>
    /// Points at the tile's own Heights, or at the pooled Morph.Shape while a morph runs; Send's
    /// lerp writes into it.
    /// </summary>
    private float[] _shape;
    /// <summary>
    /// Negative means no morph is running.
    /// </summary>
    private float _morphStart = -1f;
    private TileView.Morph _morph;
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
      MeshFilter meshFilter = (Object.AddComponent<MeshFilter>());
      _renderer = (Object.AddComponent<MeshRenderer>());
      _renderer.sharedMaterial = material;
      _material = material;
      _renderer.receiveShadows = false;
      _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
      (Object.AddComponent<RenderGroupSubscriber>()).Group = RenderGroup.Overworld;
      _mesh = new Mesh
      {
        name = "FarLands tile"
      };
      meshFilter.sharedMesh = _mesh;
      Texture2D texture2D = new Texture2D(65, 65)
      {
        name = "FarLands mask"
      };
      texture2D.wrapMode = TextureWrapMode.Clamp;
      _mask = texture2D;
      // Maps absolute zone coordinates to window offsets for ZoneLand.UnderLoaded; built once so
      // SetHeights allocates no closure.
      _loaded = (int i, int j) =>
      {
        return Covered(i - _zoneX0, j - _zoneZ0);
      };
    }
    /// <summary>
    /// 4225 grid points plus 4×65 skirt vertices.
    /// </summary>
    private static readonly Vector3[] s_vertices = new Vector3[4485];
    private static readonly Vector3[] s_normals = new Vector3[4485];
    private static readonly Vector4[] s_tangents = new Vector4[4485];
    private static readonly Color32[] s_colors = new Color32[4485];
    private static readonly Vector2[] s_uvs = new Vector2[4485];
    private static readonly Color32[] s_maskPixels = new Color32[4225];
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
      int pointsPerSide = 65;
      float spacing = TileGrid.Spacing(key.Level);
      float num = TileGrid.Size(key.Level) * 0.5f;
      // Placed at the tile centre; SendVertices offsets vertices by half the tile size.
      Object.transform.position = new Vector3(TileGrid.MinX(key) + num, 0f, TileGrid.MinZ(key) + num);
      for (int i = 0; i < pointsPerSide; i++)
      {
        for (int j = 0; j < pointsPerSide; j++)
        {
          int num2 = i * pointsPerSide + j;
          s_normals[num2] = new Vector3(tile.Normals[num2 * 3], tile.Normals[num2 * 3 + 1], tile.Normals[num2 * 3 + 2]);
          // Neighbours along x, clamped at the edges, so the tangent uses a central difference
          // inside and a one-sided difference at j=0 and j=64.
          int num3 = (j > 0) ? (num2 - 1) : num2;
          int num4 = (j < pointsPerSide - 1) ? (num2 + 1) : num2;
          Vector3 vector = new Vector3((num4 - num3) * spacing, tile.Heights[num4] - tile.Heights[num3], 0f);
          // Removes the normal component so the tangent is perpendicular to the normal.
          Vector3 vector2 = (vector - s_normals[num2] * Vector3.Dot(vector, s_normals[num2])).normalized;
          s_tangents[num2] = new Vector4(vector2.x, vector2.y, vector2.z, -1f);
          s_colors[num2] = WorldSampler.Unpack(tile.Colors[num2]);
          // Dividing by 64 maps the 65 points to UVs 0..1.
          s_uvs[num2] = new Vector2(j / 64f, i / 64f);
          s_maskPixels[num2] = WorldSampler.Unpack(tile.Mask[num2]);
        }
      }
      // Skirt vertices copy the attributes of the edge point they hang from.
      for (int k = 0; k < 4 * pointsPerSide; k++)
      {
        int num5 = TileMeshLayout.SkirtSource(k);
        int num6 = 4225 + k;
        s_normals[num6] = s_normals[num5];
        s_tangents[num6] = s_tangents[num5];
        s_colors[num6] = s_colors[num5];
        s_uvs[num6] = s_uvs[num5];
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
        int[] array = s_indices;
        _mesh.SetTriangles(array ?? (s_indices = TileMeshLayout.Indices()), 0);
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
      float num = TileGrid.Distance(key, centreX, centreZ);
      float num2 = FarthestCorner(key, centreX, centreZ);
      // Example: radius 500, nearest tile point 200 away, farthest corner 480 away; 480 > 470, so
      // ring 1.
      int ring = (num >= radius) ? 0 : ((num2 <= radius - 30f) ? 2 : 1);
      // The loaded zone rectangle must overlap the tile's zone window.
      bool land2 = ring > 0 && land.MinX <= _zoneX0 + _zones - 1 && land.MaxX >= _zoneX0 && land.MinZ <= _zoneZ0 + _zones - 1 && !(land.MaxZ < _zoneZ0);
      // Nothing is loaded here and nothing was sunk before, so the flat shape already holds.
      if (!land2 && !_anySunk && !fill)
      {
        _ring = ring;
        return false;
      }
      // In ring 1 depth depends on distance to the centre, so any move or resize of the circle
      // needs a recompute; rings 0 and 2 only care about a ring change.
      bool flag = ring != _ring || (ring == 1 && (centreX != _ringX || centreZ != _ringZ || radius != _ringR));
      bool changed = false;
      for (int i = 0; i < _zones; i++)
      {
        for (int j = 0; j < _zones; j++)
        {
          bool land3 = land2 && land.Has(_zoneX0 + j, _zoneZ0 + i);
          changed |= !(_covered[i * _zones + j] == land3);
          _covered[i * _zones + j] = land3;
        }
      }
      if (!fill && !changed)
      {
        if (zonesOnly || !flag)
        {
          return false;
        }
      }
      _ring = ring;
      _ringX = centreX;
      _ringZ = centreZ;
      _ringR = radius;
      TileKey priorZoneKey = _tile.Key;
      int pointsPerSide = 65;
      // Point coordinates are truncated to integers for the zone lookup.
      int num3 = (int)TileGrid.Spacing(priorZoneKey.Level);
      int num4 = (int)TileGrid.MinX(priorZoneKey);
      int num5 = (int)TileGrid.MinZ(priorZoneKey);
      int num6 = 0;
      bool priorZone2 = false;
      float dugSink = SinkDepth;
      float b1 = TileGrid.Size(priorZoneKey.Level);
      // Terrain edits inside the tile's square can change the depth used for fully covered points.
      if (land2)
      {
        EditMap editMap = FarLandsLand.Edits;
        if (editMap != null)
        {
          dugSink = FarSink.UnderDug(SinkDepth, editMap.ReachOver(num4, num5, num4 + b1, num5 + b1));
        }
      }
      for (int k = 0; k < pointsPerSide; k++)
      {
        for (int l = 0; l < pointsPerSide; l++)
        {
          int num7 = num4 + l * num3;
          int num8 = num5 + k * num3;
          float num9 = 0f;
          // Points stay at depth 0 unless they lie under a loaded zone. Inside the circle's core
          // they take the full dug depth; near its edge FarSink grades the depth by distance.
          if (land2 && ZoneLand.UnderLoaded(num7, num8, _loaded))
          {
            num9 = ((ring == 2) ? dugSink : FarSink.UnderLoaded((float)Math.Sqrt((num7 - centreX) * (num7 - centreX) + (num8 - centreZ) * (num8 - centreZ)), radius, SinkDepth, dugSink));
          }
          int num10 = k * pointsPerSide + l;
          _sink[num10] = num9;
          // Points at or beyond SinkDepth are fully hidden; points between 0 and SinkDepth are
          // partly lowered.
          if (num9 >= SinkDepth)
          {
            num6++;
          }
          else if (num9 > 0f)
          {
            priorZone2 = true;
          }
        }
      }
      // Remembered so a later call still resets points after the land leaves.
      _anySunk = (num6 > 0 == true) | priorZone2;
      // Rendering is skipped only when all 4225 points are fully sunk.
      _renderer.enabled = num6 < 4225;
      return true;
    }
    /// <summary>
    /// Distance to the tile corner farthest from (x,z). Example: min 0, size 100, x=30, z=0 gives
    /// axis maxima 70 and 100, so the distance is about 122.
    /// </summary>
    private static float FarthestCorner(TileKey k, float x, float z)
    {
      float num = TileGrid.Size(k.Level);
      float num2 = TileGrid.MinX(k);
      float num3 = TileGrid.MinZ(k);
      float b = Math.Max(Math.Abs(x - num2), Math.Abs(x - num2 - num));
      float b2 = Math.Max(Math.Abs(z - num3), Math.Abs(z - num3 - num));
      return (float)Math.Sqrt(b * b + b2 * b2);
    }
    private readonly Func<int, int, bool> _loaded;
    /// <summary>
    /// Uploads positions as shape minus sink, centred on the object, then hangs each skirt vertex
    /// SkirtDepth below its edge point.
    /// </summary>
    private void SendVertices()
    {
      TileKey key = _tile.Key;
      int pointsPerSide = 65;
      int num = 4225;
      float spacing = TileGrid.Spacing(key.Level);
      float num2 = TileGrid.Size(key.Level) * 0.5f;
      for (int i = 0; i < pointsPerSide; i++)
      {
        for (int j = 0; j < pointsPerSide; j++)
        {
          int num3 = i * pointsPerSide + j;
          s_vertices[num3] = new Vector3(j * spacing - num2, _shape[num3] - _sink[num3], i * spacing - num2);
        }
      }
      float num4 = TileMeshLayout.SkirtDepth(key.Level);
      for (int k = 0; k < 4 * pointsPerSide; k++)
      {
        s_vertices[num + k] = s_vertices[TileMeshLayout.SkirtSource(k)] + Vector3.down * num4;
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
      int points = 4225;
      int pointsPerSide = 65;
      TileView.Morph morph = _morph ?? (_morph = TileView.Morph.Take());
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
      float num = 0f;
      float[] heights = other.Heights;
      float[] normals = other.Normals;
      float[] normals2 = _tile.Normals;
      uint[] colors = other.Colors;
      uint[] colors2 = _tile.Colors;
      for (int i = 0; i < pointsPerSide; i++)
      {
        for (int j = 0; j < pointsPerSide; j++)
        {
          int num2 = i * pointsPerSide + j;
          // Barycentric weights of the other tile's triangle containing this world point.
          TileSurface.Weights(other.Key, minX + j * spacing, minZ + i * spacing, out int a, out int b, out int c, out float wa, out float wb, out float wc);
          float num3 = heights[a] * wa + heights[b] * wb + heights[c] * wc;
          Vector3 vector = new Vector3(normals[a * 3] * wa + normals[b * 3] * wb + normals[c * 3] * wc, normals[a * 3 + 1] * wa + normals[b * 3 + 1] * wb + normals[c * 3 + 1] * wc, normals[a * 3 + 2] * wa + normals[b * 3 + 2] * wb + normals[c * 3 + 2] * wc).normalized;
          Color32 color = TileView.Blend(WorldSampler.Unpack(colors[a]), WorldSampler.Unpack(colors[b]), WorldSampler.Unpack(colors[c]), wa, wb, wc);
          // Largest absolute height gap over all points, returned to the caller.
          num = Math.Max(num, Math.Abs(num3 - _tile.Heights[num2]));
          Vector3 vector2 = new Vector3(normals2[num2 * 3], normals2[num2 * 3 + 1], normals2[num2 * 3 + 2]);
          Color32 color2 = WorldSampler.Unpack(colors2[num2]);
          if (toOther)
          {
            fromH[num2] = _tile.Heights[num2];
            fromN[num2] = vector2;
            fromC[num2] = color2;
            toH[num2] = num3;
            toN[num2] = vector;
            toC[num2] = color;
          }
          else
          {
            fromH[num2] = num3;
            fromN[num2] = vector;
            fromC[num2] = color;
            toH[num2] = _tile.Heights[num2];
            toN[num2] = vector2;
            toC[num2] = color2;
          }
        }
      }
      // Shape starts at the from heights, so the first Send(0) matches the start state.
      Array.Copy(fromH, morph.Shape, points);
      _morphToOwn = !toOther;
      return num;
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
      _morphStart = (_lastStep = now);
      _morphLength = seconds;
    }
    private static Color32 Blend(Color32 a, Color32 b, Color32 c, float wa, float wb, float wc)
    {
      // Adding 0.5 before truncating rounds each channel to the nearest byte.
      return new Color32((byte)(a.r * wa + (float)b.r * wb + (float)c.r * wc + 0.5f), (byte)(a.g * wa + (float)b.g * wb + (float)c.g * wc + 0.5f), (byte)(a.b * wa + (float)b.b * wb + (float)c.b * wc + 0.5f), (byte)(a.a * wa + (float)b.a * wb + (float)c.a * wc + 0.5f));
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
      float num = Mathf.Clamp01((now - _morphStart) / _morphLength);
      bool flag = num >= 1f;
      // Limits updates to 20 per second (0.05 s apart); the final step is never skipped.
      if (!flag && now - _lastStep < 1f / StepsPerSecond)
      {
        return true;
      }
      _lastStep = now;
      Send(num);
      if (flag)
      {
        _morphStart = -1f;
      }
      return !flag;
    }
    /// <summary>
    /// Applies morph progress t after a smoothstep. Tangents are not touched during a morph.
    /// </summary>
    private void Send(float t)
    {
      // Smoothstep: t=0.25 gives 0.15625, and t=0.5 gives 0.5.
      float num = t * t * (3f - 2f * t);
      int points = 4225;
      int pointsPerSide = 65;
      bool flag = t >= 1f;
      TileView.Morph morph = _morph;
      // A finished morph back to the own tile returns to the tile's own arrays and hands the Morph
      // back to the pool.
      if (flag && _morphToOwn)
      {
        _shape = _tile.Heights;
        for (int i = 0; i < points; i++)
        {
          s_normals[i] = morph.ToN[i];
          s_colors[i] = morph.ToC[i];
        }
        GiveBackMorph();
      }
      else
      {
        for (int j = 0; j < points; j++)
        {
          // _shape is the Morph.Shape buffer here, so the tile's own heights are not overwritten.
          _shape[j] = Mathf.LerpUnclamped(morph.FromH[j], morph.ToH[j], num);
          s_normals[j] = Vector3.LerpUnclamped(morph.FromN[j], morph.ToN[j], num).normalized;
          s_colors[j] = Color32.LerpUnclamped(morph.FromC[j], morph.ToC[j], num);
        }
      }
      // Skirt vertices follow their edge points.
      for (int k = 0; k < 4 * pointsPerSide; k++)
      {
        int num2 = TileMeshLayout.SkirtSource(k);
        int num3 = points + k;
        s_normals[num3] = s_normals[num2];
        s_colors[num3] = s_colors[num2];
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
      public readonly float[] Shape = new float[4225];
      public readonly float[] FromH = new float[4225];
      public readonly float[] ToH = new float[4225];
      public readonly Vector3[] FromN = new Vector3[4225];
      public readonly Vector3[] ToN = new Vector3[4225];
      public readonly Color32[] FromC = new Color32[4225];
      public readonly Color32[] ToC = new Color32[4225];
      /// <summary>
      /// Views beyond this many returned Morphs are not kept and are left to the garbage collector.
      /// </summary>
      private const int Spare = 32;
      private static readonly Stack<TileView.Morph> s_spare = new Stack<TileView.Morph>();
      public static TileView.Morph Take()
      {
        lock (s_spare)
        {
          if (s_spare.Count > 0)
          {
            return s_spare.Pop();
          }
        }
        return new TileView.Morph();
      }
      public static void GiveBack(TileView.Morph m)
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

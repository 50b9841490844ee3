/*
 * Builds and keeps up to date the drawn form of one far terrain tile. Fill copies a TerrainTile's
 * heights, normals, colours and mask into shared staging arrays and uploads them to a reused Mesh
 * and a 65 x 65 mask texture. It also pushes vertices down where loaded zones lie. Sink and Apply
 * redo that sink when the loaded area or the surface changes. PrepareMorph, then ApplyMorphStart
 * or StartMorph, then repeated StepMorph calls blend the drawn heights, normals and colours toward
 * or away from another tile's. Every vertex upload goes through SendVertices, which combines the
 * current shape with the sink.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands
{
    // The GameObject, the mesh and the cleared-zone mask drawn for one far tile.
    // The mesh is the tile's 65 x 65 vertex grid plus a skirt that hangs below
    // its border ring.
    internal sealed class TileView : IEasedTile
    {
        // How far vertices under loaded zones are pushed down.
        public const float SinkDepth = 80f;
        /// <summary>
        /// Upper rate for morph uploads: StepMorph sends blended vertices at most once every 1/20
        /// s, that is every 0.05 s.
        /// </summary>
        public const float StepsPerSecond = 20f;

        // Milliseconds spent in each part of the last Fill.
        public static readonly double[] LastFill = new double[6];

        /// <summary>
        /// Property IDs are looked up once and reused for every MaterialPropertyBlock write in Fill
        /// and Apply.
        /// </summary>
        private static readonly int ClearedMask = Shader.PropertyToID("_ClearedMaskTex");
        private static readonly int LodHide = Shader.PropertyToID("_LodHideDistance");
        private static readonly int SnowGloss = Shader.PropertyToID("_SnowGloss");
        private static readonly int UvScale = Shader.PropertyToID("_UVScale");
        private static readonly int SnowGlintStrength = Shader.PropertyToID("_SnowGlintStrength");

        // Shared staging arrays: the grid's 4,225 vertices and the skirt's 260.
        private static readonly Vector3[] s_vertices = new Vector3[4485];
        /// <summary>
        /// These arrays are static, so every TileView shares them. Each method that fills them also
        /// uploads them to its own mesh in the same call, so nothing in them belongs to a view
        /// between calls. Entries 0 to 4224 are the grid in row order (v = i * 65 + j), and entries
        /// from 4225 on are the skirt.
        /// </summary>
        private static readonly Vector3[] s_normals = new Vector3[4485];
        private static readonly Vector4[] s_tangents = new Vector4[4485];
        private static readonly Color32[] s_colors = new Color32[4485];
        private static readonly Vector2[] s_uvs = new Vector2[4485];
        private static readonly Color32[] s_maskPixels = new Color32[4225];

        // The triangles never change, so they are built once and set once per mesh.
        private static int[] s_indices;

        /// <summary>
        /// The block carries this view's mask texture and surface values, so tiles can share one
        /// material while differing in these.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public readonly GameObject Object;
        private readonly MeshRenderer _renderer;

        /// <summary>
        /// Per-vertex downward offset in world units, 0 where nothing loaded lies above.
        /// SendVertices subtracts it from the shape, and SunkVertices counts the entries that are
        /// at least SinkDepth.
        /// </summary>
        readonly float[] _sink = new float[4225];
        public int SunkVertices { get; private set; }
        private readonly Mesh _mesh;
        private readonly Texture2D _mask;
        private Material _material;

        private TerrainTile _tile;

        // The heights currently drawn: the tile's own, or the morph's.
        private float[] _shape;

        /// <summary>
        /// Send writes blended heights into _morphShape. The _from and _to arrays hold the start
        /// and end heights, normals and colours per grid vertex, and are allocated on the first
        /// PrepareMorph.
        /// </summary>
        private float[] _morphShape;
        private float[] _fromH, _toH;
        private Vector3[] _fromN, _toN;
        private Color32[] _fromC, _toC;

        /// <summary>
        /// Start time of the running morph, or -1 when none is running. _lastStep is the time of
        /// the last upload and drives StepMorph's rate limit.
        /// </summary>
        private float _morphStart = -1f;
        private float _morphLength;
        /// <summary>
        /// Set when the morph ends at this tile's own data, so the final Send switches _shape back
        /// to the tile's heights.
        /// </summary>
        private bool _morphToOwn;
        private float _lastStep;
        public bool Morphing => _morphStart >= 0f;

        /// <summary>
        /// A square grid of zones, _zones on a side, starting at (_zoneX0, _zoneZ0), that covers
        /// the tile plus a margin. _covered records which of them were loaded at the last
        /// SetHeights.
        /// </summary>
        private int _zoneX0, _zoneZ0, _zones;
        private bool _anySunk;
        private bool[] _covered = new bool[0];
        /// <summary>
        /// -1 until the first SetHeights, so the first comparison always counts as a change.
        /// _ringX, _ringZ and _ringR record the loaded circle last used.
        /// </summary>
        private int _ring = -1;
        private float _ringX, _ringZ, _ringR;
        /// <summary>
        /// Whether the fixed triangle list has been set on _mesh; after the first Fill only
        /// attributes are replaced.
        /// </summary>
        private bool _indexed;
        private FarSurface _surface;
        /// <summary>
        /// Zone query in absolute zone coordinates, handed to ZoneLand.UnderLoaded. It reads the
        /// zone origin fields when called, so it follows each Fill.
        /// </summary>
        private readonly Func<int, int, bool> _loaded;

        public TileKey Key => _tile.Key;
        public TerrainTile Tile => _tile;
        /// <summary>
        /// Local mesh bounds moved by the tile's position, because vertices are laid out around the
        /// tile centre.
        /// </summary>
        public Bounds WorldBounds => new Bounds(Object.transform.position + _mesh.bounds.center, _mesh.bounds.size);
        /// <summary>
        /// False when the view is hidden, or when SetHeights has disabled the renderer because
        /// every grid vertex is fully sunk.
        /// </summary>
        public bool Drawn => Object.activeSelf && _renderer.enabled;

        public TileView(Transform parent, Material material, int layer)
        {
            // Each stage is timed through MakePart, so the slowest creation seen per stage can be
            // inspected.
            long t0 = Stopwatch.GetTimestamp();
            Object = new GameObject("FarLands tile") { layer = layer };
            // Kept inactive until Show turns it on. worldPositionStays false keeps the default
            // local transform under the parent.
            Object.SetActive(false);
            Object.transform.SetParent(parent, false);
            t0 = MakePart(0, t0); // GameObject
            var filter = Object.AddComponent<MeshFilter>();
            _renderer = Object.AddComponent<MeshRenderer>();

            _renderer.sharedMaterial = material;
            _material = material;
            // Receives no shadows; shadow casting is set later by Apply.
            _renderer.receiveShadows = false;
            _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            t0 = MakePart(1, t0); // renderers
            Object.AddComponent<RenderGroupSubscriber>().Group = RenderGroup.Overworld;
            t0 = MakePart(2, t0); // subscriber
            _mesh = new Mesh { name = "FarLands tile" };
            filter.sharedMesh = _mesh;
            t0 = MakePart(3, t0); // mesh
            // One texel per grid vertex. Clamping stops edge texels from wrapping to the opposite
            // side when sampled.
            var mask = new Texture2D(65, 65) { name = "FarLands mask" };
            mask.wrapMode = TextureWrapMode.Clamp;
            _mask = mask;
            MakePart(4, t0); // mask
            // Translates absolute zone coordinates into indices of _covered; Covered returns false
            // outside the grid.
            _loaded = (i, j) => Covered(i - _zoneX0, j - _zoneZ0);
        }

        // Records the longest time seen for each part of the constructor.
        static long MakePart(int part, long since)
        {
            // Converts the ticks since the previous stage into milliseconds. It returns the new
            // timestamp so the caller can time the next stage from here.
            long now = Stopwatch.GetTimestamp();
            double ms = (now - since) * 1000.0 / Stopwatch.Frequency;
            if (ms > FarLandsDiagnostics.MakePartsMax[part]) FarLandsDiagnostics.MakePartsMax[part] = ms;
            return now;
        }

        // Rebuilds the tile for its place: heights, normals, tangents, colours, UVs,
        // the mask, and the sink under loaded zones.
        public void Fill(TerrainTile tile, ShadowCastingMode shadows, FarSurface surface, LoadedLand land)
        {
            long t0 = Stopwatch.GetTimestamp();
            // Installing the tile cancels any running morph and draws the tile's own heights
            // again.
            _tile = tile;
            _shape = tile.Heights;
            _morphStart = -1f;
            _surface = surface;

            TileKey k = tile.Key;
            int n = 65;
            float spacing = TileGrid.Spacing(k.Level);
            float half = TileGrid.Size(k.Level) * 0.5f;
            // The object sits at the tile centre, and vertex x and z run from -half to +half
            // around it.
            Object.transform.position = new Vector3(
                TileGrid.MinX(k) + half, 0f, TileGrid.MinZ(k) + half);

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    int v = i * n + j;
                    s_normals[v] = new Vector3(tile.Normals[v * 3], tile.Normals[v * 3 + 1], tile.Normals[v * 3 + 2]);
                    // Neighbours along the row; at the west or east edge the vertex itself stands
                    // in, which gives a one-sided difference. Inside the row along.x is 2 *
                    // spacing, while at j = 0 it is spacing.
                    int west = j > 0 ? v - 1 : v;
                    int east = j < n - 1 ? v + 1 : v;
                    Vector3 along = new Vector3((east - west) * spacing, tile.Heights[east] - tile.Heights[west], 0f);
                    // Removes the part of the row direction that lies along the normal and
                    // normalises the rest, so the tangent is perpendicular to the normal; w is
                    // fixed at -1.
                    Vector3 tangent = (along - s_normals[v] * Vector3.Dot(along, s_normals[v])).normalized;
                    s_tangents[v] = new Vector4(tangent.x, tangent.y, tangent.z, -1f);
                    s_colors[v] = WorldSampler.Unpack(tile.Colors[v]);
                    // UVs span 0 to 1 across the 64 cells; for example, j = 32 gives 0.5.
                    s_uvs[v] = new Vector2(j / 64f, i / 64f);
                    s_maskPixels[v] = WorldSampler.Unpack(tile.Mask[v]);
                }
            }

            // The skirt takes the attributes of the border vertex it hangs from.
            for (int s = 0; s < 4 * n; s++)
            {
                // Only attributes are copied here; SendVertices makes the skirt positions from the
                // same source vertices.
                int source = TileMeshLayout.SkirtSource(s);
                int d = 4225 + s;
                s_normals[d] = s_normals[source];
                s_tangents[d] = s_tangents[source];
                s_colors[d] = s_colors[source];
                s_uvs[d] = s_uvs[source];
            }

            // The grid starts one zone before the tile's first zone and runs one zone past the
            // zone of its far edge. Example: if the tile's min x is in zone 10 and its max x in
            // zone 12, _zoneX0 = 9 and _zones = 12 + 2 - 9 = 5, covering zones 9 to 13. The Z side
            // uses the same count.
            _zoneX0 = ZoneLand.ZoneOf(TileGrid.MinX(k)) - 1;
            _zoneZ0 = ZoneLand.ZoneOf(TileGrid.MinZ(k)) - 1;
            _zones = ZoneLand.ZoneOf(TileGrid.MinX(k) + TileGrid.Size(k.Level)) + 2 - _zoneX0;
            // The covered array is reused when the zone count is unchanged and replaced otherwise;
            // either way it starts all false for the new tile.
            if (_covered.Length != _zones * _zones) _covered = new bool[_zones * _zones];
            else Array.Clear(_covered, 0, _covered.Length);
            _anySunk = false;

            long tz = Stopwatch.GetTimestamp();
            // fill = true forces a full recompute even when no zones overlap, so sink left from
            // the previous tile is replaced.
            SetHeights(land, true);
            long th = Stopwatch.GetTimestamp();

            // The triangle list never changes and the vertex count stays 4485, so the mesh is
            // cleared and indexed only once. Vertices are sent before the triangles so that the
            // indices are in range.
            if (!_indexed) _mesh.Clear();
            SendVertices();
            _mesh.SetNormals(s_normals);
            _mesh.SetTangents(s_tangents);
            _mesh.SetColors(s_colors);
            _mesh.SetUVs(0, s_uvs);
            if (!_indexed) _mesh.SetTriangles(s_indices ?? (s_indices = TileMeshLayout.Indices()), 0, true);
            _indexed = true;

            long tm = Stopwatch.GetTimestamp();
            // Apply uploads the pixels to the GPU; the block holding the texture reaches the
            // renderer through Apply below.
            _mask.SetPixels32(s_maskPixels);
            _mask.Apply();
            _block.SetTexture(ClearedMask, _mask);
            long tg = Stopwatch.GetTimestamp();
            // _surface was set above, so Apply does not rebuild the sink a second time.
            Apply(shadows, surface, land);
            long ta = Stopwatch.GetTimestamp();
            double mp = 1000.0 / Stopwatch.Frequency;
            LastFill[1] = (tz - t0) * mp;  // vertex attributes and zone grid
            LastFill[2] = (th - tz) * mp;  // sink heights
            LastFill[3] = (tm - th) * mp;  // mesh upload
            LastFill[4] = (tg - tm) * mp;  // mask SetPixels32+Apply
            LastFill[5] = (ta - tg) * mp;  // Apply
        }

        // Re-marks the sink for the current loaded land; returns whether the mesh changed.
        public bool Sink(LoadedLand land, bool zonesOnly = false)
        {
            // False when no tile has been filled yet or when SetHeights found nothing to change.
            if (_tile == null || !SetHeights(land, false, zonesOnly)) return false;
            SendVertices();
            return true;
        }

        /// <summary>
        /// Recomputes _covered and _sink from the loaded area. With fill false, it returns false
        /// and leaves _sink as it is when the loaded zones are unchanged and, unless zonesOnly is
        /// set, the circle's relation to the tile is also unchanged. It also returns false when the
        /// land misses the zone grid and nothing was sunk. A true result means _sink changed and
        /// the caller must call SendVertices.
        /// </summary>
        private bool SetHeights(LoadedLand land, bool fill, bool zonesOnly = false)
        {
            TileKey key = _tile.Key;
            float cx = land.CentreX;
            float cz = land.CentreZ;
            float radius = land.Radius;
            float nearest = TileGrid.Distance(key, cx, cz);
            float farthest = FarthestCorner(key, cx, cz);
            // 0: outside the loaded circle, 2: well inside it, 1: crossed by its rim.
            int ring = nearest >= radius ? 0 : farthest <= radius - 30f ? 2 : 1;
            // Compares the loaded zone bounds with the tile's zone grid.
            bool overlaps = ring > 0
                && land.MinX <= _zoneX0 + _zones - 1 && land.MaxX >= _zoneX0
                && land.MinZ <= _zoneZ0 + _zones - 1 && land.MaxZ >= _zoneZ0;
            if (!overlaps && !_anySunk && !fill)
            {
                _ring = ring;
                return false;
            }

            // On the rim the sink depends on distance to the centre, so a moved or resized circle
            // counts as a change even when the ring is the same.
            bool ringChanged = ring != _ring
                || ring == 1 && (cx != _ringX || cz != _ringZ || radius != _ringR);
            bool zonesChanged = false;
            for (int t = 0; t < _zones; t++)
            {
                for (int u = 0; u < _zones; u++)
                {
                    // Zones are stored row by row: t is the z offset and u the x offset, matching
                    // Covered(x, z).
                    bool loaded = overlaps && land.Has(_zoneX0 + u, _zoneZ0 + t);
                    zonesChanged |= _covered[t * _zones + u] != loaded;
                    _covered[t * _zones + u] = loaded;
                }
            }
            if (!fill && !zonesChanged && (zonesOnly || !ringChanged)) return false;

            _ring = ring;
            _ringX = cx;
            _ringZ = cz;
            _ringR = radius;

            int n = 65;
            int spacing = (int)TileGrid.Spacing(key.Level);
            int minX = (int)TileGrid.MinX(key);
            int minZ = (int)TileGrid.MinZ(key);
            int sunk = 0;
            bool partly = false;
            float size = TileGrid.Size(key.Level);
            float depth = SinkDepth;
            // Edits over the tile may change the depth used under loaded zones; without edits the
            // depth stays SinkDepth.
            if (overlaps)
            {
                EditMap edits = FarLandsLand.Edits;
                if (edits != null)
                    depth = FarSink.UnderDug(SinkDepth, edits.ReachOver(minX, minZ, minX + size, minZ + size));
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    // World position of the grid vertex, in whole units, because spacing and the
                    // tile origin are truncated to int.
                    int x = minX + j * spacing;
                    int z = minZ + i * spacing;
                    float s = 0f;
                    if (overlaps && ZoneLand.UnderLoaded(x, z, _loaded))
                    {
                        // Well inside the circle, every vertex under a loaded zone takes the full
                        // depth. On the rim, FarSink.UnderLoaded gets the vertex's distance from
                        // the centre, so the sink can vary across the tile.
                        s = ring == 2
                            ? depth
                            : FarSink.UnderLoaded((float)Math.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz)),
                                radius, SinkDepth, depth);
                    }
                    _sink[i * n + j] = s;
                    // Only vertices sunk at least SinkDepth count as sunk. Smaller positive values
                    // mark the tile as partly sunk, which still sets _anySunk, so a later call
                    // with no overlap clears them.
                    if (s >= SinkDepth) sunk++;
                    else if (s > 0f) partly = true;
                }
            }
            _anySunk = sunk > 0 || partly;
            SunkVertices = sunk;
            // A tile whose every grid vertex is fully sunk is not rendered at all.
            _renderer.enabled = sunk < 4225;
            return true;
        }

        static float FarthestCorner(TileKey k, float x, float z)
        {
            float size = TileGrid.Size(k.Level);
            float minX = TileGrid.MinX(k);
            float minZ = TileGrid.MinZ(k);
            // Per axis, the larger distance to either tile edge; together they give the distance
            // to the farthest corner. Example: size 100, min 0 and point 30 give 70 on that axis.
            float dx = Math.Max(Math.Abs(x - minX), Math.Abs(x - minX - size));
            float dz = Math.Max(Math.Abs(z - minZ), Math.Abs(z - minZ - size));
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private void SendVertices()
        {
            TileKey k = _tile.Key;
            int grid = 65;
            int per = 4225;
            float spacing = TileGrid.Spacing(k.Level);
            float half = TileGrid.Size(k.Level) * 0.5f;
            for (int i = 0; i < grid; i++)
            {
                for (int j = 0; j < grid; j++)
                {
                    int v = i * grid + j;
                    // Drawn height is the current shape minus the sink, so a morph and a sink
                    // combine.
                    s_vertices[v] = new Vector3(j * spacing - half,
                        _shape[v] - _sink[v], i * spacing - half);
                }
            }
            float depth = TileMeshLayout.SkirtDepth(k.Level);
            for (int s = 0; s < 4 * grid; s++)
                s_vertices[per + s] = s_vertices[TileMeshLayout.SkirtSource(s)] + Vector3.down * depth;
            _mesh.SetVertices(s_vertices);
            // The bounds follow the new heights, which WorldBounds and culling read.
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Prepares a morph between the heights this tile shows and <paramref name="other"/>'s,
        /// sampled at this tile's vertices. Returns the largest height difference found.
        /// </summary>
        public float PrepareMorph(TerrainTile other, bool toOther)
        {
            int verts = 4225;
            int n = 65;
            // Morph buffers are allocated on the first morph and reused afterwards.
            if (_fromH == null)
            {
                _morphShape = new float[verts];
                _fromH = new float[verts]; _toH = new float[verts];
                _fromN = new Vector3[verts]; _toN = new Vector3[verts];
                _fromC = new Color32[verts]; _toC = new Color32[verts];
            }

            TileKey k = _tile.Key;
            float spacing = TileGrid.Spacing(k.Level);
            float minX = TileGrid.MinX(k), minZ = TileGrid.MinZ(k);
            float lie = 0f;
            float[] heights = other.Heights;
            float[] normals = other.Normals;
            float[] forms = _tile.Normals;
            uint[] values = other.Colors;
            uint[] colors = _tile.Colors;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    int v = i * n + j;
                    // Finds three vertices of the other tile, with their weights, for this
                    // vertex's world position; heights, normals and colours are blended with them.
                    TileSurface.Weights(other.Key, minX + j * spacing, minZ + i * spacing,
                        out int a, out int b, out int c, out float wa, out float wb, out float wc);
                    float space = heights[a] * wa + heights[b] * wb + heights[c] * wc;
                    Vector3 normal = new Vector3(normals[a * 3] * wa + normals[b * 3] * wb + normals[c * 3] * wc,
                        normals[a * 3 + 1] * wa + normals[b * 3 + 1] * wb + normals[c * 3 + 1] * wc,
                        normals[a * 3 + 2] * wa + normals[b * 3 + 2] * wb + normals[c * 3 + 2] * wc).normalized;
                    Color32 color = Blend(WorldSampler.Unpack(values[a]), WorldSampler.Unpack(values[b]),
                        WorldSampler.Unpack(values[c]), wa, wb, wc);

                    // Tracks the largest gap between this tile's own height and the other tile's
                    // sampled height, which is the returned value.
                    lie = Math.Max(lie, Math.Abs(space - _tile.Heights[v]));
                    Vector3 ownN = new Vector3(forms[v * 3], forms[v * 3 + 1], forms[v * 3 + 2]);
                    Color32 ownC = WorldSampler.Unpack(colors[v]);
                    if (toOther)
                    {
                        _fromH[v] = _tile.Heights[v]; _fromN[v] = ownN; _fromC[v] = ownC;
                        _toH[v] = space; _toN[v] = normal; _toC[v] = color;
                    }
                    else
                    {
                        _fromH[v] = space; _fromN[v] = normal; _fromC[v] = color;
                        _toH[v] = _tile.Heights[v]; _toN[v] = ownN; _toC[v] = ownC;
                    }
                }
            }
            // The drawn morph shape starts at the from heights, and the from arrays stay unchanged
            // for blending.
            Array.Copy(_fromH, _morphShape, verts);
            _morphToOwn = !toOther;
            return lie;
        }

        /// <summary>Draws the morph's starting shape.</summary>
        public void ApplyMorphStart()
        {
            _shape = _morphShape;
            // t = 0 gives a blend factor of 0, so this draws the from data without starting the
            // clock.
            Send(0f);
        }

        public void StartMorph(float now, float seconds)
        {
            _shape = _morphShape;
            // Setting _lastStep to now makes the first StepMorph upload wait one step interval.
            _morphStart = _lastStep = now;
            _morphLength = seconds;
        }

        static Color32 Blend(Color32 a, Color32 b, Color32 c,
            float wa, float wb, float wc)
        {
            // Adding 0.5 before the byte cast rounds each channel to the nearest value instead of
            // truncating.
            return new Color32(
                (byte)(a.r * wa + b.r * wb + c.r * wc + 0.5f),
                (byte)(a.g * wa + b.g * wb + c.g * wc + 0.5f),
                (byte)(a.b * wa + b.b * wb + c.b * wc + 0.5f),
                (byte)(a.a * wa + b.a * wb + c.a * wc + 0.5f));
        }

        // Advances the morph at most StepsPerSecond times a second; returns whether it is still running.
        public bool StepMorph(float now)
        {
            if (_morphStart < 0f) return false;
            // Fraction of the morph elapsed. Example: a 0.5 s morph started at 10.0 and called at
            // 10.03 gives t = 0.06; since 0.03 is under 0.05, nothing is sent but true is
            // returned. The final call, with t = 1, always sends.
            float t = Mathf.Clamp01((now - _morphStart) / _morphLength);
            bool done = t >= 1f;
            if (!done && now - _lastStep < 1f / StepsPerSecond) return true;
            _lastStep = now;
            Send(t);
            // Marks the morph finished, so Morphing turns false.
            if (done) _morphStart = -1f;
            return !done;
        }

        void Send(float t)
        {
            long start = Stopwatch.GetTimestamp();
            // Smoothstep easing, f = t^2 (3 - 2t): t = 0.25 gives 0.15625 and t = 0.5 gives 0.5,
            // slow at both ends.
            float f = t * t * (3f - 2f * t);
            int verts = 4225;
            int grid = 65;
            // Finishing on the tile's own data switches back to its own heights array and writes
            // its own normals and colours exactly, not a blend.
            if (t >= 1f && _morphToOwn)
            {
                _shape = _tile.Heights;
                for (int v = 0; v < verts; v++) { s_normals[v] = _toN[v]; s_colors[v] = _toC[v]; }
            }
            else
            {
                for (int v = 0; v < verts; v++)
                {
                    // Writes into _shape, which is the morph buffer after ApplyMorphStart or
                    // StartMorph.
                    _shape[v] = _fromH[v] + (_toH[v] - _fromH[v]) * f;
                    s_normals[v] = Vector3.LerpUnclamped(_fromN[v], _toN[v], f).normalized;
                    s_colors[v] = Color32.LerpUnclamped(_fromC[v], _toC[v], f);
                }
            }
            // Skirt vertices copy normals and colours from their border source, as in Fill.
            for (int i = 0; i < 4 * grid; i++)
            {
                int source = TileMeshLayout.SkirtSource(i);
                int d = verts + i;
                s_normals[d] = s_normals[source];
                s_colors[d] = s_colors[source];
            }
            SendVertices();
            _mesh.SetNormals(s_normals);
            _mesh.SetColors(s_colors);
            FarLandsDiagnostics.MorphSends++;
            FarLandsDiagnostics.MorphSendMsTotal += (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
        }

        bool Covered(int i, int j)
            => i >= 0 && j >= 0 && i < _zones && j < _zones && _covered[j * _zones + i];

        /// <summary>
        /// Only stores the material; the renderer changes at the next Apply.
        /// </summary>
        public void UseMaterial(Material material) => _material = material;

        /// <summary>
        /// Apply the surface: the material, the hide range, the snow values and shadows.
        /// A changed <paramref name="surface"/> also re-marks the sink.
        /// </summary>
        public void Apply(ShadowCastingMode shadows, FarSurface surface, LoadedLand land)
        {
            // A new surface forces a full sink recompute and a vertex upload for a filled tile.
            if (!surface.Equals(_surface))
            {
                _surface = surface;
                if (_tile != null && SetHeights(land, true)) SendVertices();
            }
            // A diagnostics material, when set, overrides this view's material and disables the
            // hide distance by setting it to 1e6.
            Material material = FarLandsDiagnostics.TileMaterial != null
                ? FarLandsDiagnostics.TileMaterial : _material;
            if (_renderer.sharedMaterial != material) _renderer.sharedMaterial = material;
            _block.SetFloat(LodHide, FarLandsDiagnostics.TileMaterial != null
                ? 1e6f : surface.Hide);
            // A NaN diagnostics UV scale means the material's own value is used.
            _block.SetFloat(UvScale, float.IsNaN(FarLandsDiagnostics.TileUvScale)
                ? material.GetFloat(UvScale) : FarLandsDiagnostics.TileUvScale);
            Material active = _renderer.sharedMaterial;
            // Snow gloss is scaled only on shaders that have the property.
            if (active != null && active.HasFloat(SnowGloss))
                _block.SetFloat(SnowGloss, active.GetFloat(SnowGloss) * FarLandsDiagnostics.FarSnowGloss);
            if (EnvMan.instance != null)
                _block.SetFloat(SnowGlintStrength,
                    EnvMan.instance._SnowGlintStrength * FarLandsDiagnostics.FarSnowGlint);
            // All values are written into the block before it is pushed to the renderer.
            _renderer.SetPropertyBlock(_block);
            _renderer.shadowCastingMode = shadows;
        }

        public void Show(bool on) => Object.SetActive(on);

        public void Destroy()
        {
            // The mesh and mask are created by this view and are not freed with the GameObject, so
            // each one is destroyed here.
            if (Object != null) UnityEngine.Object.Destroy(Object);
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_mask != null) UnityEngine.Object.Destroy(_mask);
        }
    }
}

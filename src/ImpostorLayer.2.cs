/*
 * Keeps one set of tree types as GPU instances and draws, as billboards, each type that has a
 * baked atlas. Tiles enter and leave through the instance buffer. Cull refreshes each type's
 * bounding sphere and squared reach, then hands the buffers to ForestCulling. That pass fills the
 * visible-index buffer, which has one fixed-size section per type, and each type's five-uint
 * indirect args record. Draw then issues one indirect call per type from those records, so Cull
 * has to run first for the counts to be current. Readback copies the args back asynchronously to
 * report the visible counts.
 */
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace FarLands;

/// <summary>A set of tree instances drawn as billboards, culled on the GPU per type.</summary>
internal sealed class ImpostorLayer : System.IDisposable
{
    private readonly TreeTypes _types;
    private readonly ImpostorBaker _baker;
    private readonly ImpostorDrawer _drawer;
    private readonly ForestCulling _culling;
    /// <summary>
    /// Slots per type in the visible buffer, at least 1. Type t owns indices t × section up to
    /// (t+1) × section − 1; with section 1000, type 2 starts at 2000.
    /// </summary>
    private readonly int _section;
    /// <summary>
    /// Bit i is set when type i is distant.
    /// </summary>
    private readonly int _distantTypes;
    private readonly InstanceBuffer _objects;
    private readonly ComputeBuffer _visible;
    private readonly GraphicsBuffer _args;
    public InstanceBuffer Objects => _objects;
    public ComputeBuffer Trees => _objects.Buffer;
    public int HighWater => _objects.HighWater;
    public int Used => _objects.Used;
    public int Cells => _objects.Cells;
    /// <summary>Every resident's key.</summary>
    public System.Collections.Generic.IEnumerable<TileKey> Keys => _objects.Keys;

    /// <summary>What the culling pass last kept visible, across every type.</summary>
    public int Visible { get; private set; }

    /// <summary>
    /// The largest single type's visible count from the last readback, beside Visible's total.
    /// </summary>
    public int VisibleMax { get; private set; }
    private readonly Vector4[] _spheres = new Vector4[ImpostorDrawer.TreeStride];
    private readonly Vector4[] _reach2 = new Vector4[ImpostorDrawer.TreeStride];

    public ImpostorLayer(TreeTypes types, ImpostorBaker baker, ForestCulling culling, int capacity, int section)
    {
        _types = types;
        _baker = baker;
        _culling = culling;
        _section = System.Math.Max(1, section);
        for (int i = 0; i < types.Count; ++i)
        {
            if (types.Distant(i)) _distantTypes |= 1 << i;
        }
        // Every entry starts at 1e30 as a squared distance that nothing reaches. Only x is used,
        // and Cull rewrites just the first types.Count entries.
        for (int i = 0; i < ImpostorDrawer.TreeStride; ++i) _reach2[i] = new(1e30f, 0, 0, 0);
        // Any failure disposes whatever was built and rethrows; Dispose tolerates fields that are
        // still null.
        try
        {
            _drawer = new ImpostorDrawer();
            // The recolor check is passed only when this set starts at type 0.
            _objects = new InstanceBuffer(types.First, types.Count, capacity,
                types.First == 0 ? (int kind) => GameLooks.Recolors(types.Prefab(kind)) : null);
            // Max(1, …) keeps the buffer sizes above zero when there are no types.
            _visible = new ComputeBuffer(System.Math.Max(1, types.Count) * _section, sizeof(uint));
            // Five uints per type, in indexed indirect layout: index count, instance count, start
            // index, base vertex and start instance.
            _args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments,
                System.Math.Max(1, types.Count) * 5, sizeof(uint));
            var arguments = new uint[System.Math.Max(1, types.Count) * 5];
            // Only the index count is written; the instance count at i × 5 + 1 starts at zero and
            // is left to the culling pass.
            for (int type = 0; type < types.Count; ++type) arguments[type * 5] = _drawer.QuadIndexCount;
            _args.SetData(arguments);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public bool Holds(TileKey key) => _objects.Holds(key);
    public bool Put(TileKey key, TreeInstance[] instances) => _objects.Put(key, instances);
    public void Remove(TileKey key) => _objects.Remove(key);

    public void Cull(Plane[] planes, Vector3 p, float distance, FarSurface surface, LoadedZoneMask mask, ModelLayer models, float modelDistance, float[] reach, bool ignoreMask = false)
    {
        for (int i = 0; i < _types.Count; ++i)
        {
            ImpostorBaker.Atlas atlas = _baker.Get(i);
            // A type with no atlas gets a zero sphere.
            _spheres[i] = atlas == null ? Vector4.zero : new(atlas.Center.x, atlas.Center.y, atlas.Center.z, atlas.Radius);
            ref Vector4 squared = ref _reach2[i];
            // Squared so the culling can compare it with squared distance; a reach of 500 becomes
            // 250000, and a null array means no limit.
            squared.x = reach == null ? 1e30f : reach[i] * reach[i];
        }
        var impostors = new ForestCulling.Impostors
        {
            Visible = _visible,
            Args = _args,
            Spheres = _spheres,
            Reach = _reach2,
            Types = _types.Count,
            Section = _section,
            DistantTypes = _distantTypes,
        };
        _culling.Run(_objects, in impostors, models, modelDistance, planes, p, distance, surface, mask, ignoreMask);
    }

    public void Draw(Camera camera, FarSurface surface, float[] reach, IMeshKinds look = null)
    {
        // Without a look, shade is 1 and smoothness -1, matching the drawer's defaults.
        float shade = look == null ? 1f : MeshKindsLook.DrawnShade(look);
        float smoothness = look == null ? -1f : MeshKindsLook.DrawnSmoothness(look);
        for (int type = 0; type < _types.Count; ++type)
        {
            ImpostorBaker.Atlas atlas = _baker.Get(type);
            // A type without an atlas is skipped here, although its records were still culled.
            if (atlas == null) continue;
            // The command index equals the type, so each call reads its own args record.
            _drawer.Draw(camera, type, atlas, _types.Layer(type), surface, _objects.Buffer, _visible, type * _section, _args, type, reach == null ? 0f : reach[type],
                shade, smoothness);
        }
    }

    public void Readback()
    {
        // The count is captured now, so the callback uses the type count at request time.
        int types = _types.Count;
        Rendering.AsyncGPUReadback.Request(_args, (request) =>
        {
            // On error the previous Visible and VisibleMax are kept.
            if (request.hasError) return;
            Unity.Collections.NativeArray<uint> arguments = request.GetData<uint>();
            int seen = 0, greatest = 0;
            // Reads each record's instance count, stopping early if the returned data is shorter
            // than expected.
            for (int i = 0; i < types && i * 5 + 1 < arguments.Length; ++i)
            {
                seen += (int)arguments[i * 5 + 1];
                greatest = System.Math.Max(greatest, (int)arguments[i * 5 + 1]);
            }
            Visible = seen;
            VisibleMax = greatest;
        });
    }

    public void Dispose()
    {
        _objects?.Dispose();
        _visible?.Release();
        _args?.Release();
        _drawer?.Dispose();
    }
}

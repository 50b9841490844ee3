/*
 * Holds every tree instance of one set of tree types on the GPU and draws them as impostors in two
 * steps that must run in order each frame. Cull hands the culling pass each type's atlas sphere
 * and squared reach, and that pass fills the visible-index buffer and the per-type draw arguments.
 * Draw then issues one indirect draw per type that has a baked atlas, reading that type's section
 * and command. Tiles enter and leave through Put and Remove, which forward to the shared
 * InstanceBuffer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarLands;

/// <summary>
/// Everything impostors is: what the world holds, and the one pass that draws it.  It knows nothing of far
/// zones, or of ground that a model of their own might cover instead.
/// </summary>
internal sealed class ImpostorLayer : System.IDisposable
{
    private readonly TreeTypes _types;
    private readonly ImpostorBaker _baker;
    private readonly ImpostorDrawer _drawer;
    private readonly ForestCulling _culling;
    // One section per type, each as long as the most that will ever be seen at once.
    private readonly int _section;
    /// <summary>
    /// Bit t is set when type t is distant; with `1 &lt;&lt; type` and the 32-entry arrays below,
    /// at most 32 types fit.
    /// </summary>
    private readonly int _distantTypes;

    public InstanceBuffer Objects => _objects;
    public ComputeBuffer Trees => _objects.Buffer;
    public int HighWater => _objects.HighWater;
    public int Used => _objects.Used;
    public int Cells => _objects.Cells;
    public IEnumerable<TileKey> Keys => _objects.Keys;

    private readonly InstanceBuffer _objects;
    private readonly ComputeBuffer _visible;
    private readonly GraphicsBuffer _args;
    /// <summary>
    /// Sphere and squared reach per type, rebuilt in each Cull and handed to the culling pass.
    /// </summary>
    private readonly Vector4[] _spheres = new Vector4[32];
    private readonly Vector4[] _reach2 = new Vector4[32];

    public ImpostorLayer(TreeTypes types, ImpostorBaker baker, ForestCulling culling, int capacity, int section)
    {
        _types = types;
        _baker = baker;
        _culling = culling;
        _section = System.Math.Max(1, section);
        for (var type = 0; type < types.Count; type++)
            if (types.Distant(type)) _distantTypes |= 1 << type;
        // Before the first Cull, every type's squared reach is 1e30, which is no limit for any
        // real distance.
        for (var type = 0; type < 32; type++) _reach2[type] = new Vector4(1e30f, 0, 0, 0);
        // If any allocation fails, Dispose releases whatever was already made, since each release
        // there skips a null, and the error is rethrown.
        try
        {
            _drawer = new ImpostorDrawer();
            // Only the Vanilla pack's trees are recoloured, so only they are worth checking that way.
            _objects = new InstanceBuffer(types.First, types.Count, capacity,
                types.First == 0 ? (System.Func<int, bool>)(kind => GameLooks.Recolors(types.Prefab(kind))) : null);
            // Types × section ints, with type t's visible indices starting at t × section; at
            // least one section even with no types.
            _visible = new ComputeBuffer(System.Math.Max(1, types.Count) * _section, sizeof(int));
            // Five uints per type form one indirect draw command, and type t's command is slot t.
            _args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, System.Math.Max(1, types.Count) * 5, sizeof(uint));
            var seed = new uint[System.Math.Max(1, types.Count) * 5];
            // Only the index count, 6 for the quad, is seeded; the other four start at zero and
            // are left for the culling pass to fill.
            for (var type = 0; type < types.Count; type++) seed[type * 5] = _drawer.QuadIndexCount;
            _args.SetData(seed);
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

    /// <param name="distance">The square that impostors are drawn in.</param>
    /// <param name="modelDistance">The square the impostors withdraw out of; zero withdraws nothing.</param>
    public void Cull(Plane[] planes, Vector3 p, float distance, FarSurface surface, LoadedZoneMask mask,
                     ModelLayer models, float modelDistance, float[] reach)
    {
        for (var type = 0; type < _types.Count; type++)
        {
            var atlas = _baker.Get(type);
            // A type whose atlas is not baked yet gets a zero sphere.
            _spheres[type] = atlas == null ? Vector4.zero : new Vector4(atlas.Center.x, atlas.Center.y, atlas.Center.z, atlas.Radius);
            // Squared reach, so for example 300 becomes 90000; with no reach array every type
            // keeps 1e30.
            _reach2[type].x = reach == null ? 1e30f : reach[type] * reach[type];
        }
        var drawn = new ForestCulling.Impostors
        {
            Visible = _visible, Args = _args, Spheres = _spheres, Reach = _reach2, Types = _types.Count,
            Section = _section, DistantTypes = _distantTypes,
        };
        // The same visible and args buffers that Draw reads afterwards.
        _culling.Run(_objects, in drawn, models, modelDistance, planes, p, distance, surface, mask);
    }

    public void Draw(Camera camera, FarSurface surface, float[] reach, IMeshKinds look = null)
    {
        // Without a look, shade is 1 and smoothness is -1, which ImpostorDrawer passes on as it is
        // when the atlas has no recolour.
        var shade = look == null ? 1f : MeshKindsLook.DrawnShade(look);
        var smoothness = look == null ? -1f : MeshKindsLook.DrawnSmoothness(look);
        for (var type = 0; type < _types.Count; type++)
        {
            var atlas = _baker.Get(type);
            // A type with no atlas is skipped here just as in Cull, so its command is never drawn.
            if (atlas == null) continue;
            // The type number picks both its section of the visible buffer and its command in
            // args.
            _drawer.Draw(camera, type, atlas, _types.Layer(type), surface, _objects.Buffer, _visible,
                type * _section, _args, type, reach == null ? 0f : reach[type], shade, smoothness);
        }
    }

    public void Dispose()
    {
        // Each member may be null when the constructor failed partway, hence the null checks.
        _objects?.Dispose();
        _visible?.Release();
        _args?.Release();
        _drawer?.Dispose();
    }
}

/*
 * Draws one tree type's billboards with a single indirect call. One material and one shared quad
 * are built once. Each call fills that type's property block with its atlas textures, bounds
 * sphere, cover cuts and recolor table, and with the shared instance buffer, the visible-index
 * buffer and the start of this type's section in it. The instance count is never read on the CPU:
 * it comes from the args record at the given command index, which the GPU culling pass fills.
 * Dispose destroys the material and the quad.
 */
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace FarLands;

/// <summary>
/// One billboard per resident per type, through <c>Graphics.RenderMeshIndirect</c>.
/// </summary>
public sealed class ImpostorDrawer : System.IDisposable
{
    /// <summary>
    /// Sizes the per-type arrays here and in the layer, so type indices must stay below 32.
    /// </summary>
    public const int TreeStride = 32;
    private readonly Material _material;
    private readonly Mesh _quad;

    private static readonly int AlbedoId = Shader.PropertyToID("_Albedo"), NormalId = Shader.PropertyToID("_NormalCover");
    private static readonly int BoundsId = Shader.PropertyToID("_Bounds"), FramesId = Shader.PropertyToID("_Frames");
    private static readonly int TreesId = Shader.PropertyToID("_Trees"), VisibleId = Shader.PropertyToID("_Visible"), OffsetId = Shader.PropertyToID("_VisibleOffset");
    private static readonly int AlbedoSnowId = Shader.PropertyToID("_AlbedoSnow"), SnowId = Shader.PropertyToID("_Snow"), HideId = Shader.PropertyToID("_Hide");
    private static readonly int Cuts0Id = Shader.PropertyToID("_CoverCuts0"), Cuts1Id = Shader.PropertyToID("_CoverCuts1");
    private static readonly int AtlasSizeId = Shader.PropertyToID("_AtlasSize"), BlendId = Shader.PropertyToID("_Blend");
    private static readonly int ReachId = Shader.PropertyToID("_Reach"), ShadeId = Shader.PropertyToID("_Shade"), GlossId = Shader.PropertyToID("_Gloss");
    private static readonly int RecolorId = Shader.PropertyToID("_FarRecolor");
    /// <summary>
    /// Eight zero vectors, bound in place of the table when an atlas has no recolor data.
    /// </summary>
    private static readonly Vector4[] NoRecolor = new Vector4[8];
    /// <summary>
    /// A box 40000 units wide around the origin, used as both the mesh bounds and the render
    /// bounds, so CPU bounds culling keeps the draw for any camera inside it.
    /// </summary>
    private static readonly Bounds World = new(Vector3.zero, Vector3.one * 40000f);
    /// <summary>
    /// One block per type, so each type's textures, buffers and offset are kept apart from the next
    /// type's call.
    /// </summary>
    private readonly MaterialPropertyBlock[] _blocks = new MaterialPropertyBlock[TreeStride];

    public ImpostorDrawer()
    {
        Shader shader = ShaderBundle.Load<Shader>("Assets/Shaders/Impostor.shader");
        // Throwing here lets the layer's constructor catch it and release what it had already
        // built.
        if (shader == null || !shader.isSupported) throw new System.InvalidOperationException("the impostor shader is unavailable");
        _material = new Material(shader) { enableInstancing = true };
        _quad = new Mesh { name = "FarLands impostor quad" };
        // A unit quad in the XY plane centred on the origin, with UVs from 0 to 1, split into
        // triangles 0-1-2 and 0-2-3.
        _quad.SetVertices(new System.Collections.Generic.List<Vector3>
        {
            new(-0.5f, -0.5f, 0), new(0.5f, -0.5f, 0), new(0.5f, 0.5f, 0), new(-0.5f, 0.5f, 0),
        });
        _quad.SetUVs(0, new System.Collections.Generic.List<Vector2>
        {
            new(0, 0), new(1, 0), new(1, 1), new(0, 1),
        });
        _quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
        // Set after SetTriangles, because that call recalculates the bounds by default and would
        // shrink them to the unit quad.
        _quad.bounds = World;
    }

    /// <summary>
    /// Six indices for the two triangles; the layer writes this into the first uint of each type's
    /// args record.
    /// </summary>
    public uint QuadIndexCount => _quad.GetIndexCount(0);

    /// <summary>One indirect draw for one type: the layer's visible list at this type's section.</summary>
    public void Draw(Camera camera, int type, ImpostorBaker.Atlas atlas, int layer, FarSurface surface, ComputeBuffer trees, ComputeBuffer visible, int visibleOffset,
        GraphicsBuffer args, int command, float reach = 0f, float shade = 1f, float smoothness = -1f)
    {
        MaterialPropertyBlock block = _blocks[type] ??= new MaterialPropertyBlock();
        block.SetTexture(AlbedoId, atlas.Albedo);
        block.SetTexture(NormalId, atlas.Normal);
        block.SetTexture(AlbedoSnowId, atlas.AlbedoSnow);
        block.SetVector(SnowId, new(85f, 100f, 0, 0));
        block.SetVector(BoundsId, new(atlas.Center.x, atlas.Center.y, atlas.Center.z, atlas.Radius));
        block.SetFloat(FramesId, 8f);
        block.SetFloat(AtlasSizeId, atlas.Size);
        // Blending is on when the setting is missing or true; only an explicit false turns it off.
        block.SetFloat(BlendId, FarLandsPlugin.SmoothImpostors == null || FarLandsPlugin.SmoothImpostors.Value ? 1f : 0f);
        block.SetVector(Cuts0Id, atlas.CoverCuts0);
        block.SetVector(Cuts1Id, atlas.CoverCuts1);
        block.SetFloat(HideId, surface.Hide);
        block.SetFloat(ReachId, reach);
        block.SetFloat(ShadeId, shade);
        // With a recolor table, a negative smoothness is clamped to 0; without one it passes
        // through unchanged, so the default -1 stays -1.
        block.SetFloat(GlossId, atlas.Recolor != null ? Mathf.Max(0f, smoothness) : smoothness);
        block.SetVectorArray(RecolorId, atlas.Recolor ?? NoRecolor);
        block.SetBuffer(TreesId, trees);
        block.SetBuffer(VisibleId, visible);
        // The first index of this type's section in the visible buffer; the layer passes type ×
        // section.
        block.SetInt(OffsetId, visibleOffset);
        var parameters = new RenderParams(_material)
        {
            camera = camera,
            layer = layer,
            worldBounds = World,
            matProps = block,
            shadowCastingMode = Rendering.ShadowCastingMode.Off,
            receiveShadows = true,
            motionVectorMode = MotionVectorGenerationMode.Camera,
            lightProbeUsage = Rendering.LightProbeUsage.BlendProbes,
            reflectionProbeUsage = Rendering.ReflectionProbeUsage.BlendProbes,
        };
        // Draws one command, the record at index `command` in args.
        Graphics.RenderMeshIndirect(in parameters, _quad, args, 1, command);
    }

    public void Dispose()
    {
        if (_material != null) Object.Destroy(_material);
        if (_quad != null) Object.Destroy(_quad);
    }
}

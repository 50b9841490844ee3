/*
 * Draws every visible impostor of one tree type with a single indirect call. The constructor loads
 * the bundled impostor shader, builds an instanced material from it and makes one square quad. It
 * throws if the shader is missing or cannot run here. Each Draw call then fills that type's
 * property block with its atlas, the tree buffer and the visible-index buffer. It renders the quad
 * using the arguments at one command slot of the args buffer, so the instance count comes from the
 * GPU rather than from this code.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands;

/// One impostor draw per tree type found in the wilderness.
public sealed class ImpostorDrawer : System.IDisposable
{
    public ImpostorDrawer()
    {
        var shader = ShaderBundle.Load<Shader>("Assets/Shaders/Impostor.shader");
        // Throwing here lets the caller's constructor release whatever it had already made before
        // passing the failure on.
        if (shader == null || !shader.isSupported) throw new System.InvalidOperationException("the impostor shader is unavailable");
        _material = new Material(shader) { enableInstancing = true };
        _quad = new Mesh { name = "FarLands impostor quad" };
        // A one-unit square centred on the origin in the XY plane, whose corners match the UVs set
        // below in the same order.
        _quad.SetVertices(new[]
        {
            new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
            new Vector3( 0.5f,  0.5f, 0), new Vector3(-0.5f,  0.5f, 0),
        });
        _quad.SetUVs(0, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
        // Two triangles sharing corners 0 and 2, six indices in all, which is the value
        // QuadIndexCount reports.
        _quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
        // The four corners alone would give a one-unit box at the origin, so the bounds are
        // widened to the whole draw area where the instances can actually stand.
        _quad.bounds = WorldEdge.DrawBounds();
    }

    /// <summary>
    /// One property block per tree type, so the type passed to Draw must be below 32.
    /// </summary>
    public const int TreeStride = 32;
    private readonly Material _material;
    private readonly Mesh _quad;
    /// <summary>
    /// Each block is made on its type's first Draw and reused on every later frame.
    /// </summary>
    private readonly MaterialPropertyBlock[] _blocks = new MaterialPropertyBlock[TreeStride];

    /// <summary>
    /// Six for this quad; ImpostorLayer writes it as the per-instance index count of each draw
    /// command.
    /// </summary>
    public uint QuadIndexCount => _quad.GetIndexCount(0);

    private static readonly int AlbedoId = Shader.PropertyToID("_Albedo"), NormalId = Shader.PropertyToID("_NormalCover");
    private static readonly int BoundsId = Shader.PropertyToID("_Bounds"), FramesId = Shader.PropertyToID("_Frames");
    private static readonly int TreesId = Shader.PropertyToID("_Trees"), VisibleId = Shader.PropertyToID("_Visible"), OffsetId = Shader.PropertyToID("_VisibleOffset");
    private static readonly int AlbedoSnowId = Shader.PropertyToID("_AlbedoSnow"), SnowId = Shader.PropertyToID("_Snow");
    private static readonly int HideId = Shader.PropertyToID("_Hide");
    private static readonly int Cuts0Id = Shader.PropertyToID("_CoverCuts0"), Cuts1Id = Shader.PropertyToID("_CoverCuts1");
    private static readonly int AtlasSizeId = Shader.PropertyToID("_AtlasSize"), BlendId = Shader.PropertyToID("_Blend");
    private static readonly int ReachId = Shader.PropertyToID("_Reach"), ShadeId = Shader.PropertyToID("_Shade");
    private static readonly int GlossId = Shader.PropertyToID("_Gloss");
    private static readonly int RecolorId = Shader.PropertyToID("_FarRecolor");

    /// <summary>
    /// Eight zero vectors, set in place of an atlas's recolour table when it has none, so the
    /// property always gets a value.
    /// </summary>
    private static readonly Vector4[] NoRecolor = new Vector4[8];

    /// <summary>Draws whatever the culling shader left in `visible`, at `visibleOffset` into the buffer.</summary>
    public void Draw(Camera camera, int type, ImpostorBaker.Atlas atlas, int layer, FarSurface surface,
                     ComputeBuffer trees, ComputeBuffer visible, int visibleOffset, GraphicsBuffer args, int command,
                     float reach = 0f, float shade = 1f, float smoothness = -1f)
    {
        // The block is reused, so every property is set again on each call and nothing from an
        // earlier frame is relied on.
        var block = _blocks[type] ??= new MaterialPropertyBlock();
        block.SetTexture(AlbedoId, atlas.Albedo);
        block.SetTexture(NormalId, atlas.Normal);
        // The snow face: what it looks like where the seasons module has painted the ground with snow.
        block.SetTexture(AlbedoSnowId, atlas.AlbedoSnow);
        block.SetVector(SnowId, new Vector4(85f, 100f, 0f, 0f));  // the seasons module's own snow thresholds
        block.SetVector(BoundsId, new Vector4(atlas.Center.x, atlas.Center.y, atlas.Center.z, atlas.Radius));
        block.SetFloat(FramesId, ImpostorMath.Frames);
        block.SetFloat(AtlasSizeId, atlas.Size);
        // Blending is on when the setting has not been created yet or is switched on, and off only
        // when it exists and is false.
        block.SetFloat(BlendId, FarLandsPlugin.SmoothImpostors == null || FarLandsPlugin.SmoothImpostors.Value ? 1f : 0f);
        block.SetVector(Cuts0Id, atlas.CoverCuts0);
        block.SetVector(Cuts1Id, atlas.CoverCuts1);
        block.SetFloat(HideId, surface.Hide);
        block.SetFloat(ReachId, reach);
        block.SetFloat(ShadeId, shade);  // the drawn trees' shade, which the lighting does not carry to the models
        // `SetVectorArray` wants the whole array or the rest is left where it was.
        block.SetFloat(GlossId, atlas.Recolor == null ? smoothness : Mathf.Max(0f, smoothness));
        block.SetVectorArray(RecolorId, atlas.Recolor ?? NoRecolor);
        block.SetBuffer(TreesId, trees);
        block.SetBuffer(VisibleId, visible);
        // Index of this type's first entry in the shared visible buffer, which is type × section
        // in ImpostorLayer.
        block.SetInt(OffsetId, visibleOffset);

        var parameters = new RenderParams(_material)
        {
            camera = camera,
            layer = layer,
            worldBounds = WorldEdge.DrawBounds(),
            matProps = block,
            shadowCastingMode = ShadowCastingMode.Off,   // the real trees hold the distant trees' shadows
            receiveShadows = true,
            motionVectorMode = MotionVectorGenerationMode.Camera,
            lightProbeUsage = LightProbeUsage.BlendProbes,
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
        };
        // Reads exactly one command, the five uints at slot `command` of args, whose instance
        // count the culling pass leaves for this type.
        Graphics.RenderMeshIndirect(ref parameters, _quad, args, 1, command);
    }

    public void Dispose()
    {
        // Unity objects made in code are not freed with the C# object, so both are destroyed here.
        if (_material != null) Object.Destroy(_material);
        if (_quad != null) Object.Destroy(_quad);
    }
}

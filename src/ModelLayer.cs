/*
 * Builds per-part draw data once, for the mesh kinds whose parts all use materials with a loaded
 * shader copy, then draws each kept part every frame with one indirect instanced call. The
 * constructor drops kinds that fail this check and makes one material copy per distinct source
 * material. It then fills the per-kind, per-part and indirect-argument buffers and a property
 * block per part that binds the shared instance, visible and offset buffers. FitSections must run
 * after the held objects change so the offsets match the per-kind counts. Draw refreshes the
 * copies through Follow before issuing the draws, and Readback later sums the GPU counts into
 * Drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Component = UnityEngine.Component;
using Math = System.Math;

namespace FarLands;

/// <summary>
///     Draws the far objects of the chosen kinds as instanced models, lit and with shadows.
///     Which instances are drawn is written by the compute shader into the visible list and the indirect arguments, one
///     indirect draw per part.
/// </summary>
internal sealed class ModelLayer : IDisposable
{
    /// <summary>
    /// Matches GpuKind's layout of a 4-byte Reach followed by a 4-byte Distant, so the struct, this
    /// stride and the shader's struct must change together.
    /// </summary>
    public const int KindStride = 2 * 4; // one float and one uint per kind.

    /// <summary>
    /// A cube 40000 units wide centred on the origin, reaching 20000 each way, given to every
    /// indirect draw as its bounds because the instances can be anywhere within it.
    /// </summary>
    private static readonly Bounds World = new(Vector3.zero, Vector3.one * 40000f);

    private static readonly int LocalId = Shader.PropertyToID("_FarModelLocal");
    private static readonly int LocalInvId = Shader.PropertyToID("_FarModelLocalInv");
    private static readonly int FlipId = Shader.PropertyToID("_FarModelFlip");
    private static readonly int KindId = Shader.PropertyToID("_FarModelKind");
    private static readonly int TreesId = Shader.PropertyToID("_FarModelTrees");
    private static readonly int VisibleId = Shader.PropertyToID("_FarModelVisible");
    private static readonly int OffsetsId = Shader.PropertyToID("_FarModelOffsets");

    private static readonly int HideId = Shader.PropertyToID("_FarModelHide");

    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int GlossinessId = Shader.PropertyToID("_Glossiness");
    private static readonly int AddSnowId = Shader.PropertyToID("_AddSnow");
    private static readonly int AddRainId = Shader.PropertyToID("_AddRain");
    private static readonly int RecolorMaskId = Shader.PropertyToID("_FarRecolorMask");
    private static readonly int RecolorId = Shader.PropertyToID("_FarRecolor");
    /// <summary>
    /// Eight zero vectors, bound for parts that have no recolor mask.
    /// </summary>
    private static readonly Vector4[] NoRecolor = new Vector4[8];

    /// <summary>
    ///     The game's vegetation and rock shaders, and the copy of each FarLands draws the models with.
    /// </summary>
    private static readonly Dictionary<string, string> Copies = new()
    {
        { "Custom/Vegetation", "Assets/Shaders/ModelVegetation.shader" },
        { "Custom/StaticRock", "Assets/Shaders/ModelRock.shader" }
    };

    /// <summary>
    ///     One copy per game material, drawn in its place.
    ///     Each frame one of them is refreshed from its source, or all of them when the shade, the smoothness or the snow
    ///     changed.
    /// </summary>
    private readonly List<Look> _copies = new();

    private readonly IMeshKinds _kinds;
    private readonly InstanceBuffer _objects;
    /// <summary>
    /// _parts, _looks and _blocks are parallel: index i is the same part, its slot in _args and its
    /// entry in _partKind.
    /// </summary>
    private readonly MeshPart[] _parts;
    private readonly Look[] _looks;
    private readonly MaterialPropertyBlock[] _blocks;

    /// <summary>
    ///     Which kinds FarLands draws here.
    /// </summary>
    private readonly bool[] _hasModels;

    private readonly ComputeBuffer _kindBuffer;
    /// <summary>
    /// Holds Count + 1 entries: the start of each kind's section in _visible, with the total at the
    /// end.
    /// </summary>
    private readonly ComputeBuffer _offsets;
    /// <summary>
    /// One uint per kind (at least one), summed by Readback.
    /// </summary>
    private readonly ComputeBuffer _counts;
    private readonly ComputeBuffer _visible;
    private readonly ComputeBuffer _partKind;
    private readonly GraphicsBuffer _args;
    /// <summary>
    /// Host copy of _offsets, rebuilt by FitSections.
    /// </summary>
    private readonly uint[] _offsetData;
    /// <summary>
    /// Round-robin position in _copies for the one-a-frame refresh.
    /// </summary>
    private int _next;
    /// <summary>
    /// Compared with the object buffer's version; -1 makes the first FitSections lay out the
    /// sections.
    /// </summary>
    private int _offsetsVersion = -1;

    /// <summary>
    ///     The shade the copies were last refreshed with; NaN so the first draw refreshes all of them.
    /// </summary>
    private float _shade = float.NaN;

    /// <summary>
    /// Take only overrides glossiness and turns off rain when this is zero or more; a negative
    /// value keeps the source's own.
    /// </summary>
    private float _smoothness;
    private bool _snow;

    public ModelLayer(IMeshKinds kinds, InstanceBuffer objects)
    {
        _kinds = kinds;
        _objects = objects;
        // Maps each game shader name to its loaded copy; only supported copies enter, so a missing
        // one rules out every kind that uses that shader.
        var shaders = new Dictionary<string, Shader>();
        foreach (var copy in Copies)
        {
            var shader = ShaderBundle.Load<Shader>(copy.Value);
            if (shader != null && shader.isSupported)
            {
                shaders[copy.Key] = shader;
            }
            else
            {
                FarLandsPlugin.Log.LogWarning(
                    $"FarLands' copy of {copy.Key} is unavailable: far objects of it are not drawn as models.");
            }
        }

        // A kind is drawn as a model only if every one of its parts has a material whose shader has a copy.
        _hasModels = new bool[kinds.Count];
        // Per kind, the farthest any of its parts reaches from the instance origin; kinds that are
        // not drawn get zero later.
        var reach = new float[kinds.Count];
        foreach (var part in kinds.Parts)
        {
            // Every kind with at least one part starts as drawn; kinds with no parts stay false.
            _hasModels[part.Kind] = true;
        }

        foreach (var part in kinds.Parts)
        {
            var material = part.Material;
            // A null material or shader rules out the whole kind, as a shader without a copy does.
            if (material == null || material.shader == null ||
                !shaders.ContainsKey(material.shader.name))
            {
                _hasModels[part.Kind] = false;
            }

            reach[part.Kind] = Mathf.Max(reach[part.Kind], Reach(part));
        }

        var kept = new List<MeshPart>();
        var looksKept = new List<Look>();
        // Keyed by source material, so parts that share a material share one copy, and _copies
        // holds each copy once.
        var looks = new Dictionary<Material, Look>();
        foreach (var part in kinds.Parts)
        {
            if (!_hasModels[part.Kind])
            {
                continue;
            }

            if (!looks.TryGetValue(part.Material, out var look))
            {
                var copy = new Material(part.Material)
                {
                    name = part.Material.name + " (FarLands model)", shader = shaders[part.Material.shader.name]
                };
                // The render queue is copied again after the shader is swapped so the copy sorts
                // like its source.
                copy.renderQueue = part.Material.renderQueue;
                looks[part.Material] = look = new Look { Source = part.Material, Copy = copy };
                _copies.Add(look);
            }

            // kept and looksKept grow together, which keeps _parts[i] and _looks[i] on the same
            // part.
            kept.Add(part);
            looksKept.Add(look);
        }

        _parts = kept.ToArray();
        _looks = looksKept.ToArray();
        _blocks = new MaterialPropertyBlock[_parts.Length];
        _offsetData = new uint[kinds.Count + 1];
        // If any allocation or upload throws, Dispose releases whatever was already made and
        // destroys the copies, then the exception goes on.
        try
        {
            // ComputeBuffer needs a count above zero, so zero kinds still gets one zeroed element.
            var gpuKind = new GpuKind[Math.Max(1, kinds.Count)];
            for (var kind = 0; kind < kinds.Count; kind++)
            {
                // Drawn kinds get a reach of at least 0.01, so a zero-size mesh still counts; for
                // example a reach of 0 becomes 0.01. Kinds that are not drawn get 0.
                gpuKind[kind] = new GpuKind
                {
                    Reach = _hasModels[kind] ? Mathf.Max(reach[kind], 0.01f) : 0f,
                    Distant = (uint)(kinds.Distant(kind) ? 1 : 0)
                };
            }

            _kindBuffer = new ComputeBuffer(gpuKind.Length, KindStride);
            _kindBuffer.SetData(gpuKind);
            _offsets = new ComputeBuffer(kinds.Count + 1, sizeof(uint));
            _counts = new ComputeBuffer(Math.Max(1, kinds.Count), sizeof(uint));
            // Sized to the instance buffer's capacity, so every held object fits once.
            _visible = new ComputeBuffer(Math.Max(1, objects.Capacity), sizeof(uint));

            var parts = new uint[Math.Max(1, _parts.Length)];
            // Five uints per part in the indexed indirect order: index count, instance count,
            // start index, base vertex, start instance. Slots 1 and 4 stay zero here, so part 2
            // uses entries 10 to 14.
            var args = new uint[Math.Max(1, _parts.Length) * 5];
            for (var part = 0; part < _parts.Length; part++)
            {
                var p = _parts[part];
                parts[part] = (uint)p.Kind;
                args[part * 5] = p.Mesh.GetIndexCount(p.SubMesh);
                args[part * 5 + 2] = p.Mesh.GetIndexStart(p.SubMesh);
                args[part * 5 + 3] = p.Mesh.GetBaseVertex(p.SubMesh);
            }

            _partKind = new ComputeBuffer(parts.Length, sizeof(uint));
            _partKind.SetData(parts);
            _args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, args.Length, sizeof(uint));
            _args.SetData(args);

            for (var part = 0; part < _parts.Length; part++)
            {
                var p = _parts[part];
                var block = _blocks[part] = new MaterialPropertyBlock();
                block.SetMatrix(LocalId, p.Local);
                block.SetMatrix(LocalInvId, p.Local.inverse);
                // Tells the shader whether the part's local matrix mirrors it, which is when the
                // determinant is negative.
                block.SetFloat(FlipId, p.Local.determinant < 0f ? -1f : 1f);
                block.SetInteger(KindId, p.Kind);
                // Every block binds the same three buffers; only the matrices, flip, kind and
                // recolor differ between parts.
                block.SetBuffer(TreesId, objects.Buffer);
                block.SetBuffer(VisibleId, _visible);
                block.SetBuffer(OffsetsId, _offsets);
                if (p.RecolorMask != null)
                {
                    block.SetTexture(RecolorMaskId, p.RecolorMask);
                }

                // The recolor array is set either way: the part's own values when it has a mask,
                // zeros otherwise.
                block.SetVectorArray(RecolorId, p.RecolorMask != null ? p.Recolor : NoRecolor);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public int Kinds => _kinds.Count;
    public int Parts => _parts.Length;

    public bool HasModels(int kind)
    {
        return _hasModels[kind];
    }

    public ComputeBuffer KindBuffer => _kindBuffer;

    public ComputeBuffer Offsets => _offsets;

    public ComputeBuffer Counts => _counts;

    public ComputeBuffer Visible => _visible;

    public ComputeBuffer PartKind => _partKind;

    public GraphicsBuffer Args => _args;

    public int Drawn { get; private set; }

    private static float Reach(in MeshPart part)
    {
        // Uses the bounds of the whole mesh, not just the part's submesh.
        var bounds = part.Mesh.bounds;
        var reach = 0f;
        for (var corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of corner choose max over min for x, y and z. For example, bounds
            // from (-1,0,-1) to (1,2,1) under identity give corner 7 = (1,2,1), a reach of about
            // 2.45.
            var point = new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                (corner & 2) == 0 ? bounds.min.y : bounds.max.y, (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
            reach = Mathf.Max(reach, part.Local.MultiplyPoint3x4(point).magnitude);
        }

        return reach;
    }

    /// <summary>
    ///     Lays out each drawn kind's section of the visible list, once the held objects changed.
    /// </summary>
    public void FitSections()
    {
        // Nothing is uploaded while the held objects are unchanged.
        if (_objects.Version == _offsetsVersion)
        {
            return;
        }

        _offsetsVersion = _objects.Version;
        uint at = 0;
        // Example: held counts 5, 3 and 4 with kind 1 not drawn give offsets [0, 5, 5, 9]; kind
        // 1's section is empty.
        for (var kind = 0; kind < _kinds.Count; kind++)
        {
            _offsetData[kind] = at;
            if (_hasModels[kind])
            {
                at += (uint)_objects.Held(kind);
            }
        }

        _offsetData[_kinds.Count] = at;
        _offsets.SetData(_offsetData);
    }

    public void Draw(Camera camera, FarSurface surface, System.Predicate<int> hidden = null)
    {
        Follow();
        // Set globally, so it reaches every shader that reads it, not only these copies.
        Shader.SetGlobalFloat(HideId, surface.Hide);
        for (var part = 0; part < _parts.Length; part++)
        {
            // Parts of kinds the caller hides are skipped for this camera only; their buffers are
            // left as they are.
            if (hidden != null && hidden(_parts[part].Kind)) continue;
            var parameters = new RenderParams(_looks[part].Copy)
            {
                camera = camera,
                layer = _parts[part].Layer,
                worldBounds = World,
                matProps = _blocks[part],
                shadowCastingMode = ShadowCastingMode.On,
                receiveShadows = true,
                motionVectorMode = MotionVectorGenerationMode.ForceNoMotion,
                lightProbeUsage = LightProbeUsage.BlendProbes,
                reflectionProbeUsage = ReflectionProbeUsage.BlendProbes
            };
            // Draws one command starting at command index part, which reads that part's five
            // argument slots.
            Graphics.RenderMeshIndirect(parameters, _parts[part].Mesh, _args, 1, part);
        }
    }

    /// <summary>
    ///     Refreshes the copies: all of them when the shade, the smoothness or the snow changed, otherwise one a frame.
    /// </summary>
    private void Follow()
    {
        // No copies means no kind is drawn, so there is nothing to refresh.
        if (_copies.Count == 0)
        {
            return;
        }

        var shade = MeshKindsLook.DrawnShade(_kinds);
        var smoothness = MeshKindsLook.DrawnSmoothness(_kinds);
        var snow = MeshKindsLook.DrawnSnow(_kinds);
        // The NaN start for _shade fails this equality, so the first call refreshes all copies.
        if (shade != _shade || smoothness != _smoothness || snow != _snow)
        {
            _shade = shade;
            _smoothness = smoothness;
            _snow = snow;
            foreach (var look in _copies)
            {
                Take(look);
            }
        }
        else
        {
            // With three copies and _next at 0, the next frames refresh copies 1, 2, 0 and so on.
            _next = (_next + 1) % _copies.Count;
            Take(_copies[_next]);
        }
    }

    /// <summary>
    ///     Copies a source's properties onto its copy, then applies the shade, the smoothness and the snow.
    /// </summary>
    private void Take(Look look)
    {
        var source = look.Source;
        var copy = look.Copy;
        // A destroyed source compares equal to null in Unity, and its copy keeps what it last
        // took.
        if (source == null)
        {
            return;
        }

        // This overwrites every earlier tweak, so shade, smoothness and snow must be applied again
        // on each Take.
        copy.CopyPropertiesFromMaterial(source);

        // Example: a shade of 0.8 turns (1, 0.5, 0.25, 1) into (0.8, 0.4, 0.2, 1), with alpha
        // kept. A shade of 1 is skipped because the copied colour is already right.
        if (_shade != 1f && source.HasProperty(ColorId))
        {
            var c = source.GetColor(ColorId);
            copy.SetColor(ColorId, new Color(c.r * _shade, c.g * _shade, c.b * _shade, c.a));
        }

        if (_smoothness >= 0f)
        {
            if (source.HasProperty(GlossinessId))
            {
                copy.SetFloat(GlossinessId, _smoothness);
            }

            // With a smoothness of its own, the rain is turned off.
            Off(source, copy, AddRainId);
        }

        if (!_snow)
        {
            Off(source, copy, AddSnowId);
        }
    }

    private static void Off(Material source, Material copy, int id)
    {
        // Acts only when the toggle reads true on the source; false or null leaves the copy alone.
        if (FarPieceMaterials.Toggle(source, id) != true)
        {
            return;
        }

        // Written as an integer when the copy holds the property as one, otherwise as a float.
        if (copy.HasInteger(id))
        {
            copy.SetInteger(id, 0);
        }
        else
        {
            copy.SetFloat(id, 0f);
        }
    }

    public void Readback()
    {
        // Copied into locals so the callback, which runs frames later, uses these values.
        var kinds = _kinds.Count;
        var has = _hasModels;
        AsyncGPUReadback.Request(_counts, request =>
        {
            if (request.hasError)
            {
                return;
            }

            var data = request.GetData<uint>();
            var total = 0;
            // Bounded by both the kind count and the returned length; only drawn kinds are summed.
            for (var kind = 0; kind < kinds && kind < data.Length; kind++)
            {
                if (has[kind])
                {
                    total += (int)data[kind];
                }
            }

            // Drawn therefore lags the GPU by however long the readback takes, and it stays
            // unchanged when a request errors.
            Drawn = total;
        });
    }

    public void Dispose()
    {
        // The null checks cover a constructor that failed before every buffer was made.
        _kindBuffer?.Release();
        _offsets?.Release();
        _counts?.Release();
        _visible?.Release();
        _partKind?.Release();
        _args?.Release();
        foreach (var look in _copies)
        {
            if (look.Copy != null)
            {
                // Destroy is deferred by Unity, so a copy lasts until the end of the frame.
                UnityEngine.Object.Destroy(look.Copy);
            }
        }

        _copies.Clear();
    }

    /// <summary>
    ///     The copy drawn in the place of a part's own material, and the game material it is taken from.
    /// </summary>
    private sealed class Look
    {
        public Material Source;
        public Material Copy;
    }

    /// <summary>
    /// Two 4-byte fields, matching KindStride and the order the constructor uploads.
    /// </summary>
    private struct GpuKind
    {
        public float Reach;
        public uint Distant;
    }
}

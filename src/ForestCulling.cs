using System;
using UnityEngine;

namespace FarLands;

/// <summary>The GPU cull shared by the impostor buffers and the model layer: the trees that pass the camera's frustum,
/// stand inside the view distance and are not hidden by the loaded-zone mask.</summary>
internal sealed class ForestCulling : IDisposable
{
    public struct Impostors
    {
        /// <summary>Per tree (the same order as its Trees buffer), set when drawn.</summary>
        public ComputeBuffer Visible;
        public GraphicsBuffer Args;
        public Vector4[] Spheres, Reach;
        /// <summary>Types for the counters; Section for the buffer's layout; 0 Types is no impostors.</summary>
        public int Types, Section, DistantTypes;
    }

    /// <summary>The tree types the cull shader is built for.</summary>
    private const int KindsMax = 32;

    private readonly ComputeShader _cull;
    private readonly int _reset, _cullKernel, _clamp;
    private readonly ComputeBuffer _noUints, _noReadUints, _noKinds;
    private readonly GraphicsBuffer _noArgs;
    private readonly Vector4[] _planes = new Vector4[6];
    private readonly Vector4[] _noSpheres = new Vector4[KindsMax];

    public ForestCulling()
    {
        _cull = ShaderBundle.Load<ComputeShader>("Assets/Shaders/ForestCull.compute");
        if (_cull == null) throw new InvalidOperationException("the forest culling shader is unavailable");
        _reset = _cull.FindKernel("Reset");
        _cullKernel = _cull.FindKernel("Cull");
        _clamp = _cull.FindKernel("Clamp");
        _cull.GetKernelThreadGroupSizes(_reset, out uint threads, out _, out _);
        // The Reset kernel's thread-group width must match KindsMax. A shader built for another
        // count is refused here rather than miscounting on the GPU.
        if (threads != KindsMax) throw new InvalidOperationException($"ForestCull.compute is built for {threads} tree types, FarLands for {KindsMax}");
        // These are bound where an active binding is wanted, so the compute shaders' bindings stay whole; their contents
        // are never read then (Kinds and Parts are zero then, and both loops check that first).
        _noUints = new ComputeBuffer(2, 4);
        _noReadUints = new ComputeBuffer(2, 4);
        _noKinds = new ComputeBuffer(1, 8);
        // Five 4-byte arguments, the size of one indexed indirect draw.
        _noArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 5, 4);
    }

    public void Run(InstanceBuffer objects, in Impostors impostors, ModelLayer models, float modelDistance,
        Plane[] planes, Vector3 p, float distance, FarSurface surface, LoadedZoneMask mask, bool ignoreMask = false)
    {
        // Each plane is packed as (normal, distance) for the shader.
        for (int i = 0; i < 6; i++) _planes[i] = new(planes[i].normal.x, planes[i].normal.y, planes[i].normal.z, planes[i].distance);
        ComputeShader s = _cull;
        s.SetVectorArray("_Planes", _planes);
        // w carries the squared view distance, so the shader compares squared lengths. A 2,000 m
        // view gives 4,000,000.
        s.SetVector("_Camera", new(p.x, p.y, p.z, distance * distance));
        s.SetFloat("_Hide", surface.Hide);
        s.SetVector("_MaskOrigin", mask.Origin);
        // The cull covers slots up to the buffer's high water, not just the live count.
        s.SetInt("_Count", objects.HighWater);
        s.SetInt("_IgnoreMask", ignoreMask ? 1 : 0);
        s.SetBuffer(_cullKernel, "_Trees", objects.Buffer);
        s.SetTexture(_cullKernel, "_ZoneMask", mask.Texture);
        bool withImpostors = impostors.Types > 0;
        s.SetInt("_Types", impostors.Types);
        // Kept at 1 or more even when there are no impostors.
        s.SetInt("_Section", Math.Max(1, impostors.Section));
        s.SetInt("_DistantTypes", impostors.DistantTypes);
        // With no impostors, a zeroed array of KindsMax entries stands in for both the spheres and
        // the reaches.
        s.SetVectorArray("_TypeSphere", withImpostors ? impostors.Spheres : _noSpheres);
        s.SetVectorArray("_TypeReach", withImpostors ? impostors.Reach : _noSpheres);
        GraphicsBuffer args = withImpostors ? impostors.Args : _noArgs;
        s.SetBuffer(_reset, "_Args", args);
        s.SetBuffer(_cullKernel, "_Args", args);
        s.SetBuffer(_clamp, "_Args", args);
        s.SetBuffer(_cullKernel, "_Visible", withImpostors ? impostors.Visible : _noUints);
        // FitSections runs before Kinds, Parts and the model buffers are read below.
        models?.FitSections();
        int kinds = models?.Kinds ?? 0, parts = models?.Parts ?? 0;
        s.SetInt("_ModelKinds", kinds);
        s.SetInt("_ModelParts", parts);
        // -1 turns the model ring off. The negated test also catches a NaN distance.
        s.SetFloat("_ModelRing", models == null || !(modelDistance > 0) ? -1 : modelDistance * modelDistance);
        ComputeBuffer counts = models?.Counts ?? _noUints, offsets = models?.Offsets ?? _noReadUints;
        s.SetBuffer(_reset, "_ModelCounts", counts);
        s.SetBuffer(_cullKernel, "_ModelCounts", counts);
        s.SetBuffer(_cullKernel, "_ModelOffsets", offsets);
        s.SetBuffer(_cullKernel, "_ModelKind", models?.KindBuffer ?? _noKinds);
        s.SetBuffer(_cullKernel, "_ModelVisible", models?.Visible ?? _noUints);
        s.SetBuffer(_clamp, "_ModelCounts", counts);
        s.SetBuffer(_clamp, "_ModelOffsets", offsets);
        s.SetBuffer(_clamp, "_ModelPartKind", models?.PartKind ?? _noReadUints);
        s.SetBuffer(_clamp, "_ModelArgs", models?.Args ?? _noArgs);
        // Reset and Clamp run one thread per entry for the largest of impostor types, model kinds
        // and parts, 32 to a group and at least one group. For example, 40 parts gives 2 groups.
        int kernelKinds = Math.Max(Math.Max(impostors.Types, kinds), parts);
        s.Dispatch(_reset, Math.Max(1, (kernelKinds + 31) / 32), 1, 1);
        // The order is Reset, then Cull, then Clamp, since Cull's counts start from Reset's and
        // Clamp reads them. This uses 64 trees a group, so 1,000 trees gives 16 groups. It is
        // skipped when there are no trees.
        if (objects.HighWater > 0) s.Dispatch(_cullKernel, (objects.HighWater + 63) / 64, 1, 1);
        s.Dispatch(_clamp, Math.Max(1, (kernelKinds + 31) / 32), 1, 1);
    }

    public void Dispose() { _noUints?.Release(); _noReadUints?.Release(); _noKinds?.Release(); _noArgs?.Release(); }
}

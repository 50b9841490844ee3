using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace FarLands;

/// <summary>Shade the forest's crowns cast on the ground: splatted by a compute shader into a field about the view for the
/// sun, and once per set of trees from above for the share of the sky the crowns take.</summary>
internal sealed class ForestShade : System.IDisposable
{
    /// <summary>Texels across the ground's shadow field.</summary>
    public const int Size = 2048;

    /// <summary>How far past the trees' reach the field extends.</summary>
    private const float Margin = 400f;

    /// <summary>How far the sun may swing, in degrees, before its field is laid again.</summary>
    private const float SunStepDegrees = 0.15f;

    /// <summary>The fixed-point scale of the splat's integer sums.</summary>
    private const double Fixed = 4096.0;

    /// <summary>The shortest time, in seconds, between two layings of the sky's field.</summary>
    private const float MinLayInterval = 0.5f;

    /// <summary>The kinds a field holds a shade for.</summary>
    private const int KindsMax = 32;

    /// <summary>The steps of a kind's silhouette table.</summary>
    private const int SilhouetteSteps = 8;

    // ---------- the sky's own shade ----------

    /// <summary>Texels across the sky's field.</summary>
    public const int SkySize = 1024;

    /// <summary>The sky field's texel is at least the mean crown height over this.</summary>
    private const float MaxSkyReach = 4f;

    private static readonly int SkyId = Shader.PropertyToID("_FL_Sky");
    private static readonly int SkyFieldId = Shader.PropertyToID("_FL_SkyField");

    private readonly ComputeShader _compute;
    private readonly int _clear, _splat, _resolve;
    private readonly RenderTexture _density;     // R32 uint: the fixed-point sums of the splatted shade
    private readonly RenderTexture _skyDensity, _sky;   // the same laydown from above, and the sky's share resolved from it

    // Per kind, the shade ForSun gives for the light being laid.
    private readonly Vector4[] _shade = new Vector4[KindsMax];

    /// <summary>
    /// int.MinValue is set when shade is turned off, so turning it back on always lays again.
    /// </summary>
    private int _version = -1;
    private int _known = -1;
    private int _sunTrees = -1;
    private int _trees;
    /// <summary>
    /// NaN never equals anything, so the first Tick always lays the sky.
    /// </summary>
    private float _cx = float.NaN;
    private float _cz;
    private float _reach;
    private Vector3 _sun;
    private bool _skyLaid;
    private float _nextLay;

    // ---------- Lifecycle ----------

    private void DisposeResources()
    {
        // Shown is cleared and the sky field zeroed before the textures are destroyed.
        Hide();
        Shader.SetGlobalVector(SkyFieldId, Vector4.zero);
        foreach (RenderTexture texture in new[] { _density, _skyDensity, _sky })
            if (texture != null) { texture.Release(); Object.Destroy(texture); }
    }

    /// <summary>The instance whose sun field was last laid and still stands, if any.</summary>
    public static ForestShade Shown { get; private set; }

    /// <summary>The sun's field: its texture, and its origin (x, z), texel size (z) and texels across (w).</summary>
    public Texture Density => _density;
    public Vector4 Field { get; private set; }

    /// <summary>The sky's field, laid from above, in the same form.</summary>
    public Vector4 SkyField { get; private set; }
    public static ForestShade TryCreate()
    {
        ComputeShader compute = ShaderBundle.Load<ComputeShader>("Assets/Shaders/Canopy.compute");
        // Integer atomic adds on 2D textures.
        var formatL = GraphicsFormat.R32_UInt;
        // Each branch names why shade is off; null means every need is met.
        string makes = compute == null ? "the shader is not in the bundle"
            : !SystemInfo.IsFormatSupported(formatL, GraphicsFormatUsage.LoadStore) ? "no integer storage textures"
            : SystemInfo.graphicsDeviceType == GraphicsDeviceType.Metal ? "Metal has no atomic adds on textures"
            : null;
        if (makes != null) { FarLandsPlugin.Log.LogWarning($"The far forest's shade on the ground is off: {makes}."); return null; }
        return new ForestShade(compute);
    }

    private ForestShade(ComputeShader compute)
    {
        _compute = compute;
        _clear = compute.FindKernel("Clear");
        _splat = compute.FindKernel("Splat");
        _resolve = compute.FindKernel("Resolve");
        _density = Field32("FarLands forest shade", Size);
        _skyDensity = Field32("FarLands forest cover", SkySize);
        // A single channel: half precision where compute may write it, full otherwise.
        GraphicsFormat layout = SystemInfo.IsFormatSupported(GraphicsFormat.R16_SFloat, GraphicsFormatUsage.LoadStore)
            ? GraphicsFormat.R16_SFloat : GraphicsFormat.R32_SFloat;
        _sky = new(SkySize, SkySize, 0, layout) { name = "FarLands forest sky", enableRandomWrite = true };
        _sky.wrapMode = TextureWrapMode.Clamp; _sky.filterMode = FilterMode.Bilinear; _sky.Create();
    }

    private static RenderTexture Field32(string name, int size)
    {
        var texture = new RenderTexture(size, size, 0, GraphicsFormat.R32_UInt) { name = name, enableRandomWrite = true };
        // Point filtering, because the texels hold integer sums that must not be blended.
        texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Point; texture.Create();
        return texture;
    }

    /// <summary>Per frame: lays the sky's field again when the set of trees, the kinds read or the centre has changed (at
    /// most every MinLayInterval), and the sun's when the sun has moved or the trees have changed.</summary>
    /// <param name="trees">The trees' instance buffer.</param>
    public void Tick(ComputeBuffer trees, int count, int version, float cx, float cz, float reach, TreeTypes types, ImpostorBaker baker)
    {
        // Turned off, nothing is shown, and the version is reset so the next enabled frame lays
        // again.
        if (!FarLandsPlugin.TerrainShadows.Value) { Hide(); Shader.SetGlobalVector(SkyFieldId, Vector4.zero); _version = int.MinValue; return; }

        int known = 0; // the kinds the atlases have said something about (they may still be being read back)
        for (int t = 0; t < types.Count; t++) if (baker.Get(t)?.Silhouettes != null) known++;
        if (version != _version || known != _known || cx != _cx || cz != _cz || reach != _reach)
        {   // a kind's silhouette arriving changes what its crowns shade
            // The inputs are recorded only when a lay happens, so a change made inside the
            // interval is still picked up on a later frame.
            if (Time.unscaledTime >= _nextLay)
            {
                _nextLay = Time.unscaledTime + MinLayInterval; _version = version; _known = known; _cx = cx; _cz = cz; _reach = reach;
                // Bumping _trees makes the sun's field be laid again below.
                _trees++; LaySky(trees, count, types, baker);
            }
        }
        Shader.SetGlobalTexture(SkyId, _sky);
        // Zero when the sky has never been laid or its share is off.
        Shader.SetGlobalVector(SkyFieldId, _skyLaid && FarLandsDiagnostics.ForestSkyShare > 0 ? SkyField : Vector4.zero);

        var light = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        if (light == null) { Hide(); return; }
        Vector3 toSun = -light.transform.forward;   // towards the sun
        if (toSun.y <= 0f) { Hide(); return; }      // the sun is down
        bool moved = Vector3.Angle(toSun, _sun) > SunStepDegrees || FarLandsDiagnostics.ForestShadeAlways;
        // No new sun field when the trees are the same, the sun has swung no more than
        // SunStepDegrees and this field is still shown.
        if (_sunTrees == _trees && !moved && Shown == this) return;

        _sunTrees = _trees; _sun = toSun;
        Field = Lay(_density, Size, trees, count, types, baker, toSun);
        Shown = this;
        FarLandsDiagnostics.ForestShadeSplats++;
        if (FarLandsDiagnostics.ForestShadeReportWanted) Report(types, baker, toSun);
    }

    /// <summary>The sky's field, laid from above once per set of trees, its texel no smaller than the read kinds' mean crown
    /// height over MaxSkyReach, and resolved into the sky's share.</summary>
    private void LaySky(ComputeBuffer trees, int count, TreeTypes types, ImpostorBaker baker)
    {
        float height = 0f; int known = 0;
        for (int t = 0; t < types.Count; t++)
            if (baker.Get(t) is { Silhouettes: not null } shapeT) { height += shapeT.Center.y; known++; }
        // The mean crown-centre height of the read kinds, or 0 when none are read yet.
        height = known > 0 ? height / known : 0f;

        // The texel is at least a quarter of that height. A 12 m mean gives at least 3 m.
        SkyField = Lay(_skyDensity, SkySize, trees, count, types, baker, Vector3.up, height / MaxSkyReach);
        _compute.SetVector("_Field", SkyField);
        // The reach in texels: 12 m over a 3 m texel gives 4.
        _compute.SetFloat("_Reach", height / SkyField.z);
        _compute.SetTexture(_resolve, "_Source", _skyDensity);
        _compute.SetTexture(_resolve, "_Sky", _sky);
        _compute.Dispatch(_resolve, SkySize / 8, SkySize / 8, 1);
        _skyLaid = true;
        FarLandsDiagnostics.ForestSkyLays++;
    }

    /// <summary>One laydown: clears the target and splats every tree's shade into it, lit from the given direction (towards
    /// the light).</summary>
    /// <param name="minTexel">The smallest texel size the field may have.</param>
    private Vector4 Lay(RenderTexture target, int size, ComputeBuffer trees, int count, TreeTypes types, ImpostorBaker baker, Vector3 toLight, float minTexel = 0f)
    {
        // All KindsMax slots are rewritten. An unused, unread or failed kind gets zero, so no
        // shade from an earlier lay remains.
        for (int t = 0; t < KindsMax; t++)
        {
            ImpostorBaker.Atlas atlas = t < types.Count ? baker.Get(t) : null;
            _shade[t] = atlas != null && CanopyShade.ForSun(atlas.Silhouettes, SilhouetteSteps, atlas.Center.y, atlas.Radius,
                    toLight.x, toLight.y, toLight.z, out float x, out float z, out float len)
                ? new Vector4(x, z, len, 1f) : Vector4.zero;
        }
        // The half-width uses _reach and _cx from the last sky lay. For a 1,500 m reach it is
        // 1,900 m, so a texel is 3,800 / 2048 ≈ 1.86 m, or 3.71 m across the sky's 1024 texels.
        float extent = Mathf.Max(_reach + Margin, minTexel * size * 0.5f);
        var field = new Vector4(_cx - extent, _cz - extent, 2f * extent / size, size);
        Vector2 away = new Vector2(-toLight.x, -toLight.z);
        // Light straight overhead has no horizontal direction, so no offset is applied.
        away = away.sqrMagnitude > 1e-8f ? away.normalized : Vector2.zero;

        _compute.SetVector("_Field", field);
        _compute.SetVectorArray("_Shade", _shade);
        _compute.SetVector("_Away", away);
        _compute.SetInt("_Count", count);
        _compute.SetTexture(_clear, "_Density", target);
        _compute.SetTexture(_splat, "_Density", target);
        _compute.SetBuffer(_splat, "_Trees", trees);
        // The clear must come first because the splat only adds to what is there.
        _compute.Dispatch(_clear, size / 8, size / 8, 1);
        if (count > 0) _compute.Dispatch(_splat, (count + 63) / 64, 1, 1);
        return field;
    }

    /// <summary>Reports, per kind, the silhouette and the shade measured, and reads back what share of the fields' texels
    /// is shaded and how deeply.</summary>
    private void Report(TreeTypes types, ImpostorBaker baker, Vector3 toSun)
    {
        FarLandsDiagnostics.ForestShadeReportWanted = false;
        var shapes = new StringBuilder(
            $"sun {Mathf.Asin(toSun.y) * Mathf.Rad2Deg:F1}° up; ");
        const int Rise = 4;
        for (int t = 0; t < types.Count; t++)
        {
            ImpostorBaker.Atlas atlas = baker.Get(t);
            if (atlas?.Silhouettes == null) { shapes.Append($"{types.Name(t)}: not read; "); continue; }

            float[] shape = atlas.Silhouettes;
            // Silhouette entries come in pairs. With Rise 4 and 8 steps, top is 54 and level is
            // 48.
            int top = (((Rise - 1) * SilhouetteSteps) + Rise - 1) * 2;
            int level = (Rise - 1) * SilhouetteSteps * 2;
            shapes.Append($"{types.Name(t)}: R {atlas.Radius:F1} centre {atlas.Center.y:F1}, from above {shape[top]:P0} at {shape[top + 1]:F2}, " +
                $"level {shape[level]:P0} at {shape[level + 1]:F2}; " +
                $"shade {_shade[t].x:F0} m² {_shade[t].y:F0} m off, {_shade[t].z:F0} m long; ");
        }
        string summary = shapes.ToString();

        // Copied now, so the callback reports the field this lay used.
        Vector4 field = Field;
        AsyncGPUReadback.Request(_density, 0, request =>
        {
            if (request.hasError) { FarLandsDiagnostics.ForestShadeReport = summary + "readback failed"; return; }
            NativeArray<uint> texels = request.GetData<uint>();
            long shaded = 0;
            double sum = 0, peak = 0;
            foreach (uint value in texels)
            {
                if (value == 0) continue;
                shaded++;
                // Darkness is 1 − e^(−sum / 4096). A sum of 4096 gives about 63 %.
                double darkness = 1.0 - System.Math.Exp(-(long)value / Fixed);
                sum += darkness; peak = System.Math.Max(peak, darkness);
            }
            FarLandsDiagnostics.ForestShadeReport = summary + $"field {field.z:F1} m a texel: {100.0 * shaded / texels.Length:F1} % of texels shaded, " +
                $"their mean shade {(shaded > 0 ? sum / shaded : 0):P0}, most {peak:P0}";
        });

        if (!_skyLaid) return;
        Vector4 sky = SkyField;
        // Read back as 32-bit floats whether the sky is stored at half or full precision.
        AsyncGPUReadback.Request(_sky, 0, TextureFormat.RFloat, request =>
        {
            if (request.hasError) { FarLandsDiagnostics.ForestSkyReport = "readback failed"; return; }
            NativeArray<float> texels = request.GetData<float>();
            long covered = 0;
            double total = 0, least = 1;
            foreach (float value in texels)
            {
                // At 0.999 or more, a texel counts as open sky.
                if (value >= 0.999f) continue;
                covered++; total += value; least = System.Math.Min(least, value);
            }
            FarLandsDiagnostics.ForestSkyReport = $"sky field {sky.z:F1} m a texel: {100.0 * covered / texels.Length:F1} % of texels under crowns, " +
                $"the sky's light through them {(covered > 0 ? total / covered : 1):P0} on average, {least:P0} at the least";
        });
    }

    public void Dispose() => DisposeResources();

    private void Hide()
    {
        if (Shown == this) Shown = null;
        // Forces the next Tick to lay the sun's field again.
        _sunTrees = -1;
    }
}

using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace FarLands;

/// <summary>
/// Draws shadows on the far land, cast along the game's own sun: the land is laid out as a height field
/// and marched on the GPU, <see cref="FieldSize"/> / <see cref="Bands"/> rows of the image per frame so
/// the cost is flat, and written into the G-buffer by a full-screen pass before the lighting.
/// </summary>
internal sealed class FarShadows : IDisposable
{
    /// <summary>
    /// FieldSize must divide into Bands bands whose rows are a multiple of eight. 1024 / 8 gives
    /// 128 rows a band, which is 16 thread groups down.
    /// </summary>
    public const int FieldSize = 1024;
    public const int Bands = 8;

    /// <summary>The image is remade along the sun once it has turned further than this.</summary>
    private const float SunStepDegrees = 0.15f;

    private static readonly int HeightsId = Shader.PropertyToID("_Heights");
    private static readonly int ShadowId = Shader.PropertyToID("_Shadow");
    private static readonly int FieldId = Shader.PropertyToID("_Field");
    private static readonly int SunId = Shader.PropertyToID("_Sun");
    private static readonly int RowStartId = Shader.PropertyToID("_RowStart");
    private static readonly int ShadeShadowId = Shader.PropertyToID("_FL_Shadow");
    private static readonly int ShadeFieldId = Shader.PropertyToID("_FL_ShadowField");
    private static readonly int FadeId = Shader.PropertyToID("_FL_Fade");
    private static readonly int ShadeHeightsId = Shader.PropertyToID("_FL_Heights");
    private static readonly int ShadeHeightsFieldId = Shader.PropertyToID("_FL_HeightsField");
    private static readonly int CanopyId = Shader.PropertyToID("_FL_Canopy");
    private static readonly int CanopyFieldId = Shader.PropertyToID("_FL_CanopyField");
    private static readonly int CanopyShareId = Shader.PropertyToID("_FL_CanopyShare");
    private static readonly int SkyOnId = Shader.PropertyToID("_FL_SkyOn");
    private static readonly int ClipToWorldId = Shader.PropertyToID("_FL_ClipToWorld");

    /// <summary>The targets the pass writes: the first two G-buffers, and with HDR the camera target as well.</summary>
    private static readonly RenderTargetIdentifier[] HdrTargets =
    {
        BuiltinRenderTextureType.GBuffer0,
        BuiltinRenderTextureType.GBuffer1,
        BuiltinRenderTextureType.CameraTarget,
    };

    private static readonly RenderTargetIdentifier[] LdrTargets =
    {
        BuiltinRenderTextureType.GBuffer0,
        BuiltinRenderTextureType.GBuffer1,
    };

    private readonly ComputeShader _march;
    private readonly int _kernel;
    private readonly Material _shade;
    private readonly Texture2D _heights;
    /// <summary>
    /// There are two images: one is shown while the other is marched.
    /// </summary>
    private readonly RenderTexture[] _shadow = new RenderTexture[2];
    private readonly Vector4[] _fields = new Vector4[2];
    private readonly CommandBuffer _draw;

    /// <summary>
    /// Two height buffers used in turn, so a new field never reallocates: the one being filled is never
    /// the one the current field holds.
    /// </summary>
    private readonly float[][] _buffers = { new float[FieldSize * FieldSize], new float[FieldSize * FieldSize] };
    private Light _sun;
    private Camera _camera;
    private Task<HeightField> _building;
    private Action _next;
    private Vector4 _heightsField;   // The heights texture: origin of its corner, texel size, and the field's size.
    private bool _haveHeights;
    private HeightField _field;
    private HeightField _marchField; // The heights the image being marched was started from.
    private Vector3 _marchSun;       // The sun the image is being or has been marched along.
    private Vector3 _shownSun;
    private int _front = -1;          // The image on show, _shadow[_front] with _fields[_front].
    private int _band = -1;           // The band of the image being built, _shadow[1 - _front] or _shadow[0]: -1 when none is.
    private int _recorded;
    private bool _recordedHdr = true;

    private FarShadows(ComputeShader march, Shader shade, GraphicsFormat shadowFormat)
    {
        _march = march;
        // If anything here throws, Dispose frees what was made and copes with what was not. The
        // pre-render hook is added only after success.
        try
        {
            _kernel = march.FindKernel("March");
            _shade = new Material(shade) { name = "FarLands far shade", hideFlags = HideFlags.HideAndDontSave };
            // Clamp makes samples past the edge take the edge's heights.
            _heights = new Texture2D(FieldSize, FieldSize, TextureFormat.RFloat, false, linear: true)
            {
                name = "FarLands heights",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            for (var i = 0; i < 2; i++)
            {
                // The compute kernel writes the image directly, so it needs random write.
                _shadow[i] = new RenderTexture(FieldSize, FieldSize, 0, shadowFormat)
                {
                    name = $"FarLands shadow {i}",
                    enableRandomWrite = true,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                _shadow[i].Create();
            }
            _draw = new CommandBuffer { name = "FarLands far shadows" };
            Record();
            // A zero fade makes the pass draw nothing until OnPreRender sets a real one.
            _shade.SetVector(FadeId, Vector4.zero);
        }
        catch
        {
            Dispose();
            throw;
        }
        Camera.onPreRender += OnPreRender;
    }

    /// <summary>Load the march kernel and the shading pass, or say why not and return nothing.</summary>
    public static FarShadows TryCreate()
    {
        var march = ShaderBundle.Load<ComputeShader>("Assets/Shaders/FarShadow.compute");
        var shade = ShaderBundle.Load<Shader>("Assets/Shaders/FarShade.shader");
        // The image has two channels, the preferred one in full float.
        var format =
            Writable(GraphicsFormat.R32G32_SFloat) ? GraphicsFormat.R32G32_SFloat :
            Writable(GraphicsFormat.R16G16_SFloat) ? GraphicsFormat.R16G16_SFloat : GraphicsFormat.None;
        var problem =
            march == null || shade == null ? "the shaders are not in the bundle" :
            !SystemInfo.supportsComputeShaders ? "no compute shaders" :
            !shade.isSupported ? "the shade shader is not supported" :
            !SystemInfo.IsFormatSupported(GraphicsFormat.R32_SFloat, GraphicsFormatUsage.Sample) ? "no float textures" :
            format == GraphicsFormat.None ? "no two-channel float texture a compute shader can write and a shader filter" : null;
        if (problem != null)
        {
            FarLandsPlugin.Log.LogWarning($"Far shadows are off: {problem}.");
            return null;
        }
        return new FarShadows(march, shade, format);
    }

    /// <summary>The format can be filtered by a shader and written by a compute shader.</summary>
    private static bool Writable(GraphicsFormat format) =>
        SystemInfo.IsFormatSupported(format, GraphicsFormatUsage.Linear) &&
        SystemInfo.IsFormatSupported(format, GraphicsFormatUsage.LoadStore);

    /// <summary>
    /// A new height field of the land, built on a worker thread. While one is building, the latest
    /// request is kept and started once the building one is uploaded, into the buffer not in use.
    /// </summary>
    public void SetTiles(System.Collections.Generic.List<TerrainTile> tiles, float cx, float cz, float reach)
    {
        // Only the latest request waits. An older one still waiting is replaced.
        if (_building != null)
        {
            _next = () => SetTiles(tiles, cx, cz, reach);
            return;
        }
        _next = null;
        // The buffer filled is the one the current field does not hold, so the field in use is
        // never written while it is read.
        var into = _field != null && _field.Heights == _buffers[0] ? _buffers[1] : _buffers[0];
        _building = Task.Run(() =>
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var field = HeightField.Build(tiles, cx, cz, reach, FieldSize, into);
            FarLandsDiagnostics.ShadowFieldMsMax = Math.Max(FarLandsDiagnostics.ShadowFieldMsMax, watch.Elapsed.TotalMilliseconds);
            return field;
        });
    }

    /// <summary>Record the shading pass, drawn <c>ShadowRepeats</c> times; recorded again when that or HDR changes.</summary>
    private void Record()
    {
        // The pass is drawn at least once, even with ShadowRepeats at zero or below.
        _recorded = Math.Max(1, FarLandsDiagnostics.ShadowRepeats);
        _draw.Clear();
        _draw.SetRenderTarget(_recordedHdr ? HdrTargets : LdrTargets, BuiltinRenderTextureType.CameraTarget);
        for (var i = 0; i < _recorded; i++)
        {
            // Three vertices make one full-screen triangle, placed by the shader.
            _draw.DrawProcedural(Matrix4x4.identity, _shade, 0, MeshTopology.Triangles, 3);
        }
    }

    /// <summary>
    /// Uploads a finished height field, then marches one band of the image a frame: a new image starts
    /// after an upload, when none was built yet, or when the sun has turned past <see cref="SunStepDegrees"/>.
    /// </summary>
    public void Tick()
    {
        // This is reset every frame, so it reads zero on frames without an upload.
        FarLandsDiagnostics.ShadowUploadMsLast = 0;
        if (Math.Max(1, FarLandsDiagnostics.ShadowRepeats) != _recorded)
        {
            Record();
        }
        _sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        if (_building != null && _building.IsCompleted)
        {
            var task = _building;
            _building = null;
            // _building is already cleared, so a later SetTiles can start a new build after the
            // fault.
            if (task.IsFaulted)
            {
                throw new Exception("the far shadows' height field failed", task.Exception);
            }
            Upload(task.Result);
            // _next is taken and cleared before it runs, because SetTiles sets it again only while
            // a build is running. Here none is, so the build starts at once.
            var next = _next;
            _next = null;
            next?.Invoke();
        }
        // Nothing is marched when the sun casts no shadows, or before any heights were uploaded.
        if (!SunShadows || !_haveHeights)
        {
            return;
        }
        var sun = -_sun.transform.forward;
        // A new image starts only when none is being marched. A sun turning mid-image waits until
        // the image is done, so one image keeps one sun throughout.
        if (_band < 0 && (_front < 0 || FarLandsDiagnostics.ShadowMarchAlways ||
                          Vector3.Angle(sun, _marchSun) > SunStepDegrees))
        {
            _band = 0;
            _marchSun = sun;
        }
        if (_band == 0)
        {
            // The field is taken at band zero, the only band where a new image starts. An upload
            // mid-image resets to band zero, so the image restarts on the new heights.
            _marchField = _field;
            _marchSun = sun;
        }
        if (_band >= 0)
        {
            March();
        }
    }

    /// <summary>Send the built heights to the GPU and start a new image along them.</summary>
    private void Upload(HeightField field)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        _heights.SetPixelData(field.Heights, 0);
        _heights.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        FarLandsDiagnostics.ShadowUploadMsLast = watch.Elapsed.TotalMilliseconds;
        FarLandsDiagnostics.ShadowUploadMsMax = Math.Max(FarLandsDiagnostics.ShadowUploadMsMax, FarLandsDiagnostics.ShadowUploadMsLast);
        _heightsField = new Vector4(field.OriginX, field.OriginZ, field.Texel, field.Size);
        _shade.SetTexture(ShadeHeightsId, _heights);
        _shade.SetVector(ShadeHeightsFieldId, _heightsField);
        _field = field;
        _haveHeights = true;
        _band = 0;
        if (_sun != null)
        {
            _marchSun = -_sun.transform.forward;
        }
    }

    private void March()
    {
        // The first image goes into slot 0. After that, each image goes into the slot not on show.
        var back = _front < 0 ? 0 : 1 - _front;
        const int rows = FieldSize / Bands;
        _march.SetTexture(_kernel, HeightsId, _heights);
        _march.SetTexture(_kernel, ShadowId, _shadow[back]);
        _march.SetVector(FieldId, _heightsField);
        _march.SetVector(SunId, _marchSun);
        // With 128 rows a band, band 3 starts at row 384.
        _march.SetInt(RowStartId, _band * rows);
        // 1024 / 8 = 128 groups across and 128 / 8 = 16 down, for eight-by-eight groups.
        _march.Dispatch(_kernel, FieldSize / 8, rows / 8, 1);
        if (++_band < Bands)
        {
            return;
        }
        _band = -1;
        // Slots swap only after the last band, so the shown image is never half-marched. Each slot
        // keeps the field it was marched over.
        _front = back;
        _fields[back] = _heightsField;
        _shownSun = _marchSun;
        _shade.SetTexture(ShadeShadowId, _shadow[back]);
        _shade.SetVector(ShadeFieldId, _fields[back]);
        FarLandsDiagnostics.ShadowMarches++;
        // The check only runs on R32G32 images, because the readback is read as full-float pairs.
        if (FarLandsDiagnostics.ShadowCheckWanted && _shadow[back].graphicsFormat == GraphicsFormat.R32G32_SFloat)
        {
            FarLandsDiagnostics.ShadowCheckWanted = false;
            // The heights the image was marched from and its sun, copied, since the next field may
            // already be building: the image read back from the GPU and the CPU's arithmetic, compared.
            var field = new HeightField(_marchField.OriginX, _marchField.OriginZ, _marchField.Texel, _marchField.Size, (float[])_marchField.Heights.Clone());
            var sun = _marchSun;
            AsyncGPUReadback.Request(_shadow[back], 0, request =>
            {
                if (request.hasError)
                {
                    FarLandsDiagnostics.ShadowCheck = "readback failed";
                    return;
                }
                var gpu = request.GetData<Vector2>().ToArray();
                Task.Run(() => FarLandsDiagnostics.ShadowCheck = Compare(field, gpu, sun));
            });
        }
    }

    /// <summary>
    /// The GPU's image laid against the CPU's own shadow arithmetic at random samples of the field: the
    /// worst disagreement in shadow height, the samples over half a metre apart or known to only one of
    /// the two, and how much of the land is in shadow.
    /// </summary>
    private static string Compare(HeightField field, Vector2[] gpu, Vector3 sun)
    {
        const int samples = 20000;
        const float noLand = -9999f;
        // The fixed seed picks the same samples on every check.
        var random = new System.Random(7);
        double worst = 0;
        int compared = 0, over = 0, known = 0, lit = 0;
        for (var n = 0; n < samples; n++)
        {
            int px = random.Next(field.Size), py = random.Next(field.Size);
            var index = py * field.Size + px;
            var meters = field.Heights[index];
            // -9999 and below means no land. The GPU image's first channel uses the same mark.
            if (meters <= noLand)
            {
                continue; // No land at this sample.
            }
            // Samples are taken at texel centres: px 0 lies half a texel past the origin.
            var x = field.OriginX + (px + 0.5f) * field.Texel;
            var z = field.OriginZ + (py + 0.5f) * field.Texel;
            var cpu = ShadowMath.ShadowHeight(field, x, z, sun.x, sun.y, sun.z, out var distance);
            known++;
            // This counts samples in shadow, where Lit is under a half.
            if (cpu > noLand && ShadowMath.Lit(meters, cpu, distance, 0f) < 0.5f)
            {
                lit++;
            }
            // Compared only where both know a shadow height; where only one does, it counts as over.
            if (cpu <= noLand != gpu[index].x <= noLand)
            {
                over++;
            }
            else if (cpu > noLand)
            {
                compared++;
                var delta = Math.Abs(gpu[index].x - cpu);
                worst = Math.Max(worst, delta);
                if (delta > 0.5)
                {
                    over++;
                }
            }
        }
        return $"compared {compared}, worst {worst:F3} m, over 0.5 m {over}; land in shadow {(known > 0 ? 100.0 * lit / known : 0):F1} % of {known}";
    }

    /// <summary>
    /// Hooks the pass onto the main camera before its lighting, and sets what the pass draws with: only
    /// with an image built, a sun that casts shadows and the deferred shading path.
    /// </summary>
    private void OnPreRender(Camera cam)
    {
        if (cam == null || cam != Camera.main)
        {
            return;
        }
        // A new main camera moves the pass off the old one first.
        if (cam != _camera)
        {
            Detach();
            _camera = cam;
            CameraDepth.Want(cam, this);
            cam.AddCommandBuffer(CameraEvent.BeforeLighting, _draw);
        }
        if (cam.allowHDR != _recordedHdr)
        {
            // A change of HDR re-records the pass with the targets to match.
            _recordedHdr = cam.allowHDR; // The targets differ between HDR and not.
            Record();
        }
        // The pass writes the G-buffer, so it is drawn only in deferred shading.
        var shown = _front >= 0 && SunShadows && cam.actualRenderingPath == RenderingPath.DeferredShading;
        FarLandsDiagnostics.ShadowsDrawn = shown;
        if (!shown)
        {
            _shade.SetVector(FadeId, Vector4.zero); // Off: the pass draws nothing.
            return;
        }
        // The inverse of the GPU clip matrix lets the pass turn screen depth back into world
        // positions.
        var matrix = GL.GetGPUProjectionMatrix(cam.projectionMatrix, renderIntoTexture: true) * cam.worldToCameraMatrix;
        _shade.SetMatrix(ClipToWorldId, matrix.inverse);
        // The fade in, from eighty per cent of the game's shadow distance to all of it.
        var distance = Mathf.Max(QualitySettings.shadowDistance, 20f);
        _shade.SetVector(FadeId, new Vector4(distance * 0.8f, distance, 1f, 0f));
        var shade = ForestShade.Shown;
        if (shade != null)
        {
            // Without a canopy, the last texture stays bound, but the zero field set below turns
            // it off.
            _shade.SetTexture(CanopyId, shade.Density);
        }
        _shade.SetVector(CanopyFieldId, shade != null ? shade.Field : Vector4.zero);
        _shade.SetFloat(CanopyShareId, FarLandsDiagnostics.ForestShadeShare);
        // One with HDR, zero without.
        _shade.SetFloat(SkyOnId, cam.allowHDR ? 1f : 0f);
    }

    /// <summary>The angle between the sun now and the shown image's sun, -1 with no sun or nothing built.</summary>
    public float SunLag => _sun == null || _front < 0 ? -1f : Vector3.Angle(-_sun.transform.forward, _shownSun);

    /// <summary>There is a sun, it casts shadows, and shadows are on in the quality settings.</summary>
    private bool SunShadows => _sun != null && _sun.shadows != LightShadows.None && QualitySettings.shadows != ShadowQuality.Disable;

    private void Detach()
    {
        if (_camera != null)
        {
            _camera.RemoveCommandBuffer(CameraEvent.BeforeLighting, _draw);
        }
        CameraDepth.Release(_camera, this);
        _camera = null;
    }

    public void Dispose()
    {
        // Unhooking first stops a pre-render from attaching the pass again mid-teardown.
        Camera.onPreRender -= OnPreRender;
        Detach();
        _draw?.Release();
        foreach (var rt in _shadow)
        {
            if (rt != null)
            {
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
        }
        if (_heights != null)
        {
            UnityEngine.Object.Destroy(_heights);
        }
        if (_shade != null)
        {
            UnityEngine.Object.Destroy(_shade);
        }
        FarLandsDiagnostics.ShadowsDrawn = false;
    }
}

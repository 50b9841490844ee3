/*
 * Casts far terrain shadows in three stages. SetTiles builds a height field from terrain tiles on
 * a worker task, keeping at most one build running and one waiting. Tick uploads each finished
 * field and dispatches one band of a sun march per frame into the back of two shadow textures,
 * swapping it to the front after the last band. OnPreRender attaches a command buffer to the main
 * camera before lighting and feeds the shade material its matrices, fade distances and canopy
 * data. A front of -1 keeps the shade's fade weights at zero.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace FarLands
{
    // Shadows cast by distant terrain.
    //
    // The height field is built on the CPU, on a thread of its own, from the terrain tiles,
    // and uploaded to a float texture. A compute shader then marches the sun across that
    // field, one band of rows per frame, into the back one of two shadow textures; when the
    // last band is done the back becomes the front and the shade samples it.
    //
    // The shade is drawn by a command buffer into the camera's G-buffer before lighting, and
    // distance fades it in where Valheim's own shadow distance ends.
    internal sealed class FarShadows : IDisposable
    {
        public const int FieldSize = 1024; // the shadow map's texels, each way
        /// <summary>
        /// The march is split into this many bands of FieldSize / Bands rows, so 1024 / 8 gives 128
        /// rows per frame and a full march takes eight Ticks.
        /// </summary>
        public const int Bands = 8;
        /// <summary>
        /// A new march starts only once the sun direction has turned more than this many degrees
        /// from the one the last march used.
        /// </summary>
        const float SunStepDegrees = 0.15f;

        /// <summary>
        /// Property ids for the compute march; the next group are the ids the shade material reads.
        /// </summary>
        static readonly int HeightsId = Shader.PropertyToID("_Heights");
        static readonly int ShadowId = Shader.PropertyToID("_Shadow");
        static readonly int FieldId = Shader.PropertyToID("_Field");
        static readonly int SunId = Shader.PropertyToID("_Sun");
        static readonly int RowStartId = Shader.PropertyToID("_RowStart");

        static readonly int ShadeShadowId = Shader.PropertyToID("_FL_Shadow");
        static readonly int ShadeFieldId = Shader.PropertyToID("_FL_ShadowField");
        static readonly int FadeId = Shader.PropertyToID("_FL_Fade");
        static readonly int ShadeHeightsId = Shader.PropertyToID("_FL_Heights");
        static readonly int ShadeHeightsFieldId = Shader.PropertyToID("_FL_HeightsField");
        static readonly int CanopyId = Shader.PropertyToID("_FL_Canopy");
        static readonly int CanopyFieldId = Shader.PropertyToID("_FL_CanopyField");
        static readonly int SkyOnId = Shader.PropertyToID("_FL_SkyOn");
        static readonly int ClipToWorldId = Shader.PropertyToID("_FL_ClipToWorld");

        /// <summary>
        /// With HDR the camera target is bound alongside the first two G-buffers; without it only
        /// those two are bound.
        /// </summary>
        static readonly RenderTargetIdentifier[] HdrTargets =
        {
            BuiltinRenderTextureType.GBuffer0, BuiltinRenderTextureType.GBuffer1,
            BuiltinRenderTextureType.CameraTarget,
        };
        static readonly RenderTargetIdentifier[] LdrTargets =
        {
            BuiltinRenderTextureType.GBuffer0, BuiltinRenderTextureType.GBuffer1,
        };

        readonly ComputeShader _march;
        readonly int _kernel;
        readonly Material _shade;
        readonly Texture2D _heights;
        /// <summary>
        /// Front and back shadow maps, chosen by _front; each is written by the compute shader and
        /// sampled by the shade.
        /// </summary>
        readonly RenderTexture[] _shadow = new RenderTexture[2];
        /// <summary>
        /// The height field extent each shadow map was marched against, kept per map so a later
        /// upload does not move an older map's coordinates.
        /// </summary>
        readonly Vector4[] _fields = new Vector4[2];
        readonly CommandBuffer _draw;

        // Two buffers of the height field: the uploaded field keeps one while the next is
        // built into the other, so the write never touches the one last uploaded.
        readonly float[][] _buffers = { new float[FieldSize * FieldSize], new float[FieldSize * FieldSize] };

        Light _sun;
        Camera _camera;
        Task<HeightField> _building;
        /// <summary>
        /// Only the newest SetTiles request made while a build runs, replaced on each call and run
        /// when that build is uploaded.
        /// </summary>
        Action _next;

        Vector4 _heightsField;           // what the GPU's height table spans
        bool _haveHeights;               // a completed field has been uploaded

        int _front = -1;                 // the last complete march; -1 is none of it
        int _band = -1;                  // the march in progress; -1 is none
        HeightField _field;              // what the shown march was read from
        Vector3 _marchSun;              // the sun the shown march sampled
        Vector3 _shownSun;               // the sun the shown shade was drawn from
        int _recorded;                  // bands recorded; zero is none yet
        bool _recordedHdr = true;        // whether the recorded targets use ours, or LDR's own

        FarShadows(ComputeShader march, Shader shade, GraphicsFormat shadowFormat)
        {
            _march = march;
            // Any failure while creating the GPU resources releases whatever was created so far,
            // then rethrows; Dispose tolerates the fields that are still null.
            try
            {
                _kernel = march.FindKernel("March");

                _shade = new Material(shade) { name = "FarLands far shade", hideFlags = HideFlags.HideAndDontSave };

                _heights = new Texture2D(FieldSize, FieldSize, TextureFormat.RFloat, false, true)
                {
                    name = "FarLands heights",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };

                for (var i = 0; i < 2; i++)
                {
                    _shadow[i] = new RenderTexture(FieldSize, FieldSize, 0, shadowFormat)
                    {
                        name = $"FarLands shadow {i}",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear,
                        enableRandomWrite = true,
                    };
                    _shadow[i].Create();
                }

                _draw = new CommandBuffer { name = "FarLands far shadows" };
                // Records the draw for HDR targets, the starting value of _recordedHdr;
                // OnPreRender re-records if the camera disagrees.
                Record();

                // The driven weights start at zero: a camera that lands only after the
                // first Tick must not draw the previous field's stale weights.
                _shade.SetVector(FadeId, Vector4.zero);
            }
            catch
            {
                Dispose();
                throw;
            }

            // The CommandBuffer drawing is the shade's whole effect on the image, so where
            // the checks do not clear, nothing draws and the renderer's own pipeline is what
            // it always was.
            Camera.onPreRender += OnPreRender;
        }

        // Null where the shaders are missing or the GPU cannot run them, with the reason
        // logged as a warning.
        public static FarShadows TryCreate()
        {
            var march = ShaderBundle.Load<ComputeShader>("Assets/Shaders/FarShadow.compute");
            var shade = ShaderBundle.Load<Shader>("Assets/Shaders/FarShade.shader");
            // The checks run in order and the first that fails becomes the reason logged.
            string fault = null;

            if (march == null || shade == null) fault = "the shaders are not in the bundle";
            else if (!SystemInfo.supportsComputeShaders) fault = "no compute shaders";
            else if (!shade.isSupported) fault = "the shade shader is not supported";
            else if (!SystemInfo.IsFormatSupported(GraphicsFormat.R32_SFloat, GraphicsFormatUsage.Sample)) fault = "no float textures";

            // The shadow map is written by the compute shader and then filtered by the
            // shade shader: two float channels, full precision where the GPU offers it,
            // half precision otherwise.
            var shadowFormat = Writable(GraphicsFormat.R32G32_SFloat) ? GraphicsFormat.R32G32_SFloat
                : Writable(GraphicsFormat.R16G16_SFloat) ? GraphicsFormat.R16G16_SFloat
                : GraphicsFormat.None;
            // The shadow format is probed even when an earlier check failed, but only reported
            // when nothing else did.
            if (fault == null && shadowFormat == GraphicsFormat.None) fault =
                "no two-channel float texture a compute shader can write and a shader filter";

            if (fault != null)
            {
                FarLandsPlugin.Log.LogWarning($"Far shadows are off: {fault}.");
                return null;
            }
            return new FarShadows(march, shade, shadowFormat);
        }

        // A texture that can be filtered by a shader and written by a compute shader.
        static bool Writable(GraphicsFormat format)
        {
            // Linear usage covers filtered sampling by the shade; LoadStore covers random writes
            // by the compute kernel.
            return SystemInfo.IsFormatSupported(format, GraphicsFormatUsage.Linear)
                && SystemInfo.IsFormatSupported(format, GraphicsFormatUsage.LoadStore);
        }

        public void SetTiles(List<TerrainTile> tiles, float cx, float cz, float reach)
        {
            if (_building != null)
            {
                // One building at a time, and the next is the latest field, not the last in
                // line: the regen holds none still, and a building that finishes is what
                // the field begins again from.
                _next = () => SetTiles(tiles, cx, cz, reach);
                return;
            }
            // Reaching here means no build is running, so any waiting request is superseded by
            // this one.
            _next = null;

            // What was uploaded tells which buffer the next field fills, so the read and the
            // write never touch the same one.
            var into = _field != null && ReferenceEquals(_field.Heights, _buffers[0]) ? _buffers[1] : _buffers[0];
            _building = Task.Run(() =>
            {
                // The heights are one thread's business and no other's: nothing else is in
                // flight at that time.
                var field = HeightField.Build(tiles, cx, cz, reach, FieldSize, into);
                return field;
            });
        }

        // Records the shade's draw into the command buffer for the current targets.
        void Record()
        {
            _recorded = 1;
            _draw.Clear();
            _draw.SetRenderTarget(_recordedHdr ? HdrTargets : LdrTargets, BuiltinRenderTextureType.CameraTarget);
            // Each draw is a three-vertex procedural triangle with no mesh, so the shade shader
            // builds the covering geometry from vertex ids.
            for (var i = 0; i < _recorded; i++) _draw.DrawProcedural(Matrix4x4.identity, _shade, 0, MeshTopology.Triangles, 3);
        }

        public void Tick()
        {
            if (_recorded == 0) Record(); // a wake forgot the draws, and until this they are gone

            // The sun is looked up afresh every Tick and becomes null when the environment manager
            // is absent, which SunShadows then treats as no shadows.
            _sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;

            if (_building != null && _building.IsCompleted)
            {
                var done = _building;
                // The task is cleared before the fault check, so a failed build does not block the
                // next SetTiles.
                _building = null;
                if (done.IsFaulted) throw new Exception("the far shadows' height field failed", done.Exception);
                Upload(done.Result);
                // The waiting request starts only after the upload, so it builds into the buffer
                // the just-uploaded field does not hold.
                var next = _next;
                _next = null;
                next?.Invoke();
            }

            // The sun is at rest or it has moved, and only the latter is bands to march.
            if (!SunShadows || !_haveHeights) return;
            var now = -_sun.transform.forward;
            // Starts a march when none is running and either nothing has been marched yet or the
            // sun has turned past SunStepDegrees; a sun that turned less leaves the current
            // shadows shown.
            if (_band < 0 && (_front < 0 || Vector3.Angle(now, _marchSun) > SunStepDegrees))
            {
                _band = 0;
                _marchSun = now;
            }
            if (_band >= 0)
            {
                if (_band == 0) _marchSun = now;
                March();
            }
        }

        void Upload(HeightField field)
        {
            // The CPU heights are copied into the texture and sent to the GPU without mipmaps; the
            // buffer stays owned by the field so the next build uses the other one.
            _heights.SetPixelData(field.Heights, 0);
            _heights.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            _heightsField = new Vector4(field.OriginX, field.OriginZ, field.Texel, field.Size);
            _shade.SetTexture(ShadeHeightsId, _heights);
            _shade.SetVector(ShadeHeightsFieldId, _heightsField);
            _field = field;
            _haveHeights = true;
            // A sun that moved while the field built marches in the frame the field
            // lands.
            _band = 0;
            // _sun was set earlier in the same Tick; when it is null, Tick does not march until a
            // sun with shadows appears, and takes its direction as the march's first band runs.
            if (_sun != null) _marchSun = -_sun.transform.forward;
        }

        // One band of rows per call, into the back shadow texture; after Bands calls the
        // back is finished and becomes the front.
        void March()
        {
            // Before the first finished march the back is texture 0; afterwards it alternates, so
            // front 0 gives back 1 and the next swap makes front 1.
            var back = _front < 0 ? 0 : 1 - _front;
            const int RowsPerBand = FieldSize / Bands;
            _march.SetTexture(_kernel, HeightsId, _heights);
            _march.SetTexture(_kernel, ShadowId, _shadow[back]);
            _march.SetVector(FieldId, _heightsField);
            _march.SetVector(SunId, _marchSun);
            // For band 3 the march starts at row 3 × 128 = 384.
            _march.SetInt(RowStartId, _band * RowsPerBand);
            // The dispatch is 128 groups across by 16 groups down for each band.
            _march.Dispatch(_kernel, FieldSize / 8, RowsPerBand / 8, 1);
            // Bands 0 to 6 return here; the call that finishes band 7 sets the band to -1 and
            // swaps the front.
            if (++_band < Bands) return;
            _band = -1;
            _front = back;

            // The shade samples the field this shadow was marched against, from the first
            // frame it shows it.
            _fields[back] = _heightsField;
            // _shownSun is what SunLag compares against, so it only changes when a full march is
            // published.
            _shownSun = _marchSun;
            _shade.SetTexture(ShadeShadowId, _shadow[back]);
            _shade.SetVector(ShadeFieldId, _fields[back]);
        }

        void OnPreRender(Camera cam)
        {
            // Only the main camera gets the shade; other cameras return before touching the
            // material.
            if (cam == null || cam != Camera.main) return;
            if (cam != _camera)
            {
                // Switching to a new main camera first takes the command buffer and depth request
                // off the old one.
                Detach();
                _camera = cam;
                CameraDepth.Want(cam, this);
                // BeforeLighting: the shade is written into the G-buffer, so the lighting
                // pass reads it like the rest of the surface.
                cam.AddCommandBuffer(CameraEvent.BeforeLighting, _draw);
            }

            // The draws are recorded for the camera's current HDR setting, and re-recorded
            // when it changes between frames.
            var hdr = cam.allowHDR;
            // A change of the camera's HDR setting re-records the draws for the other target set
            // before this frame renders.
            if (hdr != _recordedHdr) { _recordedHdr = hdr; Record(); }

            // Nothing is shade while there is nothing marched, where the sun casts no
            // shadows, or where the camera is not on the deferred path.
            if (_front < 0 || !SunShadows || cam.actualRenderingPath != RenderingPath.DeferredShading)
            {
                // Zero fade weights are how the shade is switched off while the command buffer
                // stays attached.
                _shade.SetVector(FadeId, Vector4.zero);
                return;
            }

            // The shade rebuilds world positions from depth with the inverse of the GPU's
            // view-projection.
            var viewToClip = GL.GetGPUProjectionMatrix(cam.projectionMatrix, true) * cam.worldToCameraMatrix;
            // Passing true accounts for the platform's flip when rendering into a texture, so the
            // inverse matches the depth the shade reads.
            _shade.SetMatrix(ClipToWorldId, viewToClip.inverse);

            // The weight follows the quality's shadow distance, at least 20 metres. Values
            // here: 0.8d through d, where d is that distance; what the shader does with them
            // is in the shader.
            var distance = Mathf.Max(QualitySettings.shadowDistance, 20f);
            // With a shadow distance of 150 the fade is (120, 150, 1, 0); a setting of 10 is
            // raised to 20, giving (16, 20, 1, 0).
            _shade.SetVector(FadeId, new Vector4(distance * 0.8f, distance, 1f, 0f));

            // The canopy density, where the far canopy has one to show.
            var shade = ForestShade.Shown;
            if (shade != null) _shade.SetTexture(CanopyId, shade.Density);
            // With no canopy shown the canopy field is zeroed while the previously set density
            // texture stays bound.
            _shade.SetVector(CanopyFieldId, shade != null ? shade.Field : Vector4.zero);

            // The HDR path has the camera target bound as a third target.
            _shade.SetFloat(SkyOnId, hdr ? 1f : 0f);
        }

        // How far behind the sun the shade's shadow lands, in degrees. -1 before there is
        // both a sun and a finished march.
        public float SunLag => _sun != null && _front >= 0 ? Vector3.Angle(-_sun.transform.forward, _shownSun) : -1f;

        // The far shade only shows alongside the sun's own shadows: a sun that casts them
        // and a quality setting that has them on.
        bool SunShadows => _sun != null && _sun.shadows != LightShadows.None && QualitySettings.shadows != ShadowQuality.Disable;

        void Detach()
        {
            // Release is called with the camera even when it is null, and the field is cleared
            // only afterwards.
            if (_camera != null) _camera.RemoveCommandBuffer(CameraEvent.BeforeLighting, _draw);
            CameraDepth.Release(_camera, this);
            _camera = null;
        }

        public void Dispose()
        {
            // Unsubscribing first stops OnPreRender from reattaching the buffer to a camera during
            // teardown.
            Camera.onPreRender -= OnPreRender;
            Detach();
            // The command buffer is taken off the camera in Detach before it is released here.
            _draw?.Release();
            foreach (var r in _shadow)
                if (r != null) { r.Release(); UnityEngine.Object.Destroy(r); }
            if (_heights != null) UnityEngine.Object.Destroy(_heights);
            if (_shade != null) UnityEngine.Object.Destroy(_shade);
        }
    }
}

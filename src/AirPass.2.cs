/*
 * Draws an air effect for the main camera and, when the config allows, for reflection cameras. The
 * master and probe materials use the main shader, and the water material uses the second shader.
 * Set writes shared values as shader globals and per-material values into the master material,
 * then marks the water and probe copies dirty. Show attaches the main command buffer to a camera,
 * and the pre-cull hook refreshes dirty copies from the master and writes each camera's view
 * vectors. The main camera also gets a separate water-queue draw, and reflection cameras are
 * collected in a list that is emptied when the effect is hidden or turned off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BrateRix.Shared;

namespace FarLands;

internal sealed class AirPass {
    /// <summary>
    /// The main pass runs after opaque image effects, while reflection cameras get theirs before
    /// forward transparent geometry.
    /// </summary>
    private const CameraEvent MainEvent = CameraEvent.AfterImageEffectsOpaque;
    private const CameraEvent ProbeEvent = CameraEvent.BeforeForwardAlpha;
    private const int WaterQueue = 2901;

    private static readonly int Ray00Id = Shader.PropertyToID("_FL_AirRay00");
    private static readonly int Ray10Id = Shader.PropertyToID("_FL_AirRay10");
    private static readonly int Ray01Id = Shader.PropertyToID("_FL_AirRay01");
    private static readonly int Ray11Id = Shader.PropertyToID("_FL_AirRay11");
    private static readonly int CameraId = Shader.PropertyToID("_FL_AirCamera");
    private static readonly int ForwardId = Shader.PropertyToID("_FL_AirCamForward");
    private static readonly int LayersId = Shader.PropertyToID("_FL_AirLayers");
    private static readonly int FadeId = Shader.PropertyToID("_FL_AirFade");
    private static readonly int FogColorId = Shader.PropertyToID("_FL_AirFogColor");
    private static readonly int SunId = Shader.PropertyToID("_FL_AirSun");
    private static readonly int FarId = Shader.PropertyToID("_FL_AirFar");
    private static readonly int SeaId = Shader.PropertyToID("_FL_AirSea");
    private static readonly int NearId = Shader.PropertyToID("_FL_AirNear");
    private static readonly int TerrainId = Shader.PropertyToID("_FL_AirTerrain");
    private static readonly int WaterAfterId = Shader.PropertyToID("_FL_AirWaterAfter");

    private readonly Material _material;
    private readonly Material _waterMaterial;
    private readonly Material _probeMaterial;
    private readonly CommandBuffer _cb;
    private readonly CommandBuffer _probeCb;
    private Camera _main;
    /// <summary>
    /// True exactly when _main is non-null; Show compares against it to skip repeat calls, and
    /// OnPreCull does nothing while it is false.
    /// </summary>
    private bool _shown;
    private float _water;
    private readonly List<Camera> _probes = new();
    private bool _probeDirty = true;
    private bool _waterDirty = true;

    /// <summary>
    /// Both buffers are recorded once: they bind the camera target and draw three vertices with no
    /// mesh, so the positions come from the shader. They are never re-recorded, so per-frame
    /// changes go into the materials instead. The pre-cull hook stays live until Destroy removes
    /// it.
    /// </summary>
    public AirPass(Shader shader, Shader waterShader) {
        _material = new Material(shader) { name = "FarLands air", hideFlags = HideFlags.HideAndDontSave };
        _cb = new CommandBuffer { name = "FarLands air" };
        _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);
        _material.SetFloat(WaterAfterId, 1f);
        _waterMaterial = new Material(waterShader) { name = "FarLands air (water)", hideFlags = HideFlags.HideAndDontSave };
        _probeMaterial = new Material(shader) { name = "FarLands air (reflections)", hideFlags = HideFlags.HideAndDontSave };
        _probeCb = new CommandBuffer { name = "FarLands air (reflections)" };
        _probeCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        _probeCb.DrawProcedural(Matrix4x4.identity, _probeMaterial, 0, MeshTopology.Triangles, 3);
        Camera.onPreCull += OnPreCull;
    }

    /// <summary>
    /// farRate becomes 1 − farRate clamped to 0..1, so 0.3 gives 0.7 and 1.5 gives 0; sea height
    /// and near reach are floored at 1. Globals reach every material at once, but values set on
    /// _material reach the copies only through the dirty flags raised at the end.
    /// </summary>
    public void Set(float water, in AirLayer haze, in AirLayer mist, in AirLayer sea, float terrainX, float terrainZ,
        float terrainHalf, float safeEdge, Color fogLinear, Vector3 glow, float farKnee, float farRate, float mistCap,
        float near, float nearReach) {
        _water = water;
        Shader.SetGlobalVector(FarId, new Vector4(Mathf.Max(0f, farKnee), Mathf.Clamp01(1f - farRate), Mathf.Max(0f, mistCap), 0f));
        Shader.SetGlobalVector(LayersId, new Vector4(haze.Density, haze.Height, mist.Density, mist.Height));
        Shader.SetGlobalVector(SeaId, new Vector4(sea.Density, Mathf.Max(sea.Height, 1f), 0f, 0f));
        Shader.SetGlobalVector(NearId, new Vector4(near, Mathf.Max(nearReach, 1f), 0f, 0f));
        _material.SetVector(FadeId, new Vector4(0.75f, 0.97f, 0f, 0f));
        _material.SetVector(TerrainId, new Vector4(terrainX, terrainZ, terrainHalf, safeEdge));
        _material.SetVector(FogColorId, new Vector4(fogLinear.r, fogLinear.g, fogLinear.b, 0f));
        _material.SetVector(SunId, new Vector4(glow.x, glow.y, glow.z, 0f));
        _probeDirty = _waterDirty = true;
    }

    /// <summary>
    /// Returns early when the camera and the shown state are both unchanged, for example Show(null)
    /// while already hidden. Otherwise the buffer and the depth request move from the old camera to
    /// the new one, and passing null also detaches every reflection probe.
    /// </summary>
    public void Show(Camera main) {
        if (main == _main && (main != null) == _shown)
            return;
        if (_main != null)
            _main.RemoveCommandBuffer(MainEvent, _cb);
        CameraDepth.Release(_main, this);
        _main = main;
        _shown = main != null;
        if (_shown) {
            CameraDepth.Want(main, this);
            main.AddCommandBuffer(MainEvent, _cb);
            return;
        }
        DropProbes();
    }

    /// <summary>
    /// Show(null) runs first so the buffer leaves the camera before Release, and the hook is
    /// removed before the materials it writes are destroyed.
    /// </summary>
    public void Destroy() {
        Show(null);
        Camera.onPreCull -= OnPreCull;
        _cb.Release();
        _probeCb.Release();
        Object.Destroy(_material);
        Object.Destroy(_waterMaterial);
        Object.Destroy(_probeMaterial);
    }

    private void DropProbes() {
        foreach (var probe in _probes) {
            if (probe != null)
                probe.RemoveCommandBuffer(ProbeEvent, _probeCb);
            CameraDepth.Release(probe, this);
        }
        _probes.Clear();
    }

    private void OnPreCull(Camera cam) {
        if (!_shown || cam == null)
            return;
        // For the main camera, the water copy is refreshed only when dirty, and its queue is set
        // after the copy. Both materials then get this camera's view, and the water draw is
        // queued.
        if (cam == _main) {
            if (_waterDirty) {
                _waterMaterial.CopyPropertiesFromMaterial(_material);
                _waterMaterial.renderQueue = WaterQueue;
                _waterDirty = false;
            }
            SetView(_material, cam);
            SetView(_waterMaterial, cam);
            DrawWater(cam);
            return;
        }
        if (cam.cameraType != CameraType.Reflection)
            return;
        if (!FarLandsPlugin.AirInReflections.Value) {
            if (_probes.Count > 0)
                DropProbes();
            return;
        }
        // Destroyed cameras compare equal to null under Unity's operator, so stale entries are
        // released and dropped before a new reflection camera is added and given the probe buffer.
        if (!_probes.Contains(cam)) {
            _probes.RemoveAll(c => {
                if (c != null)
                    return false;
                CameraDepth.Release(c, this);
                return true;
            });
            _probes.Add(cam);
            cam.AddCommandBuffer(ProbeEvent, _probeCb);
        }
        CameraDepth.Want(cam, this);
        // The probe copy is refreshed at most once per Set across all probes, and always with the
        // water-after flag cleared.
        if (_probeDirty) {
            _probeMaterial.CopyPropertiesFromMaterial(_material);
            _probeMaterial.SetFloat(WaterAfterId, 0f);
            _probeDirty = false;
        }
        SetView(_probeMaterial, cam);
    }

    /// <summary>
    /// Picks the lowest layer in the camera's culling mask so that the camera renders the draw. A
    /// mask of 0b1100 gives layer 2, and 31 is used when bits 0 to 30 are all clear.
    /// </summary>
    private void DrawWater(Camera cam) {
        int layer = 0;
        while (layer < 31 && (cam.cullingMask & (1 << layer)) == 0)
            layer++;
        var rp = new RenderParams(_waterMaterial) {
            camera = cam,
            layer = layer,
            worldBounds = new Bounds(cam.transform.position, Vector3.one * 10f),
            shadowCastingMode = ShadowCastingMode.Off,
            receiveShadows = false,
            lightProbeUsage = LightProbeUsage.Off,
            reflectionProbeUsage = ReflectionProbeUsage.Off,
            motionVectorMode = MotionVectorGenerationMode.ForceNoMotion
        };
        Graphics.RenderPrimitives(ref rp, MeshTopology.Triangles, 3, 1);
    }

    /// <summary>
    /// w is the camera's height above the water level from Set: y 40 with water 30 gives 10. Column
    /// 2 of cameraToWorldMatrix is view-space +Z, which points backwards in Unity's view
    /// convention, so negating it gives world forward.
    /// </summary>
    private void SetView(Material m, Camera cam) {
        Vector3 pos = cam.transform.position;
        m.SetVector(CameraId, new Vector4(pos.x, pos.y, pos.z, pos.y - _water));
        m.SetVector(ForwardId, -(Vector3)cam.cameraToWorldMatrix.GetColumn(2));
        CameraRays.Corners(cam, out var ray00, out var ray10, out var ray01, out var ray11);
        m.SetVector(Ray00Id, ray00);
        m.SetVector(Ray10Id, ray10);
        m.SetVector(Ray01Id, ray01);
        m.SetVector(Ray11Id, ray11);
    }
}

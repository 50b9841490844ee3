/*
 * Draws a fog and haze pass over the scene. Command buffers on the main camera and on reflection
 * cameras each draw one procedural triangle into the camera target, and the main camera also gets
 * a water-queue draw each frame. Set pushes the layer, sea, near and far values as shader globals,
 * puts the rest on the main material, and marks the water and reflection copies dirty. Show
 * attaches the main buffer to one camera. The Camera.onPreCull handler then refreshes any dirty
 * copy and writes each camera's position, forward direction and corner rays before that camera
 * renders.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BrateRix.Shared;

namespace FarLands;

/// <summary>
/// Aerial perspective over the main camera, its water and reflection cameras.
/// </summary>
internal sealed class AirPass
{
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
    private const CameraEvent MainEvent = CameraEvent.AfterImageEffectsOpaque;
    private const CameraEvent ProbeEvent = CameraEvent.BeforeForwardAlpha;

    /// <summary>
    /// Above 2500, so Unity treats the water-side draw as transparent, and below the default
    /// Transparent queue of 3000.
    /// </summary>
    private const int WaterQueue = 2901;

    private readonly Material _material;
    private readonly Material _waterMaterial;
    private readonly Material _probeMaterial;
    private readonly CommandBuffer _cb;
    private readonly CommandBuffer _probeCb;
    private readonly List<Camera> _probes = [];
    private Camera _main;
    private bool _shown;
    private float _water;
    /// <summary>
    /// Both start dirty, so the first pre-cull copies the main material's values into the water and
    /// reflection materials before they are used.
    /// </summary>
    private bool _probeDirty = true;
    private bool _waterDirty = true;

    public AirPass(Shader shader, Shader waterShader)
    {
        _material = new Material(shader) { name = "FarLands air", hideFlags = HideFlags.HideAndDontSave };
        _cb = new CommandBuffer { name = "FarLands air" };
        _cb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        _cb.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, 3);

        // This is set on the main material before any copy is made. The water material inherits 1,
        // while the reflection copy overrides it with 0.
        _material.SetFloat(WaterAfterId, 1f);
        _waterMaterial = new Material(waterShader) { name = "FarLands air (water)", hideFlags = HideFlags.HideAndDontSave };

        _probeMaterial = new Material(shader) { name = "FarLands air (reflections)", hideFlags = HideFlags.HideAndDontSave };
        _probeCb = new CommandBuffer { name = "FarLands air (reflections)" };
        _probeCb.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        _probeCb.DrawProcedural(Matrix4x4.identity, _probeMaterial, 0, MeshTopology.Triangles, 3);

        Camera.onPreCull += OnPreCull;
    }

    public void Set(float water, in AirLayer haze, in AirLayer mist, in AirLayer sea, float terrainX, float terrainZ, float terrainHalf, float safeEdge, Color fogLinear, Vector3 glow, float farKnee, float farRate, float mistCap, float near, float nearReach)
    {
        _water = water;
        // The far values are clamped into range: farRate 0.2 gives y = 0.8, any farRate of 1 or
        // more gives 0, and a negative knee or cap becomes 0.
        Shader.SetGlobalVector(FarId, new Vector4(Mathf.Max(0f, farKnee), Mathf.Clamp01(1f - farRate), Mathf.Max(0f, mistCap), 0f));
        Shader.SetGlobalVector(LayersId, new Vector4(haze.Density, haze.Height, mist.Density, mist.Height));
        // Sea height and near reach are floored at 1, so a zero from the caller still reaches the
        // shader as 1.
        Shader.SetGlobalVector(SeaId, new Vector4(sea.Density, Mathf.Max(sea.Height, 1f), 0f, 0f));
        Shader.SetGlobalVector(NearId, new Vector4(near, Mathf.Max(nearReach, 1f), 0f, 0f));
        _material.SetVector(FadeId, new Vector4(0.75f, 0.97f, 0f, 0f));
        _material.SetVector(TerrainId, new Vector4(terrainX, terrainZ, terrainHalf, safeEdge));
        _material.SetVector(FogColorId, new Vector4(fogLinear.r, fogLinear.g, fogLinear.b, 0f));
        _material.SetVector(SunId, new Vector4(glow.x, glow.y, glow.z, 0f));
        // Only the main material got the per-material values above, so the copies must be
        // refreshed on their next pre-cull.
        _probeDirty = _waterDirty = true;
    }

    public void Show(Camera main)
    {
        // Nothing is done when the same camera is asked for again in the same shown state, so
        // calling Show every frame is cheap.
        if (main == _main && (main != null) == _shown) return;
        if (_main != null) _main.RemoveCommandBuffer(MainEvent, _cb);
        CameraDepth.Release(_main, this);
        _main = main;
        _shown = main != null;
        if (_shown)
        {
            CameraDepth.Want(main, this);
            main.AddCommandBuffer(MainEvent, _cb);
        }
        else DropProbes();
    }

    public void Destroy()
    {
        Show(null);
        Camera.onPreCull -= OnPreCull;
        _cb.Release();
        _probeCb.Release();
        Object.Destroy(_material);
        Object.Destroy(_waterMaterial);
        Object.Destroy(_probeMaterial);
    }

    private void DropProbes()
    {
        foreach (var probe in _probes)
        {
            if (probe != null) probe.RemoveCommandBuffer(ProbeEvent, _probeCb);
            CameraDepth.Release(probe, this);
        }
        _probes.Clear();
    }

    private void OnPreCull(Camera cam)
    {
        if (!_shown || cam == null) return;
        if (cam == _main)
        {
            if (_waterDirty)
            {
                _waterMaterial.CopyPropertiesFromMaterial(_material);
                _waterMaterial.renderQueue = WaterQueue;
                _waterDirty = false;
            }
            // Both the overlay material and its water copy get this camera's view, then the water
            // copy is queued for this camera alone.
            SetView(_material, cam);
            SetView(_waterMaterial, cam);
            DrawWater(cam);
            return;
        }
        if (cam.cameraType != CameraType.Reflection)
        {
            return;
        }
        if (!FarLandsPlugin.AirInReflections.Value)
        {
            if (_probes.Count > 0) DropProbes();
            return;
        }
        var material = _probeMaterial;
        if (!_probes.Contains(cam))
        {
            // Before a new camera is added, entries whose cameras were destroyed are pruned and
            // their depth requests released; live entries stay.
            _probes.RemoveAll(c => { if (c != null) return false; CameraDepth.Release(c, this); return true; });
            _probes.Add(cam);
            cam.AddCommandBuffer(ProbeEvent, _probeCb);
        }
        CameraDepth.Want(cam, this);
        if (_probeDirty)
        {
            _probeMaterial.CopyPropertiesFromMaterial(_material);
            // The reflection copy sets the water-after flag to 0, while the main and water
            // materials keep 1.
            _probeMaterial.SetFloat(WaterAfterId, 0f);
            _probeDirty = false;
        }
        SetView(material, cam);
    }

    private void DrawWater(Camera cam)
    {
        var layer = 0;
        while (layer < 31 && (cam.cullingMask & (1 << layer)) == 0) layer++;
        var parameters = new RenderParams(_waterMaterial)
        {
            camera = cam,
            layer = layer,
            worldBounds = new Bounds(cam.transform.position, Vector3.one * 10f),
            shadowCastingMode = ShadowCastingMode.Off,
            receiveShadows = false,
            lightProbeUsage = LightProbeUsage.Off,
            reflectionProbeUsage = ReflectionProbeUsage.Off,
            motionVectorMode = MotionVectorGenerationMode.ForceNoMotion
        };
        Graphics.RenderPrimitives(parameters, MeshTopology.Triangles, 3);
    }

    private void SetView(Material m, Camera cam)
    {
        var position = cam.transform.position;
        // The w component is the camera's height above the water level given to Set: at y 40 with
        // water at 30 it is 10.
        m.SetVector(CameraId, new Vector4(position.x, position.y, position.z, position.y - _water));
        // Unity's camera space looks down negative z, so the negated third column is the world
        // forward direction.
        m.SetVector(ForwardId, -(Vector3)cam.cameraToWorldMatrix.GetColumn(2));
        CameraRays.Corners(cam, out var r00, out var r10, out var r01, out var r11);
        m.SetVector(Ray00Id, r00);
        m.SetVector(Ray10Id, r10);
        m.SetVector(Ray01Id, r01);
        m.SetVector(Ray11Id, r11);
    }
}

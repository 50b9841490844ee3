/*
 * Reads, per prefab hash, what a lit piece shows from far away: the game's lights on it, where the
 * brightest sits, its colour, range and flicker, and, for a fire, how it burns its fuel. Get
 * caches each answer, null included, so each hash is read once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarLands;

/// <summary>What a lit piece's far glow is drawn from.</summary>
internal sealed class GlowType
{
    /// <summary>Each game light's path under the root and its own range.</summary>
    public (string Path, float Range)[] GameLights = [];
    /// <summary>The brightest light's place in the piece's unscaled local space.</summary>
    public Vector3 Local;
    public bool Fire;
    public bool InfiniteFuel;
    public float SecPerFuel;
    public float FlickerIntensity;
    public float FlickerSpeed;
    public LightFlicker.LightFlashSettings FlashSetting;
    public float Intensity;
    public float FlashMultiplier = 1f;
    public Vector3 Colour;
    /// <summary>1 for a flame whose light is bluer than it is red.</summary>
    public float FlameBlue;
    public float Range;
    public Vector2 FlameSize;
    public Vector3 HaloColour;
    public float HaloRadius;
    public Mesh? BeamMesh;
    public Matrix4x4 BeamLocal = Matrix4x4.identity;
    public Material[] BeamMaterials = [];
}

/// <summary>Maps a prefab hash to its glow type, or null when the piece gives no light.</summary>
internal sealed class GlowTypes
{
    private readonly Dictionary<int, GlowType?> _types = [];

    public GlowType? Get(int prefabHash)
    {
        if (_types.TryGetValue(prefabHash, out var type)) return type;
        // Nothing is cached without a scene, so the hash is read once the scene is there.
        if (ZNetScene.instance == null) return null;
        var prefab = ZNetScene.instance.GetPrefab(prefabHash);
        return _types[prefabHash] = prefab == null ? null : Make(prefab);
    }

    private static GlowType? Make(GameObject prefab)
    {
        var lights = prefab.GetComponentsInChildren<Light>(true);
        if (lights.Length == 0) return null;
        var root = prefab.transform;
        var type = new GlowType { GameLights = new (string, float)[lights.Length] };
        Light brightest = lights[0];
        for (var i = 0; i < lights.Length; i++)
        {
            type.GameLights[i] = (PathOf(root, lights[i].transform), lights[i].range);
            if (lights[i].intensity * lights[i].range > brightest.intensity * brightest.range) brightest = lights[i];
        }
        type.Local = root.InverseTransformPoint(brightest.transform.position);
        var colour = brightest.color;
        type.Colour = new Vector3(colour.r, colour.g, colour.b);
        type.HaloColour = type.Colour;
        type.FlameBlue = colour.b > colour.r ? 1f : 0f;
        type.Range = brightest.range;
        type.HaloRadius = brightest.range * 0.5f;
        type.Intensity = brightest.intensity;
        type.FlameSize = new Vector2(0.05f, 0.1f) * brightest.range;
        var flicker = brightest.GetComponent<LightFlicker>();
        if (flicker != null)
        {
            type.FlickerIntensity = flicker.m_flickerIntensity;
            type.FlickerSpeed = flicker.m_flickerSpeed;
            type.FlashSetting = flicker.m_flashSetting;
            type.FlashMultiplier = flicker.m_flashMultiplier;
        }
        var fire = prefab.GetComponent<Fireplace>();
        if (fire != null)
        {
            type.Fire = true;
            type.InfiniteFuel = fire.m_infiniteFuel;
            type.SecPerFuel = fire.m_secPerFuel;
        }
        // The beam: the transparent, non-particle mesh part the far pieces leave out, drawn with the
        // game's own mesh and materials and placed as PieceTypes places a part under the root.
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            var materials = System.Array.ConvertAll(renderer.sharedMaterials, m =>
                m != null && m.renderQueue >= 3000 && m.shader != null
                && m.shader.name.IndexOf("Particle", System.StringComparison.OrdinalIgnoreCase) < 0 ? m : null);
            if (mesh == null || System.Array.TrueForAll(materials, m => m == null)) continue;
            type.BeamMesh = mesh;
            type.BeamMaterials = materials;
            type.BeamLocal = Matrix4x4.Scale(root.localScale) * root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            break;
        }
        return type;
    }

    /// <summary>The path from the root down to a part, empty for the root itself.</summary>
    private static string PathOf(Transform root, Transform part)
    {
        var path = "";
        for (var at = part; at != root && at != null; at = at.parent)
            path = path.Length == 0 ? at.name : at.name + "/" + path;
        return path;
    }
}

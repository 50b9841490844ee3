// The stand-in world the host runs the plug-in over, and the loader's part: the game's scene as it
// stands once a player is in a world (generator, network, zones, saved objects, weather, camera,
// sea plane, the game's distant terrain, trees, a rock, a plant and building pieces), then the
// plug-in made and sent Unity's messages. The tests share it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using FarLands;
using UnityEngine;
using UnityEngine.Rendering;

public static class StandInWorld
{
    const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    /// <summary>The weather the game sets each frame.</summary>
    public static readonly EnvSetup Weather = new EnvSetup { m_name = "Clear", m_fogDensityDay = 0.002f, m_fogDensityNight = 0.004f };
    public const float SeaEdge = 11000f;
    public static readonly Vector3 FarBase = new Vector3(600f, 0f, 40f);
    static uint s_ids;

    /// <summary>Takes down what an earlier world left, then sets the scene up for a seed.</summary>
    public static void Make(int seed, bool headless = false)
    {
        foreach (var left in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            UnityEngine.Object.Destroy(left);
        if (string.IsNullOrEmpty(Paths.BepInExRootPath))
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "farlands-" + Environment.ProcessId);
        SystemInfo.graphicsDeviceType = headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        var world = new World { m_seed = seed, m_seedName = "stand-in", m_uid = seed };
        ZNet.World = world;
        WorldGenerator.Initialize(world);
        ZNet.instance = new GameObject("_NetScene").AddComponent<ZNet>();
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZoneSystem.instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        EnvMan.instance = new GameObject("_EnvMan").AddComponent<EnvMan>();
        ClutterSystem.instance = new GameObject("_Clutter").AddComponent<ClutterSystem>();
        ZNetScene.instance = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        MessageHud.instance = new GameObject("MessageHud").AddComponent<MessageHud>();
        Hud.instance = new GameObject("Hud").AddComponent<Hud>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 60f, 0f);
        var lod = new GameObject("_TerrainLod").AddComponent<TerrainLod>();
        typeof(TerrainLod).GetField("m_material", Own).SetValue(lod, Material("Custom/Heightmap"));
        // The game's sea plane under the environment, a square at the water's level drawn with
        // the sea shader, whose edge says where the world's sea ends.
        var water = new GameObject("WaterPlane");
        water.transform.SetParent(EnvMan.instance.transform, false);
        var plane = new GameObject("watersurface");
        plane.transform.SetParent(water.transform, false);
        plane.transform.position = new Vector3(0f, ZoneSystem.instance.m_waterLevel, 0f);
        plane.AddComponent<MeshFilter>().sharedMesh = Column(1f, 0f, 4);
        var material = Material("Custom/Water");
        material.SetFloat("_IsLod", 1f);
        material.SetFloat("_WaterEdge", SeaEdge);
        plane.AddComponent<MeshRenderer>().sharedMaterial = material;
        plane.AddComponent<Water>();

        // The forest: a beech of the meadows, a fir of the black forest, a big rock and a fern.
        Vegetation(Prefab<TreeBase>("Beech1", Column(1f, 12f, 16), "Custom/Vegetation"), Heightmap.Biome.Meadows);
        Vegetation(Prefab<TreeBase>("FirTree", Column(1.5f, 16f, 16), "Custom/Vegetation"), Heightmap.Biome.BlackForest);
        Vegetation(Prefab<Transform>("rock4_coast", Column(5f, 8f, 16), "Custom/StaticRock"), Heightmap.Biome.Meadows);
        Vegetation(Prefab<Transform>("Fern", Column(0.6f, 2f, 16), "Custom/Vegetation"), Heightmap.Biome.Meadows);

        // A leviathan, which the sea's far rocks may be, but none stands in this world yet.
        Prefab<Leviathan>("Leviathan", Column(8f, 6f, 16), "Custom/StaticRock");

        // The player's pieces: a wall, a floor, a fire pit with its light, and a beacon with a beam.
        var wall = Prefab<WearNTear>("stone_wall_4x2", Column(2f, 4f, 8), "Custom/Piece");
        wall.AddComponent<Piece>();
        var floor = Prefab<WearNTear>("wood_floor", Column(2f, 0.5f, 8), "Custom/Piece");
        floor.AddComponent<Piece>();
        var fire = Prefab<Piece>("fire_pit", Column(1f, 0.5f, 8), "Custom/Piece");
        fire.AddComponent<Fireplace>();
        Lit(fire, 1.2f);
        var beacon = Prefab<Piece>("beacon", Column(1f, 3f, 8), "Custom/Piece");
        Lit(beacon, 3f);
        var beam = new GameObject("beam");
        beam.transform.SetParent(beacon.transform, false);
        beam.AddComponent<MeshFilter>().sharedMesh = Column(0.5f, 100f, 8);
        var glow = Material("Custom/Beam");
        glow.renderQueue = 3000;
        beam.AddComponent<MeshRenderer>().sharedMaterial = glow;
        Save(wall, FarBase);
        Save(floor, FarBase + new Vector3(4f, 0f, 0f));
        var pit = Save(fire, FarBase + new Vector3(0f, 0f, 4f));
        pit.Set(ZDOVars.s_fuel, 5f);
        Save(beacon, FarBase + new Vector3(-6f, 0f, 0f));
        // The far base's zone was generated when the player last stood there.
        ((HashSet<Vector2s>)typeof(ZoneSystem).GetField("m_generatedZones", Own).GetValue(ZoneSystem.instance))
            .Add(ZoneSystem.GetZone(FarBase));

        for (int x = -2; x <= 2; x++)
            for (int z = -2; z <= 2; z++)
                ZoneSystem.instance.Load(new Vector2s(x, z));
    }

    public static Material Material(string shader) => new Material(Shader.Find(shader)) { name = shader };

    /// <summary>A column of a few sides standing on the origin; sixteen sides give 32 side triangles.</summary>
    public static Mesh Column(float radius, float height, int sides)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (int i = 0; i < sides; i++)
        {
            float a = 2f * Mathf.PI * i / sides;
            vertices.Add(new Vector3(radius * Mathf.Cos(a), 0f, radius * Mathf.Sin(a)));
            vertices.Add(new Vector3(radius * Mathf.Cos(a), height, radius * Mathf.Sin(a)));
            int n = (i + 1) % sides;
            triangles.AddRange(new[] { 2 * i, 2 * i + 1, 2 * n + 1, 2 * i, 2 * n + 1, 2 * n });
        }
        return new Mesh { name = "column", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
    }

    /// <summary>A prefab of the scene: a root with the given component over one drawn part.</summary>
    public static GameObject Prefab<T>(string name, Mesh mesh, string shader) where T : Component
    {
        var root = new GameObject(name);
        if (typeof(T) != typeof(Transform)) root.AddComponent<T>();
        var part = new GameObject("model");
        part.transform.SetParent(root.transform, false);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = Material(shader);
        ZNetScene.instance.m_prefabs.Add(root);
        return root;
    }

    static void Vegetation(GameObject prefab, Heightmap.Biome biome) =>
        ZoneSystem.instance.m_vegetation.Add(new ZoneSystem.ZoneVegetation
            { m_name = prefab.name, m_prefab = prefab, m_biome = biome, m_min = 2, m_max = 8 });

    static void Lit(GameObject prefab, float height)
    {
        var light = new GameObject("Point light");
        light.transform.SetParent(prefab.transform, false);
        light.transform.localPosition = new Vector3(0f, height, 0f);
        var lamp = light.AddComponent<Light>();
        lamp.range = 10f;
        lamp.color = new Color(1f, 0.6f, 0.3f, 1f);
    }

    /// <summary>Saves a piece in the world, on the ground where it stands.</summary>
    public static ZDO Save(GameObject prefab, Vector3 at)
    {
        at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
        var zdo = new ZDO { m_uid = new ZDOID(1, ++s_ids) };
        zdo.SetPrefab(prefab.name.GetStableHashCode());
        zdo.SetPosition(at);
        zdo.Set(ZDOVars.s_creator, 1L);
        return ZDOMan.instance.Add(zdo);
    }

    /// <summary>The loader's part: the plug-in's object, then Awake and Start.</summary>
    public static FarLandsPlugin Start()
    {
        var plugin = new GameObject("BepInEx_Manager").AddComponent<FarLandsPlugin>();
        Send(plugin, "Awake");
        Send(plugin, "Start");
        return plugin;
    }

    public static void Send(FarLandsPlugin plugin, string message) =>
        typeof(FarLandsPlugin).GetMethod(message, Own).Invoke(plugin, null);

    /// <summary>Frames at 60 a second: the weather first, as the game sets it, then the plug-in.</summary>
    public static void Frames(FarLandsPlugin plugin, int frames)
    {
        for (int frame = 0; frame < frames; frame++)
        {
            Time.Step(1f / 60f);
            EnvMan.instance?.Step(Weather, Time.deltaTime);
            Send(plugin, "Update");
            Send(plugin, "LateUpdate");
        }
    }

    /// <summary>Frames until the plug-in says it has finished loading, then two seconds more; a
    /// minute of the clock at most, since the far parts are built on threads of their own.</summary>
    public static void Settle(FarLandsPlugin plugin)
    {
        Until(plugin, () => Field(plugin, "_loaded._told") is true, 60);
        Frames(plugin, 120);
    }

    /// <summary>Frames until something is done, for so many seconds of the clock at most; whether it is.</summary>
    public static bool Until(FarLandsPlugin plugin, Func<bool> done, double seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) Frames(plugin, 10);
        return done();
    }

    /// <summary>A private field of the plug-in, or of a part it holds, by path ("_buildings._lights").</summary>
    public static object Field(object of, string path)
    {
        foreach (var name in path.Split('.'))
            of = of?.GetType().GetField(name, Own)?.GetValue(of);
        return of;
    }

    /// <summary>One line per part with what it holds.</summary>
    public static IEnumerable<string> Report(FarLandsPlugin plugin)
    {
        var shown = Field(plugin, "_terrain._coverage") is CoverageSet<TileView> tiles ? tiles.Shown.Count : 0;
        yield return $"terrain: {shown} tiles shown";
        var trees = Field(plugin, "_forest._layer") is ImpostorLayer layer ? layer.Used : 0;
        var rocks = Field(plugin, "_forest._rockObjects") is InstanceBuffer buffer ? buffer.Used : 0;
        yield return $"forest: {trees} far trees, {rocks} far rocks";
        var vertices = Field(plugin, "_buildings._merges") is BuildingMerges merges ? merges.Vertices : 0;
        var lights = Field(plugin, "_buildings._lights._count") is int count ? count : 0;
        var beams = Field(plugin, "_buildings._glowTypes._types") is Dictionary<int, GlowType> glows
            ? glows.Values.Count(g => g?.BeamMesh != null) : 0;
        yield return $"buildings: {vertices} far vertices, {lights} far lights, {beams} with a beam";
        yield return $"air: {(FarLandsDiagnostics.AirActive ? "on" : "off")}, fog density {RenderSettings.fogDensity:0.#####}";
    }
}

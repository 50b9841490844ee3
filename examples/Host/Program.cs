// The mod loader's part, and no more: a stand-in world from a seed, the plug-in made the way the
// loader makes it, then Awake, Start and a few seconds of frames; the plug-in's log is printed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using FarLands;
using UnityEngine;
using UnityEngine.Rendering;

int seed = args.Length > 0 ? int.Parse(args[0]) : 1234;
int frames = args.Length > 1 ? int.Parse(args[1]) : 600;
Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "farlands-host-" + Environment.ProcessId);
BepInEx.Logging.Logger.LogEvent += (_, e) => Console.WriteLine(e);
Debug.Logged += (type, message) => Console.WriteLine("[" + type + ": Unity] " + message);

// The world, as the game has it once a player stands in it.
SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
var world = new World { m_seed = seed, m_seedName = "host", m_uid = seed };
ZNet.World = world;
WorldGenerator.Initialize(world);
ZNet.instance = new GameObject("_NetScene").AddComponent<ZNet>();
ZDOMan.instance = new ZDOMan();
ZoneSystem.instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
EnvMan.instance = new GameObject("_EnvMan").AddComponent<EnvMan>();
var player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
camera.transform.position = new Vector3(0f, 60f, 0f);
var lod = new GameObject("_TerrainLod").AddComponent<TerrainLod>();
typeof(TerrainLod).GetField("m_material", BindingFlags.NonPublic | BindingFlags.Instance)
    .SetValue(lod, new Material(Shader.Find("Standard")));
// One kind of tree in the forest: a trunk of eight corners on a root with TreeBase.
var tree = new GameObject("Beech1");
tree.AddComponent<TreeBase>();
var trunk = new GameObject("trunk");
trunk.transform.SetParent(tree.transform, false);
var box = new Mesh { name = "trunk" };
box.vertices = new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(1, 0, 1), new Vector3(-1, 0, 1),
    new Vector3(-1, 12, -1), new Vector3(1, 12, -1), new Vector3(1, 12, 1), new Vector3(-1, 12, 1) };
box.triangles = new[] { 0, 4, 5, 0, 5, 1, 1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0, 4, 7, 6, 4, 6, 5 };
trunk.AddComponent<MeshFilter>().sharedMesh = box;
trunk.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "bark" };
ZNetScene.instance = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
ZNetScene.instance.m_prefabs.Add(tree);
ZoneSystem.instance.m_vegetation.Add(new ZoneSystem.ZoneVegetation
    { m_name = "Beech1", m_prefab = tree, m_biome = Heightmap.Biome.Meadows, m_min = 2, m_max = 8 });
for (int x = -2; x <= 2; x++)
    for (int z = -2; z <= 2; z++)
        ZoneSystem.instance.Load(new Vector2s(x, z));

// The loader's part: the plug-in's object, then its Unity messages in Unity's order.
var plugin = new GameObject("BepInEx_Manager").AddComponent<FarLandsPlugin>();
void Send(string message) => typeof(FarLandsPlugin)
    .GetMethod(message, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
Send("Awake");
Send("Start");
for (int frame = 0; frame < frames; frame++)
{
    Time.Step(1f / 60f);
    Send("Update");
    Send("LateUpdate");
}

Console.WriteLine($"Settings bound: {plugin.Config.Keys.Count()} in {plugin.Config.ConfigFilePath}");
foreach (var part in new[] { "_terrain", "_forest", "_buildings", "_air" })
    Console.WriteLine($"{part.TrimStart('_')}: " + (typeof(FarLandsPlugin)
        .GetField(part, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin) != null ? "built" : "not built"));
Console.WriteLine($"Frames ticked: {FarLandsDiagnostics.TickCount}, world radius {TileGrid.WorldRadius} m");
Send("OnDestroy");
Directory.Delete(Paths.BepInExRootPath, true);

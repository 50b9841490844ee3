using System.IO;
using System.Reflection;
using BepInEx;
using FarLands;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartBindsSavedSettingsAndFramesBuildTheFarParts()
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "farlands-test-" + System.Environment.ProcessId);
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, FarLandsPlugin.Guid + ".cfg"),
            "[General]\nQuality = Custom\nTerrainDistance = 2500\n");
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        WorldGenerator.Initialize(ZNet.World = new World { m_seed = 7 });
        ZNet.instance = new GameObject("_NetScene").AddComponent<ZNet>();
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        ZoneSystem.instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        EnvMan.instance = new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        var lod = new GameObject("_TerrainLod").AddComponent<TerrainLod>();
        typeof(TerrainLod).GetField("m_material", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(lod, new Material(Shader.Find("Standard")));

        var plugin = new GameObject("BepInEx_Manager").AddComponent<FarLandsPlugin>();
        void Send(string message) => typeof(FarLandsPlugin)
            .GetMethod(message, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
        object Part(string field) => typeof(FarLandsPlugin)
            .GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
        var log = new System.Text.StringBuilder();
        BepInEx.Logging.Logger.LogEvent += (_, e) => log.AppendLine(e.ToString());
        Send("Awake");
        Send("Start");
        Assert.Equal(2500f, FarLandsPlugin.TerrainDistance.Value);
        for (int frame = 0; frame < 300; frame++)
        {
            Time.Step(1f / 60f);
            Send("Update");
            Send("LateUpdate");
        }
        Assert.True(Part("_terrain") != null, log.ToString());
        Assert.NotNull(Part("_buildings"));
        Assert.Equal(10500f, TileGrid.WorldRadius);
        Send("OnDestroy");
        Assert.Null(Part("_terrain"));
        Assert.Contains("ForestDistance = ", File.ReadAllText(plugin.Config.ConfigFilePath));
        Directory.Delete(Paths.BepInExRootPath, true);
    }
}

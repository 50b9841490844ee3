/*
 * Loads the plug-in with a saved terrain distance, checks its far parts exist and that OnDestroy
 * drops them.
 */
using System.IO;
using FarLands;
using Xunit;

public class StartTests : PluginRun
{
    [Fact]
    public void StartBindsSavedSettingsBuildsTheFarPartsAndDestroyTakesThemDown()
    {
        var plugin = Run(7, "[General]\nQuality = Custom\nTerrainDistance = 2500\n");
        Assert.Equal(2500f, FarLandsPlugin.TerrainDistance.Value);
        foreach (var part in new[] { "_terrain", "_forest", "_buildings", "_air" })
            Assert.NotNull(Field(part));
        Stop();
        Assert.Null(StandInWorld.Field(plugin, "_terrain"));
        // ForestDistance was not in the given file, so the plug-in wrote it.
        Assert.Contains("ForestDistance = ", File.ReadAllText(plugin.Config.ConfigFilePath));
    }
}

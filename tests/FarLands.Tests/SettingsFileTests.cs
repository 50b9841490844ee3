/*
 * Starts the plug-in over a settings file without SettingsVersion and checks how it is brought up
 * to date, then how the quality and haze presets drive their settings. Quality() and Haze() gather
 * the live settings into preset value records so a whole preset compares in one Assert.
 */
using System.IO;
using BrateRix.Shared;
using FarLands;
using Xunit;

public class SettingsFileTests : PluginRun
{
    static QualityValues Quality() => new QualityValues(FarLandsPlugin.TerrainDistance.Value, FarLandsPlugin.ForestDistance.Value,
        FarLandsPlugin.TerrainDetail.Value, FarLandsPlugin.ImpostorResolution.Value, FarLandsPlugin.SmoothImpostors.Value,
        FarLandsPlugin.TreeModelDistance.Value, FarLandsPlugin.NearDetail.Value, FarLandsPlugin.BuildingDistance.Value);
    static HazeValues Haze() => new HazeValues(FarLandsPlugin.AirNearHaze.Value, FarLandsPlugin.AirNearHazeDistance.Value, FarLandsPlugin.AirFarHaze.Value);

    [Fact]
    public void AnOldFileIsBroughtUpToDateAndThePresetsFollowTheirSettings()
    {
        Start(41, "[General]\nQuality = High\n[Detail]\nNearDetail = 2\n[Air]\nNearHazeDistance = 50\nFarLandsHaze = 0.17\n");
        // 50 and 0.17 are former defaults, so they give way to 180 and 0.6.
        Assert.Equal((180f, 0.6f), (FarLandsPlugin.AirNearHazeDistance.Value, FarLandsPlugin.AirFarHaze.Value));
        // The keys the old file lacked take the saved preset's values.
        Assert.Equal(QualityPresets.Get(FarLands.Quality.High).TreeModelDistance, FarLandsPlugin.TreeModelDistance.Value);
        // The upgrade is saved back to the file.
        Assert.Contains("SettingsVersion = 1", File.ReadAllText(Plugin.Config.ConfigFilePath));

        FarLandsPlugin.QualityLevel.Value = FarLands.Quality.Low;
        Assert.Equal(QualityPresets.Get(FarLands.Quality.Low), Quality());
        FarLandsPlugin.ForestDistance.Value = 1234f;
        // Changing one setting turns the preset to Custom and keeps the chosen value.
        Assert.Equal(FarLands.Quality.Custom, FarLandsPlugin.QualityLevel.Value);
        Assert.Equal(1234f, FarLandsPlugin.ForestDistance.Value);

        FarLandsPlugin.AirHaze.Value = FarLands.Haze.Thick;
        Assert.Equal(HazePresets.Get(FarLands.Haze.Thick), Haze());
        FarLandsPlugin.AirNearHaze.Value = 2.5f;
        Assert.Equal(FarLands.Haze.Custom, FarLandsPlugin.AirHaze.Value);
    }
}

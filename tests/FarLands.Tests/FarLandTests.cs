using System;
using System.Linq;
using FarLands;
using UnityEngine;
using Xunit;

public class FarLandTests : PluginRun
{
    int ShownTiles() => ((CoverageSet<TileView>)Field("_terrain._coverage")).Shown.Count;
    /// <summary>
    /// Gives the farthest edge of any shown tile from the origin along either axis: a tile with
    /// MinX -4096 reaches 4096 on its low side, and one with MinX 3072 and size 1024 reaches 4096
    /// on its high side.
    /// </summary>
    float ShownReach() => ((CoverageSet<TileView>)Field("_terrain._coverage")).Shown.Keys
        .Max(k => Math.Max(Math.Max(-TileGrid.MinX(k), TileGrid.MinX(k) + TileGrid.Size(k.Level)),
                           Math.Max(-TileGrid.MinZ(k), TileGrid.MinZ(k) + TileGrid.Size(k.Level))));
    /// <summary>
    /// Number of far tree slots in use in the impostor layer.
    /// </summary>
    int FarTrees() => ((ImpostorLayer)Field("_forest._layer")).Used;

    [Fact]
    public void TilesStandOnTheGeneratorsHeightsAreCachedAndFollowTheSea()
    {
        Run(21);
        var shown = ((CoverageSet<TileView>)Field("_terrain._coverage")).Shown.Values.ToList();
        Assert.NotEmpty(shown);
        foreach (var view in shown)
        {
            var key = view.Key;
            float spacing = TileGrid.Spacing(key.Level);
            // Samples every 16th vertex in both directions and compares it with the generator to
            // two decimal places, so a tile that is placed or spaced wrongly fails.
            for (int i = 0; i < TileGrid.Verts; i += 16)
                for (int j = 0; j < TileGrid.Verts; j += 16)
                    Assert.Equal(WorldGenerator.instance.GetHeight(TileGrid.MinX(key) + j * spacing, TileGrid.MinZ(key) + i * spacing),
                        view.Tile.Heights[i * TileGrid.Verts + j], 2);
        }
        var built = (TileBuilder<TerrainTile>)Field("_terrain._builder");
        // A fresh run generates every shown tile and loads none; after the restart below the
        // counts swap, showing that the tiles stored by the first run are read back.
        Assert.Equal((shown.Count, 0), (built.Generated, built.Loaded));
        // The sea plane's edge is the world's, and the plane reaches past the far land.
        Assert.Equal(StandInWorld.SeaEdge, TileGrid.WorldRadius);
        var plane = (Transform)Field("_terrain._sea._plane");
        Assert.Equal(FarLandsPlugin.TerrainDistance.Value + FarTerrain.UpdateStep, plane.localScale.x);
        Stop();

        // Same number as the first run, so the tiles built above are found again.
        Run(21);
        built = (TileBuilder<TerrainTile>)Field("_terrain._builder");
        Assert.Equal((0, shown.Count), (built.Generated, built.Loaded));
    }

    [Fact]
    public void NearerDistancesWhileRunningShrinkTheLandAndTheForest()
    {
        Run(22);
        float reach = ShownReach();
        int trees = FarTrees();
        // The defaults must reach beyond 3500 and place trees, or the shrinking checked below
        // would prove nothing.
        Assert.True(reach > 3500f && trees > 0, $"{reach} m, {trees} trees");
        FarLandsPlugin.TerrainDistance.Value = 1500f;
        FarLandsPlugin.ForestDistance.Value = 800f;
        Assert.True(Until(() => ShownReach() < reach && FarTrees() < trees), $"{ShownReach()} m, {FarTrees()} trees");
        // Setting the distances by hand moves the quality preset to Custom.
        Assert.Equal(Quality.Custom, FarLandsPlugin.QualityLevel.Value);
    }

    [Fact]
    public void ShadowsMarchAlongASunThatAppearsAfterTheHeights()
    {
        Run(26);
        Assert.True(Until(() => Field("_terrain._farShadows") is { } shadows && (bool)StandInWorld.Field(shadows, "_haveHeights")));
        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.shadows = LightShadows.Soft;
        sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
        EnvMan.instance.m_dirLight = sun;
        // The sun is added only once the heights exist, so this shows the shadows take up a light
        // that was missing at first; the shown sun must then be the light's reversed forward
        // vector.
        Assert.True(Until(() => (int)Field("_terrain._farShadows._front") >= 0));
        Assert.Equal(-sun.transform.forward, (Vector3)Field("_terrain._farShadows._shownSun"));
    }

    [Fact]
    public void TheAirFollowsTheHazeAndGivesTheGamesFogBack()
    {
        Run(23);
        // The air's fog is not the weather's own.
        float air = RenderSettings.fogDensity;
        EnvMan.instance.Step(StandInWorld.Weather, 0f);
        Assert.NotEqual(RenderSettings.fogDensity, air);
        // Clear and thick haze each get 60 frames to settle before the density is read.
        FarLandsPlugin.AirHaze.Value = Haze.Clear;
        Frames(60);
        float clear = RenderSettings.fogDensity;
        FarLandsPlugin.AirHaze.Value = Haze.Thick;
        Frames(60);
        Assert.True(RenderSettings.fogDensity > clear, $"{clear} clear, {RenderSettings.fogDensity} thick");
        // With the air off, the density read two frames later is already the game's own, since a
        // weather step leaves it unchanged.
        FarLandsPlugin.AirOn.Value = false;
        Frames(2);
        float off = RenderSettings.fogDensity;
        EnvMan.instance.Step(StandInWorld.Weather, 0f);
        Assert.Equal(RenderSettings.fogDensity, off);
    }

    [Fact]
    public void GrassDistanceWidensTheGamesGrassAndZeroGivesItBack()
    {
        // A new ClutterSystem gives the game's own distance before the plugin changes the
        // instance's.
        float own = new ClutterSystem().m_distance;
        Run(24);
        Assert.Equal(FarLandsPlugin.GrassDistance.Value, ClutterSystem.instance.m_distance);
        // Zero hands the distance back to the game's value.
        FarLandsPlugin.GrassDistance.Value = 0f;
        Frames(120);
        Assert.Equal(own, ClutterSystem.instance.m_distance);
    }

    [Fact]
    public void TheLoadedMessageReachesThePlayer()
    {
        // The configuration text turns the message on for this run.
        Run(25, "[General]\nLoadedMessage = true\n");
        Assert.Contains(Player.m_localPlayer.Messages, m => m.StartsWith("FarLands has finished loading"));
    }
}

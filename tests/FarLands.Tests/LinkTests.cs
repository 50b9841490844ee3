using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FarLands;
using UnityEngine;
using Xunit;

public class LinkTests : PluginRun
{
    // The other mods are loaded with the game, before FarLands first looks for them.
    [ModuleInitializer]
    internal static void LoadMods() => RuntimeHelpers.RunClassConstructor(typeof(ValheimCommunityPatch.APIReceiver).TypeHandle);

    [Fact]
    public void TheContinentsModsRingsAreFollowedOnTheFirstWorld()
    {
        // Scale mode with ring scale 2 feeds the ground ring vector checked below; the finally
        // block puts the mode back to off so later tests see no rings.
        WorldRegionShader.API.Mode = "scale";
        WorldRegionShader.API.RingScale = 2f;
        try
        {
            // As in a game just started: the link has not looked for the mod yet.
            foreach (var name in new[] { "s_bound", "s_mode", "s_ringScale", "s_covered" })
                typeof(BetterContinentsLink).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, name == "s_bound" ? false : null);
            Start(51);
            // Three frames pass before the shader global is read.
            Frames(3);
            Assert.Equal(new Vector4(8000f, 24000f, 23975f, 200f), Shader.GetGlobalVector("_FarRingsGround"));
        }
        finally { WorldRegionShader.API.Mode = "off"; }
    }

    [Fact]
    public void AChangeOfSeasonMakesTheFarForestAnew()
    {
        Run(52, mods: () => new GameObject("Seasonality").AddComponent<Seasonality.SeasonalityPlugin>());
        var forest = Field("_forest");
        Seasonality.SeasonalityPlugin.OnSeasonChange();
        // A new forest object, compared by reference, shows that the season change rebuilt it.
        Assert.True(Until(() => Field("_forest") is { } made && made != forest));
    }

    [Fact]
    public void TheCommunityPatchsBatchingIsTurnedOffOnceFarBuildingsAreMade()
    {
        Run(53);
        Assert.NotNull(Field("_buildings"));
        // The patch's fix state is read only after the far buildings exist.
        Assert.Equal(2, ValheimCommunityPatch.APIReceiver.GetFixState("PieceRenderBatchPatch"));
    }

    [Fact]
    public void AHeadlessServerAnswersWhichFarLeviathansAreGone()
    {
        // A headless server builds no far terrain but must still answer leviathan queries.
        Start(54, headless: true);
        StandInWorld.Save(ZNetScene.instance.GetPrefab("Leviathan"), new Vector3(-100f, 0f, 100f));
        Frames(2);
        Assert.Null(Field("_terrain"));
        var gone = new List<float>();
        // The handler is registered before the ask so the answer is caught; it reads a count, then
        // x and z pairs, and keeps each x.
        ZRoutedRpc.instance.Register<ZPackage>("FarLands_LeviathanGone", (sender, answer) =>
        {
            for (int count = answer.ReadInt(); count > 0; count--) { gone.Add(answer.ReadSingle()); answer.ReadSingle(); }
        });
        var ask = new ZPackage();
        ask.Write(3);
        // Three positions, all at z 100, with x of 100, -101 and 5000, against the leviathan saved
        // at (-100, 0, 100).
        foreach (var x in new[] { 100f, -101f, 5000f }) { ask.Write(x); ask.Write(100f); }
        ZRoutedRpc.instance.InvokeRoutedRPC("FarLands_LeviathanAsk", ask);
        // Generated and empty: gone; a living leviathan near: not; a zone never generated: not.
        Assert.Equal(new[] { 100f }, gone);
    }
}

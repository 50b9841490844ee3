/*
 * Patches Seasonality's static OnSeasonChange once with a postfix that counts its calls, so a
 * caller notices a change of season by comparing Changes with an earlier reading. Watch makes the
 * single attempt while Seasonality is loaded, and later calls return that first outcome.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace FarLands;

/// <summary>
/// Counts Seasonality's changes of season with a postfix on its own change of season, patched only while
/// Seasonality is loaded.
/// </summary>
internal static class SeasonalityLink
{
    private const string Id = "RustyMods.Seasonality";
    private static bool s_patchTried;
    private static bool s_patched;

    /// <summary>
    /// True only when Seasonality is registered and its plugin instance exists.
    /// </summary>
    public static bool Present => Chainloader.PluginInfos.TryGetValue(Id, out PluginInfo info) && info.Instance != null;

    /// <summary>
    /// How many changes of season Seasonality has made since the patch.
    /// </summary>
    public static int Changes { get; private set; }
    public static bool Watch()
    {
        // The tried flag is set only once Seasonality is present, so calls made before it loads
        // can still patch later.
        if (s_patchTried) return s_patched;
        if (!Present) return false;
        s_patchTried = true;
        try
        {
            MethodInfo method = AccessTools.Method(Chainloader.PluginInfos[Id].Instance.GetType().Assembly.GetType("Seasonality.SeasonalityPlugin"), "OnSeasonChange");
            // A missing or instance method leaves s_patched false and leads to the warning below.
            if (method != null && method.IsStatic)
            {
                new Harmony("ru.renvitia.farlands.seasonality").Patch(method, postfix: new HarmonyMethod(typeof(SeasonalityLink), nameof(Postfix)));
                s_patched = true;
            }
        }
        catch (System.Exception ex)
        {
            FarLandsPlugin.Log.LogWarning("Seasonality's OnSeasonChange could not be patched: " + ex.Message);
        }
        // Reached only on the first attempt, so this warning is logged at most once.
        if (!s_patched) FarLandsPlugin.Log.LogWarning("Seasonality's change of season could not be read (SeasonalityPlugin.OnSeasonChange, a Seasonality update?): the far buildings and forest keep the season they were made in.");
        return s_patched;
    }
    private static void Postfix() => Changes++;
}

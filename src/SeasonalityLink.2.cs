/*
 * Counts Seasonality's season changes by patching its static OnSeasonChange with a Harmony postfix
 * that increments Changes. Watch tries the patch at most once while Seasonality is loaded, keeps
 * the outcome, and logs a warning when the method is missing or patching throws.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace FarLands;

/// <summary>Counts Seasonality's changes of season, so the far buildings and
/// forest can follow them.</summary>
internal static class SeasonalityLink
{
    private const string Id = "RustyMods.Seasonality";
    /// <summary>
    /// s_patchTried is set only once Seasonality is present, so a Watch call made before the plugin
    /// loads can still patch on a later call.
    /// </summary>
    private static bool s_patchTried, s_patched;

    public static bool Present
    {
        get
        {
            PluginInfo info; return Chainloader.PluginInfos.TryGetValue(Id, out info) && info.Instance != null;
        }
    }

    public static int Changes { get; private set; }

    /// <summary>Watches Seasonality's change of season, once.</summary>
    public static bool Watch()
    {
        // Later calls return the first outcome without patching again.
        if (s_patchTried) return s_patched;
        if (!Present) return false;
        s_patchTried = true;
        try
        {
            MethodInfo target = AccessTools.Method(
                Chainloader.PluginInfos[Id].Instance.GetType().Assembly
                    .GetType("Seasonality.SeasonalityPlugin"),
                "OnSeasonChange");
            // A missing or non-static method leaves s_patched false, which leads to the warning
            // below.
            if (target != null && target.IsStatic)
            {
                new Harmony("ru.renvitia.farlands.seasonality").Patch(target,
                    postfix: new HarmonyMethod(typeof(SeasonalityLink), nameof(Postfix)));
                s_patched = true;
            }
        }
        catch (System.Exception e)
        {
            FarLandsPlugin.Log.LogWarning(
                "Seasonality's OnSeasonChange could not be patched: " + e.Message);
        }
        if (!s_patched)
            FarLandsPlugin.Log.LogWarning("Seasonality's change of season could not be read "
                + "(SeasonalityPlugin.OnSeasonChange, a Seasonality update?): the far "
                + "buildings and forest keep the season they were made in.");
        return s_patched;
    }

    /// <summary>
    /// Changes is only ever incremented, so a stored count that differs from it means a season
    /// change happened since.
    /// </summary>
    private static void Postfix() => Changes++;
}

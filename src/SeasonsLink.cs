/*
 * Looks up Seasons' types and members by name through reflection and caches them in static fields.
 * Each group is probed on first use, with its flag set before the lookup, so a probe runs at most
 * once and its warning is logged at most once. When Seasons is absent or a member is missing, the
 * public members give a neutral answer: false, 0, or running the call plainly. The snow reads form
 * one all-or-nothing group checked by SnowProbed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FarLands;

/// <summary>
/// Reads Seasons by reflection, only while it is loaded: its terrain colour override, its prefab variant
/// controller for the far copies, the list of prefabs it varies, its snow on pieces, its frozen sea and the
/// positions it leaves out. Each member is looked up once; a missing one logs a warning and is left alone.
/// </summary>
internal static class SeasonsLink
{
    private const string Id = "shudnal.Seasons";

    /// <summary>Seasons' terrain colour override (its static boolean), raised around a call.</summary>
    private static FieldInfo s_override;
    private static bool s_probed;

    /// <summary>Seasons' prefab variant controller instance and its add and remove methods.</summary>
    private static PropertyInfo s_controller;
    private static MethodInfo s_follow;
    private static MethodInfo s_unfollow;
    private static bool s_controllerProbed;

    /// <summary>Set once the controller refused a copy: no copy is handed to it after that.</summary>
    private static bool s_followFailed;
    /// <summary>Seasons' texture variants and their controllers by prefab.</summary>
    private static FieldInfo s_variants, s_variantControllers;
    private static PropertyInfo s_updating;
    private static bool s_updatingProbed, s_variantsProbed;
    /// <summary>Seasons' state, snow switch, environment setting and current season.</summary>
    private static PropertyInfo s_active, s_snowOn;
    private static FieldInfo s_environments, s_state;
    private static MethodInfo s_season;

    /// <summary>Seasons' snow buildup ranges and its cumulative snow gain.</summary>
    private static MethodInfo s_snowRange, s_reducedRange, s_snowGain;
    private static MethodInfo s_ignored;
    /// <summary>The prefab names Seasons gives a reduced snow buildup.</summary>
    private static FieldInfo s_reducedNames;
    private static bool s_snowProbed;
    private static MethodInfo s_frozen;
    private static bool s_frozenProbed;

    /// <summary>Runs a call with Seasons' terrain colour override raised, or plainly without it.</summary>
    public static void AsTerrain(Action ask)
    {
        FieldInfo field = Override();
        if (field == null) { ask(); return; }
        object previous = field.GetValue(null);
        field.SetValue(null, true);
        try { ask(); }
        finally { field.SetValue(null, previous); }
    }

    /// <summary>Whether Seasons is loaded.</summary>
    public static bool Present => Seasons() != null;

    /// <summary>Hands a far copy to Seasons' prefab variant controller.</summary>
    /// <returns>False when nothing follows the copy (no controller, or it refused a copy before).</returns>
    public static bool Follow(GameObject copy, string prefab)
    {
        // Controller is called first so that the probe runs even when following has already
        // failed.
        object controller = Controller();
        if (controller == null) return false;
        if (s_followFailed) return false;
        // The arguments follow AddControllerTo's six parameters: the copy, false, no ZNetView, no
        // WearNTear, the prefab name and no MeshRenderer.
        try { s_follow.Invoke(controller, new object[] { copy, false, null, null, prefab, null }); }
        catch (Exception ex)
        {
            // One refusal turns following off for the rest of the session, so the warning appears
            // once.
            s_followFailed = true;
            // Reflection wraps the callee's exception, so the inner message is the one shown.
            FarLandsPlugin.Log.LogWarning("Seasons could not take a far object (" + (ex.InnerException ?? ex).Message + "): the far trees and buildings keep their own look.");
            return false;
        }
        return true;
    }

    /// <summary>If Seasons varies this prefab; true when its list could not be read.</summary>
    public static bool Varies(string prefab)
    {
        // When the list cannot be read, every prefab counts as varied, as the warning in Varied
        // announces.
        IDictionary varied = Varied(out bool read);
        return !read || varied.Contains(prefab);
    }

    /// <summary>
    /// If Seasons' texture variants are updating right now (their IsUpdating property); false when it cannot be read.
    /// </summary>
    public static bool VariantsUpdating
    {
        get
        {
            // Called for its probe, which sets s_variants.
            Varied(out _);
            object variants = s_variants?.GetValue(null);
            if (variants == null) return false;
            if (!s_updatingProbed)
            {
                s_updatingProbed = true;
                // IsUpdating is looked up once on the runtime type of the value, and a non-bool
                // property is discarded.
                s_updating = AccessTools.Property(variants.GetType(), "IsUpdating");
                if (s_updating?.PropertyType != typeof(bool)) s_updating = null;
            }
            return s_updating != null && (bool)s_updating.GetValue(variants);
        }
    }

    /// <summary>The controllers of the prefabs Seasons varies texture for, and whether they could be read at all.</summary>
    private static IDictionary Varied(out bool read)
    {
        if (!s_variantsProbed)
        {
            s_variantsProbed = true;
            Assembly seasons = Seasons();
            Type root = seasons?.GetType("Seasons.Seasons");
            if (seasons != null)
            {
                // texturesVariants is read as a static field.
                s_variants = root != null ? AccessTools.Field(root, "texturesVariants") : null;
                s_variantControllers = s_variants != null ? AccessTools.Field(s_variants.FieldType, "controllers") : null;
                // The controllers field must be an IDictionary; otherwise the whole list counts as
                // unreadable.
                if (s_variantControllers == null || !typeof(IDictionary).IsAssignableFrom(s_variantControllers.FieldType))
                {
                    s_variantControllers = null;
                    FarLandsPlugin.Log.LogWarning("Seasons' list of the prefabs it varies could not be read: every far tree, rock and piece is handed to it.");
                }
            }
        }
        // The value is read again on each call. read is also false when the field holds null at
        // that moment.
        object bag = s_variantControllers != null ? s_variants.GetValue(null) : null;
        IDictionary controllers = bag != null ? s_variantControllers.GetValue(bag) as IDictionary : null;
        read = controllers != null;
        return controllers;
    }

    /// <summary>If Seasons puts snow on pieces now: active, snow on, environments controlled and winter.</summary>
    public static bool PieceSnowNow() => SnowProbed()
        && (bool)s_active.GetValue(null) && (bool)s_snowOn.GetValue(null)
        && s_environments.GetValue(null) is ConfigEntry<bool> on && on.Value
        && s_state.GetValue(null) is { } state && s_season.Invoke(state, null)?.ToString() == "Winter";

    /// <summary>The snow a piece carries now (0..1), from Seasons' buildup range and its snow gain in the biome.</summary>
    public static float PieceSnow(Heightmap.Biome biome, bool reduced)
    {
        // Without a running world there is no time to measure snow gain, so the result is 0.
        if (!SnowProbed() || ZNet.instance == null) return 0;
        Vector2 range = (Vector2)(reduced ? s_reducedRange : s_snowRange).Invoke(null, null);
        // The shared argument array avoids an allocation per call; its slots are overwritten each
        // time.
        s_two[0] = biome; s_two[1] = ZNet.instance.GetTimeSeconds();
        // Buildup is capped at range.y, then 0.25 maps to 0 and 1 maps to 1. Example: range (0.2,
        // 0.9) with gain 0.5 gives min(0.9, 0.7) = 0.7, and (0.7 - 0.25) / 0.75 = 0.6.
        return Mathf.Clamp01((Mathf.Min(range.y, range.x + (float)s_snowGain.Invoke(null, s_two)) - 0.25f) / 0.75f);
    }

    /// <summary>If Seasons gives this prefab a reduced snow buildup.</summary>
    public static bool ReducedSnow(string prefab) => SnowProbed()
        && s_reducedNames.GetValue(null) is HashSet<string> names && names.Contains(prefab);

    /// <summary>If Seasons has frozen the water surface; false when it cannot be read.</summary>
    public static bool SeaFrozen
    {
        get
        {
            // With no controller type found, the probe ends without a warning and the sea reads as
            // not frozen.
            if (!s_frozenProbed)
            {
                s_frozenProbed = true;
                Type controller = Seasons()?.GetType("Seasons.ZoneSystemVariantController");
                if (controller != null)
                {
                    s_frozen = AccessTools.Method(controller, "IsWaterSurfaceFrozen", Type.EmptyTypes);
                    // The method must be static, parameterless and return bool.
                    if (s_frozen == null || !s_frozen.IsStatic || s_frozen.ReturnType != typeof(bool))
                    {
                        s_frozen = null;
                        FarLandsPlugin.Log.LogWarning("Seasons' frozen sea could not be read: the far leviathans stay over its ice.");
                    }
                }
            }
            return s_frozen != null && (bool)s_frozen.Invoke(null, null);
        }
    }

    /// <summary>If Seasons leaves this position out.</summary>
    public static bool SeasonLeftOut(Vector3 at)
    {
        // With the snow group unreadable, no position is left out.
        if (!SnowProbed()) return false;
        s_one[0] = at;
        return (bool)s_ignored.Invoke(null, s_one);
    }

    /// <summary>
    /// The group is all or nothing: any missing member nulls s_active, the single flag checked on
    /// return.
    /// </summary>
    private static bool SnowProbed()
    {
        if (!s_snowProbed)
        {
            s_snowProbed = true;
            Assembly seasons = Seasons();
            // The flag is already set, so a Seasons that loads later is not probed again.
            if (seasons == null) return false;
            Type root = seasons.GetType("Seasons.Seasons");
            Type state = seasons.GetType("Seasons.SeasonState");
            Type snow = seasons.GetType("Seasons.SeasonalSnow");
            s_active = state != null ? AccessTools.Property(state, "IsActive") : null;
            s_snowOn = snow != null ? AccessTools.Property(snow, "Enabled") : null;
            s_environments = root != null ? AccessTools.Field(root, "controlEnvironments") : null;
            s_state = root != null ? AccessTools.Field(root, "seasonState") : null;
            s_season = state != null ? AccessTools.Method(state, "GetCurrentSeason", Type.EmptyTypes) : null;
            s_snowRange = snow != null ? AccessTools.Method(snow, "GetSnowBuildupRange", Type.EmptyTypes) : null;
            s_reducedRange = snow != null ? AccessTools.Method(snow, "GetReducedSnowBuildupRange", Type.EmptyTypes) : null;
            s_reducedNames = snow != null ? AccessTools.Field(snow, "ReducedSnowBuildupPrefabNames") : null;
            s_snowGain = snow != null ? AccessTools.Method(snow, "GetCumulativeSnowGainAt", new[] { typeof(Heightmap.Biome), typeof(double) }) : null;
            // A wrong return type nulls the range and gain, which then fails the check below.
            if (s_snowRange?.ReturnType != typeof(Vector2) || s_reducedRange?.ReturnType != typeof(Vector2) || s_snowGain?.ReturnType != typeof(float)) { s_snowGain = null; s_snowRange = null; }
            s_ignored = root != null ? AccessTools.Method(root, "IsIgnoredPosition", new[] { typeof(Vector3) }) : null;
            if (s_active == null || s_snowOn == null || s_environments == null || s_state == null || s_season == null
                || s_snowRange == null || s_snowGain == null || s_reducedNames == null || s_ignored == null)
            {
                s_active = null;
                FarLandsPlugin.Log.LogWarning("Seasons' snow on pieces could not be read: the far buildings take none of its winter snow.");
            }
        }
        return s_active != null;
    }

    /// <summary>
    /// Does nothing without a controller; exceptions from the call reach the caller.
    /// </summary>
    public static void Unfollow(GameObject copy)
    {
        object controller = Controller();
        if (controller != null) s_unfollow.Invoke(controller, new object[] { copy });
    }

    /// <summary>
    /// The instance is read from the static property on each call and is null until Seasons creates
    /// it.
    /// </summary>
    private static object Controller()
    {
        if (!s_controllerProbed)
        {
            s_controllerProbed = true;
            Assembly seasons = Seasons();
            Type type = seasons?.GetType("Seasons.PrefabVariantController");
            if (seasons != null)
            {
                s_controller = type != null ? AccessTools.Property(type, "instance") : null;
                s_follow = type != null ? AccessTools.Method(type, "AddControllerTo", new[] { typeof(GameObject), typeof(bool), typeof(ZNetView), typeof(WearNTear), typeof(string), typeof(MeshRenderer) }) : null;
                s_unfollow = type != null ? AccessTools.Method(type, "RemoveController", new[] { typeof(GameObject) }) : null;
                if (s_controller == null || s_follow == null || s_unfollow == null)
                {
                    s_controller = null;
                    FarLandsPlugin.Log.LogWarning("Seasons' tree and rock materials could not be read: the far forest keeps the look of no season.");
                }
            }
        }
        return s_controller?.GetValue(null);
    }

    /// <summary>The plugin instance's own assembly (not anything it loaded).</summary>
    private static Assembly Seasons() => Chainloader.PluginInfos.TryGetValue(Id, out PluginInfo info) && info.Instance != null ? info.Instance.GetType().Assembly : null;
    /// <summary>
    /// Only a static bool field is accepted; anything else logs once and leaves the override unset.
    /// </summary>
    private static FieldInfo Override()
    {
        if (s_probed) return s_override;
        s_probed = true;
        Assembly seasons = Seasons();
        if (seasons == null) return null;
        Type originals = seasons.GetType("Seasons.Heightmap_GetBiomeColor_TerrainColor");
        FieldInfo field = originals != null ? AccessTools.Field(originals, "overrideColor") : null;
        if (field != null && field.IsStatic && field.FieldType == typeof(bool)) s_override = field;
        else
        {
            FarLandsPlugin.Log.LogWarning("Seasons' terrain colours could not be read: the far land keeps the colours of no season.");
        }
        return s_override;
    }

    /// <summary>
    /// Reused argument buffers for the one- and two-parameter reflective calls.
    /// </summary>
    private static readonly object[] s_one = new object[1];
    private static readonly object[] s_two = new object[2];
}

using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace FarLands;

/// <summary>Follows the Seasons mod by reflection: its terrain colours, its
/// seasonal controllers for far objects, and its snow on pieces.</summary>
internal static class SeasonsLink
{
    private const string Id = "shudnal.Seasons";
    // The override flag of its terrain colour patch, probed once, null when the
    // version names it otherwise.
    private static FieldInfo s_override;
    private static bool s_probed;
    // Its prefab variant controller and the methods that add and remove a
    // controller on an object, probed once.
    private static PropertyInfo s_controller;
    private static MethodInfo s_follow, s_unfollow;
    private static bool s_controllerProbed, s_followFailed;
    // Its texture variants, the controllers keyed by prefab name, and whether
    // they are being updated.
    private static FieldInfo s_variants, s_variantControllers;
    private static PropertyInfo s_updating;
    private static bool s_updatingProbed, s_variantsProbed;
    // Its season state and seasonal snow, probed once, off when the version names
    // any of them otherwise.
    private static PropertyInfo s_active, s_snowOn;
    private static FieldInfo s_environments, s_state;
    private static MethodInfo s_season, s_snowRange, s_reducedRange, s_snowGain, s_ignored;
    private static FieldInfo s_reducedNames;
    private static bool s_snowProbed;

    /// <summary>Runs the ask with the terrain colour override set, and restores
    /// the flag's own value after.</summary>
    public static void AsTerrain(System.Action ask)
    {
        FieldInfo flag = Override();
        // Without the flag, the ask still runs, just without the override.
        if (flag == null) { ask(); return; }
        // The flag's own value is restored rather than false, so an outer setting survives. The
        // finally block restores it even when the ask throws.
        object own = flag.GetValue(null);
        flag.SetValue(null, true);
        try { ask(); }
        finally { flag.SetValue(null, own); }
    }

    public static bool Present => Seasons() != null;

    /// <summary>Hands a far object to Seasons' variant controller under the
    /// prefab's name; false when it cannot.</summary>
    public static bool Follow(GameObject copy, string prefab)
    {
        object controller = Controller();
        if (controller == null) return false;
        // After one failed hand-over no more are tried, so the warning is logged once.
        if (s_followFailed) return false;
        // The arguments follow the parameter list probed in Controller: the object, false, no net
        // view, no WearNTear, the prefab name, no renderer.
        try { s_follow.Invoke(controller, [copy, false, null, null, prefab, null]); }
        catch (System.Exception e)
        {
            s_followFailed = true;
            FarLandsPlugin.Log.LogWarning("Seasons could not take a far object (" +
                (e.InnerException ?? e).Message + "): the far trees and buildings keep " +
                "their own look.");
            return false;
        }
        return true;
    }

    /// <summary>Whether Seasons varies a prefab, by name; true when its list
    /// cannot be read.</summary>
    public static bool Varies(string prefab)
    {
        bool read;
        IDictionary controllers = Varied(out read);
        // An unreadable list treats every prefab as varied.
        return !read || controllers.Contains(prefab);
    }

    /// <summary>Whether Seasons' texture variants are being updated right now.</summary>
    public static bool VariantsUpdating
    {
        get
        {
            bool read;
            // Called so that s_variants is probed before it is read.
            IDictionary controllers = Varied(out read);
            object variants = s_variants?.GetValue(null);
            if (variants == null) return false;
            if (!s_updatingProbed)
            {
                s_updatingProbed = true;
                s_updating = AccessTools.Property(variants.GetType(), "IsUpdating");
                // A property of another type is dropped, so the cast below cannot fail.
                if (s_updating?.PropertyType != typeof(bool)) s_updating = null;
            }
            return s_updating != null && (bool)s_updating.GetValue(variants);
        }
    }

    // Its variant controllers, keyed by prefab name; read is false without them.
    private static IDictionary Varied(out bool read)
    {
        if (!s_variantsProbed)
        {
            // This is marked probed even when Seasons is absent, so a Seasons that loads later is
            // never probed here.
            s_variantsProbed = true;
            Assembly asm = Seasons();
            System.Type seasons = asm?.GetType("Seasons.Seasons");
            if (asm != null)
            {
                s_variants = seasons != null ? AccessTools.Field(seasons, "texturesVariants") : null;
                s_variantControllers = s_variants != null
                    ? AccessTools.Field(s_variants.FieldType, "controllers") : null;
                // The field must be an IDictionary for the cast below.
                if (s_variantControllers == null
                    || !typeof(IDictionary).IsAssignableFrom(s_variantControllers.FieldType))
                {
                    s_variantControllers = null;
                    FarLandsPlugin.Log.LogWarning("Seasons' list of the prefabs it varies could "
                        + "not be read: every far tree, rock and piece is handed to it.");
                }
            }
        }
        // The values are read on every call; only the members are cached.
        object variants = s_variantControllers != null ? s_variants.GetValue(null) : null;
        IDictionary controllers = variants != null ? s_variantControllers.GetValue(variants) as IDictionary : null;
        read = controllers != null;
        return controllers;
    }

    /// <summary>Whether Seasons lays snow on pieces now: it is active, its snow is
    /// on, it controls the environments, and the season is Winter.</summary>
    public static bool PieceSnowNow()
    {
        if (!SnowProbed()) return false;
        if (!(bool)s_active.GetValue(null) || !(bool)s_snowOn.GetValue(null)) return false;
        // The environment setting must be a bool config entry that is on.
        if (s_environments.GetValue(null) is not BepInEx.Configuration.ConfigEntry<bool> envs || !envs.Value)
            return false;
        object state = s_state.GetValue(null);
        // The season is compared by its text, so no Seasons type is needed here.
        return state != null && s_season.Invoke(state, null)?.ToString() == "Winter";
    }

    /// <summary>How much snow lies on a piece in a biome now, from 0 to 1: the
    /// cumulative snow gain within the buildup range, the reduced one when
    /// asked.</summary>
    public static float PieceSnow(Heightmap.Biome biome, bool reduced)
    {
        if (!SnowProbed() || ZNet.instance == null) return 0f;
        Vector2 range = (Vector2)(reduced ? s_reducedRange : s_snowRange).Invoke(null, null);
        // Shared argument array: these calls must not overlap, for example from two threads.
        s_two[0] = biome;
        s_two[1] = ZNet.instance.GetTimeSeconds();
        // Here x is the start of the range and y is its cap. With range (0.3, 1.0) and gain 0.5:
        // min(1.0, 0.8) - 0.25 = 0.55, and 0.55 / 0.75 ≈ 0.73. A depth of 0.25 or less gives 0.
        float depth = Mathf.Min(range.y,
            range.x + (float)s_snowGain.Invoke(null, s_two)) - 0.25f;
        return Mathf.Clamp01(depth / 0.75f);
    }

    /// <summary>Whether Seasons gives a prefab a reduced snow buildup.</summary>
    public static bool ReducedSnow(string prefab)
    {
        if (SnowProbed())
            return s_reducedNames.GetValue(null) is System.Collections.Generic.HashSet<string> set
                && set.Contains(prefab);
        return false;
    }

    /// <summary>Whether Seasons ignores a position.</summary>
    public static bool SeasonLeftOut(Vector3 at)
    {
        if (!SnowProbed()) return false;
        s_one[0] = at;
        return (bool)s_ignored.Invoke(null, s_one);
    }

    // Argument arrays reused by the reflected calls.
    private static readonly object[] s_one = new object[1];
    private static readonly object[] s_two = new object[2];

    // Reads the members of Seasons' state and snow once; a missing one is told
    // once and turns the snow off.
    private static bool SnowProbed()
    {
        if (!s_snowProbed)
        {
            s_snowProbed = true;
            Assembly asm = Seasons();
            // This returns with the probe already marked, so s_active stays null and every later
            // call returns false.
            if (asm == null) return false;
            System.Type type = asm.GetType("Seasons.Seasons");
            System.Type state = asm.GetType("Seasons.SeasonState");
            System.Type snow = asm.GetType("Seasons.SeasonalSnow");
            s_active = state != null ? AccessTools.Property(state, "IsActive") : null;
            s_snowOn = snow != null ? AccessTools.Property(snow, "Enabled") : null;
            s_environments = type != null ? AccessTools.Field(type, "controlEnvironments") : null;
            s_state = type != null ? AccessTools.Field(type, "seasonState") : null;
            s_season = state != null ? AccessTools.Method(state, "GetCurrentSeason",
                System.Type.EmptyTypes) : null;
            s_snowRange = snow != null ? AccessTools.Method(snow, "GetSnowBuildupRange",
                System.Type.EmptyTypes) : null;
            s_reducedRange = snow != null ? AccessTools.Method(snow, "GetReducedSnowBuildupRange",
                System.Type.EmptyTypes) : null;
            s_reducedNames = snow != null ? AccessTools.Field(snow, "ReducedSnowBuildupPrefabNames") : null;
            s_snowGain = snow != null ? AccessTools.Method(snow, "GetCumulativeSnowGainAt",
                new[] { typeof(Heightmap.Biome), typeof(double) }) : null;
            // A wrong return type would break the casts in PieceSnow. Clearing these makes the
            // check below fail.
            if (s_snowRange?.ReturnType != typeof(Vector2) || s_reducedRange?.ReturnType != typeof(Vector2)
                || s_snowGain?.ReturnType != typeof(float))
            {
                s_snowGain = null; s_snowRange = null;
            }
            s_ignored = type != null ? AccessTools.Method(type, "IsIgnoredPosition",
                new[] { typeof(Vector3) }) : null;
            if (s_active == null || s_snowOn == null || s_environments == null
                || s_state == null || s_season == null || s_snowRange == null
                || s_snowGain == null || s_reducedNames == null || s_ignored == null)
            {
                // s_active alone carries the result of the probe.
                s_active = null;
                FarLandsPlugin.Log.LogWarning("Seasons' snow on pieces could not be read: "
                    + "the far buildings take none of its winter snow.");
            }
        }
        return s_active != null;
    }

    public static void Unfollow(GameObject copy)
    {
        object controller = Controller();
        if (controller != null) s_unfollow.Invoke(controller, [copy]);
    }

    private static object Controller()
    {
        if (!s_controllerProbed)
        {
            s_controllerProbed = true;
            Assembly asm = Seasons();
            System.Type type = asm?.GetType("Seasons.PrefabVariantController");
            if (asm != null)
            {
                s_controller = type != null ? AccessTools.Property(type, "instance") : null;
                s_follow = type != null ? AccessTools.Method(type, "AddControllerTo",
                    [typeof(GameObject), typeof(bool), typeof(ZNetView),
                     typeof(WearNTear), typeof(string), typeof(MeshRenderer)]) : null;
                s_unfollow = type != null ? AccessTools.Method(type,
                    "RemoveController", [typeof(GameObject)]) : null;
                // All three members are needed. Clearing s_controller makes Controller return null
                // from then on.
                if (s_controller == null || s_follow == null || s_unfollow == null)
                {
                    s_controller = null;
                    FarLandsPlugin.Log.LogWarning("Seasons' tree and rock materials could not "
                        + "be read: the far forest keeps the look of no season.");
                }
            }
        }
        // The instance is read on every call.
        return s_controller?.GetValue(null);
    }

    /// <summary>The loaded Seasons instance's assembly, or null when it is off.</summary>
    private static Assembly Seasons()
    {
        BepInEx.PluginInfo info;
        // A plugin entry with no instance counts as off.
        if (!Chainloader.PluginInfos.TryGetValue(Id, out info) || info.Instance == null) return null;
        return info.Instance.GetType().Assembly;
    }

    // The static flag its own terrain colour patch reads.
    private static FieldInfo Override()
    {
        // Probed once, so an absent Seasons at the first call means the override is never used.
        if (s_probed) return s_override;
        s_probed = true;
        Assembly asm = Seasons();
        if (asm == null) return null;
        System.Type patch = asm.GetType("Seasons.Heightmap_GetBiomeColor_TerrainColor");
        FieldInfo flag = patch != null ? AccessTools.Field(patch, "overrideColor") : null;
        // Only a static bool works with the GetValue(null) and SetValue(null, true) calls in
        // AsTerrain.
        if (flag != null && flag.IsStatic && flag.FieldType == typeof(bool)) s_override = flag;
        else FarLandsPlugin.Log.LogWarning("Seasons' terrain colours could not be read: the far "
            + "land keeps the colours of no season.");
        return s_override;
    }
}

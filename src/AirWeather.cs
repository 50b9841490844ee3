/*
 * Reads the game's weather for the fog passes. A one-time Harmony postfix on EnvMan.SetEnv records
 * which EnvMan ran it and the fog density and color it left in RenderSettings. Private EnvMan
 * fields, read through field references, give the environments being blended. Read turns all this
 * into this frame's fog, rain, snow, day fraction, morning mist and sky sun. Write, Restore and
 * Rendered track the density the plugin lays, so the game's value can be put back and an outside
 * change noticed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using BrateRix.Shared;

namespace FarLands;

/// <summary>
/// The fog the game's weather lays (EnvMan's density and color, captured on SetEnv), this frame's environment for the haze and the moods, and whether the fog was overridden by anything but the plugin.
/// </summary>
internal sealed class AirWeather
{
    /// <summary>
    /// Names of fields whose reference could not be made; each such reference stays null, and the
    /// code below falls back for it.
    /// </summary>
    private static readonly List<string> Missing = [];
    private static readonly AccessTools.FieldRef<EnvMan, EnvSetup> CurrentEnv = Ref<EnvSetup>("m_currentEnv");
    private static readonly AccessTools.FieldRef<EnvMan, EnvSetup> PrevEnv = Ref<EnvSetup>("m_prevEnv");
    private static readonly AccessTools.FieldRef<EnvMan, EnvSetup> NextEnv = Ref<EnvSetup>("m_nextEnv");
    private static readonly AccessTools.FieldRef<EnvMan, float> TransitionTimer = Ref<float>("m_transitionTimer");
    private static readonly int SkyboxSunDirId = Shader.PropertyToID("_SkyboxSunDir");
    /// <summary>
    /// Holds the snow answer for each particle root, filled on first look and kept for the
    /// process's lifetime.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> SnowRoots = [];
    // A postfix on SetEnv captures the game's fog density and color at the moment they are written.
    private static bool s_told;
    private static bool s_patchTried;
    private static bool s_patched;
    private static EnvMan s_setBy;
    private static float s_setDensity;
    private static Color s_setColor;
    private static HarmonyLib.AccessTools.FieldRef<EnvMan, T> Ref<T>(string field) { try { return AccessTools.FieldRefAccess<EnvMan, T>(field); } catch (Exception) { Missing.Add(field); return null; } }

    private float _written = float.NaN;

    public float GameFog { get; private set; }
    public Color GameColor { get; private set; }
    public bool Have { get; private set; }
    public bool Overridden { get; private set; }

    /// <summary>
    /// Whether the current environment is forced (as in dungeons) rather than the one EnvMan itself keeps.
    /// </summary>
    public bool Forced { get; private set; }

    public string Environment { get; private set; }
    public float Rain { get; private set; }
    public float Snow { get; private set; }
    public float DayFraction { get; private set; }
    public float MorningMist { get; private set; }
    public Vector3 SkySun { get; private set; }

    public AirWeather()
    {
        PatchSetEnv();
        ReportOnce();
    }

    /// <summary>
    /// Warns once per process about EnvMan fields that could not be read.
    /// </summary>
    private static void ReportOnce()
    {
        if (s_told || Missing.Count == 0) return;
        s_told = true;
        var shown = string.Join(", ", Missing);
        // The message depends only on whether m_currentEnv is readable, because without it every
        // environment reads as forced.
        FarLandsPlugin.Log.LogWarning($"EnvMan's {shown} could not be read (a game update?): " + (CurrentEnv == null
                ? "forced environments (dungeons) cannot be told, so the air stays off."
                : "changes of weather are not blended in the air."));

    }

    /// <summary>
    /// Patches EnvMan.SetEnv once with a postfix that captures the fog it writes.
    /// </summary>
    private static void PatchSetEnv()
    {
        if (s_patchTried) return;
        s_patchTried = true;
        try
        {
            var setter = AccessTools.Method(typeof(EnvMan), "SetEnv");
            if (setter != null)
            {
                new Harmony("ru.renvitia.farlands.fog").Patch(setter, postfix: new HarmonyMethod(typeof(AirWeather), nameof(SetEnvPostfix)));
                s_patched = true;
            }
        }
        catch (Exception e) { FarLandsPlugin.Log.LogWarning("EnvMan.SetEnv could not be patched: " + e.Message); }
        if (!s_patched) FarLandsPlugin.Log.LogWarning("The game's own fog could not be read (EnvMan.SetEnv, a game update?): the air stays off.");
    }

    private static void SetEnvPostfix(EnvMan __instance)
    {
        s_setBy = __instance;
        s_setDensity = RenderSettings.fogDensity;
        s_setColor = RenderSettings.fogColor;
    }

    /// <summary>
    /// The game's own fog from the last SetEnv postfix, and this frame's environment and moods. Returns whether both could be read.
    /// </summary>
    public bool Read()
    {
        var env = EnvMan.instance;
        // The captured fog counts only if the last SetEnv ran on the EnvMan that exists now, so
        // values left by a replaced EnvMan are ignored.
        if (env == null || !RenderSettings.fog || !s_patched || !ReferenceEquals(s_setBy, env)) return false;
        GameFog = s_setDensity;
        GameColor = s_setColor;
        // Have is set before the environment check, so it can be true even when Read goes on to
        // return false.
        Have = true;

        var current = env.GetCurrentEnvironment();
        if (current == null) return false;
        Forced = CurrentEnv == null || !ReferenceEquals(current, CurrentEnv(env));
        var prev = PrevEnv != null ? PrevEnv(env) : null;
        var next = NextEnv != null ? NextEnv(env) : null;
        var blending = !Forced && prev != null && next != null;
        // The blend weight is timer over duration: a timer of 3 with a duration of 12 gives t =
        // 0.25. The duration is floored at 0.001, and without the timer reference t is 1, so the
        // next environment is used in full.
        var t = blending && TransitionTimer != null ? Mathf.Clamp01(TransitionTimer(env) / Mathf.Max(env.m_transitionDuration, .001f)) : 1f;
        // When not blending, both ends are the current environment, so the lerps below return its
        // own rain and snow.
        var moodFrom = blending ? prev : current;
        var moodTo = blending ? next : moodFrom;
        Environment = moodTo.m_name;
        Rain = Mathf.Lerp(RainOf(moodFrom), RainOf(moodTo), t);
        Snow = Mathf.Lerp(SnowOf(moodFrom), SnowOf(moodTo), t);
        DayFraction = env.GetDayFraction();
        var world = ZNet.World;
        var seed = world != null ? world.m_seed : 0;
        MorningMist = DayVariations.For(seed, env.GetDay(), Environment).MorningMist;
        SkySun = Shader.GetGlobalVector(SkyboxSunDirId);
        return true;
    }

    /// <summary>
    /// Whether RenderSettings' fogDensity now carries anything but what the plugin or the game wrote.
    /// </summary>
    public void Rendered()
    {
        var expect = float.IsNaN(_written) ? s_setDensity : _written;
        // The density is compared against the plugin's last write when there is one, and otherwise
        // against the density SetEnv left.
        Overridden = Have && RenderSettings.fog && ReferenceEquals(s_setBy, EnvMan.instance) && RenderSettings.fogDensity != expect;
    }

    /// <summary>
    /// Lays the plugin's own fog density.
    /// </summary>
    public void Write(float density)
    {
        RenderSettings.fogDensity = density;
        // The value is read back so that later equality checks compare against it as
        // RenderSettings holds it.
        _written = RenderSettings.fogDensity;
    }

    /// <summary>
    /// Puts the game's fog density back, unless something else wrote it since.
    /// </summary>
    public void Restore()
    {
        // The game's density goes back only if the plugin's own write is still there; a value laid
        // by anyone else is left alone.
        if (Have && !float.IsNaN(_written) && RenderSettings.fogDensity == _written) RenderSettings.fogDensity = GameFog;
        _written = float.NaN;
    }

    public void Reset()
    {
        Restore();
        Have = Overridden = false;
    }

    /// <summary>
    /// Snow wins over rain: a wet environment that also counts as snowy gives rain 0.
    /// </summary>
    internal static float RainOf(EnvSetup e) => e.m_isWet && SnowOf(e) == 0f ? 1f : 0f;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so snow buildup alone is enough. Otherwise the environment
    /// needs particle systems and either freezing or a snowy root, which means HasSnow never sees a
    /// null array.
    /// </summary>
    internal static float SnowOf(EnvSetup e) => e.m_snowBuildup > 0f || e.m_psystems is { Length: > 0 } && (e.m_isFreezing || HasSnow(e)) ? 1f : 0f;

    /// <summary>
    /// Whether any of the environment's particle roots is snowfall, cached per root.
    /// </summary>
    private static bool HasSnow(EnvSetup e)
    {
        foreach (var psystem in e.m_psystems)
        {
            if (psystem == null) continue;
            if (!SnowRoots.TryGetValue(psystem, out var has)) SnowRoots[psystem] = has = IsSnow(psystem);
            if (has) return true;
        }
        return false;
    }

    private static bool IsSnow(GameObject root)
    {
        // When the root's name contains snow, any particle system counts, inactive ones included,
        // unless it is named mist, smoke or fog. When it does not, a child must itself be named
        // with snow. A snow root with only mist children is not snow.
        var hasCloud = root.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0;
        foreach (var particle in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var name = particle.name.ToLowerInvariant();
            if (name.Contains("mist") || name.Contains("smoke") || name.Contains("fog")) continue;
            if (hasCloud || name.Contains("snow")) return true;
        }
        return false;
    }
}

/*
 * Tracks the game's fog and weather so the air effect can follow them and temporarily replace the
 * fog density. A Harmony postfix on EnvMan.SetEnv records the density and colour that call left in
 * RenderSettings, along with the EnvMan that made it. Read accepts these only when that EnvMan is
 * the live instance, then blends rain and snow between the previous and next environments using
 * private fields read through field refs. Write stores the density it set, Rendered checks whether
 * other code changed it, and Restore puts the game's value back only while it is still the written
 * one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BrateRix.Shared;

namespace FarLands;

internal sealed class AirWeather {
    private static bool s_told;
    private static EnvMan s_setBy;
    private static float s_setDensity;
    private static Color s_setColor;
    private static bool s_patchTried;
    private static bool s_patched;

    private static readonly List<string> Missing = new();
    /// <summary>
    /// Each field ref is null when the named field cannot be found; Ref then adds the name to
    /// Missing, which the constructor reports once per process.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnvMan, EnvSetup> CurrentEnv = Ref<EnvSetup>("m_currentEnv");
    private static readonly AccessTools.FieldRef<EnvMan, EnvSetup> PrevEnv = Ref<EnvSetup>("m_prevEnv");
    private static readonly AccessTools.FieldRef<EnvMan, EnvSetup> NextEnv = Ref<EnvSetup>("m_nextEnv");
    private static readonly AccessTools.FieldRef<EnvMan, float> TransitionTimer = Ref<float>("m_transitionTimer");
    private static readonly int SkyboxSunDirId = Shader.PropertyToID("_SkyboxSunDir");
    private static readonly Dictionary<GameObject, bool> SnowRoots = new();

    public float GameFog { get; private set; }
    public Color GameColor { get; private set; }
    public bool Have { get; private set; }
    public bool Overridden { get; private set; }
    public bool Forced { get; private set; }
    public string Environment { get; private set; }
    public float Rain { get; private set; }
    public float Snow { get; private set; }
    public float DayFraction { get; private set; }
    public float MorningMist { get; private set; }
    public Vector3 SkySun { get; private set; }

    private float _written = float.NaN;

    private static AccessTools.FieldRef<EnvMan, T> Ref<T>(string name) {
        try {
            return AccessTools.FieldRefAccess<EnvMan, T>(name);
        } catch (Exception) {
            Missing.Add(name);
            return null;
        }
    }

    public AirWeather() {
        PatchSetEnv();
        if (s_told || Missing.Count == 0)
            return;
        s_told = true;
        FarLandsPlugin.Log.LogWarning("EnvMan's " + string.Join(", ", Missing) + " could not be read (a game update?): "
            + (CurrentEnv == null
                ? "forced environments (dungeons) cannot be told, so the air stays off."
                : "changes of weather are not blended in the air."));
    }

    /// <summary>
    /// Patching is tried once per process through s_patchTried. If it throws or SetEnv is not
    /// found, s_patched stays false and Read returns false from then on.
    /// </summary>
    private static void PatchSetEnv() {
        if (s_patchTried)
            return;
        s_patchTried = true;
        try {
            MethodInfo setEnv = AccessTools.Method(typeof(EnvMan), "SetEnv");
            if (setEnv != null) {
                new Harmony("ru.renvitia.farlands.fog").Patch(setEnv,
                    postfix: new HarmonyMethod(typeof(AirWeather), nameof(SetEnvPostfix)));
                s_patched = true;
            }
        } catch (Exception e) {
            FarLandsPlugin.Log.LogWarning("EnvMan.SetEnv could not be patched: " + e.Message);
        }
        if (!s_patched)
            FarLandsPlugin.Log.LogWarning("The game's own fog could not be read (EnvMan.SetEnv, a game update?): the air stays off.");
    }

    private static void SetEnvPostfix(EnvMan __instance) {
        s_setBy = __instance;
        s_setDensity = RenderSettings.fogDensity;
        s_setColor = RenderSettings.fogColor;
    }

    public bool Read() {
        EnvMan env = EnvMan.instance;
        // s_setBy must be this very EnvMan, so values recorded from an older instance are ignored.
        if (env == null || !RenderSettings.fog || !s_patched || !ReferenceEquals(s_setBy, env))
            return false;
        GameFog = s_setDensity;
        GameColor = s_setColor;
        // Have is set before the environment check, so it can be true even when Read then returns
        // false.
        Have = true;
        EnvSetup current = env.GetCurrentEnvironment();
        if (current == null)
            return false;
        // Without the current-env field, every environment counts as forced; otherwise forced
        // means GetCurrentEnvironment returned something other than that field.
        Forced = CurrentEnv == null || current != CurrentEnv(env);
        EnvSetup prev = PrevEnv != null ? PrevEnv(env) : null;
        EnvSetup next = NextEnv != null ? NextEnv(env) : null;
        bool blending = !Forced && prev != null && next != null;
        // The duration is floored at 0.001 to avoid dividing by zero; a timer of 3 with a duration
        // of 12 gives t = 0.25. Without blending, from and to are the same setup, so the lerps
        // return its own value.
        float t = blending && TransitionTimer != null
            ? Mathf.Clamp01(TransitionTimer(env) / Mathf.Max(env.m_transitionDuration, 0.001f))
            : 1f;
        EnvSetup to = blending ? next : current;
        EnvSetup from = blending ? prev : to;
        Environment = to.m_name;
        Rain = Mathf.Lerp(RainOf(from), RainOf(to), t);
        Snow = Mathf.Lerp(SnowOf(from), SnowOf(to), t);
        DayFraction = env.GetDayFraction();
        MorningMist = DayVariations.For(ZNet.World != null ? ZNet.World.m_seed : 0, env.GetDay(), Environment).MorningMist;
        SkySun = Shader.GetGlobalVector(SkyboxSunDirId);
        return true;
    }

    public void Rendered() {
        // Before any Write, the density SetEnv left is the expected one; any other value marks a
        // different writer.
        float expected = float.IsNaN(_written) ? s_setDensity : _written;
        Overridden = Have && RenderSettings.fog && ReferenceEquals(s_setBy, EnvMan.instance)
            && RenderSettings.fogDensity != expected;
    }

    public void Write(float density) {
        RenderSettings.fogDensity = density;
        // The value is read back from RenderSettings rather than kept as given, so later equality
        // checks compare against what is actually stored.
        _written = RenderSettings.fogDensity;
    }

    public void Restore() {
        // The game's fog is put back only if the density is still the one written here; a value
        // someone else wrote is left alone.
        if (Have && !float.IsNaN(_written) && RenderSettings.fogDensity == _written)
            RenderSettings.fogDensity = GameFog;
        _written = float.NaN;
    }

    public void Reset() {
        Restore();
        Have = Overridden = false;
    }

    /// <summary>
    /// Snow takes precedence: a wet environment counts as rain only when it has no snow.
    /// </summary>
    internal static float RainOf(EnvSetup e) {
        if (!e.m_isWet || SnowOf(e) != 0f)
            return 0f;
        return 1f;
    }

    internal static float SnowOf(EnvSetup e) {
        if (e.m_snowBuildup > 0f)
            return 1f;
        // With no particle systems there is no snow, even when freezing. With them, freezing alone
        // or one snow particle system is enough.
        if (e.m_psystems == null || e.m_psystems.Length == 0 || (!e.m_isFreezing && !HasSnow(e)))
            return 0f;
        return 1f;
    }

    private static bool HasSnow(EnvSetup e) {
        foreach (GameObject root in e.m_psystems) {
            if (root == null)
                continue;
            // Results are cached per root object in a static dictionary, so each hierarchy is
            // scanned only once.
            if (!SnowRoots.TryGetValue(root, out bool snow))
                SnowRoots[root] = snow = IsSnow(root);
            if (snow)
                return true;
        }
        return false;
    }

    private static bool IsSnow(GameObject root) {
        // GetComponentsInChildren(true) includes inactive children and the root itself. Systems
        // named mist, smoke or fog never count. If the root's name contains snow, any other system
        // counts; otherwise a system's own name must contain snow.
        bool named = root.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0;
        foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true)) {
            string name = ps.name.ToLowerInvariant();
            if (name.Contains("mist") || name.Contains("smoke") || name.Contains("fog"))
                continue;
            if (named || name.Contains("snow"))
                return true;
        }
        return false;
    }
}

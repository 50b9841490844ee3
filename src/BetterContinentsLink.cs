/*
 * Binds lazily, by reflection, to an optional API type found by name among the loaded assemblies.
 * It passes that API's mode, ring scale, covered-shader list and change event on to the rest of
 * the plugin. When the API is absent, too old or incomplete, or has thrown, each query returns a
 * fixed default.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace FarLands;

/// <summary>
/// The optional link to Better Continents' shader API, read by reflection so that without it the far world draws the game's own rings.
/// </summary>
internal static class BetterContinentsLink
{
    private const string Api = "WorldRegionShader.API";
    private static bool s_bound;
    private static bool s_lost;
    private static Func<string> s_mode;
    private static Func<float> s_ringScale;
    private static Func<IReadOnlyList<string>> s_covered;

    public static event Action Changed;
    public static bool Present
    {
        // The first read runs Bind, and a call that once threw makes Present false for good.
        get { Bind(); return s_mode != null && !s_lost; }
    }
    // Each reads Present first, so the link is bound before its field is handed to Ask.
    public static string Mode => Present ? Ask(s_mode, "off") : "off";
    public static float RingScale => Present ? Ask(s_ringScale, 1f) : 1f;

    /// <summary>
    /// Whether Better Continents covers the given game shader.
    /// </summary>
    public static bool Covers(string gameShader)
    {
        // A missing list, or one lost to an exception, means no shader is covered.
        var covered = Present ? Ask(s_covered, (IReadOnlyList<string>)null) : null;
        if (covered == null) return false;
        for (var i = 0; i < covered.Count; i++)
        {
            if (covered[i] == gameShader) return true;
        }
        return false;
    }

    private static T Ask<T>(Func<T> member, T otherwise)
    {
        if (!Present || member == null) return otherwise;
        try
        {
            return member();
        }
        catch (Exception e)
        {
            // One exception disables the link for the rest of the process, and every later Ask
            // returns its default.
            s_lost = true;
            FarLandsPlugin.Log.LogWarning($"Better Continents' shader API failed ({e.GetBaseException().Message}): the far world draws the game's own poles' rings from now on.");
            return otherwise;
        }
    }

    private static void Bind()
    {
        if (s_bound) return;
        s_bound = true;
        Type api = null;
        // Bind runs once, so only the assemblies loaded at the first query are searched.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if ((api = assembly.GetType(Api)) != null) break;
        }
        if (api == null) return; // not installed
        try
        {
            var version = api.GetField("Version", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            // A Version field that is missing, not an int, or below 1 leaves the link unbound
            // without a warning.
            if (version is not int versionNumber || versionNumber < 1) return;
            var mode = (Func<string>)Getter<string>(api, nameof(Mode));
            var scale = (Func<float>)Getter<float>(api, nameof(RingScale));
            var covered = (Func<IReadOnlyList<string>>)Getter<IReadOnlyList<string>>(api, "CoveredShaders");
            var changed = api.GetEvent(nameof(Changed), BindingFlags.Public | BindingFlags.Static);
            // All four members are needed; if any is missing none are kept, so Present stays
            // false.
            if (mode == null || scale == null || covered == null || changed == null)
            {
                FarLandsPlugin.Log.LogWarning("Better Continents' shader API lacks a member FarLands reads: the far world draws the game's own poles' rings.");
                return;
            }
            // The handler reads Changed when the event fires, so subscribers added later still
            // hear it.
            changed.AddEventHandler(null, new Action(() => { Changed?.Invoke(); }));
            s_mode = mode;
            s_ringScale = scale;
            s_covered = covered;
        }
        catch (Exception e)
        {
            FarLandsPlugin.Log.LogWarning($"Better Continents' shader API could not be bound ({e.GetBaseException().Message}): the far world draws the game's own poles' rings.");
        }
    }

    private static Func<T> Getter<T>(Type api, string name)
    {
        var method = api.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
        // The getter's return type must be exactly T: a double property asked for as float gives
        // null.
        return method != null && method.ReturnType == typeof(T) ? (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), method) : null;
    }
}

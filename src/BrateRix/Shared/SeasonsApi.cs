using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateRix.Shared;

/// <summary>
///   The bridge to Seasons' vegetation API (Seasons.VegetationApi, reached through
///   reflection so nothing here depends on it — the same shape as VcpApi). Two questions,
///   each with its own binding: the grass (shielded clutter, grass protection, placement
///   patches) and the far trees (variants, recolor masks, autumn, appearance changes).
///
///   No API, a missing member, or a call that throws all read as "not bound" for the
///   question they answer; the first failure on either question loses that question's
///   binding for the whole session, without touching the other.
/// </summary>
internal static class SeasonsApi
{
    internal const string Guid = "shudnal.Seasons";

    /// <summary>Minimum ApiVersion.</summary>
    private const int Needed = 1;

    private static bool _resolved;
    /// <summary>
    /// Each question has its own lost flag, so a grass failure never unbinds the far trees, nor the
    /// reverse.
    /// </summary>
    private static bool _grassLost;
    private static bool _treesLost;
    private static int _version;
    private static Func<ClutterSystem.Clutter, bool> _isShieldedClutter;
    private static Func<Vector3, float, List<Vector4>, List<Vector4>, bool> _grassProtection;
    private static Func<System.Reflection.MethodInfo, bool> _replacesPatch;
    private static Func<GameObject, string, int, bool> _followWithVariant;
    /// <summary>
    /// A named delegate, since Func cannot carry the out parameter.
    /// </summary>
    private static RecolorFn _tryGetRecolor;
    private static Func<Vector3, int> _autumnVariant;
    private static Func<int> _appearanceRevision;
    private static Func<bool> _appearanceUpdating;

    /// <summary>The grass question's binding: resolved, every grass member bound, and no grass call failed.</summary>
    internal static bool Grass
    {
        get
        {
            Resolve();
            // The version is checked here too, so both questions read unbound when Seasons is
            // older than Needed.
            return !_grassLost && _version >= Needed
                && _isShieldedClutter != null && _grassProtection != null && _replacesPatch != null;
        }
    }

    /// <summary>The grass question failed once this session.</summary>
    internal static bool GrassLost => _grassLost;

    /// <summary>
    ///   The far-trees question's binding: resolved, every far-trees member bound, and no
    ///   far-trees call failed. Deliberately apart from Grass.
    /// </summary>
    internal static bool Trees
    {
        get
        {
            Resolve();
            return !_treesLost && _version >= Needed
                && _followWithVariant != null && _tryGetRecolor != null && _autumnVariant != null
                && _appearanceRevision != null && _appearanceUpdating != null;
        }
    }

    /// <summary>Says whether the clutter is shielded by Seasons; false when Seasons can't say.</summary>
    internal static bool TryShieldedClutter(ClutterSystem.Clutter clutter, out bool shielded)
    {
        shielded = false;
        if (!Grass) return false;
        // True means Seasons answered; shielded carries the answer.
        try { shielded = _isShieldedClutter(clutter); return true; }
        catch (Exception e) { LoseGrass("IsShieldedClutter threw: " + e.GetBaseException().Message); return false; }
    }

    /// <summary>
    ///   Around a patch's center: whether Seasons protects grass there, with its outer and
    ///   inner spheres filled in by Seasons. False when the question can't be answered at
    ///   all, which reads as "not shielded".
    /// </summary>
    internal static bool TryGrassProtection(Vector3 patchCenter, float halfSize,
        List<Vector4> outer, List<Vector4> inner, out bool active)
    {
        active = false;
        if (!Grass) return false;
        try
        {
            // outer and inner belong to the caller and are filled by Seasons.
            active = _grassProtection(patchCenter, halfSize, outer, inner);
        }
        catch (Exception e)
        {
            LoseGrass("GetGrassProtection threw: " + e.GetBaseException().Message);
            return false;
        }
        // Spheres while inactive, a radius that isn't one, or a centre that isn't finite
        // close the lane: the gate reads "not shielded".
        if ((!active && (outer.Count > 0 || inner.Count > 0)) || (!Spheres(outer) || !Spheres(inner)))
        {
            LoseGrass("GetGrassProtection answered spheres out of contract");
            return false;
        }
        return true;
    }

    private static bool Spheres(List<Vector4> spheres)
    {
        // A sphere needs a positive, finite radius and a finite centre. A NaN radius fails the !(w
        // > 0f) test, and (1, 2, 3, 0) is rejected.
        foreach (var s in spheres)
            if (!(s.w > 0f) || float.IsInfinity(s.w) || float.IsNaN(s.x) || float.IsNaN(s.y)
                || float.IsNaN(s.z) || float.IsInfinity(s.x) || float.IsInfinity(s.y)
                || float.IsInfinity(s.z)) return false;
        return true;
    }

    /// <summary>
    ///   Whether Seasons replaces this placement patch. False when Seasons isn't there or the
    ///   question can't be answered.
    /// </summary>
    internal static bool ReplacesPlacementPatch(System.Reflection.MethodInfo patchMethod)
    {
        // A null method is answered no without calling Seasons, so it cannot cost the binding.
        if (!Grass || patchMethod == null) return false;
        try { return _replacesPatch(patchMethod); }
        catch (Exception e) { LoseGrass("ReplacesPlacementPatch threw: " + e.GetBaseException().Message); return false; }
    }

    private static void LoseGrass(string why)
    {
        // Once lost, the warning is not repeated.
        if (_grassLost) return;
        _grassLost = true;
        UnityEngine.Debug.LogWarning($"[{Mod}] [seasons] Seasons' grass API failed, the grass is the game's for this session: {why}");
    }

    // ---- the far trees ----

    /// <summary>
    ///   Has Seasons follow one tree copy with the given variant. False when the API can't be
    ///   had or the call throws.
    /// </summary>
    internal static bool FollowWithVariant(GameObject copy, string prefabName, int variant)
    {
        // Goes through FarCall, so once the far-trees binding is lost the call is never made and
        // false comes back.
        return FarCall(() => _followWithVariant(copy, prefabName, variant), false, "FollowWithVariant");
    }

    /// <summary>
    ///   Seasons' recolor mask for one material of the renderer, with its palette filled in.
    ///   False when Seasons has no mask for the material or the call can't be answered.
    /// </summary>
    internal static bool TryGetRecolor(MeshRenderer renderer, int materialIndex,
        out Texture mask, Vector4[] palette)
    {
        mask = null;
        if (!Trees) return false;
        try
        {
            // True needs a non-null mask as well as Seasons' own yes.
            return _tryGetRecolor(renderer, materialIndex, out mask, palette) && mask != null;
        }
        catch (Exception e)
        {
            LoseTrees("TryGetRecolor threw: " + e.GetBaseException().Message);
            mask = null;
            return false;
        }
    }

    /// <summary>Seasons' autumn variant (0..3) for a world position. 3 when the question can't be answered or the answer is out of range.</summary>
    internal static int AutumnVariant(Vector3 worldPosition)
    {
        if (!Trees) return 3;
        // E.g. an answer of 5 or -1 becomes 3, the same as no answer.
        try { int a = _autumnVariant(worldPosition); return a >= 0 && a <= 3 ? a : 3; }
        catch (Exception e) { LoseTrees("GetAutumnVariant threw: " + e.GetBaseException().Message); return 3; }
    }

    /// <summary>Seasons' appearance-change counter. 0 when the question can't be answered.</summary>
    internal static int AppearanceRevision()
    {
        return FarCall(() => _appearanceRevision(), 0, "AppearanceRevision");
    }

    /// <summary>Whether a Seasons appearance update is under way. False when the question can't be answered.</summary>
    internal static bool IsAppearanceUpdating()
    {
        return FarCall(() => _appearanceUpdating(), false, "IsAppearanceUpdating");
    }

    /// <summary>One far-trees call, degraded: the first thrown exception loses the far-trees binding for the session.
    ///   The grass answers keep their own binding.</summary>
    private static T FarCall<T>(Func<T> call, T fallback, string name)
    {
        // Checked before each call, so a lost binding stops every further far-trees call.
        if (!Trees) return fallback;
        try { return call(); }
        catch (Exception e) { LoseTrees(name + " threw: " + e.GetBaseException().Message); }
        return fallback;
    }

    private static void LoseTrees(string why)
    {
        if (_treesLost) return;
        _treesLost = true;
        UnityEngine.Debug.LogWarning($"[{Mod}] [seasons] Seasons' tree API failed, the far trees follow Seasons the old way for this session: {why}");
    }

    private static string Mod => typeof(SeasonsApi).Assembly.GetName().Name;

    // ---- resolution ----

    private static void Resolve()
    {
        if (_resolved) return;
        // Set before the search: the assemblies are scanned once, on first use, even when Seasons
        // is absent.
        _resolved = true;

        Type api = null;
        foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Matched by assembly name; the first Seasons assembly holding VegetationApi is used.
            if (assembly.GetName().Name != "Seasons") continue;
            api = assembly.GetType("Seasons.VegetationApi", false);
            if (api != null) break;
        }
        if (api == null) return;

        var getVersion = Bind<Func<int>>(api, "ApiVersion");
        try { _version = getVersion != null ? getVersion() : 0; }
        catch (Exception) { _version = 0; }           // unanswerable = absent
        // Below the needed version nothing is bound, so neither question can read bound.
        if (_version < Needed) return;

        _isShieldedClutter = Bind<Func<ClutterSystem.Clutter, bool>>(api, "IsShieldedClutter");
        _grassProtection = Bind<Func<Vector3, float, List<Vector4>, List<Vector4>, bool>>(api, "GetGrassProtection");
        _replacesPatch = Bind<Func<System.Reflection.MethodInfo, bool>>(api, "ReplacesPlacementPatch");
        _followWithVariant = Bind<Func<GameObject, string, int, bool>>(api, "FollowWithVariant");
        _tryGetRecolor = Bind<RecolorFn>(api, "TryGetRecolor");
        _autumnVariant = Bind<Func<Vector3, int>>(api, "GetAutumnVariant");
        _appearanceRevision = Bind<Func<int>>(api, "AppearanceRevision");
        _appearanceUpdating = Bind<Func<bool>>(api, "IsAppearanceUpdating");

        // Logged once, and only when Seasons' API was found at a usable version.
        UnityEngine.Debug.Log($"[{Mod}] [seasons] Seasons' vegetation API {_version}: "
            + $"grass {(Grass ? "bound" : "not bound")}, autumn trees {(Trees ? "bound" : "not bound")}.");
    }

    /// <summary>Same binder as VcpApi's: public static, exact name + signature, return type checked by Invoke — null when missing.</summary>
    private static T Bind<T>(Type api, string name) where T : class
    {
        try
        {
            var invoke = typeof(T).GetMethod("Invoke") ?? throw new Exception("no Invoke");
            var parameters = invoke.GetParameters();
            var types = new Type[parameters.Length];
            for (int i = 0; i < parameters.Length; i++) types[i] = parameters[i].ParameterType;
            // Exact parameter types, as in VcpApi: a same-named method with other parameters stays
            // unbound.
            var method = api.GetMethod(name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, types, null);
            // The return type must match exactly; a failed bind gives null, not an exception.
            return method != null && method.ReturnType == invoke.ReturnType
                ? Delegate.CreateDelegate(typeof(T), method, false) as T
                : null;
        }
        catch (Exception) { return null; }
    }

    // The shape of TryGetRecolor, with its out-Texture mask.
    private delegate bool RecolorFn(MeshRenderer renderer, int materialIndex,
        out Texture mask, Vector4[] palette);
}

using System;

namespace BrateRix.Shared;

/// <summary>
///   The bridge to Valheim Community Patch's plugin API (ValheimCommunityPatch's
///   APIReceiver, reached through reflection so nothing here depends on it): fix states,
///   asking VCP to disable a fix, the terrain build loop's priority and completion, and the
///   ghost-zone skip.
///
///   Every member is optional, so anything missing is treated as unavailable rather than
///   as a bug.
/// </summary>
internal static class VcpApi
{
    internal const string Guid = "MidnightsFX.ValheimCommunityPatch";

    /// <summary>Fix state value APIReceiver.GetFixState returns for an active fix.</summary>
    internal const int StateActive = 1;

    // ---- bound members (all optional) ----

    private static bool _resolved;
    private static Func<int> _apiVersion;
    private static Func<string, int> _fixState;
    private static Func<string, bool> _canDisable;
    private static Func<string, string, bool> _disable;
    private static Func<bool> _terrainLoopActive;
    private static Func<System.Collections.Generic.IList<Vector2s>, bool> _setPriority;
    private static Action _clearPriority;
    private static Action<Action<HeightmapBuilder.HMBuildData>> _addBuildFinished;
    private static Func<HeightmapBuilder.HMBuildData, bool> _submitBuild;
    private static Action<bool> _setSkipGhost;
    private static Func<bool> _skipGhostSupported;

    private static bool _callFailed;

    // ---- availability ----

    /// <summary>VCP's API version, or 0 when VCP (or its API) is absent.</summary>
    internal static int Version { get { Resolve(); return Call(_apiVersion, 0); } }

    /// <summary>
    /// Calls VCP's version method on every read; nothing is cached.
    /// </summary>
    internal static bool Available => Version >= 1;

    /// <summary>
    ///   The fix's state as VCP reports it; 0 when VCP is absent or the call fails.
    /// </summary>
    internal static int FixState(string fixId)
    {
        Resolve();
        // 0 also stands for an unbound method or a thrown call, which is why KnownIdle ignores it.
        return _fixState == null ? 0 : Call(() => _fixState(fixId), 0);
    }

    /// <summary>
    ///   VCP reports a known state for the fix that is not the active one. 0 is also what
    ///   the call answers when VCP is absent, so it does not count.
    /// </summary>
    internal static bool KnownIdle(string fixId)
    {
        int state = FixState(fixId);
        // E.g. a state of 2 counts as idle; 0 and 1 do not.
        return state != 0 && state != StateActive;
    }

    /// <summary>The fix id a Harmony patch carries: its outermost declaring type's name.</summary>
    internal static string FixOf(HarmonyLib.Patch patch)
    {
        // Patches in nested classes map to their outermost class, so all patches of one fix share
        // its name; null when the patch has no method.
        var t = patch.PatchMethod?.DeclaringType;
        while (t?.DeclaringType != null) t = t.DeclaringType;
        return t?.Name;
    }

    internal static bool KnownIdle(HarmonyLib.Patch patch)
    {
        string id = FixOf(patch);
        return id != null && KnownIdle(id);
    }

    /// <summary>VCP may take the fix out; false when absent, unbound, or refused.</summary>
    internal static bool CanDisable(string fixId)
    {
        Resolve();
        // DisableFix must be bound as well, so a yes here can be acted on.
        return _canDisable != null && _disable != null && Call(() => _canDisable(fixId), false);
    }

    /// <summary>
    ///   Asks VCP to take a fix out, with the reason given. True only when VCP accepted.
    /// </summary>
    internal static bool Disable(string fixId, string reason)
    {
        // Asks CanDisable first, so a refused or unbound fix is never passed to DisableFix.
        return CanDisable(fixId) && Call(() => _disable(fixId, reason), false);
    }

    // ---- terrain round ----

    /// <summary>VCP's terrain build loop is active right now.</summary>
    internal static bool TerrainLoopActive { get { Resolve(); return Call(_terrainLoopActive, false); } }

    /// <summary>
    ///   Hands VCP the zones to build first. True when the call was made and VCP accepted.
    /// </summary>
    internal static bool SetTerrainPriority(System.Collections.Generic.IList<Vector2s> zones)
    {
        Resolve();
        return _setPriority != null && Call(() => _setPriority(zones), false);
    }

    internal static void ClearTerrainPriority()
    {
        Resolve();
        // The action is wrapped as a Func<bool> so it passes through Call's exception handling;
        // the result is dropped.
        if (_clearPriority != null) Call(() => { _clearPriority(); return true; }, false);
    }

    /// <summary>
    ///   Registers a handler for VCP's finished terrain builds. Returns false when the call
    ///   was not made.
    /// </summary>
    internal static bool OnTerrainBuilt(Action<HeightmapBuilder.HMBuildData> handler)
    {
        Resolve();
        // True means the registration call returned, not that any build has finished.
        return _addBuildFinished != null && Call(() => { _addBuildFinished(handler); return true; }, false);
    }

    /// <summary>Hands a finished terrain build to VCP; true when VCP reports it taken.</summary>
    internal static bool SubmitTerrain(HeightmapBuilder.HMBuildData data)
    {
        Resolve();
        return _submitBuild != null && Call(() => _submitBuild(data), false);
    }

    // ---- ghost-zone skip ----

    /// <summary>VCP supports the ghost-zone skip.</summary>
    internal static bool SkipGhostZonesSupported { get { Resolve(); return Call(_skipGhostSupported, false); } }

    /// <summary>
    ///   Tells VCP whether this mod skips ghost zones.
    /// </summary>
    internal static void SetSkipGhostZones(bool skip)
    {
        Resolve();
        if (_setSkipGhost != null) Call(() => { _setSkipGhost(skip); return true; }, false);
    }

    private static T Call<T>(Func<T> member, T fallback)
    {
        // An unbound member gives the fallback without logging.
        if (member == null) return fallback;
        try { return member(); }
        catch (Exception ex)
        {
            // Degrade to absent for the session, but say why — a wrong VCP behind the same
            // guid should not fail silently.
            if (!_callFailed)
            {
                // Only the first failure in the session is logged; later failures still return the
                // fallback, quietly.
                _callFailed = true;
                string mod = typeof(VcpApi).Assembly.GetName().Name;
                UnityEngine.Debug.LogWarning($"[{mod}] [vcp] VCP's API failed, {mod} acts as if VCP lacked it: "
                    + ex.GetBaseException().Message);
            }
            return fallback;
        }
    }

    // ---- resolution ----

    private static void Resolve()
    {
        if (_resolved) return;
        // Set before the search, so the lookup runs once per session, on first use, even when VCP
        // is absent. An assembly loaded later is not looked for again.
        _resolved = true;

        System.Type receiver = null;
        foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            // Matched by assembly name, not by guid; the first such assembly that has APIReceiver
            // is used.
            if (assembly.GetName().Name != "ValheimCommunityPatch") continue;
            receiver = assembly.GetType("ValheimCommunityPatch.APIReceiver", false);
            if (receiver != null) break;
        }
        if (receiver == null) return;

        // Every member optional: an absent member stays unbound.
        _apiVersion = Bind<Func<int>>(receiver, "GetApiVersion");
        _fixState = Bind<Func<string, int>>(receiver, "GetFixState");
        _canDisable = Bind<Func<string, bool>>(receiver, "CanDisableFix");
        _disable = Bind<Func<string, string, bool>>(receiver, "DisableFix");
        _terrainLoopActive = Bind<Func<bool>>(receiver, "IsTerrainBuildLoopActive");
        _setPriority = Bind<Func<System.Collections.Generic.IList<Vector2s>, bool>>(
            receiver, "SetTerrainPriorityZones");
        _clearPriority = Bind<Action>(receiver, "ClearTerrainPriorityZones");
        _addBuildFinished = Bind<Action<Action<HeightmapBuilder.HMBuildData>>>(
            receiver, "AddTerrainBuildFinished");
        _submitBuild = Bind<Func<HeightmapBuilder.HMBuildData, bool>>(
            receiver, "SubmitFinishedTerrainBuild");
        _setSkipGhost = Bind<Action<bool>>(receiver, "SetSkipGhostZones");
        _skipGhostSupported = Bind<Func<bool>>(receiver, "IsSkipGhostZonesSupported");
    }

    /// <summary>
    ///   The receiver's public static method with the delegate's parameter types and return
    ///   type, bound to the delegate; null when the method does not exist.
    /// </summary>
    private static T Bind<T>(System.Type receiver, string name) where T : class
    {
        try
        {
            var invoke = typeof(T).GetMethod("Invoke");
            var parameters = invoke.GetParameters();
            var types = new System.Type[parameters.Length];
            for (int i = 0; i < parameters.Length; i++) types[i] = parameters[i].ParameterType;
            // Chosen by exact parameter types: a method of that name with other parameters stays
            // unbound.
            var method = receiver.GetMethod(name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, types, null);
            // The return type must match exactly too. With throwOnBindFailure false, a failed bind
            // yields null rather than an exception.
            return method != null && method.ReturnType == invoke.ReturnType
                ? System.Delegate.CreateDelegate(typeof(T), method, false) as T
                : null;
        }
        catch (System.Exception) { return null; }
    }
}

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BrateRix.Shared;

/// <summary>
///   How far the grass is drawn, claimed by the mods that want it farther: ClutterSystem.instance
///   is one game-wide slot, so the claim in effect sets the grass for everybody. Claims are
///   keyed by the holder's own name and the live radius restores when the last one lets go.
/// </summary>
internal static class GrassRadiusClaims
{
    private const int Version = 1;
    private const string Slot = "BrateRix.Shared.GrassRadius";
    private static ManualLogSource _log;

    /// <summary>Each holder's own rank and circle, keyed by a name nobody else will pick.</summary>
    private static readonly Dictionary<string, KeyValuePair<int, float>> Claims = new();

    /// <summary>The one ClutterSystem whose grass circle is ours.</summary>
    private static ClutterSystem _on;

    /// <summary>That ClutterSystem's own circle, taken before we first spoke.</summary>
    private static float _found;

    /// <summary>The last circle we answered with: anything but it found in the instance means
    ///   another mod has set its own after ours began, and wins.</summary>
    private static float _written;

    /// <summary>A ClutterSystem we stood aside on, and the claim in effect then: left alone
    ///   while that same claim stands.</summary>
    private static ClutterSystem _aside;
    private static string _asideHolder;
    private static float _asideRadius;

    /// <summary>
    ///   Offers this copy's handlers to the slot's election: one copy of the logic runs,
    ///   whichever mods carry it.
    /// </summary>
    internal static void Offer(string owner)
    {
        // An offer is read by position: version, owner, then the install action. Each call adds
        // another entry; Offered tells whether this owner already did.
        SharedElection.Offers(Slot).Add(new object[] { Version, owner, (System.Action)Install });
    }

    /// <summary>
    ///   Whether this owner has already offered its copy.
    /// </summary>
    internal static bool Offered(string owner)
    {
        // owner must not be null.
        return SharedElection.Offers(Slot).Exists(o => owner.Equals(o[1]));
    }

    /// <summary>Claim the circle for this holder at a rank, or change it.</summary>
    internal static void Claim(string holder, int rank, float radius)
    {
        object[] calls = Calls();
        // When no copy's handlers were installed, nothing happens and the claim is recorded
        // nowhere.
        if (calls != null) ((System.Action<string, int, float>)calls[0])(holder, rank, radius);
    }

    /// <summary>Let go of a claim.</summary>
    internal static void Release(string holder)
    {
        object[] calls = Calls();
        if (calls != null) ((System.Action<string>)calls[1])(holder);
    }

    private static object[] Calls()
    {
        // The slot holds the elected copy's handlers, so every copy's claims land in that one
        // copy's dictionary. The election runs only when a call finds the slot empty.
        if (AppDomain.CurrentDomain.GetData(Slot + ".calls") is object[] calls) return calls;
        SharedElection.Elect(Slot);
        return AppDomain.CurrentDomain.GetData(Slot + ".calls") as object[];
    }

    /// <summary>Once per domain, from the elected copy: its handlers go into the slot.</summary>
    private static void Install()
    {
        // Only the elected copy gets a log source, and only its handlers, which use it, are ever
        // reached.
        _log = BepInEx.Logging.Logger.CreateLogSource("Grass radius");
        AppDomain.CurrentDomain.SetData(Slot + ".calls",
            new object[] { (System.Action<string, int, float>)ClaimHere, (System.Action<string>)ReleaseHere });
    }

    private static void ClaimHere(string holder, int rank, float radius)
    {
        Claims[holder] = new KeyValuePair<int, float>(rank, radius);
        Settle();
    }

    private static void ReleaseHere(string holder)
    {
        Claims.Remove(holder);
        Settle();
    }

    /// <summary>
    ///   Reasserts the live circle from the claims: the one in effect, or the original once
    ///   the last of them is gone — and a new game's instance meets the claims afresh. A
    ///   changed circle or lifted limit has the grass rebuilt.
    /// </summary>
    private static void Settle()
    {
        ClutterSystem cs = ClutterSystem.instance;
        // A different instance means a new world. The old world's lifted limits go back and its
        // original circle is forgotten, to be read afresh below.
        if (_on is not null && !ReferenceEquals(_on, cs))
        {
            GrassLimits.Restore();
            _on = null;
        }
        // With no instance the claims are kept and applied on a later claim or release.
        if (cs == null) return;

        float radius;
        string holder = InEffect(out radius);
        if (holder is null) { LetGo(cs); return; }
        // Standing aside lasts while the same holder claims the same radius; a change to either
        // tries again.
        if (_aside == cs && holder == _asideHolder && radius == _asideRadius) return;
        // The first write records the instance's own circle for LetGo.
        if (_on == null) { _on = cs; _found = cs.m_distance; }
        else if (!Mathf.Approximately(cs.m_distance, _written)) { StandAside(cs, holder, radius); return; }
        bool changed = !Mathf.Approximately(cs.m_distance, radius);
        cs.m_distance = radius;
        _written = radius;
        // The single | makes Lift run even when the circle did not change.
        if (changed | GrassLimits.Lift(cs))
            cs.ResetGrass(Vector3.zero, float.MaxValue);
    }

    /// <summary>Rank first, then the name's order — one answer whatever the visit order.</summary>
    private static string InEffect(out float radius)
    {
        // Highest rank wins; on equal ranks the ordinally smaller name does. E.g. "b" at 2, "a" at
        // 2 and "c" at 1 give "a".
        string holder = null;
        int rank = 0;
        radius = 0f;
        foreach (KeyValuePair<string, KeyValuePair<int, float>> c in Claims)
            if (holder == null || c.Value.Key > rank ||
                (c.Value.Key == rank && string.CompareOrdinal(c.Key, holder) < 0))
            { holder = c.Key; rank = c.Value.Key; radius = c.Value.Value; }
        return holder;
    }

    /// <summary>No claims left: the grass and its limit point back, the rebuild once.</summary>
    private static void LetGo(ClutterSystem cs)
    {
        if (_on == null) return;
        bool changed = false;
        // The original circle goes back only while the instance still shows ours; a value another
        // mod set since is left.
        if (Mathf.Approximately(cs.m_distance, _written)) { changed = !Mathf.Approximately(cs.m_distance, _found); cs.m_distance = _found; }
        changed |= GrassLimits.Restore();
        _on = null;
        if (changed) cs.ResetGrass(Vector3.zero, float.MaxValue);
    }

    /// <summary>Another mod changed the grass under our claims: said once, yielded to until another claim is in effect.</summary>
    private static void StandAside(ClutterSystem cs, string holder, float radius)
    {
        _log.LogWarning($"Another mod sets the grass radius ({cs.m_distance:F0} m now, {_written:F0} m set here for {holder}): left to it for this world, or until another radius is asked for.");
        if (GrassLimits.Restore()) cs.ResetGrass(Vector3.zero, float.MaxValue);
        // Tracking drops, so a later claim with another holder or radius takes the instance up
        // anew and records its current circle as the original.
        _on = null;
        _aside = cs; _asideHolder = holder; _asideRadius = radius;
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateRix.Shared;

/// <summary>
///   One thing the mods in this repo share: a copy of this file compiles into every plugin's
///   assembly, so what they can share is the appdomain. Its data slots are addressed by name
///   with nobody's type in the key, so a delegate that goes in under a name is one every copy
///   of this file in the domain can reach, whatever assembly it was compiled in.
///
///   Each slot carries an election: every copy offers its version and a way to install it;
///   among those that run, the newest wins and is installed once per domain, and the losing
///   ones bind nothing.
/// </summary>
internal static class SharedElection
{
    internal const string Nobody = "nobody";

    /// <summary>The slot's offers: one object[] per copy.</summary>
    internal static List<object[]> Offers(string slot)
    {
        // The list lives in the domain under the slot's name, so every copy's offers gather in one
        // list whatever assembly added them.
        if (AppDomain.CurrentDomain.GetData(slot) is not List<object[]> offers)
            AppDomain.CurrentDomain.SetData(slot, offers = new List<object[]>());
        return offers;
    }

    /// <summary>Once per domain keyed to the slot: the best offer is installed here.</summary>
    internal static void Elect(string slot, int runsAt = -1, Func<object[], object[], bool> better = null)
    {
        List<object[]> offers = Offers(slot);
        // With no offers nothing is recorded, so a later call can still elect; once ".elected" is
        // set, later calls do nothing.
        if (offers.Count == 0 || AppDomain.CurrentDomain.GetData(slot + ".elected") != null) return;
        Install(slot, Best(offers, runsAt, better));
    }

    /// <summary>
    ///   Runs the round once more when the offer declared by the given type turns out not to
    ///   run at the given point: the best of the offers that do is installed. False, and
    ///   nothing done, when there is no such offer or it runs.
    /// </summary>
    internal static bool HandedOn(string slot, Type copy, int runsAt, Func<object[], object[], bool> better = null)
    {
        List<object[]> offers = Offers(slot);
        // The offer is found by the class that declared its install delegate. This round runs
        // again without checking ".elected".
        object[] bound = offers.Find(o => o[2] is Delegate d && d.Method.DeclaringType == copy);
        if (bound is null || Runs(bound, runsAt)) return false;
        Install(slot, Best(offers, runsAt, better));
        return true;
    }

    /// <summary>One round: the chosen offer is recorded and installed.</summary>
    private static void Install(string slot, object[] best)
    {
        // Recorded before the install runs, so a failed or re-entrant install starts no other
        // round; "nobody" when no offer runs.
        AppDomain.CurrentDomain.SetData(slot + ".elected", best != null ? best[1] : Nobody);
        if (best == null) return;
        try { ((Action)best[2])(); }
        catch (Exception e)
        {
            // Not rethrown: the plugin that asked would fail along with it.
            Debug.LogWarning($"[{slot}] {best[1]}'s copy could not be installed, the game's own way stays: {e}");
        }
    }

    private static object[] Best(List<object[]> offers, int runsAt, Func<object[], object[], bool> better)
    {
        object[] best = null;
        foreach (object[] offer in offers)
        {
            if (!Runs(offer, runsAt)) continue;         // can't judge it: never in this round
            // Highest version wins; on equal versions better decides, and without it the earliest
            // offer stays.
            if (best is null || (int)offer[0] > (int)best[0] || ((int)offer[0] == (int)best[0] && better != null && better(offer, best)))
                best = offer;
        }
        return best;
    }

    private static bool Runs(object[] offer, int runsAt)
    {
        // runsAt is the index of an optional Func<bool> in the offer; a negative index, or an
        // offer too short for it, counts as running.
        if (runsAt < 0 || offer.Length <= runsAt) return true;   // plain offers with no say in this
        // A slot holding anything but a Func<bool> counts as running; one that throws counts as
        // not.
        try { return offer[runsAt] is not Func<bool> say || say(); }
        catch { return false; }
    }
}

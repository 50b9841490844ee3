// Stand-in for the grass update the BrateRix plug-ins share: compiled into the plug-in like the
// other BrateRix.Shared files. The election is the real one (SharedElection), among the offers
// whose wanted answers true; the elected update patches nothing here, so the game's own stays.
using System;

namespace BrateRix.Shared;

internal static class GrassPatches
{
    private const string Slot = "BrateRix.Shared.GrassPatches";


    /// <summary>Offers this copy; wanted says whether its owner needs the shared update; hook is left null by FarLands.</summary>
    internal static void Offer(string owner, Func<bool> wanted, object hook)
    {
        SharedElection.Offers(Slot).Add(new object[] { 1, owner, (Action)Install, wanted, hook });
    }

    internal static void Elect() => SharedElection.Elect(Slot, 3);

    // The elected copy patches nothing: the game's own update stays.
    private static void Install() { }
}

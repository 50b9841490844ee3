// Stand-in for the grass drawn on the GPU that the BrateRix plug-ins share: compiled into the
// plug-in like the other BrateRix.Shared files. The election is the real one (SharedElection);
// the elected copy draws nothing here (a renderer is not rebuilt), so the game's grass stays.
using System;

namespace BrateRix.Shared;

internal static class GpuGrass
{
    private const string Slot = "BrateRix.Shared.GpuGrass";


    /// <summary>Offers this copy; ask answers true when its owner wants the GPU grass, null when it has no say.</summary>
    internal static void Offer(string owner, Func<bool?> ask, object hook)
    {
        SharedElection.Offers(Slot).Add(new object[] { 1, owner, (Action)Install, ask, hook });
    }

    internal static void Elect() => SharedElection.Elect(Slot);

    // The elected copy draws nothing.
    private static void Install() { }
}

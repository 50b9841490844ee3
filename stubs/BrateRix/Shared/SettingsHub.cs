// Stand-in for the settings window the BrateRix plug-ins share: compiled into the plug-in like the
// other BrateRix.Shared files. The election among the copies is the real one (SharedElection); the
// elected copy draws no window here, it keeps the offers for whoever reads them.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace BrateRix.Shared;

internal static class SettingsHub
{
    private const string Slot = "BrateRix.Shared.SettingsHub";


    /// <summary>Offers this plug-in's settings and this copy's window; hookA to hookC are left null by FarLands.</summary>
    internal static void Offer(int version, string guid, string name, string pluginVersion, ConfigFile config,
        string[] sections, object hookA, object hookB, object hookC, Dictionary<string, string> words,
        Func<string, string, string> defaults, int[] colours, int size, string look)
    {
        SharedElection.Offers(Slot).Add(new object[] { version, guid, (Action)Install, name, pluginVersion, config,
            sections, words, defaults, colours, size, look });
    }

    internal static void Elect() => SharedElection.Elect(Slot);

    // The elected copy draws no window.
    private static void Install() { }
}

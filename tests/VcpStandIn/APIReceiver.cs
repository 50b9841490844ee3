// Stand-in for the community patch mod's plug-in API, for the tests: only the members FarLands
// calls, keeping each fix's state (1 on, 2 turned off).
using System.Collections.Generic;

namespace ValheimCommunityPatch
{
    public static class APIReceiver
    {
        public static readonly Dictionary<string, int> States = new Dictionary<string, int> { ["PieceRenderBatchPatch"] = 1 };
        public static int GetApiVersion() => 1;
        public static int GetFixState(string fix) => States.TryGetValue(fix, out var state) ? state : 0;
        public static bool CanDisableFix(string fix) => States.ContainsKey(fix);
        public static bool DisableFix(string fix, string reason) { States[fix] = 2; return true; }
    }
}

using System;
using System.Collections.Generic;

namespace FarLands;

/// <summary>
/// Trees seen in the world, set onto the far land's ground.
/// </summary>
public static class SeenLand
{
  /// <summary>One zone's trees, each kept at its height above the ground it was seen on.</summary>
  public static List<TreeInstance> OnFarLand(IVegetationWorld world, int zoneX, int zoneZ,
    List<SeenTree> seen, EditMap? edits)
  {
    var resting = new List<TreeInstance>(seen.Count);
    ZoneLand? ground = null;                  // made once per zone, when first needed
    foreach (var s in seen)
    {
      var t = s.Tree;
      if (!float.IsNaN(s.Ground))             // trees with no recorded ground keep their height
      {
        // A tree seen 5 above ground 100, set on far ground 80 with no deltas, ends at 85.
        float above = t.Y - s.Ground;
        // Built at most once, and only when some tree has a recorded ground.
        var step = ground ?? (ground = new ZoneLand(world, zoneX, zoneZ));
        // Without an edit map, edits add nothing.
        t.Y = above + step.Height(t.X, t.Z) + (edits?.Delta(t.X, t.Z) ?? 0f) + FarLandsLand.Delta(t.X, t.Z, 0f);
      }
      resting.Add(t);
    }
    return resting;
  }

  /// <summary>Every zone's trees, by zone.</summary>
  public static Dictionary<(int zoneX, int zoneZ), List<TreeInstance>> OnFarLand(
    IVegetationWorld world, Dictionary<(int zoneX, int zoneZ), List<SeenTree>> zones, EditMap? edits)
  {
    var resting = new Dictionary<(int, int), List<TreeInstance>>(zones.Count);
    foreach (var kv in zones)
      resting[kv.Key] = OnFarLand(world, kv.Key.zoneX, kv.Key.zoneZ, kv.Value, edits);
    return resting;
  }
}

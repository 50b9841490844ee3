/*
 * Places recorded trees back on the terrain as it is now, zone by zone. A tree whose ground height
 * was recorded keeps its height above that ground, added to the current terrain height, the edit
 * map's change and the FarLandsLand change; a tree whose ground is NaN keeps its recorded height.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarLands
{
    // trees kept from a packed record, put back on the land as it is now: a
    // tree with a recorded ground keeps its height above that ground, a tree
    // without one stays where it was recorded
    public static class SeenLand
    {
        // every zone's
        public static Dictionary<(int x, int z), List<TreeInstance>> OnFarLand(
            IVegetationWorld world, Dictionary<(int x, int z), List<SeenTree>> zones,
            EditMap edits)
        {
            // Every zone gets an entry, even one whose list is empty.
            var result = new Dictionary<(int x, int z), List<TreeInstance>>(zones.Count);
            foreach (var zone in zones)
                result[zone.Key] = OnFarLand(world, zone.Key.x, zone.Key.z,
                    zone.Value, edits);
            return result;
        }

        // one packed snapshot's, at its zone and on this render's land
        public static List<TreeInstance> OnFarLand(
            IVegetationWorld world, int zoneX, int zoneZ, List<SeenTree> seen,
            EditMap edits)
        {
            var result = new List<TreeInstance>(seen.Count);
            // Created only when a tree in this zone has a recorded ground, and then only once for
            // all of them.
            ZoneLand zone = null;
            foreach (var s in seen)
            {
                var tree = s.Tree;
                // NaN marks a tree recorded without a ground.
                if (!float.IsNaN(s.Ground))
                {
                    var stand = tree.Y - s.Ground;
                    if (zone == null)
                        zone = new ZoneLand(world, zoneX, zoneZ);
                    // A tree recorded at Y 105 on ground 100 stands 5 above it; with the land now
                    // at 98 and an edit change of 1, it goes to 104; without an edit map, that
                    // change counts as 0.
                    tree.Y = stand + zone.Height(tree.X, tree.Z)
                        + (edits?.Delta(tree.X, tree.Z) ?? 0f)
                        + FarLandsLand.Delta(tree.X, tree.Z, 0f);
                }
                result.Add(tree);
            }
            return result;
        }
    }
}

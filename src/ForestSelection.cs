/*
 * Lists level-0 cells near a point. It scans the square of grid indices that bounds the radius and
 * keeps cells whose TileGrid.Distance from the point is within the radius and whose distance from
 * the origin is within the world radius. The result is sorted nearest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FarLands
{
    /// <summary>
    /// The level-0 forest cells within a radius of a point.
    /// </summary>
    public static class ForestSelection
    {
        /// <summary>The in-world cells within <paramref name="distance"/> of <paramref name="cx"/>, <paramref name="cz"/>, nearest first.</summary>
        public static List<TileKey> Cells(float cx, float cz, float distance)
        {
            var cells = new List<TileKey>();
            // A zero or negative radius returns an empty list.
            if (distance <= 0f) return cells;

            float size = TileGrid.Size(0);
            // Floor keeps negative coordinates in the right cell. Example: cx 0 with a distance of
            // one cell size gives indices -1 to 1, so nine candidates.
            int minX = (int)Math.Floor((cx - distance) / size), maxX = (int)Math.Floor((cx + distance) / size);
            int minZ = (int)Math.Floor((cz - distance) / size), maxZ = (int)Math.Floor((cz + distance) / size);
            for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                var key = new TileKey(0, x, z);
                if (TileGrid.Distance(key, cx, cz) <= distance && TileGrid.Distance(key, 0, 0) <= TileGrid.WorldRadius)
                    cells.Add(key);
            }

            // OrderBy is stable, so cells at equal distance stay in scan order, x then z.
            return cells.OrderBy(k => TileGrid.Distance(k, cx, cz)).ToList();
        }
    }
}

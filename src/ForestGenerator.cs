/*
 * Builds a fresh ForestCell by planting each of its 64 zones through VegetationRules.PlaceTrees,
 * in parallel when Parallelism allows. The zones are then joined in index order. The result has no
 * observed zones and clearings 0.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FarLands
{
    /// <summary>
    /// Plants a forest cell's records zone by zone.
    /// </summary>
    public static class ForestGenerator
    {
        public const int Version = 8;

        /// <summary>
        /// How many threads plant a cell's zones.
        /// </summary>
        public static int Parallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));

        public static ForestCell Generate(TileKey cell, IReadOnlyList<VegetationRule> rules,
                                          IVegetationWorld world, int worldSeed)
        {
            var perZone = new List<TreeInstance>[8 * 8];
            Action<int> act = i =>
            {
                // Index i = z × 8 + x, the same order as ForestCell.ZoneBit. Example: i 10 in cell
                // (1, 0) is zone (10, 1).
                int zx = cell.X * 8 + i % 8, zz = cell.Z * 8 + i / 8;
                // Zones outside the world's radius get no trees.
                float zxm = zx * 64f, zzm = zz * 64f;
                // Measured at the zone centre, (zx × 64, zz × 64).
                if (Math.Sqrt(zxm * zxm + zzm * zzm) > TileGrid.WorldRadius) return;
                var into = new List<TreeInstance>();
                VegetationRules.PlaceTrees(zx, zz, rules, world, worldSeed, into);
                // Each call writes only its own slot, so threads need no lock. When Parallelism is
                // above 1, rules and world are called from several threads at once.
                perZone[i] = into;
            };
            if (Parallelism > 1) Parallel.For(0, perZone.Length, new ParallelOptions { MaxDegreeOfParallelism = Parallelism }, act);
            else for (int i = 0; i < perZone.Length; act(i), i++) ;
            var trees = new List<TreeInstance>();
            // Null slots are zones outside the world. Joining in slot order keeps the record order
            // the same whichever thread finished first.
            foreach (var z in perZone) if (z != null) trees.AddRange(z);
            return new ForestCell(cell, trees.ToArray(), 0);
        }
    }
}

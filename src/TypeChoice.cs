/*
 * Scores object types and keeps the heaviest few. Pick drops non-positive weights, ranks by weight
 * with ties broken by name, takes at most max, then returns them in name order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FarLands {
    public static class TypeChoice {
        public static List<string> Pick(IDictionary<string, double> weights, int max) {
            return weights.Where(w => w.Value > 0)
                .OrderByDescending(w => w.Value)
                .ThenBy(w => w.Key, StringComparer.Ordinal)
                .Take(max)
                .Select(w => w.Key)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }

        public static double Weight(bool enable, int biome, float min, float max, int groupMin, int groupMax) {
            if (!enable || biome == 0 || max <= 0f) return 0.0;
            // With min 1.5, max 4, groupMin 0 and groupMax 3 the result is (1 + 4) * 0.5 * (1 + 3)
            // * 0.5 = 5.
            var typical = max < 1f ? max : ((int)min + (int)max) * 0.5;
            return typical * (Math.Max(1, groupMin) + Math.Max(1, groupMax)) * 0.5;
        }
    }
}

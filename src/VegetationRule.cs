/*
 * Holds one placed object's generation settings and fingerprints a list of them. Hash writes every
 * field of each rule, in list order, as text joined by '|' with a newline after each rule, then
 * passes the whole string to StableHash.Of, so reordering the rules or changing any field changes
 * the text hashed. A field added to the class enters the fingerprint only if it is also added to
 * that list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FarLands {
    // One prefab the world places, with what the generation reads about it; a scaled instance
    // is a value copy.
    public sealed class VegetationRule {
        public int TreeType = -1;
        public string Name;
        public string PrefabName;
        public string AltBiomeParent;
        public int PrefabHash;
        public bool Enable = true;
        public bool ForcePlacement;
        public bool SnapToWater;
        public bool InForest;
        public bool BlockCheck = true;
        public bool SurroundCheckVegetation;
        public int DrawsOnMake = 1;

        public Footprint Footprint;

        public float Min;
        public float Max = 10f;
        public float ScaleMin = 1f;
        public float ScaleMax = 1f;
        public float RandTilt;
        public float ChanceToUseGroundTilt;
        public int Biome;
        public int BiomeArea = 3;
        public float MinAltitude = -1000f;
        public float MaxAltitude = 1000f;
        public float MinVegetation;
        public float MaxVegetation;
        public float SurroundCheckDistance = 20f;
        public float SurroundBetterThanAverage;
        public int SurroundCheckLayers = 2;
        public float MinOceanDepth;
        public float MaxOceanDepth;
        public float MinTilt;
        public float MaxTilt = 90f;
        public float TerrainDeltaRadius;
        public float MaxTerrainDelta = 2f;
        public float MinTerrainDelta;
        public float GroundOffset;
        public float GroupRadius;
        public float MinDistanceFromCenter;
        public float MaxDistanceFromCenter;
        public float ForestThresholdMin;
        public float ForestThresholdMax = 1f;
        public int GroupSizeMin = 1;
        public int GroupSizeMax = 1;

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the same Footprint object, so changing that
        /// object through one rule changes what the other sees; the numeric fields and strings can
        /// be changed on the copy alone.
        /// </summary>
        public VegetationRule Copy() { return (VegetationRule)MemberwiseClone(); }

        public static int Hash(IEnumerable<VegetationRule> rules) {
            var sb = new StringBuilder();
            // A null AltBiomeParent is written as "\x1" rather than as nothing, so null and an
            // empty string give different text; a null Footprint becomes "-", otherwise it enters
            // only through its ToString text.
            foreach (var r in rules)
                sb.Append(string.Join("|", new object[] {
                    r.Name, r.PrefabName, r.AltBiomeParent ?? "\x1", r.PrefabHash, r.TreeType, r.Enable,
                    r.ForcePlacement, r.SnapToWater, r.InForest, r.SurroundCheckVegetation,
                    F(r.Min), F(r.Max), F(r.ScaleMin), F(r.ScaleMax), F(r.RandTilt), F(r.ChanceToUseGroundTilt),
                    r.Biome, r.BiomeArea, F(r.MinAltitude), F(r.MaxAltitude), F(r.MinVegetation), F(r.MaxVegetation),
                    F(r.SurroundCheckDistance), F(r.SurroundBetterThanAverage), r.SurroundCheckLayers,
                    F(r.MinOceanDepth), F(r.MaxOceanDepth), F(r.MinTilt), F(r.MaxTilt),
                    F(r.TerrainDeltaRadius), F(r.MaxTerrainDelta), F(r.MinTerrainDelta), F(r.GroundOffset),
                    F(r.GroupRadius), F(r.MinDistanceFromCenter), F(r.MaxDistanceFromCenter),
                    F(r.ForestThresholdMin), F(r.ForestThresholdMax),
                    r.GroupSizeMin, r.GroupSizeMax, r.BlockCheck, r.DrawsOnMake,
                    r.Footprint != null ? r.Footprint.ToString() : "-"})).Append('\n');
            // Fields appear in a fixed order that differs from their declaration order; moving one
            // in the list changes every fingerprint even when no value does.
            return StableHash.Of(sb.ToString());
        }

        /// <summary>
        /// The "R" round-trip format keeps distinct float values as distinct text, and the
        /// invariant culture keeps the decimal point a dot, so 1.5 never becomes "1,5" on another
        /// machine.
        /// </summary>
        static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    }
}

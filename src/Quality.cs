/*
 * Describes the graphics settings as one value type and compares them with tolerances, so floats
 * read back from a file still match. QualityPresets gives the values of each preset, finds which
 * preset a set of values is, fills in the values an older file lacks, and on load decides whether
 * a saved preset should be applied again.
 */
using System;

namespace FarLands
{
    // the graphics values a preset or the custom settings are made of
    public readonly struct QualityValues : IEquatable<QualityValues>
    {
        public readonly float TerrainDistance;
        public readonly float ForestDistance;
        public readonly float TerrainDetail;
        public readonly float TreeModelDistance;
        public readonly int ImpostorResolution;
        public readonly int NearDetail;
        public readonly bool SmoothImpostors;
        public readonly float BuildingDistance;

        public QualityValues(float terrainDistance, float forestDistance,
            float terrainDetail, int impostorResolution, bool smoothImpostors,
            float treeModelDistance, int nearDetail = 4,
            float buildingDistance = 2500f)
        {
            TerrainDistance = terrainDistance;
            ForestDistance = forestDistance;
            TerrainDetail = terrainDetail;
            ImpostorResolution = impostorResolution;
            SmoothImpostors = smoothImpostors;
            TreeModelDistance = treeModelDistance;
            NearDetail = nearDetail;
            BuildingDistance = buildingDistance;
        }

        public QualityValues WithModels(float treeModelDistance)
            => new QualityValues(TerrainDistance, ForestDistance, TerrainDetail,
                ImpostorResolution, SmoothImpostors, treeModelDistance, NearDetail,
                BuildingDistance);

        public QualityValues WithNear(int nearDetail)
            => new QualityValues(TerrainDistance, ForestDistance, TerrainDetail,
                ImpostorResolution, SmoothImpostors, TreeModelDistance, nearDetail,
                BuildingDistance);

        public QualityValues WithBuildings(float buildingDistance)
            => new QualityValues(TerrainDistance, ForestDistance, TerrainDetail,
                ImpostorResolution, SmoothImpostors, TreeModelDistance, NearDetail,
                buildingDistance);

        // equal within small tolerances, so values read back from a saved
        // config still match
        public bool Equals(QualityValues o) =>
            Math.Abs(TerrainDistance - o.TerrainDistance) < 0.5f
            && Math.Abs(ForestDistance - o.ForestDistance) < 0.5f
            && Math.Abs(TerrainDetail - o.TerrainDetail) < 0.005f
            && ImpostorResolution == o.ImpostorResolution
            && SmoothImpostors == o.SmoothImpostors
            && Math.Abs(TreeModelDistance - o.TreeModelDistance) < 0.5f
            && NearDetail == o.NearDetail
            && Math.Abs(BuildingDistance - o.BuildingDistance) < 0.5f;
        public override bool Equals(object o) => o is QualityValues q && Equals(q);
        /// <summary>
        /// Only the impostor resolution, which Equals compares exactly, goes into the hash, so any
        /// two values that Equals calls equal hash alike.
        /// </summary>
        public override int GetHashCode() => ImpostorResolution;
    }

    // the values of the Low, Medium and High presets
    public static class QualityPresets
    {
        public const float LowModels = 800f;
        public const float MediumModels = 1200f;
        /// <summary>
        /// Medium and High share the model distance and near detail; they differ in terrain
        /// distance, forest distance, terrain detail and building distance.
        /// </summary>
        public const float HighModels = 1200f;
        public const int LowNear = 8;
        public const int MediumNear = 4;
        public const int HighNear = 4;
        public const float LowBuildings = 1500f;
        public const float MediumBuildings = 2500f;
        public const float HighBuildings = 3500f;


        public static QualityValues Get(Quality q)
        {
            // A Quality that is not Low or High, Custom included, gets the Medium values.
            switch (q)
            {
                case Quality.Low:
                    return new QualityValues(MediumBuildings, LowBuildings,
                        1f, 64, false, LowModels, LowNear, LowBuildings);
                case Quality.High:
                    return new QualityValues(6000f, HighBuildings, 2f, 128, true,
                        HighModels, HighNear, HighBuildings);
                default:
                    return new QualityValues(4000f, MediumBuildings, 1.4f, 128, true,
                        MediumModels, MediumNear, MediumBuildings);
            }
        }

        // the preset the values are, or Custom where they are none
        public static Quality Match(QualityValues s)
        {
            // Checked in the order Low, Medium, High, so values close enough to two presets report
            // the first.
            foreach (var q in new[] { Quality.Low, Quality.Medium, Quality.High })
                if (Get(q).Equals(s))
                    return q;
            return Quality.Custom;
        }

        // the tree model distance for a file written before it was kept
        public static float ModelsForOldFile(Quality saved,
            float terrainDistance, float forestDistance, float terrainDetail,
            int impostorResolution, bool smoothImpostors)
            => ForOldFile(saved, p => new QualityValues(terrainDistance,
                forestDistance, terrainDetail, impostorResolution,
                smoothImpostors, p.TreeModelDistance, p.NearDetail,
                p.BuildingDistance)).TreeModelDistance;

        // the preset whose values, with what an older file lacks taken from
        // the preset, are the file's; otherwise the saved preset
        public static QualityValues ForOldFile(Quality saved,
            Func<QualityValues, QualityValues> withMissingFrom)
        {
            foreach (var q in new[] { Quality.Low, Quality.Medium, Quality.High })
            {
                var p = Get(q);
                // The file's values, filled in from the preset, are compared with the preset: a
                // file with 4000, 2500, 1.4, 128 and smoothing matches Medium and so gets a model
                // distance of 1200.
                if (p.Equals(withMissingFrom(p)))
                    return p;
            }
            // When no preset matches, the missing values come from the preset the file named,
            // which is Medium for Custom.
            return Get(saved);
        }

        // values a preset had in an earlier release
        static readonly (Quality preset, QualityValues values)[] Retired =
        {
            (Quality.High, new QualityValues(6000f, 3500f, 2f, 128, true,
                1500f, 2, 3500f)),
        };

        public static Quality OnLoad(Quality saved, QualityValues current,
            out bool apply)
        {
            // With saved High and the retired High values, this gives Custom, so the check below
            // applies High again.
            var matches = Match(current);
            // the values of a retired preset keep the saved preset, which is
            // applied again
            if (matches == Quality.Custom && saved != Quality.Custom)
                foreach (var (preset, values) in Retired)
                    if (values.Equals(current))
                    {
                        apply = true;
                        return saved;
                    }
            // values that match no preset are custom; a saved preset that
            // the values match as another preset is applied
            apply = saved != Quality.Custom && matches != Quality.Custom
                && matches != saved;
            // Saved Medium with values that are Low's applies Medium; saved Custom returns
            // whatever the values match; values that match nothing return Custom without applying.
            return apply ? saved : matches;
        }
    }
}

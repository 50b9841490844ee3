using System;

namespace FarLands;

public readonly struct QualityValues : IEquatable<QualityValues>
{
  public readonly float TerrainDistance;
  public readonly float ForestDistance;
  public readonly float TerrainDetail;

  /// <summary>Beyond it trees are drawn as impostors only.</summary>
  public readonly float TreeModelDistance;

  public readonly int ImpostorResolution;
  public readonly bool SmoothImpostors;
  public readonly int NearDetail;

  /// <summary>
  /// Where a building stops being drawn as a model of its own. 2500 when not given.
  /// </summary>
  public readonly float BuildingDistance;

  public QualityValues(float terrainDistance, float forestDistance, float terrainDetail, int impostorResolution, bool smoothImpostors, float treeModelDistance, int nearDetail = 4, float buildingDistance = 2500f)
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

  public QualityValues WithModels(float treeModelDistance) => new(TerrainDistance, ForestDistance, TerrainDetail, ImpostorResolution, SmoothImpostors, treeModelDistance, NearDetail, BuildingDistance);

  public QualityValues WithNear(int nearDetail) => new(TerrainDistance, ForestDistance, TerrainDetail, ImpostorResolution, SmoothImpostors, TreeModelDistance, nearDetail, BuildingDistance);

  public QualityValues WithBuildings(float buildingDistance) => new(TerrainDistance, ForestDistance, TerrainDetail, ImpostorResolution, SmoothImpostors, TreeModelDistance, NearDetail, buildingDistance);

  /// <summary>
  /// Distances within half a metre and detail within 0.005 count as equal, so this equality is not
  /// transitive.
  /// </summary>
  public bool Equals(QualityValues o)
    => Math.Abs(TerrainDistance - o.TerrainDistance) < 0.5f
    && Math.Abs(ForestDistance - o.ForestDistance) < 0.5f
    && Math.Abs(TerrainDetail - o.TerrainDetail) < 0.005f
    && ImpostorResolution == o.ImpostorResolution
    && SmoothImpostors == o.SmoothImpostors
    && Math.Abs(TreeModelDistance - o.TreeModelDistance) < 0.5f
    && NearDetail == o.NearDetail
    && Math.Abs(BuildingDistance - o.BuildingDistance) < 0.5f;

  public override bool Equals(object? o) => o is QualityValues v && Equals(v);

  /// <summary>
  /// Only the resolution, which equal values always share; hashing the tolerant floats would let
  /// equal values hash apart.
  /// </summary>
  public override int GetHashCode() => ImpostorResolution;
}

public static class QualityPresets
{
  public const float LowModels = 800f;
  public const float MediumModels = 1200f;
  /// <summary>
  /// Medium and High share this; their other values still tell them apart.
  /// </summary>
  public const float HighModels = 1200f;

  public const int LowNear = 8;

  public const int MediumNear = 4;
  public const int HighNear = 4;

  public const float LowBuildings = 1500f;
  public const float MediumBuildings = 2500f;
  public const float HighBuildings = 3500f;

  public static QualityValues Get(Quality q) => q switch
  {
    // 64px impostors on Low: a quarter of the memory of 128.
    Quality.Low => new QualityValues(MediumBuildings, LowBuildings, 1f, 64, false, LowModels, LowNear, LowBuildings),
    Quality.High => new QualityValues(6000f, HighBuildings, 2f, 128, true, HighModels, HighNear, HighBuildings),
    _ => new QualityValues(4000f, MediumBuildings, 1.4f, 128, true, MediumModels, MediumNear, MediumBuildings),
  };

  public static Quality Match(QualityValues settings)
  {
    // Tried in this order; the first match wins.
    foreach (var q in new[] { Quality.Low, Quality.Medium, Quality.High })
      if (Get(q).Equals(settings)) return q;
    return Quality.Custom;
  }

  /// <summary>
  /// The preset loaded settings stand for, and in <paramref name="apply"/> whether the saved preset's values should be
  /// put in place of them.
  /// </summary>
  public static Quality OnLoad(Quality saved, QualityValues current, out bool apply)
  {
    // Saved High with values matching Medium: apply, High. Saved Custom: never apply, and the
    // match is returned.
    var q = Match(current);
    if (q == Quality.Custom && saved != Quality.Custom)
    {
      // Values an earlier version shipped for a preset keep the saved preset rather than counting as custom.
      foreach (var retired in Retired)
        if (retired.values.Equals(current)) { apply = true; return saved; }
    }
    apply = saved != Quality.Custom && q != Quality.Custom && q != saved;
    return apply ? saved : q;
  }

  // What an earlier version shipped for a preset.
  private static readonly (Quality quality, QualityValues values)[] Retired =
  {
    (Quality.High, new QualityValues(6000f, 3500f, 2f, 128, true, 1500f, 2, 3500f)),
  };

  /// <summary>The tree model distance for a file saved before it had one.</summary>
  public static float ModelsForOldFile(Quality saved, float terrainDistance, float forestDistance, float terrainDetail, int impostorResolution, bool smoothImpostors)
    => ForOldFile(saved, p => new QualityValues(terrainDistance, forestDistance, terrainDetail, impostorResolution, smoothImpostors, p.TreeModelDistance, p.NearDetail, p.BuildingDistance)).TreeModelDistance;

  /// <summary>
  /// The values for a file saved without some of them: the first preset that matches once its own values fill in the
  /// missing ones, and the saved preset when none does.
  /// </summary>
  public static QualityValues ForOldFile(Quality saved, Func<QualityValues, QualityValues> withMissingFrom)
  {
    foreach (var q in new[] { Quality.Low, Quality.Medium, Quality.High })
    {
      var preset = Get(q);
      // The file's known values must equal the preset once its own values fill the gaps; Low is
      // tried first.
      if (preset.Equals(withMissingFrom(preset))) return preset;
    }
    return Get(saved);
  }
}

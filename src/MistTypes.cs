/*
 * Scans the world's vegetation for prefabs holding a Mister and keeps the first entry per prefab
 * name. Each entry stores a Vector4 of radius, height and the Mister's x and z offset from the
 * prefab root. Each kept name's stable hash maps to type First plus its index, so 220 to 223.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarLands
{
  // The mist areas among the game's vegetation, at most four and sorted by name, with each one's
  // Mister radius, height and offset.

  public sealed class MistTypes
  {
    private MistTypes(List<(string, Vector4)> kinds)
    {
      _names = kinds.Select(k => k.Item1).ToArray();
      _shapes = kinds.Select(k => k.Item2).ToArray();
      for (var i = 0; i < _names.Length; i++)
        _byHash[StableHash.Of(_names[i])] = i;
    }

    public const int Max = 4;
    public const int First = 220;

    public static MistTypes FromGame()
    {
      var kinds = new Dictionary<string, Vector4>();
      foreach (var area in ZoneSystem.instance.m_vegetation)
      {
        if (area.m_prefab == null || kinds.ContainsKey(area.m_prefab.name))
          continue;
        var mister = area.m_prefab.GetComponentInChildren<Mister>(true);
        if (mister == null)
          continue;
        // The offset is taken in the prefab root's space; only its x and z are stored.
        var centre = area.m_prefab.transform.InverseTransformPoint(mister.transform.position);
        kinds[area.m_prefab.name] = new Vector4(mister.m_radius, mister.m_height, centre.x, centre.z);
        if (centre.y != 0f)
          FarLandsPlugin.Log.LogInfo(string.Format(
            "The mist area {0}'s Mister stands {1:F1} m over its foot; the far mist puts it on the foot.",
            area.m_prefab.name, centre.y));
      }
      // Ordinal sorting gives a name the same index whatever order the vegetation lists it in.
      var names = kinds.Keys.OrderBy(n => n, StringComparer.Ordinal).ToList();
      if (names.Count > Max)
      {
        FarLandsPlugin.Log.LogInfo(
          string.Format("{0} mist areas, the far mist draws {1}. Left out: ", names.Count, Max) +
          string.Join(", ", names.Skip(Max)));
        names = names.Take(Max).ToList();
      }
      return new MistTypes(names.Select(n => (n, kinds[n])).ToList());
    }

    private readonly string[] _names;
    private readonly Vector4[] _shapes;
    private readonly Dictionary<int, int> _byHash = new Dictionary<int, int>();

    public int Count { get { return _names.Length; } }

    public string Name(int kind) { return _names[kind]; }

    public Vector4 Shape(int kind) { return _shapes[kind]; }

    public int TypeOfHash(int prefabHash) =>
      _byHash.TryGetValue(prefabHash, out var kind) ? First + kind : -1;
  }
}

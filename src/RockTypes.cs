/*
 * Builds the list of far rock kinds from the game's vegetation and prefab list, then cuts each
 * kind's renderers into mesh parts. FromGame weighs the qualifying prefabs that the vegetation
 * places and keeps the top picks. It fills any remaining slots with other qualifying prefabs, and
 * the private constructor maps prefab hashes to kinds and builds Parts. A kind's type id is First
 * plus its index into the prefab array. The per-kind accessors take that index, while TypeOfHash
 * returns the id.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarLands;

/// <summary>
/// The game's big rocks and leviathans as far mesh kinds. Each kind's meshes are cut from its prefab's
/// renderers. The state a rock breaks into is kept next to it, and prefab hashes of both lead to the kind.
/// </summary>
public sealed class RockTypes : IMeshKinds
{
    /// <summary>First type id: the rocks take the ids from here on.</summary>
    public const int First = 32;

    /// <summary>The most rock kinds taken.</summary>
    public const int Max = 188;

    /// <summary>The shader every big rock and leviathan material uses.</summary>
    internal const string Shader = "Custom/StaticRock";

    /// <summary>The largest extent a big rock reaches at least.</summary>
    private const float MinSize = 6f;

    /// <summary>Prefab hashes (the rock's own and its broken state's) to their kind.</summary>
    private readonly System.Collections.Generic.Dictionary<int, int> _byHash = new();

    /// <summary>The state each rock breaks into, or null.</summary>
    private readonly UnityEngine.GameObject[] _broken;
    /// <summary>
    /// The kinds in their final order: index i is type id First + i.
    /// </summary>
    private readonly UnityEngine.GameObject[] _prefabs;

    public MeshPart[] Parts { get; }

    /// <summary>
    /// Rock kinds answer the interface with fixed values: shade 1, smoothness 0 and no snow.
    /// </summary>
    int IMeshKinds.First => First;
    float IMeshKinds.Shade => 1f;
    float IMeshKinds.Smoothness => 0f;
    bool IMeshKinds.Snow => false;

    private RockTypes(UnityEngine.GameObject[] prefabs)
    {
        _prefabs = prefabs;
        // Broken states are resolved before the loop because each kind registers both its own
        // name's hash and its broken state's hash.
        _broken = prefabs.Select(BrokenOf).ToArray();
        System.Collections.Generic.List<MeshPart> parts = new();
        for (int type = 0; type < prefabs.Length; type++)
        {
            // The dictionary indexer overwrites, so if two kinds share a hash, the later kind in
            // the array owns it.
            _byHash[StableHash.Of(prefabs[type].name)] = type;
            if (_broken[type] != null) _byHash[StableHash.Of(_broken[type].name)] = type;
            // The root's world-to-local matrix is taken once per kind and handed to MeshParts.Add
            // with each of its renderers.
            Matrix4x4 toLocal = prefabs[type].transform.worldToLocalMatrix;
            foreach (MeshRenderer renderer in Renderers(prefabs[type])) MeshParts.Add(parts, type, prefabs[type], renderer, toLocal, false);
        }
        Parts = parts.ToArray();
    }

    /// <summary>The big rocks and leviathans the game's vegetation places, picked by their weights, then the
    /// other big rock prefabs in name order, up to Max kinds.</summary>
    public static RockTypes FromGame()
    {
        // seen holds qualifying vegetation prefabs by name, weight sums their entries, and plain
        // remembers rejected names so IsBigRock is not run again for them.
        Dictionary<string, GameObject> seen = new();
        Dictionary<string, double> weight = new();
        HashSet<string> plain = new();
        foreach (ZoneSystem.ZoneVegetation zv in ZoneSystem.instance.m_vegetation)
        {
            if (zv.m_prefab == null || plain.Contains(zv.m_prefab.name)) continue;
            string name = zv.m_prefab.name;
            if (!seen.ContainsKey(name))
            {
                // The first entry of a name decides whether it qualifies; later entries of the
                // same prefab only add weight.
                if (!IsBigRock(zv.m_prefab) && !IsLeviathan(zv.m_prefab)) { plain.Add(name); continue; }
                seen[name] = zv.m_prefab;
                weight[name] = 0;
            }
            // A rock listed twice, say in two biomes, gets both entries' weights summed under one
            // name.
            weight[name] += TypeChoice.Weight(zv.m_enable, (int)zv.m_biome, zv.m_min, zv.m_max, zv.m_groupSizeMin, zv.m_groupSizeMax);
        }
        // Pick returns names, which are mapped back to their prefabs.
        GameObject[] big = TypeChoice.Pick(weight, Max).Select(n => seen[n]).ToArray();
        // Every qualifying vegetation rock is in seen, so rocks that Pick dropped do not come back
        // here. Mineable rocks are left out, ordinal name order keeps the choice stable, and only
        // the slots left under Max are filled.
        GameObject[] left = ZNetScene.instance.m_prefabs
            .Where(p => p != null && !seen.ContainsKey(p.name) && p.GetComponent<MineRock5>() == null && p.GetComponent<MineRock>() == null && IsBigRock(p))
            .OrderBy(p => p.name, System.StringComparer.Ordinal).Take(Max - big.Length).ToArray();
        // Picked kinds come first, then the fill-ins, and ids follow this order.
        return new RockTypes([.. big, .. left]);
    }

    public int Count => _prefabs.Length;

    public string Name(int rock) => _prefabs[rock].name;
    public GameObject Prefab(int rock) => _prefabs[rock];

    /// <summary>The state the rock breaks into, or null.</summary>
    public GameObject Broken(int rock) => _broken[rock];
    /// <summary>
    /// A prefab without a ZNetView counts as not distant.
    /// </summary>
    public bool Distant(int rock) => _prefabs[rock].GetComponent<ZNetView>()?.m_distant ?? false;

    /// <summary>Whether the kind is a leviathan.</summary>
    public bool Leviathan(int rock) => _prefabs[rock].GetComponent<Leviathan>() != null;

    /// <summary>
    /// The type id of the rock a prefab hash belongs to (the rock's own or its broken state's), or -1.
    /// </summary>
    public int TypeOfHash(int prefabHash)
    {
        // Example: the kind at index 3 gives id 35; an unknown hash gives -1.
        return _byHash.TryGetValue(prefabHash, out int rock) ? First + rock : -1;
    }

    /// <summary>
    /// Only a destroyed-state spawn that carries MineRock5 counts. Both prefabs must have a
    /// ZNetView with the same m_distant flag, otherwise the rock has no broken state.
    /// </summary>
    private static GameObject BrokenOf(GameObject rock)
    {
        GameObject broken = rock.GetComponent<Destructible>()?.m_spawnWhenDestroyed;
        if (broken == null || broken.GetComponent<MineRock5>() == null) return null;
        ZNetView a = rock.GetComponent<ZNetView>();
        ZNetView b = broken.GetComponent<ZNetView>();
        return a != null && b != null && a.m_distant == b.m_distant ? broken : null;
    }

    /// <summary>
    /// The true arguments search inactive children too, so any tree, hover text, pickable, drop,
    /// wear or rigidbody anywhere in the prefab rejects it. Every material must use the rock
    /// shader, and the largest extent must reach MinSize: a size of (4, 8, 5) passes on its 8.
    /// </summary>
    internal static bool IsBigRock(GameObject prefab)
    {
        if (prefab.GetComponent<TreeBase>() != null || prefab.GetComponentInChildren<HoverText>(true) != null || prefab.GetComponentInChildren<Pickable>(true) != null
            || prefab.GetComponentInChildren<DropOnDestroyed>(true) != null || prefab.GetComponentInChildren<WearNTear>(true) != null || prefab.GetComponentInChildren<Rigidbody>(true) != null) return false;
        System.Collections.Generic.List<MeshRenderer> renderers = Renderers(prefab);
        // A material with no shader also rejects the prefab.
        if (renderers.Count == 0 || renderers.Any(r => r.sharedMaterials.Any(m => m.shader == null || m.shader.name != Shader))) return false;
        Vector3 size = PrefabParts.Size(prefab, renderers);
        return Mathf.Max(size.x, size.z, size.y) >= MinSize;
    }

    /// <summary>
    /// Leviathans need every material on the rock shader but have no size limit.
    /// </summary>
    private static bool IsLeviathan(GameObject prefab)
    {
        if (prefab.GetComponent<Leviathan>() == null) return false;
        System.Collections.Generic.List<MeshRenderer> renderers = Renderers(prefab);
        return renderers.Count > 0 && renderers.All(r => r.sharedMaterials.All(m => m.shader != null && m.shader.name == Shader));
    }

    private static System.Collections.Generic.List<MeshRenderer> Renderers(GameObject prefab)
    {
        return PrefabParts.Lod(prefab, prefab.GetComponent<Leviathan>() != null);
    }
}

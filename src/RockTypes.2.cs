using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarLands;

/// <summary>The rocks the far land draws, taken from the prefabs the game's zone
/// system places: big rocks with the rock shader, none of them trees, pickables,
/// pieces or physics objects, weighted the way the world spreads them.</summary>
public sealed class RockTypes : IMeshKinds
{
    /// <summary>The kind number of the first rock.</summary>
    public const int First = 32;
    /// <summary>
    /// At most this many rocks are picked, so with First at 32 the kinds run from 32 to 219.
    /// </summary>
    public const int Max = 188;
    /// <summary>The shader of the rocks' own material.</summary>
    internal const string Shader = "Custom/StaticRock";
    // The least size of a rock, its longest side, to be drawn far away.
    private const float MinSize = 6f;
    private readonly GameObject[] _prefabs;
    private readonly GameObject[] _broken;
    public MeshPart[] Parts { get; }
    int IMeshKinds.First => First;
    float IMeshKinds.Shade => 1f;
    float IMeshKinds.Smoothness => 0f;
    bool IMeshKinds.Snow => false;
    /// <summary>
    /// Maps a prefab name's hash to its index. A broken pile's hash maps to the rock's index, so a
    /// worked-down rock keeps its kind. If two rocks share a pile, the later one wins.
    /// </summary>
    private readonly Dictionary<int, int> _byHash = [];

    private RockTypes(GameObject[] prefabs)
    {
        _prefabs = prefabs;
        // Runs parallel to _prefabs, with null where a rock has no usable pile.
        _broken = prefabs.Select(BrokenOf).ToArray();
        List<MeshPart> parts = [];
        for (int i = 0; i < prefabs.Length; i++)
        {
            _byHash[StableHash.Of(prefabs[i].name)] = i;
            if (_broken[i] != null)
                _byHash[StableHash.Of(_broken[i].name)] = i;
            Matrix4x4 toLocal = prefabs[i].transform.worldToLocalMatrix;
            // Parts carry the index i and are measured in the prefab's own frame.
            foreach (MeshRenderer r in Renderers(prefabs[i]))
                MeshParts.Add(parts, i, prefabs[i], r, toLocal, false);
        }
        Parts = parts.ToArray();
    }

    /// <summary>The game's own big rocks, as the zone system lists them, each
    /// weighted by every entry that places it, the most placed ones picked.</summary>
    public static RockTypes FromGame()
    {
        Dictionary<string, GameObject> seen = [];
        Dictionary<string, double> chance = [];
        // A name already found not to be a big rock.
        HashSet<string> refused = [];
        foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation)
        {
            // Null prefabs are skipped, and names already rejected skip the costly checks.
            if (v.m_prefab == null || refused.Contains(v.m_prefab.name)) continue;
            string name = v.m_prefab.name;
            // The first object seen under a name is the one kept. Later entries of the same name
            // only add weight.
            if (!seen.ContainsKey(name))
            {
                if (!IsBigRock(v.m_prefab))
                {
                    refused.Add(name);
                    continue;
                }
                seen[name] = v.m_prefab;
                chance[name] = 0;
            }
            // The weight sums over every entry that places the name.
            chance[name] += TypeChoice.Weight(v.m_enable, (int)v.m_biome,
                v.m_min, v.m_max, v.m_groupSizeMin, v.m_groupSizeMax);
        }
        GameObject[] picked = TypeChoice.Pick(chance, Max)
            .Select(n => seen[n]).ToArray();
        return new RockTypes(picked);
    }

    public int Count => _prefabs.Length;
    public string Name(int rock) => _prefabs[rock].name;
    public GameObject Prefab(int rock) => _prefabs[rock];
    public GameObject Broken(int rock) => _broken[rock];
    /// <summary>Whether the rock's net view is a distant one.</summary>
    public bool Distant(int rock) => _prefabs[rock].GetComponent<ZNetView>()?.m_distant ?? false;
    /// <summary>The kind of a game-made object by its prefab's hash; -1 when its
    /// name is not a type's.</summary>
    public int TypeOfHash(int prefabHash) =>
        _byHash.TryGetValue(prefabHash, out int type) ? First + type : -1;

    // The rock a prefab turns to when the player works it down: its Destructible
    // spawns a MineRock5 pile, whose net view must be as distant as the rock's.
    private static GameObject BrokenOf(GameObject rock)
    {
        GameObject pile = rock.GetComponent<Destructible>()?.m_spawnWhenDestroyed;
        if (pile == null || pile.GetComponent<MineRock5>() == null) return null;
        ZNetView made = rock.GetComponent<ZNetView>(), brokenView = pile.GetComponent<ZNetView>();
        // When the rock and its pile differ in whether their net view is distant, the rock gets no
        // broken form.
        if (made == null || brokenView == null || made.m_distant != brokenView.m_distant)
            return null;
        return pile;
    }

    // A big rock: no tree, hover text, pickable, drop, piece or rigid body, drawn
    // with the rock shader only and at least MinSize along its longest side.
    internal static bool IsBigRock(GameObject prefab)
    {
        if (prefab.GetComponent<TreeBase>() != null) return false;
        if (prefab.GetComponentInChildren<HoverText>(true) != null) return false;
        if (prefab.GetComponentInChildren<Pickable>(true) != null) return false;
        if (prefab.GetComponentInChildren<DropOnDestroyed>(true) != null) return false;
        if (prefab.GetComponentInChildren<WearNTear>(true)) return false;
        if (prefab.GetComponentInChildren<Rigidbody>(true) != null) return false;
        List<MeshRenderer> drawn = Renderers(prefab);
        // Every material of every part must use the rock shader. Drawable has already excluded
        // null materials.
        if (drawn.Count == 0 || drawn.Any(r => r.sharedMaterials.Any(
            m => m.shader == null || m.shader.name != Shader))) return false;
        Vector3 size = PrefabParts.Size(prefab, drawn);
        // The longest of the three sides decides. The height runs from the origin to the top, so a
        // rock 5 wide, 4 deep and topping out at 7 passes.
        return Mathf.Max(size.x, size.z, size.y) >= MinSize;
    }

    /// <summary>The drawable parts of a prefab: its first level of detail that has
    /// any.</summary>
    private static List<MeshRenderer> Renderers(GameObject prefab) =>
        PrefabParts.Lod(prefab, false);
}

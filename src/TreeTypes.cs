using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarLands
{
    // The kinds of plant the far forest draws, one index per kind. They are chosen from the world's own
    // vegetation placements by their components and shape. Nothing is listed by name, so a new build
    // supplies them.
    public sealed class TreeTypes
    {
        /// <summary>
        /// At most this many kinds are kept in one set. Choose logs the others, which the game
        /// places less of, as left out.
        /// </summary>
        public const int Max = 32;

        /// <summary>
        /// With Max at 32, understorey types run from 224 to 255 in the shared type space.
        /// </summary>
        public const int UnderstoreyFirst = 224;
        private readonly GameObject[] _prefabs;
        private readonly int[] _layers;
        private readonly float[] _scales;

        // The least height at which a plant that cannot be cut is drawn far off as a tree (see IsBigPlant).
        public const float BigPlantHeight = 8f;

        // The fewest triangles one whole copy may carry to be drawn far off.
        private const int MinPlantTriangles = 32;

        // The least height of an understorey plant (see IsUnderstorey).
        public const float UnderstoreyHeight = 1.5f;

        internal const string VegetationShader = "Custom/Vegetation";

        public int First { get; }

        // By prefab hash, so a placed instance can say which kind it is.
        private readonly Dictionary<int, int> _byHash = new Dictionary<int, int>();

        private TreeTypes(GameObject[] prefabs, int first, Dictionary<string, float> scales)
        {
            _prefabs = prefabs;
            First = first;
            _layers = new int[prefabs.Length];
            _scales = new float[prefabs.Length];
            for (int i = 0; i < prefabs.Length; i++)
            {
                // Names are unique here, but if two names hashed alike the later index would win.
                _byHash[StableHash.Of(prefabs[i].name)] = i;
                _layers[i] = PrefabParts.Layer(prefabs[i]);
                // A kind with no enabled placement, or a scale that is not positive, falls back to
                // 1.
                _scales[i] = scales.TryGetValue(prefabs[i].name, out float s) && s > 0f ? s : 1f;
            }
        }

        // The trees, and the big plants that cannot be cut, chosen from the game's own vegetation.
        public static TreeTypes FromGame()
        {
            List<string> plants = new List<string>();
            // Only the big plants are listed, so the log names what is drawn as a tree without
            // being one.
            TreeTypes types = Choose(p =>
            {
                if (p.GetComponent<TreeBase>())
                    return true;
                if (!IsBigPlant(p))
                    return false;

                plants.Add(p.name);
                return true;
            }, 0, "tree types; the far forest draws");

            if (plants.Count > 0)
                FarLandsPlugin.Log.LogInfo("Big plants that cannot be cut, drawn far off as trees: " + string.Join(", ", plants));
            return types;
        }

        // The lower plants drawn far off, numbered after the forest's and the rocks' types.
        public static TreeTypes Understorey()
        {
            TreeTypes plants = Choose((System.Func<GameObject, bool>)IsUnderstorey, UnderstoreyFirst, "understorey types; the far understorey draws");
            if (plants.Count > 0)
                FarLandsPlugin.Log.LogInfo("The far understorey: " + string.Join(", ", plants._prefabs.Select(p => p.name)));
            return plants;
        }

        private static TreeTypes Choose(System.Func<GameObject, bool> wanted, int first, string leftOut)
        {
            Dictionary<string, GameObject> seen = new Dictionary<string, GameObject>();
            Dictionary<string, double> weight = new Dictionary<string, double>();
            Dictionary<string, float> scale = new Dictionary<string, float>();
            HashSet<string> skipped = new HashSet<string>();
            foreach (ZoneSystem.ZoneVegetation vegetation in ZoneSystem.instance.m_vegetation)
            {
                GameObject p = vegetation.m_prefab;
                // A prefab that is rejected once is not tested again, so the costly checks run
                // once per name.
                if (p == null || skipped.Contains(p.name))
                    continue;

                string name = p.name;
                if (!seen.ContainsKey(name))
                {
                    if (!wanted(p))
                    {
                        skipped.Add(name);
                        continue;
                    }

                    seen[name] = p;
                    weight[name] = 0.0;
                }

                // Every placement of the same prefab adds to one weight. m_enable is passed on
                // rather than filtered here.
                weight[name] += TypeChoice.Weight(vegetation.m_enable, (int)vegetation.m_biome,
                    vegetation.m_min, vegetation.m_max, vegetation.m_groupSizeMin, vegetation.m_groupSizeMax);
                if (vegetation.m_enable)
                    scale[name] = Mathf.Max(scale.TryGetValue(name, out float s) ? s : 0f,
                                            vegetation.m_scaleMax, vegetation.m_scaleMin);
            }

            List<string> order = TypeChoice.Pick(weight, Max);
            if (seen.Count > order.Count)
            {
                FarLandsPlugin.Log.LogInfo($"{seen.Count} {leftOut} {order.Count}, those the game places most of. Left out: " +
                    string.Join(", ", seen.Keys.Except(order).OrderBy(n => n, System.StringComparer.Ordinal)));
            }
            // A kind's index is its position in the picked order.
            return new TreeTypes(order.Select(n => seen[n]).ToArray(), first, scale);
        }

        // A tall plant that is not a tree: nothing to hover, pick, build or knock about, no rock shading,
        // enough triangles and at least BigPlantHeight tall.
        internal static bool IsBigPlant(GameObject prefab)
        {
            // Anything that can be hovered, picked, built or knocked about is left to the near
            // world.
            if (prefab.GetComponentInChildren<HoverText>(true) != null
                || prefab.GetComponentInChildren<Pickable>(true) != null
                || prefab.GetComponentInChildren<WearNTear>(true) != null
                || prefab.GetComponentInChildren<Rigidbody>(true) != null)
            {
                return false;
            }

            var sheets = PrefabParts.Lod(prefab, false);
            // A material with no shader rejects the plant, as does rock shading.
            if (sheets.Count == 0 || sheets.Any(r => r.sharedMaterials.Any(m => m.shader == null || m.shader.name == "Custom/StaticRock")))
                return false;

            // Triangles are summed over every renderer Lod returns, so this is one whole copy.
            if (sheets.Sum(r => Triangles(r.GetComponent<MeshFilter>().sharedMesh)) < MinPlantTriangles)
                return false;

            return PrefabParts.Size(prefab, sheets).y >= BigPlantHeight;
        }

        // A lower plant drawn with the game's vegetation shader: not a tree, big plant or rock, nothing to
        // pick, build or knock about, enough triangles and at least UnderstoreyHeight tall.
        internal static bool IsUnderstorey(GameObject prefab)
        {
            // Whatever the tree, big plant or big rock sets accept is refused here, so a prefab is
            // never in two of them.
            if (prefab.GetComponent<TreeBase>() || IsBigPlant(prefab) || RockTypes.IsBigRock(prefab)
                || prefab.GetComponentInChildren<Pickable>(true) != null
                || prefab.GetComponentInChildren<WearNTear>(true) != null
                || prefab.GetComponentInChildren<Rigidbody>(true) != null)
            {
                return false;
            }

            var sheets = PrefabParts.Lod(prefab, false);
            // Every material slot must use the vegetation shader; one empty slot or other shader
            // rejects the plant.
            if (sheets.Count == 0
                || sheets.Any(r => r.sharedMaterials.Any(
                    m => m == null || m.shader == null || m.shader.name != VegetationShader)))
            {
                return false;
            }

            if (sheets.Sum(r => Triangles(r.GetComponent<MeshFilter>().sharedMesh)) < MinPlantTriangles)
                return false;

            return PrefabParts.Size(prefab, sheets).y >= UnderstoreyHeight;
        }

        private static long Triangles(Mesh mesh)
        {
            long t = 0;
            for (int i = 0; i < mesh.subMeshCount; i++)
                t += mesh.GetIndexCount(i) / 3;
            return t;
        }

        public int Count => _prefabs.Length;

        public string Name(int type) => _prefabs[type].name;

        public GameObject Prefab(int type) => _prefabs[type];

        public float MaxScale(int type) => _scales[type];

        /// <summary>
        /// This is false when the prefab has no ZNetView.
        /// </summary>
        public bool Distant(int type) => _prefabs[type].GetComponent<ZNetView>()?.m_distant == true;

        public int Layer(int type) => _layers[type];

        // A kind's index in this set by its prefab's hash, or -1.
        public int IndexOfHash(int prefabHash) => _byHash.TryGetValue(prefabHash, out int type) ? type : -1;

        // Its type in the forest's space rather than this set's own, or -1.
        public int TypeOfHash(int prefabHash) => _byHash.TryGetValue(prefabHash, out int type) ? First + type : -1;
    }
}

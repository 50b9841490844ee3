/*
 * Answers the vegetation layout's questions about the world by passing them to the WorldGenerator:
 * the biome at a point, a biome's height with the alpha of its mask colour as the vegetation mask,
 * the forest factor, and the alternative biomes of a point's sector, both as a yes or no for one
 * vegetation name and as a hash. Rules walks ZoneSystem's vegetation list in order. It gives each
 * placement a drawn type from the first type set that knows its prefab's name hash, and keeps the
 * placement only if it has that type or a collider footprint. Each prefab's footprint is computed
 * once and reused by all of its placements.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FarLands
{
    // The game's world generator as the vegetation layout reads it (VegetationLayout): biomes, biome
    // heights with their vegetation mask, the forest factor and the alternative biomes of a sector, and
    // the game's vegetation placements turned into rules.
    public sealed class VegetationWorld : IVegetationWorld
    {
        /// <summary>
        /// Only colliders on these layers add to a footprint; colliders on any other layer are
        /// skipped.
        /// </summary>
        private static readonly int BlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

        private readonly WorldGenerator _world;

        public VegetationWorld(WorldGenerator world) => _world = world;

        public int Biome(float x, float z)
            => (int)_world.GetBiome(x, z, 0.02f, false);

        public float BiomeHeight(int biome, float x, float z, out float vegetationMask)
        {
            float height = _world.GetBiomeHeight((Heightmap.Biome)biome, x, z, out Color mask, false, true);
            // The vegetation mask is the alpha channel of the mask colour that the generator
            // returns.
            vegetationMask = mask.a;
            return height;
        }

        public float ForestFactor(float x, float z)
            => WorldGenerator.GetForestFactor(new Vector3(x, 0f, z));

        // Whether the alternative biomes of the sector at a point allow a named vegetation: its parent
        // alternative biome, if it has one, must be there, and none of them may block it.
        public bool AltBiomeAllows(string vegetationName, string altBiomeParent, float x, float z)
        {
            BiomeSector sector = _world.GetBiomeSector(new Vector3(x, 0f, z), false);
            // When a placement names a parent alternative biome, a sector without it refuses the
            // placement; a null parent skips this test.
            if (altBiomeParent != null && !sector.AltBiomes.Any(a => a.m_name == altBiomeParent))
                return false;
            // Otherwise the placement is refused if any of the sector's alternative biomes lists
            // the name in its block list.
            return !sector.AltBiomes.Any(a => a.m_blockVegetationNames.Contains(vegetationName));
        }

        // The sector's alternative biomes and the names they block, folded by FNV-1a, zero when it has
        // none.
        public uint AltBiomes(float x, float z)
        {
            // This is the FNV-1a offset basis. Each alternative biome's name and then its blocked
            // names are folded in order, so the same set listed in another order gives another
            // hash.
            uint h = 2166136261u;
            foreach (AltBiome alternative in _world.GetBiomeSector(new Vector3(x, 0f, z), false).AltBiomes)
            {
                h = Mix(h, alternative.m_name);
                foreach (string name in alternative.m_blockVegetationNames)
                    h = Mix(h, name);
            }
            // A sector with no alternative biomes leaves h at the basis, which is reported as
            // zero.
            return h != 2166136261u ? h : 0u;
        }

        private static uint Mix(uint h, string s)
        {
            foreach (char c in s)
            {
                // Each UTF-16 char is xor-ed in as one whole unit, then multiplied by the FNV
                // prime.
                h = (h ^ c) * 16777619u;
            }
            // A 0xff step is folded in after every string, so "ab","c" and "a","bc" hash
            // differently.
            return (h ^ 0xffu) * 16777619u;
        }

        // Every placement of `ZoneSystem.m_vegetation` that places a drawn type or has a footprint, in the
        // game's own order.
        public static List<VegetationRule> Rules(TreeTypes types, RockTypes rocks, TreeTypes understorey = null, MistTypes mists = null)
        {
            List<VegetationRule> rules = new List<VegetationRule>();
            Dictionary<GameObject, Footprint> footprints = new Dictionary<GameObject, Footprint>();
            foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation)
            {
                if (v.m_prefab == null)
                    continue;

                int hash = StableHash.Of(v.m_prefab.name);
                // The sets are tried in a fixed order: trees, rocks, understorey, then mists. Each
                // TypeOfHash adds its set's First, so all the types share one numbering, and a
                // prefab found in two sets takes the earlier set's type.
                int type = types.TypeOfHash(hash);
                if (type < 0 && rocks != null)
                    type = rocks.TypeOfHash(hash);
                if (type < 0 && understorey != null)
                    type = understorey.TypeOfHash(hash);
                if (type < 0 && mists != null)
                    type = mists.TypeOfHash(hash);
                // A null footprint is cached as well, because TryGetValue then finds the null
                // entry and FootprintOf is not called again.
                if (!footprints.TryGetValue(v.m_prefab, out Footprint shapes))
                    footprints[v.m_prefab] = shapes = FootprintOf(v.m_prefab);
                // A placement with only a footprint is kept with TreeType -1; a placement with
                // neither a type nor a footprint is dropped.
                if (type >= 0 || shapes != null)
                    rules.Add(RuleOf(v, hash, type, shapes));
            }
            return rules;
        }

        // One of the game's placements as the vegetation layout reads it.
        public static VegetationRule RuleOf(ZoneSystem.ZoneVegetation v, int hash, int type, Footprint footprint) => new VegetationRule
        {
            Name = v.m_name,
            PrefabName = v.m_prefab.name,
            AltBiomeParent = v.AltBiomeParent,
            PrefabHash = hash,
            TreeType = type,
            Footprint = footprint,
            BlockCheck = v.m_blockCheck,
            DrawsOnMake = DrawsOnMake(v.m_prefab),
            Enable = v.m_enable,
            ForcePlacement = v.m_forcePlacement,
            SnapToWater = v.m_snapToWater,
            InForest = v.m_inForest,
            SurroundCheckVegetation = v.m_surroundCheckVegetation,
            Min = v.m_min, Max = v.m_max,
            ScaleMin = v.m_scaleMin, ScaleMax = v.m_scaleMax,
            RandTilt = v.m_randTilt, ChanceToUseGroundTilt = v.m_chanceToUseGroundTilt,
            Biome = (int)v.m_biome, BiomeArea = (int)v.m_biomeArea,
            MinAltitude = v.m_minAltitude, MaxAltitude = v.m_maxAltitude,
            MinVegetation = v.m_minVegetation, MaxVegetation = v.m_maxVegetation,
            SurroundCheckDistance = v.m_surroundCheckDistance,
            SurroundCheckLayers = v.m_surroundCheckLayers,
            SurroundBetterThanAverage = v.m_surroundBetterThanAverage,
            MinOceanDepth = v.m_minOceanDepth, MaxOceanDepth = v.m_maxOceanDepth,
            MinTilt = v.m_minTilt, MaxTilt = v.m_maxTilt,
            TerrainDeltaRadius = v.m_terrainDeltaRadius,
            MaxTerrainDelta = v.m_maxTerrainDelta, MinTerrainDelta = v.m_minTerrainDelta,
            GroundOffset = v.m_groundOffset,
            GroupSizeMin = v.m_groupSizeMin, GroupSizeMax = v.m_groupSizeMax,
            GroupRadius = v.m_groupRadius,
            MinDistanceFromCenter = v.m_minDistanceFromCenter, MaxDistanceFromCenter = v.m_maxDistanceFromCenter,
            ForestThresholdMin = v.m_forestTresholdMin, ForestThresholdMax = v.m_forestTresholdMax,
        };

        // The prefab's `LodFadeInOut` components that sit beside a `LODGroup`.
        private static int DrawsOnMake(GameObject prefab)
        {
            int count = 0;
            // Inactive children are searched too, and only components that sit on the same
            // GameObject as a LODGroup are counted.
            foreach (LodFadeInOut component in prefab.GetComponentsInChildren<LodFadeInOut>(true))
            {
                if (component.GetComponent<LODGroup>() != null)
                    count++;
            }
            return count;
        }

        // The prefab's colliders on the blocking layers as flat shapes in its own space: boxes as boxes,
        // spheres, capsules and mesh bounds as ellipses; null when it has none.
        public static Footprint FootprintOf(GameObject prefab)
        {
            List<Footprint.Shape> shapes = new List<Footprint.Shape>();
            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                // This tests the bit of the collider's layer in BlockMask.
                if ((BlockMask & (1 << collider.gameObject.layer)) == 0)
                    continue;

                // The matrix maps the collider's own space into the prefab root's space, so the
                // result does not depend on where the root sits in the world.
                Matrix4x4 local = toLocal * collider.transform.localToWorldMatrix;
                switch (collider)
                {
                    case BoxCollider box:
                        shapes.Add(Shape(local, box.center, box.size * 0.5f, true));
                        break;
                    case SphereCollider sphere:
                        shapes.Add(Shape(local, sphere.center, Vector3.one * sphere.radius, false));
                        break;
                    case CapsuleCollider capsule:
                        Vector3 half = Vector3.one * capsule.radius;
                        // The capsule's direction (0, 1 or 2 for x, y or z) gets its half height,
                        // which is never less than the radius. For example, radius 0.5, height 3
                        // and direction 1 give half extents (0.5, 1.5, 0.5), while height 0.6
                        // leaves 0.5 on that axis.
                        half[capsule.direction] = Mathf.Max(capsule.radius, capsule.height * 0.5f);
                        shapes.Add(Shape(local, capsule.center, half, false));
                        break;
                    // A MeshCollider with no mesh adds nothing, and so does any other collider
                    // type. A mesh is taken as its bounds' centre and extents.
                    case MeshCollider mesh when mesh.sharedMesh != null:
                        shapes.Add(Shape(local, mesh.sharedMesh.bounds.center, mesh.sharedMesh.bounds.extents, false));
                        break;
                }
            }
            return shapes.Count > 0 ? new Footprint(shapes.ToArray()) : null;
        }

        // A collider's centre and half extents flattened onto the ground plane.
        private static Footprint.Shape Shape(Matrix4x4 m, Vector3 centre, Vector3 half, bool box)
        {
            // The y half extent is dropped: only the x and z half edges are carried onto the
            // ground plane. For example, an unrotated box of size (2, 1, 4) gives dx (1, 0, 0) and
            // dz (0, 0, 2), so across is 1, along is 2 and the axis is (1, 0).
            Vector3 at = m.MultiplyPoint3x4(centre);
            Vector3 dx = m.MultiplyVector(new Vector3(half.x, 0f, 0f));
            Vector3 dz = m.MultiplyVector(new Vector3(0f, 0f, half.z));
            float across = new Vector2(dx.x, dx.z).magnitude;
            float along = new Vector2(dz.x, dz.z).magnitude;
            // When the x edge stands almost upright, its ground length is near zero and gives no
            // direction, so the axis falls back to +x.
            Vector2 axis = across > 1e-5f ? new Vector2(dx.x, dx.z) / across : Vector2.right;
            return new Footprint.Shape
            {
                X = at.x,
                Z = at.z,
                AxisX = axis.x,
                AxisZ = axis.y,
                HalfX = Mathf.Max(across, 0.01f),
                HalfZ = Mathf.Max(along, 0.01f),
                Box = box,
            };
        }
    }
}

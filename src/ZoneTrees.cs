/*
 * Reads the trees, rocks, understorey and mist objects saved for a zone out of the ZDO manager's
 * sector buckets, which it reaches by reflection. Each prefab hash is resolved to a type number by
 * asking the tree, rock, understorey and mist tables in turn. Standing and Count walk a bucket and
 * count matching saves without building anything, stopping early where only presence matters. Read
 * turns each live object in the zone into a SeenTree with its transform, scale and, for loaded
 * zones, the ground height under it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// The trees of one zone, as the ZDOs saved for it.
    ///
    /// A zone placed from a save carries the trees the save was written with, so a loaded
    /// zone can show the world's trees where they differ from what its biome sectors give.
    /// </summary>
    internal sealed class ZoneTrees
    {
        private readonly TreeTypes _types;
        private readonly RockTypes _rocks;
        private readonly TreeTypes _understorey;
        private readonly MistTypes _mists;

        private const float InteriorHeight = 3000f;

        /// <summary>
        /// The constructor throws when this is null.
        /// </summary>
        private static readonly FieldInfo SectorsField = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");

        public ZoneTrees(TreeTypes types, RockTypes rocks, TreeTypes understorey, MistTypes mists = null)
        {
            if (SectorsField == null)
            {
                throw new MissingFieldException(nameof(ZDOMan), "m_objectsBySector");
            }

            _types = types;
            _rocks = rocks;
            _understorey = understorey;
            _mists = mists;
        }

        /// <summary>
        /// The first table with a non-negative answer wins; understorey and mist are asked only
        /// when given.
        /// </summary>
        private int TypeOf(int hash)
        {
            int type = _types.TypeOfHash(hash);
            if (type < 0)
                type = _rocks.TypeOfHash(hash);
            if (type < 0 && _understorey != null)
                type = _understorey.TypeOfHash(hash);
            if (type < 0 && _mists != null)
                type = _mists.TypeOfHash(hash);
            return type;
        }

        /// <summary>
        /// Whether a rock prefab is one of the Leviathan's.
        /// </summary>
        public bool Leviathan(int prefabHash)
        {
            int type = _rocks.TypeOfHash(prefabHash);
            // Leviathan is asked with the type less 32; a negative type means no rock.
            return type >= 0 && _rocks.Leviathan(type - 32);
        }

        /// <summary>
        /// The ZDO manager's bucket table, one list per sector.
        /// </summary>
        public static List<ZDO>[] Sectors() => (List<ZDO>[])SectorsField.GetValue(ZDOMan.instance);

        /// <summary>Whether this zone is resting on saved trees.</summary>
        public bool Standing(List<ZDO>[] sectors, Vector2s zone, bool full = false)
        {
            var placed = Of(sectors, zone);
            // The count takes only ZDOs whose Created is false and stops at the first; true means
            // the bucket is non-empty yet holds none of them.
            return placed is { Count: > 0 } && Count(placed, full, false, 1) == 0;
        }

        /// <summary>
        /// The saved ZDOs on the zone's sector, counted without reading them.
        ///
        /// `forVector` decides which half of the saves counts: the created ones or the others.
        /// </summary>
        public int Count(List<ZDO>[] sectors, Vector2s zone, bool full, bool forVector)
        {
            var placed = Of(sectors, zone);
            // A sector outside the table counts 0.
            return placed is null ? 0 : Count(placed, full, forVector, int.MaxValue);
        }

        private static List<ZDO> Of(List<ZDO>[] sectors, Vector2s zone)
        {
            uint sector = ZoneSystem.SectorToIndex(zone).Sector;
            // An index past the table gives null rather than throwing.
            return sector >= (uint)sectors.Length ? null : sectors[sector];
        }

        /// <summary>
        /// Counts up to <paramref name="enough"/> - `int.MaxValue` is the exact count.
        /// </summary>
        private int Count(List<ZDO> zdos, bool all, bool made, int enough)
        {
            int count = 0;
            foreach (var zdo in zdos)
            {
                if (zdo.Created != made)
                {
                    continue;
                }

                // Without all, only ZDOs marked Distant are counted.
                if (!all && !zdo.Distant)
                {
                    continue;
                }

                // Interiors share the sector but not the terrain.
                if (zdo.GetPosition().y >= InteriorHeight)
                {
                    continue;
                }

                int type = TypeOf(zdo.GetPrefab());
                if (type < 0)
                {
                    continue;
                }

                // Types 220 to 223 are never counted.
                if (type >= 220 && type < 224) continue;

                // With enough at 1, the first match ends the walk.
                if ((count = count + 1) >= enough)
                {
                    break;
                }
            }

            return count;
        }

        /// <summary>
        /// Every tree on the zone as an instance: the saved ZDOs read back into the same shape
        /// the biome sectors are sampled as, so both can go through one set of stamps and be
        /// told apart only by their source.
        /// </summary>
        public List<SeenTree> Read(List<ZDO>[] sectors, Vector2s zone, bool emptyIsUnknown)
        {
            uint sector = ZoneSystem.SectorToIndex(zone).Sector;
            var placed = sector < (uint)sectors.Length ? sectors[sector] : null;

            if (placed is null || placed.Count == 0)
            {
                // With emptyIsUnknown an empty bucket gives null, which a caller can tell apart
                // from an empty list for a bucket holding no matches.
                return emptyIsUnknown ? null : new List<SeenTree>();
            }

            var trees = new List<SeenTree>();
            // Ground height is sampled only for loaded zones; the others keep NaN.
            bool loaded = ZoneSystem.instance.IsZoneLoaded(zone);
            foreach (var zdo in placed)
            {
                int type = TypeOf(zdo.GetPrefab());
                // Dead objects and prefabs no table knows are skipped.
                if (type < 0 || zdo.GetBool(ZDOVars.s_dead))
                {
                    continue;
                }

                var position = zdo.GetPosition();
                if (ZoneSystem.GetZone(position) != zone)
                {
                    continue;
                }

                if (position.y >= InteriorHeight)
                {
                    continue;
                }

                var scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                // Only x of a vector scale is kept; a zero vector falls back to the scalar, and to
                // 1 when neither is set.
                float scale1 = scale != Vector3.zero ? scale.x : zdo.GetFloat(ZDOVars.s_scaleScalarHash, 1f);

                // Converted to radians; Yaw takes y and the tilts take x and z.
                var euler = zdo.GetRotation().eulerAngles * Mathf.Deg2Rad;

                float ground = float.NaN;
                // A failed height lookup leaves NaN.
                if (loaded && !Heightmap.GetHeight(position, out ground))
                {
                    ground = float.NaN;
                }

                trees.Add(new SeenTree
                {
                    Tree = new TreeInstance
                    {
                        Type = (byte)type,
                        X = position.x, Y = position.y, Z = position.z,
                        Yaw = euler.y, Scale = scale1, TiltX = euler.x, TiltZ = euler.z,
                    },
                    Ground = ground,
                });
            }

            return trees;
        }
    }
}

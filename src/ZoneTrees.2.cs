/*
 * Reads the tree, rock, understorey and mist instances of one zone from the game's own ZDO sector
 * lists, which are fetched by reflection. Each prefab hash is matched against the type tables in a
 * fixed order, and the first non-negative type wins. Count and Standing tally a sector's ZDOs by
 * whether they were created and whether they are distant. Read turns each matched ZDO inside the
 * zone into a SeenTree with position, yaw, tilt and scale, plus ground height when the zone is
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;


namespace FarLands
{
    /// <summary>Gathers what was placed in a zone, from the instances the game already made.</summary>
    internal sealed class ZoneTrees
    {
        /// <summary>
        /// Null when the field is absent, which makes the constructor throw.
        /// </summary>
        private static readonly FieldInfo SectorsField =
            AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");

        private readonly TreeTypes _types;
        private readonly RockTypes _rocks;
        private readonly TreeTypes _understorey;
        private readonly MistTypes _mists;

        public ZoneTrees(TreeTypes types, RockTypes rocks, TreeTypes understorey, MistTypes mists = null)
        {
            if (SectorsField == null)
            {
                throw new MissingFieldException("ZDOMan", "m_objectsBySector");
            }

            _types = types;
            _rocks = rocks;
            _understorey = understorey;
            _mists = mists;
        }

        private int TypeOf(int hash)
        {
            // A hash found in several tables takes its type from the first: trees, then rocks,
            // understorey and mists.
            int type = _types.TypeOfHash(hash);
            if (type < 0)
            {
                type = _rocks.TypeOfHash(hash);
            }
            if (type < 0 && _understorey != null)
            {
                type = _understorey.TypeOfHash(hash);
            }
            if (type < 0 && _mists != null)
            {
                type = _mists.TypeOfHash(hash);
            }

            return type;
        }

        /// <summary>The game's own sector arrays, read by reflection.</summary>
        public static List<ZDO>[] Sectors()
        {
            // This is the game's live array, not a copy.
            return (List<ZDO>[])SectorsField.GetValue(ZDOMan.instance);
        }

        /// <param name="all">Whether near instances count too, not only distant ones.</param>
        public bool Standing(List<ZDO>[] sectors, Vector2s zone, bool all = false)
        {
            List<ZDO> zdos = Of(sectors, zone);
            // Counting stops at the first match. The result is true when the sector has ZDOs yet
            // none is an uncreated counted instance.
            return zdos != null && zdos.Count > 0 && Count(zdos, all, false, 1) == 0;
        }

        public int Count(List<ZDO>[] sectors, Vector2s zone, bool all, bool made)
        {
            List<ZDO> zdos = Of(sectors, zone);
            return zdos == null ? 0 : Count(zdos, all, made, int.MaxValue);
        }

        private static List<ZDO> Of(List<ZDO>[] sectors, Vector2s zone)
        {
            uint index = ZoneSystem.SectorToIndex(zone).Sector;
            // An index past the array yields null, which both callers treat as an empty zone.
            return index >= sectors.Length ? null : sectors[index];
        }

        private int Count(List<ZDO> zdos, bool all, bool made, int enough)
        {
            int count = 0;
            foreach (ZDO zdo in zdos)
            {
                // Only ZDOs whose Created equals made count; unless all is set, they must also be
                // Distant.
                if (zdo.Created != made || (!all && !zdo.Distant))
                {
                    continue;
                }

                int type = TypeOf(zdo.GetPrefab());
                // Unlike Read, there is no position check here, so the whole sector list is
                // counted.
                if (type < 0 || (type >= 220 && type < 224))
                {
                    continue;              // not a seen type, or one of the four uncounted slots
                }

                if (++count >= enough)
                {
                    break;
                }
            }

            return count;
        }

        /// <param name="sectors">The game's zdo list array.</param>
        /// <param name="zone">The zone to read.</param>
        /// <param name="emptyIsUnknown">Treat no trees at all as “not read yet” rather than “none”.</param>
        public List<SeenTree> Read(List<ZDO>[] sectors, Vector2s zone, bool emptyIsUnknown)
        {
            uint index = ZoneSystem.SectorToIndex(zone).Sector;
            List<ZDO> zdos = index < sectors.Length ? sectors[index] : null;
            if (zdos == null || zdos.Count == 0)
            {
                // Null tells the caller nothing is known yet, while an empty list means the zone
                // holds none.
                return emptyIsUnknown ? (List<SeenTree>)null : new List<SeenTree>();
            }

            var seen = new List<SeenTree>();
            // Ground heights are sampled only for loaded zones; elsewhere Ground stays NaN.
            bool loaded = ZoneSystem.instance.IsZoneLoaded(zone);

            foreach (ZDO zdo in zdos)
            {
                int type = TypeOf(zdo.GetPrefab());
                if (type < 0)
                {
                    continue;                                    // not a seen one
                }

                Vector3 position = zdo.GetPosition();
                if (ZoneSystem.GetZone(position) != zone)
                {
                    continue;                                    // in this sector, outside the zone
                }

                Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                // A stored scale vector contributes only its x; otherwise the scalar is used,
                // defaulting to 1.
                float size = scale != Vector3.zero ? scale.x : zdo.GetFloat(ZDOVars.s_scaleScalarHash, 1f);
                Quaternion rotation = zdo.GetRotation();
                // Unity gives Euler angles in degrees from 0 to 360, and here they become radians
                // from 0 to 2π.
                Vector3 euler = rotation.eulerAngles * Mathf.Deg2Rad;
                float ground = float.NaN;
                // A failed height lookup is reset to NaN, because GetHeight may have written its
                // out value.
                if (loaded && !Heightmap.GetHeight(position, out ground))
                {
                    ground = float.NaN;
                }

                seen.Add(new SeenTree
                {
                    Tree = new TreeInstance
                    {
                        Type = (byte)type,
                        X = position.x,
                        Y = position.y,
                        Z = position.z,
                        Yaw = euler.y,
                        Scale = size,
                        TiltX = euler.x,
                        TiltZ = euler.z
                    },
                    Ground = ground
                });
            }

            return seen;
        }
    }
}

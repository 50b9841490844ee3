/*
 * Gathers what stands in one zone from the ZDO manager's sector buckets: player and world
 * structures, glowing pieces, terrain-compiler patches, and the parts of locations and dungeons
 * placed from their own saved data. Collect clears the working lists, walks the zone's sector
 * bucket and then its portal list, and sorts each ZDO by a prefab kind memoised in KindOf. Read
 * fingerprints the result, returns null when the print matches the caller's, and otherwise copies
 * it into a ZoneBuildings whose parse waits until Parsed. PiecesOf reuses the same walk with _into
 * set, so it only lists the ZDOs it would draw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// Reads the placed pieces, glowing pieces, generated rooms and terrain compilers of one zone.
    /// </summary>
    internal sealed class ZoneBuildingsReader
    {
        private readonly PieceTypes _types;
        private readonly GlowTypes _glowTypes;
        /// <summary>
        /// Each entry keeps the ZDO's user and id beside the piece; PrintOf takes these lists as
        /// they are.
        /// </summary>
        private readonly List<(long User, uint Id, PlacedPiece Piece)> _pieces = new();
        private readonly List<(long User, uint Id, PlacedPiece Piece)> _glows = new();
        /// <summary>
        /// Id and data revision per compiler, fed to PrintOf beside the pieces and glows.
        /// </summary>
        private readonly List<(long User, uint Id, uint Revision)> _compilerIds = new();
        private readonly List<ZDO> _compilers = new();
        /// <summary>
        /// Non-null only during PiecesOf; while set, Collect and CollectParts add raw ZDOs here
        /// instead of building pieces.
        /// </summary>
        private List<ZDO> _into;
        /// <summary>
        /// Cache for KindOf, None results included, except those returned while no scene exists.
        /// </summary>
        private readonly Dictionary<int, PrefabKind> _kinds = new();
        /// <summary>
        /// Root scale per prefab hash, stored by KindOf only when no axis is zero, so ReadScale can
        /// divide by it.
        /// </summary>
        private readonly Dictionary<int, Vector3> _roots = new();

        /// <summary>
        /// Compared against each ZDO's prefab before any kind lookup, so compiler ZDOs never go
        /// through KindOf.
        /// </summary>
        private static readonly int CompilerPrefab = StableHash.Of("_TerrainCompiler");

        [Flags]
        private enum PrefabKind : byte
        {
            // None is a prefab of no kind read here; a prefab can carry Glows beside its base kind.
            None = 0, Buildable = 1, Structure = 2, Glows = 4, Location = 8, Dungeon = 16
        }

        /// <summary>
        /// Positions at or above this y count as interiors; ZoneTrees uses the same threshold.
        /// </summary>
        internal const float InteriorHeight = 3000f;
        /// <summary>
        /// A record is a 4-byte hash then six 4-byte floats; the room loops step by this and stop
        /// before a record would run past the array.
        /// </summary>
        private const int RoomBytes = 28; // int m_hash + Vector3 Pos + Vector3 Rot

        public ZoneBuildingsReader(PieceTypes types, GlowTypes glows)
        {
            _types = types;
            _glowTypes = glows;
        }

        /// <summary>
        /// The recipes this reader builds with.
        /// </summary>
        public PieceTypes Types => _types;

        /// <summary>
        /// Null when <paramref name="unchanged"/> is the contents' own print. The print is taken
        /// before the copies are made.
        /// </summary>
        public ZoneBuildings Read(List<ZDO>[] sectors, Vector2s zone, uint? unchanged = null)
        {
            // Collect leaves _pieces, _glows, _compilerIds and _compilers filled for this zone;
            // everything below reads them.
            Collect(sectors, zone);

            uint print = ZoneBuildings.PrintOf(_pieces, _glows, _compilerIds);

            // An unchanged zone returns before any copy is made; _compilers is still emptied,
            // while the other lists wait for the next Collect to clear them.
            if (unchanged is { } old && print == old)
            {
                _compilers.Clear();
                return null;
            }

            var pieces = new PlacedPiece[_pieces.Count];
            for (int i = 0; i < pieces.Length; i++)
            {
                pieces[i] = _pieces[i].Piece;
            }

            var glows = new PlacedPiece[_glows.Count];
            for (int i = 0; i < glows.Length; i++)
            {
                glows[i] = _glows[i].Piece;
            }

            // The terrain compilers' payloads, copied; one without data is left out.

            int count = 0;
            // Sized for every compiler and trimmed below; with no compilers it stays null, so
            // ZoneBuildings gets null rather than an empty array.
            var compilers = _compilers.Count > 0 ? new byte[_compilers.Count][] : null;

            foreach (var zdo in _compilers)
            {
                byte[] payload = zdo.GetByteArray(ZDOVars.s_TCData);
                // Cloned, so the result does not share the ZDO's byte array.
                if (payload != null) compilers[count++] = (byte[])payload.Clone();
            }

            // For example, three compilers with one lacking data give count 2, and the array is
            // cut to two entries.
            if (compilers != null && count < compilers.Length) Array.Resize(ref compilers, count);

            _compilers.Clear();
            return ZoneBuildings.Unparsed(zone.x, zone.y, print, pieces, compilers, glows);
        }

        /// <summary>
        /// Forces the parse <see cref="Read"/> deferred, for each zone, and returns the parsed zones.
        /// </summary>
        public List<ZoneBuildings> Parsed(List<ZoneBuildings> zones)
        {
            var ready = new List<ZoneBuildings>(zones.Count);

            foreach (var zone in zones)
            {
                // The out value is discarded; the parsed zones keep the input order.
                ready.Add(zone.Parsed(out _));
            }

            return ready;
        }

        /// <summary>
        /// The ZDOs a read of the zone would draw as plain pieces or parts, without leaving
        /// anything behind.
        /// </summary>
        public void PiecesOf(List<ZDO>[] sectors, Vector2s zone, List<ZDO> into)
        {
            into.Clear();
            // Setting _into switches Collect into listing mode, and the finally clears it even
            // when the walk throws, so later Reads build pieces again.
            _into = into;

            try
            {
                Collect(sectors, zone);
            }
            finally
            {
                _into = null;
            }

            // Compilers are still gathered in listing mode, so they are dropped here; _pieces and
            // _glows stay empty because every match went to into.
            _compilers.Clear();
            _compilerIds.Clear();
        }

        /// <summary>
        /// Walks the sector the zone lives in, and the ZDO manager's portal list for that sector.
        /// </summary>
        private void Collect(List<ZDO>[] sectors, Vector2s zone)
        {
            _pieces.Clear();
            _glows.Clear();
            _compilers.Clear();
            _compilerIds.Clear();

            // The one sector index serves both as the bucket array index and as the portal
            // dictionary key.
            var sector = ZoneSystem.SectorToIndex(zone);

            // A sector past the array end reads no bucket, but its portals are still walked.
            if (sector.Sector < sectors.Length)
            {
                Collect(sectors[sector.Sector], zone);
            }

            // The portal list under the same sector key is walked as a second source through the
            // same filters.
            if (ZDOMan.instance.GetPortals().TryGetValue(sector, out var portals))
            {
                Collect(portals, zone);
            }
        }

        /// <summary>
        /// Whether this ZDO is a piece really standing in the world.
        /// </summary>
        public bool Stands(ZDO zdo) => Stands(zdo, KindOf(zdo.GetPrefab()));

        /// <summary>
        /// A buildable or structure outside any interior, either placed by someone or a
        /// structure the world itself raised.
        /// </summary>
        private static bool Stands(ZDO zdo, PrefabKind kind)
        {
            // A structure stands with or without a creator, a buildable only with a nonzero
            // creator, and both only below the interior height.
            return (kind & (PrefabKind.Buildable | PrefabKind.Structure)) != 0 && !Interior(zdo)
                && (zdo.GetLong(ZDOVars.s_creator, 0) != 0 || (kind & PrefabKind.Structure) != 0 && World(zdo));
        }

        /// <summary>
        /// A ZDO at the altitude generated interiors are built at.
        /// </summary>
        private static bool Interior(ZDO zdo) => zdo.GetPosition().y >= InteriorHeight;

        /// <summary>
        /// A ZDO in the world rather than in an interior.
        /// </summary>
        private static bool World(ZDO zdo) => !Interior(zdo);

        private void Collect(List<ZDO> zdos, Vector2s zone)
        {
            if (zdos == null)
            {
                return;
            }

            foreach (var zdo in zdos)
            {
                int prefab = zdo.GetPrefab();

                // Terrain compilers skip the kind checks and go straight to the zone test.
                bool wetPatch = prefab == CompilerPrefab;
                bool glow = false;

                if (!wetPatch)
                {
                    var kind = KindOf(prefab);
                    // Kind None means nothing is read from this ZDO; KindOf also gives None while
                    // no scene exists.
                    if (kind == 0)
                        continue;

                    if ((kind & (PrefabKind.Location | PrefabKind.Dungeon)) != 0)
                    {
                        // A location or dungeon is read from its own data, once, in its own zone.
                        if (!World(zdo) || ZoneSystem.GetZone(zdo.GetPosition()) != zone)
                            continue;

                        // CollectParts adds the location or its rooms itself, so the zone check
                        // and piece building below are skipped.
                        CollectParts(zdo, kind);
                        continue;
                    }

                    // Reached when the ZDO does not stand or its prefab has no recipe in _types.
                    if (!Stands(zdo, kind) || _types.Get(prefab) == null)
                    {
                        // What is not a standing piece may still be read as a glow.
                        if (_into != null || (kind & PrefabKind.Glows) == 0)
                        {
                            continue;
                        }

                        // Glows in interiors are dropped.
                        if (Interior(zdo) || zdo.GetLong(ZDOVars.s_creator, 0) == 0 && !World(zdo))
                        {
                            continue;
                        }

                        glow = true;
                    }
                }

                var position = zdo.GetPosition();

                // Both lists are filtered to ZDOs whose position falls in the requested zone.
                if (ZoneSystem.GetZone(position) != zone)
                {
                    continue;
                }

                if (wetPatch)
                {
                    _compilers.Add(zdo);
                    // The revision goes beside the id for the print; the ZDO itself is kept so
                    // Read can copy its payload afterwards.
                    _compilerIds.Add((zdo.m_uid.UserID, zdo.m_uid.ID, zdo.DataRevision));
                    continue;
                }

                // In listing mode the ZDO itself is the result; no piece is built.
                if (_into != null)
                {
                    _into.Add(zdo);
                    continue;
                }

                var rotation = zdo.GetRotation();

                var piece = new PlacedPiece
                {
                    Prefab = prefab,
                    X = position.x, Y = position.y, Z = position.z,
                    Qx = rotation.x, Qy = rotation.y, Qz = rotation.z, Qw = rotation.w,
                };

                // Sx, Sy and Sz keep their default unless the ZDO's scale differs from the prefab
                // root's.
                ReadScale(zdo, prefab, ref piece);

                (glow ? _glows : _pieces).Add((zdo.m_uid.UserID, zdo.m_uid.ID, piece));
            }
        }

        private void CollectParts(ZDO zdo, PrefabKind kind)
        {
            if (_into != null)
            {
                _into.Add(zdo);
                return;
            }

            // A location is drawn as one piece from its location hash, at the ZDO's own transform.
            if ((kind & PrefabKind.Location) != 0)
            {
                int location = zdo.GetInt(ZDOVars.s_location, 0);

                // Location 0 means the ZDO names none, and it is skipped.
                if (location != 0 && Drawable(location))
                {
                    Place(zdo, location, zdo.GetPosition(), zdo.GetRotation());
                }

                return;
            }

            // Room data must hold at least its 4-byte count; shorter or missing data adds nothing.
            if (!zdo.GetByteArray(ZDOVars.s_roomData, out var data) || data == null || data.Length < 4)
                return;

            int count = BitConverter.ToInt32(data, 0);
            // Stops at the stored count or at the first record that would run past the array: 60
            // bytes hold 4 + 2 * 28, so a count of 5 still reads only two rooms.
            for (int i = 0, at = 4; i < count && at + RoomBytes <= data.Length; i++, at += RoomBytes)
            {
                int hash = BitConverter.ToInt32(data, at);
                // A room with no recipe and none pending is skipped, and at still advances to the
                // next record.
                if (!Drawable(hash)) continue;

                // The room's own transform.
                var position = new Vector3(Float(data, at + 4), Float(data, at + 8), Float(data, at + 12));
                // The rotation is stored as three Euler angles, which Quaternion.Euler takes in
                // degrees.
                var rotation = Quaternion.Euler(Float(data, at + 16), Float(data, at + 20), Float(data, at + 24));

                // Every room is filed under the dungeon ZDO's uid, so all its rooms share one user
                // and id.
                Place(zdo, hash, position, rotation);
            }
        }

        private static float Float(byte[] data, int at) => BitConverter.ToSingle(data, at);

        /// <summary>
        /// Whether a prefab has a recipe, or one is pending.
        /// </summary>
        private bool Drawable(int hash)
        {
            return _types.Get(hash) != null || _types.Pending(hash);
        }

        private void Place(ZDO zdo, int hash, Vector3 position, Quaternion rotation)
        {
            // No scale is read for parts, so Sx, Sy and Sz keep their default.
            _pieces.Add((zdo.m_uid.UserID, zdo.m_uid.ID, new PlacedPiece
            {
                Prefab = hash,
                X = position.x, Y = position.y, Z = position.z,
                Qx = rotation.x, Qy = rotation.y, Qz = rotation.z, Qw = rotation.w,
            }));
        }

        /// <summary>
        /// Whether a world location or dungeon has a part among <paramref name="drawn"/>: the
        /// location itself, or one of the dungeon's rooms.
        /// </summary>
        public bool HasPartIn(ZDO zdo, HashSet<int> drawn)
        {
            var kind = KindOf(zdo.GetPrefab());
            // Same kind and interior filter as Collect's parts path, without the zone check.
            if ((kind & (PrefabKind.Location | PrefabKind.Dungeon)) == 0 || !World(zdo))
            {
                return false;
            }

            if ((kind & PrefabKind.Location) != 0)
            {
                // A location matches through its location hash alone.
                return drawn.Contains(zdo.GetInt(ZDOVars.s_location, 0));
            }

            if (!zdo.GetByteArray(ZDOVars.s_roomData, out var data) || data == null || data.Length < 4)
                return false;

            int count = BitConverter.ToInt32(data, 0);
            // Walks the room records with the same bounds as CollectParts and stops at the first
            // room hash found in drawn.
            for (int i = 0, at = 4; i < count && at + RoomBytes <= data.Length; i++, at += RoomBytes)
            {
                if (drawn.Contains(BitConverter.ToInt32(data, at)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The piece's scale from its ZDO, relative to its prefab's own; left unset when it is
        /// the prefab's.
        /// </summary>
        private void ReadScale(ZDO zdo, int prefab, ref PlacedPiece piece)
        {
            // A vector scale is preferred; only when it is absent or zero is the uniform scalar
            // tried, and with neither the piece keeps its default scale.
            var vector = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);

            if (vector == Vector3.zero)
            {
                float scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, 0f);
                if (scalar == 0f) return;
                vector = new Vector3(scalar, scalar, scalar);
            }

            // the prefab root's own scale
            if (!_roots.TryGetValue(prefab, out var root)) return;

            // Per axis, e.g. a ZDO scale of (2, 2, 2) on a root of (0.5, 0.5, 0.5) gives (4, 4,
            // 4); no root axis is zero because KindOf never stores such a scale.
            var scale = new Vector3(vector.x / root.x, vector.y / root.y, vector.z / root.z);

            // Within 0.0001 of 1 on every axis, the piece counts as unscaled.
            if (Mathf.Abs(scale.x - 1f) < 0.0001f && Mathf.Abs(scale.y - 1f) < 0.0001f && Mathf.Abs(scale.z - 1f) < 0.0001f)
                return;

            // A NaN or infinite sum, or an all-zero result, is not written.
            if (float.IsNaN(scale.x + scale.y + scale.z) || float.IsInfinity(scale.x + scale.y + scale.z) || scale == Vector3.zero) return;

            piece.Sx = scale.x; piece.Sy = scale.y; piece.Sz = scale.z;
        }

        /// <summary>
        /// Memoised per prefab hash: every piece after the first of its prefab costs a
        /// dictionary lookup.
        /// </summary>
        private PrefabKind KindOf(int prefab)
        {
            // Cached None entries return here too, so an unknown prefab is looked up in the scene
            // once.
            if (_kinds.TryGetValue(prefab, out var kind))
            {
                return kind;
            }

            if (ZNetScene.instance == null)
            {
                return PrefabKind.None; // not cached: the scene may appear later
            }

            var asset = ZNetScene.instance.GetPrefab(prefab);

            // Checked in order: a prefab with WearNTear is a Structure even if it also has a
            // Piece, and at most one base kind is given.
            kind = asset == null ? PrefabKind.None
                : asset.GetComponent<WearNTear>() != null ? PrefabKind.Structure
                : asset.GetComponent<Piece>() != null ? PrefabKind.Buildable
                : asset.GetComponent<LocationProxy>() != null ? PrefabKind.Location
                : asset.GetComponent<DungeonGenerator>() != null ? PrefabKind.Dungeon
                : PrefabKind.None;

            // Glows is added on top of the base kind, so a prefab with only a glow recipe becomes
            // exactly Glows.
            if (asset != null && _glowTypes.Get(prefab) != null)
            {
                kind |= PrefabKind.Glows;
            }

            if (asset != null)
            {
                var scale = asset.transform.localScale;
                // Scales with a zero axis stay out of _roots, so ReadScale never divides by zero.
                if (scale.x != 0f && scale.y != 0f && scale.z != 0f)
                {
                    _roots[prefab] = scale;
                }
            }

            _kinds[prefab] = kind;
            return kind;
        }

    }
}

/*
 * Gathers the pieces, glowing pieces and terrain compilers placed in one zone. It reads them from
 * the game's sector lists and portal index, and turns them into either a print or a ZoneBuildings
 * record. Collect fills shared lists that PrintOf, Read and PiecesOf each clear and reuse, so a
 * reader serves one call at a time. Prefab kinds and root scales are resolved through ZNetScene
 * once and then cached. Read copies compiler bytes on the zone systems' thread and leaves parsing
 * to Parsed, which adds unparsable compilers to a count atomically.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;


namespace FarLands
{
    /// <summary>Gathers what was built in a zone: any piece, and the zone's terrain compilers.</summary>
    internal sealed class ZoneBuildingsReader
    {
        /// <summary>
        /// ZDOs with this prefab skip piece classification; they are kept by identity and data
        /// revision.
        /// </summary>
        private static readonly int CompilerPrefab = StableHash.Of("_TerrainCompiler");

        /// <summary>What a prefab's pieces are kept as.</summary>
        [Flags]
        private enum PrefabKind : byte
        {
            None = 0,
            Buildable = 1,
            /// <summary>
            /// Chosen over Buildable when a prefab has both WearNTear and Piece.
            /// </summary>
            Structure = 2,
            /// <summary>
            /// Added to either kind, or set alone, when GlowTypes knows the prefab.
            /// </summary>
            Glows = 4
        }

        private readonly PieceTypes _types;
        private readonly GlowTypes _glowTypes;
        /// <summary>
        /// Each looked-up prefab hash is cached here, including those found to be None.
        /// </summary>
        private readonly Dictionary<int, PrefabKind> _kinds = new Dictionary<int, PrefabKind>();
        /// <summary>
        /// Only roots with no zero axis are stored, so ReadScale never divides by zero.
        /// </summary>
        private readonly Dictionary<int, Vector3> _roots = new Dictionary<int, Vector3>();

        /// <summary>
        /// Owner and id come from the ZDO's uid and feed the print together with the piece.
        /// </summary>
        private readonly List<(long Owner, uint Id, PlacedPiece Piece)> _pieces =
            new List<(long, uint, PlacedPiece)>();
        private readonly List<(long Owner, uint Id, PlacedPiece Piece)> _glows =
            new List<(long, uint, PlacedPiece)>();
        /// <summary>
        /// User id, id and data revision for each compiler, so a compiler whose data changes alters
        /// the print without its bytes being read.
        /// </summary>
        private readonly List<(long, uint, uint)> _compilerIds = new List<(long, uint, uint)>();
        /// <summary>
        /// The compiler ZDOs themselves; only Read uses them to copy bytes, and the other entry
        /// points clear them.
        /// </summary>
        private readonly List<ZDO> _compilers = new List<ZDO>();

        /// <summary>What gathering a zone's pieces costed.</summary>
        public double LastWalkMs { get; private set; }

        /// <summary>Compilers whose data would not parse.</summary>
        private int _badCompilerReads;

        /// <summary>
        /// A volatile read, because Parsed may add to the count from another thread.
        /// </summary>
        public int BadCompilerReads =>
            System.Threading.Volatile.Read(ref _badCompilerReads);

        private const float InteriorHeight = 3000f;

        private int _prefabsLooked;
        private double _prefabsLookedMs;

        /// <summary>What resolving prefabs in gathering cost.</summary>
        public (int Kept, double TypesMs, int PrefabsLooked, double PrefabsLookedMs) Tally =>
            (_types.Resolved, _types.ResolveMs, _prefabsLooked, _prefabsLookedMs);

        /// <summary>What copying the compilers' bytes cost.</summary>
        public double LastCompilerMs { get; private set; }

        public int LastCompilerBytes { get; private set; }

        public PieceTypes Types => _types;

        public ZoneBuildingsReader(PieceTypes types, GlowTypes glows)
        {
            _types = types;
            _glowTypes = glows;
        }

        /// <summary>The print of this zone's pieces, glows and compilers.</summary>
        public uint PrintOf(List<ZDO>[] sectors, Vector2s zone)
        {
            Collect(sectors, zone);
            uint print = ZoneBuildings.PrintOf(_pieces, _glows, _compilerIds);
            // The print needs only the ids, so the compiler ZDOs are dropped at once.
            _compilers.Clear();
            return print;
        }

        /// <summary>Reads a zone; must run on the zone systems' own thread. Unparsed compilers: off it.</summary>
        public ZoneBuildings Read(List<ZDO>[] sectors, Vector2s zone)
        {
            long started = Stopwatch.GetTimestamp();
            Collect(sectors, zone);
            uint print = ZoneBuildings.PrintOf(_pieces, _glows, _compilerIds);

            // Copied out of the shared lists, because the next Collect clears them.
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

            long walked = Stopwatch.GetTimestamp();

            // The bytes only: the parse runs elsewhere. Compilers without data are skipped.
            int bytes = 0;
            int live = 0;
            // Sized for every compiler; with no compilers it stays null rather than an empty
            // array.
            var tc = _compilers.Count > 0 ? new byte[_compilers.Count][] : null;
            foreach (ZDO compiler in _compilers)
            {
                byte[] data = compiler.GetByteArray(ZDOVars.s_TCData);
                if (data != null)
                {
                    bytes += data.Length;
                    // Cloned so the record does not share the array the ZDO returned.
                    tc[live++] = (byte[])data.Clone();
                }
            }

            // For example, with 3 compilers of which one has no data, live is 2 and the array
            // shrinks from 3 to 2.
            if (tc != null && live < tc.Length)
            {
                Array.Resize(ref tc, live);
            }

            // The walk covers collecting and copying the pieces; the compiler time covers only the
            // byte copy.
            LastWalkMs = FarLandsDiagnostics.Ms(started, walked);
            LastCompilerMs = FarLandsDiagnostics.Ms(walked, Stopwatch.GetTimestamp());
            LastCompilerBytes = bytes;
            _compilers.Clear();
            return ZoneBuildings.Unparsed(zone.x, zone.y, print, pieces, tc, glows);
        }

        /// <summary>Parses captured compilers on the caller's thread; costs nothing the capture took.</summary>
        public List<ZoneBuildings> Parsed(List<ZoneBuildings> zones)
        {
            var parsed = new List<ZoneBuildings>(zones.Count);
            int bad = 0;
            foreach (ZoneBuildings zone in zones)
            {
                // n is that zone's count of compilers that failed to parse.
                parsed.Add(zone.Parsed(out int n));
                bad += n;
            }

            if (bad > 0)
            {
                // Interlocked, because reads of the count, and other Parsed calls, may run on
                // other threads.
                System.Threading.Interlocked.Add(ref _badCompilerReads, bad);
            }

            return parsed;
        }

        /// <summary>This zone's buildable pieces, as the game's own ZDOs.</summary>
        public void PiecesOf(List<ZDO>[] sectors, Vector2s zone, List<ZDO> into)
        {
            into.Clear();
            // While _into is set, Collect adds kept pieces' ZDOs to it instead of building
            // PlacedPiece facts, and it skips glows.
            _into = into;
            try
            {
                Collect(sectors, zone);
            }
            finally
            {
                // Cleared in finally, so a Collect that throws cannot leave later reads writing
                // into the caller's list.
                _into = null;
            }

            _compilers.Clear();
            _compilerIds.Clear();
        }

        /// <summary>The zone's pieces from its sector and from the game's portal index.</summary>
        private void Collect(List<ZDO>[] sectors, Vector2s zone)
        {
            _pieces.Clear();
            _glows.Clear();
            _compilers.Clear();
            _compilerIds.Clear();
            // The zone's sector index picks both its list in the sector array and its entry in the
            // portal index.
            ZoneSystem.SectorIndex index = ZoneSystem.SectorToIndex(zone);
            // An index past the array means no sector list, but the portal index is still read.
            if (index.Sector < sectors.Length)
            {
                Collect(sectors[index.Sector], zone);
            }

            if (ZDOMan.instance.GetPortals().TryGetValue(index, out List<ZDO> portals))
            {
                Collect(portals, zone);
            }
        }

        public bool Stands(ZDO zdo)
        {
            return Stands(zdo, KindOf(zdo.GetPrefab()));
        }

        /// <remarks>
        /// Kept if placed by a player, or, for a structure, if the world's own buildings are read
        /// and it stands below the interior height.
        /// </remarks>
        private static bool Stands(ZDO zdo, PrefabKind kind)
        {
            // For example, a WearNTear prefab with no creator is kept only if WorldBuildings is on
            // and it stands below 3000 m. A Buildable with no creator never is.
            return (kind & (PrefabKind.Buildable | PrefabKind.Structure)) != 0
                && (zdo.GetLong(ZDOVars.s_creator) != 0L
                    || ((kind & PrefabKind.Structure) != 0 && World(zdo)));
        }

        private static bool World(ZDO zdo)
        {
            return FarLandsDiagnostics.WorldBuildings && zdo.GetPosition().y < InteriorHeight;
        }

        /// <summary>The pieces' own ZDOs instead of their facts, or null.</summary>
        private List<ZDO> _into;

        private void Collect(List<ZDO> zdos, Vector2s zone)
        {
            if (zdos == null)
            {
                return;
            }

            foreach (ZDO zdo in zdos)
            {
                int prefab = zdo.GetPrefab();
                // Compilers skip the kind lookup and are handled only after the zone check.
                bool compiler = prefab == CompilerPrefab;
                bool glow = false;
                if (!compiler)
                {
                    PrefabKind kind = KindOf(prefab);
                    if (kind == PrefabKind.None)
                    {
                        continue;
                    }

                    // A piece is kept only if it stands and PieceTypes knows its prefab.
                    if (!Stands(zdo, kind) || _types.Get(prefab) == null)
                    {
                        // Not a kept piece: a glow among those is still gathered, apart.
                        if (_into != null || (kind & PrefabKind.Glows) == 0
                            || (zdo.GetLong(ZDOVars.s_creator) == 0L && !World(zdo)))
                        {
                            continue;
                        }

                        // A glow must itself be player-placed or a world building, just as a kept
                        // piece must.
                        glow = true;
                    }
                }

                Vector3 position = zdo.GetPosition();
                // Only ZDOs whose position maps to this very zone are gathered.
                if (ZoneSystem.GetZone(position) != zone)
                {
                    continue;
                }

                if (compiler)
                {
                    _compilers.Add(zdo);
                    // The revision lets the print follow changes to the compiler's data.
                    _compilerIds.Add((zdo.m_uid.UserID, zdo.m_uid.ID, zdo.DataRevision));
                    continue;
                }

                if (_into != null)
                {
                    _into.Add(zdo);
                    continue;
                }

                Quaternion rotation = zdo.GetRotation();
                var piece = new PlacedPiece
                {
                    Prefab = prefab,
                    X = position.x, Y = position.y, Z = position.z,
                    Qx = rotation.x, Qy = rotation.y, Qz = rotation.z, Qw = rotation.w
                };
                ReadScale(zdo, prefab, ref piece);
                (glow ? _glows : _pieces).Add((zdo.m_uid.UserID, zdo.m_uid.ID, piece));
            }
        }

        /// <summary>
        /// A piece's own scale, relative to its prefab's root scale; left unset where it is one.
        /// </summary>
        private void ReadScale(ZDO zdo, int prefab, ref PlacedPiece piece)
        {
            // A zero vector means no scale is stored, so the uniform scalar is tried next; a zero
            // scalar means the piece is unscaled.
            Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (scale == Vector3.zero)
            {
                float scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, 0f);
                if (scalar == 0f)
                {
                    return;
                }

                scale = new Vector3(scalar, scalar, scalar);
            }

            // With no root known for the prefab, the piece is left unscaled.
            if (!_roots.TryGetValue(prefab, out Vector3 root))
            {
                return;
            }

            // For example, a stored scale of (2,2,2) on a root of (0.5,0.5,0.5) gives 4 on each
            // axis.
            Vector3 quotient = new Vector3(scale.x / root.x, scale.y / root.y, scale.z / root.z);
            // Within 0.0001 of one on every axis counts as unscaled.
            if (Mathf.Abs(quotient.x - 1f) < 0.0001f && Mathf.Abs(quotient.y - 1f) < 0.0001f
                && Mathf.Abs(quotient.z - 1f) < 0.0001f)
            {
                return;                       // the prefab's own size
            }

            // A quotient off a degenerate root is no size at all
            if (float.IsNaN(quotient.x + quotient.y + quotient.z)
                || float.IsInfinity(quotient.x + quotient.y + quotient.z) || quotient == Vector3.zero)
            {
                return;
            }

            piece.Sx = quotient.x;
            piece.Sy = quotient.y;
            piece.Sz = quotient.z;
        }

        private PrefabKind KindOf(int prefab)
        {
            if (_kinds.TryGetValue(prefab, out PrefabKind kind))
            {
                return kind;
            }

            // ZNetScene.instance is checked before any lookup; a prefab seen while it is null gets
            // a lookup on a later call.
            if (ZNetScene.instance == null)
            {
                return PrefabKind.None;                          // no classification: not cached
            }

            long looked = Stopwatch.GetTimestamp();
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            // WearNTear is tested before Piece, so a prefab with both is a Structure.
            kind = go == null
                ? PrefabKind.None
                : go.GetComponent<WearNTear>() != null ? PrefabKind.Structure
                : go.GetComponent<Piece>() != null ? PrefabKind.Buildable
                : PrefabKind.None;
            if (go != null && _glowTypes.Get(prefab) != null)
            {
                kind |= PrefabKind.Glows;
            }

            if (go != null && go.transform.localScale.x != 0f && go.transform.localScale.y != 0f
                && go.transform.localScale.z != 0f)
            {
                _roots[prefab] = go.transform.localScale;
            }

            _kinds[prefab] = kind;
            // The count and time of real lookups feed Tally; cache hits return above and are not
            // counted.
            _prefabsLooked++;
            _prefabsLookedMs += FarLandsDiagnostics.Ms(looked, Stopwatch.GetTimestamp());
            return kind;
        }
    }
}

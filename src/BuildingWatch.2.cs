using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace FarLands;

/// <summary>Reads the builds in the game's zones for the far terrain's builder.  Two passes: one over
/// the zones the game shows (read again when their print changes), one on the host over the generated
/// zones of the wanted cells that have not been read yet, paced into the frame's budget.</summary>
internal sealed class BuildingWatch
{
    /// <summary>
    /// A zone must stay shown this long before a round reads it, so a zone still loading is not
    /// read half-built.
    /// </summary>
    private const float Settle = 5f;  // seconds a shown zone waits before it is settled (SettledZones).
    private const float Round = 1f;   // seconds between the rounds over the shown zones.

    // The cells to hand over at the end of a Tick.
    private readonly Dictionary<TileKey, List<ZoneBuildings>> _out = [];
    // The pass's own reads, held until its cell is done.
    private readonly Dictionary<TileKey, List<ZoneBuildings>> _passOut = [];
    private readonly ZoneBuildingsReader _reader;
    private readonly Stopwatch _clock = new();
    // The print of every zone read.
    private readonly Dictionary<(int X, int Z), uint> _prints = [];
    // The pieces each read holds – kept so an update of a read is counted, not added again.
    private readonly Dictionary<(int X, int Z), int> _pieceCounts = [];
    // The zones copies have been put in (FarLandsDiagnostics.BuildingCopies).
    private readonly HashSet<(int X, int Z)> _copied = [];
    private int _pieces;
    private int _zonesRead;
    // The last Tick's counts: the zones looked at, the ones the watch read, the ones the pass read.
    private int _looked, _readWatch, _readPass;
    // The time this Tick spent on the diagnostic copies (Take).
    private double _copiesMs;
    private readonly SettledZones _settled = new(Settle);
    private readonly HashSet<(int X, int Z)> _present = [];
    private readonly List<(int X, int Z)> _round = [];
    private int _next;
    private float _nextRound;

    // The pass's own state, for resuming: a cell of several zones might not fit one budget.
    private readonly HashSet<TileKey> _done = [];
    /// <summary>
    /// Replaced by each Want. A cell already begun carries on through _cell and _zone.
    /// </summary>
    private List<TileKey> _queue = [];
    private TileKey _cell;
    /// <summary>
    /// -1 means no cell is in progress. 0..63 is the next zone of _cell to look at.
    /// </summary>
    private int _zone = -1;

    public BuildingWatch(ZoneBuildingsReader reader)
    {
        _reader = reader;
        FarLandsDiagnostics.BuildingZones = FarLandsDiagnostics.BuildingPieces = 0;
        FarLandsDiagnostics.BuildingTypesSkipped = FarLandsDiagnostics.BuildingCompilerReadsBad = 0;
    }

    /// <summary>
    /// False when the private generated-zones field was not found. The pass then never runs and
    /// only shown zones are read.
    /// </summary>
    private static bool Host => GeneratedField != null && ZNet.instance.IsServer();

    /// <summary>The cells for the pass, nearest first.</summary>
    public void Want(IEnumerable<TileKey> cells, float x, float z) => _queue = cells.Where(k => !_done.Contains(k))
        .OrderBy(k => TileGrid.Distance(k, x, z)).ToList();

    /// <summary>Runs the watch and the pass within the budget and hands every cell with new reads
    /// over to <paramref name="read"/>.</summary>
    public void Tick(double budgetMs, Action<TileKey, List<ZoneBuildings>> read)
    {
        // Nothing is read until the game's network, zone and object managers exist.
        if (ZNet.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null) return;
        _clock.Restart();
        _looked = _readWatch = _readPass = 0;
        _copiesMs = 0;
        var sectors = ZoneTrees.Sectors();
        Watch(sectors, budgetMs);
        // Taken before the pass, so the worst-frame line can split the watch's cost from the
        // pass's.
        double watched = _clock.Elapsed.TotalMilliseconds;  // the shown look's own cost.
        if (Host) Pass(sectors, budgetMs);
        double passed = _clock.Elapsed.TotalMilliseconds;
        if (passed > FarLandsDiagnostics.BuildingReadMsMax) FarLandsDiagnostics.BuildingReadMsMax = passed;
        FarLandsDiagnostics.BuildingZones = _zonesRead;
        FarLandsDiagnostics.BuildingPieces = _pieces;
        FarLandsDiagnostics.BuildingTypesSkipped = _reader.Types.Skipped;
        FarLandsDiagnostics.BuildingCompilerReadsBad = _reader.BadCompilerReads;
        // The pending cells are copied and _out is emptied before the callback runs. A callback
        // that leads to new Puts then fills a fresh _out and does not disturb this loop. The
        // handed lists belong to the callback afterwards.
        int handed = _out.Count;
        if (handed > 0) {
            var done = _out.ToList();
            _out.Clear();
            foreach (var cell in done) read(cell.Key, cell.Value);
        }
        // The frame's cost without the diagnostic copies.
        double total = _clock.Elapsed.TotalMilliseconds;
        // The diagnostic copies are left out of the worst-frame figure so they do not hide the
        // real cost.
        double spent = total - _copiesMs;
        if (spent > FarLandsDiagnostics.BuildingWorstWatchMs) {
            FarLandsDiagnostics.BuildingWorstWatchMs = spent;
            FarLandsDiagnostics.BuildingWorstWatch = $"{spent:F2} ms: the watch {watched:F2} ms " +
                $"({_looked} zones looked at, {_readWatch} read), the pass {passed - watched:F2} ms " +
                $"({_readPass} read), {handed} cells handed over {total - passed:F2} ms; " +
                $"the stand's copies {_copiesMs:F2} ms more";
        }
    }

    /// <summary>The shown zones: read again only when their print has changed.</summary>
    private void Watch(List<ZDO>[] sectors, double budgetMs)
    {
        float now = Time.unscaledTime;
        // A round carries over between Ticks through _next. A new round starts only when the last
        // one is finished.
        if (_next >= _round.Count) {
            // A new round at most once a Round, over the settled zones.
            if (now < _nextRound) return;
            _nextRound = now + Round;
            Present();
            _settled.Update(_present, now);
            _round.Clear();
            // Zones shown for less than Settle seconds are left for a later round.
            foreach (var zone in _present) if (_settled.Settled(zone, now)) _round.Add(zone);
            _next = 0;
        }
        // The budget is measured on the clock Tick restarted. The watch can use all of it and
        // leave the pass nothing this frame.
        while (_next < _round.Count && _clock.Elapsed.TotalMilliseconds < budgetMs) {
            var key = _round[_next++];
            var zone = new Vector2s(key.Item1, key.Item2);
            // Stamped before the print, so a worst read includes the print's cost.
            long at = Stopwatch.GetTimestamp();
            var before = _reader.Tally;
            uint print = _reader.PrintOf(sectors, zone);
            _looked++;
            // A zone never read, or one whose print differs, is read. An unchanged print costs
            // only the print.
            if (!_prints.TryGetValue(key, out uint known) || known != print) {
                _readWatch++;
                Read(sectors, zone, pass: false, at, Stopwatch.GetTimestamp(), before);
            }
        }
    }

    /// <summary>The zones the game shows: a ring around the player, and on a server a ring around
    /// each ready peer.</summary>
    private void Present()
    {
        _present.Clear();
        var simulation = ZNet.instance.GetSyncedSimulationDistance();
        // At least one ring, even when the near simulation distance is zero.
        int ring = Math.Max(1, simulation.NearSimulationDistance);
        var mine = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        // one lap wider than the game's near ring, loaded zones only.
        int test = ring + 1;
        // A square of (2 × test + 1)² zones. For example, ring 2 gives test 3, which is 7 × 7 = 49
        // zones checked.
        for (int dz = -test; dz <= test; dz++)
            for (int dx = -test; dx <= test; dx++) {
                var zone = new Vector2s(mine.x + dx, mine.y + dz);
                if (ZoneSystem.instance.IsZoneLoaded(zone)) _present.Add(((int)zone.x, (int)zone.y));
            }
        // A client only knows its own surroundings. Peers are added on the server only.
        if (!ZNet.instance.IsServer()) return;
        foreach (var peer in ZNet.instance.GetPeers()) {
            if (!peer.IsReady()) continue;
            // The game's own test around the peer.
            var safe = ZoneSystem.GetZone(peer.m_refPos);
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++) {
                    var zone = new Vector2s(safe.x + dx, safe.y + dz);
                    // In classic mode the whole square counts. Otherwise the game's own radius
                    // test decides.
                    if (simulation.IsClassic || ZoneSystem.instance.ZonesWithinRadius(safe, zone, ring, false))
                        _present.Add(((int)zone.x, (int)zone.y));
                }
        }
    }

    /// <summary>The queued cells' generated zones that have not been read yet.</summary>
    private void Pass(List<ZDO>[] sectors, double budgetMs)
    {
        // Host has already checked that GeneratedField is not null.
        var generated = (HashSet<Vector2s>)GeneratedField.GetValue(ZoneSystem.instance);
        while (_clock.Elapsed.TotalMilliseconds < budgetMs) {
            if (_zone < 0) {
                if (_queue.Count == 0) return;
                _cell = _queue[0];
                _queue.RemoveAt(0);
                // Claimed in _done here, so the cell is never queued again by Want.
                if (!_done.Add(_cell)) continue;  // a duplicate in the queue.
                _zone = 0;
            }
            // A cell is 8 × 8 zones, walked row by row. For cell (2, -1) and _zone 19: x = 16 + 19
            // % 8 = 19, and z = -8 + 19 / 8 = -6.
            var zone = new Vector2s(_cell.X * 8 + _zone % 8, _cell.Z * 8 + _zone / 8);
            // Zones not yet generated are skipped, and so are zones already read. The pass reads a
            // zone at most once, and later changes come only through the watch.
            if (generated.Contains(zone) && !_prints.ContainsKey((zone.x, zone.y))) {
                _readPass++;
                long at = Stopwatch.GetTimestamp();
                // The pass computes no print first, so start and printed are the same stamp and
                // the print's time shows as zero.
                Read(sectors, zone, pass: true, at, at, _reader.Tally);
            }
            // one zone per iteration: the budget is checked again between them.
            if (++_zone >= 64) {
                _zone = -1;
                FlushPass();
            }
        }
    }

    private void Read(List<ZDO>[] sectors, Vector2s zone, bool pass, long start, long printed,
        (int, double, int, double) before)
    {
        var read = _reader.Read(sectors, zone);
        double converting = Take(read, pass);
        _copiesMs += converting;
        // The copies' time is taken out, so the figure is the read alone.
        double reading = FarLandsDiagnostics.Ms(start, Stopwatch.GetTimestamp()) - converting;
        if (reading <= FarLandsDiagnostics.BuildingWorstReadMs) return;
        FarLandsDiagnostics.BuildingWorstReadMs = reading;
        FarLandsDiagnostics.BuildingWorstRead =
            $"{reading:F2} ms, zone ({zone.x},{zone.y}) by the {(pass ? "pass" : "watch")}: " +
            $"print {FarLandsDiagnostics.Ms(start, printed):F2} ms, walk {_reader.LastWalkMs:F2} ms, " +
            $"{_reader.Tally.Item1 - before.Item1} piece types resolved new {_reader.Tally.Item2 - before.Item2:F2} ms " +
            $"and {_reader.Tally.Item3 - before.Item3} prefabs met first {_reader.Tally.Item4 - before.Item4:F2} ms " +
            $"(in the print's or the walk's), land compilers' data copied {_reader.LastCompilerMs:F2} ms " +
            $"({_reader.LastCompilerBytes} bytes; parsed on the builder); " +
            $"{read.Pieces.Length} pieces; the stand's copies {converting:F2} ms more";
    }

    /// <summary>Keeps the read's print and pieces and puts it in its cell's list; returns the time the
    /// diagnostic copies took.</summary>
    private double Take(ZoneBuildings zb, bool pass)
    {
        var key = (zb.ZoneX, zb.ZoneZ);
        _prints[key] = zb.Print;
        // was is 0 for a first read. _pieces moves by the difference: a zone read with 10 pieces
        // and then with 7 lowers it by 3.
        _pieceCounts.TryGetValue(key, out int was);
        _pieceCounts[key] = zb.Pieces.Length;
        _pieces += zb.Pieces.Length - was;
        // Counts every read, re-reads included.
        _zonesRead++;
        // An empty read of a zone a copy was put in is not handed over.
        if (_copied.Count == 0 || zb.Pieces.Length != 0 || !_copied.Contains(key)) Put(zb, pass);
        // Diagnostics: copies of the read, shifted east.
        int copies = FarLandsDiagnostics.BuildingCopies;
        if (copies > 0 && zb.Pieces.Length != 0) {
            long at = Stopwatch.GetTimestamp();
            // The step setting is in metres and zones are 64 m. For example, 200 rounds to 3, so
            // copies go 3, 6, 9 … zones east.
            var step = Mathf.RoundToInt(FarLandsDiagnostics.BuildingCopyStep / 64f);
            step = Math.Max(1, step);
            for (int n = 1; n <= copies; n++) {
                var copy = Shifted(zb, n * step);
                var copyKey = (copy.ZoneX, copy.ZoneZ);
                // never over a read that brought pieces.
                if (_pieceCounts.TryGetValue(copyKey, out int held) && held > 0) continue;
                _copied.Add(copyKey);
                Put(copy, pass);
            }
            return FarLandsDiagnostics.Ms(at, Stopwatch.GetTimestamp());
        }
        return 0;
    }

    private void Put(ZoneBuildings zb, bool pass)
    {
        var cell = EditMap.CellOf(zb.ZoneX, zb.ZoneZ);
        // A shown read supersedes a pass's pending one of the same zone.
        if (!pass && _passOut.TryGetValue(cell, out var pending)) Remove(pending, zb.ZoneX, zb.ZoneZ);
        var target = pass ? _passOut : _out;
        if (!target.TryGetValue(cell, out var list)) target[cell] = list = [];
        // Each list holds at most one read per zone. The latest read replaces the earlier one.
        Remove(list, zb.ZoneX, zb.ZoneZ);
        list.Add(zb);
    }

    private static void Remove(List<ZoneBuildings> list, int zoneX, int zoneZ) =>
        list.RemoveAll(z => z.ZoneX == zoneX && z.ZoneZ == zoneZ);

    /// <summary>Moves the pass's reads over to the hand-off once its cell is done.</summary>
    private void FlushPass()
    {
        // Cells left with no reads, after shown reads removed them, are not handed over.
        foreach (var cell in _passOut) {
            if (cell.Value.Count == 0) continue;
            // The watch's reads still waiting for this cell are kept, added after the pass's
            // reads.
            if (_out.TryGetValue(cell.Key, out var pending)) cell.Value.AddRange(pending);
            _out[cell.Key] = cell.Value;
        }
        _passOut.Clear();
    }

    private static ZoneBuildings Shifted(ZoneBuildings zb, int zones)
    {
        // The copy is shifted east by whole 64 m zones. Z is unchanged.
        float dx = zones * 64f;
        var pieces = Moved(zb.Pieces, dx);
        var glows = Moved(zb.Glows, dx);
        // Land compilers' data is copied unparsed: the builder parses it.
        if (zb.Compilers != null) return ZoneBuildings.Unparsed(zb.ZoneX + zones, zb.ZoneZ, zb.Print, pieces, zb.Compilers, glows);
        // The edit is rebuilt with the shifted zone X and the same operations and paint.
        var e = zb.Edit;
        var copiedEdit = e == null ? null : new ZoneEdit(e.ZoneX + zones, e.ZoneZ,
            e.Operations, e.Delta, e.Paint, e.Painted);
        return new ZoneBuildings(zb.ZoneX + zones, zb.ZoneZ, zb.Print, pieces, glows, copiedEdit);
    }

    private static PlacedPiece[] Moved(PlacedPiece[] placed, float dx)
    {
        var moved = new PlacedPiece[placed.Length];
        for (int i = 0; i < moved.Length; i++) {
            moved[i] = placed[i];
            // Only X moves, by dx metres.
            moved[i].X += dx;
        }
        return moved;
    }

    /// <summary>
    /// Null when the game has no such field.
    /// </summary>
    private static readonly FieldInfo GeneratedField =
        AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
}

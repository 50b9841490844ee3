/*
 * Collects zone building reads and hands them out per cell through the callback given to Tick.
 * Watch rereads the loaded zones (and on the host, zones near ready peers) once a second, but only
 * those that _settled reports as settled, passing each zone's last print to the reader. On the
 * host, Pass also walks the 64 zones of each cell queued by Want, nearest first, reading generated
 * zones that have no print yet. Pass reads wait in _passOut until their cell is finished, while
 * Watch reads go straight to _out. Both resume across ticks and share one clock restarted in Tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace FarLands;

// Reads the buildings of zones as they change: the zones near the player and,
// on the host, those near every peer, once they have settled; the host also
// walks the generated zones of wanted cells, nearest cell first.
internal sealed class BuildingWatch
{
    /// <summary>
    /// Seconds handed to SettledZones.
    /// </summary>
    private const float Settle = 5f;
    /// <summary>
    /// Seconds between Watch rounds.
    /// </summary>
    private const float Round = 1f;

    private readonly ZoneBuildingsReader _reader;
    private int _next;
    private float _nextRound;
    private TileKey _cell;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Last print per zone. It goes to the reader on the next read, and any zone that has one is
    /// skipped by Pass.
    /// </summary>
    private readonly Dictionary<(int, int), uint> _prints = [];
    private readonly SettledZones _settled = new(Settle);
    private readonly HashSet<(int, int)> _present = [];
    private readonly List<(int, int)> _round = [];
    private readonly HashSet<TileKey> _done = [];
    private List<TileKey> _queue = [];
    /// <summary>
    /// Index of the next zone within _cell, from 0 to 63; -1 means no cell is in progress.
    /// </summary>
    private int _zone = -1;
    private readonly Dictionary<TileKey, List<ZoneBuildings>> _out = [];
    private readonly Dictionary<TileKey, List<ZoneBuildings>> _passOut = [];

    /// <summary>
    /// If the field is not found, Host stays false and Pass never runs.
    /// </summary>
    private static readonly FieldInfo GeneratedField = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");

    public BuildingWatch(ZoneBuildingsReader reader)
    {
        _reader = reader;
    }

    private static bool Host => GeneratedField != null && ZNet.instance.IsServer();

    /// <summary>
    /// Replaces the whole queue; a cell already in progress carries on, because _cell and _zone are
    /// kept.
    /// </summary>
    public void Want(IEnumerable<TileKey> cells, float x, float z)
    {
        _queue = cells.Where(k => !_done.Contains(k)).OrderBy(k => ForestCell.Distance(k, x, z)).ToList();
    }

    public void Tick(double budgetMs, Action<TileKey, List<ZoneBuildings>> read)
    {
        // Pass gets only the budget that Watch leaves on the shared clock.
        if (ZNet.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null) return;
        _clock.Restart();
        var sectors = ZoneTrees.Sectors();
        Watch(sectors, budgetMs);
        if (Host) Pass(sectors, budgetMs);
        if (_out.Count > 0)
        {
            // _out is copied and cleared before the callbacks, so anything they add waits for the
            // next tick.
            var ready = _out.ToList();
            _out.Clear();
            foreach (var c in ready) read(c.Key, c.Value);
        }
    }

    private void Watch(List<ZDO>[] sectors, double budgetMs)
    {
        var now = Time.unscaledTime;
        // A new round starts only when the last one is finished and Round seconds have passed.
        if (_next >= _round.Count)
        {
            if (now < _nextRound) return;
            _nextRound = now + Round;
            Present();
            _settled.Update(_present, now);
            _round.Clear();
            foreach (var zone in _present)
                if (_settled.Settled(zone, now)) _round.Add(zone);
            _next = 0;
        }
        while (_next < _round.Count && _clock.Elapsed.TotalMilliseconds < budgetMs)
        {
            var zone = _round[_next++];
            var zb = _reader.Read(sectors, new Vector2s(zone.Item1, zone.Item2),
                _prints.TryGetValue(zone, out var print) ? print : (uint?)null);
            if (zb != null) Took(zb, false);
        }
    }

    /// <summary>
    /// Covers the local reference zone's radius plus one extra ring; on the server, each ready peer
    /// adds its radius, filtered by ZonesWithinRadius unless the distance is classic.
    /// </summary>
    private void Present()
    {
        _present.Clear();
        var distance = ZNet.instance.GetSyncedSimulationDistance();
        var radius = Math.Max(1, distance.NearSimulationDistance);
        var center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        for (var dz = -radius - 1; dz <= radius + 1; dz++)
            for (var dx = -radius - 1; dx <= radius + 1; dx++)
            {
                var zone = new Vector2s(center.x + dx, center.y + dz);
                if (ZoneSystem.instance.IsZoneLoaded(zone)) _present.Add(((int)zone.x, (int)zone.y));
            }
        if (!ZNet.instance.IsServer()) return;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady()) continue;
            var zone = ZoneSystem.GetZone(peer.m_refPos);
            for (var dz = -radius; dz <= radius; dz++)
                for (var dx = -radius; dx <= radius; dx++)
                {
                    var near = new Vector2s(zone.x + dx, zone.y + dz);
                    if (distance.IsClassic || ZoneSystem.instance.ZonesWithinRadius(zone, near, radius, false))
                        _present.Add(((int)near.x, (int)near.y));
                }
        }
    }

    private void Pass(List<ZDO>[] sectors, double budgetMs)
    {
        var generated = (HashSet<Vector2s>)GeneratedField.GetValue(ZoneSystem.instance);
        while (_clock.Elapsed.TotalMilliseconds < budgetMs)
        {
            if (_zone < 0)
            {
                if (_queue.Count == 0) return;
                _cell = _queue[0];
                _queue.RemoveAt(0);
                // A cell that has already been walked is dropped without touching _zone.
                if (!_done.Add(_cell)) continue;
                _zone = 0;
            }
            // Zones go row by row: _zone 10 is column 2, row 1 of the cell's 8×8 block.
            var zone = new Vector2s(_cell.X * 8 + _zone % 8, _cell.Z * 8 + _zone / 8);
            if (generated.Contains(zone) && !_prints.ContainsKey(((int)zone.x, (int)zone.y)))
                Took(_reader.Read(sectors, zone, null), true);
            if (++_zone >= 64)
            {
                _zone = -1;
                FlushPass();
            }
        }
    }

    private void Took(ZoneBuildings zb, bool pass)
    {
        _prints[(zb.ZoneX, zb.ZoneZ)] = zb.Print;
        Put(zb, pass);
    }

    private void Put(ZoneBuildings zb, bool pass)
    {
        var cell = EditMap.CellOf(zb.ZoneX, zb.ZoneZ);
        // A fresh Watch read replaces a pending Pass read of the same zone.
        if (!pass && _passOut.TryGetValue(cell, out var pending)) Remove(pending, zb.ZoneX, zb.ZoneZ);
        var target = pass ? _passOut : _out;
        if (!target.TryGetValue(cell, out var list)) target[cell] = list = [];
        // Keeps one entry per zone in each list.
        Remove(list, zb.ZoneX, zb.ZoneZ);
        list.Add(zb);
    }

    private static void Remove(List<ZoneBuildings> list, int zoneX, int zoneZ)
    {
        list.RemoveAll(z => z.ZoneX == zoneX && z.ZoneZ == zoneZ);
    }

    private void FlushPass()
    {
        foreach (var b in _passOut)
        {
            if (b.Value.Count == 0) continue;
            // Watch entries already waiting for the cell are appended after the pass entries, so
            // neither set is lost.
            if (_out.TryGetValue(b.Key, out var existing)) b.Value.AddRange(existing);
            _out[b.Key] = b.Value;
        }
        _passOut.Clear();
    }
}

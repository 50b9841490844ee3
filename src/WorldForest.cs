using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarLands
{
    // The trees saved in the world, read cell by cell from the zones the game has generated, nearest
    // cells first, within a time budget each tick.
    internal sealed class WorldForest
    {
        // Zones along one side of a cell.
        private const int ZonesAcross = 8;

        // ZoneSystem.m_generatedZones is private and the only list of the zones the game has generated.
        private static readonly FieldInfo GeneratedField = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");

        private readonly ZoneTrees _reader;
        private readonly HashSet<TileKey> _done = new HashSet<TileKey>();
        private readonly Stopwatch _clock = new Stopwatch();
        private List<TileKey> _queue = new List<TileKey>();
        private TileKey _cell;
        /// <summary>
        /// -1 means no cell is in progress.
        /// </summary>
        private int _zone = -1;
        private Dictionary<(int X, int Z), List<SeenTree>> _read;
        private double _slowestZoneMs;

        public WorldForest(ZoneTrees reader) => _reader = reader;

        /// <summary>
        /// Only the server reads saved trees.
        /// </summary>
        public static bool Available => GeneratedField != null && ZNet.instance != null && ZNet.instance.IsServer();

        // For the log: the zones and cells read, the longest tick without a garbage collection, and the
        // ticks a collection fell into.
        public int ZonesRead { get; private set; }
        public int CellsRead { get; private set; }
        public double LongestMs { get; private set; }
        public int TicksWithCollection { get; private set; }

        // The zone that took longest to read: its time, its place, its objects, the zones read by then and
        // the collections during it.
        public string SlowestZone { get; private set; }

        // The zones that took more than a millisecond to read.
        public int SlowZones { get; private set; }

        public void Want(IEnumerable<TileKey> cells, float x, float z)
            => _queue = cells.Where(k => !_done.Contains(k)).OrderBy(k => TileGrid.Distance(k, x, z)).ToList();

        public void Tick(double budgetMs, Action<TileKey, Dictionary<(int X, int Z), List<SeenTree>>> read)
        {
            if (ZoneSystem.instance == null || ZDOMan.instance == null)
                return;

            var generated = (HashSet<Vector2s>)GeneratedField.GetValue(ZoneSystem.instance);
            // A tick a garbage collection fell into is counted apart rather than timed.
            int collections = GC.CollectionCount(0);
            _clock.Restart();
            try
            {
                Read(budgetMs, generated, read);
            }
            finally
            {
                if (GC.CollectionCount(0) != collections)
                    TicksWithCollection++;
                else
                    LongestMs = Math.Max(LongestMs, _clock.Elapsed.TotalMilliseconds);
            }
        }

        private void Read(double budgetMs, HashSet<Vector2s> generated, Action<TileKey, Dictionary<(int X, int Z), List<SeenTree>>> read)
        {
            List<ZDO>[] sectors = null;
            // The budget is checked only before each zone, so one slow zone can overrun it.
            while (_clock.Elapsed.TotalMilliseconds < budgetMs)
            {
                if (_zone < 0)
                {
                    if (_queue.Count == 0)
                        break;
                    _cell = _queue[0];
                    _queue.RemoveAt(0);
                    // A cell is marked done when started. A later Want never queues it again, even
                    // if it is left unfinished.
                    if (!_done.Add(_cell))
                        continue;
                    _zone = 0;
                    _read = new Dictionary<(int X, int Z), List<SeenTree>>();
                }

                int offX = _cell.X * ZonesAcross + _zone % ZonesAcross;
                // For example, cell (2,-1) with zone 10 gives zone 18,-7.
                int offZ = _cell.Z * ZonesAcross + _zone / ZonesAcross;
                var zone = new Vector2s(offX, offZ);
                // A zone not yet generated is skipped but still counts towards the 64.
                if (generated.Contains(zone))
                {
                    // Sectors are fetched at most once per tick, and only when a generated zone is
                    // met.
                    sectors ??= ZoneTrees.Sectors();
                    double at = _clock.Elapsed.TotalMilliseconds;
                    int before = GC.CollectionCount(0);
                    _read[(offX, offZ)] = _reader.Read(sectors, zone, false);
                    ZonesRead++;
                    double spent = _clock.Elapsed.TotalMilliseconds - at;
                    if (spent > 1.0)
                        SlowZones++;
                    if (spent > _slowestZoneMs)
                    {
                        _slowestZoneMs = spent;
                        uint sector = ZoneSystem.SectorToIndex(zone).Sector;
                        SlowestZone =
                            $"{spent:F2} ms, zone {offX},{offZ}, {(sector < (uint)sectors.Length && sectors[sector] != null ? sectors[sector].Count : 0)} objects, read {ZonesRead}, garbage collections during it {GC.CollectionCount(0) - before}";
                    }
                }

                if (++_zone >= ZonesAcross * ZonesAcross)
                {
                    _zone = -1;
                    CellsRead++;
                    // A cell with no generated zone is not handed on.
                    if (_read.Count > 0)
                        read(_cell, _read);
                    // A fresh dictionary per cell lets the receiver keep the one it was given.
                    _read = null;
                }
            }
        }
    }
}

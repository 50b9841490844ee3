using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FarLands
{
    // Reads the trees of loaded zones around the player once each zone has
    // settled, and hands them out per tile once a round of reads is done.
    internal sealed class TreeObserver
    {
        /// <summary>
        /// Zones within 8 of the player's zone on each axis: a 17 x 17 square.
        /// </summary>
        private const int Reach = 8;

        // A freshly loaded zone is read only after it has been loaded this long.
        private const float Settle = 5f;
        private readonly ZoneTrees _reader;
        private Dictionary<TileKey, Dictionary<(int, int), List<SeenTree>>> _cells;
        private int _nextDue;
        private float _next;
        private readonly Dictionary<Vector2s, float> _loadedSince = new Dictionary<Vector2s, float>();
        private readonly HashSet<Vector2s> _seen = new HashSet<Vector2s>();
        private readonly HashSet<Vector2s> _seenNear = new HashSet<Vector2s>();
        private readonly List<Vector2s> _gone = new List<Vector2s>();
        private readonly List<Vector2s> _due = new List<Vector2s>();
        private readonly Stopwatch _clock = new Stopwatch();

        public TreeObserver(ZoneTrees reader)
        { _reader = reader; }

        /// <summary>
        /// Read whatever's due, spending at most <paramref name="budgetMs"/>, and hands each tile's
        /// results to <paramref name="seen"/>. A new round of readings goes out at most once a second.
        /// </summary>
        public void Tick(Vector3 player, double budgetMs,
            Action<TileKey, Dictionary<(int, int), List<SeenTree>>> seen)
        {
            if (ZoneSystem.instance == null || ZDOMan.instance == null || ZNet.instance == null) return;
            if (_nextDue >= _due.Count)
            {
                // A new round starts at most once a second, and only after the last round's queue
                // is used up.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 1f;
                Look(ZoneSystem.GetZone(player), Time.unscaledTime);
                if (_due.Count == 0) return;
            }
            _clock.Restart();
            var sectors = ZoneTrees.Sectors();
            while (_nextDue < _due.Count && _clock.Elapsed.TotalMilliseconds < budgetMs)
            {
                Vector2s z = _due[_nextDue++];
                // A zone unloaded since it was queued is skipped and not marked seen, so it can be
                // queued again later. A null read is treated the same way.
                if (!ZoneSystem.instance.IsZoneLoaded(z)) continue;
                var trees = _reader.Read(sectors, z, true);
                if (trees == null) continue;
                _seen.Add(z);
                // Floor keeps negative zones right: zone -1 falls in tile -1, not 0.
                var tile = new TileKey(0, (int)Math.Floor(z.x / 8.0), (int)Math.Floor(z.y / 8.0));
                if (_cells == null) _cells = new Dictionary<TileKey, Dictionary<(int, int), List<SeenTree>>>();
                if (!_cells.TryGetValue(tile, out var cells))
                    _cells[tile] = cells =
                        new Dictionary<(int, int), List<SeenTree>>();
                // A later read of the same zone in a round replaces the earlier one.
                cells[((int)z.x, (int)z.y)] = trees;
            }
            // A round's readings are held until its last read is done.
            if (_nextDue < _due.Count || _cells == null) return;
            // The round's results are handed out whole, and the next round starts empty.
            var tiles = _cells;
            _cells = null;
            foreach (var tile in tiles) seen(tile.Key, tile.Value);
        }

        // Forgets unloaded zones, marks zones that left the near area for a new read,
        // and queues the settled, unread zones around the player.
        void Look(Vector2s c, float now)
        {
            _due.Clear();
            _nextDue = 0;
            _gone.Clear();
            // Unloaded zones are collected first, because a dictionary can't be changed while its
            // keys are enumerated.
            foreach (var z in _loadedSince.Keys)
                if (!ZoneSystem.instance.IsZoneLoaded(z)) _gone.Add(z);
            foreach (var z in _gone) { _loadedSince.Remove(z); _seen.Remove(z); _seenNear.Remove(z); }
            _gone.Clear();

            Vector2s near = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            var reference = ZNet.instance.GetSyncedSimulationDistance();
            // Only a zone that was in the near area and has now left is dropped from _seen, so it
            // is read again. Seen zones that were never near stay.
            foreach (var z in _seen)
                if (LoadedZoneMask.InNearArea(near, z, reference.NearSimulationDistance,
                    reference.TotalSimulationDistance, reference.IsClassic)) _seenNear.Add(z);
                else if (_seenNear.Remove(z)) _gone.Add(z);
            foreach (var z in _gone) _seen.Remove(z);

            for (int dz = -Reach; dz <= Reach; dz++)
            {
                for (int dx = -Reach; dx <= Reach; dx++)
                {
                    var z = new Vector2s(c.x + dx, c.y + dz);
                    if (_seen.Contains(z) || !ZoneSystem.instance.IsZoneLoaded(z)) continue;
                    // The first sighting records the time. The zone becomes due once it has stayed
                    // loaded for Settle seconds, checked at most once a second.
                    if (!_loadedSince.TryGetValue(z, out float since))
                        _loadedSince[z] = now;
                    else if (now - since >= Settle) _due.Add(z);
                }
            }
        }
    }
}

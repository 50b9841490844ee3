/*
 * Finds newly loaded zones near the player once they have stayed loaded for 5 seconds and reads
 * their trees within a per-tick time budget. It groups the results by level-0 tile and cell, and
 * hands each tile's group to a callback. Look builds the due list at most once per second, and
 * only after the previous list is finished. Results gather across ticks and are delivered together
 * when the list is done. Zones leave the seen set when they unload or leave the near simulation
 * area, so they are read again later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
namespace FarLands
{
  internal sealed class TreeObserver
  {
    private readonly ZoneTrees _reader;
    /// <summary>
    /// Pending results keyed by tile, then by zone; null when nothing is pending.
    /// </summary>
    private Dictionary<TileKey, Dictionary<(int, int), List<SeenTree>>> _cells;
    private const int Reach = 8;
    private int _nextDue;
    /// <summary>
    /// When each loaded zone was first noticed; it drives the 5-second settle check.
    /// </summary>
    private readonly Dictionary<Vector2s, float> _loadedSince = new Dictionary<Vector2s, float>();
    private readonly HashSet<Vector2s> _seen = new HashSet<Vector2s>();
    private readonly HashSet<Vector2s> _seenNear = new HashSet<Vector2s>();
    private readonly List<Vector2s> _gone = new List<Vector2s>();
    private readonly HashSet<Vector2s> _recheck = new HashSet<Vector2s>();
    /// <summary>
    /// Rechecks taken into the current due list, which may be read even when their zone is
    /// unloaded.
    /// </summary>
    private readonly HashSet<Vector2s> _rechecking = new HashSet<Vector2s>();
    private readonly List<Vector2s> _due = new List<Vector2s>();
    private readonly Stopwatch _clock = new Stopwatch();
    private float _next;
    private const float Settle = 5f;
    public TreeObserver(ZoneTrees reader)
    {
      _reader = reader;
    }
    public void Recheck(Vector2s zone)
    {
      _recheck.Add(zone);
    }
    /// <summary>
    /// budgetMs bounds the time spent reading zones in one call; any unread zones continue on the
    /// next call.
    /// </summary>
    public void Tick(Vector3 player, double budgetMs, Action<TileKey, Dictionary<(int, int), List<SeenTree>>> seen)
    {
      if (ZoneSystem.instance == null || ZDOMan.instance == null || ZNet.instance == null)
      {
        return;
      }
      if (_nextDue >= _due.Count)
      {
        if (Time.unscaledTime < _next)
        {
          return;
        }
        _next = Time.unscaledTime + 1f;
        Look(ZoneSystem.GetZone(player), Time.unscaledTime);
        if (_due.Count == 0)
        {
          return;
        }
      }
      _clock.Restart();
      List<ZDO>[] sectors = ZoneTrees.Sectors();
      while (_nextDue < _due.Count && _clock.Elapsed.TotalMilliseconds < budgetMs)
      {
        Vector2s zone = _due[_nextDue++];
        bool loaded = ZoneSystem.instance.IsZoneLoaded(zone);
        bool recheck = _rechecking.Contains(zone);
        if (loaded || recheck)
        {
          // The last argument is false only for a recheck while WorldForest is available.
          List<SeenTree> trees = _reader.Read(sectors, zone, !recheck || !WorldForest.Available);
          if (trees != null)
          {
            // Rechecks of unloaded zones are not marked seen.
            if (loaded)
            {
              _seen.Add(zone);
            }
            // Eight zones per tile side, floored so negatives group correctly. Zone -1 goes to
            // tile -1 and zone 17 to tile 2.
            TileKey key = new TileKey(0, (int)Math.Floor(zone.x / 8.0), (int)Math.Floor(zone.y / 8.0));
            _cells = _cells ?? new Dictionary<TileKey, Dictionary<(int, int), List<SeenTree>>>();
            if (!_cells.TryGetValue(key, out Dictionary<(int, int), List<SeenTree>> zones))
            {
              _cells[key] = zones = new Dictionary<(int, int), List<SeenTree>>();
            }
            zones[(zone.x, zone.y)] = trees;
          }
        }
      }
      // Nothing is delivered until the whole due list is read.
      if (_nextDue < _due.Count || _cells == null)
      {
        return;
      }
      Dictionary<TileKey, Dictionary<(int, int), List<SeenTree>>> cells = _cells;
      _cells = null;
      foreach (KeyValuePair<TileKey, Dictionary<(int, int), List<SeenTree>>> cell in cells)
      {
        seen(cell.Key, cell.Value);
      }
    }
    /// <summary>
    /// Collects removals in _gone first, because sets cannot change during enumeration.
    /// </summary>
    private void Look(Vector2s c, float now)
    {
      _due.Clear();
      _nextDue = 0;
      _gone.Clear();
      foreach (Vector2s key in _loadedSince.Keys)
      {
        if (!ZoneSystem.instance.IsZoneLoaded(key))
        {
          _gone.Add(key);
        }
      }
      foreach (Vector2s key in _gone)
      {
        _loadedSince.Remove(key);
        _seen.Remove(key);
        _seenNear.Remove(key);
      }
      _gone.Clear();
      Vector2s focus = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
      SimulationDistance simulation = ZNet.instance.GetSyncedSimulationDistance();
      foreach (Vector2s zone in _seen)
      {
        // Zones that leave the near area after being near are removed from _seen; they stay in
        // _loadedSince, so they become due again on the next Look.
        if (LoadedZoneMask.InNearArea(focus, zone, simulation.NearSimulationDistance, simulation.TotalSimulationDistance, simulation.IsClassic))
        {
          _seenNear.Add(zone);
        }
        else if (_seenNear.Remove(zone))
        {
          _gone.Add(zone);
        }
      }
      foreach (Vector2s key in _gone)
      {
        _seen.Remove(key);
      }
      // Scans 17×17 zones around the player's zone.
      for (int i = -Reach; i <= Reach; i++)
      {
        for (int j = -Reach; j <= Reach; j++)
        {
          Vector2s zone = new Vector2s(c.x + j, c.y + i);
          if (!_seen.Contains(zone) && ZoneSystem.instance.IsZoneLoaded(zone))
          {
            // The first sighting starts the clock; the zone becomes due once 5 or more seconds
            // have passed.
            if (!_loadedSince.TryGetValue(zone, out float since))
            {
              _loadedSince[zone] = now;
            }
            else if (now - since >= Settle)
            {
              _due.Add(zone);
            }
          }
        }
      }
      _rechecking.Clear();
      foreach (Vector2s zone in _recheck)
      {
        // A recheck already due as a newly loaded zone is added only once and is not marked as
        // rechecking.
        if (!_due.Contains(zone))
        {
          _due.Add(zone);
          _rechecking.Add(zone);
        }
      }
      _recheck.Clear();
    }
  }
}

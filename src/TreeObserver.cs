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
    private Dictionary<TileKey, Dictionary<ValueTuple<int, int>, List<SeenTree>>> _cells;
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
    public void Tick(Vector3 player, double budgetMs, Action<TileKey, Dictionary<ValueTuple<int, int>, List<SeenTree>>> seen)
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
        Vector2s vector2s = _due[_nextDue++];
        bool flag = ZoneSystem.instance.IsZoneLoaded(vector2s);
        bool flag2 = _rechecking.Contains(vector2s);
        if (flag || flag2)
        {
          // The last argument is false only for a recheck while WorldForest is available.
          List<SeenTree> trees = _reader.Read(sectors, vector2s, !flag2 || !WorldForest.Available);
          if (trees != null)
          {
            // Rechecks of unloaded zones are not marked seen.
            if (flag)
            {
              _seen.Add(vector2s);
            }
            // Eight zones per tile side, floored so negatives group correctly. Zone -1 goes to
            // tile -1 and zone 17 to tile 2.
            TileKey key = new TileKey(0, (int)Math.Floor(vector2s.x / 8.0), (int)Math.Floor(vector2s.y / 8.0));
            _cells = _cells ?? new Dictionary<TileKey, Dictionary<ValueTuple<int, int>, List<SeenTree>>>();
            Dictionary<ValueTuple<int, int>, List<SeenTree>> dictionary;
            if (!_cells.TryGetValue(key, out dictionary))
            {
              _cells[key] = (dictionary = new Dictionary<ValueTuple<int, int>, List<SeenTree>>());
            }
            dictionary[new ValueTuple<int, int>((int)vector2s.x, (int)vector2s.y)] = trees;
          }
        }
      }
      // Nothing is delivered until the whole due list is read.
      if (_nextDue < _due.Count || _cells == null)
      {
        return;
      }
      Dictionary<TileKey, Dictionary<ValueTuple<int, int>, List<SeenTree>>> dictionary2 = _cells;
      _cells = null;
      foreach (KeyValuePair<TileKey, Dictionary<ValueTuple<int, int>, List<SeenTree>>> keyValuePair in dictionary2)
      {
        seen(keyValuePair.Key, keyValuePair.Value);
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
      foreach (Vector2s key2 in _gone)
      {
        _loadedSince.Remove(key2);
        _seen.Remove(key2);
        _seenNear.Remove(key2);
      }
      _gone.Clear();
      Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
      SimulationDistance syncedSimulationDistance = ZNet.instance.GetSyncedSimulationDistance();
      foreach (Vector2s vector2s in _seen)
      {
        // Zones that leave the near area after being near are removed from _seen; they stay in
        // _loadedSince, so they become due again on the next Look.
        if (LoadedZoneMask.InNearArea(zone, vector2s, syncedSimulationDistance.NearSimulationDistance, syncedSimulationDistance.TotalSimulationDistance, syncedSimulationDistance.IsClassic))
        {
          _seenNear.Add(vector2s);
        }
        else if (_seenNear.Remove(vector2s))
        {
          _gone.Add(vector2s);
        }
      }
      foreach (Vector2s key3 in _gone)
      {
        _seen.Remove(key3);
      }
      // Scans 17×17 zones around the player's zone.
      for (int i = -8; i <= 8; i++)
      {
        for (int j = -8; j <= 8; j++)
        {
          Vector2s vector2s2 = new Vector2s(c.x + j, c.y + i);
          if (!_seen.Contains(vector2s2) && ZoneSystem.instance.IsZoneLoaded(vector2s2))
          {
            float num;
            // The first sighting starts the clock; the zone becomes due once 5 or more seconds
            // have passed.
            if (!_loadedSince.TryGetValue(vector2s2, out num))
            {
              _loadedSince[vector2s2] = now;
            }
            else if (now - num >= 5f)
            {
              _due.Add(vector2s2);
            }
          }
        }
      }
      _rechecking.Clear();
      foreach (Vector2s item in _recheck)
      {
        // A recheck already due as a newly loaded zone is added only once and is not marked as
        // rechecking.
        if (!_due.Contains(item))
        {
          _due.Add(item);
          _rechecking.Add(item);
        }
      }
      _recheck.Clear();
    }
  }
}

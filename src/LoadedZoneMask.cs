/*
 * Keeps the zone grid centred on the player and uploads it as an R8 texture: 255 where a zone
 * counts as fully loaded, 128 where only its distant trees stand, 0 otherwise. Refresh is the
 * entry point. Every half second it scrolls the grid with Follow and re-sorts every cell with
 * Classify. Between those ticks it reruns Classify only when the reference zone or the simulation
 * distances change, and otherwise only retries zones still filling. Compose then rebuilds the
 * bytes and, when any differ, uploads them with a new Version and Origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarLands
{
  // A texture over the 64 by 64 zones around the player, marking each as fully loaded, with only its distant forest standing, or neither.

  internal sealed class LoadedZoneMask : IDisposable
  {
    /// <summary>
    /// _trees may be null; then sectors stay null, and every near zone counts as loaded at once
    /// while every ring zone counts as standing.
    /// </summary>
    private readonly ZoneTrees _trees;
    private float _next;
    private float _last;
    private bool _classic;
    /// <summary>
    /// _bits holds the bytes of the last composed texture, one per cell, row k and column b at k *
    /// Size + b.
    /// </summary>
    private readonly byte[] _bits = new byte[Size * Size];
    private readonly bool[] _all = new bool[Size * Size];
    private readonly bool[] _distant = new bool[Size * Size];
    /// <summary>
    /// The Before arrays are scratch copies that Follow shifts the current state out of.
    /// </summary>
    private readonly bool[] _allBefore = new bool[Size * Size];
    private readonly bool[] _distantBefore = new bool[Size * Size];
    /// <summary>
    /// _filling maps each near zone still waiting for its trees to the time it began waiting; Fill
    /// stops waiting after FillLimit seconds.
    /// </summary>
    private readonly Dictionary<Vector2s, float> _filling = new Dictionary<Vector2s, float>();
    /// <summary>
    /// Keys snapshots _filling's keys into this list so loops can remove or overwrite entries while
    /// they iterate.
    /// </summary>
    private readonly List<Vector2s> _scratch = new List<Vector2s>();
    /// <summary>
    /// The origin and the simulation fields start at values no real zone or setting matches, so the
    /// first pass both scrolls and counts as changed.
    /// </summary>
    private int _originX = int.MinValue / 2;
    private int _originZ = int.MinValue / 2;
    private int _near = -1;
    private int _total = -1;
    private Vector2s _reference = new Vector2s(short.MinValue, short.MinValue);

    public LoadedZoneMask(ZoneTrees trees)
    {
      _trees = trees;
      // One linear channel without mipmaps; point filtering and clamping keep each texel exactly
      // one zone's state.
      Texture = new Texture2D(Size, Size, TextureFormat.R8, false, true) { name = "FarLands loaded zones" };
      Texture.filterMode = FilterMode.Point;
      Texture.wrapMode = TextureWrapMode.Clamp;
      Texture.SetPixelData(_bits, 0);
      Texture.Apply(false);
    }

    public const int Size = 64;
    public const float FillLimit = 10f;

    public int Version { get; private set; }

    public Texture2D Texture { get; }

    /// <summary>
    /// Until the first upload, Origin lies far from any zone near the player.
    /// </summary>
    public Vector4 Origin { get; private set; } = new Vector4(1e9f, 1e9f, Size, Size);

    public void Refresh(Vector3 position)
    {
      if (ZoneSystem.instance == null || ZNet.instance == null || ZDOMan.instance == null)
        return;
      // Sectors are gathered once per call and passed down to every check; they are null when
      // there are no trees.
      var sectors = _trees != null ? ZoneTrees.Sectors() : null;
      var now = Time.unscaledTime;
      // While there is no local player or it is teleporting, every filling zone's wait restarts at
      // now, so FillLimit cannot run out during that time.
      if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
      {
        foreach (var zone in Keys())
          _filling[zone] = now;
      }
      var reference = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
      var sim = ZNet.instance.GetSyncedSimulationDistance();
      var moved = false;

      // On a due tick the grid scrolls first, then Classify runs with recheck, so ring zones still
      // without a distant forest are tested again.
      if (now >= _next)
      {
        _next = now + 0.5f;
        moved = Follow(ZoneSystem.GetZone(position));
        Classify(reference, sim, sectors, now, true);
      }
      else if (reference != _reference || sim.NearSimulationDistance != _near ||
               sim.TotalSimulationDistance != _total || sim.IsClassic != _classic)
        Classify(reference, sim, sectors, now, false);
      else foreach (var zone in Keys())
      {
        // With nothing changed and no tick due, only the filling zones are retried, and any that
        // scrolled out of the grid are dropped.
        var k = Index(zone);
        if (k < 0)
          _filling.Remove(zone);
        else
          Fill(k, zone, sectors, now);
      }

      _last = now;
      // Compose runs on every call but uploads only when a byte differs or the grid moved.
      Compose(moved);
    }

    private List<Vector2s> Keys()
    {
      _scratch.Clear();
      _scratch.AddRange(_filling.Keys);
      return _scratch;
    }

    private bool Follow(Vector2s centre)
    {
      // The origin is the grid's corner zone, so the player's zone lands on cell (32, 32).
      var x = centre.x - Size / 2;
      var z = centre.y - Size / 2;
      if (x == _originX && z == _originZ)
        return false;
      Array.Copy(_all, _allBefore, _all.Length);
      Array.Copy(_distant, _distantBefore, _distant.Length);
      // Cell (b, k) takes the old cell of the same zone. After a move of one zone east, x is
      // _originX + 1, so cell 10 reads old cell 11, while column 63 would read 64, which is
      // outside, so it starts empty.
      for (var k = 0; k < Size; k++)
        for (var b = 0; b < Size; b++)
        {
          var newX   = b + x - _originX;
          var newZ   = k + z - _originZ;
          var n      = k * Size + b;
          var inside = newX >= 0 && newZ >= 0 && newX < Size && newZ < Size;
          _all[n]    = inside && _allBefore[newZ * Size + newX];
          _distant[n] = inside && _distantBefore[newZ * Size + newX];
        }
      _originX = x;
      _originZ = z;
      return true;
    }

    private void Classify(Vector2s reference, SimulationDistance sim,
                          List<ZDO>[] sectors, float now, bool recheck)
    {
      // changed compares against the previous pass's settings before they are overwritten.
      var changed = reference != _reference || sim.NearSimulationDistance != _near ||
                    sim.TotalSimulationDistance != _total || sim.IsClassic != _classic;
      _reference = reference;
      _near = sim.NearSimulationDistance;
      _total = sim.TotalSimulationDistance;
      _classic = sim.IsClassic;
      for (var k = 0; k < Size; k++)
        for (var b = 0; b < Size; b++)
        {
          var n     = k * Size + b;
          var zone  = new Vector2s(_originX + b, _originZ + k);
          var where = AreaOf(reference, zone);
          // Near zones already marked full stay full; the others are retried through Fill.
          if (where == Area.Near)
          {
            if (!_all[n])
              Fill(n, zone, sectors, now);
          }
          else
          {
            // Outside the near area nothing counts as full or filling. Out zones lose their
            // forest, and ring zones keep one once it is found, testing again only on a tick or a
            // change.
            _all[n] = false;
            _filling.Remove(zone);
            if (where == Area.Out)
              _distant[n] = false;
            else if (!_distant[n] && (recheck || changed))
              _distant[n] = sectors == null || _trees.Standing(sectors, zone, false);
          }
        }
      // Drops filling entries whose zone scrolled outside the grid.
      foreach (var zone in Keys())
        if (Index(zone) < 0)
          _filling.Remove(zone);
    }

    private void Fill(int k, Vector2s zone, List<ZDO>[] sectors, float now)
    {
      // since is when the zone began filling, or now for a zone seen for the first time.
      if (!_filling.TryGetValue(zone, out var since))
        since = now;
      // Once the limit is reached, if Count with the last flag false still exceeds Count with it
      // true, the wait starts over instead of ending.
      if (sectors != null && now - since >= FillLimit &&
        _trees.Count(sectors, zone, true, false) > _trees.Count(sectors, zone, true, true))
        since = now;
      // For example, a zone first seen at 3 s is marked full at 13 s, unless its trees stand
      // sooner or the counts above restart the wait.
      if (sectors == null || now - since >= FillLimit || _trees.Standing(sectors, zone, true))
      {
        _all[k] = true;
        _distant[k] = true;
        _filling.Remove(zone);
      }
      else
      {
        _all[k] = false;
        // While waiting, the zone still shows its distant forest if that part already stands.
        _distant[k] = _trees.Standing(sectors, zone, false);
        _filling[zone] = since;
      }
    }

    private Area AreaOf(Vector2s reference, Vector2s zone)
    {
      if (InNearArea(reference, zone, _near, _total, _classic))
        return Area.Near;
      // step is the Chebyshev distance in zones; reference (4, 5) and zone (6, 2) give max(2, 3) =
      // 3.
      var step = Math.Max(Math.Abs(zone.x - reference.x), Math.Abs(zone.y - reference.y));
      // Outside classic mode, ZonesWithinRadius shapes the ring within the total distance; classic
      // mode uses the plain square.
      if (!_classic && step <= _total)
        return ZoneSystem.instance.ZonesWithinRadius(reference, zone, _total, true)
          ? Area.Ring : Area.Out;
      return step <= _total ? Area.Ring : Area.Out;
    }

    public static bool InNearArea(Vector2s reference, Vector2s zone, int near, int total, bool classic)
    {
      var step = Math.Max(Math.Abs(zone.x - reference.x), Math.Abs(zone.y - reference.y));
      // Classic mode, or a zone past the total distance, uses the square test step <= near;
      // otherwise the reference zone itself or ZonesWithinRadius decides.
      return classic || step > total
        ? step <= near
        : zone == reference || ZoneSystem.instance.ZonesWithinRadius(reference, zone, near, false);
    }

    private int Index(Vector2s zone)
    {
      var b = zone.x - _originX;
      var k = zone.y - _originZ;
      // -1 marks a zone outside the grid.
      return b >= 0 && k >= 0 && b < Size && k < Size ? k * Size + b : -1;
    }

    private void Compose(bool moved)
    {
      var changed = moved;
      var standing = 0;
      for (var k = 0; k < _bits.Length; k++)
      {
        // Only the 128 cells, the ones with a distant forest but not fully loaded, count toward
        // the standing total.
        var value = _all[k] ? (byte)255 : _distant[k] ? (byte)128 : (byte)0;
        if (value == 128) standing++;
        changed |= _bits[k] != value;
        _bits[k] = value;
      }
      FarLandsDiagnostics.ForestStandingZones = standing;
      FarLandsDiagnostics.ForestFillingZones = _filling.Count;
      // Version rises only when the texture is uploaded again.
      if (!changed)
        return;
      Version++;
      Texture.SetPixelData(_bits, 0);
      Texture.Apply(false);
      Origin = OriginOf(_originX, _originZ);
    }

    public void Count(out int unmadeDistant, out int unmadeOther,
                      out int doubledDistant, out int doubledOther)
    {
      // Diagnostic tallies over the last composed bytes; all four stay zero without trees or
      // ZDOMan.
      unmadeDistant = unmadeOther = doubledDistant = doubledOther = 0;
      if (_trees == null || ZDOMan.instance == null)
        return;
      var sectors = ZoneTrees.Sectors();
      for (var k = 0; k < _bits.Length; k++)
      {
        var zone = new Vector2s(_originX + k % Size, _originZ + k / Size);
        // Empty cells outside the Out area add the counts with the last flag true. Other cells add
        // the counts with it false, and distant-only cells also add the difference of the counts
        // with it true.
        if (_bits[k] == 0)
        {
          if (AreaOf(_reference, zone) == Area.Out)
            continue;
          int buildings = _trees.Count(sectors, zone, false, true);
          doubledDistant += buildings;
          doubledOther += _trees.Count(sectors, zone, true, true) - buildings;
        }
        else
        {
          var forest = _trees.Count(sectors, zone, false, false);
          unmadeDistant += forest;
          if (_bits[k] == byte.MaxValue)
            unmadeOther += _trees.Count(sectors, zone, true, false) - forest;
          else
            doubledOther +=
              _trees.Count(sectors, zone, true, true) - _trees.Count(sectors, zone, false, true);
        }
      }
    }

    public void Dispose()
    {
      if (Texture != null) UnityEngine.Object.Destroy(Texture);
    }

    private static Vector4 OriginOf(int cornerZoneX, int cornerZoneZ) =>
      new Vector4(cornerZoneX * (float)Size - Size / 2f, cornerZoneZ * (float)Size - Size / 2f, Size, Size);

    private enum Area : byte { Out, Ring, Near }
  }
}

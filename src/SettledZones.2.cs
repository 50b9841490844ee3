using System.Collections.Generic;

namespace FarLands;

/// <summary>
/// How long each zone has been present, so a zone counts as settled only after a dwell.
/// </summary>
public sealed class SettledZones(float seconds)
{
  private readonly float _seconds = seconds;
  private readonly Dictionary<(int zoneX, int zoneZ), float> _since = new();
  private readonly List<(int zoneX, int zoneZ)> _gone = new();

  /// <summary>How many zones are being timed.</summary>
  public int Count => _since.Count;

  /// <summary>Starts the clock on zones that have come in, stops the ones that went, and leaves the rest.</summary>
  public void Update(HashSet<(int zoneX, int zoneZ)> present, float now)
  {
    _gone.Clear();
    // Gathered first, since removing keys while enumerating them throws.
    foreach (var zone in _since.Keys) if (!present.Contains(zone)) _gone.Add(zone);
    foreach (var zone in _gone) _since.Remove(zone);
    // Zones already timed keep their start; one that leaves and comes back starts over, and an
    // untimed zone never counts as settled.
    foreach (var zone in present) if (!_since.ContainsKey(zone)) _since[zone] = now;
  }

  /// <summary>True once a zone has been present for at least the dwell.</summary>
  public bool Settled((int zoneX, int zoneZ) zone, float now)
    => _since.TryGetValue(zone, out var since) && now - since >= _seconds;

  /// <summary>Forgets every zone's time.</summary>
  public void Clear() => _since.Clear();
}

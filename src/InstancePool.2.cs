using System;
using System.Collections.Generic;
using System.Linq;

namespace FarLands;

/// <summary>Hands out ranges inside one big buffer, and takes them back.</summary>
public sealed class InstancePool
{
  public int Capacity { get; }
  public int Used { get; private set; }

  /// <summary>One past the highest instance in use.</summary>
  public int HighWater { get; private set; }

  // Free ranges keyed by their start, so two neighbours can be found at the same time.
  private readonly SortedDictionary<int, int> _free = new();

  // Every allocation remembers what it took.
  private readonly Dictionary<int, int> _used = new();

  public InstancePool(int capacity)
  {
    Capacity = capacity;
    _free[0] = capacity;
  }

  /// <summary>Gives back <c>count</c> instances, and returns where they start. Minus one when it will not fit.</summary>
  public int Allocate(int count)
  {
    if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));

    int at = -1;
    int size = 0;
    // First fit: the dictionary walks holes by start, so the lowest hole big enough wins, even if
    // a later one fits more tightly.
    foreach (var hole in _free)
    {
      if (hole.Value < count) continue;
      at = hole.Key;
      size = hole.Value;
      break;
    }
    // Also minus one when the free total would suffice but no single hole does.
    if (at < 0) return -1;

    _free.Remove(at);
    // The leftover stays free right after the taken part: a hole at 0 of 100, asked for 30, leaves
    // a hole at 30 of 70.
    if (size > count) _free[at + count] = size - count;
    _used[at] = count;
    Used += count;

    HighWater = Math.Max(HighWater, at + count);
    return at;
  }

  /// <summary>How many instances the range at this offset holds.</summary>
  public int SizeOf(int offset) => _used[offset];

  /// <summary>Returns a range, and joins it with any free range beside it.</summary>
  public void Free(int offset)
  {
    // An offset never handed out, or freed twice, throws here before anything changes.
    int size = _used[offset];
    _used.Remove(offset);
    Used -= size;

    int start = offset;
    int end = offset + size;
    // A copy is walked because holes are removed along the way; both neighbours can merge in one
    // pass.
    foreach (var hole in _free.ToList())
    {
      if (hole.Key + hole.Value == start)          // a hole just ahead of it
      {
        start = hole.Key;
        _free.Remove(hole.Key);
      }
      else if (hole.Key == end)                    // a hole just after it
      {
        end = hole.Key + hole.Value;
        _free.Remove(hole.Key);
      }
    }
    _free[start] = end - start;

    // Scans every allocation; zero once none is left.
    HighWater = _used.Count == 0 ? 0 : _used.Max(u => u.Key + u.Value);
  }
}

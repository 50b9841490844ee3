using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace FarLands;

/// <summary>
/// The morphs that hide a changing level of detail. A hill that fell out of the wanted set folds down onto its new parent,
/// and one that became wanted unfolds from the level above it, so the ground stops popping when a zone's LOD changes.
/// The shapes are worked out off the main thread. The cost of the morphs is capped per frame, the rest waits its turn.
/// </summary>
public sealed class LevelEasing<T> where T : class, IEasedTile
{
  public const float FoldSeconds = 1.2f;
  public const float UnfoldSeconds = 1.2f;
  public const double BudgetMs = 0.5;

  private readonly IEasingStats _stats;
  private Task? _preparing;
  private int _preloaded;
  private int _next;
  private readonly Stopwatch _clock = new();

  private readonly List<T> _folding = new();

  public LevelEasing(IEasingStats stats)
  {
    _stats = stats;
  }

  private readonly List<T> _unfolding = new();
  private readonly List<(T tile, TerrainTile child)> _folds = new();
  private readonly List<(T tile, TerrainTile source)> _unfolds = new();

  public bool Planned { get; private set; }

  public bool Easing => _folding.Count + _unfolding.Count > 0;

  public bool Unfolding => _unfolding.Count > 0;

  /// <summary>Decides which morphs this rebuild needs, and starts working out the shapes off the main thread.</summary>
  public void Plan(CoverageSet<T> coverage, bool ease, Func<T, bool> inView)
  {
    // Stays true until Swapped, even when nothing is to morph.
    Planned = true;
    var old = coverage.Shown;
    // Nothing morphs on the first build, or when easing is off.
    if (old.Count == 0 || !ease) return;

    foreach (var kv in coverage.Coming)
    {
      if (old.ContainsKey(kv.Key)) continue;
      // A new tile unfolds from its nearest shown ancestor, and only when in view.
      if (Above(kv.Key, old.ContainsKey, out var parent) && inView(kv.Value))
        _unfolds.Add((kv.Value, old[parent].Tile));
    }
    foreach (var kv in old)
    {
      if (coverage.IsWanted(kv.Key)) continue;
      // A shown tile no longer wanted folds onto its nearest wanted ancestor among the coming
      // tiles.
      if (Above(kv.Key, coverage.IsWanted, out var coming) &&
          coverage.TryGetComing(coming, out var child) &&
          inView(kv.Value))
        _folds.Add((kv.Value, child.Tile));
    }

    if (_folds.Count + _unfolds.Count == 0) return;

    // Worked out off the main thread, once for the whole batch.
    var folds = _folds.ToArray();
    // The task works on copies, so the lists can change on the main thread while it runs.
    var unfolds = _unfolds.ToArray();
    var stats = _stats;
    _preparing = Task.Run(() =>
    {
      foreach (var (tile, child) in folds)
      {
        float gap = tile.PrepareMorph(child, folding: true);
        stats?.Pop(tile.Key.Level, child.Key.Level, gap);
      }
      foreach (var (tile, source) in unfolds)
      {
        float gap = tile.PrepareMorph(source, folding: false);
        stats?.Pop(tile.Key.Level, source.Key.Level, gap);
      }
    });
  }

  /// <summary>True when the new grid's morphs are worked out, and their arrays have been copied to the buffers.</summary>
  public bool ReadyToSwap(float now)
  {
    // The && keeps the order: preloading waits for the task, and the swap waits until every fold
    // has run out.
    return Prepared(now) && Preloaded() && _folding.Count == 0;
  }

  /// <summary>The grid is in place. Starts the morphs that run beside it.</summary>
  public void Swapped(float now)
  {
    Planned = false;
    _clock.Restart();
    // Unfolds start only now; Preloaded has already applied their start shapes.
    foreach (var (tile, _) in _unfolds)
    {
      tile.StartMorph(now, UnfoldSeconds);
      _unfolding.Add(tile);
    }
    int unfolds = _unfolds.Count;
    _unfolds.Clear();
    _stats?.Started(0, unfolds, _clock.Elapsed.TotalMilliseconds);
  }

  /// <summary>Spends a few milliseconds on the morphs still running. They rotate, so none waits its turn behind the others.</summary>
  public void Step(float now)
  {
    int total = _folding.Count + _unfolding.Count;
    if (total == 0) return;

    _clock.Restart();
    int done = 0;
    while (done < total && _clock.Elapsed.TotalMilliseconds < BudgetMs)
    {
      // _next carries over between frames, so the next frame resumes where this budget ran out.
      int i = _next++ % total;
      if (i < _folding.Count) _folding[i].StepMorph(now);
      else _unfolding[i - _folding.Count].StepMorph(now);
      done++;
    }
    // Finished morphs are dropped after the loop, so indices stay valid inside it.
    _folding.RemoveAll(v => !v.Morphing);
    _unfolding.RemoveAll(v => !v.Morphing);
    _stats?.Stepped(_clock.Elapsed.TotalMilliseconds);
  }

  private bool Prepared(float now)
  {
    if (_preparing is null) return true;
    if (!_preparing.IsCompleted) return false;
    // Rethrown on the main thread, with the task's exception inside.
    if (_preparing.IsFaulted) throw new Exception("working out the level easings failed", _preparing.Exception);
    _preparing = null;

    _clock.Restart();
    foreach (var (tile, _) in _folds)
    {
      tile.StartMorph(now, FoldSeconds);
      _folding.Add(tile);
    }
    int folds = _folds.Count;
    _folds.Clear();
    _preloaded = 0;
    _stats?.Started(folds, 0, _clock.Elapsed.TotalMilliseconds);
    // False on the call that starts the folds, so the swap comes one call later at the earliest.
    return false;
  }

  private bool Preloaded()
  {
    if (_preloaded >= _unfolds.Count) return true;
    _clock.Restart();
    // At least one tile per call, so preloading moves on even when a single tile outlasts the
    // budget.
    do
    {
      _unfolds[_preloaded++].tile.ApplyMorphStart();
      if (_preloaded >= _unfolds.Count) break;
    } while (_clock.Elapsed.TotalMilliseconds < BudgetMs);
    _stats?.Started(0, 0, _clock.Elapsed.TotalMilliseconds);
    return _preloaded >= _unfolds.Count;
  }

  /// <summary>Finds the tile that <paramref name="key"/> is a part of. Any level up, not just the next one.</summary>
  public static bool Above(TileKey key, Func<TileKey, bool> has, out TileKey found)
  {
    // Levels go up to 6, and each level up halves the coordinates: level 2 at x 13 is x 6 at level
    // 3 and x 3 at level 4.
    for (int up = 1; key.Level + up <= 6; up++)
    {
      found = new TileKey(key.Level + up, key.X >> up, key.Z >> up);
      if (has(found)) return true;
    }
    found = default;
    return false;
  }
}

/*
 * Eases terrain tiles between detail levels around each swap of the shown set of tiles. Plan picks
 * the pairs from a new coverage decision and starts a task that prepares the relief for every
 * pair. The caller then polls ReadyToSwap once a frame: the first frame that finds the task done
 * starts the folds, later frames apply the unfolds' starting state in slices, and the result is
 * true once the folds have finished. After the swap, Swapped starts the unfolds, and Step advances
 * whatever is easing, frame by frame. Prepared, Preloaded and Step share one stopwatch and the
 * BudgetMs limit, so each keeps its share of a frame small.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace FarLands
{
    // two gradual changes between the detail levels of the shown terrain
    //   folds   : shown tiles that are no longer wanted ease into the coarser
    //             tile that takes their place, before the swap
    //   unfolds : new tiles that have a coarser shown tile above start out
    //             looking like it and ease into their own relief after the swap
    public sealed class LevelEasing<T> where T : class, IEasedTile
    {
        public const float FoldSeconds = 1.2f;
        public const float UnfoldSeconds = 1.2f;
        /// <summary>
        /// Checked against the shared stopwatch after each item, so one slow item can run a frame
        /// past this.
        /// </summary>
        public const double BudgetMs = 0.5;     // milliseconds of a frame the easing may take

        readonly IEasingStats _stats;

        public bool Planned { get; private set; }
        public bool Easing => _folding.Count + _unfolding.Count > 0;
        public bool Unfolding => _unfolding.Count > 0;

        /// <summary>
        /// Null both when Plan queued nothing and once Prepared has taken the finished task.
        /// </summary>
        Task _preparing;  // the relief of this moment's easings, off the thread
        /// <summary>
        /// Set back to zero when the folds start, so Preloaded works through the unfolds only after
        /// their relief has been prepared.
        /// </summary>
        int _preloaded;   // how many unfolds have had their start applied
        /// <summary>
        /// Kept across frames, so a frame that runs out of budget is followed by one that starts
        /// where it stopped.
        /// </summary>
        int _next;     // round robin across everything easing this moment
        readonly Stopwatch _clock = new Stopwatch();

        readonly List<T> _folding = new List<T>();
        readonly List<T> _unfolding = new List<T>();
        readonly List<(T tile, TerrainTile target)> _folds = new List<(T, TerrainTile)>();
        readonly List<(T edit, TerrainTile target)> _unfolds = new List<(T, TerrainTile)>();

        public LevelEasing(IEasingStats stats) { _stats = stats; }


        // from the set that has just been decided
        //   coverage  what is shown and what is coming
        //   ease      whether to ease at all
        //   inView    whether anyone is looking at a tile
        public void Plan(CoverageSet<T> coverage, bool ease,
            Func<T, bool> inView)
        {
            // Set even when Plan returns early; only Swapped clears it.
            Planned = true;
            var old = coverage.Shown;
            // Returning here leaves no task, so Prepared passes straight away.
            if (old.Count == 0 || !ease)
                return;  // nothing was there to hide the swap behind

            // An unfold is a coming tile that is not shown yet but has a shown coarser tile over
            // it, and someone can see it.
            foreach (var e in coverage.Coming)
                if (!old.ContainsKey(e.Key)
                    && Above(e.Key, old.ContainsKey, out var below)
                    && inView(e.Value))
                {
                    // The coarse shown tile is the shape the new tile starts from.
                    _unfolds.Add((e.Value, old[below].Tile));
                }
            // A fold is a shown tile that is no longer wanted, has a wanted coarser tile over it
            // that is coming, and someone can see it.
            foreach (var e in old)
                if (!coverage.IsWanted(e.Key)
                    && Above(e.Key, coverage.IsWanted, out var above)
                    && coverage.TryGetComing(above, out var heir)
                    && inView(e.Value))
                {
                    _folds.Add((e.Value, heir.Tile));
                }
            if (_folds.Count + _unfolds.Count == 0)
                return;
            // the relief of both directions is prepared off the thread
            var folds = _folds.ToArray();
            var unfolds = _unfolds.ToArray();
            // A copy in a local variable, so the task never reads the field.
            var stats = _stats;
            _preparing = Task.Run(() =>
            {
                foreach (var (tile, target) in folds)
                {
                    // True marks the fold direction and false the unfold direction, for the same
                    // call.
                    var ms = tile.PrepareMorph(target, true);
                    stats?.Pop(tile.Key.Level, target.Key.Level, ms);
                }
                foreach (var (edit, target) in unfolds)
                {
                    var ms = edit.PrepareMorph(target, false);
                    stats?.Pop(edit.Key.Level, target.Key.Level, ms);
                }
            });
        }


        // the set may be swapped once the easings are prepared, the unfolds'
        // starts applied and the folds finished
        public bool ReadyToSwap(float now)
            => Prepared(now) && Preloaded() && _folding.Count == 0;

        // the unfolds start once the new set is shown
        public void Swapped(float now)
        {
            Planned = false;
            // The stopwatch times only the starting of the unfolds, which goes to the stats.
            _clock.Restart();
            foreach (var (edit, target) in _unfolds)
            {
                edit.StartMorph(now, UnfoldSeconds);
                _unfolding.Add(edit);
            }
            // Read before the clear, which empties the list for the next plan.
            var started = _unfolds.Count;
            _unfolds.Clear();
            _stats?.Started(0, started, _clock.Elapsed.TotalMilliseconds);
        }


        // once a frame, for as long as any tile is easing
        public void Step(float now)
        {
            // The count is taken before stepping, so no tile is stepped twice in one frame, even
            // if the budget would allow it.
            var had = _folding.Count + _unfolding.Count;
            if (had == 0)
                return;
            _clock.Restart();
            var done = 0;
            while (done < had && _clock.Elapsed.TotalMilliseconds < BudgetMs)
            {
                // One index runs over the folds first and then the unfolds: with 2 folds and 3
                // unfolds, i = 3 picks _unfolding[1]; with _next at 7, the five tiles are stepped
                // in the order 2, 3, 4, 0, 1.
                var i = _next++ % had;
                var v = i < _folding.Count
                    ? _folding[i]
                    : _unfolding[i - _folding.Count];
                v.StepMorph(now);
                done++;
            }
            // Finished tiles are removed only after the loop, so the indices stay valid while it
            // runs.
            _folding.RemoveAll(v => !v.Morphing);
            _unfolding.RemoveAll(v => !v.Morphing);
            _stats?.Stepped(_clock.Elapsed.TotalMilliseconds);
        }

        // starts the folds once the preparation off the thread has finished;
        // false until then and on the frame they start
        bool Prepared(float now)
        {
            if (_preparing == null)
                return true;
            if (!_preparing.IsCompleted)
                return false;
            // The task's exception becomes the inner exception, and the swap does not go ahead.
            if (_preparing.IsFaulted)
                throw new Exception("working out the level easings failed",
                    _preparing.Exception);
            // Cleared before the folds start, so they start only once.
            _preparing = null;

            _clock.Restart();
            foreach (var (tile, target) in _folds)
            {
                tile.StartMorph(now, FoldSeconds);
                _folding.Add(tile);
            }
            var started = _folds.Count;
            _folds.Clear();
            _preloaded = 0;
            _stats?.Started(started, 0, _clock.Elapsed.TotalMilliseconds);
            // False on the frame the folds start, so the swap waits at least until the next frame,
            // and then until every fold has finished.
            return false;
        }

        // applies the unfolds' starting state within the frame budget, over as
        // many frames as it takes
        bool Preloaded()
        {
            // With no unfolds, or all of them already applied, this passes without using the
            // stopwatch.
            if (_preloaded >= _unfolds.Count)
                return true;
            _clock.Restart();
            // The do-while applies at least one start per call, so the work moves forward even
            // when the budget is already spent.
            do
            {
                _unfolds[_preloaded++].edit.ApplyMorphStart();
                if (_preloaded >= _unfolds.Count)
                    break;
            }
            while (_clock.Elapsed.TotalMilliseconds < BudgetMs);
            _stats?.Started(0, 0, _clock.Elapsed.TotalMilliseconds);
            return _preloaded >= _unfolds.Count;
        }

        // the nearest coarser tile over this one that has accepts, up to the
        // coarsest level
        public static bool Above(TileKey key, Func<TileKey, bool> has,
            out TileKey found)
        {
            // Climbs one level at a time, halving the coordinates with a shift: key (2, 5, 3)
            // tries (3, 2, 1) and then (4, 1, 0), up to level 6; a shift rounds a negative
            // coordinate down, so -3 >> 1 is -2.
            for (var up = 1; key.Level + up <= 6; up++)
            {
                found = new TileKey(key.Level + up, key.X >> up, key.Z >> up);
                if (has(found))
                    return true;
            }
            found = default;
            return false;
        }
    }
}

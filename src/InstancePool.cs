/*
 * Hands out contiguous runs of slots from a fixed range, taking the first free run in order of
 * start that is large enough. Free runs are indexed both by their start and by their end, so a run
 * handed back can merge with free runs on either side through two lookups.
 */
using System;

namespace FarLands
{
    // a fixed pool of instance slots, handed out in runs: every run is taken
    // whole and handed back whole
    public sealed class InstancePool
    {
        public int Capacity { get; }      // the slots in the pool
        public int Used { get; private set; }       // given out and not taken back
        /// <summary>
        /// Goes up as runs are allocated, and comes down only when a freed run merges up to the end
        /// of the pool.
        /// </summary>
        public int HighWater { get; private set; }  // the end of the highest run in use

        // free runs keyed by where they start, with the same kept again by
        // where they end, so a run handed back joins with what is beside it
        // without any of it having to be looked through
        readonly System.Collections.Generic.SortedDictionary<int, int> _free =
            new System.Collections.Generic.SortedDictionary<int, int>();
        readonly System.Collections.Generic.Dictionary<int, int> _freeEnds =
            new System.Collections.Generic.Dictionary<int, int>();
        readonly System.Collections.Generic.Dictionary<int, int> _used =
            new System.Collections.Generic.Dictionary<int, int>();

        public InstancePool(int capacity)
        {
            Capacity = capacity;
            // At the start, the whole pool is one free run from 0.
            AddFree(0, capacity);
        }

        // the first free run that will hold the count, or -1 when no run can
        public int Allocate(int count)
        {
            if (count <= 0)
                throw new ArgumentOutOfRangeException(nameof(count));
            var at = -1;
            var runSize = 0;
            // Scans the free runs in order of start: with capacity 100, Allocate(30) gives 0 and
            // leaves the run (30, 70); Allocate(20) then gives 30 and leaves (50, 50).
            foreach (var e in _free)
                if (e.Value >= count)
                {
                    at = e.Key;
                    runSize = e.Value;
                    break;
                }
            if (at < 0)
                return -1;
            RemoveFree(at, runSize);
            // What the run has left over stays free, starting right after the slots handed out.
            if (runSize > count)
                AddFree(at + count, runSize - count);
            _used[at] = count;
            Used += count;
            HighWater = Math.Max(HighWater, at + count);
            return at;
        }

        // how many slots the run at this offset holds
        public int SizeOf(int offset) => _used[offset];

        public void Free(int offset)
        {
            // An offset that is not the start of a run in use throws KeyNotFoundException from the
            // dictionary.
            var count = _used[offset];
            _used.Remove(offset);
            Used -= count;
            var start = offset;
            var end = offset + count;
            // Continuing the example: Free(0) adds (0, 30); Free(30) then finds a free run ending
            // at 30 and another starting at 50, and merges all three into (0, 100).
            if (_freeEnds.TryGetValue(start, out var adjoins))
            {
                RemoveFree(adjoins, start - adjoins);
                start = adjoins;
            }
            if (_free.TryGetValue(end, out var size))
            {
                RemoveFree(end, size);
                end += size;
            }
            AddFree(start, end - start);
            // A free run that reaches the end of the pool puts the high-water mark at its start;
            // in the example above, that is 0.
            if (end == Capacity)
                HighWater = start;
        }

        void AddFree(int start, int size)
        {
            _free[start] = size;
            _freeEnds[start + size] = start;
        }

        void RemoveFree(int start, int size)
        {
            _free.Remove(start);
            _freeEnds.Remove(start + size);
        }
    }
}

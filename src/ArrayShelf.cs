/*
 * Pools arrays whose lengths are powers of two from 1024 up to 2^30, one stack per size, and keeps
 * their total size in bytes under MaxBytes. Take rounds the requested length up to a pooled size
 * and reuses an array of that size if one is kept; otherwise it allocates a new one. Give puts an
 * array back only if its length is such a size and it fits the byte limit. One lock on the shelf
 * array guards both the stacks and the byte count, so either call may come from any thread.
 */
namespace FarLands
{
    using System;
    using System.Collections.Generic;

    /// <summary>A pool of power-of-two arrays, kept up to a limit in bytes.</summary>
    public sealed class ArrayShelf<T>
    {
        private const int MinShift = 10;

        /// <summary>
        /// Indexed by shift, so the stack for 2048-long arrays sits at 11; only indices 10 to 30
        /// are used.
        /// </summary>
        private readonly Stack<T[]>[] _shelves = new Stack<T[]>[31];
        /// <summary>
        /// The byte size of one element, given by the caller and used only to count kept bytes.
        /// </summary>
        private readonly int _elementBytes;
        private long _keptBytes;

        public long MaxBytes { get; }

        public ArrayShelf(long maxBytes, int elementBytes)
        {
            MaxBytes = maxBytes;
            _elementBytes = elementBytes;
        }

        public long KeptBytes
        {
            get { lock (_shelves) { return _keptBytes; } }
        }

        public T[] Take(int length)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // For example, 1500 rounds up to shift 11, a 2048-long array, and 0 gives 1024.
            var shift = Shift(length);
            lock (_shelves)
            {
                var shelf = _shelves[shift];
                if (shelf != null && shelf.Count > 0)
                {
                    var array = shelf.Pop();
                    // The array leaves the pool, so its bytes stop counting against MaxBytes.
                    _keptBytes -= (long)array.Length * _elementBytes;
                    return array;
                }
            }

            // Allocated outside the lock; the caller gets the rounded length, which may be longer
            // than the one it asked for.
            return new T[1 << shift];
        }

        public void Give(T[] array)
        {
            // Take never hands out lengths below 1024 or non-powers of two, so such arrays are
            // dropped; x & (x - 1) is zero only for a power of two.
            if (array == null || array.Length < 1 << MinShift || (array.Length & (array.Length - 1)) != 0)
            {
                return;
            }

            var bytes = (long)array.Length * _elementBytes;
            lock (_shelves)
            {
                // An array that would push the total past MaxBytes is left to the garbage
                // collector instead of kept.
                if (_keptBytes + bytes > MaxBytes)
                {
                    return;
                }

                var shift = Shift(array.Length);
                (_shelves[shift] ?? (_shelves[shift] = new Stack<T[]>())).Push(array);
                _keptBytes += bytes;
            }
        }

        private static int Shift(int length)
        {
            var shift = MinShift;
            // Counts up from 10 until 2^shift reaches the length, stopping at 30 because 1 << 31
            // overflows an int.
            while (shift < 30 && 1 << shift < length)
            {
                shift++;
            }

            // Lengths above 2^30 have no shelf and throw.
            if (1 << shift < length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            return shift;
        }
    }
}

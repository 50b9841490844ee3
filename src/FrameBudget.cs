/*
 * Splits a per-frame millisecond budget among callers. Each Grant starts a stopwatch and returns
 * what is left, and the Done that follows charges the elapsed time. The spent total resets
 * whenever Grant sees a new frame number, so each unit of work calls Grant before Done.
 */
using System;
using System.Diagnostics;

namespace FarLands
{
    /// <summary>
    /// A wall-clock budget per frame, shared by the work that spends it while the game's frame runs.
    /// </summary>
    public sealed class FrameBudget
    {
        public const double SharedMs = 2d;

        /// <summary>The budget the loaders share.</summary>
        public static readonly FrameBudget Shared = new FrameBudget(2.0);

        readonly double _ms;
        double _spent;
        long _start;
        /// <summary>
        /// Starting at int.MinValue makes the first Grant treat its frame as new.
        /// </summary>
        int _frame = int.MinValue;

        public FrameBudget(double ms) { _ms = ms; }

        /// <summary>Milliseconds the caller may spend on this frame, at most <paramref name="capMs"/>.</summary>
        public double Grant(int frame, double capMs)
        {
            if (frame != _frame)
            {
                _frame = frame;
                _spent = 0;
            }

            _start = Stopwatch.GetTimestamp();
            // Example: budget 2 with 1.5 already spent and cap 1 gives 0.5. Once the budget is
            // overspent the grant is 0, never negative.
            return Math.Max(0, Math.Min(capMs, _ms - _spent));
        }

        /// <summary>Charges what was spent since the last <see cref="Grant"/>.</summary>
        public void Done()
        {
            // Measured from the latest Grant, so a second Done without a new Grant charges the
            // same stretch again.
            _spent += (Stopwatch.GetTimestamp() - _start) * 1000d / Stopwatch.Frequency;
        }
    }
}

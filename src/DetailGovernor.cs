using System;
using System.Collections.Generic;

namespace FarLands
{
    /// <summary>
    /// Whether there's GPU to spend on more detail. Checked in windows of measured frames:
    /// raised after two windows whose median GPU share of the frame is below
    /// <see cref="RoomBelow"/>, dropped after two above <see cref="BusyAbove"/>.
    /// </summary>
    public sealed class DetailGovernor
    {
        public double LastShare { get; private set; } = double.NaN;
        public bool Raised { get; private set; }

        /// <returns>Whether the governed settings moved this frame.</returns>
        public bool Frame(double gpuMs, double frameMs, double syncMs = 0)
        {
            // Frames without a usable time are ignored and don't advance the window.
            if (frameMs <= 0 || double.IsNaN(frameMs)) return false;
            if (!double.IsNaN(gpuMs) && gpuMs > 0)
                _shares.Add(gpuMs / (syncMs > 0 ? syncMs : frameMs));
            _windowTime += frameMs / 1000;
            if (_windowTime < WindowSeconds) return false;
            _windowTime = 0;

            // A thin window is thrown away and resets both streaks, so it breaks a run of two.
            if (_shares.Count < SamplesPerWindow)
            {
                _shares.Clear();
                _room = _busy = 0;
                return false;
            }
            _shares.Sort();
            // The median, taking the upper middle for an even count.
            LastShare = _shares[_shares.Count / 2];
            _shares.Clear();
            // The streaks count consecutive windows only; one window outside the threshold resets
            // its streak.
            _room = LastShare < RoomBelow ? _room + 1 : 0;
            _busy = LastShare > BusyAbove ? _busy + 1 : 0;
            if (!Raised && _room >= WindowsToChange)
            {
                Raised = true;
                // The streak restarts after a change, so reversing it needs two fresh windows.
                _room = 0;
                return true;
            }
            if (Raised && _busy >= WindowsToChange)
            {
                Raised = false;
                _busy = 0;
                return true;
            }
            return false;
        }

        /// <summary>Discards the window in progress.</summary>
        public void Skip()
        {
            _shares.Clear();
            _windowTime = 0;
            _room = _busy = 0;
        }

        /// <summary>
        /// 1.5 becomes 2.1; 2.0 is capped at 2.5.
        /// </summary>
        public float Detail(float set) => Raised ? (float)Math.Min(set + Raise, Max) : set;
        /// <summary>
        /// Halved, but never below 2: 10 becomes 5, 3 becomes 2.
        /// </summary>
        public float Near(float set) => Raised ? Math.Max(2f, set * 0.5f) : set;

        public const float Raise = 0.6f;
        public const float Max = 2.5f;
        public const double RoomBelow = 0.6;
        public const double BusyAbove = 0.85;
        public const double WindowSeconds = 10.0;
        private const int WindowsToChange = 2;

        // A window with fewer GPU samples than this is discarded.
        private const int SamplesPerWindow = 30;
        private readonly List<double> _shares = new List<double>();
        private double _windowTime;
        private int _room, _busy;
    }
}

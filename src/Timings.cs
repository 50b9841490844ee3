using System;

namespace FarLands {
    // Timings in milliseconds in fixed bins of 50 microseconds over twenty milliseconds: a few
    // thousand additions however many there are and plenty of resolution where it matters.
    public sealed class Timings {
        const double Bin = 0.05;

        readonly int[] _bins = new int[400];

        public int Count { get; private set; }
        public double Max { get; private set; }

        public void Add(double ms) {
            // Bin b holds (b, b + 1] times 0.05 ms, so 0.12 ms goes to bin 2. Zero and below go to
            // bin 0, twenty milliseconds and above to the last bin.
            _bins[Math.Min(_bins.Length - 1, Math.Max(0, (int)Math.Ceiling(ms / Bin) - 1))]++;
            Count++;
            if (ms > Max) Max = ms;
        }

        public void Clear() {
            Array.Clear(_bins, 0, _bins.Length);
            Count = 0;
            Max = 0;
        }

        // The number of measurements over the bound; anything past the last bin counts as that bin,
        // which is a twenty millisecond wait.
        public int Over(double ms) {
            var n = 0;
            for (var b = Math.Max(0, (int)Math.Round(ms / Bin)); b < _bins.Length; b++)
                n += _bins[b];
            return n;
        }

        public double Quantile(double q) {
            // The answer is a bin's upper edge capped at Max, and 0 with no measurements. For 250
            // values and q = 0.99 the target is the 248th.
            var target = Math.Max(1, (int)Math.Ceiling(q * Count));
            var cumulative = 0;
            for (var b = 0; b < _bins.Length; b++) {
                cumulative += _bins[b];
                if (cumulative >= target) return Math.Min((b + 1) * Bin, Max);
            }
            return Max;
        }

        // Within the bound for all but one in a hundred, and never fewer than one allowed over it.
        public bool Within(double ms) {
            // Count / 100 rounds down: 250 measurements allow 2 over.
            return Over(ms) <= Math.Max(1, Count / 100);
        }

        public string Summary() {
            return string.Format("{0}, p99 {1:F2} ms, longest {2:F2} ms", Count, Quantile(0.99), Max);
        }
    }
}

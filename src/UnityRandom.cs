using System;

namespace FarLands {
    // Unity's xorshift128, as the game uses it: seeded from one integer. Everything
    // computed from a seed draws from one of these in a fixed order.
    public sealed class UnityRandom {
        uint _s0, _s1, _s2, _s3;

        /// <summary>
        /// Changing the order or number of draws anywhere shifts every later value.
        /// </summary>
        public UnityRandom(int seed) {
            InitState(seed);
        }

        public void InitState(int seed) {
            _s0 = (uint)seed;
            _s1 = _s0 * 1812433253u + 1u;
            _s2 = _s1 * 1812433253u + 1u;
            _s3 = _s2 * 1812433253u + 1u;
        }

        public uint NextUInt() {
            var t = _s0 ^ (_s0 << 11);
            _s0 = _s1;
            _s1 = _s2;
            _s2 = _s3;
            _s3 = _s3 ^ (_s3 >> 19) ^ t ^ (t >> 8);
            return _s3;
        }

        // [0, 1] from 23 bits, exactly as the game computes it.
        public float Value() {
            return (NextUInt() & 0x7fffff) / (float)0x7fffff;
        }

        public int Range(int min, int max) {
            // max is exclusive. When max is not above min nothing is drawn, so the sequence does
            // not advance.
            return (max > min) ? min + (int)(NextUInt() % (uint)(max - min)) : min;
        }

        // The game's float interpolation blends with 1 - v in the high slot;
        // that rounds differently from v + (1 - v) * (max - min).
        public float Range(float min, float max) {
            var v = Value();
            // v = 1 gives min and v = 0 gives max.
            return min * v + (1f - v) * max;
        }

        public void InsideUnitCircle(out float x, out float y) {
            // Always two draws, angle before radius; the square root spreads points evenly over
            // the area.
            var angle = Range(0f, (float)(Math.PI * 2.0));
            var f = (float)Math.Sqrt(Range(0f, 1f));
            x = f * (float)Math.Cos(angle);
            y = f * (float)Math.Sin(angle);
        }
    }
}

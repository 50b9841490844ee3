/*
 * Maps view directions to a grid of impostor frames through an octahedral-style encoding. It picks
 * a frame resolution from the quad's projected screen height. It also derives alpha cut thresholds
 * per mip that keep coverage close to the base mip's mean alpha.
 */
using System;
using System.Collections.Generic;

namespace FarLands
{
    /// <summary>
    /// Impostor math: the octahedral encoding and decoding of view directions, which view frame a
    /// view falls in, how large an impostor's frames should be, and the alpha cut levels.
    /// </summary>
    public static class ImpostorMath
    {
        /// <summary>How many view frames an impostor has per side.</summary>
        public const int Frames = 8;

        /// <summary>The small frame side.</summary>
        public const int SmallFrame = 64;

        /// <summary>How many cut levels there are.</summary>
        public const int CutMips = 8;

        /// <summary>The mip of the first measured cut.</summary>
        public const int FirstCutMip = 2;

        /// <summary>
        /// The octahedral coordinates of a direction.
        /// </summary>
        public static void Encode(float x, float y, float z, out float u, out float v)
        {
            float l1 = Math.Abs(x) + Math.Abs(y) + Math.Abs(z);
            // Normalises by the L1 norm. y enters only through that norm, and a zero vector
            // divides by zero.
            x /= l1; z /= l1;
            // Rotated 45°: straight up (0,1,0) gives (0,0), and (1,0,0) gives (1,1).
            u = x + z;
            v = x - z;
        }

        /// <summary>The inverse of <see cref="Encode"/>, normalised.</summary>
        public static void Decode(float u, float v, out float x, out float y, out float z)
        {
            float a = (u + v) * 0.5f, b = (u - v) * 0.5f;
            x = a; z = b;
            // |a| + |b| equals max(|u|, |v|), so y is non-negative for u and v in [−1, 1]. The
            // encode–decode round trip recovers directions with y ≥ 0.
            y = 1f - Math.Abs(a) - Math.Abs(b);
            float l = (float)Math.Sqrt(x * x + y * y + z * z);
            x /= l; y /= l; z /= l;
        }

        /// <summary>The view frame of a view, in [0..<paramref name="frames"/>)², from its octahedral coordinates.</summary>
        public static void Frame(float u, float v, int frames, out int fx, out int fy)
        {
            // Maps [−1, 1] to [0, frames) and clamps. With 8 frames, u 0 gives 4, and u 1 would
            // give 8, clamped to 7.
            fx = Math.Min(frames - 1, Math.Max(0, (int)Math.Floor((u * 0.5f + 0.5f) * frames)));
            fy = Math.Min(frames - 1, Math.Max(0, (int)Math.Floor((v * 0.5f + 0.5f) * frames)));
        }

        /// <summary>
        /// The unit vector at the centre of a frame's octahedral cell.
        /// </summary>
        public static void FrameDirection(int fx, int fy, int frames, out float x, out float y, out float z)
        {
            // Turns the frame centre back into [−1, 1]; for example, fx 4 of 8 gives 0.125.
            Decode((fx + 0.5f) / frames * 2 - 1, (fy + 0.5f) / frames * 2 - 1, out x, out y, out z);
        }

        /// <summary>
        /// Vertical pixels a quad of height <paramref name="quad"/> covers at a camera distance of <paramref name="nearest"/> metres.
        /// 0 when the quad or the distance is not positive.
        /// </summary>
        public static float ScreenPixels(float quad, float nearest, float screenHeight, float fovDegrees)
        {
            // Written as a negated conjunction, so a NaN distance or size also returns 0.
            if (!(nearest > 0 && quad > 0)) return 0;
            // Example: quad 10, distance 100, screen 1080 and fov 60 give 10 × 1080 / (200 × tan
            // 30°) ≈ 93.5 pixels.
            return quad * screenHeight / (2 * nearest * (float)Math.Tan(fovDegrees * 0.5 * Math.PI / 180));
        }

        /// <summary>SmallFrame's side where the quad covers no more pixels than that, otherwise <paramref name="most"/>.</summary>
        public static int FrameSize(int most, float quad, float nearest, float screenHeight, float fovDegrees)
        {
            // A cap already at or below SmallFrame is returned unchanged.
            if (most <= SmallFrame) return most;
            float pixels = ScreenPixels(quad, nearest, screenHeight, fovDegrees);
            // Continuing the example with most 256: at 100 m, 93.5 pixels keeps 256; at 200 m,
            // about 46.8 pixels drops to 64.
            return pixels > 0 && pixels <= SmallFrame ? SmallFrame : most;
        }

        /// <summary>
        /// One threshold per cut, for an impostor whose mips measured <paramref name="alpha"/>: the threshold at which each mip's
        /// coverage comes nearest the first mip's mean alpha, at most 0.5; 0.5 where nothing was measured.
        /// </summary>
        public static float[] CoverageCuts(IReadOnlyList<byte[]> alpha)
        {
            float[] cuts = new float[CutMips];
            // Cuts 0 and 1 are never measured and stay 0.5.
            for (int m = 0; m < CutMips; m++) cuts[m] = 0.5f;
            if (alpha.Count == 0 || alpha[0].Length == 0) return cuts;
            double sum = 0; foreach (byte a in alpha[0]) sum += a;
            // Mean alpha of the first mip as a fraction, the target coverage for every cut.
            double full = sum / (255.0 * alpha[0].Length);
            // A 256-bin histogram, not one pass per candidate threshold.
            var count = new int[256];
            // alpha[m] feeds cut FirstCutMip + m, so at most six mips are used, and alpha[0] sets
            // both the target and cut 2.
            for (int m = 0; m < alpha.Count && FirstCutMip + m < CutMips; m++)
            {
                byte[] a = alpha[m];
                // An empty mip stops measuring; the cuts from there up to FirstCutMip +
                // alpha.Count keep 0.5.
                if (a.Length == 0) break;
                Array.Clear(count, 0, 256);
                foreach (byte b in a) count[b]++;
                int seen = 0, at = 127; double gap = double.MaxValue;
                for (int t = 255; t >= 0; t--)
                {
                    // Before count[t] is added, seen is the number of texels above t, the coverage
                    // a cut at t keeps. The strict less-than keeps the highest t on ties.
                    double g = Math.Abs(seen / (double)a.Length - full);
                    if (g < gap) { gap = g; at = t; }
                    seen += count[t];
                }
                // Example: every texel is 128 and the target is 128/255. t 255..128 give a gap of
                // ≈ 0.502 and t 127 gives ≈ 0.498, so at is 127 and the cut is 127.5 / 255 = 0.5.
                cuts[FirstCutMip + m] = Math.Min(0.5f, (at + 0.5f) / 255f);
            }
            // Past the last measured mip, each cut repeats the one before it.
            for (int m = FirstCutMip + alpha.Count; m < CutMips; m++) cuts[m] = cuts[Math.Max(0, m - 1)];
            return cuts;
        }
    }
}

using System;

namespace FarLands
{
    /// <summary>
    /// A closed canopy's shade against the sun, read from the silhouettes of its impostor,
    /// and the sky light that passes through a canopy of a given density.
    /// </summary>
    public static class CanopyShade
    {
        /// <summary>The lowest sun sine used; a lower sun counts as this.</summary>
        public const float MinSunSine = 0.087f;

        /// <summary><see cref="SkyThrough"/>'s fit, <c>exp(-SkyFitA · B) / (1 + SkyFitB · B)</c>.</summary>
        public const double SkyFitA = 0.874, SkyFitB = 0.921;

        /// <summary>
        /// Per frame of an impostor's mip: the open fraction, and the mean vertical position of the
        /// open texels weighted by their openness.
        /// </summary>
        public static float[] Silhouettes(byte[] mip, int frames)
        {
            // The mip must be square, res × res, split into frames × frames frames of texel ×
            // texel each. Otherwise every result stays 0.
            int res = (int)Math.Round(Math.Sqrt(mip.Length));
            int texel = res / frames;
            var result = new float[frames * frames * 2];
            if (texel == 0 || res * res != mip.Length) return result;
            for (int f = 0; f < frames; f++)
                for (int g = 0; g < frames; g++)
                {
                    double area = 0, moment = 0;
                    for (int ty = 0; ty < texel; ty++)
                    {
                        // The vertical position runs from -1 to 1 at texel centres. With texel 4:
                        // -0.75, -0.25, 0.25, 0.75.
                        double lat = (ty + 0.5) / texel * 2 - 1;
                        int row = (f * texel + ty) * res + g * texel;
                        for (int tx = 0; tx < texel; tx++)
                        {
                            byte p = mip[row + tx];
                            area += p;
                            moment += p * lat;
                        }
                    }
                    int index = (f * frames + g) * 2;
                    // Dividing by 255 per texel gives an open fraction from 0 to 1.
                    result[index] = (float)(area / (255.0 * texel * texel));
                    // A frame with nothing open has no mean and takes 0.
                    result[index + 1] = area > 0 ? (float)(moment / area) : 0;
                }
            return result;
        }

        /// <summary>
        /// The silhouette along the sun's direction, bilinear over the nearest frames: the area it
        /// shades, its offset and its length, all scaled by the canopy's radius and the sun's height.
        /// </summary>
        public static bool ForSun(float[] silhouettes, int frames, float centreY, float radius,
            float lx, float ly, float lz, out float area, out float offset, out float length)
        {
            area = offset = length = 0;
            if (silhouettes == null || silhouettes.Length < frames * frames * 2 || radius <= 0) return false;
            // Clamping the sine keeps the divisions below bounded: at most 1 / 0.087 ≈ 11.5 times.
            float sine = Math.Max(ly, MinSunSine);
            float horizontal = (float)Math.Sqrt(lx * lx + lz * lz);
            // A sun straight overhead has no horizontal direction, so it takes 0.
            float ux = horizontal > 1e-6f ? lx / horizontal : 0, uz = horizontal > 1e-6f ? lz / horizontal : 0;
            // k rescales the horizontal part after the clamp, so (ux·k, sine, uz·k) stays a unit
            // vector.
            float k = (float)Math.Sqrt(1.0 - sine * sine);
            ImpostorMath.Encode(ux * k, sine, uz * k, out float nx, out float nz);
            // Maps the encoded range -1..1 onto frame centres. Capping cx at frames - 2 keeps cx +
            // 1 in range, which needs frames ≥ 2; at the far edge, tx becomes 1.
            float gx = Clamp((nx * 0.5f + 0.5f) * frames - 0.5f, frames);
            float gz = Clamp((nz * 0.5f + 0.5f) * frames - 0.5f, frames);
            int cx = Math.Min(frames - 2, (int)gx), cz = Math.Min(frames - 2, (int)gz);
            float tx = gx - cx, tz = gz - cz;
            float a = 0, m = 0;
            for (int j = 0; j < 4; j++)
            {
                int x = cx + (j & 1), z = cz + (j >> 1);
                float w = ((j & 1) != 0 ? tx : 1 - tx) * ((j >> 1) != 0 ? tz : 1 - tz);
                float areaTexel = silhouettes[(z * frames + x) * 2];
                a += w * areaTexel;
                // The mean position is weighted by area, so m / a is the open-area-weighted mean.
                m += w * areaTexel * silhouettes[(z * frames + x) * 2 + 1];
            }
            // Nothing open along the sun's ray: no shadow.
            if (a <= 0) return false;
            float meanOffset = m / a * radius;
            // a is a fraction of the 2r × 2r frame, so the area is a · 4r².
            float areaMeasure = a * 4 * radius * radius;
            // Dividing by the sine stretches the shade as the sun gets lower.
            area = areaMeasure / sine;
            offset = (centreY * k + meanOffset) / sine;
            length = (float)Math.Sqrt(areaMeasure) / sine;
            return true;
        }

        /// <summary>The sky light through a canopy of this density, as a length over the radius.</summary>
        public static float SkyThrough(float density)
        {
            if (density <= 0) return 1;
            // At density 1: exp(-0.874) / 1.921 ≈ 0.417 / 1.921 ≈ 0.217.
            return (float)(Math.Exp(-SkyFitA * density) / (1 + SkyFitB * density));
        }

        private static float Clamp(float g, int frames) => Math.Max(0, Math.Min(frames - 1, g));
    }
}

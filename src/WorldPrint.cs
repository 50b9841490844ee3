using System;

namespace FarLands
{
    /// <summary>
    /// A fingerprint of the land: biome, height, mask and colour sampled on a grid across the
    /// given radius, plus the forest and alternate-biome masks when a vegetation world is given.
    /// </summary>
    /// <remarks>
    /// The fold is order-sensitive and every float is folded through its bit pattern. Not
    /// cryptographic -- FNV-1a is written by hand rather than taken from
    /// <c>string.GetHashCode</c>, which is randomised per process.
    /// </remarks>
    public static class WorldPrint
    {
        /// <summary>Samples per axis across the world's diameter.</summary>
        public const int Side = 96;

        /// <summary>
        /// The world print over a square of half-width <paramref name="radius"/>.
        /// <paramref name="vegetation"/>, when given, folds the two world masks the tree pass
        /// filters on.
        /// </summary>
        public static uint Of(IHeightSource land, IVegetationWorld? vegetation, float radius)
        {
            // This is the 32-bit FNV-1a offset basis, and Mix multiplies by the FNV prime.
            uint hash = 2166136261u;
            // Samples sit at cell centres: radius 9600 gives a step of 200 and x running from
            // -9500 to 9500.
            float step = 2f * radius / Side;
            for (int iz = 0; iz < Side; iz++)
            {
                for (int ix = 0; ix < Side; ix++)
                {
                    float x = -radius + (ix + 0.5f) * step;
                    float z = -radius + (iz + 0.5f) * step;
                    int biome = land.Biome(x, z);
                    // Height and mask are read for the point's own biome.
                    float sample = land.BiomeHeight(biome, x, z, out var mask);
                    hash = Mix(hash, (uint)biome);
                    hash = Mix(hash, Bits(sample));
                    hash = Mix(hash, mask);
                    hash = Mix(hash, land.SectorColor(x, z));
                    // Without a vegetation world two fewer values are folded, so the print differs
                    // for the same land.
                    if (vegetation != null)
                    {
                        hash = Mix(hash, Bits(vegetation.ForestFactor(x, z)));
                        hash = Mix(hash, vegetation.AltBiomes(x, z));
                    }
                }
            }
            return hash;
        }

        /// <summary>Bit pattern of a float.</summary>
        static uint Bits(float f)
            => (uint)BitConverter.SingleToInt32Bits(f);

        static uint Mix(uint h, uint v)
        {
            for (int shift = 0; shift < 32; shift += 8)
            {
                // Bytes are folded low to high, one FNV round per byte.
                h ^= (v >> shift) & 0xFFu;
                h *= 16777619u;
            }
            return h;
        }
    }
}

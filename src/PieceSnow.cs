using System;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// Snow depths per biome for the built pieces' shader. Each piece's renderers carry the slot of the
    /// biome the piece stands in, and a global array holds the depths SeasonsLink gives for every slot,
    /// asked again every couple of seconds.
    /// </summary>
    internal static class PieceSnow
    {
        /// <summary>Heightmap.Biome's single-bit biomes in enum order, and a last slot for none.</summary>
        public const int Slots = 11;
        /// <summary>
        /// The none slot is the last index, 10, so the ten single-bit biomes take slots 0 to 9.
        /// </summary>
        private const int None = Slots - 1;
        private const float AskEvery = 2f;

        private static readonly int DepthsId = Shader.PropertyToID("_FarLandsSeasonSnow");
        private static readonly int SlotId = Shader.PropertyToID("_FarLandsSnowSlot");

        /// <summary>Two depths per slot: the first half of the array, then the second.</summary>
        private static readonly float[] s_depths = new float[Slots * 2];

        public static int SlotOf(Vector3 at)
        {
            // With no world generator, or at a spot SeasonsLink leaves out, the piece gets the
            // none slot, whose depths are always zero.
            if (WorldGenerator.instance == null || SeasonsLink.SeasonLeftOut(at)) return None;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false);
            // Only a value that is exactly one of the first ten bits gets its own slot; any other
            // value falls to none.
            for (int i = 0; i < None; i++) if (biome == (Heightmap.Biome)(1 << i)) return i;
            return None;
        }

        /// <summary>Sets a built piece's renderer's slot through one shared property block.</summary>
        public static void Mark(MeshRenderer r, int slot)
        {
            if (s_block == null) s_block = new MaterialPropertyBlock();
            s_block.SetFloat(SlotId, slot);
            r.SetPropertyBlock(s_block);
        }

        private static MaterialPropertyBlock s_block;

        private static float s_nextAsk;
        private static bool s_set;

        /// <summary>
        /// Asks SeasonsLink for every slot's depths once every <see cref="AskEvery"/> seconds, and sets the
        /// global array only when something changed.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < s_nextAsk) return;
            s_nextAsk = Time.unscaledTime + AskEvery;
            bool have = SeasonsLink.PieceSnowNow();
            // The first upload always happens, even when every depth is still zero.
            bool changed = !s_set;
            for (int i = 0; i < Slots * 2; i++)
            {
                // Index 13 is slot 2's second depth: 13 % 11 = 2, and 13 ≥ 11 makes it high.
                int slot = i % Slots;
                bool high = i >= Slots;
                float depth = have && slot != None
                    ? SeasonsLink.PieceSnow((Heightmap.Biome)(1 << slot), high) : 0f;
                changed |= depth != s_depths[i];
                s_depths[i] = depth;
            }
            if (!changed) return;
            Shader.SetGlobalFloatArray(DepthsId, s_depths);
            s_set = true;
        }

        /// <summary>Sets every depth back to zero.</summary>
        public static void Clear()
        {
            if (!s_set) return;
            Array.Clear(s_depths, 0, s_depths.Length);
            Shader.SetGlobalFloatArray(DepthsId, s_depths);
            s_set = false;
            // With the next ask at zero, the next Tick asks straight away instead of waiting out
            // the two seconds.
            s_nextAsk = 0f;
        }
    }
}

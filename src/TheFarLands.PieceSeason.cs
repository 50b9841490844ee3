/*
 * Works out which biome slot a place falls in for snow shading, tags renderers with that slot, and
 * keeps a global shader array of snow depths per slot. The depths are read from the seasons link
 * every two seconds and written again only when they change.
 */
using System;
using UnityEngine;

namespace FarLands {
  // One slot per biome bit, 0..None-1, with None for no biome. The depths go into a global shader array of
  // twice Slots values: the first half for the ground, the second for what sits over it.
  static class PieceSnow {
    public const int Slots = 11;
    const int None = 10;
    const float AskEvery = 2f;

    static MaterialPropertyBlock s_block;
    static float s_nextAsk;
    static bool s_set;

    // The slot of the biome at one place: None where there is no world, the place is left out of the seasons,
    // or the biome is none of the slots'.
    public static int SlotOf(Vector3 at) {
      // A biome is one bit of the flags value, so its slot is the bit's index: biome 8 is 1 << 3,
      // slot 3. A mixed or unknown value falls to None.
      if (WorldGenerator.instance == null || SeasonsLink.SeasonLeftOut(at)) return None;
      int biome = (int)WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false);
      for (int slot = 0; slot < None; slot++)
        if (biome == 1 << slot) return slot;
      return None;
    }

    // Gives the renderer its slot for the shader through a property block.
    public static void Mark(MeshRenderer r, int slot) {
      // One block is reused for every renderer marked.
      if (s_block == null) s_block = new MaterialPropertyBlock();
      s_block.SetFloat(SlotId, slot);
      r.SetPropertyBlock(s_block);
    }

    // Asks for the depths at most every AskEvery seconds, and sets the array only when one of them changed
    // or it has not been set yet.
    public static void Tick() {
      if (Time.unscaledTime < s_nextAsk) return;
      s_nextAsk = Time.unscaledTime + AskEvery;
      bool now = SeasonsLink.PieceSnowNow();
      // When the array has never been set, same starts false, so the first Tick always writes it.
      bool same = s_set;
      for (int i = 0; i < Slots * 2; i++) {
        // Per biome for the ground; the second half for what sits over it.
        int slot = i % Slots;
        // The None slot and times with no snow give 0.
        float fresh = now && slot != None ? SeasonsLink.PieceSnow((Heightmap.Biome)(1 << slot), i >= Slots) : 0f;
        same &= fresh == s_depths[i];
        s_depths[i] = fresh;
      }
      if (same) return;
      Shader.SetGlobalFloatArray(DepthsId, s_depths);
      s_set = true;
    }

    public static void Clear() {
      if (!s_set) return;
      Array.Clear(s_depths, 0, s_depths.Length);
      Shader.SetGlobalFloatArray(DepthsId, s_depths);
      s_set = false;
      // Resets the timer so the next Tick asks at once.
      s_nextAsk = 0f;
    }

    static readonly int DepthsId = Shader.PropertyToID("_FarLandsSeasonSnow");
    static readonly int SlotId = Shader.PropertyToID("_FarLandsSnowSlot");
    static readonly float[] s_depths = new float[Slots * 2];
  }
}

using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarLands
{
    // The game's own distant terrain: its material, read from a private field, and the layer its tiles
    // are drawn on, so the far land can be drawn alike. It can be hidden and restored.
    internal sealed class VanillaLod
    {
        /// <summary>
        /// This is null when the field is absent, and then Find warns and returns null.
        /// </summary>
        private static readonly FieldInfo MaterialField = AccessTools.Field(typeof(TerrainLod), "m_material");
        private static bool s_told;

        private readonly TerrainLod _lod;
        private bool _hidden;

        public Material Material { get; }
        public int Layer { get; }

        private VanillaLod(TerrainLod lod, Material material, int layer)
        {
            _lod = lod;
            Material = material;
            Layer = layer;
        }

        public static VanillaLod Find()
        {
            TerrainLod lod = Object.FindFirstObjectByType<TerrainLod>();
            if (lod == null)
                return null;

            Material material = MaterialField?.GetValue(lod) as Material;
            if (material == null)
            {
                // The warning is logged once for all calls, since s_told is static.
                if (!s_told)
                    FarLandsPlugin.Log.LogWarning("The game's distant terrain material could not be read (TerrainLod.m_material, a game update?): the far land is not drawn.");
                s_told = true;
                return null;
            }

            // The layer of its first child, where its tiles are drawn, else its own.
            int layer = lod.transform.childCount > 0
                ? lod.transform.GetChild(0).gameObject.layer
                : lod.gameObject.layer;
            return new VanillaLod(lod, material, layer);
        }

        public void Hide()
        {
            // Calling Hide twice does nothing more. When there is no lod, nothing is marked
            // hidden.
            if (_hidden || _lod == null)
                return;

            _lod.enabled = false;
            _hidden = true;
        }

        public void Restore()
        {
            if (!_hidden)
                return;
            // The flag is cleared even when the lod is gone or the game is quitting. A later
            // Restore then does nothing.
            _hidden = false;
            if (_lod != null && !FarLandsPlugin.Quitting)
                _lod.enabled = true;
        }
    }
}

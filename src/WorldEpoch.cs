using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarLands
{
    // A counter that goes up whenever the world generator, or its rivers, lakes or biome data, is
    // replaced, so what was built from an earlier world can be told apart.
    internal sealed class WorldEpoch
    {
        private static readonly FieldInfo RiversField = AccessTools.Field(typeof(WorldGenerator), "m_rivers");
        private static readonly FieldInfo LakesField = AccessTools.Field(typeof(WorldGenerator), "m_lakes");

        private WorldGenerator _world;
        private object _rivers;
        private object _lakes;
        private object _biomes;

        /// <summary>
        /// It is static, so every instance bumps the same counter.
        /// </summary>
        public static int Current { get; private set; }

        // True when the same generator now holds other rivers, lakes or biome data.
        public bool Changed(WorldGenerator world)
        {
            var rivers = RiversField?.GetValue(world);
            var lakes = LakesField?.GetValue(world);
            var biomes = world.m_world?.m_biomeData;
            // A new generator bumps Current but returns false. The same generator with other data
            // bumps it and returns true. Comparisons are by reference.
            bool changed = world == _world && (rivers != _rivers || lakes != _lakes || !ReferenceEquals(biomes, _biomes));
            if (world != _world || changed)
                Current++;
            _world = world;
            _rivers = rivers;
            _lakes = lakes;
            _biomes = biomes;
            return changed;
        }
    }
}

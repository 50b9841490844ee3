/*
 * Gives the density for the game's built-in fog while the height fog owns it, and the game's own
 * density otherwise. Density mixes a visibility haze, with a height taken from rain, snow and fog,
 * and a morning mist that varies with world seed, day and environment. HeightFog turns these into
 * one value at the given height above the water.
 */
using UnityEngine;
using BrateRix.Shared;

namespace FarLands
{
    /// <summary>
    /// The density of the game's built-in fog while the mod's height fog owns it: made from the environment's rain, snow, visibility and
    /// the day's morning mist, at a height above the water.
    /// </summary>
    public static class FarLandsAir
    {
        /// <summary>Whether the height fog owns the fog; when it does not, the game's own density is used as it is.</summary>
        public static bool OwnsFog { get; internal set; }

        /// <summary>
        /// The density to use in place of the environment's own, or <paramref name="fogDensity"/> unchanged when the height fog does not own the fog
        /// or there is no environment.
        /// </summary>
        public static float Density(EnvSetup env, float fogDensity, float dayFraction, float height)
        {
            if (!OwnsFog || env == null)
            {
                return fogDensity;
            }

            float rain = AirWeather.RainOf(env);
            float snow = AirWeather.SnowOf(env);

            float haze = Visibility.Of(fogDensity, FarLandsPlugin.AirVisibility.Value, env.m_name);
            EnvMan clock = EnvMan.instance;
            // Without a clock or a world, day 0 and seed 0 are used, so the day's variation still
            // resolves.
            int day = clock != null ? clock.GetDay() : 0;
            int seed = ZNet.World != null ? ZNet.World.m_seed : 0;
            float mist = HeightFog.MistAmount(dayFraction, DayVariations.For(seed, day, env.m_name).MorningMist, rain, snow);

            // Without a zone system, a water level of 30 is assumed.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            AirLayer air = HeightFog.Haze(haze, Visibility.HeightOf(rain, snow, fogDensity));
            AirLayer near = HeightFog.Mist(mist);
            // The low layer stays at its default value.
            AirLayer low = default;
            return HeightFog.BuiltInDensity(in air, in near, FarAir.Near(fogDensity), FarAir.NearReach, height - waterLevel, in low);
        }
    }
}

namespace FarLands
{
    using System;
    using System.Collections.Generic;
    using BepInEx.Configuration;
    using BrateRix.Shared;

    internal static class ConfigLayout
    {
        /// <summary>
        /// Section order. The same array is handed to the layout, so the sections and the listed
        /// "Section/Key" names must agree.
        /// </summary>
        internal static readonly string[] Sections = { "General", "Detail", "Buildings", "Air" };

        private static readonly SettingsLayout Layout = new SettingsLayout()
        {
            Sections = Sections,
            Machine = new HashSet<string>()
            {
                "General/Quality",
                "General/TerrainDistance",
                "General/ForestDistance",
                "General/LoadedMessage",
                "Detail/TerrainDetail",
                "Detail/NearDetail",
                "Detail/AutoDetail",
                "Detail/TreeModelDistance",
                "Detail/ImpostorResolution",
                "Detail/SmoothImpostors",
                "Detail/GrassDistance",
                "Detail/GrassThinning",
                "Buildings/Distance",
                "Buildings/HandoffDistance",
                "Buildings/CellLevelDistance",
                "Buildings/SmallPieceSize",
            },
        };

        /// <summary>
        /// Both overloads bind through the one shared layout and differ only in the description
        /// type.
        /// </summary>
        internal static ConfigEntry<T> BindListed<T>(this ConfigFile cfg, string section, string key, T value,
            string description)
        {
            return Layout.Bind(cfg, section, key, value, description);
        }

        internal static ConfigEntry<T> BindListed<T>(this ConfigFile cfg, string section, string key, T value,
            ConfigDescription description)
        {
            return Layout.Bind(cfg, section, key, value, description);
        }
    }

    /// <summary>
    /// Defaults for the Fog & Haze values. The values this version writes for keys its predecessor bound are
    /// mapped back to the application's own defaults; a value the user chose survives the update.
    /// </summary>
    public static class AirDefaults
    {
        public const int SettingsVersion = 1;

        public const float NearHaze = 0.6f;
        public const float NearHazeDistance = 180f;
        public const float FarLandsHaze = 0.6f;

        /// <summary>Values the default was ever written with. Only the default matches exactly; a changed value is kept.</summary>
        public static readonly float[] FormerNearHazeDistances = { 50f };

        /// <summary>
        /// Either former default read from an older file is replaced by FarLandsHaze, 0.6.
        /// </summary>
        public static readonly float[] FormerFarLandsHazes = { 0.17f, 1f };

        /// <summary>
        /// Returns current when value lies within 0.0001 of a former default, and value otherwise.
        /// E.g. a NearHazeDistance of 50 from an old file becomes 180, while 55 is kept.
        /// </summary>
        public static float OnOldFile(float value, float current, float[] former)
        {
            foreach (var f in former)
            {
                if (Math.Abs(value - f) <= 0.0001f)
                {
                    return current;
                }
            }

            return value;
        }
    }
}

namespace FarLands
{
    using BrateRix.Shared;

    /// <summary>The Haze presets' values, written the way QualityPresets writes Quality's.</summary>
    public static class HazePresets
    {
        public static HazeValues Get(Haze h)
        {
            // Custom gets the Standard values, which are the settings' defaults.
            switch (h)
            {
                case Haze.Clear: return new HazeValues(0.3f, 120f, 0.3f);
                case Haze.Light: return new HazeValues(0.6f, 300f, 0.4f);
                case Haze.Thick: return new HazeValues(1f, 180f, 1f);
                default: return new HazeValues(AirDefaults.NearHaze, AirDefaults.NearHazeDistance, AirDefaults.FarLandsHaze);
            }
        }

        // the preset the values are, or Custom where they are none
        public static Haze Match(HazeValues v)
        {
            foreach (var h in new[] { Haze.Clear, Haze.Light, Haze.Standard, Haze.Thick })
                if (Get(h).Equals(v))
                    return h;
            return Haze.Custom;
        }

        /// <summary>
        /// A file without a saved Haze keeps the values it has and reports the preset they match.
        /// Otherwise a saved preset the values no longer match, though they match another, is applied
        /// again; values that match none are Custom.
        /// </summary>
        public static Haze OnLoad(Haze saved, bool hadSaved, HazeValues current, out bool apply)
        {
            var matches = Match(current);
            apply = hadSaved && saved != Haze.Custom && matches != Haze.Custom && matches != saved;
            return apply ? saved : matches;
        }
    }
}

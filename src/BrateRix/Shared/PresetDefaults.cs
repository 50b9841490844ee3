namespace BrateRix.Shared
{
    using System;
    using System.Collections.Generic;
    using BepInEx.Configuration;

    /// <summary>
    /// The defaults a settings window shows: each source gives the (entry, value) pairs of the preset
    /// now chosen, or null. Of returns the value the first source gives for a setting, as text, or null
    /// when no source names it, so the window falls back to the entry's own default.
    /// </summary>
    public sealed class PresetDefaults
    {
        private readonly List<Func<(ConfigEntryBase setting, object value)[]>> _sources =
            new List<Func<(ConfigEntryBase setting, object value)[]>>();

        public PresetDefaults Add(Func<(ConfigEntryBase setting, object value)[]> source)
        {
            _sources.Add(source);
            return this;
        }

        public string Of(string section, string key)
        {
            foreach (var source in _sources)
            {
                var pairs = source();
                if (pairs == null) continue;
                foreach (var (setting, value) in pairs)
                    if (setting != null && setting.Definition.Section == section && setting.Definition.Key == key)
                        return TomlTypeConverter.ConvertToString(value, setting.SettingType);
            }
            return null;
        }
    }
}

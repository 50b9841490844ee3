namespace BrateRix.Shared
{
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx.Configuration;

    /// <summary>
    /// How a plug-in's settings are laid out: the section order, and the "Section/Key" names that
    /// belong to this machine rather than to the player. Those are bound with the tag "Machine" so a
    /// settings window can tell them apart.
    /// </summary>
    public sealed class SettingsLayout
    {
        public string[] Sections = new string[0];
        public HashSet<string> Machine = new HashSet<string>();

        public ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T value, string description)
        {
            return Bind(cfg, section, key, value, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T value, ConfigDescription description)
        {
            description = description ?? ConfigDescription.Empty;
            if (Machine.Contains(section + "/" + key))
                description = new ConfigDescription(description.Description, description.AcceptableValues,
                    description.Tags.Concat(new object[] { "Machine" }).ToArray());
            return cfg.Bind(section, key, value, description);
        }
    }
}

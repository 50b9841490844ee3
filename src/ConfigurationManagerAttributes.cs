namespace FarLands
{
    /// <summary>
    /// What a settings manager reads from a setting's tags, by field name; only the fields FarLands sets.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>False hides the setting from the settings window.</summary>
        public bool? Browsable;
    }
}

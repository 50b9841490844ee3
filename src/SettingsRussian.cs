using System.Collections.Generic;

namespace FarLands
{
    /// <summary>
    /// The settings window's Russian words, English text to Russian; a text not held here is shown in English.
    /// </summary>
    internal static class SettingsRussian
    {
        internal static readonly Dictionary<string, string> Words = new Dictionary<string, string>();
    }
}

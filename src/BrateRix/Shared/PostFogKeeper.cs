/*
 * Turns a post-processing profile's fog off and later gives it back, counting claims per profile
 * key so that several holders agree on the state to restore. A PostFogKeeper engages one profile
 * at a time. Switching profiles releases the old one and claims the new one, and each Engage call
 * then forces fog off, or on when asked. PostFogClaims keeps, for each key, a holder count and the
 * fog state the first claim found, in a table stored as app-domain data. Only the last release of
 * a key puts that state back.
 */
namespace BrateRix.Shared
{
    using System;
    using System.Collections;

    /// <summary>Keeps a post-processing profile's fog switched off while engaged, and restores it on release.</summary>
    internal sealed class PostFogKeeper
    {
        private IFogSwitch _current;
        /// <summary>
        /// The fog state the claim table gave back for the current key; Release passes it as the
        /// fallback.
        /// </summary>
        private bool _was;
        private bool _engaged;

        /// <summary>
        /// True only while engaged on a profile whose fog is off at this moment.
        /// </summary>
        public bool Off => _engaged && _current != null && !_current.FogEnabled;

        public void Engage(IFogSwitch profile, bool forceOn = false)
        {
            if (!ReferenceEquals(profile, _current))
            {
                // When the keeper held the old profile, the state recorded for that key is carried
                // into the new claim, so fog the keeper had already turned off still counts as
                // found on if it originally was.
                var found = _engaged && _current != null && PostFogClaims.Found(_current.Key, _was);
                Release();
                _current = profile;
                if (profile == null)
                {
                    return;
                }

                // Claim returns the state recorded by the first holder of this key, which can
                // differ from the value passed in.
                _was = PostFogClaims.Claim(profile.Key, profile.FogEnabled || found);
                _engaged = true;
            }

            if (_current == null)
            {
                return;
            }

            // forceOn turns fog on without releasing, so the claim stays held.
            if (forceOn)
            {
                _current.FogEnabled = true;
                return;
            }

            if (_current.FogEnabled)
            {
                _current.FogEnabled = false;
            }
        }

        public void Release()
        {
            // Fog is restored only when this was the last claim on the key or the key had no
            // entry; while other holders remain it stays as it is.
            if (_engaged && _current != null && PostFogClaims.Release(_current.Key, _was, out var found))
            {
                _current.FogEnabled = found;
            }

            _engaged = false;
            _current = null;
        }
    }

    /// <summary>
    /// Claims on a profile's fog, shared through the app domain so that every plugin holding one sees the
    /// others. The first claim records the state the fog was found in; the last release gives it back.
    /// </summary>
    internal static class PostFogClaims
    {
        /// <summary>
        /// Kept under a fixed string in app-domain data instead of a static field, so separately
        /// loaded copies of this class share one table.
        /// </summary>
        private const string Slot = "ValheimPostFog.Claims.v1";

        private static Hashtable Table
        {
            get
            {
                if (AppDomain.CurrentDomain.GetData(Slot) is Hashtable table)
                {
                    return table;
                }

                table = new Hashtable();
                AppDomain.CurrentDomain.SetData(Slot, table);
                return table;
            }
        }

        private static object[] Entry(Hashtable table, object key, out int holders, out bool found)
        {
            holders = 0;
            found = false;
            // An entry holds only an int count and a bool state in an object array, types every
            // copy can read; any other shape counts as no entry.
            if (table[key] is object[] entry && entry.Length == 2 && entry[0] is int count && entry[1] is bool was)
            {
                holders = count;
                found = was;
                return entry;
            }

            return null;
        }

        public static bool Claim(object key, bool found)
        {
            var table = Table;
            var entry = Entry(table, key, out var holders, out var was);
            if (entry != null)
            {
                // A later claim only raises the count and gets back the first claim's recorded
                // state.
                entry[0] = holders + 1;
                return was;
            }

            table[key] = new object[] { 1, found };
            return found;
        }

        public static bool Found(object key, bool fallback)
        {
            if (Entry(Table, key, out _, out var found) == null)
            {
                return fallback;
            }

            return found;
        }

        public static bool Release(object key, bool fallback, out bool found)
        {
            var table = Table;
            var entry = Entry(table, key, out var holders, out found);
            if (entry == null)
            {
                // With no entry, the caller's own recorded state is the one restored.
                found = fallback;
                return true;
            }

            if (holders > 1)
            {
                entry[0] = holders - 1;
                return false;
            }

            table.Remove(key);
            return true;
        }
    }
}

/*
 * Tracks when each zone was first seen without a gap, and reports a zone as settled once it has
 * stayed present for the configured number of seconds. Update must run with each frame's full set
 * of present zones, since a zone missing from one call loses its start time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarLands
{
    // zones count as settled once they have been present without a break
    // for a number of seconds
    public sealed class SettledZones
    {
        readonly float _seconds;
        readonly Dictionary<(int, int), float> _since = new Dictionary<(int, int), float>();
        readonly List<(int, int)> _gone = new List<(int, int)>();

        public SettledZones(float seconds) { _seconds = seconds; }

        public int Count => _since.Count;


        // one frame's present set: new zones start waiting, the rest keep
        // waiting from whenever they started, and zones no longer present
        // are forgotten
        public void Update(HashSet<(int, int)> present, float now)
        {
            // Zones are gathered in a reused list before removal, since a dictionary cannot be
            // changed while its keys are being enumerated.
            _gone.Clear();
            foreach (var e in _since.Keys)
                if (!present.Contains(e))
                    _gone.Add(e);
            foreach (var e in _gone)
                _since.Remove(e);
            // With 3 seconds, a zone first present at 10 settles at 13; if it is missing at 12 and
            // back at 12.5, it starts again and settles at 15.5.
            foreach (var e in present)
                if (!_since.ContainsKey(e))
                    _since[e] = now;
        }

        // whether a zone has been present long enough
        public bool Settled((int, int) zone, float now)
            => _since.TryGetValue(zone, out var since) && now - since >= _seconds;

        // forgets every zone
        public void Clear() => _since.Clear();
    }
}

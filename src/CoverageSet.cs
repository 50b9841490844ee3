using System;
using System.Collections.Generic;
using System.Linq;

namespace FarLands
{
    /// <summary>
    /// The shown set beside a wanted one that hasn't all arrived: views for the wanted keys are
    /// gathered while the old ones stay shown, then swapped in at once, so a change in what's
    /// wanted doesn't leave the view patchy between loads. Keyed by the cell's key.
    /// </summary>
    public sealed class CoverageSet<T> where T : class
    {
        public IReadOnlyDictionary<TileKey, T> Shown => _shown;

        public bool HasWanted => _wanted != null;
        /// <summary>
        /// Every live view, shown or waiting to be swapped in.
        /// </summary>
        public IEnumerable<T> Views => _shown.Values.Concat(_arrived.Values);

        /// <summary>
        /// Sets what's wanted. Returns the arrivals for keys no longer wanted, which the caller
        /// destroys.
        /// </summary>
        public List<T> Want(IEnumerable<TileKey> keys)
        {
            _wanted = new HashSet<TileKey>(keys);
            var dropped = new List<T>();
            // ToList copies the keys first, so removal doesn't change the dictionary while it is
            // being enumerated.
            foreach (var key in _arrived.Keys.Where(key => !_wanted.Contains(key)).ToList())
            {
                dropped.Add(_arrived[key]);
                _arrived.Remove(key);
            }
            return dropped;
        }

        public bool IsWanted(TileKey key) => _wanted != null && _wanted.Contains(key);
        /// <summary>
        /// Every wanted key has a view, shown or arrived. An empty wanted set is ready at once.
        /// </summary>
        public bool Ready => _wanted != null && Shown_ContainsAll();

        private bool Shown_ContainsAll()
        {
            foreach (var key in _wanted!)
                if (!_shown.ContainsKey(key) && !_arrived.ContainsKey(key)) return false;
            return true;
        }

        /// <summary>The wanted set as it stands — the new view over the old — for an early draw while the
        /// rest still builds.
        /// </summary>
        public IEnumerable<KeyValuePair<TileKey, T>> Coming => _wanted == null
            ? Enumerable.Empty<KeyValuePair<TileKey, T>>()
            : _wanted.Where(k => _arrived.ContainsKey(k) || _shown.ContainsKey(k))
                     .Select(k => new KeyValuePair<TileKey, T>(k, _arrived.TryGetValue(k, out var a) ? a : _shown[k]));

        public bool TryGetComing(TileKey key, out T view)
        {
            view = null!;
            return IsWanted(key)
                && (_arrived.TryGetValue(key, out view!) || _shown.TryGetValue(key, out view!));
        }

        /// <summary>Wanted keys with nothing on screen and nothing arrived — what a dispatcher still owes.</summary>
        public List<TileKey> ToBuild() => _wanted == null
            ? new List<TileKey>()
            : _wanted.Where(k => !_shown.ContainsKey(k) && !_arrived.ContainsKey(k)).ToList();

        public int Missing
        {
            get
            {
                if (_wanted == null) return 0;
                int n = 0;
                foreach (var key in _wanted)
                    if (!_shown.ContainsKey(key) && !_arrived.ContainsKey(key)) n++;
                return n;
            }
        }

        /// <returns>What this displaced, which the caller owns and destroys.</returns>
        public T Arrive(TileKey key, T view)
        {
            // The view is returned untouched, so ownership stays with the caller.
            if (!IsWanted(key)) return view; // not for us any more — the caller keeps it

            // A second arrival for the same key displaces the first; displaced is null when there
            // was none.
            _arrived.TryGetValue(key, out var displaced);
            _arrived[key] = view;
            return displaced!;
        }

        /// <summary>An equal answer, not a coverage change: adopt it in place and keep the shown set whole.
        /// </summary>
        /// <returns>the old view, owned by the caller.</returns>
        public T Replace(TileKey key, T view)
        {
            // A wanted key goes through Arrive, so it appears in the shown set only at the swap.
            if (IsWanted(key)) return Arrive(key, view);
            if (!_shown.TryGetValue(key, out var old)) return view; // not ours — the caller keeps it

            _shown[key] = view;
            return old;
        }

        public List<T> DropUnwanted()
        {
            // Returns null rather than an empty list when nothing is wanted or nothing is dropped.
            // Callers must check.
            if (_wanted == null) return null!;
            List<T>? dropped = null;
            foreach (var pair in _shown)
                if (!_wanted.Contains(pair.Key)) (dropped ??= new List<T>()).Add(pair.Value);
            if (dropped == null) return null!;

            // The dictionary is rebuilt rather than removed from while it is being enumerated.
            var kept = new Dictionary<TileKey, T>();
            foreach (var pair in _shown)
                if (_wanted.Contains(pair.Key)) kept[pair.Key] = pair.Value;
            _shown = kept;

            return dropped;
        }

        public bool TrySwap(out List<T> hidden, out List<T> shownNow)
        {
            hidden = null!;
            shownNow = null!;
            if (!Ready) return false;

            var next = new Dictionary<TileKey, T>();
            shownNow = new List<T>();
            // Hidden means shown views no longer wanted, plus every shown view that an arrival
            // replaces below.
            hidden = _shown.Where(p => !_wanted!.Contains(p.Key)).Select(p => p.Value).ToList();
            foreach (var key in _wanted!)
            {
                if (_arrived.TryGetValue(key, out var view))
                {
                    next[key] = view;
                    shownNow.Add(view);
                    if (_shown.TryGetValue(key, out var old)) hidden.Add(old);
                }
                else
                {
                    // Ready guarantees that a key not arrived is already shown.
                    next[key] = _shown[key];
                }
            }

            _shown = next;
            _arrived.Clear();
            // Clearing the wanted set ends the round: HasWanted is false until the next Want.
            _wanted = null;
            return true;
        }

        private Dictionary<TileKey, T> _shown = new Dictionary<TileKey, T>();
        private readonly Dictionary<TileKey, T> _arrived = new Dictionary<TileKey, T>();
        private HashSet<TileKey>? _wanted;
    }
}

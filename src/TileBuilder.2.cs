using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace FarLands
{
    /// <summary>
    /// Takes wanted tiles from the main thread and delivers them back with
    /// generated-or-cached terrain, nearest tiles (to the anchor position) first.
    ///
    /// The disk cache is filled from here, so callers need not submit tiles
    /// back. <c>Dispose</c> ends the run; whatever was undelivered is simply
    /// dropped.
    ///
    /// <para>Work arrives along three routes. A <b>change</b> is a
    /// read-modify-write applied here, on the worker thread alone. A
    /// <b>redelivery</b> hands back a tile the main thread already has. And a
    /// <b>want set</b> is the ordinary queue of tiles to build, served only
    /// when neither of the others is waiting.</para>
    /// </summary>
    public sealed class TileBuilder<T> : IDisposable where T : class
    {
        /// <summary>
        /// An IOException on open is retried at about 100 ms intervals until this many milliseconds
        /// have passed since the first attempt.
        /// </summary>
        public const int OpenRetryMs = 3000;

            /// <summary>
            /// When this is null the run has no cache and every tile is generated.
            /// </summary>
            readonly Func<TileStore<T>> _openStore;
        TileStore<T> _store;

        readonly Func<TileKey, T> _generate;
        /// <summary>
        /// A recalled tile that fails this test is generated again and overwritten. A null test
        /// accepts every tile.
        /// </summary>
        readonly Func<T, bool> _fresh;
        /// <summary>
        /// Runs on the worker thread for every tile, just before it is queued for the main thread.
        /// </summary>
        readonly Func<T, T> _deliver;
        /// <summary>
        /// Changed tiles kept in memory, read before the disk cache. Filled
        /// only while there is no store or it has gone read-only, so the
        /// change is not lost. Null when the builder was told its generation
        /// makes its own updates. Only ever touched by the worker thread.
        /// </summary>
        Dictionary<TileKey, T> _updated;
        /// <summary>Set once a write to the store failed: nothing more is
        /// written, but what it holds is still read. Only ever touched by the
        /// worker thread.</summary>
        bool _readOnly;

        readonly Thread _thread;
        volatile bool _stop;
        volatile Exception _failure;

        readonly object _lock = new object();
        /// <summary>
        /// Replaced whole under _lock by Want. The worker takes tiles from the front of the list.
        /// </summary>
        List<TileKey> _pending = new List<TileKey>();
        readonly ConcurrentQueue<T> _ready = new ConcurrentQueue<T>();
        readonly ConcurrentQueue<(TileKey key, Func<T, T> change)> _updates
            = new ConcurrentQueue<(TileKey, Func<T, T>)>();
        readonly ConcurrentQueue<T> _redeliveries = new ConcurrentQueue<T>();

        volatile bool _cacheReady;
        volatile bool _cacheMissing;
        volatile string _cacheNote;
        volatile bool _cacheNoteWarns;
        /// <summary>
        /// Bumped after every change to the cache fields above. TakeCacheNews compares it with
        /// _cacheNewsTaken, which only the main thread uses.
        /// </summary>
        int _cacheNews;
        int _cacheNewsTaken;

        public int Generated;
        public int Loaded;

        public Exception Failure => _failure;
        public bool CacheReady => _cacheReady;
        public bool CacheMissing => _cacheMissing;
        public string CacheNote => _cacheNote;
        public bool CacheNoteWarns => _cacheNoteWarns;

        public TileBuilder(Func<TileStore<T>> openStore, Func<TileKey, T> generate,
            Func<T, bool> fresh = null, bool generateMakesUpdates = false,
            Func<T, T> deliver = null)
        {
            _openStore = openStore;
            _generate = generate;
            _fresh = fresh;
            _deliver = deliver;
            // When generation makes its own updates, no memory copies are kept and changes live
            // only in the store.
            if (!generateMakesUpdates)
                _updated = new Dictionary<TileKey, T>();
            // A background thread does not keep the process alive when the game exits.
            _thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "FarLands builder" };
            _thread.Start();
        }

        /// <summary>Replaces the pending set (anything still queued and not yet
        /// picked up is dropped), ordering it nearest first.</summary>
        public void Want(IEnumerable<TileKey> keys, float cx, float cz)
        {
            // The list is sorted before the lock is taken, so the worker is not held up. OrderBy
            // is stable: tiles at equal distance, such as all those containing the point (distance
            // zero), keep the order given.
            var list = keys
                .OrderBy(k => TileGrid.Distance(k, cx, cz))
                .ToList();
            lock (_lock)
            {
                _pending = list;
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Changes a tile's terrain, in order, on the worker thread alone:
        /// the delivered copy and the disk cache both see the result.
        /// </summary>
        public void Update(TileKey key, Func<T, T> change)
        {
            // The change is queued before the pulse. The worker tests the queue under the same
            // lock before waiting, so a change queued while it is going to sleep still wakes it.
            _updates.Enqueue((key, change));
            lock (_lock) Monitor.PulseAll(_lock);
        }

        /// <summary>
        /// Hands a tile back to be delivered to the consumer again, without
        /// asking the disk cache for anything.
        /// </summary>
        public void Redeliver(T value)
        {
            _redeliveries.Enqueue(value);
            lock (_lock) Monitor.PulseAll(_lock);
        }

        /// <summary>A generated or cached tile, if one is ready (main thread only).</summary>
        public bool TryTake(out T value) => _ready.TryDequeue(out value);

        void Deliver(T value)
            => _ready.Enqueue(_deliver != null ? _deliver(value) : value);

        /// <summary>
        /// What is known about the cache file: <paramref name="missing"/> says
        /// there is no usable cache, <paramref name="warns"/> that there is
        /// trouble with one. False when nothing new has been said since the
        /// last call.
        /// </summary>
        public bool TakeCacheNews(out string note, out bool missing, out bool warns)
        {
            note = _cacheNote;
            missing = _cacheMissing;
            // Having no usable cache always counts as a warning, even when the note itself does
            // not.
            warns = _cacheNoteWarns || missing;
            var news = Thread.VolatileRead(ref _cacheNews);
            if (news == _cacheNewsTaken) return false;
            _cacheNewsTaken = news;
            return true;
        }

        void Run()
        {
            try
            {
                OpenStore();

                while (!_stop)
                {
                    // A change is ahead of generation work: the consumer is
                    // already drawing what it changed.
                    if (_updates.TryDequeue(out var u))
                    {
                        // The in-memory copy is consulted first, then the disk
                        // cache; with nothing found the tile is generated and
                        // the change applied to that.
                        var wasGenerated = Recall(u.key, out var t, out _);
                        if (!wasGenerated)
                            t = _generate(u.key);
                        var edited = u.change(t);
                        // A builder disposed during the change writes and delivers nothing more.
                        if (_stop) break;
                        // A found tile that the change returns as the same reference is neither
                        // written nor delivered again. A freshly generated tile always is, so that
                        // it reaches both the cache and the consumer.
                        if (!wasGenerated || !ReferenceEquals(edited, t))
                        {
                            Write(edited);
                            // Without a writable store the memory copy is the
                            // only place the change lives.
                            if (_updated != null
                                && (_store == null || _readOnly))
                                _updated[u.key] = edited;
                            Deliver(edited);
                        }
                        continue;
                    }
                    if (_redeliveries.TryDequeue(out var r))
                    {
                        Deliver(r);
                        continue;
                    }

                    TileKey key = default;
                    bool have;
                    lock (_lock)
                    {
                        // The wait happens only when no queue has work, tested while holding the
                        // lock that every producer pulses. The 200 ms limit also bounds how long a
                        // missed pulse could delay the worker.
                        have = _pending.Count > 0;
                        if (have)
                        {
                            key = _pending[0];
                            _pending.RemoveAt(0);
                        }
                        else if (!_stop && _updates.IsEmpty
                            && _redeliveries.IsEmpty)
                            Monitor.Wait(_lock, 200);
                    }
                    if (!have) continue;

                    // Loaded counts only tiles read from disk, not memory copies. A tile judged
                    // stale falls through to generation.
                    if (Recall(key, out var tile, out var cached)
                        && (_fresh == null || _fresh(tile)))
                    {
                        if (cached) Interlocked.Increment(ref Loaded);
                    }
                    else
                    {
                        tile = _generate(key);
                        if (_stop) break;
                        Write(tile);
                        Interlocked.Increment(ref Generated);
                    }
                    Deliver(tile);
                }
            }
            catch (Exception e) { _failure = e; }
            finally
            {
                // The store is disposed here because only the worker thread touches it.
                _store?.Dispose();
                _updated = null;
            }
        }

        /// <summary>
        /// Opens the store. An I/O error is retried briefly, since another game
        /// process may still be closing the file; once the wait is used up, or
        /// on any other error, this run proceeds without a cache and the note
        /// says why.
        /// </summary>
        void OpenStore()
        {
            var waited = Stopwatch.StartNew();
            // If no opener was given, or the builder was disposed before opening, the loop never
            // runs and the cache is reported missing.
            while (_openStore != null && !_stop)
            {
                try
                {
                    _store = _openStore();
                    _cacheNote = _store.Note;
                    _cacheNoteWarns = _store.NoteIsDamage;
                }
                catch (System.IO.IOException) when (waited.ElapsedMilliseconds < OpenRetryMs)
                {
                    // Possibly still held by another process that is closing it.
                    lock (_lock) Monitor.Wait(_lock, 100);
                    continue;
                }
                catch (Exception e)
                {
                    // Without a cache everything is generated.
                    _cacheNote = "the cache could not be opened (" + e.GetType().Name
                        + ": " + e.Message + ")";
                    _cacheNoteWarns = true;
                }
                // Reached after a successful open or a failure that is not retried. Only the retry
                // path goes around again.
                break;
            }
            _cacheMissing = _store == null;
            _cacheReady = true;
            // The counter is bumped last, so a reader that sees the new count also sees the flags
            // set above.
            Interlocked.Increment(ref _cacheNews);
        }

        /// <summary>
        /// The tile wherever this run has it - the in-memory copies first, then
        /// the disk cache. <paramref name="cached"/> is true only for a tile
        /// read from the disk cache.
        /// </summary>
        bool Recall(TileKey key, out T value, out bool cached)
        {
            cached = false;
            // A memory copy wins over the disk, so a change kept while the store was unwritable is
            // not hidden by an older cached tile.
            if (_updated != null && _updated.TryGetValue(key, out value))
                return true;
            cached = TryRead(key, out value);
            return cached;
        }

        /// <summary>
        /// Never lets a store fault out of the worker loop: the store is let go
        /// and the tile is generated afresh instead.
        /// </summary>
        bool TryRead(TileKey key, out T value)
        {
            value = null;
            if (_store == null) return false;
            try { return _store.TryRead(key, out value); }
            catch (Exception e)
            {
                // After this the store is null. Later writes are skipped, and changed tiles are
                // kept in memory instead.
                LoseStore("read", e);
                value = null;
                return false;
            }
        }

        /// <summary>Nothing is written once the store is read-only. A failed
        /// write makes it read-only, and never lets the fault out of the
        /// worker loop.</summary>
        void Write(T value)
        {
            if (_store == null || _readOnly) return;
            try { _store.Write(value); }
            catch (Exception e)
            {
                // The store stays open for reads. Only writing stops, although the cache is
                // reported as missing from now on.
                _readOnly = true;
                _cacheNote = "the cache could not be written (" + e.GetType().Name
                    + ": " + e.Message + "), so nothing more goes into it (what it holds is still read)";
                _cacheNoteWarns = true;
                _cacheMissing = true;
                Interlocked.Increment(ref _cacheNews);
            }
        }

        /// <summary>A lost store is disposed and never reopened.</summary>
        void LoseStore(string what, Exception e)
        {
            try { _store.Dispose(); } catch (Exception) { }
            _store = null;
            _cacheNote = "the cache could not be " + what + " (" + e.GetType().Name
                + ": " + e.Message + "), so it is let go";
            _cacheNoteWarns = true;
            _cacheMissing = true;
            Interlocked.Increment(ref _cacheNews);
        }

        public void Dispose()
        {
            // This does not wait for the worker. Join waits, and the worker disposes the store
            // itself as it exits.
            _stop = true;
            lock (_lock) Monitor.PulseAll(_lock);
        }

        public bool Join(int timeoutMs) => _thread.Join(timeoutMs);
    }

}

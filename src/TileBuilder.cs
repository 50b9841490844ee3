/*
 * Runs one background thread that turns wanted tile keys into values of T. A value comes from an
 * in-memory map, from a store, or from the generate function, and results are queued for the main
 * thread to take with TryTake. Want, Update and Redeliver feed the thread and wake it through the
 * shared lock. The thread serves queued updates first, then redeliveries, then the nearest pending
 * key. Cache state comes back through volatile fields and a counter read by TakeCacheNews. Dispose
 * only asks the thread to stop; Join waits for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace FarLands
{
	/// <summary>
	/// Prepares tiles one at a time on a background thread and hands them back when asked:
	/// the main thread only ever does a queue read here, never a generate and never a disk
	/// read. A stored copy is used when there is one that <c>fresh</c> accepts; otherwise the
	/// tile is generated and written to the store.
	/// </summary>
	public sealed class TileBuilder<T> : IDisposable where T : class
	{
		// Opened on the builder's thread, since opening a store can do file I/O.
		private readonly Func<TileStore<T>> _openStore;
		private TileStore<T> _store;
		private readonly Func<TileKey, T> _generate;
		private readonly Func<T, bool> _fresh;
		private readonly Func<T, T> _deliver;
		// What updates have made, kept in memory while the store cannot hold it. Null when
		// generate already gives the updated values.
		private System.Collections.Generic.Dictionary<TileKey, T> _updated;
		// Set when a write to the store has failed: from then on nothing more is written.
		private bool _readOnly;

		public Exception Failure => _failure;
		// Whether the cache has been opened, or given up on.
		public bool CacheReady => _cacheReady;
		// The cache failed to open or to be written.
		public bool CacheMissing => _cacheMissing;
		public string CacheNote => _cacheNote;
		public bool CacheNoteWarns => _cacheNoteWarns;

		#region the shared state

		private readonly object _lock = new object();
		/// <summary>
		/// Want replaces this list whole and the thread takes from its front, both under _lock.
		/// </summary>
		private List<TileKey> _pending = new List<TileKey>();
		private readonly ConcurrentQueue<T> _ready = new ConcurrentQueue<T>();
		private readonly ConcurrentQueue<(TileKey Key, Func<T, T> Change)> _updates = new ConcurrentQueue<(TileKey, Func<T, T>)>();
		private readonly ConcurrentQueue<(TileKey Key, T Result)> _redeliveries = new ConcurrentQueue<(TileKey, T)>();
		private volatile bool _stop;
		private volatile Exception _failure;
		private volatile bool _cacheReady;
		private volatile bool _cacheMissing;
		private volatile string _cacheNote;
		private volatile bool _cacheNoteWarns;
		// Counts changes to the cache's state; TakeCacheNews reports each change once.
		private int _cacheNews;
		/// <summary>
		/// Only TakeCacheNews reads and writes this, on the main thread.
		/// </summary>
		private int _cacheNewsTaken;
		/// <summary>
		/// Both are incremented with Interlocked on the builder's thread. Generated counts each
		/// generate on the pending or redelivery path; Loaded counts each pending key the store
		/// supplied.
		/// </summary>
		public int Generated, Loaded;

		#endregion

		private readonly Thread _thread;

		// How long opening the store is retried while it is still held.
		public const int OpenRetryMs = 3000;

		/// <summary>
		/// When <paramref name="generateMakesUpdates" /> is false, what an update makes is kept
		/// in memory while the store cannot hold it. <paramref name="deliver" /> turns what the
		/// thread holds into what the caller is handed; absent, what was built is handed over whole.
		/// </summary>
		public TileBuilder(Func<TileStore<T>> openStore, Func<TileKey, T> generate, Func<T, bool> fresh = null,
			bool generateMakesUpdates = false, Func<T, T> deliver = null)
		{
			_openStore = openStore;
			_generate = generate;
			_fresh = fresh;
			_deliver = deliver;
			if (!generateMakesUpdates) _updated = new System.Collections.Generic.Dictionary<TileKey, T>();
			_thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "FarLands builder" };
			_thread.Start();
		}

		/// <summary>
		/// Replace everything still wanted with these, nearest to the camera first. Nothing
		/// already handed over is touched.
		/// </summary>
		public void Want(IEnumerable<TileKey> keys, float cx, float cz)
		{
			// Sorting happens before the lock is taken, so the thread waits only for the swap. A
			// key already taken keeps building.
			List<TileKey> sorted = keys.OrderBy(k => TileGrid.Distance(k, cx, cz)).ToList();
			lock (_lock)
			{
				_pending = sorted;
				Monitor.PulseAll(_lock);
			}
		}

		/// <summary>
		/// Change the tile's result on the thread, using the remembered or stored copy if there
		/// is one and generating it if there is not; <paramref name="change" /> runs there once.
		/// The result comes back by <see cref="TryTake" /> unless the change left a recalled copy
		/// as it was.
		/// </summary>
		public void Update(TileKey key, Func<T, T> change)
		{
			// Updates are queued and not merged by key, so two updates to one key both run, in
			// order.
			_updates.Enqueue((key, change));
			lock (_lock) Monitor.PulseAll(_lock);
		}

		/// <summary>
		/// Offer back a value for <paramref name="key" />: when <see cref="_fresh" /> rejects it,
		/// the stored copy is used if fresh, else the tile is generated anew. The answer comes
		/// back by <see cref="TryTake" />.
		/// </summary>
		public void Redeliver(TileKey key, T value)
		{
			_redeliveries.Enqueue((key, value));
			lock (_lock) Monitor.PulseAll(_lock);
		}

		/// <summary>Fetch the next finished tile, if there is one. Never blocks, never throws.</summary>
		public bool TryTake(out T value)
		{
			return _ready.TryDequeue(out value);
		}

		/// <summary>
		/// Hand a result off the thread, through <see cref="_deliver" /> if there is one.
		/// </summary>
		private void Deliver(T value)
		{
			// _ready is a concurrent queue, so this enqueue and TryTake on the main thread need no
			// lock.
			_ready.Enqueue(_deliver != null ? _deliver(value) : value);
		}

		/// <summary>
		/// The cache's condition, reported once each time it changes. Called from the main
		/// thread only.
		/// </summary>
		public bool TakeCacheNews(out string note, out bool missing, out bool warns)
		{
			note = CacheNote;
			missing = CacheMissing;
			// A missing cache always counts as a warning. The outputs are filled every time, but
			// the method returns true only when the counter has moved since the last call, so
			// several changes between calls are reported once.
			warns = CacheNoteWarns | missing;
			int now = Volatile.Read(ref _cacheNews);
			if (now == _cacheNewsTaken) return false;
			_cacheNewsTaken = now;
			return true;
		}

		private void Run()
		{
			try
			{
				OpenStore();
				while (!_stop)
				{
					if (_updates.TryDequeue(out var job))
					{
						// An update starts from the remembered or stored copy, or from a fresh
						// generate. Its result is written, kept in memory only while the store
						// cannot take it, and delivered.
						bool recalled = Recall(job.Key, out T current, out bool cached);
						if (!recalled) current = _generate(job.Key);
						T updated = job.Change(current);
						// A stop here drops the result, unwritten and undelivered.
						if (_stop) break;
						// An update that changes nothing recalled puts nothing up.
						if (!recalled || !ReferenceEquals(updated, current))
						{
							Write(updated);
							if (_updated != null && (_store == null || _readOnly)) _updated[job.Key] = updated;
							Deliver(updated);
						}
					}
					else if (_redeliveries.TryDequeue(out var redelivery))
					{
						T value = redelivery.Result;
						// A redelivered value that fresh accepts, or any value when no fresh check
						// was given, goes straight back out without touching the store.
						if (_fresh != null && !_fresh(value))
						{
							if (!Recall(redelivery.Key, out value, out _) || !_fresh(value))
							{
								value = _generate(redelivery.Key);
								if (_stop) break;
								Write(value);
								Interlocked.Increment(ref Generated);
							}
						}
						Deliver(value);
					}
					else
					{
						TileKey key = default;
						bool got;
						// With nothing to do, the thread waits up to 200 ms. Want, Update,
						// Redeliver and Dispose wake it by pulsing the lock, and the timeout makes
						// it recheck regardless.
						lock (_lock)
						{
							got = _pending.Count > 0;
							if (got) { key = _pending[0]; _pending.RemoveAt(0); }
							else if (!_stop && _updates.IsEmpty && _redeliveries.IsEmpty) Monitor.Wait(_lock, 200);
						}
						// A pending key counts as Loaded only when the store supplied it. A copy
						// from update memory counts as neither Loaded nor Generated.
						if (got)
						{
							// From the cache if there is a copy that will do, else generated.
							if (!Recall(key, out T value, out bool cached) || (_fresh != null && !_fresh(value)))
							{
								value = _generate(key);
								if (_stop) break;
								Write(value);
								Interlocked.Increment(ref Generated);
							}
							else if (cached) Interlocked.Increment(ref Loaded);
							Deliver(value);
						}
					}
				}
			}
			// Whatever went wrong leaves the tiles unbuilt for good: whoever looks at the
			// builder gets that information instead of silence.
			catch (Exception e) { _failure = e; }
			finally
			{
				// This runs on every exit from the loop, including after Dispose, so the store is
				// released on this thread.
				_store?.Dispose();
				_updated = null;
			}
		}

		private void OpenStore()
		{
			Stopwatch opening = Stopwatch.StartNew();
			// A null opener leaves the store absent, so every tile is generated and the cache is
			// reported missing.
			while (_openStore != null && !_stop)
			{
				try
				{
					_store = _openStore();
					_cacheNote = _store.Note;
					_cacheNoteWarns = _store.NoteIsDamage;
				}
				// The store may still be held by another: wait and try again for a while.
				catch (IOException) when (opening.ElapsedMilliseconds < OpenRetryMs)
				{
					// Waiting on the lock instead of sleeping lets Dispose cut the retry short.
					// After 3000 ms the filter fails, and the IOException falls to the next catch,
					// which gives up on the cache.
					lock (_lock) Monitor.Wait(_lock, 100);
					continue;
				}
				catch (Exception e)
				{
					_cacheNote = "the cache could not be opened (" + e.GetType().Name + ": " + e.Message + ")";
					_cacheNoteWarns = true;
				}
				break;
			}
			_cacheMissing = _store == null;
			_cacheReady = true;
			// This is counted once per opening, whether it succeeded or not.
			Interlocked.Increment(ref _cacheNews);
		}

		/// <summary>
		/// From the memory kept for updates, else from the store; <paramref name="cached" />
		/// tells whether the store gave it.
		/// </summary>
		private bool Recall(TileKey key, out T value, out bool cached)
		{
			cached = false;
			// Memory is checked first because it holds update results that the store did not take.
			if (_updated != null && _updated.TryGetValue(key, out value)) return true;
			cached = TryRead(key, out value);
			return cached;
		}

		/// <summary>A read that fails puts the cache away and every tile after it is generated instead.</summary>
		private bool TryRead(TileKey key, out T value)
		{
			value = default(T);
			if (_store == null) return false;
			try
			{
				return _store.TryRead(key, out value);
			}
			catch (Exception e)
			{
				// A failed read drops the store, so later recalls return false at once and every
				// tile is generated.
				LoseStore("read", e);
				value = default(T);
				return false;
			}
		}

		/// <summary>
		/// The first write that fails does not take the cache away, but from then on nothing
		/// more is written into it.
		/// </summary>
		private void Write(T value)
		{
			if (_store == null || _readOnly) return;
			try
			{
				_store.Write(value);
			}
			catch (Exception e)
			{
				// The store stays open for reads, but every later write is skipped. From now on
				// _updated keeps update results.
				_readOnly = true;
				_cacheNote = "the cache could not be written (" + e.GetType().Name + ": " + e.Message + "), so nothing more goes into it (what it holds is still read)";
				_cacheNoteWarns = true;
				_cacheMissing = true;
				Interlocked.Increment(ref _cacheNews);
			}
		}

		private void LoseStore(string what, Exception e)
		{
			try { _store.Dispose(); } catch (Exception) { }
			_store = null;
			_cacheNote = "the cache could not be " + what + " (" + e.GetType().Name + ": " + e.Message + "), so it is let go";
			_cacheNoteWarns = true;
			_cacheMissing = true;
			Interlocked.Increment(ref _cacheNews);
		}

		public void Dispose()
		{
			// This does not wait. The thread sees _stop at its next check, possibly after
			// finishing a generate.
			_stop = true;
			lock (_lock) Monitor.PulseAll(_lock);
		}
		/// <summary>
		/// Waits for the thread to end, at most <paramref name="timeoutMs"/>.
		/// </summary>
		public bool Join(int timeoutMs) => _thread.Join(timeoutMs);
	}
}

/*
 * Runs a work function on a single background thread at below-normal priority: callers Post jobs,
 * and the thread takes them in order and queues each result for TryTake. Pending jobs sit in a
 * plain queue guarded by _lock, with Monitor.Wait and Pulse waking the thread. Results go to a
 * concurrent queue, so any thread can take them without that lock. Dispose sets the stop flag,
 * drops waiting jobs and wakes the thread so it exits. An exception from the work ends the thread
 * and is kept in Failure.
 */
namespace FarLands
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>Runs jobs one at a time on its own background thread and queues their results.</summary>
    public sealed class BackgroundQueue<TJob, TResult> : IDisposable
    {
        private readonly Func<TJob, TResult> _work;
        private readonly Thread _thread;
        /// <summary>
        /// Volatile because Dispose sets it while the worker reads it, sometimes outside the lock.
        /// </summary>
        private volatile bool _stop;
        private volatile Exception _failure;
        private readonly object _lock = new object();
        private readonly Queue<TJob> _jobs = new Queue<TJob>();
        private readonly ConcurrentQueue<TResult> _results = new ConcurrentQueue<TResult>();

        public BackgroundQueue(Func<TJob, TResult> work, string name)
        {
            _work = work;
            // IsBackground, so this thread does not keep the process alive.
            _thread = new Thread(Run)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = name,
            };
            _thread.Start();
        }

        /// <summary>The exception that stopped the worker, if any.</summary>
        public Exception Failure => _failure;

        public void Post(TJob job)
        {
            lock (_lock)
            {
                _jobs.Enqueue(job);
                // Wakes the worker if it is waiting; doing this under the lock means the wake-up
                // cannot fall between its empty check and its Wait.
                Monitor.Pulse(_lock);
            }
        }

        public bool TryTake(out TResult result)
        {
            return _results.TryDequeue(out result);
        }

        private void Run()
        {
            try
            {
                while (!_stop)
                {
                    TJob job;
                    lock (_lock)
                    {
                        // Loops because Wait can return while the queue is still empty; the stop
                        // check lets Dispose end the wait.
                        while (_jobs.Count == 0 && !_stop)
                        {
                            Monitor.Wait(_lock);
                        }

                        if (_stop)
                        {
                            break;
                        }

                        job = _jobs.Dequeue();
                    }

                    // Runs outside the lock so that Post is not blocked while a job works.
                    var result = _work(job);
                    // A job that finishes after Dispose has its result discarded rather than
                    // queued.
                    if (_stop)
                    {
                        break;
                    }

                    _results.Enqueue(result);
                }
            }
            catch (Exception e)
            {
                _failure = e;
            }
        }

        public void Dispose()
        {
            _stop = true;
            lock (_lock)
            {
                _jobs.Clear();
                Monitor.PulseAll(_lock);
            }
        }
    }
}

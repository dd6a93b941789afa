/*
 * Runs each lookup on a background thread. The kept worker takes a lookup when it is idle with
 * nothing queued; otherwise a spare thread runs it alone. Exceptions from lookups are stored under
 * Gate and logged as a warning by the next Run call, on that caller's thread, and only the latest
 * one is kept. The counters report kept threads started, lookups finished on the kept thread, and
 * spare threads started.
 */
using System;
using System.Threading;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Runs the master server lookups off the main thread, on one background
    // thread that is kept and reused.
    public static class MasterDns
    {
        // One thread is kept warm and reused; a lookup that arrives while it
        // is busy gets a spare thread of its own.
        private static Thread _worker;
        private static ThreadStart _next;
        /// <summary>
        /// True while the kept thread runs a job; together with _next it tells Run whether the
        /// worker can take another.
        /// </summary>
        private static bool _busy;
        private static int _started;
        private static int _ran;
        private static int _spare;
        /// <summary>
        /// The latest lookup failure, waiting for the next Run to log it. A newer failure replaces
        /// one not yet logged.
        /// </summary>
        private static string _failure;

        public static int Started { get { return _started; } }
        public static int Ran { get { return _ran; } }
        public static int Spare { get { return _spare; } }

        private static readonly object Gate = new object();

        public static void Run(ThreadStart lookup)
        {
            if (lookup == null)
                throw new ArgumentNullException("lookup");
            string deferred = null;
            lock (Gate)
            {
                // Picked up here because the thread that wrote it is gone by
                // the time anyone reads it.
                if (_failure != null)
                {
                    deferred = _failure;
                    _failure = null;
                }
                if (_worker == null || !_worker.IsAlive)
                {
                    // The thread is kept only once it has started.
                    try
                    {
                        var fresh = new Thread(Loop);
                        fresh.IsBackground = true;
                        fresh.Name = "CCNetcode master dns";
                        // Queued before Start, so Loop finds the lookup at once without a pulse.
                        // Loop cannot take Gate until Run leaves the lock.
                        _next = lookup;
                        _busy = false;
                        fresh.Start();
                        // Set only after Start succeeded. If Start throws, lookup stays non-null
                        // and falls through to a spare thread.
                        _worker = fresh;
                        _started++;
                        lookup = null;
                    }
                    catch (Exception e)
                    {
                        _next = null;
                        deferred = "the kept thread did not start (" + e.Message
                            + "); this lookup gets a thread of its own";
                    }
                }
                else if (!_busy && _next == null)
                {
                    _next = lookup;
                    // Wakes Loop from its Wait. Until Loop takes the job, _next is non-null, so a
                    // second lookup goes to a spare thread instead of overwriting it.
                    Monitor.Pulse(Gate);
                    lookup = null;
                }
                // Busy or already queued: this lookup gets a spare thread.
            }
            if (deferred != null)
                Debug.LogWarning("[CCNetcode] master dns: " + deferred);
            if (lookup == null)
                return;
            // Spare threads are not kept and not counted in Ran, but their failures go to the same
            // slot.
            var spare = new Thread(() =>
            {
                try
                {
                    lookup();
                }
                catch (Exception e)
                {
                    lock (Gate)
                    {
                        _failure = "a lookup threw " + e.GetType().Name + ": " + e.Message;
                    }
                }
            });
            spare.IsBackground = true;
            spare.Start();
            Interlocked.Increment(ref _spare);
        }

        private static void Loop()
        {
            while (true)
            {
                ThreadStart job;
                lock (Gate)
                {
                    // Waits in a loop, so a wakeup with nothing queued goes back to waiting; Wait
                    // releases Gate meanwhile.
                    while (_next == null)
                        Monitor.Wait(Gate);
                    job = _next;
                    _next = null;
                    _busy = true;
                }
                try
                {
                    try
                    {
                        job();
                    }
                    catch (Exception e)
                    {
                        lock (Gate)
                        {
                            _failure = "a lookup threw " + e.GetType().Name + ": " + e.Message;
                        }
                    }
                }
                finally
                {
                    lock (Gate)
                    {
                        // Cleared even after a failing job, so Run can hand the worker its next
                        // lookup.
                        _busy = false;
                    }
                    Interlocked.Increment(ref _ran);
                }
            }
        }
    }
}

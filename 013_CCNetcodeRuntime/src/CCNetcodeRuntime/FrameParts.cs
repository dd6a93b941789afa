/*
 * Measures each frame as five back-to-back spans between Stopwatch timestamps: the previous end of
 * frame, Begin, Late, the first camera's pre-cull and the last camera's post-render, closed by an
 * end-of-frame coroutine. A second coroutine, resuming after the frame's updates, marks the start
 * of a sixth span that ends at Late. EndOfFrame checks that the timestamps are in order, adds each
 * span to a microsecond sum and a 50 µs histogram, and, when no collection ran, adds each span's
 * heap growth. Summarize turns these into means and 95th percentiles in units of 10 µs inside a
 * Hashtable, then clears them.
 */
using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CCNetcodeRuntime
{
    // Per-phase frame timing, behind the "Frame parts" switch. The parts are adjacent and
    // cover the whole frame: end of frame -> driver -> late update -> first cull ->
    // last post render -> end of frame. A sixth part times the animation window.
    public static class FrameParts
    {
        private const int Parts = 5;
        /// <summary>
        /// The animation span uses the sixth slot of Hist and SumUs, after the five frame parts;
        /// AllocSum has no slot for it.
        /// </summary>
        private const int AnimPart = 5;
        /// <summary>
        /// 2048 bins of 50 µs cover spans up to 102.4 ms, and anything longer lands in the last
        /// bin.
        /// </summary>
        private const int Bins = 2048;
        private const double BinUs = 50d;
        // Frames inside this span after a reset are not counted.
        private const double LoadGraceSeconds = 3d;

        /// <summary>
        /// _on is the switch and _hooked tells whether the camera callbacks are attached; the two
        /// looping flags tell whether each coroutine is running, so that none is started twice.
        /// </summary>
        private static bool _on;
        private static bool _hooked;
        private static bool _looping;
        private static bool _animLooping;
        private static int _animFrames;
        private static int _allocFrames;
        private static int _tabFrames;
        private static double _tabUs;
        private static double _otherUs;
        private static long _tabAlloc;
        private static int _tabAllocFrames;
        private static long _otherAlloc;
        private static int _otherAllocFrames;

        /// <summary>
        /// The timestamp of this frame's animation mark, and the heap size read at each part
        /// boundary.
        /// </summary>
        private static long _anim;
        private static long _memEof;
        private static long _memDrv;
        private static long _memLate;
        private static long _memCull;
        private static long _memPost;

        /// <summary>
        /// Window totals; the two _frame fields collect within one frame and are folded in only
        /// when that frame scores.
        /// </summary>
        private static int _frames;
        private static double _oursUs;
        private static int _physics;
        private static double _frameOursUs;
        private static int _framePhysics;

        /// <summary>
        /// The timestamp at which the load grace ends; 0 means no grace is pending.
        /// </summary>
        private static long _graceEnd;

        /// <summary>
        /// _gcSeen holds the last gen-0 collection count, so EndOfFrame can tell whether a
        /// collection ran during this frame.
        /// </summary>
        private static int _gcFrames;
        private static int _gcAtStart;
        private static int _gcSeen;

        private static int _bodiesMax;
        private static long _bodiesSum;
        private static int _bodySamples;
        private static int _camerasMax;
        private static int _rendersMax;

        // This frame's timestamps per part boundary.
        private static long _eof;
        private static long _drv;
        private static long _late;
        private static long _cull;
        private static long _post;
        /// <summary>
        /// Pre-cull callbacks in this frame, across all cameras.
        /// </summary>
        private static int _renders;

        public static bool On
        {
            get { return _on; }
        }

        public static void Reset()
        {
            // Clears the window, then starts a 3 s grace measured from now.
            Switch(Config.FrameParts);
            Clear();
            _graceEnd = Stopwatch.GetTimestamp() + (long)(LoadGraceSeconds * Stopwatch.Frequency);
        }

        public static void Switch(bool on)
        {
            // Coming back on starts a fresh window, so figures from before the switch are dropped.
            if (on && !_on) Clear();
            _on = on;
            if (on && !_hooked)
            {
                _hooked = true;
                Camera.onPreCull += PreCull;
                Camera.onPostRender += PostRender;
            }
            else if (!on && _hooked)
            {
                _hooked = false;
                Camera.onPreCull -= PreCull;
                Camera.onPostRender -= PostRender;
            }
            // The coroutines need the driver instance; if it does not exist yet, OnHost starts
            // them once it does.
            if (on && !_looping && Driver.Instance != null)
            {
                _looping = true;
                Driver.Instance.StartCoroutine(new EndOfFrames());
            }
            if (on && !_animLooping && Driver.Instance != null)
            {
                _animLooping = true;
                Driver.Instance.StartCoroutine(new AfterUpdates());
            }
            // A switch starts the chain of part boundaries over.
            _eof = 0;
        }

        /// <summary>
        /// Running Switch(true) again starts only the hooks or coroutines that are missing.
        /// </summary>
        public static void OnHost()
        {
            if (_on) Switch(true);
        }

        /// <summary>
        /// A return of 0 marks the switch as off, and Ours then adds nothing.
        /// </summary>
        public static long Begin()
        {
            if (!_on) return 0L;
            // The heap is read before the timestamp, so the time spent reading it falls in the
            // part this boundary closes.
            _memDrv = GC.GetTotalMemory(false);
            _drv = Stopwatch.GetTimestamp();
            return _drv;
        }

        public static void Ours(long begin)
        {
            // Adds the time since the matching Begin to this frame's own-code total, in
            // microseconds.
            if (_on && begin != 0L) _frameOursUs += (Stopwatch.GetTimestamp() - begin) * UsPerTick;
        }

        public static void Late()
        {
            if (!_on) return;
            _late = Stopwatch.GetTimestamp();
            _memLate = GC.GetTotalMemory(false);
        }

        // Once per host physics step.
        public static void Physics()
        {
            if (_on) _framePhysics++;
        }

        // Once per frame, scene size.
        public static void Sample()
        {
            if (!_on) return;
            // Keeps the peak and a running sum of Interp.LiveBodies so Summarize can report both
            // the maximum and the mean.
            int bodies = Interp.LiveBodies();
            if (bodies > _bodiesMax) _bodiesMax = bodies;
            _bodiesSum += bodies;
            _bodySamples++;
            int cameras = Camera.allCamerasCount;
            if (cameras > _camerasMax) _camerasMax = cameras;
        }

        // The first camera to cull this frame closes the late-update part.
        private static void PreCull(Camera camera)
        {
            // Only the first pre-cull after Late closes the late-update part; cameras before Late,
            // or later cameras in the same frame, leave it alone.
            if (_cull == 0 && _late != 0)
            {
                _memCull = GC.GetTotalMemory(false);
                _cull = Stopwatch.GetTimestamp();
            }
            // Every pre-cull counts, so _renders is the number of camera culls in the frame.
            _renders++;
        }

        // The last camera to render closes the render part.
        private static void PostRender(Camera camera)
        {
            // Each camera overwrites these, so after the frame they hold the values from the last
            // render.
            _post = Stopwatch.GetTimestamp();
            _memPost = GC.GetTotalMemory(false);
        }

        private static void EndOfFrame()
        {
            long eof = Stopwatch.GetTimestamp();
            long mem = GC.GetTotalMemory(false);
            int gcs = GC.CollectionCount(0);
            bool collected = gcs != _gcSeen;
            _gcSeen = gcs;
            // grace is read before the expiry check, so the frame that ends the grace is not
            // counted itself, and the window starts clean after it.
            bool grace = _graceEnd != 0;
            if (grace && eof >= _graceEnd)
            {
                _graceEnd = 0;
                Clear();
            }
            // Every boundary must have been set this frame and in order. _drv has to be newer than
            // the previous end of frame, and Late, pre-cull and post-render are zeroed after each
            // frame, so a frame missing any of them is skipped.
            if (!grace && _eof != 0 && _drv > _eof && _late >= _drv && _cull >= _late && _post >= _cull && eof >= _post)
            {
                Add(0, _drv - _eof);
                Add(1, _late - _drv);
                Add(2, _cull - _late);
                Add(3, _post - _cull);
                Add(4, eof - _post);
                // The animation span counts only when its mark falls between Begin and Late, and
                // its length is Late minus the mark.
                if (_anim >= _drv && _anim <= _late)
                {
                    Add(5, _late - _anim);
                    _animFrames++;
                }
                _frames++;
                _oursUs += _frameOursUs;
                _physics += _framePhysics;
                if (_renders > _rendersMax) _rendersMax = _renders;
                if (collected) _gcFrames++;
                // Frames are split by whether Tab.DrawnFrame equals this frame's number, and each
                // side gets the full time from the previous end of frame to this one.
                bool tab = Tab.DrawnFrame == Time.frameCount;
                double elapsed = (eof - _eof) * UsPerTick;
                if (tab)
                {
                    _tabFrames++;
                    _tabUs += elapsed;
                }
                else
                {
                    _otherUs += elapsed;
                }
                // A frame that ran a collection cannot score: the heap shrank inside it.
                if (!collected && _memEof != 0 && _memDrv >= _memEof && _memLate >= _memDrv && _memCull >= _memLate && _memPost >= _memCull && mem >= _memPost)
                {
                    // All six heap readings must be non-decreasing across the frame; each part's
                    // growth is then added, and the whole frame's growth goes to the tab or the
                    // other total.
                    AllocSum[0] += _memDrv - _memEof;
                    AllocSum[1] += _memLate - _memDrv;
                    AllocSum[2] += _memCull - _memLate;
                    AllocSum[3] += _memPost - _memCull;
                    AllocSum[4] += mem - _memPost;
                    _allocFrames++;
                    if (tab)
                    {
                        _tabAlloc += mem - _memEof;
                        _tabAllocFrames++;
                    }
                    else
                    {
                        _otherAlloc += mem - _memEof;
                        _otherAllocFrames++;
                    }
                }
            }
            // The boundaries are reset whether or not the frame scored, so stale values from a
            // skipped frame cannot pair with the next frame.
            _eof = eof;
            _memEof = mem;
            _anim = 0;
            _late = 0;
            _cull = 0;
            _post = 0;
            _renders = 0;
            _frameOursUs = 0;
            _framePhysics = 0;
        }

        private static void Add(int part, long ticks)
        {
            double us = ticks * UsPerTick;
            SumUs[part] += us;
            // The bin index counts whole 50 µs steps; for example, 130 µs goes in bin 2, and 200
            // ms goes in the last bin.
            int bin = (int)(us / BinUs);
            Hist[part * Bins + (bin < Bins ? bin : Bins - 1)]++;
        }

        // Writes the measured figures into the report and starts a new window.
        public static void Summarize(Hashtable data)
        {
            if (!_on)
            {
                // When measuring is off, only the frame-count entry is written, as -1.
                data[47] = -1;
                return;
            }
            data[47] = _frames;
            for (int i = 0; i < Parts; i++)
            {
                // Means are in units of 10 µs: a sum of 150000 µs over 100 frames is 1500 µs per
                // frame, written as 150. Entries are -1 when no frame scored.
                data[48 + i] = _frames > 0 ? (int)Math.Round(SumUs[i] / _frames / 10d) : -1;
                data[53 + i] = _frames > 0 ? P95(i, _frames) : -1;
                // mean bytes per frame
                data[78 + i] = Mean(AllocSum[i], _allocFrames);
            }
            // The Animator window: mean over the frames that ran it, p95 over those frames.
            data[76] = _animFrames > 0 ? (int)Math.Round(SumUs[AnimPart] / _animFrames / 10d) : -1;
            data[77] = _animFrames > 0 ? P95(AnimPart, _animFrames) : -1;
            data[83] = _tabFrames;
            data[84] = _tabFrames > 0 ? (int)Math.Round(_tabUs / _tabFrames / 10d) : -1;
            // Non-tab frames are all scored frames minus the tab frames, so their mean divides by
            // that difference.
            data[85] = _frames > _tabFrames ? (int)Math.Round(_otherUs / (_frames - _tabFrames) / 10d) : -1;
            data[86] = Mean(_tabAlloc, _tabAllocFrames);
            data[87] = Mean(_otherAlloc, _otherAllocFrames);
            data[58] = _frames > 0 ? (int)Math.Round(_oursUs / _frames / 10d) : -1;
            // Physics steps per 100 frames; 150 steps over 100 frames gives 150.
            data[59] = _frames > 0 ? (int)Math.Round(_physics * 100d / _frames) : -1;
            // Collections since the last Clear.
            data[60] = GC.CollectionCount(0) - _gcAtStart;
            data[61] = _gcFrames;
            data[62] = _bodiesMax;
            // The mean body count times 10, so a mean of 12.3 bodies is written as 123.
            data[63] = _bodySamples > 0 ? (int)Math.Round(_bodiesSum * 10d / _bodySamples) : -1;
            data[64] = _camerasMax;
            data[65] = _rendersMax;
            // The render settings in effect.
            data[66] = QualitySettings.GetQualityLevel();
            data[67] = (int)QualitySettings.shadowDistance;
            data[68] = QualitySettings.vSyncCount;
            data[69] = QualitySettings.antiAliasing;
            data[70] = Screen.height;
            data[71] = (int)SystemInfo.graphicsDeviceType;
            data[72] = SystemInfo.graphicsMultiThreaded ? 1 : 0;
            // Clearing here makes each report cover only the frames since the previous one.
            Clear();
        }

        private static int P95(int part, int frames)
        {
            // The rank needed is the ceiling of 95% of the scored frames, 95 of 100; the first bin
            // whose running count reaches it gives the result.
            int need = (int)Math.Ceiling(frames * 0.95);
            int seen = 0;
            for (int b = 0; b < Bins - 1; b++)
            {
                seen += Hist[part * Bins + b];
                // Reports the bin's midpoint in units of 10 µs; bin 3 gives 175 µs, which rounds
                // to 18.
                if (seen >= need) return (int)Math.Round((b + 0.5) * BinUs / 10d);
            }
            // The last bin holds the overflow and is never scanned, so reaching it reports the
            // full histogram range, 102.4 ms, as 10240.
            return (int)Math.Round(Bins * BinUs / 10d);
        }

        private static int Mean(long bytes, int frames)
        {
            if (frames <= 0) return -1;
            // Integer division truncates, and means above int.MaxValue are capped.
            long per = bytes / frames;
            return per > int.MaxValue ? int.MaxValue : (int)per;
        }

        private static void Clear()
        {
            Array.Clear(Hist, 0, Hist.Length);
            Array.Clear(SumUs, 0, SumUs.Length);
            Array.Clear(AllocSum, 0, Parts);
            _animFrames = 0;
            _allocFrames = 0;
            _tabFrames = 0;
            _tabUs = 0;
            _otherUs = 0;
            _tabAlloc = 0;
            _tabAllocFrames = 0;
            _otherAlloc = 0;
            _otherAllocFrames = 0;
            _frames = 0;
            _oursUs = 0;
            _physics = 0;
            _gcFrames = 0;
            // The collection baseline restarts here, so the reported count covers only this
            // window.
            _gcAtStart = GC.CollectionCount(0);
            _bodiesMax = 0;
            _bodiesSum = 0;
            _bodySamples = 0;
            _camerasMax = 0;
            _rendersMax = 0;
        }

        /// <summary>
        /// Converts Stopwatch ticks, whose rate depends on the platform timer, to microseconds.
        /// </summary>
        private static readonly double UsPerTick = 1000000d / Stopwatch.Frequency;

        private static readonly int[] Hist = new int[(Parts + 1) * Bins];
        private static readonly double[] SumUs = new double[Parts + 1];
        private static readonly long[] AllocSum = new long[Parts];
        /// <summary>
        /// One shared wait object serves every step of the end-of-frame coroutine.
        /// </summary>
        private static readonly WaitForEndOfFrame EndOfFrameWait = new WaitForEndOfFrame();

        // One step after each frame, and only while switched on.
        private sealed class EndOfFrames : IEnumerator
        {
            private bool _started;

            public object Current
            {
                get { return EndOfFrameWait; }
            }

            public bool MoveNext()
            {
                // StartCoroutine runs the first MoveNext at once, mid-frame, so that step only
                // sets _started and records no end of frame.
                if (_on && _started)
                {
                    try
                    {
                        EndOfFrame();
                    }
                    catch (Exception e)
                    {
                        // An exception turns measuring off, which also ends this coroutine just
                        // below.
                        Switch(false);
                        Debug.LogWarning("[CCNetcode] frame parts off: " + e.Message);
                    }
                }
                _started = true;
                // Returning false once the switch is off ends the coroutine and clears its flag,
                // so Switch can start a new one.
                if (_on) return true;
                _looping = false;
                return false;
            }

            public void Reset()
            {
            }
        }

        // Marks the start of the animation window, after the frame's updates.
        private sealed class AfterUpdates : IEnumerator
        {
            private bool _started;

            public object Current
            {
                // Yielding null resumes the coroutine after the frame's Update calls, which places
                // the mark before LateUpdate.
                get { return null; }
            }

            public bool MoveNext()
            {
                if (_on && _started)
                {
                    _anim = Stopwatch.GetTimestamp();
                }
                _started = true;
                if (_on) return true;
                _animLooping = false;
                return false;
            }

            public void Reset()
            {
            }
        }
    }
}

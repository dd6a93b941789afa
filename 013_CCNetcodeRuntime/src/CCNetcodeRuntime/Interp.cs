using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CCNetcodeRuntime {
    /// <summary>
    /// Remote players render from the quality of their *measured* arrival
    /// process: the buffer tracks the high percentile of the snapshot age each
    /// player's feed actually delivers over the last few seconds.
    /// </summary>
    public static class Interp {
        const float MaxExtrapolationSec = 0.15f;
        const float MaxSpeed = 30f;

        /// <summary>
        /// Age window. Every snapshot age joins a fixed-width 250 ms bucket
        /// that keeps its maximum; the buffer is the upper percentile of the
        /// recent bucket maxima plus a margin.
        /// </summary>
        const long BucketMs = 250;
        const int Buckets = 12;
        const int PercentileNum = 3;
        const int PercentileDen = 4;
        const long MarginMs = 35;

        const long AgeMinMs = -200;
        const long AgeMaxMs = 1000;
        const long RestartGapMs = 2000;

        const long DefaultDelayMs = 200;
        const double MinRate = 0.5;
        const double MaxRate = 2.0;
        const long HorizonMs = 60;
        const long SnapMs = 1000;
        const double MaxFrameMs = 100d;

        /// <summary>
        /// Past SilenceMs without an arrival a feed is stale and its cursor
        /// is held at the horizon; within LiveMs it still counts as live for
        /// the statistics.
        /// </summary>
        const long SilenceMs = 160;
        const long LiveMs = 500;

        /// <summary>
        /// Lower bound of the per-actor delay report.
        /// </summary>
        const long ReportMinMs = 50;

        const float SnapDistance = 12f;
        const float CatchUpPerSecond = 10f;

        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly Dictionary<object, State> States = new Dictionary<object, State>();
        static readonly Dictionary<int, long> DelayByActor = new Dictionary<int, long>();
        static readonly List<object> Dead = new List<object>();
        static long _globalDelayMs = DefaultDelayMs;

        /// <summary>
        /// Histogram of snapshot ages, one bin per 5 msec in [-200, 1000].
        /// Filled once per *new* snapshot, never per rendered frame, and
        /// reset on every report.
        /// </summary>
        const int AgeBinMs = 5;
        const int AgeBins = 241;

        sealed class State {
            public readonly long[] BucketId = new long[Buckets];
            public readonly long[] BucketMax = new long[Buckets];
            public double Cursor;
            public long UsedCursor;
            public bool HasCursor;
            public bool Held;
            public long LastArrivalMs = -1,
                LastStampMs = -1, TargetDelayMs = -1, AppliedDelayMs = -1;
            public float LastSeen;
            public int ResetFrame = -1, CursorFrame = -1, ActorId = -1;
            public readonly int[] AgeHist = new int[AgeBins];
            public int AgeCount, Frames, Underflow, Holds;
            public long DelaySum;

            public State() {
                ClearWindow();
            }

            public void ClearWindow() {
                for (int i = 0; i < Buckets; i++) {
                    BucketId[i] = -1L;
                }
                HasCursor = false;
            }
        }

        /// <summary>
        /// Smoothed effective delay across live feeds.
        /// </summary>
        public static long GlobalDelayMs => _globalDelayMs;

        /// <summary>
        /// Delay actually in force for an actor, when anyone has tracked it.
        /// </summary>
        public static bool TryDelayForActor(int actorId, out long delayMs) {
            return DelayByActor.TryGetValue(actorId, out delayMs);
        }

        /// <summary>
        /// A new remote snapshot arrived. Feed the sender's age into its
        /// window and, when the delay actually needs to move, apply it once
        /// -- not per frame.
        /// </summary>
        public static void OnSnapshot(object actor, object snapshot) {
            try {
                Game.Bind();
                if (!Game.Ready || actor == null || snapshot == null) {
                    return;
                }
                State st;
                if (!States.TryGetValue(actor, out st)) {
                    st = new State();
                    States[actor] = st;
                }

                long nowMs = Clock.ElapsedMilliseconds;
                long stamp = Game.SnapshotStamp(snapshot);
                long age = Game.NetworkTime() - stamp;
                st.LastSeen = Time.realtimeSinceStartup;

                if (st.ActorId < 0 && Game.InterpPlayer != null && Game.PlayerId != null) {
                    object player = Game.InterpPlayer.GetValue(actor);
                    if (player != null) {
                        st.ActorId = (int)Game.PlayerId.GetValue(player);
                    }
                }

                // Without a stamp this feed cannot be ranked, so the delay is
                // left alone and the base keeps whatever it already computed.
                if (stamp <= 0) {
                    return;
                }

                // Stamp regression: a small one is reordering and the snapshot
                // is skipped; a jump back of a second or more means the source
                // clock restarted, so the old window is dropped.
                if (st.LastStampMs > 0 && stamp <= st.LastStampMs) {
                    if (st.LastStampMs - stamp < SnapMs) {
                        return;
                    }
                    st.ClearWindow();
                }

                // Pause gap: the ages delivered across it describe the pause,
                // not the network. Restart the window and skip the age of the
                // snapshot that ended the gap.
                int frame = Time.frameCount;
                if (st.LastArrivalMs >= 0 && nowMs - st.LastArrivalMs > RestartGapMs) {
                    st.ClearWindow();
                    st.ResetFrame = frame;
                }
                st.LastArrivalMs = nowMs;
                st.LastStampMs = stamp;

                long idx = nowMs / BucketMs;
                // File the age into its rolling bucket and into the fixed
                // 5 msec histogram -- no sort, bounded memory.
                if (frame != st.ResetFrame && age >= AgeMinMs && age <= AgeMaxMs) {
                    int slot = (int)(idx % Buckets);
                    if (st.BucketId[slot] != idx) {
                        st.BucketId[slot] = idx;
                        st.BucketMax[slot] = age;
                    } else if (age > st.BucketMax[slot]) {
                        st.BucketMax[slot] = age;
                    }
                    st.AgeHist[(int)((age - AgeMinMs) / AgeBinMs)]++;
                    st.AgeCount++;
                }

                long delay = ComputeDelay(st, idx);
                st.TargetDelayMs = delay;
                long applied = Mathf.Clamp((int)delay, Config.BufferMinMs, Config.BufferMaxMs);
                if (Math.Abs(applied - st.AppliedDelayMs) >= 1) {
                    st.AppliedDelayMs = applied;
                    Game.SetBackTime(actor, applied);
                    if (Config.Verbose) {
                        Debug.Log("[CCNetcode] actor " + st.ActorId + " buffer " + applied +
                                  " ms age " + age + " target " + delay);
                    }
                }
            } catch (Exception ex) {
                if (Config.Verbose) {
                    Debug.LogWarning("[CCNetcode] snapshot: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The high percentile of the recent bucket maxima plus a margin. A
        /// window with no recent bucket answers the base default rather than
        /// zero.
        /// </summary>
        static long ComputeDelay(State st, long idx) {
            int n = 0;
            for (int i = 0; i < Buckets; i++) {
                if (st.BucketId[i] >= 0 && st.BucketId[i] > idx - Buckets) {
                    Ages[n++] = st.BucketMax[i];
                }
            }
            if (n == 0) {
                return DefaultDelayMs;
            }
            Array.Sort(Ages, 0, n);
            // Fewer than four buckets: the largest; otherwise the 75th percentile
            long percentile = n < PercentileDen
                ? Ages[n - 1]
                : Ages[(n * PercentileNum) / PercentileDen];
            return percentile + MarginMs;
        }

        /// <summary>
        /// Replaces the snapshot cursor. The cursor advances smoothly from the
        /// previous frame's value toward the raw one and is held at the
        /// horizon past the newest snapshot when the feed goes stale or the
        /// target delay is within range; each hold of a live feed is counted.
        /// </summary>
        public static long Cursor(long raw, object actor) {
            try {
                if (!Game.Ready || actor == null) {
                    return raw;
                }
                State st;
                if (!States.TryGetValue(actor, out st)) {
                    return raw;
                }

                int frame = Time.frameCount;
                if (st.CursorFrame == frame) {
                    return st.UsedCursor;
                }
                double wall = Time.unscaledDeltaTime * 1000.0;
                // Frame time, capped at MaxFrameMs.
                double dt = Math.Min(MaxFrameMs, wall);
                if (!st.HasCursor
                        || Math.Abs(raw - st.Cursor) > SnapMs) {
                    // First sight or a large jump: there is no frame to smooth
                    // against, so start exactly where the game would have.
                    st.Cursor = raw;
                    st.HasCursor = true;
                } else if (raw <= st.Cursor + 0.5 * dt) {
                    st.Cursor += 0.5 * dt;
                } else {
                    // raw is ahead of the cursor: approach it by at most twice
                    // the frame's travel plus any frame time beyond the cap.
                    st.Cursor += Math.Min(raw - st.Cursor,
                        2.0 * dt + Math.Max(0.0, wall - MaxFrameMs));
                }
                long now = Game.NetworkTime();
                // Re-baseline a cursor left more than the buffer maximum
                // behind `now` (idle gap).
                double olden = (double)(now - Config.BufferMaxMs);
                if (now > 0 && st.Cursor < olden) {
                    st.Cursor = olden;
                }

                // `LastStampMs` holds forever, so freshness reads arrival
                // time, not the stamp.
                long sinceArrival = st.LastArrivalMs < 0
                    ? -1 : Clock.ElapsedMilliseconds - st.LastArrivalMs;
                bool live = now > 0 && sinceArrival >= 0
                    && sinceArrival <= LiveMs;
                // Hold at the horizon past the newest snapshot when the feed
                // is stale or the target delay is not above the buffer range.
                long horizonAt = st.LastStampMs + HorizonMs;
                bool stale = sinceArrival < 0 || sinceArrival > SilenceMs;
                bool pinned = st.TargetDelayMs > Config.BufferMaxMs;
                if (st.LastStampMs > 0 && st.Cursor > horizonAt
                        && (stale || !pinned)) {
                    st.Cursor = Math.Max((double)st.UsedCursor, (double)horizonAt);
                    if (!st.Held && live) {
                        st.Holds++;
                    }
                    st.Held = true;
                } else {
                    st.Held = false;
                }
                st.UsedCursor = (long)st.Cursor;
                st.CursorFrame = frame;

                if (now <= 0) {
                    return st.UsedCursor;
                }

                long effective = now - st.UsedCursor;
                long report = Math.Max(ReportMinMs,
                    Math.Min(Config.BufferMaxMs, effective));
                if (st.ActorId >= 0) {
                    DelayByActor[st.ActorId] = report;
                }
                if (live) {
                    st.Frames++;
                    if (st.UsedCursor > st.LastStampMs) {
                        st.Underflow++;
                    }
                    st.DelaySum += effective;
                    if (!st.Held) {
                        _globalDelayMs = report > _globalDelayMs
                            ? report
                            : (_globalDelayMs * 15 + report) / 16;
                    }
                }

                return st.UsedCursor;
            } catch (Exception ex) {
                if (Config.Verbose) {
                    Debug.LogWarning("[CCNetcode] cursor: " + ex.Message);
                }
                return raw;
            }
        }

        /// <summary>
        /// The feed starving worst since the last report, for the client log:
        /// its actor, underflow per mille, median and 95th percentile age,
        /// average effective delay (ms, -1 if unknown) and hold count. Every
        /// feed's statistics window is reset afterwards, so each sample
        /// describes the interval since the last.
        /// </summary>
        public static void Report(out int worstActor, out int underflowPm,
                out int ageP50, out int ageP95,
                out int delayMs, out int holds) {
            worstActor = -1;
            underflowPm = -1;
            ageP50 = ageP95 = -1;
            delayMs = -1;
            holds = 0;
            State worst = null;
            int worstPm = -1;
            foreach (KeyValuePair<object, State> kv in States) {
                State st = kv.Value;
                if (st.Frames <= 0 && st.AgeCount <= 0) {
                    continue;
                }
                int pm = st.Frames > 0
                    ? (int)(st.Underflow * 1000L / st.Frames) : -1;
                // Ties go to the feed with the most holds
                if (worst == null || pm > worstPm
                        || (pm == worstPm && st.Holds > worst.Holds)) {
                    worst = st;
                    worstPm = pm;
                }
            }
            if (worst != null) {
                worstActor = worst.ActorId;
                underflowPm = worstPm;
                ageP50 = Percentile(worst, 50);
                ageP95 = Percentile(worst, 95);
                delayMs = worst.Frames > 0
                    ? (int)(worst.DelaySum / worst.Frames) : -1;
                holds = worst.Holds;
            }
            foreach (KeyValuePair<object, State> kv in States) {
                State st = kv.Value;
                Array.Clear(st.AgeHist, 0, st.AgeHist.Length);
                st.AgeCount = 0;
                st.Frames = 0;
                st.Underflow = 0;
                st.Holds = 0;
                st.DelaySum = 0L;
            }
        }

        /// <summary>
        /// A percentile of the windowed ages, from the fixed histogram:
        /// walking the bins, the first whose cumulative count reaches the rank.
        /// The resulting age sits at the bin's lower edge, so the reported value
        /// understates the true age by at most one bin.
        /// </summary>
        static int Percentile(State s, int percent) {
            if (s.AgeCount <= 0) {
                return -1;
            }
            long rank = ((long)s.AgeCount * percent + 99) / 100;
            if (rank < 1) {
                rank = 1;
            }
            long seen = 0;
            for (int i = 0; i < AgeBins; i++) {
                seen += s.AgeHist[i];
                if (seen >= rank) {
                    return (int)(AgeMinMs + i * AgeBinMs);
                }
            }
            return (int)AgeMaxMs;
        }

        /// <summary>
        /// Moves the actor toward its newest snapshot, fast-forwarded along
        /// the already-arrived velocity. Returns true when the position was
        /// applied.
        /// </summary>
        public static bool Extrapolate(object actor, long renderMs) {
            if (!Config.Extrapolation) {
                return false;
            }
            try {
                Game.Bind();
                if (!Game.Ready || Game.InterpBuffer == null || Game.InterpCount == null) {
                    return false;
                }
                MonoBehaviour mb = actor as MonoBehaviour;
                Array list = Game.InterpBuffer.GetValue(actor) as Array;
                int count = (int)Game.InterpCount.GetValue(actor);
                if (mb == null || list == null || count < 1 || list.Length < 1) {
                    return false;
                }

                // 0 = newest, 1 = next older.
                object newest = list.GetValue(0);
                if (newest == null) {
                    return false;
                }
                Vector3 newestPos = Game.SnapshotPoint(newest);
                long newestStamp = Game.SnapshotStamp(newest);
                float sinceSnapshot = (renderMs - newestStamp) / 1000f;
                Vector3 target = newestPos;
                if (sinceSnapshot > 0f) {
                    // Extrapolate only while the newest snapshot is behind our
                    // clock and an older one gives a velocity.
                    object older = count >= 2 && list.Length >= 2 ? list.GetValue(1) : null;
                    if (older != null) {
                        long olderStamp = Game.SnapshotStamp(older);
                        float window = (newestStamp - olderStamp) / 1000f;
                        if (window > 0.001f) {
                            Vector3 olderPos = Game.SnapshotPoint(older);
                            Vector3 velocity = (newestPos - olderPos) / window;
                            float speed = velocity.magnitude;
                            if (speed > MaxSpeed) {
                                velocity *= MaxSpeed / speed;
                            }
                            float ahead = Mathf.Min(sinceSnapshot, MaxExtrapolationSec);
                            target = newestPos + velocity * ahead;
                            target.y = newestPos.y + velocity.y * ahead * 0.5f;
                        }
                    }
                }

                Vector3 current = (Vector3)Game.InterpLastPosition.GetValue(actor);
                float maxMove = MaxSpeed * Time.deltaTime * 1.5f;
                Vector3 next = Vector3.MoveTowards(current, target, maxMove);

                mb.transform.position = next;
                DrawnAt[mb.transform.GetInstanceID()] = Time.realtimeSinceStartup;
                Game.InterpLastPosition.SetValue(actor, next);
                Game.InterpLastPositionStamp.SetValue(actor, renderMs);
                return true;
            } catch (Exception ex) {
                if (Config.Verbose) {
                    Debug.LogWarning("[CCNetcode] extrapolate: " + ex.Message);
                }
                return false;
            }
        }

        // Per-transform time the renderer last drew. Smoothing only continues
        // across draws less than a second apart.
        static readonly Dictionary<int, float> DrawnAt = new Dictionary<int, float>();

        /// <summary>
        /// Moves one remote transform toward the interpolation feed's answer.
        /// Smoothed catch-up is opt-in: when on, a gap larger than one frame's
        /// travel but short of a teleport is closed by a glide proportional to
        /// the remaining distance, never slower than the per-frame speed cap;
        /// anything else is placed directly.
        /// </summary>
        public static void Place(Transform transform, Vector3 wanted) {
            if (transform == null) {
                return;
            }
            if (!Config.SmoothCatchUp) {
                transform.position = wanted;
                return;
            }
            try {
                int key = transform.GetInstanceID();
                float now = Time.realtimeSinceStartup;
                float last;
                if (!DrawnAt.TryGetValue(key, out last)) {
                    last = -10f;
                }
                bool continued = now - last < 1f;

                Vector3 drawn = transform.position;
                Vector3 next = wanted;
                float gap = (wanted - drawn).magnitude;
                float maxMove = MaxSpeed * Time.deltaTime * 1.5f;
                float speed;
                // Not smoothed on a first draw, within one frame's travel, or
                // at teleport distance -- the game's own placement stands there.
                if (continued && gap > maxMove && gap < SnapDistance) {
                    speed = Mathf.Max(maxMove, gap * CatchUpPerSecond * Time.deltaTime);
                    next = Vector3.MoveTowards(drawn, wanted, speed);
                }
                if (DrawnAt.Count > 256) {
                    DrawnAt.Clear();
                }
                DrawnAt[key] = now;
                transform.position = next;
            } catch (Exception) {
                transform.position = wanted;
            }
        }

        /// <summary>
        /// Remote players whose feed delivered a snapshot within the last
        /// second.
        /// </summary>
        public static int LiveBodies() {
            float cutoff = Time.realtimeSinceStartup - 1f;
            int live = 0;
            foreach (KeyValuePair<object, State> kv in States) {
                if (kv.Value.LastSeen >= cutoff) {
                    live++;
                }
            }
            return live;
        }

        public static void Prune() {
            float cutoff = Time.realtimeSinceStartup - MaxSpeed;
            foreach (KeyValuePair<object, State> kv in States) {
                if (kv.Key as UnityEngine.Object == null || kv.Value.LastSeen < cutoff) {
                    Dead.Add(kv.Key);
                }
            }

            for (int i = 0; i < Dead.Count; i++) {
                State st;
                if (States.TryGetValue(Dead[i], out st) && st.ActorId >= 0) {
                    DelayByActor.Remove(st.ActorId);
                }
                States.Remove(Dead[i]);
            }
            Dead.Clear();
        }

        // Windowed snapshot ages: one slot per rolling bucket.
        static readonly long[] Ages = new long[Buckets];
    }
}

/*
 * Draws each remote actor at a repeatable pose computed from two buffered samples, and keeps the
 * last pose per actor so a hit report can cite it. Begin records the position before an update.
 * Render then reads the actor's sample buffer by reflection, picks the samples, moves the actor
 * and stores a Frame. Snapshot hands that Frame out only while the actor still stands on its root
 * with the same spawn. Evaluate is the shared formula, which the batch encoder also uses to
 * recheck a Frame. Per-actor state lives in one static dictionary, capped at 64 entries and
 * emptied when the transport changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using CCStableTest;

namespace CCStableWitness
{
    public static class Canonical
    {
        /// <summary>
        /// One rendered pose: the render cursor, the spawn time seen then, the kind Render chose (1
        /// bracketing, 2 extrapolating, 0 single sample) and copies of both samples, so Root can be
        /// recomputed from Kind, RenderAt, A and B.
        /// </summary>
        public sealed class Frame
        {
            public long RenderAt;
            public long Spawn;
            public byte Kind;
            public Source A;
            public Source B;
            public Vector3 Root;
            /// <summary>
            /// True only for a single sample or when the two samples are at most 160 apart;
            /// Snapshot and the encoder reject anything else.
            /// </summary>
            public bool Provable;
        }

        /// <summary>
        /// Before is the position Begin captured, Last is the Frame from the latest Render (null
        /// after any bail-out), and LastCursor is the highest render time accepted.
        /// </summary>
        sealed class State
        {
            public Vector3 Before;
            public Frame Last;
            public long LastCursor;
        }

        const BindingFlags all = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Render reads the sample array, its count and the receiving flag through these handles,
        /// writes the step into the delta field and calls Clerp; a missing member makes Render
        /// throw, which resets the actor.
        /// </summary>
        static readonly FieldInfo buffer = typeof(NetworkTransformInterpolation).GetField("cfm", all);
        static readonly FieldInfo count = typeof(NetworkTransformInterpolation).GetField("cfp", all);
        static readonly FieldInfo receiving = typeof(NetworkTransformInterpolation).GetField("cfl", all);
        static readonly FieldInfo delta = typeof(NetworkTransformInterpolation).GetField("cfs", all);
        static readonly MethodInfo clerp = typeof(NetworkTransformInterpolation).GetMethod("Clerp", all);
        static readonly Dictionary<NetworkTransformInterpolation, State> states = new Dictionary<NetworkTransformInterpolation, State>();
        /// <summary>
        /// Indexed by Result's category: 0 ok, 1 roundoff, 2 unavailable, 3 displaced, 4 invalid
        /// spawn, 5 dead or life changed; the totals are logged every 10 seconds of real time.
        /// </summary>
        static readonly long[] snapshotStats = new long[6];
        static float nextSnapshotLog = 10f;

        public static bool Enabled { get { return Runtime.Model4Enabled; } }

        /// <summary>
        /// Magnitudes above 100000 also count as not finite, so wild positions are skipped like
        /// NaN.
        /// </summary>
        static bool Finite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) <= 100000f;
        }

        static bool Finite(Vector3 p)
        {
            return Finite(p.x) && Finite(p.y) && Finite(p.z);
        }

        /// <summary>
        /// At 64 tracked actors, it drops whichever key the dictionary enumerates first, which need
        /// not be the oldest.
        /// </summary>
        static State Get(NetworkTransformInterpolation actor)
        {
            State state;
            if (!states.TryGetValue(actor, out state))
            {
                if (states.Count >= 64)
                {
                    NetworkTransformInterpolation remove = null;
                    foreach (NetworkTransformInterpolation key in states.Keys) { remove = key; break; }
                    if (!ReferenceEquals(remove, null)) states.Remove(remove);
                }
                state = new State();
                states[actor] = state;
            }
            return state;
        }

        /// <summary>
        /// Must run before Render in the same update, because Render measures the delta step from
        /// Before.
        /// </summary>
        public static void Begin(object component)
        {
            if (!Enabled) return;
            NetworkTransformInterpolation actor = component as NetworkTransformInterpolation;
            if (actor != null) Get(actor).Before = actor.transform.position;
        }

        /// <summary>
        /// Works even when the feature is off; ReferenceEquals bypasses Unity's overloaded null, so
        /// a destroyed component's entry can still be removed.
        /// </summary>
        public static void Reset(object component)
        {
            NetworkTransformInterpolation actor = component as NetworkTransformInterpolation;
            if (!ReferenceEquals(actor, null)) states.Remove(actor);
        }

        public static void Clear()
        {
            states.Clear();
        }

        static Frame Result(int category, Frame frame)
        {
            try
            {
                if (snapshotStats[category] < long.MaxValue) snapshotStats[category]++;
                float now = Time.realtimeSinceStartup;
                if (now >= nextSnapshotLog)
                {
                    nextSnapshotLog = now + 10f;
                    Debug.Log("[CCPose4] snapshot ok=" + snapshotStats[0] + " roundoff=" + snapshotStats[1] +
                        " unavailable=" + snapshotStats[2] + " displaced=" + snapshotStats[3] +
                        " invalid_spawn=" + snapshotStats[4] + " dead_or_life_changed=" + snapshotStats[5]);
                }
            }
            catch { }
            return frame;
        }

        /// <summary>
        /// Returns the stored Frame only if the actor is within 0.0005 of its root, alive, and has
        /// the same positive SpawnTime; a respawn after rendering changes SpawnTime and yields null
        /// under category 5.
        /// </summary>
        public static Frame Snapshot(NetworkTransformInterpolation actor)
        {
            if (!Enabled) return null;
            State state;
            if (actor == null || !states.TryGetValue(actor, out state) || state.Last == null || !state.Last.Provable)
                return Result(2, null);
            Vector3 position = actor.transform.position;
            float distance = Vector3.Distance(state.Last.Root, position);
            // The negated comparison also rejects a NaN distance.
            if (!Finite(position) || !(distance <= 0.0005f)) return Result(3, null);
            CombatPlayer player = actor.GetComponent<CombatPlayer>();
            if (player == null || player.IsDead) return Result(5, null);
            long spawn = player.SpawnTime;
            if (spawn <= 0) return Result(4, null);
            if (spawn != state.Last.Spawn) return Result(5, null);
            return Result(distance > 0f ? 1 : 0, state.Last);
        }

        static Source Copy(ix s)
        {
            Source copy = new Source();
            copy.At = s.TimeStamp;
            copy.Root = s.Position;
            return copy;
        }

        /// <summary>
        /// Throws on any input it cannot vouch for. A singleton needs identical samples, and
        /// interpolation needs a.At &lt;= render &lt; b.At. Extrapolation continues the a-to-b step
        /// past b with half the vertical gain: a at 1000 with x=0 and b at 1100 with x=1, rendered
        /// at 1300, gives 200/100=2 steps, so x=3.
        /// </summary>
        public static Vector3 Evaluate(byte kind, long render, Source a, Source b)
        {
            if (a == null || b == null || a.At <= 0 || b.At <= 0 || !Finite(a.Root) || !Finite(b.Root))
                throw new ArgumentException("source");
            if (kind == (byte)CompactPoseKind.Singleton)
            {
                if (a.At != b.At || !a.Root.Equals(b.Root))
                    throw new ArgumentException("singleton");
                return b.Root;
            }
            if (b.At <= a.At) throw new ArgumentException("source order");
            if (kind == (byte)CompactPoseKind.Interpolation)
            {
                if (render < a.At || render >= b.At) throw new ArgumentException("bracket");
                float f = (float)(render - a.At) / (float)(b.At - a.At);
                return Vector3.Lerp(a.Root, b.Root, f);
            }
            if (kind != (byte)CompactPoseKind.Extrapolation || render < b.At)
                throw new ArgumentException("extrap cursor");
            // The overshoot is capped at 400, so rendering 1000 past b gives the same result as
            // 400 past.
            float elapsed = (float)Math.Min(400L, render - b.At) / (float)(b.At - a.At);
            Vector3 step = b.Root - a.Root;
            Vector3 value = b.Root + step * elapsed;
            value.y = b.Root.y + (value.y - b.Root.y) * 0.5f;
            return value;
        }

        /// <summary>
        /// Returns true on every path once enabled. It clears Last first, so any bail-out leaves
        /// Snapshot nothing to return, and it ignores cursors older than LastCursor.
        /// </summary>
        public static bool Render(NetworkTransformInterpolation actor, long render)
        {
            if (!Enabled || actor == null) return false;
            try
            {
                State state = Get(actor);
                state.Last = null;
                if (render < state.LastCursor) return true;
                state.LastCursor = render;
                if (!(bool)receiving.GetValue(actor)) return true;
                ix[] cfm = (ix[])buffer.GetValue(actor);
                int cfp = Math.Min(cfm.Length, (int)count.GetValue(actor));
                if (cfp <= 0 || cfp > 512) return true;
                ix before = null, after = null, minimum = null, latest = null, previous = null;
                // One pass finds the earliest sample, the latest and the next-latest distinct
                // time, the newest sample at or before render and the oldest after it, skipping
                // null, non-positive-time and non-finite entries.
                for (int i = 0; i < cfp; i++)
                {
                    ix item = cfm[i];
                    if (item == null || item.TimeStamp <= 0 || !Finite(item.Position)) continue;
                    long at = item.TimeStamp;
                    if (minimum == null || at < minimum.TimeStamp) minimum = item;
                    if (latest == null || at > latest.TimeStamp) { previous = latest; latest = item; }
                    else if (at < latest.TimeStamp && (previous == null || at > previous.TimeStamp)) previous = item;
                    if (at <= render && (before == null || at > before.TimeStamp)) before = item;
                    if (at > render && (after == null || at < after.TimeStamp)) after = item;
                }
                if (latest == null) return true;
                byte kind; ix a, b;
                // If the samples bracket render, it interpolates; with only past samples, it
                // extrapolates from the last two. Otherwise it holds one sample: the earliest if
                // render precedes every sample, or the latest if only one distinct time exists.
                if (before != null && after != null) { kind = 1; a = before; b = after; }
                else if (before != null && previous != null) { kind = 2; a = previous; b = latest; }
                else { kind = 0; a = before == null ? minimum : latest; b = a; }
                // If another entry shares a chosen timestamp but has a different position, the
                // choice is ambiguous and the actor is left unmoved.
                for (int i = 0; i < cfp; i++)
                {
                    ix other = cfm[i];
                    if (other == null) continue;
                    long at = other.TimeStamp;
                    if ((at == a.TimeStamp && !other.Position.Equals(a.Position))
                        || (at == b.TimeStamp && !other.Position.Equals(b.Position))) return true;
                }
                Source sa = Copy(a), sb = Copy(b);
                Vector3 root = Evaluate(kind, render, sa, sb);
                if (!Finite(root)) return true;
                Vector3 step = root - state.Before;
                // A step whose absolute axes sum to more than 4 after truncation is written as
                // zero: 3+1.5+0 truncates to 4 and is kept, 5.0 is not.
                if ((int)(Mathf.Abs(step.x) + Mathf.Abs(step.y) + Mathf.Abs(step.z)) > 4) step = Vector3.zero;
                delta.SetValue(actor, step);
                actor.transform.position = root; actor.lastPosition = root; actor.lastPositionTimeStamp = render;
                if (!actor.IgnoreAngles)
                {
                    float alpha = kind == (byte)CompactPoseKind.Interpolation ? (float)(render - sa.At) / (float)(sb.At - sa.At) : 1f;
                    Vector3 angle = (Vector3)clerp.Invoke(actor, new object[] { a.Speed, b.Speed, alpha });
                    actor.lastRotation = angle;
                    actor.transform.localEulerAngles = new Vector3(0f, angle.y, 0f);
                    ActorAnimator animator = actor.GetComponent<ActorAnimator>();
                    if (animator != null) animator.BendAnimationAngle = angle.x;
                }
                CombatPlayer player = actor.GetComponent<CombatPlayer>();
                // Without a CombatPlayer no Frame is stored, so Snapshot reports the actor as
                // unavailable.
                if (player == null) return true;
                state.Last = new Frame { RenderAt = render, Spawn = player.SpawnTime, Kind = kind, A = sa, B = sb,
                    Root = root, Provable = kind == (byte)CompactPoseKind.Singleton || sb.At - sa.At <= 160 };
                return true;
            }
            catch { Reset(actor); return true; }
        }
    }
}

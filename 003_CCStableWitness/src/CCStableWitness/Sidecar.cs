/*
 * Records the local player's direct shots and how remote players' positions are interpolated each
 * frame, and packs both into compact forms. Sidecar keeps recent per-shot states: CaptureQuery
 * stores the ray, hit distance and target snapshots, and CaptureCone can refine them. Append later
 * adds that state under Key to an outgoing hashtable, but only when the serialized message fits a
 * limit derived from the connection's MTU. Capture is driven per update by Begin, then
 * Interpolation or Extrapolation, then End, and keeps a 32-step window per actor that
 * WitnessCodec.Encode checks and serializes to bytes. When Model4Enabled is set, Capture's Begin
 * hands off to Canonical and its other per-update calls do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CCStableWitness
{
    public static class Sidecar
    {
        /// <summary>
        /// Hashtable key under which Append stores the extra data; a message that already holds
        /// this key is left untouched.
        /// </summary>
        public const int Key = 672;
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Holds at most 64 shot states; order records insertion so CaptureQuery can evict the
        /// oldest first.
        /// </summary>
        static readonly Dictionary<lb, State> states = new Dictionary<lb, State>();
        static readonly Queue<lb> order = new Queue<lb>();
        /// <summary>
        /// These three reflected fields are walked in Limit to reach the transport peer; if a
        /// lookup fails, Limit throws and Append's catch leaves the message unchanged.
        /// </summary>
        static readonly FieldInfo networkConnection = typeof(NetworkManager).GetField("bac", all);
        static readonly FieldInfo connectionPeer = typeof(js).GetField("cjn", all);
        static readonly FieldInfo transportPeer = typeof(jf).GetField("cbi", all);
        /// <summary>
        /// At is network time and Created is real time, which Append uses to ignore states older
        /// than one second; Primary of -1 means no primary target.
        /// </summary>
        sealed class State
        {
            public long At;
            public float Created;
            public int Primary = -1;
            public float Distance;
            public Vector3 Origin;
            public Vector3 Direction;
            public Vector3 Local;
            public Vector3 ConeOrigin;
            public bool Cone;
            public List<CompactBatch.Row> Targets = new List<CompactBatch.Row>();
        }

        public static void Clear() { states.Clear(); order.Clear(); }

        /// <summary>
        /// Besides NaN and infinity this rejects magnitudes over 100000, so 1e6 fails.
        /// </summary>
        static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) <= 100000f; }
        static bool Finite(Vector3 p) { return Finite(p.x) && Finite(p.y) && Finite(p.z); }
        static float[] V(Vector3 p) { return new[] { p.x, p.y, p.z }; }
        /// <summary>
        /// Only shots with launch mode ft.pzd and one of the ten listed weapon types count as
        /// direct.
        /// </summary>
        static bool Direct(lb shot)
        {
            if (shot == null || shot.LaunchMode != ft.pzd) return false;
            switch (shot.WeaponType)
            {
                case mm.pxu:
                case mm.pxv:
                case mm.pxw:
                case mm.pxx:
                case mm.pxy:
                case mm.pxz:
                case mm.pye:
                case mm.pxa:
                case mm.pxb:
                case mm.pxc:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Always returns the shot it was given, so it can sit inline in a call chain. Remote shots
        /// are skipped, and the ray direction must be unit length to within 0.02 on its squared
        /// length. Primary is taken from the first target whose cux equals lg.pzk.
        /// </summary>
        public static lb CaptureQuery(lb shot, Ray ray, RaycastHit hit, bool remote)
        {
            try
            {
                if (!Canonical.Enabled || remote || !Direct(shot) || !Finite(ray.origin) || !Finite(ray.direction) || !Finite(hit.distance) || hit.distance < 0 || Math.Abs(ray.direction.sqrMagnitude - 1) > .02f) return shot;
                var players = PlayerManager.Instance; var time = TimeManager.Instance;
                if (players == null || players.LocalPlayer == null || time == null || !Finite(players.LocalPlayer.transform.position)) return shot;
                var s = new State { At = time.NetworkTime, Created = Time.realtimeSinceStartup, Origin = ray.origin, Direction = ray.direction, Local = players.LocalPlayer.transform.position, Distance = hit.distance };
                if (shot.HasTargets) foreach (var t in shot.Targets) if (t.cux == lg.pzk) { s.Primary = t.cus; break; }
                Snapshot(shot, s);
                // Only new shots are enqueued, so capturing the same shot again overwrites its
                // state but keeps its old queue position; the loop below then trims the queue to
                // 64, dropping states oldest first.
                if (!states.ContainsKey(shot)) order.Enqueue(shot);
                states[shot] = s;
                while (order.Count > 64) states.Remove(order.Dequeue());
            }
            catch { }
            return shot;
        }

        /// <summary>
        /// Rebuilds the target rows: it skips nulls, IDs of zero or less, repeated IDs, unknown
        /// players and players whose Canonical snapshot is null, and stops at 32 rows. Current and
        /// Previous get the same snapshot.
        /// </summary>
        static void Snapshot(lb shot, State state)
        {
            state.Targets.Clear();
            var seen = new HashSet<int>();
            var players = PlayerManager.Instance;
            var primaryExists = false;
            if (shot.HasTargets) foreach (var t in shot.Targets)
            {
                if (t == null || t.cux != lg.pzk || t.cus <= 0 || !seen.Add(t.cus)) continue;
                CombatPlayer player = null;
                if (players == null || players.Players == null || !players.Players.TryGetValue(t.cus, out player) || player == null) continue;
                var truth = Canonical.Snapshot(player.GetComponent<NetworkTransformInterpolation>()); if (truth == null) continue;
                state.Targets.Add(new CompactBatch.Row { Actor = player.playerID, LocalSpawn = player.SpawnTime, Current = truth, Previous = truth });
                if (t.cus == state.Primary) primaryExists = true;
                if (state.Targets.Count >= 32) break;
            }
            // A primary whose row wasn't kept is cleared, and the sort then orders purely by
            // ascending Actor.
            if (!primaryExists) state.Primary = -1;
            // Puts the primary first, then the others ascending; with Primary 7 and actors 3, 7, 5
            // the order is 7, 3, 5.
            state.Targets.Sort((a, b) => a.Actor == state.Primary ? -1 : b.Actor == state.Primary ? 1 : a.Actor.CompareTo(b.Actor));
        }

        /// <summary>
        /// Acts only on shots CaptureQuery already stored. The cone origin is 3.5 units above the
        /// local player, and for weapon types pxu and pxv the primary is dropped before targets are
        /// re-snapshotted.
        /// </summary>
        public static void CaptureCone(CombatPlayer local, lb shot)
        {
            try
            {
                if (!Canonical.Enabled || !Direct(shot) || local == null || !states.TryGetValue(shot, out var state)) return;
                state.ConeOrigin = local.transform.position + new Vector3(0, 3.5f, 0);
                if (!Finite(state.ConeOrigin)) return;
                if (shot.WeaponType == mm.pxu || shot.WeaponType == mm.pxv) state.Primary = -1;
                state.Cone = true;
                Snapshot(shot, state);
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when no peer is reachable or the MTU is outside 64..65535. Otherwise it
        /// returns min(mtu, 1432) - 4, so an MTU of 1500 gives 1428 and an MTU of 576 gives 572.
        /// </summary>
        static int Limit(object network)
        {
            var connection = networkConnection.GetValue(network);
            var protocol = connection == null ? null : connectionPeer.GetValue(connection) as dw;
            var peer = protocol != null && protocol.zz != null ? transportPeer.GetValue(protocol.zz) as hh : null;
            if (peer == null) return 0;
            var mtu = peer.Mtu;
            if (mtu < 64 || mtu > 65535) return 0;
            return Math.Min(mtu, 1432) - 4;
        }
        static int Size(Hashtable h)
        {
            using (var memory = new MemoryStream()) { jq.Serialize(memory, h, true); return (int)memory.Length; }
        }
        /// <summary>
        /// Works on a clone so trial sizing never alters the real message, and measures it inside
        /// the same two-entry wrapper shape that is built here.
        /// </summary>
        static bool Fits(Hashtable original, Hashtable extra, int limit)
        {
            var data = (Hashtable)original.Clone(); data[Key] = extra;
            var wrapper = new Hashtable { { 244, (byte)97 }, { 245, data } };
            return Size(wrapper) <= limit;
        }
        /// <summary>
        /// Appends only for a state under one second old, when Key is absent and the shot has
        /// either a cone or a primary ID of at least 1. It then drops rows from the end until the
        /// encoded batch fits. Because the primary is sorted first it is the last row removed, and
        /// if every row is removed nothing is appended.
        /// </summary>
        public static Hashtable Append(Hashtable original, lb shot, object network)
        {
            try
            {
                if (!Canonical.Enabled || original == null || !Direct(shot) || !states.TryGetValue(shot, out var state) || Time.realtimeSinceStartup - state.Created > 1 || original.ContainsKey(Key) || (!state.Cone && state.Primary < 1)) return original;
                var limit = Limit(network); if (limit <= 0) return original;
                var rows = new List<CompactBatch.Row>(state.Targets);
                var extra = new Hashtable {
                    {(byte)1,3}, {(byte)2,state.At}, {(byte)3,V(state.Origin)}, {(byte)4,V(state.Direction)}, {(byte)5,state.Distance}, {(byte)6,V(state.Local)}, {(byte)7,state.Primary}
                };
                if (state.Cone) extra[(byte)9] = V(state.ConeOrigin);
                while (rows.Count > 0)
                {
                    // A row set that fails to encode is shortened by one and tried again.
                    var blob = CompactBatch.Encode(rows, state.At, state.At, 1, false); if (blob == null) { rows.RemoveAt(rows.Count - 1); continue; }
                    extra[(byte)8] = blob;
                    if (Fits(original, extra, limit)) { original[Key] = extra; break; }
                    // The primary sits first, so this matches only when it is the sole remaining
                    // row.
                    if (rows[rows.Count - 1].Actor == state.Primary) extra[(byte)7] = -1;
                    rows.RemoveAt(rows.Count - 1);
                }
            }
            catch { }
            return original;
        }
    }

    /// <summary>
    /// Source is one buffered sample's timestamp and position; Step records one update, with
    /// positions before and after it and the samples it used.
    /// </summary>
    public sealed class Source { public long At; public Vector3 Root; }
    public sealed class Step { public int Kind; public long RenderAt; public float Dt; public Source A, B; public Vector3 PreInternal, PreVisible, PostInternal, PostVisible; }
    public sealed class Pack { public int ModelVersion; public Step[] Steps; }

    public static class Capture
    {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        const int modelVersion = 3;
        const int window = 32;
        /// <summary>
        /// Tracks per component, capped at 64 entries in Begin.
        /// </summary>
        static readonly Dictionary<NetworkTransformInterpolation, Track> tracks = new Dictionary<NetworkTransformInterpolation, Track>();
        static readonly FieldInfo buffer = typeof(NetworkTransformInterpolation).GetField("cfm", all);
        static readonly FieldInfo count = typeof(NetworkTransformInterpolation).GetField("cfp", all);
        static readonly FieldInfo receiving = typeof(NetworkTransformInterpolation).GetField("cfl", all);
        static readonly FieldInfo backTime = typeof(NetworkTransformInterpolation).GetField("cfj", all);
        /// <summary>
        /// Pending is the step open between Begin and End; Last is the finished step that the next
        /// Begin checks for continuity.
        /// </summary>
        sealed class Track { public Step Pending, Last; public readonly Queue<Step> Steps = new Queue<Step>(); }
        static readonly bool enabled = CCStableTest.Runtime.Enabled;

        static Source Copy(ix s) { return new Source { At = s.TimeStamp, Root = s.Position }; }
        /// <summary>
        /// Opens a pending step. The track is dropped when iv.ceh is not fh.enl, the component is
        /// not receiving, or there is no TimeManager. At the cap, whichever key enumeration yields
        /// first is evicted.
        /// </summary>
        public static void Begin(object component)
        {
            if (CCStableTest.Runtime.Model4Enabled) { Canonical.Begin(component); return; }
            if (!enabled) return;
            try
            {
                var actor = component as NetworkTransformInterpolation; if (actor == null) return;
                if (iv.ceh != fh.enl || !(bool)receiving.GetValue(actor) || TimeManager.Instance == null) { tracks.Remove(actor); return; }
                Track track; if (!tracks.TryGetValue(actor, out track))
                {
                    if (tracks.Count >= 64) { NetworkTransformInterpolation key = null; foreach (var item in tracks.Keys) { key = item; break; } if (!ReferenceEquals(key, null)) tracks.Remove(key); }
                    track = new Track(); tracks.Add(actor, track);
                }
                // Render time is network time minus the component's back time and iv.cee.
                var time = TimeManager.Instance.NetworkTime - (long)backTime.GetValue(actor) - iv.cee;
                // If the positions moved outside End or time went backwards, the window restarts,
                // so a stored window stays one unbroken chain.
                if (track.Last != null && (!track.Last.PostInternal.Equals(actor.lastPosition) || !track.Last.PostVisible.Equals(actor.transform.position) || time < track.Last.RenderAt)) { track.Steps.Clear(); track.Last = null; }
                var step = new Step { PreInternal = actor.lastPosition, PreVisible = actor.transform.position, Dt = Time.deltaTime, RenderAt = time };
                // B defaults to the first buffered sample, and Kind stays 0 unless Interpolation
                // or Extrapolation sets it.
                var buf = (ix[])buffer.GetValue(actor); var n = (int)count.GetValue(actor); if (n > 0) step.B = Copy(buf[0]); track.Pending = step;
            }
            catch { }
        }
        /// <summary>
        /// Marks the pending step as Kind 1 and pairs the first sample at or before the render time
        /// (A) with the sample before it in the buffer (B), falling back to the last slot. With
        /// timestamps 300, 200, 100 and render 250, A is 200 and B is 300; a match at slot 0 makes
        /// A and B the same.
        /// </summary>
        public static void Interpolation(object component, long render)
        {
            if (CCStableTest.Runtime.Model4Enabled) return;
            if (!enabled) return;
            try
            {
                var actor = component as NetworkTransformInterpolation; Track track;
                if (actor == null || !tracks.TryGetValue(actor, out track) || track.Pending == null) return;
                var step = track.Pending; step.RenderAt = render;
                var buf = (ix[])buffer.GetValue(actor); var n = (int)count.GetValue(actor);
                for (int i = 0; i < n; i++) if (buf[i].TimeStamp <= render || i == n - 1) { step.Kind = 1; step.A = Copy(buf[i]); step.B = Copy(buf[Mathf.Max(i - 1, 0)]); break; }
            }
            catch { }
        }
        /// <summary>
        /// Needs at least two samples and sets A to slot 1 and B to slot 0. If B is 0.4 s or more
        /// behind the render time, Kind is left unchanged: a render of 1500 against B at 1200 is
        /// 0.3 s and proceeds.
        /// </summary>
        public static void Extrapolation(object component, long render)
        {
            if (CCStableTest.Runtime.Model4Enabled) return;
            if (!enabled) return;
            try
            {
                var actor = component as NetworkTransformInterpolation; Track track;
                if (actor == null || !tracks.TryGetValue(actor, out track) || track.Pending == null) return;
                var step = track.Pending; step.RenderAt = render;
                var buf = (ix[])buffer.GetValue(actor); var n = (int)count.GetValue(actor); if (n <= 1) return;
                step.A = Copy(buf[1]); step.B = Copy(buf[0]);
                var age = Convert.ToSingle(render - step.B.At) / 1000f;
                if (age >= .4f) return;
                var slotDistance = Vector3.Distance(step.B.Root, step.A.Root);
                var slotDelta = Convert.ToSingle(step.B.At - step.A.At) / 1000f;
                // Kind 5 marks a pair with no movement or no time gap; otherwise Kind is 2.
                step.Kind = Mathf.Approximately(slotDistance, 0) || Mathf.Approximately(slotDelta, 0) ? 5 : 2;
            }
            catch { }
        }
        public static void End(object component)
        {
            if (CCStableTest.Runtime.Model4Enabled) return;
            if (!enabled) return;
            try
            {
                var actor = component as NetworkTransformInterpolation; Track track;
                if (actor == null || !tracks.TryGetValue(actor, out track) || track.Pending == null) return;
                // Clearing Pending first means a second End without a new Begin does nothing.
                var step = track.Pending; track.Pending = null; step.PostInternal = actor.lastPosition; step.PostVisible = actor.transform.position;
                // Keeps only the latest 32 steps.
                track.Steps.Enqueue(step); track.Last = step; while (track.Steps.Count > window) track.Steps.Dequeue();
            }
            catch { }
        }
        /// <summary>
        /// Canonical is reset even when Capture itself is disabled.
        /// </summary>
        public static void Reset(object component)
        {
            Canonical.Reset(component);
            if (!enabled) return;
            try { var actor = component as NetworkTransformInterpolation; if (actor != null) tracks.Remove(actor); }
            catch { }
        }
        public static Pack Snapshot(NetworkTransformInterpolation actor)
        {
            Track track; if (!enabled || actor == null || !tracks.TryGetValue(actor, out track)) return null;
            // Copies the queue to an array, so later updates don't change the returned pack.
            return new Pack { ModelVersion = modelVersion, Steps = track.Steps.ToArray() };
        }
        public static void ClearAll() { tracks.Clear(); Canonical.Clear(); }
    }

    public static class WitnessCodec
    {
        const int window = 32;
        const uint magic = 861034307u;
        static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) <= 100000f; }
        static bool Finite(Vector3 p) { return Finite(p.x) && Finite(p.y) && Finite(p.z); }
        /// <summary>
        /// Finds or adds a source by timestamp. A matching timestamp with a different position
        /// returns -1 and so rejects the whole encode, as do a non-positive time, a non-finite
        /// position or a full table of 64.
        /// </summary>
        static int Index(List<Source> table, Source value)
        {
            if (value == null || value.At <= 0 || !Finite(value.Root)) return -1;
            for (int i = 0; i < table.Count; i++)
            {
                if (table[i].At != value.At) continue;
                return table[i].Root.Equals(value.Root) ? i : -1;
            }
            if (table.Count >= 64) return -1; table.Add(value); return table.Count - 1;
        }
        /// <summary>
        /// Returns null unless the window is full at 32 steps and its last visible position equals
        /// observedRoot. Render times must strictly increase and stay within 65535 of the first,
        /// each Dt must lie in 0.003..0.05, and each step must start where the previous one ended.
        /// </summary>
        public static byte[] Encode(NetworkTransformInterpolation actor, Vector3 observedRoot)
        {
            if (!CCStableTest.Runtime.Enabled) return null;
            try
            {
                var pack = Capture.Snapshot(actor); if (pack == null || pack.ModelVersion != 3 || pack.Steps.Length != window || !Finite(observedRoot)) return null;
                var steps = pack.Steps; if (!steps[window - 1].PostVisible.Equals(observedRoot)) return null;
                var epoch = steps[0].RenderAt; if (epoch <= 0) return null;
                var sources = new List<Source>(); var first = new int[window]; var second = new int[window]; long previous = epoch; int i;
                for (i = 0; i < window; i++)
                {
                    var s = steps[i]; if (s.Kind != 0 && s.Kind != 1 && s.Kind != 2 && s.Kind != 5) return null;
                    if ((i > 0 && s.RenderAt <= previous) || s.RenderAt - epoch > 65535 || !Finite(s.Dt) || s.Dt < .003f || s.Dt > .05f) return null;
                    if (i > 0 && (!steps[i - 1].PostInternal.Equals(s.PreInternal) || !steps[i - 1].PostVisible.Equals(s.PreVisible))) return null;
                    // A Kind 0 step with no A is encoded as 255 in place of a source index.
                    previous = s.RenderAt; second[i] = Index(sources, s.B); first[i] = s.Kind == 0 && s.A == null ? 255 : Index(sources, s.A);
                    if (second[i] < 0 || first[i] < 0) return null;
                }
                using (var memory = new MemoryStream())
                using (var writer = new BinaryWriter(memory))
                {
                    // Sixteen header bytes, eight per source timestamp and nine per step follow;
                    // source positions are used only for matching and are not written. With 10
                    // sources the output is 16 + 80 + 288 = 384 bytes.
                    writer.Write(magic); writer.Write((byte)3); writer.Write((byte)window); writer.Write((byte)sources.Count); writer.Write((byte)0); writer.Write(epoch);
                    foreach (var s in sources) writer.Write(s.At);
                    for (i = 0; i < window; i++) { writer.Write((byte)steps[i].Kind); writer.Write((byte)first[i]); writer.Write((byte)second[i]); writer.Write((ushort)(steps[i].RenderAt - epoch)); writer.Write(steps[i].Dt); }
                    return memory.ToArray();
                }
            }
            catch { return null; }
        }
    }
}

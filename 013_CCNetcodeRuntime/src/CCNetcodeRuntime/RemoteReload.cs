using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Another player's reload, shown on the battle's schedule for it at whatever
    /// rate his own weapon's animation carries.
    /// </summary>
    public static class RemoteReload
    {
        /// <summary>The payload keys a reload event carries.</summary>
        public const byte FirstKey = 100, StepKey = 101, LookKey = 102;

        public const byte RoundsKey = 103, GenerationKey = 104, ClockKey = 105;
        // How much of the reload had already run when it was sent.
        public const byte ElapsedKey = 106;

        // Lateness up to this is ignored; above it, capped.
        private const long ClockDeadMs = 60;
        private const long ClockCapMs = 800;

        private const float FadeIn = 0.30f;
        private const float FadeOut = 0.10f;

        // A shot this close to the end of the schedule does not cut the reload.
        private const float ShotGrace = 0.08f;
        private const int LineCap = 8;

        // How long a held reload waits for its slot to come into his hands.
        private const float HoldFor = 0.80f;

        private static readonly object SlotBox = (byte)78;
        private static readonly object TypeBox = (byte)91;
        private static readonly object ModeBox = (byte)16;
        private static readonly object ShotGenBox = (byte)251;
        private static readonly object FirstBox = FirstKey;
        private static readonly object StepBox = StepKey;
        private static readonly object LookBox = LookKey;
        private static readonly object RoundsBox = RoundsKey;
        private static readonly object GenBox = GenerationKey;
        private static readonly object ClockBox = ClockKey;
        private static readonly object ElapsedBox = ElapsedKey;

        // The plan armed for the body whose reload opens this frame.
        private static Reload.Plan _armed;
        private static UnityEngine.Object _armedBody;

        // What the armed plan is about, stamped with the frame it was armed in.
        private static int _armedFrame = -1;
        private static int _armedActor = -1, _armedSlot = -1, _armedGen = -1;

        // The handle the armed plan was attached to, and the frame it was.
        private static Sound.Remote _attached;
        private static int _attachedFrame = -1;

        private static MethodInfo _systemName, _indexOf, _reload;
        private static int _lines;
        private static int _slotLines;
        private static bool _bindWarned, _armWarned, _replayWarned;
        private static Held _replay;

        // A reload event that came for a slot not yet in his hands; it waits
        // until he takes that slot.
        private sealed class Held
        {
            public object Manager;
            public int Actor, Slot, Gen;
            public Hashtable Payload;
            public UnityEngine.Object Body;
            public float At;
            /// <summary>When the event left his machine, for the lateness of its replay.</summary>
            public float Since;
        }
        private static readonly List<Held> _held = new List<Held>();
        internal static bool Holding { get { return _held.Count > 0; } }

        /// <summary>
        /// A reload event came.  Builds his schedule when the reload can take it
        /// and reports whether the event is held for a slot not yet in his hands.
        /// </summary>
        internal static bool Arm(object manager, int actor, UnityEngine.Object body, Hashtable payload)
        {
            _armed = null; _armedBody = null; _armedFrame = -1;
            // Replaying: the event that is played again is the held one.
            Held again = _replay != null && ReferenceEquals(_replay.Payload, payload)
                ? _replay : null;
            if (again == null && _held.Count > 0)
                // A new event from him drops any event of his still waiting.
                Unhold(actor, null, null);
            if (body == null || payload == null || !payload.ContainsKey(FirstBox))
                return false;
            try
            {
                Component part = body as Component;
                if (part == null)
                    return false;
                object weapon = Sound.WeaponOf(part);

                int reloading = Int(payload[SlotBox], -1);
                int inHands = weapon != null ? SlotOf(weapon) : -1;

                // A reload of a slot other than the one in his hands waits for it.
                if (reloading >= 0 && inHands >= 0 && reloading != inHands)
                {
                    if (again == null)
                        Hold(manager, actor, body, payload, reloading, inHands);
                    return true;
                }

                if (!Reload.Enabled() || !Config.ReloadSoundCut || !Sound.CanTrack(part))
                    return false;

                if (weapon == null)
                {
                    if (!_bindWarned)
                    {
                        _bindWarned = true;
                        Debug.LogWarning("[CCNetcode] remote reload: his weapon in hands is not bound, another player's reload plays the stock way");
                    }
                    return false;
                }

                int first = Int(payload[FirstBox], 0);
                int step = Int(payload[StepBox], 0);
                int look = Int(payload[LookBox], 0);
                int rounds = Int(payload[RoundsBox], 0);
                int elapsed = Math.Max(Int(payload[ElapsedBox], 0), 0);
                float now = Time.realtimeSinceStartup;
                long late = again != null
                    ? (long)((now - again.Since) * 1000f)
                    : Late(payload[ClockBox]);
                Reload.Plan plan = Reload.Remote(weapon, SystemName(weapon),
                    first + elapsed, step, look, rounds, now - late / 1000f - elapsed / 1000f,
                    actor);
                if (plan == null)
                    return false;
                _armed = plan;
                _armedBody = body;
                _armedFrame = Time.frameCount;
                _armedActor = actor;
                _armedSlot = reloading;
                _armedGen = Int(payload[GenBox], -1);
                Line("[CCNetcode] remote reload: actor " + actor + " weapon " + plan.Id + " "
                    + rounds + " round(s) " + (plan.Steps
                        ? "one at a time, first " + first + " ms, then every " + step + " ms"
                        : "all at once") + ", " + (int)Math.Round(plan.Total * 1000f)
                    + " ms in all (the battle's schedule)"
                    + (elapsed > 0 ? ", " + elapsed + " ms of it already run" : "")
                    + (late > 0 ? ", " + late + (again != null ? " ms late with the wait for his 98" : " ms late on the way") : ""));
                return false;
            }
            catch (System.Exception ex)
            {
                _armed = null;
                if (!_armWarned)
                {
                    _armWarned = true;
                    Debug.LogWarning("[CCNetcode] remote reload: plan not built, another player's reload plays the stock way: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// The rounds of the plan armed this frame, once the reload has opened on
        /// the handle it was attached to; <c>0</c> otherwise.
        /// </summary>
        public static int Rounds()
        {
            if (_armed == null || _armedFrame != Time.frameCount)
                return 0;
            Sound.BeginReload(_armedBody);
            Sound.Remote sender = _attachedFrame == Time.frameCount ? _attached : null;
            if (sender == null || !Begun(sender))
                return 0;
            return _armed.Rounds;
        }

        /// <summary>
        /// Whether the <paramref name="remote"/> is the handle the plan armed this
        /// frame was attached to.
        /// </summary>
        internal static bool Begun(Sound.Remote remote)
        {
            return _armed != null && _armedFrame == Time.frameCount
                && _attachedFrame == Time.frameCount
                && ReferenceEquals(_attached, remote) && ReferenceEquals(remote.Plan, _armed);
        }

        /// <summary>Withdraws the plan armed for <paramref name="player"/>.</summary>
        internal static void Disarm(object player)
        {
            if (!ReferenceEquals(_armedBody, player)) return;
            _armed = null;
            _armedBody = null;
            _armedFrame = -1;
        }

        /// <summary>
        /// Attaches the plan armed this frame to the handle of the same body,
        /// clearing whatever the handle held before.
        /// </summary>
        internal static void Attach(object player, Sound.Remote remote)
        {
            remote.Plan = null;
            remote.ActorId = -1;
            remote.Slot = -1;
            remote.Gen = -1;
            remote.Body = null;
            remote.BodyAnim = null;
            remote.BodyClip = null;
            if (_armed == null || _armedFrame != Time.frameCount
                || !ReferenceEquals(_armedBody, player))
                return;
            remote.Plan = _armed;
            remote.ActorId = _armedActor;
            remote.Slot = _armedSlot;
            remote.Gen = _armedGen;
            _attached = remote;
            _attachedFrame = Time.frameCount;
        }

        /// <summary>
        /// Stands in for the carrier's blend of the reload clip: scales the clip to
        /// last the plan's run and seeks it to where the run stands.  Any other
        /// blend goes through unchanged.
        /// </summary>
        public static void Blend(Animation anim, string clip, float weight, float fade)
        {
            Sound.Remote sender = _attachedFrame == Time.frameCount ? _attached : null;
            Reload.Plan plan = sender != null ? sender.Plan : null;
            if (plan == null || plan.Done || anim == null
                || sender.Actor == null || !anim.transform.IsChildOf(sender.Actor.transform))
            {
                anim.Blend(clip, weight, fade);
                return;
            }
            AnimationState state = null;
            try { state = anim[clip]; } catch (System.Exception) { }
            if (state == null || state.length <= 0f)
            {
                anim.Blend(clip, weight, fade);
                return;
            }
            float total = Mathf.Max(plan.VisualTotal, 0.05f);
            float elapsed = Time.realtimeSinceStartup - plan.Start;
            if (elapsed >= total)
                return;  // the run is already over
            state.speed = state.length / total;
            state.time = Mathf.Max(elapsed, 0f) * state.speed;
            anim.Blend(clip, 1f, Mathf.Min(FadeIn, FadeOut * total));
            sender.BodyAnim = anim;
            sender.BodyClip = clip;
            sender.Body = state;
        }

        /// <summary>
        /// His shot: one that ends the reload he is running cuts it, unless the
        /// schedule is already at its end.
        /// </summary>
        public static void OnShot(int actor, Hashtable payload)
        {
            if (payload == null)
                return;
            // A reload of his still waiting for its slot is over too.
            if (_held.Count > 0)
                Unhold(actor, payload, null);
            Sound.Remote remote = Sound.PlannedOf(actor);
            if (remote == null) return;
            try
            {
                Reload.Plan plan = remote.Plan;
                if (!ShotEnds(payload, remote.Slot, remote.Gen)) return;
                float t = Time.realtimeSinceStartup - plan.Start;
                if (plan.Complex ? t >= plan.VisualTotal : t >= plan.Total - ShotGrace)
                    return;             // the reload is already at its end
                Sound.End(remote, "his shot");
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Whether a shot ends the reload it is made under: it must be from the
        /// reloading slot, cost a round, and be of the reload's generation or a
        /// newer one.
        /// </summary>
        private static bool ShotEnds(Hashtable payload, int reloading, int gen)
        {
            // A shot from another slot leaves the reload going on.
            object slot = payload[SlotBox];
            if (slot != null && reloading >= 0 && Int(slot, 0) - 1 != reloading)
                return false;
            // Only a shot that costs a round ends a reload.
            object type = payload[TypeBox];
            if (type == null || !AmmoBook.CostsRound(Int(type, 0),
                Int(payload[ModeBox], 0)))
                return false;
            // A shot from an older generation than the reload's does not end it.
            object generation = payload[ShotGenBox];
            return generation == null || gen < 0 || Int(generation, int.MaxValue) >= gen;
        }

        /// <summary>
        /// His animation event: one naming this reload's generation or a newer one
        /// ends the reload if its schedule is still running.
        /// </summary>
        public static void OnAnimation(int actor, Hashtable payload)
        {
            if (payload == null)
                return;
            object generation = payload[GenBox];
            if (generation == null)
                return;
            if (_held.Count > 0)
                Unhold(actor, null, generation);
            Sound.Remote remote = Sound.PlannedOf(actor);
            if (remote == null) return;
            try
            {
                if (remote.Gen >= 0 && remote.Gen > Int(generation, -1))
                    return;
                if (Time.realtimeSinceStartup - remote.Plan.Start < remote.Plan.Total)
                    Sound.End(remote, "his taunt");
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Hands the driven clip back when a remote reload ends: fades it out, or
        /// drops it at once on his death, and logs the cut.
        /// </summary>
        internal static void Ended(Sound.Remote remote, string why, float t)
        {
            Animation anim = remote.BodyAnim;
            AnimationState state = remote.Body;
            string clip = remote.BodyClip;
            remote.BodyAnim = null;
            remote.Body = null;
            remote.BodyClip = null;
            if (why == "gone")
                return;
            try
            {
                if (anim != null && state != null)
                {
                    if (why == "his death")
                    {
                        // The weight dies with the body rather than easing out.
                        state.enabled = false;
                        state.time = 0f;
                        state.weight = 0f;
                        state.speed = 1f;
                    }
                    else
                    {
                        anim.Blend(clip, 0f, FadeOut);
                    }
                }
            }
            catch (System.Exception) { }
            if (remote.Plan != null)
                Line("[CCNetcode] remote reload: actor " + remote.ActorId + " cut by " + why
                    + " at " + (int)(t * 1000f) + " of "
                    + (int)Math.Round(remote.Plan.Total * 1000f) + " ms");
        }

        internal static void Reset()
        {
            _armed = null;
            _armedBody = null;
            _armedFrame = -1;
            _attached = null;
            _attachedFrame = -1;
            _lines = 0;
            _slotLines = 0;
            _held.Clear();
            _replay = null;
        }

        private static void Hold(object manager, int actor, UnityEngine.Object body,
            Hashtable payload, int slot, int inHands)
        {
            Held held = new Held();
            held.Manager = manager;
            held.Actor = actor;
            held.Body = body;
            held.Payload = payload;
            held.Slot = slot;
            held.Gen = Int(payload[GenBox], -1);
            held.At = Time.realtimeSinceStartup;
            held.Since = held.At - Late(payload[ClockBox]) / 1000f;
            _held.Add(held);
            SlotLine("[CCNetcode] remote reload: actor " + actor + " reloads slot " + slot
                + " while slot " + inHands + " is in his hands, the 96 waits for the 98 that puts it there");
        }

        /// <summary>
        /// Drops his waiting events that are over: by a shot that ends them, by an
        /// animation event of their generation or newer, or by a newer event.
        /// </summary>
        private static void Unhold(int actor, Hashtable shot, object fence)
        {
            for (int i = _held.Count - 1; i >= 0; i--)
            {
                Held held = _held[i];
                if (held.Actor != actor)
                    continue;
                if (shot != null && !ShotEnds(shot, held.Slot, held.Gen))
                    continue;
                if (fence != null && held.Gen >= 0 && held.Gen > Int(fence, -1))
                    continue;
                _held.RemoveAt(i);
                SlotLine("[CCNetcode] remote reload: actor " + actor + "'s 96 that waited for slot " + held.Slot
                    + " is over: " + (shot != null ? "his shot" : (fence != null
                        ? "the battle's word on his taunt" : "his newer 96")));
            }
        }

        /// <summary>
        /// Replays each waiting event whose slot is now in his hands; drops those
        /// whose body is gone or that waited longer than <see cref="HoldFor"/>.
        /// </summary>
        internal static void Release()
        {
            float now = Time.realtimeSinceStartup;
            for (int i = _held.Count - 1; i >= 0; i--)
            {
                Held held = _held[i];
                int inHands = -1;
                try
                {
                    Component part = held.Body as Component;
                    object weapon = part != null ? Sound.WeaponOf(part) : null;
                    inHands = weapon != null ? SlotOf(weapon) : -1;
                }
                catch (System.Exception) { }
                if (inHands != held.Slot)
                {
                    if (held.Body == null || now - held.At > HoldFor)
                    {
                        _held.RemoveAt(i);
                        SlotLine("[CCNetcode] remote reload: actor " + held.Actor
                            + " did not take slot " + held.Slot
                            + " within " + 800 + " ms, his 96 is dropped");
                    }
                    continue;
                }
                _held.RemoveAt(i);
                Replay(held, now);
            }
        }

        /// <summary>
        /// Re-offers a held event through the manager's own entry point, with the
        /// slot now in hand.  The call carries the exact Hashtable that was held,
        /// so <see cref="Arm"/> knows it for the replayed one.
        /// </summary>
        private static void Replay(Held held, float now)
        {
            try
            {
                // The manager's ReloadWeapon(int, Hashtable), public or not.
                if (_reload == null || _reload.DeclaringType != held.Manager.GetType())
                    _reload = held.Manager.GetType().GetMethod("ReloadWeapon",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, new Type[] { typeof(int), typeof(Hashtable) }, null);
                if (_reload == null)
                {
                    ReplayWarn("PlayerManager.ReloadWeapon(int, Hashtable) is not bound");
                    return;
                }
                SlotLine("[CCNetcode] remote reload: actor " + held.Actor
                    + " took slot " + held.Slot + ", his 96 plays "
                    + (int)((now - held.At) * 1000f) + " ms after it came");
                _replay = held;
                _reload.Invoke(held.Manager, new object[] { held.Actor, held.Payload });
            }
            catch (Exception ex)
            {
                Exception cause = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                ReplayWarn(cause.GetType().Name + ": " + cause.Message);
            }
            finally
            {
                _replay = null;
            }
        }

        private static void ReplayWarn(string why)
        {
            if (_replayWarned)
                return;
            _replayWarned = true;
            Debug.LogWarning("[CCNetcode] remote reload: a 96 that came ahead of "
                + "its 98 is not played: " + why);
        }

        /// <summary>Capped apart from the rest of the log.</summary>
        private static void SlotLine(string text)
        {
            if (_slotLines >= LineCap)
                return;
            _slotLines++;
            Debug.Log(text);
        }

        /// <summary>How late the event sent at <paramref name="sent"/> arrived, in ms.</summary>
        private static long Late(object sent)
        {
            if (sent == null || !Clock.Settled)
                return 0;
            Game.Bind();
            if (!Game.Ready)
                return 0;
            long late = Clock.ServerNowMs() - Convert.ToInt64(sent)
                - Game.AveragePing() / 2;
            return late > ClockDeadMs ? Math.Min(late, ClockCapMs) : 0;
        }

        /// <summary>
        /// Seeks the driven clip to where the run stands at <paramref name="real"/>,
        /// one frame behind.
        /// </summary>
        internal static void Seek(Sound.Remote remote, float real)
        {
            AnimationState state = remote.Body;
            Reload.Plan plan = remote.Plan;
            if (state == null || plan == null)
                return;
            float elapsed = real - plan.Start;
            if (elapsed > 0f && elapsed < plan.VisualTotal && state.enabled)
                state.time = Mathf.Max(elapsed - Time.deltaTime, 0f) * state.speed;
        }

        /// <summary>The weapon's content name through its own getter, for the run's key.</summary>
        private static string SystemName(object weapon)
        {
            if (_systemName == null || _systemName.DeclaringType != weapon.GetType())
                _systemName = weapon.GetType().GetMethod("get_SystemName",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
            return _systemName != null ? _systemName.Invoke(weapon, null) as string : null;
        }

        /// <summary>The weapon's own <c>Index</c>, or -1 when it has none.</summary>
        private static int SlotOf(object weapon)
        {
            try
            {
                if (_indexOf == null || _indexOf.DeclaringType != weapon.GetType())
                    _indexOf = weapon.GetType().GetMethod("get_Index",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                return _indexOf != null
                    ? Convert.ToInt32(_indexOf.Invoke(weapon, null))
                    : -1;
            }
            catch (Exception) { return -1; }
        }

        private static int Int(object value, int fallback)
        {
            if (value == null)
                return fallback;
            try { return Convert.ToInt32(value); }
            catch (Exception) { return fallback; }
        }

        /// <summary>Capped apart from the rest of the log.</summary>
        private static void Line(string text)
        {
            if (_lines >= LineCap)
                return;
            _lines++;
            Debug.Log(text);
        }
    }
}

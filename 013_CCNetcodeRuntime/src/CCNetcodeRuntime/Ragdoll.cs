/*
 * Gives killed player bodies physical pushes and brings back living players left limp, working on
 * game types found by reflection. Bind resolves those members once, and every public hook does
 * nothing if they fail to resolve. OnRagdoll turns a dead player's rigidbodies into a Corpse
 * record, registers each bone in ByBody and counts it in _down. The hit hooks (OnBullet, OnSwing,
 * OnMelee, OnBlast) find corpses through ByBody, pass the shared per-frame budget in Accept, then
 * Apply or add velocity. DeathImpulse must run in the same frame as OnRagdoll for its kick to be
 * used. Tick clamps speeds, restores revived bodies, polls for living ragdolls and fires queued
 * swings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // A body that was killed can be pushed: bullets, melee swings, blasts and the killing blow move its
    // bones, and every push is capped so that no bone is driven past MaxSpeed.
    //
    // Bodies of living players that were left as ragdolls are found by a poll and brought back.
    public static class Ragdoll
    {
        /// <summary>
        /// Per-animator record; Bodies, Bones, Forces, Ids, Layers, Rest and Pending are parallel
        /// arrays indexed by bone.
        /// </summary>
        private sealed class Corpse
        {
            public Component Animator;
            public Component Player;
            public Animation Animation;
            public Rigidbody[] Bodies;
            public GameObject[] Bones;
            public Component[] Forces;
            public int[] Ids;
            /// <summary>
            /// Original layer of each bone, or -1 while Switch has not recorded it; Restore only
            /// writes back values of 0 or more.
            /// </summary>
            public int[] Layers;
            public Vector3[] Rest;
            /// <summary>
            /// Bone speed already added along a push in the fixed step named by BudgetStep; -1
            /// forces the first Apply to reset it.
            /// </summary>
            public float[] Pending;
            public Rigidbody Root;
            /// <summary>
            /// Sum of every picked bone's mass; the whole-body share of an impulse is divided by
            /// it.
            /// </summary>
            public float Mass;
            public float BudgetStep = -1f;
            public float BodyPending;
            /// <summary>
            /// Root height when Lighten ran; Tick freezes the body once the root falls LostBelow
            /// (150) under it.
            /// </summary>
            public float StartY;
            /// <summary>
            /// Starting at -100 makes now minus Pushed exceed AwakeFor (3) at any non-negative game
            /// time, so a new corpse counts as asleep.
            /// </summary>
            public float Pushed = -100f;
            public float Stamped = -100f;
            /// <summary>
            /// Only Mark writes this, so _down stays equal to the number of corpses with Down set.
            /// </summary>
            public bool Down;
        }

        /// <summary>
        /// A melee hit from another player, held in Swings until At (SwingDelay, 0.2 s after it
        /// arrived) and then struck by Due.
        /// </summary>
        private struct PendingSwing
        {
            public Component From;
            public Vector3 Dir;
            public object Type;
            public float At;
        }

        private const int CorpseLayer = 9;
        /// <summary>
        /// Bit 9 alone, 512; raycasts and overlaps with it see only bones moved to CorpseLayer by
        /// Switch.
        /// </summary>
        private const int CorpseMask = 1 << 9;
        // Everything but Ignore Raycast, the corpse layer and layers 8, 10 and 11.
        private const int WorldMask = ~((1 << 2) | (1 << 8) | (1 << 9) | (1 << 10) | (1 << 11));

        /// <summary>
        /// Compared with the integer that the shot's WeaponType getter returns.
        /// </summary>
        private const int ShotGun = 7;
        private const int Rocket = 8;
        private const int Bomb = 15;
        private const int TwoHanded = 2;
        private const int LaunchMode = 1;
        private const float EyeHeight = 5.5f;

        /// <summary>
        /// Scales bullet impulses and the kick speeds; a weapon type worth 120 becomes 164.4.
        /// </summary>
        private const float Pace = 1.37f;
        /// <summary>
        /// Cap on a bone's speed along a push; Apply budgets against it and Tick clamps awake bones
        /// to it.
        /// </summary>
        private const float MaxSpeed = 82.2f;
        /// <summary>
        /// Cap on the speed one bullet gives the hit bone; SwingStep (27.4) plays the same part for
        /// swings.
        /// </summary>
        private const float MaxStep = 47.95f;
        /// <summary>
        /// Cap on whole-body speed added within one fixed step, summed in BodyPending.
        /// </summary>
        private const float BodyStep = 49.32f;
        /// <summary>
        /// Apply gives 40% of the impulse to the hit bone (1 - 0.6) and the remainder to the whole
        /// body.
        /// </summary>
        private const float BodyShare = 0.6f;
        private const float PelletImpulse = 75.35f;
        private const float BlastSpeed = 75.35f;
        private const float BlastRise = 0.45f;
        private const float SwingOne = 712.4f;
        private const float SwingTwo = 822f;
        private const float SwingStep = 27.4f;
        private const float SwingLift = 0.5f;
        private const float SwingRadius = 2.5f;
        private const float SwingReach = 14f;
        private const float SwingDelay = 0.2f;
        private const float SwingMemory = 1f;
        private const float SwingKickOne = 27.4f;
        private const float SwingKickTwo = 32.88f;
        private const float SwingAgree = 0.5f;
        private const int MaxSwings = 8;
        private const int MaxStruck = 3;
        /// <summary>
        /// Lighten writes -(60.0608 + gravity.y) × mass on y into each bone's Vector field; with
        /// gravity.y = -9.81 that is -50.25 × mass.
        /// </summary>
        private const float CorpseGravity = 60.0608f;
        private const float CorpseDrag = 0.685f;
        private const float CorpseSpin = 13.7f;
        /// <summary>
        /// Bones at least this heavy get ContinuousDynamic collision, lighter ones Continuous.
        /// </summary>
        private const float HeavyBone = 3f;
        private const float LostBelow = 150f;
        private const float BlastReach = 3f;
        private const float BlastSight = 1.5f;
        private const float BlastFallback = 20f;
        /// <summary>
        /// Seconds after the last push during which a corpse counts as awake, is clamped by Tick
        /// and escapes the MaxAwake limit.
        /// </summary>
        private const float AwakeFor = 3f;
        /// <summary>
        /// Poll interval in unscaled seconds; also the shortest gap between two lastKinematic
        /// stamps of one corpse in Wake.
        /// </summary>
        private const float PollEvery = 0.25f;
        /// <summary>
        /// 200 squared; Accept refuses corpses farther than this from the eye.
        /// </summary>
        private const float FarSq = 40000f;
        /// <summary>
        /// 40 squared; corpses that are asleep and farther than this are refused once MaxAwake (10)
        /// corpses are awake.
        /// </summary>
        private const float NearSq = 1600f;
        private const int MaxAwake = 10;
        private const int MaxBlast = 8;
        /// <summary>
        /// Pushes accepted per rendered frame across all corpses.
        /// </summary>
        private const int MaxPushes = 16;
        private const int MissedPolls = 2;
        private const int MaxReviveLines = 20;
        /// <summary>
        /// One second in DateTime ticks of 100 ns each, added to the present time in Wake.
        /// </summary>
        private const long StampTicks = 10000000L;
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// _bound makes Bind run once; _ready keeps its outcome, which is never recomputed, even
        /// after Reset.
        /// </summary>
        private static bool _bound;
        private static bool _ready;
        private static bool _logged;
        private static Type _player;
        private static Type _force;
        private static MethodInfo _origin;
        private static MethodInfo _normal;
        private static MethodInfo _weaponType;
        private static MethodInfo _weaponByType;
        private static MethodInfo _distance;
        private static MethodInfo _managerInstance;
        private static MethodInfo _launchMode;
        private static MethodInfo _hasDirection;
        private static FieldInfo _lastKinematic;
        private static FieldInfo _localPlayer;
        private static FieldInfo _deadFlag;
        private static FieldInfo _press;
        private static string _rootName;
        private static Component _local;
        /// <summary>
        /// Downed corpse count; the hit hooks return at once while it is zero.
        /// </summary>
        private static int _down;
        private static int _pushes;
        /// <summary>
        /// Killing-blow vector from DeathImpulse, valid only while _kickFrame equals the present
        /// frame.
        /// </summary>
        private static Vector3 _kick;
        private static Vector3 _eye;
        /// <summary>
        /// Where and how the last swing went, kept for SwingMemory (1 s) so Kick can tie a killing
        /// blow to it.
        /// </summary>
        private static Vector3 _swingEye;
        private static Vector3 _swingDir;
        private static float _nextPoll;
        private static float _swingReach;
        private static bool _swingTwo;
        private static FieldInfo _players;
        private static FieldInfo _guestFlag;
        private static FieldInfo _playerName;
        private static FieldInfo _playerIdField;
        private static MethodInfo _ressurrect;
        private static MethodInfo _refresh;
        private static Type _animatorType;
        /// <summary>
        /// Session revive counters for Report; Reset leaves them alone.
        /// </summary>
        private static int _revivedLate;
        private static int _revivedPolled;
        private static int _reviveLines;
        /// <summary>
        /// Set when the poll throws; stops it until Reset.
        /// </summary>
        private static bool _netOff;

        private static readonly List<Corpse> Corpses = new List<Corpse>();
        /// <summary>
        /// Rigidbody instance id to its corpse, so a ray or overlap hit on a bone finds the record.
        /// </summary>
        private static readonly Dictionary<int, Corpse> ByBody = new Dictionary<int, Corpse>();
        private static readonly List<Vector3> Ends = new List<Vector3>();
        private static readonly List<PendingSwing> Swings = new List<PendingSwing>();
        /// <summary>
        /// Fixed buffer for the swing overlap; colliders past 48 are not seen.
        /// </summary>
        private static readonly Collider[] Found = new Collider[48];
        /// <summary>
        /// Three slots, one per struck corpse (MaxStruck), holding that corpse's nearest bone, its
        /// squared distance and the contact point.
        /// </summary>
        private static readonly Corpse[] _hitCorpse = new Corpse[3];
        private static readonly int[] _hitBone = new int[3];
        private static readonly float[] _hitDist = new float[3];
        private static readonly Vector3[] _hitPoint = new Vector3[3];
        private static int _pushFrame = -1;
        private static int _kickFrame = -1;
        /// <summary>
        /// Starts at -10 so frame counts near zero never look like Tick ran last frame.
        /// </summary>
        private static int _tickFrame = -10;
        private static float _swingAt = -100f;
        /// <summary>
        /// Living player id to how many polls in a row found it with animation off; _stale is
        /// scratch for ids not seen this poll.
        /// </summary>
        private static readonly Dictionary<int, int> _missed = new Dictionary<int, int>();
        private static readonly List<int> _stale = new List<int>();

        /// <summary>
        /// Resolves reflected members once and reports whether the required ones exist; afterwards
        /// it returns the stored result.
        /// </summary>
        private static bool Bind() {
            if (_bound) return _ready;
            _bound = true;
            try {
                Type shotType = Game.Find("lb");
                Type managerType = Game.Find("PlayerManager");
                Type rootHolder = Game.Find('扸'.ToString());
                _player = Game.Find("CombatPlayer");
                _force = Game.Find("RigidBodyForce");
                if (shotType == null || managerType == null || rootHolder == null || _player == null || _force == null)
                    throw new InvalidOperationException("types");

                // The dead flag is only used if it is a bool field, since callers cast it straight
                // to bool.
                _deadFlag = _player.GetField("re", Hidden);
                if (_deadFlag != null && _deadFlag.FieldType != typeof(bool)) _deadFlag = null;
                _origin = shotType.GetMethod("get_Origin", Any, null, Type.EmptyTypes, null);
                _normal = shotType.GetMethod("get_Direction", Any, null, Type.EmptyTypes, null);
                _weaponType = shotType.GetMethod("get_WeaponType", Any, null, Type.EmptyTypes, null);
                _managerInstance = managerType.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null);
                _localPlayer = managerType.GetField("LocalPlayer", Any);
                _lastKinematic = _force.GetField("lastKinematic", Any);
                FieldInfo rootField = rootHolder.GetField('坞'.ToString(), Any);
                // The root bone's name comes from a static string field; Create and Lighten match
                // bone names against it.
                _rootName = rootField == null ? null : rootField.GetValue(null) as string;
                // These members are required, and an empty root name also fails; the members
                // resolved below are optional and each is checked before use.
                _ready = _deadFlag != null && _origin != null && _normal != null && _weaponType != null
                    && _managerInstance != null && _localPlayer != null && _lastKinematic != null
                    && _lastKinematic.FieldType == typeof(long) && !string.IsNullOrEmpty(_rootName);
                if (!_ready) throw new InvalidOperationException("members");

                _press = _force.GetField("Vector", Any);
                if (_press != null && _press.FieldType != typeof(Vector3)) _press = null;

                // The lookup takes the weapon-type getter's return type as its parameter type;
                // Distance is only sought when it is found.
                _weaponByType = _player.GetMethod("GetWeaponByType", Any, null, new Type[] { _weaponType.ReturnType }, null);
                if (_weaponByType != null)
                    _distance = _weaponByType.ReturnType.GetMethod("get_Distance", Any, null, Type.EmptyTypes, null);
                _launchMode = shotType.GetMethod("get_LaunchMode", Any, null, Type.EmptyTypes, null);
                _hasDirection = shotType.GetMethod("get_HasDirection", Any, null, Type.EmptyTypes, null);
                if (_hasDirection != null && _hasDirection.ReturnType != typeof(bool)) _hasDirection = null;

                _players = managerType.GetField("Players", Any);
                _guestFlag = _player.GetField("rg", Hidden);
                if (_guestFlag != null && _guestFlag.FieldType != typeof(bool)) _guestFlag = null;
                _playerName = _player.GetField("h", Any);
                _playerIdField = _player.GetField("playerID", Any);
                _animatorType = Game.Find("ActorAnimator");
                if (_animatorType != null) {
                    _ressurrect = _animatorType.GetMethod("Ressurrect", Any, null, Type.EmptyTypes, null);
                    _refresh = _animatorType.GetMethod("Refresh", Any, null, Type.EmptyTypes, null);
                }
            }
            catch (Exception ex) {
                // Because _bound is already true, a failure here is final for the session.
                _ready = false;
                Debug.LogWarning("[CCNetcode] ragdoll pushes off, corpses stay stock: " + ex.Message);
            }
            return _ready;
        }

        /// <summary>
        /// Only the first exception is logged until Reset clears _logged.
        /// </summary>
        private static void Warn(Exception ex) {
            if (_logged) return;
            _logged = true;
            Debug.LogWarning("[CCNetcode] ragdoll: " + ex);
        }

        /// <summary>
        /// Changes _down only when the flag really flips, so repeated calls keep the count right.
        /// </summary>
        private static void Mark(Corpse c, bool down) {
            if (c.Down == down) return;
            c.Down = down;
            _down += down ? 1 : -1;
        }

        /// <summary>
        /// Linear search by reference; Corpses holds one record per animator.
        /// </summary>
        private static Corpse Find(Component animator) {
            for (int i = 0; i < Corpses.Count; i++) {
                if (ReferenceEquals(Corpses[i].Animator, animator)) return Corpses[i];
            }
            return null;
        }

        /// <summary>
        /// Removes every bone id from ByBody and undoes the count before forgetting the record.
        /// </summary>
        private static void Drop(Corpse c) {
            Mark(c, false);
            for (int i = 0; i < c.Ids.Length; i++) ByBody.Remove(c.Ids[i]);
            Corpses.Remove(c);
        }

        /// <summary>
        /// Unity's overloaded null test also catches destroyed objects, so a corpse with any
        /// destroyed bone counts as broken.
        /// </summary>
        private static bool Intact(Corpse c) {
            if (c.Animation == null || c.Player == null) return false;
            for (int i = 0; i < c.Bones.Length; i++) {
                if (c.Bones[i] == null || c.Bodies[i] == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the root-named rigidbody and every rigidbody with a CharacterJoint, inactive ones
        /// included. Returns null and registers nothing if the player, the Animation or the bones
        /// are missing; otherwise it records rest positions and mass and maps each bone id in
        /// ByBody.
        /// </summary>
        private static Corpse Create(Component animator) {
            Component player = animator.GetComponentInParent(_player);
            Animation animation = animator.GetComponent<Animation>();
            Rigidbody[] all = animator.GetComponentsInChildren<Rigidbody>(true);
            List<Rigidbody> picked = new List<Rigidbody>(all.Length);
            for (int i = 0; i < all.Length; i++) {
                if (all[i].gameObject.name == _rootName || all[i].GetComponent<CharacterJoint>() != null)
                    picked.Add(all[i]);
            }
            Rigidbody[] bodies = picked.ToArray();
            if (player == null || animation == null || bodies.Length == 0) return null;

            Corpse c = new Corpse();
            c.Animator = animator;
            c.Player = player;
            c.Animation = animation;
            c.Bodies = bodies;
            c.Bones = new GameObject[bodies.Length];
            c.Forces = new Component[bodies.Length];
            c.Ids = new int[bodies.Length];
            c.Layers = new int[bodies.Length];
            c.Rest = new Vector3[bodies.Length];
            c.Pending = new float[bodies.Length];
            for (int i = 0; i < bodies.Length; i++) {
                c.Bones[i] = bodies[i].gameObject;
                c.Forces[i] = bodies[i].GetComponent(_force);
                c.Ids[i] = bodies[i].GetInstanceID();
                c.Layers[i] = -1;
                c.Rest[i] = bodies[i].transform.localPosition;
                c.Mass += bodies[i].mass;
                if (c.Root == null && bodies[i].gameObject.name == _rootName) c.Root = bodies[i];
                ByBody[c.Ids[i]] = c;
            }
            // Without a root-named bone the first picked body serves as root.
            if (c.Root == null) c.Root = bodies[0];
            Corpses.Add(c);
            return c;
        }

        /// <summary>
        /// False when the player is destroyed, so Tick then treats the corpse as revived.
        /// </summary>
        private static bool Dead(Corpse c) {
            return c.Player != null && (bool)_deadFlag.GetValue(c.Player);
        }

        /// <summary>
        /// The first time a bone is seen its layer is recorded; bones with a Renderer are never
        /// recorded and so never moved to CorpseLayer.
        /// </summary>
        private static void Switch(Corpse c) {
            for (int i = 0; i < c.Bones.Length; i++) {
                GameObject bone = c.Bones[i];
                if (bone == null || bone.layer == CorpseLayer) continue;
                if (c.Layers[i] < 0) {
                    if (bone.GetComponent<Renderer>() != null) continue;
                    c.Layers[i] = bone.layer;
                }
                bone.layer = CorpseLayer;
            }
        }

        /// <summary>
        /// With pose, non-root bones return to their captured local positions; callers pass pose
        /// only for corpses that were down.
        /// </summary>
        private static void Restore(Corpse c, bool pose) {
            for (int i = 0; i < c.Bones.Length; i++) {
                GameObject bone = c.Bones[i];
                if (bone == null) continue;
                if (c.Layers[i] >= 0) bone.layer = c.Layers[i];
                if (c.Bodies[i] != null) c.Bodies[i].collisionDetectionMode = CollisionDetectionMode.Discrete;
                if (pose && !ReferenceEquals(c.Bodies[i], c.Root)) bone.transform.localPosition = c.Rest[i];
            }
            Mark(c, false);
        }

        private static void Lighten(Corpse c) {
            // Clamped at zero so gravity stronger than CorpseGravity writes no upward value.
            float lift = Mathf.Max(0f, CorpseGravity + Physics.gravity.y);
            for (int i = 0; i < c.Bodies.Length; i++) {
                Rigidbody body = c.Bodies[i];
                if (body == null) continue;
                if (_press != null && c.Forces[i] != null)
                    _press.SetValue(c.Forces[i], new Vector3(0f, -lift * body.mass, 0f));
                body.drag = CorpseDrag;
                body.angularDrag = CorpseDrag;
                body.maxAngularVelocity = CorpseSpin;
                body.collisionDetectionMode = body.mass >= HeavyBone
                    ? CollisionDetectionMode.ContinuousDynamic
                    : CollisionDetectionMode.Continuous;
            }
            c.StartY = c.Root.position.y;
        }

        /// <summary>
        /// Stores the killing blow for OnRagdoll in this same frame; OnRagdoll clears the frame in
        /// finally, so it is used at most once.
        /// </summary>
        public static void DeathImpulse(Vector3 raw) {
            _kick = raw;
            _kickFrame = Time.frameCount;
        }

        /// <summary>
        /// Called when an animator goes limp: recreates a broken record, restores bodies that are
        /// not truly dead, and otherwise marks, lightens and kicks the corpse.
        /// </summary>
        public static void OnRagdoll(object animator) {
            try {
                Component anim = animator as Component;
                if (anim == null || !Bind()) return;
                Corpse c = Find(anim);
                if (c != null && !Intact(c)) {
                    Restore(c, false);
                    Drop(c);
                    c = null;
                }
                if (c == null) c = Create(anim);
                if (c == null) return;

                // Animation still on or player not dead means no real corpse; a non-local player
                // with animation already off is revived at once.
                if (c.Animation.enabled || !Dead(c)) {
                    Restore(c, false);
                    Component local = Local();
                    if (!c.Animation.enabled && local != null && !ReferenceEquals(c.Player, local))
                        Revive(c.Player, anim, true);
                    return;
                }

                // True only on the first down, so KillFx hears about each death once.
                bool fresh = !c.Down;
                Mark(c, true);
                Lighten(c);
                // Bones move to CorpseLayer only if Tick ran this frame or the one before.
                if (Time.frameCount - _tickFrame <= 1) Switch(c);
                if (_kickFrame == Time.frameCount) Kick(c, _kick);
                if (fresh && KillFx.Wanted)
                    KillFx.OnCorpse(c.Root.position, Actor(c.Player), c.Player.GetInstanceID(), ReferenceEquals(c.Player, Local()));
            }
            catch (Exception ex) {
                Warn(ex);
            }
            finally {
                _kickFrame = -1;
            }
        }

        public static void OnRevive(object animator) {
            try {
                Component anim = animator as Component;
                Corpse c = anim == null ? null : Find(anim);
                // Pose is reset only if the corpse was down, matching the check in OnSpawn.
                if (c != null) Restore(c, c.Down);
            }
            catch (Exception ex) {
                Warn(ex);
            }
        }

        public static void OnSpawn(object player) {
            // These two run outside the try, so their exceptions reach the caller.
            Blood.OnSpawn(player);
            Streak.OnSpawn(player);
            try {
                Component spawned = player as Component;
                if (spawned == null) return;
                for (int i = 0; i < Corpses.Count; i++) {
                    if (ReferenceEquals(Corpses[i].Player, spawned)) Restore(Corpses[i], Corpses[i].Down);
                }
            }
            catch (Exception ex) {
                Warn(ex);
            }
        }

        /// <summary>
        /// Restores layers and collision modes in reverse, then forgets all records; Bind results,
        /// revive counts and _nextPoll carry over.
        /// </summary>
        public static void Reset() {
            for (int i = Corpses.Count - 1; i >= 0; i--) {
                try { Restore(Corpses[i], false); } catch (Exception ex) { Warn(ex); }
            }
            Corpses.Clear();
            ByBody.Clear();
            Swings.Clear();
            _missed.Clear();
            _netOff = false;
            _swingAt = -100f;
            _down = 0;
            _local = null;
            _logged = false;
        }

        public static void Tick() {
            _tickFrame = Time.frameCount;
            // Unscaled time keeps the poll at every 0.25 s whatever the time scale is.
            bool poll = Time.unscaledTime >= _nextPoll;
            if (poll) _nextPoll = Time.unscaledTime + PollEvery;

            if (Corpses.Count > 0) {
                float now = Time.time;
                for (int i = Corpses.Count - 1; i >= 0; i--) {
                    Corpse c = Corpses[i];
                    try {
                        if (c.Animator == null) {
                            Restore(c, false);
                            Drop(c);
                            continue;
                        }
                        if (!c.Down) continue;
                        // Dead is only read on poll frames; the && binds first, so animation off
                        // with a dead player keeps the corpse.
                        if (c.Animation == null || c.Animation.enabled || poll && !Dead(c)) {
                            Restore(c, true);
                            continue;
                        }
                        // A root 150 below StartY freezes every bone as kinematic; the corpse
                        // stays Down and Wake can free it again.
                        if (poll && c.Root != null && c.Root.position.y < c.StartY - LostBelow) {
                            for (int b = 0; b < c.Bodies.Length; b++) {
                                if (c.Bodies[b] != null) c.Bodies[b].isKinematic = true;
                            }
                            continue;
                        }
                        if (now - c.Pushed > AwakeFor) continue;
                        for (int b = 0; b < c.Bodies.Length; b++) {
                            Rigidbody body = c.Bodies[b];
                            if (body == null || body.isKinematic) continue;
                            Vector3 velocity = body.velocity;
                            // A bone at speed 100 is scaled back to 82.2 in its own direction.
                            if (velocity.sqrMagnitude > MaxSpeed * MaxSpeed) body.velocity = velocity.normalized * MaxSpeed;
                        }
                    }
                    catch (Exception ex) {
                        // A corpse that throws is restored and dropped so it cannot throw every
                        // frame.
                        Warn(ex);
                        try { Restore(c, false); } catch (Exception inner) { Warn(inner); }
                        Drop(c);
                    }
                }
            }

            if (poll && !_netOff && Bind() && _players != null) {
                try {
                    CatchLivingRagdolls();
                }
                catch (Exception ex) {
                    _netOff = true;
                    Debug.LogWarning("[CCNetcode] revive net off until the next battle: " + ex.Message);
                }
            }

            if (Swings.Count > 0) {
                try { Due(); } catch (Exception ex) { Warn(ex); }
            }
        }

        /// <summary>
        /// Cached; the Unity null test sends a destroyed cached player back to the manager for a
        /// fresh one.
        /// </summary>
        private static Component Local() {
            if (_local != null) return _local;
            object manager = _managerInstance.Invoke(null, null);
            if (manager == null || manager is UnityEngine.Object && (UnityEngine.Object)manager == null) return null;
            _local = _localPlayer.GetValue(manager) as Component;
            return _local;
        }

        private static IDictionary Players(out object local) {
            local = null;
            object manager = _managerInstance.Invoke(null, null);
            if (manager == null || manager is UnityEngine.Object && (UnityEngine.Object)manager == null) return null;
            local = _localPlayer.GetValue(manager);
            return _players.GetValue(manager) as IDictionary;
        }

        // A living player whose animation stays off on two polls in a row is brought back.
        private static void CatchLivingRagdolls() {
            if (_ressurrect == null || _animatorType == null || !Bind()) return;
            object local;
            IDictionary players = Players(out local);
            // Without a battle or a local player the counts are cleared, so misses must be seen
            // again from zero.
            if (players == null || players.Count == 0 || local as Component == null) {
                _missed.Clear();
                return;
            }
            _stale.Clear();
            // Ids still in _stale after the loop were not limp this poll and are forgotten, so
            // only consecutive polls count.
            foreach (int id in _missed.Keys) _stale.Add(id);

            foreach (object entry in players.Values) {
                Component player = entry as Component;
                if (player == null || ReferenceEquals(player, local) || (bool)_deadFlag.GetValue(player)) continue;
                if (_guestFlag != null && (bool)_guestFlag.GetValue(player)) continue;
                if (KillFx.Wanted) KillFx.SeenAlive(player.GetInstanceID());
                Component anim = player.GetComponent(_animatorType);
                Animation animation = anim == null ? null : anim.GetComponent<Animation>();
                if (animation == null || animation.enabled) continue;
                int id = player.GetInstanceID();
                int missed;
                _missed.TryGetValue(id, out missed);
                _stale.Remove(id);
                // First limp poll stores 1; the second reaches MissedPolls (2) and revives.
                missed++;
                if (missed < MissedPolls) {
                    _missed[id] = missed;
                } else {
                    _missed.Remove(id);
                    Revive(player, anim, false);
                }
            }
            for (int i = 0; i < _stale.Count; i++) _missed.Remove(_stale[i]);
        }

        /// <summary>
        /// Calls Ressurrect then Refresh when present; late marks calls from OnRagdoll, the rest
        /// come from the poll. Log lines stop at 20, and the 20th says so.
        /// </summary>
        private static void Revive(Component player, Component animator, bool late) {
            if (_ressurrect == null || animator == null) return;
            _ressurrect.Invoke(animator, null);
            if (_refresh != null) _refresh.Invoke(animator, null);
            if (late) _revivedLate++;
            else _revivedPolled++;
            if (_reviveLines >= MaxReviveLines) return;
            _reviveLines++;
            Debug.Log("[CCNetcode] revived a living body left a ragdoll: " + Who(player)
                + (late ? ", the death sequence outlived the death" : ", seen on two polls")
                + (_reviveLines == MaxReviveLines ? "; the last such line this session, console \"bodies\" counts on" : ""));
        }

        /// <summary>
        /// Returns -1 when the id field is missing, not an int or throws.
        /// </summary>
        private static int Actor(Component player) {
            try {
                object id = _playerIdField == null || player == null ? null : _playerIdField.GetValue(player);
                return id is int ? (int)id : -1;
            }
            catch (Exception) {
                return -1;
            }
        }

        private static string Who(Component player) {
            object id = _playerIdField == null || player == null ? null : _playerIdField.GetValue(player);
            object name = _playerName == null || player == null ? null : _playerName.GetValue(player);
            return string.Concat("actor ", id ?? "?", " ", name ?? "?");
        }

        /// <summary>
        /// Console text: revive counts, then one line per remote player with state, animation, bone
        /// freedom and layer.
        /// </summary>
        public static string Report() {
            StringBuilder sb = new StringBuilder("[CCNetcode] bodies: revived ")
                .Append(_revivedLate + _revivedPolled).Append(" this session (")
                .Append(_revivedLate).Append(" after a late death sequence, ")
                .Append(_revivedPolled).Append(" by the poll)");
            if (!Bind() || _players == null || _animatorType == null) return sb.Append("; the net is off").ToString();
            if (_netOff) sb.Append("; the poll is off until the next battle");
            object local;
            IDictionary players = Players(out local);
            if (players == null) return sb.Append("; no battle").ToString();

            foreach (object entry in players.Values) {
                Component player = entry as Component;
                if (player == null || ReferenceEquals(player, local)) continue;
                bool dead = (bool)_deadFlag.GetValue(player);
                bool guest = _guestFlag != null && (bool)_guestFlag.GetValue(player);
                Component anim = player.GetComponent(_animatorType);
                Animation animation = anim == null ? null : anim.GetComponent<Animation>();
                Corpse c = anim == null ? null : Find(anim);
                sb.Append("\n  ").Append(Who(player))
                    .Append(guest ? ": guest" : dead ? ": dead" : ": alive")
                    .Append(animation == null ? ", no animation" : animation.enabled ? ", animated" : ", ragdoll")
                    .Append(c == null || c.Root == null ? "" : c.Root.isKinematic ? ", bones still" : ", bones loose")
                    .Append(c != null && c.Down ? ", layer 9" : "");
                // Flags a living non-guest player whose animation is off.
                if (!dead && !guest && animation != null && !animation.enabled) sb.Append("  <- a corpse that runs");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gatekeeper for every push: the corpse must be down and limp, within the frame's 16
        /// pushes and in range of the eye.
        /// </summary>
        private static bool Accept(Corpse c) {
            if (!c.Down || c.Animation == null || c.Animation.enabled || c.Root == null) return false;
            // The first call each frame resets the count and picks the eye: world camera, else
            // local player, else this corpse's root, which gives distance zero.
            if (_pushFrame != Time.frameCount) {
                _pushFrame = Time.frameCount;
                _pushes = 0;
                Camera camera = HitboxView.WorldCamera();
                Component local = camera == null ? Local() : null;
                _eye = camera != null ? camera.transform.position : local != null ? local.transform.position : c.Root.position;
            }
            if (_pushes >= MaxPushes) return false;
            float now = Time.time;
            bool awake = now - c.Pushed <= AwakeFor;
            float distSq = (_eye - c.Root.position).sqrMagnitude;
            if (distSq > FarSq) return false;
            if (!awake && distSq > NearSq) {
                int awakeCount = 0;
                // Counts all awake downed corpses regardless of distance.
                for (int i = 0; i < Corpses.Count; i++) {
                    if (Corpses[i].Down && now - Corpses[i].Pushed <= AwakeFor) awakeCount++;
                }
                if (awakeCount >= MaxAwake) return false;
            }
            _pushes++;
            return true;
        }

        /// <summary>
        /// Unfreezes and wakes each bone, and at most every 0.25 s writes now plus one second into
        /// each force's lastKinematic; Pushed always becomes now.
        /// </summary>
        private static void Wake(Corpse c) {
            float now = Time.time;
            bool stamp = now - c.Stamped > PollEvery;
            object until = stamp ? (object)(DateTime.Now.Ticks + StampTicks) : null;
            for (int i = 0; i < c.Bodies.Length; i++) {
                Rigidbody body = c.Bodies[i];
                if (body == null) continue;
                if (body.isKinematic) body.isKinematic = false;
                body.WakeUp();
                if (stamp && c.Forces[i] != null) _lastKinematic.SetValue(c.Forces[i], until);
            }
            if (stamp) c.Stamped = now;
            c.Pushed = now;
        }

        /// <summary>
        /// Bullet impulse by weapon type; 0 for types 1, 2, 5, 12 and anything 100 or more, which
        /// OnBullet then skips. Type 7 gives 440 × 1.37 = 602.8.
        /// </summary>
        private static float Impulse(int type) {
            switch (type) {
                case 3: return 120f;
                case 4: return 100f;
                case 6: return 70f;
                case 7: return 440f;
                case 10: return 480f;
                case 1:
                case 2:
                case 5:
                case 12:
                    return 0f;
                default:
                    return type >= 100 ? 0f : 100f;
            }
        }

        // Part of the impulse goes to the bone that was hit, the rest moves the whole body; both are capped
        // per fixed step.
        private static void Apply(Corpse c, int index, Vector3 point, Vector3 boneDir, Vector3 bodyDir, float impulse, float boneCap) {
            Rigidbody hit = c.Bodies[index];
            if (hit == null || c.Mass <= 0f) return;
            Wake(c);
            // Budgets reset at each new fixed step, so several hits in one step share MaxSpeed and
            // BodyStep.
            if (c.BudgetStep != Time.fixedTime) {
                c.BudgetStep = Time.fixedTime;
                c.BodyPending = 0f;
                for (int i = 0; i < c.Pending.Length; i++) c.Pending[i] = 0f;
            }
            // Example: impulse 164.4, bone mass 2, at rest: 164.4 × 0.4 / 2 = 32.88, under 47.95
            // and 82.2, so the bone gets 65.76 of impulse.
            float headroom = MaxSpeed - Vector3.Dot(hit.velocity, boneDir) - c.Pending[index];
            float boneSpeed = Mathf.Min(impulse * (1f - BodyShare) / hit.mass, boneCap, headroom);
            if (boneSpeed > 0f) {
                c.Pending[index] += boneSpeed;
                hit.AddForceAtPosition(boneDir * (boneSpeed * hit.mass), point, ForceMode.Impulse);
            }
            // Continuing: 164.4 - 65.76 = 98.64 goes to the body; a negative headroom counts as
            // zero, so the whole impulse moves on.
            float rest = impulse - Mathf.Max(boneSpeed, 0f) * hit.mass;
            if (rest <= 0f) return;
            // With total mass 20 that is 4.932, also capped by BodyStep's remainder and the root's
            // headroom along bodyDir.
            float bodySpeed = Mathf.Min(rest / c.Mass, BodyStep - c.BodyPending, MaxSpeed - Vector3.Dot(c.Root.velocity, bodyDir));
            if (bodySpeed <= 0f) return;
            c.BodyPending += bodySpeed;
            Vector3 change = bodyDir * bodySpeed;
            for (int i = 0; i < c.Bodies.Length; i++) {
                Rigidbody body = c.Bodies[i];
                if (body != null && !body.isKinematic) body.AddForce(change, ForceMode.VelocityChange);
            }
        }

        private static void Push(Vector3 start, Vector3 end, float impulse) {
            Vector3 dir = end - start;
            float length = dir.magnitude;
            if (length < 0.01f) return;
            dir /= length;
            RaycastHit hit;
            // Only the corpse layer is tested, 0.5 past the end so a bone at the end point is
            // still hit.
            if (!Physics.Raycast(start, dir, out hit, length + 0.5f, CorpseMask)) return;
            Rigidbody body = hit.rigidbody;
            Corpse c;
            if (body == null || !ByBody.TryGetValue(body.GetInstanceID(), out c) || !Accept(c)) return;
            int index = Array.IndexOf(c.Bodies, body);
            if (index < 0) return;
            Apply(c, index, hit.point, dir, Along(dir, 0.3f), impulse, MaxStep);
        }

        /// <summary>
        /// Drops a downward part, adds lift and normalizes: (1, 0, 0) with 0.3 gives about (0.958,
        /// 0.287, 0); straight down gives up.
        /// </summary>
        private static Vector3 Along(Vector3 dir, float lift) {
            if (dir.y < 0f) dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return Vector3.up;
            return (dir.normalized + Vector3.up * lift).normalized;
        }

        public static void OnBullet(object shot, object shooter) {
            if (_down == 0 || shot == null) return;
            try {
                Component from = shooter as Component;
                if (from == null || !Bind()) return;
                int type = Convert.ToInt32(_weaponType.Invoke(shot, null));
                float force = Impulse(type) * Pace;
                if (force <= 0f) return;
                // Remote shooters shoot from 5.5 above their position; the local one from the main
                // camera when it exists.
                Vector3 eye = from.transform.position + Vector3.up * EyeHeight;
                if (ReferenceEquals(from, Local())) {
                    Camera camera = Camera.main;
                    if (camera != null) eye = camera.transform.position;
                    if (type == ShotGun) {
                        Ends.Clear();
                        // A local shotgun splits its force evenly over pellet ends; 602.8 over 8
                        // pellets is 75.35 each.
                        if (Pellets.CopyEnds(shot, Ends) > 0) {
                            float each = force / Ends.Count;
                            for (int i = 0; i < Ends.Count; i++) Push(eye, Ends[i], each);
                            return;
                        }
                    }
                }
                // Otherwise one push runs from the eye to the shot's origin.
                Push(eye, (Vector3)_origin.Invoke(shot, null), force);
            }
            catch (Exception ex) {
                Warn(ex);
            }
        }

        public static void OnSwing(Ray ray, int type, int distance) {
            try {
                if (!Bind()) return;
                // A distance of zero or less falls back to SwingReach (14).
                Strike(ray.origin, ray.direction, distance > 0 ? distance : SwingReach, type == TwoHanded);
            }
            catch (Exception ex) {
                Warn(ex);
            }
        }

        public static void OnMelee(object shot, object attacker) {
            if (shot == null) return;
            try {
                Component from = attacker as Component;
                if (from == null || !Bind() || _launchMode == null) return;
                // Only shots in launch mode 1 from a non-local attacker are queued, up to 8 at a
                // time.
                if (Convert.ToInt32(_launchMode.Invoke(shot, null)) != LaunchMode) return;
                if (ReferenceEquals(from, Local())) return;
                if (Swings.Count >= MaxSwings) return;
                Vector3 dir;
                if (_hasDirection != null && (bool)_hasDirection.Invoke(shot, null))
                    dir = ((Vector3)_normal.Invoke(shot, null)).normalized;
                else
                    dir = (from.transform.forward + Vector3.down * 0.35f).normalized;
                // A zero direction normalizes to zero and is dropped here.
                if (dir.sqrMagnitude < 0.5f) return;
                PendingSwing swing;
                swing.From = from;
                swing.Dir = dir;
                swing.Type = _weaponType.Invoke(shot, null);
                swing.At = Time.time + SwingDelay;
                Swings.Add(swing);
            }
            catch (Exception ex) {
                Warn(ex);
            }
        }

        private static void Due() {
            float now = Time.time;
            // Reverse order keeps RemoveAt safe; swings whose attacker is gone or dead are
            // discarded without striking.
            for (int i = Swings.Count - 1; i >= 0; i--) {
                PendingSwing swing = Swings[i];
                if (now < swing.At) continue;
                Swings.RemoveAt(i);
                if (swing.From == null || (bool)_deadFlag.GetValue(swing.From)) continue;
                Strike(swing.From.transform.position + Vector3.up * EyeHeight, swing.Dir, Reach(swing.From, swing.Type),
                    Convert.ToInt32(swing.Type) == TwoHanded);
            }
        }

        /// <summary>
        /// Weapon Distance is used only strictly between 5 and 30; anything else, or an exception,
        /// gives 14.
        /// </summary>
        private static float Reach(Component from, object type) {
            try {
                if (_weaponByType != null && _distance != null) {
                    object weapon = _weaponByType.Invoke(from, new object[] { type });
                    if (weapon != null) {
                        float distance = (float)_distance.Invoke(weapon, null);
                        if (distance > 5f && distance < 30f) return distance;
                    }
                }
            }
            catch (Exception) {
                return SwingReach;
            }
            return SwingReach;
        }

        // Up to three bodies inside the swing's capsule are struck, each at the bone nearest the swing line.
        private static void Strike(Vector3 eye, Vector3 dir, float reach, bool two) {
            _swingAt = Time.time;
            _swingEye = eye;
            _swingDir = dir;
            _swingReach = reach;
            _swingTwo = two;
            if (_down == 0) return;

            // Reach 14 gives far 11.5: a capsule from 2.5 to 11.5 along dir with radius 2.5,
            // covering the line out to 14.
            float far = Mathf.Max(reach - SwingRadius, SwingRadius);
            int count = Physics.OverlapCapsuleNonAlloc(eye + dir * SwingRadius, eye + dir * far, SwingRadius, Found, CorpseMask,
                QueryTriggerInteraction.Ignore);
            int struck = 0;
            for (int i = 0; i < count; i++) {
                Collider collider = Found[i];
                // Slots are cleared as read so the shared buffer holds no stale colliders.
                Found[i] = null;
                if (collider == null) continue;
                Rigidbody body = collider.attachedRigidbody;
                Corpse c;
                if (body == null || !ByBody.TryGetValue(body.GetInstanceID(), out c)) continue;
                int bone = Array.IndexOf(c.Bodies, body);
                if (bone < 0) continue;
                float along = Mathf.Clamp(Vector3.Dot(body.worldCenterOfMass - eye, dir), 0f, reach);
                Vector3 onLine = eye + dir * along;
                Vector3 point = collider.ClosestPointOnBounds(onLine);
                float distSq = (point - onLine).sqrMagnitude;
                int slot = -1;
                for (int s = 0; s < struck; s++) {
                    if (ReferenceEquals(_hitCorpse[s], c)) {
                        slot = s;
                        break;
                    }
                }
                if (slot < 0) {
                    // A fourth distinct corpse is ignored; bones of corpses already slotted still
                    // compete for nearest.
                    if (struck >= MaxStruck) continue;
                    slot = struck++;
                    _hitCorpse[slot] = c;
                    _hitDist[slot] = float.MaxValue;
                }
                if (distSq < _hitDist[slot]) {
                    _hitDist[slot] = distSq;
                    _hitBone[slot] = bone;
                    _hitPoint[slot] = point;
                }
            }

            Vector3 push = Along(dir, SwingLift);
            for (int s = 0; s < struck; s++) {
                Corpse c = _hitCorpse[s];
                _hitCorpse[s] = null;
                Vector3 point = _hitPoint[s];
                // Skipped only when both the line to the point and the one 1.5 above it are
                // blocked.
                if (Physics.Linecast(eye, point, WorldMask) && Physics.Linecast(eye, point + Vector3.up * BlastSight, WorldMask)) continue;
                if (Accept(c)) Apply(c, _hitBone[s], point, push, push, two ? SwingTwo : SwingOne, SwingStep);
            }
        }

        /// <summary>
        /// Rockets use 30; others use weapon Distance × 1.5 when strictly between 1 and 100, else
        /// 20; Blast.PushRadius gets the last word.
        /// </summary>
        private static float Radius(object shot, Component shooter, object type) {
            bool rocket = Convert.ToInt32(type) == Rocket;
            float radius = rocket ? 30f : BlastFallback;
            object weapon = null;
            try {
                if (shooter != null && _weaponByType != null) weapon = _weaponByType.Invoke(shooter, new object[] { type });
                if (!rocket && weapon != null && _distance != null) {
                    float scaled = (float)_distance.Invoke(weapon, null) * BlastSight;
                    if (scaled > 1f && scaled < 100f) radius = scaled;
                }
            }
            catch (Exception) {
                weapon = null;
            }
            return Blast.PushRadius(radius, shot, weapon);
        }

        public static void OnBlast(object shot, object shooter) {
            if (_down == 0 || shot == null) return;
            try {
                if (!Bind()) return;
                object type = _weaponType.Invoke(shot, null);
                Vector3 origin = (Vector3)_origin.Invoke(shot, null);
                Vector3 normal = (Vector3)_normal.Invoke(shot, null);
                float radius = Radius(shot, shooter as Component, type);
                // Bombs add 24.8655 at the centre, others 75.35.
                float speed = Convert.ToInt32(type) == Bomb ? 24.865501f : BlastSpeed;
                // Sight lines start 0.5 off the surface along its normal, or straight up when
                // there is none.
                Vector3 seen = origin + (normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up) * 0.5f;
                float reach = radius + BlastReach;
                float reachSq = reach * reach;
                // At most 8 corpses are pushed; pushed counts only corpses that passed every test.
                for (int pushed = 0, i = 0; i < Corpses.Count && pushed < MaxBlast; i++) {
                    Corpse c = Corpses[i];
                    if (!c.Down || c.Root == null) continue;
                    Vector3 root = c.Root.position;
                    if ((root - origin).sqrMagnitude > reachSq) continue;
                    if (Physics.Linecast(seen, root + Vector3.up * BlastSight, WorldMask) && Physics.Linecast(seen, root, WorldMask)) continue;
                    if (!Accept(c)) continue;
                    Wake(c);
                    for (int b = 0; b < c.Bodies.Length; b++) {
                        Rigidbody body = c.Bodies[b];
                        if (body == null || body.isKinematic) continue;
                        Vector3 offset = body.worldCenterOfMass - origin;
                        float distance = offset.magnitude;
                        if (distance >= reach) continue;
                        // Linear falloff: with reach 23, a bone 11.5 away gets half speed, 37.675
                        // for a non-bomb.
                        body.AddForce(Along(distance > 0.01f ? offset / distance : Vector3.up, BlastRise) * (speed * (1f - distance / reach)),
                            ForceMode.VelocityChange);
                    }
                    pushed++;
                }
            }
            catch (Exception ex) {
                Warn(ex);
            }
        }

        // The killing blow: a speed by how hard the hit was, or the swing's own push if a recent swing explains it.
        private static void Kick(Corpse c, Vector3 raw) {
            float size = raw.magnitude;
            if (size < 0.5f || c.Root == null) return;
            // Speed tiers by blow size: 4000 or more gives 38.36, 2000 gives 21.92, 1250 gives
            // 15.07, below that 9.59.
            float speed = Pace * (size >= 4000f ? 28f : size >= 2000f ? 16f : size >= 1250f ? 11f : 7f);
            Vector3 dir = Along(raw / size, size >= 4000f ? 0.8f : size >= 1250f ? BlastRise : 0.35f);
            // The comparison reads (size >= 1250) == _swingTwo, so a two-handed swing matches
            // blows of 1250 up to 2000, a one-handed swing anything under 1250, within one second.
            if (size < 2000f && size >= 1250f == _swingTwo && Time.time - _swingAt < SwingMemory) {
                Vector3 line = c.Root.position - _swingEye;
                float along = Vector3.Dot(line, _swingDir);
                if (along > -2f && along < _swingReach + 4f) {
                    // The root must lie within 7 of the swing line, from 2 behind the eye to 4
                    // past its reach.
                    if ((line - _swingDir * along).sqrMagnitude < 49f && FromSwinger(raw / size, line)) {
                        speed = Mathf.Max(speed, _swingTwo ? SwingKickTwo : SwingKickOne);
                        dir = Along(_swingDir, SwingLift);
                    }
                }
            }
            float rootY = c.Root.position.y;
            for (int i = 0; i < c.Bodies.Length; i++) {
                Rigidbody body = c.Bodies[i];
                if (body == null || body.isKinematic) continue;
                // Bones more than 0.1 above the root get 1.25 times the speed, which tips the body
                // over.
                body.AddForce(dir * (body.position.y > rootY + 0.1f ? speed * 1.25f : speed), ForceMode.VelocityChange);
            }
            c.Pushed = Time.time;
        }

        /// <summary>
        /// Compares directions on the horizontal plane; too short a vector counts as agreement,
        /// otherwise they must be within 60 degrees (cosine over 0.5).
        /// </summary>
        private static bool FromSwinger(Vector3 death, Vector3 line) {
            death.y = 0f;
            line.y = 0f;
            if (death.sqrMagnitude < 0.05f || line.sqrMagnitude < 1f) return true;
            return Vector3.Dot(death.normalized, line.normalized) > SwingAgree;
        }
    }
}

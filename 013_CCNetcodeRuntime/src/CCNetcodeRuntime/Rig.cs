/*
 * Keeps track of one shot controller's hands rig, reaching the game's own types through reflection
 * by name, and places a RigGuard on the Animation container that holds the weapon models. Ensure
 * is the entry point: it binds the reflected types once, allows at most one placement attempt
 * every two seconds, finds the container and hands it to the guard. The other members use cached
 * MethodInfo and FieldInfo handles to reset the reload model, keep the run or idle loop playing,
 * switch weapons for a camera cycle and build report lines. Counters and one-shot flags live in
 * static fields shared by all calls, and Reset clears most of them. Warnings are capped at sixteen
 * lines in total and four per cause.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Rig
    {
        private const string DrawClip = "WeaponChangeAnimation";
        /// <summary>
        /// Name of the ragdoll root; DescribeBodies counts rigidbodies with this name as bodies.
        /// </summary>
        private const string RootBone = "Bip01";
        /// <summary>
        /// Seconds of real time that must pass after an Ensure attempt before the next one.
        /// </summary>
        private const float RetryAfter = 2f;
        /// <summary>
        /// Cap on Log output until Reset; LogCause lines count toward it too.
        /// </summary>
        private const int MaxLines = 16;
        private const int LinesPerCause = 4;
        /// <summary>
        /// Upper bound, in milliseconds, for the wait that Cycle accepts.
        /// </summary>
        private const int MaxCycleMs = 10000;
        /// <summary>
        /// Number of MoveNext calls ZombieSwap makes synchronously before it hands the rest to a
        /// coroutine.
        /// </summary>
        private const int ZombieSteps = 2;

        /// <summary>
        /// The controller the current guard was placed for, compared by reference and never by
        /// value.
        /// </summary>
        private static object _controller;
        private static RigGuard _guard;
        private static float _nextTry;
        private static int _lines;
        private static int _reactivations;
        private static int _reposes;
        private static int _loops;
        /// <summary>
        /// Largest off distance passed to Tally, in thousandths of a unit.
        /// </summary>
        private static int _offMaxMu;
        /// <summary>
        /// Counts NoteShot calls made for the bound controller's object; callers compare stamps
        /// rather than read the value.
        /// </summary>
        private static int _shots;
        /// <summary>
        /// Set before the lookups run, so a failed lookup is not repeated; Reset does not clear it.
        /// </summary>
        private static bool _bound;
        private static bool _seen;
        private static bool _noContainer;
        private static bool _tauntReturn;
        private static bool _loopBound;
        private static bool _cycleBound;
        private static bool _shotNoteFailed;
        private static bool _zombieNow;
        private static Type _look;
        private static Type _animator;
        private static MethodInfo _resetModel;
        private static MethodInfo _index;
        private static MethodInfo _type;
        private static MethodInfo _system;
        private static MethodInfo _holder;
        private static MethodInfo _runLoop;
        private static MethodInfo _idleLoop;
        private static MethodInfo _setWeapon;
        private static MethodInfo _reloadCall;
        private static FieldInfo _isRunning;
        private static string _runClip;
        private static string _idleClip;

        /// <summary>
        /// Number of lines LogCause has let through for each cause key.
        /// </summary>
        private static readonly Dictionary<string, int> CauseLines = new Dictionary<string, int>();

        internal static void Ensure(object controller)
        {
            if (controller == null) return;
            _seen = true;
            // A destroyed guard compares equal to null under Unity's == operator, so the early
            // return only holds while the guard still exists.
            if (_guard != null && ReferenceEquals(controller, _controller)) return;
            float now = Time.realtimeSinceStartup;
            if (now < _nextTry) return;
            // The next attempt time is moved forward before the try block, so a throwing attempt
            // is also held back for two seconds.
            _nextTry = now + RetryAfter;
            try
            {
                Bind();
                Component body = controller as Component;
                if (body == null || _look == null) return;
                Component[] holders;
                Animation container = Hands(body, out holders);
                if (container == null)
                {
                    // The warning is written only the first time, but the flag is still set on
                    // every miss.
                    if (!_noContainer) Log("rig: no hands container under ShotController, holders=" + (holders == null ? 0 : holders.Length));
                    _noContainer = true;
                    return;
                }
                Transform owner = container.transform;
                RigGuard guard = owner.GetComponent<RigGuard>();
                // An existing guard on the container is reused, so repeated placement never stacks
                // components.
                if (guard == null) guard = owner.gameObject.AddComponent<RigGuard>();
                guard.Bind(container, controller);
                // Both fields are set before FirstLife runs, so anything it triggers already sees
                // the new guard and controller.
                _guard = guard;
                _controller = controller;
                guard.FirstLife();
            }
            catch (Exception e)
            {
                Log("rig: guard not placed: " + e.Message);
            }
        }

        private static void Bind()
        {
            if (_bound) return;
            _bound = true;
            _look = Game.Find("WeaponLook");
            _animator = Game.Find("ActorAnimator");
            // Only the overload that takes a Transform is accepted; if it is missing, ResetModel
            // always returns false.
            _resetModel = _animator == null ? null : _animator.GetMethod("ResetReloadWeaponAnimation", new[] { typeof(Transform) });
            if (_look == null || _resetModel == null) Log("rig: game types not found, guard off");
        }

        private static Animation Hands(Component body, out Component[] holders)
        {
            // Searches inactive children as well, and holders stays set for the caller's log even
            // when no container is found.
            holders = body.GetComponentsInChildren(_look, true);
            for (int i = 0; holders != null && i < holders.Length; i++)
            {
                Transform parent = holders[i] != null ? holders[i].transform.parent : null;
                // The container is the parent of the first holder that has an Animation component;
                // holders whose parent has none are skipped.
                Animation container = parent != null ? parent.GetComponent<Animation>() : null;
                if (container != null) return container;
            }
            return null;
        }

        public static Coroutine ZombieSwap(object controller, IEnumerator routine)
        {
            MonoBehaviour mb = (MonoBehaviour)controller;
            // The routine is started normally when the rig is visible, or when no container is
            // found and RigLive reports true.
            if (routine == null || RigLive(mb)) return mb.StartCoroutine(routine);
            bool alive = true;
            bool finished = false;
            Anim.Quiet = true;
            try
            {
                // The routine advances at most twice: MoveNext runs after each pass, and the loop
                // stops early once it returns false. With three yields, two steps run here and the
                // coroutine resumes from the third.
                for (int i = 0; i < ZombieSteps && alive != false; alive = routine.MoveNext(), i++) { }
                // Set only when the loop ended without a throw, so a throwing routine is neither
                // finished nor continued.
                finished = !alive;
            }
            catch (Exception exc)
            {
                alive = false;
                Debug.LogException(exc);
            }
            finally { Anim.Quiet = false; }
            // A routine that ran to its end here is reported once through TakeZombie.
            if (finished) _zombieNow = true;
            if (!alive) return null;
            return mb.StartCoroutine(routine);
        }

        private static bool RigLive(Component body)
        {
            try
            {
                Bind();
                // The guard's container is used only when the guard belongs to this same
                // controller; any other body is searched afresh.
                Transform container = _guard != null && ReferenceEquals(body, _controller) ? _guard.Container : null;
                if (container == null && _look != null)
                {
                    Component[] holders;
                    Animation fallback = Hands(body, out holders);
                    if (fallback != null) container = fallback.transform;
                }
                // A missing container counts as live, and so does any exception below, so callers
                // fall back to an ordinary coroutine start.
                return container == null || container.gameObject.activeInHierarchy;
            }
            catch (Exception) { return true; }
        }

        internal static bool TakeZombie()
        {
            // Read-and-clear, so each completed swap is reported to only one caller.
            bool v = _zombieNow;
            _zombieNow = false;
            return v;
        }

        private static void BindWeapon(object weapon)
        {
            // The accessors are bound from the runtime type of the first non-null weapon; if
            // get_Transform is missing, binding is tried again on every call.
            if (_holder != null || weapon == null) return;
            Type t = weapon.GetType();
            _holder = t.GetMethod("get_Transform", Type.EmptyTypes);
            _index = t.GetMethod("get_Index", Type.EmptyTypes);
            _type = t.GetMethod("get_Type", Type.EmptyTypes);
            _system = t.GetMethod("get_SystemName", Type.EmptyTypes);
        }

        internal static bool ResetModel(object controller)
        {
            // _resetModel stays null until Bind has run, through Ensure or RigLive, so calls made
            // before that return false.
            if (controller == null || _resetModel == null) return false;
            Component body = controller as Component;
            object weapon = Weapon.CurrentWeapon(controller);
            BindWeapon(weapon);
            if (body == null || weapon == null || _holder == null) return false;
            Component animator = body.GetComponent(_animator);
            Transform holder = _holder.Invoke(weapon, null) as Transform;
            if (animator == null || holder == null) return false;
            // Returns true only after the game's reset ran on this controller's animator with the
            // weapon's transform.
            _resetModel.Invoke(animator, new object[] { holder });
            return true;
        }

        internal static bool PosePending() { return _guard != null && _guard.Pending; }

        internal static void NoteShot(object animator)
        {
            try
            {
                Component a = animator as Component;
                Component b = _controller as Component;
                // Only shots from an animator on the same GameObject as the bound controller are
                // counted.
                if (a != null && b != null && a.gameObject == b.gameObject) _shots++;
            }
            catch (Exception exc)
            {
                // Only the first failure is logged; later ones return silently.
                if (_shotNoteFailed) return;
                _shotNoteFailed = true;
                Log("rig: shot not counted, a swing right after a spawn may be reset (" + exc.Message + ")");
            }
        }

        internal static int ShotStamp { get { return _shots; } }
        /// <summary>
        /// True when any shot was counted after the stamp was taken. The test is for any change,
        /// not for a larger value.
        /// </summary>
        internal static bool ShotSince(int stamp) { return _shots != stamp; }
        internal static void NoteTauntReturn() { _tauntReturn = true; }

        /// <summary>
        /// Read-and-clear flag, set by NoteTauntReturn.
        /// </summary>
        internal static bool TakeTauntReturn()
        {
            bool v = _tauntReturn;
            _tauntReturn = false;
            return v;
        }

        private static Component LoopAnimator(object controller)
        {
            Component body = controller as Component;
            Component animator = body != null && _animator != null ? body.GetComponent(_animator) : null;
            if (animator == null) return null;
            // Binding runs once per process, on the first call that finds an animator component,
            // and Reset does not repeat it.
            if (!_loopBound)
            {
                _loopBound = true;
                _isRunning = _animator.GetField("isRunning", BindingFlags.Public | BindingFlags.Instance);
                // The field is used only when it is a public instance bool, because readers cast
                // its value straight to bool.
                if (_isRunning != null && _isRunning.FieldType != typeof(bool)) _isRunning = null;
                _runLoop = _animator.GetMethod("RunWeaponAnimation", new[] { typeof(Animation) });
                _idleLoop = _animator.GetMethod("IdleWeaponAnimation", new[] { typeof(Animation) });
                // Clip names are read from static string fields of another game type and may each
                // be null on their own, so callers check them separately.
                _runClip = GameString("憦");
                _idleClip = GameString("憧");
                if (_isRunning == null || _runLoop == null || _idleLoop == null)
                    Log("rig: loop methods not bound, a new life stays at rest and a taunt's return at the draw end");
            }
            // Null means the loop handles are unbound even when the component exists, and every
            // loop helper treats it that way.
            if (_isRunning == null || _runLoop == null || _idleLoop == null) return null;
            return animator;
        }

        private static string GameString(string field)
        {
            try
            {
                Type anim = Game.Find("扸");
                FieldInfo fi = anim != null ? anim.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
                // Returns null when the type or field is missing, when the value is not a string,
                // or on any exception.
                return fi != null ? fi.GetValue(null) as string : null;
            }
            catch (Exception) { return null; }
        }

        internal static bool LoopBound(object controller) { return LoopAnimator(controller) != null; }

        internal static int IsRunning(object controller)
        {
            Component animator = LoopAnimator(controller);
            if (animator == null) return -1;
            // Returns -1 when unbound, otherwise 1 for running and 0 for idle.
            return (bool)_isRunning.GetValue(animator) ? 1 : 0;
        }

        /// <summary>
        /// LoopAnimator is called only for its binding side effect; the result can be null.
        /// </summary>
        internal static string IdleClip(object controller) { LoopAnimator(controller); return _idleClip; }

        internal static bool LoopPlaying(object controller, Animation rig)
        {
            if (rig == null || LoopAnimator(controller) == null || _idleClip == null || _runClip == null) return false;
            // A clip counts as playing when its state is enabled with a weight above 0.01.
            return On(rig[_idleClip]) || On(rig[_runClip]);
        }

        private static bool On(AnimationState state)
        {
            return state != null && state.enabled && state.weight > 0.01f;
        }

        internal static string AssertLoop(object controller, Animation rig, out int running)
        {
            // Stays -1 when the rig is null or the loop is unbound; in that case the method
            // returns null without invoking anything.
            running = -1;
            Component animator = rig != null ? LoopAnimator(controller) : null;
            if (animator == null) return null;
            bool want = (bool)_isRunning.GetValue(animator);
            running = want ? 1 : 0;
            string wanted = want ? _runClip : _idleClip;
            string other = want ? _idleClip : _runClip;
            if (wanted != null && other != null)
            {
                AnimationState mine = rig[wanted];
                AnimationState theirs = rig[other];
                // "missing" means the rig has no state for the clip the running flag calls for, so
                // the game's loop method is not called.
                if (mine == null) return "missing";
                if (mine.enabled && mine.weight > 0.01f)
                {
                    // The loop is left alone only while the wanted clip plays and the other clip
                    // is absent or disabled. A disabled wanted clip, or an enabled other clip,
                    // falls through to a restart.
                    if (theirs == null || !theirs.enabled) return "kept";
                }
            }
            (want ? _runLoop : _idleLoop).Invoke(animator, new object[] { rig });
            return want ? "run" : "idle";
        }

        internal static string Clips(Animation rig)
        {
            if (rig == null) return "?";
            StringBuilder sb = new StringBuilder();
            foreach (AnimationState s in rig)
            {
                if (s == null || !s.enabled || s.weight <= 0.01f) continue;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(s.name);
            }
            // "?" for a null rig, "-" when no clip is enabled with weight.
            return sb.Length == 0 ? "-" : sb.ToString();
        }

        internal static void Tally(bool reposed, float offUnits, bool loopRestarted)
        {
            _reactivations++;
            if (reposed) _reposes++;
            if (loopRestarted) _loops++;
            // An off distance of 0.0042 units gives 4, since the int cast drops 4.2's fraction;
            // negative values become 0.
            int mu = (int)Mathf.Clamp(offUnits * 1000f, 0f, 1000000f);
            if (mu > _offMaxMu) _offMaxMu = mu;
        }

        internal static void Counters(out int reposes, out int offMaxMu, out int loops)
        {
            reposes = _reposes;
            offMaxMu = _offMaxMu;
            loops = _loops;
        }

        internal static string CounterText()
        {
            return "reactivations=" + _reactivations + " reposes=" + _reposes + " loops=" + _loops + " off_max_mu=" + _offMaxMu;
        }

        internal static void Log(string line)
        {
            // After sixteen lines, Log stays silent until Reset.
            if (_lines >= MaxLines) return;
            _lines++;
            Debug.LogWarning("[CCNetcode] " + line);
        }

        internal static void LogCause(string cause, string line)
        {
            int seen;
            // A missing key leaves seen at 0. The per-cause count grows even when the global cap
            // has already silenced Log.
            CauseLines.TryGetValue(cause, out seen);
            if (seen >= LinesPerCause) return;
            CauseLines[cause] = seen + 1;
            Log(line);
        }

        /// <summary>
        /// Bindings, the shot counter and the shot-note failure flag survive a Reset; only
        /// placement state, counters, flags and log caps are cleared.
        /// </summary>
        internal static void Reset()
        {
            _controller = null;
            _guard = null;
            _nextTry = 0f;
            _lines = 0;
            _seen = false;
            _noContainer = false;
            _tauntReturn = false;
            _zombieNow = false;
            _reactivations = 0;
            _reposes = 0;
            _loops = 0;
            _offMaxMu = 0;
            CauseLines.Clear();
        }

        public static string Report()
        {
            if (_guard != null) return _guard.Describe();
            // ReferenceEquals looks past Unity's overloaded null check, telling a destroyed guard
            // apart from one that was never placed.
            string why = !ReferenceEquals(_guard, null) ? "guard gone with its object" : _seen ? "ShotController seen, hands container not found" : "no ShotController seen yet";
            return "rig: no guard (" + why + ")";
        }

        internal static bool Cycle(object[] args)
        {
            // Only args[2] and args[3] are read; the first two entries are ignored.
            string became = args.Length > 2 && args[2] != null ? args[2].ToString().Trim().ToLowerInvariant() : "";
            string whenText = args.Length > 3 && args[3] != null ? args[3].ToString().Trim().ToLowerInvariant() : "";
            bool reload = became == "r";
            bool fresh = whenText == "fresh";
            int slot = 0;
            int wait = 0;
            // Either "r" or a slot from 1 to 7. For example "3" with "250" gives slot 3, with the
            // camera turned off 0.25 s later.
            bool wellFormed = reload || int.TryParse(became, out slot) && slot >= 1 && slot <= 7;
            // "fresh" is refused together with "r"; otherwise the wait must be 0 to MaxCycleMs
            // milliseconds.
            bool whenOk = fresh ? !reload : int.TryParse(whenText, out wait) && wait >= 0 && wait <= MaxCycleMs;
            if (!wellFormed || !whenOk)
            {
                Say("usage: rig cycle <slot 1-7|r> <ms 0-" + MaxCycleMs + ">, or rig cycle <slot 1-7> fresh");
                return false;
            }
            Transform camera;
            string refused = CycleRefusal(out camera);
            Component body = _controller as Component;
            RigCycle cycle = body != null ? body.GetComponent<RigCycle>() : null;
            if (refused == null && cycle != null && cycle.Busy) refused = "a cycle is already running";
            if (refused == null && body == null) refused = "no ShotController";
            if (refused != null) { Say("refused, " + refused); return false; }
            // Without fresh, the weapon switch or reload happens now, before the cycle starts.
            // With fresh, only the slot goes to the cycle.
            if (!fresh && !Act(slot, reload)) return false;
            // One RigCycle per controller object is added once and reused, and its Busy flag
            // refuses overlapping cycles.
            if (cycle == null) cycle = body.gameObject.AddComponent<RigCycle>();
            cycle.Begin(camera, _guard, _controller as Behaviour, slot, fresh, Time.realtimeSinceStartup + wait / 1000f);
            Say((reload ? "reload" : "slot " + slot) + (fresh ? ", switched while the camera is off" : ", camera off in " + wait + " ms"));
            // False is returned on every path, after success as well as after refusal.
            return false;
        }

        /// The object a camera walk deactivates, or why there is nothing to walk.
        internal static string CycleRefusal(out Transform camera)
        {
            camera = null;
            Transform container = _guard != null ? _guard.Container : null;
            if (container == null) return "no guard";
            Behaviour body = _controller as Behaviour;
            if (body == null || !body.enabled || !body.gameObject.activeInHierarchy || !container.gameObject.activeInHierarchy) return "dead or the camera is off";
            if (Weapon.IsTaunt(_controller)) return "in a taunt";
            // Walks up from the container's parent to the first ancestor carrying a Camera that is
            // not named "WeaponCamera".
            for (Transform up = container.parent; up != null && camera == null; up = up.parent)
            {
                if (up.GetComponent<Camera>() != null && up.name != "WeaponCamera") camera = up;
            }
            // Without such an ancestor, the container's direct parent is the object to deactivate.
            if (camera == null) camera = container.parent;
            return camera == null ? "no camera object" : null;
        }

        internal static bool Act(int slot, bool reload)
        {
            try
            {
                object weapon = _controller != null ? Weapon.CurrentWeapon(_controller) : null;
                if (weapon == null) { Say("no weapon in hand"); return false; }
                if (!_cycleBound)
                {
                    _cycleBound = true;
                    // Bound on the first call only, against the controller's runtime type, and not
                    // repeated after Reset.
                    _setWeapon = _controller.GetType().GetMethod("SetWeapon", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(int) }, null);
                    // Reload is searched up the base-type chain, declared-only at each level, and
                    // must take exactly the runtime type of the weapon held on that first call.
                    for (Type t = _controller.GetType(); t != null && _reloadCall == null; t = t.BaseType)
                        _reloadCall = t.GetMethod("Reload", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new[] { weapon.GetType() }, null);
                }
                MethodInfo call = reload ? _reloadCall : _setWeapon;
                if (call == null) { Say((reload ? "ShotController.Reload" : "ShotController.SetWeapon") + " not bound"); return false; }
                call.Invoke(_controller, reload ? new object[] { weapon } : new object[] { slot });
                return true;
            }
            catch (Exception e) { Say("failed: " + (e.InnerException != null ? e.InnerException.Message : e.Message)); return false; }
        }

        internal static void Say(string line)
        {
            // Unlike Log, these lines are not capped.
            Debug.Log("[CCNetcode] rig cycle: " + line);
        }

        internal static string DescribeWeapon(object controller)
        {
            object weapon = Weapon.CurrentWeapon(controller);
            BindWeapon(weapon);
            if (weapon == null || _holder == null) return "weapon none";
            Transform holder = _holder.Invoke(weapon, null) as Transform;
            // The system name also selects the skin child under the holder below; "?" when the
            // accessor is unbound.
            string system = _system != null ? Convert.ToString(_system.Invoke(weapon, null)) : "?";
            StringBuilder sb = new StringBuilder();
            sb.Append("weapon idx=").Append(_index != null ? Convert.ToString(_index.Invoke(weapon, null)) : "?");
            sb.Append(" type=").Append(_type != null ? Convert.ToString(_type.Invoke(weapon, null)) : "?");
            sb.Append(" system=").Append(system);
            sb.Append(" holder=").Append(holder != null ? holder.name : "none");
            Transform skin = null;
            if (holder != null)
            {
                for (int i = 0; i < holder.childCount; i++)
                {
                    // The skin is the first direct child of the holder whose name equals the
                    // weapon's system name.
                    if (holder.GetChild(i).name == system)
                    {
                        skin = holder.GetChild(i);
                        break;
                    }
                }
            }
            sb.Append(" skin_clips=");
            Animation rig = skin != null ? skin.GetComponent<Animation>() : null;
            if (rig == null) sb.Append("none");
            else
            {
                int n = 0;
                foreach (AnimationState s in rig)
                {
                    // Lists the states the Animation reports as playing, not those filtered by
                    // weight as Clips does.
                    if (!rig.IsPlaying(s.name)) continue;
                    if (n++ > 0) sb.Append(',');
                    sb.Append(s.name);
                }
                if (n == 0) sb.Append('-');
            }
            int on = 0, all = 0;
            if (skin != null) Count(skin, ref on, ref all);
            // Shown as visible renderers over all renderers, for example "visible=3/5".
            sb.Append(" visible=").Append(on).Append('/').Append(all);
            int strays = 0;
            Component body = controller as Component;
            Component[] holders = body != null && _look != null ? body.GetComponentsInChildren(_look, true) : null;
            if (holders != null)
            {
                for (int i = 0; i < holders.Length; i++)
                {
                    // Holders other than the current weapon's are counted as strays, and only
                    // their visible renderers add to the total.
                    if (holders[i] == null || ReferenceEquals(holders[i].transform, holder)) continue;
                    int strayOn = 0, strayAll = 0;
                    Count(holders[i].transform, ref strayOn, ref strayAll);
                    strays += strayOn;
                }
            }
            sb.Append(" strays=").Append(strays);
            return sb.ToString();
        }

        private static void Count(Transform root, ref int on, ref int all)
        {
            // Includes inactive children; a renderer counts as on only when it is enabled and its
            // object is active in the hierarchy.
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null) continue;
                all++;
                if (rs[i].enabled && rs[i].gameObject.activeInHierarchy) on++;
            }
        }

        internal static string DescribeBodies(object controller, Transform camera)
        {
            Component body = controller as Component;
            if (body == null) return "local_corpse bodies=? under_camera=?";
            Rigidbody[] rigidbodies = body.GetComponentsInChildren<Rigidbody>(true);
            int bodies = 0;
            int under = 0;
            for (int i = 0; i < rigidbodies.Length; i++)
            {
                if (rigidbodies[i] == null) continue;
                // A rigidbody counts as a body when it is the root bone or carries a
                // CharacterJoint.
                if (rigidbodies[i].gameObject.name == RootBone || rigidbodies[i].GetComponent<CharacterJoint>() != null) bodies++;
                // IsChildOf is also true for the camera transform itself.
                if (camera != null && rigidbodies[i].transform.IsChildOf(camera)) under++;
            }
            return "local_corpse bodies=" + bodies + " under_camera=" + under;
        }
    }
}

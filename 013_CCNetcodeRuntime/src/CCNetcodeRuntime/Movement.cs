/*
 * Adjusts the player's ground movement and direction-key reads through fields and methods looked
 * up by reflection on game types. GroundVelocity applies the strafe easing in Sideways, then
 * re-aims the move along the contact surface. GroundNormal filters and logs steep contacts, and
 * through NoteSideContact it marks a stuck airborne body that UnstickTick later lifts. Held and
 * KeyHeld apply the ban, menu and opposite-key rules to a key read, and AfterInput uses them to
 * zero or snap the controller's two axis fields. Lookups bind lazily on first use, and key codes
 * and the menu flag are cached once per frame through Time.frameCount.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Movement
    {
        // Strafe at full run speed until the key has been held this long, then ease to
        // the StrafeSustain percentage over StrafeRamp.
        private const float StrafeFull = 0.18f;
        private const float StrafeRamp = 0.22f;

        /// <summary>
        /// Set before the lookups run, so a failed or partial bind is never retried.
        /// </summary>
        private static bool _bound;
        private static FieldInfo _axisX;
        private static FieldInfo _axisZ;
        private static FieldInfo _accel; // customAxisAcceleration
        private static FieldInfo _keyW;
        private static FieldInfo _keyS;
        private static FieldInfo _keyA;
        private static FieldInfo _keyD;
        private static MethodInfo _menuShown;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first MenuOpen call always reads the menu state.
        /// </summary>
        private static int _menuFrame = -1;
        private static bool _menuOpen;
        private static KeyCode _w;
        private static KeyCode _s;
        private static KeyCode _a;
        private static KeyCode _d;
        /// <summary>
        /// The same kind of per-frame stamp as _menuFrame, used by ReadKeys for the four bound key
        /// codes.
        /// </summary>
        private static int _keysFrame = -1;

        /// <summary>
        /// Log counters for steep contacts, kept apart for downward and non-downward move
        /// directions; ResetProbe zeroes them.
        /// </summary>
        private static int _steepSeen;
        private static int _steepSideSeen;
        private static float _steepLogged;

        private static bool _probeBound;
        private static Type _motorType;
        private static FieldInfo _motorLatched;
        private static FieldInfo _motorGrounded;
        private static FieldInfo _motorInput;
        private static FieldInfo _motorFixed;
        private static FieldInfo _motorMovement;
        private static FieldInfo _moveVelocity;
        private static FieldInfo _moveMaxForward;
        private static FieldInfo _moveLastHit;
        private static FieldInfo _moveClamp;

        /// <summary>
        /// The instance ID of the single body Sideways tracks, its current lateral sign (-1, 0 or
        /// 1) and the Time.time at which that sign began.
        /// </summary>
        private static int _sideMotor;
        private static float _sideSign;
        private static float _sideSince;

        /// <summary>
        /// The body NoteSideContact marked as stuck, the real time of its latest and first contact,
        /// and the height UnstickTick has lifted it so far.
        /// </summary>
        private static CharacterController _stuckBody;
        private static float _stuckSeen;
        private static float _stuckSince = -1f;
        private static float _lifted;

        /// <summary>
        /// Percent values of 0 or less, or of 100 or more, leave the speed unchanged; for example,
        /// 60 with a run speed of 10 gives 6.
        /// </summary>
        public static float StrafeSpeed(float runSpeed)
        {
            int pct = Config.StrafeSpeedPercent;
            return pct >= 100 || pct <= 0 ? runSpeed : runSpeed * pct * 0.01f;
        }

        private static void Bind()
        {
            if (_bound) return;
            _bound = true;
            try
            {
                Type kb = Game.Find("ls");
                if (kb != null)
                {
                    _keyW = kb.GetField("cxh");
                    _keyS = kb.GetField("cxi");
                    _keyA = kb.GetField("cxj");
                    _keyD = kb.GetField("cxk");
                }
                Type hud = Game.Find("GameHUD");
                if (hud != null)
                {
                    _menuShown = hud.GetMethod("get_IsShowMenu", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                }
                Type sc = Game.Find("SoldierController");
                if (sc != null)
                {
                    _axisX = sc.GetField("cwt", BindingFlags.NonPublic | BindingFlags.Instance);
                    _axisZ = sc.GetField("cwu", BindingFlags.NonPublic | BindingFlags.Instance);
                    _accel = sc.GetField("customAxisAcceleration");
                }
                // A null _keyW is the single flag that turns key handling off; Held and AfterInput
                // test only that field.
                if (_keyW == null || _keyS == null || _keyA == null || _keyD == null)
                {
                    Debug.LogWarning("[CCNetcode] movement keys bind failed, opposite-key handling off");
                    _keyW = null;
                }
                // Likewise, a null _axisX turns AfterInput off, so all three axis members must
                // bind for it to run.
                if (_axisX == null || _axisZ == null || _accel == null) _axisX = null;
            }
            catch (Exception e)
            {
                // After an exception both flags are cleared, whatever the lookups had found.
                _keyW = null;
                _axisX = null;
                Debug.LogWarning("[CCNetcode] movement bind: " + e.Message);
            }
        }

        /// <summary>
        /// The key fields are static, so they are read with a null target; the cast requires them
        /// to hold KeyCode values.
        /// </summary>
        private static KeyCode Key(FieldInfo f)
        {
            return (KeyCode)f.GetValue(null);
        }

        private static void ReadKeys()
        {
            // Keys are read at most once per frame, so a rebinding made mid-frame takes effect on
            // the next frame.
            if (Time.frameCount == _keysFrame) return;
            _w = Key(_keyW);
            _s = Key(_keyS);
            _a = Key(_keyA);
            _d = Key(_keyD);
            _keysFrame = Time.frameCount;
        }

        // Ground velocity: the strafe easing first, then the horizontal move turned onto the
        // contact surface at unchanged speed. Contacts flatter than LedgeKeepSpeed keep the
        // velocity as it is.
        public static Vector3 GroundVelocity(object motor, Vector3 velocity, Vector3 normal)
        {
            // Easing runs before the surface turn, so the turned velocity keeps the eased speed.
            velocity = Sideways(motor, velocity);
            // For example, a LedgeKeepSpeed of 70 returns the velocity unchanged on contacts whose
            // normal.y is below 0.7; a value of 0 or less turns the check off.
            float keep = Config.LedgeKeepSpeed * 0.01f;
            if (keep > 0f && normal.y < keep) return velocity;
            // Up crossed with the velocity gives a horizontal vector at right angles to the
            // motion, and crossing that with the normal gives a direction in the surface along the
            // heading. Scaling by the old magnitude keeps the speed, and a zero or purely vertical
            // velocity yields zero.
            return Vector3.Cross(Vector3.Cross(Vector3.up, velocity), normal).normalized * velocity.magnitude;
        }

        // Eases the share of the velocity along the body's lateral axis once one side has
        // been held past StrafeFull. A new body, a reversed side or no lateral motion starts
        // the clock over.
        private static Vector3 Sideways(object motor, Vector3 velocity)
        {
            int sustain = Config.StrafeSustain;
            // A value of 100 or more turns the easing off.
            if (sustain >= 100) return velocity;
            Component body = motor as Component;
            if (body == null) return velocity;
            int id = body.GetInstanceID();
            // Only one body is tracked; a different body clears the sign, so its lateral clock
            // starts over on its next sideways motion.
            if (id != _sideMotor)
            {
                _sideMotor = id;
                _sideSign = 0f;
            }
            // The body's right axis is flattened and renormalised; a right axis pointing straight
            // up or down gives no horizontal direction, so the velocity is left alone.
            Vector3 right = body.transform.right;
            right.y = 0f;
            float length = right.sqrMagnitude;
            if (length < 1e-6f) return velocity;
            right /= Mathf.Sqrt(length);
            float side = Vector3.Dot(velocity, right);
            // Lateral speeds within 0.1 of zero count as no sideways motion and reset the sign.
            float sign = side > 0.1f ? 1f : side < -0.1f ? -1f : 0f;
            float now = Time.time;
            if (sign == 0f)
            {
                _sideSign = 0f;
                return velocity;
            }
            if (sign != _sideSign)
            {
                _sideSign = sign;
                _sideSince = now;
            }
            // With StrafeSustain 50 and a lateral speed of 4 held for 0.29 s, past is 0.11, ramp
            // is 0.5 and scale is 0.75, so 1 is taken off and 3 remains. From 0.40 s on, scale is
            // 0.5 and 2 remains.
            float past = now - _sideSince - StrafeFull;
            if (past <= 0f) return velocity;
            float ramp = Mathf.Clamp01(past / StrafeRamp);
            float scale = Mathf.Lerp(1f, sustain * 0.01f, ramp);
            // Only the lateral share is scaled; the forward and vertical parts pass through
            // untouched.
            return velocity - right * (side * (1f - scale));
        }

        /// <summary>
        /// Clears the log counters and any stuck-body state, and the lift total starts again from
        /// zero.
        /// </summary>
        public static void ResetProbe()
        {
            _steepSeen = 0;
            _steepSideSeen = 0;
            _stuckBody = null;
            _stuckSince = -1f;
            _lifted = 0f;
        }

        // The contact normal the motor should use. Steep contacts are logged (rate-limited)
        // and, below LedgeMinNormalY, dropped.
        public static Vector3 GroundNormal(ControllerColliderHit hit)
        {
            if (hit == null) return Vector3.zero;
            Vector3 normal = hit.normal;
            // Near-vertical faces (normal.y up to 0.01) and near-flat ground (0.999 and up) pass
            // straight through, with no logging, filtering or stuck check.
            if (normal.y <= 0.01f || normal.y >= 0.999f) return normal;
            float min = Config.LedgeMinNormalY * 0.01f;
            // For logging, a contact counts as steep below the configured threshold, or below 0.5
            // when that threshold is 0 or less; the filter at the end acts only for a positive
            // threshold.
            bool steep = normal.y < (min > 0f ? min : 0.5f);
            NoteSideContact(hit, normal);
            bool down = hit.moveDirection.y < 0f;
            // Logs at most 200 downward and 40 other steep contacts between resets, and never two
            // within half a second of real time.
            if (steep && (down ? _steepSeen < 200 : _steepSideSeen < 40)
                && Time.realtimeSinceStartup - _steepLogged > 0.5f)
            {
                if (down) _steepSeen++;
                else _steepSideSeen++;
                _steepLogged = Time.realtimeSinceStartup;
                // MotorProbe reads game fields by reflection, so a failure there costs only the
                // log line and never the returned normal.
                try
                {
                    CharacterController cc = hit.controller;
                    Debug.Log("[CCNetcode] ledge contact normal_y=" + normal.y.ToString("F3")
                        + " slope_limit=" + (cc == null ? -1f : cc.slopeLimit).ToString("F1")
                        + " step=" + (cc == null ? -1f : cc.stepOffset).ToString("F2")
                        + " collider=" + (hit.collider == null ? "none" : hit.collider.GetType().Name)
                        + " filter=" + Config.LedgeMinNormalY
                        + " move_y=" + hit.moveDirection.y.ToString("F2")
                        + MotorProbe(hit, normal));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[CCNetcode] ledge probe: " + e.Message);
                }
            }
            // With a threshold of 35, a contact with normal.y 0.3 returns zero, while one with 0.4
            // is kept.
            if (min > 0f && normal.y < min) return Vector3.zero;
            return normal;
        }

        // Remembers an airborne body that is pressed sideways against a steep face and
        // barely moving, so UnstickTick can lift it.
        private static void NoteSideContact(ControllerColliderHit hit, Vector3 n)
        {
            // Only contacts steeper than normal.y 0.5 that are not moving down are considered, and
            // only while unstick is enabled.
            if (Config.LedgeUnstick == 0 || n.y >= 0.5f || hit.moveDirection.y < 0f) return;
            CharacterController cc = hit.controller;
            if (cc == null || cc.isGrounded) return;
            Vector3 v = cc.velocity;
            // A horizontal speed above 1 unit per second means the body is still moving, so it is
            // not marked.
            if (v.x * v.x + v.z * v.z > 1f) return;
            float now = Time.realtimeSinceStartup;
            // A new body, or a gap of more than 0.1 s since the last contact, starts a new contact
            // spell, which restarts the 0.15 s wait in UnstickTick.
            if (_stuckBody != cc || now - _stuckSeen > 0.1f)
            {
                _stuckBody = cc;
                _stuckSince = now;
            }
            _stuckSeen = now;
        }

        // Lifts a stuck body in small steps, up to its step offset, while a move key is held.
        public static void UnstickTick()
        {
            try
            {
                CharacterController cc = _stuckBody;
                if (Config.LedgeUnstick == 0 || cc == null) return;
                float now = Time.realtimeSinceStartup;
                // Touching ground ends the spell and clears the lifted total, so the next stuck
                // spell may again lift a full step offset.
                if (cc.isGrounded)
                {
                    _lifted = 0f;
                    _stuckBody = null;
                    return;
                }
                // Once the body is free, NoteSideContact stops refreshing it, so 0.1 s without
                // contact releases it.
                if (now - _stuckSeen > 0.1f)
                {
                    _stuckBody = null;
                    return;
                }
                // Waits for 0.15 s of steady contact, and stops once the total lift reaches the
                // controller's step offset.
                if (now - _stuckSince < 0.15f || _lifted >= cc.stepOffset) return;
                // These are the fixed W, A, S and D key codes, read directly, not the bound keys
                // that Held uses.
                if (!Input.GetKey(KeyCode.W) && !Input.GetKey(KeyCode.A)
                    && !Input.GetKey(KeyCode.S) && !Input.GetKey(KeyCode.D)) return;
                // For a step offset of 0.3, the lifts are 0.25 and then 0.05, after which none
                // happen until the body lands.
                float lift = Mathf.Min(0.25f, cc.stepOffset - _lifted);
                cc.Move(Vector3.up * lift);
                _lifted += lift;
                // Backdating the start by 0.1 s makes the next lift wait only 0.05 s instead of
                // the full 0.15 s.
                _stuckSince = now - 0.1f;
            }
            catch (Exception)
            {
                // Any failure drops the stuck body rather than retrying it on each tick.
                _stuckBody = null;
            }
        }

        /// <summary>
        /// Builds the suffix appended to the ledge log line from the motor component beside the
        /// controller and its movement sub-object; any member that failed to bind is simply left
        /// out.
        /// </summary>
        private static string MotorProbe(ControllerColliderHit hit, Vector3 normal)
        {
            CharacterController cc = hit.controller;
            if (cc == null) return "";
            // Lookups happen once, on the first probe, and are not retried if the type is missing.
            if (!_probeBound)
            {
                _probeBound = true;
                _motorType = Game.Find("CharacterMotor");
                if (_motorType != null)
                {
                    _motorLatched = _motorType.GetField("mt", BindingFlags.NonPublic | BindingFlags.Instance);
                    _motorGrounded = _motorType.GetField("grounded");
                    _motorInput = _motorType.GetField("inputMoveDirection");
                    _motorFixed = _motorType.GetField("useFixedUpdate");
                    _motorMovement = _motorType.GetField("movement");
                    Type mt = _motorMovement == null ? null : _motorMovement.FieldType;
                    if (mt != null)
                    {
                        _moveVelocity = mt.GetField("velocity");
                        _moveMaxForward = mt.GetField("maxForwardSpeed");
                        _moveLastHit = mt.GetField("lastHitPoint");
                        _moveClamp = mt.GetField("clampSpeedOnSlopes");
                    }
                }
            }
            if (_motorType == null) return " motor=unknown";
            Component motor = cc.GetComponent(_motorType);
            if (motor == null) return " motor=none";
            object mv = _motorMovement == null ? null : _motorMovement.GetValue(motor);
            // Only the horizontal part of the controller's actual velocity is reported, to compare
            // with the motor's wanted horizontal speed below.
            Vector3 real = cc.velocity; real.y = 0f;
            string s = " real=" + real.magnitude.ToString("F2")
                + " dt=" + Time.deltaTime.ToString("F4")
                + " fixed_dt=" + Time.fixedDeltaTime.ToString("F4");
            if (_motorLatched != null) s += " used_y=" + ((Vector3)_motorLatched.GetValue(motor)).y.ToString("F3");
            if (_motorGrounded != null) s += " grounded=" + ((bool)_motorGrounded.GetValue(motor) ? 1 : 0);
            if (_motorFixed != null) s += " fixed=" + ((bool)_motorFixed.GetValue(motor) ? 1 : 0);
            if (_motorInput != null) s += " input=" + ((Vector3)_motorInput.GetValue(motor)).magnitude.ToString("F2");
            if (mv != null)
            {
                if (_moveVelocity != null) { Vector3 want = (Vector3)_moveVelocity.GetValue(mv); want.y = 0f; s += " want=" + want.magnitude.ToString("F2"); }
                if (_moveMaxForward != null) s += " max=" + ((float)_moveMaxForward.GetValue(mv)).ToString("F2");
                // The distance from this hit point to the movement object's stored last hit point.
                if (_moveLastHit != null) s += " moved=" + (hit.point - (Vector3)_moveLastHit.GetValue(mv)).magnitude.ToString("F4");
                if (_moveClamp != null) s += " slope_clamp=" + ((bool)_moveClamp.GetValue(mv) ? 1 : 0);
            }
            return s;
        }

        // Menu check reads the game's own IsShowMenu, cached per frame.
        private static bool MenuOpen()
        {
            // The first call in a frame queries and caches the state; later calls in the same
            // frame return the cached value, and a failed invoke counts as closed.
            if (Time.frameCount == _menuFrame) return _menuOpen;
            _menuFrame = Time.frameCount;
            _menuOpen = false;
            try
            {
                Bind();
                if (_menuShown != null)
                {
                    _menuOpen = (bool)_menuShown.Invoke(null, null);
                }
            }
            catch (Exception)
            {
            }
            return _menuOpen;
        }

        public static bool KeyHeld(KeyCode key)
        {
            // The raw key state goes through Held so that the ban, menu and opposite-key rules
            // apply.
            return Held(key, Input.GetKey(key));
        }

        // Opposite-key cancel: with both directions of an axis down, neither reads as held.
        // A ban or an open menu suppresses the key entirely.
        internal static bool Held(KeyCode key, bool held)
        {
            // The rules apply only to held keys, and a released key always reads as released. A
            // ban is checked first, then the menu, then opposite-key cancel.
            if (held && Ban.Active) return false;
            if (held && Config.MenuStopsInput && MenuOpen()) return false;
            if (!held || Config.OppositeKeys == 0) return held;
            try
            {
                Bind();
                if (_keyW == null) return held;
                ReadKeys();
                KeyCode opposite;
                // Keys other than the four bound directions are returned unchanged.
                if (key == _a) opposite = _d;
                else if (key == _d) opposite = _a;
                else if (key == _w) opposite = _s;
                else if (key == _s) opposite = _w;
                else return held;
                // With A and D both down, each call returns false here, so the axis sees neither
                // key.
                return !Input.GetKey(opposite);
            }
            catch (Exception)
            {
                // On failure the raw state is kept.
                return held;
            }
        }

        // After the game's input pass: an axis with no key held that is within one decay
        // step of zero is zeroed, and an axis within one step of a held key's full value
        // snaps to it.
        public static void AfterInput(object controller)
        {
            if (controller == null) return;
            try
            {
                Bind();
                if (_axisX == null || _keyW == null) return;
                ReadKeys();
                // The step is half of what Frame.AxisAccel returns for the controller's
                // acceleration, plus a small margin; if that call returned 0.2, the step would be
                // 0.1001.
                float step = Frame.AxisAccel((float)_accel.GetValue(controller)) / 2f + 0.0001f;
                // KeyHeld applies the ban, menu and cancel rules, so an axis can be zeroed here
                // while its keys are physically down. With the step above, an x of 0.08 becomes 0,
                // while 0.15 is left alone.
                if (!KeyHeld(_a) && !KeyHeld(_d))
                {
                    float x = (float)_axisX.GetValue(controller);
                    if (x != 0f && Math.Abs(x) <= step) _axisX.SetValue(controller, 0f);
                }
                if (!KeyHeld(_w) && !KeyHeld(_s))
                {
                    float z = (float)_axisZ.GetValue(controller);
                    if (z != 0f && Math.Abs(z) <= step) _axisZ.SetValue(controller, 0f);
                }
                // Snapping runs after the zeroing pass; W and D are the positive ends of the z and
                // x axes.
                SnapHeld(controller, _axisZ, KeyHeld(_w), KeyHeld(_s), step);
                SnapHeld(controller, _axisX, KeyHeld(_d), KeyHeld(_a), step);
            }
            catch (Exception)
            {
            }
        }

        private static void SnapHeld(object controller, FieldInfo axis, bool positive, bool negative, float dead)
        {
            // When neither direction is held, or both are (which happens only when cancel is off),
            // the axis is left alone.
            if (positive == negative) return;
            float value = (float)axis.GetValue(controller);
            float held = positive ? 1f : -1f;
            // Only an axis already on the held key's side and within the step of full scale snaps.
            // For example, 0.95 with the positive key held and a step of 0.1001 becomes 1, while
            // -0.05 does not.
            if (value * held <= 0f || Math.Abs(held - value) > dead) return;
            axis.SetValue(controller, held);
        }
    }
}

/*
 * Extends a melee shot's target list after the game's own segment test. For each living hostile
 * player who is not already listed, it tests a vertical body capsule against the weapon's cone and
 * reach, then confirms the hit with the game's shot-ray check before it appends a player row. Game
 * members are looked up by reflection once, in Bind, and cached in static fields; later calls
 * reuse them and do nothing when binding failed. OnServer sets the reach switch separately, and
 * that switch changes how Reaches measures distance. Any exception during a shot is logged once
 * and swallowed.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // After the game's own melee walk, adds to the shot every living enemy
    // whose body capsule lies inside the weapon's cone and within its reach,
    // provided the game's own shot ray reaches the point found on the body.
    public static class MeleeCone
    {
        // The body capsule: its bottom above the root, its top, the chest
        // height the cone starts from, and its radius.
        private const float BodyBottom = 0.4f;
        private const float BodyTop = 7.6f;
        private const float ChestHeight = 3.5f;
        private const float BodyRadius = 1.3f;

        // The server's reach switch, key 10 of the data it sends: off, the
        // reach is measured to the body's axis; on, to its surface.
        const byte ReachKey = 10;
        /// <summary>
        /// Covers public and non-public, static and instance members, so lookups succeed whatever
        /// the game's visibility.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
                               | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Only OnServer and Reset change this, and Reaches reads it on every body test.
        /// </summary>
        static bool _reachRadius;    // false = to the axis, true = to the surface

        /// <summary>
        /// _bound marks that Bind has run, whether or not it succeeded; _ready records whether
        /// every required member was found; _logged limits Off to one warning.
        /// </summary>
        static bool _bound, _ready, _logged;

        /// <summary>
        /// Reflection handles filled by Bind; any of them may stay null, and _ready is true only
        /// when those AfterCone needs are set, while _segmentShot and the room-settings getters are
        /// optional and null-checked where used.
        /// </summary>
        static MethodInfo _managerInstance, _roomSettings, _gameMode, _friendlyFire,
                          _shotController, _weaponByType,
                          _segmentShot, _angle, _reach, _checkShotRay,
                          _team, _isDead, _shotOrigin, _shotWeaponType;
        static FieldInfo _players, _playerId;
        static Type _rowType;
        static object _deathmatch;

        /// <summary>
        /// Clears binding and reach state, so the next shot rebinds from scratch and reach
        /// measurement returns to the body's axis.
        /// </summary>
        internal static void Reset()
        {
            _bound = false;
            _ready = false;
            _logged = false;
            _reachRadius = false;
        }

        // Takes the reach switch from the server's data and logs each change.
        public static void OnServer(Hashtable data)
        {
            bool on = ReachFlag(data);
            // Returns early when the value is unchanged, so repeated server updates log only real
            // transitions.
            if (on == _reachRadius) return;
            _reachRadius = on;
            Debug.Log("[CCNetcode] melee reach: " + (on ? "to the body's surface (server hit.melee_reach_radius)" : "to the body's axis"));
        }

        static bool ReachFlag(Hashtable data)
        {
            // A missing table, a missing key, or a value of any type not handled below all count
            // as off.
            if (data == null) return false;
            object raw = null;
            // The key may have been stored as a byte or as an int.
            if (data.ContainsKey((byte)ReachKey)) raw = data[(byte)ReachKey];
            else if (data.ContainsKey((int)ReachKey)) raw = data[(int)ReachKey];
            if (raw is bool) return (bool)raw;
            // Numeric values mean on when non-zero: an int 1 gives true, a byte 0 gives false.
            if (raw is int) return (int)raw != 0;
            if (raw is short) return (short)raw != 0;
            if (raw is byte) return (byte)raw != 0;
            if (raw is long) return (long)raw != 0L;
            return false;
        }

        // Runs the game's own SegmentShot, then adds the cone's bodies.
        public static void Cone(object player, object shot)
        {
            // A throw from binding or from the stock segment call ends this shot before the cone
            // pass runs.
            try
            {
                Bind(player, shot);
                // When SegmentShot was not found, the stock pass is skipped but the cone pass
                // below still runs.
                if (_segmentShot != null)
                    _segmentShot.Invoke(null, new object[] { player, shot });
            }
            catch (Exception ex) { Off(ex); return; }
            AfterCone(player, shot);
        }

        public static void AfterCone(object player, object shot)
        {
            if (!Config.MeleeConeBody || player == null || shot == null) return;
            try
            {
                // After the first call, Bind returns its cached result without doing any lookups.
                if (!Bind(player, shot)) return;
                var body = player as Component;
                // This is the shot's own list, so rows appended below reach whatever consumes the
                // shot afterwards.
                var targets = Game.ShotTargets.Invoke(shot, null) as IList;
                if (body == null || targets == null) return;

                object weapon = Weapon(player, shot);
                if (weapon == null) return;
                float angle = Convert.ToSingle(_angle.Invoke(weapon, null));
                float reach = Convert.ToSingle(_reach.Invoke(weapon, null));
                // The negated comparisons also reject NaN, which fails every comparison.
                if (!(angle > 0f)) return;
                if (!(reach > 0f)) return;

                // The cone starts at the attacker's chest and points at the
                // shot's origin.
                Vector3 root = body.transform.position + Vector3.up * ChestHeight;
                Vector3 origin = (Vector3)_shotOrigin.Invoke(shot, null);
                // Only the axis's direction matters to the cone; when the origin sits at the chest
                // the axis has no direction, and the pass ends.
                Vector3 axis = origin - root;
                if (axis.sqrMagnitude < 1e-06f) return;

                object managerInstance = _managerInstance.Invoke(null, null);
                var players = managerInstance != null ? _players.GetValue(managerInstance) as IDictionary : null;
                if (players == null) return;
                // When this is true, teammates are candidates too.
                bool friendly = Friendly(managerInstance);
                int team = Convert.ToInt32(_team.Invoke(player, null));

                foreach (object other in players.Values)
                {
                    var otherBody = other as Component;
                    // Skips entries that are not Components, and skips the attacker itself.
                    if (otherBody == null || ReferenceEquals(otherBody, body)) continue;
                    if ((bool)_isDead.Invoke(other, null)) continue;
                    if (!friendly && Convert.ToInt32(_team.Invoke(other, null)) == team) continue;
                    int id = (int)_playerId.GetValue(other);
                    // Players already hit by the stock pass are not added a second time.
                    if (Listed(targets, id)) continue;

                    Vector3 hit;
                    // The ray below runs from the chest to the body point Reaches chose, not to
                    // the target's root.
                    if (!Reaches(root, axis, otherBody.transform.position, angle, reach, out hit)) continue;
                    Vector3 toHit = hit - root;
                    float distance = toHit.magnitude;
                    // The distance passed is exactly the length to that point, so the ray check
                    // covers the full path to it.
                    if (!(bool)_checkShotRay.Invoke(null, new object[] { new Ray(root, toHit), distance, false })) continue;

                    // A fresh row carries only the target's actor id and the player target kind.
                    object row = Activator.CreateInstance(_rowType);
                    Game.TargetActor.SetValue(row, id);
                    Game.TargetKind.SetValue(row, Game.TargetKindPlayer);
                    targets.Add(row);
                }
            }
            catch (Exception ex) { Off(ex); }
        }

        // Whether the body rooted at `root` lies inside the cone from `apex`
        // along `axis` with half-angle `half` and within `reach`; tests the
        // capsule's bottom, its top and its point nearest the axis, and gives
        // the first point that passes.
        internal static bool Reaches(Vector3 apex, Vector3 axis, Vector3 root, float half, float reach, out Vector3 body)
        {
            // On failure, body stays at the root.
            body = root;
            float length = axis.magnitude;
            if (length <= 0.001f) return false;
            Vector3 direction = axis / length;
            // spread is the cone radius gained per unit of depth. A negative half clamps to zero,
            // and the upper clamp stays below a right angle so the tangent is finite. For example,
            // half 0.5 gives about 0.546, so at depth 4 the cone radius is about 2.18, or 3.48
            // with BodyRadius added.
            float spread = Mathf.Tan(Mathf.Clamp(half, 0f, 1.5533f));
            // With the switch on, a reach of 3 accepts points up to 4.3 from the apex.
            float limit = _reachRadius ? reach + BodyRadius : reach;
            Vector3 bottom = root + Vector3.up * BodyBottom;
            // Spans the capsule from 0.4 to 7.6 above the root.
            Vector3 along = Vector3.up * 7.2f;    // BodyTop - BodyBottom
            float critical = Critical(apex, direction, bottom, along);
            // Tests the bottom (t 0), then the top (t 1), then the critical point; the first point
            // that passes is returned, so this order decides which point comes back.
            for (int i = 0; i < 3; i++)
            {
                float t = i == 0 ? 0f : i == 1 ? 1f : critical;
                if (t < 0f) continue;
                Vector3 point = bottom + along * t;
                Vector3 offset = point - apex;
                float depth = Vector3.Dot(offset, direction);
                // Points at or behind the apex, or farther than limit in straight-line distance,
                // fail.
                if (depth <= 0f || offset.magnitude > limit) continue;
                // Compares the distance from the axis with the cone's radius at that depth widened
                // by BodyRadius, so a body whose centre line lies just outside the cone still
                // counts.
                if ((offset - direction * depth).magnitude <= BodyRadius + depth * spread)
                {
                    body = point;
                    return true;
                }
            }
            return false;
        }

        // The fraction along the body segment where the angle to the axis is
        // smallest, or -1 when that lies at an end or cannot be found.
        static float Critical(Vector3 apex, Vector3 direction, Vector3 start, Vector3 along)
        {
            // With a = offset·dir, b = along·dir, c = offset·offset, d = offset·along and e =
            // along·along, the cosine of the angle at t is (a+bt)/sqrt(c+2dt+et²). Setting its
            // derivative to zero gives t = (ad−bc)/(bd−ae), which is the expression below.
            Vector3 offset = start - apex;
            float alongDirection = Vector3.Dot(along, direction);
            float offsetDirection = Vector3.Dot(offset, direction);
            float alongAlong = Vector3.Dot(along, along);
            float offsetAlong = Vector3.Dot(offset, along);
            float offsetOffset = Vector3.Dot(offset, offset);
            float denominator = alongDirection * offsetAlong - offsetDirection * alongAlong;
            // When bd−ae is effectively zero there is no single stationary point, so no interior
            // candidate is offered.
            if (Mathf.Abs(denominator) <= 1e-09f) return -1f;
            float t = (offsetDirection * offsetAlong - alongDirection * offsetOffset) / denominator;
            // Only strictly interior fractions are kept, because both ends are tested by the
            // callers anyway; the negated form also rejects NaN.
            if (!(t > 0f) || !(t < 1f)) return -1f;
            return t;
        }

        // The point of the body segment that lies closest in angle to the axis.
        internal static Vector3 Closest(Vector3 apex, Vector3 axis, Vector3 root)
        {
            // Uses the same capsule segment as Reaches but applies no reach or cone limit; it
            // keeps whichever of bottom, top and critical point has the highest cosine to the
            // axis.
            Vector3 bottom = root + Vector3.up * BodyBottom;
            Vector3 along = Vector3.up * 7.2f;    // BodyTop - BodyBottom
            Vector3 direction = axis.normalized;
            float critical = Critical(apex, direction, bottom, along);
            Vector3 best = bottom;
            // Starting at negative infinity makes the first candidate always win, and bottom is
            // the fallback.
            float bestCos = float.NegativeInfinity;
            for (int i = 0; i < 3; i++)
            {
                float t = i == 0 ? 0f : i == 1 ? 1f : critical;
                if (t < 0f) continue;
                Vector3 point = bottom + along * t;
                Vector3 offset = point - apex;
                float distance = offset.magnitude;
                // A point at the apex has no direction, so it is returned at once.
                if (distance <= 0.001f) return point;
                float cos = Vector3.Dot(offset / distance, direction);
                if (cos > bestCos)
                {
                    bestCos = cos;
                    best = point;
                }
            }
            return best;
        }

        static bool Listed(IList rows, int id)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                object row = rows[i];
                if (row == null) continue;
                // Only player-kind rows are compared; a row of another kind with the same actor id
                // does not count. Equals is used because both values are boxed.
                if (!Game.TargetKind.GetValue(row).Equals(Game.TargetKindPlayer)) continue;
                if ((int)Game.TargetActor.GetValue(row) == id) return true;
            }
            return false;
        }

        /// <summary>
        /// When the mode equals the enum value bound as _deathmatch, every player is a target;
        /// otherwise the FriendlyFire setting decides. Missing members give false, so teammates are
        /// skipped.
        /// </summary>
        static bool Friendly(object manager)
        {
            if (_roomSettings == null || _gameMode == null) return false;
            object settings = _roomSettings.Invoke(manager, null);
            if (settings == null) return false;
            if (_deathmatch != null && _gameMode.Invoke(settings, null).Equals(_deathmatch)) return true;
            return _friendlyFire != null && (bool)_friendlyFire.Invoke(settings, null);
        }

        static object Weapon(object player, object shot)
        {
            // Resolves the weapon object through the attacker's controller by the shot's weapon
            // type.
            object controller = _shotController.Invoke(player, null);
            if (controller == null) return null;
            int type = Convert.ToInt32(_shotWeaponType.Invoke(shot, null));
            return _weaponByType.Invoke(controller, new object[] { type });
        }

        static bool Bind(object player, object shot)
        {
            // Runs only once: later calls return the cached result even after a failure, until
            // Reset clears _bound.
            if (_bound) return _ready;
            _bound = true;
            try
            {
                Game.Bind();
                Type manager = Game.Find("PlayerManager");
                // Types come from the live arguments, so the member lookups follow the runtime
                // types of the first player and shot seen.
                Type playerType = player.GetType(), shotType = shot.GetType();
                _managerInstance = manager != null ? manager.GetMethod("get_Instance", Any) : null;
                _players = manager != null ? manager.GetField("Players", Any) : null;
                _roomSettings = manager != null ? manager.GetMethod("get_RoomSettings", Any) : null;
                if (_roomSettings != null)
                {
                    _gameMode = _roomSettings.ReturnType.GetMethod("get_GameMode", Any);
                    _friendlyFire = _roomSettings.ReturnType.GetMethod("get_FriendlyFire", Any);
                    if (_gameMode != null && _gameMode.ReturnType.IsEnum)
                        _deathmatch = Enum.ToObject(_gameMode.ReturnType, 1);
                }
                _playerId = playerType.GetField("playerID", Any);
                _team = playerType.GetMethod("get_Team", Any, null, Type.EmptyTypes, null);
                _isDead = playerType.GetMethod("get_IsDead", Any, null, Type.EmptyTypes, null);
                _shotController = playerType.GetMethod("get_ShotController", Any, null, Type.EmptyTypes, null);
                // Takes the first method with this name and exactly one parameter.
                if (_shotController != null)
                    foreach (var m in _shotController.ReturnType.GetMethods(Any))
                        if (m.Name == "GetWeaponByType" && m.GetParameters().Length == 1) { _weaponByType = m; break; }
                if (_weaponByType != null)
                {
                    _angle = _weaponByType.ReturnType.GetMethod("get_Angle", Any, null, Type.EmptyTypes, null);
                    _reach = _weaponByType.ReturnType.GetMethod("get_Distance", Any, null, Type.EmptyTypes, null);
                }
                _shotOrigin = shotType.GetMethod("get_Origin", Any, null, Type.EmptyTypes, null);
                _shotWeaponType = shotType.GetMethod("get_WeaponType", Any, null, Type.EmptyTypes, null);
                Type lineClass = Game.Find("lc");
                // Matched by the exact signature (Ray, float, bool), the same shape AfterCone
                // invokes.
                _checkShotRay = lineClass == null ? null : lineClass.GetMethod("CheckShotRay", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(Ray), typeof(float), typeof(bool) }, null);
                _rowType = Game.Find("lf");
                // Matched against the runtime player and shot types; if it is not found it stays
                // null, which leaves _ready unaffected.
                _segmentShot = lineClass == null ? null : lineClass.GetMethod("SegmentShot", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { playerType, shotType }, null);
                _ready = _managerInstance != null && _players != null && _playerId != null
                      && _team != null && _isDead != null
                      && _weaponByType != null && _angle != null && _reach != null
                      && _shotOrigin != null && _shotWeaponType != null
                      && _checkShotRay != null && _rowType != null
                      && Game.TargetActor != null && Game.TargetKind != null
                      && Game.TargetKindPlayer != null;
                if (!_ready) Debug.LogWarning("[CCNetcode] melee body cone off: members not found");
            }
            catch (Exception ex) { _ready = false; Debug.LogWarning("[CCNetcode] melee body cone bind: " + ex.Message); }
            return _ready;
        }

        static void Off(Exception ex)
        {
            // Warns only once per Reset cycle; later exceptions are silent, and each one aborts
            // only its own shot.
            if (_logged) return;
            _logged = true;
            Debug.LogWarning("[CCNetcode] melee body cone: " + ex.Message);
        }
    }
}

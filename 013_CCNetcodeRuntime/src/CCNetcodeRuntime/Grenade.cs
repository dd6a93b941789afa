/*
 * Raises where a grenade round meets another player by a server-set lift. OnServer turns the
 * battle data into _lift. Tick runs a contact module's Tick by reflection, and for the owner's
 * round that it let fly or blew, Raised walks the round's Trajectory between the tracer's
 * positions before and after that tick. It tests a lifted ball over each nearby body, with line of
 * sight, and moves the tracer to the first meeting. GrenadeCap holds the geometry, writing path
 * positions as an edge index plus the share along that edge, while Bind resolves reflected members
 * once and faults in the judgement set _capFailed until Reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Grenades meet another body higher up, by a lift the server sends in the battle data in
    /// hundredths of a unit, at most 6. A round in flight is measured against a ball of radius 4
    /// standing that far above the stock fuse ball; where the round cannot be measured, the
    /// game's own judgement stands. The team pass-through stays in force.
    /// </summary>
    public static class Grenade
    {
        /// <summary>The tracer's answers for a round.</summary>
        private const int Blow = 2;
        private const int Fly = 1;
        /// <summary>
        /// Stock is 0, the same value Tick returns whenever the module is missing or fails, so
        /// every such failure reads as the game's own answer.
        /// </summary>
        private const int Stock = 0;

        /// <summary>The radius of the fuse ball a body wears.</summary>
        private const float FuseRadius = 6f;

        /// <summary>The height of the fuse ball's centre over a body's root.</summary>
        private const float FuseDrop = 3.5f;

        /// <summary>The netcode key the server's contact lift rides in.</summary>
        private const byte LiftKey = 27;
        /// <summary>Every layer but 2, 8 and 9, the world for deciding a wall between two points.</summary>
        private const int SightMask = ~((1 << 2) | (1 << 8) | (1 << 9));

        /// <summary>Bodies per pass.</summary>
        private const int MaxBodies = 128;

        /// <summary>Contact lines logged per battle.</summary>
        private const int LineCap = 4;

        /// <summary>Tolerance on the sweep, so a round resting exactly where it stopped still meets.</summary>
        private const float Edge = 0.0001f;

        /// <summary>The shape of every tracer and body member the cap reads.</summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>A round's full arc, <c>Trajectory</c>, sampled once per shot.</summary>
        private const int MaxPath = 4096;

        /// <summary>
        /// Set by Bind on its first run so the lookups happen once per battle; Reset clears it so
        /// they run again.
        /// </summary>
        private static bool _bound;
        /// <summary>
        /// Lets Warn log only the first failure of the module's tick until Reset.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// The module's static Tick with six parameters, or null when the module is absent, in
        /// which case Tick always answers 0.
        /// </summary>
        private static MethodInfo _tick;

        /// <summary>PlayerManager.Instance, the cap's one way to every body.</summary>
        private static MethodInfo _managerInstance;

        /// <summary>The lift the last battle data arrived with, so the log names a change once.</summary>
        private static float _lift;

        /// <summary>Whether the cap's members were found, and whether it is off for the rest of the battle.</summary>
        private static bool _capReady;
        private static bool _capFailed;
        /// <summary>
        /// Counts contact lines logged, held to LineCap and cleared by Reset.
        /// </summary>
        private static int _lines;

        /// <summary>What the cap reads the bodies and the round through, found once.</summary>
        private static FieldInfo _players;
        /// <summary>
        /// The local player, never judged as a target and the source of the team used to leave
        /// teammates out.
        /// </summary>
        private static FieldInfo _local;
        private static MethodInfo _isDead;
        private static MethodInfo _team;
        private static Type _combat;
        /// <summary>
        /// Runtime type of the last shot, so the Trajectory getter is looked up again only when the
        /// shot type changes.
        /// </summary>
        private static Type _shotType;
        private static MethodInfo _trajectory;

        /// <summary>The roots of the bodies in reach, three floats each.</summary>
        private static readonly float[] Roots = new float[MaxBodies * 3];
        /// <summary>The flattened <c>Trajectory</c> points of the round in flight.</summary>
        private static readonly float[] Points = new float[MaxPath * 3];

        /// <summary>
        /// Clears per-battle state; with _bound false the next Tick binds again, which also
        /// recomputes _capReady.
        /// </summary>
        internal static void Reset()
        {
            _bound = false;
            _logged = false;
            _lift = 0f;
            _capFailed = false;
            _lines = 0;
        }

        /// <summary>Takes the server's contact lift from the battle data and logs a change.</summary>
        public static void OnServer(Hashtable data)
        {
            // The value comes only from Lift, so an exact comparison works; for example 250
            // arriving in two battle updates logs "raised 2.5" once.
            float lift = Lift(data);
            if (lift == _lift) return;
            _lift = lift;
            Debug.Log("[CCNetcode] grenade contact top: " + (lift > 0f
                ? "raised " + lift.ToString("0.##", CultureInfo.InvariantCulture) + " u over the stock (server launcher.contact_lift)"
                : "stock"));
        }

        /// <summary>The lift in units from hundredths under the lift key, nothing when absent or not positive.</summary>
        private static float Lift(Hashtable data)
        {
            if (data == null) return 0f;
            object value = null;
            // A boxed byte and a boxed int of the same value are different Hashtable keys, so the
            // key is tried both ways.
            if (data.ContainsKey(LiftKey)) value = data[LiftKey];
            else if (data.ContainsKey((int)LiftKey)) value = data[(int)LiftKey];

            // Any integral payload widens to long; other types such as a float give no lift.
            long raw;
            if (value is int) raw = (int)value;
            else if (value is short) raw = (short)value;
            else if (value is byte) raw = (byte)value;
            else if (value is long) raw = (long)value;
            else return 0f;

            // Hundredths become units, held to MaxLift: 250 becomes 2.5, 900 becomes 9 and is cut
            // to 6, and 0 or below gives the stock top.
            if (raw <= 0L) return 0f;
            float lift = raw / 100f;
            return lift > GrenadeCap.MaxLift ? GrenadeCap.MaxLift : lift;
        }

        /// <summary>
        /// Runs the contact module's own tick, then lets a raised body top turn the owner's round
        /// back where the module let it fly or blew it elsewhere.
        /// </summary>
        public static int Tick(object tracer, object shot, bool owner, object shooter, ref object storage, out Vector3 impact)
        {
            impact = Vector3.zero;
            // Reflection writes the by-ref storage and the out impact back into this array, which
            // is why they are read from args[4] and args[5] after the call.
            object[] args = { tracer, shot, owner, shooter, storage, impact };
            // Only the owner's round is judged, only while a lift is set and the cap is still on,
            // and only when the tracer is a Component whose position can be read.
            Component body = owner && _lift > 0f && !_capFailed ? tracer as Component : null;
            // The tracer's position before the module moves it is the start of this tick's sweep.
            Vector3 from = body != null ? body.transform.position : Vector3.zero;

            int result;
            try
            {
                Bind();
                if (_tick == null) return 0;
                // Convert accepts whatever integral type the module's Tick returns.
                result = Convert.ToInt32(_tick.Invoke(null, args));
            }
            catch (Exception ex)
            {
                // A failing tick is warned about once and answers 0, leaving storage as it was and
                // impact at zero.
                Warn(ex);
                return 0;
            }

            storage = args[4];
            impact = (Vector3)args[5];

            // A blow sweeps only up to the module's impact, a fly to where the tracer now sits; a
            // blow also bounds how far from a body a raised contact may lie.
            if (body != null && (result == Fly || result == Blow))
            {
                Vector3 moved;
                if (Raised(shot, from, result == Blow ? impact : body.transform.position, result == Blow, out moved))
                {
                    // The tracer is moved to the raised contact, which becomes the impact, and the
                    // answer becomes a blow whatever the module said.
                    body.transform.position = moved;
                    impact = moved;
                    return Blow;
                }
                // A fly with no raised contact keeps flying; a blow goes on to the team check
                // below.
                if (result == Fly) return result;
            }

            // Only a blow can be cancelled by team pass-through, and only while the config and
            // Teams.Open() allow it.
            if (result != Blow || !Config.TeamPassThrough || !Teams.Open()) return result;
            try
            {
                object manager = _managerInstance != null ? _managerInstance.Invoke(null, null) : null;
                if (manager == null) return result;
                // A negative answer from Teams.Fuse, given a ball of FuseRadius centred FuseDrop
                // below the impact, cancels the blow with 0.
                if (Teams.Fuse(manager, impact + Vector3.down * FuseDrop, FuseRadius) < 0) return 0;
            }
            catch (Exception ex) { Warn(ex); }
            return result;
        }

        // ------------------------------------------------------------------
        // The contact top judgement
        // ------------------------------------------------------------------

        /// <summary>
        /// True when a raised body top meets the round between two points, with the place in
        /// <paramref name="at"/>. False leaves the game's own branch to judge.
        /// </summary>
        private static bool Raised(object shot, Vector3 before, Vector3 after, bool last, out Vector3 at)
        {
            at = Vector3.zero;
            try
            {
                // A tick that did not move or moved more than MaxSweep, for example 50 units, and
                // a cap that is off, all leave the game's answer.
                if (!GrenadeCap.Judged((after - before).magnitude) || !CapBound()) return false;
                // Fills Roots with the bodies whose raised top lies near this tick's straight
                // segment, a cheap filter before the path walk.
                int bodies = Bodies(before, after);
                if (bodies == 0) return false;
                int count = Trajectory(shot);
                // At least two points are needed to form one edge.
                if (count < 2) return false;

                // The sweep's ends become path positions; for example 3.4 means 40 percent along
                // the edge from point 3 to point 4.
                float start = GrenadeCap.OnPath(Points, count, before.x, before.y, before.z);
                float end = GrenadeCap.OnPath(Points, count, after.x, after.y, after.z);
                // found holds the earliest contact position over all bodies so far, and best its
                // offset into Roots; -1 means none yet.
                float found = -1f;
                int best = 0;
                for (int i = 0; i < bodies; i++)
                {
                    int b = i * 3;
                    float rx = Roots[b], ry = Roots[b + 1], rz = Roots[b + 2];
                    // On a blow, candidates farther from a body than the module's own impact point
                    // are refused; a round still flying has no such bound.
                    float ledge = last ? GrenadeCap.ToBody(after.x, after.y, after.z, rx, ry, rz) : float.MaxValue;

                    // Target gives the first candidate in the raised top before the round would
                    // enter that body's fuse ball, and Along then steps on by Step units. The walk
                    // ends at -1, past the sweep's end, or once it can no longer beat a contact
                    // already found.
                    float q = GrenadeCap.Target(Points, count, rx, ry, rz, _lift, out float stop, out float limit);
                    for (; q >= 0f && q <= end + Edge && (found < 0f || q < found); q = GrenadeCap.Along(Points, count, q, rx, ry, rz, _lift, stop, Mathf.Min(limit, ledge)))
                    {
                        // Positions at or before the sweep's start belonged to an earlier tick and
                        // are stepped over rather than accepted.
                        if (q <= start + Edge) continue;
                        GrenadeCap.PointAt(Points, count, q, out float px, out float py, out float pz);
                        // Target's first candidate is not held to ledge, so it is checked here;
                        // later steps are held by Along itself.
                        if (GrenadeCap.ToBody(px, py, pz, rx, ry, rz) > ledge) break;
                        Vector3 here = new Vector3(px, py, pz);
                        // A wall between this point and the body skips only this step; later steps
                        // may still see the body.
                        if (!Sees(here, new Vector3(rx, ry, rz))) continue;
                        // The first visible point ends this body's walk; another body can only
                        // replace it with a smaller position, because its loop stops at found.
                        found = q;
                        best = b;
                        at = here;
                        break;
                    }
                }
                if (found < 0f) return false;

                // At most LineCap contacts are logged per battle, each giving the height over the
                // body's root and the sideways distance from its axis.
                if (_lines < LineCap)
                {
                    _lines++;
                    Vector3 root = new Vector3(Roots[best], Roots[best + 1], Roots[best + 2]);
                    Debug.Log("[CCNetcode] grenade contact top: blew " + (at.y - root.y).ToString("0.0", CultureInfo.InvariantCulture)
                        + " u over a body's root, " + Flat(at, root).ToString("0.0", CultureInfo.InvariantCulture) + " u off its axis");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown inside a reflected call, turns the cap off
                // for the rest of the battle and logs the inner reason once.
                CapOff(Why(ex));
                return false;
            }
        }

        /// <summary>The round's full arc, flattened into <c>Points</c>, in the game's own terms.</summary>
        private static int Trajectory(object shot)
        {
            if (shot == null) return 0;
            Type type = shot.GetType();
            // The getter is looked up again only when the shot's runtime type differs from the
            // last one.
            if (type != _shotType)
            {
                _shotType = type;
                _trajectory = type.GetMethod("get_Trajectory", Any, null, Type.EmptyTypes, null);
            }
            // A shot type without the getter turns the cap off instead of failing each tick.
            if (_trajectory == null) { CapOff("the round's trajectory not found"); return 0; }

            IList list = _trajectory.Invoke(shot, null) as IList;
            // A path longer than MaxPath is refused whole rather than cut, so Raised returns false
            // for that round.
            if (list == null || list.Count > MaxPath) return 0;
            for (int i = 0; i < list.Count; i++)
            {
                object point = list[i];
                // One non-Vector3 element refuses the whole path; Points is a shared buffer, and
                // only its first count entries are meaningful after a successful read.
                if (!(point is Vector3)) return 0;
                Vector3 v = (Vector3)point;
                Points[i * 3] = v.x;
                Points[i * 3 + 1] = v.y;
                Points[i * 3 + 2] = v.z;
            }
            return list.Count;
        }

        /// <summary>Every other standing body the round could touch on its way from one point to another.</summary>
        private static int Bodies(Vector3 a, Vector3 b)
        {
            // CapBound has already confirmed that every member read here is present.
            object manager = _managerInstance.Invoke(null, null);
            IDictionary list = manager != null ? _players.GetValue(manager) as IDictionary : null;
            if (list == null) return 0;
            object local = _local.GetValue(manager);

            // With teams passing through, teammates are left out.
            bool pass = Config.TeamPassThrough && Teams.Open();
            int mine = 0;
            if (pass)
            {
                UnityEngine.Object mineBody = local as UnityEngine.Object;
                // A destroyed Unity object compares equal to null while its reference is not null;
                // either way, no local player means no team filtering.
                if (local == null || (!ReferenceEquals(mineBody, null) && mineBody == null)) pass = false;
                else mine = Convert.ToInt32(_team.Invoke(local, null));
            }

            // The height of the raised top's centre over a root, for example 7.5 for a lift of 2.
            float up = GrenadeCap.CapHeight + _lift;
            int count = 0;
            foreach (object player in list.Values)
            {
                Component body = player as Component;
                // The local player is never a target, and entries that are not Components are
                // passed over.
                if (body == null || ReferenceEquals(player, local) || body.transform == null) continue;
                Vector3 root = body.transform.position;
                // A root with NaN or infinity would poison every distance below, so it is left
                // out.
                if (float.IsNaN(root.x) || float.IsNaN(root.y) || float.IsNaN(root.z) || float.IsInfinity(root.x) || float.IsInfinity(root.y) || float.IsInfinity(root.z)) continue;
                // The raised top's centre must come within its radius of the round's segment.
                if (Reach(root + Vector3.up * up, a, b) >= GrenadeCap.CapRadius) continue;
                // The reflected life check comes after the cheap distance test, so far bodies cost
                // no reflection call.
                if ((bool)_isDead.Invoke(player, null)) continue;

                if (pass)
                {
                    int team = Convert.ToInt32(_team.Invoke(player, null));
                    // Team 0 counts as no team, so two team-0 players are never treated as
                    // teammates.
                    if (team == mine && team != 0) continue;
                }

                int i = count * 3;
                Roots[i] = root.x;
                Roots[i + 1] = root.y;
                Roots[i + 2] = root.z;
                // At most MaxBodies are gathered; any beyond that are not judged this tick.
                if (++count == MaxBodies) break;
            }
            return count;
        }

        /// <summary>How far a point is from the segment between two others.</summary>
        private static float Reach(Vector3 c, Vector3 a, Vector3 b)
        {
            Vector3 span = b - a;
            float length = span.sqrMagnitude;
            // Projects the point onto the segment and clamps to its ends; a zero-length segment
            // measures from a. For example, a (0,0,0), b (10,0,0) and c (5,3,0) give a share of
            // 0.5 and a distance of 3.
            float q = length > 1e-08f ? Mathf.Clamp01(Vector3.Dot(c - a, span) / length) : 0f;
            return (c - (a + span * q)).magnitude;
        }

        /// <summary>How far a point is from a body's centre line, sideways only.</summary>
        private static float Flat(Vector3 point, Vector3 root)
        {
            float dx = point.x - root.x;
            float dz = point.z - root.z;
            // Height is ignored, matching the log's "off its axis" figure.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>True when nothing but bodies stands between the round and the body's fuse centre.</summary>
        private static bool Sees(Vector3 from, Vector3 root)
        {
            // Sight runs to the fuse ball's centre, FuseDrop over the root.
            Vector3 to = root + Vector3.up * FuseDrop;
            Vector3 span = to - from;
            float length = span.magnitude;
            // A point already at that centre counts as seen, since there is no ray to cast.
            if (length <= Edge) return true;
            RaycastHit[] hits = Physics.RaycastAll(new Ray(from, span), length, SightMask);
            for (int i = 0; i < hits.Length; i++)
            {
                // Hits within 0.001 of the far end sit on the target itself and do not block.
                if (hits[i].distance >= length - 0.001f) continue;
                Transform part = hits[i].transform;
                // Anything under a CombatPlayer is a body, which never blocks; _combat is always
                // set whenever the cap is bound.
                if (part != null && part.GetComponentInParent(_combat) != null) continue;
                return false;
            }
            return true;
        }

        // Anything missing steps the judgement back to the game's own for the rest of the
        // battle and is said once.
        private static bool CapBound()
        {
            if (_capFailed) return false;
            if (_capReady) return true;
            // The first call after a failed bind turns the cap off and says which members were
            // missing.
            CapOff("players, life or team not found");
            return false;
        }

        /// <summary>The reflected call's own reason rather than the wrapper's.</summary>
        private static string Why(Exception ex)
        {
            // Exceptions thrown inside a method called by reflection arrive wrapped in
            // TargetInvocationException, whose inner exception carries the real reason.
            Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            return inner.GetType().Name + ": " + inner.Message;
        }

        /// <summary>Said once, and the cap steps back to the game's own judgement for the rest of the battle.</summary>
        private static void CapOff(string why)
        {
            // Later calls return at once, so the warning appears once per battle.
            if (_capFailed) return;
            _capFailed = true;
            Debug.LogWarning("[CCNetcode] grenade contact top off for this battle: " + why);
        }

        /// <summary>
        /// Reflects the contact module and the game's one way to every body, once. The module
        /// being absent leaves the stock judgement unchanged.
        /// </summary>
        private static void Bind()
        {
            if (_bound) return;
            // Set before the lookups, so a lookup that finds nothing is not retried until Reset.
            _bound = true;

            const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            Type type = Game.Foreign("CCGrenadeContact.Runtime", "CCGrenadeContact.Runtime");
            if (type != null)
            {
                MethodInfo[] methods = type.GetMethods(AnyStatic);
                for (int i = 0; i < methods.Length; i++)
                {
                    // The first static Tick with six parameters is taken; overloads with other
                    // counts are passed over.
                    if (methods[i].Name == "Tick" && methods[i].GetParameters().Length == 6)
                    {
                        _tick = methods[i];
                        break;
                    }
                }
            }

            Type manager = Game.Find("PlayerManager");
            _managerInstance = manager != null ? manager.GetMethod("get_Instance", AnyStatic) : null;
            _combat = Game.Find("CombatPlayer");
            _players = manager != null ? manager.GetField("Players", Any) : null;
            _local = manager != null ? manager.GetField("LocalPlayer", Any) : null;
            _isDead = _combat != null ? _combat.GetMethod("get_IsDead", Any, null, Type.EmptyTypes, null) : null;
            _team = _combat != null ? _combat.GetMethod("get_Team", Any, null, Type.EmptyTypes, null) : null;
            // The cap needs all six members; a single missing one keeps it off through CapBound.
            _capReady = _managerInstance != null && _combat != null && _players != null && _local != null && _isDead != null && _team != null;

            // Only the module's absence is reported here; the cap's own missing members are
            // reported by CapBound.
            if (_tick == null) Debug.LogWarning("[CCNetcode] grenade contact module not found, tracer falls back to its own branch");
        }

        private static void Warn(Exception ex)
        {
            // Only the first failure per battle is logged, since only Reset clears _logged.
            if (_logged) return;
            _logged = true;
            Debug.LogWarning("[CCNetcode] grenade contact: " + ex.Message);
        }
    }

    /// <summary>
    /// The contact cap's arithmetic. A body wears a fuse ball of radius 6 centred 3.5 over its
    /// root; the raised top is a ball of radius 4 centred 5.5 plus the lift over it, counted
    /// only outside the fuse ball.
    /// </summary>
    internal static class GrenadeCap
    {
        /// <summary>
        /// SphereRadius and SphereHeight hold the same values as Grenade's FuseRadius and FuseDrop,
        /// which the tick's team check and sight test use.
        /// </summary>
        internal const float SphereRadius = 6f;
        internal const float SphereHeight = 3.5f;
        internal const float CapRadius = 4f;
        internal const float CapHeight = 5.5f;
        /// <summary>
        /// The body's vertical line runs from its root up this far, for ToBody and Nearest.
        /// </summary>
        internal const float BodyTop = 6.6f;
        // The highest lift the server may set.
        internal const float MaxLift = 6f;
        /// <summary>
        /// Along advances this many units of path length per step, so contacts are tried at
        /// half-unit spacing along the path.
        /// </summary>
        internal const float Step = 0.5f;
        // The longest move in one tick the cap judges; past it the game's branch decides.
        internal const float MaxSweep = 40f;

        /// <summary>True while the point is inside the fuse ball over the root.</summary>
        internal static bool InSphere(float px, float py, float pz, float rx, float ry, float rz)
        {
            // The boundary counts as outside: a point 6 units straight above the fuse centre gives
            // 36, which is not below 36.
            float dx = px - rx;
            float dy = py - (ry + SphereHeight);
            float dz = pz - rz;
            return dx * dx + dy * dy + dz * dz < SphereRadius * SphereRadius;
        }

        /// <summary>True while the point is inside the raised top and outside the fuse ball.</summary>
        internal static bool InCap(float px, float py, float pz, float rx, float ry, float rz, float lift)
        {
            // The negated test also refuses a NaN lift.
            if (!(lift > 0f)) return false;
            float dx = px - rx;
            // With a lift of 2 and a root at height 0, the top's centre is at 7.5. A point at
            // height 10 lies in it (2.5 off) and outside the fuse ball (6.5 from 3.5), so it
            // counts, while one at height 8 is in both and does not.
            float dy = py - (ry + CapHeight + lift);
            float dz = pz - rz;
            if (!(dx * dx + dy * dy + dz * dz < CapRadius * CapRadius)) return false;
            return !InSphere(px, py, pz, rx, ry, rz);
        }

        /// <summary>How far a point is from the body's vertical line, from its root up to <c>BodyTop</c>.</summary>
        internal static float ToBody(float px, float py, float pz, float rx, float ry, float rz)
        {
            float dy = py - ry;
            // Only the height outside root to root plus BodyTop counts; for example, a point 3 to
            // the side and 8.6 over the root gives along 2 and a distance of about 3.6.
            float along = dy < 0f ? dy : dy > BodyTop ? dy - BodyTop : 0f;
            float sx = px - rx;
            float sz = pz - rz;
            return (float)Math.Sqrt(sx * sx + along * along + sz * sz);
        }

        /// <summary>True where the round has anywhere left to sweep and stays within the cap's cost.</summary>
        internal static bool Judged(float length)
        {
            // Zero-length and over-long moves are both left to the game.
            return length > 0.0001f && length <= MaxSweep;
        }

        /// <summary>
        /// Where on the round's segment the body's own line passes closest, as a share of it.
        /// </summary>
        internal static float Nearest(float ax, float ay, float az, float bx, float by, float bz, float rx, float ry, float rz)
        {
            // Finds the closest pair between the round's segment, a + s·q, and the body's line,
            // root + (0, BodyTop·y, 0), by setting both partial derivatives of the squared
            // distance to zero.
            float sx = bx - ax;
            float sy = by - ay;
            float sz = bz - az;
            float offx = ax - rx;
            float offy = ay - ry;
            float offz = az - rz;
            float a = sx * sx + sy * sy + sz * sz;
            if (!(a > 1e-08f)) return 0f;

            float qq = BodyTop * BodyTop;
            float bb = BodyTop * offy;
            float dd = sx * offx + sy * offy + sz * offz;
            float ee = BodyTop * sy;
            float det = a * qq - ee * ee;
            // A det near zero means the segment runs parallel to the body line, for example a
            // round falling straight down, and every q is equally close, so 0 is used.
            float q = det > 1e-6f * a * qq ? Clamp01((ee * bb - dd * qq) / det) : 0f;
            // y is the share up the body's line; outside 0 to 1 the closest point is the root or
            // the top, and q is recomputed against that single point.
            float y = (ee * q + bb) / qq;
            if (y < 0f) q = Clamp01(-dd / a);
            else if (y > 1f) q = Clamp01((ee - dd) / a);
            return q;
        }

        /// <summary>
        /// Where along the segment the round enters the fuse ball, as a share of it: 0 when it
        /// starts inside, 2 when it does not enter on this segment.
        /// </summary>
        internal static float SphereEntry(float ax, float ay, float az, float bx, float by, float bz, float rx, float ry, float rz)
        {
            // Solves |d + u·t|² = R² for its smaller root, using half the usual b. For example,
            // starting 10 over the fuse centre and moving 10 straight down gives c 64, half -100
            // and discriminant 3600, so entry comes at share 0.4.
            float dx = ax - rx;
            float dy = ay - (ry + SphereHeight);
            float dz = az - rz;
            float c = dx * dx + dy * dy + dz * dz - SphereRadius * SphereRadius;
            // Starting inside the ball counts as entering at once.
            if (c < 0f) return 0f;
            float ux = bx - ax;
            float uy = by - ay;
            float uz = bz - az;
            float a = ux * ux + uy * uy + uz * uz;
            // 2 is a sentinel that any check against 1 reads as not on this segment.
            if (!(a > 1e-08f)) return 2f;
            float half = dx * ux + dy * uy + dz * uz;
            float discriminant = half * half - a * c;
            if (discriminant < 0f) return 2f;
            float at = (-half - (float)Math.Sqrt(discriminant)) / a;
            if (!(at >= 0f) || !(at <= 1f)) return 2f;
            return at;
        }

        /// <summary>
        /// The point at a path position: the whole part picks the edge, the rest the share along it.
        /// </summary>
        internal static void PointAt(float[] path, int count, float q, out float x, out float y, out float z)
        {
            // For example, q 2.25 on five points takes the edge from point 2 to point 3 at a
            // quarter. The index is held to the last edge, so q equal to count - 1 lands on the
            // last point, and with fewer than two points the first point is returned.
            int i = (int)q;
            if (i > count - 2) i = count - 2;
            if (i < 0) i = 0;
            float frac = count < 2 ? 0f : q - i;
            int a = i * 3;
            int b = count < 2 ? a : a + 3;
            x = path[a] + (path[b] - path[a]) * frac;
            y = path[a + 1] + (path[b + 1] - path[a + 1]) * frac;
            z = path[a + 2] + (path[b + 2] - path[a + 2]) * frac;
        }

        /// <summary>The path position nearest a point: its nearest edge plus the share of it reached.</summary>
        internal static float OnPath(float[] path, int count, float px, float py, float pz)
        {
            // Compares squared distances; a tie keeps the earlier edge, and fewer than two points
            // give position 0.
            float best = float.MaxValue;
            float found = 0f;
            for (int i = 0; i + 1 < count; i++)
            {
                int o = i * 3;
                float dx = path[o + 3] - path[o];
                float dy = path[o + 4] - path[o + 1];
                float dz = path[o + 5] - path[o + 2];
                float rx = px - path[o];
                float ry = py - path[o + 1];
                float rz = pz - path[o + 2];
                float length = dx * dx + dy * dy + dz * dz;
                float at = length > 1e-08f ? Clamp01((rx * dx + ry * dy + rz * dz) / length) : 0f;
                float x = rx - dx * at;
                float y = ry - dy * at;
                float z = rz - dz * at;
                float ee = x * x + y * y + z * z;
                if (ee < best)
                {
                    best = ee;
                    found = i + at;
                }
            }
            return found;
        }

        /// <summary>
        /// The path position nearest the body before the round enters its fuse ball, when that
        /// lies in the raised top; otherwise -1. <c>stop</c> is where the fuse ball is entered,
        /// <c>limit</c> the distance from the body there.
        /// </summary>
        internal static float Target(float[] path, int count, float rx, float ry, float rz, float lift, out float stop, out float limit)
        {
            // Without a fuse entry, stop stays at the path's end, so limit is then measured from
            // the last point.
            stop = count - 1;
            limit = float.MaxValue;
            if (!(lift > 0f) || path == null || count < 2) return -1f;
            float best = float.MaxValue;
            float q = -1f;
            for (int i = 0; i + 1 < count; i++)
            {
                int o = i * 3;
                float ax = path[o], ay = path[o + 1], az = path[o + 2];
                float bx = path[o + 3], by = path[o + 4], bz = path[o + 5];

                // Each edge's closest approach is cut off at the fuse entry, so the candidate
                // always lies before the ball.
                float enter = SphereEntry(ax, ay, az, bx, by, bz, rx, ry, rz);
                float end = enter > 1f ? 1f : enter;
                float at = Nearest(ax, ay, az, bx, by, bz, rx, ry, rz);
                if (at > end) at = end;
                float ledge = ToBody(ax + (bx - ax) * at, ay + (by - ay) * at, az + (bz - az) * at, rx, ry, rz);
                if (ledge < best)
                {
                    best = ledge;
                    q = i + at;
                }
                // Edges after the first fuse entry are not looked at.
                if (enter <= 1f)
                {
                    stop = i + enter;
                    break;
                }
            }
            float x, y, z;
            PointAt(path, count, stop, out x, out y, out z);
            // limit is the body distance at the entry point, so Along never accepts a point
            // farther from the body than where the round would reach the fuse ball.
            limit = ToBody(x, y, z, rx, ry, rz);

            // Only a lifted reading carries the answer here; the fuse ball and the nearest
            // approach stay with the game's own judgement for every round they would miss.
            if (q < 0f || stop - q < 0.0001f) return -1f;
            PointAt(path, count, q, out x, out y, out z);
            // Even a valid nearest approach is dropped unless that point lies in the raised top
            // and outside the fuse ball.
            if (!InCap(x, y, z, rx, ry, rz, lift)) return -1f;
            return q;
        }

        /// <summary>
        /// The path position a step further on, while it stays in the raised top, before the fuse
        /// ball and no farther from the body than <c>limit</c>; otherwise -1.
        /// </summary>
        internal static float Along(float[] path, int count, float q, float rx, float ry, float rz, float lift, float stop, float limit)
        {
            int i = (int)q;
            float at = q - i;
            // Walks Step units of arc length from q, spilling across edges and passing over
            // zero-length ones. For example, at 1.9 on an edge 2 long only 0.2 remain, so 0.3
            // carries onto edge 2, and if that edge is 3 long the result is 2.1.
            float left = Step;
            while (i + 1 < count)
            {
                int o = i * 3;
                float dx = path[o + 3] - path[o];
                float dy = path[o + 4] - path[o + 1];
                float dz = path[o + 5] - path[o + 2];
                float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                float rest = (1f - at) * len;
                if (rest >= left && len > 1e-06f)
                {
                    at += left / len;
                    break;
                }
                left -= rest;
                i++;
                at = 0f;
            }
            // Running off the path's last point ends the walk.
            if (i + 1 >= count) return -1f;
            float next = i + at;
            // Past the fuse ball's entry the game's own judgement takes over.
            if (next > stop) return -1f;
            float nx, ny, nz;
            PointAt(path, count, next, out nx, out ny, out nz);
            // Leaving the raised top, or moving farther from the body than limit, ends the walk
            // too.
            if (!InCap(nx, ny, nz, rx, ry, rz, lift) || ToBody(nx, ny, nz, rx, ry, rz) > limit) return -1f;
            return next;
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }
    }
}

/*
 * Turns one shotgun trigger pull into several seeded pellet rays, records which players they
 * strike, and later feeds per-pellet results back into tracers, sparks and damage numbers. Fire
 * runs first for each shot: it binds client members by reflection once, traces the extra rays,
 * adds damage rows and stores a State keyed by the shot object. Append, AfterCone and the tracer,
 * spark and flesh lookups then read that State through Find, which drops it after two seconds or
 * once eight newer shots push it out. OnServer sets pellets per weapon from the server's table,
 * and OnEcho stores the per-pellet damage that Damage draws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CCNetcodeRuntime
{
    /// <summary>Shotgun pellets: each trigger pull becomes several rays spread through a cone instead of
    /// one straight line.</summary>
    public static class Pellets
    {
        /// <summary>
        /// Pellets per shot when the server names no count for the weapon; it is also the count the
        /// log reports for other shotguns.
        /// </summary>
        public const int Count = 8;
        /// <summary>
        /// Upper bound on a server-named ray count and on each zone tally in Append. Append packs
        /// each tally into four bits, and 15 is the largest value that fits.
        /// </summary>
        private const int MaxRays = 15;
        private const float SpreadShare = 0.5f;
        private const int ShotMask = -773;
        /// <summary>
        /// Length of a missed pellet's tracer, measured from the ray origin along its direction.
        /// </summary>
        private const float SkyDistance = 300f;
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        // Vertical spacing between the damage numbers of one shot, in world units.
        private const float NumberStep = 1.05f;
        /// <summary>
        /// Pellet state per shot object, found again by reference from the tracer and packet hooks.
        /// Order holds the same keys oldest first, so Fire can cap the map at eight shots.
        /// </summary>
        private static readonly Dictionary<object, State> States = new Dictionary<object, State>();
        private static readonly Queue<object> Order = new Queue<object>();
        /// <summary>
        /// Draws each shot's seed. One shared generator, used only from Fire.
        /// </summary>
        private static readonly System.Random Seeds = new System.Random();
        /// <summary>
        /// Weapon id to pellets per shot. OnServer fills it, and Fire reads it only while _told is
        /// set.
        /// </summary>
        private static readonly Dictionary<int, int> RaysById = new Dictionary<int, int>();
        // Pellet hits of the last server verdict, actor to each pellet's damage and zone packed in two
        // bytes. Replaced every echo.
        private static readonly Dictionary<int, byte[]> Marks = new Dictionary<int, byte[]>();
        // Critical bits of each actor's pellets, one bit per pellet.
        private static readonly Dictionary<int, int> Crits = new Dictionary<int, int>();
        /// <summary>
        /// Hashtable keys on outgoing packets and rows: the shot seed, the packed zone tally per
        /// row (also the per-pellet marks in the echo), the ray count, and the crit bits in the
        /// echo.
        /// </summary>
        public const byte ShotKey = 85, RowKey = 87, RaysKey = 88, CritKey = 89;
        /// <summary>
        /// Key of the weapon table inside a server verdict.
        /// </summary>
        private const byte TableKey = 9;
        /// <summary>
        /// Set once a verdict carried a table. _toldText is the last table text logged, so an
        /// unchanged table is not logged again.
        /// </summary>
        private static bool _told;
        private static string _toldText;
        /// <summary>
        /// _bound and _namesBound record that binding was tried, and _ready and _namesReady hold
        /// the result; a failed bind is never retried. _logged limits the exception warning to one
        /// per session, shared by Fire and Damage.
        /// </summary>
        private static bool _bound, _ready, _logged;
        private static bool _namesBound, _namesReady;
        private static MethodInfo _cast, _lineClear, _hasTargets, _origin, _normal, _angle, _localPlayer, _weaponId;
        private static ConstructorInfo _shotCtor, _rowCtor;
        private static FieldInfo _rowTransform, _rowZone, _itemRoot, _weapon;
        private static Type _player, _item;
        private static HashSet<string> _bones;
        private static string _groinA, _groinB, _head, _passName, _passScene;
        private static MethodInfo _shotDamage;
        private static Type _zoneType;
        private static Transform _anchor;

        // Reads a string constant of the client's string table by its one-char field name.
        private static string Text(Type strings, int code)
        {
            // The code becomes a one-character field name. A missing field or a non-string value
            // yields null.
            FieldInfo field = strings.GetField(((char)code).ToString(), Any);
            return field == null ? null : field.GetValue(null) as string;
        }

        /// <summary>The client types and member names this build draws from, found by name.</summary>
        private static bool BindNames()
        {
            // Runs at most once: the flag is set before the attempt, so a failure is cached and
            // every later call returns false without retrying.
            if (_namesBound)
            {
                return _namesReady;
            }
            _namesBound = true;
            try
            {
                Type strings = Game.Find('扸'.ToString());
                _player = Game.Find("CombatPlayer");
                _item = Game.Find("Item");
                if (strings == null || _player == null || _item == null)
                {
                    throw new InvalidOperationException("types");
                }
                _itemRoot = _item.GetField("Root", Any);

                // Every listed name must resolve to a non-empty string; otherwise the whole bind
                // fails and no hit counts as a body hit.
                HashSet<string> bones = new HashSet<string>();
                int[] boneCodes = { 22460, 22461, 22462, 22463, 22366, 22464, 22465, 22466, 22467, 22468, 22469, 22470, 22471, 22472, 22473 };
                foreach (int boneCode in boneCodes)
                {
                    string name = Text(strings, boneCode);
                    if (string.IsNullOrEmpty(name))
                    {
                        throw new InvalidOperationException("bone names");
                    }
                    bones.Add(name);
                }
                _bones = bones;
                // These three come from codes that are also in the bone list, so they belong to
                // _bones. A pellet bone equal to one of them picks its damage zone in Fire.
                _groinA = Text(strings, 22462);
                _head = Text(strings, 22465);
                _groinB = Text(strings, 22366);
                // Name of the scenery object and of the scene in which Cast lets pellets pass
                // through it. Neither is in the bone set.
                _passName = Text(strings, 22459);
                _passScene = Text(strings, 22483);
                // Ready only if Item exposes Root, which Owner needs to climb from a bone to its
                // player.
                _namesReady = _itemRoot != null;
            }
            catch (Exception ex)
            {
                _namesReady = false;
                Debug.LogWarning("[CCNetcode] body names: " + ex.Message);
            }
            return _namesReady;
        }

        /// <summary>Whether this build's body names were found.</summary>
        internal static bool BodiesKnown()
        {
            return BindNames();
        }

        /// <summary>Who a hit landed on, but only through a character body.</summary>
        internal static Component BodyOwner(Transform hit)
        {
            if (hit == null || !BindNames())
            {
                return null;
            }
            string name = hit.name;
            // Only a transform whose name is in the bone set counts. Anything else, even a child
            // of a player, returns null.
            return name != null && _bones.Contains(name) ? Owner(hit) : null;
        }

        /// <summary>Whether the hit is the pass-through scenery of the one scene that has it.</summary>
        internal static bool SeeThrough(Transform hit)
        {
            return hit != null && BindNames() && hit.name == _passName && SceneManager.GetActiveScene().name == _passScene;
        }

        private static bool Bind(object controller)
        {
            // Like BindNames, this is tried once. The controller type of the first call fixes
            // _weapon and _localPlayer for all later controllers.
            if (_bound)
            {
                return _ready;
            }
            _bound = true;
            try
            {
                Game.Bind();
                Type castType = Game.Find("y");
                Type lineType = Game.Find("lc");
                Type shotType = Game.Find("lb");
                Type targetType = Game.Find("lf");
                if (!Game.Ready || castType == null || lineType == null || shotType == null || targetType == null || !BindNames())
                {
                    throw new InvalidOperationException("types");
                }
                // The cast takes a ray, a radius, an out hit, a distance, a layer mask and a flag,
                // matching the argument array built in Cast.
                _cast = castType.GetMethod("SphereCast", Any,
                    null, new Type[] { typeof(Ray), typeof(float), typeof(RaycastHit).MakeByRefType(),
                        typeof(float), typeof(int), typeof(bool) }, null);
                _lineClear = lineType.GetMethod("CheckStraightShot", Any,
                    null, new Type[] { typeof(Vector3), typeof(Vector3), typeof(Vector3).MakeByRefType() }, null);
                _hasTargets = shotType.GetMethod("get_HasTargets", Any, null, Type.EmptyTypes, null);
                _origin = shotType.GetMethod("get_Origin", Any, null, Type.EmptyTypes, null);
                _normal = shotType.GetMethod("get_Direction", Any, null, Type.EmptyTypes, null);
                _shotCtor = shotType.GetConstructor(new Type[] { typeof(Vector3), typeof(Vector3), typeof(byte) });
                _rowCtor = targetType.GetConstructor(Type.EmptyTypes);
                _rowTransform = targetType.GetField("cuw", Any);
                _rowZone = targetType.GetField("cuz", Any);

                Type player = controller.GetType();
                // The weapon field sits on the controller's own type or on its base.
                _weapon = player.GetField("ko", Any)
                    ?? (player.BaseType != null ? player.BaseType.GetField("ko", Any) : null);
                _localPlayer = player.GetMethod("get_LocalPlayer", Any, null, Type.EmptyTypes, null)
                    ?? (player.BaseType != null ? player.BaseType.GetMethod("get_LocalPlayer", Any, null, Type.EmptyTypes, null) : null);
                // _angle is required for _ready, but _weaponId is not. Without _weaponId, Fire
                // never consults the server table and always fires Count pellets.
                if (_weapon != null)
                {
                    _angle = _weapon.FieldType.GetMethod("get_Angle", Any, null, Type.EmptyTypes, null);
                }
                if (_weapon != null)
                {
                    _weaponId = _weapon.FieldType.GetMethod("get_WeaponID", Any, null, Type.EmptyTypes, null);
                }

                // Every member except _weaponId must resolve. Any miss throws into the catch, so
                // the warning is logged and Fire leaves shots untouched from then on.
                _ready = _cast != null && _lineClear != null && _hasTargets != null && _origin != null
                    && _normal != null && _shotCtor != null && _rowCtor != null && _rowTransform != null
                    && _rowZone != null && _itemRoot != null && _weapon != null && _localPlayer != null && _angle != null;
                if (!_ready)
                {
                    throw new InvalidOperationException("members");
                }
            }
            catch (Exception ex)
            {
                _ready = false;
                Debug.LogWarning("[CCNetcode] pellets off, the shotgun stays stock: " + ex.Message);
            }
            return _ready;
        }

        /// <summary>Forgets the server's weapon table.</summary>
        public static void Reset()
        {
            // After this, Fire uses Count for every shotgun and stops sending the ray count,
            // because announce depends on _told.
            RaysById.Clear();
            _told = false;
            _toldText = null;
        }

        /// <summary>Takes the server's weapon table from a verdict: pairs of weapon id and pellets per shot.
        /// A verdict without one empties the table, and every shotgun fires the default count.</summary>
        public static void OnServer(Hashtable data)
        {
            try
            {
                object value = null;
                // The key may arrive boxed as a byte or as an int, so both forms are tried, byte
                // first.
                if (data != null && data.ContainsKey((byte)TableKey))
                {
                    value = data[(byte)TableKey];
                }
                else if (data != null && data.ContainsKey((int)TableKey))
                {
                    value = data[(int)TableKey];
                }
                // Anything other than a collection, including a missing key, clears the table. The
                // notice is logged only if a table was in force.
                if (!(value is ICollection flat))
                {
                    if (_told)
                    {
                        Debug.Log("[CCNetcode] shotgun rays: the server names none now, eight pellets");
                    }
                    Reset();
                    return;
                }
                // The collection is read as flat pairs: even positions are ids, odd positions are
                // counts. Example: 12, 10, 40, 20 gives 12:10 and 40:15 after the cap. A pair with
                // a zero or negative id or count is skipped, and an unpaired last item is ignored.
                RaysById.Clear();
                int id = 0;
                bool half = false;
                foreach (object item in flat)
                {
                    int number = Number(item);
                    if (!half)
                    {
                        id = number;
                    }
                    else if (id > 0 && number > 0)
                    {
                        RaysById[id] = Math.Min(number, MaxRays);
                    }
                    half = !half;
                }
                // Ids are sorted so the same table always yields the same text, which lets the
                // comparison below suppress repeat logs.
                List<int> ids = new List<int>(RaysById.Keys);
                ids.Sort();
                string text = "";
                for (int index = 0; index < ids.Count; index++)
                {
                    text += (index > 0 ? " " : "") + ids[index] + ":" + RaysById[ids[index]];
                }
                // Set even for an empty table. Fire then still announces its ray count, which is
                // Count for every weapon.
                _told = true;
                if (text == _toldText)
                {
                    return;
                }
                _toldText = text;
                Debug.Log("[CCNetcode] shotgun rays " + (text.Length > 0 ? text : "(empty table)")
                    + " (server shotgun.bullets; other shotguns " + Count + ")");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] shotgun rays: " + ex.Message);
            }
        }

        /// <summary>
        /// Unboxes the integer types a Hashtable may carry. A long is truncated, and any other type
        /// counts as 0, which OnServer treats as no entry.
        /// </summary>
        private static int Number(object value)
        {
            if (value is int)
            {
                return (int)value;
            }
            if (value is short)
            {
                return (short)value;
            }
            if (value is byte)
            {
                return (byte)value;
            }
            if (value is long)
            {
                return (int)(long)value;
            }
            return 0;
        }

        /// <summary>
        /// Integer mixing with shifts and multiplies. uint arithmetic wraps, so any input gives a
        /// well-spread 32-bit output, and equal inputs always give equal outputs.
        /// </summary>
        private static uint Hash(uint x)
        {
            x ^= x >> 16;
            x *= 0x7feb352du;
            x ^= x >> 15;
            x *= 0x846ca68bu;
            x ^= x >> 16;
            return x;
        }

        /// <summary>Pellet direction: each ray index takes its own slice of a ring around the forward
        /// axis, at a random width within the half angle, seeded per shot.</summary>
        public static Vector3 Direction(Vector3 forward, float halfAngle, int seed, int index, int rays)
        {
            // The ray index is multiplied by a fixed constant and added to the seed before
            // hashing, so neighbouring indices draw unrelated values. The same seed, index and ray
            // count always give the same direction, and the seed is what Append sends.
            uint random = Hash(unchecked((uint)(seed + index * unchecked((int)0x9e3779b9))));
            // The low 16 bits pick the position inside this ray's ring slice and the high 16 bits
            // the distance from the axis, each scaled to 0..1.
            float ring = (random & 0xffffu) / 65535f;
            float area = (random >> 16) / 65535f;
            // Ray indices start at 1, so rays - 1 slices cover the full circle. With 8 rays, index
            // 1 lies in 0..2π/7 and index 7 in 12π/7..2π. The Max keeps a one-ray count from
            // dividing by zero.
            float angle = (index - 1 + ring) * (2f * Mathf.PI / Math.Max(rays - 1, 1));
            // The offset runs from the square root of 0.1 up to 1 times the tangent of the half
            // angle, and the root spreads pellets evenly over the disc. With a half angle of 0.1,
            // the width falls between about 0.032 and 0.100.
            float width = Mathf.Tan(halfAngle) * Mathf.Sqrt(0.1f + 0.9f * area);
            Vector3 across = Vector3.Cross(Vector3.up, forward);
            // Aiming straight up or down makes the cross product vanish, so a fixed side axis
            // stands in.
            if (across.sqrMagnitude < 1e-6f)
            {
                across = Vector3.right;
            }
            across.Normalize();
            Vector3 up = Vector3.Cross(forward, across);
            // Forward plus a sideways offset of length width, normalised. The pellet therefore
            // leans by at most the half angle when forward has unit length.
            return (forward + across * (Mathf.Cos(angle) * width) + up * (Mathf.Sin(angle) * width)).normalized;
        }

        /// <summary>The hit transform is a body bone; the player sits two or one levels up, or on the
        /// root of the bone's Item.</summary>
        private static Component Owner(Transform bone)
        {
            // Tries the grandparent, then the parent, then the Root of an Item on the bone itself.
            // The first CombatPlayer component found wins; the result is null when none is found.
            Transform parent = bone.parent;
            Component player = null;
            if (parent != null && parent.parent != null)
            {
                player = parent.parent.GetComponent(_player);
            }
            if (player == null && parent != null)
            {
                player = parent.GetComponent(_player);
            }
            if (player == null)
            {
                Component item = bone.GetComponent(_item);
                Transform root = item != null ? _itemRoot.GetValue(item) as Transform : null;
                if (root != null)
                {
                    player = root.GetComponent(_player);
                }
            }
            return player;
        }

        private static bool Cast(Ray ray, out RaycastHit hit)
        {
            // The argument order follows the bound signature, and the out hit comes back in
            // args[2]. The distance is unlimited and the radius comes from Sphere.Pellet.
            object[] args = { ray, Sphere.Pellet(), null, float.PositiveInfinity, ShotMask, true };
            bool ok = (bool)_cast.Invoke(null, args);
            hit = ok ? (RaycastHit)args[2] : default(RaycastHit);
            if (!ok || hit.transform == null)
            {
                return false;
            }
            // Pass-through scenery: the ray goes on from just behind it.
            if (hit.transform.name == _passName && SceneManager.GetActiveScene().name == _passScene)
            {
                args = new object[] { new Ray(hit.point + ray.direction * 0.1f, ray.direction), Sphere.Pellet(), null, float.PositiveInfinity, ShotMask, true };
                ok = (bool)_cast.Invoke(null, args);
                hit = ok ? (RaycastHit)args[2] : default(RaycastHit);
                if (!ok || hit.transform == null)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Note(State state, int actor, int zone)
        {
            int[] tally;
            if (!state.Hits.TryGetValue(actor, out tally))
            {
                tally = new int[3];
                state.Hits[actor] = tally;
            }
            // Tally slots: zone 32 counts in slot 2, zone 16 in slot 1, and every other zone in
            // slot 0.
            tally[zone == 32 ? 2 : zone == 16 ? 1 : 0]++;
        }

        /// <summary>Shape one shot: trace the remaining pellets, add a damage row for each other player
        /// they hit, and remember the cone for the tracers.</summary>
        public static object Fire(object shot, Ray ray, object controller)
        {
            try
            {
                // Every early return hands back the shot unchanged, so a failed bind or a missing
                // weapon leaves the stock single-ray shot.
                if (controller == null || !Bind(controller))
                {
                    return shot;
                }
                object weapon = _weapon.GetValue(controller);
                if (weapon == null)
                {
                    return shot;
                }
                // Half of the weapon's Angle, in radians as Mathf.Tan reads it. Example: 0.2 gives
                // 0.1; 0.5 gives 0.25, clamped to 0.15; NaN or zero falls back to 0.05.
                float crossride = (float)_angle.Invoke(weapon, null) * 0.5f;
                if (float.IsNaN(crossride) || crossride <= 0f)
                {
                    crossride = 0.05f;
                }
                crossride = Mathf.Clamp(crossride, 0.01f, 0.15f);

                int rays = Count;
                bool announce = false;
                object id;
                int known;
                // Once a table is in force, the ray count is announced even when this weapon's id
                // is absent from the table and Count is used.
                if (_told && _weaponId != null)
                {
                    id = _weaponId.Invoke(weapon, null);
                    if (id is int && RaysById.TryGetValue((int)id, out known))
                    {
                        rays = known;
                    }
                    announce = true;
                }

                // The seed lies in 1..int.MaxValue - 1 and is never zero. Created starts the
                // two-second window that Find allows.
                State state = new State { Seed = Seeds.Next(1, int.MaxValue), Created = Time.realtimeSinceStartup,
                    Rays = rays, Announce = announce };
                Component localPlayer = _localPlayer.Invoke(controller, null) as Component;
                // -1 when there is no local player. Pellets only count targets whose id is zero or
                // more and differs from this one.
                int localId = localPlayer != null ? (int)Game.PlayerId.GetValue(localPlayer) : -1;
                IList table = null;
                Dictionary<int, bool> seen = new Dictionary<int, bool>();

                // Ray one is the client's own prediction, so the flash keeps the hitmarker it always had.
                if (shot != null)
                {
                    bool flash = false;
                    if ((bool)_hasTargets.Invoke(shot, null))
                    {
                        table = Game.ShotTargets.Invoke(shot, null) as IList;
                        if (table != null && table.Count > 0 && table[0] != null && Game.TargetKind.GetValue(table[0]).Equals(Game.TargetKindPlayer))
                        {
                            flash = true;
                            seen[(int)Game.TargetActor.GetValue(table[0])] = true;
                            Note(state, (int)Game.TargetActor.GetValue(table[0]), Convert.ToInt32(_rowZone.GetValue(table[0])));
                        }
                    }
                    // Ray 0's tracer ends at the shot's Origin, and it is always counted as
                    // landed.
                    state.Ends.Add((Vector3)_origin.Invoke(shot, null));
                    state.Flesh.Add(flash);
                    state.Landed.Add(true);
                }

                Dictionary<int, Component> landed = new Dictionary<int, Component>();
                // Rays 1 to rays - 1 are the added pellets. A miss ends at SkyDistance and marks
                // neither flesh nor landed, so Spark removes its spark.
                for (int index = 1; index < rays; index++)
                {
                    Ray coin = new Ray(ray.origin, Direction(ray.direction, crossride, state.Seed, index, rays));
                    RaycastHit struck;
                    if (!Cast(coin, out struck))
                    {
                        state.Ends.Add(coin.origin + coin.direction * SkyDistance);
                        state.Flesh.Add(false);
                        state.Landed.Add(false);
                        continue;
                    }
                    bool fleshed = false;
                    string bone = struck.transform.name;
                    if (bone != null && _bones.Contains(bone))
                    {
                        Component target = Owner(struck.transform);
                        int targetId = target != null ? (int)Game.PlayerId.GetValue(target) : -1;
                        if (targetId >= 0 && targetId != localId)
                        {
                            bool clear;
                            // The line-clear check runs once per player per shot, and its verdict,
                            // clear or blocked, holds for every later pellet on that player.
                            if (!seen.TryGetValue(targetId, out clear))
                            {
                                object[] check = { coin.origin, struck.point, Vector3.zero };
                                clear = (bool)_lineClear.Invoke(null, check);
                                seen[targetId] = clear;
                            }
                            if (clear)
                            {
                                fleshed = true;
                                // The _head bone counts as zone 32, _groinA or _groinB as 16, and
                                // any other bone as 0.
                                Note(state, targetId, bone == _head ? 32 : (bone == _groinA || bone == _groinB ? 16 : 0));
                                landed[targetId] = target;
                            }
                        }
                    }
                    // Walls and blocked bodies still end the tracer at the impact point and keep
                    // their spark; only fleshed marks a player hit.
                    state.Ends.Add(struck.point);
                    state.Flesh.Add(fleshed);
                    state.Landed.Add(true);
                }

                // A shot record keeps three parallel tables even when the shooting client predicted
                // nothing, so the primary ray's own end goes in front.
                if (shot == null)
                {
                    RaycastHit space;
                    bool struck = Cast(ray, out space);
                    Vector3 endpoint = struck ? space.point : ray.origin + ray.direction * SkyDistance;
                    // The new shot ends where the primary ray hits. On a miss, its normal faces
                    // back along the ray.
                    shot = _shotCtor.Invoke(new object[] { endpoint, struck ? space.normal : -ray.direction, (byte)7 });
                    // Inserted at index 0 so the three lists stay aligned with ray indices, even
                    // though the pellets were added first.
                    state.Ends.Insert(0, endpoint);
                    state.Flesh.Insert(0, false);
                    state.Landed.Insert(0, struck);
                }

                // Every other player a pellet landed on rides along as an extra damage row on the shot.
                foreach (KeyValuePair<int, Component> remote in landed)
                {
                    // The table is fetched lazily: it is still null when the prediction had no
                    // targets or no shot was given.
                    if (table == null)
                    {
                        table = Game.ShotTargets.Invoke(shot, null) as IList;
                    }
                    bool clashed = false;
                    // A player already on the table keeps its row. Only players without one get a
                    // new row carrying the actor id, the player kind and the player's transform.
                    for (int index = 0; index < table.Count && !clashed; index++)
                    {
                        clashed = table[index] != null && Game.TargetKind.GetValue(table[index]).Equals(Game.TargetKindPlayer)
                            && (int)Game.TargetActor.GetValue(table[index]) == remote.Key;
                    }
                    if (!clashed)
                    {
                        object row = _rowCtor.Invoke(null);
                        Game.TargetActor.SetValue(row, remote.Key);
                        Game.TargetKind.SetValue(row, Game.TargetKindPlayer);
                        _rowTransform.SetValue(row, remote.Value.transform);
                        table.Add(row);
                    }
                }

                // Evicts the oldest shots so at most eight states stay alive, even when no hook
                // ever calls Find.
                while (Order.Count >= 8)
                {
                    States.Remove(Order.Dequeue());
                }
                States[shot] = state;
                Order.Enqueue(shot);
                return shot;
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; later failures return the shot silently.
                if (!_logged)
                {
                    _logged = true;
                    Debug.LogWarning("[CCNetcode] pellets: " + ex);
                }
                return shot;
            }
        }

        private static State Find(object shot)
        {
            State state;
            // Null for an unknown shot or one older than two seconds of real time. Every reader
            // then falls back to stock behaviour.
            if (shot == null || !States.TryGetValue(shot, out state) || Time.realtimeSinceStartup - state.Created > 2f)
            {
                return null;
            }
            return state;
        }

        /// <summary>Keeps only the first target row per player on a shot.</summary>
        public static void AfterCone(object shot)
        {
            try
            {
                State state = Find(shot);
                // Runs only for shots that Fire shaped, so stock shots keep their duplicate rows.
                if (state == null || !(bool)_hasTargets.Invoke(shot, null))
                {
                    return;
                }
                IList table = Game.ShotTargets.Invoke(shot, null) as IList;
                if (table == null)
                {
                    return;
                }
                HashSet<int> heard = new HashSet<int>();
                for (int index = 0; index < table.Count; index++)
                {
                    object row = table[index];
                    // HashSet.Add returns false for a repeated actor. That row is removed and
                    // index steps back so the next row is not skipped. Rows of other kinds are
                    // kept.
                    if (row != null && Game.TargetKind.GetValue(row).Equals(Game.TargetKindPlayer) && !heard.Add((int)Game.TargetActor.GetValue(row)))
                    {
                        table.RemoveAt(index--);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Put the shot's seed, the ray count when the server named one, and each hit player's
        /// pellet count per zone on an outgoing shot.</summary>
        public static Hashtable Append(Hashtable packet, object shot)
        {
            try
            {
                State state = Find(shot);
                if (state == null || packet == null)
                {
                    return packet;
                }
                // The seed always goes out for a known shot. The ray count goes out only when a
                // server table was in force at Fire time.
                packet[ShotKey] = state.Seed;
                if (state.Announce)
                {
                    packet[RaysKey] = state.Rays;
                }
                if (packet[(byte)86] is Hashtable[] rows)
                {
                    foreach (Hashtable row in rows)
                    {
                        // Only rows that carry key 94 and lack key 73 get a tally, looked up by
                        // the actor id in key 94.
                        if (row != null && !row.ContainsKey((byte)73) && row.ContainsKey((byte)94)
                            && state.Hits.TryGetValue(Convert.ToInt32(row[(byte)94]), out int[] tally))
                        {
                            // Four bits per zone slot. Example: three pellets in slot 0, one in
                            // slot 1 and two in slot 2 give 3 | 16 | 512 = 531.
                            row[RowKey] = Mathf.Min(tally[0], MaxRays)
                                | (Mathf.Min(tally[1], MaxRays) << 4) | (Mathf.Min(tally[2], MaxRays) << 8);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return packet;
        }

        /// <summary>How many tracers to draw for a shot: one per pellet when the shot is known, else the
        /// stock count.</summary>
        public static int TracerCount(int stock, object shot)
        {
            State state = Find(shot);
            // Ends holds one entry per ray, ray 0 included, so a known shot draws exactly its ray
            // count of tracers.
            return state != null ? state.Ends.Count : stock;
        }

        /// <summary>Where tracer N ends: the pellet's own wall or bone impact, falling back to the stock
        /// scatter.</summary>
        public static Vector3 TracerEnd(Vector3 impact, Vector3 scatter, object shot, int index)
        {
            State state = Find(shot);
            // An out-of-range index or a forgotten shot draws the stock tracer to impact plus
            // scatter.
            return state != null && index >= 0 && index < state.Ends.Count ? state.Ends[index] : impact + scatter;
        }

        /// <summary>Every ray's end, in order.</summary>
        internal static int CopyEnds(object shot, List<Vector3> into)
        {
            State state = Find(shot);
            if (state == null)
            {
                return 0;
            }
            // Appends to into without clearing it. The return value is the number of entries
            // added, or 0 for an unknown shot.
            into.AddRange(state.Ends);
            return state.Ends.Count;
        }

        /// <summary>Pellets that flew into the air lose their impact spark.</summary>
        public static void Spark(GameObject spark, object shot, int index)
        {
            State state = Find(shot);
            if (spark == null || state == null || index < 0 || index >= state.Landed.Count || state.Landed[index])
            {
                return;
            }
            // Deactivated first so it vanishes at once, because Destroy takes effect only at the
            // end of the frame.
            spark.SetActive(false);
            UnityEngine.Object.Destroy(spark);
        }

        /// <summary>Takes the per-pellet damage and crit bits of each hit player from the server's echo.</summary>
        public static void OnEcho(Hashtable payload)
        {
            try
            {
                // Both maps are emptied on every echo, so marks never outlive the verdict that
                // carried them.
                if (Marks.Count > 0)
                {
                    Marks.Clear();
                }
                if (Crits.Count > 0)
                {
                    Crits.Clear();
                }
                Hashtable[] rows = payload != null ? payload[(byte)86] as Hashtable[] : null;
                for (int index = 0; rows != null && index < rows.Length; index++)
                {
                    Hashtable row = rows[index];
                    byte[] marks = row != null ? row[RowKey] as byte[] : null;
                    // A row needs at least one two-byte mark and an actor id in key 94. Crit bits
                    // are kept only when the row has them; otherwise Damage uses the hit's own
                    // flag.
                    if (marks != null && marks.Length >= 2 && row.ContainsKey((byte)94))
                    {
                        int actor = Convert.ToInt32(row[(byte)94]);
                        Marks[actor] = marks;
                        if (row.ContainsKey(CritKey))
                        {
                            Crits[actor] = Number(row[CritKey]);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Shows a hit's damage number, or one number per pellet stacked over the target when the
        /// server's echo named the pellets that hit it.</summary>
        public static void Damage(object manager, int total, Transform target, bool crit, int zone)
        {
            if (manager == null)
            {
                return;
            }
            try
            {
                // Bound lazily on first use against the given manager's type. If the method is not
                // found, no number is shown and later calls try again.
                if (_shotDamage == null)
                {
                    _zoneType = Game.Find("VehiclePart");
                    if (_zoneType != null)
                    {
                        _shotDamage = manager.GetType().GetMethod("ShotDamage", Any, null,
                            new Type[] { typeof(int), typeof(Transform), typeof(bool), _zoneType }, null);
                    }
                    if (_shotDamage == null)
                    {
                        return;
                    }
                }
                byte[] marks = null;
                int crits = -1;
                // Per-pellet numbers apply only when the target itself carries the player
                // component and the echo named that actor.
                if (Marks.Count > 0 && target != null)
                {
                    if (_player == null)
                    {
                        _player = Game.Find("CombatPlayer");
                    }
                    Game.Bind();
                    Component player = _player != null ? target.GetComponent(_player) : null;
                    if (player != null && Game.Ready)
                    {
                        int actor = (int)Game.PlayerId.GetValue(player);
                        if (Marks.TryGetValue(actor, out marks) && !Crits.TryGetValue(actor, out crits))
                        {
                            crits = -1;
                        }
                    }
                }
                // Two bytes per pellet; a lone trailing byte is ignored. Zero pellets draw the
                // single stock number instead.
                int pellets = marks != null ? marks.Length / 2 : 0;
                if (pellets < 1)
                {
                    _shotDamage.Invoke(manager, new object[] { total, target, crit, Enum.ToObject(_zoneType, zone) });
                    return;
                }
                // One hidden anchor shared by all numbers and kept across scene loads. It is moved
                // before each call.
                if (_anchor == null)
                {
                    GameObject anchor = new GameObject("CCPelletNumbers");
                    anchor.hideFlags = HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(anchor);
                    _anchor = anchor.transform;
                }
                for (int index = 0; index < pellets; index++)
                {
                    // Little-endian: the low 14 bits are damage and the top two bits the zone
                    // slot. Example: bytes 0x2C and 0x81 give 0x812C, so part is 2, meaning zone
                    // 32, and damage is 300.
                    int packed = marks[index * 2] | (marks[index * 2 + 1] << 8);
                    int part = packed >> 14;
                    // Numbers are centred on the target. Example: three pellets sit at -1.05, 0
                    // and +1.05 above its position.
                    _anchor.position = target.position + new Vector3(0f, (index - (pellets - 1) * 0.5f) * NumberStep, 0f);
                    // Bit index of the crit mask marks pellet index as critical. A value of -1
                    // means the echo sent no mask.
                    bool critical = crits < 0 ? crit : ((crits >> index) & 1) != 0;
                    _shotDamage.Invoke(manager, new object[] { packed & 16383, _anchor, critical,
                        Enum.ToObject(_zoneType, part == 2 ? 32 : part == 1 ? 16 : 0) });
                }
            }
            catch (Exception ex)
            {
                if (!_logged)
                {
                    _logged = true;
                    Debug.LogWarning("[CCNetcode] pellet numbers: " + ex);
                }
            }
        }

        /// <summary>Whether ray N of a known shot met a player, else the stock target count.</summary>
        public static int FleshCount(int targets, object shot, int index)
        {
            State state = Find(shot);
            if (state != null && index >= 0 && index < state.Flesh.Count)
            {
                // Ray N reports one target if it struck a player, else none.
                return state.Flesh[index] ? 1 : 0;
            }
            return targets;
        }

        /// <summary>
        /// Per-shot record. Ends, Flesh and Landed are parallel lists indexed by ray, with index 0
        /// the primary ray. Hits maps an actor id to pellet counts in slots for zones 0, 16 and 32.
        /// </summary>
        private sealed class State
        {
            public int Seed;
            public float Created;
            public int Rays;
            public bool Announce;
            public readonly Dictionary<int, int[]> Hits = new Dictionary<int, int[]>();
            public readonly List<Vector3> Ends = new List<Vector3>();
            public readonly List<bool> Flesh = new List<bool>();
            public readonly List<bool> Landed = new List<bool>();
        }
    }
}

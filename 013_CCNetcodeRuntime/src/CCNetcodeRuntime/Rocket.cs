// The rocket's resting point: the same thin ray first, and only if it finds something does our sphere meet it, no further than the thin point. The shadow measurement runs when the client summary is on and sends its four counts (-1 when it failed).
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Rocket
    {
        /// <summary>
        /// Key for the server flag in the hashtable. Flag looks it up boxed as a byte and then as
        /// an int, because a Hashtable treats those as different keys.
        /// </summary>
        private const byte FlagKey = 7;
        private const byte RocketType = 8;
        private const int ShotMask = -773;
        private const float SphereRadius = 0.5f;
        private const float NearRule = 5f;
        private const long LaunchDelayMs = 200L;
        private const float ShortMargin = 2f;
        private const float ShortNear = 8f;
        private const int LineCap = 4;
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// Set only by OnServer from the server flag. Shot combines it with _failed to decide
        /// whether to send its own launch.
        /// </summary>
        private static bool _eyeRay;
        /// <summary>
        /// Shadow counts, written out by Summarize and cleared by Reset. Index 0 counts measured
        /// shots, 1 those whose stock point falls more than ShortMargin short of the eye point, 2
        /// those short ones within ShortNear of the muzzle, and 3 those whose muzzle sphere starts
        /// inside map geometry.
        /// </summary>
        private static readonly int[] Counts = new int[4];
        /// <summary>
        /// Once set, both the eye ray and the measurement stay off until Reset; _shadowOff stops
        /// only the measurement.
        /// </summary>
        private static bool _failed;
        private static bool _shadowOff;
        private static int _lines;
        /// <summary>
        /// Records that Bind has run, so the reflection lookup happens once. Reset leaves it and
        /// _ready untouched, so a failed lookup stays failed across battles.
        /// </summary>
        private static bool _bound;
        private static bool _ready;
        private static MethodInfo _raycast;
        private static MethodInfo _sphereCast;
        private static MethodInfo _passThrough;
        private static MethodInfo _origin;
        private static MethodInfo _launch;
        private static MethodInfo _addPoint;
        private static MethodInfo _localPlayer;
        private static ConstructorInfo _shotCtor;
        private static Type _player;
        /// <summary>
        /// Shared buffer for StartTouch's overlap query, emptied after each use.
        /// </summary>
        private static readonly Collider[] Touching = new Collider[16];

        /// <summary>
        /// Clears the per-battle state: the counts, both failure flags and the budget of log lines.
        /// </summary>
        public static void Reset()
        {
            _eyeRay = false;
            Array.Clear(Counts, 0, Counts.Length);
            _failed = false;
            _shadowOff = false;
            _lines = 0;
        }

        /// <summary>
        /// Logs only when the value changes, so repeated server data with the same flag stays
        /// quiet.
        /// </summary>
        public static void OnServer(Hashtable data)
        {
            bool on = Flag(data);
            if (on == _eyeRay) return;
            _eyeRay = on;
            Debug.Log("[CCNetcode] rocket point: " + (on ? "eye ray (server hit.rocket_eye_ray)" : "stock muzzle sphere"));
        }

        private static bool Flag(Hashtable data)
        {
            if (data == null) return false;
            object value = null;
            if (data.ContainsKey(FlagKey)) value = data[FlagKey];
            else if (data.ContainsKey((int)FlagKey)) value = data[(int)FlagKey];
            // Accepts a bool or any of four integer types, where nonzero means on. A null table, a
            // missing key or another type reads as off.
            if (value is bool) return (bool)value;
            if (value is int) return (int)value != 0;
            if (value is short) return (short)value != 0;
            if (value is byte) return (byte)value != 0;
            return value is long && (long)value != 0;
        }

        // `stock` is the game's own shot (may be null): measurements run before the launch is built. Any failure falls back to whatever stock gave.
        public static object Shot(object stock, Ray ray, Transform muzzle, float velocity)
        {
            bool on = _eyeRay && !_failed;
            bool measure = Config.ClientSummary && !_failed && !_shadowOff;
            // With neither the eye ray nor the measurement active, or with no muzzle, the stock
            // shot passes through untouched.
            if (!on && !measure || muzzle == null) return stock;
            try
            {
                if (!Bind())
                {
                    _failed = true; // stop asking, rockets stay stock
                    return stock;
                }

                Vector3 from = muzzle.position;
                RaycastHit thin;
                if (!Thin(ray, out thin))
                {
                    // With the eye ray on, a thin ray that hits nothing returns null instead of
                    // the stock shot. When only measuring, an existing stock shot still counts as
                    // measured.
                    if (on) return null;
                    if (measure && stock != null) Counts[0]++;
                    return stock;
                }

                RaycastHit eye = EyePoint(ray, from, thin);
                float muzzleReach = (eye.point - from).magnitude;
                // When stock is null, -1 marks its reach as absent.
                float stockReach = stock != null ? ((Vector3)_origin.Invoke(stock, null) - from).magnitude : -1f;
                // The eye point replaces stock only when stock built nothing or its origin lies
                // more than ShortMargin short of the eye point. With the eye point 30 u from the
                // muzzle and the stock origin at 27 u, 27 < 28, so it launches; a stock origin at
                // 29 u is kept.
                bool wouldLaunch = stock == null || stockReach < muzzleReach - ShortMargin;
                // Velocity must be positive because Build divides by it.
                bool threaded = on && wouldLaunch && velocity > 0f && Game.TimeManager() != null;
                if (measure)
                {
                    // The measurement has its own catch, so a failure there turns off only the
                    // shadow and the launch decision below still applies.
                    try { Measure(stock != null, stockReach, muzzleReach, ray, from, thin, eye, threaded); }
                    catch (Exception ex) { _shadowOff = true; Warn("rocket shadow off for this battle", ex); }
                }
                return threaded ? Build(eye, from, ray, velocity) : stock;
            }
            catch (Exception ex)
            {
                // Any other failure, including one in Build, disables the whole feature for the
                // battle and falls back to stock.
                _failed = true;
                Warn("rocket eye ray and its shadow off for this battle, rockets stay stock", ex);
                return stock;
            }
        }

        private static void Warn(string what, Exception ex)
        {
            // Reflection wraps exceptions thrown inside invoked methods, so the inner one is
            // reported when there is one.
            Exception real = ex.InnerException ?? ex;
            Debug.LogWarning("[CCNetcode] " + what + ": " + real.GetType().Name + ": " + real.Message);
        }

        // The thin ray; a see-through hit continues past it.
        private static bool Thin(Ray ray, out RaycastHit hit)
        {
            // The hit is an out parameter, so after Invoke it comes back through args[1].
            object[] args = { ray, null, float.PositiveInfinity, ShotMask, true };
            bool hitSomething = (bool)_raycast.Invoke(null, args);
            hit = hitSomething ? (RaycastHit)args[1] : default(RaycastHit);
            if (!hitSomething || hit.transform == null) return false;
            if (Pellets.SeeThrough(hit.transform)) hit = (RaycastHit)_passThrough.Invoke(null, new object[] { ray, hit, ShotMask, true });
            return hit.transform != null;
        }

        // The sphere as far as the thin point: what it hits stands; otherwise (nothing, a see-through surface, our own body) the thin point stands.
        private static RaycastHit EyePoint(Ray ray, Vector3 from, RaycastHit thin)
        {
            // A thin point within NearRule (5 u) of the muzzle is used as it is, with no sphere.
            if ((thin.point - from).magnitude <= NearRule) return thin;
            // The sphere runs along the camera ray only as far as the thin point's projection onto
            // it. A point at or behind the ray origin gives a reach of 0 or less and keeps the
            // thin point.
            float reach = Vector3.Dot(thin.point - ray.origin, ray.direction);
            if (reach <= 0f) return thin;
            object[] args = { ray, SphereRadius, null, reach, ShotMask, true };
            bool hit;
            int taken;
            // Claim and Take bracket the cast, with Take in finally so it runs even when the cast
            // throws.
            Sphere.Claim();
            try { hit = (bool)_sphereCast.Invoke(null, args); }
            finally { Sphere.Take(out taken); }
            RaycastHit eye = hit ? (RaycastHit)args[2] : default(RaycastHit);
            if (!hit || eye.transform == null || Pellets.SeeThrough(eye.transform) || Own(eye.transform)) return thin;
            return eye;
        }

        private static bool Own(Transform t)
        {
            Component combat = Pellets.BodyOwner(t);
            if (combat == null) combat = t.GetComponentInParent(_player);
            if (combat == null) return false;
            // Only the local player's own body is rejected; other players' bodies remain valid
            // sphere hits.
            UnityEngine.Object mine = _localPlayer.Invoke(null, null) as UnityEngine.Object;
            return mine != null && ReferenceEquals(combat, mine);
        }

      // The launch stock would have sent, with the eye point.
      private static object Build(RaycastHit point, Vector3 from, Ray ray, float velocity)
      {
          object shot = _shotCtor.Invoke(new object[] { point.point, point.normal, RocketType });
          Vector3 toPoint = point.point - from;
          // The launch starts LaunchDelayMs (200 ms) after the current network time. It despawns
          // 100 × distance / velocity later, so 30 u at velocity 60 adds 50.
          long at = Game.NetworkTime() + LaunchDelayMs;
          long despawn = at + (long)(100f * toPoint.magnitude / velocity);
          // A point practically at the muzzle has no usable direction, so the camera ray's
          // direction is used instead.
          Vector3 dir = toPoint.sqrMagnitude > 1e-6f ? toPoint.normalized : ray.direction;
          _launch.Invoke(shot, new object[] { from, dir, at, despawn });
          _addPoint.Invoke(shot, new object[] { from });
          return shot;
      }

      // The shadow counts for the summary, plus up to four log lines per battle.
      private static void Measure(bool stock, float muzzleReach, float eyeReach, Ray ray, Vector3 from, RaycastHit thin, RaycastHit eye, bool sent)
      {
            // A shot where neither a stock launch existed nor an eye launch was sent is not
            // counted.
            if (!stock && !sent) return;
            Counts[0]++;
            // Here muzzleReach holds the stock origin's distance and eyeReach the eye point's
            // distance, both measured from the muzzle.
            if (stock && muzzleReach < eyeReach - ShortMargin)
            {
                Counts[1]++;
                if (muzzleReach <= ShortNear) Counts[2]++;
            }
          // Anchored matches the case in which EyePoint actually cast the sphere, that is, a thin
          // point beyond NearRule.
          bool anchored = (thin.point - from).magnitude > NearRule;
          bool starts = anchored && StartTouch(from);
          if (starts) Counts[3]++;
          // At most LineCap (4) log lines per battle, because Reset zeroes _lines.
          if (_lines >= LineCap) return;
          _lines++;
          Debug.Log("[CCNetcode] rocket: thin ray " + Units(Vector3.Distance(thin.point, ray.origin))
              + " u from the camera, eye sphere " + Units(Vector3.Distance(eye.point, ray.origin))
              + " u (" + (eye.transform != null ? eye.transform.name : "-")
              + "), muzzle sphere " + (stock ? Units(muzzleReach) + " u from the muzzle" : "found nothing")
              + ", eye point " + Units(eyeReach) + " u" + (anchored ? "" : " (thin point near the muzzle)")
              + (starts ? ", muzzle sphere starts in the map" : "") + "; sent " + (sent ? "the eye point" : "the stock point"));
      }

        private static string Units(float value)
        {
            // The invariant culture keeps the decimal point the same in every locale.
            return value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Whether the muzzle sphere starts inside something that is not a player body.
        private static bool StartTouch(Vector3 from)
        {
            // Up to 16 colliders come back. The loop stops at the first one that belongs neither
            // to a body nor to a CombatPlayer.
            int count = Physics.OverlapSphereNonAlloc(from, SphereRadius, Touching, ShotMask);
            bool any = false;
            for (int i = 0; i < count && !any; i++)
            {
                Collider c = Touching[i];
                if (c == null) continue;
                Transform t = c.transform;
                any = Pellets.BodyOwner(t) == null && t.GetComponentInParent(_player) == null;
            }
            // Clearing drops the collider references, so the static buffer holds none between
            // calls.
            Array.Clear(Touching, 0, Touching.Length);
            return any;
        }
        private static bool Bind()
        {
            if (_bound) return _ready;
            // Set before the attempt, so a failed lookup is not retried and later calls return the
            // cached _ready.
            _bound = true;
            try
            {
                Game.Bind();
                Type pool = Game.Find("y");
                Type collider = Game.Find("lc");
                Type gun = Game.Find("lb");
                _player = Game.Find("CombatPlayer");
                if (!Game.Ready || pool == null || collider == null || gun == null || _player == null || !Pellets.BodiesKnown()) throw new InvalidOperationException("types");
                Type hit = typeof(RaycastHit).MakeByRefType();
                _raycast = pool.GetMethod("Raycast", Any, null, new[] { typeof(Ray), hit, typeof(float), typeof(int), typeof(bool) }, null);
                _sphereCast = pool.GetMethod("SphereCast", Any, null, new[] { typeof(Ray), typeof(float), hit, typeof(float), typeof(int), typeof(bool) }, null);
                _passThrough = collider.GetMethod("IgnoreSmertipodobnoAndContinue", Any, null, new[] { typeof(Ray), typeof(RaycastHit), typeof(int), typeof(bool) }, null);
                _localPlayer = pool.GetMethod("GetLocalPlayer", Any, null, Type.EmptyTypes, null);
                _origin = gun.GetMethod("get_Origin", Any, null, Type.EmptyTypes, null);
                _launch = gun.GetMethod("Launch", Any, null, new[] { typeof(Vector3), typeof(Vector3), typeof(long), typeof(long) }, null);
                _addPoint = gun.GetMethod("addPoint", Any, null, new[] { typeof(Vector3) }, null);
                _shotCtor = gun.GetConstructor(new[] { typeof(Vector3), typeof(Vector3), typeof(byte) });
                // Every member must be found, and the casts and the origin getter must have the
                // expected return types, because Shot casts the Invoke results directly.
                _ready = _raycast != null && _raycast.ReturnType == typeof(bool) && _sphereCast != null && _sphereCast.ReturnType == typeof(bool)
                    && _passThrough != null && _passThrough.ReturnType == typeof(RaycastHit) && _origin != null && _origin.ReturnType == typeof(Vector3)
                    && _launch != null && _addPoint != null && _shotCtor != null && _localPlayer != null;
                if (!_ready) throw new InvalidOperationException("members");
            }
            catch (Exception ex)
            {
                _ready = false;
                Debug.LogWarning("[CCNetcode] rocket eye ray and its shadow off, rockets stay stock: " + ex.Message);
            }
            return _ready;
        }

        public static void Summarize(Hashtable data)
        {
            // Writes keys 38 to 41. All four become -1 once either the feature or the shadow has
            // failed.
            for (int i = 0; i < Counts.Length; i++) data[38 + i] = _failed || _shadowOff ? -1 : Counts[i];
        }
    }
}

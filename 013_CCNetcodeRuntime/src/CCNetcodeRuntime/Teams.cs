/*
 * Switches registered grab colliders off, and widens or team-filters proximity fuse scans,
 * whenever the pass-through setting is on and the room's game mode shares a bit with a fixed mask.
 * Reflection handles are bound lazily on first use and then cached in static fields for the rest
 * of the session. Open works out the gate once per frame from Mode, which reads the room settings
 * through a manager's static instance. Every other entry point asks Open. Reset clears the
 * registered colliders, the frame cache and the once-per-match log so each match starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Team pass-through for teams games.
    /// 
    /// Registered grab colliders are switched off at the frame the match returns a score-team mode.
    /// Reason for `Open()`: Room Settings can change on the player itself too, and the flag must go
    /// out with the mode, not one frame late.
    /// 
    /// `Fuse` runs a manager's proximity scan. While the gate is open and the manager exposes a
    /// `TeamScan` and a `LocalPlayer`, it scans with the local player's team; otherwise it falls back
    /// to the plain `Scan`.
    /// 
    /// `Tick` only ever switches objects off, never on; `Body` sets a collider back on when it is
    /// registered while the gate is closed.
    /// </summary>
    internal static class Teams
    {
        /// <summary>
        /// Mask tested against the game mode. The gate opens when any bit of the mode overlaps it,
        /// so a mode of 0, which Mode returns on every failure, always keeps the gate closed.
        /// </summary>
        private const int Modes = 78;

        // Radius handed out while the gate is open.
        private const float Reach = 100000f;

        // The stock fuse radius, handed out while the gate is closed.
        private const float Stock = 40f;

        /// <summary>
        /// Lets the reflection lookups reach private and static members as well as public instance
        /// ones.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public
            | BindingFlags.NonPublic
            | BindingFlags.Instance
            | BindingFlags.Static;

        /// <summary>
        /// Frame on which Open was last evaluated. The value -1 never matches Time.frameCount, so
        /// the first call after Reset always recomputes.
        /// </summary>
        private static int _frame = -1;
        /// <summary>
        /// Every collider registered as wanted. Tick disables them while the gate is open and drops
        /// the ones that have been destroyed.
        /// </summary>
        private static readonly List<Collider> _bodies = new List<Collider>();
        private static bool _bound;
        private static MethodInfo _instance;
        private static MethodInfo _settings;
        private static MethodInfo _localInstance;
        private static MethodInfo _localSettings;
        private static MethodInfo _mode;
        private static bool _open;
        private static bool _logged;

        // One line per match when the gate opens, so "split game" versus "flag switched wrong" is
        // answerable from a play transcript without a debugger. `Reset` clears it with the bodies.
        private static bool _announced;

        /// <summary>
        /// Bound from the first manager type passed to Fuse. Later managers reuse these handles
        /// whatever their type.
        /// </summary>
        private static bool _scanBound;
        private static bool _fuseLogged;
        private static MethodInfo _scan;
        private static MethodInfo _teamScan;
        private static MethodInfo _localTeam;
        private static FieldInfo _local;

        /// <summary>
        /// The bound reflection handles and the once-only warnings are not cleared and persist
        /// across calls.
        /// </summary>
        internal static void Reset()
        {
            _bodies.Clear();
            _frame = -1;
            _open = false;
            _announced = false;
        }

        public static void Body(Collider body, bool wanted)
        {
            if (body == null) return;
            // A duplicate registration is ignored. An unwanted collider is only disabled here; it
            // is not removed from the list if it was added earlier.
            if (wanted && !_bodies.Contains(body)) _bodies.Add(body);
            body.enabled = wanted && !Open();
        }

        public static float Radius()
        {
            return Open() ? Reach : Stock;
        }

        #region Proximity Fuse
        public static int Fuse(object manager, Vector3 at, float radius)
        {
            if (manager == null) return -1;
            BindScan(manager.GetType());
            try
            {
                // If the gate is closed or the binding is incomplete, this falls back to the
                // two-argument scan, or returns -1 when no Scan was found.
                if (!Open() || _teamScan == null || _localTeam == null || _local == null)
                    return _scan != null ? Convert.ToInt32(_scan.Invoke(manager, new object[] { at, radius })) : -1;

                object local = _local.GetValue(manager);
                UnityEngine.Object unity = local as UnityEngine.Object;
                // A destroyed Unity object still has a reference but compares equal to null, so
                // both checks are needed before reading its team.
                if (local == null || (!ReferenceEquals(unity, null) && unity == null))
                    return Convert.ToInt32(_scan.Invoke(manager, new object[] { at, radius }));

                // Sized by the widest TeamScan found. Every parameter after position, radius and
                // team gets false, so a four-parameter overload receives one false.
                object[] args = new object[_teamScan.GetParameters().Length];
                args[0] = at;
                args[1] = radius;
                args[2] = Convert.ToInt32(_localTeam.Invoke(local, null));
                for (int i = 3; i < args.Length; i++) args[i] = false;
                return Convert.ToInt32(_teamScan.Invoke(manager, args));
            }
            catch (Exception ex)
            {
                // Only the first failure in the session is logged, but every failure returns -1.
                if (!_fuseLogged)
                {
                    _fuseLogged = true;
                    Debug.LogWarning("[CCNetcode] proximity fuse left stock: " + ex.Message);
                }
                return -1;
            }
        }

        private static void BindScan(Type manager)
        {
            if (_scanBound) return;
            // Set before the try so a failed bind is never retried.
            _scanBound = true;
            try
            {
                foreach (MethodInfo method in manager.GetMethods(Any))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // If several two-parameter Scan overloads exist, the last one enumerated wins.
                    if (method.Name == "Scan" && parameters.Length == 2)
                    {
                        _scan = method;
                    }
                    else if (method.Name == "TeamScan" && parameters.Length >= 4)
                    {
                        if (_teamScan == null || parameters.Length > _teamScan.GetParameters().Length) _teamScan = method;
                    }
                }
                _local = manager.GetField("LocalPlayer", Any);
                if (_local != null) _localTeam = _local.FieldType.GetMethod("get_Team", Any);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] proximity fuse not bound: " + ex.Message);
            }
        }
        #endregion

        #region Launching
        internal static void Tick()
        {
            if (!Open()) return;
            // Walks backward so that RemoveAt does not shift an unvisited entry into the current
            // index.
            for (int i = _bodies.Count - 1; i >= 0; i--)
            {
                Collider body = _bodies[i];
                if (body == null) { _bodies.RemoveAt(i); continue; }
                // Writes only to colliders that are still enabled and leaves already-disabled ones
                // untouched.
                if (body.enabled) body.enabled = false;
            }
        }

        public static bool Open()
        {
            // Cached per frame so that Body, Radius, Fuse and Tick all see the same gate within
            // one frame.
            if (Time.frameCount == _frame) return _open;
            _frame = Time.frameCount;
            int mode = Mode();
            _open = Config.TeamPassThrough && (mode & Modes) != 0;
            // Logged once until Reset, together with the raw mode value.
            if (_open && !_announced)
            {
                _announced = true;
                Debug.Log("[CCNetcode] team pass-through on, mode " + mode);
            }
            return _open;
        }
        #endregion

        #region Game Mode
        internal static int Mode()
        {
            if (!_bound)
            {
                // Set before binding so a failed lookup is not retried every frame. The warning
                // below also fires at most once.
                _bound = true;
                try
                {
                    Type manager = Game.Find("PlayerManager");
                    Type local = Game.Find("LocalPlayerManager");
                    if (manager != null)
                    {
                        _instance = manager.GetMethod("get_Instance", Any);
                        _settings = manager.GetMethod("get_RoomSettings", Any);
                    }
                    if (local != null)
                    {
                        _localInstance = local.GetMethod("get_Instance", Any);
                        _localSettings = local.GetMethod("get_RoomSettings", Any);
                    }

                    // Bound off the instance and settings pair the first read resolves at, not all
                    // three, so an install where only the local manager binds still reads a mode.
                    MethodInfo get = _settings != null ? _settings : _localSettings;
                    if (get != null) _mode = get.ReturnType.GetMethod("get_GameMode", Any);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[CCNetcode] team pass-through off: " + ex.Message);
                }
                if (_mode == null && !_logged)
                {
                    _logged = true;
                    Debug.LogWarning("[CCNetcode] team pass-through off: game mode not bound");
                }
            }
            // Returns 0 when the mode getter is unbound, and Open treats 0 as no team mode.
            if (_mode == null) return 0;
            try
            {
                object room = Room(_instance, _settings);
                // Falls back to the local manager when the main pair is unbound, its instance is
                // absent or destroyed, or its settings are null.
                if (room == null) room = Room(_localInstance, _localSettings);
                // An exception from any of the reflected getters also gives 0.
                return room == null ? 0 : Convert.ToInt32(_mode.Invoke(room, null));
            }
            catch { return 0; }
        }

        private static object Room(MethodInfo instance, MethodInfo settings)
        {
            if (instance == null || settings == null) return null;
            // The instance getter is static, so it is invoked with a null target.
            object manager = instance.Invoke(null, null);
            if (manager == null) return null;
            UnityEngine.Object unity = manager as UnityEngine.Object;
            if (!ReferenceEquals(unity, null) && unity == null) return null;
            return settings.Invoke(manager, null);
        }
        #endregion
    }
}

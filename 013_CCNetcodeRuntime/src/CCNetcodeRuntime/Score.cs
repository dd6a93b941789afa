/*
 * Decides whether a scoreboard row shows its player as dead, and keeps a separate scroll position
 * for each of four team lists. On first use Bind resolves the row, manager and player members by
 * reflection and compiles them into dynamic-method delegates. It falls back to reflection-backed
 * delegates when compiling or a trial call fails. When a row reads dead and the check is on,
 * Player finds the player by auth ID in a per-frame map, and the row's flag is cleared unless that
 * player is dead too. Begin and End bracket a GUILayout scroll view and record its height and
 * right edge for the span queries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Reads the row's dead flag and, when the check is on, clears it for a
    /// player the player table says is alive. Also gives each team's list its
    /// own scroll position.
    /// </summary>
    public static class Score
    {
        /// <summary>
        /// Number of scroll views opened by Begin and not yet closed by End. At zero no list is
        /// open, and the span queries return their defaults.
        /// </summary>
        private static int _depth;
        /// <summary>
        /// Team slot of the most recently opened list, read by End and by every span query.
        /// </summary>
        private static int _slot;

        /// <summary>
        /// Returns the row's flag, except that a dead row whose player is found alive gets its flag
        /// set to false and returns false. With the check off, a failed bind or no matching player,
        /// the row flag is returned unchanged. Any exception returns whatever was read before it,
        /// which is false if reading the row threw.
        /// </summary>
        public static bool IsDead(object row, int authId)
        {
            Tab.RowStart(authId);
            Bind(row);
            bool dead = false;
            try
            {
                dead = _rowDeadOf(row);
                if (!dead || !Config.TabDeadCheck || _players == null) return dead;
                object player = Player(authId);
                if (player == null) return dead;
                if (_playerDeadOf(player)) return true;
                _rowSetDeadOf(row, false);
                return false;
            }
            catch (Exception)
            {
                return dead;
            }
        }

        /// <summary>Built once per frame.</summary>
        private static object Player(int authId)
        {
            // Rebuilt at most once per frame on that frame's first lookup, and later rows in the
            // same frame read the map. When two players share an AuthID, the first one enumerated
            // is kept.
            if (_byAuthFrame != Time.frameCount)
            {
                _byAuthFrame = Time.frameCount;
                ByAuth.Clear();
                // A null manager makes the field read throw into IsDead's catch. Because the frame
                // stamp is already set, later rows in that frame find an empty map and keep their
                // row flag.
                IDictionary players = _playersOf(_instanceOf()) as IDictionary;
                if (players != null)
                    foreach (object player in players.Values)
                    {
                        if (player == null) continue;
                        int auth = _authIdOf(player);
                        if (!ByAuth.ContainsKey(auth)) ByAuth[auth] = player;
                    }
            }
            return ByAuth.TryGetValue(authId, out object cached) ? cached : null;
        }

        /// <summary>One type load and method resolution, then the getters as
        /// dynamic methods so the tab never goes through reflection.</summary>
        private static void Bind(object sample)
        {
            if (_bound) return;
            // Set before any work, so a bind that fails is never retried.
            _bound = true;
            Type row, server, player;
            try
            {
                row = Game.Find("kq");
                server = Game.Find("PlayerManager");
                player = Game.Find("CombatPlayer");
                _rowDead = row.GetMethod("get_IsDead", Members, null, Type.EmptyTypes, null);
                _rowSetDead = row.GetMethod("set_IsDead", Members, null, new Type[] { typeof(bool) }, null);
                _instance = server.GetMethod("get_Instance", Members, null, Type.EmptyTypes, null);
                _players = server.GetField("Players", Members);
                _authId = player.GetMethod("get_AuthID", Members, null, Type.EmptyTypes, null);
                _playerDead = player.GetMethod("get_IsDead", Members, null, Type.EmptyTypes, null);
                // A null _players is the failure marker that IsDead checks to skip the alive
                // check; a missing Players field already leaves it null.
                if (_rowDead == null || _rowSetDead == null || _instance == null || _authId == null || _playerDead == null)
                    _players = null;
            }
            catch (Exception)
            {
                _players = null;
            }
            if (_players == null)
            {
                Debug.LogWarning("[CCNetcode] score bind failed, dead-icon check off");
                // After a failed bind only the row read is set up, through plain reflection, so
                // IsDead can still return the row's own flag.
                _rowDeadOf = delegate(object r) { return (bool)_rowDead.Invoke(r, null); };
                return;
            }
            try
            {
                // Each member becomes a dynamic method, so calls from the tab are direct instead
                // of going through MethodInfo.Invoke.
                _rowDeadOf = (Func<object, bool>)Getter(_rowDead, typeof(bool)).CreateDelegate(typeof(Func<object, bool>));
                _playerDeadOf = (Func<object, bool>)Getter(_playerDead, typeof(bool)).CreateDelegate(typeof(Func<object, bool>));
                _authIdOf = (Func<object, int>)Getter(_authId, typeof(int)).CreateDelegate(typeof(Func<object, int>));
                _rowSetDeadOf = EmitSetDead(_rowSetDead);
                _instanceOf = EmitInstance(_instance);
                _playersOf = EmitField(_players);
                // Trial calls on the sample row and the first non-null player surface any JIT or
                // cast error here. The catch then swaps every delegate for a reflection one,
                // instead of the error reaching IsDead on every row.
                if (sample != null) _rowDeadOf(sample);
                object manager = _instanceOf();
                IDictionary players = manager != null ? _playersOf(manager) as IDictionary : null;
                if (players != null)
                    foreach (object entry in players.Values)
                    {
                        if (entry == null) continue;
                        _authIdOf(entry);
                        _playerDeadOf(entry);
                        break;
                    }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] score by reflection: " + ex.GetType().Name + ": " + ex.Message);
                _rowDeadOf = delegate(object r) { return (bool)_rowDead.Invoke(r, null); };
                _playerDeadOf = delegate(object p) { return (bool)_playerDead.Invoke(p, null); };
                _authIdOf = delegate(object p) { return (int)_authId.Invoke(p, null); };
                _rowSetDeadOf = delegate(object r, bool value) { _rowSetDead.Invoke(r, new object[] { value }); };
                _instanceOf = delegate() { return _instance.Invoke(null, null); };
                _playersOf = delegate(object m) { return _players.GetValue(m); };
            }
        }

        /// <summary>
        /// Emits a method that casts its object argument to the getter's declaring type, calls the
        /// getter and returns the bool or int unboxed. The final constructor argument skips
        /// visibility checks, so non-public getters can be called. An argument of the wrong type
        /// throws InvalidCastException.
        /// </summary>
        private static DynamicMethod Getter(MethodInfo getter, Type result)
        {
            DynamicMethod method = new DynamicMethod("CCNetcodeScoreRead", result, new Type[] { typeof(object) },
                typeof(Score).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, getter.DeclaringType);
            il.Emit(OpCodes.Callvirt, getter);
            il.Emit(OpCodes.Ret);
            return method;
        }

        /// <summary>
        /// Same pattern for the setter, pushing the bool argument after the cast target.
        /// </summary>
        private static Action<object, bool> EmitSetDead(MethodInfo setter)
        {
            DynamicMethod method = new DynamicMethod("CCNetcodeScoreSetDead", typeof(void),
                new Type[] { typeof(object), typeof(bool) }, typeof(Score).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, setter.DeclaringType);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, setter);
            il.Emit(OpCodes.Ret);
            return (Action<object, bool>)method.CreateDelegate(typeof(Action<object, bool>));
        }

        /// <summary>
        /// Calls the static Instance getter with no receiver and returns its result as object.
        /// </summary>
        private static Func<object> EmitInstance(MethodInfo instance)
        {
            DynamicMethod method = new DynamicMethod("CCNetcodeScoreManager", typeof(object), Type.EmptyTypes,
                typeof(Score).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Call, instance);
            il.Emit(OpCodes.Ret);
            return (Func<object>)method.CreateDelegate(typeof(Func<object>));
        }

        /// <summary>
        /// Loads the instance field from the cast argument; a null argument makes ldfld throw
        /// NullReferenceException.
        /// </summary>
        private static Func<object, object> EmitField(FieldInfo field)
        {
            DynamicMethod method = new DynamicMethod("CCNetcodeScorePlayers", typeof(object), new Type[] { typeof(object) },
                typeof(Score).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, field.DeclaringType);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return (Func<object, object>)method.CreateDelegate(typeof(Func<object, object>));
        }

        /// <summary>
        /// Indexed by team slot. Scroll keeps each list's offset across frames; Viewport holds its
        /// visible height and Right the screen x of its right edge, both taken from the last
        /// Repaint. A height of 0 therefore means the list has not been laid out yet.
        /// </summary>
        private static readonly Vector2[] Scroll = new Vector2[4];
        private static readonly float[] Viewport = new float[4];
        private static readonly float[] Right = new float[4];

        /// <summary>One scrollable list per team, addressed by the team index, so the
        /// four never share a position.</summary>
        public static void Begin(int team, float minHeight)
        {
            // With scrolling off no view opens and _depth stays 0, so End only calls Tab.RowDone
            // and the span queries return their defaults.
            if (!Config.TabScroll) return;
            try
            {
                // Team indexes outside 0 to 3 share slot 0; for example, team 5 scrolls together
                // with team 0.
                int list = team < 0 || team >= Scroll.Length ? 0 : team;
                // MaxHeight caps the list at the configured height; otherwise the list expands to
                // fill the space available.
                GUILayoutOption height = Config.TabListHeightSet ? LayoutOptions.MaxHeight(Config.TabListHeight)
                    : LayoutOptions.ExpandHeight(true);
                // GUIStyle.none as the horizontal scrollbar hides it, leaving only the vertical
                // bar.
                Scroll[list] = GUILayout.BeginScrollView(Scroll[list], false, false, GUIStyle.none,
                    GUI.skin.verticalScrollbar, height);
                _slot = list;
                // Incremented only after the view has opened, so an exception above leaves End
                // with nothing to close.
                _depth++;
            }
            catch (Exception)
            {
            }
        }

        public static void End()
        {
            Tab.RowDone();
            if (_depth <= 0) return;
            try
            {
                GUILayout.EndScrollView();
                // Layout rectangles are final only during Repaint; reading them in other events
                // would store placeholder values.
                if (Event.current.type == EventType.Repaint)
                {
                    Rect rect = GUILayoutUtility.GetLastRect();
                    Viewport[_slot] = rect.height;
                    Right[_slot] = GUIUtility.GUIToScreenPoint(new Vector2(rect.xMax, rect.y)).x;
                }
            }
            catch (Exception)
            {
            }
            // Decremented even when EndScrollView threw, keeping the count matched to Begin.
            _depth--;
        }

        /// <summary>Whether a row at y lies inside the list's visible window.</summary>
        internal static bool RowVisible(float y)
        {
            // With no open list every row counts as visible, and before the first Repaint no row
            // does. For example, offset 40 and height 200 show rows with y from 40 to 240.
            if (_depth <= 0) return true;
            float height = Viewport[_slot];
            return height > 0f && y >= Scroll[_slot].y && y <= Scroll[_slot].y + height;
        }

        /// <summary>The list's visible window; false while no list is open or it has
        /// not been laid out yet.</summary>
        internal static bool VisibleSpan(out float top, out float bottom)
        {
            top = 0f;
            bottom = 0f;
            if (_depth <= 0 || Viewport[_slot] <= 0f) return false;
            // Rounded to whole pixels, matching the rounding Reveal applies to its return value.
            top = Mathf.Round(Scroll[_slot].y);
            bottom = top + Viewport[_slot];
            return true;
        }

        /// <summary>Scrolls the list just far enough to show [top, bottom] and returns
        /// how far it moved.</summary>
        internal static float Reveal(float top, float bottom)
        {
            if (_depth <= 0 || Viewport[_slot] <= 0f) return 0f;
            float before = Scroll[_slot].y;
            // Scrolls down just enough to show the bottom, but never past the top or below 0. For
            // example, with height 200, offset 0 and a row spanning 250 to 270, ceil(70) gives 70,
            // min(70, 250) keeps 70, and the call returns 70. With offset 100 and a row spanning
            // 40 to 60, the result is min(100, 40) = 40, and the call returns -60.
            float offset = Mathf.Max(0f, Mathf.Min(Mathf.Max(before, Mathf.Ceil(bottom - Viewport[_slot])),
                Mathf.Floor(top)));
            Scroll[_slot].y = offset;
            return Mathf.Round(offset) - Mathf.Round(before);
        }

        /// <summary>Where a scrolled side list ends, so the header can clear it.</summary>
        internal static float ListRight()
        {
            if (_depth <= 0) return 0f;
            // Screen x of the open list's right edge from its last Repaint; 0 when no list is
            // open.
            return Right[_slot];
        }

        // --- binding internals ---

        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Once set, never reset.
        /// </summary>
        private static bool _bound;
        private static MethodInfo _rowDead, _rowSetDead, _instance, _authId, _playerDead;
        private static FieldInfo _players;
        private static Func<object, bool> _rowDeadOf, _playerDeadOf;
        private static Action<object, bool> _rowSetDeadOf;
        private static Func<object, int> _authIdOf;
        private static Func<object> _instanceOf;
        private static Func<object, object> _playersOf;
        /// <summary>
        /// Maps AuthID to player; Player rebuilds it whenever the frame changes.
        /// </summary>
        private static readonly Dictionary<int, object> ByAuth = new Dictionary<int, object>();
        /// <summary>
        /// -1 never equals Time.frameCount, so the first lookup always builds the map.
        /// </summary>
        private static int _byAuthFrame = -1;
    }
}

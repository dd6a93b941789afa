/*
 * Replaces the team-selection window with the game's ESC menu or TAB board, and draws the round
 * clock and team scores above it. Draw takes the game's HUD object during an IMGUI pass and
 * reaches every game member through reflection. Each group of members is bound lazily, once, by
 * Bind, BindTop, BindSide, BindState or the window lookup. A failed lookup or call clears a member
 * or sets an off flag in shared static state, so that part stays off for the session after one
 * warning. Bind must succeed before DrawTop runs, because DrawTop reuses the PlayerManager getter
 * and LocalPlayer field that Bind found.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime {
    /// <summary>
    /// Draws the game's ESC menu or TAB board in place of the team window, with the round clock and
    /// the team scores over it. Every game member it needs is found by reflection, and a member that
    /// is missing or fails turns its part off for the session with one warning.
    /// </summary>
    public static class TeamPick {
        /// <summary>
        /// The values Pick returns. Window means the caller keeps its own team window; Menu and
        /// Board name the game method that Draw invokes in its place.
        /// </summary>
        const int Window = 0, Menu = 1, Board = 2;
        /// <summary>
        /// Compared with the integer read from RoomSettings.GameMode. TeamChange accepts the first
        /// three, and DrawTop treats ControlPoints and TowerDefense specially.
        /// </summary>
        const int TeamDeathmatch = 2, CaptureTheFlag = 4, ControlPoints = 8, TowerDefense = 16;
        const int Load = 0;    // PlayerManager.PlayerState.Load
        /// <summary>
        /// Finds members of any access level, static or not, so each binder checks IsStatic itself.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
                                 BindingFlags.Instance;

        /// <summary>
        /// _bound records that Bind has run, and _off that it or a later fault turned everything
        /// off. _menuOff and _boardOff each turn off one drawing, and the noted flags keep each
        /// one-time log to a single line.
        /// </summary>
        static bool _bound, _off, _menuOff, _boardOff, _menuNoted, _boardNoted;
        static Func<bool> _menuShown;          // GameHUD.IsShowMenu, the game's own flag
        static Func<UnityEngine.GUISkin> _battleSkin;
        /// <summary>
        /// _drawMenu, _drawBoard and _showCursor are instance methods invoked on the hud; _manager
        /// is the static PlayerManager getter.
        /// </summary>
        static MethodInfo _drawMenu, _drawBoard, _showCursor, _manager;
        static FieldInfo _localPlayer;
        /// <summary>
        /// -1 matches no Time.frameCount, so no frame counts as failed before the first fault.
        /// </summary>
        static int _faultFrame = -1;           // frame in which a draw failed
        static bool _topBound, _topOff;
        /// <summary>
        /// Bound by BindTop and used only by DrawTop, DrawClock and Unspawned.
        /// </summary>
        static MethodInfo _drawClock, _drawScores, _drawPoints, _battleGui;
        static MethodInfo _roomSettings, _startTime, _timeLimit, _gameMode, _textShadow, _battleText;
        static MethodInfo _isDead;             // LocalPlayer.get_IsDead
        static bool _stateBound;
        static MethodInfo _playerState;        // GameHUD.get_PlayerState
        static Func<bool> _windowShown;        // GameHUD.get_ShowSelectTeam
        static Func<UnityEngine.Object> _windowHud; // GameHUD.get_Instance
        static bool _windowBound;
        static bool _seatsBound;
        static MethodInfo _gameScore, _teamCount;
        /// <summary>
        /// Bound by BindSide on their own, so SideTold does not depend on Bind or the drawing
        /// flags.
        /// </summary>
        static bool _sideBound, _sideOff;
        static FieldInfo _sideLocal, _sideId;
        static MethodInfo _sideTeam, _sideSettings, _sideMode, _hudInstance, _sideGui, _setSide;

        /// <summary>Draws the clock and the scores, then the ESC menu or the TAB board when one is up.
        /// True once the game's menu or board was drawn in place of the team window.</summary>
        public static bool Draw(object hud) {
            // IMGUI calls OnGUI several times per frame, for layout, input and repaint. Once one
            // pass of this frame has failed, later passes leave at once instead of drawing a half
            // state.
            if (_faultFrame == Time.frameCount) UnityEngine.GUIUtility.ExitGUI();  // a frame already unwound
            // Bind runs first and must succeed, since DrawTop and Pick rely on the menu flag,
            // PlayerManager getter and LocalPlayer field it stores.
            if (_off || hud == null || !Bind()) return false;
            DrawTop(hud);
            // Pick is read after DrawTop, so the clock and scores lie under the menu or board
            // drawn next.
            int pick = Pick();
            // Pick reports its own failure through Fault, which stamps this frame; this check
            // turns that into an unwind before anything else draws.
            if (_faultFrame == Time.frameCount) UnityEngine.GUIUtility.ExitGUI();  // the clock unwound too
            // The board is shown while TAB is held, so the pointer is freed only for the menu and
            // the bare window.
            if (pick != Board) KeepPointer(hud);
            if (pick == Window) return false;
            try {
                // When the battle skin getter was not bound, the current GUI.skin is kept.
                var skin = _battleSkin != null ? _battleSkin() : null;
                if (skin != null) UnityEngine.GUI.skin = skin;
                (pick == Menu ? _drawMenu : _drawBoard).Invoke(hud, null);
            }
            catch (Exception ex) {
                // MethodInfo.Invoke wraps the game's exception in TargetInvocationException. Root
                // strips that layer, so an ExitGUIException thrown by the game's own draw is
                // recognised.
                var root = Root(ex);
                // A game-side ExitGUI is normal IMGUI control flow and turns nothing off; any
                // other failure disables only the drawing that was picked.
                if (!(root is UnityEngine.ExitGUIException)) Fault(pick, root, ex);
                UnityEngine.GUIUtility.ExitGUI();   // an ExitGUI must leave through the unwind
            }
            // Reached only when the invoke returned normally.
            if (pick == Menu) Note(ref _menuNoted, "the ESC menu");
            else Note(ref _boardNoted, "the TAB board");
            // True tells the caller the team window was replaced for this pass.
            return true;
        }

        /// <summary>True for the team modes: team deathmatch, capture the flag and control points.</summary>
        public static bool TeamChange(int mode) {
            // TowerDefense (16), or any value other than 2, 4 or 8, returns false, so SideTold
            // does nothing there.
            switch (mode) {
            case TeamDeathmatch:
            case CaptureTheFlag:
            case ControlPoints:
                return true;
            default:
                return false;
            }
        }

        /// <summary>For an active moderator with both teams full the seat limit is lifted; otherwise,
        /// and when the teams cannot be counted, the limit stands as given.</summary>
        public static int SeatLimit(int limit) {
            // Perm.Active() is checked first, so the teams are bound and counted only for an
            // active moderator. With a limit of 8, teams of 8 and 8 give int.MaxValue, while 8 and
            // 7 leave 8.
            return Perm.Active() && TeamsFull(limit) ? int.MaxValue : limit;
        }

        static bool TeamsFull(int limit) {
            // The flag is set before the lookup, so a failed lookup is logged once and not
            // repeated on every call.
            if (!_seatsBound) {
                _seatsBound = true;
                try {
                    var playerManager = Game.Find("PlayerManager");
                    var score = playerManager == null ? null :
                        playerManager.GetMethod("get_GameScore", Any, null, Type.EmptyTypes, null);
                    var count = score == null ? null : score.ReturnType.GetMethod("GetTeamCount", Any,
                        null, new[] { typeof(short) }, null);
                    // Both members must match, a static GameScore getter and an instance
                    // GetTeamCount(short) returning int; otherwise neither field is set.
                    if (score != null && score.IsStatic && count != null && !count.IsStatic &&
                        count.ReturnType == typeof(int)) { _gameScore = score; _teamCount = count; }
                }
                catch (Exception ex) {
                    UnityEngine.Debug.LogWarning("[CCNetcode] team pick: PlayerManager.get_GameScore: " +
                        ex.GetType().Name + ": " + ex.Message);
                }
                // Logged only on the first call, when the lookup left no count method.
                if (_teamCount == null) UnityEngine.Debug.LogWarning("[CCNetcode] team pick: " +
                    "GetTeamCount not found, a moderator's team buttons ignore the seat limit in any room");
            }
            if (_teamCount == null) return true;   // uncountable teams read as full
            try {
                var score = _gameScore.Invoke(null, null);
                // && binds tighter than ||, so a null score counts as full; otherwise both team 1
                // and team 2 must have reached the limit.
                return score == null ||
                    (int)_teamCount.Invoke(score, new object[] { (short)1 }) >= limit &&
                    (int)_teamCount.Invoke(score, new object[] { (short)2 }) >= limit;
            }
            catch (Exception ex) {
                _teamCount = null;   // a count that failed once is not tried again
                UnityEngine.Debug.LogWarning("[CCNetcode] team pick: a moderator's team buttons ignore " +
                    "the seat limit in any room from now on (" + Root(ex).GetType().Name + ": " +
                    Root(ex).Message + ")");
                return true;
            }
        }

        /// <summary>PlayerManager.OnReceiveSelectTeam: when the answer is for the local player in a
        /// team match and the player is on team 1 or 2, the battle GUI is set to that team.</summary>
        public static void SideTold(object manager, int actor) {
            // BindSide runs once; after a failed bind or a failed call, _sideOff makes every later
            // reply be ignored.
            if (_sideOff || manager == null || !BindSide()) return;
            try {
                var local = _sideLocal.GetValue(manager) as UnityEngine.Object;
                // Only the reply for the local player's own actor number goes on. Convert.ToInt32
                // accepts whatever integer type playerID has.
                if (local == null || Convert.ToInt32(_sideId.GetValue(local)) != actor) return;
                var room = _sideSettings.Invoke(manager, null);
                var mode = room == null ? null : _sideMode.Invoke(room, null);
                // The mode stays boxed as the game's enum, so it can be passed straight to
                // SetTeam's second parameter.
                if (mode == null || !TeamChange(Convert.ToInt32(mode))) return;   // not a team match
                int team = Convert.ToInt32(_sideTeam.Invoke(local, null));
                // Team 0 or any other value leaves the battle GUI as it is.
                if (team != 1 && team != 2) return;
                var hud = _hudInstance.Invoke(null, null) as UnityEngine.Object;
                var gui = hud != null ? _sideGui.Invoke(hud, null) as UnityEngine.Object : null;
                if (gui == null) return;
                // The short cast matches the SetTeam(short, mode) signature looked up in BindSide;
                // a boxed int would not fit that parameter.
                _setSide.Invoke(gui, new object[] { (short)team, mode });
            }
            catch (Exception ex) {
                _sideOff = true;
                UnityEngine.Debug.LogWarning("[CCNetcode] team pick: the battle GUI keeps the side " +
                    "clicked from now on (" + Root(ex).GetType().Name + ": " + Root(ex).Message + ")");
            }
        }

        static bool BindSide() {
            // _sideBound is set at once, so the lookup runs at most once per session.
            if (_sideBound) return !_sideOff; _sideBound = true;
            string fault = null;
            try {
                var hudType = Game.Find("GameHUD");
                var playerManager = Game.Find("PlayerManager");
                var battleGui = Game.Find("BattleGUI");
                _sideLocal = playerManager == null ? null : playerManager.GetField("LocalPlayer", Any);
                var playerType = _sideLocal == null ? null : _sideLocal.FieldType;
                _sideId = playerType == null ? null : playerType.GetField("playerID", Any);
                _sideTeam = playerType == null ? null : playerType.GetMethod("get_Team", Any, null, Type.EmptyTypes, null);
                _sideSettings = playerManager == null ? null : playerManager.GetMethod("get_RoomSettings", Any, null, Type.EmptyTypes, null);
                _sideMode = _sideSettings == null ? null : _sideSettings.ReturnType.GetMethod("get_GameMode", Any, null, Type.EmptyTypes, null);
                _hudInstance = hudType == null ? null : hudType.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null);
                _sideGui = hudType == null ? null : hudType.GetMethod("get_BattleGUI", Any, null, Type.EmptyTypes, null);
                // SetTeam's second parameter type comes from the GameMode getter, so _sideMode
                // must be found first.
                _setSide = battleGui == null || _sideMode == null ? null : battleGui.GetMethod(
                    "SetTeam", Any, null, new[] { typeof(short), _sideMode.ReturnType }, null);
                // The checks run in order, and only the first failing group's message reaches the
                // warning.
                if (_sideLocal == null || _sideLocal.IsStatic || _sideId == null || _sideId.IsStatic ||
                    _sideTeam == null || _sideTeam.IsStatic) fault = "PlayerManager.LocalPlayer playerID/get_Team not found";
                else if (_sideSettings == null || _sideSettings.IsStatic || _sideMode == null ||
                    !_sideMode.ReturnType.IsEnum) fault = "PlayerManager.RoomSettings.GameMode not found";
                else if (_hudInstance == null || !_hudInstance.IsStatic || _sideGui == null ||
                    _sideGui.IsStatic) fault = "GameHUD.Instance.BattleGUI not found";
                else if (_setSide == null || _setSide.IsStatic) fault = "BattleGUI.SetTeam(short, mode) not found";
            }
            catch (Exception ex) { fault = ex.GetType().Name + ": " + ex.Message; }
            // On success _sideOff stays false and all the side fields stay as found.
            if (fault == null) return true;
            _sideOff = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] team pick: the battle GUI keeps the side clicked (" +
                fault + ")");
            return false;
        }

        /// <summary>A press counts unless a text field has the keyboard.</summary>
        public static bool ChangeKey(bool pressed) { return pressed && !KickUi.TextEntry(); }

        /// <summary>A press counts unless a text field has the keyboard or a spawn is on its way.
        /// When the state cannot be read, the press counts.</summary>
        public static bool OpenKey(bool pressed, object hud) { return ChangeKey(pressed) && !SpawnOnItsWay(hud); }

        /// <summary>True while the game's HUD exists and its team window is shown.</summary>
        internal static bool WindowUp() {
            // A one-time lookup like the one in TeamsFull; any failure leaves _windowShown null.
            if (!_windowBound) {
                _windowBound = true;
                try {
                    var hudType = Game.Find("GameHUD");
                    BindWindow(hudType == null ? null : hudType.GetMethod("get_ShowSelectTeam", Any, null, Type.EmptyTypes, null),
                        hudType == null ? null : hudType.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null));
                }
                catch (Exception ex) {
                    UnityEngine.Debug.LogWarning("[CCNetcode] team pick: GameHUD.get_ShowSelectTeam: " +
                        ex.GetType().Name + ": " + ex.Message);
                }
                if (_windowShown == null) UnityEngine.Debug.LogWarning("[CCNetcode] team pick: " +
                    "the window's state not found, a press under the team window is the game's as before");
            }
            if (_windowShown == null) return false;
            // The HUD instance is checked first. UnityEngine.Object's equality also counts a
            // destroyed HUD as null.
            try { return _windowHud() != null && _windowShown(); }
            catch (NullReferenceException) { return false; }   // between scenes there is no window
            catch (Exception ex) {
                _windowShown = null;   // a failed read is not tried again
                UnityEngine.Debug.LogWarning("[CCNetcode] team pick: a press under the team window is " +
                    "the game's from now on (" + ex.GetType().Name + ": " + ex.Message + ")");
                return false;
            }
        }

        /// <summary>The two statics that answer the window's questions: GameHUD.get_ShowSelectTeam
        /// and GameHUD.get_Instance.</summary>
        internal static bool BindWindow(MethodInfo shown, MethodInfo instance) {
            // Both checks run before any field is written, so a mismatch leaves any earlier
            // delegates untouched.
            if (shown == null || !shown.IsStatic || shown.ReturnType != typeof(bool)) return false;
            if (instance == null || !instance.IsStatic || !typeof(UnityEngine.Object).IsAssignableFrom(instance.ReturnType))
                return false;
            var open = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), shown);
            // A getter returning a subclass of UnityEngine.Object binds here, because delegate
            // return types are covariant for reference types.
            Func<UnityEngine.Object> held = (Func<UnityEngine.Object>)Delegate.CreateDelegate(typeof(Func<UnityEngine.Object>), instance);
            // Both fields are set together, so WindowUp never sees one without the other.
            _windowShown = open;
            _windowHud = held;
            return true;
        }

        /// <summary>The menu when the game shows it, the board when TAB is held and the local player
        /// exists, otherwise the team window alone.</summary>
        static int Pick() {
            try {
                // The menu wins over the board; with the menu shown but turned off, the result is
                // Window, not Board.
                if (_menuShown()) return _menuOff ? Window : Menu;
                if (_boardOff || !Chat.HudTab()) return Window;
                // The manager and its LocalPlayer must both exist; when either is null the window
                // stays.
                var manager = _manager.Invoke(null, null) as UnityEngine.Object;
                if (manager == null) return Window;
                var local = _localPlayer.GetValue(manager) as UnityEngine.Object;
                return local != null ? Board : Window;
            }
            catch (Exception ex) {
                // A failure here cannot be pinned on the menu or the board, so Fault with Window
                // turns both off.
                Fault(Window, Root(ex), ex);
                return Window;
            }
        }

        /// <summary>Frees a locked pointer through the game's own GameHUD.ShowCursor.</summary>
        static void KeepPointer(object hud) {
            // Nothing is done when ShowCursor was not bound or the pointer is not locked;
            // Screen.lockCursor is Unity's legacy lock flag.
            if (_showCursor == null || !UnityEngine.Screen.lockCursor) return;
            try { _showCursor.Invoke(hud, null); }
            catch (Exception ex) {
                // Cleared so the failing call is not retried on every pass.
                _showCursor = null;
                var root = Root(ex);
                UnityEngine.Debug.LogWarning("[CCNetcode] team pick: the pointer is left as the game " +
                    "leaves it (" + root.GetType().Name + ": " + root.Message + ")");
            }
        }

        /// <summary>True while the player state is Load. A read that fails is false.</summary>
        static bool SpawnOnItsWay(object hud) {
            // Binds on first use, so OpenKey may be the call that does the lookup.
            BindState();
            if (_playerState == null || hud == null) return false;
            // Convert.ToInt32 turns the boxed enum into its number for the comparison with Load.
            try { return Convert.ToInt32(_playerState.Invoke(hud, null)) == Load; }
            catch (Exception ex) {
                _playerState = null;
                UnityEngine.Debug.LogWarning("[CCNetcode] team pick: M opens the window while a spawn is " +
                    "on its way from now on (" + Root(ex).GetType().Name + ": " + Root(ex).Message + ")");
                return false;
            }
        }

        static void BindState() {
            // The flag is set first, so the warning below appears at most once.
            if (_stateBound) return; _stateBound = true;
            var hudType = Game.Find("GameHUD");
            var state = hudType == null ? null : hudType.GetMethod("get_PlayerState", Any, null, Type.EmptyTypes, null);
            // Only an instance getter returning an enum is kept in _playerState.
            if (state != null && !state.IsStatic && state.ReturnType.IsEnum) { _playerState = state; return; }
            UnityEngine.Debug.LogWarning("[CCNetcode] team pick: GameHUD.get_PlayerState not found, M " +
                "opens the window while a spawn is on its way, the clock over the window is the game's " +
                "and the battle GUI under it stays up once the player has joined");
        }

        /// <summary>Hides the battle GUI while loading or while the local player is not spawned, then
        /// draws the clock, the team scores outside deathmatch and tower defense, and the point states
        /// in control points.</summary>
        static void DrawTop(object hud) {
            // Needs Bind's manager getter and LocalPlayer field, then the members bound by
            // BindTop.
            if (_topOff || _manager == null || _localPlayer == null || !BindTop()) return;
            try {
                var manager = _manager.Invoke(null, null) as UnityEngine.Object;
                var settings = manager != null ? _roomSettings.Invoke(manager, null) : null;
                // With no manager or no room settings there is nothing to draw.
                if (settings == null) return;
                BindState();
                // Without a bound state getter, loading reads as false and the game's own clock is
                // drawn.
                bool inQueue = _playerState != null && Convert.ToInt32(_playerState.Invoke(hud, null)) == Load;
                if (inQueue || Unspawned(_localPlayer.GetValue(manager) as UnityEngine.Object)) {
                    var bar = _battleGui.Invoke(hud, null) as UnityEngine.Behaviour;
                    // The battle GUI is only switched off here; nothing in this method switches it
                    // back on.
                    if (bar != null && bar.enabled) bar.enabled = false;
                }
                int mode = Convert.ToInt32(_gameMode.Invoke(settings, null));
                DrawClock(hud, settings, inQueue);
                // Modes 2, 4 and 8 draw the scores; 1 and 16 do not.
                if (mode > 1 && mode != TowerDefense) _drawScores.Invoke(hud, null);
                if (mode == ControlPoints) _drawPoints.Invoke(hud, null);
            }
            catch (Exception ex) {
                var root = Root(ex);
                // A game-side ExitGUI only unwinds; any other failure disables this part for the
                // session.
                if (!(root is UnityEngine.ExitGUIException)) {
                    _topOff = true;
                    _faultFrame = Time.frameCount;   // the board and the window must not draw over it
                    UnityEngine.Debug.LogWarning("[CCNetcode] team pick: the clock and the scores over " +
                        "the team window off for this session (" + root.GetType().Name + ": " + root.Message +
                        ")\n" + ex);
                }
                // Every exception leaves the pass through ExitGUI, so Draw does not go on to Pick.
                UnityEngine.GUIUtility.ExitGUI();
            }
        }

        /// <summary>No local player, or LocalPlayer.IsDead true, is unspawned. When IsDead cannot be
        /// read the player counts as spawned.</summary>
        static bool Unspawned(UnityEngine.Object local) {
            // The UnityEngine.Object test also treats a destroyed player as missing.
            if (local == null) return true;
            if (_isDead == null) return false;   // getter unresolved: counts as spawned, the bars stay up
            try { return (bool)_isDead.Invoke(local, null); }
            catch (Exception ex) {
                // Cleared so that later calls take the counts-as-spawned path.
                _isDead = null;
                UnityEngine.Debug.LogWarning("[CCNetcode] team pick: LocalPlayer.IsDead unreadable, the " +
                    "bars under the window stay up on entry (" + Root(ex).Message + ")");
                return false;
            }
        }

        /// <summary>The game's own clock once joined; while loading, the time left is worked out from
        /// the room's start time and time limit against the network time and drawn top centre.</summary>
        static void DrawClock(object hud, object settings, bool loading) {
            // When Game.TimeManager() is null, even the game's own clock is not drawn.
            if (Game.TimeManager() == null) return;   // no synced clock: nothing to draw against
            if (!loading) { _drawClock.Invoke(hud, null); return; }
            long now = Game.NetworkTime();
            long start = Convert.ToInt64(_startTime.Invoke(settings, null));
            // Start time and network time are taken as milliseconds and the limit as minutes. With
            // start 1,000,000, a limit of 10 and now 1,300,000: 1,000,000 + 600,000 − 1,300,000 =
            // 300,000 ms left.
            long left = start + Convert.ToInt64(_timeLimit.Invoke(settings, null)) * 60L * 1000L - now;
            // A round past its end shows 0:00 rather than a negative time.
            if (left < 0) left = 0;
            // For 75,500 ms, minutes is floor(1.258) = 1 and seconds is floor(75.5) − 60 = 15,
            // giving 1:15. For 300,000 ms the result is 5:00.
            long minutes = (long)Math.Floor(left / 60000f), seconds = (long)Math.Floor(left / 1000f) - minutes * 60;
            var styles = _battleText.Invoke(null, null) as UnityEngine.GUISkin;   // ep.BattleText, the game's
            if (styles == null) return;   // skin not loaded: no clock
            // The 40-wide rect starts 20 left of the screen's middle, so at a width of 1920 it
            // spans 940 to 980. Seconds are padded to two digits.
            _textShadow.Invoke(null, new object[] { new UnityEngine.Rect(UnityEngine.Screen.width / 2 - 20, 7f, 40f, 20f),
                minutes + ":" + seconds.ToString("00"), styles.GetStyle("upTime"), styles.GetStyle("upTimeShadow") });
        }

        static bool BindTop() {
            // The same once-only pattern as Bind; later calls just answer from _topOff.
            if (_topBound) return !_topOff; _topBound = true;
            string fault = null;
            try {
                var hudType = Game.Find("GameHUD");
                var playerManager = Game.Find("PlayerManager");
                var shadowType = Game.Find("eq");
                var panelsType = Game.Find("ep");
                _drawClock = hudType == null ? null : hudType.GetMethod("DrawUpTimer", Any, null, Type.EmptyTypes, null);
                _drawScores = hudType == null ? null : hudType.GetMethod("DrawUpTeamScores", Any, null, Type.EmptyTypes, null);
                _drawPoints = hudType == null ? null : hudType.GetMethod("DrawPointStates", Any, null, Type.EmptyTypes, null);
                _battleGui = hudType == null ? null : hudType.GetMethod("get_BattleGUI", Any, null, Type.EmptyTypes, null);
                _roomSettings = playerManager == null ? null : playerManager.GetMethod("get_RoomSettings", Any, null, Type.EmptyTypes, null);
                var settingsType = _roomSettings == null ? null : _roomSettings.ReturnType;
                _startTime = settingsType == null ? null : settingsType.GetMethod("get_StartTime", Any, null, Type.EmptyTypes, null);
                _timeLimit = settingsType == null ? null : settingsType.GetMethod("get_TimeLimit", Any, null, Type.EmptyTypes, null);
                _gameMode = settingsType == null ? null : settingsType.GetMethod("get_GameMode", Any, null, Type.EmptyTypes, null);
                _textShadow = shadowType == null ? null : shadowType.GetMethod("TextShadow", Any, null,
                    new[] { typeof(UnityEngine.Rect), typeof(string), typeof(UnityEngine.GUIStyle), typeof(UnityEngine.GUIStyle) }, null);
                _battleText = panelsType == null ? null : panelsType.GetMethod("get_BattleText", Any, null, Type.EmptyTypes, null);
                // Validates in groups; the first failing group names the warning and turns the
                // whole top part off.
                if (_drawClock == null || _drawClock.IsStatic || _drawScores == null || _drawScores.IsStatic ||
                    _drawPoints == null || _drawPoints.IsStatic) fault = "GameHUD.DrawUpTimer/DrawUpTeamScores/DrawPointStates not found";
                else if (_battleGui == null || _battleGui.IsStatic || !typeof(UnityEngine.Behaviour).IsAssignableFrom(_battleGui.ReturnType))
                    fault = "GameHUD.get_BattleGUI not found";
                else if (_roomSettings == null || _roomSettings.IsStatic || _startTime == null || _timeLimit == null || _gameMode == null)
                    fault = "PlayerManager.RoomSettings StartTime/TimeLimit/GameMode not found";
                else if (_textShadow == null || !_textShadow.IsStatic || _battleText == null || !_battleText.IsStatic ||
                    _battleText.ReturnType != typeof(UnityEngine.GUISkin)) fault = "eq.TextShadow or ep.get_BattleText not found";
            }
            catch (Exception ex) { fault = ex.GetType().Name + ": " + ex.Message; }
            if (fault == null) {   // the bar check is its own read: unresolved just means the bars stay up
                var local = Game.Find("PlayerManager");
                var playerField = local == null ? null : local.GetField("LocalPlayer", Any);
                _isDead = playerField == null ? null : playerField.FieldType.GetMethod("get_IsDead", Any, null, Type.EmptyTypes, null);
                // Anything but an instance bool getter is dropped and only logged; the top part
                // still binds.
                if (_isDead == null || _isDead.IsStatic || _isDead.ReturnType != typeof(bool)) {
                    _isDead = null;
                    UnityEngine.Debug.LogWarning("[CCNetcode] team pick: LocalPlayer.get_IsDead not found, the bars under the window stay up on entry");
                }
                return true;
            }
            // Setting _topOff here also makes later BindTop calls return false at once.
            _topOff = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] team pick: the team window without the clock and the scores over it (" + fault + ")");
            return false;
        }

        static bool Bind() {
            // The flag is set before binding, so a failed Bind is never retried and _off answers
            // every later call.
            if (_bound) return !_off; _bound = true;
            string fault = null;
            try {
                var hudType = Game.Find("GameHUD");
                var playerManager = Game.Find("PlayerManager");
                var panelsType = Game.Find("ep");   // the battle panels
                var shown = hudType == null ? null : hudType.GetMethod("get_IsShowMenu", Any, null, Type.EmptyTypes, null);
                _drawMenu = hudType == null ? null : hudType.GetMethod("DrawMenu", Any, null, Type.EmptyTypes, null);
                _drawBoard = hudType == null ? null : hudType.GetMethod("DrawScore", Any, null, Type.EmptyTypes, null);
                _showCursor = hudType == null ? null : hudType.GetMethod("ShowCursor", Any, null, Type.EmptyTypes, null);
                _manager = playerManager == null ? null : playerManager.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null);
                _localPlayer = playerManager == null ? null : playerManager.GetField("LocalPlayer", Any);
                var battle = panelsType == null ? null : panelsType.GetMethod("get_Battle", Any, null, Type.EmptyTypes, null);
                // The first unmet requirement names the warning; the delegates are made only when
                // every check passes.
                if (shown == null || !shown.IsStatic || shown.ReturnType != typeof(bool)) fault = "GameHUD.get_IsShowMenu not found";
                else if (_drawMenu == null || _drawMenu.IsStatic) fault = "GameHUD.DrawMenu not found";
                else if (_drawBoard == null || _drawBoard.IsStatic) fault = "GameHUD.DrawScore not found";
                else if (_manager == null || !_manager.IsStatic || _localPlayer == null) fault = "PlayerManager.Instance.LocalPlayer not found";
                else {
                    // Pick calls this getter directly on every pass instead of through
                    // MethodInfo.Invoke.
                    _menuShown = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), shown);
                    // The battle skin is optional; if it is not a static GUISkin getter, Draw
                    // keeps the current skin.
                    if (battle != null && battle.IsStatic && battle.ReturnType == typeof(UnityEngine.GUISkin))
                        _battleSkin = (Func<UnityEngine.GUISkin>)Delegate.CreateDelegate(typeof(Func<UnityEngine.GUISkin>), battle);
                    if (_showCursor != null && _showCursor.IsStatic) _showCursor = null;   // only the instance method is used
                }
            }
            catch (Exception ex) { fault = ex.GetType().Name + ": " + ex.Message; }
            // True only when every required member was found.
            if (fault == null) return true;
            _off = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] team pick: the team window alone, no menu or board over it (" + fault + ")");
            return false;
        }

        /// <summary>
        /// noted is passed by ref, so each caller's own flag is set.
        /// </summary>
        static void Note(ref bool noted, string what) {
            if (noted) return;
            noted = true;
            UnityEngine.Debug.Log("[CCNetcode] team pick: " + what + " drawn in place of the team window (noted once)");
        }

        /// <summary>
        /// One handler for drawing faults; pick decides which part turns off, and the logged text
        /// carries the full exception with its stack.
        /// </summary>
        static void Fault(int pick, Exception root, Exception full) {
            _faultFrame = Time.frameCount;   // drawn once this frame: the caller leaves through ExitGUI
            string what;
            // Window means the failure came from Pick, so the whole replacement turns off through
            // _off.
            if (pick == Menu) { _menuOff = true; what = "the ESC menu"; }
            else if (pick == Board) { _boardOff = true; what = "the TAB board"; }
            else { _off = true; what = "the ESC menu and the TAB board"; }
            UnityEngine.Debug.LogWarning("[CCNetcode] team pick: " + what + " off for this session, the " +
                "team window in its place (" + root.GetType().Name + ": " + root.Message + ")\n" + full);
        }

        /// <summary>
        /// Unwinds nested TargetInvocationException layers down to the first other exception; an
        /// exception that is not wrapped comes back unchanged.
        /// </summary>
        static Exception Root(Exception ex) {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }
    }
}

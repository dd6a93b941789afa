/*
 * Carries the client back into the same battle room after a master restart notice, working through
 * reflection into the game's types. Notice reads each connection event. For the resumable restart
 * word, Arm records the room and starts a five-state machine. Tick, called each frame, walks that
 * machine: leave the battle, reconnect to the remembered server, find the room in the lobby list,
 * join it and wait for the local pawn. Draw shows an overlay with an exit choice while armed. All
 * state lives in static fields, so one resume runs at a time; Done, Fail and Leave end it through
 * Stop, and a late watch can still settle a join that finishes afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>Reconnect after the master restarts.
    /// </summary>
    /// <remarks>
    /// When the master announces a resumable restart (`-16`,
    /// `"server-restart-resume"`), the game's own error window is held back, the
    /// battle is left for the lobby, the last server is connected again, the room
    /// with the same name is joined, and the player's team is put back. Any
    /// failure, the player's own exit choice or a 90-second deadline ends it.
    /// </remarks>
    public static class Resume
    {
        // ---- The wire words ----
        private const string ResumeReason = "server-restart-resume";
        /// <summary>
        /// Also sent with code -16; while a resume is armed, this notice is swallowed rather than
        /// shown.
        /// </summary>
        private const string PlainReason = "server-restart";
        private const int NoticeCode = -16;

        // ---- States ----
        private const int Idle = 0;
        /// <summary>
        /// On success the states run in this order. Joining and Entering can fall back to Lobby or
        /// Leaving when the connection drops, and Idle means nothing is armed.
        /// </summary>
        private const int Leaving = 1;
        private const int Lobby = 2;
        private const int Joining = 3;
        private const int Entering = 4;

        // ---- Timings, measured from the notice ----
        private const float Deadline = 90f;
        /// <summary>
        /// Seconds of Time.realtimeSinceStartup. FirstConnectAfter both spaces the first connect
        /// after leaving and is reused as how long a pawn may stay dead before the spawn screen is
        /// assumed.
        /// </summary>
        private const float LeaveDelay = 0.6f;
        private const float FirstConnectAfter = 2.5f;
        private const float ConnectEvery = 7f;
        /// <summary>
        /// RoomWait counts from the first connected frame, ListedWait from the first frame the room
        /// list was non-empty; whichever runs out first without the room ends the resume.
        /// </summary>
        private const float RoomWait = 25f;
        private const float ListedWait = 4f;
        /// <summary>
        /// JoinWait and SpawnWait count from entering Joining and Entering; LateWatch is how long a
        /// settle is still tried after the resume ended without a live pawn.
        /// </summary>
        private const float JoinWait = 60f;
        private const float SpawnWait = 8f;
        private const float LateWatch = 60f;

        // ---- The client-capability announcement ----
        private const int CapableCode = 282;

        /// <summary>
        /// Flag sets for the reflection lookups; the wider sets include non-public members, so
        /// private getters and fields are found too.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Holds one of the five state constants; every path back to Idle goes through Stop.
        /// </summary>
        private static int _state;
        /// <summary>
        /// Arm time, the zero point for Deadline, the log offsets and the overlay.
        /// </summary>
        private static float _armedAt;
        /// <summary>
        /// Set by Enter; the per-state waits count from it.
        /// </summary>
        private static float _stateAt;
        /// <summary>
        /// Earliest time of the next Connect call while disconnected in Lobby.
        /// </summary>
        private static float _nextConnect;
        /// <summary>
        /// -1 means not yet seen; it is reset whenever the connection is lost, so RoomWait restarts
        /// on each new connection.
        /// </summary>
        private static float _connectedAt;
        private static float _pawnAt;
        /// <summary>
        /// -1 until the room list is first seen non-empty on the current connection.
        /// </summary>
        private static float _listedAt;
        /// <summary>
        /// Zero means no late watch; otherwise TickLate keeps trying to settle until this time.
        /// </summary>
        private static float _lateUntil;
        /// <summary>
        /// Set after the capability event is sent and cleared on every disconnect, so the event
        /// goes once per connection.
        /// </summary>
        private static bool _announced;
        /// <summary>
        /// Counters shown by Report.
        /// </summary>
        private static int _resumed;
        private static int _failed;

        // ---- Resolved game members ----
        private static bool _bound;
        /// <summary>
        /// Members checked by Need in Bind are required; the rest are optional and tested for null
        /// where they are used.
        /// </summary>
        private static MethodInfo _connectionOf;      /* js.Connection */
        private static MethodInfo _connectedOf;       /* js.Connected */
        private static MethodInfo _playerManagerOf;   /* PlayerManager.Instance */
        private static MethodInfo _hudOf;             /* GameHUD.Instance */
        private static MethodInfo _exitToMenu;        /* GameHUD.ExitToMenu */
        private static MethodInfo _showSelectTeam;    /* GameHUD.ShowSelectTeam = false */
        private static MethodInfo _controllerOf;      /* MainNetworkController.Instance */
        private static MethodInfo _joinRoom;          /* JoinRoom(string, string, bool) */
        private static MethodInfo _joinPrivate;       /* OnJoinRoom(Room) */
        private static MethodInfo _roomName;          /* Room.Name */
        private static MethodInfo _roomMap;           /* Room.MapSystemName */
        private static MethodInfo _roomLocked;        /* Room.IsPassword */
        private static MethodInfo _roomGuest;         /* Room.IsGuest = false */
        private static MethodInfo _connect;           /* kx.Connect(MainPeer) */
        private static MethodInfo _isDead;            /* CombatPlayer.IsDead */
        private static MethodInfo _isGuest;           /* CombatPlayer.IsGuest, read-only */
        private static MethodInfo _teamOf;            /* CombatPlayer.Team */
        private static MethodInfo _setTeam;           /* CombatPlayer.Team = */
        private static MethodInfo _hudStateOf;        /* GameHUD.PlayerState */
        private static MethodInfo _setHudState;       /* GameHUD.PlayerState = Load */
        private static MethodInfo _hudPlay;           /* GameHUD.Play */
        private static MethodInfo _trigger;           /* ConnectionPeerTransport.triggerServerEvent */
        private static MethodInfo _loadingShown;      /* LoadingMapPopup.get_Show */
        private static FieldInfo _peerField;          /* js.zx */
        private static FieldInfo _peerRoom;           /* MainPeer.zs (room name) */
        private static FieldInfo _peerTransport;      /* MainPeer.zz */
        private static FieldInfo _roomList;           /* MainNetworkController.RoomList */
        private static FieldInfo _lastServer;         /* kx.crj */
        private static FieldInfo _localPlayer;         /* PlayerManager.LocalPlayer */
        /// <summary>
        /// The ReliableOrdered value of the enum used as the event method's third parameter;
        /// Announce passes it.
        /// </summary>
        private static object _reliableOrdered;

        /// <summary>
        /// Returned by Suppress; it is a fresh object, so no other object is the same reference.
        /// </summary>
        private static readonly object Sentinel = new object();
        /// <summary>
        /// The room name read from the peer field when armed; _roomAsTold holds the name from
        /// RoomSettings and is tried as a second match.
        /// </summary>
        private static string _room = "";
        private static string _roomAsTold = "";
        /// <summary>
        /// Last state or ending text, shown by Report.
        /// </summary>
        private static string _last = "";
        /// <summary>
        /// Reused by Draw on every frame rather than rebuilt.
        /// </summary>
        private static readonly PlaqueView View = new PlaqueView();

        /// <summary>True while a resume is in progress: callers use it to keep the
        /// game's own window from opening.
        /// </summary>
        public static bool Active
        {
            get { return _state != Idle; }
        }

        /// <summary>
        /// A sentinel object, matched by reference.
        /// </summary>
        public static object Suppress
        {
            get { return Sentinel; }
        }

        // ==================================================================
        // Notice
        // ==================================================================
        /// <summary>Reads a connection event; returns true when it is handled here.
        /// </summary>
        public static bool Notice(object connectionEvent)
        {
            try
            {
                if (connectionEvent == null) return false;
                // Return code and data are read by reflection, so any event type with
                // get_ReturnCode and get_Data works; a missing getter gives code 0 or null data.
                Type eventType = connectionEvent.GetType();
                MethodInfo codeOf = eventType.GetMethod("get_ReturnCode", PublicInstance);
                MethodInfo dataOf = eventType.GetMethod("get_Data", PublicInstance);
                int code = codeOf == null ? 0 : Convert.ToInt32(codeOf.Invoke(connectionEvent, null));
                Hashtable data = dataOf == null ? null : dataOf.Invoke(connectionEvent, null) as Hashtable;

                // A ban mark comes first.
                if (Ban.Notice(code, data, Active))
                {
                    // A ban seen mid-resume ends it; the notice is still reported as handled.
                    if (Active && Ban.Banned) Fail("the account is banned");
                    return true;
                }

                // An out-of-date revision decides next: a client that cannot log
                // in has nothing to resume.
                if (Outdated.Notice(code, data))
                {
                    if (Active) Fail("the client is out of date");
                    return true;
                }

                // With the feature off, only the ban and revision checks above can claim a notice.
                if (!Config.Resume) return false;
                // Key 3 of the data must hold exactly the resume word, compared ordinally, so a
                // -16 with no data or another word is not a resume.
                bool resuming = code == NoticeCode && data != null
                                && data.ContainsKey((byte)3)
                                && string.Equals(data[(byte)3] as string, ResumeReason,
                                    StringComparison.Ordinal);

                if (Active)
                {
                    // A repeat broadcast: the resume is already under way.
                    if (resuming)
                    {
                        // Outside Entering the repeat is swallowed. In Entering the battle is
                        // already up, so Arm starts over from Leaving, and the result of that
                        // re-arm decides.
                        return _state != Entering || Arm();
                    }
                    // The plain restart notice stays swallowed while armed.
                    if (code == NoticeCode && data != null
                        && string.Equals(data[(byte)3] as string, PlainReason,
                            StringComparison.Ordinal))
                    {
                        return true;
                    }
                    // A -16 with no data or an unknown word also lands here, since -16 is inside
                    // this range, and ends the resume.
                    if (code <= -11 && code >= -21)
                    {
                        Fail("the server refused: code " + code);
                        return false; // let the game's own window show it
                    }
                    // Any other event while armed is swallowed, so the game opens no window of its
                    // own.
                    return true;
                }
                // When Idle, only the resume word arms; everything else goes to the game.
                if (!resuming) return false;
                return Arm();
            }
            catch (Exception ex)
            {
                // The game's own window stays the fallback: a failed parse
                // must never eat a notice nobody else can show.
                Debug.LogWarning("[CCNetcode] resume: notice not read, the game's own window stays: "
                                 + Why(ex));
                return false;
            }
        }

        private static string Why(Exception ex)
        {
            // Reflection wraps thrown exceptions in TargetInvocationException, so the inner one is
            // reported when present.
            Exception root = ex.InnerException ?? ex;
            return root.GetType().Name + ": " + root.Message;
        }

        private static bool Arm()
        {
            // Returns true only when the resume actually starts; every false leaves the notice to
            // the game's own window.
            if (!Bind())
            {
                Debug.LogWarning("[CCNetcode] resume: off, not found: " + _missing);
                return false;
            }

            // Arming needs a live PlayerManager instance, so it only starts from a battle scene; a
            // guest local player is not resumed.
            object pm = _playerManagerOf.Invoke(null, null);
            if (Gone(pm)) return false;
            object local = _localPlayer.GetValue(pm);
            if (_isGuest != null && !Gone(local) && (bool)_isGuest.Invoke(local, null))
            {
                return false;
            }

            // The room name comes from the peer field found by Bind; without it there is nothing
            // to rejoin.
            object ctrl = _connectionOf.Invoke(null, null);
            object peer = ctrl == null ? null : _peerField.GetValue(ctrl);
            string room = peer == null ? null : _peerRoom.GetValue(peer) as string;
            if (string.IsNullOrEmpty(room))
            {
                Debug.LogWarning("[CCNetcode] resume: the room name is not known, the game's own window stays");
                return false;
            }

            _room = room;
            _roomAsTold = ToldName();

            // Every timer of a previous run is cleared here; _nextConnect is set later by
            // TickLeaving and _stateAt by Enter.
            _armedAt = Time.realtimeSinceStartup;
            _connectedAt = -1f;
            _listedAt = -1f;
            _pawnAt = -1f;
            _lateUntil = 0f;
            _announced = false;
            Plaque.EnsureHost();
            Enter(Leaving, "notice read in \"" + room + "\"");
            return true;
        }

        // ==================================================================
        // Tick, once a frame after most mods
        // ==================================================================
        /// <summary>Advances the state machine, inert while nothing is armed.
        /// </summary>
        public static void Tick()
        {
            // While Idle, only the late watch can run, and only while _lateUntil is set.
            if (_state == Idle)
            {
                if (_lateUntil > 0f) TickLate(Time.realtimeSinceStartup);
                return;
            }
            try
            {
                float now = Time.realtimeSinceStartup;
                // The deadline counts from arming, not from the current state, so falling back to
                // Lobby or Leaving does not extend it. For example, armed at 100.0, the first
                // frame after 190.0 fails.
                if (now - _armedAt > Deadline)
                {
                    Fail("not back in " + (int)Deadline + " s");
                    return;
                }

                // Kick.ClearNotices runs on every frame of these two states.
                if (_state == Leaving || _state == Lobby) Kick.ClearNotices();

                // Each branch may call Enter or Fail, and the new state takes effect from the next
                // frame.
                if (_state == Leaving) TickLeaving(now);
                else if (_state == Lobby) TickLobby(now);
                else if (_state == Joining) TickJoining(now);
                else if (_state == Entering) TickEntering(now);
            }
            catch (Exception ex)
            {
                // A reflection failure inside a state ends the resume instead of repeating on
                // every frame.
                Fail("stopped by " + Why(ex));
            }
        }

        private static void TickLeaving(float now)
        {
            // Worked timing: armed at 0, the exit runs on the first frame after 0.6 s, and the
            // first Connect is due 2.5 s later, near 3.1; later tries follow every 7 s, near 10.1,
            // 17.1 and so on.
            if (now - _stateAt < LeaveDelay) return;
            if (!LeaveBattle())
            {
                Fail("the battle could not be left");
                return;
            }
            _nextConnect = now + FirstConnectAfter;
            Enter(Lobby, "left for the lobby");
        }

        private static bool Connected()
        {
            object ctrl = _connectionOf.Invoke(null, null);
            // False when the connection getter returns null.
            return ctrl != null && (bool)_connectedOf.Invoke(ctrl, null);
        }

        /// <summary>Announces this client's capability, once per connection.
        /// </summary>
        private static void Announce()
        {
            // Every member used here is optional in Bind, so a missing one just skips the event.
            if (_trigger == null || _peerTransport == null || _reliableOrdered == null) return;
            object ctrl = _connectionOf.Invoke(null, null);
            object peer = ctrl == null ? null : _peerField.GetValue(ctrl);
            object transport = peer == null ? null : _peerTransport.GetValue(peer);
            if (transport == null) return;

            // The payload maps key 244 to CapableCode and key 245 to an empty table. It is sent as
            // "cc-resume" with ReliableOrdered and the byte 0 as the last argument.
            System.Collections.Hashtable friend = new System.Collections.Hashtable();
            friend[244] = CapableCode;
            friend[245] = new System.Collections.Hashtable();
            _trigger.Invoke(transport, new object[] { "cc-resume", friend, _reliableOrdered, (byte)0 });
        }

        private static void TickLobby(float now)
        {
            // No lobby controller instance means the lobby is not loaded yet.
            object ctrl = _controllerOf.Invoke(null, null);
            if (Gone(ctrl))
            {
                // Still standing in a battle scene: leave it again.
                if (!Gone(_playerManagerOf.Invoke(null, null)) && now - _stateAt > 1f)
                    Enter(Leaving, "a battle scene with no connection");
                return;
            }

            // While disconnected, every per-connection mark is cleared. kx.Connect is then called
            // with the remembered server, at most once every ConnectEvery seconds.
            bool connected = Connected();
            if (!connected)
            {
                _connectedAt = -1f;
                _listedAt = -1f;
                _announced = false;
                if (now < _nextConnect) return;
                _nextConnect = now + ConnectEvery;
                object server = _lastServer.GetValue(null);
                if (server == null)
                {
                    Fail("the battle server is not remembered");
                    return;
                }
                _connect.Invoke(null, new object[] { server });
                return;
            }

            // The first connected frame and the first non-empty list are each stamped once per
            // connection; they drive the two give-up checks below.
            if (_connectedAt < 0f) _connectedAt = now;
            IDictionary rooms = _roomList.GetValue(ctrl) as IDictionary;
            if (_listedAt < 0f && rooms != null && rooms.Count > 0) _listedAt = now;

            object room = FindRoom(ctrl);
            if (room == null)
            {
                // A fresh lobby list starts empty before it is filled, so a list
                // without the room is only a verdict after it has been filled for
                // a while.
                if (_listedAt >= 0f && now - _listedAt > ListedWait)
                {
                    // For example, a list first seen at 20.0 that still lacks the room after 24.0
                    // fails here; a list that stays empty lets it wait until 25 s after
                    // connecting.
                    Fail("the room list came without \"" + _room + "\"");
                }
                else if (now - _connectedAt > RoomWait)
                {
                    Fail("connected, but \"" + _room + "\" is not on the list");
                }
                return;
            }

            // The capability event is sent only once the room has been found, just before the
            // join.
            if (!_announced)
            {
                Announce();
                _announced = true;
            }

            // The room's guest flag is set to false before either join call.
            _roomGuest.Invoke(room, new object[] { false });
            bool locked = (bool)_roomLocked.Invoke(room, null);
            if (locked)
            {
                // A password room goes through the game's own prompt.
                _joinPrivate.Invoke(ctrl, new object[] { room });
            }
            else
            {
                // The name and map are read back from the listed room, so the listed spelling is
                // used rather than _room.
                _joinRoom.Invoke(ctrl, new object[]
                {
                    _roomName.Invoke(room, null), _roomMap.Invoke(room, null), false
                });
            }
            // Joining is entered right after the call, and the join is not called again unless the
            // connection drops.
            Enter(Joining, "join pressed" + (locked ? " (closed room)" : ""));
        }

        private static void TickJoining(float now)
        {
            // A PlayerManager instance means the battle scene has loaded; this wins over the
            // checks below on the same frame.
            if (!Gone(_playerManagerOf.Invoke(null, null)))
            {
                _pawnAt = -1f;
                Enter(Entering, "the battle scene is up");
                return;
            }
            // The map loading screen off after a while: the game called the join off.
            if (now - _stateAt > 2f && _loadingShown != null
                && !Convert.ToBoolean(_loadingShown.Invoke(null, null)))
            {
                Fail("the join was called off by the game");
                return;
            }
            // Connection loss is only judged after 1.5 s in Joining.
            if (now - _stateAt > 1.5f && !Connected())
            {
                // The connection went after the join was pressed: wait for it
                // again and press join again.
                _connectedAt = -1f;
                _listedAt = -1f;
                _announced = false;
                _nextConnect = now + FirstConnectAfter;
                Enter(Lobby, "the connection went while joining");
                return;
            }
            // Deadline still applies, so this check can only fire when Joining began within the
            // first 30 s after arming.
            if (now - _stateAt > JoinWait)
            {
                Fail("the map did not load in " + (int)JoinWait + " s");
            }
        }

        private static void TickLate(float now)
        {
            // Runs while Idle. It ends the watch at its time limit and settles the first live
            // local player. On any exception it clears the watch, so nothing more is tried.
            try
            {
                if (now > _lateUntil) { _lateUntil = 0f; return; }
                object pm = _playerManagerOf.Invoke(null, null);
                if (Gone(pm)) return;
                object local = _localPlayer.GetValue(pm);
                if (Gone(local) || (bool)_isDead.Invoke(local, null)) return;

                // The watch is cleared before settling, so it settles only once.
                _lateUntil = 0f;
                Settle(local);
                Debug.LogWarning("[CCNetcode] resume: the join went through after all, settled late");
            }
            catch (Exception)
            {
                _lateUntil = 0f;
            }
        }

        private static void TickEntering(float now)
        {
            // A live pawn is settled at once. A pawn still dead 2.5 s after it was first seen, or
            // no live pawn after SpawnWait, counts as resumed but leaves a late watch to settle it
            // later.
            object pm = _playerManagerOf.Invoke(null, null);
            if (Gone(pm))
            {
                Fail("the battle scene went away");
                return;
            }
            if (!Connected())
            {
                // The connection dropped while the scene is still up: leave again.
                Enter(Leaving, "the connection went while entering");
                return;
            }
            // _pawnAt stamps the first frame the local player exists; it was reset to -1 when this
            // state was entered.
            object local = _localPlayer.GetValue(pm);
            if (!Gone(local))
            {
                if (_pawnAt < 0f) _pawnAt = now;
                if (!(bool)_isDead.Invoke(local, null))
                {
                    Settle(local);
                    Done("standing");
                    return;
                }
                // Still dead a while after the pawn appeared: the spawn screen.
                if (now - _pawnAt > FirstConnectAfter)
                {
                    _lateUntil = now + LateWatch;
                    Done("at the spawn screen");
                    return;
                }
            }
            // Entered at 40.0 with no pawn at all, this ends near 48.0 and watches until about
            // 108.0.
            if (now - _stateAt > SpawnWait)
            {
                // The pawn can arrive after the scene does; the late watch
                // catches it.
                _lateUntil = now + LateWatch;
                Done("in the battle, no spawn seen");
            }
        }

        /// <summary>Closes the team window, releases the HUD and puts the pawn's team back.
        /// </summary>
        private static void Settle(object pawn)
        {
            // Each step runs only if its members were found; an exception skips the remaining
            // steps and is logged.
            try
            {
                // Step 1: the team window, without changing the team.
                if (_showSelectTeam != null)
                {
                    _showSelectTeam.Invoke(null, new object[] { false });
                }

                // Step 2: set a dead HUD to Load, then let it play.
                object hud = _hudOf.Invoke(null, null);
                if (!Gone(hud) && _hudStateOf != null && _setHudState != null && _hudPlay != null)
                {
                    // The state is compared by its enum name. Dead and DeadReady are first set to
                    // Load, then Dead, DeadReady, Load and Play all get Play; any other state is
                    // left alone.
                    object state = _hudStateOf.Invoke(hud, null);
                    string name = Convert.ToString(state);
                    if (name == "Dead" || name == "DeadReady")
                    {
                        _setHudState.Invoke(hud, new object[] { Enum.Parse(state.GetType(), "Load") });
                    }
                    if (name == "Dead" || name == "DeadReady" || name == "Load" || name == "Play")
                    {
                        _hudPlay.Invoke(hud, null);
                    }
                }

                // Step 3: the pawn's team is assigned again.
                if (_setTeam != null && _teamOf != null)
                {
                    // A negative team is not set. Otherwise the value goes to the static setter on
                    // the type Game.Find returns for "jb", after ChangeType to that setter's
                    // parameter type.
                    int team = Convert.ToInt32(_teamOf.Invoke(pawn, null));
                    if (team >= 0)
                    {
                        _setTeam.Invoke(null, new object[] { Convert.ChangeType(team, _setTeam.GetParameters()[0].ParameterType) });
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] resume: team picker left as it was: " + Why(ex));
            }
        }

        private static object FindRoom(object controller)
        {
            // Returns the first listed room whose name matches either remembered name. A missing
            // list gives null, and null entries are skipped.
            IDictionary rooms = _roomList.GetValue(controller) as IDictionary;
            if (rooms == null) return null;
            foreach (DictionaryEntry entry in rooms)
            {
                if (entry.Value == null) continue;
                string listed = _roomName.Invoke(entry.Value, null) as string;
                if (Same(listed, _room) || Same(listed, _roomAsTold))
                {
                    return entry.Value;
                }
            }
            return null;
        }

        private static bool Same(string listed, string wanted)
        {
            // A trimmed, case-insensitive ordinal comparison, so " Arena " matches "arena"; a null
            // or empty name on either side never matches.
            return !string.IsNullOrEmpty(listed) && !string.IsNullOrEmpty(wanted)
                   && string.Equals(listed.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The room's own Name from `PlayerManager.RoomSettings`.
        /// </summary>
        private static string ToldName()
        {
            try
            {
                // Members are looked up on each call; any failure or missing member gives an empty
                // string, which Same treats as no match.
                object pm = _playerManagerOf.Invoke(null, null);
                if (Gone(pm)) return "";
                MethodInfo settingsOf = pm.GetType().GetMethod("get_RoomSettings", PublicInstance,
                    null, Type.EmptyTypes, null);
                object settings = settingsOf == null ? null : settingsOf.Invoke(pm, null);
                MethodInfo nameOf = settings == null ? null
                    : settings.GetType().GetMethod("get_Name", PublicInstance, null, Type.EmptyTypes, null);
                return nameOf == null ? "" : nameOf.Invoke(settings, null) as string ?? "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Leaves the battle through the game's own exit path.
        /// </summary>
        private static bool LeaveBattle()
        {
            // False only when no GameHUD instance exists; the ExitToMenu call itself is not
            // checked.
            object hud = _hudOf.Invoke(null, null);
            if (Gone(hud)) return false;
            _exitToMenu.Invoke(hud, null);
            return true;
        }

        // ==================================================================
        // Plaque
        // ==================================================================
        /// <summary>Draws the page while armed, with an exit choice.
        /// </summary>
        public static void Draw()
        {
            // Checks the deadline itself, 2 s later than Tick does, so a resume can also be ended
            // from here.
            if (_state == Idle) return;
            // Its own deadline, with a little slack over `Deadline`.
            if (Time.realtimeSinceStartup - _armedAt > Deadline + 2f)
            {
                Fail("not back in " + (int)Deadline + " s (seen from the overlay)");
                return;
            }
            // The exit choice is not offered while joining.
            try
            {
                // The dot count cycles from 0 to 3 at 2.5 steps a second and is padded with spaces
                // to a width of three; at 10.0 s, 25 % 4 gives one dot and two spaces.
                int frame = (int)(Time.realtimeSinceStartup * 2.5f) % 4;
                View.Title = "Идёт обновление сервера" + new string('.', frame) + new string(' ', 3 - frame);
                View.Body = "Бой сохранён. Вы вернётесь на то же место через несколько секунд.";
                View.Primary = null;
                View.Secondary = _state != Joining ? "Выйти в штаб" : null;
                View.Backdrop = 1f;
                View.ShownAt = _armedAt;
                // A result of 2 from Plaque.Draw is taken as the exit choice.
                if (Plaque.Draw(View) == 2) Leave();
            }
            catch (Exception ex)
            {
                Fail("the overlay could not be drawn: " + Why(ex));
            }
        }

        /// <summary>The page's own exit, through the game's own exit path.
        /// </summary>
        private static void Leave()
        {
            // Stop comes first, so the state is Idle before the exit runs; this path counts as
            // neither resumed nor failed.
            Stop("left by the player");
            try
            {
                if (!Gone(_playerManagerOf.Invoke(null, null))) LeaveBattle();
            }
            catch (Exception ex) { Debug.LogWarning("[CCNetcode] resume: exit: " + Why(ex)); }
        }

        // ==================================================================
        // Ending
        // ==================================================================
        private static void Done(string how)
        {
            // Counts a success and logs the time since arming to one decimal.
            _resumed++;
            Stop("back in " + (Time.realtimeSinceStartup - _armedAt).ToString("F1") + " s, " + how);
        }

        /// <summary>Gives up: stops, keeps a late watch after a join, and leaves a
        /// battle scene that cannot be resumed.
        /// </summary>
        private static void Fail(string why)
        {
            _failed++;
            // The old state is kept before Stop clears it, because it decides both the late watch
            // and the exit.
            int was = _state;
            Stop("gave up: " + why);
            if (was == Joining || was == Entering)
            {
                _lateUntil = Time.realtimeSinceStartup + LateWatch;
            }
            try
            {
                // The battle is left when a battle scene is still up and either the resume had not
                // reached the join or the connection is gone; a connected battle after the join is
                // kept.
                if (!Gone(_playerManagerOf.Invoke(null, null))
                    && (was == Leaving || was == Lobby || !Connected()))
                {
                    LeaveBattle();
                }
            }
            catch (Exception) { }
        }

        private static void Stop(string text)
        {
            // Sets Idle without touching _lateUntil, so a watch set just after still runs.
            _state = Idle;
            _last = text;
            Debug.LogWarning("[CCNetcode] resume: " + text);
        }

        private static void Enter(int state, string text)
        {
            // Restamps _stateAt, so every per-state wait restarts, even on re-entering Lobby or
            // Leaving.
            _state = state;
            _stateAt = Time.realtimeSinceStartup;
            _last = text;
            Debug.LogWarning("[CCNetcode] resume: " + text + " (+"
                             + (_stateAt - _armedAt).ToString("F1") + " s)");
        }

        private static bool Gone(object value)
        {
            // A destroyed Unity object compares equal to null, so this is true for a null
            // reference or a destroyed Unity object; any other object counts as present.
            if (value == null) return true;
            UnityEngine.Object o = value as UnityEngine.Object;
            return !ReferenceEquals(o, null) && o == null;
        }

        // ==================================================================
        // Binding, resolved once
        // ==================================================================
        private static string _missing = "";

        private static bool Bind()
        {
            // _bound is set before any lookup, so resolution runs once and later calls answer from
            // _missing.
            if (_bound) return _missing.Length == 0;
            _bound = true;

            // Type names are passed to Game.Find as they stand; a type that is not found leaves
            // its members null, and Need reports them below.
            Type jsType = Game.Find("js");
            Type pmType = Game.Find("PlayerManager");
            Type hudType = Game.Find("GameHUD");
            Type mncType = Game.Find("MainNetworkController");
            Type roomType = Game.Find("jz");
            Type kxType = Game.Find("kx");
            Type playerType = Game.Find("CombatPlayer");
            Type memberType = Game.Find("jb");

            Type loadingPopup = Game.Find("LoadingMapPopup");
            if (loadingPopup != null)
            {
                _loadingShown = loadingPopup.GetMethod("get_Show", StaticFlags, null, Type.EmptyTypes, null);
            }

            if (jsType != null)
            {
                _connectionOf = jsType.GetMethod("get_Connection", StaticFlags, null, Type.EmptyTypes, null);
                _connectedOf = jsType.GetMethod("get_Connected", InstanceFlags, null, Type.EmptyTypes, null);
                foreach (FieldInfo f in jsType.GetFields(InstanceFlags))
                {
                    // The peer field is the one instance field of the "js" type whose type has
                    // JoinRoom(Hashtable, Hashtable). A second match resets it to null and ends
                    // the loop, so two or more matches count as not found.
                    if (f.FieldType.GetMethod("JoinRoom", InstanceFlags,
                            null, new[] { typeof(Hashtable), typeof(Hashtable) }, null) == null) continue;
                    _peerField = _peerField == null ? f : null; // exactly one expected
                    if (_peerField == null) break;
                }
                if (_peerField != null)
                {
                    _peerRoom = _peerField.FieldType.GetField("zs", InstanceFlags);
                    _peerTransport = _peerField.FieldType.GetField("zz", InstanceFlags);
                    if (_peerTransport != null)
                    {
                        foreach (MethodInfo m in _peerTransport.FieldType.GetMethods(InstanceFlags))
                        {
                            // The first four-parameter triggerServerEvent is taken, and the enum
                            // type of its third parameter supplies ReliableOrdered.
                            if (m.Name != "triggerServerEvent" || m.GetParameters().Length != 4) continue;
                            _trigger = m;
                            break;
                        }
                        if (_trigger != null)
                        {
                            _reliableOrdered = Enum.Parse(_trigger.GetParameters()[2].ParameterType,
                                "ReliableOrdered");
                        }
                    }
                }
            }
            if (pmType != null)
            {
                _playerManagerOf = pmType.GetMethod("get_Instance", StaticFlags, null, Type.EmptyTypes, null);
                _localPlayer = pmType.GetField("LocalPlayer", InstanceFlags);
            }
            if (hudType != null)
            {
                _hudOf = hudType.GetMethod("get_Instance", StaticFlags, null, Type.EmptyTypes, null);
                _hudStateOf = hudType.GetMethod("get_PlayerState", InstanceFlags, null, Type.EmptyTypes, null);
                _hudPlay = hudType.GetMethod("Play", InstanceFlags, null, Type.EmptyTypes, null);
                foreach (MethodInfo m in hudType.GetMethods(InstanceFlags))
                {
                    // set_PlayerState is matched by name and parameter count only, so its
                    // parameter type need not be known here.
                    if (m.Name != "set_PlayerState" || m.GetParameters().Length != 1) continue;
                    _setHudState = m;
                    break;
                }
                _exitToMenu = hudType.GetMethod("ExitToMenu", InstanceFlags, null, Type.EmptyTypes, null);
                _showSelectTeam = hudType.GetMethod("set_ShowSelectTeam", StaticFlags, null,
                    new[] { typeof(bool) }, null);
            }
            if (mncType != null)
            {
                _controllerOf = mncType.GetMethod("get_Instance", StaticFlags, null, Type.EmptyTypes, null);
                _roomList = mncType.GetField("RoomList", InstanceFlags);
                _joinRoom = mncType.GetMethod("JoinRoom", InstanceFlags, null,
                    new[] { typeof(string), typeof(string), typeof(bool) }, null);
                // OnJoinRoom is looked up by the "jz" type, so it stays null when that type is
                // missing.
                _joinPrivate = roomType == null ? null : mncType.GetMethod("OnJoinRoom", InstanceFlags, null,
                    new[] { roomType }, null);
            }
            if (roomType != null)
            {
                _roomName = roomType.GetMethod("get_Name", InstanceFlags, null, Type.EmptyTypes, null);
                _roomMap = roomType.GetMethod("get_MapSystemName", InstanceFlags, null, Type.EmptyTypes, null);
                _roomLocked = roomType.GetMethod("get_IsPassword", InstanceFlags, null, Type.EmptyTypes, null);
                _roomGuest = roomType.GetMethod("set_IsGuest", InstanceFlags, null,
                    new[] { typeof(bool) }, null);
            }
            if (kxType != null)
            {
                // The last connected server, and the entry that connects to it.
                _lastServer = kxType.GetField("crj", StaticFlags);
                // Connect is matched by the field's own type, so it takes the remembered value as
                // stored.
                if (_lastServer != null)
                {
                    _connect = kxType.GetMethod("Connect", StaticFlags, null,
                        new[] { _lastServer.FieldType }, null);
                }
            }
            if (playerType != null)
            {
                _isDead = playerType.GetMethod("get_IsDead", InstanceFlags, null, Type.EmptyTypes, null);
                _isGuest = playerType.GetMethod("get_IsGuest", InstanceFlags, null, Type.EmptyTypes, null);
                _teamOf = playerType.GetMethod("get_Team", InstanceFlags, null, Type.EmptyTypes, null);
            }
            if (memberType != null)
            {
                // The first static one-parameter set_Team found is the one Settle uses.
                foreach (MethodInfo m in memberType.GetMethods(StaticFlags))
                {
                    if (m.Name != "set_Team" || m.GetParameters().Length != 1) continue;
                    _setTeam = m;
                    break;
                }
            }

            // Only the members listed here are required. The team, HUD state, team window, loading
            // window, guest and event members are optional, and Report shows them separately.
            _missing = "";
            Need(_connectionOf, "js.Connection");
            Need(_connectedOf, "js.Connected");
            Need(_peerField, "js peer");
            Need(_peerRoom, "peer room name");
            Need(_playerManagerOf, "PlayerManager.Instance");
            Need(_localPlayer, "PlayerManager.LocalPlayer");
            Need(_hudOf, "GameHUD.Instance");
            Need(_exitToMenu, "GameHUD.ExitToMenu");
            Need(_controllerOf, "lobby controller");
            Need(_roomList, "room list");
            Need(_joinRoom, "JoinRoom");
            Need(_joinPrivate, "OnJoinRoom");
            Need(_roomName, "room name");
            Need(_roomMap, "room map");
            Need(_roomLocked, "room lock");
            Need(_roomGuest, "room guest");
            Need(_lastServer, "last server");
            Need(_connect, "kx.Connect");
            Need(_isDead, "CombatPlayer.IsDead");
            return _missing.Length == 0;
        }

        private static void Need(object member, string name)
        {
            // Builds a comma-separated list of the missing names.
            if (member == null) _missing += (_missing.Length > 0 ? ", " : "") + name;
        }

        public static string Report()
        {
            // Calls Bind so the lookup results are filled in even before any notice; the state
            // index is clamped into the names array.
            bool bound = Bind();
            string[] names = { "idle", "leaving the battle", "in the lobby, waiting for the server",
                               "joining", "entering the battle" };
            return "resume: " + (Config.Resume ? "on" : "off")
                   + " bound=" + (bound ? "yes" : "NO, missing: " + _missing)
                   + " team_picker=" + (_showSelectTeam != null ? "found" : "missing")
                   + " team_setter=" + (_setTeam != null ? "found" : "missing")
                   + " hud_state=" + (_hudStateOf != null && _setHudState != null && _hudPlay != null
                                      ? "found" : "MISSING")
                   + " capable_word=" + (_trigger != null && _reliableOrdered != null ? "found" : "MISSING")
                   + " loading_window=" + (_loadingShown != null ? "found" : "missing")
                   + " | state=" + names[Mathf.Clamp(_state, 0, names.Length - 1)]
                   + " room=\"" + _room + "\" resumed=" + _resumed
                   + " gave_up=" + _failed
                   + " last=\"" + _last + "\"";
        }
    }
}

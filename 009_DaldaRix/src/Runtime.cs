/*
 * Runs a helper for the game's battle browser entirely through reflection into the game assembly.
 * Tick is called repeatedly: it resolves the game types once and checks that the menu shows the
 * room or server list. On a timer it then requests a new room list, reconnects a dropped or stale
 * main connection, and refreshes the server list. A second strand sorts server rows into two
 * logical realms (1 and 2), gates server selection on player level with native notifications,
 * stamps outgoing payloads with the realm and a credential, and filters probe responses and
 * applies them by endpoint. Guest handlers decide whether social status is published and cycle a
 * guest's camera across other players. State is static and shared by all callers; the row tables,
 * retired peers, transition flag and snapshot generation are mostly read and written under the
 * Sync lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DaldaRix {
    public static class Runtime {
        /// <summary>
        /// Timers in seconds of Time.realtimeSinceStartup. A browser view refreshes at most every 3
        /// s unless it was just entered, and a gap over 0.5 s between ticks counts as re-entering
        /// it. Reconnects are spaced 3 s apart. A connection that stays up 8 s without a new
        /// room-list snapshot gets a recovery reconnect.
        /// </summary>
        private const float RefreshIntervalSeconds = 3.0f;
        private const float ViewResumeGapSeconds = 0.5f;
        private const float ReconnectIntervalSeconds = 3.0f;
        private const float ConnectedWithoutSnapshotRecoverySeconds = 8.0f;
        /// <summary>
        /// Cap on remembered replaced peers: when a ninth is added the oldest is dropped, so
        /// IsCurrentMainPeer rejects at most the last eight.
        /// </summary>
        private const int MaximumRetiredPeers = 8;
        /// <summary>
        /// Hashtable keys written into outgoing payloads: 500 carries the credential string and 501
        /// the logical realm number. Probe responses are checked for an echoed value under 501.
        /// </summary>
        private const int CredentialKey = 500;
        private const int RealmSelectorKey = 501;

        /// <summary>
        /// Guards the row, probe, count and diagnostic tables, the retired peers, the join-mode
        /// flags and the transition and snapshot-generation state.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Peers replaced by StartReconnect, compared by reference and kept in insertion order, so
        /// the front holds the oldest.
        /// </summary>
        private static readonly ArrayList RetiredMainPeers = new ArrayList();
        /// <summary>
        /// Parallel lists filled by RegisterServerRow: the server object at index i was registered
        /// with the realm id at index i, which is 0 when the row's iD is missing. Only
        /// ResetServerRows clears them.
        /// </summary>
        private static readonly ArrayList RegisteredRealmServers = new ArrayList();
        private static readonly ArrayList RegisteredRealmIds = new ArrayList();
        /// <summary>
        /// Parallel lists mapping a probe endpoint string (host:firstPort) to the realm it was last
        /// probed for. Each endpoint has one entry, and a later probe overwrites its realm.
        /// </summary>
        private static readonly ArrayList RegisteredProbeEndpoints = new ArrayList();
        private static readonly ArrayList RegisteredProbeRealms = new ArrayList();
        /// <summary>
        /// Parallel lists of accepted probe counts keyed by realm plus endpoint.
        /// ReapplyAuthoritativeCountsToVisibleRows writes them back onto matching rows on every
        /// ServerList tick.
        /// </summary>
        private static readonly ArrayList AuthoritativeCountEndpoints = new ArrayList();
        private static readonly ArrayList AuthoritativeCountRealms = new ArrayList();
        private static readonly ArrayList AuthoritativeCounts = new ArrayList();
        /// <summary>
        /// Last logged probe values per "endpoint|verdict" key, so a decision is logged only when
        /// its values change.
        /// </summary>
        private static readonly ArrayList ProbeDiagnosticKeys = new ArrayList();
        private static readonly ArrayList ProbeDiagnosticValues = new ArrayList();
        /// <summary>
        /// Logical realm ids as written under key 501 and as read from a row's iD field. Any other
        /// id is treated as unregistered, reported as 0 by RegisteredRealmForServer.
        /// </summary>
        private const int LowRealm = 1;
        private const int HighRealm = 2;
        /// <summary>
        /// Format strings for native notifications and rejection rewrites. {0} is filled by the
        /// caller with either a level minimum or a level maximum plus one; the capacity text takes
        /// no argument.
        /// </summary>
        private const string HighRealmWarning = "Внимание, этот сервер предназначен для игроков от {0} уровня и выше. Вы уверены, что хотите войти?";
        private const string LowRealmBlocked = "Доступ ограничен для игроков {0} уровня и выше";
        private const string LowRealmServerRejected = "Доступ на этот сервер ограничен для игроков {0} уровня и выше.";
        private const string HighRealmServerRejected = "Этот сервер доступен игрокам с {0} уровня.";
        private const string RealmCapacityRejected = "На этом сервере достигнут лимит игроков. Попробуйте войти позже.";
        /// <summary>
        /// _reflectionReady becomes true once EnsureReflection resolves every handle.
        /// _reflectionFailureLogged limits both reflection failures and Tick errors to a single log
        /// line per run.
        /// </summary>
        private static bool _reflectionReady;
        private static bool _reflectionFailureLogged;
        /// <summary>
        /// Handles filled by EnsureReflection; they are usable only after _reflectionReady is true,
        /// since a partial failure can leave some set and others null.
        /// </summary>
        private static MethodInfo _getMainView;
        private static MethodInfo _getSelectedView;
        private static MethodInfo _getNetworkController;
        private static MethodInfo _updateRoomList;
        private static MethodInfo _refreshServerList;
        private static MethodInfo _getConnection;
        private static MethodInfo _getConnected;
        private static MethodInfo _connectServer;
        /// <summary>
        /// _getEventCode is also set by EnsureReflection but is replaced by
        /// ObserveMainConnectionEvent whenever an event of another runtime type arrives. The
        /// message, data and setter handles are resolved lazily the same way.
        /// </summary>
        private static MethodInfo _getEventCode;
        private static MethodInfo _getEventMessage;
        private static MethodInfo _getEventData;
        private static MethodInfo _setEventMessage;
        private static MethodInfo _setEventReturnCode;
        private static FieldInfo _roomListField;
        private static FieldInfo _controllerStateField;
        private static FieldInfo _currentServerField;
        private static FieldInfo _mainPeerField;
        private static FieldInfo _serverListConnectionAddressField;
        private static MethodInfo _getRoomOnline;
        private static MethodInfo _getServerItems;
        private static MethodInfo _getVisibleServerItems;
        private static MethodInfo _getServerHost;
        private static MethodInfo _getServerPorts;
        private static MethodInfo _getCapacityMax;
        private static MethodInfo _setCapacityMin;
        /// <summary>
        /// Filled by EnsureRealmReflection from the game types and from the runtime type of the
        /// first server row passed to it.
        /// </summary>
        private static MethodInfo _getPlayerLevel;
        private static MethodInfo _getPlayerCredential;
        private static MethodInfo _getServerLevelMin;
        private static MethodInfo _getServerLevelMax;
        private static MethodInfo _getServerName;
        /// <summary>
        /// Cached private field on the connection type, re-resolved when a connection of another
        /// runtime type is passed in.
        /// </summary>
        private static FieldInfo _serverListCallbackField;
        private static bool _serverListCallbackFailureLogged;
        /// <summary>
        /// Dialog constructors and the window's Add method used by the two notification helpers;
        /// all must be non-null before _realmReflectionReady is set.
        /// </summary>
        private static ConstructorInfo _notificationSimpleConstructor;
        private static ConstructorInfo _notificationActionConstructor;
        private static MethodInfo _addNotification;
        private static Type _notificationKindType;
        private static Type _notificationCallbackType;
        /// <summary>
        /// _realmReflectionReady makes EnsureRealmReflection a no-op after its first success. The
        /// three Logged flags each allow one error line per run for their area.
        /// </summary>
        private static bool _realmReflectionReady;
        private static bool _realmReflectionFailureLogged;
        private static bool _guestCameraFailureLogged;
        private static bool _guestSocialFailureLogged;
        /// <summary>
        /// _battleJoinModeKnown becomes true on the first ObserveBattleJoinMode call and nothing
        /// here resets it. From then on ShouldPublishSocialGameStatus answers from
        /// _guestBattleJoinRequested alone. _guestSessionLatched keeps the last known guest state
        /// for use while the mode is still unknown.
        /// </summary>
        private static bool _battleJoinModeKnown;
        private static bool _guestBattleJoinRequested;
        private static bool _guestSessionLatched;
        private static string _lastView = string.Empty;
        private static object _activeController;
        private static object _observedMainPeer;
        /// <summary>
        /// Starting at -1000 makes the first Tick count as a resumed view, because now minus this
        /// exceeds 0.5 s.
        /// </summary>
        private static float _lastTickAt = -1000.0f;
        private static bool _transitionInProgress;
        private static bool _hasLastView;
        private static float _nextRefreshAt;
        private static float _nextReconnectAt;
        /// <summary>
        /// _snapshotGeneration counts room-list snapshots accepted outside a transition.
        /// _peerSnapshotBaseline is its value when the current main peer was first seen, so a
        /// larger generation means this peer has delivered a snapshot.
        /// </summary>
        private static int _snapshotGeneration;
        private static int _peerSnapshotBaseline;
        private static int _lastAppliedSnapshotGeneration;
        private static int _lastAppliedOccupancy = -1;
        private static int _reconnectAttempts;
        // True from a room-list request or a reconnect until the list arrives; 013 holds a join meanwhile.
        public static bool testFetching;
        // Whether this is the testers' build; it is not.
        public static readonly bool TestProfile = false;
        /// <summary>
        /// Recovery counter, used only in the reconnect log reason. _connectedWithoutSnapshotSince
        /// is -1 when no no-snapshot clock is running.
        /// </summary>
        private static int _connectedWithoutSnapshotRecoveries;
        private static float _connectedWithoutSnapshotSince = -1.0f;
        /// <summary>
        /// High (2) is the default realm before any selection and the fallback whenever
        /// classification fails.
        /// </summary>
        private static int _selectedRealm = HighRealm;
        private static int _probeRealm = HighRealm;
        /// <summary>
        /// _selectedRealmServer is the last row passed to SelectRealm. _confirmedServer lets a
        /// connect that re-enters ShouldBeginServerConnect with the same row pass once without
        /// checks. _reconnectAllowedServer marks the one row that may connect below its minimum
        /// without another dialog.
        /// </summary>
        private static object _selectedRealmServer;
        private static object _confirmedServer;
        private static object _reconnectAllowedServer;

        /// <summary>
        /// Order of checks: resolve reflection, then get the controller (none resets the view
        /// state) and note a new one. Then require the Fight menu with RoomList or ServerList
        /// selected, no transition, and a controller state other than Connection; otherwise the
        /// view state resets. After that it notes the main peer and reapplies cached counts on
        /// ServerList. At most every 3 s, or on entering or resuming a view, it requests a room
        /// list through EnsureBattleConnection and refreshes the server list.
        /// </summary>
        public static void Tick() {
            try {
                if (!EnsureReflection()) {
                    return;
                }
                // Real time since startup, so the timers keep running when Time.timeScale is
                // changed.
                float now = Time.realtimeSinceStartup;
                object controller = _getNetworkController.Invoke(null, null);
                if (controller == null) {
                    LeaveBrowser(now);
                    return;
                }
                // Runs before the view checks, so a replaced controller resets the snapshot
                // baselines even while the browser is not shown.
                ObserveController(controller);
                object mainViewObject = _getMainView.Invoke(null, null);
                string mainView = mainViewObject == null ? string.Empty : mainViewObject.ToString();
                object viewObject = _getSelectedView.Invoke(null, null);
                string view = viewObject == null ? string.Empty : viewObject.ToString();
                bool onBrowserView = string.Equals(mainView, "Fight", StringComparison.Ordinal) &&
                    (string.Equals(view, "RoomList", StringComparison.Ordinal) ||
                    string.Equals(view, "ServerList", StringComparison.Ordinal));
                if (!onBrowserView || IsTransitionInProgress() || !IsControllerBrowserSafe(controller)) {
                    LeaveBrowser(now);
                    return;
                }
                object connection = _getConnection.Invoke(null, null);
                object peer = GetMainPeer(connection);
                ObserveMainPeer(peer);
                // Example: last tick at 10.0 and now 10.3 is not a resume; now 11.0 is, so a
                // refresh runs at once even if _nextRefreshAt is later.
                bool firstTickInThisView = now - _lastTickAt > ViewResumeGapSeconds;
                bool enteredView = !_hasLastView || !string.Equals(_lastView, view, StringComparison.Ordinal);
                // Updated before the early return below, so ticks less than 0.5 s apart keep the
                // view counted as continuous.
                _lastTickAt = now;
                if (string.Equals(view, "ServerList", StringComparison.Ordinal)) {
                    // Runs on every ServerList tick, not only on refresh, so cached counts are
                    // written back onto rows between refreshes.
                    ReapplyAuthoritativeCountsToVisibleRows();
                }
                if (!firstTickInThisView && !enteredView && now < _nextRefreshAt) {
                    return;
                }
                _hasLastView = true;
                _lastView = view;
                _nextRefreshAt = now + RefreshIntervalSeconds;
                // EnsureBattleConnection returns true only on RoomList with a connected connection
                // that is not due a recovery reconnect. testFetching is set before the request and
                // stays true until OnRoomListSnapshot clears it.
                if (EnsureBattleConnection(now, controller, connection)) {
                    testFetching = true;
                    _updateRoomList.Invoke(controller, null);
                }
                if (string.Equals(view, "ServerList", StringComparison.Ordinal)) {
                    // Refresh is given the controller and false. On ServerList this follows the
                    // same 3 s schedule as the room list.
                    _refreshServerList.Invoke(null, new object[] { controller, false });
                }
            } catch (Exception exception) {
                // Any exception ends this tick. The flag is shared with LogReflectionFailure, so
                // after one logged reflection failure later refresh errors are not logged either.
                if (!_reflectionFailureLogged) {
                    _reflectionFailureLogged = true;
                    Debug.LogError("[BattleBrowser] refresh failed: " + exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        public static int GetRevision() {
            return 19;
        }

        /// <summary>
        /// Two fixed realm host names, compared case-insensitively, are both redirected to one
        /// fixed address; every other host is returned unchanged.
        /// </summary>
        public static string ResolvePingTarget(string host) {
            if (string.Equals(host, "battle-low.realm.example", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, "battle-high.realm.example", StringComparison.OrdinalIgnoreCase)) {
                return "203.0.113.7";
            }
            return host;
        }

        /// <summary>
        /// Returns whether the input was taken here. It returns false for a null manager, a
        /// non-guest local player, or a guest check that throws. For a guest it returns true even
        /// when the action is neither 1 nor 2 or the camera change throws, so a guest's input is
        /// consumed either way.
        /// </summary>
        public static bool TryHandleGuestCameraInput(object playerManager, int nativeAction) {
            if (playerManager == null) {
                return false;
            }
            bool isGuest;
            try {
                isGuest = IsGuestManager(playerManager);
            } catch (Exception exception) {
                LogGuestCameraFailure("guest identity check failed: " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
            if (!isGuest) {
                return false;
            }
            try {
                // Action 1 moves the view to the next eligible player; action 2 restores the guest
                // free camera.
                if (nativeAction == 1) {
                    CycleGuestCameraAcrossAllPlayers(playerManager);
                } else if (nativeAction == 2) {
                    ActivateGuestFreeCamera(playerManager.GetType().Assembly);
                }
                return true;
            } catch (Exception exception) {
                LogGuestCameraFailure("guest camera input failed: " + exception.GetType().Name + ": " + exception.Message);
                return true;
            }
        }

        /// <summary>
        /// Records the latest join mode and resets the latched guest state to match, so a later
        /// query that finds the mode unknown would inherit it.
        /// </summary>
        public static void ObserveBattleJoinMode(bool guestRequested) {
            lock (Sync) {
                _battleJoinModeKnown = true;
                _guestBattleJoinRequested = guestRequested;
                _guestSessionLatched = guestRequested;
            }
        }

        public static void ObserveNormalBattleCreate() {
            ObserveBattleJoinMode(false);
        }

        /// <summary>
        /// An all-empty status (no room, no map, zero players and capacity) is always allowed.
        /// Otherwise a known join mode decides. Failing that, the local player's guest flag is read
        /// and latched when readable, and the latched value answers when it is not. Errors allow
        /// publishing.
        /// </summary>
        public static bool ShouldPublishSocialGameStatus(
            string roomName,
            string mapName,
            byte players,
            byte capacity) {
            try {
                if (string.IsNullOrEmpty(roomName) &&
                    string.IsNullOrEmpty(mapName) &&
                    players == 0 &&
                    capacity == 0) {
                    return true;
                }
                lock (Sync) {
                    if (_battleJoinModeKnown) {
                        return !_guestBattleJoinRequested;
                    }
                }

                // Read outside the lock because it walks reflection into game objects; only the
                // latch update is locked.
                bool known;
                bool isGuest = TryReadLocalGuest(out known);
                lock (Sync) {
                    if (known) {
                        _guestSessionLatched = isGuest;
                    }
                    return !_guestSessionLatched;
                }
            } catch (Exception exception) {
                LogGuestSocialFailure("guest social-presence check failed: " +
                    exception.GetType().Name + ": " + exception.Message);
                return true;
            }
        }

        /// <summary>Mirror the native rank guard for the transient server-selection control.</summary>
        public static bool IsServerRowEnabled(object server) {
            // A row stays enabled when realm reflection is not ready or throws. Otherwise it is
            // disabled only when its maximum is nonnegative and below the player's level. Example:
            // level 25 with LevelMax 20 is disabled; LevelMax -1 stays enabled.
            if (server == null) {
                return false;
            }
            try {
                if (!EnsureRealmReflection(server)) {
                    return true;
                }
                int level = Convert.ToInt32(_getPlayerLevel.Invoke(null, null));
                int maximum = Convert.ToInt32(_getServerLevelMax.Invoke(server, null));
                return maximum < 0 || level <= maximum;
            } catch (Exception exception) {
                LogRealmReflectionFailure("server row eligibility failed: " +
                    exception.GetType().Name + ": " + exception.Message);
                return true;
            }
        }

        /// <summary>Route every native server-selection action through the two logical realms.</summary>
        public static bool ShouldBeginServerConnect(object server) {
            // Returns whether the native connect goes ahead, with checks in this order. The
            // confirmed row passes once. A player above the maximum is blocked with a warning
            // showing maximum plus one. A player below the minimum gets a confirmation dialog
            // unless this row is both selected and reconnect-allowed. Anyone else selects the row
            // and proceeds. Without realm reflection, or on an exception, the row is selected and
            // the connect proceeds.
            if (server == null) {
                return false;
            }
            try {
                if (!EnsureRealmReflection(server)) {
                    SelectRealm(server);
                    return true;
                }
                // Clearing _confirmedServer makes the pass single-use, so the next click on the
                // same row is checked again.
                if (ReferenceEquals(_confirmedServer, server)) {
                    _confirmedServer = null;
                    SelectRealm(server);
                    return true;
                }
                int level = Convert.ToInt32(_getPlayerLevel.Invoke(null, null));
                int minimum = Convert.ToInt32(_getServerLevelMin.Invoke(server, null));
                int maximum = Convert.ToInt32(_getServerLevelMax.Invoke(server, null));
                // Example: level 30 with LevelMax 20 is blocked, and the message shows 21. A
                // negative maximum means no upper bound.
                if (maximum >= 0 && level > maximum) {
                    _reconnectAllowedServer = null;
                    ShowBlockingNotification(string.Format(LowRealmBlocked, maximum + 1));
                    return false;
                }
                // A minimum of 0 or below means no lower bound is enforced.
                if (minimum > 0 && level < minimum) {
                    // A normal logout returns to this browser while retaining the High menu row.
                    // Treat that exact row as an automatic startup reconnect, not a fresh menu action.
                    if (ReferenceEquals(_selectedRealmServer, server) &&
                        ReferenceEquals(_reconnectAllowedServer, server)) {
                        SelectRealm(server);
                        return true;
                    }
                    // Returning false cancels this connect. Accepting the dialog calls
                    // ConfirmServerConnect with this row, which connects directly.
                    ShowConfirmationNotification(server, string.Format(HighRealmWarning, minimum));
                    return false;
                }
                // An eligible row drops any earlier reconnect allowance before it is selected.
                _reconnectAllowedServer = null;
                SelectRealm(server);
                return true;
            } catch (Exception exception) {
                LogRealmReflectionFailure("server selection failed: " +
                    exception.GetType().Name + ": " + exception.Message);
                // On failure the row still becomes the selection, so outgoing payloads carry its
                // realm.
                SelectRealm(server);
                return true;
            }
        }

        public static void ConfirmServerConnect(object server) {
            // Dialog callback, in this order: set _confirmedServer, so a re-entrant
            // ShouldBeginServerConnect for this row returns true without checks. Then call
            // SelectRealm, which clears the allowance when the row changes, mark the row
            // reconnect-allowed, and connect. On failure both marks are dropped, so no later
            // connect inherits them.
            if (server == null || !EnsureRealmReflection(server)) {
                return;
            }
            try {
                _confirmedServer = server;
                SelectRealm(server);
                _reconnectAllowedServer = server;
                _connectServer.Invoke(null, new object[] { server });
            } catch (Exception exception) {
                _confirmedServer = null;
                _reconnectAllowedServer = null;
                LogRealmReflectionFailure("confirmed connect failed: " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>Associate the focused-row LIST response with the selected logical realm.</summary>
        public static void ObserveServerProbe(object server) {
            // Stores the probed row's realm in _probeRealm for CreateProbeRealmPayload and in the
            // endpoint table used by RealmForProbeConnection. A row without a host or port updates
            // only _probeRealm. A repeated endpoint, compared case-insensitively, overwrites its
            // realm instead of being added twice.
            int realm = RealmForServer(server);
            _probeRealm = realm;
            string endpoint = ServerEndpoint(server);
            if (string.IsNullOrEmpty(endpoint)) {
                return;
            }
            lock (Sync) {
                bool replaced = false;
                for (int index = 0; index < RegisteredProbeEndpoints.Count; index++) {
                    if (string.Equals(Convert.ToString(RegisteredProbeEndpoints[index]),
                        endpoint,
                        StringComparison.OrdinalIgnoreCase)) {
                        RegisteredProbeRealms[index] = realm;
                        replaced = true;
                        break;
                    }
                }
                if (!replaced) {
                    RegisteredProbeEndpoints.Add(endpoint);
                    RegisteredProbeRealms.Add(realm);
                }
            }
        }

        /// <summary>Stamp manual server probes before the native endpoint is reassigned.</summary>
        public static Hashtable CreateRealmPayload() {
            // A new table holding the selected realm under key 501, plus the credential under key
            // 500 when one is readable.
            return AttachRealmSession(new Hashtable());
        }

        /// <summary>Identify focused-row probes independently from the visible row selection.</summary>
        public static Hashtable CreateProbeRealmPayload() {
            // Uses the realm of the last observed probe, which can differ from the realm of the
            // selected row.
            Hashtable payload = new Hashtable();
            payload[RealmSelectorKey] = _probeRealm;
            return payload;
        }

        /// <summary>Bind focused-row probes to the exact connection instead of UI state.</summary>
        public static Hashtable CreateBoundProbeRealmPayload(object connection) {
            // Takes the realm from the connection's own address, falling back to High when that
            // address has no registered probe.
            Hashtable payload = new Hashtable();
            payload[RealmSelectorKey] = RealmForProbeConnection(connection);
            return payload;
        }

        /// <summary>Accept only an unambiguously identified LIST response.</summary>
        public static bool ShouldAcceptServerProbeResponse(object server, object connectionEvent) {
            // Only events with Code 83 are filtered; null inputs, events without get_Code and
            // other codes pass. For code 83 with no registered realm, the response passes only if
            // no row has a logical realm id; otherwise key 501 in the data must echo the row's
            // realm. An accepted response also needs a convertible value at key 75, which is then
            // written onto the matching visible row. Any exception rejects.
            if (server == null || connectionEvent == null) {
                return true;
            }
            try {
                // Resolved from the event's runtime type on every call instead of using the cached
                // _getEventCode.
                MethodInfo getCode = connectionEvent.GetType().GetMethod("get_Code",
                    BindingFlags.Public | BindingFlags.Instance);
                if (getCode == null || Convert.ToInt32(getCode.Invoke(connectionEvent, null)) != 83) {
                    return true;
                }
                int expectedRealm = RegisteredRealmForServer(server);
                MethodInfo getData = connectionEvent.GetType().GetMethod("get_Data",
                    BindingFlags.Public | BindingFlags.Instance);
                // data is null when the event has no Data getter. Key lookups then return null, so
                // a registered realm can never be echoed and the response is rejected.
                IDictionary data = EventData(connectionEvent, getData);
                bool accepted;
                string rejectReason = string.Empty;
                if (expectedRealm == 0) {
                    accepted = !HasRegisteredLogicalRealmRows();
                    if (!accepted) {
                        rejectReason = "unvalidated-logical-row";
                    }
                } else {
                    object echoedRealm = EventDataValue(data, RealmSelectorKey);
                    accepted = echoedRealm != null && Convert.ToInt32(echoedRealm) == expectedRealm;
                    if (!accepted) {
                        rejectReason = "selector-mismatch";
                    }
                }
                // Runs only after the realm check passed, and rewrites key 75 as an int inside the
                // event's own dictionary.
                if (accepted && !NormalizeNativeServerCountKey(data)) {
                    accepted = false;
                    rejectReason = "native-count-key-invalid";
                }
                int visibleMatches = 0;
                if (accepted) {
                    visibleMatches = ApplyServerProbeCountToVisibleRows(server, expectedRealm, data);
                }
                // Both accepted and rejected decisions go through here; LogServerProbeDecision
                // suppresses repeats.
                LogServerProbeDecision(
                    server,
                    expectedRealm,
                    data,
                    accepted,
                    visibleMatches,
                    rejectReason);
                return accepted;
            } catch {
                return false;
            }
        }

        private static bool NormalizeNativeServerCountKey(IDictionary data) {
            // Reads key 75 under any integer key type through EventDataValue, then writes it back
            // under an int key; a byte-keyed original stays beside it. Returns false for missing
            // data, a missing value, a value that does not convert to Int32 (a non-numeric string,
            // or a number above int.MaxValue), or a failed write.
            object countValue = EventDataValue(data, 75);
            if (data == null || countValue == null) {
                return false;
            }
            try {
                data[75] = Convert.ToInt32(countValue);
                return data.Contains(75) &&
                    data[75] is int;
            } catch {
                return false;
            }
        }

        private static int ApplyServerProbeCountToVisibleRows(
            object server,
            int realm,
            IDictionary data) {
            // Applies only to realms 1 and 2. The displayed count is the key-75 value minus one,
            // so 13 gives 12. The row must still classify as that registered realm. The (realm,
            // endpoint) cache entry is added or overwritten, then written onto the matching
            // visible row. Returns the number of visible matches, or 0 when any precondition
            // fails.
            if (server == null || (realm != 1 && realm != 2) || data == null) {
                return 0;
            }
            object countValue = EventDataValue(data, 75);
            // Required because ServerEndpoint and the visible-list lookup rely on handles that
            // EnsureReflection fills.
            if (countValue == null || !EnsureReflection()) {
                return 0;
            }
            int displayed = Convert.ToInt32(countValue) - 1;
            string endpoint = ServerEndpoint(server);
            if (string.IsNullOrEmpty(endpoint) || RegisteredRealmForServer(server) != realm) {
                return 0;
            }

            int authoritativeIndex;
            lock (Sync) {
                authoritativeIndex = -1;
                for (int index = 0; index < AuthoritativeCountEndpoints.Count; index++) {
                    if (Convert.ToInt32(AuthoritativeCountRealms[index]) == realm &&
                        string.Equals(
                            Convert.ToString(AuthoritativeCountEndpoints[index]),
                            endpoint,
                            StringComparison.OrdinalIgnoreCase)) {
                        authoritativeIndex = index;
                        break;
                    }
                }
                if (authoritativeIndex < 0) {
                    AuthoritativeCountEndpoints.Add(endpoint);
                    AuthoritativeCountRealms.Add(realm);
                    AuthoritativeCounts.Add(displayed);
                } else {
                    AuthoritativeCounts[authoritativeIndex] = displayed;
                }
            }
            return ApplyAuthoritativeCountToVisibleRows(realm, endpoint, displayed);
        }

        private static int ApplyAuthoritativeCountToVisibleRows(
            int realm,
            string endpoint,
            int count) {
            // Scans the visible server list for rows with the same registered realm and endpoint.
            // The count goes through set_CapacityMin only when exactly one row matches. With zero
            // or several matches nothing is written, but the match count is still returned for
            // logging.
            IEnumerable visibleValues = _getVisibleServerItems.Invoke(null, null) as IEnumerable;
            if (visibleValues == null) {
                return 0;
            }
            object visibleMatch = null;
            int visibleMatches = 0;
            foreach (object visible in visibleValues) {
                if (visible != null &&
                    RegisteredRealmForServer(visible) == realm &&
                    string.Equals(ServerEndpoint(visible), endpoint,
                        StringComparison.OrdinalIgnoreCase)) {
                    visibleMatch = visible;
                    visibleMatches++;
                }
            }
            if (visibleMatches == 1) {
                _setCapacityMin.Invoke(visibleMatch, new object[] { count });
            }
            return visibleMatches;
        }

        private static void ReapplyAuthoritativeCountsToVisibleRows() {
            // Copies the cache under the lock, then applies the copies outside it, so the lock is
            // not held while the game's getters and setters run.
            ArrayList endpoints = new ArrayList();
            ArrayList realms = new ArrayList();
            ArrayList counts = new ArrayList();
            lock (Sync) {
                for (int index = 0; index < AuthoritativeCountEndpoints.Count; index++) {
                    endpoints.Add(AuthoritativeCountEndpoints[index]);
                    realms.Add(AuthoritativeCountRealms[index]);
                    counts.Add(AuthoritativeCounts[index]);
                }
            }
            for (int index = 0; index < endpoints.Count; index++) {
                ApplyAuthoritativeCountToVisibleRows(
                    Convert.ToInt32(realms[index]),
                    Convert.ToString(endpoints[index]),
                    Convert.ToInt32(counts[index]));
            }
        }

        private static void LogServerProbeDecision(
            object server,
            int expectedRealm,
            IDictionary data,
            bool accepted,
            int visibleMatches,
            string rejectReason) {
            // Keyed by endpoint plus verdict, so one endpoint can have a cached accepted entry and
            // a cached rejected entry. A line is written the first time a key is seen and whenever
            // the expected realm, echo, raw count, displayed count or match count changes.
            // Example: accepted twice with raw 13 gives one line, and raw 14 next gives a second.
            // Displayed is -1 when key 75 is absent. Errors are swallowed.
            try {
                string endpoint = ServerEndpoint(server);
                object echoedRealm = EventDataValue(data, RealmSelectorKey);
                object rawCount = EventDataValue(data, 75);
                int displayed = rawCount == null
                    ? -1
                    : Convert.ToInt32(rawCount) - 1;
                string verdict = accepted ? "accepted" : "rejected";
                string cacheKey = endpoint + "|" + verdict;
                string cacheValue = expectedRealm + "|" +
                    Convert.ToString(echoedRealm) + "|" +
                    Convert.ToString(rawCount) + "|" +
                    displayed + "|" + visibleMatches;
                bool shouldLog = false;
                lock (Sync) {
                    int index = ProbeDiagnosticKeys.IndexOf(cacheKey);
                    if (index < 0) {
                        ProbeDiagnosticKeys.Add(cacheKey);
                        ProbeDiagnosticValues.Add(cacheValue);
                        shouldLog = true;
                    } else if (!string.Equals(
                            Convert.ToString(ProbeDiagnosticValues[index]),
                            cacheValue,
                            StringComparison.Ordinal)) {
                        ProbeDiagnosticValues[index] = cacheValue;
                        shouldLog = true;
                    }
                }
                if (shouldLog) {
                    Debug.Log("[BattleBrowser] server probe " + verdict +
                        " endpoint=" + endpoint +
                        " expected_realm=" + expectedRealm +
                        " echoed_realm=" + Convert.ToString(echoedRealm) +
                        " raw_count=" + Convert.ToString(rawCount) +
                        " displayed_count=" + displayed +
                        " visible_matches=" + visibleMatches +
                        " reject_reason=" + (accepted ? string.Empty : rejectReason));
                }
            } catch {
            }
        }

        /// <summary>Replace the client's stale captured list callback with the rebuilt action.</summary>
        public static void RebindServerListCallback(object connection, object callback) {
            // Writes the callback into the connection's private instance field bae, caching the
            // FieldInfo and resolving it again when the runtime type changes. Nothing is written
            // when the field is absent, read-only, or of a type the callback is not an instance
            // of. Only the first failure of any kind is logged.
            if (connection == null || callback == null) {
                return;
            }
            try {
                FieldInfo field = _serverListCallbackField;
                if (field == null || field.DeclaringType != connection.GetType()) {
                    field = connection.GetType().GetField("bae", BindingFlags.Instance |
                        BindingFlags.NonPublic);
                    _serverListCallbackField = field;
                }
                if (field == null) {
                    LogServerListCallbackFailure("ed.bae field was not found");
                    return;
                }
                if (field.IsInitOnly) {
                    LogServerListCallbackFailure("ed.bae field is read-only");
                    return;
                }
                if (!field.FieldType.IsInstanceOfType(callback)) {
                    LogServerListCallbackFailure("ed.bae callback type drifted");
                    return;
                }
                field.SetValue(connection, callback);
            } catch (Exception exception) {
                LogServerListCallbackFailure(exception.GetType().Name + ": " +
                    exception.Message);
            }
        }

        private static void LogServerListCallbackFailure(string reason) {
            // One error line per run for this path; later failures are silent.
            if (_serverListCallbackFailureLogged) {
                return;
            }
            _serverListCallbackFailureLogged = true;
            Debug.LogError("[BattleBrowser] server-list callback rebind failed: " + reason);
        }

        /// <summary>Used only when native code has no useful JSON payload to ride.</summary>
        public static Hashtable AttachRealmSelector(Hashtable payload) {
            // Creates a table when given null; otherwise modifies and returns the same table. Key
            // 501 is overwritten with the selected realm on every call.
            if (payload == null) {
                payload = new Hashtable();
            }
            payload[RealmSelectorKey] = _selectedRealm;
            return payload;
        }

        /// <summary>Decode every selector-bearing native Main event uniformly.</summary>
        public static Hashtable AttachRealmSelectorToEvent(int eventCode, Hashtable payload) {
            // Codes 84 and 86 get the realm and the credential, and 124 gets only the realm. All
            // other codes pass through untouched, including a null payload.
            if (eventCode == 84 || eventCode == 86) {
                return AttachRealmSession(payload);
            }
            if (eventCode == 124) {
                return AttachRealmSelector(payload);
            }
            return payload;
        }

        public static Hashtable AttachRealmSession(Hashtable payload) {
            // A credential already present under key 500 is kept. An empty or unreadable
            // credential leaves the key absent.
            payload = AttachRealmSelector(payload);
            if (!payload.ContainsKey(CredentialKey)) {
                string credential = CurrentPlayerCredential();
                if (!string.IsNullOrEmpty(credential)) {
                    payload[CredentialKey] = credential;
                }
            }
            return payload;
        }

        public static int GetSelectedRealm() {
            return _selectedRealm;
        }

        public static int ReadPublishedCapacity(object jsonNode) {
            // Reads pC as an integer and clamps it to 0..100000; a missing or unparsable value
            // gives 0. Example: -5 gives 0, and 250000 gives 100000.
            return Math.Max(0, Math.Min(ReadJsonInteger(jsonNode, "pC", 0), 100000));
        }

        public static void ResetServerRows() {
            // Clears the row, probe, count and diagnostic tables but not the selection fields.
            // Without a reset first, rebuilt rows would be appended beside stale ones, and
            // RegisteredRealmForServer would see two rows per realm and return 0.
            lock (Sync) {
                RegisteredRealmServers.Clear();
                RegisteredRealmIds.Clear();
                RegisteredProbeEndpoints.Clear();
                RegisteredProbeRealms.Clear();
                AuthoritativeCountEndpoints.Clear();
                AuthoritativeCountRealms.Clear();
                AuthoritativeCounts.Clear();
                ProbeDiagnosticKeys.Clear();
                ProbeDiagnosticValues.Clear();
            }
        }

        public static void RegisterServerRow(object server, object jsonNode) {
            // Appends without removing duplicates, so registering the same realm twice makes that
            // realm's count 2 and turns registered classification off. A missing or unparsable iD
            // stores 0, which counts as no realm.
            if (server == null) {
                return;
            }
            int realm = ReadJsonInteger(jsonNode, "iD", 0);
            lock (Sync) {
                RegisteredRealmServers.Add(server);
                RegisteredRealmIds.Add(realm);
            }
        }

        public static void NotifyBrowserActivated() {
            ResetBrowserLifecycle();
        }

        /// <summary>
        /// Clears the transition flag and sets both snapshot baselines to the current generation,
        /// so only snapshots arriving after activation count as fresh. Forgets the controller, peer
        /// and view so the next Tick treats all of them as new, with no refresh or reconnect delay
        /// pending.
        /// </summary>
        private static void ResetBrowserLifecycle() {
            lock (Sync) {
                _transitionInProgress = false;
                _peerSnapshotBaseline = _snapshotGeneration;
                _lastAppliedSnapshotGeneration = _snapshotGeneration;
            }
            _activeController = null;
            _observedMainPeer = null;
            _hasLastView = false;
            _lastView = string.Empty;
            _lastTickAt = -1000.0f;
            _nextRefreshAt = 0.0f;
            _nextReconnectAt = 0.0f;
            _reconnectAttempts = 0;
            _connectedWithoutSnapshotSince = -1.0f;
            _connectedWithoutSnapshotRecoveries = 0;
            _lastAppliedOccupancy = -1;
        }

        public static void NotifyBattleTransitionStarted() {
            // Sets the flag that makes Tick, ShouldAcceptRoomListSnapshot and
            // ShouldRunBrowserTraffic stand down. Main events 82 or 104, a new controller, or
            // browser activation clear it.
            lock (Sync) {
                _transitionInProgress = true;
            }
            _connectedWithoutSnapshotSince = -1.0f;
        }

        public static void OnRoomListSnapshot() {
            // Snapshots arriving during a transition neither advance the generation nor clear
            // testFetching.
            lock (Sync) {
                if (!_transitionInProgress) {
                    _snapshotGeneration++;
                    testFetching = false;
                }
            }
        }

        public static bool ShouldAcceptRoomListSnapshot() {
            return !IsTransitionInProgress();
        }

        public static bool ShouldRunBrowserTraffic() {
            return !IsTransitionInProgress();
        }

        public static void ObserveMainConnectionEvent(object connectionEvent) {
            // Codes 82 and 104 end a transition, and 82 also has its rejection text rewritten.
            // Errors are swallowed.
            if (connectionEvent == null) {
                return;
            }
            try {
                MethodInfo getCode = _getEventCode;
                if (getCode == null || getCode.DeclaringType != connectionEvent.GetType()) {
                    getCode = connectionEvent.GetType().GetMethod("get_Code",
                        BindingFlags.Public | BindingFlags.Instance);
                    _getEventCode = getCode;
                }
                if (getCode == null) {
                    return;
                }
                int eventCode = Convert.ToInt32(
                    getCode.Invoke(connectionEvent, null));
                if (eventCode == 82 ||
                    eventCode == 104) {
                    lock (Sync) {
                        _transitionInProgress = false;
                    }
                }
                if (eventCode == 82) {
                    NormalizeRealmRejection(connectionEvent);
                }
            } catch {
            }
        }

        /// <summary>Replace realm rejection reasons with compact domain messages.</summary>
        private static void NormalizeRealmRejection(object connectionEvent) {
            // Resolves the four accessors against this event's runtime type, then copies Data[1]
            // and Data[2] onto the return code and message. The reason comes from Data[3], or else
            // from the message. realm-level-above shows the selected row's maximum plus one,
            // realm-level-below its minimum, and capacity or full a fixed text. An unmatched
            // reason, or a level missing from the selected row, leaves the copied message in
            // place.
            Type eventType = connectionEvent.GetType();
            MethodInfo getMessage = _getEventMessage;
            MethodInfo getData = _getEventData;
            MethodInfo setMessage = _setEventMessage;
            MethodInfo setReturnCode = _setEventReturnCode;
            if (getMessage == null || getMessage.DeclaringType != eventType) {
                getMessage = eventType.GetMethod("get_Message", BindingFlags.Public | BindingFlags.Instance);
                _getEventMessage = getMessage;
            }
            if (getData == null || getData.DeclaringType != eventType) {
                getData = eventType.GetMethod("get_Data", BindingFlags.Public | BindingFlags.Instance);
                _getEventData = getData;
            }
            if (setMessage == null || setMessage.DeclaringType != eventType) {
                setMessage = eventType.GetMethod("set_Message", BindingFlags.Public | BindingFlags.Instance);
                _setEventMessage = setMessage;
            }
            if (setReturnCode == null || setReturnCode.DeclaringType != eventType) {
                setReturnCode = eventType.GetMethod("set_ReturnCode", BindingFlags.Public | BindingFlags.Instance);
                _setEventReturnCode = setReturnCode;
            }
            if (getMessage == null || setMessage == null) {
                return;
            }

            IDictionary data = EventData(connectionEvent, getData);
            // Hydrating first means the message fallback below reads the text just copied from
            // Data[2].
            HydrateEvent82Fields(connectionEvent, data, setMessage, setReturnCode);
            string reason = Convert.ToString(EventDataValue(data, 3));
            if (string.IsNullOrEmpty(reason)) {
                reason = Convert.ToString(getMessage.Invoke(connectionEvent, null));
            }
            if (string.IsNullOrEmpty(reason)) {
                return;
            }
            string replacement = null;
            if (ReasonMatches(reason, "realm-level-above")) {
                // The level comes from _selectedRealmServer, the last selected row, not from the
                // event; it is -1 when there is no row or getter. int.MaxValue is excluded because
                // adding one would overflow.
                int maximum = ServerLevel(_selectedRealmServer, "get_LevelMax", _getServerLevelMax, -1);
                if (maximum >= 0 && maximum < int.MaxValue) {
                    replacement = string.Format(LowRealmServerRejected, maximum + 1);
                }
            } else if (ReasonMatches(reason, "realm-level-below")) {
                int minimum = ServerLevel(_selectedRealmServer, "get_LevelMin", _getServerLevelMin, -1);
                if (minimum > 0) {
                    replacement = string.Format(HighRealmServerRejected, minimum);
                }
            } else if (ReasonMatches(reason, "realm-capacity") ||
                ReasonMatches(reason, "realm-full")) {
                replacement = RealmCapacityRejected;
            }
            if (!string.IsNullOrEmpty(replacement)) {
                setMessage.Invoke(connectionEvent, new object[] { replacement });
            }
        }

        /// <summary>Return the event payload when the concrete event type exposes one.</summary>
        private static IDictionary EventData(object connectionEvent, MethodInfo getData) {
            // Returns null for a missing getter, a non-dictionary value, or a getter that throws.
            if (getData == null) {
                return null;
            }
            try {
                return getData.Invoke(connectionEvent, null) as IDictionary;
            } catch {
                return null;
            }
        }

        /// <summary>Mirror Data[1]/Data[2] into the event's return code and message.</summary>
        private static void HydrateEvent82Fields(
            object connectionEvent,
            IDictionary data,
            MethodInfo setMessage,
            MethodInfo setReturnCode) {
            // Data[1] is converted to Int16, so a value outside -32768..32767 throws
            // OverflowException. That propagates through NormalizeRealmRejection into
            // ObserveMainConnectionEvent's catch, and the message is not rewritten.
            if (data == null) {
                return;
            }
            object returnCode = EventDataValue(data, 1);
            if (returnCode != null && setReturnCode != null) {
                setReturnCode.Invoke(connectionEvent, new object[] { Convert.ToInt16(returnCode) });
            }
            object message = EventDataValue(data, 2);
            if (message != null) {
                setMessage.Invoke(connectionEvent, new object[] { Convert.ToString(message) });
            }
        }

        /// <summary>Read either Byte or normalized dictionary keys.</summary>
        private static object EventDataValue(IDictionary data, int numericKey) {
            // Lookup order: a byte key (for numbers 0..255), then an int key, then a scan for
            // other integer key types with an equal value. Example: key 75 stored as a short is
            // found only by the scan. Returns null for null data or no match; a value stored as
            // null looks the same as a missing one.
            if (data == null) {
                return null;
            }
            if (numericKey >= byte.MinValue && numericKey <= byte.MaxValue) {
                byte byteKey = Convert.ToByte(numericKey);
                if (data.Contains(byteKey)) {
                    return data[byteKey];
                }
            }
            if (data.Contains(numericKey)) {
                return data[numericKey];
            }
            foreach (DictionaryEntry entry in data) {
                object key = entry.Key;
                // Keys too large for Int64, such as a big ulong, throw OverflowException and are
                // skipped.
                if (key is sbyte || key is short || key is ushort || key is uint ||
                    key is long || key is ulong) {
                    try {
                        if (Convert.ToInt64(key) == numericKey) {
                            return entry.Value;
                        }
                    } catch (OverflowException) {
                    }
                }
            }
            return null;
        }

        /// <summary>Compare either structured reason keys or the versioned suffix form.</summary>
        private static bool ReasonMatches(string value, string reason) {
            // Case-insensitive: "realm-full" and "REALM-FULL:2" both match realm-full, while
            // "realm-fullness" does not.
            return string.Equals(value, reason, StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith(reason + ":", StringComparison.OrdinalIgnoreCase);
        }

        private static int ServerLevel(object server, string getterName,
            MethodInfo cachedGetter, int fallback) {
            if (server == null) {
                return fallback;
            }
            try {
                MethodInfo getter = cachedGetter;
                if (getter == null || getter.DeclaringType != server.GetType()) {
                    getter = server.GetType().GetMethod(getterName,
                        BindingFlags.Public | BindingFlags.Instance);
                }
                return getter == null ? fallback : Convert.ToInt32(getter.Invoke(server, null));
            } catch {
                return fallback;
            }
        }

        /// <summary>
        /// Resolves the static get_ccid getter once and caches it; EnsureRealmReflection may
        /// already have filled it. A missing getter, a null value or any exception gives an empty
        /// string.
        /// </summary>
        private static string CurrentPlayerCredential() {
            try {
                MethodInfo getter = _getPlayerCredential;
                if (getter == null) {
                    Assembly assembly = null;
                    foreach (Assembly item in AppDomain.CurrentDomain.GetAssemblies()) {
                        if (string.Equals(item.GetName().Name, "Assembly-CSharp",
                            StringComparison.Ordinal)) {
                            assembly = item;
                            break;
                        }
                    }
                    Type playerType = assembly == null ? null : assembly.GetType("ie", false);
                    getter = playerType == null ? null : playerType.GetMethod("get_ccid",
                        BindingFlags.Public | BindingFlags.Static);
                    _getPlayerCredential = getter;
                }
                object value = getter == null ? null : getter.Invoke(null, null);
                return value == null ? string.Empty : Convert.ToString(value);
            } catch {
                return string.Empty;
            }
        }

        public static bool IsCurrentMainPeer(object owner, object peer) {
            // A peer in the retired list is stale. Otherwise the owner's field from
            // ResolveMainPeerField decides, and the peer counts as stale only when that field
            // holds a different non-null object. Null inputs, a missing field or errors count as
            // current.
            if (owner == null || peer == null) {
                return true;
            }
            lock (Sync) {
                if (ContainsReference(RetiredMainPeers, peer)) {
                    return false;
                }
            }
            try {
                FieldInfo field = ResolveMainPeerField(owner.GetType());
                if (field == null) {
                    return true;
                }
                object current = field.GetValue(owner);
                return current == null || ReferenceEquals(current, peer);
            } catch {
                return true;
            }
        }

        private static void SelectRealm(object server) {
            // Choosing a different row drops any reconnect allowance, so the allowance survives
            // only reselection of the same row.
            if (!ReferenceEquals(_selectedRealmServer, server)) {
                _reconnectAllowedServer = null;
            }
            _selectedRealmServer = server;
            _selectedRealm = RealmForServer(server);
            Debug.Log("[BattleBrowser] selected logical realm=" + _selectedRealm);
        }

        private static int RealmForServer(object server) {
            // A null or unresolvable row falls back to High, and a registered realm wins when
            // there is one. Otherwise a row with minimum at most 1 and a nonnegative maximum is
            // Low only when HasComplementaryHighRealm finds a partner on the same first port.
            // Example: row [1,20] with a partner [21,99] gives Low; the same row alone gives High.
            if (server == null) {
                return HighRealm;
            }
            try {
                if (!_reflectionReady && !EnsureReflection()) {
                    return HighRealm;
                }
                MethodInfo minimumGetter = _getServerLevelMin;
                MethodInfo maximumGetter = _getServerLevelMax;
                Type serverType = server.GetType();
                if (minimumGetter == null || minimumGetter.DeclaringType != serverType) {
                    minimumGetter = serverType.GetMethod("get_LevelMin",
                        BindingFlags.Public | BindingFlags.Instance);
                }
                if (maximumGetter == null || maximumGetter.DeclaringType != serverType) {
                    maximumGetter = serverType.GetMethod("get_LevelMax",
                        BindingFlags.Public | BindingFlags.Instance);
                }
                if (minimumGetter == null || maximumGetter == null) {
                    return HighRealm;
                }
                int minimum = Convert.ToInt32(minimumGetter.Invoke(server, null));
                int maximum = Convert.ToInt32(maximumGetter.Invoke(server, null));
                int registered = RegisteredRealmForServer(server);
                if (registered != 0) {
                    return registered;
                }
                if (minimum <= 1 && maximum >= 0 && HasComplementaryHighRealm(server, maximum)) {
                    return LowRealm;
                }
            } catch {
            }
            return HighRealm;
        }

        /// <summary>
        /// Classify by the registered server rows when the browser map is trustworthy.
        /// Ranks are corroboration, not authority: high realm may advertise a globally unbounded [1,2147483647].
        /// </summary>
        private static int RegisteredRealmForServer(object server) {
            // Returns 1 or 2 only when the registered rows are unambiguous. That needs exactly one
            // row per realm, a Low/High pair that passes IsComplementaryRealmPair, and two
            // distinct endpoints each used by exactly one registered row. An unregistered object
            // is then classified by matching either endpoint. Example: Low A:5055 [1,20] and High
            // B:5055 [21,99] are registered; a separate copy of the Low row at A:5055 gives 1.
            // Otherwise the result is 0.
            if (server == null) {
                return 0;
            }
            lock (Sync) {
                object low = null;
                object high = null;
                int lowCount = 0;
                int highCount = 0;
                int registeredRealm = 0;
                for (int index = 0; index < RegisteredRealmServers.Count; index++) {
                    object registered = RegisteredRealmServers[index];
                    int realm = Convert.ToInt32(RegisteredRealmIds[index]);
                    if (realm == LowRealm) {
                        low = registered;
                        lowCount++;
                    } else if (realm == HighRealm) {
                        high = registered;
                        highCount++;
                    }
                    if (ReferenceEquals(registered, server)) {
                        registeredRealm = realm;
                    }
                }
                if (low == null || high == null || lowCount != 1 || highCount != 1 ||
                    !IsComplementaryRealmPair(low, high)) {
                    return 0;
                }
                string lowEndpoint = ServerEndpoint(low);
                string highEndpoint = ServerEndpoint(high);
                if (string.IsNullOrEmpty(lowEndpoint) || string.IsNullOrEmpty(highEndpoint) ||
                    string.Equals(lowEndpoint, highEndpoint, StringComparison.OrdinalIgnoreCase)) {
                    return 0;
                }
                int lowEndpointCount = 0;
                int highEndpointCount = 0;
                // Counts over all registered rows, including those with other realm ids, so a
                // third row sharing either endpoint makes the map ambiguous.
                for (int index = 0; index < RegisteredRealmServers.Count; index++) {
                    object registered = RegisteredRealmServers[index];
                    string endpoint = ServerEndpoint(registered);
                    if (string.Equals(endpoint, lowEndpoint, StringComparison.OrdinalIgnoreCase)) {
                        lowEndpointCount++;
                    }
                    if (string.Equals(endpoint, highEndpoint, StringComparison.OrdinalIgnoreCase)) {
                        highEndpointCount++;
                    }
                }
                if (lowEndpointCount != 1 || highEndpointCount != 1) {
                    return 0;
                }
                if (registeredRealm != LowRealm && registeredRealm != HighRealm) {
                    string candidateEndpoint = ServerEndpoint(server);
                    if (string.Equals(candidateEndpoint, lowEndpoint,
                        StringComparison.OrdinalIgnoreCase)) {
                        registeredRealm = LowRealm;
                    } else if (string.Equals(candidateEndpoint, highEndpoint,
                        StringComparison.OrdinalIgnoreCase)) {
                        registeredRealm = HighRealm;
                    }
                }
                return registeredRealm == LowRealm || registeredRealm == HighRealm ?
                    registeredRealm : 0;
            }
        }

        private static bool HasRegisteredLogicalRealmRows() {
            // True when any registered row carries realm 1 or 2, even if the map as a whole is
            // ambiguous.
            lock (Sync) {
                for (int index = 0; index < RegisteredRealmIds.Count; index++) {
                    int realm = Convert.ToInt32(RegisteredRealmIds[index]);
                    if (realm == LowRealm || realm == HighRealm) {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool SameServerEndpoint(object left, object right) {
            if (left == null || right == null) {
                return false;
            }
            string leftEndpoint = ServerEndpoint(left);
            string rightEndpoint = ServerEndpoint(right);
            return !string.IsNullOrEmpty(leftEndpoint) &&
                string.Equals(leftEndpoint, rightEndpoint, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameLogicalServerIdentity(object left, object right) {
            if (left == null || right == null) {
                return false;
            }
            try {
                string leftEndpoint = ServerEndpoint(left);
                string rightEndpoint = ServerEndpoint(right);
                if (string.IsNullOrEmpty(leftEndpoint) ||
                    !string.Equals(leftEndpoint, rightEndpoint,
                        StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
                return ServerLevel(left, "get_LevelMin", _getServerLevelMin, -1) ==
                        ServerLevel(right, "get_LevelMin", _getServerLevelMin, -2) &&
                    ServerLevel(left, "get_LevelMax", _getServerLevelMax, -1) ==
                        ServerLevel(right, "get_LevelMax", _getServerLevelMax, -2);
            } catch {
                return false;
            }
        }

        private static int RealmForProbeConnection(object connection) {
            // Reads the connection's private zu field as a string and compares it
            // case-insensitively with the probe endpoints. It matches only when that text has the
            // host:port form that ObserveServerProbe stored. No match, a null connection or errors
            // give High.
            if (connection == null) {
                return HighRealm;
            }
            try {
                FieldInfo field = _serverListConnectionAddressField;
                if (field == null || field.DeclaringType != connection.GetType()) {
                    field = connection.GetType().GetField("zu",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    _serverListConnectionAddressField = field;
                }
                string address = field == null ? string.Empty : Convert.ToString(field.GetValue(connection));
                lock (Sync) {
                    for (int index = 0; index < RegisteredProbeEndpoints.Count; index++) {
                        if (string.Equals(Convert.ToString(RegisteredProbeEndpoints[index]), address,
                            StringComparison.OrdinalIgnoreCase)) {
                            return Convert.ToInt32(RegisteredProbeRealms[index]);
                        }
                    }
                }
            } catch {
            }
            return HighRealm;
        }

        private static string ServerEndpoint(object server) {
            // Builds host:firstPort, so host A with ports [5055, 5056] gives A:5055. Empty when
            // the host is empty, the ports are missing or empty, or a getter or handle is
            // unavailable.
            if (server == null) {
                return string.Empty;
            }
            try {
                string host = Convert.ToString(_getServerHost.Invoke(server, null));
                int[] ports = _getServerPorts.Invoke(server, null) as int[];
                return string.IsNullOrEmpty(host) || ports == null || ports.Length == 0
                    ? string.Empty : host + ":" + ports[0];
            } catch {
                return string.Empty;
            }
        }

        private static bool IsComplementaryRealmPair(object low, object high) {
            // Both rows must share the first port. The low row must start at or below 1 with a
            // nonnegative maximum. The high row must start at 1, at the low row's maximum, or one
            // above it, and end above that maximum. Example: low [1,20] with high [21,2147483647]
            // passes; high [25,99] fails.
            try {
                int[] lowPorts = _getServerPorts.Invoke(low, null) as int[];
                int[] highPorts = _getServerPorts.Invoke(high, null) as int[];
                if (lowPorts == null || lowPorts.Length == 0 || highPorts == null ||
                    highPorts.Length == 0 || lowPorts[0] != highPorts[0]) {
                    return false;
                }
                int lowMinimum = ServerLevel(low, "get_LevelMin", _getServerLevelMin, -1);
                int lowMaximum = ServerLevel(low, "get_LevelMax", _getServerLevelMax, -1);
                int highMinimum = ServerLevel(high, "get_LevelMin", _getServerLevelMin, -1);
                int highMaximum = ServerLevel(high, "get_LevelMax", _getServerLevelMax, -1);
                return lowMinimum <= 1 && lowMaximum >= 0 &&
                    (highMinimum == 1 || highMinimum == lowMaximum ||
                    highMinimum == lowMaximum + 1) && highMaximum > lowMaximum;
            } catch {
                return false;
            }
        }

        private static bool HasComplementaryHighRealm(object lowServer, int lowMaximum) {
            // Counts the rows in the full server list whose first port equals the low row's, and
            // needs exactly two. At least one of them, other than the low row itself, must satisfy
            // the same start and end rule as IsComplementaryRealmPair. Any error gives false.
            try {
                if (_getServerItems == null || _getServerPorts == null) {
                    return false;
                }
                int[] lowPorts = _getServerPorts.Invoke(lowServer, null) as int[];
                if (lowPorts == null || lowPorts.Length == 0) {
                    return false;
                }
                IEnumerable servers = _getServerItems.Invoke(null, null) as IEnumerable;
                if (servers == null) {
                    return false;
                }
                int matchingPorts = 0;
                bool complementary = false;
                foreach (object server in servers) {
                    if (server == null) {
                        continue;
                    }
                    int[] ports = _getServerPorts.Invoke(server, null) as int[];
                    if (ports == null || ports.Length == 0 || ports[0] != lowPorts[0]) {
                        continue;
                    }
                    matchingPorts++;
                    if (ReferenceEquals(server, lowServer)) {
                        continue;
                    }
                    int minimum = ServerLevel(server, "get_LevelMin", _getServerLevelMin, -1);
                    int maximum = ServerLevel(server, "get_LevelMax", _getServerLevelMax, -1);
                    if ((minimum == 1 || minimum == lowMaximum ||
                        minimum == lowMaximum + 1) && maximum > lowMaximum) {
                        complementary = true;
                    }
                }
                return matchingPorts == 2 && complementary;
            } catch {
            }
            return false;
        }

        /// <summary>Read a JSON integer through the client's Dictionary/JSON types without compile-time deps.</summary>
        private static int ReadJsonInteger(object jsonNode, string key, int fallback) {
            // Finds a public string indexer, reads the node, unwraps a parameterless Value getter
            // when there is one, and parses the text as int. Example: a Value of "2" gives 2,
            // while "2.0", a missing key or a missing indexer gives the fallback.
            if (jsonNode == null) {
                return fallback;
            }
            try {
                MethodInfo indexer = jsonNode.GetType().GetMethod("get_Item",
                    BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);
                if (indexer == null) {
                    return fallback;
                }
                object value = indexer.Invoke(jsonNode, new object[] { key });
                if (value == null) {
                    return fallback;
                }
                MethodInfo valueGetter = value.GetType().GetMethod("get_Value", BindingFlags.Public | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                object raw = valueGetter == null ? value : valueGetter.Invoke(value, null);
                int parsed;
                return int.TryParse(Convert.ToString(raw), out parsed) ? parsed : fallback;
            } catch {
                return fallback;
            }
        }

        private static bool EnsureRealmReflection(object server) {
            // Runs EnsureReflection first, since the assembly comes from the connect method's
            // declaring type. It then resolves the level and credential getters, the level and
            // name getters on this server's runtime type, the dialog's WARNING enum and its
            // one-object delegate, its 3- and 6-argument constructors, and the window's static
            // Add. Success is cached for the rest of the run; a failure is logged once and retried
            // on the next call.
            if (_realmReflectionReady) {
                return true;
            }
            if (!EnsureReflection()) {
                return false;
            }
            try {
                Assembly assembly = _connectServer.DeclaringType.Assembly;
                Type playerType = assembly.GetType("ie", false);
                Type serverType = server.GetType();
                Type dialogType = assembly.GetType("iy", false);
                Type windowType = assembly.GetType("NotificationWindow", false);
                if (playerType == null || dialogType == null || windowType == null) {
                    LogRealmReflectionFailure("native realm UI type was not found");
                    return false;
                }
                _getPlayerLevel = playerType.GetMethod("get_Level",
                    BindingFlags.Public | BindingFlags.Static);
                _getPlayerCredential = playerType.GetMethod("get_ccid",
                    BindingFlags.Public | BindingFlags.Static);
                _getServerLevelMin = serverType.GetMethod("get_LevelMin",
                    BindingFlags.Public | BindingFlags.Instance);
                _getServerLevelMax = serverType.GetMethod("get_LevelMax",
                    BindingFlags.Public | BindingFlags.Instance);
                _getServerName = serverType.GetMethod("get_Name",
                    BindingFlags.Public | BindingFlags.Instance);
                // Among nested types, any enum defining WARNING becomes the kind type, and any
                // delegate whose Invoke takes a single object becomes the callback type.
                foreach (Type nested in dialogType.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)) {
                    if (nested.IsEnum && Enum.IsDefined(nested, "WARNING")) {
                        _notificationKindType = nested;
                    } else if (nested.BaseType == typeof(MulticastDelegate)) {
                        MethodInfo invoke = nested.GetMethod("Invoke");
                        ParameterInfo[] parameters = invoke == null ? new ParameterInfo[0] : invoke.GetParameters();
                        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(object)) {
                            _notificationCallbackType = nested;
                        }
                    }
                }
                // The constructor checks compare against the nested types found above, so this
                // loop must run after the nested-type scan.
                ConstructorInfo[] constructors = dialogType.GetConstructors();
                for (int index = 0; index < constructors.Length; index++) {
                    ParameterInfo[] parameters = constructors[index].GetParameters();
                    if (parameters.Length == 3 && parameters[0].ParameterType == _notificationKindType &&
                        parameters[1].ParameterType == typeof(string) && parameters[2].ParameterType == typeof(string)) {
                        _notificationSimpleConstructor = constructors[index];
                    } else if (parameters.Length == 6 && parameters[0].ParameterType == _notificationKindType &&
                        parameters[1].ParameterType == typeof(string) && parameters[2].ParameterType == typeof(string) &&
                        parameters[3].ParameterType == typeof(string) && parameters[4].ParameterType == _notificationCallbackType &&
                        parameters[5].ParameterType == typeof(object)) {
                        _notificationActionConstructor = constructors[index];
                    }
                }
                _addNotification = windowType.GetMethod("Add", BindingFlags.Public | BindingFlags.Static,
                    null, new Type[] { dialogType }, null);
                if (_getPlayerLevel == null || _getServerLevelMin == null || _getServerLevelMax == null ||
                    _notificationKindType == null || _notificationCallbackType == null ||
                    _notificationSimpleConstructor == null || _notificationActionConstructor == null ||
                    _addNotification == null) {
                    LogRealmReflectionFailure("native realm UI member was not found");
                    return false;
                }
                _realmReflectionReady = true;
                return true;
            } catch (Exception exception) {
                LogRealmReflectionFailure("native realm UI reflection failed: " +
                    exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        private static void ShowBlockingNotification(string message) {
            // A WARNING dialog with a fixed title and the message and no action. It relies on
            // handles set only after EnsureRealmReflection succeeded.
            object kind = Enum.Parse(_notificationKindType, "WARNING");
            object dialog = _notificationSimpleConstructor.Invoke(new object[] { kind, "Внимание!", message });
            _addNotification.Invoke(null, new object[] { dialog });
        }

        private static void ShowConfirmationNotification(object server, string message) {
            // Binds public static ConfirmServerConnect to the nested callback type, so that method
            // must stay public and static and take one object. The server row is given to the
            // dialog as the delegate's argument.
            MethodInfo accept = typeof(Runtime).GetMethod("ConfirmServerConnect",
                BindingFlags.Public | BindingFlags.Static);
            Delegate callback = Delegate.CreateDelegate(_notificationCallbackType, accept);
            object kind = Enum.Parse(_notificationKindType, "WARNING");
            object dialog = _notificationActionConstructor.Invoke(new object[] { kind, "Внимание!", message,
                "Войти", callback, server });
            _addNotification.Invoke(null, new object[] { dialog });
        }

        private static void LogRealmReflectionFailure(string message) {
            // One error line per run for realm reflection and realm selection failures.
            if (_realmReflectionFailureLogged) {
                return;
            }
            _realmReflectionFailureLogged = true;
            Debug.LogError("[BattleBrowser] " + message);
        }

        private static bool EnsureBattleConnection(float now, object controller, object connection) {
            // Allows a room-list request only on RoomList with a connection present. When
            // connected, the attempt count resets; a fresh snapshot for this peer gives true, and
            // the first tick without one starts the clock and gives true. After 8 s without a
            // snapshot, once the reconnect delay has passed, a recovery reconnect runs and returns
            // false; otherwise true. When disconnected, it waits out the reconnect delay, then
            // reconnects.
            object selected = _getSelectedView.Invoke(null, null);
            if (!string.Equals(selected.ToString(), "RoomList")) {
                return false;
            }
            if (connection == null) {
                return false;
            }
            bool connected = Convert.ToBoolean(_getConnected.Invoke(connection, null));
            if (connected) {
                _reconnectAttempts = 0;
                if (HasFreshSnapshotForCurrentPeer()) {
                    _connectedWithoutSnapshotSince = -1.0f;
                    return true;
                }
                if (_connectedWithoutSnapshotSince < 0.0f) {
                    _connectedWithoutSnapshotSince = now;
                    return true;
                }
                // Example: connected with no snapshot, the clock starts at 100.0. At 108.0 a
                // reconnect runs and the clock restarts at 108.0, so the next recovery comes no
                // earlier than 116.0.
                if (now - _connectedWithoutSnapshotSince >= ConnectedWithoutSnapshotRecoverySeconds &&
                    now >= _nextReconnectAt) {
                    _connectedWithoutSnapshotRecoveries++;
                    _connectedWithoutSnapshotSince = now;
                    return StartReconnect(now, "connected-without-fresh-snapshot recovery=" +
                        _connectedWithoutSnapshotRecoveries);
                }
                return true;
            }
            _connectedWithoutSnapshotSince = -1.0f;
            if (now < _nextReconnectAt) {
                return false;
            }
            return StartReconnect(now, "disconnected");
        }

        private static bool StartReconnect(float now, string reason) {
            // Nothing happens without a current server in the static field crj.
            if (_currentServerField.GetValue(null) == null) {
                return false;
            }
            // Set before the usability check, so a row without a host or port is retried only
            // every 3 s.
            _nextReconnectAt = now + ReconnectIntervalSeconds;
            object server = _currentServerField.GetValue(null);
            if (server == null) {
                IEnumerable servers = _getServerItems.Invoke(null, null) as IEnumerable;
                if (servers != null) {
                    foreach (object candidate in servers) {
                        if (IsUsableServer(candidate)) {
                            server = candidate;
                            break;
                        }
                    }
                }
            }
            if (!IsUsableServer(server)) {
                return false;
            }
            object connection = _getConnection.Invoke(null, null);
            // The old peer is retired before connecting, so IsCurrentMainPeer rejects it at once.
            // It is un-retired if the connect throws while the peer is unchanged, or completes
            // without replacing it.
            object retiredPeer = GetMainPeer(connection);
            if (retiredPeer != null) {
                AddRetiredPeer(retiredPeer);
            }
            _reconnectAttempts++;
            // testFetching goes true before connecting and stays true until OnRoomListSnapshot
            // clears it.
            testFetching = true;
            try {
                _connectServer.Invoke(null, new object[] { server });
            } catch {
                if (retiredPeer != null && ReferenceEquals(GetMainPeer(connection), retiredPeer)) {
                    RemoveRetiredPeer(retiredPeer);
                }
                // Rethrown so Tick's handler logs it and ends the tick.
                throw;
            }
            object newPeer = GetMainPeer(connection);
            if (retiredPeer != null && ReferenceEquals(newPeer, retiredPeer)) {
                RemoveRetiredPeer(retiredPeer);
            }
            // Adopting the new peer here starts its snapshot baseline now. StartReconnect returns
            // false on every completed path, so no room-list request goes out this tick.
            ObserveMainPeer(newPeer);
            Debug.Log("[BattleBrowser] reconnect started attempt=" + _reconnectAttempts + " reason=" + reason);
            return false;
        }

        private static bool IsUsableServer(object server) {
            // Usable means a nonempty host and a positive first port.
            if (server == null) {
                return false;
            }
            string host = Convert.ToString(_getServerHost.Invoke(server, null));
            int[] ports = _getServerPorts.Invoke(server, null) as int[];
            return !string.IsNullOrEmpty(host) && ports != null && ports.Length > 0 && ports[0] > 0;
        }

        private static void ApplyRoomOccupancy(object controller) {
            int generation;
            lock (Sync) {
                generation = _snapshotGeneration;
            }
            if (generation <= _lastAppliedSnapshotGeneration) {
                return;
            }
            object roomListObject = _roomListField.GetValue(controller);
            IDictionary roomList = roomListObject as IDictionary;
            if (roomList == null) {
                return;
            }
            int occupancy = 0;
            foreach (DictionaryEntry entry in roomList) {
                if (entry.Value != null) {
                    occupancy += Math.Max(0, Convert.ToInt32(_getRoomOnline.Invoke(entry.Value, null)));
                }
            }
            object current = _selectedRealmServer ?? _currentServerField.GetValue(null);
            if (current == null) {
                return;
            }
            int capacity = Convert.ToInt32(_getCapacityMax.Invoke(current, null));
            _setCapacityMin.Invoke(current, new object[] { Math.Min(occupancy, Math.Max(capacity, 0)) });
            _lastAppliedSnapshotGeneration = generation;
            if (_lastAppliedOccupancy != occupancy) {
                _lastAppliedOccupancy = occupancy;
                Debug.Log("[BattleBrowser] room occupancy applied=" + occupancy);
            }
        }

        private static void ObserveController(object controller) {
            // A different controller object resets the transition flag, the snapshot baselines and
            // the observed peer, and forces the next view check to count as entered.
            if (ReferenceEquals(_activeController, controller)) {
                return;
            }
            _activeController = controller;
            _observedMainPeer = null;
            lock (Sync) {
                _transitionInProgress = false;
                _peerSnapshotBaseline = _snapshotGeneration;
                _lastAppliedSnapshotGeneration = _snapshotGeneration;
            }
            _connectedWithoutSnapshotSince = -1.0f;
            _hasLastView = false;
        }

        private static void ObserveMainPeer(object peer) {
            // Compared by reference. A new peer, including a change to or from null, moves the
            // baseline so a snapshot delivered to the old peer does not count for the new one.
            if (ReferenceEquals(_observedMainPeer, peer)) {
                return;
            }
            _observedMainPeer = peer;
            lock (Sync) {
                _peerSnapshotBaseline = _snapshotGeneration;
            }
            _connectedWithoutSnapshotSince = -1.0f;
        }

        private static bool HasFreshSnapshotForCurrentPeer() {
            // Example: baseline 4 with generation 4 is not fresh; one accepted snapshot makes the
            // generation 5, which is.
            lock (Sync) {
                return _snapshotGeneration > _peerSnapshotBaseline;
            }
        }

        private static bool IsControllerBrowserSafe(object controller) {
            // The private state field cac is compared by its text. Only a state that prints as
            // Connection blocks browser work, and a null state allows it.
            object state = _controllerStateField.GetValue(controller);
            if (state == null) {
                return true;
            }
            return !string.Equals(state.ToString(), "Connection", StringComparison.Ordinal);
        }

        private static bool IsTransitionInProgress() {
            lock (Sync) {
                return _transitionInProgress;
            }
        }

        private static void LeaveBrowser(float now) {
            // Stamping _lastTickAt with now means a return within 0.5 s is not a resumed view, but
            // enteredView is still true because _hasLastView is cleared, so a refresh runs anyway.
            _hasLastView = false;
            _lastView = string.Empty;
            _lastTickAt = now;
            _connectedWithoutSnapshotSince = -1.0f;
        }

        private static object GetMainPeer(object owner) {
            // Null when the owner is null or has no such field.
            if (owner == null) {
                return null;
            }
            FieldInfo field = ResolveMainPeerField(owner.GetType());
            return field == null ? null : field.GetValue(owner);
        }

        private static FieldInfo ResolveMainPeerField(Type ownerType) {
            // Shares the _mainPeerField cache, so a different owner type replaces it and
            // alternating owner types are resolved again on each call.
            FieldInfo field = _mainPeerField;
            if (field == null || field.DeclaringType != ownerType) {
                field = ownerType.GetField("cjn", BindingFlags.Instance | BindingFlags.NonPublic);
                _mainPeerField = field;
            }
            return field;
        }

        private static void AddRetiredPeer(object peer) {
            // A peer already present is not added twice. The list is trimmed from the front, so it
            // holds the newest eight.
            lock (Sync) {
                if (!ContainsReference(RetiredMainPeers, peer)) {
                    RetiredMainPeers.Add(peer);
                    while (RetiredMainPeers.Count > MaximumRetiredPeers) {
                        RetiredMainPeers.RemoveAt(0);
                    }
                }
            }
        }

        private static void RemoveRetiredPeer(object peer) {
            lock (Sync) {
                // Iterates backwards so removing an entry does not skip the one after it, and
                // removes every occurrence.
                for (int index = RetiredMainPeers.Count - 1; index >= 0; index--) {
                    if (ReferenceEquals(RetiredMainPeers[index], peer)) {
                        RetiredMainPeers.RemoveAt(index);
                    }
                }
            }
        }

        private static bool ContainsReference(ArrayList values, object target) {
            // Uses reference equality, so any overridden Equals on peers or players is ignored.
            for (int index = 0; index < values.Count; index++) {
                if (ReferenceEquals(values[index], target)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Read the local player's guest state and distinguish proven false from an uninitialized manager.</summary>
        private static bool TryReadLocalGuest(out bool known) {
            // known stays false whenever the assembly, manager type, instance, LocalPlayer or
            // IsGuest getter is missing. A manager with no local player yet therefore reads as
            // unknown, not as a non-guest.
            known = false;
            Assembly assembly = FindGameAssembly();
            if (assembly == null) {
                return false;
            }
            Type managerType = assembly.GetType("PlayerManager", false);
            if (managerType == null) {
                return false;
            }
            MethodInfo instanceGetter = managerType.GetMethod("get_Instance",
                BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            object manager = instanceGetter == null ? null : instanceGetter.Invoke(null, null);
            if (manager == null) {
                return false;
            }
            FieldInfo localPlayerField = managerType.GetField("LocalPlayer", BindingFlags.Public | BindingFlags.Instance);
            object localPlayer = localPlayerField == null ? null : localPlayerField.GetValue(manager);
            if (localPlayer == null) {
                return false;
            }
            MethodInfo isGuestGetter = localPlayer.GetType().GetMethod("get_IsGuest",
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (isGuestGetter == null) {
                return false;
            }
            known = true;
            return Convert.ToBoolean(isGuestGetter.Invoke(localPlayer, null));
        }

        private static bool IsGuestManager(object playerManager) {
            // False when the public LocalPlayer field is absent or null; a getter that throws
            // propagates to the caller.
            FieldInfo localPlayerField = playerManager.GetType().GetField("LocalPlayer",
                BindingFlags.Public | BindingFlags.Instance);
            object localPlayer = localPlayerField == null ? null : localPlayerField.GetValue(playerManager);
            return localPlayer != null && ReadPlayerBoolean(localPlayer, "get_IsGuest");
        }

        private static bool ReadPlayerBoolean(object player, string getterName) {
            // A missing getter reads as false.
            MethodInfo getter = player.GetType().GetMethod(getterName,
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            return getter != null && Convert.ToBoolean(getter.Invoke(player, null));
        }

        private static void CycleGuestCameraAcrossAllPlayers(object playerManager) {
            // Builds candidates from Players, skipping the local player, guests, the dead and
            // anyone without a live remote TPSCamera, and sorts them by playerID. The view moves
            // to the candidate after the one stored in cku, or to the first when none matches. The
            // free camera is stopped once before the first attempt, and candidates whose switch
            // throws are skipped. Missing members throw, and TryHandleGuestCameraInput logs that.
            Type managerType = playerManager.GetType();
            FieldInfo playersField = managerType.GetField("Players", BindingFlags.Public | BindingFlags.Instance);
            FieldInfo localPlayerField = managerType.GetField("LocalPlayer", BindingFlags.Public | BindingFlags.Instance);
            FieldInfo selectionField = managerType.GetField("cku", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo activateCamera = managerType.GetMethod("CameraSwitch",
                BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(Camera) }, null);
            if (playersField == null || localPlayerField == null || selectionField == null || activateCamera == null) {
                throw new MissingMemberException("PlayerManager guest camera contract was not found.");
            }

            object rawPlayers = playersField.GetValue(playerManager);
            IEnumerable values = GetDictionaryValues(rawPlayers);
            object localPlayer = localPlayerField.GetValue(playerManager);
            object currentSelection = selectionField.GetValue(playerManager);
            ArrayList candidates = new ArrayList();
            if (values != null) {
                foreach (object candidate in values) {
                    GuestCameraCandidate value = CreateGuestCameraCandidate(candidate, localPlayer);
                    if (value != null) {
                        candidates.Add(value);
                    }
                }
            }
            SortGuestCameraCandidates(candidates);

            // No alternate view is safe when the dictionary is absent, empty, or otherwise
            // unusable. Return the free camera to the unchanged guest.
            if (candidates.Count == 0) {
                ActivateGuestFreeCamera(managerType.Assembly);
                return;
            }

            int startIndex = -1;
            for (int index = 0; index < candidates.Count; index++) {
                GuestCameraCandidate candidate = (GuestCameraCandidate)candidates[index];
                if (ReferenceEquals(candidate.Player, currentSelection)) {
                    startIndex = index;
                    break;
                }
            }

            bool returnedToPlayer = false;
            for (int offset = 1; offset <= candidates.Count; offset++) {
                // Example: with 3 candidates and the current one at index 2, offsets 1..3 give
                // indices 0, 1, 2, wrapping to the first and trying the current one last. With no
                // current one, the indices are 0, 1, 2.
                int index = startIndex < 0 ? offset - 1 : (startIndex + offset) % candidates.Count;
                GuestCameraCandidate target = (GuestCameraCandidate)candidates[index];
                try {
                    if (!returnedToPlayer) {
                        // Stopped only before the first attempt; returnedToPlayer records that the
                        // free camera was stopped.
                        StopGuestFreeCamera(managerType.Assembly);
                        returnedToPlayer = true;
                    }
                    activateCamera.Invoke(playerManager, new object[] { target.Camera });
                    // The selection is stored only after CameraSwitch succeeds, so a failed switch
                    // does not advance the cycle.
                    selectionField.SetValue(playerManager, target.Player);
                    return;
                } catch (TargetInvocationException) {
                    continue;
                } catch (ArgumentException) {
                    continue;
                }
            }

            // No candidate accepted the switch: restore the guest free camera.
            if (returnedToPlayer) {
                // Restores the free camera only when it was stopped above.
                ActivateGuestFreeCamera(managerType.Assembly);
            }
        }

        private static GuestCameraCandidate CreateGuestCameraCandidate(object player, object localPlayer) {
            // Returns null for destroyed Unity objects, the local player, guests, the dead and
            // anyone without a remote TPSCamera. A missing playerID field sorts last as
            // int.MaxValue. Exceptions other than TargetInvocationException and
            // InvalidOperationException propagate.
            if (IsUnityNull(player) || ReferenceEquals(player, localPlayer)) {
                return null;
            }
            try {
                if (ReadPlayerBoolean(player, "get_IsGuest") || ReadPlayerBoolean(player, "get_IsDead")) {
                    return null;
                }
                Type playerType = player.GetType();
                MethodInfo remoteGetter = playerType.GetMethod("get_PlayerRemote",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                object remotePlayer = remoteGetter == null ? null : remoteGetter.Invoke(player, null);
                if (IsUnityNull(remotePlayer)) {
                    return null;
                }
                FieldInfo cameraField = remotePlayer.GetType().GetField("TPSCamera",
                    BindingFlags.Public | BindingFlags.Instance);
                object camera = cameraField == null ? null : cameraField.GetValue(remotePlayer);
                if (IsUnityNull(camera)) {
                    return null;
                }
                FieldInfo actorField = playerType.GetField("playerID", BindingFlags.Public | BindingFlags.Instance);
                int actorId = actorField == null ? int.MaxValue : Convert.ToInt32(actorField.GetValue(player));
                return new GuestCameraCandidate { ActorId = actorId, Player = player, Camera = camera };
            } catch (TargetInvocationException) {
                return null;
            } catch (InvalidOperationException) {
                return null;
            }
        }

        private static bool IsUnityNull(object value) {
            // The overloaded == on UnityEngine.Object reports destroyed objects as null, while
            // ReferenceEquals still sees the managed wrapper, so both real nulls and destroyed
            // objects give true.
            if (value == null) {
                return true;
            }
            UnityEngine.Object unityObject = value as UnityEngine.Object;
            return !ReferenceEquals(unityObject, null) && unityObject == null;
        }

        private static IEnumerable GetDictionaryValues(object dictionary) {
            // Accepts a non-generic IDictionary or any object with a public Values property;
            // anything else gives null and so no candidates.
            if (dictionary == null) {
                return null;
            }
            IDictionary typedDictionary = dictionary as IDictionary;
            if (typedDictionary != null) {
                return typedDictionary.Values;
            }
            PropertyInfo valuesProperty = dictionary.GetType().GetProperty("Values",
                BindingFlags.Public | BindingFlags.Instance);
            return valuesProperty == null ? null : valuesProperty.GetValue(dictionary, null) as IEnumerable;
        }

        private static void SortGuestCameraCandidates(ArrayList candidates) {
            // Insertion sort by ActorId; it is stable, so players with equal ids keep the
            // dictionary's order.
            for (int index = 1; index < candidates.Count; index++) {
                GuestCameraCandidate value = (GuestCameraCandidate)candidates[index];
                int position = index - 1;
                while (position >= 0 && ((GuestCameraCandidate)candidates[position]).ActorId > value.ActorId) {
                    candidates[position + 1] = candidates[position];
                    position--;
                }
                candidates[position + 1] = value;
            }
        }

        private static void ActivateGuestFreeCamera(Assembly gameAssembly) {
            // Prefers static EnsureGuestFreeCamera. Otherwise it toggles the instance from
            // get_Instance, doing nothing when there is none. A missing type or toggle throws.
            Type cameraType = gameAssembly.GetType("DeathFreeCamera", false);
            if (cameraType == null) {
                throw new TypeLoadException("DeathFreeCamera was not found.");
            }
            MethodInfo guestCamera = cameraType.GetMethod("EnsureGuestFreeCamera",
                BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (guestCamera != null) {
                guestCamera.Invoke(null, null);
                return;
            }

            MethodInfo instanceGetter = cameraType.GetMethod("get_Instance",
                BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            object camera = instanceGetter == null ? null : instanceGetter.Invoke(null, null);
            if (camera == null) {
                return;
            }
            // Only activate a currently inactive camera.
            FieldInfo activeField = cameraType.GetField("dv", BindingFlags.Instance | BindingFlags.NonPublic);
            // A missing flag field counts as inactive, so the toggle runs.
            bool alreadyActive = activeField != null && Convert.ToBoolean(activeField.GetValue(camera));
            if (alreadyActive) {
                return;
            }
            MethodInfo toggle = cameraType.GetMethod("ToggleFromConsole",
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (toggle == null) {
                throw new MissingMethodException("DeathFreeCamera.ToggleFromConsole was not found.");
            }
            toggle.Invoke(camera, null);
        }

        private static void StopGuestFreeCamera(Assembly gameAssembly) {
            // Throws when the type or the static StopIfActive is missing, which aborts the camera
            // cycle.
            Type cameraType = gameAssembly.GetType("DeathFreeCamera", false);
            MethodInfo stop = cameraType == null ? null : cameraType.GetMethod("StopIfActive",
                BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (stop == null) {
                throw new MissingMethodException("DeathFreeCamera.StopIfActive was not found.");
            }
            stop.Invoke(null, null);
        }

        private static Assembly FindGameAssembly() {
            // Returns the first loaded assembly named Assembly-CSharp by ordinal comparison, or
            // null before it is loaded.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < assemblies.Length; index++) {
                if (string.Equals(assemblies[index].GetName().Name, "Assembly-CSharp", StringComparison.Ordinal)) {
                    return assemblies[index];
                }
            }
            return null;
        }

        private static void LogGuestCameraFailure(string message) {
            // One error line per run for guest camera failures.
            if (_guestCameraFailureLogged) {
                return;
            }
            _guestCameraFailureLogged = true;
            Debug.LogError("[BattleBrowser] " + message);
        }

        private static void LogGuestSocialFailure(string message) {
            // One error line per run for guest social-status failures.
            if (_guestSocialFailureLogged) {
                return;
            }
            _guestSocialFailureLogged = true;
            Debug.LogError("[BattleBrowser] " + message);
        }

        private static bool EnsureReflection() {
            // Resolves the game types by name, then every handle Tick needs; success is permanent.
            // A missing type or member returns false and is retried on every call, with only the
            // first failure logged. All handles are assigned before the null check, so a partial
            // failure leaves some fields set while _reflectionReady stays false.
            if (_reflectionReady) {
                return true;
            }
            Assembly assembly = FindGameAssembly();
            if (object.ReferenceEquals(assembly, null)) {
                return false;
            }
            Type mainMenuType = assembly.GetType("ip", false);
            Type controllerType = assembly.GetType("MainNetworkController", false);
            Type serverManagerType = assembly.GetType("kx", false);
            Type serverListType = assembly.GetType("kt", false);
            Type serverType = assembly.GetType("ku", false);
            Type roomType = assembly.GetType("jz", false);
            Type photonType = assembly.GetType("js", false);
            Type eventType = assembly.GetType("jt", false);
            if (object.ReferenceEquals(mainMenuType, null) || object.ReferenceEquals(controllerType, null) ||
                object.ReferenceEquals(serverManagerType, null) || object.ReferenceEquals(serverListType, null) ||
                object.ReferenceEquals(serverType, null) || object.ReferenceEquals(roomType, null) ||
                object.ReferenceEquals(photonType, null) || object.ReferenceEquals(eventType, null)) {
                LogReflectionFailure("required game type was not found");
                return false;
            }
            _getMainView = mainMenuType.GetMethod("get_MainMenuSelect", BindingFlags.Static | BindingFlags.Public);
            _getSelectedView = mainMenuType.GetMethod("get_RoomListMenuSelect", BindingFlags.Static | BindingFlags.Public);
            _getNetworkController = controllerType.GetMethod("get_Instance", BindingFlags.Static | BindingFlags.Public);
            _updateRoomList = controllerType.GetMethod("UpdateRoomList", BindingFlags.Public | BindingFlags.Instance,
                null, Type.EmptyTypes, null);
            _refreshServerList = serverManagerType.GetMethod("Refresh", BindingFlags.Static | BindingFlags.Public);
            _getConnection = photonType.GetMethod("get_Connection", BindingFlags.Static | BindingFlags.Public);
            // An instance getter, invoked on the connection object that get_Connection returns.
            _getConnected = photonType.GetMethod("get_Connected", BindingFlags.Public | BindingFlags.Instance);
            _connectServer = serverManagerType.GetMethod("Connect", BindingFlags.Static | BindingFlags.Public, null,
                new Type[] { serverType }, null);
            _getEventCode = eventType.GetMethod("get_Code", BindingFlags.Public | BindingFlags.Instance);
            _roomListField = controllerType.GetField("RoomList", BindingFlags.Instance | BindingFlags.Public);
            _controllerStateField = controllerType.GetField("cac", BindingFlags.Instance | BindingFlags.NonPublic);
            _currentServerField = serverManagerType.GetField("crj", BindingFlags.Static | BindingFlags.Public);
            _mainPeerField = photonType.GetField("cjn", BindingFlags.Instance | BindingFlags.NonPublic);
            _getRoomOnline = roomType.GetMethod("get_UserOnline", BindingFlags.Public | BindingFlags.Instance);
            // Two server lists are read. The one from kt feeds HasComplementaryHighRealm and
            // StartReconnect, and the one from kx is scanned as the visible rows for count writes.
            _getServerItems = serverListType.GetMethod("get_ServerList", BindingFlags.Static | BindingFlags.Public);
            _getVisibleServerItems = serverManagerType.GetMethod("get_ServerList", BindingFlags.Static | BindingFlags.Public);
            _getCapacityMax = serverType.GetMethod("get_CapacityMax", BindingFlags.Public | BindingFlags.Instance);
            _getServerHost = serverType.GetMethod("get_Host", BindingFlags.Public | BindingFlags.Instance);
            _getServerPorts = serverType.GetMethod("get_Ports", BindingFlags.Public | BindingFlags.Instance);
            _setCapacityMin = serverType.GetMethod("set_CapacityMin", BindingFlags.Public | BindingFlags.Instance);
            if (object.ReferenceEquals(_getMainView, null) || object.ReferenceEquals(_getSelectedView, null) ||
                object.ReferenceEquals(_getNetworkController, null) || object.ReferenceEquals(_updateRoomList, null) ||
                object.ReferenceEquals(_refreshServerList, null) || object.ReferenceEquals(_getConnection, null) ||
                object.ReferenceEquals(_getConnected, null) || object.ReferenceEquals(_connectServer, null) ||
                object.ReferenceEquals(_getEventCode, null) ||
                object.ReferenceEquals(_roomListField, null) || object.ReferenceEquals(_controllerStateField, null) ||
                object.ReferenceEquals(_currentServerField, null) || object.ReferenceEquals(_mainPeerField, null) ||
                object.ReferenceEquals(_getRoomOnline, null) ||
                object.ReferenceEquals(_getServerItems, null) || object.ReferenceEquals(_getVisibleServerItems, null) ||
                object.ReferenceEquals(_getServerHost, null) || object.ReferenceEquals(_getServerPorts, null) ||
                object.ReferenceEquals(_getCapacityMax, null) || object.ReferenceEquals(_setCapacityMin, null)) {
                LogReflectionFailure("required refresh method or state field was not found");
                return false;
            }
            _reflectionReady = true;
            Debug.Log("[BattleBrowser] auto refresh ready revision=" + GetRevision());
            return true;
        }

        private static void LogReflectionFailure(string message) {
            if (_reflectionFailureLogged) {
                return;
            }
            _reflectionFailureLogged = true;
            Debug.LogError("[BattleBrowser] " + message);
        }
        /// <summary>
        /// Holds the sort key plus the player stored as the selection and the camera handed to
        /// CameraSwitch.
        /// </summary>
        private sealed class GuestCameraCandidate {
            public int ActorId;
            public object Player;
            public object Camera;
        }
    }
}

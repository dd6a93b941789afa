/*
 * Decides, before each lobby join, whether the join goes ahead. BeforeJoin stamps the room and may
 * block the join when Outdated says so. It may park the join while the room browser's fetching
 * flag is set, and otherwise it passes the join to a foreign BeforeJoin hook found by reflection.
 * A parked join is watched by Tick, which a hidden LoadoutDriver calls each frame, and is replayed
 * through JoinRoom with _reentering set so that the nested BeforeJoin skips the gate. Tick also
 * moves the lobby controller's state from Connection back to Wait when a click stalled there. Bind
 * looks up every foreign member once, and each one left null turns off the step that needs it.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Runs ahead of every lobby join and waits for the room browser.  When the gate
    // is off (Config.LoadoutGateMs) nothing waits: the join goes through at once and
    // behaves like stock.
    //
    // The hold has a deadline, and it has to: holding a join when no second join is
    // coming would only cost the player time.  One hold at a time and never a second
    // one while a join is being re-entered, so a dead room cannot become a loop.
    public static class Loadout
    {
        /// <summary>
        /// These are read with Convert.ToInt32 and written with Enum.ToObject, so only the enum's
        /// numeric values matter, not its member names.
        /// </summary>
        const int StateConnection = 1;   // MainNetworkController.NetworkState, value untouched
        const int StateWait = 2;

        /// <summary>
        /// Both are in seconds. For a click at t=10, a tick at 10.5 does nothing, and a tick at 11
        /// resets a stuck Connection. After t=70 the click is no longer watched.
        /// </summary>
        const float UnwedgeGrace = 0.75f;
        const float UnwedgeGiveUp = 60f;

        static bool _booted;
        static bool _bound;
        /// <summary>
        /// True only while ReEnter's JoinRoom call runs, so the nested BeforeJoin passes straight
        /// through OutdatedBlocks and Hold.
        /// </summary>
        static bool _reentering;
        /// <summary>
        /// True while a join is parked in _room and _player and TickHeld is watching it.
        /// </summary>
        static bool _armed;
        /// <summary>
        /// Set when the last join passed through, which stops TickWedged from touching the
        /// controller state for that click.
        /// </summary>
        static bool _joinedOk;
        /// <summary>
        /// Realtime of the last fresh join attempt. Zero means no click is being watched.
        /// </summary>
        static float _clickAt;
        static float _heldSince;
        static Hashtable _room;
        static Hashtable _player;

        static MethodInfo _before;
        static MethodInfo _connectionOf;
        static MethodInfo _joinRoom;
        static MethodInfo _connectedOf;
        static MethodInfo _popupComplete;
        static FieldInfo _pending;
        static FieldInfo _fetching;
        static FieldInfo _mncSelf;
        static FieldInfo _mncState;
        static Type _mnc;
        static LoadoutDriver _driver;

        // Returning false is what holds it.
        public static bool BeforeJoin(object peer, Hashtable room, Hashtable player)
        {
            Boot();
            // Stamped here: every join in the game funnels through this call, and
            // nothing is sent yet.
            QuickBattle.Stamp(room);
            // The Outdated check comes before Hold, so a blocked join is never parked.
            if (OutdatedBlocks()) { return false; }
            if (Hold(peer, room, player)) { return false; }
            // Only a join that was neither blocked nor held gets here, and the hook's answer is
            // returned as the caller's decision.
            bool through = CallThrough(peer, room, player);
            if (through) { _joinedOk = true; }
            return through;
        }

        // Runs on every join rather than once.
        static bool OutdatedBlocks()
        {
            try
            {
                Bind();
                // It also does nothing without the popup method and both controller fields,
                // because Release could then neither close the popup nor reset the state.
                if (_reentering || HisSyncLive() || _popupComplete == null || _mncSelf == null || _mncState == null || !Outdated.BlocksJoin()) { return false; }
                // Release closes the popup and sets Wait, and returning true makes BeforeJoin
                // refuse the join.
                Release();
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static bool Release()
        {
            Boot();
            Bind();
            if (_popupComplete == null || _mncSelf == null || _mncState == null) { return false; }
            CompletePopup();
            object self = _mncSelf.GetValue(null);
            // SetValue needs a value of the field's own enum type, hence Enum.ToObject on that
            // type.
            if (self != null) { _mncState.SetValue(self, Enum.ToObject(_mncState.FieldType, StateWait)); }
            // Clearing the click means TickWedged will not act on this join again.
            _clickAt = 0f;
            return true;
        }

        static bool Hold(object peer, Hashtable room, Hashtable player)
        {
            try
            {
                Bind();
                // This returns before the click is stamped, so a re-entered join does not restart
                // the wedge timer.
                if (_reentering || _before == null || HisSyncLive()) { return false; }
                // Each fresh click starts a new wedge watch and drops any earlier hold state.
                _clickAt = Time.realtimeSinceStartup;
                _joinedOk = false;
                _armed = false;
                // With the gate off the click is still stamped, but TickWedged ignores it because
                // of its own gate check.
                if (Config.LoadoutGateMs <= 0) { return false; }
                // The join is held only while the browser flag is set. Otherwise it falls through
                // to CallThrough.
                if (!BrowserFetching()) { return false; }
                _room = room;
                _player = player;
                _heldSince = Time.realtimeSinceStartup;
                _armed = true;
                EnsureDriver();
                Note("browser still fetching, join held (deadline " + Config.LoadoutGateMs + " ms)");
                return true;
            }
            catch (Exception ex) { Note("gate off for this join: " + ex.Message); return false; }
        }

        static bool CallThrough(object peer, Hashtable room, Hashtable player)
        {
            // Without the foreign hook the join simply goes ahead.
            if (_before == null) { return true; }
            // The hook's return value decides the join. If the hook throws, the join goes ahead
            // anyway.
            try { return Convert.ToBoolean(_before.Invoke(null, new object[] { peer, room, player })); }
            catch (Exception ex) { Note("his hook threw, joining without the equipment sync: " + ex.Message); return true; }
        }

        public static void Tick()
        {
            // TickWedged runs after TickHeld on every call, whether or not a join is held.
            if (_armed) { TickHeld(); }
            TickWedged();
        }

        static void TickHeld()
        {
            try
            {
                // Measured in milliseconds. For example, with the join held at 5.0 s, a tick at
                // 5.8 s, a limit of 1500 and the flag still set, waited is 800 and the tick
                // returns.
                float waited = (Time.realtimeSinceStartup - _heldSince) * 1000f;
                bool stillFetching = BrowserFetching();
                bool timedOut = waited >= Config.LoadoutGateMs;
                if (stillFetching && !timedOut) { return; }
                // Re-entering over a lobby connection that did not come back is at best a
                // no-op, so only the deadline ends the wait then.
                if (!Connected())
                {
                    // When the flag clears but the lobby is not connected, the join keeps waiting.
                    // At the deadline it is dropped and the popup is closed.
                    if (!timedOut) { return; }
                    _armed = false;
                    _room = null;
                    _player = null;
                    Note("deadline passed after " + (int)waited + " ms and the lobby is not connected, join abandoned");
                    CompletePopup();
                    return;
                }
                // Disarming before ReEnter means the same parked join is never replayed twice,
                // even if ReEnter throws.
                _armed = false;
                Note(stillFetching
                    ? "deadline passed after " + (int)waited + " ms with the browser still fetching, passing the join through"
                    : "browser flag cleared after " + (int)waited + " ms, re-entering the join");
                ReEnter();
            }
            catch (Exception ex) { _armed = false; _room = null; _player = null; Note("held join failed: " + ex.Message); }
        }

        static void ReEnter()
        {
            // The parked values are taken and cleared first, so they are used at most once.
            Hashtable room = _room;
            Hashtable player = _player;
            _room = null;
            _player = null;
            object connection = _connectionOf != null ? _connectionOf.Invoke(null, null) : null;
            if (connection == null || _joinRoom == null || room == null || player == null)
            {
                Note("re-entry not possible, the lobby connection was not found");
                CompletePopup();
                return;
            }
            // The finally block clears the guard even when JoinRoom throws, so later joins are
            // gated again.
            _reentering = true;
            try { _joinRoom.Invoke(connection, new object[] { room, player }); }
            finally { _reentering = false; }
        }

        // A click that left the lobby controller on Connection with nothing behind it
        // is set back to Wait once the grace has passed and his sync is not running.
        // This runs after every hook, so hooks that must look at Connection before it
        // changes still get there first.
        static void TickWedged()
        {
            // Nothing happens while no click is watched, while a join is held, after a join
            // passed, or when the gate is off.
            if (_clickAt <= 0f || _armed || _joinedOk || Config.LoadoutGateMs <= 0) { return; }
            float elapsed = Time.realtimeSinceStartup - _clickAt;
            if (elapsed < UnwedgeGrace) { return; }
            if (elapsed > UnwedgeGiveUp) { _clickAt = 0f; return; }
            try
            {
                // While the foreign sync is pending, Connection is expected and is left alone.
                if (HisSyncLive()) { return; }
                object self = _mncSelf != null ? _mncSelf.GetValue(null) : null;
                if (self == null || _mncState == null) { return; }
                // Only Connection is reset. Any other state is left as it is and checked again
                // next tick.
                if (Convert.ToInt32(_mncState.GetValue(self)) != StateConnection) { return; }
                _clickAt = 0f;
                _mncState.SetValue(self, Enum.ToObject(_mncState.FieldType, StateWait));
                Note("his equipment sync was cancelled, lobby connection state Connection -> Wait");
            }
            catch (Exception ex) { _clickAt = 0f; Note("could not clear the lobby connection state: " + ex.Message); }
        }

        static bool HisSyncLive()
        {
            // A non-null pending value counts as the foreign sync being in flight.
            return _pending != null && _pending.GetValue(null) != null;
        }

        static bool BrowserFetching()
        {
            return _fetching != null && Convert.ToBoolean(_fetching.GetValue(null));
        }

        static bool Connected()
        {
            if (_connectionOf == null || _connectedOf == null) { return false; }
            object connection = _connectionOf.Invoke(null, null);
            // Connected is true only when both getters were bound, the connection exists, and its
            // getter reports true.
            return connection != null && Convert.ToBoolean(_connectedOf.Invoke(connection, null));
        }

        static void CompletePopup()
        {
            // Closing the popup is best effort, and any exception from it is swallowed.
            try { if (_popupComplete != null) { _popupComplete.Invoke(null, null); } }
            catch (Exception) { }
        }

        static void EnsureDriver()
        {
            // There is one driver per session. It is hidden, survives scene loads, and is created
            // only on the first hold.
            if (_driver != null) { return; }
            GameObject go = new GameObject("CCNetcode loadout gate");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _driver = go.AddComponent<LoadoutDriver>();
        }

        static void Boot()
        {
            if (_booted) { return; }
            // The flag is set before the calls, so a failing Config.Load or ClientLog.Install is
            // not retried.
            _booted = true;
            try { Config.Load(); ClientLog.Install(); } catch (Exception) { }
        }

        static void Bind()
        {
            if (_bound) { return; }
            // The flag is set first, so binding runs once even when nothing is found. Missing
            // members stay null for the session.
            _bound = true;
            Type loadout = Game.Foreign("CCTestLoadout.Runtime", "CCTestLoadout.Runtime");
            if (loadout != null)
            {
                MethodInfo[] all = loadout.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < all.Length; i++)
                {
                    // This takes the first static BeforeJoin with three parameters. The parameter
                    // types are not checked.
                    if (all[i].Name == "BeforeJoin" && all[i].GetParameters().Length == 3) { _before = all[i]; break; }
                }
                _pending = loadout.GetField("pending", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            Type region = Game.Foreign("DaldaRix.Runtime", "CCBattleBrowser.Runtime");
            if (region != null)
            {
                _fetching = region.GetField("testFetching", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            Type js = Game.Find("js");
            if (js != null)
            {
                _connectionOf = js.GetMethod("get_Connection", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _connectedOf = js.GetMethod("get_Connected", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _joinRoom = js.GetMethod("JoinRoom", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Hashtable), typeof(Hashtable) }, null);
            }
            BindController();
            Type popup = Game.Find("LoadingMapPopup");
            _popupComplete = popup != null ? popup.GetMethod("Complete", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) : null;
            // Only the first missing piece is logged. Every other null member still disables its
            // own check independently.
            if (_before == null) { Note("off, his BeforeJoin was not found"); return; }
            if (_pending == null) { Note("off, his pending field was not found"); return; }
            if (_fetching == null) { Note("off, the browser's fetching flag was not found"); return; }
            if (_joinRoom == null || _connectionOf == null) { Note("off, the lobby connection was not found"); return; }
            if (_mncState == null) { Note("half on, the lobby connection state was not found and cannot be cleared"); }
        }

        // Both fields are found by declared type rather than by name: the only static
        // field of the controller's own type, and the only instance enum the
        // controller itself declares.  More than one candidate is rejected.
        // Both found together or neither: the wedge cleaner working on the field alone
        // would have nothing to clear.
        static void BindController()
        {
            _mnc = Game.Find("MainNetworkController");
            if (_mnc == null) { return; }
            FieldInfo[] statics = _mnc.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < statics.Length; i++)
            {
                if (statics[i].FieldType == _mnc)
                {
                    // A second match clears the field and stops the loop. For example, with two
                    // static fields of the controller's type, the first is taken, the second nulls
                    // it, and the search ends.
                    _mncSelf = _mncSelf == null ? statics[i] : null;
                    if (_mncSelf == null) { break; }
                }
            }
            FieldInfo[] instance = _mnc.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < instance.Length; i++)
            {
                if (instance[i].FieldType.IsEnum && instance[i].FieldType.DeclaringType == _mnc)
                {
                    _mncState = _mncState == null ? instance[i] : null;
                    if (_mncState == null) { break; }
                }
            }
            if (_mncSelf == null || _mncState == null) { _mncSelf = null; _mncState = null; }
        }

        static void Note(string text)
        {
            Debug.LogWarning("[CCNetcode] loadout gate: " + text);
        }

        public static string Report()
        {
            // Reading the report also performs the one-time binding.
            Bind();
            return "loadout gate: "
                + (Config.LoadoutGateMs > 0 ? Config.LoadoutGateMs + " ms" : "off")
                + " his_hook=" + (_before != null ? "found" : "MISSING")
                + " his_pending=" + (_pending != null ? (HisSyncLive() ? "running" : "idle") : "MISSING")
                + " browser_flag=" + (_fetching != null ? (BrowserFetching() ? "fetching" : "clear") : "MISSING")
                + " join=" + (_joinRoom != null ? "found" : "MISSING")
                + " lobby_state=" + (_mncState != null ? "found" : "MISSING")
                + " | held=" + (_armed ? "yes" : "no")
                + " last_join_ok=" + (_joinedOk ? "yes" : "no");
        }
    }

    /// <summary>
    /// Each frame it forwards to Loadout.Tick, which drives both the held-join check and the wedge
    /// cleaner.
    /// </summary>
    public sealed class LoadoutDriver : MonoBehaviour
    {
        void Update()
        {
            Loadout.Tick();
        }
    }
}

/*
 * Tracks, per remote account, which lead and trail marks the local player should see, and writes
 * them onto the game's scoreboard rows and combatant objects through reflection. Message turns
 * event 156 into bit changes through Change, which updates two tables: _marks holds what the round
 * should show, and _pending holds what has not yet been written. Apply writes the pending bits and
 * drops each one that lands, while Tick retries Apply at most every RetrySeconds. OnEvent either
 * queues the kept marks again or wipes them for a new round. Bind resolves the game members once,
 * and until it succeeds and a manager exists, work stays pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace CCNetcodeRuntime
{
    // Client marks for who leads or trails whom. Event 156 names two
    // players by account id. When one of them is the local player, the
    // other gets a scoreboard row flag and, for a leader, the icon on the
    // combatant objects the game already owns.
    //
    // 156 can arrive before the game creates its manager, so the work waits
    // in a pending table and Tick tries again. A message that names the same
    // account twice, or no valid accounts, is ignored.
    //
    // Event 91 opens each round. A new round takes the previous round's
    // marks off every combatant.
    public static class Domination
    {
        /// <summary>
        /// Message returns false for any kind other than these two, and true for both of them, even
        /// when the message is ignored.
        /// </summary>
        private const int KindDomination = 2;
        private const int KindRevenge    = 3;
        private const int GameStateCode  = 84;
        private const int RoundStartCode = 91;
        /// <summary>
        /// Key under which events 84 and 91 carry the round start time.
        /// </summary>
        private const byte RoundStartKey = 95;

        /// <summary>
        /// The three flags are bits kept together in one int per account, so a leader is stored as
        /// 3 and a trailing player as 4.
        /// </summary>
        private const int Nemesis = 1;  // scoreboard row flag for the leader
        private const int Icon    = 2;  // icon on the leader's bodies
        private const int Victim  = 4;  // scoreboard row flag for the one who trails

        // Pending marks are retried at most once every quarter second.
        private const float RetrySeconds = 0.25f;
        /// <summary>
        /// Used for every lookup in Bind, so private and static members are found as well.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Kept for the whole round so that a repeated event 91 can queue the marks again; Store
        /// removes entries that reach zero.
        /// </summary>
        private static readonly Dictionary<int, int> _marks = new Dictionary<int, int>();
        /// <summary>
        /// Bits not yet written to the game; Apply removes each bit once it is set.
        /// </summary>
        private static readonly Dictionary<int, int> _pending = new Dictionary<int, int>();
        /// <summary>
        /// Scratch copy of the _pending keys, so Apply can change _pending while it walks them.
        /// </summary>
        private static readonly List<int> _accounts = new List<int>();
        /// <summary>
        /// Zero means no start is known, and a start of zero never counts as the same round.
        /// </summary>
        private static long _roundStart;
        /// <summary>
        /// Value of realtimeSinceStartup before which Tick will not retry; zero lets the next Tick
        /// try at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Set after the first Bind attempt, so the lookup runs once even when it fails; _ready
        /// holds its result.
        /// </summary>
        private static bool _bound;
        private static bool _ready;
        private static bool _warned;

        /// <summary>
        /// Filled by Bind and only used when _ready is true.
        /// </summary>
        private static MethodInfo _instance;
        private static MethodInfo _board;
        private static MethodInfo _authId;
        private static MethodInfo _isDead;
        private static MethodInfo _setDominator;
        private static MethodInfo _hasRow;
        private static MethodInfo _row;
        private static FieldInfo _players;
        private static FieldInfo _local;
        private static FieldInfo _dominator;
        private static FieldInfo _info;
        private static FieldInfo _nemesis;
        private static FieldInfo _victim;

        // Forgets all marks and the round start, so the next event 91
        // counts as a new round.
        public static void Reset()
        {
            // _bound and _ready are left as they are, so Bind does not run again.
            _marks.Clear();
            _pending.Clear();
            _roundStart = 0;
            _next = 0;
            // Lets the next problem be logged again.
            _warned = false;
        }

        // Both accounts must be present and different, and the local account
        // known. Kind 2 means data[2] leads data[3]; kind 3 means data[2]
        // took revenge on data[3].
        public static bool Message(int kind, Hashtable data)
        {
            if (kind != KindDomination && kind != KindRevenge) return false;

            try
            {
                // A missing key or an unusable value gives 0, which the check below rejects.
                int first = Int(data, 2);
                int second = Int(data, 3);
                int self = Self();
                // For example, accounts 12/12, or an unknown local account (0), are logged and
                // ignored.
                if (first <= 0 || second <= 0 || first == second || self <= 0)
                {
                    Warn("event 156 kind " + kind + " left alone, accounts " + first + "/" + second + ", own " + self);
                    return true;
                }

                if (kind == KindDomination)
                {
                    // If the other account leads the local player, it gets the leader flags and
                    // loses Victim. If the local player leads, the other account gets Victim and
                    // loses both leader bits. When neither account is local, nothing changes, but
                    // Apply still runs.
                    if (second == self) { Change(first, Nemesis | Icon, Victim); }
                    else if (first == self) { Change(second, Victim, Nemesis | Icon); }
                }
                else
                {
                    // Local revenge on the other account removes its leader flags. If the other
                    // account took revenge on the local player, it loses Victim. Neither case adds
                    // a bit.
                    if (first == self) { Change(second, 0, Nemesis | Icon); }
                    else if (second == self) { Change(first, 0, Victim); }
                }
                // Writes the added bits now if the manager exists; otherwise they wait in _pending
                // for Tick.
                Apply();
            }
            catch (Exception ex)
            {
                Warn(Cause(ex));
            }
            return true;
        }

        // Event 84 records the round's start time. An event 91 with the same
        // start time queues every kept mark again; any other start time is a
        // new round and clears what the last round left.
        public static void OnEvent(int code, Hashtable data)
        {
            switch (code)
            {
                case GameStateCode:
                case RoundStartCode:
                    try
                    {
                        // A missing key or another value type gives 0.
                        long start = Long(data, RoundStartKey);
                        // Event 84 only records the start time and leaves the marks alone.
                        if (code == GameStateCode) { _roundStart = start; }
                        else if (start != 0 && start == _roundStart)
                        {
                            // Same round: each kept mark is ORed into pending so that it is
                            // written again, for example _marks {7:3} with an empty _pending gives
                            // _pending {7:3}.
                            foreach (KeyValuePair<int, int> mark in _marks)
                            {
                                int waiting;
                                _pending.TryGetValue(mark.Key, out waiting);
                                _pending[mark.Key] = waiting | mark.Value;
                            }
                            // Lets the next Tick apply the marks at once instead of after up to a
                            // quarter second.
                            _next = 0;
                        }
                        else
                        {
                            // Also taken when the start is 0, so a 91 without a start time always
                            // clears.
                            _roundStart = start;
                            _marks.Clear();
                            _pending.Clear();
                            // Only the icons on bodies are cleared here; row flags are not
                            // touched.
                            ClearIcons();
                        }
                    }
                    catch (Exception ex)
                    {
                        Warn(Cause(ex));
                    }
                    break;
            }
        }

        public static void Tick()
        {
            // With nothing waiting, the clock is not read.
            if (_pending.Count == 0) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < _next) return;
            // For example, a try at 10.0 blocks retries until 10.25.
            _next = now + RetrySeconds;
            // Apply catches errors for each account itself. An error that escapes it, such as one
            // from the manager or the board getter, drops all pending work.
            try { Apply(); }
            catch (Exception ex) { _pending.Clear(); Warn(Cause(ex)); }
        }

        /// <summary>
        /// Adds put and removes take in both tables, and take wins for a bit that is in both. Only
        /// the removed bits are undone on the game objects here; added bits are left for Apply.
        /// </summary>
        private static void Change(int account, int put, int take)
        {
            int marked;
            _marks.TryGetValue(account, out marked);
            int waiting;
            _pending.TryGetValue(account, out waiting);

            // For example, marked 4, put 3, take 4 gives (4|3)&~4 = 3.
            Store(_marks, account, (marked | put) & ~take);
            Store(_pending, account, (waiting | put) & ~take);
            if (take == 0) return;

            object manager = Manager();
            // With no manager there are no rows or bodies to clear.
            if (manager == null) return;

            // The board getter is static, so it is invoked with a null target.
            object row = Row(_board.Invoke(null, null), account);
            if (row != null)
            {
                if ((take & Nemesis) != 0) _nemesis.SetValue(row, false);
                if ((take & Victim) != 0) _victim.SetValue(row, false);
            }
            if ((take & Icon) != 0) Bodies(manager, account, false);
        }

        private static void Store(Dictionary<int, int> map, int account, int bits)
        {
            // Dropping zero entries keeps both tables limited to accounts that still have marks or
            // work.
            if (bits == 0) { map.Remove(account); return; }
            map[account] = bits;
        }

        private static void Apply()
        {
            if (_pending.Count == 0) return;
            object manager = Manager();
            if (manager == null) return;
            // The board may be null; Row then returns null, and the row flags stay pending.
            object board = _board.Invoke(null, null);

            _accounts.Clear();
            _accounts.AddRange(_pending.Keys);
            for (int i = 0; i < _accounts.Count; i++)
            {
                int account = _accounts[i];
                int want = _pending[account];
                try
                {
                    // The row is only looked up when a row flag is wanted.
                    object row = (want & (Nemesis | Victim)) != 0 ? Row(board, account) : null;
                    if (row != null)
                    {
                        if ((want & Nemesis) != 0) _nemesis.SetValue(row, true);
                        if ((want & Victim) != 0) _victim.SetValue(row, true);
                        // Both row bits are cleared together once a row exists, because each
                        // wanted one was just set.
                        want &= ~(Nemesis | Victim);
                    }
                    // The icon stays pending until a body of that account exists in Players.
                    if ((want & Icon) != 0 && Bodies(manager, account, true)) want &= ~Icon;
                }
                catch (Exception ex)
                {
                    // An error drops only this account's remaining bits; the other accounts carry
                    // on.
                    want = 0;
                    Warn(Cause(ex));
                }
                // Removes the account once nothing is left to do.
                Store(_pending, account, want);
            }
        }

        // Takes the icon off every remote body when a new round starts.
        private static void ClearIcons()
        {
            object manager = Manager();
            IDictionary players = manager != null ? _players.GetValue(manager) as IDictionary : null;
            if (players == null) return;
            object local = _local.GetValue(manager);
            foreach (object body in players.Values)
            {
                // The cast to UnityEngine.Object uses Unity's equality, so nulls, destroyed
                // objects and non-Unity values are skipped, along with the local player.
                if (body as UnityEngine.Object == null || object.ReferenceEquals(body, local)) continue;
                Mark(body, false);
            }
        }

        // Turns the icon on or off for every remote body owned by the
        // account. The local player is skipped. Returns whether any body
        // was found.
        private static bool Bodies(object manager, int account, bool on)
        {
            IDictionary players = _players.GetValue(manager) as IDictionary;
            if (players == null) return false;
            object local = _local.GetValue(manager);
            bool found = false;
            foreach (object body in players.Values)
            {
                if (body as UnityEngine.Object == null || object.ReferenceEquals(body, local)) continue;
                // Compares the body's AuthID getter result with the account.
                if ((int)_authId.Invoke(body, null) != account) continue;
                Mark(body, on);
                found = true;
            }
            return found;
        }

        // The setter is used when the body has its info object, unless the
        // body is dead and the icon is being turned on; otherwise only the
        // backing field changes.
        private static void Mark(object body, bool on)
        {
            // Nothing to do when the field already holds the wanted state.
            if ((bool)_dominator.GetValue(body) == on) return;
            bool visible = !(bool)_isDead.Invoke(body, null);
            // For example, turning the icon on for a dead body writes only the field. Turning it
            // off uses the setter whenever the info object exists.
            if (_info.GetValue(body) as UnityEngine.Object != null && (visible || !on))
            {
                _setDominator.Invoke(body, new object[] { on });
                return;
            }
            _dominator.SetValue(body, on);
        }

        private static object Row(object board, int account)
        {
            if (board == null) return null;
            object[] args = { account };
            // ContainsUser is checked first, so an account with no row gives null instead of
            // calling the indexer.
            return (bool)_hasRow.Invoke(board, args) ? _row.Invoke(board, args) : null;
        }

        private static object Manager()
        {
            if (!Bind()) return null;
            object manager = _instance.Invoke(null, null);
            // Unity's equality also treats a destroyed manager as missing.
            return manager as UnityEngine.Object != null ? manager : null;
        }

        private static int Self()
        {
            // The manager's local player is only consulted when Perm gives no positive id; 0 means
            // unknown.
            int account = Perm.SelfAuthId();
            if (account > 0) return account;
            object manager = Manager();
            object local = manager != null ? _local.GetValue(manager) : null;
            if (local as UnityEngine.Object == null) return 0;
            return (int)_authId.Invoke(local, null);
        }

        private static int Int(Hashtable data, int key)
        {
            if (data == null) return 0;
            // The int key is tried before the byte key, because a boxed int and a boxed byte of
            // the same value are different Hashtable keys.
            object value = data.ContainsKey(key) ? data[key]
                : data.ContainsKey((byte)key) ? data[(byte)key] : null;
            if (value is int) return (int)value;
            if (value is short) return (short)value;
            if (value is byte) return (byte)value;
            // A long is only accepted from 1 to int.MaxValue, so 5000000000 gives 0.
            if (value is long && (long)value > 0 && (long)value <= int.MaxValue) return (int)(long)value;
            return 0;
        }

        private static long Long(Hashtable data, byte key)
        {
            // Only the byte key is tried here.
            object value = data != null && data.ContainsKey(key) ? data[key] : null;
            if (value is long) return (long)value;
            if (value is int) return (int)value;
            return 0;
        }

        private static bool Bind()
        {
            if (_bound) return _ready;
            _bound = true;
            Type managerType = Game.Find("PlayerManager");
            Type playerType = Game.Find("CombatPlayer");
            Type boardType = Game.Find("ff");
            Type rowType = Game.Find("kq");
            if (managerType != null && playerType != null && boardType != null && rowType != null)
            {
                // Property accessors are looked up by their get_ and set_ names with exact
                // parameter lists.
                _instance = managerType.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null);
                _board = managerType.GetMethod("get_GameScore", Any, null, Type.EmptyTypes, null);
                _players = managerType.GetField("Players", Any);
                _local = managerType.GetField("LocalPlayer", Any);
                _authId = playerType.GetMethod("get_AuthID", Any, null, Type.EmptyTypes, null);
                _isDead = playerType.GetMethod("get_IsDead", Any, null, Type.EmptyTypes, null);
                _setDominator = playerType.GetMethod("set_IsDominator", Any, null, new Type[] { typeof(bool) }, null);
                _dominator = playerType.GetField("sc", Any);
                _info = playerType.GetField("sa", Any);
                _hasRow = boardType.GetMethod("ContainsUser", Any, null, new Type[] { typeof(int) }, null);
                _row = boardType.GetMethod("get_Item", Any, null, new Type[] { typeof(int) }, null);
                _nemesis = rowType.GetField("cov", Any);
                _victim = rowType.GetField("cou", Any);
            }
            // Every handle must exist, and the three fields must be bool, so that the (bool) casts
            // and the SetValue calls with bools elsewhere hold.
            _ready = _instance != null && _board != null && _players != null && _local != null
                && _authId != null && _isDead != null && _setDominator != null
                && _dominator != null && _dominator.FieldType == typeof(bool)
                && _info != null && _hasRow != null && _row != null
                && _nemesis != null && _nemesis.FieldType == typeof(bool)
                && _victim != null && _victim.FieldType == typeof(bool);
            // Logged at most once, because _bound stops further attempts.
            if (!_ready) UnityEngine.Debug.LogWarning("[CCNetcode] domination: PlayerManager, CombatPlayer or score row members not found, the marks stay the stock ones");
            return _ready;
        }

        private static void Warn(string text)
        {
            if (_warned) return;
            _warned = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] domination: " + text);
        }

        private static string Cause(Exception ex)
        {
            // Method.Invoke wraps errors in TargetInvocationException, so the inner error is
            // reported, for example "NullReferenceException: message".
            Exception root = ex is TargetInvocationException && ex.InnerException != null
                ? ex.InnerException : ex;
            return root.GetType().Name + ": " + root.Message;
        }
    }
}

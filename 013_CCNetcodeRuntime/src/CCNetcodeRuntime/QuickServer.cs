using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>The quick-battle button with a server pick on the level. A press picks the server
    /// picked before when its band still holds the player's level, else the server the level test
    /// chooses from the list, sets the quick map and mode and connects to it. The press is then
    /// followed: its connect must begin in time (longer on a tester-lease build), and its room list
    /// turns the quick-join on. Presses while one is under way, while a friend's room is joined or
    /// while a tester lease is fetched are dropped with the game's own notice.</summary>
    public static class QuickServer
    {
        public const int LeaseLifeMs = 35000;  /* how long a press on a lease build waits for its connect */
        public const int JoinLifeMs = 20000;   /* how long a press waits for its full target answer */
        public const int DoubleClickMs = 1500; /* a repeated press this soon gets no busy notice */
        public const int NoticeGapMs = 3000;   /* no second busy notice in a burst of presses */
        const int RoomListEvent = 86;   /* ROOM_LIST arrived */
        const int RefusalEvent = 82;    /* REFUSAL arrived */
        const string BusyRu = "Подключение к серверу уже идёт, подождите.";
        const string BusyEn = "Already connecting to a server, please wait.";
        const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        static bool _bound;             /* the binding ran once: the register call and its logs are once per session */
        static bool _failed;
        static bool _noticesReady;      /* the stock notice shapes bound: the busy notice is optional */
        static bool _warned;

        static bool _leaseBuild;        /* the build target is not main: the tester lease applies */
        static FieldInfo _current;      /* kx.crj: the current server entry */
        static FieldInfo _fetching;     /* the browser's tester-lease flag: true while a lease is fetched */
        static MethodInfo _serverList;  /* get_ServerList */
        static MethodInfo _connect;     /* kx.Connect(row) */
        static MethodInfo _getQuick;    /* QuickConnect */
        static MethodInfo _setQuick;
        static MethodInfo _friendRoom;  /* FriendRoomName: a non-empty value is the join into a friend's room */
        static MethodInfo _friendReset;
        static MethodInfo _setQuickMap; /* the quick map and its mode */
        static MethodInfo _setQuickMode;
        static MethodInfo _connection;  /* the game's connection getter */
        static MethodInfo _connected;   /* the connection's Connected */
        static MethodInfo _level;       /* the player's level */
        static MethodInfo _rowMin;      /* the row's level band */
        static MethodInfo _rowMax;
        static MethodInfo _rowRefreshed; /* the row's IsRefreshed */
        static MethodInfo _rowActive;    /* the row's IsActive */
        static MethodInfo _rowHost;      /* the row's Host */
        static MethodInfo _rowPorts;     /* the row's Ports: the first one must be set */
        static MethodInfo _rowName;      /* the row's Name, for the logs */
        static MethodInfo _stockNotice;  /* the game's own notice by reason and type */
        static MethodInfo _addNotice;    /* the window display queue */
        static MethodInfo _text;         /* the stock resource reader */
        static ConstructorInfo _notice;  /* the stock notice record */
        static object _noServers;        /* NO_AVAILABLE_SERVERS, by name */
        static object _serverConnect;    /* SERVER_CONNECT */
        static object _attention;        /* NOTIFICATION */
        static Type _modeType;           /* the quick map mode enum */
        static object _target;           /* the server the open press connects to; null once its answer is taken */
        static int _armedAt;             /* when the open press was made, for the double-click guard */
        static int _begunAt;             /* when its connect began, for the wait on its target answer */
        static int _toldAt;              /* when its busy notice went out, for the repeat-free burst */
        static int _friendAt;            /* when a friend's room join was seen, for its lifetime */
        static bool _begun;              /* OnConnect seen for the target */
        static bool _lease;              /* the press was armed on a lease build: LeaseLifeMs to begin */
        static bool _told;               /* a busy notice went out within the NoticeGapMs burst */
        static bool _byLevel;            /* the target was picked by the level test, not the settled-on slot */
        static bool _friendAsked;
        static object _auto;

        /// <summary>The press's chooser. The server picked before when it is usable and its band
        /// holds the level, else the server the level test chooses. Returns false for the stock
        /// press to stand.</summary>
        public static bool Press(object host, string map, int mode)
        {
            if (_failed) { return false; }
            object target = null;
            try
            {
                if (!Bind()) { return false; }
                int now = Environment.TickCount;
                string expire = Expire(now, LeaseState() != 0);
                if (expire != null) { Debug.Log("[CCNetcode] quick battle: the last press " + expire); }
                if (Waiting(now))
                {
                    Busy(now, "one is under way", true); return true;
                }
                if (FriendUnderWay(now, "at a press"))
                {
                    Busy(now, "a friend's room is joined", false); return true;
                }
                if (Connected()) { return false; }
                if (LeaseState() == 1) { Busy(now, "a tester lease is being fetched", false); return true; }
                int level = Convert.ToInt32(_level.Invoke(null, null));
                object d = _current.GetValue(null);
                bool mine = PickedBefore(d) && Usable(d) && Staff.Row(Below(d, level));
                target = mine ? d : AutoServer(level);
                if (target == null)
                {
                    Debug.Log("[CCNetcode] quick battle: no server of the list admits level " + level);
                    Notice(_noServers);
                    return true;
                }
                _setQuickMap.Invoke(null, new object[] { map ?? string.Empty });
                _setQuickMode.Invoke(null, new object[] { Enum.ToObject(_modeType, mode) });
                Arm(target, now, _leaseBuild);
                _byLevel = !mine;
                Debug.Log("[CCNetcode] quick battle: no server in use, " + (mine ? "the one picked before" : "by level " + level) + ": " + Name(target));
            }
            catch (Exception e) { _target = null; Off(e); return false; }
            try { _connect.Invoke(null, new object[] { target }); }
            catch (Exception e)
            {
                Exception thrown = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                _target = null; /* its connect did not begin: no join wait after the failure */
                Debug.LogWarning("[CCNetcode] quick battle: the server connect threw, the press is dropped ("
                    + thrown.GetType().Name + ": " + thrown.Message + ")");
                return true;
            }
            if (_target != null && !_begun && (!_lease || LeaseState() == 0))
            {
                _target = null;
                Debug.Log("[CCNetcode] quick battle: the connect to " + Name(target) + " did not begin"
                    + (_lease ? " and no tester lease is fetched for it" : "") + ", the press is dropped");
            }
            return true;
        }

        /// <summary>kx.OnConnect's handler: marks the press's connect as begun or drops a press
        /// whose connect went elsewhere or too late, and tracks the server picked by level.</summary>
        public static void OnServerConnect(object server)
        {
            if (_failed) { return; }
            try
            {
                int now = Environment.TickCount;
                bool mine = _target != null && object.ReferenceEquals(server, _target);
                string lost = Began(server, now);
                if (lost != null) { Debug.Log("[CCNetcode] quick battle: the press is dropped, " + lost); }
                bool friend = FriendUnderWay(now, "at a server connect");
                Track(server, mine ? _byLevel : friend);
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>The lobby codes: ROOM_LIST (86) is the answer a pressed battle waits for and
        /// turns the quick-join on; REFUSAL (82) drops the press. Every other code passes by.</summary>
        public static void OnLobbyEvent(int code)
        {
            if (_failed || !_bound || (code != RoomListEvent && code != RefusalEvent)) { return; }
            try
            {
                object mine = _target;
                if (code == RefusalEvent)
                {
                    if (Refused()) { Debug.Log("[CCNetcode] quick battle: " + Name(mine) + " refused (event 82), the press is dropped"); }
                    return;
                }
                int now = Environment.TickCount;
                FriendUnderWay(now, "at a room list");
                if (mine == null) { return; }   /* a list out of our own connect */
                bool join;
                string lost = RoomList(_current.GetValue(null), (bool)_getQuick.Invoke(null, null), now, out join);
                if (!join)
                {
                    if (lost != null) { Debug.Log("[CCNetcode] quick battle: a room list, the press is dropped: " + lost); }
                    return;
                }
                _setQuick.Invoke(null, new object[] { true });
                Debug.Log("[CCNetcode] quick battle: " + Name(mine) + " sent its rooms, the join picks one");
            }
            catch (Exception e) { _target = null; Warn(e); }
        }

        /// <summary>A friend's room join was announced: it is noted unless one is already under way.</summary>
        public static void OnFriendJoin()
        {
            if (_failed) { return; }
            try
            {
                if (!Bind()) { return; }
                int now = Environment.TickCount;
                if (!FriendUnderWay(now, "at a friend's room join")) { FriendJoin(now); }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>True while a friend's room join stands within its lifetime; otherwise a left-over
        /// quick-join flag or friend's room name is reset and logged.</summary>
        private static bool FriendUnderWay(int now, string where)
        {
            bool flag = (bool)_getQuick.Invoke(null, null);
            bool named = !string.IsNullOrEmpty(_friendRoom.Invoke(null, null) as string);
            if (flag && named && FriendLive(now, _leaseBuild)) { return true; }
            if (flag || named)
            {
                _friendReset.Invoke(null, null);
                Debug.Log("[CCNetcode] quick battle: " + (flag && named ? "a friend's room join past "
                    + Life(_leaseBuild) + " ms" : flag ? "a stale quick-join flag" : "a friend's room name without the flag")
                    + " cleared " + where);
            }
            _friendAsked = false;
            return false;
        }

        /// <summary>The level's server: among the usable rows whose band holds it, a row that is
        /// not down first, then one whose ceiling is above the level, then the lowest ceiling,
        /// earliest row on a tie. -1 when none.</summary>
        public static int ChooseServer(int level, int[] min, int[] max, bool[] usable, bool[] down)
        {
            int pick = -1;
            for (int i = 0; i < min.Length; i++)
            {
                if (!usable[i]) { continue; }
                if (min[i] > 0 && level < min[i]) { continue; }
                if (max[i] >= 0 && level > max[i]) { continue; }
                if (pick < 0 || Before(i, pick, level, max, down)) { pick = i; }
            }
            return pick;
        }

        static bool Before(int a, int b, int level, int[] max, bool[] down)
        {
            if (down[a] != down[b]) { return !down[a]; }
            bool ca = max[a] >= 0 && level >= max[a];
            bool cb = max[b] >= 0 && level >= max[b];
            if (ca != cb) { return !ca; }
            long ui = max[a] < 0 ? long.MaxValue : max[a];
            long uj = max[b] < 0 ? long.MaxValue : max[b];
            return !ca && ui < uj;
        }

        public static void Arm(object target, int now, bool lease)
        {
            _target = target; _armedAt = now; _begun = false; _lease = lease;
        }
        public static bool Waiting(int now)
        {
            if (_target == null || !Within(now, _armedAt, Life(_lease))) { return false; }
            return !_begun || Within(now, _begunAt, JoinLifeMs);
        }
        /// <summary>Drops the open press when its time ran out, or when on a lease build its connect
        /// has not begun and no lease is fetched any more. Returns why, or null when it stands.</summary>
        public static string Expire(int now, bool leaseFetching)
        {
            if (_target == null) { return null; }
            bool warm = Waiting(now);
            if (warm && (_begun || !_lease || leaseFetching)) { return null; }
            _target = null;
            return warm ? "had its tester lease refused, its connect never began"
                : !_begun ? "never began its connect within " + Life(_lease) + " ms"
                : "had no room list in time";
        }
        /// <summary>A server connected: the press's own connect in time marks it begun, anything else
        /// drops the press. Returns why it was dropped, or null.</summary>
        public static string Began(object server, int now)
        {
            if (_target == null) { return null; }
            bool mine = object.ReferenceEquals(server, _target);
            if (mine && Waiting(now)) { if (!_begun) { _begun = true; _begunAt = now; } return null; }
            _target = null;
            return !mine ? "another server connected" : !_begun ? "its connect began too late"
                : "its server connected again past the press's time";
        }

        public static void FriendJoin(int now)
        {
            _friendAsked = true; _friendAt = now;
        }
        public static bool FriendLive(int now, bool lease)
        {
            return _friendAsked && Within(now, _friendAt, Life(lease));
        }
        /// <summary>Remembers the server a level pick connected to; a connect to another one forgets it.</summary>
        public static void Track(object server, bool auto)
        {
            if (auto) { _auto = server; return; }
            if (!object.ReferenceEquals(server, _auto)) { _auto = null; }
        }
        public static bool PickedBefore(object current) { return current != null && !object.ReferenceEquals(current, _auto); }
        static int Life(bool lease) { return lease ? LeaseLifeMs : JoinLifeMs; }

        /// <summary>ROOM_LIST's chooser: the join runs only for the target's own list within its
        /// time and without a stock join. Clears the target when it takes the list; returns why
        /// the press was dropped, or null.</summary>
        public static string RoomList(object current, bool quickFlag, int now, out bool join)
        {
            join = false;
            if (_target == null || !_begun) { return null; }
            object mine = _target; bool alive = Waiting(now); _target = null;
            if (!alive) { return "too late"; }
            if (!object.ReferenceEquals(current, mine)) { return "another server is in use"; }
            if (quickFlag) { return "a stock join owns it"; }
            join = true; return null;
        }
        /// <summary>REFUSAL's chooser: a begun press is dropped at once.</summary>
        public static bool Refused()
        {
            if (_target == null || !_begun) { return false; }
            _target = null; return true;
        }
        static bool Within(int now, int since, int life)
        {
            int age = now - since;
            return age >= 0 && age <= life;
        }

        /* ---- the reflected reads ---- */

        static object AutoServer(int level)
        {
            List<object> rows = new List<object>();
            if (_serverList.Invoke(null, null) is System.Collections.IEnumerable all)
            {
                foreach (object e in all) { if (e != null) { rows.Add(e); } }
            }
            int count = rows.Count;
            int[] min = new int[count], max = new int[count];
            bool[] usable = new bool[count], down = new bool[count];
            for (int i = 0; i < count; i++)
            {
                object e = rows[i];
                min[i] = Convert.ToInt32(_rowMin.Invoke(e, null)); max[i] = Convert.ToInt32(_rowMax.Invoke(e, null));
                usable[i] = Usable(e);
                down[i] = (bool)_rowRefreshed.Invoke(e, null) && !(bool)_rowActive.Invoke(e, null);
            }
            int pick = ChooseServer(level, min, max, usable, down);
            return pick < 0 ? null : rows[pick];
        }

        static bool Usable(object row)
        {
            int[] ports = _rowPorts.Invoke(row, null) as int[];
            return !string.IsNullOrEmpty(_rowHost.Invoke(row, null) as string) && ports != null && ports.Length > 0 && ports[0] > 0;
        }
        static bool Below(object row, int level)
        {
            int max = Convert.ToInt32(_rowMax.Invoke(row, null));
            return max < 0 || level <= max;
        }
        static bool Connected()
        {
            object conn = _connection.Invoke(null, null);
            return conn != null && (bool)_connected.Invoke(conn, null);
        }
        static string Name(object row)
        {
            try { return _rowName.Invoke(row, null) as string ?? "?"; }
            catch (Exception) { return "?"; }
        }

        /* ---- the notices: the game's own row shapes and resources ---- */

        static void Busy(int now, string what, bool press)
        {
            Debug.Log("[CCNetcode] quick battle: a press while " + what + ", dropped");
            if (press && Within(now, _armedAt, DoubleClickMs)) { return; }
            if (_told && Within(now, _toldAt, NoticeGapMs)) { return; }
            _told = true; _toldAt = now;
            if (!_noticesReady) { return; }
            try
            {
                string attention = (string)_text.Invoke(null, new object[] { "Attention!" });
                _addNotice.Invoke(null, new object[] { _notice.Invoke(new object[] { _attention, attention, Cyrillic(attention) ? BusyRu : BusyEn }) });
            }
            catch (Exception e) { Warn(e); }
        }
        static void Notice(object reason)
        {
            if (!_noticesReady) { return; }
            try { _stockNotice.Invoke(null, new object[] { reason, _serverConnect }); }
            catch (Exception e) { Warn(e); }
        }
        static bool Cyrillic(string text)
        {
            if (text == null) { return false; }
            for (int i = 0; i < text.Length; i++) { if (text[i] >= '\u0400' && text[i] <= '\u04FF') { return true; } }
            return false;
        }

        /* ---- the binding ---- */

        /// <summary>The browser's tester-lease flag: 0 off the lease build or while no lease is
        /// fetched, 1 while one is fetched, -1 when the flag is not readable.</summary>
        static int LeaseState()
        {
            if (!_leaseBuild) { return 0; }
            if (_fetching == null) { return -1; }
            try { return (bool)_fetching.GetValue(null) ? 1 : 0; }
            catch (Exception) { return -1; }
        }

        /// <summary>Binds kx's server list, the rows and the account, registers the OnConnect
        /// handler and binds the notices. False on any missing member: the stock button is
        /// untouched and the server pick is off for the session.</summary>
        static bool Bind()
        {
            if (_bound) { return !_failed; }
            _bound = true;
            _leaseBuild = RelayList.BuildTarget() != "main";
            Type kx = Game.Find("kx"), row = Game.Find("ku"), fine = Game.Find("js"), lb = Game.Find("ie"), app = Game.Find("ii");
            Type conn = kx != null ? kx.GetNestedType("a", BindingFlags.Public | BindingFlags.NonPublic) : null;
            _modeType = app != null ? app.GetNestedType("a", BindingFlags.Public | BindingFlags.NonPublic) : null;
            MethodInfo hook = null;
            if (kx != null && row != null)
            {
                _current = kx.GetField("crj", Static);
                _serverList = kx.GetMethod("get_ServerList", Static, null, Type.EmptyTypes, null);
                _connect = kx.GetMethod("Connect", Static, null, new Type[] { row }, null);
                _getQuick = kx.GetMethod("get_QuickConnect", Static, null, Type.EmptyTypes, null);
                _setQuick = kx.GetMethod("set_QuickConnect", Static, null, new Type[] { typeof(bool) }, null);
                _friendRoom = kx.GetMethod("get_FriendRoomName", Static, null, Type.EmptyTypes, null);
                _friendReset = kx.GetMethod("FriendConnectReset", Static, null, Type.EmptyTypes, null);
                _setQuickMap = kx.GetMethod("set_QuickMapSystemName", Static, null, new Type[] { typeof(string) }, null);
                if (_modeType != null) { _setQuickMode = kx.GetMethod("set_QuickMapMode", Static, null, new Type[] { _modeType }, null); }
                if (conn != null) { hook = kx.GetMethod("add_OnConnect", Static, null, new Type[] { conn }, null); }
                _rowMin = row.GetMethod("get_LevelMin", Instance, null, Type.EmptyTypes, null);
                _rowMax = row.GetMethod("get_LevelMax", Instance, null, Type.EmptyTypes, null);
                _rowRefreshed = row.GetMethod("get_IsRefreshed", Instance, null, Type.EmptyTypes, null);
                _rowActive = row.GetMethod("get_IsActive", Instance, null, Type.EmptyTypes, null);
                _rowHost = row.GetMethod("get_Host", Instance, null, Type.EmptyTypes, null);
                _rowPorts = row.GetMethod("get_Ports", Instance, null, Type.EmptyTypes, null);
                _rowName = row.GetMethod("get_Name", Instance, null, Type.EmptyTypes, null);
            }
            if (fine != null)
            {
                _connection = fine.GetMethod("get_Connection", Static, null, Type.EmptyTypes, null);
                if (_connection != null) { _connected = _connection.ReturnType.GetMethod("get_Connected", Instance, null, Type.EmptyTypes, null); }
            }
            if (lb != null) { _level = lb.GetMethod("get_Level", Static, null, Type.EmptyTypes, null); }
            object[] bound = new object[] { _current, _serverList, _connect, _getQuick, _setQuick, _friendRoom, _friendReset,
                _setQuickMap, _setQuickMode, hook, _rowMin, _rowMax, _rowRefreshed, _rowActive, _rowHost, _rowPorts, _rowName,
                _connection, _connected, _level };
            for (int i = 0; i < bound.Length; i++) { if (bound[i] == null) { _failed = true;
                Debug.LogWarning("[CCNetcode] quick battle: the server pick is off for the session, a member of the server list or the account was not found (" + i + "); the stock button stays"); return false; } }
            try { hook.Invoke(null, new object[] { Delegate.CreateDelegate(conn, typeof(QuickServer).GetMethod("OnServerConnect", BindingFlags.Static | BindingFlags.Public)) }); }
            catch (Exception e)
            {
                _failed = true;
                Exception thrown = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Debug.LogWarning("[CCNetcode] quick battle: the server pick is off for the session, kx.OnConnect refused the handler (" + thrown.Message + "); the stock button stays");
                return false;
            }
            _noticesReady = BindNotices();
            if (!_noticesReady) { Debug.LogWarning("[CCNetcode] quick battle: the notices did not bind, a dropped press says nothing"); }
            if (_leaseBuild)
            {
                Type browser = Game.Foreign("DaldaRix.Runtime", "CCBattleBrowser.Runtime");
                _fetching = browser != null ? browser.GetField("testFetching", Static) : null;
                if (_fetching != null && _fetching.FieldType != typeof(bool)) { _fetching = null; }
                if (_fetching == null) { Debug.LogWarning("[CCNetcode] quick battle: the browser's tester lease flag not found, a press waits out its " + LeaseLifeMs + " ms"); }
            }
            return true;
        }
        /// <summary>The app's notices, addressed by name: `dj` (the reason and type enums),
        /// `dk` (AddNotification(reason, type)), `iy` (the notice record and its kind enum),
        /// `NotificationWindow` (Add), `LanguageManager` (GetText).
        /// False on any missing member - the notices are then skipped, the rest stays.</summary>
        static bool BindNotices()
        {
            try
            {
                Type behaviour = Game.Find("dj"), window = Game.Find("dk"), item = Game.Find("iy"), queue = Game.Find("NotificationWindow"), text = Game.Find("LanguageManager");
                if (behaviour == null || window == null || item == null || queue == null || text == null) { return false; }
                Type reason = behaviour.GetNestedType("a", BindingFlags.Public | BindingFlags.NonPublic);
                Type kind = behaviour.GetNestedType("b", BindingFlags.Public | BindingFlags.NonPublic);
                Type level = item.GetNestedType("a", BindingFlags.Public | BindingFlags.NonPublic);
                if (reason == null || kind == null || level == null || !reason.IsEnum || !kind.IsEnum || !level.IsEnum) { return false; }
                _stockNotice = window.GetMethod("AddNotification", BindingFlags.Public | BindingFlags.Static, null, new Type[] { reason, kind }, null);
                _addNotice = queue.GetMethod("Add", BindingFlags.Public | BindingFlags.Static, null, new Type[] { item }, null);
                _text = text.GetMethod("GetText", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                _notice = item.GetConstructor(Instance, null, new Type[] { level, typeof(string), typeof(string) }, null);
                _noServers = Enum.Parse(reason, "NO_AVAILABLE_SERVERS");
                _serverConnect = Enum.Parse(kind, "SERVER_CONNECT");
                _attention = Enum.Parse(level, "NOTIFICATION");
                return _stockNotice != null && _addNotice != null && _text != null && _text.ReturnType == typeof(string) && _notice != null;
            }
            catch (Exception) { return false; }
        }
        static void Off(Exception e)
        {
            if (_failed) { return; }
            _failed = true;
            Exception thrown = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            Debug.LogWarning("[CCNetcode] quick battle: the server pick is off for the session, the stock button stays ("
                + thrown.GetType().Name + ": " + thrown.Message + ")");
        }
        static void Warn(Exception e)
        {
            if (_warned) { return; }
            _warned = true;
            Exception thrown = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            Debug.LogWarning("[CCNetcode] quick battle: " + thrown.GetType().Name + ": " + thrown.Message);
        }
        public static string Text()
        {
            if (_failed) { return "server pick off (failed)"; }
            if (_target != null) { return "press under way: " + Name(_target) + (_begun ? ", connect begun" : ", connect not begun"); }
            return "no press under way";
        }
    }
}

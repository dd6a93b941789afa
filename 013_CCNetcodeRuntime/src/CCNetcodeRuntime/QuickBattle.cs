using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Server settings (key 29) steer the stock quick battle button: a joinable room is
    // picked by score distance and a weighted mode draw, and the join is tagged with the
    // pick.
    public static class QuickBattle
    {
        private const byte SettingsKey = 29;
        private const string TagKey = "quick";
        private const string NameKey = "name";
        public const int Stock = -1;
        public const int Empty = 0;
        public const int Join = 1;
        private const int NoRoom = -1;
        private const int NoPower = 10000;
        private const int Zombie = 64;
        private const int ZombieLevel = 15;
        private const int TagLifeMs = 5000;
        private const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance;
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Static;
        private static readonly int[] Modes = { 1, 2, 4, 8, 64 };
        private static readonly System.Random Rng = new System.Random();

        // The eight settings of key 29; null when the server sent none usable.
        private static int[] _settings;
        // Bound once per session; the methods go quiet after a failed bind.
        private static bool _bound, _failed;
        private static string _told;
        // Room list and quick map members.
        private static FieldInfo _rooms;
        private static MethodInfo _quickMap, _quickMode;
        // Account level and map catalog members.
        private static MethodInfo _level, _maps, _mapItem, _buyed, _tryed;
        // RoomInfo members.
        private static MethodInfo _mode, _max, _online, _password, _map, _name;
        // The tag of the last pick and the room it belongs to, used by the next join
        // within TagLifeMs.
        private static int[] _tag;
        private static string _tagRoom;
        // The last picked room and map.
        private static string _pickedRoom, _pickedMap;
        private static int _tagAt;

        // Reads the eight settings of key 29 (a first value of 0 turns the pick off) and
        // logs each distinct state once.
        public static void OnServer(Hashtable data)
        {
            int[] nums = null;
            try
            {
                object value = null;
                if (data != null)
                {
                    if (data.ContainsKey((byte)SettingsKey)) value = data[(byte)SettingsKey];
                    else if (data.ContainsKey((int)SettingsKey)) value = data[(int)SettingsKey];
                }
                ICollection c = value as ICollection;
                if (c != null && c.Count >= 8)
                {
                    nums = new int[8];
                    int i = 0;
                    foreach (object o in c)
                    {
                        if (i < nums.Length) nums[i] = Convert.ToInt32(o);
                        i++;
                    }
                    if (nums[0] == 0) nums = null; // 0: off, the stock button applies
                }
                else if (value != null)
                {
                    UnityEngine.Debug.LogWarning("[CCNetcode] quick battle: key 29 is not eight numbers, the stock button stays");
                }
            }
            catch (Exception ex)
            {
                nums = null;
                UnityEngine.Debug.LogWarning("[CCNetcode] quick battle: key 29 unreadable, the stock button stays (" + ex.Message + ")");
            }
            _settings = nums;
            string text = Text();
            if (text != _told) { _told = text; UnityEngine.Debug.Log("[CCNetcode] quick battle: " + text); }
        }

        // Return codes: Stock (-1) when the stock button applies, Empty (0) when no room is
        // eligible, Join (1) when a room was picked; PickedRoom and PickedMap name it then.
        public static int Pick(object controller)
        {
            int[] s = _settings;
            if (s == null || _failed || controller == null) return Stock;
            try
            {
                if (!Bind(controller)) return Stock;
                if (!string.IsNullOrEmpty(_quickMap.Invoke(null, null) as string) ||
                    Convert.ToInt32(_quickMode.Invoke(null, null)) != Empty) return Stock;
                IDictionary rooms = _rooms.GetValue(controller) as IDictionary;
                int n = rooms != null ? rooms.Count : 0;
                int[] mode = new int[n];
                int[] online = new int[n];
                int[] max = new int[n];
                bool[] password = new bool[n];
                bool[] mapOk = new bool[n];
                bool[] levelOk = new bool[n];
                int[] power = new int[n];
                string[] name = new string[n];
                string[] map = new string[n];
                int level = Convert.ToInt32(_level.Invoke(null, null));
                object maps = _maps.Invoke(null, null);
                int c = 0;
                if (rooms != null)
                {
                    foreach (DictionaryEntry e in rooms)
                    {
                        object info = e.Value;
                        name[c] = _name.Invoke(info, null) as string ?? string.Empty;
                        map[c] = _map.Invoke(info, null) as string ?? string.Empty;
                        mode[c] = Convert.ToInt32(_mode.Invoke(info, null));
                        online[c] = Convert.ToInt32(_online.Invoke(info, null));
                        max[c] = Convert.ToInt32(_max.Invoke(info, null));
                        password[c] = (bool)_password.Invoke(info, null);
                        object item = maps != null && map[c].Length > 0
                            ? _mapItem.Invoke(maps, new object[] { map[c] }) : null;
                        mapOk[c] = item != null &&
                            ((bool)_buyed.Invoke(item, null) || !(bool)_tryed.Invoke(item, null));
                        levelOk[c] = level >= ZombieLevel || mode[c] != Zombie;
                        power[c] = Lobby.RoomScoreOf(e.Key as string);
                        c++;
                    }
                }
                int[] tag;
                int pick = Choose(mode, online, max, password, mapOk, levelOk, power, name,
                    Lobby.Score, Lobby.Bucket, s, Rng.NextDouble(), out tag);
                if (pick < 0)
                {
                    UnityEngine.Debug.Log("[CCNetcode] quick battle: no eligible room among " +
                        n + ", the battle list");
                    return Empty;
                }
                _pickedRoom = name[pick];
                _pickedMap = map[pick];
                _tag = tag;
                _tagRoom = name[pick];
                _tagAt = Environment.TickCount;
                UnityEngine.Debug.Log("[CCNetcode] quick battle: " + _pickedRoom + " (" +
                    TagText(tag) + ", of " + n + ")");
                return Join;
            }
            catch (Exception ex) { Off(ex); return Stock; }
        }

        public static string PickedRoom() { return _pickedRoom; }
        public static string PickedMap() { return _pickedMap; }

        // Drops the pending tag so that it cannot ride a later join.
        public static void AfterJoin()
        {
            _tag = null;
            _tagRoom = null;
        }

        // Writes the pending tag into the joined room's properties when the room name
        // matches and the tag is still fresh; the tag is used once either way.
        internal static void Stamp(Hashtable room)
        {
            int[] tag = _tag;
            string name = _tagRoom;
            int age = Environment.TickCount - _tagAt;
            _tag = null;
            _tagRoom = null;
            try
            {
                if (tag != null && room != null && name != null &&
                    age >= 0 && age <= TagLifeMs && room[NameKey] as string == name)
                {
                    room[TagKey] = TagText(tag);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[CCNetcode] quick battle: the join went without its tag (" +
                    ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        public static string TagText(int[] tag)
        {
            string[] parts = new string[tag.Length];
            for (int i = 0; i < tag.Length; i++)
                parts[i] = tag[i].ToString(CultureInfo.InvariantCulture);
            return string.Join(",", parts);
        }

        // The pick. Returns the room index or -1 (no eligible room). A room is eligible
        // when its mode is known, it has no password, its map is usable, the level allows
        // it and it has enough free places. The mode is drawn by weight among the rooms
        // within tolerance of the best score distance (equal weights when no eligible room
        // has a positive weight); the tag holds the drawn mode and the nearest distance
        // per mode (10000 for a room without score).
        public static int Choose(int[] mode, int[] online, int[] max, bool[] password, bool[] mapOk,
            bool[] levelOk, int[] power, string[] name, int myPower, int bucket, int[] settings,
            double random, out int[] tag)
        {
            tag = null;
            int n = mode.Length;
            int tolerance = Math.Max(0, settings[1]);
            int empties = Math.Max(1, settings[2]);
            bool samePower = myPower >= 0 && bucket > 0;
            long[] far = new long[n];
            bool[] candidate = new bool[n];
            bool[] plays = new bool[n];
            int candidates = 0;
            int alike = 0;
            for (int i = 0; i < n; i++)
            {
                int weight = Chance(settings, mode[i]);
                candidate[i] = weight >= 0 && !password[i] && mapOk[i] && levelOk[i] &&
                    max[i] - online[i] >= empties;
                plays[i] = candidate[i] && weight > 0;
                far[i] = !samePower || power[i] < 0 ? long.MaxValue
                    : Math.Abs((long)power[i] - myPower) / bucket;
                if (candidate[i]) candidates++;
                if (plays[i]) alike++;
            }
            if (candidates == 0) return NoRoom;
            bool equalWeights = alike == 0;
            if (equalWeights) Array.Copy(candidate, plays, n);
            long best = long.MaxValue;
            for (int i = 0; i < n; i++)
                if (plays[i] && far[i] < best) best = far[i];
            int draw = Draw(mode, plays, far, best, tolerance, settings, equalWeights, random);
            int pick = -1;
            for (int i = 0; i < n; i++)
                if (plays[i] && mode[i] == draw && InTier(far[i], best, tolerance) &&
                    (pick < 0 || Before(i, pick, far, online, name))) pick = i;
            tag = new int[1 + Modes.Length];
            tag[0] = draw;
            for (int j = 0; j < Modes.Length; j++)
            {
                int value = -1;
                for (int i = 0; i < n; i++)
                {
                    if (!candidate[i] || mode[i] != Modes[j]) continue;
                    int d = far[i] != long.MaxValue ? (int)Math.Min(far[i], 9999L) : NoPower;
                    if (value == -1 || d < value) value = d;
                }
                tag[1 + j] = value;
            }
            return pick;
        }

        // The weighted draw over the modes of candidate rooms inside the tier.
        private static int Draw(int[] mode, bool[] candidate, long[] far, long best, int tolerance,
            int[] settings, bool alike, double random)
        {
            int mask = 0;
            int total = 0;
            for (int i = 0; i < mode.Length; i++)
                if (candidate[i] && InTier(far[i], best, tolerance)) mask |= mode[i];
            for (int j = 0; j < Modes.Length; j++)
                if ((mask & Modes[j]) != 0) total += alike ? 1 : settings[3 + j];
            // a draw that would land on or past the total picks the last mode instead of
            // falling through.
            double r = Math.Max(0, Math.Min(random, 1)) * total;
            int last = 0;
            for (int j = 0; j < Modes.Length; j++)
            {
                if ((mask & Modes[j]) == 0) continue;
                last = Modes[j];
                r -= alike ? 1 : settings[3 + j];
                if (r < 0) return last;
            }
            return last;
        }

        // Within tolerance buckets of the best far (an all-no-power tier reaches only the
        // equally powerless).
        private static bool InTier(long far, long best, int tolerance)
        {
            if (best == long.MaxValue) return far == long.MaxValue;
            return far != long.MaxValue && far <= best + tolerance;
        }

        // The pick order inside the best tier: smaller far, then the fuller room, then the
        // name's ordinal order, then the index.
        private static bool Before(int a, int b, long[] far, int[] online, string[] name)
        {
            if (far[a] != far[b]) return far[a] < far[b];
            if (online[a] != online[b]) return online[a] > online[b];
            int c = string.CompareOrdinal(name[a] ?? string.Empty, name[b] ?? string.Empty);
            return c != 0 ? c < 0 : a < b;
        }

        private static int Chance(int[] settings, int mode)
        {
            for (int i = 0; i < Modes.Length; i++)
                if (Modes[i] == mode) return Math.Max(0, settings[3 + i]);
            return -1;
        }

        private static bool Bind(object controller)
        {
            if (_bound) return !_failed;
            _bound = true;
            Type roomType = controller.GetType();
            Type info = Game.Find("jz");
            Type pick = Game.Find("kx");
            Type account = Game.Find("ie");
            Type maps = Game.Find("ih");
            _rooms = roomType.GetField("RoomList", Instance);
            if (info != null)
            {
                _mode = info.GetMethod("get_MapMode", Instance, null, Type.EmptyTypes, null);
                _max = info.GetMethod("get_UserMax", Instance, null, Type.EmptyTypes, null);
                _online = info.GetMethod("get_UserOnline", Instance, null, Type.EmptyTypes, null);
                _password = info.GetMethod("get_IsPassword", Instance, null, Type.EmptyTypes, null);
                _map = info.GetMethod("get_MapSystemName", Instance, null, Type.EmptyTypes, null);
                _name = info.GetMethod("get_Name", Instance, null, Type.EmptyTypes, null);
            }
            if (pick != null)
            {
                _quickMap = pick.GetMethod("get_QuickMapSystemName", Static, null, Type.EmptyTypes, null);
                _quickMode = pick.GetMethod("get_QuickMapMode", Static, null, Type.EmptyTypes, null);
            }
            if (maps != null)
            {
                _maps = maps.GetMethod("get_Instance", Static, null, Type.EmptyTypes, null);
                _mapItem = maps.GetMethod("get_Item", Instance, null, new Type[] { typeof(string) }, null);
                if (_mapItem != null)
                {
                    _buyed = _mapItem.ReturnType.GetMethod("get_Buyed", Instance, null, Type.EmptyTypes, null);
                    _tryed = _mapItem.ReturnType.GetMethod("get_Tryed", Instance, null, Type.EmptyTypes, null);
                }
            }
            if (account != null)
            {
                _level = account.GetMethod("get_Level", Static, null, Type.EmptyTypes, null);
            }
            object[] needed =
            {
                _rooms, _mode, _max, _online, _password, _map, _name, _quickMap, _quickMode,
                _maps, _mapItem, _buyed, _tryed, _level
            };
            for (int i = 0; i < needed.Length; i++)
            {
                if (needed[i] == null)
                {
                    _failed = true;
                    UnityEngine.Debug.LogWarning("[CCNetcode] quick battle off for the session: a member of the room list, the map catalog or the level was not found (" + i + "), the stock button stays");
                    return false;
                }
            }
            return true;
        }

        // One warning per session; the methods stay quiet after that.
        private static void Off(Exception ex)
        {
            if (_failed) return;
            _failed = true;
            Exception x = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            UnityEngine.Debug.LogWarning("[CCNetcode] quick battle off for the session, the stock button stays (" +
                x.GetType().Name + ": " + x.Message + ")");
        }

        public static string Text()
        {
            int[] s = _settings;
            return _failed ? "off (failed)" : s != null
                ? "by power, far " + s[1] + ", free " + s[2] + ", dm " + s[3] + " tdm " + s[4] +
                    " ctf " + s[5] + " cp " + s[6] + " zombie " + s[7]
                : "stock";
        }
    }
}

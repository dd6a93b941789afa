using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Filters the game's "joined" lines per row: a row seen again on the team it was already shown with is
    /// dropped. In the zombie mode a human row turning zombie gets its own line, "&lt;by&gt; infected &lt;who&gt;" when
    /// an infection packet named the infector shortly before, else "&lt;who&gt; turned zombie".
    /// </summary>
    public static class TeamNotice
    {
        private const int Zombie = 64;
        private const int ZombieTeam = 1;
        private const int HumanTeam = 2;
        private const int Cap = 512;

        private const float InfectionLife = 1f;
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // Guarded by Gate.
        private static readonly Dictionary<int, int> Printed = new Dictionary<int, int>();
        private static readonly Dictionary<int, Infected> Infections = new Dictionary<int, Infected>();
        private static readonly Dictionary<int, string> Rewrites = new Dictionary<int, string>();
        private static readonly object Gate = new object();

        private struct Infected
        {
            public string By;
            public float Stamp;
        }

        // The row type and the player manager, resolved on first use.
        private static Type _rowType;
        private static MethodInfo _userId;
        private static MethodInfo _teamNum;
        private static bool _playersBound;
        private static MethodInfo _manager;
        private static MethodInfo _authId;
        private static MethodInfo _name;
        private static FieldInfo _players;
        private static FieldInfo _local;

        private static bool _off;

        /// <summary>Lines shown, lines dropped, and infection lines written.</summary>
        public static int Shown;
        public static int Dropped;
        public static int InfectionLines;

        /// <summary>Forgets every printed row, pending infection and rewrite.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                Printed.Clear();
                Infections.Clear();
                Rewrites.Clear();
            }
        }

        /// <summary>
        /// Asked per joined row, read back over reflection. True keeps the line. A row already shown on the same
        /// team is dropped; in the zombie mode a human turning zombie gets an infection line, any other team
        /// change there is dropped.
        /// </summary>
        public static bool JoinWanted(object row)
        {
            if (_off || row == null) return true;
            try
            {
                if (!BindRow(row.GetType())) return true;

                int id = (int)_userId.Invoke(row, null);
                int team = (int)_teamNum.Invoke(row, null);
                if (id <= 0) return true; // no user id: the game's line stands
                int mode = Teams.Mode();

                lock (Gate)
                {
                    int last;
                    bool shown = Printed.TryGetValue(id, out last);
                    if (shown && last == team) { Dropped++; return false; } // same team as already shown
                    if (Printed.Count >= Cap) Printed.Clear();
                    Printed[id] = team;

                    if (!shown || mode != Zombie) { Shown++; return true; }
                    if (last != HumanTeam || team != ZombieTeam) { Dropped++; return false; }

                    // Only the zombie mode gets here, and there a human switching to zombies is an infection.
                    Infected pending;
                    bool ours = Infections.TryGetValue(id, out pending) && Time.realtimeSinceStartup - pending.Stamp <= InfectionLife && !string.IsNullOrEmpty(pending.By);
                    if (!ours && id == LocalAuth())
                    {
                        // The local player's own switch without a known infector: keep the team as it was shown.
                        Printed[id] = last;
                        Dropped++;
                        return false;
                    }
                    Infections.Remove(id);

                    bool russian = Chat.Russian();
                    Rewrites[id] = ours
                        ? Escape(pending.By) + (russian ? " заразил {0}" : " infected {0}")
                        : (russian ? "{0} стал зомби" : "{0} turned zombie");
                    InfectionLines++;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Off("join", ex);
                return true;
            }
        }

        /// <summary>A departing row: its id is forgotten.</summary>
        public static void Left(object row)
        {
            if (_off || row == null) return;
            try
            {
                if (!BindRow(row.GetType())) return;
                int id = (int)_userId.Invoke(row, null);
                lock (Gate)
                {
                    Printed.Remove(id);
                    Infections.Remove(id);
                    Rewrites.Remove(id);
                }
            }
            catch (Exception ex)
            {
                Off("leave", ex);
            }
        }

        /// <summary>
        /// An infection packet from the infected player (the actor) naming the infector under key 97: the
        /// infector's name is kept under the infected player's id for the line to name.
        /// </summary>
        public static void Infection(int actor, Hashtable data)
        {
            if (_off || data == null || !data.ContainsKey((byte)97) || !data.ContainsKey((byte)239)) return;
            try
            {
                if (!BindPlayers()) return;
                object instance = _manager.Invoke(null, null);
                IDictionary players = instance == null ? null : _players.GetValue(instance) as IDictionary;
                if (players == null) return;

                object byKey = data[(byte)97];
                object infected = players.Contains(actor) ? players[actor] : null;
                object by = byKey is int && players.Contains((int)byKey) ? players[(int)byKey] : null;
                if (infected as UnityEngine.Object == null || by as UnityEngine.Object == null) return;

                int unique = (int)_authId.Invoke(infected, null);
                string byName = _name.Invoke(by, null) as string;
                if (unique <= 0 || string.IsNullOrEmpty(byName)) return;

                lock (Gate)
                {
                    if (Infections.Count >= Cap) Infections.Clear();
                    Infections[unique] = new Infected { By = byName, Stamp = Time.realtimeSinceStartup };
                }
            }
            catch (Exception ex)
            {
                Off("infection", ex);
            }
        }

        private static int LocalAuth()
        {
            if (!BindPlayers() || _local == null) return 0;

            object instance = _manager.Invoke(null, null);
            UnityEngine.Object local = instance == null ? null : _local.GetValue(instance) as UnityEngine.Object;
            return local == null ? 0 : (int)_authId.Invoke(local, null);
        }

        /// <summary>The infection line for a row the game is about to print, or null for its own line.</summary>
        internal static string Rewrite(int authId)
        {
            lock (Gate)
            {
                string text;
                if (!Rewrites.TryGetValue(authId, out text)) return null;
                Rewrites.Remove(authId);
                return text;
            }
        }

        internal static string Report()
        {
            return "notices shown=" + Shown + " dropped=" + Dropped + " infections=" + InfectionLines + (_off ? " OFF" : "");
        }

        /// <summary>Every player name in the line is replaced next, so only the braces can misfire.</summary>
        private static string Escape(string name)
        {
            return name.Replace("{", "{{").Replace("}", "}}");
        }

        private static bool BindRow(Type type)
        {
            if (type == _rowType) return _userId != null;
            _rowType = type;
            _userId = type.GetMethod("get_UserID", Any, null, Type.EmptyTypes, null);
            _teamNum = type.GetMethod("get_TeamNum", Any, null, Type.EmptyTypes, null);
            if (_userId == null || _userId.IsStatic || _userId.ReturnType != typeof(int)
                || _teamNum == null || _teamNum.IsStatic || _teamNum.ReturnType != typeof(int))
            {
                _userId = null;
                Off("bind", new MissingMemberException(type.Name, "get_UserID/get_TeamNum"));
                return false;
            }
            return true;
        }

        private static bool BindPlayers()
        {
            if (_playersBound) return _players != null;
            _playersBound = true;

            Type manager = Game.Find("PlayerManager");
            Type player = Game.Find("CombatPlayer");
            _manager = manager == null ? null : manager.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null);
            _players = manager == null ? null : manager.GetField("Players", Any);
            _local = manager == null ? null : manager.GetField("LocalPlayer", Any);
            _authId = player == null ? null : player.GetMethod("get_AuthID", Any, null, Type.EmptyTypes, null);
            _name = player == null ? null : player.GetMethod("get_Name", Any, null, Type.EmptyTypes, null);
            if (_manager == null || !_manager.IsStatic || _players == null || !typeof(IDictionary).IsAssignableFrom(_players.FieldType)
                || _authId == null || _authId.ReturnType != typeof(int) || _name == null || _name.ReturnType != typeof(string))
            {
                _players = null;
                Debug.LogWarning("[CCNetcode] team notices: PlayerManager.Players or CombatPlayer.AuthID/Name not found, infections print as \"turned zombie\"");
                return false;
            }
            return true;
        }

        private static void Off(string where, Exception ex)
        {
            if (_off) return;
            _off = true;
            Debug.LogWarning("[CCNetcode] team notices off, the game's own lines are back (" + where + ": " + ex.GetType().Name + ": " + ex.Message + ")");
        }
    }
}

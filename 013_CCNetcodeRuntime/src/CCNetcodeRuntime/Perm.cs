/*
 * Keeps the moderator status and related permissions that the server sends in one event, and
 * answers kick, password and kick-list questions from them. OnEvent passes every event to several
 * other handlers. For code 197 it then reads the flags, this client's auth id and the room's
 * moderator roster, and hands the same table to more handlers. Until that event arrives _told is
 * false, and a reflective guest check on the local player decides instead. KickName must come
 * before KickId, which takes the held name. Reset clears this state but leaves the reflection
 * binding in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Perm
    {
        /// <summary>
        /// The server event that carries the flags; other codes are only forwarded.
        /// </summary>
        const int EventCode = 197;
        /// <summary>
        /// The kick reason that Bypass treats apart from all others.
        /// </summary>
        const int KickReasonInstant = 4;

        static bool _moderator;
        /// <summary>
        /// Set once the flags event has been read; before that several checks treat the client as a
        /// possible guest.
        /// </summary>
        static bool _told;
        static bool _passwordPass;
        static bool _voteSafe;
        /// <summary>
        /// 0 means unknown, and KickId then does not recognise the local player.
        /// </summary>
        static int _selfAuthId;
        /// <summary>
        /// Ids above zero from the last roster; a new roster replaces the whole set.
        /// </summary>
        static readonly HashSet<int> _roomModerators = new HashSet<int>();

        public static void Reset()
        {
            _moderator = false;
            _told = false;
            _passwordPass = false;
            _voteSafe = false;
            // Withdraws the moderator key permission held in Config so it agrees with _moderator.
            Config.ModeratorKeysAllowed(false);
            _selfAuthId = 0;
            _pendingNames = null;
            _pendingName = null;
            _roomModerators.Clear();
            _extrasWarned = false;
            _shownExtras.Clear();
        }

        public static void OnEvent(int code, Hashtable data)
        {
            // Runs before the code check, so these handlers see every event and not only 197.
            SoundPack.Load();
            Chat.FilterOnce();
            HitboxView.OnEvent(code, data);
            DistanceMarks.OnEvent(code, data);
            SpeedHud.OnEvent(code, data);
            Correct.OnEvent(code, data);
            Staff.OnEvent(code, data);
            Domination.OnEvent(code, data);
            if (code != EventCode) return;
            try
            {
                // Set before any read, so a throw later in this block still leaves the client
                // counted as told.
                _told = true;
                // Each flag is looked up under a byte key and then an int key, since the table may
                // use either; a missing or non-bool value counts as false, so {(byte)1: true}
                // gives true and {1: "yes"} gives false.
                _moderator = data != null && (Flag(data, (byte)1) || Flag(data, 1));
                _passwordPass = data != null && (Flag(data, (byte)11) || Flag(data, 11));
                _voteSafe = data != null && (Flag(data, (byte)12) || Flag(data, 12));
                // Follows the flag on every event, so a later event without it turns the keys off
                // again.
                Config.ModeratorKeysAllowed(_moderator);
                if (_moderator) KickUi.DefaultReason();
                // A 0 from the byte key, missing or of another type, falls back to the int key.
                _selfAuthId = Int(data, (byte)3);
                if (_selfAuthId == 0) _selfAuthId = Int(data, 3);
                // A throw in any of these skips the ones after it and is only logged.
                SoundPack.OnServer(data);
                ReadRoster(data);
                Sphere.OnServer(data);
                Rocket.OnServer(data);
                Pellets.OnServer(data);
                MeleeCone.OnServer(data);
                Blast.OnServer(data);
                TauntSlots.OnServer(data);
                Progress.OnServer(data);
                Lobby.OnServer(data);
                QuickBattle.OnServer(data);
                Workshop.OnServer(data);
                LobbyAmmo.OnServer(data);
                Grenade.OnServer(data);
            }
            catch (Exception ex) { Debug.LogWarning("[CCNetcode] moderator flag: " + ex.Message); }
        }

        /// <summary>
        /// Reads key 4, byte before int. A missing or non-collection value keeps the previous
        /// roster, while any collection replaces it, so an empty one clears it. Elements of type
        /// int, short or byte are kept when above zero; any other type is dropped.
        /// </summary>
        static void ReadRoster(Hashtable data)
        {
            object roster = null;
            if (data != null)
            {
                if (data.ContainsKey((byte)4)) roster = data[(byte)4];
                else if (data.ContainsKey(4)) roster = data[4];
            }
            if (roster == null) return;
            ICollection ids = roster as ICollection;
            if (ids == null) return;
            _roomModerators.Clear();
            foreach (object o in ids)
            {
                int id = 0;
                if (o is int) id = (int)o;
                else if (o is short) id = (short)o;
                else if (o is byte) id = (byte)o;
                if (id > 0) _roomModerators.Add(id);
            }
        }

        /// <summary>The server's moderator list names this id.</summary>
        public static bool IsRoomModerator(int authId)
        {
            // Zero and negative ids never match, as ReadRoster never stores them.
            return authId > 0 && _roomModerators.Contains(authId);
        }

        static bool Flag(Hashtable data, object key)
        {
            // The boxed key type matters: (byte)1 and 1 are different Hashtable keys, which is why
            // callers try both.
            return data.ContainsKey(key) && data[key] is bool && (bool)data[key];
        }

        static int Int(Hashtable data, object key)
        {
            // Any type other than int, short or byte yields 0, the same as a missing key.
            if (data == null || !data.ContainsKey(key)) return 0;
            object o = data[key];
            if (o is int) return (int)o;
            if (o is short) return (short)o;
            if (o is byte) return (byte)o;
            return 0;
        }

        /// <summary>The server marked this client a moderator.</summary>
        public static bool Active()
        {
            return _moderator;
        }

        /// <summary>The server's authoritative id for this client, 0 until it has been told.</summary>
        internal static int SelfAuthId()
        {
            return _selfAuthId;
        }

        /// <summary>
        /// Whether a kick of this reason is skipped. An instant kick is skipped for a moderator the
        /// server has told of (during a vote only when votes are marked safe), and before any word
        /// from the server for a guest outside a vote. Any other kick is skipped for a guest that is
        /// a moderator or has not been told yet.
        /// </summary>
        public static bool Bypass(byte reason, bool voting)
        {
            // For any reason but 4 the local player must also be a guest, so a told moderator who
            // is not a guest is still kicked and a told non-moderator always is.
            if (reason != KickReasonInstant) return (!_told || _moderator) && Observer();
            // Once told, an instant kick depends only on the flags: a moderator in a vote without
            // _voteSafe gives false.
            if (_told) return _moderator && (!voting || _voteSafe);
            // Before the server's word, a guest is spared an instant kick only outside a vote.
            return !voting && Observer();
        }

        /// <summary>
        /// The local player is still a guest.
        /// </summary>
        static bool Observer()
        {
            // Any failure, unbound reflection included, gives false so the kick goes ahead; the
            // warning is shared with KickExtras and logged once.
            try
            {
                if (!BindPlayers()) return false;
                object manager = _manager.Invoke(null, null);
                return Guest(manager != null ? _local.GetValue(manager) : null);
            }
            catch (Exception ex) { Warn("kick observer", ex); return false; }
        }

        static bool Guest(object player)
        {
            // Comparing as a UnityEngine.Object also treats a destroyed or missing player as not a
            // guest.
            return player as UnityEngine.Object != null && (bool)_guest.Invoke(player, null);
        }

        /// <summary>
        /// May this password field be offered. A moderator the server lets pass is never asked.
        /// </summary>
        public static bool PasswordPrompt(bool password)
        {
            // Only both flags together suppress the prompt: moderator with _passwordPass false is
            // still asked, and password false never prompts.
            return password && !(_moderator && _passwordPass);
        }

        /// <summary>
        /// A one-shot hand-off from KickName to KickId; the list reference is kept, not copied.
        /// </summary>
        static List<string> _pendingNames;
        static string _pendingName;

        /// <summary>
        /// Holds the name for the id that KickId receives next.
        /// </summary>
        public static void KickName(List<string> names, string name)
        {
            _pendingNames = names;
            _pendingName = name;
        }

        /// <summary>
        /// Adds the held name and this id, skipping the local player and the room's moderators.
        /// </summary>
        public static void KickId(List<int> ids, int id)
        {
            // Taken and cleared first, so a skipped id drops its name too, and a KickId without a
            // fresh KickName adds a null name.
            List<string> names = _pendingNames;
            string name = _pendingName;
            _pendingNames = null;
            _pendingName = null;
            // With _selfAuthId at 0 this check is off, so the local player can be listed until the
            // server gives its id.
            if (_selfAuthId != 0 && id == _selfAuthId) return;
            if (IsRoomModerator(id)) return;
            if (names != null) names.Add(name);
            if (ids != null) ids.Add(id);
        }

        /// <summary>
        /// Adds the other non-guest players the kick list does not name yet.
        /// </summary>
        public static void KickExtras(List<string> names, List<int> ids)
        {
            // A told non-moderator gets nothing; a moderator, or anyone before the server's word,
            // goes on.
            if (names == null || ids == null || _told && !_moderator) return;
            try
            {
                if (!KickUi.ListBound() || !BindPlayers()) return;
                object manager = _manager.Invoke(null, null);
                object local = manager != null ? _local.GetValue(manager) : null;
                // Before the server's word only a local guest may add extras.
                if (!_told && !Guest(local)) return;
                // While the list is open, the names added at its build are passed to
                // KickUi.ExtraLabel again instead of being appended a second time.
                if (KickUi.ListOpen())
                {
                    foreach (string label in _shownExtras) KickUi.ExtraLabel(label);
                    return;
                }
                _shownExtras.Clear();
                IDictionary players = manager != null ? _players.GetValue(manager) as IDictionary : null;
                if (players == null) return;
                // The server's id wins; only when it is 0 and the local player exists is its own
                // AuthID read, e.g. 0 and a local AuthID of 42 gives 42.
                int selfId = _selfAuthId != 0 || !(local as UnityEngine.Object) ? _selfAuthId : (int)_authId.Invoke(local, null);
                foreach (object player in players.Values)
                {
                    if (player as UnityEngine.Object == null || object.ReferenceEquals(player, local) || Guest(player)) continue;
                    int id = (int)_authId.Invoke(player, null);
                    // Skips non-positive ids, the local player, room moderators and ids already
                    // listed, so no id appears twice.
                    if (id <= 0 || id == selfId || IsRoomModerator(id) || ids.Contains(id)) continue;
                    string name = _name.Invoke(player, null) as string;
                    // An empty or missing name is shown as the id's digits.
                    if (string.IsNullOrEmpty(name)) name = id.ToString();
                    names.Add(name);
                    ids.Add(id);
                    _shownExtras.Add(name);
                }
            }
            catch (Exception ex) { Warn("kick list extras", ex); }
        }

        /// <summary>
        /// Shared by every Warn caller: only the first failure since Reset is logged.
        /// </summary>
        static bool _extrasWarned;
        static readonly List<string> _shownExtras = new List<string>();

        static void Warn(string what, Exception ex)
        {
            if (_extrasWarned) return;
            _extrasWarned = true;
            // Reflective calls wrap the thrown exception, so the inner one is reported when
            // present.
            Exception e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            Debug.LogWarning("[CCNetcode] " + what + ": " + e.GetType().Name + ": " + e.Message);
        }

        /// <summary>
        /// Binding is tried once; a failure is not retried, and Reset does not clear this.
        /// </summary>
        static bool _playersBound;
        static MethodInfo _manager;
        static MethodInfo _authId;
        static MethodInfo _name;
        static MethodInfo _guest;
        static FieldInfo _players;
        static FieldInfo _local;

        static bool BindPlayers()
        {
            // _authId doubles as the success marker for later calls.
            if (_playersBound) return _authId != null;
            _playersBound = true;
            Type manager = Game.Find("PlayerManager");
            Type player = Game.Find("CombatPlayer");
            if (manager != null && player != null)
            {
                const BindingFlags all = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                _manager = manager.GetMethod("get_Instance", all, null, Type.EmptyTypes, null);
                _players = manager.GetField("Players", all);
                _local = manager.GetField("LocalPlayer", all);
                _authId = player.GetMethod("get_AuthID", all, null, Type.EmptyTypes, null);
                _name = player.GetMethod("get_Name", all, null, Type.EmptyTypes, null);
                _guest = player.GetMethod("get_IsGuest", all, null, Type.EmptyTypes, null);
            }
            // Any missing member clears _authId, so binding fails as a whole and every caller sees
            // false.
            if (_manager == null || _players == null || _local == null || _name == null || _guest == null) _authId = null;
            if (_authId == null) Debug.LogWarning("[CCNetcode] kick list extras not bound, the list shows the board only and an observer waits between kicks");
            return _authId != null;
        }
    }
}

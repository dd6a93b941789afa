using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Rooms the lobby lists open by fit instead of by when they were listed.
    //
    // Sort live rooms by the battle's rank score against our own, nearest
    // first, in bucket widths.  Available rooms come first, and among equals
    // the fuller room, then the name.
    //
    // Score and avail deliberately gate nothing: every room stays listed.
    public static class Lobby
    {
        // The order travels with the room's own info, key 21.
        const byte RankKey = 21;
        const int ScoreAt = 10;

        const BindingFlags Member = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static int _bucket;

        static MethodInfo _avail;
        static MethodInfo _online;

        static int _score = -1;
        static bool _failed;
        static string _told;
        static Hashtable _raw;

        public static void OnServer(Hashtable data)
        {
            int score = -1;
            int bucket = 0;
            try
            {
                object raw = null;
                if (data != null)
                {
                    // The key may arrive as a byte or as an int; read both spellings.
                    if (data.ContainsKey(RankKey)) { raw = data[RankKey]; }
                    else if (data.ContainsKey((int)RankKey)) { raw = data[(int)RankKey]; }
                }
                ICollection pair = raw as ICollection;
                if (pair != null && pair.Count >= 2)
                {
                    int n = 0;
                    foreach (object v in pair)
                    {
                        if (n == 0) { score = Convert.ToInt32(v); }
                        else if (n == 1) { bucket = Convert.ToInt32(v); }
                        n++;
                    }
                }
            }
            catch (Exception ex)
            {
                score = -1;
                bucket = 0;
                Debug.LogWarning("[CCNetcode] lobby order: key 21 unreadable, the stock order stays (" + ex.Message + ")");
            }
            _score = score >= 0 && bucket > 0 ? score : -1;
            _bucket = _score >= 0 ? bucket : 0;
            string told = _score >= 0 ? "by fit, score " + _score + ", bucket " + _bucket : "stock";
            if (told != _told)
            {
                _told = told;
                Debug.Log("[CCNetcode] lobby order: " + told);
            }
        }

        public static void Order(object rows, Hashtable raw)
        {
            Ban.Listed();
            _raw = raw;
            if (_score < 0 || _bucket <= 0 || _failed) { return; }
            IDictionary list = rows as IDictionary;
            if (list == null || list.Count < 2) { return; }

            // The browser walks this dictionary in insertion order, so it is
            // rebuilt in the sorted order.
            List<object> keys = new List<object>(list.Count);
            List<object> values = new List<object>(list.Count);
            foreach (DictionaryEntry entry in list)
            {
                keys.Add(entry.Key);
                values.Add(entry.Value);
            }
            try
            {
                if (!Bind(values[0])) { return; }
                int n = keys.Count;
                // Distance in bucket widths, not raw distance, and a room without a
                // readable score last.
                bool[] avail = new bool[n];
                int[] far = new int[n];
                int[] online = new int[n];
                int[] perm = new int[n];
                string[] name = new string[n];
                for (int i = 0; i < n; i++)
                {
                    avail[i] = (bool)_avail.Invoke(values[i], null);
                    online[i] = Convert.ToInt32(_online.Invoke(values[i], null));
                    name[i] = keys[i] as string ?? string.Empty;
                    int score = RoomScore(raw, name[i]);
                    far[i] = score < 0 ? int.MaxValue : Math.Abs(score - _score) / _bucket;
                    perm[i] = i;
                }
                Array.Sort(
                    perm,
                    (a, b) =>
                    {
                        if (avail[a] != avail[b]) { return avail[a] ? -1 : 1; }
                        if (far[a] != far[b]) { return far[a].CompareTo(far[b]); }
                        if (online[a] != online[b]) { return online[b].CompareTo(online[a]); }
                        int text = string.CompareOrdinal(name[a], name[b]);
                        return text != 0 ? text : a.CompareTo(b);
                    });
                list.Clear();
                for (int i = 0; i < n; i++) { list.Add(keys[perm[i]], values[perm[i]]); }
            }
            catch (Exception ex)
            {
                // Off for the session; a half rebuilt dictionary gets its old rows back.
                _failed = true;
                Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Debug.LogWarning("[CCNetcode] lobby order off for the session, the stock order stays (" + cause.GetType().Name + ": " + cause.Message + ")");
                if (list.Count != keys.Count)
                {
                    list.Clear();
                    for (int i = 0; i < keys.Count; i++) { list.Add(keys[i], values[i]); }
                }
            }
        }

        // The room's score is field ScoreAt of its raw row.
        static int RoomScore(Hashtable raw, string room)
        {
            if (raw == null || room == null || !raw.ContainsKey(room)) { return -1; }
            string[] parts = raw[room] as string[];
            int score;
            return parts != null && parts.Length > ScoreAt && int.TryParse(parts[ScoreAt], out score) && score >= 0 ? score : -1;
        }

        static bool Bind(object row)
        {
            if (_avail != null && _online != null && _avail.DeclaringType == row.GetType()) { return true; }
            Type type = row.GetType();
            _avail = type.GetMethod("get_IsAvail", Member, null, Type.EmptyTypes, null);
            _online = type.GetMethod("get_UserOnline", Member, null, Type.EmptyTypes, null);
            if (_avail != null && _online != null && _avail.ReturnType == typeof(bool)) { return true; }
            _failed = true;
            Debug.LogWarning("[CCNetcode] lobby order off for the session: the room row has no get_IsAvail/get_UserOnline, the stock order stays");
            return false;
        }

        // -1 while the lobby has sent no usable order.
        internal static int Score { get { return _score; } }
        internal static int Bucket { get { return _bucket; } }

        // The same measure as the order sort.
        internal static int RoomScoreOf(string room)
        {
            return RoomScore(_raw, room);
        }

        public static string Text()
        {
            return _failed ? "off (failed)" : _score >= 0 ? "by fit, score " + _score + ", bucket " + _bucket : "stock";
        }
    }
}

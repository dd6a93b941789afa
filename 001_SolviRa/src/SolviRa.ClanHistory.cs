/*
 * Builds and draws one newest-first history that merges the selected clan's treasury events with
 * the CAP fund ledger's moves, reaching the game's members by reflection. Bind resolves those
 * members once and caches the layout options. Fresh reads the event list and the ledger at most
 * about every quarter second, and calls Build only when one of its rebuild triggers changed. Build
 * turns both sources into Row objects and merges them into the shared rows list, which Draw
 * renders. Any failed game call goes through Failed, which turns the history off for the rest of
 * the session, because Bind keeps returning the cleared ready flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace SolviRa
{
    /// <summary>
    /// The clan's gains and payments: the selected clan's treasury events merged with the
    /// fund ledger's moves, newest first, drawn as member-list rows.
    /// </summary>
    internal static class TreasuryHistory
    {
        /// <summary>
        /// Static and instance lookups both include non-public members, since the game's getters
        /// are reached by their compiled names.
        /// </summary>
        private const BindingFlags S = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags I = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        // the events' own stamp format; a stamp that does not parse takes the row above's time
        private const string Format = "d.MM.yyyy H:mm";
        /// <summary>
        /// bound latches the single Bind attempt; ready is its result and is also cleared by
        /// Failed.
        /// </summary>
        private static bool bound, ready;
        private static MethodInfo selected, clanId, events, name, uid, type, money, date, desc, view;
        private static object seenList, seenFirst;
        // rebuild triggers — the source list's identity and first event, and the ledger's identity
        private static FundMove[] seenMoves;
        private static GUILayoutOption[] nameColumn, amountColumn, square, descColumn, dateColumn, line;
        /// <summary>
        /// The throttle only short-circuits after a successful check, so a missing clan or list is
        /// re-read on the very next call.
        /// </summary>
        private static bool freshOk;


        /// <summary>A row per treasury event or ledger move; a row's button opens the member's page.</summary>
        private sealed class Row
        {
            /// <summary>
            /// kb marks rows built from treasury events, which get the coin icon; at is the sort
            /// key used by the merge.
            /// </summary>
            internal string name, amount, desc, date;
            internal int uid;
            internal bool add, kb;
            internal DateTime at;
        }
        private static readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Ledger rows sorted newest first before the merge; the list is cleared and refilled on
        /// every Build.
        /// </summary>
        private static readonly List<Row> capRows = new List<Row>();
        /// <summary>
        /// Starts at -1, a value no list Count can equal.
        /// </summary>
        private static int seenCount = -1;
        private static readonly GUILayoutOption[] none = new GUILayoutOption[0];
        /// <summary>
        /// Time after which Fresh reads the game again.
        /// </summary>
        private static float freshAt = -1f;


        private static bool Bind()
        {
            if (bound) return ready;
            // Set before the try, so a failed bind is not retried and later calls return the
            // cached false.
            bound = true;
            try
            {
                // The GetType calls pass true, so a missing type throws and lands in the catch,
                // which reports it.
                Assembly a = Assembly.Load("Assembly-CSharp");
                Type clans = a.GetType("cf", true), def = a.GetType("bw", true),
                     ev = a.GetType("ci", true), evType = a.GetType("cj", true);
                selected = clans.GetMethod("get_SelectedClan", S, null, Type.EmptyTypes, null);
                clanId = def.GetMethod("get_ClanID", I, null, Type.EmptyTypes, null);
                events = def.GetMethod("get_TreasuryEvents", I, null, Type.EmptyTypes, null);
                name = ev.GetMethod("get_UserName", I, null, Type.EmptyTypes, null);
                uid = ev.GetMethod("get_UserId", I, null, Type.EmptyTypes, null);
                type = ev.GetMethod("get_Type", I, null, Type.EmptyTypes, null);
                money = ev.GetMethod("get_Money", I, null, Type.EmptyTypes, null);
                date = ev.GetMethod("get_Date", I, null, Type.EmptyTypes, null);
                desc = a.GetType("cc", true).GetMethod("GetDesc", S, null, new Type[] { evType }, null);
                view = a.GetType("lq", true).GetMethod("View", S, null, new Type[] { typeof(int) }, null);
                // Return types are checked exactly because Fresh and Build unbox with (int) and
                // read strings with as; view only has to exist.
                ready = selected != null && clanId != null && clanId.ReturnType == typeof(int)
                    && events != null && typeof(IList).IsAssignableFrom(events.ReturnType)
                    && name != null && name.ReturnType == typeof(string) && uid != null && uid.ReturnType == typeof(int)
                    && type != null && type.ReturnType == evType && money != null && money.ReturnType == typeof(int)
                    && date != null && date.ReturnType == typeof(string) && desc != null && desc.ReturnType == typeof(string)
                    && view != null;
                if (!ready) Debug.LogWarning("[DailyQuests] Treasury history off: a game member is missing; the stock rows are shown.");
                nameColumn = new GUILayoutOption[] { GUILayout.Width(226) };
                amountColumn = new GUILayoutOption[] { GUILayout.Width(120) };
                square = new GUILayoutOption[] { GUILayout.Width(32), GUILayout.Height(32) };
                descColumn = new GUILayoutOption[] { GUILayout.Width(226) };
                dateColumn = new GUILayoutOption[] { GUILayout.Width(140) };
                line = new GUILayoutOption[] { GUILayout.Height(1) };
            }
            catch (Exception e)
            {
                ready = false;
                Debug.LogWarning("[DailyQuests] Treasury history off: " + e.GetType().Name + " " + e.Message + "; the stock rows are shown.");
            }
            return ready;
        }


        /// <summary>
        /// Unwraps TargetInvocationException so the log names the game's own exception.
        /// </summary>
        private static void Failed(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            ready = false;
            Debug.LogWarning("[DailyQuests] Treasury history off: " + e.GetType().Name + " " + e.Message + "; the stock rows are shown.");
        }


        /// <summary>Rebuilds the rows when the clan's event list or the fund ledger changed;
        /// checked at most every quarter second.</summary>
        internal static bool Fresh(CaseState data)
        {
            if (!Bind()) return false;
            float now = Time.realtimeSinceStartup;
            // Example: a check at 10.00 s sets freshAt to 10.25, so a call at 10.10 returns true
            // without reading. A clock reading more than 0.05 s before the last check also forces
            // a re-read.
            if (freshOk && now < freshAt && now >= freshAt - 0.3f) return true;
            freshAt = now + 0.25f;
            // Cleared before the reads, so every early false return leaves the throttle open.
            freshOk = false;
            try
            {
                object def = selected.Invoke(null, null);
                if (def == null) return false;
                IList list = events.Invoke(def, null) as IList;
                if (list == null) return false;
                int clan = (int)clanId.Invoke(def, null);
                // Ledger moves are merged only when the state says the player is in a clan and its
                // clan_id equals the selected clan's positive id; otherwise no CAP rows appear.
                FundMove[] moves = data != null && data.inClan && data.clan_id == clan && clan > 0 ? data.history : null;
                object first = list.Count > 0 ? list[0] : null;
                if (!ReferenceEquals(list, seenList) || list.Count != seenCount || !ReferenceEquals(first, seenFirst)
                    || !ReferenceEquals(moves, seenMoves))
                {
                    Build(list, moves);
                    // The seen values are stored only after Build returns, so a throw inside Build
                    // leaves them unchanged.
                    seenList = list; seenCount = list.Count; seenFirst = first; seenMoves = moves;
                }
                freshOk = true;
                return true;
            }
            catch (Exception e) { Failed(e); return false; }
        }


        private static void Build(IList list, FundMove[] moves)
        {
            rows.Clear();
            capRows.Clear();
            // Starts at MaxValue, so an unparseable first event sorts as the newest.
            DateTime never = DateTime.MaxValue;
            List<Row> own = new List<Row>(list.Count);
            foreach (object item in list)
            {
                if (item == null) continue;
                Row row = new Row();
                row.kb = true;
                object value = type.Invoke(item, null);
                // Only type value 1 counts as a gain; every other value is drawn as a payment.
                row.add = Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
                row.name = name.Invoke(item, null) as string ?? "";
                row.uid = (int)uid.Invoke(item, null);
                row.amount = (row.add ? "+" : "-") + Shop.Amount((int)money.Invoke(item, null)) + " КБ";
                // GetDesc receives the raw boxed type value, not the converted int.
                row.desc = desc.Invoke(null, new object[] { value }) as string ?? "";
                row.date = date.Invoke(item, null) as string ?? "";
                row.at = DateTime.TryParseExact(row.date, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when)
                    ? when : never;
                // Each row passes its time down. Example: a parsed event followed by one whose
                // stamp fails gives both the same time, keeping them adjacent and in list order.
                never = row.at;
                own.Add(row);
            }
            if (moves != null)
                foreach (FundMove move in moves)
                {
                    Row row = new Row();
                    // An empty ledger name is shown as a dash.
                    row.name = move.name.Length > 0 ? move.name : "—";
                    row.uid = move.uid;
                    row.add = move.amount > 0;
                    // Math.Abs drops the sign, because the leading + or - comes from row.add.
                    row.amount = (row.add ? "+" : "-") + Shop.Amount(Math.Abs(move.amount)) + " CAP";
                    row.desc = "CAP-фонд: " + Shop.MoveText(move);
                    try
                    {
                        // The ledger's at is read as Unix seconds in UTC and shown in local time;
                        // a value out of DateTime's range throws and falls into the catch.
                        row.at = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(move.at).ToLocalTime();
                        row.date = row.at.ToString(Format, CultureInfo.InvariantCulture);
                    }
                    catch (Exception) { row.at = DateTime.MinValue; row.date = ""; }
                    int place = capRows.Count;                              // the ledger's own order — tied
                    while (place > 0 && capRows[place - 1].at < row.at) place--; //  seconds stay in ledger order
                    // Example with ledger times 5, 7, 7: insertion gives [5], then [7, 5], and the
                    // second 7 stops behind the first because the comparison is strict, giving [7,
                    // 7, 5].
                    capRows.Insert(place, row);
                }
            // A two-way merge that takes own in list order, as newest first. A CAP row wins only
            // when strictly newer, so on equal times the treasury event is drawn first.
            int a = 0, b = 0;
            while (a < own.Count || b < capRows.Count)
            {
                rows.Add(b < capRows.Count && (a >= own.Count || own[a].at < capRows[b].at) ? capRows[b++] : own[a++]);
            }
        }


        /// <summary>One row per entry: the name and its page button, the amount next to its
        /// icon, the description, the date and a separator below.</summary>
        internal static void Draw()
        {
            // Draws whatever the last Build left. Callers check Fresh before this, because Draw
            // itself checks nothing.
            foreach (Row row in rows)
            {
                GUIStyle amountText = row.add ? Hall.rowAdd : Hall.rowSub;   // profit / expense color
                GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, none);
                GUILayout.Space(4);
                GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, none);
                GUILayout.Space(11);
                GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, nameColumn);
                GUILayout.FlexibleSpace();
                GUILayout.Label(row.name, Hall.rowName, none);
                GUILayout.Space(5);
                // A click does nothing for uid 0; a failing page call turns the history off
                // through Failed.
                if (GUILayout.Button(GUIContent.none, Hall.info, square) && row.uid != 0)
                    try { view.Invoke(null, new object[] { row.uid }); } // the member's page
                    catch (Exception e) { Failed(e); }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, amountColumn);
                // CAP rows keep an empty square of the same size, so their amounts line up with
                // the coin rows.
                GUILayout.Label(GUIContent.none, row.kb ? Hall.coin : GUIStyle.none, square);
                GUILayout.Space(2);
                GUILayout.Label(row.amount, amountText, none);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // Description and date share the amount's gain or payment colour.
                GUILayout.Label(row.desc, amountText, descColumn);
                GUILayout.Label(row.date, amountText, dateColumn);
                GUILayout.Space(4);
                GUILayout.EndHorizontal();
                GUILayout.Space(4);
                GUILayout.Label(GUIContent.none, Hall.separator, line);
                GUILayout.EndVertical();
            }
        }
    }
}

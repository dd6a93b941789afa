/*
 * Two reflection helpers for the clan hall. Hall resolves named styles through Menu.Native in two
 * groups, tab styles in Ready and row styles in RowsReady, each tried once and latched separately.
 * TreasuryGame binds the game's members once, then reads the selected clan's id and money, the
 * player's money and the donation getters, and sends a top-up through AddMoney. Sending and Watch
 * scan a bound dictionary for a string key starting with the add-money prefix plus "&cid=". Watch
 * attaches Answered to the matching entry's OnComplete event, so the reply's result flag lands in
 * Answer.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace SolviRa
{
    /// <summary>
    /// The clan hall's native styles, looked up once; when any of them is missing it backs
    /// off for good and the stock tab stays.
    /// </summary>
    internal static class Hall
    {
        internal static GUIStyle tabBack, tabOn, tabOff, separator;
        internal static GUIStyle label, value, depositLabel, field, button;
        internal static GUIStyle rowName, info, coin, rowAdd, rowSub;
        private static bool bound, ready;
        /// <summary>
        /// A separate latch from Ready, so missing row styles switch off only the history and not
        /// the tab.
        /// </summary>
        private static bool rowsBound, rowsReady;


        internal static bool RowsReady()
        {
            if (rowsBound) return rowsReady;
            // Set before the try, so the lookup and its warning happen once.
            rowsBound = true;
            try
            {
                rowName = Menu.Native("Text", "clanListText");
                info = Menu.Native("Button", "clan");
                coin = Menu.Native("Ico", "currency");
                rowAdd = Menu.Native("Text", "addCheck");
                rowSub = Menu.Native("Text", "subCheck");
                rowsReady = rowName != null && info != null && coin != null && rowAdd != null && rowSub != null;
            }
            catch (Exception) { rowsReady = false; }
            if (!rowsReady) Debug.LogWarning("[DailyQuests] Treasury history off: a row style is missing; the stock rows are shown.");
            return rowsReady;
        }


        internal static bool Ready()
        {
            if (bound) return ready;
            // Latched like RowsReady; one missing style keeps the stock tab for the rest of the
            // session.
            bound = true;
            try
            {
                tabBack = Menu.Native("Backgound", "panel");
                tabOn = Menu.Native("Text", "header");
                tabOff = Menu.Native("Text", "header_n");
                separator = Menu.Native("Separators", "panel");
                label = Menu.Native("Text", "combox");
                value = Menu.Native("Text", "clan");
                depositLabel = Menu.Native("Text", "resini");
                field = Menu.Native("Main", "resini");
                button = Menu.Native("Button", "block");
                // Every style is required; a null from Menu.Native disables the whole tab.
                ready = tabBack != null && tabOn != null && tabOff != null && separator != null
                    && label != null && value != null && depositLabel != null && field != null && button != null;
                if (!ready) Debug.LogWarning("[DailyQuests] Clan shop off: a hall style is missing; the stock «Enhancers» tab is shown.");
            }
            catch (Exception e)
            {
                ready = false;
                Debug.LogWarning("[DailyQuests] Clan shop off: the hall's styles (" + e.GetType().Name + " " + e.Message + "); the stock «Enhancers» tab is shown.");
            }
            return ready;
        }
    }


    /// <summary>
    /// The selected clan's treasury through the game's own members: its id and money, the
    /// player's money, a top-up through AddMoney, and a watch on the top-up's pending
    /// request whose answer lands in Answer.
    /// </summary>
    internal static class TreasuryGame
    {
        private const BindingFlags S = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags I = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static bool bound;
        private static bool ready;
        private static MethodInfo selected, clanId, money, mine, add, ajax, addUrl, best, last;
        private static FieldInfo flying;
        private static EventInfo complete;
        /// <summary>
        /// Built once from Answered and reused for every Watch.
        /// </summary>
        private static Delegate answered;
        /// <summary>
        /// The entry whose OnComplete replies are accepted; Answered ignores replies from any other
        /// source.
        /// </summary>
        private static object watched;


        private static bool Bind()
        {
            if (bound) return ready;
            bound = true;
            try
            {
                Assembly a = Assembly.Load("Assembly-CSharp");
                Type clans = a.GetType("cf", true), def = a.GetType("bw", true), users = a.GetType("ie", true);
                selected = clans.GetMethod("get_SelectedClan", S, null, Type.EmptyTypes, null);
                add = clans.GetMethod("AddMoney", S, null, new Type[] { typeof(int), typeof(int) }, null);
                clanId = def.GetMethod("get_ClanID", I, null, Type.EmptyTypes, null);
                money = def.GetMethod("get_Money", I, null, Type.EmptyTypes, null);
                best = def.GetMethod("get_BestDonate", I, null, Type.EmptyTypes, null);
                last = def.GetMethod("get_LastDonate", I, null, Type.EmptyTypes, null);
                mine = users.GetMethod("get_Money", S, null, Type.EmptyTypes, null);
                Type http = a.GetType("Ajax", false);
                // The Ajax type is looked up without throwing, so its absence only disables
                // Sending and Watch.
                ajax = http == null ? null : http.GetMethod("get_Instance", S, null, Type.EmptyTypes, null);
                flying = http == null ? null : http.GetField("dd", I);
                addUrl = a.GetType("mp", true).GetMethod("get_CLAN_ADD_MONEY_URL", S, null, Type.EmptyTypes, null);
                // Keeps the field only when it can be read as an IDictionary, which the scans
                // enumerate.
                if (flying != null && !typeof(IDictionary).IsAssignableFrom(flying.FieldType)) flying = null;
                Type handled = a.GetType("x", false);
                complete = handled == null ? null : handled.GetEvent("OnComplete", I);
                // With throwOnBindFailure false, a handler type that does not match Answered's
                // signature leaves answered null, and Watch then returns false.
                if (complete != null) answered = Delegate.CreateDelegate(complete.EventHandlerType, typeof(TreasuryGame).GetMethod("Answered", S), false);
                // Only the members the cards need are required; the donation, request and event
                // members are optional, and each user checks its own nulls.
                ready = selected != null && add != null && clanId != null && clanId.ReturnType == typeof(int)
                    && money != null && money.ReturnType == typeof(int) && mine != null && mine.ReturnType == typeof(int);
                if (!ready) Debug.LogWarning("[DailyQuests] Treasury cards off: a game member is missing; the stock bar is shown.");
            }
            catch (Exception e)
            {
                ready = false;
                Debug.LogWarning("[DailyQuests] Treasury cards off: " + e.GetType().Name + " " + e.Message + "; the stock bar is shown.");
            }
            return ready;
        }


        /// <summary>
        /// Like the history's Failed, but it switches off every TreasuryGame call that goes through
        /// Bind.
        /// </summary>
        private static void Failed(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            ready = false;
            Debug.LogWarning("[DailyQuests] Treasury cards off: " + e.GetType().Name + " " + e.Message + "; the stock bar is shown.");
        }


        /// <summary>
        /// Returns 0 when unbound, when no clan is selected, or on failure.
        /// </summary>
        internal static int Clan()
        {
            try
            {
                if (!Bind()) return 0;
                object header = selected.Invoke(null, null);
                return header == null ? 0 : (int)clanId.Invoke(header, null);
            }
            catch (Exception e) { Failed(e); return 0; }
        }


        internal static int Money()
        {
            try
            {
                if (!Bind()) return 0;
                object header = selected.Invoke(null, null);
                return header == null ? 0 : (int)money.Invoke(header, null);
            }
            catch (Exception e) { Failed(e); return 0; }
        }


        /// <summary>
        /// Returns false only when a clan is selected and both donation getters return null. In
        /// every case it cannot check, it returns true.
        /// </summary>
        internal static bool Donations()
        {
            try
            {
                if (!Bind() || best == null || last == null) return true;
                object header = selected.Invoke(null, null);
                return header == null || best.Invoke(header, null) != null || last.Invoke(header, null) != null;
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                // Only these two getters are dropped, not ready, so later calls return true
                // without invoking them and the other treasury calls keep working.
                best = null; last = null;
                Debug.LogWarning("[DailyQuests] Treasury header: bw.get_BestDonate/get_LastDonate failed (" + e.GetType().Name + " " + e.Message + "); the CAP fund stays in the sum's row.");
                return true;
            }
        }


        /// <summary>
        /// -1 tells callers the money is unknown, apart from a real balance of 0.
        /// </summary>
        internal static int Mine()
        {
            try { return Bind() ? (int)mine.Invoke(null, null) : -1; }
            catch (Exception e) { Failed(e); return -1; }
        }


        /// <summary>
        /// Returns 1 when a matching key is present, 0 when none is, and -1 when the check cannot
        /// be made.
        /// </summary>
        internal static int Sending()
        {
            try
            {
                if (!Bind() || ajax == null || flying == null || addUrl == null) return -1;
                object http = ajax.Invoke(null, null);
                IDictionary requests = http == null ? null : flying.GetValue(http) as IDictionary;
                string prefix = addUrl.Invoke(null, null) as string;
                if (requests == null || string.IsNullOrEmpty(prefix)) return -1;
                string filter = prefix + "&cid=";
                foreach (object url in requests.Keys)
                    if (url is string && ((string)url).StartsWith(filter, StringComparison.Ordinal)) return 1;
                return 0;
            }
            catch (Exception) { return -1; }
        }


        internal static bool Watch()
        {
            // Reset first, so a reply to an earlier watched entry can no longer set Answer.
            Answer = -1; watched = null;
            try
            {
                if (!Bind() || ajax == null || flying == null || addUrl == null || answered == null) return false;
                object http = ajax.Invoke(null, null);
                IDictionary requests = http == null ? null : flying.GetValue(http) as IDictionary;
                string prefix = addUrl.Invoke(null, null) as string;
                if (requests == null || string.IsNullOrEmpty(prefix)) return false;
                string filter = prefix + "&cid=";
                foreach (DictionaryEntry entry in requests)
                    if (entry.Key is string && ((string)entry.Key).StartsWith(filter, StringComparison.Ordinal) && entry.Value != null)
                    { watched = entry.Value; break; }
                if (watched == null) return false;
                // The handler goes onto the found entry only, matching the identity test in
                // Answered.
                complete.AddEventHandler(watched, answered);
                return true;
            }
            catch (Exception) { watched = null; return false; }
        }


        private static void Answered(object reply, object source)
        {
            if (!ReferenceEquals(source, watched)) return;
            // The reply text is parsed by NativeResponse.Root with a 65536 limit, and its "result"
            // flag gives 1 or 0; a parse failure counts as 0.
            try { Answer = NativeResponse.Flag(NativeResponse.Root(reply == null ? "" : reply.ToString(), 65536), "result") ? 1 : 0; }
            catch (Exception) { Answer = 0; }
        }


        internal static string Add(int id, int amount)
        {
            try
            {
                // The top-up goes ahead only when id is the currently selected clan's id. An empty
                // string means it was sent, and any other value is a message for the player.
                if (!Bind() || Clan() != id) return "Клан не загружен.";
                add.Invoke(null, new object[] { id, amount });
                return "";
            }
            catch (Exception e) { Failed(e); return "Не удалось отправить."; }
        }


        /// <summary>
        /// -1 means no answer yet, 1 a true result flag, and 0 a false or unreadable reply.
        /// </summary>
        internal static int Answer = -1;
    }
}

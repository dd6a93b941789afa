/*
 * Holds the clan data shapes and finds reward item icons. The clan classes only hold data: their
 * strings start as "" and most arrays as empty. Get parses an item ref into a type and an id and
 * keeps one Entry per ref. It answers repeat calls within a frame from that entry. It finds the
 * item in the shop list, then the owned list, retrying misses with a growing wait. Any exception
 * switches icons off for the session; Item does the same lookup without caching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using System.Reflection;

namespace SolviRa
{
    internal sealed class ClanOffer
    {
        internal int tier; internal int slot; internal string task_id = "";
        internal string title = ""; internal string text = ""; internal int cap;
        internal int price; internal int period_ends; internal int slots; internal int min_minutes;
        internal int[] modes = new int[0]; internal ClanGoal[] goals;
        internal bool unapproved; internal string bought = "";
    }

    internal sealed class ClanGoal
    {
        internal int n; internal string m = ""; internal int k; internal int v;
    }

    internal sealed class ClanMember
    {
        internal int uid; internal string name = ""; internal string state = ""; internal ClanGoal[] progress = new ClanGoal[0];
        /// <summary>
        /// lines and heights start null, unlike the other arrays here.
        /// </summary>
        internal string[] lines; internal float[] heights; internal float rowHeight; internal float linesWidth = -1;
    }

    internal sealed class ClanTask
    {
        internal int tier; internal int cap; internal string clan_task = "";
        internal string task_id = ""; internal string title = ""; internal string text = "";
        internal int started; internal int ends; internal int participants; internal int slots; internal int min_minutes;
        internal bool unapproved; internal bool listed;
        internal int[] modes = new int[0]; internal ClanGoal[] goals;
        internal ClanMember[] members = new ClanMember[0];
    }

    // The reward item's real icon, found by reflection in the game's shop and owned item lists.
    // Lookups back off between tries, and any failure turns icons off for the session:
    // a bad reference or a missing item loses the icon, never the window.
    internal static class RewardIcon
    {
        /// <summary>
        /// Per-ref cache: the parsed type and id, the found item, the retry time with its doubling
        /// wait, the frame last answered, a none flag and the icon.
        /// </summary>
        private sealed class Entry
        {
            internal int type; internal long id;
            internal object item;
            internal float next, wait = 2;
            /// <summary>
            /// Starts at -1 so the first call never matches the current frame.
            /// </summary>
            internal int frame = -1;
            internal bool none;
            internal Texture icon;
        }
        private static readonly Dictionary<string, Entry> seen = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Slot 0 is null so types 1 to 3 index the arrays directly.
        /// </summary>
        private static readonly string[] lists = { null, "get_Weapons", "get_Enhancers", "get_Wears" };
        private static readonly string[] ids = { null, "get_WeaponID", "get_EnhancerID", "get_WearID" };
        /// <summary>
        /// Per type, the last item type seen and its id getter, so the getter is only looked up
        /// again when the type changes.
        /// </summary>
        private static readonly Type[] keyType = new Type[4];
        private static readonly MethodInfo[] keyGet = new MethodInfo[4];
        private static bool bound;
        private static bool off;
        private static FieldInfo shop, inventory;
        private static MethodInfo ico;

        internal static object Item(int type, long id)
        {
            // Exceptions from Bind reach the caller here, unlike in Get. A failed Bind leaves
            // bound true, so later calls see null fields and return null.
            if (type < 1 || type > 3) return null;
            if (!bound) Bind();
            if (shop == null || inventory == null) return null;
            return Find(shop, type, id) ?? Find(inventory, type, id);
        }

        internal static Texture Get(string itemRef)
        {
            if (string.IsNullOrEmpty(itemRef)) return null;
            Entry entry;
            // Repeat calls in the same frame return the stored icon, even null, with no new
            // lookup.
            if (seen.TryGetValue(itemRef, out entry)
                && entry.frame == Time.frameCount) return entry.icon;
            if (off) return null;
            if (entry == null)
            {
                // Going past 64 refs clears every entry, losing their found items and retry waits.
                if (seen.Count >= 64) seen.Clear();
                entry = new Entry();
                // An unparsable ref is marked none and never retried.
                entry.none = !Parse(itemRef, out entry.type, out entry.id);
                seen[itemRef] = entry;
            }
            entry.frame = Time.frameCount;
            // Cleared first so every early return this frame leaves a null icon.
            entry.icon = null;
            if (entry.none) return null;
            try
            {
                if (!bound) Bind();
                if (entry.item == null)
                {
                    // The first try is immediate because next starts at 0; misses are retried
                    // after 2, 4, 8 and 16 s, then every 30 s.
                    if (Time.realtimeSinceStartup < entry.next) return null;
                    entry.next = Time.realtimeSinceStartup + entry.wait;
                    entry.wait = Mathf.Min(entry.wait * 2, 30);
                    entry.item = Find(shop, entry.type, entry.id) ?? Find(inventory, entry.type, entry.id);
                    if (entry.item == null) return null;
                }
                // The icon is read again on each new frame from the stored item; a null icon marks
                // the entry none for good.
                entry.icon = ico.Invoke(entry.item, null) as Texture;
                entry.none = entry.icon == null;
                return entry.icon;
            }
            catch (Exception error)
            {
                // Any failure, including one from Bind, turns icons off for every ref.
                off = true;
                // Reflection wraps errors in TargetInvocationException, so the inner exception
                // gives the useful message.
                var thrown = error is TargetInvocationException && error.InnerException != null
                    ? error.InnerException : error;
                Debug.LogWarning("[DailyQuests] Reward item icons off, the cards show the item's text alone ("
                    + thrown.GetType().Name + ": " + thrown.Message + ").");
                return null;
            }
        }

        /// <summary>
        /// Needs exactly three colon-separated parts, digits only with no sign or spaces. The type
        /// must be 1 to 3 and the id at most uint.MaxValue. The third part must parse but is
        /// discarded: "2:150:0" gives type 2, id 150.
        /// </summary>
        private static bool Parse(string itemRef, out int type, out long id)
        {
            type = 0; id = 0;
            int index;
            var parts = itemRef.Split(':');
            return parts.Length == 3
                && int.TryParse(parts[0], NumberStyles.None,
                    CultureInfo.InvariantCulture, out type)
                && type >= 1 && type <= 3
                && long.TryParse(parts[1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out id) && id <= uint.MaxValue
                && int.TryParse(parts[2], NumberStyles.None,
                    CultureInfo.InvariantCulture, out index);
        }

        private static void Bind()
        {
            // Set before anything can throw, so a failing Bind is not retried.
            bound = true;
            var assembly = Assembly.Load("Assembly-CSharp");
            shop = assembly.GetType("la", true).GetField("q",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            inventory = assembly.GetType("fi", true).GetField("q",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            ico = assembly.GetType("bo", true).GetMethod("get_Ico",
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            // The return type must be a Texture, so the `as Texture` read in Get is meaningful.
            if (shop == null || inventory == null || ico == null
                || !typeof(Texture).IsAssignableFrom(ico.ReturnType))
                throw new InvalidOperationException("la.q, fi.q or bo.get_Ico not found");
        }

        /// <summary>
        /// Reads the static field, calls the type's list getter on its runtime type, then scans the
        /// list in order for the first item whose id matches.
        /// </summary>
        private static object Find(FieldInfo source, int type, long id)
        {
            var owner = source.GetValue(null);
            var getter = owner == null ? null : owner.GetType().GetMethod(lists[type],
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            var list = getter == null ? null : getter.Invoke(owner, null) as IList;
            // A null owner, a missing getter or a result that is not an IList all give null.
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                if (item == null) continue;
                var key = item.GetType();
                if (key != keyType[type])
                {
                    keyType[type] = key;
                    keyGet[type] = key.GetMethod(ids[type],
                        BindingFlags.Public | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                }
                var get = keyGet[type];
                // An id that Convert.ToInt64 cannot convert throws, and Get then turns icons off.
                if (get != null && Convert.ToInt64(
                    get.Invoke(item, null), CultureInfo.InvariantCulture) == id) return item;
            }
            return null;
        }
    }
}

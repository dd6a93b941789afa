/*
 * Turns the server's clan reply text into a ClanState snapshot, using NativeResponse to walk the
 * parsed tree. Read is the only entry point. It checks the result flag and version, then fills the
 * player's own task entries, then, only when a clan object is present, the clan fields, offers,
 * tasks and the done list. The private helpers come in two kinds. Int, Str, Array, Item, Goals and
 * Modes throw FormatException, so one bad required field fails the whole read. Opt, Choices,
 * Deputies, Members, Name and Done instead fall back to -1, empty or clamped values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using UnityEngine;

namespace SolviRa
{
    /// <summary>
    /// One finished clan task row built by ClanReader.Done; its numeric fields are clamped to zero
    /// or above, so zero also stands for a missing value.
    /// </summary>
    sealed class ClanDone
    {
        internal string clan_task = "";
        internal string title = "";
        internal int cap;
        internal int paidCap;
        internal int paidFund;
        internal int finished;
        internal bool unapproved;
    }

    sealed class ClanDeputy
    {
        internal int uid;
        internal string name = "";
    }

    /// <summary>
    /// The player's own entry for a clan task, read from the root "mine" array.
    /// </summary>
    sealed class ClanMine
    {
        internal string clan_task = "";
        internal string state = "";
        /// <summary>
        /// Stays -1, like paidFund, when the entry has no "paid" object; when "paid" is present,
        /// Read requires both values to be zero or above.
        /// </summary>
        internal int paidCap = -1;
        internal int paidFund = -1;
        internal int joined;
        internal ClanGoal[] progress;
        internal bool current;
        internal bool unapproved;
        internal string paidCapText;
        internal string paidFundText;
        internal float paidFirst;
        internal float paidHeight;
    }

    /// <summary>
    /// Result of ClanReader.Read. When result is false only error is filled, and when the reply has
    /// no clan object inClan stays false and every clan field keeps the default set here.
    /// </summary>
    sealed class ClanState
    {
        internal bool result;
        internal string error = "";
        internal string theme = "classic";
        internal int server_time;
        internal int cap;
        internal int lock_until;
        internal bool inClan;
        internal bool leader;
        internal string role = "member";
        internal bool can_spend;
        /// <summary>
        /// -1 means the clan object had no cap_share text; cap_tax, max_deputies, joins_today and
        /// max_joins_per_day use -1 for absent or non-numeric values through Opt.
        /// </summary>
        internal int cap_share = -1;
        internal int level;
        internal int treasury;
        internal int cap_tax = -1;
        internal int[] cap_tax_choices = new int[0];
        internal int max_deputies = -1;
        internal int joins_today = -1;
        internal int max_joins_per_day = -1;
        internal ClanDeputy[] deputies = new ClanDeputy[0];
        internal bool admitted;
        internal int reroll_price;
        internal int max_active;
        internal int admission_days;
        internal int admission_exp;
        internal int joined_at;
        internal int clan_exp_now;
        /// <summary>
        /// Only filled when the reply contains a clan object, because Read returns before calling
        /// Done otherwise.
        /// </summary>
        internal ClanDone[] done = new ClanDone[0];
        internal int clan_id;
        internal int fund;
        internal ClanOffer[] offers = new ClanOffer[0];
        internal ClanTask[] tasks = new ClanTask[0];
        internal ClanMine[] mine = new ClanMine[0];
    }

    static class ClanReader
    {
        /// <summary>
        /// Passed with the reply text to NativeResponse.Root as its limit.
        /// </summary>
        internal const int Limit = 1048576;

        /// <summary>
        /// Required signed integer: only a leading sign is allowed, so " 5" or "1,000" fail, as
        /// does a value outside the Int32 range. Any failure throws and aborts the whole Read.
        /// </summary>
        static int Int(object node, string key)
        {
            int value;
            if (!Int32.TryParse(NativeResponse.Text(node, key), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value)) {
                throw new FormatException("Invalid integer " + key);
            }
            return value;
        }

        /// <summary>
        /// Rejects text longer than the limit instead of cutting it, unlike Name and Done, which
        /// truncate.
        /// </summary>
        static string Str(object node, string key, int limit)
        {
            string value = NativeResponse.Text(node, key);
            if (value.Length > limit) throw new FormatException("Text length " + key);
            return value;
        }

        /// <summary>
        /// The node must be an array with at most limit elements; a missing key also fails here.
        /// </summary>
        static object Array(object node, string key, int limit)
        {
            object value = NativeResponse.Child(node, key);
            if (!NativeResponse.IsArray(value) || NativeResponse.Count(value) > limit) {
                throw new FormatException("Array " + key);
            }
            return value;
        }

        /// <summary>
        /// Each array element read this way must be an object, so one scalar element makes the
        /// containing read throw.
        /// </summary>
        static object Item(object array, int i)
        {
            object value = NativeResponse.At(array, i);
            if (!NativeResponse.IsObject(value)) throw new FormatException("Object required");
            return value;
        }

        /// <summary>
        /// Reads at most 8 goals. n is required and must be positive, while k and v default to 0
        /// when their text is empty. For example {"m":"x","n":"3"} gives k=0 and v=0, and n="0"
        /// throws.
        /// </summary>
        static ClanGoal[] Goals(object node, string key)
        {
            object array = Array(node, key, 8);
            ClanGoal[] goals = new ClanGoal[NativeResponse.Count(array)];
            for (int i = 0; i < goals.Length; i++) {
                object item = Item(array, i);
                goals[i] = new ClanGoal {
                    m = Str(item, "m", 32),
                    n = Int(item, "n"),
                    k = NativeResponse.Text(item, "k").Length > 0 ? Int(item, "k") : 0,
                    v = NativeResponse.Text(item, "v").Length > 0 ? Int(item, "v") : 0
                };
                if (goals[i].n <= 0) throw new FormatException("Goal target");
            }
            return goals;
        }

        /// <summary>
        /// A missing or non-array "modes" gives an empty array, but an array with more than 8
        /// entries throws. Each entry must be plain digits from 1 to 64, so "0", "65" or "-1" all
        /// throw.
        /// </summary>
        static int[] Modes(object node)
        {
            object array = NativeResponse.Child(node, "modes");
            if (!NativeResponse.IsArray(array)) return new int[0];
            if (NativeResponse.Count(array) > 8) throw new FormatException("Array modes");
            int[] modes = new int[NativeResponse.Count(array)];
            for (int i = 0; i < modes.Length; i++) {
                if (!Int32.TryParse(NativeResponse.Value(NativeResponse.At(array, i)),
                    NumberStyles.None, CultureInfo.InvariantCulture, out modes[i]) ||
                    modes[i] < 1 || modes[i] > 64) {
                    throw new FormatException("Mode");
                }
            }
            return modes;
        }

        /// <summary>
        /// Lenient: text that does not parse, has a sign, or exceeds 1440 gives 0, so the result
        /// always lies in 0..1440.
        /// </summary>
        static int Minutes(object node)
        {
            int value;
            if (!Int32.TryParse(NativeResponse.Text(node, "min_minutes"),
                NumberStyles.None, CultureInfo.InvariantCulture, out value) || value > 1440) {
                return 0;
            }
            return value;
        }

        internal static ClanState Read(string text)
        {
            // The result flag is read first; on failure only the error text (up to 128 characters)
            // is kept and no version check happens.
            object root = NativeResponse.Root(text, Limit);
            ClanState state = new ClanState();
            state.result = NativeResponse.Flag(root, "result");
            if (!state.result) { state.error = Str(root, "error", 128); return state; }
            // Any version text other than this exact one is rejected before any data field is
            // read.
            if (NativeResponse.Text(root, "version") != "clan-cap-v1") throw new FormatException("Version");
            // Any theme other than "halloween", including an empty one, becomes "classic".
            state.theme = NativeResponse.Text(root, "theme") == "halloween"
                ? "halloween" : "classic";
            state.server_time = Int(root, "server_time");
            state.cap = Int(root, "cap");
            state.lock_until = Int(root, "lock_until");
            // Up to 64 own entries; "current" and "unapproved" are true only for the exact text
            // "true".
            object mine = Array(root, "mine", 64);
            state.mine = new ClanMine[NativeResponse.Count(mine)];
            for (int i = 0; i < state.mine.Length; i++) {
                object item = Item(mine, i);
                ClanMine own = new ClanMine();
                own.clan_task = Str(item, "clan_task", 80);
                own.state = Str(item, "state", 16);
                own.joined = Int(item, "joined");
                own.progress = Goals(item, "progress");
                own.current = NativeResponse.Text(item, "current") == "true";
                own.unapproved = NativeResponse.Text(item, "unapproved") == "true";
                object paid = NativeResponse.Child(item, "paid");
                if (NativeResponse.IsObject(paid)) {
                    own.paidCap = Int(paid, "cap");
                    own.paidFund = Int(paid, "fund");
                    if (own.paidCap < 0 || own.paidFund < 0) throw new FormatException("Paid");
                }
                state.mine[i] = own;
            }
            object clan = NativeResponse.Child(root, "clan");
            // Without a clan object the state returns with inClan false and the done list left
            // empty.
            if (!NativeResponse.IsObject(clan)) return state;
            state.inClan = true;
            // clan_id and fund default to 0 when their text is empty, but malformed non-empty text
            // still throws through Int.
            state.clan_id = NativeResponse.Text(clan, "clan_id").Length > 0 ? Int(clan, "clan_id") : 0;
            state.fund = NativeResponse.Text(clan, "fund").Length > 0 ? Int(clan, "fund") : 0;
            state.cap_share = NativeResponse.Text(clan, "cap_share").Length > 0
                ? Int(clan, "cap_share") : -1;
            state.level = Int(clan, "level");
            state.treasury = Int(clan, "treasury");
            state.leader = NativeResponse.Flag(clan, "leader");
            string role = NativeResponse.Text(clan, "role");
            // Only "leader" and "deputy" are kept as given. An empty role with the leader flag set
            // becomes "leader", and anything else, such as "admin", becomes "member".
            state.role = role == "leader" || role == "deputy" ? role
                : role.Length == 0 && state.leader ? "leader" : "member";
            string spend = NativeResponse.Text(clan, "can_spend");
            // An explicit value wins, so "false" denies spending even to a leader; only when the
            // text is empty does the leader flag decide.
            state.can_spend = spend.Length > 0 ? spend == "true" : state.leader;
            state.cap_tax = Opt(clan, "cap_tax");
            state.max_deputies = Opt(clan, "max_deputies");
            state.joins_today = Opt(clan, "joins_today");
            state.max_joins_per_day = Opt(clan, "max_joins_per_day");
            state.cap_tax_choices = Choices(clan);
            state.deputies = Deputies(clan);
            state.admitted = NativeResponse.Flag(clan, "admitted");
            state.reroll_price = Int(clan, "reroll_price");
            state.max_active = Int(clan, "max_active");
            // The admission object and its four integers are required, unlike the optional Opt
            // fields above.
            object adm = NativeResponse.Child(clan, "admission");
            if (!NativeResponse.IsObject(adm)) throw new FormatException("Admission");
            state.admission_days = Int(adm, "days");
            state.admission_exp = Int(adm, "clan_exp");
            state.joined_at = Int(adm, "joined_at");
            state.clan_exp_now = Int(adm, "clan_exp_now");
            object offers = Array(clan, "offers", 64);
            state.offers = new ClanOffer[NativeResponse.Count(offers)];
            for (int i = 0; i < state.offers.Length; i++) {
                object item = Item(offers, i);
                ClanOffer offer = new ClanOffer();
                offer.tier = Int(item, "tier");
                offer.slot = Int(item, "slot");
                offer.task_id = Str(item, "task_id", 64);
                offer.title = Str(item, "title", 64);
                offer.text = Str(item, "text", 256);
                offer.goals = Goals(item, "goals");
                offer.cap = Int(item, "cap");
                offer.price = Int(item, "price");
                offer.bought = Str(item, "bought", 80);
                offer.period_ends = Int(item, "period_ends");
                offer.unapproved = NativeResponse.Text(item, "unapproved") == "true";
                offer.slots = NativeResponse.Text(item, "slots").Length > 0
                    ? Int(item, "slots") : 0;
                offer.modes = Modes(item);
                offer.min_minutes = Minutes(item);
                // The tier range 1..4 is checked after all other fields are parsed, so a bad tier
                // still throws even when everything else is valid.
                if (offer.tier < 1 || offer.tier > 4) throw new FormatException("Tier");
                state.offers[i] = offer;
            }
            object tasks = Array(clan, "tasks", 64);
            state.tasks = new ClanTask[NativeResponse.Count(tasks)];
            for (int i = 0; i < state.tasks.Length; i++) {
                object item = Item(tasks, i);
                ClanTask task = new ClanTask();
                task.clan_task = Str(item, "clan_task", 80);
                task.tier = Int(item, "tier");
                task.task_id = Str(item, "task_id", 64);
                task.title = Str(item, "title", 64);
                task.text = Str(item, "text", 256);
                task.goals = Goals(item, "goals");
                task.cap = Int(item, "cap");
                task.started = Int(item, "started");
                task.ends = Int(item, "ends");
                task.participants = Int(item, "participants");
                task.slots = Int(item, "slots");
                task.modes = Modes(item);
                task.min_minutes = Minutes(item);
                task.members = Members(item);
                // listed records whether a members array exists at all, because Members returns an
                // empty array both when it is absent and when it has more than 100 entries.
                task.listed = NativeResponse.IsArray(NativeResponse.Child(item, "members"));
                task.unapproved = NativeResponse.Text(item, "unapproved") == "true";
                state.tasks[i] = task;
            }
            // Done is read from the root, not from the clan object, but only on this path.
            state.done = Done(root);
            return state;
        }

        /// <summary>
        /// Non-throwing parse with -1 as its fallback. NumberStyles.None rejects signs, so a
        /// negative value such as "-3" also yields -1.
        /// </summary>
        static int Opt(object node, string key)
        {
            int value;
            return Int32.TryParse(NativeResponse.Text(node, key), NumberStyles.None,
                CultureInfo.InvariantCulture, out value) ? value : -1;
        }

        /// <summary>
        /// More than 101 entries gives an empty array. Otherwise entries that fail to parse or
        /// exceed 100 are skipped silently, while order and duplicates are kept, e.g.
        /// ["5","x","150","5"] gives [5,5].
        /// </summary>
        static int[] Choices(object clan)
        {
            object array = NativeResponse.Child(clan, "cap_tax_choices");
            if (!NativeResponse.IsArray(array) || NativeResponse.Count(array) > 101) return new int[0];
            List<int> values = new List<int>();
            for (int i = 0; i < NativeResponse.Count(array); i++) {
                int value;
                if (Int32.TryParse(NativeResponse.Value(NativeResponse.At(array, i)),
                    NumberStyles.None, CultureInfo.InvariantCulture, out value) && value <= 100) {
                    values.Add(value);
                }
            }
            return values.ToArray();
        }

        /// <summary>
        /// More than 20 entries gives an empty list. Non-object items and rows whose uid is
        /// missing, non-numeric or zero are dropped.
        /// </summary>
        static ClanDeputy[] Deputies(object clan)
        {
            object array = NativeResponse.Child(clan, "deputies");
            if (!NativeResponse.IsArray(array) || NativeResponse.Count(array) > 20) return new ClanDeputy[0];
            List<ClanDeputy> rows = new List<ClanDeputy>();
            for (int i = 0; i < NativeResponse.Count(array); i++) {
                object item = NativeResponse.At(array, i);
                if (!NativeResponse.IsObject(item)) continue;
                int uid = Opt(item, "uid");
                if (uid <= 0) continue;
                rows.Add(new ClanDeputy { uid = uid, name = Name(item) });
            }
            return rows.ToArray();
        }

        /// <summary>
        /// The literal text "null" becomes empty, and longer names are cut to 64 characters rather
        /// than rejected.
        /// </summary>
        static string Name(object node)
        {
            string name = NativeResponse.Text(node, "name");
            if (name == "null") name = "";
            return name.Length > 64 ? name.Substring(0, 64) : name;
        }

        /// <summary>
        /// Unlike Deputies, rows are kept even when uid is missing, in which case it is -1, and the
        /// state text has no length check.
        /// </summary>
        static ClanMember[] Members(object task)
        {
            object array = NativeResponse.Child(task, "members");
            if (!NativeResponse.IsArray(array) || NativeResponse.Count(array) > 100) return new ClanMember[0];
            List<ClanMember> rows = new List<ClanMember>();
            for (int i = 0; i < NativeResponse.Count(array); i++) {
                object item = NativeResponse.At(array, i);
                if (!NativeResponse.IsObject(item)) continue;
                ClanMember row = new ClanMember { uid = Opt(item, "uid"), name = Name(item),
                    state = NativeResponse.Text(item, "state") };
                // A bad progress array only empties this member's goals, so one malformed member
                // cannot make the whole Read throw.
                try {
                    row.progress = Goals(item, "progress");
                }
                catch (FormatException) {
                    row.progress = new ClanGoal[0];
                }
                rows.Add(row);
            }
            return rows.ToArray();
        }

        /// <summary>
        /// More than 50 rows gives an empty list, and non-object rows are skipped; clan_task is
        /// taken without a length limit.
        /// </summary>
        static ClanDone[] Done(object root)
        {
            object array = NativeResponse.Child(root, "done");
            if (!NativeResponse.IsArray(array) || NativeResponse.Count(array) > 50) {
                return new ClanDone[0];
            }
            List<ClanDone> rows = new List<ClanDone>();
            for (int i = 0; i < NativeResponse.Count(array); i++) {
                object item = NativeResponse.At(array, i);
                if (!NativeResponse.IsObject(item)) continue;
                ClanDone row = new ClanDone();
                row.clan_task = NativeResponse.Text(item, "clan_task");
                string title = NativeResponse.Text(item, "title");
                row.title = title.Length > 64 ? title.Substring(0, 64) : title;
                // Math.Max turns Opt's -1 for missing or unparsable values into 0, so cap and
                // finished are never negative.
                row.cap = Math.Max(0, Opt(item, "cap"));
                row.finished = Math.Max(0, Opt(item, "finished"));
                object paid = NativeResponse.Child(item, "paid");
                // Without a paid object both paid values stay 0, unlike ClanMine, which keeps -1
                // for the same case.
                if (NativeResponse.IsObject(paid)) {
                    row.paidCap = Math.Max(0, Opt(paid, "cap"));
                    row.paidFund = Math.Max(0, Opt(paid, "fund"));
                }
                row.unapproved = NativeResponse.Text(item, "unapproved") == "true";
                rows.Add(row);
            }
            return rows.ToArray();
        }
    }
}

/*
 * Turns a server response text into a CaseState snapshot for the Case window to paint from.
 * CaseReader.Read parses the root through NativeResponse. On a failed result it keeps only the
 * error and refusal details. Otherwise it checks the version, then reads the case catalog with its
 * basic and rare reward tables, the shop rows, held fragments, an optional clan block and optional
 * open, bought and handed outcomes. Required fields go through helpers that throw FormatException
 * on a bad integer, a negative count, over-long text or an oversize array, so one bad field fails
 * the whole read. Optional integers read through Opt become -2 when absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolviRa
{
    // One reward cell: either basic or rare.
    internal sealed class CaseReward
    {
        /// <summary>
        /// Stays 0 when the server sends chance as null or omits it; Reward fills the remaining
        /// fields only for the kinds that use them.
        /// </summary>
        internal int chance;
        internal int amount;
        internal int type;
        internal int id;
        internal int days;
        internal int hours;
        /// <summary>
        /// Used by fragment rewards: count is how many fragments, and target is the case id they
        /// belong to.
        /// </summary>
        internal int count;
        internal string kind = "", name = "", target = "";
        /// <summary>
        /// Filled only for enhancer_set rewards, which hold at most three ids.
        /// </summary>
        internal int[] ids = new int[0];
    }

    internal sealed class CaseInfo
    {
        internal string id = "", name = "", owner = "", art = "";
        /// <summary>
        /// pity_in is 0 when null, and pity is never below 0 because Read clamps Opt's -2 to zero.
        /// </summary>
        internal int price, rare_chance, opens, pity_in, pity;
        internal string pityText;
        internal CaseReward[] basic = new CaseReward[0];
        internal CaseReward[] rare = new CaseReward[0];
        // The measured width of pityText, kept across repaints; below zero until measured.
        internal float pityWidth = -1f;
        /// <summary>
        /// Read rejects any owner other than "personal" or "clan", so false here means a personal
        /// case.
        /// </summary>
        internal bool Clan { get { return owner == "clan"; } }
    }

    internal sealed class ShopRow
    {
        /// <summary>
        /// Read never sets gate, status, shownName or measured, so they start out null.
        /// </summary>
        internal string id = "", kind = "", gate, status, shownName, measured;
        internal int enhancer, hours, price;
        internal bool owned;
        // Clan enhancer rows only: the minimum clan level needed to buy it, and until when it is
        // active.
        internal int min_level = -2, until = -2;
        // The measurements are held per row and kept across repaints.
        internal float measuredAt = -1f, statusX, statusWidth;
        internal bool Clan { get { return kind == "clan_enhancer"; } }
    }

    internal sealed class HeraldArm
    {
        internal int id;
        internal string name = "", image = "";
        internal bool owned;
    }

    internal sealed class FundMove
    {
        /// <summary>
        /// amount is read as a signed integer, unlike most counts here; uid is 0 when the server
        /// sends null.
        /// </summary>
        internal int at, amount, uid;
        internal string kind = "", name = "", what = "";
    }

    internal sealed class CaseGrant
    {
        internal string outcome = "";
        internal int refund;
        internal bool extended, forever;
        /// <summary>
        /// -2 means no expiry is known. Term writes this only while it is still negative, so the
        /// first expiry found wins.
        /// </summary>
        internal int expires = -2;
    }

    internal sealed class CaseOpen
    {
        internal string case_id = "", pay = "";
        internal int price, ordinal;
        internal bool pity, test_only;
        /// <summary>
        /// Both stay -2 when the server omits them or sends something that is not an integer.
        /// </summary>
        internal int base_at = -2, rare_at = -2;
        internal CaseReward basic;
        internal CaseReward rare;
        internal CaseGrant[] granted = new CaseGrant[0];
        /// <summary>
        /// Holds extended, forever and expires_at read straight off the open node, separate from
        /// each entry in granted.
        /// </summary>
        internal CaseGrant term = new CaseGrant();
    }

    // What the Case window paints from.
    internal sealed class CaseState
    {
        /// <summary>
        /// roles is true only when the clan block carried a can_spend field at all.
        /// </summary>
        internal bool result, test_only, real_rewards, inClan, leader, can_spend, roles;
        internal bool fragments_enabled;
        internal int server_time, rev, cap, fragments_per_open, clan_id, fund;
        internal string error = "";
        /// <summary>
        /// Stays -1 when there is no clan block or its level is null.
        /// </summary>
        internal int clan_level = -1;
        internal CaseInfo[] cases = new CaseInfo[0];
        internal ShopRow[] shop = new ShopRow[0];
        internal HeraldArm[] herald = new HeraldArm[0];
        internal FundMove[] history = new FundMove[0];
        /// <summary>
        /// Keyed by case id, and only for ids present in cases; any other keys in the response are
        /// dropped.
        /// </summary>
        internal Dictionary<string, int> fragments = new Dictionary<string, int>();
        internal Dictionary<string, int> clanFragments = new Dictionary<string, int>();
        // The outcome of an open or a purchase just made.
        internal CaseOpen opened;
        internal CaseGrant bought;
        internal string bought_row = "";
        internal bool bought_test;
        // A handed-out case arrived.
        internal string handed_case = "";
        internal int handed;
        // A refused visit may say why: a clan reward needs more clan levels, a clan gift has
        // run out.
        internal int need_level = -2, clan_until = -2;
        internal bool clan_forever;

        /// <summary>
        /// Linear search that returns the first case with a matching id, or null when none matches.
        /// </summary>
        internal CaseInfo Case(string id)
        {
            foreach (var c in cases) if (c.id == id) return c;
            return null;
        }

        /// <summary>
        /// Returns 0 for a case with no entry, which covers a fragment field that was null or
        /// absent.
        /// </summary>
        internal int Held(string id)
        {
            int count;
            return fragments.TryGetValue(id, out count) ? count : 0;
        }

        internal int ClanHeld(string id)
        {
            int count;
            return clanFragments.TryGetValue(id, out count) ? count : 0;
        }
    }

    internal static class CaseReader
    {
        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576; it is passed to NativeResponse.Root as its limit.
        /// </summary>
        internal const int Limit = 1 << 20;

        private static int Int(object node, string key)
        {
            int value;
            // AllowLeadingSign accepts "-5" and "+5". Empty text, "5.0" or " 5" fails, so a
            // missing required field throws here.
            if (!int.TryParse(NativeResponse.Text(node, key), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value)) throw new FormatException("Invalid integer " + key);
            return value;
        }

        private static int Count(object node, string key)
        {
            int value = Int(node, key);
            // A field of "-1" passes Int but throws here.
            if (value < 0) throw new FormatException("Negative " + key);
            return value;
        }

        private static string Str(object node, string key, int limit)
        {
            string value = NativeResponse.Text(node, key);
            // Length counts UTF-16 code units, so the limit is in chars, not bytes.
            if (value.Length > limit) throw new FormatException("Text length " + key);
            return value;
        }

        private static object Arr(object node, string key, int limit)
        {
            object value = NativeResponse.Child(node, key);
            // A missing child, a non-array child or an array longer than limit all throw the same
            // error.
            if (!NativeResponse.IsArray(value) || NativeResponse.Count(value) > limit)
                throw new FormatException("Array " + key);
            return value;
        }

        private static object Item(object array, int i)
        {
            object node = NativeResponse.At(array, i);
            if (!NativeResponse.IsObject(node)) throw new FormatException("Object required");
            return node;
        }

        // Absent and null mean the same thing: the server omits a null field.
        private static bool Null(object node, string key)
        {
            string value = NativeResponse.Text(node, key);
            // Treats empty text and the literal "null" alike, so optional fields test this before
            // calling Count.
            return value.Length == 0 || value == "null";
        }

        internal static CaseReward Reward(object node)
        {
            var r = new CaseReward();
            r.kind = Str(node, "kind", 24);
            r.name = Str(node, "name", 64);
            if (!Null(node, "chance")) r.chance = Count(node, "chance");
            // An unknown kind leaves only kind, name and chance set, so a new reward type does not
            // fail the read.
            switch (r.kind)
            {
                case "exp":
                case "kb":
                    r.amount = Count(node, "amount");
                    break;
                case "fragment":
                    r.target = Str(node, "case", 32);
                    r.count = Count(node, "count");
                    break;
                case "item":
                    r.type = Count(node, "type");
                    r.id = Count(node, "id");
                    r.days = Count(node, "days");
                    break;
                case "enhancer":
                case "clan_enhancer":
                    r.id = Count(node, "id");
                    r.hours = Count(node, "hours");
                    break;
                case "enhancer_set":
                    // Caps the set at three ids; a fourth throws.
                    var set = Arr(node, "ids", 3);
                    r.ids = new int[NativeResponse.Count(set)];
                    for (int i = 0; i < r.ids.Length; i++)
                        if (!int.TryParse(NativeResponse.Value(NativeResponse.At(set, i)), NumberStyles.None,
                            CultureInfo.InvariantCulture, out r.ids[i]))
                            throw new FormatException("Enhancer id");
                    r.hours = Count(node, "hours");
                    break;
                case "emblem":
                    r.id = Count(node, "id");
                    break;
                default:
                    break;
            }
            return r;
        }

        private static CaseReward[] Table(object node, string key)
        {
            // Each reward table may hold up to 50 rewards, and every entry must be an object.
            var array = Arr(node, key, 50);
            var rewards = new CaseReward[NativeResponse.Count(array)];
            for (int i = 0; i < rewards.Length; i++) rewards[i] = Reward(Item(array, i));
            return rewards;
        }

        private static Dictionary<string, int> Held(object node, string key, CaseInfo[] cases)
        {
            var holder = NativeResponse.Child(node, key);
            if (!NativeResponse.IsObject(holder)) throw new FormatException("Object " + key);
            var held = new Dictionary<string, int>();
            // Looks up only the ids of cases already read, which is why Read calls this after the
            // catalog.
            foreach (var c in cases)
                if (!Null(holder, c.id)) held[c.id] = Count(holder, c.id);
            return held;
        }

        private static CaseGrant Grant(object node)
        {
            if (!NativeResponse.IsObject(node)) throw new FormatException("Grant");
            var g = new CaseGrant();
            g.outcome = Str(node, "outcome", 24);
            if (!Null(node, "refund_cap")) g.refund = Count(node, "refund_cap");
            // The outcome sets extended first; Term can then also turn it on from an "extended"
            // flag, but nothing turns it back off.
            g.extended = g.outcome == "extended";
            Term(node, g);
            return g;
        }

        private static void Term(object node, CaseGrant g)
        {
            if (NativeResponse.Text(node, "extended") == "true") g.extended = true;
            if (NativeResponse.Text(node, "forever") == "true") g.forever = true;
            int expires = Opt(node, "expires_at");
            // In a bought result, Grant runs Term on the granted node first, and then Read runs
            // Term on the bought node. If granted has expires_at 100 and bought has 200, the value
            // stays 100.
            if (expires >= 0 && g.expires < 0) g.expires = expires;
        }

        internal static FundMove[] ReadHistory(object a)
        {
            // Checks the count directly because the caller has already confirmed that the node is
            // an array.
            if (NativeResponse.Count(a) > 50) throw new FormatException("Array fund_history");
            var moves = new FundMove[NativeResponse.Count(a)];
            for (int i = 0; i < moves.Length; i++)
            {
                var node = Item(a, i);
                var m = new FundMove();
                m.at = Int(node, "at");
                m.amount = Int(node, "amount");
                m.kind = Str(node, "kind", 16);
                // A null uid becomes 0 and is not rejected.
                m.uid = Null(node, "uid") ? 0 : Count(node, "uid");
                m.name = Str(node, "name", 64);
                m.what = Str(node, "what", 32);
                moves[i] = m;
            }
            return moves;
        }

        private static int Opt(object node, string key)
        {
            int value;
            // Returns -2 for a field that is absent, null or not an integer, so a real -2 from the
            // server looks the same as a missing one.
            return int.TryParse(NativeResponse.Text(node, key), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value) ? value : -2;
        }

        internal static CaseState Read(string text)
        {
            object root = NativeResponse.Root(text, Limit);
            var state = new CaseState();
            state.result = NativeResponse.Flag(root, "result");
            // Failure returns early with every catalog field at its default and the arrays left
            // empty.
            if (!state.result)
            {
                state.error = Str(root, "error", 128);
                state.need_level = Opt(root, "need_level");
                state.clan_until = Opt(root, "clan_until");
                state.clan_forever = NativeResponse.Text(root, "forever") == "true";
                return state;
            }
            // Only this exact version string is accepted; any other version throws before more
            // fields are read.
            if (NativeResponse.Text(root, "version") != "clan-cap-cases-v1") throw new FormatException("Version");
            state.test_only = NativeResponse.Flag(root, "test_only");
            state.server_time = Int(root, "server_time");
            state.rev = Int(root, "rev");
            state.real_rewards = NativeResponse.Text(root, "real_rewards") == "true";
            state.cap = Count(root, "cap");
            state.fragments_per_open = Int(root, "fragments_per_open");
            // Both rev and fragments_per_open must be at least 1; zero or a negative value rejects
            // the catalog.
            if (state.rev < 1 || state.fragments_per_open < 1) throw new FormatException("Catalog");
            var caseArray = Arr(root, "cases", 20);
            state.cases = new CaseInfo[NativeResponse.Count(caseArray)];
            for (int i = 0; i < state.cases.Length; i++)
            {
                var node = Item(caseArray, i);
                var c = new CaseInfo();
                c.id = Str(node, "id", 32);
                c.name = Str(node, "name", 64); c.owner = Str(node, "owner", 16); c.art = Str(node, "art", 64);
                c.price = Count(node, "price"); c.rare_chance = Count(node, "rare_chance"); c.opens = Count(node, "opens");
                c.pity_in = Null(node, "pity_in") ? 0 : Count(node, "pity_in");
                // Opt gives -2 when pity is missing, and Math.Max(0, -2) turns that into 0.
                c.pity = Math.Max(0, Opt(node, "pity"));
                c.basic = Table(node, "base");
                c.rare = Table(node, "rare");
                // Runs only after all fields are parsed, so a bad field inside the case throws
                // first with its own message.
                if (c.id.Length == 0 || (c.owner != "personal" && c.owner != "clan")) throw new FormatException("Case");
                state.cases[i] = c;
            }
            var shopArray = Arr(root, "shop", 100);
            state.shop = new ShopRow[NativeResponse.Count(shopArray)];
            for (int i = 0; i < state.shop.Length; i++)
            {
                var node = Item(shopArray, i);
                var r = new ShopRow();
                r.id = Str(node, "id", 32); r.kind = Str(node, "kind", 32);
                r.enhancer = Count(node, "enhancer"); r.hours = Count(node, "hours"); r.price = Count(node, "price");
                r.owned = NativeResponse.Text(node, "owned_forever") == "true";
                r.min_level = Opt(node, "min_clan_level");
                r.until = Opt(node, "active_until");
                // A row counts as owned if either owned_forever or forever is "true".
                r.owned |= NativeResponse.Text(node, "forever") == "true";
                if (r.id.Length == 0) throw new FormatException("Shop row");
                state.shop[i] = r;
            }
            state.fragments = Held(root, "fragments", state.cases);
            state.fragments_enabled = NativeResponse.Text(root, "fragments_enabled") == "true";
            var clan = NativeResponse.Child(root, "clan");
            // Without a clan object, inClan stays false and the clan fields, fragments, herald and
            // history keep their defaults.
            if (NativeResponse.IsObject(clan))
            {
                state.inClan = true;
                state.clan_id = Count(clan, "clan_id");
                if (!Null(clan, "level")) state.clan_level = Count(clan, "level");
                state.leader = NativeResponse.Flag(clan, "leader");
                state.fund = Count(clan, "fund");
                // can_spend is the clan's own per-role switch.  Where a server does not send it,
                // leadership alone decides, as it always did.
                string spend = NativeResponse.Text(clan, "can_spend");
                state.roles = spend.Length > 0;
                // Example: if can_spend is "false", the member cannot spend even as leader. If the
                // field is absent, a leader gets true and anyone else false.
                state.can_spend = state.roles ? spend == "true" : state.leader;
                state.clanFragments = Held(clan, "fragments", state.cases);
                var herald = Arr(clan, "herald", 500);
                state.herald = new HeraldArm[NativeResponse.Count(herald)];
                for (int i = 0; i < state.herald.Length; i++)
                {
                    var node = Item(herald, i);
                    var r = new HeraldArm();
                    r.id = Count(node, "id"); r.name = Str(node, "name", 64);
                    r.owned = NativeResponse.Flag(node, "owned"); r.image = Str(node, "image", 128);
                    state.herald[i] = r;
                }
                // An older server does not send the history.  The window still opens and paints
                // the catalog; only the money history is missing.
                var history = NativeResponse.Child(clan, "fund_history");
                // A fund_history that is present but not an array is skipped, not rejected.
                if (NativeResponse.IsArray(history)) state.history = ReadHistory(history);
            }
            var open = NativeResponse.Child(root, "open");
            if (NativeResponse.IsObject(open))
            {
                var o = new CaseOpen();
                o.case_id = Str(open, "case_id", 32);
                o.pay = Str(open, "pay", 16); o.price = Count(open, "price");
                o.ordinal = Count(open, "ordinal");
                o.pity = NativeResponse.Flag(open, "pity");
                o.test_only = NativeResponse.Flag(open, "test_only");
                o.base_at = Opt(open, "base_at"); o.rare_at = Opt(open, "rare_at");
                var b = NativeResponse.Child(open, "base");
                // The base reward is required, while the rare reward is optional and stays null
                // when absent.
                if (!NativeResponse.IsObject(b)) throw new FormatException("Open base");
                o.basic = Reward(b);
                var rare = NativeResponse.Child(open, "rare");
                if (NativeResponse.IsObject(rare)) o.rare = Reward(rare);
                // Up to two grants are allowed, and Grant throws on any entry that is not an
                // object.
                var granted = Arr(open, "granted", 2);
                o.granted = new CaseGrant[NativeResponse.Count(granted)];
                for (int i = 0; i < o.granted.Length; i++) o.granted[i] = Grant(NativeResponse.At(granted, i));
                Term(open, o.term);
                state.opened = o;
            }
            var bought = NativeResponse.Child(root, "bought");
            if (NativeResponse.IsObject(bought))
            {
                state.bought_row = Str(bought, "row_id", 32);
                // Grant throws if bought has no granted object, so the whole read fails.
                state.bought = Grant(NativeResponse.Child(bought, "granted"));
                state.bought_test = NativeResponse.Flag(bought, "test_only");
                Term(bought, state.bought);
            }
            var handed = NativeResponse.Child(root, "handed");
            if (NativeResponse.IsObject(handed))
            {
                state.handed_case = Str(handed, "case_id", 32);
                // Count rejects a negative number of handed-out cases.
                state.handed = Count(handed, "count");
            }
            return state;
        }
    }
}

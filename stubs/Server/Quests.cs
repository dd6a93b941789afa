// Stands in for the game's web server: daily account quests, clan tasks, clan cases, the clan
// shop and CAP fund (the POSTs with the form fields ccid and request, a JSON action).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server
{
    static class Quests
    {
        // metric, title, text, base goal
        static readonly string[][] Catalog = {
            new[] { "kills", "Охотник", "Победи врагов: {0}", "12" },
            new[] { "wins", "Победитель", "Выиграй раундов: {0}", "2" },
            new[] { "headshots", "Меткий стрелок", "Убей в голову: {0}", "5" },
            new[] { "hits", "Стрелок", "Попади во врагов: {0}", "40" },
            new[] { "rounds", "Боец", "Сыграй раундов: {0}", "3" },
        };
        const int WeeklyGoal = 5, RerollCost = 100, RerollsPerDay = 3;

        static string Str(JsonObject o, string k) { var v = o[k] as JsonValue; return v == null ? "" : v.ToString(); }
        static int Int(JsonObject o, string k, int otherwise) { int v; return int.TryParse(Str(o, k), out v) ? v : otherwise; }
        static bool Rid(string r) { return r.Length == 32 && r.All(Uri.IsHexDigit); }
        static JsonObject Request(Req q) { try { return JsonNode.Parse(q["request"] ?? "") as JsonObject; } catch (Exception) { return null; } }

        // The player a request comes from (signed in, not banned) and its request body; a refusal where either is missing.
        static Reply Open(State s, Req q, out Account a, out JsonObject r)
        {
            a = q.Ccid.Length == 32 ? s.Account(q.Ccid) : null;
            r = null;
            if (a == null || s.BanOf(a.Uid) != null) return Reply.Fail("access_denied");
            r = Request(q);
            return r == null ? Reply.Fail("invalid_request") : null;
        }
        static int Hash(string s) { int h = 17; foreach (char c in s) h = h * 31 + c; return h & 0x7fffffff; }
        static long Midnight { get { return new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1)).ToUnixTimeSeconds(); } }

        static Quest Make(int uid, string day, int slot, int revision)
        {
            var c = Catalog[(Hash(uid + day) + slot + revision * 3) % Catalog.Length];
            int goal = int.Parse(c[3]) * (2 + slot) / 2;
            return new Quest { Id = c[0] + "-" + slot + "-" + revision, Metric = c[0], Title = c[1], Text = string.Format(c[2], goal),
                Slot = slot, Revision = revision, Goal = goal, Kb = 100 * (slot + 1), Xp = 50 * (slot + 1) };
        }

        internal static Quest[] Today(Account a)
        {
            Quest[] t;
            if (!a.Days.TryGetValue(State.Day, out t)) a.Days[State.Day] = t = new[] { Make(a.Uid, State.Day, 0, 0), Make(a.Uid, State.Day, 1, 0), Make(a.Uid, State.Day, 2, 0) };
            return t;
        }

        static int WeekDone(Account a)
        {
            return Math.Min(WeeklyGoal, a.Days.Count(d => State.WeekOf(DateTime.Parse(d.Key)) == State.Week && d.Value.All(x => x.Complete)));
        }

        static IEnumerable<Quest> Pending(Account a) { return a.Days.Where(d => d.Key != State.Day).SelectMany(d => d.Value).Where(x => x.Complete && !x.Claimed); }

        static void Pay(Account a, int kb, int xp) { a.Kb += kb; a.Xp += xp; a.Exp += xp; a.Rev++; }

        // A battle's counters move the day's quests and the clan tasks the player joined.
        internal static void Count(State s, Account a, string metric, int n)
        {
            if (n <= 0) return;
            a.Stats[metric] = a.Stat(metric) + n;
            string wk = State.Week + "|" + metric;
            int w; a.Week.TryGetValue(wk, out w); a.Week[wk] = w + n;
            foreach (var t in Today(a)) if (t.Metric == metric && !t.Complete) t.Progress = Math.Min(t.Goal, t.Progress + n);
            var c = s.ClanOf(a);
            if (c == null) return;
            foreach (var t in c.Tasks.Where(x => x.Finished == 0 && x.Metric == metric && x.Progress.ContainsKey(a.Uid)).ToList())
            {
                t.Progress[a.Uid] += n;
                if (t.Total < t.Goal) continue;
                t.Finished = State.Now;
                c.Exp += 100 * t.Tier;
                foreach (int uid in t.Progress.Keys)
                {
                    int fund = t.Cap * c.CapTax / 100, own = t.Cap - fund;
                    var m = s.ByUid(uid);
                    if (m != null) { m.Cap += own; m.Rev++; }
                    if (fund > 0) s.Fund(c, fund, "share", m, t.Id);
                    t.Paid[uid] = new[] { own, fund };
                }
            }
        }

        static JsonObject QuestJson(Quest t)
        {
            return new JsonObject { ["slot"] = t.Slot, ["revision"] = t.Revision, ["goal"] = t.Goal, ["progress"] = t.Progress,
                ["reward_kb"] = t.Kb, ["reward_xp"] = t.Xp, ["id"] = t.Id, ["title"] = t.Title, ["description"] = t.Text,
                ["metric"] = t.Metric, ["reward_item"] = t.Slot == 2 ? "Оружие на 7 дней" : "", ["reward_item_ref"] = t.Slot == 2 ? "1:5:0" : "", ["bonus_item"] = "", ["bonus_item_ref"] = "",
                ["done"] = t.Complete, ["claimed"] = t.Claimed };
        }

        static JsonObject QuestState(Account a)
        {
            var today = Today(a);
            var tasks = new JsonArray();
            foreach (var t in today) tasks.Add(QuestJson(t));
            return new JsonObject { ["result"] = true, ["version"] = "quests-account-v1", ["test_only"] = false, ["uid"] = a.Uid,
                ["day"] = State.Day, ["week"] = State.Week, ["server_time"] = State.Now, ["ends"] = Midnight,
                ["weekly_progress"] = WeekDone(a), ["weekly_goal"] = WeeklyGoal, ["weekly_kb"] = 1000, ["weekly_xp"] = 500,
                ["weekly_claimed"] = a.WeeksClaimed.Contains(State.Week), ["wallet_kb"] = a.Kb, ["wallet_xp"] = a.Xp,
                ["reroll_cost"] = RerollCost, ["rerolls_left"] = Math.Max(0, RerollsPerDay - a.Rerolls),
                ["completed"] = today.Count(t => t.Complete), ["pending_claims"] = Pending(a).Count(), ["tasks"] = tasks };
        }

        // POST /api/game/quests
        internal static Reply Daily(State s, Req q)
        {
            Account a; JsonObject r;
            Reply refused = Open(s, q, out a, out r);
            if (refused != null) return refused;
            string action = Str(r, "action"), rid = Str(r, "request_id");
            if (action != "state")
            {
                if (!Rid(rid)) return Reply.Fail("invalid_request_id");
                if (!s.Requests.Add(a.Uid + "|" + rid)) return Reply.Json(QuestState(a));
                string e = DailyAction(a, r, action);
                if (e != null) { s.Requests.Remove(a.Uid + "|" + rid); return Reply.Fail(e); }
            }
            return Reply.Json(QuestState(a));
        }

        static string DailyAction(Account a, JsonObject r, string action)
        {
            var today = Today(a);
            switch (action)
            {
                case "claim_week":
                    if (WeekDone(a) < WeeklyGoal) return "week_not_completed";
                    if (a.WeeksClaimed.Add(State.Week)) Pay(a, 1000, 500);
                    return null;
                case "claim_pending":
                    foreach (var t in Pending(a).ToList()) { t.Claimed = true; Pay(a, t.Kb, t.Xp); }
                    return null;
                case "claim_event":
                    return "event_unavailable";
                case "claim":
                case "reroll":
                    if (Str(r, "day") != State.Day) return "day_changed";
                    int slot = Int(r, "slot", -1);
                    if (slot < 0 || slot > 2) return "invalid_task";
                    var q = today[slot];
                    if (Int(r, "revision", -1) != q.Revision) return "task_changed";
                    if (action == "claim")
                    {
                        if (!q.Complete) return "not_completed";
                        if (!q.Claimed) { q.Claimed = true; Pay(a, q.Kb, q.Xp); if (slot == 2) Grant(a, 1, 5, State.Now + 7 * 86400L); }
                        return null;
                    }
                    if (q.Complete) return "completed_task";
                    if (Int(r, "expected_price", -1) != RerollCost) return "price_changed";
                    if (a.Rerolls >= RerollsPerDay) return "no_replacement_available";
                    if (a.Kb < RerollCost) return "insufficient_funds";
                    a.Kb -= RerollCost; a.Rerolls++; a.Rev++;
                    today[slot] = Make(a.Uid, State.Day, slot, q.Revision + 1);
                    return null;
            }
            return "invalid_action";
        }

        // ---- clan tasks

        static string OfferId(int tier, int index) { return Catalog[index][0] + "-t" + tier; }
        static int Price(int tier) { return 300 * tier; }

        static JsonArray Goals(string metric, int goal, int have)
        {
            return new JsonArray { new JsonObject { ["m"] = metric, ["n"] = goal, ["v"] = Math.Min(goal, have) } };
        }

        static JsonObject ClanState(State s, Account a)
        {
            var c = s.ClanOf(a);
            var mine = new JsonArray();
            var done = new JsonArray();
            var root = new JsonObject { ["result"] = true, ["version"] = "clan-cap-v1", ["theme"] = "classic", ["server_time"] = State.Now,
                ["cap"] = a.Cap, ["lock_until"] = 0, ["mine"] = mine, ["done"] = done };
            if (c == null) return root;
            foreach (var t in c.Tasks.Where(x => x.Progress.ContainsKey(a.Uid)))
            {
                var row = new JsonObject { ["clan_task"] = t.Id, ["state"] = t.Finished > 0 ? "done" : State.Now > t.Ends ? "expired" : "active",
                    ["joined"] = t.Joined[a.Uid], ["progress"] = Goals(t.Metric, t.Goal, t.Progress[a.Uid]), ["current"] = t.Finished == 0, ["unapproved"] = false };
                int[] paid;
                if (t.Paid.TryGetValue(a.Uid, out paid))
                {
                    row["paid"] = new JsonObject { ["cap"] = paid[0], ["fund"] = paid[1] };
                    if (t.Finished > State.Now - 7 * 86400)
                        done.Add(new JsonObject { ["clan_task"] = t.Id, ["title"] = t.Title, ["cap"] = t.Cap, ["finished"] = t.Finished,
                            ["paid"] = new JsonObject { ["cap"] = paid[0], ["fund"] = paid[1] }, ["unapproved"] = false });
                }
                mine.Add(row);
            }
            bool leader = c.Leader == a.Uid, deputy = c.Deputies.Contains(a.Uid);
            var offers = new JsonArray();
            for (int tier = 1; tier <= 4; tier++)
            {
                int i = Offer(c, tier);
                var bought = c.Tasks.FirstOrDefault(t => t.Tier == tier && t.Catalog == i && t.Finished == 0 && t.Ends > State.Now);
                offers.Add(new JsonObject { ["tier"] = tier, ["slot"] = 0, ["task_id"] = OfferId(tier, i), ["title"] = Catalog[i][1],
                    ["text"] = string.Format(Catalog[i][2], Goal(tier, i)), ["goals"] = Goals(Catalog[i][0], Goal(tier, i), 0), ["cap"] = 40 * tier,
                    ["price"] = Price(tier), ["bought"] = bought == null ? "" : bought.Id, ["period_ends"] = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(7 - ((int)DateTime.UtcNow.DayOfWeek + 6) % 7)).ToUnixTimeSeconds(),
                    ["unapproved"] = false, ["slots"] = 5, ["modes"] = new JsonArray(), ["min_minutes"] = 0 });
            }
            var tasks = new JsonArray();
            foreach (var t in c.Tasks.Where(x => x.Finished == 0 && x.Ends > State.Now))
            {
                var members = new JsonArray();
                foreach (var p in t.Progress)
                {
                    var m = s.ByUid(p.Key);
                    members.Add(new JsonObject { ["uid"] = p.Key, ["name"] = m == null ? "" : m.Nick, ["state"] = "active", ["progress"] = Goals(t.Metric, t.Goal, p.Value) });
                }
                tasks.Add(new JsonObject { ["clan_task"] = t.Id, ["tier"] = t.Tier, ["task_id"] = OfferId(t.Tier, t.Catalog), ["title"] = t.Title, ["text"] = t.Text,
                    ["goals"] = Goals(t.Metric, t.Goal, t.Total), ["cap"] = t.Cap, ["started"] = t.Started, ["ends"] = t.Ends, ["participants"] = t.Progress.Count,
                    ["slots"] = t.Slots, ["modes"] = new JsonArray(), ["min_minutes"] = 0, ["members"] = members, ["unapproved"] = false });
            }
            var deputies = new JsonArray();
            foreach (int d in c.Deputies) { var m = s.ByUid(d); deputies.Add(new JsonObject { ["uid"] = d, ["name"] = m == null ? "" : m.Nick }); }
            int joins; c.JoinsToday.TryGetValue(State.Day + "|" + a.Uid, out joins);
            root["clan"] = new JsonObject { ["clan_id"] = c.Id, ["fund"] = c.Fund, ["cap_share"] = c.CapTax, ["level"] = c.Level, ["treasury"] = c.Money,
                ["leader"] = leader, ["role"] = leader ? "leader" : deputy ? "deputy" : "member", ["can_spend"] = leader || deputy, ["cap_tax"] = c.CapTax,
                ["max_deputies"] = 2, ["joins_today"] = joins, ["max_joins_per_day"] = 2, ["cap_tax_choices"] = new JsonArray(0, 5, 10, 20, 30),
                ["deputies"] = deputies, ["admitted"] = true, ["reroll_price"] = 100, ["max_active"] = 2,
                ["admission"] = new JsonObject { ["days"] = 0, ["clan_exp"] = 0, ["joined_at"] = a.JoinedClanAt, ["clan_exp_now"] = c.Exp },
                ["offers"] = offers, ["tasks"] = tasks, ["fund_history"] = History(c) };
            return root;
        }

        static int Offer(Clan c, int tier) { int i; return c.Offers.TryGetValue(tier, out i) ? i : tier - 1; }
        static int Goal(int tier, int i) { return int.Parse(Catalog[i][3]) * tier * 3; }

        static JsonArray History(Clan c)
        {
            var h = new JsonArray();
            foreach (var m in c.History)
                h.Add(new JsonObject { ["at"] = long.Parse(m[0]), ["amount"] = int.Parse(m[1]), ["kind"] = m[2], ["uid"] = m[3].Length == 0 ? null : (JsonNode)int.Parse(m[3]), ["name"] = m[4], ["what"] = m[5] });
            return h;
        }

        // POST /api/game/clan-tasks
        internal static Reply ClanTasks(State s, Req q)
        {
            Account a; JsonObject r;
            Reply refused = Open(s, q, out a, out r);
            if (refused != null) return refused;
            string action = Str(r, "action"), rid = Str(r, "request_id");
            if (action != "state")
            {
                if (!Rid(rid)) return Reply.Fail("invalid_request");
                if (!s.Requests.Add(a.Uid + "|" + rid)) return Reply.Json(ClanState(s, a));
                string e = ClanAction(s, a, r, action);
                if (e != null) { s.Requests.Remove(a.Uid + "|" + rid); return Reply.Fail(e); }
            }
            return Reply.Json(ClanState(s, a));
        }

        static string ClanAction(State s, Account a, JsonObject r, string action)
        {
            var c = s.ClanOf(a);
            if (c == null) return "not_in_clan";
            bool spender = c.Leader == a.Uid || c.Deputies.Contains(a.Uid);
            switch (action)
            {
                case "deposit":
                    int amount = Int(r, "amount", 0);
                    if (amount <= 0 || amount > a.Cap) return "insufficient_cap";
                    a.Cap -= amount; a.Rev++;
                    s.Fund(c, amount, "deposit", a, "");
                    c.Exp += amount / 10;
                    return null;
                case "buy":
                case "reroll":
                    if (!spender) return "not_leader";
                    int tier = Int(r, "tier", 0);
                    if (tier < 1 || tier > 4 || Int(r, "slot", -1) != 0) return "no_such_task";
                    int i = Offer(c, tier);
                    if (Str(r, "task_id") != OfferId(tier, i)) return "offer_changed";
                    int price = action == "buy" ? Price(tier) : 100;
                    if (Int(r, "expected_price", -1) != price) return "price_changed";
                    if (c.Money < price) return "insufficient_treasury";
                    if (action == "reroll") { c.Money -= price; c.Offers[tier] = (i + 1) % Catalog.Length; return null; }
                    if (c.Tasks.Any(t => t.Tier == tier && t.Catalog == i && t.Finished == 0 && t.Ends > State.Now)) return "already_bought";
                    c.Money -= price;
                    c.Tasks.Add(new ClanTask { Id = "ct" + c.Id + "-" + c.Next++, Tier = tier, Catalog = i, Metric = Catalog[i][0], Title = Catalog[i][1],
                        Text = string.Format(Catalog[i][2], Goal(tier, i)), Goal = Goal(tier, i), Cap = 40 * tier, Started = State.Now, Ends = State.Now + 3 * 86400 });
                    return null;
                case "join":
                    var task = c.Tasks.FirstOrDefault(t => t.Id == Str(r, "clan_task"));
                    if (task == null) return "no_such_task";
                    if (task.Finished > 0 || task.Ends <= State.Now) return "task_ended";
                    if (task.Progress.ContainsKey(a.Uid)) return "already_joined";
                    if (task.Progress.Count >= task.Slots) return "no_free_slot";
                    if (c.Tasks.Count(t => t.Finished == 0 && t.Ends > State.Now && t.Progress.ContainsKey(a.Uid)) >= 2) return "too_many_active";
                    string key = State.Day + "|" + a.Uid;
                    int joins; c.JoinsToday.TryGetValue(key, out joins);
                    if (joins >= 2) return "daily_limit";
                    c.JoinsToday[key] = joins + 1;
                    task.Progress[a.Uid] = 0; task.Joined[a.Uid] = State.Now;
                    return null;
                case "deputy":
                    if (c.Leader != a.Uid) return "not_leader";
                    int uid = Int(r, "uid", 0);
                    if (uid == a.Uid) return "invalid_target";
                    if (!c.Members.Contains(uid)) return "not_a_member";
                    if (Str(r, "deputy") == "true") { if (!c.Deputies.Contains(uid) && c.Deputies.Count >= 2) return "too_many_deputies"; c.Deputies.Add(uid); }
                    else c.Deputies.Remove(uid);
                    return null;
                case "cap_tax":
                    if (!spender) return "not_leader";
                    int p = Int(r, "percent", -1);
                    if (p != 0 && p != 5 && p != 10 && p != 20 && p != 30) return "invalid_tax";
                    c.CapTax = p;
                    return null;
            }
            return "invalid_request";
        }

        // ---- clan cases and the clan shop (POST /api/game/clan-cases)

        // id, name, owner, art, price, rare chance %; base and rare tables: kind, name, chance, then the kind's fields
        static readonly string[][] Cases = {
            new[] { "soldier", "Кейс бойца", "personal", "soldier", "150", "10" },
            new[] { "clan", "Кейс клана", "clan", "clan", "600", "20" },
        };
        static readonly string[][][] Base = {
            new[] { new[] { "kb", "КБ", "50", "200" }, new[] { "exp", "Опыт", "30", "300" }, new[] { "fragment", "Фрагменты", "20", "soldier", "3" } },
            new[] { new[] { "kb", "КБ", "60", "1000" }, new[] { "fragment", "Фрагменты", "40", "clan", "2" } },
        };
        static readonly string[][][] Rare = {
            new[] { new[] { "item", "Оружие на 7 дней", "60", "1", "5", "7" }, new[] { "enhancer", "Усилитель", "40", "3", "24" } },
            new[] { new[] { "emblem", "Герб", "50", "1001" }, new[] { "clan_enhancer", "Клановый усилитель", "50", "4", "72" } },
        };
        // row id, kind, enhancer, hours (0 forever), price CAP, min clan level
        static readonly string[][] Rows = {
            new[] { "xp24", "enhancer", "1", "24", "120", "0" }, new[] { "kb72", "enhancer", "2", "72", "300", "0" },
            new[] { "clanxp", "clan_enhancer", "5", "168", "900", "2" }, new[] { "clanforever", "clan_enhancer", "6", "0", "5000", "5" },
        };
        const int FragmentsPerOpen = 10, CatalogRev = 1;
        internal static readonly int[] Arms = { 1001, 1002, 1003, 1004 };

        static JsonObject RewardJson(string[] x)
        {
            var o = new JsonObject { ["kind"] = x[0], ["name"] = x[1], ["chance"] = int.Parse(x[2]) };
            switch (x[0])
            {
                case "kb": case "exp": o["amount"] = int.Parse(x[3]); break;
                case "fragment": o["case"] = x[3]; o["count"] = int.Parse(x[4]); break;
                case "item": o["type"] = int.Parse(x[3]); o["id"] = int.Parse(x[4]); o["days"] = int.Parse(x[5]); break;
                case "enhancer": case "clan_enhancer": o["id"] = int.Parse(x[3]); o["hours"] = int.Parse(x[4]); break;
                case "emblem": o["id"] = int.Parse(x[3]); break;
            }
            return o;
        }

        static JsonObject Held(Dictionary<string, int> d)
        {
            var o = new JsonObject();
            foreach (var c in Cases) { int n; d.TryGetValue(c[0], out n); o[c[0]] = n; }
            return o;
        }

        static JsonObject CaseState(State s, Account a)
        {
            var cases = new JsonArray();
            for (int i = 0; i < Cases.Length; i++)
            {
                var c = Cases[i];
                int opens; a.Opens.TryGetValue(c[0], out opens);
                var b = new JsonArray(); foreach (var x in Base[i]) b.Add(RewardJson(x));
                var r = new JsonArray(); foreach (var x in Rare[i]) r.Add(RewardJson(x));
                cases.Add(new JsonObject { ["id"] = c[0], ["name"] = c[1], ["owner"] = c[2], ["art"] = c[3], ["price"] = int.Parse(c[4]),
                    ["rare_chance"] = int.Parse(c[5]), ["opens"] = opens, ["pity_in"] = 10 - opens % 10, ["pity"] = 10, ["base"] = b, ["rare"] = r });
            }
            var clan = s.ClanOf(a);
            var shop = new JsonArray();
            foreach (var x in Rows)
            {
                int id = int.Parse(x[2]);
                var row = new JsonObject { ["id"] = x[0], ["kind"] = x[1], ["enhancer"] = id, ["hours"] = int.Parse(x[3]), ["price"] = int.Parse(x[4]),
                    ["min_clan_level"] = int.Parse(x[5]) };
                long until;
                if (x[1] == "clan_enhancer" && clan != null && clan.Enhancers.TryGetValue(id, out until)) { if (until == 0) row["forever"] = true; else row["active_until"] = until; }
                if (x[1] == "enhancer" && a.Items.Any(t => t.Type == 2 && t.Id == id && t.Until == 0)) row["owned_forever"] = true;
                shop.Add(row);
            }
            var root = new JsonObject { ["result"] = true, ["version"] = "clan-cap-cases-v1", ["test_only"] = false, ["server_time"] = State.Now,
                ["rev"] = CatalogRev, ["real_rewards"] = true, ["cap"] = a.Cap, ["fragments_per_open"] = FragmentsPerOpen, ["cases"] = cases,
                ["shop"] = shop, ["fragments"] = Held(a.Fragments), ["fragments_enabled"] = true };
            if (clan != null)
            {
                var herald = new JsonArray();
                foreach (int id in Arms) herald.Add(new JsonObject { ["id"] = id, ["name"] = "Герб " + id, ["owned"] = clan.OwnedArms.Contains(id), ["image"] = Pictures.ArmAddress(id) });
                root["clan"] = new JsonObject { ["clan_id"] = clan.Id, ["level"] = clan.Level, ["leader"] = clan.Leader == a.Uid, ["fund"] = clan.Fund,
                    ["can_spend"] = clan.Leader == a.Uid || clan.Deputies.Contains(a.Uid), ["fragments"] = Held(clan.Fragments), ["herald"] = herald,
                    ["fund_history"] = History(clan) };
            }
            return root;
        }

        internal static Reply ClanCases(State s, Req q)
        {
            Account a; JsonObject r;
            Reply refused = Open(s, q, out a, out r);
            if (refused != null) return refused;
            string action = Str(r, "action"), rid = Str(r, "request_id");
            JsonObject extra = null;
            if (action != "cases")
            {
                if (!Rid(rid)) return Reply.Fail("invalid_request");
                if (!s.Requests.Add(a.Uid + "|" + rid)) return Reply.Json(CaseState(s, a));
                var e = CaseAction(s, a, r, action, out extra);
                if (e != null) { s.Requests.Remove(a.Uid + "|" + rid); return Reply.Json(e); }
            }
            var st = CaseState(s, a);
            if (extra != null) foreach (var p in extra.ToList()) { extra.Remove(p.Key); st[p.Key] = p.Value; }
            return Reply.Json(st);
        }

        static JsonObject Refuse(string code) { return new JsonObject { ["result"] = false, ["error"] = code }; }

        static JsonObject CaseAction(State s, Account a, JsonObject r, string action, out JsonObject extra)
        {
            extra = null;
            var clan = s.ClanOf(a);
            bool spender = clan != null && (clan.Leader == a.Uid || clan.Deputies.Contains(a.Uid));
            if (action == "shop")
            {
                var row = Rows.FirstOrDefault(x => x[0] == Str(r, "row_id"));
                if (row == null) return Refuse("no_such_row");
                if (Int(r, "expected_price", -1) != int.Parse(row[4]) || Int(r, "expected_rev", -1) != CatalogRev) return Refuse("price_changed");
                int price = int.Parse(row[4]), id = int.Parse(row[2]), hours = int.Parse(row[3]);
                long until = hours == 0 ? 0 : State.Now + hours * 3600L;
                if (row[1] == "clan_enhancer")
                {
                    if (clan == null) return Refuse("not_in_clan");
                    if (!spender) return Refuse("not_leader");
                    if (clan.Level < int.Parse(row[5])) return new JsonObject { ["result"] = false, ["error"] = "clan_level", ["need_level"] = int.Parse(row[5]) };
                    long have;
                    if (clan.Enhancers.TryGetValue(id, out have) && (have == 0 || have > State.Now)) return new JsonObject { ["result"] = false, ["error"] = "clan_has_it", ["clan_until"] = have, ["forever"] = have == 0 };
                    if (clan.Fund < price) return Refuse("insufficient_fund");
                    s.Fund(clan, -price, "shop", a, row[0]);
                    clan.Enhancers[id] = until;
                }
                else
                {
                    if (a.Items.Any(t => t.Type == 2 && t.Id == id && t.Until == 0)) return Refuse("already_permanent");
                    if (a.Cap < price) return Refuse("insufficient_cap");
                    a.Cap -= price;
                    Grant(a, 2, id, until);
                }
                a.Rev++;
                var grant = new JsonObject { ["outcome"] = "granted", ["forever"] = until == 0 };
                if (until > 0) grant["expires_at"] = until;
                extra = new JsonObject { ["bought"] = new JsonObject { ["row_id"] = row[0], ["granted"] = grant, ["test_only"] = false } };
                return null;
            }
            int ci = Array.FindIndex(Cases, x => x[0] == Str(r, "case_id"));
            if (ci < 0) return Refuse("no_such_case");
            var c = Cases[ci];
            bool clanCase = c[2] == "clan";
            if (action == "hand")
            {
                if (!clanCase) return Refuse("not_a_clan_case");
                if (clan == null) return Refuse("not_in_clan");
                int count = Int(r, "count", 0), held;
                a.Fragments.TryGetValue(c[0], out held);
                if (count < 1 || count > held) return Refuse("insufficient_fragments");
                a.Fragments[c[0]] = held - count;
                int ch; clan.Fragments.TryGetValue(c[0], out ch); clan.Fragments[c[0]] = ch + count;
                extra = new JsonObject { ["handed"] = new JsonObject { ["case_id"] = c[0], ["count"] = count } };
                return null;
            }
            if (action != "open") return Refuse("invalid_request");
            bool frags = Str(r, "pay") == "fragments";
            int cost = frags ? FragmentsPerOpen : int.Parse(c[4]);
            if (Int(r, "expected_price", -1) != cost || Int(r, "expected_rev", -1) != CatalogRev) return Refuse("price_changed");
            var pool = clanCase ? clan == null ? null : clan.Fragments : a.Fragments;
            if (clanCase && clan == null) return Refuse("not_in_clan");
            if (clanCase && !spender) return Refuse("not_leader");
            if (frags)
            {
                int f; pool.TryGetValue(c[0], out f);
                if (f < cost) return Refuse("insufficient_fragments");
                pool[c[0]] = f - cost;
            }
            else if (clanCase) { if (clan.Fund < cost) return Refuse("insufficient_fund"); s.Fund(clan, -cost, "case", a, c[0]); }
            else { if (a.Cap < cost) return Refuse("insufficient_cap"); a.Cap -= cost; }
            int opens; a.Opens.TryGetValue(c[0], out opens); a.Opens[c[0]] = ++opens;
            bool pity = opens % 10 == 0;
            int bi = Pick(s, Base[ci]);
            var open = new JsonObject { ["case_id"] = c[0], ["pay"] = frags ? "fragments" : "cap", ["price"] = cost, ["ordinal"] = opens, ["pity"] = pity,
                ["test_only"] = false, ["base_at"] = bi, ["base"] = RewardJson(Base[ci][bi]) };
            var granted = new JsonArray { Apply(s, a, clan, Base[ci][bi]) };
            if (pity || s.Dice.Next(100) < int.Parse(c[5]))
            {
                int ri = Pick(s, Rare[ci]);
                open["rare_at"] = ri; open["rare"] = RewardJson(Rare[ci][ri]);
                granted.Add(Apply(s, a, clan, Rare[ci][ri]));
            }
            open["granted"] = granted;
            a.Rev++;
            extra = new JsonObject { ["open"] = open };
            return null;
        }

        static int Pick(State s, string[][] table)
        {
            int roll = s.Dice.Next(table.Sum(x => int.Parse(x[2])));
            for (int i = 0; i < table.Length; i++) if ((roll -= int.Parse(table[i][2])) < 0) return i;
            return 0;
        }

        static void Grant(Account a, int type, int id, long until)
        {
            var have = a.Items.FirstOrDefault(t => t.Type == type && t.Id == id);
            if (have == null) a.Items.Add(new Item { Type = type, Id = id, Until = until });
            else if (have.Until != 0) have.Until = until == 0 ? 0 : Math.Max(have.Until, State.Now) + (until - State.Now);
        }

        // Carries one reward out and says how.
        static JsonObject Apply(State s, Account a, Clan clan, string[] x)
        {
            var g = new JsonObject { ["outcome"] = "granted" };
            switch (x[0])
            {
                case "kb": a.Kb += int.Parse(x[3]); break;
                case "exp": a.Exp += int.Parse(x[3]); break;
                case "fragment":
                    int f; a.Fragments.TryGetValue(x[3], out f); a.Fragments[x[3]] = f + int.Parse(x[4]); break;
                case "item":
                    Grant(a, int.Parse(x[3]), int.Parse(x[4]), State.Now + int.Parse(x[5]) * 86400L);
                    g["expires_at"] = a.Items.First(t => t.Type == int.Parse(x[3]) && t.Id == int.Parse(x[4])).Until; break;
                case "enhancer":
                    Grant(a, 2, int.Parse(x[3]), State.Now + int.Parse(x[4]) * 3600L); break;
                case "clan_enhancer":
                    long until; clan.Enhancers.TryGetValue(int.Parse(x[3]), out until);
                    clan.Enhancers[int.Parse(x[3])] = until == 0 && clan.Enhancers.ContainsKey(int.Parse(x[3])) ? 0 : Math.Max(until, State.Now) + int.Parse(x[4]) * 3600L;
                    g["extended"] = until > State.Now; break;
                case "emblem":
                    if (!clan.OwnedArms.Add(int.Parse(x[3]))) { g["outcome"] = "refunded"; g["refund_cap"] = 100; a.Cap += 100; }
                    break;
            }
            return g;
        }
    }
}

// Stands in for the game's web server: the handler table (one handler per path the parts and the
// game call) for accounts and sign-in, the game's own account/clan/shop requests, bank and
// payments, bans, the local API of the client and the room server, boxes, arena and files.
// Paths of the game's own requests (its address table `mp`): /entry, /api/game/player/{inventory,
// state,info,name}, /api/game/auth/check, /api/game/clan/{get,create,join,arms,arm,add-money},
// /api/game/shop/{items,buy}; each takes ccid in the query.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Server
{
    sealed class Routes
    {
        readonly State S;

        internal Routes(WebServer w)
        {
            S = w.State;
            w.On("/api/game/quests", q => Quests.Daily(S, q));
            w.On("/api/game/clan-tasks", q => Quests.ClanTasks(S, q));
            w.On("/api/game/clan-cases", q => Quests.ClanCases(S, q));
            w.OnPrefix("/api/game/clan/arm-image/", q => Picture(q.Rest, ".png", id => id >= 1000));
            w.OnPrefix("/img/arms/", q => Picture(q.Rest, ".jpg", id => id > 0 && id < 1000));

            w.On("/entry", Info);
            w.On("/api/game/player/info", Info);
            w.On("/api/game/player/state", PlayerState);
            w.On("/api/game/player/inventory", Inventory);
            w.On("/api/game/player/name", Rename);
            w.On("/api/game/auth/check", AuthCheck);
            w.On("/api/game/clan/get", q => ClanGet(q, Clan(q)));
            w.On("/api/game/clan/create", ClanCreate);
            w.On("/api/game/clan/join", ClanJoin);
            w.On("/api/game/clan/arms", ClanArms);
            w.On("/api/game/clan/arm", ClanArm);
            w.On("/api/game/clan/add-money", ClanAddMoney);
            w.On("/api/game/shop/items", ShopItems);
            w.On("/api/game/shop/buy", ShopBuy);

            w.On("/api/game/economy/state", q => Economy(q, "state"));
            w.On("/api/game/economy/convert", q => Economy(q, "convert"));
            w.On("/api/game/economy/bank/purchase", q => Economy(q, "bank"));
            w.On("/api/game/economy/promotion/purchase", q => Economy(q, "promotion"));
            w.On("/api/game/economy/case/open", q => Economy(q, "open"));
            w.On("/api/game/economy/case/resolve", q => Economy(q, "resolve"));
            w.On("/api/game/economy/topup/intent", Unpaid);
            w.On("/api/game/bank/purchase", Unpaid);
            w.On("/api/game/bank/payment/status", PaymentStatus);
            w.On("/api/game/bank/payment/orders", PaymentOrders);
            w.On("/api/game/bank/catalog.js", BankCatalog);
            w.On("/api/cases", CaseList);
            w.OnPrefix("/img/cases/", q => Reply.Bytes(Pictures.Png("case:" + q.Rest, 128), "image/png"));
            w.On("/api/game/banner", q => Reply.Bytes(Pictures.Png("banner:" + q["k"], 256), "image/png"));
            w.OnPrefix("/api/game/bank/asset/", q => Reply.Bytes(Pictures.Asset(q.Rest), "image/png"));

            w.On("/api/account/game", AccountGame);
            w.On("/api/account/device/start", DeviceStart);
            w.On("/api/account/device/poll", DevicePoll);
            w.On("/api/account/device/approve", DeviceApprove);
            w.On("/api/account/login", Login);
            w.On("/api/account/guest", Guest);
            w.On("/api/account/ticket", SiteTicketUse);
            w.On("/api/game/site/ticket", SiteTicket);
            w.On("/api/game/client/flags", q => Reply.Json(new JsonObject { ["result"] = true, ["team"] = Me(q).Team ? 1 : 0 }));
            w.On("/api/game/client/stuck", Telemetry);
            w.On("/api/game/client/net", Telemetry);
            w.On("/api/game/arena", Arena);
            w.On("/api/game/shelf", Shelf);
            w.On("/api/game/shelf/seen", ShelfSeen);
            w.OnPrefix("/api/box/asset/", q => q.Rest.EndsWith(".wav") ? Reply.Bytes(Pictures.Wav(q.Rest), "audio/wav") : Reply.Bytes(Pictures.Png("box:" + q.Rest, 128), "image/png"));
            w.On("/files/version.json", q => Reply.Json(new JsonObject { ["version"] = S.Version, ["installer"] = "files/setup-" + S.Version + ".exe",
                ["installerSha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Installer())).ToLowerInvariant(), ["installerSize"] = Installer().Length }));
            w.OnPrefix("/files/setup-", q => q.Rest == S.Version + ".exe" ? Reply.Bytes(Installer(), "application/octet-stream") : Reply.Status(404, "no such file"));

            w.On("/local/whois", Whois);
            w.On("/local/progress", Progress);
            w.On("/local/report", q => { S.Reports.Add(q.Body); return Reply.Json(new JsonObject { ["result"] = true }); });
            w.On("/local/anticheat", q => { S.Reports.Add(q.Body); return Reply.Json(new JsonObject { ["result"] = true }); });
            w.On("/local/moderation", Moderation);
            w.On("/local/bot-room", BotRoom);
        }

        Account Me(Req q) { if (q.Ccid.Length == 0) throw new NoSession(); return S.Account(q.Ccid); }
        Clan Clan(Req q) { Clan c; return S.Clans.TryGetValue(q.Int("id", q.Int("cid")), out c) ? c : null; }
        Reply Ok(JsonObject o) { o["result"] = true; return Reply.Json(o); }
        string Q(Req q, string k) { return q[k] ?? ""; }

        // ---- pictures and files

        Reply Picture(string rest, string ext, Func<int, bool> allowed)
        {
            int id;
            if (!rest.EndsWith(ext) || !int.TryParse(rest.Substring(0, rest.Length - 4), out id) || !allowed(id)) return Reply.Status(404, "no such emblem");
            return Reply.Bytes(Pictures.Arm(id), "image/png");
        }

        byte[] Installer() { return Encoding.UTF8.GetBytes("setup " + S.Version + "\n" + new string('.', 4096)); }

        // ---- the game's own account requests

        JsonObject AccountJson(Account a)
        {
            var c = S.ClanOf(a);
            return new JsonObject { ["result"] = true, ["uid"] = a.Uid, ["user_id"] = a.Uid.ToString(), ["nick"] = a.Nick, ["vcur"] = a.Kb, ["donate_points"] = a.Dp,
                ["exp"] = a.Exp, ["level"] = a.Level, ["cap"] = a.Cap, ["clan"] = c == null ? 0 : c.Id, ["rev"] = a.Rev.ToString(), ["st"] = State.Now };
        }

        Reply Info(Req q) { return Reply.Json(AccountJson(Me(q))); }

        Reply PlayerState(Req q)
        {
            var a = Me(q);
            return Ok(new JsonObject { ["rev"] = a.Rev.ToString(), ["changed"] = q["rev"] != null && q["rev"] != a.Rev.ToString() });
        }

        Reply Inventory(Req q)
        {
            var a = Me(q);
            var items = new JsonArray();
            foreach (var i in a.Items.Where(x => x.Until == 0 || x.Until > State.Now))
            {
                var o = new JsonObject { ["itype"] = i.Type, ["id"] = i.Id, ["w_id"] = i.Id, ["eD"] = i.Until, ["xe"] = i.Until };
                if (i.Type == 2) o["icon_url"] = Pictures.IconUrl("enhancer" + i.Id);
                items.Add(o);
            }
            return Ok(new JsonObject { ["data"] = new JsonObject { ["items"] = items }, ["st"] = State.Now });
        }

        Reply Rename(Req q)
        {
            string v = Q(q, "v").Trim();
            if (v.Length < 3 || v.Length > 16) return Reply.Fail("bad_name");
            if (S.Accounts.Values.Any(x => x.Nick == v)) return Reply.Fail("name_taken");
            var a = Me(q); a.Nick = v; a.Rev++;
            return Ok(new JsonObject { ["nick"] = v });
        }

        Reply AuthCheck(Req q)
        {
            var a = Me(q);
            var b = S.BanOf(a.Uid);
            if (b == null) return Ok(new JsonObject { ["user_id"] = a.Uid.ToString(), ["nickname"] = a.Nick });
            return Reply.Json(new JsonObject { ["result"] = false, ["req"] = "banned", ["ban"] = true, ["nickname"] = a.Nick, ["reason"] = b.Reason,
                ["until"] = b.Until == 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(b.Until).UtcDateTime.ToString("yyyy-MM-dd HH:mm"), ["until_unix"] = b.Until, ["message"] = b.Message });
        }

        // ---- clans (the game's clan hall requests)

        Reply ClanGet(Req q, Clan c)
        {
            if (c == null) return Reply.Fail("no_such_clan");
            var members = new JsonArray();
            foreach (int uid in c.Members) { var m = S.ByUid(uid); members.Add(new JsonObject { ["uid"] = uid, ["name"] = m == null ? "" : m.Nick, ["exp"] = m == null ? 0 : m.Exp }); }
            return Ok(new JsonObject { ["id"] = c.Id, ["name"] = c.Name, ["tag"] = c.Tag, ["money"] = c.Money, ["fund"] = c.Fund, ["level"] = c.Level,
                ["exp"] = c.Exp, ["arms"] = c.Arms, ["leader"] = c.Leader, ["members"] = members });
        }

        Reply ClanCreate(Req q)
        {
            var a = Me(q);
            string name = Q(q, "name").Trim(), tag = Q(q, "tag").Trim();
            if (a.ClanId != 0) return Reply.Fail("already_in_clan");
            if (name.Length < 3 || tag.Length < 2 || tag.Length > 5) return Reply.Fail("bad_name");
            if (S.Clans.Values.Any(c => c.Name == name || c.Tag == tag)) return Reply.Fail("name_taken");
            const int price = 1000;
            if (a.Kb < price) return Reply.Fail("no_money");
            a.Kb -= price; a.Rev++;
            var clan = new Clan { Id = S.NextClan++, Name = name, Tag = tag, Leader = a.Uid };
            S.Clans[clan.Id] = clan;
            Enter(a, clan);
            return Ok(new JsonObject { ["id"] = clan.Id, ["vcur"] = a.Kb });
        }

        void Enter(Account a, Clan c) { a.ClanId = c.Id; a.JoinedClanAt = State.Now; c.Members.Add(a.Uid); a.Rev++; }

        Reply ClanJoin(Req q)
        {
            var a = Me(q);
            var c = Clan(q);
            if (c == null) return Reply.Fail("no_such_clan");
            if (a.ClanId != 0) return Reply.Fail("already_in_clan");
            Enter(a, c);
            return Ok(new JsonObject { ["id"] = c.Id });
        }

        Reply ClanArms(Req q)
        {
            var c = S.ClanOf(Me(q));
            var arms = new JsonArray();
            for (int id = 1; id <= 12; id++) arms.Add(new JsonObject { ["aid"] = id, ["locked"] = false });
            foreach (int id in Quests.Arms)
            {
                string v = Pictures.ArmAddress(id); v = v.Substring(v.Length - 16);
                arms.Add(new JsonObject { ["aid"] = id, ["locked"] = c == null || !c.OwnedArms.Contains(id), ["a64"] = v, ["a100"] = v });
            }
            return Ok(new JsonObject { ["arms"] = arms });
        }

        Reply ClanArm(Req q)
        {
            var a = Me(q);
            var c = S.ClanOf(a);
            int aid = q.Int("aid");
            if (c == null || c.Id != q.Int("cid", c.Id)) return Reply.Fail("not_in_clan");
            if (c.Leader != a.Uid) return Reply.Fail("not_leader");
            if (aid <= 0 || aid >= 1000 && !c.OwnedArms.Contains(aid)) return Reply.Fail("locked");
            c.Arms = aid;
            return Ok(new JsonObject { ["arms"] = aid });
        }

        Reply ClanAddMoney(Req q)
        {
            var a = Me(q);
            var c = Clan(q);
            int v = q.Int("v", q.Int("money"));
            if (c == null || a.ClanId != c.Id) return Reply.Fail("not_in_clan");
            if (v <= 0 || v > a.Kb) return Reply.Fail("no_money");
            a.Kb -= v; c.Money += v; c.Exp += v / 100; a.Rev++;
            return Ok(new JsonObject { ["vcur"] = a.Kb, ["money"] = c.Money });
        }

        // ---- the game's shop: weapons with upgrade prices; purchases spend KB once per purchase id

        // weapon id, name, price for 1 day (KB), upgrade price
        static readonly int[][] Weapons = { new[] { 1, 0, 0 }, new[] { 2, 150, 60 }, new[] { 3, 300, 120 }, new[] { 5, 500, 200 }, new[] { 7, 900, 350 } };

        Reply ShopItems(Req q)
        {
            var upg = new JsonArray();
            var weap = new JsonArray();
            foreach (var w in Weapons)
            {
                weap.Add(new JsonObject { ["w_id"] = w[0], ["price"] = w[1] });
                upg.Add(new JsonObject { ["w_id"] = w[0], ["sc"] = new JsonObject { ["t1v"] = w[2] } });
            }
            return Ok(new JsonObject { ["weap"] = new JsonObject { ["list"] = weap, ["upg"] = upg }, ["st"] = State.Now });
        }

        Reply ShopBuy(Req q)
        {
            var a = Me(q);
            int type = q.Int("type", 1), id = q.Int("id"), days = q.Int("days", 1), l = q.Int("l", 0);
            var w = Weapons.FirstOrDefault(x => x[0] == id);
            int price = type == 1 && w != null ? w[1] * Math.Max(1, days) : l > 0 ? 100 * l : -1;
            if (price < 0) return Reply.Fail("no_such_item");
            string pid = Q(q, "purchase_id");
            if (pid.Length > 0 && !S.Requests.Add(a.Uid + "|buy|" + pid)) return Ok(new JsonObject { ["vcur"] = a.Kb, ["st"] = State.Now });
            if (q["expected_price"] != null && q.Int("expected_price") != price)
            {
                S.Requests.Remove(a.Uid + "|buy|" + pid);
                return Reply.Json(new JsonObject { ["result"] = false, ["req"] = "price_changed", ["price"] = price, ["vcur"] = a.Kb });
            }
            if (a.Kb < price) { S.Requests.Remove(a.Uid + "|buy|" + pid); return Reply.Json(new JsonObject { ["result"] = false, ["req"] = "no_money", ["vcur"] = a.Kb }); }
            a.Kb -= price; a.Rev++;
            long until = State.Now + Math.Max(1, days) * 86400L;
            var have = a.Items.FirstOrDefault(x => x.Type == type && x.Id == id);
            if (have == null) a.Items.Add(have = new Item { Type = type, Id = id, Until = until });
            else if (have.Until != 0) have.Until = Math.Max(have.Until, State.Now) + Math.Max(1, days) * 86400L;
            return Ok(new JsonObject { ["vcur"] = a.Kb, ["eD"] = have.Until, ["st"] = State.Now, ["cid"] = id, ["vc"] = price });
        }

        // ---- bank page operations (paid in donate points, DP); real money is never taken here

        // offer id, DP price, KB given
        static readonly string[][] Offers = { new[] { "kb1000", "10", "1000" }, new[] { "kb5500", "50", "5500" }, new[] { "kb12000", "100", "12000" } };
        static readonly string[][] Promotions = { new[] { "starter", "30", "4000" }, new[] { "weekend", "80", "11000" } };
        // case id, DP price, KB price, then KB prizes
        static readonly int[][] BankCases = { new[] { 1, 5, 400, 100, 300, 800 }, new[] { 2, 20, 1500, 500, 1500, 5000 } };

        string lastRoll;

        JsonObject Money(Account a) { return new JsonObject { ["result"] = true, ["donate_points"] = a.Dp, ["contrabucks"] = a.Kb, ["vcur"] = a.Kb }; }

        Reply Economy(Req q, string op)
        {
            var a = Me(q);
            if (op != "state")
            {
                string oid = Q(q, "operation_id");
                if (oid.Length == 0) return Reply.Fail("operation_id");
                if (!S.Requests.Add(a.Uid + "|eco|" + oid)) { var same = Money(a); same["repeated"] = true; return Reply.Json(same); }
                string e = EconomyOp(q, a, op);
                if (e != null) { S.Requests.Remove(a.Uid + "|eco|" + oid); var f = Money(a); f["result"] = false; f["error"] = e; return Reply.Json(f); }
                a.Rev++;
            }
            var m = Money(a);
            if (op == "open") { m["roll_id"] = lastRoll; m["prize_kb"] = int.Parse(S.Rolls[lastRoll].Split('|')[2]); }
            m["operation_id"] = Q(q, "operation_id");
            return Reply.Json(m);
        }

        string EconomyOp(Req q, Account a, string op)
        {
            switch (op)
            {
                case "convert":
                    int dp = q.Int("amount_dp");
                    if (dp <= 0 || dp > a.Dp) return "insufficient_dp";
                    a.Dp -= dp; a.Kb += dp * 100;
                    return null;
                case "bank":
                case "promotion":
                    var o = (op == "bank" ? Offers : Promotions).FirstOrDefault(x => x[0] == Q(q, "offer_id"));
                    if (o == null) return "no_such_offer";
                    if (a.Dp < int.Parse(o[1])) return "insufficient_dp";
                    a.Dp -= int.Parse(o[1]); a.Kb += int.Parse(o[2]);
                    return null;
                case "open":
                    var c = BankCases.FirstOrDefault(x => x[0].ToString() == Q(q, "case_id"));
                    int n = Math.Max(1, Math.Min(10, q.Int("quantity", 1)));
                    if (c == null) return "no_such_case";
                    bool dpPay = Q(q, "currency") == "dp";
                    int cost = (dpPay ? c[1] : c[2]) * n;
                    if ((dpPay ? a.Dp : a.Kb) < cost) return dpPay ? "insufficient_dp" : "insufficient_kb";
                    if (dpPay) a.Dp -= cost; else a.Kb -= cost;
                    int prize = 0;
                    for (int i = 0; i < n; i++) prize += c[3 + S.Dice.Next(3)];
                    S.Rolls[lastRoll = State.Hex(12)] = a.Ccid + "|" + c[0] + "|" + prize;
                    return null;
                case "resolve":
                    string roll; 
                    if (!S.Rolls.TryGetValue(Q(q, "roll_id"), out roll) || roll.Split('|')[0] != a.Ccid) return "no_such_roll";
                    S.Rolls.Remove(Q(q, "roll_id"));
                    int kb = int.Parse(roll.Split('|')[2]);
                    if (Q(q, "action") == "sell") a.Dp += Math.Max(1, kb / 200); else a.Kb += kb;
                    return null;
            }
            return "unknown_operation";
        }

        // Billing: no payment can be made here, an order is never opened.
        Reply Unpaid(Req q) { return Reply.Json(new JsonObject { ["result"] = false, ["error"] = "Оплата недоступна", ["error_code"] = "payment_unavailable" }); }

        Reply PaymentStatus(Req q)
        {
            var m = Money(Me(q));
            m["order_id"] = Q(q, "order_id"); m["status"] = "UNPAID";
            return Reply.Json(m);
        }

        Reply PaymentOrders(Req q)
        {
            var m = Money(Me(q));
            m["pending_order_ids"] = new JsonArray(); m["latest_fulfilled_at"] = 0; m["fulfilled_count"] = 0;
            return Reply.Json(m);
        }

        Reply BankCatalog(Req q)
        {
            var offers = new JsonArray();
            foreach (var o in Offers) offers.Add(new JsonObject { ["id"] = o[0], ["dp"] = int.Parse(o[1]), ["kb"] = int.Parse(o[2]), ["icon"] = "/api/game/bank/asset/" + o[0] + ".png" });
            var promos = new JsonArray();
            foreach (var o in Promotions) promos.Add(new JsonObject { ["id"] = o[0], ["dp"] = int.Parse(o[1]), ["kb"] = int.Parse(o[2]), ["icon"] = "/api/game/bank/asset/" + o[0] + ".png" });
            var cases = new JsonArray();
            foreach (var c in BankCases) cases.Add(new JsonObject { ["id"] = c[0], ["dp"] = c[1], ["kb"] = c[2], ["prizes"] = new JsonArray(c[3], c[4], c[5]) });
            var items = new JsonArray();
            foreach (var w in Weapons) items.Add(new JsonObject { ["w_id"] = w[0], ["price"] = w[1], ["upgrade"] = w[2] });
            var cat = new JsonObject { ["version"] = Q(q, "v"), ["offers"] = offers, ["promotions"] = promos, ["cases"] = cases, ["weapons"] = items };
            return Reply.Text("Promise.resolve(" + cat.ToJsonString() + ");", "application/javascript; charset=utf-8");
        }

        Reply CaseList(Req q)
        {
            var list = new JsonArray();
            foreach (var c in BankCases)
            {
                var prizes = new JsonArray();
                for (int i = 3; i < c.Length; i++) prizes.Add(new JsonObject { ["name"] = c[i] + " КБ", ["icon"] = "kb" + c[i] + ".png", ["kind"] = "kb",
                    ["rarity"] = new[] { "common", "rare", "legendary" }[i - 3], ["chance"] = 33.33 });   // each prize as likely (EconomyOp's dice)
                list.Add(new JsonObject { ["id"] = c[0].ToString(), ["kb"] = c[2], ["items"] = prizes });
            }
            return Reply.Json(new JsonObject { ["items"] = list });
        }

        // ---- sign-in (the launcher's account API)

        Reply Refused(int code, string message) { return Reply.Json(code, new JsonObject { ["ok"] = false, ["message"] = message }); }

        Reply AccountGame(Req q)
        {
            Account a;
            if (!S.Sessions.Contains(q.Ccid) || !S.Accounts.TryGetValue(q.Ccid, out a)) return Refused(401, "Сессия закончилась — войдите снова.");
            var b = S.BanOf(a.Uid);
            if (b != null) return Refused(403, "Аккаунт заблокирован: " + b.Reason);
            return Reply.Json(new JsonObject { ["ok"] = true, ["nick"] = a.Nick, ["uid"] = a.Uid, ["guest"] = a.Guest });
        }

        Account Open(string nick, bool guest)
        {
            string token = State.Hex(16);
            var a = S.Account(token);
            if (nick != null) a.Nick = nick; else a.Nick = "Гость" + a.Uid;
            a.Guest = guest;
            S.Sessions.Add(token);
            return a;
        }

        Reply Signed(Account a) { return Reply.Json(new JsonObject { ["ok"] = true, ["token"] = a.Ccid, ["nick"] = a.Nick }); }

        Reply DeviceStart(Req q)
        {
            string device = State.Hex(16), code = State.Hex(3).ToUpperInvariant();
            S.Devices[device] = Q(q, "guest");
            S.DeviceUntil[device] = State.Now + 600;
            return Reply.Json(new JsonObject { ["ok"] = true, ["device"] = device, ["code"] = code, ["expires"] = 600, ["path"] = "/api/account/device/approve?device=" + device });
        }

        // The site page the device login opens: visiting it confirms the sign-in (deny=1 refuses it).
        Reply DeviceApprove(Req q)
        {
            string d = Q(q, "device"), guest;
            if (!S.Devices.TryGetValue(d, out guest) || guest.StartsWith("=")) return Reply.Status(404, "no such sign-in");
            Account a;
            if (q["deny"] == "1") S.Devices[d] = "=-";
            else
            {
                // A guest signing in keeps the guest's account, now a full one.
                if (guest.Length > 0 && S.Accounts.TryGetValue(guest, out a)) { a.Guest = false; a.Rev++; }
                else a = Open("Игрок" + S.NextUid, false);
                S.Devices[d] = "=" + a.Ccid;
            }
            return Reply.Text("<html><body>" + (q["deny"] == "1" ? "Вход отклонён" : "Вход подтверждён") + "</body></html>", "text/html; charset=utf-8");
        }

        Reply DevicePoll(Req q)
        {
            string d = Q(q, "device"), v;
            if (!S.Devices.TryGetValue(d, out v) || S.DeviceUntil[d] < State.Now) return Reply.Json(new JsonObject { ["status"] = "expired" });
            if (!v.StartsWith("=")) return Reply.Json(new JsonObject { ["status"] = "pending" });
            if (v == "=-") return Reply.Json(new JsonObject { ["status"] = "denied" });
            S.Devices.Remove(d);
            var a = S.Accounts[v.Substring(1)];
            return Reply.Json(new JsonObject { ["status"] = "approved", ["token"] = a.Ccid, ["nick"] = a.Nick });
        }

        Reply Login(Req q)
        {
            string login = Q(q, "login").Trim(), password = Q(q, "password");
            if (login.Length < 3 || password.Length < 4) return Refused(400, "Введите ник или почту и пароль.");
            var a = S.Accounts.Values.FirstOrDefault(x => x.Login == login);
            if (a == null) { a = Open(login.Split('@')[0], false); a.Login = login; a.Password = password; }
            else if (a.Password != password) return Refused(401, "Неверный логин или пароль.");
            var b = S.BanOf(a.Uid);
            if (b != null) return Refused(403, "Аккаунт заблокирован: " + b.Reason);
            S.Sessions.Add(a.Ccid);
            return Signed(a);
        }

        Reply Guest(Req q) { return Signed(Open(null, true)); }

        Reply SiteTicket(Req q)
        {
            string t = State.Hex(16);
            S.Tickets[t] = Me(q).Ccid;
            return Ok(new JsonObject { ["t"] = t });
        }

        // The browser side of a ticket: good once, it signs the site in and goes on to the page.
        Reply SiteTicketUse(Req q)
        {
            string ccid;
            if (!S.Tickets.TryGetValue(Q(q, "t"), out ccid)) return Reply.Status(403, "ticket not valid");
            S.Tickets.Remove(Q(q, "t"));
            string to = Q(q, "to");
            return new Reply { Code = 302, Location = to.StartsWith("/") ? to : "/", Type = "text/plain" };
        }

        Reply Telemetry(Req q)
        {
            S.Telemetry.Add(q.Path + "?" + q.Raw.Url.Query.TrimStart('?'));
            return Reply.Json(new JsonObject { ["result"] = true });
        }

        // ---- the room server's calls

        // The session check of a connecting player: its user id, 0 when the session is refused.
        Reply Whois(Req q)
        {
            if (q.Ccid.Length == 0) return Reply.Json(new JsonObject { ["uid"] = 0, ["name"] = "", ["error"] = "no_session" });
            var a = Me(q);
            var b = S.BanOf(a.Uid);
            if (b != null) return Reply.Json(new JsonObject { ["uid"] = 0, ["name"] = a.Nick, ["error"] = "banned", ["reason"] = b.Reason });
            var c = S.ClanOf(a);
            return Reply.Json(new JsonObject { ["uid"] = a.Uid, ["name"] = a.Nick, ["level"] = a.Level, ["exp"] = a.Exp, ["clan"] = c == null ? 0 : c.Id, ["clanTag"] = c == null ? "" : c.Tag, ["clanArm"] = c == null ? 0 : c.Arms });
        }

        // One player's counters since the last upload (the room server's FlushProgress): uid, exp, money,
        // clanTreasury and the counters kills, deaths, headshots, hits, wins, losses, seconds; killed_by [uids];
        // round {as,cl,full,s5,..} or null, which adds a round played and its assists, close kills, full matches, streaks.
        static readonly string[][] RoundKeys = { new[] { "as", "assists" }, new[] { "cl", "close" }, new[] { "full", "full" }, new[] { "s5", "streaks5" } };
        static readonly string[] Counters = { "kills", "deaths", "headshots", "hits", "wins", "losses", "seconds" };

        static int N(JsonNode n) { int v; return n is JsonValue j && int.TryParse(j.ToString(), out v) ? v : n is JsonValue b && b.ToString() == "true" ? 1 : 0; }

        Reply Progress(Req q)
        {
            var o = q.Json as JsonObject;
            var a = o == null ? null : S.ByUid(N(o["uid"]));
            if (a == null) return Reply.Fail("no_such_user");
            int level = a.Level, exp = N(o["exp"]);
            a.Exp += exp; a.Xp += exp; a.Kb += N(o["money"]); a.Rev++;
            var got = new Dictionary<string, int>();
            foreach (var k in Counters) got[k] = N(o[k]);
            if (o["round"] is JsonObject r)
            {
                foreach (var k in RoundKeys) got[k[1]] = N(r[k[0]]);
                got["rounds"] = 1;
            }
            var before = Quests.Today(a).Where(t => t.Complete).Select(t => t.Id).ToList();
            int kills0 = a.Stat("kills");
            foreach (var g in got) Quests.Count(S, a, g.Key, g.Value);
            S.CommunityKills += got["kills"];
            a.Cap += got["kills"] + 5 * got["wins"];
            var c = S.ClanOf(a);
            if (c != null) { c.Exp += exp / 10; c.Money += N(o["clanTreasury"]); }
            if (o["killed_by"] is JsonArray by) foreach (var x in by) { int k; a.KilledBy.TryGetValue(N(x), out k); a.KilledBy[N(x)] = k + 1; }
            for (int i = 0; i < got["wins"]; i++) NewBox(a);
            var qmsg = new JsonArray();
            foreach (var t in Quests.Today(a).Where(t => t.Complete && !before.Contains(t.Id))) qmsg.Add("Задание выполнено: " + t.Title);
            var done = new JsonArray();
            foreach (int step in new[] { 10, 100, 1000 })
                if (kills0 < step && a.Stat("kills") >= step && a.Done.Add("kills" + step))
                {
                    a.Kb += step; done.Add(new JsonObject { ["i"] = 1, ["v"] = step, ["r"] = step });
                }
            var bmsg = new JsonArray();
            if (a.Level > level) bmsg.Add(a.Nick + " получил уровень " + a.Level);
            return Ok(new JsonObject { ["level"] = a.Level, ["exp"] = a.Exp, ["money"] = a.Kb, ["qmsg"] = qmsg, ["bmsg"] = bmsg, ["done"] = done });
        }

        // GET: the moderation commands from index `since` on, one a line "<index> <verb> <uid> <minutes> <reason>".
        // POST (or GET with verb=): verb ban|unban|mute|kick, uid, minutes (0 = for ever), reason, message.
        Reply Moderation(Req q)
        {
            string verb = Q(q, "verb");
            if (verb.Length > 0)
            {
                int uid = q.Int("uid"), minutes = q.Int("minutes");
                if (S.ByUid(uid) == null) return Reply.Fail("no_such_user");
                if (verb == "ban") S.Bans[uid] = new Ban { Reason = Q(q, "reason"), Message = Q(q, "message"), Until = minutes > 0 ? State.Now + minutes * 60L : 0 };
                else if (verb == "unban") S.Bans.Remove(uid);
                else if (verb != "mute" && verb != "kick") return Reply.Fail("bad_verb");
                S.Moderation.Add(verb + " " + uid + " " + minutes + " " + Q(q, "reason").Replace('\n', ' '));
                return Ok(new JsonObject { ["index"] = S.Moderation.Count - 1 });
            }
            var sb = new StringBuilder();
            for (int i = Math.Max(0, q.Int("since")); i < S.Moderation.Count; i++) sb.Append(i).Append(' ').Append(S.Moderation[i]).Append('\n');
            return Reply.Text(sb.ToString());
        }

        // GET ?id=<bot's player id>: the room the bot should follow into (plain text); POST with room= sets it.
        Reply BotRoom(Req q)
        {
            int id = q.Int("id");
            if (q["room"] != null) S.BotRooms[id] = q["room"];
            string room;
            return Reply.Text(S.BotRooms.TryGetValue(id, out room) ? room : "");
        }

        // ---- boxes earned in battle

        static readonly string[] Tiers = { "grey", "blue", "purple", "gold" };

        void NewBox(Account a)
        {
            int n = a.Stat("boxes") + 1;
            a.Stats["boxes"] = n;
            int t = n % 20 == 0 ? 3 : n % 5 == 0 ? 2 : n % 2 == 0 ? 1 : 0;
            a.Boxes.Add(new Box { Id = "b" + a.Uid + "-" + n, Tier = Tiers[t], Kb = new[] { 50, 100, 300, 1000 }[t], Xp = new[] { 20, 50, 100, 300 }[t],
                Enh = t >= 2 ? "Усилитель опыта" : "", EnhDays = t == 3 ? 7 : t == 2 ? 1 : 0 });
        }

        JsonObject Cycle(Account a)
        {
            int n = a.Stat("boxes");
            return new JsonObject { ["purpleIn"] = 5 - n % 5, ["goldIn"] = 20 - n % 20 };
        }

        Reply Shelf(Req q)
        {
            var a = Me(q);
            var unseen = new JsonArray();
            foreach (var b in a.Boxes)
            {
                var o = new JsonObject { ["id"] = b.Id, ["t"] = b.Tier, ["kb"] = b.Kb, ["xp"] = b.Xp };
                if (b.Enh.Length > 0) o["enh"] = new JsonObject { ["name"] = b.Enh, ["days"] = b.EnhDays };
                unseen.Add(o);
            }
            return Reply.Json(new JsonObject { ["cycle"] = Cycle(a), ["next"] = "Следующая коробка — за победу в раунде", ["unseen"] = unseen });
        }

        Reply ShelfSeen(Req q)
        {
            var a = Me(q);
            var b = a.Boxes.FirstOrDefault(x => x.Id == Q(q, "id"));
            if (b != null)
            {
                a.Boxes.Remove(b);
                a.Kb += b.Kb; a.Xp += b.Xp; a.Exp += b.Xp; a.Rev++;
                if (b.EnhDays > 0) a.Items.Add(new Item { Type = 2, Id = 1, Until = State.Now + b.EnhDays * 86400L });
            }
            return Reply.Json(new JsonObject { ["cycle"] = Cycle(a), ["paid"] = b != null });
        }

        // ---- arena: tournament, districts and league from this week's battle counters

        static readonly string[][] Districts = { new[] { "Arena_3lvl", "Арена" }, new[] { "Angar", "Ангар" }, new[] { "Port", "Порт" },
            new[] { "Factory", "Завод" }, new[] { "Station", "Вокзал" }, new[] { "Center", "Центр" } };

        int Pts(Account a) { int v; return a.Week.TryGetValue(State.Week + "|kills", out v) ? v : 0; }

        Reply Arena(Req q)
        {
            var a = Me(q);
            var now = DateTime.UtcNow;
            var friday = now.Date.AddDays(-(((int)now.DayOfWeek + 2) % 7)).AddHours(18);
            if (now > friday.AddHours(53)) friday = friday.AddDays(7);
            bool live = now >= friday;
            Func<DateTime, long> ms = d => (long)(d - DateTime.UnixEpoch).TotalMilliseconds;
            var prizes = new JsonArray(5000, 3000, 2000, 1000, 900, 800, 700, 600, 500, 500);
            var divs = new JsonArray();
            JsonObject me = null;
            foreach (var div in new[] { "rookie", "vet" })
            {
                var ranked = S.Accounts.Values.Where(x => (x.Level <= 19) == (div == "rookie")).OrderByDescending(Pts).ThenBy(x => x.Uid).ToList();
                var top = new JsonArray();
                foreach (var x in ranked.Take(10)) top.Add(new JsonObject { ["name"] = x.Nick, ["pts"] = Pts(x) });
                divs.Add(new JsonObject { ["id"] = div, ["name"] = div == "rookie" ? "Новички" : "Ветераны", ["n"] = ranked.Count, ["top"] = top });
                int place = ranked.IndexOf(a);
                if (place >= 0) me = new JsonObject { ["place"] = place + 1, ["n"] = ranked.Count, ["pts"] = Pts(a), ["prize"] = place < 10 ? N(prizes[place]) : 0, ["div"] = div };
            }
            var clans = S.Clans.Values.Select(c => new { c, pts = c.Members.Sum(u => { var m = S.ByUid(u); return m == null ? 0 : Pts(m); }) }).OrderByDescending(x => x.pts).ToList();
            var mine = S.ClanOf(a);
            var districts = new JsonArray();
            int owned = 0;
            foreach (var d in Districts)
            {
                var leaders = new JsonArray();
                foreach (var x in clans.Take(3)) leaders.Add(new JsonObject { ["tag"] = x.c.Tag, ["pts"] = x.pts, ["mine"] = x.c == mine });
                var row = new JsonObject { ["code"] = d[0], ["name"] = d[1], ["leaders"] = leaders };
                if (clans.Count > 0 && clans[0].pts >= 100) { row["owner"] = new JsonObject { ["tag"] = clans[0].c.Tag, ["mine"] = clans[0].c == mine }; if (clans[0].c == mine) owned++; }
                districts.Add(row);
            }
            var league = S.Accounts.Values.OrderByDescending(Pts).ThenBy(x => x.Uid).ToList();
            int lp = league.IndexOf(a);
            var nemesis = a.KilledBy.OrderByDescending(x => x.Value).Select(x => S.ByUid(x.Key)).FirstOrDefault(x => x != null);
            int revenge = 0; if (nemesis != null) nemesis.KilledBy.TryGetValue(a.Uid, out revenge);
            var steps = new JsonArray();
            int reached = 0;
            foreach (var st in new[] { new[] { 25, 100 }, new[] { 50, 200 }, new[] { 75, 300 }, new[] { 100, 500 } })
            {
                steps.Add(new JsonObject { ["percent"] = st[0], ["kb"] = st[1] });
                if (S.CommunityKills * 100 >= st[0] * 10000) reached++;
            }
            var liveJ = new JsonObject { ["league"] = new JsonObject { ["league"] = a.Level >= 20 ? "Золото" : a.Level >= 10 ? "Серебро" : "Бронза", ["place"] = lp + 1,
                    ["n"] = league.Count, ["toTop"] = lp > 0 ? Pts(league[0]) - Pts(a) : 0, ["pts"] = Pts(a) },
                ["community"] = new JsonObject { ["kills"] = S.CommunityKills, ["target"] = 10000, ["reached"] = reached, ["steps"] = steps } };
            if (nemesis != null) liveJ["nemesis"] = new JsonObject { ["name"] = nemesis.Nick, ["revenge"] = revenge, ["of"] = a.KilledBy[nemesis.Uid] };
            var clan = new JsonObject { ["create"] = 10, ["join"] = 5 };
            if (mine != null) clan["mine"] = new JsonObject { ["tag"] = mine.Tag, ["name"] = mine.Name };
            var tour = new JsonObject { ["status"] = live ? "live" : "before", ["start"] = ms(friday), ["end"] = ms(friday.AddHours(53)), ["prizes"] = prizes,
                ["part"] = new JsonObject { ["kb"] = 300 }, ["divs"] = divs };
            if (me != null) tour["me"] = me;
            return Reply.Json(new JsonObject { ["at"] = ms(now), ["power"] = a.Level, ["level"] = a.Level, ["tour"] = tour, ["clan"] = clan,
                ["turf"] = new JsonObject { ["clan"] = new JsonObject { ["owned"] = owned }, ["districts"] = districts, ["min"] = 100, ["treasury"] = 500, ["roundKb"] = 50 },
                ["live"] = liveJ });
        }
    }
}

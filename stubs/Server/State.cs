// Stands in for the game's web server: the in-memory data behind its answers (accounts, money,
// clans, quests, boxes, bans, payments). Every handler reads and changes it under one lock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Server
{
    public sealed class Account
    {
        public int Uid, Kb = 5000, Dp, Xp, Exp, Cap, ClanId, Rev = 1, Rerolls;
        public string Ccid, Nick, Login, Password = "";
        public bool Guest, Team;
        public long JoinedClanAt;
        public readonly Dictionary<string, int> Stats = new Dictionary<string, int>();          // totals by metric
        public readonly Dictionary<string, int> Week = new Dictionary<string, int>();           // "week|metric"
        public readonly Dictionary<string, Quest[]> Days = new Dictionary<string, Quest[]>();
        public readonly HashSet<string> WeeksClaimed = new HashSet<string>(), Done = new HashSet<string>();
        public readonly Dictionary<string, int> Fragments = new Dictionary<string, int>(), Opens = new Dictionary<string, int>();
        public readonly List<Item> Items = new List<Item>();
        public readonly List<Box> Boxes = new List<Box>();
        public readonly Dictionary<int, int> KilledBy = new Dictionary<int, int>();
        public int Level { get { return 1 + (int)Math.Sqrt(Exp / 100.0); } }
        public int Stat(string m) { int v; return Stats.TryGetValue(m, out v) ? v : 0; }
    }

    public sealed class Quest
    {
        public string Id, Metric, Title, Text;
        public int Slot, Revision, Goal, Progress, Kb, Xp;
        public bool Claimed;
        public bool Complete { get { return Progress >= Goal; } }
    }

    public sealed class Item { public int Type, Id; public long Until; }          // type 1 weapon, 2 enhancer, 3 wear, 4 taunt; Until 0 = forever
    public sealed class Box { public string Id, Tier; public int Kb, Xp, EnhDays; public string Enh = ""; }

    public sealed class Clan
    {
        public int Id, Money, Fund, Exp, Leader, CapTax = 10, Arms = 1, Next = 1;
        public string Name, Tag;
        public readonly List<int> Members = new List<int>();
        public readonly HashSet<int> Deputies = new HashSet<int>(), OwnedArms = new HashSet<int>();
        public readonly Dictionary<int, int> Offers = new Dictionary<int, int>();          // tier -> catalog index
        public readonly List<ClanTask> Tasks = new List<ClanTask>();
        public readonly List<string[]> History = new List<string[]>();                      // at, amount, kind, uid, name, what
        public readonly Dictionary<string, int> Fragments = new Dictionary<string, int>();
        public readonly Dictionary<int, long> Enhancers = new Dictionary<int, long>();      // id -> until, 0 forever
        public readonly Dictionary<string, int> JoinsToday = new Dictionary<string, int>();
        public int Level { get { return Math.Min(10, 1 + Exp / 1000); } }
    }

    public sealed class ClanTask
    {
        public string Id, Metric, Title, Text;
        public int Tier, Catalog, Goal, Cap, Slots = 5;
        public long Started, Ends, Finished;
        public readonly Dictionary<int, int> Progress = new Dictionary<int, int>();         // member -> own count
        public readonly Dictionary<int, long> Joined = new Dictionary<int, long>();
        public readonly Dictionary<int, int[]> Paid = new Dictionary<int, int[]>();
        public int Total { get { return Progress.Values.Sum(); } }
    }

    public sealed class Ban { public string Reason = "", Message = ""; public long Until; }

    public sealed class State
    {
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        public readonly Dictionary<int, Clan> Clans = new Dictionary<int, Clan>();
        public readonly Dictionary<int, Ban> Bans = new Dictionary<int, Ban>();
        public readonly Dictionary<string, string> Devices = new Dictionary<string, string>();    // device -> "" pending, "-" denied, else token
        public readonly Dictionary<string, long> DeviceUntil = new Dictionary<string, long>();
        public readonly Dictionary<string, string> Tickets = new Dictionary<string, string>();    // site ticket -> ccid
        public readonly HashSet<string> Sessions = new HashSet<string>();                         // tokens the login gave out
        public readonly HashSet<string> Requests = new HashSet<string>();                         // request ids already carried out
        public readonly Dictionary<string, string> Rolls = new Dictionary<string, string>();      // bank roll id -> ccid|kind|amount
        public readonly List<string> Moderation = new List<string>(), Reports = new List<string>(), Telemetry = new List<string>();
        public readonly Dictionary<int, string> BotRooms = new Dictionary<int, string>();
        public string Version = "1.0";
        public int NextUid = 100000, NextClan = 1, CommunityKills;
        public readonly Random Dice = new Random(7);

        public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
        public static string Day { get { return DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); } }
        public static string WeekOf(DateTime d) { return d.Year + "-W" + ISOWeek.GetWeekOfYear(d).ToString("00"); }
        public static string Week { get { return WeekOf(DateTime.UtcNow); } }

        // The account of a credential; a new one is opened on first sight, as a local player's
        // padded id names its user id.
        public Account Account(string ccid)
        {
            if (string.IsNullOrEmpty(ccid)) return null;
            Account a;
            if (Accounts.TryGetValue(ccid, out a)) return a;
            int uid;
            string t = ccid.TrimStart('0');
            if (!(t.Length > 0 && t.Length < 10 && t.All(char.IsDigit) && int.TryParse(t, out uid)) || Accounts.Values.Any(x => x.Uid == uid)) uid = NextUid++;
            a = new Account { Uid = uid, Ccid = ccid, Nick = "Игрок" + uid };
            Accounts[ccid] = a;
            return a;
        }

        public Account ByUid(int uid) { return Accounts.Values.FirstOrDefault(a => a.Uid == uid); }
        public Clan ClanOf(Account a) { Clan c; return a != null && Clans.TryGetValue(a.ClanId, out c) ? c : null; }

        public Ban BanOf(int uid)
        {
            Ban b;
            if (!Bans.TryGetValue(uid, out b)) return null;
            if (b.Until > 0 && b.Until <= Now) { Bans.Remove(uid); return null; }
            return b;
        }

        public static string Hex(int bytes) { var b = new byte[bytes]; System.Security.Cryptography.RandomNumberGenerator.Fill(b); return Convert.ToHexString(b).ToLowerInvariant(); }

        public void Fund(Clan c, int amount, string kind, Account who, string what)
        {
            c.Fund += amount;
            c.History.Insert(0, new[] { Now.ToString(), amount.ToString(), kind, who == null ? "" : who.Uid.ToString(), who == null ? "" : who.Nick, what ?? "" });
            if (c.History.Count > 50) c.History.RemoveAt(50);
        }
    }
}

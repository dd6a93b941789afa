using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;

// The state, tables and web calls the other pieces of the room server lean on.
public partial class LocalRoomServer
{
    // Tuning: one literal each, reused where the pieces need that number.
    static readonly int ExpWin = 60;                    // money for a won round, frame rate, top bot level
    const int ExpRevenge = 10, MoneySurvive = 16, Intermission = 10000, SpawnProtection = 2000;
    const int FlagReturnMs = 30000, ZombieRegenDelay = 5000, SlowMs = 500;
    const int EnhFire = 30, EnhBleed = 31, EnhPoison = 32, EnhElectro = 33, EnhFrost = 34;
    const float AcRateSlack = 0.8f, SlowSlack = 0.85f, AcRangeMul = 1.5f, AcRangeAdd = 10f, AcTeleport = 50f, AcMaxSpeed = 40f;
    const float BodyGap = 2f, KnockForce = 40f, KnockMax = 20f, ZombieClimbMax = 7f, FlagRadius = 5f;
    const bool ZmNoPush = false, TestHurt = false;
    const string ZmFirst = null;
    public static string ApiBase = "http://127.0.0.1:18090";
    // The room peer's connect key is the client's own (the game's hidden-string table holds it).
    static readonly string ConnectionKey = KeyOfGame();

    static readonly short[] BracketMax = { 10, 20, 35, 100 };
    static readonly string[] RoomAliases = { "Local Arena", "Local Arena TDM", "Local Arena CTF", "Local Arena CP" };
    static readonly int[] AbilityRate = { 0, 3, 6, 9, 12, 15 }, AbilityArmor = { 0, 10, 20, 30, 40, 50 },
        AbilityHealth = { 0, 5, 10, 15, 20, 25 }, AbilitySpeed = { 0, 2, 4, 6, 8, 10 }, AbilityGuard = { 0, 2, 4, 6, 8, 10 },
        AbilityCrit = { 0, 1, 2, 3, 4, 5 }, AbilityHead = { 0, 5, 10, 15, 20, 25 }, AbilityClaw = { 0, 5, 10, 15, 20, 25 },
        AbilityAntiZombie = { 0, 3, 6, 9, 12, 15 }, AbilityPurge = { 0, 5, 10, 15, 20, 25 }, AbilityTough = { 0, 3, 6, 9, 12, 15 },
        AbilityAmmo = { 0, 10, 20, 30, 40, 50 }, AbilityZombieHp = { 0, 50, 100, 150, 200, 250 };
    static readonly int[] ZombieHp = { 500, 800, 1500 }, ZombieClaw = { 25, 35, 50 };
    static readonly HashSet<int> DotWeapons = new HashSet<int> { 41, 42, 43 };
    static readonly float[] DayKnots = { .5f, .4f, .3f, .2f, .2f, .2f, .3f, .4f, .5f, .6f, .6f, .7f, .7f, .7f, .8f, .8f, .9f, 1f, 1f, 1f, 1f, .9f, .8f, .6f };
    static readonly float[] GOX = { 0f, .6f, -.6f, 0f, 0f }, GOZ = { 0f, 0f, 0f, .6f, -.6f }, BodyHeights = { 1.8f, 4.4f };
    static readonly string[] NickRu = { "Боец", "Снайпер", "Танк", "Лис", "Волк", "Гром", "Кот", "Шторм" },
        NickTailRu = { "", "77", "_pro", "2010", "_ru", "99" },
        NickA = { "Shadow", "Ghost", "Viper", "Hunter", "Rex", "Blaze", "Storm", "Frost" },
        NickTail = { "", "1", "_x", "2k", "007", "_ua" },
        Hello = { "всем прив", "ку", "здарова", "го", "привет всем", "хай" },
        KillLines = { "изи", "лол", "+1", "ахах", "попал)", "сорян", "gg", "ну ты чего" },
        DeathLines = { "ну ты читер", "лагает", "повезло", "ок", "блин", "ну и ну", "норм стреляешь", "ахах ладно" },
        RoundLines = { "gg", "го ещё", "норм катка", "ещё раунд?" };
    static readonly string[] Classes = { "", "melee", "melee", "pistol", "rifle", "smg", "mg", "shotgun", "blast", "blast", "sniper", "", "", "", "", "blast" };

    NetManager net;
    LocalMasterServer master;
    StreamWriter log;
    long serverEpoch, weekReadAt;
    int weekWeapon, weekSet;
    float nextFlush, nextSync, nextStatus, nextModPoll, closingUntil;
    int modSince;
    double cpuLoad, cpuMs;
    long cpuAt;
    bool acRead, acEnforce;
    int hitNoAim, hitNoLos, hitDrops, aimMiss, aimPass, hitLateLos, zmStill, zmPushes, zmProbes, zmPlain;
    float zmProbeSum;
    bool botsEnabled, botsDebug, botsUtility, botsWallFix, moveLog, gearLoaded;
    int guardTestSec, qaHumans, zmRound;
    List<float[]> zmSpots;
    long nextPopulation, nextBotReport, nextTestHurt, geoCtxAt, bigSearchAt, noPathLogAt, climbLogAt, fallLogAt, stuckLogAt, zmAt, guardTestAt, guardTestUntil, guardSumAt;
    Room geoCtxRoom, zmRoom;
    Brain zmBait, guardTestBot;
    readonly Dictionary<string, int> guardByMap = new Dictionary<string, int>();

    static string KeyOfGame()
    {
        try { return (string)Type.GetType("扸, Assembly-CSharp").GetField("奀").GetValue(null); }
        catch { return ""; }
    }

    // The session check: the web API names the user behind a client id (0 when the session is unknown).
    public static int Whois(string api, string ccid, string ip, out string name)
    {
        name = "";
        try
        {
            string a = WebGet(api + "/local/whois?ccid=" + Uri.EscapeDataString(ccid ?? "") + "&ip=" + Uri.EscapeDataString(ip ?? ""));
            name = JsonField(a, "name");
            return ToInt(JsonField(a, "uid"));
        }
        catch { return 0; }
    }

    static string WebGet(string url)
    {
        HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
        rq.Timeout = 5000;
        using (WebResponse rs = rq.GetResponse()) using (StreamReader rd = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
    }

    static string WebPost(string url, string body)
    {
        HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
        rq.Method = "POST";
        rq.ContentType = "application/json";
        rq.Timeout = 5000;
        byte[] b = Encoding.UTF8.GetBytes(body);
        using (Stream s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
        using (WebResponse rs = rq.GetResponse()) using (StreamReader rd = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
    }

    // A report posted from a pool thread.
    class cb
    {
        public string body, url;
        public void rk(object state) { try { WebPost(url, body); } catch { } }
    }

    // Money and experience earned in the match, kept until the next progress upload.
    void Reward(Player p, int money, int exp)
    {
        p.DMoney += money; p.RoundMoney += money;
        p.DExp += exp; p.RoundExp += exp;
    }

    // One coin for every 100 points of damage dealt.
    void PayDamage(Player p, int dmg)
    {
        p.DmgCarry += dmg;
        while (p.DmgCarry >= 100) { p.DmgCarry -= 100; p.DmgMoneyCarry++; p.RoundMoney++; }
    }

    // The clan's damage bonus from the profile ("clanDmg": "type:zone:dmg,..", zone -1 = any).
    int ClanDamage(Player p, byte type, int zone)
    {
        if (p.Clan <= 0 || IsBot(p.UserId)) return 0;
        int add = 0;
        foreach (string e in ReadString(p.UserId, "clanDmg", "").Split(','))
        {
            string[] x = e.Split(':');
            if (x.Length == 3 && ToInt(x[0]) == type && (ToInt(x[1]) < 0 || ToInt(x[1]) == zone)) add += ToInt(x[2]);
        }
        return add;
    }

    static string ClassOf(byte type) { return type < Classes.Length ? Classes[type] : ""; }

    void SystemChat(Player p, string from, string text)
    {
        Hashtable m = new Hashtable();
        m[(byte)77] = text;
        m[(byte)85] = from;
        m[(byte)80] = (byte)253;
        m[(byte)84] = (short)0;
        Send(p, 155, m, -1, DeliveryMethod.ReliableOrdered, 0);
    }

    bool Muted(Player p)
    {
        long until;
        if (!muted.TryGetValue(p.UserId, out until)) return false;
        if (until > Now()) return true;
        muted.Remove(p.UserId);
        return false;
    }

    bool MapOff(string map) { int w; return mapWeight.TryGetValue(map, out w) && w <= 0; }

    // Featured map first, then the others by weight; worked out once an hour.
    IEnumerable<string> ShowcaseMapOrder()
    {
        if (showcaseOrderHour == DateTime.Now.Hour) return showcaseOrder;
        showcaseOrderHour = DateTime.Now.Hour;
        List<string> l = new List<string>();
        foreach (MapData m in maps) if (!MapOff(m.Name)) l.Add(m.Name);
        l.Sort((a, b) => (b == mapFeatured).CompareTo(a == mapFeatured) * 1000 + W(b).CompareTo(W(a)));
        showcaseOrder = l;
        return l;
    }
    int W(string map) { int w; return mapWeight.TryGetValue(map, out w) ? w : 1; }

    // Moderation commands from the web API every 15 s, on a pool thread: "<index> <verb> <user> <minutes> <reason>" a line.
    void PollModeration()
    {
        if (Time.realtimeSinceStartup < nextModPoll) return;
        nextModPoll = Time.realtimeSinceStartup + 15f;
        string url = apiBase + "/local/moderation?since=" + modSince;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                foreach (string s in WebGet(url).Split('\n'))
                {
                    string[] a = s.Trim().Split(' ');
                    if (a.Length < 4) continue;
                    lock (modCmds) { modCmds.Add(s.Trim()); modSince = Math.Max(modSince, ToInt(a[0]) + 1); }
                }
            }
            catch { }
        });
    }

    // mute: no chat for the minutes given (0 = for ever); kick and ban: out of the server.
    void ApplyModeration()
    {
        List<string> l;
        lock (modCmds) { if (modCmds.Count == 0) return; l = new List<string>(modCmds); modCmds.Clear(); }
        foreach (string c in l)
        {
            string[] a = c.Split(' ');
            int uid = ToInt(a[2]), minutes = ToInt(a[3]);
            if (a[1] == "mute") muted[uid] = Now() + (minutes > 0 ? minutes : 5256000) * 60000L;
            if (a[1] == "kick" || a[1] == "ban")
                foreach (Player p in byActor.Values)
                    if (p.UserId == uid && p.Peer != null)
                    {
                        Hashtable k = new Hashtable();
                        k[(byte)1] = (short)-16;
                        Send(p, 82, k, -1, DeliveryMethod.ReliableOrdered, 0);
                        refusedAt[p.Peer] = Time.realtimeSinceStartup;
                    }
            Log("moderation: " + c);
        }
    }

    // The per-round counters.
    void ResetRound(Player p)
    {
        p.RoundExp = p.RoundMoney = 0;
        p.RHits = p.RHeads = p.RAssists = p.RClose = p.RStreak4 = p.RStreak5 = 0;
        p.Streak = 0;
        p.RClassKills.Clear();
        p.RClassHeads.Clear();
        p.HitBy.Clear();
        p.DotUntil = 0;
    }

    // Uploads what the player earned since the last upload; the answer brings level, notices and achievements.
    void FlushProgress(Player p)
    {
        if (p.UserId <= 0 || IsBot(p.UserId) || p.DExp + p.DMoney + p.DmgMoneyCarry + p.DKills + p.DDeaths + p.DShots + p.DSeconds + p.DPicks == 0 && p.RoundJson == "") return;
        StringBuilder j = new StringBuilder("{\"uid\":").Append(p.UserId);
        int[] v = { p.DExp, p.DMoney + p.DmgMoneyCarry, p.DKills, p.DDeaths, p.DShots, p.DHits, p.DWins, p.DLosses, p.DWinMode, p.DSeconds, p.DPicks,
            p.DHeads, p.DDoms, p.DStreakBest, p.DZmInfects, p.DZmKills, p.DZmHeads, p.DZmCarriers, p.ClanTreasury };
        string[] k = { "exp", "money", "kills", "deaths", "shots", "hits", "wins", "losses", "winMode", "seconds", "picks",
            "headshots", "doms", "streak", "zmInfects", "zmKills", "zmHeads", "zmCarriers", "clanTreasury" };
        for (int i = 0; i < k.Length; i++) j.Append(",\"").Append(k[i]).Append("\":").Append(v[i]);
        j.Append(",\"weapons\":{");
        bool first = true;
        foreach (KeyValuePair<int, int[]> w in p.DWeapons)
        {
            j.Append(first ? "" : ",").Append('"').Append(w.Key).Append("\":[").Append(string.Join(",", w.Value)).Append(']');
            first = false;
        }
        j.Append("},\"killed\":[").Append(string.Join(",", p.DKilledUids)).Append("],\"killed_by\":[").Append(string.Join(",", p.DKilledBy))
            .Append("],\"round\":").Append(p.RoundJson == "" ? "null" : p.RoundJson).Append('}');
        p.DExp = p.DMoney = p.DmgMoneyCarry = p.DKills = p.DDeaths = p.DShots = p.DHits = p.DWins = p.DLosses = p.DWinMode = p.DSeconds = p.DPicks = 0;
        p.DHeads = p.DDoms = p.DStreakBest = p.DZmInfects = p.DZmKills = p.DZmHeads = p.DZmCarriers = p.ClanTreasury = 0;
        p.DWeapons.Clear(); p.DKilledUids.Clear(); p.DKilledBy.Clear(); p.RoundJson = "";
        string url = apiBase + "/local/progress", body = j.ToString();
        int uid = p.UserId;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try { HandleProgressAnswer(uid, WebPost(url, body)); }
            catch (Exception e) { Debug.LogWarning("[LocalRoomServer] progress " + uid + ": " + e.Message); }
        });
    }

    // Flag stands (objects with "team" 1 or 2) and control points (the rest) of a map: [{"team":1,"x":..,"y":..,"z":..},..]
    void LoadModes(string file)
    {
        if (file == "" || !File.Exists(file)) return;
        foreach (string chunk in File.ReadAllText(file).Split('}'))
        {
            if (chunk.IndexOf("\"x\"", StringComparison.Ordinal) < 0) continue;
            float[] v = { float.Parse(JsonField(chunk, "x"), CultureInfo.InvariantCulture),
                float.Parse(JsonField(chunk, "y"), CultureInfo.InvariantCulture), float.Parse(JsonField(chunk, "z"), CultureInfo.InvariantCulture) };
            int team = ToInt(JsonField(chunk, "team"));
            if (team == 1 || team == 2) flagStands[team] = v; else pointStands.Add(v);
        }
        Log("modes " + file + ": flags " + (flagStands[1] != null && flagStands[2] != null) + ", points " + pointStands.Count);
    }

    static bool NearFlag(float x, float y, float z, float fx, float fy, float fz)
    {
        return D2(x, y, z, fx, fy, fz) < FlagRadius * FlagRadius;
    }
}

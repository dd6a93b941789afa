// Stands in for the game's clan, league, achievement, offer and ability classes: cf (clan manager; ClanManager
// and ClansManager in 013), bw (clan; Clan), bx (emblem; ClanArm), by (the emblems; ClanArms), ce (a page of
// clans), fv/mc/jy/lq (league, its rows, the rating list, a profile view), AchievementManager, u (the main page's
// offer; ActionManager in 013), ActionPackageManager, q/p (abilities; a purchase is a request to the web server).
// Lists are filled from the web server's answers; a click hands on where the game hands on.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// A clan emblem: its picture (k) is fetched from its address (ov) on first sight; ou while it loads.
public partial class bx
{
    public int ArmID;
    Texture2D k;
    bool ou;
    string ov = "";
    WWW loading;

    public bx() { }
    public bx(int id, string address) { ArmID = id; ov = address ?? ""; }

    public int get_ArmID() { return ArmID; }

    public Texture2D Ico
    {
        get
        {
            if (k == null && !ou && ov != "") { ou = true; loading = new WWW(ov); }
            if (ou && loading.isDone) { ou = false; if (string.IsNullOrEmpty(loading.error)) k = loading.texture; loading = null; }
            return k;
        }
    }
}

public partial class bw
{
    public static string s_create_user_name = "";
    public static string s_create_user_tag = "";
    public static bx s_create_user_arm;

    public int ClanID;
    public int FounderID;
    public string Name = "";
    public string Tag = "";
    public bx Arm;
    public short Level = 1;
    public int Exp;
    public short MemberCount;
    public short MaxMemberCount = 20;
    public int Access = 1;
    public int AccessLvl;
    public bool SendInvite;
    public int Money;
    public bool FullLoad;
    public int ArmsID;
    public object BestDonate, LastDonate;
    public List<object> TreasuryEvents = new List<object>();

    public bool get_FullLoad() { return FullLoad; }
    public int get_ArmsID() { return ArmsID; }
    public object get_BestDonate() { return BestDonate; }
    public object get_LastDonate() { return LastDonate; }
    public List<object> get_TreasuryEvents() { return TreasuryEvents; }
    public int get_ClanID() { return ClanID; }
    public int get_FounderID() { return FounderID; }
    public string get_Name() { return Name; }
    public bx get_Arm() { return Arm; }
    public int get_Money() { return Money; }
    public void set_Money(int value) { Money = value; }

    internal static bw From(ln n)
    {
        bw c = new bw();
        c.ClanID = n["id"].AsInt;
        c.FounderID = n["founder"].AsInt;
        c.Name = n["name"].Value;
        c.Tag = n["tag"].Value;
        c.Level = (short)n["level"].AsInt;
        c.Exp = n["exp"].AsInt;
        c.MemberCount = (short)n["members"].AsInt;
        c.Money = n["money"].AsInt;
        c.FullLoad = n["members"] != null;
        return c;
    }
}

public partial class ce
{
    public List<bw> Clans = new List<bw>();
}

// The clan emblems (ClanArms in 013): all of them, the ones offered when a clan is made, and those out of the shop.
public partial class by
{
    static by instance = new by();
    List<bx> arms = new List<bx>();
    List<bx> defaults = new List<bx>();
    List<int> hided = new List<int>();

    public static List<bx> Arms { get { return instance.arms; } }
    public static List<bx> DefaultArms { get { return instance.defaults; } }
    public static List<int> Hided { get { return instance.hided; } }

    public static void Load() { WebCall.Get(mp.CLAN_ARMS_URL, delegate(string body) { instance.OnInit(body, null); }); }

    // The site's emblem list: arms[] of {id, url, default, hidden}.
    public void OnInit(object data, x request)
    {
        ln n = data as ln ?? lh.Parse(data as string);
        if (n == null || n["arms"] == null) return;
        foreach (ln a in n["arms"].Childs)
        {
            bx arm = new bx(a["id"].AsInt, a["url"] == null ? "" : a["url"].Value);
            arms.Add(arm);
            if (a["default"] != null && a["default"].AsBool) defaults.Add(arm);
            if (a["hidden"] != null && a["hidden"].AsBool) hided.Add(arm.ArmID);
        }
    }
}

public static partial class ClanErrorInfo
{
    public enum ClanLastError { NONE, CLAN_NAME, CLAN_NAME_LEN, CLAN_NAME_EXIST, CLAN_USER_LVL_LESS, CLAN_CREATE_YOU_ARE_IN_CLAN, CLAN_TAG, CLAN_TAG_LEN, CLAN_TAG_EXIST }
}

public static partial class ClanErrorDescriptions
{
    public static string GetDescription(ClanErrorInfo.ClanLastError error) { return LanguageManager.GetText(error.ToString()); }
}

public partial class cf
{
    public static cf Instance = new cf();
    public static bool NeedLiteRefresh = true;
    public static int MaxPage = 1;
    public static int SelectedPage = 1;
    public static bool IsSearchInProgess;
    public static bool IsSearchResult;
    public static ce SearchResult = new ce();
    public static ce SelectedClanList = new ce();
    public static bw SelectedClan;
    public static List<int> LocalInvites = new List<int>();
    public static short ClanUsedRequest;
    public static short ClanMaxRequest = 3;
    public static int RequestPrice = 100;
    public static bool BuyRequestInProgress;
    public static int CreatePrice = 1000;
    public static ClanErrorInfo.ClanLastError CurrentLastError;
    public Dictionary<int, bw> pt = new Dictionary<int, bw>();

    public static cf get_Instance() { return Instance; }
    public static bw get_SelectedClan() { return SelectedClan; }
    public static int get_SelectedPage() { return SelectedPage; }
    public static bool get_IsSearchResult() { return IsSearchResult; }

    public static void RefreshLite() { CCRefreshClanList(); }

    public static void CCRefreshClanList() { Load("&page=" + SelectedPage, SelectedClanList); }

    public static void Search(string text)
    {
        IsSearchInProgess = true;
        Load("&search=" + WWW.EscapeURL(text ?? ""), SearchResult);
    }

    static void Load(string query, ce into)
    {
        WebCall.Get(mp.CLAN_SEARCH_URL + query, delegate(string body)
        {
            IsSearchInProgess = false;
            ln n = lh.Parse(body);
            if (n == null) return;
            into.Clans.Clear();
            foreach (ln c in n["clans"].Childs)
            {
                bw clan = bw.From(c);
                into.Clans.Add(clan);
                Instance.pt[clan.ClanID] = clan;
            }
            if (n["pages"] != null) MaxPage = Mathf.Max(1, n["pages"].AsInt);
        }, delegate(string error) { IsSearchInProgess = false; });
    }

    public static void View(int clanId)
    {
        bw clan;
        if (Instance.pt.TryGetValue(clanId, out clan)) SelectedClan = clan;
    }

    public static void Join(int clanId)
    {
        if (!LocalInvites.Contains(clanId)) LocalInvites.Add(clanId);
        ClanUsedRequest++;
        WebCall.Get(mp.CLAN_JOIN_REQUEST_URL + "&clan=" + clanId, RecoveryBootstrap.AfterClanJoin);
    }

    public static void BuyRequests()
    {
        BuyRequestInProgress = true;
        WebCall.Get(mp.CLAN_BUY_REQUEST_URL, delegate(string body) { BuyRequestInProgress = false; ClanUsedRequest = 0; },
            delegate(string error) { BuyRequestInProgress = false; });
    }

    public static void Create(string name, string tag, bx arm)
    {
        if (string.IsNullOrEmpty(name)) { CurrentLastError = ClanErrorInfo.ClanLastError.CLAN_NAME; return; }
        if (string.IsNullOrEmpty(tag)) { CurrentLastError = ClanErrorInfo.ClanLastError.CLAN_TAG; return; }
        if (ie.Clan != null) { CurrentLastError = ClanErrorInfo.ClanLastError.CLAN_CREATE_YOU_ARE_IN_CLAN; return; }
        CurrentLastError = ClanErrorInfo.ClanLastError.NONE;
        WebCall.Get(mp.CLAN_CREATE_URL + "&name=" + WWW.EscapeURL(name) + "&tag=" + WWW.EscapeURL(tag) + "&arm=" + (arm == null ? 0 : arm.ArmID), delegate(string body)
        {
            ln n = lh.Parse(body);
            if (n != null && n["id"] != null) { ie.Clan = bw.From(n); Instance.pt[ie.Clan.ClanID] = ie.Clan; }
        });
    }

    // A clan request settled on the master link (209: 0 its kind, 1 the clan): the clan's sent request is no longer
    // pending, and the player's account and the clan list are read again.
    public static void OnServerRequest(Hashtable data)
    {
        LocalInvites.Remove(System.Convert.ToInt32(data[1]));
        ie.RefreshLite();
        RefreshLite();
    }

    // A clan's answer (its page or a reload after joining): the clan becomes the one shown, takes its row's place in
    // the list shown, and becomes the player's own when the player is in it.
    public void OnInit(object data, x request)
    {
        ln n = data as ln ?? lh.Parse(data as string);
        if (n == null) return;
        ln c = n["clan"] ?? n;
        if (c["id"] == null) return;
        bw clan = bw.From(c);
        pt[clan.ClanID] = clan;
        RecoveryBootstrap.ClanReplace(IsSearchResult ? SearchResult : SelectedClanList, clan);
        SelectedClan = clan;
        if (ie.Clan == null || ie.Clan.ClanID == clan.ClanID) ie.Clan = clan;
    }

    public static void ChangeArm(int clanId, int armId)
    {
        WebCall.Get(mp.CLAN_CHANGE_ARM_URL + "&clan=" + clanId + "&arm=" + armId, delegate(string body)
        {
            bw clan;
            ln n = lh.Parse(body);
            if (n != null && n["result"] != null && n["result"].AsBool && Instance.pt.TryGetValue(clanId, out clan)) clan.ArmsID = armId;
        });
    }

    public static void AddMoney(int clanId, int amount)
    {
        bw clan;
        if (!Instance.pt.TryGetValue(clanId, out clan) || ie.Money < amount) return;
        WebCall.Get(mp.CLAN_ADD_MONEY_URL + "&clan=" + clanId + "&money=" + amount, delegate(string body)
        {
            ln n = lh.Parse(body);
            if (n == null || !n["result"].AsBool) return;
            clan.Money += amount;
            ie.Money -= amount;
        });
    }
}

public partial class mc
{
    public bool Show = true;
    public string Place = "";
    public int UserID;
    public int ClanID;
    public string ClanName = "";
    public string Name = "";
    public int Level;
    public int Kill;
    public int Death;
    public float KD;
    public int League;
    public int Exp, ControlPoint, Flag, Domination, Nuts, Head, Assist;

    public bool get_Show() { return Show; }
    public string get_Place() { return Place; }
    public int get_UserID() { return UserID; }
    public int get_ClanID() { return ClanID; }
    public string get_ClanName() { return ClanName; }
    public string get_Name() { return Name; }
    public int get_Level() { return Level; }
    public int get_Kill() { return Kill; }
    public int get_Death() { return Death; }
    public float get_KD() { return KD; }
    public int get_League() { return League; }

    internal static mc From(ln n)
    {
        mc m = new mc();
        m.Place = n["place"].Value;
        m.UserID = n["id"].AsInt;
        m.ClanID = n["clan_id"].AsInt;
        m.ClanName = n["clan"].Value;
        m.Name = n["name"].Value;
        m.Level = n["level"].AsInt;
        m.Kill = n["kill"].AsInt;
        m.Death = n["death"].AsInt;
        m.KD = m.Death == 0 ? m.Kill : (float)m.Kill / m.Death;
        return m;
    }

    public static List<mc> UserRaringFromList(ln list)
    {
        List<mc> users = new List<mc>();
        if (list != null) foreach (ln n in list.Childs) users.Add(From(n));
        return users;
    }
}

public partial class fv
{
    public partial class League
    {
        public List<mc> Users = new List<mc>();
        public List<mc> get_Users() { return Users; }
    }

    static fv instance;
    public short LeagueIndex;
    public List<League> Leagues = new List<League>();
    public mc CurrentUser = new mc();

    public static fv get_Instance() { return instance; }

    public static void Init()
    {
        if (instance != null) return;
        instance = new fv();
        for (int i = 0; i < 15; i++) instance.Leagues.Add(new League());
        WebCall.Get(mp.LEAGUE_RATING_URL, delegate(string body)
        {
            ln n = lh.Parse(body);
            if (n == null) return;
            instance.Leagues[0].Users = mc.UserRaringFromList(n["users"]);
        });
    }

    public short get_LeagueIndex() { return LeagueIndex; }
    public void set_LeagueIndex(short index) { LeagueIndex = index; }
    public League get_SelectedLeague() { return LeagueIndex >= 0 && LeagueIndex < Leagues.Count ? Leagues[LeagueIndex] : null; }
    public mc get_CurrentUser() { return CurrentUser; }
}

public static partial class jy
{
    public static List<mc> UserList = new List<mc>();

    public static void Refresh()
    {
        WebCall.Get(mp.LEAGUE_RATING_URL, delegate(string body)
        {
            ln n = lh.Parse(body);
            if (n != null) UserList = mc.UserRaringFromList(n["users"]);
        });
    }
}

public static partial class lq
{
    public static int Viewed;
    public static void View(int userId) { Viewed = userId; }
}

public partial class Achievement
{
    public Texture2D Ico;
    public string Name = "", Description = "", Reward = "";
    public bool Complete;
    public int Level, MaxLevel = 1, UserLvl;
    public float MaxValue = 1f, Value;

    public Texture2D get_Ico() { return Ico; }
    public string get_Name() { return Name; }
    public string get_Description() { return Description; }
    public string get_Reward() { return Reward; }
    public bool get_Complete() { return Complete; }
    public int get_Level() { return Level; }
    public int get_MaxLevel() { return MaxLevel; }
    public int get_UserLvl() { return UserLvl; }
    public float get_MaxValue() { return MaxValue; }
    public float get_Value() { return Value; }
}

public partial class AchievementManager
{
    static readonly AchievementManager instance = new AchievementManager();
    public List<Achievement> ShowedList = new List<Achievement>();
    public static AchievementManager get_Instance() { return instance; }
    public List<Achievement> get_ShowedList() { return ShowedList; }
}

// The main page's offer: its picture comes from an address; ButtonText names its button.
public partial class ActionOffer
{
    public Texture2D Ico;
    public string Picture = "", ButtonText = "";
    WWW loading;

    public ActionOffer() { }

    public ActionOffer(string picture)
    {
        Picture = picture;
        if (!string.IsNullOrEmpty(picture)) loading = RecoveryBootstrap.GzWWW(picture);
    }

    public Texture2D get_Ico()
    {
        if (Ico == null && loading != null && loading.isDone)
        {
            if (string.IsNullOrEmpty(loading.error)) Ico = loading.texture;
            loading = null;
        }
        return Ico;
    }
    public string get_ButtonText() { return ButtonText; }
    public void Click() { BankPart.Open("OpenOffersFromAction", this); }
}

public static partial class u
{
    public static ActionOffer Action = new ActionOffer();
    public static ActionOffer get_Action() { return Action; }
}

public partial class ActionPackage
{
    public int ID;
    public Texture2D Ico;
    public Texture2D get_Ico() { return Ico; }
    public void Click() { BankPart.Open("OpenPackage", ID); }
}

public static partial class ActionPackageManager
{
    public static List<ActionPackage> PackageList = new List<ActionPackage>();
    public static List<ActionPackage> get_PackageList() { return PackageList; }
}

public partial class p
{
    public Texture2D Ico;
    public string Name = "", Description = "";
    public bool IsBuyed;
    public int Level;
    public ItemCost Cost = new ItemCost();
    public p o;
}

public partial class q
{
    public static q Instance = new q();
    public List<p> ShowedList = new List<p>();

    // The request carries the ability as its tag; the answer sets the money and marks the ability bought.
    public void Buy(p ability)
    {
        if (ability == null || ie.Money < ability.Cost.TimePVCost || !BankPart.Allow("TryBeginOperation", ability)) return;
        x request = new x(BankPart.Safety("BuildAbilityPurchaseUrl", mp.ABILITY_URL, ability) as string ?? mp.ABILITY_URL, false, ability, x.a.Q);
        request.OnComplete += (answer, r) => { if (BankPart.Allow("CompleteAbilityRequest", answer, r)) ability.IsBuyed = true; };
        request.OnFail += (error, r) => BankPart.Safety("EndOperationFromRequest", r);
        Ajax.Request(request);
    }
}

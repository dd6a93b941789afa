// Stands in for the game's menu state and account classes: ip (menu tabs; MenuSelectManager, MenuState and
// ClanMenuState are the readable views the 013 screens use on the same storage), ie (the signed-in player;
// GameConnect, PlayerData and UserManager name it in 013), the options window (the runtime's settings screen draws
// into it), the set-name popup, the menu's pages the game itself draws, and the small managers the main menu calls
// when it opens (ClansManager is cf). Fields hold values; a "refresh" asks the web server.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static partial class ip
{
    // Tab 3 is Fight to 013 and 009 and Rooms to 007: Fight is named first, so the tab's name reads Fight.
    public enum a { Home = 0, Hq = 1, Сervice = 2, Fight = 3, Rooms = Fight, Stats = 4, Warn = 5, Rating = 6, Clan = 8, Soldat = 9 }
    public enum b { Weapon, AlShooter, AlSoldier, SkinSoldier, TabTaunts }
    public enum c { Оружие, Одежда, Танты, Усилители }
    public enum d { RoomList, ServerList }
    public enum e { MenuClanHall, MenuClanCreate, MenuClanJoin }
    public enum h { Achievements, Main, StatisticsWeapon, Rating }

    public static a MainMenuSelect = a.Home;
    public static b HeadquaterMenuSelect;
    public static c ShopMenuSelect;
    public static e ClanMenuSelect;
    public static h StatisticsMenuSelect;
    public static d RoomListMenuSelect;

    public static a get_MainMenuSelect() { return MainMenuSelect; }
    public static void set_MainMenuSelect(a value) { MainMenuSelect = value; }
    public static e get_ClanMenuSelect() { return ClanMenuSelect; }
    public static d get_RoomListMenuSelect() { return RoomListMenuSelect; }
}

public static partial class MenuSelectManager
{
    public enum State { Home = ip.a.Home, Headquarters = ip.a.Hq, Shop = ip.a.Сervice, Fight = ip.a.Rooms, Statistic = ip.a.Stats, Comrads = ip.a.Rating, Clan = ip.a.Clan }

    public static State MainMenuSelect
    {
        get { return (State)ip.MainMenuSelect; }
        set { ip.MainMenuSelect = (ip.a)value; }
    }
}

public static partial class MenuState
{
    public enum MenuComrads { Friends }
    public enum StatisticsTab { Achievement = ip.h.Achievements, Main = ip.h.Main, Weapon = ip.h.StatisticsWeapon, Rating = ip.h.Rating }

    public static MenuComrads ComradsMenuSelect;

    public static StatisticsTab StatisticsMenuSelect
    {
        get { return (StatisticsTab)ip.StatisticsMenuSelect; }
        set { ip.StatisticsMenuSelect = (ip.h)value; }
    }
}

public static partial class ClanMenuState
{
    public enum HallPage { Main }
    public enum MenuPage { Hall = ip.e.MenuClanHall, Create = ip.e.MenuClanCreate, Join = ip.e.MenuClanJoin }

    public static HallPage ClanHallMenuSelect;

    public static MenuPage ClanMenuSelect
    {
        get { return (MenuPage)ip.ClanMenuSelect; }
        set { ip.ClanMenuSelect = (ip.e)value; }
    }
}

public partial class ie
{
    static readonly ie instance = new ie();
    public int bog, boh;

    public static string ccid = "";
    public static string hwid = "";
    public static int UserID;
    public static string Name = "";
    public static short Level = 1;
    public static int Exp;
    public static int MaxExp = 1000;
    public static int Money;
    public static bw Clan;
    public static bool NeedLiteRefresh = true;
    public static ml bzs = new ml();
    public static WearLoadout bzr = new WearLoadout();
    public static jd Permission = new jd();

    public static string get_ccid() { return ccid; }
    public static string get_hwid() { return hwid; }
    public static int get_UserID() { return UserID; }
    public static ie get_Instance() { return instance; }
    public static short get_Level() { return Level; }
    public static void set_Level(short value) { Level = value; }
    public static int get_Exp() { return Exp; }
    public static void set_Exp(int value) { Exp = value; }
    public static int get_MaxExp() { return MaxExp; }
    public static int get_Money() { return Money; }
    public static void set_Money(int value) { Money = value; }
    public static bw get_Clan() { return Clan; }
    public static jd get_Permission() { return Permission; }

    public static void RefreshLite() { RefreshLite(true); }

    // Asks the web server for the player's short profile and takes the fields it answers.
    public static void RefreshLite(bool lite)
    {
        CCNetcodeRuntime.Inventory.InfoAsked();
        WebCall.Get(mp.AUTH_CHECK_URL, delegate(string body)
        {
            ln n = lh.Parse(body);
            if (n == null) return;
            if (n["id"] != null) UserID = n["id"].AsInt;
            if (n["name"] != null) Name = n["name"].Value;
            if (n["level"] != null) Level = (short)n["level"].AsInt;
            if (n["exp"] != null) Exp = n["exp"].AsInt;
            if (n["max_exp"] != null) MaxExp = n["max_exp"].AsInt;
            if (n["money"] != null) Money = n["money"].AsInt;
        });
    }
}

// The account's staff rights: a moderator may kick (and pass a server's level range).
public partial class jd
{
    public bool Kick;
    public bool get_Kick() { return Kick; }
}

public partial class Account
{
    public static Account CurrentUser = new Account();
    public bool Ready = true;
}

public static partial class RatingsManager
{
    public static bool NeedLiteRefresh = true;
    public static void Refresh() { jy.Refresh(); }
}

public static partial class ClanRequestManager
{
    public static bool NewRequests;
}

public static partial class ToolManager
{
    public static void ReDownload() { }
}

// The game's sound player, made once in the first scene: its clips, loaded from the game's Sounds folder into one
// table by name, play on the source a caller names.
public partial class SoundManager : MonoBehaviour
{
    public enum Mode { Play }
    static readonly string[] Names = { "Winchester1887_Shot", "DB_Shot", "SVD_Shot", "SnowLauncher_Shot", "M134_Spin", "RPG26_Reload",
        "RPG26_Explosion", "Bat_Launch", "Bat_Shot_Enemy", "BulletImpact", "Taunt5", "Taunt6", "pick up ammo container",
        "pick up energy container", "pick up flag", "Run_Concrete", "DoubleKill", "TripleKill", "FirstBlood", "HeadShot", "NutShot" };
    public static SoundManager Instance;
    Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

    void Awake()
    {
        Instance = this;
        foreach (string name in Names) clips[name] = Resources.Load(CCNetcodeRuntime.AnimCache.SoundPath("Sounds/", name)) as AudioClip;
    }

    public void Play(AudioSource source, string name, Mode mode)
    {
        AudioClip clip;
        if (source == null || SoundIsMute || !clips.TryGetValue(name, out clip) || clip == null) return;
        source.clip = clip;
        source.Play();
    }

    public static bool SoundIsMute;
    public static bool FullScreen
    {
        get { return Screen.fullScreen; }
        set { Screen.fullScreen = value; }
    }
}

public static partial class Static
{
    public static bool SoundIsMute { get { return SoundManager.SoundIsMute; } }
    public static float SoundVolumeEffect = 1f;
    public static float SoundVolumeMusic = 1f;
}

public static partial class Settings
{
    public static KeyCode ScreenshotKey = KeyCode.F12;
}

public static partial class ScreenshotManager
{
    // The screenshot key: the runtime takes the picture. A picture the game uploads (a wall post's) is kept on disk in
    // the upload's place.
    public static void CreateAndUpload() { CCNetcodeRuntime.Screenshot.Take(); }
    internal static void Upload(byte[] png) { CCNetcodeRuntime.Screenshot.Keep(png); }
}

// The options window: the runtime's settings screen draws into it; without that screen it offers OK only.
public partial class OptionPopup : MonoBehaviour
{
    public static bool Show { get; set; }

    void OnGUI()
    {
        if (!Show) return;
        BankPart.Safety("BeginLegacyModal");
        Rect rect = new Rect((Screen.width - 640) / 2f, (Screen.height - 480) / 2f, 640f, 480f);
        CCNetcodeRuntime.Settings.Window(40417, rect, Body, LanguageManager.GetText("Options"), GUI.skin.window);
    }

    void Body(int id)
    {
        if (!CCNetcodeRuntime.Settings.Draw(this) && GUILayout.Button(LanguageManager.GetText("OK"))) clickOK();
    }

    public void clickOK() { jb.Save(); Show = false; }
    public void clickReset() { Show = false; }
}

// Drawn by the menu in its own frame: 006's stable window draws its content in place, without a window of its own.
public static partial class SetNamePopup
{
    public static void OnGUI()
    {
        Rect rect = new Rect((Screen.width - 320) / 2f, (Screen.height - 120) / 2f, 320f, 120f);
        BankPart.Instead("StableWindow", (System.Func<int, Rect, GUI.WindowFunction, string, GUIStyle, Rect>)GUI.Window, 40418, rect, (GUI.WindowFunction)Body, "", GUI.skin.window);
    }

    static void Body(int id) { GUILayout.Label(LanguageManager.GetText("SetName")); }
}

public static partial class GameLogicNetworkEvent
{
    // Unless a connection is open, the first server of the list, as QuickPlay connects; its room list comes on the connect.
    public static void ConnectToGameLogic(MainMenu menu)
    {
        if (js.Connection == null || !js.Connection.Connected) fa.ManualReconnectGameLogicServer(0);
    }
}

public partial class MasterServerMonitor
{
    public static MasterServerMonitor Instance = new MasterServerMonitor();
    public bool Report;
    public void ProcessCommand(object[] args) { Debug.Log("master: " + string.Join(" ", System.Array.ConvertAll(args, x => "" + x))); }
}

public partial class GameLogicServerMonitor
{
    public static GameLogicServerMonitor Instance = new GameLogicServerMonitor();
    public void ProcessCommand(object[] args) { Debug.Log("game logic: " + string.Join(" ", System.Array.ConvertAll(args, x => "" + x))); }
}

public static partial class GUIHover
{
    public static bool Enable { get; set; } = true;

    public static void Hover(Event e, string text, Rect rect)
    {
        if (Enable && e != null && rect.Contains(e.mousePosition)) GUI.Label(new Rect(e.mousePosition.x + 12f, e.mousePosition.y, 240f, 40f), text);
    }
}

// The menu pages that live in the game only: each draws its title, so the host sees which page is open; the
// headquarters also the owned items of its weapon and wear tabs (Extra.term.cs).
public static partial class GUIInventory
{
    public static bool IsInit = true;

    // The headquarters' sub-tabs, one button each, above the page of the one chosen.
    public static void OnGUI()
    {
        GUILayout.BeginHorizontal();
        foreach (ip.b tab in System.Enum.GetValues(typeof(ip.b))) if (GUILayout.Button(LanguageManager.GetText(tab.ToString()))) ip.HeadquaterMenuSelect = tab;
        GUILayout.EndHorizontal();
        if (ip.HeadquaterMenuSelect == ip.b.AlSoldier) GUIWorkshop.OnGUI();
        else if (ip.HeadquaterMenuSelect == ip.b.AlShooter) GUIAbility.OnGUI();
        else { GUILayout.Label(LanguageManager.GetText("Headquarters")); Owned(); }
    }
}
public static partial class GUIShop { public static void OnGUI() { GUILayout.Label(LanguageManager.GetText("Shop")); } }
public static partial class GUIClan
{
    public static void OnGUI()
    {
        // A player in no clan finds the create form under the list; the form leads back to it.
        if (ip.ClanMenuSelect == ip.e.MenuClanCreate)
        {
            GUICreateClan.OnGUI();
            if (GUILayout.Button(LanguageManager.GetText("Back"))) ip.ClanMenuSelect = ip.e.MenuClanHall;
        }
        else if (ip.ClanMenuSelect == ip.e.MenuClanHall && cf.SelectedClan != null) GUIClanHall.OnGUI();
        else
        {
            GUIClanList.OnGUI();
            if (ie.Clan == null && GUILayout.Button(LanguageManager.GetText("CreateClan"))) ip.ClanMenuSelect = ip.e.MenuClanCreate;
        }
    }
}
public static partial class GUIFriends
{
    public static void OnGUI()
    {
        GUILayout.Label(LanguageManager.GetText("Friends"));
        if (GUILayout.Button(LanguageManager.GetText("InviteFriends"))) RecoveryBootstrap.InviteFriend(null);
    }
}
public static partial class GUIStatMain { public static void OnGUI() { GUILayout.Label(LanguageManager.GetText("Statistic")); } }
public static partial class GUIStatWeapon { public static void OnGUI() { GUILayout.Label(LanguageManager.GetText("WeaponStatistic")); } }

public static partial class GUIRoomList
{
    public static int TotalPlayers;
    static int drawn = -2;

    // Drawn again after a frame or more without it, the battle browser tells the runtime it is shown.
    public static void OnGUI()
    {
        if (Time.frameCount != drawn && Time.frameCount != drawn + 1) DaldaRix.Runtime.NotifyBrowserActivated();
        drawn = Time.frameCount;
        MainNetworkController mn = MainNetworkController.Instance;
        if (mn == null || PasswordWindow(mn)) return;
        if (GUILayout.Button(LanguageManager.GetText("CreateRoom"))) GUICreateRoom.Show = !GUICreateRoom.Show;
        if (GUICreateRoom.Show) { GUICreateRoom.OnGUI(); return; }
        foreach (KeyValuePair<string, jz> room in mn.RoomList)
        {
            if (GUILayout.Button(room.Key + " " + room.Value.UserOnline + "/" + room.Value.MaxPlayers)) Join(mn, room.Key, room.Value);
            if (room.Value.IsPassword) GUILayout.Label(LanguageManager.GetText("Password"));   // a locked room
        }
    }
}

// Stands in for the game's menu pieces the runtime's menu and lobby hooks bind to: the lobby controller's connection
// state, the options' save, the shop's loader and the new-room panel.
using System;
using UnityEngine;

public partial class MainNetworkController
{
    // Connection from a join until its room or a refusal comes, Wait otherwise.
    public enum NetworkState { None, Connection, Wait }
    public NetworkState State = NetworkState.Wait;
}

public static partial class jb
{
    // The options window's OK: the game clears the saved options (the runtime keeps its own keys) and writes its own anew.
    public static void Save()
    {
        float sensivity = Sensivity, aim = AimSensitivity, fov = FpsFieldOfView, master = SoundVolumeMaster, music = SoundVolumeMusic, effect = SoundVolumeEffect;
        bool invert = InvertMouse, vsync = VSync, chat = EnableBattleChat;
        QualityLevel quality = QualityLevel;
        MouseModes mouse = MouseMode;
        CCNetcodeRuntime.Settings.DeleteAllButOurs();
        Sensivity = sensivity; AimSensitivity = aim; FpsFieldOfView = fov; SoundVolumeMaster = master; SoundVolumeMusic = music; SoundVolumeEffect = effect;
        InvertMouse = invert; VSync = vsync; EnableBattleChat = chat; QualityLevel = quality; MouseMode = mouse;
        PlayerPrefs.Save();
    }
}

public partial class la
{
    bool loading;

    // The shop's weapons as the site lists them (weap.list rows: w_id and price; weap.upg the upgrades' prices, which
    // the runtime's workshop reads), asked once the menu opens; the runtime's workshop also reads the texts of the rows.
    public void Load()
    {
        if (loading || Weapons.Count > 0) return;
        loading = true;
        x request = new x(mp.SHOP_ITEMS_URL);
        request.p = x.a.Text;
        request.OnComplete += delegate(object body, x r)
        {
            loading = false;
            CCNetcodeRuntime.Workshop.Response(body, r.Url);
            fl weap = new fl(body as string).GetField("weap");
            fl list = weap == null ? null : weap.GetField("list");
            if (list == null || list.p != fl.a.ARRAY) return;
            for (int i = 0; i < list.Count; i++)
            {
                fl id = list[i].GetField("w_id"), price = list[i].GetField("price");
                if (id == null || id.p != fl.a.NUMBER) continue;
                mj w = new mj { WeaponID = (int)id.bmv };
                if (price != null && price.p == fl.a.NUMBER) w.Shop_Cost.TimePVCost = (uint)price.bmv;
                Weapons.Add(w);
            }
        };
        request.OnFail += delegate(object error, x r) { loading = false; };
        Ajax.Request(request);
    }
}

// The fight tab's new-room panel: a name, a password (a number; none while empty), a map of the game's and a mode from two
// drop-downs, a size among the runtime's size buttons (opening on the runtime's default) and a frag limit (flags in capture
// the flag; the runtime moves the button when the mode changes into or out of it, or when the map changes the mode); Create
// sends the room and joins it.
public static partial class GUICreateRoom
{
    public static bool Show;
    static string name = "", pass = "", map = "Arena_3lvl";
    static ii.a mode = ii.a.DeathMatch;
    static int size = -1, frag = 1, opened = -1;
    static readonly string[] Kills = { "25", "50", "100" }, Flags = { "1", "3", "5" };

    public static void OnGUI()
    {
        CCNetcodeRuntime.DropList.BeginUsed();
        string[] sizes = CCNetcodeRuntime.RoomRules.Slots();
        if (size < 0) size = CCNetcodeRuntime.RoomRules.DefaultSlot(null, 0);
        name = GUILayout.TextField(name);
        GUILayout.BeginHorizontal();
        GUILayout.Label(LanguageManager.GetText("Password"));
        pass = GUILayout.TextField(pass, 9);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        string[] maps = new string[ih.Instance.Maps.Count];
        ih.Instance.Maps.Keys.CopyTo(maps, 0);
        int pick = Drop(0, "Map", maps);
        if (pick >= 0)
        {
            CCNetcodeRuntime.RoomRules.BeforeMap((int)mode);
            map = maps[pick];
            int button = CCNetcodeRuntime.RoomRules.AfterMap((int)mode);
            if (button >= 0) frag = button;
        }
        ii.a[] modes = Array.FindAll((ii.a[])Enum.GetValues(typeof(ii.a)), m => m != ii.a.NONE);
        pick = Drop(1, "Mode", Array.ConvertAll(modes, m => m.ToString()));
        if (pick >= 0) { frag = CCNetcodeRuntime.RoomRules.FragButton((int)mode, (int)modes[pick], frag); mode = modes[pick]; }
        GUILayout.EndHorizontal();
        size = GUILayout.Toolbar(size, sizes);
        string[] frags = mode == ii.a.CaptureTheFlag ? Flags : Kills;
        frag = GUILayout.Toolbar(frag, frags);
        GUILayout.Label(map + " " + mode + " " + sizes[size] + " " + frags[frag]);
        if (GUILayout.Button(LanguageManager.GetText("Create")) && js.Connection != null && js.Connection.Connected)
        {
            int password;
            int.TryParse(pass, out password);
            @is room = new @is(name, ie.Level, password) { Map = ih.Instance[map], GameMode = mode, MaxPlayers = int.Parse(sizes[size]), FragLimit = int.Parse(frags[frag]) };
            jb.ConnectingMap = room.Map;
            Show = false;
            MainNetworkController.Instance.CreateRoom(room);
        }
    }

    // A drop-down: its button opens or closes its list; an item picked takes the click only if no other popup took it.
    static int Drop(int id, string caption, string[] items)
    {
        if (GUILayout.Button(LanguageManager.GetText(caption))) opened = opened == id ? -1 : id;
        if (opened != id) return -1;
        for (int i = 0; i < items.Length; i++) if (GUILayout.Button(items[i]) && CCNetcodeRuntime.DropList.FirstHit()) { opened = -1; return i; }
        return -1;
    }
}

// Stands in for the game's item classes: bo (the catalogue base of every item; 013's dd is its enhancer), mj
// (weapon; WeaponItem in 013), mo (wear), lu (taunt), ml (the player's loadout; Main.BuyMenu), fi (the inventory as
// the site sends it; DatabaseManager in 013), la (shop; Manager), ba, mq, bp, kz, the price record, the wire enums
// the value serializer knows, the old Photon-style lobby shells (LoadBalancingPeerBase, ServerClientBase,
// LobbyConnection, EventData, ...), and the game's protected-asset helpers 扺 扰 扶 批, which here find nothing
// protected and load plain assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class ItemCost
{
    public uint Time1VCost, Time7VCost, Time30VCost, TimePVCost;
    public bool isTime1, isTime7, isTime30, isTimeP = true;

    public uint get_Time1VCost() { return Time1VCost; }
    public void set_Time1VCost(uint value) { Time1VCost = value; }
    public uint get_Time7VCost() { return Time7VCost; }
    public uint get_Time30VCost() { return Time30VCost; }
    public uint get_TimePVCost() { return TimePVCost; }
    public bool get_isTime1() { return isTime1; }
    public bool get_isTime7() { return isTime7; }
    public bool get_isTime30() { return isTime30; }
    public bool get_isTimeP() { return isTimeP; }
    public uint get_SelectedVCost() { return isTime1 ? Time1VCost : isTime7 ? Time7VCost : isTime30 ? Time30VCost : TimePVCost; }
}

public partial class mj : bo
{
    public int WeaponID;
    public string SystemName = "";
    public int WeaponSlot;
    public bool IsUpgrade, IsDefault;
    public mj Upgrade;
    string upgradeTxt = "";
    public string UpgradeTxt { get { return CCNetcodeRuntime.Workshop.UpgradeText(WeaponID) ?? upgradeTxt; } set { upgradeTxt = value; } }
    public da Duration;

    public int get_WeaponID() { return WeaponID; }
    public mj get_Upgrade() { return Upgrade; }
    public void set_Upgrade(mj value) { Upgrade = value; }
    public da get_Duration() { return Duration; }
    public void set_Duration(da value) { Duration = value; }
    public void set_IsUpgrade(bool value) { IsUpgrade = value; }
    public void set_IsDefault(bool value) { IsDefault = value; }
}

public partial class mo : bo
{
    public uint WearID;
    public da Duration;
    public uint get_WearID() { return WearID; }
    public da get_Duration() { return Duration; }
    public void set_Duration(da value) { Duration = value; }
}

public partial class lu : bo
{
    public int TauntID;
    public da Duration;
    public int get_TauntID() { return TauntID; }
    public da get_Duration() { return Duration; }
    public void set_Duration(da value) { Duration = value; }
}

public partial class ml
{
    public int WeaponID1, WeaponID2, WeaponID3, WeaponID4, WeaponID5, WeaponID6, WeaponID7;
    public mj Weapon1, Weapon2, Weapon3, Weapon4, Weapon5, Weapon6, Weapon7;

    public bool IsEquip(object item)
    {
        mj w = item as mj;
        return w != null && (w == Weapon1 || w == Weapon2 || w == Weapon3 || w == Weapon4 || w == Weapon5 || w == Weapon6 || w == Weapon7);
    }

    public void Set(object item)
    {
        mj w = item as mj;
        if (w == null) return;
        switch (w.WeaponSlot)
        {
            case 1: Weapon1 = w; WeaponID1 = w.WeaponID; break;
            case 2: Weapon2 = w; WeaponID2 = w.WeaponID; break;
            case 3: Weapon3 = w; WeaponID3 = w.WeaponID; break;
            case 4: Weapon4 = w; WeaponID4 = w.WeaponID; break;
            case 5: Weapon5 = w; WeaponID5 = w.WeaponID; break;
            case 6: Weapon6 = w; WeaponID6 = w.WeaponID; break;
            default: Weapon7 = w; WeaponID7 = w.WeaponID; break;
        }
    }
}

public static partial class Main
{
    public static ml BuyMenu { get { return ie.bzs; } }
}

// The player's inventory as the site sends it: owned items (bmj) and the lists by kind; bmf while it loads, bmg once
// loaded; pn the site's clock (seconds). Items arrive as JSON rows (itype 1 weapon, 2 enhancer, 3 wear, 4 taunt).
public partial class fi
{
    public static fi Instance = new fi();
    static fi q = Instance;
    public ArrayList bmj = new ArrayList();
    public bool bmf, bmg;
    public uint pn;
    public List<mj> Weapons = new List<mj>();
    public List<mo> Wears = new List<mo>();
    public List<dd> Enhancers = new List<dd>();
    public List<lu> Taunts = new List<lu>();

    public static fi get_Instance() { return Instance; }
    public List<mj> get_Weapons() { return Weapons; }
    public List<mo> get_Wears() { return Wears; }
    public List<dd> get_Enhancers() { return Enhancers; }
    public List<lu> get_Taunts() { return Taunts; }
    public long get_ServerTime() { return pn; }

    public void Load()
    {
        if (bmf) return;
        bmf = true;
        x request = new x(mp.USER_INVENTORY);
        request.p = x.a.Text;
        request.OnComplete += delegate(object body, x r)
        {
            bmf = false;
            fl answer = new fl(body as string);
            fl st = answer.GetField("st");
            if (st != null && st.p == fl.a.NUMBER) pn = (uint)st.bmv;
            fl data = answer.GetField("data");
            if (data != null) JsonItems2Inventory(data.GetField("items"), true);
            bmg = true;
        };
        request.OnFail += delegate(object error, x r) { bmf = false; };
        Ajax.Request(request);
    }

    public void JsonItems2Inventory(fl items, bool replace)
    {
        if (replace) { bmj.Clear(); Weapons.Clear(); Wears.Clear(); Enhancers.Clear(); Taunts.Clear(); }
        if (items != null && items.p == fl.a.ARRAY)
            for (int i = 0; i < items.Count; i++)
            {
                fl row = items[i];
                int kind = Int(row, "itype");
                int id = row.GetField("w_id") != null ? Int(row, "w_id") : Int(row, "id");
                long end = Int(row, kind == 1 ? "xe" : "eD");
                da left = end > 0 ? new da(Math.Max(0L, end - pn)) : null;
                bo item;
                if (kind == 1) { mj w = new mj { WeaponID = id, Duration = left }; Weapons.Add(w); item = w; }
                else if (kind == 3) { mo w = new mo { WearID = (uint)id, Duration = left }; Wears.Add(w); item = w; }
                else if (kind == 4) { lu t = new lu { TauntID = id, Duration = left }; Taunts.Add(t); item = t; }
                else if (kind == 2) { dd e = new dd(ln.From(row.Raw)); Enhancers.Add(e); item = e; }
                else continue;
                item.IsBuyed = true;
                bmj.Add(item);
            }
        CCNetcodeRuntime.ItemTerm.Items(this, items, replace);
    }

    static int Int(fl row, string key)
    {
        fl f = row.GetField(key);
        return f == null ? 0 : f.p == fl.a.NUMBER ? (int)f.bmv : f.p == fl.a.STRING ? int.Parse(f.bmu) : 0;
    }
}

public partial class la
{
    public static la Instance = new la();
    static la q = Instance;
    public List<mj> Weapons = new List<mj>();
    public List<mj> WeaponUpgrades = new List<mj>();
    public List<mo> Wears = new List<mo>();
    public List<dd> Enhancers = new List<dd>();
    public List<lu> Taunts = new List<lu>();

    public List<mj> get_Weapons() { return Weapons; }
    public List<mj> get_WeaponUpgrades() { return WeaponUpgrades; }
    public List<mo> get_Wears() { return Wears; }
    public List<dd> get_Enhancers() { return Enhancers; }
    public List<lu> get_Taunts() { return Taunts; }
    public Delegate cso;

    public void BuyWeapon(mj weapon) { Buy(weapon, weapon, mp.BUY_WEAPON_URL, false); }

    public void BuyWeaponUpgrade(mj weapon) { Buy(weapon, weapon.Upgrade ?? weapon, mp.BUY_WEAPON_UPGRADE_URL, true); }

    // One purchase at a time (MainEconomy); the answer settles money, duration and the bought flag.
    void Buy(mj weapon, mj item, string url, bool upgrade)
    {
        if (!MainEconomy.Begin(weapon)) return;
        url += "&id=" + weapon.WeaponID;
        x request = new x(upgrade ? MainEconomy.UpgradeUrl(url, item) : MainEconomy.RentalUrl(url, item));
        request.Tag = item;
        request.OnComplete += delegate(object body, x r) { MainEconomy.Complete(this, body, r, upgrade, false); CCNetcodeRuntime.Inventory.Bought(); };
        request.OnFail += delegate(object error, x r) { MainEconomy.Release(r); };
        Ajax.Request(request);
    }
}

public partial class kz
{
    public ln Data;
    public kz(ln data) { Data = data; }
}

public partial class bo
{
    public uint ky;
    public string kz = "";
    public uint lc;
    public bool ld;
    public string h = "", i = "", ej = "", j = "";
    public kz lb;
    public string ccAdminName, ccAdminDesc, ccAdminDescAdditional;
    public bool IsBuyed;
    public ItemCost Shop_Cost = new ItemCost();
    public string Name = "";
    public Texture2D Ico;   // the item's picture; missing art is a blank placeholder

    public string get_Name() { return Name; }
    public Texture2D get_Ico() { return Ico ?? (Ico = new Texture2D(2, 2)); }
    public bool get_IsBuyed() { return IsBuyed; }
    public void set_IsBuyed(bool value) { IsBuyed = value; }
    public ItemCost get_Shop_Cost() { return Shop_Cost; }
}

public partial class ba
{
    public int ID;
    public string ccAdminName, ccAdminDesc, ccAdminNDesc;
}

public enum bp { NONE = 0, WEAPON = 1, ASEEMBLAGE = 9 }

public partial class mq
{
    public bp Type;
    public int ItemID;

    public mq(ln node)
    {
        Type = (bp)node["type"].AsInt;
        ItemID = node["id"].AsInt;
    }
}

public enum dz : byte { }
public enum du : byte { }
public enum eb : byte { }
public enum ca : byte { }

public class lAttribute : Attribute { }

public partial class OperationResponse
{
    public byte OperationCode;
    public short ReturnCode;
    public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
}

public partial class EventData
{
    public byte Code;
    public int ActorID;
    public Hashtable Data;
}

public partial class PeerListener { }

public enum MessageCodeServerList : byte { ServerList = 223, FriendList = 224 }

public partial class LoadBalancingPeerBase
{
    protected PeerListener Listener;

    public LoadBalancingPeerBase(PeerListener listener, bool option) { Listener = listener; }

    // Sends the operation over the game connection as {244: code, 245: parameters}.
    public virtual bool OpCustom(byte code, Dictionary<byte, object> parameters, bool reliable, byte channel)
    {
        if (js.Connection == null || !js.Connection.Connected) return false;
        Hashtable data = new Hashtable();
        if (parameters != null) foreach (KeyValuePair<byte, object> p in parameters) data[p.Key] = p.Value;
        js.Connection.Peer.Send(code, data);
        return true;
    }
}

public partial class LobbyPeer
{
    public delegate void EventCallback(EventData eventData);

    public bool Connected;

    public void Disconnect() { Connected = false; }

    public bool ServerListSendRequest(string address, EventCallback callback, byte code, Hashtable parameters)
    {
        return Connected;
    }
}

public static partial class LobbyConnection
{
    public static LobbyPeer Connection = new LobbyPeer();
}

public partial class ServerClientBase
{
    public delegate void a(ServerClientBase client);

    protected string serverAddress;
    protected int[] ports;
    protected bool isConnecting;
    public bool IsConnected;
    protected a serverItemListener;

    public a ServerItemListener { get { return serverItemListener; } set { serverItemListener = value; } }

    public ServerClientBase(string host, string serverName, int[] portList, string appName, int first, int timeout)
    {
        serverAddress = string.IsNullOrEmpty(host) ? serverName : host;
        ports = portList;
    }

    public void Disconnect() { IsConnected = false; isConnecting = false; }

    protected virtual void photonEventListener(EventData eventData) { }
}

public static partial class CommonMethod
{
    public static void OnServerRequest(Hashtable data) { }
}

public partial class ServerItemManager
{
    public static ServerItemManager Instance = new ServerItemManager();
    public Hashtable ServerList, FriendList, ChatList;

    public void OnUserUpdateGameState(int actor, Hashtable data) { }
    public void OnUserLeavesLobby(int actor, Hashtable data) { }
    public void OnUserJoinsLobby(int actor, Hashtable data) { }
    public void OnChatList(Hashtable data) { ChatList = data; }
    public void OnChatMessage(int actor, Hashtable data) { }
    public void OnFriendRemove(int actor, Hashtable data) { }
    public void OnFriendDecline(int actor, Hashtable data) { }
    public void OnFriendConfirm(int actor, Hashtable data) { }
    public void OnFriendRequest(int actor, Hashtable data) { }
    public void OnServerList(Hashtable data) { ServerList = data; }
    public void OnFriendList(Hashtable data) { FriendList = data; }
}

internal static partial class 扺
{
    internal static bool 嗰(string text) { return false; }
    internal static string 嗳(string text, string key) { return text; }
    internal static byte[] 嗱(string text, string key) { return text == null ? null : Encoding.UTF8.GetBytes(text); }
    internal static string 嗲(string text) { return null; }
}

internal static partial class 扰
{
    internal static UnityEngine.Object 咙(string path) { return Resources.Load(path); }
}

internal static partial class 扶
{
    internal static bool 哇(Texture2D texture, byte[] data) { return Res.Runtime.TextureExtensions.LoadImageCompat(texture, data); }
}

internal static partial class 批
{
    internal static IList<Mesh> 嗡(byte[] data) { return MeshSerializer.Deserialize(data); }
}

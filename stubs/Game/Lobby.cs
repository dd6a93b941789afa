// Stands in for the game's lobby side: kx (server choice and connect; GUIConnect and NetworkLobbyController name
// it elsewhere), kt/ku (server list and entry; PhotonSettings in BotCam), ii.a (game mode; eExcludeTeams and
// GameMode.Mode elsewhere), ih/ig (maps; MapLoader/Map), @is (new room; RoomOptions), jb (the player's options and
// the map being joined; MapSession), ls/lt (key bindings), jz (a listed room), js/dw/jf (the connection, its room
// peer, and the UDP peer, which is 013's NEthereal), MainNetworkController (room list and lobby answers),
// NetworkManager (battle events out and in), the console's server objects (fa, cq, iv, fs, bg), the notices (iy,
// dj, dk, NotificationWindow, which shows the first queued notice in a popup window) and the map loading popup.
// The UDP peer sends and receives for real.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static partial class ii
{
    public enum a : byte { NONE = 0, DeathMatch = 1, TeamDeathMatch = 2, CaptureTheFlag = 4, ControlPoint = 8, Zombie = 64 }
}

public partial class ku
{
    public string Name = "";
    public string Host = "127.0.0.1";
    public int[] Ports = new int[0];
    public int LevelMin, LevelMax = 100;
    public bool IsActive = true;
    public bool IsRefreshed = true;
    public int CapacityMin, CapacityMax = 100;

    public string get_Name() { return Name; }
    public string get_Host() { return Host; }
    public int[] get_Ports() { return Ports; }
    public int get_LevelMin() { return LevelMin; }
    public int get_LevelMax() { return LevelMax; }
    public bool get_IsActive() { return IsActive; }
    public bool get_IsRefreshed() { return IsRefreshed; }
    public int get_CapacityMax() { return CapacityMax; }
    public void set_CapacityMin(int value) { CapacityMin = value; }
}

public static partial class kt
{
    public static List<ku> ServerList = new List<ku>();
    public static List<ku> GMList = new List<ku>();
    public static List<ku> get_ServerList() { return ServerList; }
}

public static partial class kx
{
    public delegate void a(ku server);

    public static ku crj;
    public static int TotalPlayers;
    public static bool QuickConnect;
    public static string QuickMapSystemName = "";
    public static ii.a QuickMapMode;
    public static event a OnConnect;

    public static List<ku> get_ServerList() { return kt.ServerList; }
    public static bool get_QuickConnect() { return QuickConnect; }
    public static void set_QuickConnect(bool value) { QuickConnect = value; }
    public static string get_QuickMapSystemName() { return QuickMapSystemName; }
    public static void set_QuickMapSystemName(string value) { QuickMapSystemName = value; }
    public static ii.a get_QuickMapMode() { return QuickMapMode; }
    public static void set_QuickMapMode(ii.a value) { QuickMapMode = value; }
    public static string get_FriendRoomName() { return ""; }
    public static void FriendConnectReset() { QuickConnect = false; }

    // HOST:PORT; none (null) for an address that is not one.
    public static ku EnsureServerInListFromAddress(string address)
    {
        string[] parts = address.Split(':');
        int port;
        if (parts.Length != 2 || parts[0] == "" || !int.TryParse(parts[1], out port) || port <= 0 || port > 65535) return null;
        foreach (ku s in kt.ServerList)
            if (s.Host == parts[0] && s.Ports.Length > 0 && s.Ports[0] == port) return s;
        ku added = new ku { Name = address, Host = parts[0], Ports = new int[] { port } };
        kt.ServerList.Add(added);
        return added;
    }

    // A moderator above the server's level range connects through the browser's confirm (which comes back here).
    public static void Connect(ku server)
    {
        if (CCNetcodeRuntime.Staff.Connect(server)) return;
        if (!DaldaRix.Runtime.ShouldBeginServerConnect(server)) return;
        crj = server;
        js.Open(server);
        if (OnConnect != null) OnConnect(server);
    }

    // The runtime's server pick takes the press first; the stock press connects to the first server.
    public static void ConnectQuick(MainMenu menu, string room, ii.a mode)
    {
        if (CCNetcodeRuntime.QuickServer.Press(menu, room, (int)mode)) return;
        QuickConnect = true;
        QuickMapMode = mode;
        if (js.Connection == null || !js.Connection.Connected)
        {
            foreach (ku s in kt.ServerList) { Connect(s); return; }
            return;
        }
        MainNetworkController.Ensure().JoinQuick();
    }

    public static void Refresh(MainNetworkController controller, bool force)
    {
        if (controller != null) controller.UpdateRoomList();
    }
}

public partial class ig
{
    public string SystemName = "";
    public string Name = "";
    public bool Buyed = true;
    public bool Tryed;

    public bool get_Buyed() { return Buyed; }
    public bool get_Tryed() { return Tryed; }
}

public partial class ih
{
    public static ih Instance = new ih();
    public Dictionary<string, ig> Maps = new Dictionary<string, ig>();

    // The maps the game has (those of the room server's data).
    ih() { foreach (string name in new[] { "Arena_3lvl", "Zombi" }) Maps[name] = new ig { SystemName = name, Name = name }; }

    public static ih get_Instance() { return Instance; }

    public ig this[string name]
    {
        get
        {
            ig m;
            return name != null && Maps.TryGetValue(name, out m) ? m : null;
        }
    }
}

public partial class @is
{
    public string Name;
    public int Level;
    public int Password;
    public ig Map;
    public ii.a GameMode = ii.a.DeathMatch;
    public int TimeLimit = 10;
    public int FragLimit = 50;
    public int MaxPlayers = 8;

    public @is(string name, int level, int password)
    {
        Name = name;
        Level = level;
        Password = password;
    }
}

// The player's options, kept in PlayerPrefs.
public static partial class jb
{
    public enum MouseModes { Default, Raw }
    public static float Sensivity { get { return PlayerPrefs.GetFloat("Sensivity", 1f); } set { PlayerPrefs.SetFloat("Sensivity", value); } }
    public static float AimSensitivity { get { return PlayerPrefs.GetFloat("AimSensitivity", 1f); } set { PlayerPrefs.SetFloat("AimSensitivity", value); } }
    public static bool InvertMouse { get { return PlayerPrefs.GetInt("InvertMouse", 0) != 0; } set { PlayerPrefs.SetInt("InvertMouse", value ? 1 : 0); } }
    public static QualityLevel QualityLevel { get { return (QualityLevel)PlayerPrefs.GetInt("QualityLevel", 3); } set { PlayerPrefs.SetInt("QualityLevel", (int)value); } }
    public static bool VSync { get { return PlayerPrefs.GetInt("VSync", 1) != 0; } set { PlayerPrefs.SetInt("VSync", value ? 1 : 0); } }
    public static float FpsFieldOfView { get { return PlayerPrefs.GetFloat("FpsFieldOfView", 60f); } set { PlayerPrefs.SetFloat("FpsFieldOfView", value); } }
    public static bool EnableBattleChat { get { return PlayerPrefs.GetInt("EnableBattleChat", 1) != 0; } set { PlayerPrefs.SetInt("EnableBattleChat", value ? 1 : 0); } }
    public static float SoundVolumeMaster { get { return PlayerPrefs.GetFloat("SoundVolumeMaster", 1f); } set { PlayerPrefs.SetFloat("SoundVolumeMaster", value); } }
    public static float SoundVolumeMusic { get { return PlayerPrefs.GetFloat("SoundVolumeMusic", 1f); } set { PlayerPrefs.SetFloat("SoundVolumeMusic", value); } }
    public static float SoundVolumeEffect { get { return PlayerPrefs.GetFloat("SoundVolumeEffect", 1f); } set { PlayerPrefs.SetFloat("SoundVolumeEffect", value); } }
    public static bool SoundIsMute { get { return SoundManager.SoundIsMute; } set { SoundManager.SoundIsMute = value; } }
    public static MouseModes MouseMode { get { return (MouseModes)PlayerPrefs.GetInt("MouseMode", 0); } set { PlayerPrefs.SetInt("MouseMode", (int)value); } }

    public static void ApplyFpsFovToLocalPlayer()
    {
        if (PlayerManager.Instance != null && PlayerManager.Instance.LocalPlayer != null && PlayerManager.Instance.LocalPlayer.Camera != null)
            PlayerManager.Instance.LocalPlayer.Camera.fieldOfView = FpsFieldOfView;
    }

    public static ig ConnectingMap;
    public static short Team;
    public static bool EnableBadWorldFilter { get; set; }
    public static bool InvertMouseY;
    public static float MouseSensityX = 1f;

    public static void set_Team(short team) { Team = team; }
    public static bool get_InvertMouseY() { return InvertMouseY; }
    public static float get_MouseSensityX() { return MouseSensityX; }
}

public partial class jz
{
    public string Name = "";
    public string MapSystemName = "";
    public ii.a MapMode;
    public int UserOnline;
    public int UserMax;
    public int MaxPlayers { get { return UserMax; } }
    public bool IsPassword;
    public bool IsGuest;

    public string get_Name() { return Name; }
    public string get_MapSystemName() { return MapSystemName; }
    public ii.a get_MapMode() { return MapMode; }
    public int get_UserOnline() { return UserOnline; }
    public int get_UserMax() { return UserMax; }
    public bool get_IsPassword() { return IsPassword; }
    public bool get_IsAvail() { return UserOnline < UserMax; }
    public void set_IsGuest(bool value) { IsGuest = value; }
}

// The game-server peer: 013's NEthereal under the game's name, with the connected flag the parts read.
public partial class jf : NEthereal
{
    public bool cik;
    hh cbi;

    public jf(jl listener, bool option) : base(listener, option) { }

    public override bool Connect(string serverAddress, string appId)
    {
        cik = base.Connect(serverAddress, appId);
        cbi = (hh)typeof(NEthereal).GetField("serverPeer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);
        return cik;
    }

    public override void Disconnect()
    {
        base.Disconnect();
        cik = false;
    }
}

// The connection's room peer: joins rooms by sending their data to the server.
public partial class dw
{
    public string zs = "";
    public jf zz;

    // Every join passes the runtime's gate first, which may hold it.
    public void JoinRoom(Hashtable room, Hashtable player)
    {
        if (!CCNetcodeRuntime.Loadout.BeforeJoin(this, room, player)) return;
        Hashtable data = new Hashtable();
        foreach (DictionaryEntry e in room) data[e.Key] = e.Value;
        if (player != null) foreach (DictionaryEntry e in player) data[e.Key] = e.Value;
        zs = data["name"] as string ?? "";
        Send(124, DaldaRix.Runtime.AttachRealmSelector(data));
    }

    public void Send(int code, Hashtable data)
    {
        Hashtable envelope = new Hashtable();
        envelope[244] = code;
        envelope[245] = data ?? new Hashtable();
        zz.triggerServerEvent("", envelope, gn.ReliableOrdered, 0);
    }
}

public partial class js
{
    public static js Connection;
    dw cjn;

    public bool Connected { get { return cjn != null && cjn.zz != null && cjn.zz.cik; } }

    public static js get_Connection() { return Connection; }
    internal dw Peer { get { return cjn; } }

    internal static void Open(ku server)
    {
        if (Connection != null && Connection.cjn != null) Connection.cjn.zz.Disconnect();
        Connection = new js();
        Connection.cjn = new dw();
        Connection.cjn.zz = new jf(MainNetworkController.Ensure(), false);
        NetworkManager.Instance.bac = Connection;
        Connection.cjn.zz.Connect(CCPickupRuntime.Runtime.OverrideBattleEndpoint(server.Host + ":" + (server.Ports.Length > 0 ? server.Ports[0] : 0)), "");
    }

    public void JoinRoom(Hashtable room, Hashtable player) { cjn.JoinRoom(room, player); }

    public void SendRequest(EventCode code, Hashtable data, DeliveryMethod method, int channel)
    {
        Hashtable envelope = new Hashtable();
        envelope[244] = (int)code;
        envelope[245] = data;
        if (Connected) cjn.zz.triggerServerEvent("", envelope, (gn)method, (byte)channel);
    }
}

public partial class MainNetworkController : MonoBehaviour, jl
{
    public static MainNetworkController Instance;
    public Dictionary<string, jz> RoomList = new Dictionary<string, jz>();
    public string JoinedRoom;
    internal Hashtable JoinedSettings;
    int cac;

    // The controller lives across scenes; it is made again after everything was destroyed.
    internal static MainNetworkController Ensure()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("MainNetworkController");
            DontDestroyOnLoad(go);
            go.AddComponent<MainNetworkController>();
        }
        return Instance;
    }

    void Awake() { Instance = this; }

    public static MainNetworkController get_Instance() { return Instance; }

    void Update()
    {
        if (js.Connection != null && js.Connection.Peer != null) js.Connection.Peer.zz.Service();
        DaldaRix.Runtime.Tick();
    }

    public void UpdateRoomList()
    {
        if (js.Connection != null && js.Connection.Connected && DaldaRix.Runtime.ShouldRunBrowserTraffic()) js.Connection.Peer.Send(86, DaldaRix.Runtime.AttachRealmSession(new Hashtable()));
    }

    public void CreateRoom(@is room)
    {
        DaldaRix.Runtime.ObserveNormalBattleCreate();
        Hashtable data = new Hashtable();
        data["name"] = CCNetcodeRuntime.RoomName.Sendable(room.Name, ie.Name);
        data["game_mode"] = (byte)room.GameMode;
        data["map"] = room.Map != null ? room.Map.SystemName : "";
        data["time_limit"] = room.TimeLimit;
        data["frag_limit"] = room.FragLimit;
        data["max_users"] = room.MaxPlayers;
        data["lvl_max"] = room.Level;
        if (room.Password > 0) data["password"] = room.Password.ToString();
        State = NetworkState.Connection;
        js.Connection.JoinRoom(data, null);
    }

    public void JoinRoom(string name, string map, bool guest)
    {
        DaldaRix.Runtime.ObserveBattleJoinMode(guest);
        Hashtable data = new Hashtable();
        data["name"] = name;
        if (Password != null) data["password"] = Password;
        State = NetworkState.Connection;
        js.Connection.JoinRoom(data, null);
    }

    // The runtime's pick by the server's settings; with none, the first open room; with no eligible room, the battle list.
    internal void JoinQuick()
    {
        int pick = CCNetcodeRuntime.QuickBattle.Pick(this);
        if (pick == CCNetcodeRuntime.QuickBattle.Join) JoinRoom(CCNetcodeRuntime.QuickBattle.PickedRoom(), CCNetcodeRuntime.QuickBattle.PickedMap(), false);
        else if (pick == CCNetcodeRuntime.QuickBattle.Empty) ip.MainMenuSelect = ip.a.Fight;
        else
            foreach (KeyValuePair<string, jz> room in RoomList)
                if (!room.Value.IsPassword && room.Value.UserOnline < room.Value.UserMax) { JoinRoom(room.Key, "", false); break; }
        CCNetcodeRuntime.QuickBattle.AfterJoin();
    }

    // Lobby answers the UDP peer hands on (each also to the runtime's event hook): 86 is the room list (in the runtime's
    // order), 82 a refusal.
    public void onConnectionEvent(jt e)
    {
        cac = e.get_Code();
        DaldaRix.Runtime.ObserveMainConnectionEvent(e);
        CCNetcodeRuntime.Perm.OnEvent(e.get_Code(), e.get_Data());
        CCNetcodeRuntime.QuickServer.OnLobbyEvent(e.get_Code());
        if (e.get_Code() == 82) State = NetworkState.Wait;
        if (e.get_Code() == 86 && e.get_Data() != null && DaldaRix.Runtime.ShouldAcceptRoomListSnapshot())
        {
            RoomList.Clear();
            foreach (DictionaryEntry row in e.get_Data())
            {
                string[] f = row.Value as string[];
                if (f == null || f.Length < 10) continue;
                jz room = new jz { Name = row.Key.ToString(), MapSystemName = f[0] };
                room.MapMode = (ii.a)byte.Parse(f[3]);
                room.UserOnline = int.Parse(f[6]);
                room.UserMax = int.Parse(f[7]);
                room.IsPassword = f[9] == "True";
                RoomList[room.Name] = room;
            }
            CCNetcodeRuntime.Lobby.Order(RoomList, e.get_Data());
            DaldaRix.Runtime.OnRoomListSnapshot();
            if (kx.QuickConnect) { kx.QuickConnect = false; JoinQuick(); }
        }
        else if (e.get_Code() == 82 && !CCNetcodeRuntime.Resume.Notice(e)) Refused(e);
    }

    public void DebugReturn(jg level, string message) { Debug.Log(message); }

    // Code 255 is the room joined (the server's 125); its map loads as the battle, the battle browser paused meanwhile,
    // and the room goes to the player's comrades as the player's status (not a guest's).
    public void OnEvent(EtherealEventData eventData)
    {
        if (eventData.Code != 255) return;
        State = NetworkState.Wait;
        JoinedRoom = js.Connection.Peer.zs;
        JoinedSettings = eventData.Parameters[249] as Hashtable;
        jz room;
        RoomList.TryGetValue(JoinedRoom, out room);
        string map = jb.ConnectingMap != null ? jb.ConnectingMap.SystemName : room != null ? room.MapSystemName : "";
        Debug.Log("joined room " + JoinedRoom + " on " + map);
        if (map == "") return;
        DaldaRix.Runtime.NotifyBattleTransitionStarted();
        UnityEngine.SceneManagement.SceneManager.LoadScene(map);
        byte online = (byte)(room != null ? room.UserOnline + 1 : 1), max = (byte)(room != null ? room.UserMax : 0);
        if (DaldaRix.Runtime.ShouldPublishSocialGameStatus(JoinedRoom, map, online, max)) CCNetcodeRuntime.Presence.Publish(JoinedRoom, map, online, max);
    }

    public void OnOperationResponse(EtherealResponse response) { }

    // A lost peer comes as a status: its room list goes, and the game's handler takes it as its event 104 (disconnected).
    // A connect asks for nothing here: the peer asks for the room list itself after its greeting.
    public void OnStatusChanged(jh status)
    {
        if (status == jh.Connect) return;
        RoomList.Clear(); jt e = new jt(); e.set_Code(104); e.set_Data(new Hashtable()); onConnectionEvent(e);
    }
}

public partial class NetworkManager
{
    public static NetworkManager Instance = new NetworkManager();
    internal js bac;
    public static NetworkManager get_Instance() { return Instance; }

    // Each menu frame: the owned items' durations are counted down, and those run out are told (db).
    public void LateUpdate() { db.get_Instance().LateUpdate(); }

    void Send(int code, Hashtable data)
    {
        if (js.Connection != null && js.Connection.Connected) js.Connection.Peer.Send(code, DaldaRix.Runtime.AttachRealmSelectorToEvent(code, data));
    }

    // Battle events the peer hands on: every one goes to the runtime's event hook; 95 is a kill (the runtime places the
    // body, the game counts the killer's series, a local victim is dead), 85 the local fighter's health, 74 a hit (013's
    // slow; one the local player dealt shows its damage number), 96 a reload or an ammo count (PlayerManager's), 97 another
    // player's shot (a launcher's flies its rockets) or the server's echo of the local player's own (013's pellet marks) and
    // 77 his animation (each heard by the runtime's remote reload), 155 a chat line, 92 the round's end and 91 the next
    // round's start; 84 is the room's state for the local fighter (with the settings of the room joined, its actor id, its
    // loadout, the others, the flags, points and items; then 013 warms up for the match), 89 a flag's move, 88 a point's,
    // 100 a spawn, the local fighter's own put in place (its kill series over, 013), its weapons given the live balance the
    // spawn carries (005, and their zoom modes to 013), a weapon in hand, and playing.
    public void onConnectionEvent(jt e)
    {
        Hashtable data = e.get_Data();
        CCNetcodeRuntime.Perm.OnEvent(e.get_Code(), data);
        if (e.get_Code() == 95) { CCNetcodeRuntime.Death.Place(PlayerManager.Instance, e.get_ActorID(), data); PlayerManager.Killed(e.get_ActorID(), data); PlayerManager.Died(data); }
        else if (e.get_Code() == 85) PlayerManager.Health(data);
        else if (e.get_Code() == 74) { CCNetcodeRuntime.Slow.OnImpact(data); Hit(e.get_ActorID(), data); }
        else if (e.get_Code() == 96) { if (CCWeaponTransportRuntime.Runtime.ShouldProcessReloadResponse(e.get_ActorID(), data)) PlayerManager.Instance.ReloadWeapon(e.get_ActorID(), data); }
        else if (e.get_Code() == 97) { CCNetcodeRuntime.RemoteReload.OnShot(e.get_ActorID(), data); RocketTracer.Heard(e.get_ActorID(), data); OtherShot(e.get_ActorID(), data); OwnShot(e.get_ActorID(), data); }
        else if (e.get_Code() == 77) CCNetcodeRuntime.RemoteReload.OnAnimation(e.get_ActorID(), data);
        else if (e.get_Code() == 155 && bk.Instance != null) bk.Instance.Receive(data);
        else if (e.get_Code() == 92) TimeOver();
        else if (e.get_Code() == 91) NewRound();
        else if (e.get_Code() == 84 && PlayerManager.Instance.LocalPlayer != null) InRoom(PlayerManager.Instance, e.get_ActorID(), data);
        else if (e.get_Code() == 100 && PlayerManager.Instance.LocalPlayer != null && e.get_ActorID() == PlayerManager.Instance.LocalPlayer.playerID) Spawned(PlayerManager.Instance.LocalPlayer, data);
        else if (e.get_Code() == 93 || e.get_Code() == 94) ItemEvent(e.get_Code(), data);
        else if (e.get_Code() == 89 && PlayerManager.Instance != null) PlayerManager.Instance.UpdateFlag(data);
        else if (e.get_Code() == 88 && PlayerManager.Instance != null) PlayerManager.Instance.UpdatePoint((Hashtable)data[(byte)82]);
        else Notices(e.get_Code(), e.get_ActorID(), data);
        Others(e.get_Code(), e.get_ActorID(), data);
    }

    // A shot goes out stamped by 013 (its time, the render delay) with the hit evidence 003 (672) and 014 (673) add to it,
    // and 013's pellet counts.
    public void SendShot(lb shot)
    {
        if (!CCWeaponStabilityRuntime.Runtime.AllowSendShot(shot)) return;
        CCWeaponStabilityRuntime.Runtime.ObserveSendShot(1);
        Hashtable data = CCNetcodeRuntime.Shot.Append(shot.ToTable(), shot);
        data = (Hashtable)Stable.Call("CCStableWitness.Sidecar", "Append", data, shot, this) ?? data;
        data = CCNetcodeRuntime.Pellets.Append(data, shot);
        Send(97, (Hashtable)Stable.Call("CCGrenadeContact.Impact", "Append", data, shot, this) ?? data);
    }

    void InRoom(PlayerManager pm, int actor, Hashtable data)
    {
        Hashtable room = MainNetworkController.Instance.JoinedSettings;
        if (room != null) { pm.RoomSettings.Name = (string)room["name"]; pm.RoomSettings.GameMode = (ii.a)Convert.ToByte(room["game_mode"]); }
        pm.LocalPlayer.playerID = actor;
        pm.InitEnemysServer(data);
        // Its own state (96) holds its loadout (94): slot -> the weapon's block (type 98, name 99, clip 92, total 91, a reload
        // by rounds 101), which 013 reads too (its zoom, spin and reload schedule); each block is kept (WeaponInfo) and the
        // weapon holds its model.
        pm.LocalPlayer.Slots((data[(byte)96] as Hashtable)?[(byte)106] as IDictionary);
        IDictionary arms = (data[(byte)96] as Hashtable)?[(byte)94] as IDictionary;
        if (arms != null)
            foreach (DictionaryEntry w in arms)
            {
                Hashtable b = (Hashtable)w.Value;
                CCNetcodeRuntime.Zoom.ReadLocal(b);
                cn weapon = new cn(Convert.ToInt32(w.Key), b) { Type = (mm)Convert.ToByte(b[(byte)98]),
                    SystemName = (string)b[(byte)99], ComplexReload = b.ContainsKey((byte)101), Transform = WeaponLook.Model(pm.LocalPlayer.ShotController,
                    (string)b[(byte)99], (mm)Convert.ToByte(b[(byte)98])) };
                weapon.Fill(b);
                pm.LocalPlayer.ShotController.ei[Convert.ToInt32(w.Key)] = weapon;
                pm.LocalPlayer.WeaponInfo[Convert.ToInt32(w.Key)] = b;
                pm.LocalPlayer.rl[Convert.ToInt32(w.Key)] = b;
            }
        GameHUD.Instance.InRoom = true;
        pm.Objectives(data);
        PlaceItems(data);
        CCNetcodeRuntime.WarmUp.OnGameState();
    }

    void Spawned(CombatPlayer me, Hashtable data)
    {
        CCWeaponTransportRuntime.Runtime.UpdatePersistentEnhancers(me, data);
        CCNetcodeRuntime.Ragdoll.OnSpawn(me);
        CCNetcodeRuntime.Zoom.ReadLive(data[(byte)109] as IDictionary);
        Hashtable at = (Hashtable)data[(byte)237];
        me.transform.position = new Vector3(Convert.ToSingle(at[(byte)1]), Convert.ToSingle(at[(byte)2]), Convert.ToSingle(at[(byte)3]));
        me.Team = Convert.ToInt16(data[(byte)239]);
        me.Health = Convert.ToInt32(data[(byte)100]);
        me.IsDead = false;
        me.ShotController.Arm(me.rl, me.WeaponInfo);
        GameHUD.Instance.PlayerState = GameHUD.a.Spawn;
    }

    public void SendTeamSelection(short team) { Hashtable h = new Hashtable(); h[239] = team; Send(156, h); }
    public void SendSpawnRequest(short team) { CCRespawnLifecycleRuntime.Runtime.ObserveSpawnRequest(team); Hashtable h = new Hashtable(); h[239] = team; Send(100, h); }
    public void InitSpawn() { Send(84, null); }
    public void SendAnimationKey(byte key) { Hashtable h = new Hashtable(); h[1] = key; Send(77, h); }
}

public partial class GameLogicServer
{
    public string Host = "";
    public int[] Ports = new int[0];
    public bool IsConnected { get { return fa.GameLogicServer == this && js.Connection != null && js.Connection.Connected; } }
}

public static partial class fa
{
    public static GameLogicServer GameLogicServer;
    public static GameLogicServer get_GameLogicServer() { return GameLogicServer; }
    // Row N of the server list becomes the game logic server, connected as QuickPlay connects.
    public static void ManualReconnectGameLogicServer(int index)
    {
        if (index < 0 || index >= kt.ServerList.Count) return;
        ku server = kt.ServerList[index];
        GameLogicServer = new GameLogicServer { Host = server.Host, Ports = server.Ports };
        kx.Connect(server);
    }
    public static void SendChange(byte type, string request) { }
}

public static partial class cq
{
    public static string SessionAuth = "";
    public static bool DebugEnableFps;
    public static bool DebugLoadManager;
    public static int SType;
}

public static partial class iv
{
    public static bool cdz;
    public static fh ceh;
    public static bool ceb;
}

public static partial class fs
{
    public static bool boc;
}

// The key bindings: one KeyCode per action (ls.a), in the order of the actions.
public static partial class ls
{
    public enum a { Forward, Backward, LeftStrafe, RightStrafe, Crouch, Jump, Weapon1, Weapon2, Weapon3, Weapon4, Weapon5, Weapon6, Weapon7,
        Fire1, Zoom, Reload, Enhancer1, Enhancer2, QuickChange, Taunt1, Taunt2, Taunt3, ScreenShot }

    public static KeyCode cxh = KeyCode.W, cxi = KeyCode.S, cxj = KeyCode.A, cxk = KeyCode.D, cxm = KeyCode.LeftControl, cxl = KeyCode.Space,
        cxn = KeyCode.Alpha1, cxo = KeyCode.Alpha2, cxp = KeyCode.Alpha3, cxq = KeyCode.Alpha4, cxr = KeyCode.Alpha5, cxs = KeyCode.Alpha6,
        cxt = KeyCode.Alpha7, cxw = KeyCode.Mouse0, bbj = KeyCode.Mouse1, cye = KeyCode.R, cyc = KeyCode.Q, cyd = KeyCode.E, cxx = KeyCode.Tab,
        cxy = KeyCode.F1, cxz = KeyCode.F2, cya = KeyCode.F3, cyb = KeyCode.F12;

    internal static readonly string[] Fields = { "cxh", "cxi", "cxj", "cxk", "cxm", "cxl", "cxn", "cxo", "cxp", "cxq", "cxr", "cxs", "cxt",
        "cxw", "bbj", "cye", "cyc", "cyd", "cxx", "cxy", "cxz", "cya", "cyb" };
}

public static partial class lt
{
    static readonly KeyCode[] Defaults = Array.ConvertAll(ls.Fields, f => (KeyCode)typeof(ls).GetField(f).GetValue(null));

    public static void ResetDefault()
    {
        for (int i = 0; i < ls.Fields.Length; i++) typeof(ls).GetField(ls.Fields[i]).SetValue(null, Defaults[i]);
    }

    public static bool SetButton(ls.a action, KeyCode key)
    {
        typeof(ls).GetField(ls.Fields[(int)action]).SetValue(null, key);
        return true;
    }

    public static string ToDisplayString(KeyCode key) { return key.ToString(); }
    public static string ToDisplayString(ls.a action) { return LanguageManager.GetText(action.ToString()); }
}

public static partial class bg
{
    public static void Login(string user, string password) { Debug.Log("login " + user); }
}

public static partial class AuthManager
{
    public static string AssetBandle = "";
}

// Notices of the game's notification window: iy is one notice, dj its kinds and reasons, dk the adder.
public partial class iy
{
    public enum a { NOTIFICATION, WARNING, ERROR }
    public delegate void b(iy notice);
    public a Kind;
    public string Title, Text;
    public iy(a kind, string title, string text) { Kind = kind; Title = title; Text = text; }
}

public partial class dj
{
    public enum a { NONE, MISSING_MONEY_TREASURY, NO_AVAILABLE_SERVERS }
    public enum b { NONE, BUY_OTHER, SERVER_CONNECT }
}

public static partial class dk
{
    public static void AddNotification(dj.a reason, dj.b context)
    {
        NotificationWindow.Add(new iy(iy.a.WARNING, LanguageManager.GetText(context.ToString()), LanguageManager.GetText(reason.ToString())));
    }
}

// The window comes with the first notice and stays across scenes. It opens once 006 has taken a picture of the screen
// behind it; a button over the whole screen behind the window keeps clicks from that screen (006 makes it passive).
public static partial class NotificationWindow
{
    public static ArrayList Notices = new ArrayList();
    static View view;

    public static void Add(iy notice)
    {
        if (!BankPart.Allow("TryRegisterNotification", notice)) return;
        Notices.Add(notice); Debug.Log("notice: " + notice.Title + " " + notice.Text);
        if (view == null) UnityEngine.Object.DontDestroyOnLoad((view = new GameObject("NotificationWindow").AddComponent<View>()).gameObject);
    }

    public static void Complete(iy notice) { Notices.Remove(notice); BankPart.Safety("ReleaseNotification", notice); }

    sealed class View : MonoBehaviour
    {
        bool asked, shown;
        iy notice;

        void OnGUI()
        {
            object current = CCNetcodeRuntime.Kick.Or(Notices.Count > 0 ? Notices[0] : null);
            if (!(current is iy))
            {
                if (asked) { asked = shown = false; BankPart.Safety("RequestPopupVisibility", false); BankPart.Safety("PopupVisibilityCommitted", false); }
                return;
            }
            if (!asked) { asked = true; BankPart.Safety("RequestPopupVisibility", true); }
            if (!shown)
            {
                if (!BankPart.Allow("PumpPopupVisibility")) return;
                shown = true;
                BankPart.Safety("PopupVisibilityCommitted", true);
            }
            notice = (iy)current;
            BankPart.Instead("PassiveRect", (Func<Rect, GUIContent, GUIStyle, bool>)GUI.Button, new Rect(0f, 0f, Screen.width, Screen.height), GUIContent.none, GUIStyle.none);
            Rect rect = new Rect((Screen.width - 400) / 2f, (Screen.height - 200) / 2f, 400f, 200f);
            BankPart.Instead("SnapshotWindow", (Func<int, Rect, GUI.WindowFunction, string, GUIStyle, Rect>)GUI.Window, 40419, rect, (GUI.WindowFunction)Body, notice.Title, GUI.skin.window);
        }

        void Body(int id)
        {
            GUILayout.Label(notice.Text);
            if (!GUILayout.Button(notice.Button ?? LanguageManager.GetText("OK"))) return;
            Complete(notice);
            if (notice.Action != null) notice.Action(notice.Tag);
        }
    }
}

public static partial class LoadingMapPopup
{
    public static bool Show;
    public static bool get_Show() { return Show; }
    public static void Complete() { Show = false; }
}

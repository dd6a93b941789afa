// Stands in for the game's social side: io (friends, their requests, presence; MasterNetworkEvent and SocialManager
// in 013) and MasterServerClient, its UDP link to the master server (the same library and value format as the room
// peer, byte keys 244 event / 245 data). Host and port go through RecoveryBootstrap.MasterHostOr/MasterPortOr, the
// host's name is looked up on the runtime's master lookup thread (MasterDns), and the master's clan events (209) go to
// RecoveryBootstrap.MasterEvent, where the game hands them on.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public enum il : byte { Chat = 217, FriendList = 216, FriendRemove = 219, FriendDecline = 220, FriendConfirm = 221, FriendRequest = 222, Status = 226, Resume = 250 }

public partial class FriendList
{
    public Hashtable Friends = new Hashtable();
    public Hashtable Request = new Hashtable();
    public Hashtable NotConfirm = new Hashtable();

    public Hashtable get_Request() { return Request; }
    public Hashtable get_NotConfirm() { return NotConfirm; }
}

public partial class io
{
    public static io Instance = new io();
    public static bool NewPrivateMessages;
    public FriendList FriendList = new FriendList();
    public Hashtable ChatList = new Hashtable();

    public static io get_Instance() { return Instance; }
    public FriendList get_FriendList() { return FriendList; }
    public Hashtable get_ChatList() { return ChatList; }
    public static bool get_Connected() { return MasterServerClient.q != null && MasterServerClient.q.get_IsConnected(); }

    public static void ConnectToMaster(MainMenu menu) { MasterServerClient.Ensure().Link(); }

    public static void UpdateGameStatus(string room, string host, byte online, byte max)
    {
        Hashtable h = new Hashtable();
        h[(byte)209] = room ?? "";
        h[(byte)210] = host ?? "";
        h[(byte)204] = online;
        h[(byte)203] = max;
        Send(il.Status, h);
    }

    public static bool SendFriendRequest(int userId) { return Send(il.FriendRequest, Of(userId)); }
    public static bool FriendConfirm(int userId) { return Send(il.FriendConfirm, Of(userId)); }
    public static bool IsFriend(int userId) { return Instance.FriendList.Friends.ContainsKey(userId); }

    static Hashtable Of(int userId) { Hashtable h = new Hashtable(); h[(byte)207] = userId; return h; }

    static bool Send(il code, Hashtable data) { return get_Connected() && MasterServerClient.q.SendRequest(code, data); }

    // The friend list: user id -> {212 name, 205 level, 208 relation (1 friend, 2 asked by us, 3 asking us), 211 status}.
    internal void OnFriendList(Hashtable list)
    {
        FriendList.Friends.Clear(); FriendList.Request.Clear(); FriendList.NotConfirm.Clear();
        if (list == null) return;
        foreach (DictionaryEntry e in list)
        {
            Hashtable entry = e.Value as Hashtable;
            int relation = entry == null || entry[(byte)208] == null ? 1 : Convert.ToInt32(entry[(byte)208]);
            int id = Convert.ToInt32(e.Key);
            (relation == 3 ? FriendList.Request : relation == 2 ? FriendList.NotConfirm : FriendList.Friends)[id] = entry;
        }
    }
}

public partial class MasterServerClient : MonoBehaviour, gd
{
    internal static MasterServerClient q;
    gx link;
    hh peer;
    bool cbl, cbm, cbt;
    float cbp, cbq;
    readonly MemoryStream sending = new MemoryStream();
    readonly hs writer = new hs();

    public static MasterServerClient get_Instance() { return q; }
    public bool get_IsConnected() { return cbl; }

    internal static MasterServerClient Ensure()
    {
        if (q == null)
        {
            GameObject go = new GameObject("MasterServerClient");
            DontDestroyOnLoad(go);
            q = go.AddComponent<MasterServerClient>();
        }
        return q;
    }

    internal void Link()
    {
        cbm = true;
        if (cbl || cbt) return;
        cbt = true;
        cbp = Time.realtimeSinceStartup;
        link = new gx(this, null);
        link.set_ChannelsCount(3);
        link.Start();
        // The master's name is looked up off the main thread (the runtime's lookup thread); the next frame connects to it.
        string host = RecoveryBootstrap.MasterHostOr(扸.娙);
        int port = RecoveryBootstrap.MasterPortOr(18556);
        CCNetcodeRuntime.MasterDns.Run(delegate
        {
            try { found = new IPEndPoint(Dns.GetHostAddresses(host)[0], port); }
            catch { cbt = false; throw; }
        });
    }

    IPEndPoint found;

    void Update()
    {
        IPEndPoint master = System.Threading.Interlocked.Exchange(ref found, null);
        if (master != null) { Debug.Log("master: " + master); peer = link.Connect(master, hs.FromString(ie.ccid)); }
        if (link != null) link.PollEvents();
    }

    void OnDestroy() { if (link != null) link.Stop(); }

    public bool SendRequest(il code, Hashtable data)
    {
        if (!cbl) return false;
        Hashtable envelope = new Hashtable();
        envelope[(byte)244] = (byte)code;
        envelope[(byte)245] = data ?? new Hashtable();
        sending.SetLength(0);
        jq.Serialize(sending, envelope, true);
        writer.Reset();
        writer.Put(sending.ToArray());
        peer.Send(writer, 0, gn.ReliableOrdered);
        cbq = Time.realtimeSinceStartup;
        return true;
    }

    public void OnPeerConnected(hh p) { cbt = false; cbl = true; }

    public void OnPeerDisconnected(hh p, gc info) { cbt = false; cbl = false; }

    public void OnNetworkReceive(hh p, gv reader, gn method)
    {
        byte[] data = reader.GetRemainingBytes();
        reader.Recycle();
        MemoryStream stream = new MemoryStream(data);
        Hashtable message = jq.Deserialize(stream, (byte)stream.ReadByte()) as Hashtable;
        if (message == null || message[(byte)244] == null) return;
        int code = Convert.ToInt32(message[(byte)244]);
        Hashtable body = message[(byte)245] as Hashtable;
        if (code == 224) io.Instance.OnFriendList(body);
        else if (code == 214 && body != null) io.Instance.ChatList = body;
        else if (code == 217) io.NewPrivateMessages = true;
        else if (code == 209) RecoveryBootstrap.MasterEvent(code, body);
    }
}

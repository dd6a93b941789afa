// Stands in for the game's own copy of the UDP library under its short names (gx manager, hh peer, hs writer, gg listener,
// hr/gv readers, gz packet, hj statistics, gn delivery, gb/gc disconnect, fz request, gd listener) and the
// readable names of the same classes (Peer, IncomingData, ConnectionRequestInfo, DataWriter, DataReader,
// NtpResponse). Each hands on to the LiteNetLib package, so a game client really sends and receives UDP.
// Also the game's peer-side helpers jq (wire values), jr (clock), jt (server answer), jl/jg/jh/ji.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;

public interface gd
{
    void OnPeerConnected(hh peer) { }
    void OnPeerDisconnected(hh peer, gc info) { }
    void OnNetworkError(IPEndPoint endPoint, SocketError socketError) { }
    void OnNetworkReceive(hh peer, gv reader, gn deliveryMethod) { reader.Recycle(); }
    void OnNetworkLatencyUpdate(hh peer, int latency) { }
    void OnConnectionRequest(fz request) { }
}

public enum gn : byte { ReliableUnordered = 0, Sequenced = 1, ReliableOrdered = 2, ReliableSequenced = 3, Unreliable = 4, ReliableUnsequenced = ReliableUnordered }

public enum gb { }

public struct gc
{
    public gb Reason;
    public SocketError SocketError;
}

public partial class fz
{
    internal LiteNetLib.ConnectionRequest Request;
}

public partial class ConnectionRequestInfo : fz { }

public partial class hr : LiteNetLib.Utils.NetDataReader { }

public partial class DataReader : hr { }

public partial class hs : LiteNetLib.Utils.NetDataWriter
{
    public static new hs FromString(string text)
    {
        hs writer = new hs();
        writer.Put(text);
        return writer;
    }
}

// A listener that does nothing by itself (a link kept warm for later use).
public partial class gg : gd { }

public partial class DataWriter : hs { }

public partial class gz
{
    public byte[] bsz;
    public int bta;
}

public partial class gv : hr
{
    private LiteNetLib.NetPacketReader inner;

    internal gv(LiteNetLib.NetPacketReader reader)
    {
        inner = reader;
        SetSource(reader.RawData, reader.Position, reader.RawDataSize);
    }

    public void Recycle()
    {
        Clear();
        if (inner != null) inner.Recycle();
        inner = null;
    }
}

public partial class IncomingData : gv
{
    internal IncomingData(LiteNetLib.NetPacketReader reader) : base(reader) { }
}

public partial class hh
{
    internal readonly LiteNetLib.NetPeer Inner;

    internal hh(LiteNetLib.NetPeer peer) { Inner = peer; }

    public void Send(hs writer, byte channel, gn method)
    {
        Inner.Send(writer.Data, 0, writer.Length, channel, (LiteNetLib.DeliveryMethod)method);
    }

    public int get_Ping() { return Inner.Ping; }
    public LiteNetLib.ConnectionState get_ConnectionState() { return Inner.ConnectionState; }
}

public partial class Peer : hh
{
    internal Peer(LiteNetLib.NetPeer peer) : base(peer) { }
}

public partial class hj
{
    internal LiteNetLib.NetStatistics Inner;

    public long get_PacketLoss() { return Inner == null ? 0 : Inner.PacketLoss; }
    public long get_PacketsReceived() { return Inner == null ? 0 : Inner.PacketsReceived; }
}

public partial class NtpResponse
{
    public LiteNetLib.Utils.NtpPacket Packet;
}

public partial class gx : LiteNetLib.INetEventListener
{
    public sealed class Pool
    {
        public void Recycle(gz packet) { packet.bsz = null; packet.bta = 0; }
    }

    private readonly gd listener;
    private readonly LiteNetLib.NetManager manager;
    private readonly System.Collections.Generic.Dictionary<LiteNetLib.NetPeer, hh> peers = new System.Collections.Generic.Dictionary<LiteNetLib.NetPeer, hh>();
    public bool bss;
    public bool bsq;
    public int bsa;
    public int bsb = 1000, bsc = 5000, bsm = 500, bsn = 10;
    public readonly Pool brx = new Pool();
    public readonly hj bsp = new hj();

    public gx(gd listener, object layer)
    {
        this.listener = listener;
        manager = new LiteNetLib.NetManager(this);
        manager.EnableStatistics = true;
        bsp.Inner = manager.Statistics;
    }

    public void set_ChannelsCount(int count) { manager.ChannelsCount = (byte)count; }

    public bool Start()
    {
        manager.PingInterval = bsb;
        manager.DisconnectTimeout = bsc;
        manager.ReconnectDelay = bsm;
        manager.MaxConnectAttempts = bsn;
        return manager.IsRunning || manager.Start();
    }

    public void Stop() { Stop(true); }

    public void Stop(bool sendDisconnect) { manager.Stop(sendDisconnect); peers.Clear(); }

    public void PollEvents() { manager.PollEvents(); }

    public hh Connect(string host, int port, string key)
    {
        return Wrap(manager.Connect(host, port, key));
    }

    public hh Connect(IPEndPoint target, hs key)
    {
        return Wrap(manager.Connect(target, key));
    }

    internal void RecycleEvent(NetEvent evt) { }

    private hh Wrap(LiteNetLib.NetPeer peer)
    {
        if (peer == null) return null;
        hh h;
        if (!peers.TryGetValue(peer, out h)) peers[peer] = h = new hh(peer);
        return h;
    }

    void LiteNetLib.INetEventListener.OnPeerConnected(LiteNetLib.NetPeer peer) { listener.OnPeerConnected(Wrap(peer)); }

    void LiteNetLib.INetEventListener.OnPeerDisconnected(LiteNetLib.NetPeer peer, LiteNetLib.DisconnectInfo info)
    {
        gc g = new gc();
        g.Reason = (gb)info.Reason;
        g.SocketError = info.SocketErrorCode;
        listener.OnPeerDisconnected(Wrap(peer), g);
        peers.Remove(peer);
    }

    void LiteNetLib.INetEventListener.OnNetworkError(IPEndPoint endPoint, SocketError socketError) { listener.OnNetworkError(endPoint, socketError); }

    void LiteNetLib.INetEventListener.OnNetworkReceive(LiteNetLib.NetPeer peer, LiteNetLib.NetPacketReader reader, byte channel, LiteNetLib.DeliveryMethod method)
    {
        listener.OnNetworkReceive(Wrap(peer), new gv(reader), (gn)method);
    }

    void LiteNetLib.INetEventListener.OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, LiteNetLib.NetPacketReader reader, LiteNetLib.UnconnectedMessageType messageType) { reader.Recycle(); }

    void LiteNetLib.INetEventListener.OnNetworkLatencyUpdate(LiteNetLib.NetPeer peer, int latency) { listener.OnNetworkLatencyUpdate(Wrap(peer), latency); }

    void LiteNetLib.INetEventListener.OnConnectionRequest(LiteNetLib.ConnectionRequest request)
    {
        fz f = new fz();
        f.Request = request;
        listener.OnConnectionRequest(f);
    }

    void LiteNetLib.INetEventListener.OnMessageDelivered(LiteNetLib.NetPeer peer, object userData) { }

    void LiteNetLib.INetEventListener.OnNtpResponse(LiteNetLib.Utils.NtpPacket packet) { }

    void LiteNetLib.INetEventListener.OnPeerAddressChanged(LiteNetLib.NetPeer peer, IPEndPoint previousAddress) { }
}

public static partial class jq
{
    public static void Serialize(MemoryStream stream, object value, bool writeTypeCode) { ValueSerializer.Serialize(stream, value, writeTypeCode); }
    public static object Deserialize(MemoryStream stream, byte code) { return ValueSerializer.Deserialize(stream, code); }
}

public partial class jr
{
    private readonly TimeSync sync = new TimeSync();

    public long get_LocalTimeInMilliSeconds() { return sync.LocalTimeInMilliSeconds; }
    public bool get_IsTimeSynced() { return sync.IsTimeSynced; }
    public long get_ServerTimeInMilliSeconds() { return sync.ServerTimeInMilliSeconds; }
    public void Update() { sync.Update(); }
    public void SyncWithServerTime(long serverTime) { sync.SyncWithServerTime(serverTime); }
}

public partial class jt : OperationResponse2 { }

public enum jg : byte { OFF = 0, ERROR = 1, WARNING = 2, INFO = 3, ALL = 5 }

public enum jh { Connect, Disconnect }

public enum ji { Uninitialized, Connecting, Connected, Disconnected }

public interface jl
{
    void DebugReturn(jg level, string message);
    void OnEvent(EtherealEventData eventData);
    void OnOperationResponse(EtherealResponse response);
    void OnStatusChanged(jh status);
}

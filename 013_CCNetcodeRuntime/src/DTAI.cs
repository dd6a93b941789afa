/*
 * Wraps a received packet's payload for reading. When reading is done, it returns the packet to
 * _manager.brx and its owning event to the manager through RecycleEvent. Each NetEvent creates one
 * NetPacketReader tied to itself, so a packet is attached with SetSource or AssignSource before
 * reading, and recycling the reader recycles the event too.
 */
using System;
using System.Net;
using System.Net.Sockets;

public sealed class NetPacketReader : hr
{
    private gz _packet;

    private readonly gx _manager;

    private readonly NetEvent _event;

    internal NetPacketReader(gx manager, NetEvent evt)
    {
        this._manager = manager;
        this._event = evt;
    }

    internal void SetSource(gz packet, int headerSize)
    {
        // A null packet is ignored, which leaves the previous source and _packet as they were.
        if (packet == null)
        {
            return;
        }
        this._packet = packet;
        base.SetSource(packet.bsz, headerSize, packet.bta);
    }

    internal void AssignSource(gz packet, int headerSize)
    {
        if (packet == null)
        {
            return;
        }
        this._packet = packet;
        base.SetSource(packet.bsz, headerSize, packet.bta);
    }

    public void Recycle()
    {
        // While _manager.bss is set, these public methods throw, and callers must use
        // RecycleInternal or ReleaseInternal instead.
        if (this._manager.bss)
        {
            throw new Exception("Not allowed in manual mode!");
        }
        this.RecycleInternal();
    }

    internal void RecycleInternal()
    {
        base.Clear();
        if (this._packet != null)
        {
            _manager.brx.Recycle(_packet);
        }
        // Clearing _packet means a repeated call skips the packet pool, though the event is still
        // handed to RecycleEvent again.
        this._packet = null;
        this._manager.RecycleEvent(this._event);
    }

    internal void ReleaseInternal()
    {
        base.Clear();
        if (this._packet != null)
        {
            _manager.brx.Recycle(_packet);
        }
        this._packet = null;
        this._manager.RecycleEvent(this._event);
    }

    public void Release()
    {
        if (this._manager.bss)
        {
            throw new Exception("Not allowed in manual mode!");
        }
        this.RecycleInternal();
    }
}

internal sealed class NetEvent
{
    public NetEvent Next;
    public NetEvent.EventType Type;
    public hh Peer;
    public IPEndPoint RemoteEndPoint;
    public object UserData;
    public int Latency;
    public SocketError ErrorCode;
    public gb DisconnectReason;
    public fz ConnectionRequest;
    public gn DeliveryMethod;
    public readonly NetPacketReader DataReader;

    public NetEvent(gx manager)
    {
        // The reader keeps a reference back to this event, so recycling the reader returns the
        // event as well.
        this.DataReader = new NetPacketReader(manager, this);
    }

    public enum EventType
    {
        Connect,
        Disconnect,
        Receive,
        ReceiveUnconnected,
        Error,
        ConnectionLatencyUpdated,
        Broadcast,
        ConnectionRequest,
        MessageDelivered
    }
}

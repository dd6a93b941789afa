/*
 * Holds the room server's per-bot records and runs a small LiteNetLib master server for the game's
 * frontend. Each connection is resolved once to a user id through LocalRoomServer.Whois, except
 * handshake probes, which are kept apart. Friend pairs and pending invites live in two string sets
 * that are rewritten to a text file after each change. Every change pushes an event and a fresh
 * code-224 friend list to the users involved. Because events are not delivered on their own
 * thread, the owner must call Poll regularly; Poll dispatches network callbacks and fires the
 * delayed bot acceptances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Layers;
using UnityEngine;

// Dedicated local room server: per-bot brain state, heard noises and bot statistics.
public partial class LocalRoomServer : MonoBehaviour, INetEventListener
{
    /// <summary>
    /// A plain mutable bag of per-bot fields with no behavior; collections are allocated with each
    /// instance, and the fields with non-default initial values are grouped at the end.
    /// </summary>
    sealed class Brain
    {
        public int HN;
        public Player HurtBy;
        public long HurtAt;
        public Player P;
        public Room R;
        public NavMap Nav;
        public float Skill;
        public float Aggro;
        public float Calm;
        public int Seed;
        public long JoinedAt;
        public long LeaveAt;
        public long SpawnAt;
        public long NextThink;
        public long NextMoveSend;
        public long NextScan;
        public long NextShot;
        public long ReadyAt;
        public long ReloadUntil;
        public long StrafeUntil;
        public long NextJump;
        public long NextWander;
        public long NextSay;
        public long TargetSince;
        public long RetreatUntil;
        public long StuckAt;
        public long MeleeHitAt;
        public long LookAt;
        public long NextTaunt;
        public long IdleUntil;
        public bool Leaving;
        public bool InAir;
        public bool Walk;
        public float VX;
        public float VZ;
        public float VY;
        public float Facing;
        public float AimPitchY;
        public float AirFrom;
        public int PathI;
        public float GX;
        public float GY;
        public float GZ;
        public bool HasGoal;
        public long RepathAt;
        public int GoalKind;
        public Player Target;
        public float LX;
        public float LY;
        public float LZ;
        public long LastSeen;
        public bool Lost;
        public int Level;
        public float LookTilt;
        public long NextGlance;
        public int Burst;
        public float StuckX;
        public float StuckZ;
        public int Seq;
        public Player MeleeVictim;
        public float RocketX;
        public float RocketY;
        public float RocketZ;
        public long RocketAt;
        public long KnockAt;
        public float KX;
        public float KZ;
        public float ClimbX;
        public float ClimbZ;
        public long ClimbUntil;
        public bool LowRolled;
        public bool WantCover;
        public bool ReloadCover;
        public long ChargeAt;
        public long CoverAsk;
        public long GuardAt;
        public long BadSince;
        public long AirSince;
        public long VaultAt;
        public long VaultUntil;
        public long BigSearchAt;
        public float VaultX0;
        public float VaultY0;
        public float VaultZ0;
        public float VaultX1;
        public float VaultY1;
        public float VaultZ1;
        public float VaultPeak;
        public int GuardHits;
        public float SentZ;
        public long SentAt;
        public bool LastPartial;
        public bool AllowDrop;
        public long ObjBlockedUntil;
        public float DropY;
        public float TakeoffY;
        public long BlockedSince;
        public long PauseUntil;
        public long ProgAt;
        public long StandSince;
        public bool StandCounted;
        public float ProgX;
        public float ProgZ;
        public long NextChoice;
        public long ActUntil;
        public long HoldUntil;
        public long SuppressUntil;
        public long LastKillAt;
        public int ShotsHere;
        public int Act;
        public float HereX;
        public float HereZ;
        public long ChaseRetryAt;
        public long UnreachUntil;
        public long ReplanAt;
        public bool CenterFirst;
        public int ChaseFails;
        /// <summary>
        /// HX, HY, HZ and HT each hold 8 entries; readonly only fixes the array reference, so the
        /// elements stay writable.
        /// </summary>
        public readonly float[] HX = new float[8];
        public readonly float[] HY = new float[8];
        public readonly float[] HZ = new float[8];
        public readonly long[] HT = new long[8];
        public List<float[]> Path = new List<float[]>();
        public int Slot = 2;
        public float StrafeDir = 1f;
        public byte Key = 255;
        public string Role = "";
        public string Style = "";
        public int RocketSlot = -1;
        public int LastHp = 100;
        /// <summary>
        /// Starts as NaN, which compares unequal to every float including itself, so a test for
        /// "unset" must use float.IsNaN rather than ==.
        /// </summary>
        public float SentX = float.NaN;
        public float DropPlanned = float.NaN;
        public readonly List<float[]> Avoid = new List<float[]>();
        public int Unreach = -1;
    }

    /// <summary>
    /// A position with the actor number and a long timestamp attached.
    /// </summary>
    sealed class Noise
    {
        public float X;
        public float Y;
        public float Z;
        public int Actor;
        public long At;
    }

    /// <summary>
    /// Counters and sums for one bot; PShots and PHits are fixed at 16 entries each and are indexed
    /// by the caller.
    /// </summary>
    sealed class BotStats
    {
        public long ReactSum;
        public long GiveUpSum;
        public float Dist;
        public float Time;
        public float Moving;
        public int Stuck;
        public int Snaps;
        public int NoPath;
        public int Partial;
        public int Paths;
        public int Shots;
        public int Hits;
        public int Kills;
        public int Deaths;
        public int Jumps;
        public int Taunts;
        public int Says;
        public int Rockets;
        public int Knocks;
        public int KnockStops;
        public int Melee;
        public int Walls;
        public int NoLos;
        public int Falls;
        public int UnderShots;
        public int CapShots;
        public int CloseRifle;
        public int RifleShots;
        public int ReactN;
        public int GiveUpN;
        public int GiveUpMin;
        public int ShotStill;
        public int ShotSide;
        public int ShotRun;
        public int Charges;
        public int LowHp;
        public int LowCover;
        public int Peeks;
        public int Advances;
        public int Reloads;
        public int ReloadInSight;
        public int Guard;
        public int Jerks;
        public int DmgNoSight;
        public int Climbs;
        public int TacUsed;
        public int Holds;
        public int Flanks;
        public int Suppress;
        public int Relocs;
        public int Fallbacks;
        public int Finishes;
        public int WallStops;
        public int WallStand;
        public float InPlace;
        public readonly int[] PShots = new int[16];
        public readonly int[] PHits = new int[16];
    }
}

// The minimal frontend master server: verifies a connection's session once when it
// connects, serves a friends list assembled from the game's own player records with
// online status, relays lobby chat and logs the packet codes it does not handle.
public class LocalMasterServer : INetEventListener
{
    /// <summary>
    /// Receives every diagnostic line, including friend-file load and save failures.
    /// </summary>
    readonly Action<string> log;
    /// <summary>
    /// The three lookups are optional: when null, Entry falls back to the name "LocalPlayer
    /// &lt;id&gt;", level 1, and never reports the in-match status.
    /// </summary>
    readonly Func<int, string> nameOf;
    readonly Func<int, int> levelOf;
    readonly Func<int, bool> inBattle;
    /// <summary>
    /// An empty string disables both loading and saving of friends.
    /// </summary>
    readonly string friendsFile;
    NetManager net;
    /// <summary>
    /// Maps each connected, validated peer to its user id; one user may have several peers, and
    /// SendToUser reaches all of them.
    /// </summary>
    Dictionary<NetPeer, int> users = new Dictionary<NetPeer, int>();
    /// <summary>
    /// Pair puts the smaller id first, so a friendship has one entry whatever its direction.
    /// </summary>
    HashSet<string> friends = new HashSet<string>(); // "min:max" pairs
    /// <summary>
    /// Directional: "5&gt;9" and "9&gt;5" are different entries.
    /// </summary>
    HashSet<string> requests = new HashSet<string>(); // "from>to" pending pairs
    /// <summary>
    /// Last status each user reported with code 226; Entry merges it only while that user is
    /// online, so a leftover entry for a disconnected user is not shown.
    /// </summary>
    Dictionary<int, Hashtable> gameStatus = new Dictionary<int, Hashtable>();
    /// <summary>
    /// Each item is a due time in UTC and the "from&gt;to" invite that a bot will accept when it
    /// falls due.
    /// </summary>
    List<KeyValuePair<DateTime, string>> botAnswers = new List<KeyValuePair<DateTime, string>>();

    /// <summary>
    /// With no lookups and no file, friends are neither loaded nor saved and entries use the
    /// fallback values.
    /// </summary>
    public LocalMasterServer(Action<string> log)
        : this(log, null, null, null, "")
    {
    }

    /// <summary>
    /// Peers that connected with the handshake ping sig; they get no user id and receive no friend
    /// traffic.
    /// </summary>
    List<NetPeer> probes = new List<NetPeer>();

    public LocalMasterServer(Action<string> log, Func<int, string> nameOf, Func<int, int> levelOf, Func<int, bool> inBattle,
        string friendsFile)
    {
        this.log = log;
        this.nameOf = nameOf;
        this.levelOf = levelOf;
        this.inBattle = inBattle;
        this.friendsFile = friendsFile;
        try
        {
            // Expected lines are "F a:b" and "R a>b". The line is trimmed and split on single
            // spaces, so "F  3:7" (two spaces) gives three parts and is skipped, like any other
            // line.
            if (friendsFile != "" && File.Exists(friendsFile))
            {
                foreach (string a in File.ReadAllLines(friendsFile))
                {
                    string[] x = a.Trim().Split(new char[] { ' ' });
                    if (x.Length == 2 && x[0] == "F") friends.Add(x[1]);
                    if (x.Length == 2 && x[0] == "R") requests.Add(x[1]);
                }
            }
        }
        catch (Exception ex) { log("friends load: " + ex.Message); }
    }

    /// <summary>
    /// Pair(9, 4) and Pair(4, 9) both give "4:9".
    /// </summary>
    static string Pair(int a, int b) { return a < b ? a + ":" + b : b + ":" + a; }

    /// <summary>
    /// Ids 101 to 199 count as bots; an invite sent to one is accepted automatically a few seconds
    /// later.
    /// </summary>
    static bool IsBot(int id) { return id >= 101 && id < 200; }

    /// <summary>
    /// Rewrites the whole file each time, in the same "F " / "R " format the constructor reads.
    /// </summary>
    void SaveFriends()
    {
        if (friendsFile == "") return;
        try
        {
            List<string> l = new List<string>();
            foreach (string f in friends) l.Add("F " + f);
            foreach (string r in requests) l.Add("R " + r);
            File.WriteAllLines(friendsFile, l.ToArray());
        }
        catch (Exception ex) { log("friends save: " + ex.Message); }
    }

    bool Online(int id)
    {
        // Linear scan over the peer map; a user counts as online while any of their peers is
        // connected.
        foreach (int u in users.Values) if (u == id) return true;
        return false;
    }

    // 1 online, 2 offline, 3 in a match
    Hashtable Entry(int id, byte relation)
    {
        // Keys 212, 205, 208 and 211 are bytes; the relation is 1 for a friend, 2 for an outgoing
        // invite and 3 for an incoming one.
        Hashtable h = new Hashtable();
        h[(byte)212] = nameOf != null ? nameOf(id) : "LocalPlayer " + id;
        h[(byte)205] = (short)(levelOf != null ? levelOf(id) : 1);
        h[(byte)208] = relation;
        h[(byte)211] = (byte)(!Online(id) ? 2 : inBattle != null && inBattle(id) ? 3 : 1);
        Hashtable g;
        // The merged keys come from code 226 (209, 210, 204, 203), so they add to the keys set
        // above rather than replacing them.
        if (Online(id) && gameStatus.TryGetValue(id, out g))
            foreach (DictionaryEntry e in g) h[e.Key] = e.Value;
        return h;
    }

    Hashtable FriendList(int me)
    {
        // Keyed by the other user's int id. Invites are written after friendships, so if a pair
        // has both, the invite relation (2 or 3) wins.
        Hashtable l = new Hashtable();
        foreach (string f in friends)
        {
            string[] x = f.Split(new char[] { ':' });
            int a = int.Parse(x[0]), b = int.Parse(x[1]);
            if (a == me) l[b] = Entry(b, 1);
            else if (b == me) l[a] = Entry(a, 1);
        }
        foreach (string r in requests)
        {
            // 2 outgoing invite, 3 incoming invite
            string[] x = r.Split(new char[] { '>' });
            int f = int.Parse(x[0]), t = int.Parse(x[1]);
            if (f == me) l[t] = Entry(t, 2);
            else if (t == me) l[f] = Entry(f, 3);
        }
        return l;
    }

    void SendToUser(int id, int code, Hashtable data)
    {
        // Sends to every peer of that user; an offline user gets nothing.
        foreach (KeyValuePair<NetPeer, int> u in users) if (u.Value == id) Send(u.Key, code, data);
    }

    void FriendEvent(int code, int actor, int other)
    {
        // data key 207 holds the other side, 777 the acting user
        Hashtable d = new Hashtable();
        d[(byte)207] = other;
        d[777] = actor;
        SendToUser(actor, code, d);
        SendToUser(other, code, d);
        // Each side gets the event first and then its refreshed list, in that order on the
        // reliable ordered channel.
        SendToUser(actor, 224, FriendList(actor));
        SendToUser(other, 224, FriendList(other));
    }

    // from = sender's user id, to = other side's game member id
    void FriendRequest(int from, int to, int code)
    {
        // Rejects unknown senders, missing targets and self-invites; the logged reason names the
        // first test that failed.
        if (from <= 0 || to <= 0 || from == to)
        {
            log("friends " + code + " " + from + " -> " + to + ": ignored (" +
                (from <= 0 ? "unknown sender" : to <= 0 ? "no target" : "self") + ")");
            return;
        }
        switch (code)
        {
            // Invite. If the other side already has a pending invite to this user, it becomes an
            // acceptance: with "5>9" pending, 9 inviting 5 removes "5>9", adds "5:9" and sends
            // event 221.
            case 222:
                if (friends.Contains(Pair(from, to)))
                {
                    log("friends 222 " + from + " -> " + to + ": ignored (already friends)");
                    return;
                }
                if (requests.Contains(to + ">" + from))
                {
                    requests.Remove(to + ">" + from);
                    friends.Add(Pair(from, to));
                    SaveFriends();
                    FriendEvent(221, from, to);
                    return;
                }
                else
                {
                    // Repeating an invite leaves the set unchanged but still saves and resends
                    // event 222.
                    requests.Add(from + ">" + to);
                    SaveFriends();
                    FriendEvent(222, from, to);
                    // Next(8) returns 0 to 7, so the bot answers 4 to 11 seconds later.
                    if (IsBot(to))
                        botAnswers.Add(new KeyValuePair<DateTime, string>(DateTime.UtcNow.AddSeconds(4 + new System.Random().Next(8)), from + ">" + to));
                }
                break;
            // Accepting works only if the other side invited this user; the log lists every
            // pending invite to help match ids.
            case 221:
                if (!requests.Remove(to + ">" + from))
                {
                    log("friends 221 " + from + " -> " + to + ": ignored (no request " + to + ">" + from + "; pending: " +
                        string.Join(",", new List<string>(requests).ToArray()) + ")");
                    return;
                }
                friends.Add(Pair(from, to));
                SaveFriends();
                FriendEvent(221, from, to);
                break;
            case 220:
                // remove the invite whichever way it points
                if (!requests.Remove(to + ">" + from) && !requests.Remove(from + ">" + to)) return;
                SaveFriends();
                FriendEvent(220, from, to);
                break;
            // Unfriending with no friendship returns without any event or log.
            case 219:
                if (!friends.Remove(Pair(from, to))) return;
                SaveFriends();
                FriendEvent(219, from, to);
                break;
        }
        // Reached only through break; early returns either log their own reason or stay silent.
        log("friends " + code + " " + from + " -> " + to);
    }

    void BotAnswers()
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (int i = botAnswers.Count - 1; i >= 0; i--)
        {
            if (botAnswers[i].Key > DateTime.UtcNow) continue;
            string[] x = botAnswers[i].Value.Split(new char[] { '>' });
            botAnswers.RemoveAt(i);
            // Swaps the sides so the bot (x[1]) accepts the requester's invite; if that invite was
            // withdrawn in the meantime, the 221 path finds no request and logs it as ignored.
            FriendRequest(int.Parse(x[1]), int.Parse(x[0]), 221);
        }
    }

    void StatusChanged(int id)
    {
        // Only confirmed friends are refreshed, not users with pending invites; offline friends
        // are skipped by SendToUser.
        foreach (string f in friends)
        {
            string[] x = f.Split(new char[] { ':' });
            int a = int.Parse(x[0]), b = int.Parse(x[1]);
            int other = a == id ? b : b == id ? a : 0;
            if (other > 0) SendToUser(other, 224, FriendList(other));
        }
    }

    public bool Start(int port)
    {
        net = new NetManager(this, null);
        // With unsynced events off, LiteNetLib delivers callbacks only inside PollEvents, so
        // nothing reaches this listener until Poll runs.
        net.UnsyncedEvents = false;
        net.IPv6Enabled = true;
        net.ChannelsCount = 3;
        net.UpdateTime = 1;
        // Binds to loopback unless the "-local-bind" argument is "any", in which case it listens
        // on all IPv4 and IPv6 interfaces.
        bool ok = RecoveryBootstrap.Argument("-local-bind", "") == "any"
            ? net.Start(IPAddress.Any, IPAddress.IPv6Any, port)
            : net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port);
        log("master listen " + (RecoveryBootstrap.Argument("-local-bind", "") == "any" ? "0.0.0.0:" : "127.0.0.1:") + port + " ok=" + ok);
        return ok;
    }

    /// <summary>
    /// Network callbacks and bot answers both run on the thread that calls Poll, so the sets and
    /// maps here are not shared across threads.
    /// </summary>
    public void Poll()
    {
        if (net != null) net.PollEvents();
        if (botAnswers.Count > 0) BotAnswers();
    }

    public void Stop()
    {
        if (net != null) net.Stop();
    }

    // A connection's sig is verified once, when it connects; the handshake ping gets no session.
    public void OnConnectionRequest(ConnectionRequest request)
    {
        string sig = "";
        // An unreadable payload leaves sig empty, which is not the probe value and so goes through
        // validation.
        try { sig = request.Data.GetString(); }
        catch { }
        // The connection is accepted before validation; a refused session is disconnected right
        // afterwards.
        NetPeer peer = request.Accept();
        int user = 0;
        // Only the part before the first '|' is passed to Whois; a sig without '|' is passed
        // whole.
        string[] sigParts = sig.Split(new char[] { '|' });
        bool probe = sig == "00000000-0000-0000-0000-000000000000"; // the game's startup handshake ping

        if (!probe && peer != null)
        {
            string identity = "";
            try { identity = peer.Address.ToString(); }
            catch { }
            string whoisName;
            user = LocalRoomServer.Whois(LocalRoomServer.ApiBase, sigParts[0], identity, out whoisName);
            if (user <= 0) // a sig the masters never validated earns no session at all
            {
                log("master refused: no valid session");
                try { peer.Disconnect(); } catch { }
                return;
            }
        }
        // Probe peers are tracked separately and never added to users.
        if (peer != null && !probe) users[peer] = user;
        if (peer != null && probe) probes.Add(peer);
        log("master connection user=" + user + " accepted=" + (peer != null));
    }

    public void OnPeerConnected(NetPeer peer)
    {
        // Probes get none of the greeting packets.
        if (probes.Contains(peer)) return;
        int u;
        // A peer missing from users leaves u at 0, which matches no friend entry.
        users.TryGetValue(peer, out u);
        // Greets with 255, the friend list (224) and 214 in that order, then tells this user's
        // friends that they came online.
        Send(peer, 255, new Hashtable());
        Send(peer, 224, FriendList(u));
        Send(peer, 214, new Hashtable());
        StatusChanged(u);
    }

    public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        int u;
        bool known = users.TryGetValue(peer, out u);
        // Removing the peer first means Online is false during StatusChanged, unless the user
        // still has another peer connected.
        users.Remove(peer);
        probes.Remove(peer);
        if (known) StatusChanged(u);
    }

    public void OnNetworkError(IPEndPoint endPoint, SocketError error) { log("master network error " + error); }
    /// <summary>
    /// Unconnected messages are recycled and ignored.
    /// </summary>
    public void OnNetworkReceiveUnconnected(IPEndPoint endPoint, NetPacketReader reader, UnconnectedMessageType type) { reader.Recycle(); }
    public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }

    public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        // The bytes are copied out before Recycle because the reader is reused after recycling.
        byte[] blob = reader.GetRemainingBytes();
        reader.Recycle();
        try
        {
            MemoryStream ms = new MemoryStream(blob);
            // The first byte is read as the type code that Deserialize expects for the rest of the
            // stream.
            Hashtable o = Protocol.Deserialize(ms, (byte)ms.ReadByte()) as Hashtable;
            if (o == null) return;

            // an envelope with int keys is answered on its own and goes no further
            if (o.ContainsKey(244))
            {
                Hashtable d = o[245] as Hashtable;
                // Code 83 asks for regions: echo the country (501) and report the
                // number of connected users (75).
                if (Convert.ToInt32(o[244]) == 83)
                {
                    Hashtable r = new Hashtable();
                    if (d != null)
                        foreach (DictionaryEntry e in d)
                            if (!(e.Key is string) && Convert.ToInt32(e.Key) == 501) r[501] = Convert.ToInt32(e.Value);
                    // This counts connected validated peers, not distinct users.
                    r[75] = users.Count;
                    Hashtable env = new Hashtable();
                    env[244] = 83;
                    env[245] = r;
                    MemoryStream mo = new MemoryStream();
                    Protocol.Serialize(mo, env, true);
                    peer.Send(mo.ToArray(), 0, DeliveryMethod.ReliableOrdered);
                }
                return;
            }
            object cObj = o[(byte)244];
            // A missing code becomes -1 and ends in the default branch, where it is logged.
            int c = cObj == null ? -1 : Convert.ToInt32(cObj);
            Hashtable data = o[(byte)245] as Hashtable ?? new Hashtable();
            int me;
            users.TryGetValue(peer, out me);
            // Codes 216 to 226 need a session. A non-probe peer without one is disconnected;
            // probes are ignored silently. This range also covers chat (217).
            if (me <= 0 && c >= 216 && c <= 226)
            {
                if (probes.Contains(peer)) return;
                log("master <- unknown peer code " + c + ": disconnected to make the game reconnect with its session");
                try { peer.Disconnect(); } catch { }
                return;
            }
            switch (c)
            {
                case 216:
                    Send(peer, 224, FriendList(me));
                    break;
                case 219:
                case 220:
                case 221:
                case 222:
                    object oth = data[(byte)207];
                    int other = 0;
                    // An unconvertible target becomes 0; it is logged with the data keys, and
                    // FriendRequest then rejects it.
                    try { other = oth == null ? 0 : Convert.ToInt32(oth); }
                    catch { }
                    if (other <= 0)
                        log("master <- user " + me + " code " + c + ": target 207 = " +
                            (oth == null ? "none" : oth.GetType().Name + " " + oth) +
                            ", keys " + string.Join(",", new List<object>(new ArrayList(data.Keys).ToArray()).ConvertAll<string>(delegate(object k) { return k.ToString(); }).ToArray()));
                    FriendRequest(me, other, c);
                    break;
                case 226:
                    // the status a client reports, merged into its friend entry
                    Hashtable status = new Hashtable();
                    // Only these four keys are kept, and each report replaces the previous status
                    // as a whole.
                    foreach (byte key in new byte[] { 209, 210, 204, 203 })
                        if (data.ContainsKey(key)) status[key] = data[key];
                    gameStatus[me] = status;
                    StatusChanged(me);
                    break;
                case 217:
                    // Lobby chat goes back to the sender and to the user named in key 68.
                    object toObj = data[(byte)68];
                    // Cloned so that adding key 777 leaves the received data untouched; the sender
                    // gets an echo on every peer it has.
                    Hashtable chat = (Hashtable)data.Clone();
                    chat[777] = me; // sender user id, so clients can show who said it
                    foreach (KeyValuePair<NetPeer, int> u in users)
                        if (u.Key == peer || (toObj != null && u.Value == Convert.ToInt32(toObj)))
                            Send(u.Key, 217, chat);
                    break;
                default:
                    log("master <- user " + me + " code " + c);
                    break;
            }
        }
        catch (Exception e) { log("master receive error: " + e.Message); }
    }

    /// <summary>
    /// Wraps data in the outgoing envelope with byte keys 244 (code) and 245 (payload), the shape
    /// the receive path reads back.
    /// </summary>
    void Send(NetPeer peer, int code, Hashtable data)
    {
        Hashtable outer = new Hashtable();
        outer[(byte)244] = code;
        outer[(byte)245] = data;
        MemoryStream ms = new MemoryStream();
        Protocol.Serialize(ms, outer, true);
        peer.Send(ms.ToArray(), 0, DeliveryMethod.ReliableOrdered);
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;

// Local WebSocket tunnel: the game's loopback sockets are bridged over a
// WebSocket instead of UDP. WinHTTP is used because it goes through the
// machine proxy.
public static class Tunnel
{
    public const int LocalBase = 28555; // 3 sockets: channels 1010, 102, 113
    public static volatile bool On;
    public static string PendingReport;
    static readonly Socket[] local = new Socket[3];
    static readonly EndPoint[] gameEp = new EndPoint[3];
    // The game binds one socket per game instance (up to 4), each opening its
    // own source port. The relay tells up frames apart with the game-socket slot.
    const int Slots = 4;
    static readonly EndPoint[,] slotEp = new EndPoint[3, Slots];
    static readonly long[,] slotUsed = new long[3, Slots];
    static volatile bool slotsOk;
    static volatile bool upStarted;
    static int SlotOf(int ch, EndPoint from)
    {
        lock (slotEp)
        {
            long now = clock.ElapsedMilliseconds + 1;
            int free = -1, oldest = 0;
            for (int s = 0; s < Slots; s++)
            {
                var e = slotEp[ch, s];
                if (e != null && e.Equals(from)) { slotUsed[ch, s] = now; return s; }
                if (e == null && free < 0) free = s;
                if (slotUsed[ch, s] < slotUsed[ch, oldest]) oldest = s;
            }
            int slot = free >= 0 ? free : oldest;
            slotEp[ch, slot] = from; slotUsed[ch, slot] = now;
            return slot;
        }
    }
    static void Log(string s) { UnityEngine.Debug.Log("[tunnel] " + s); }
    static IntPtr hSession;
    // Links 1 and 2 are extra sockets; the server splices every downlinked
    // datagram into a per-client sequence so a lost one never waits for a
    // retransmit.
    const int Links = 3, QMax = 24;
    static readonly IntPtr[] hL = new IntPtr[Links];
    static readonly IntPtr[] hC = new IntPtr[Links];
    static readonly object[] lockL = new[] { new object(), new object(), new object() };
    // Connection attempts go one at a time: a websocket handshake is a WinHTTP
    // request sitting on that link's lock for a few seconds, and a second attempt
    // would pull the handle out from under it.
    static readonly object connLock = new object();
    static readonly Queue<byte[]>[] sendQ = { new Queue<byte[]>(), new Queue<byte[]>(), new Queue<byte[]>() };
    static string pairId = "";
    static readonly long[] seenDown = new long[65536];
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static long dupDown, dropUp;
    // Sends go through one queue per link: the game thread would otherwise spend
    // its frame inside a WinHTTP call.
    static volatile bool running;
    static string wsUrl;
    public static volatile int PingMs = -1;
    public static string LastError = "";
    public static string Mode = "";
    static volatile bool pairOk;
    static int upSeq;
    static long upP, downP, pingSentMs;
    static readonly uint[] Access = { 1, 4, 0 };
    static int sessionAccess = -1;
    static readonly bool diag = RecoveryBootstrap.Flag("-local-tunnel-diag");
    public static string Root(string url)
    {
        int almpi = url == null ? -1 : url.IndexOf("/api/game"); string s = almpi >= 0 ? url.Substring(0, almpi) : url ?? "";
        return s.EndsWith("/t") ? s.Substring(0, s.Length - 2) : s;
    }
    public static string Prefix() { return On ? "/t" : ""; }
    public static void Begin(string ccid)
    {
        if (RecoveryBootstrap.Flag("-batchmode")) return; // the demo drives the launcher itself
        try
        {
            const string T = "https://game-host.example";
            string rootUrl = Root(mp.MAIN_SERVER);
            bool auto = (rootUrl == T);
            string probe = RecoveryBootstrap.Argument("-local-tunnel-probe", auto ? "game.game-host.example:18557" : "");
            wsUrl = RecoveryBootstrap.Argument("-local-tunnel-url", auto ? "wss://game-host.example/t/ws" : "");
            bool force = RecoveryBootstrap.Flag("-local-tunnel");
            bool no = RecoveryBootstrap.Flag("-local-notunnel");
            //UDP probe first: 16 frames, and a retry when any of them is lost.
            string got = "-";
            bool linkDead = false;
            int N = 0;
            if (!no && probe != "")
            {
                N = Probe(probe); got = N + "/16";
                if (N < 16)
                {
                    int R = Probe(probe); got = got + " " + R + "/16";
                    linkDead = R < 16;
                }
            }
            //A dead direct path got the battle and then an empty room: force the
            //tunnel when the retry also lost frames.
            if (no || wsUrl == "" || !(linkDead || force))
            {
                Mode = "direct";
                Log("direct (udp probe " + got + ")");
                if (auto) VoiceFile(false, rootUrl);
                Report(rootUrl, "direct", got);
                return;
            }
            if (!Bind())
            {
                Mode = "direct (no tunnel)";
                Log("tunnel could not start, staying direct (udp probe " + got + ")");
                if (auto) VoiceFile(false, rootUrl);
                Report(rootUrl, "tunnel-failed", got);
                return;
            }
            On = true; Mode = "tunnel";
            try
            {
                Assembly asm = typeof(mp).Assembly;
                Type M = asm.GetType("扸");
                M.GetField("娙", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, "127.0.0.1");
            }
            catch (Exception e) { Log("master host: " + e.Message); }
            string sid = RecoveryBootstrap.SessionId ?? ccid;
            mp.MAIN_SERVER = rootUrl + "/t/entry?ccid=" + sid;
            ie.ccid = sid.PadLeft(32, '0');
            VoiceFile(true, rootUrl);
            Log("battle through " + wsUrl.Split('?')[0] + " (udp probe " + got + (force ? ", forced" : "") + ")");
            string apiR = rootUrl, gotR = got;
            new Thread(() =>
            {
                Log("connecting"); bool ok = false;
                for (int attempt = 0; attempt < 3 && !ok; attempt++) { ok = Connect(attempt); if (!ok) Thread.Sleep(1500); }
                Report(apiR, ok ? "tunnel" : "tunnel-failed", gotR);
                running = true;
                new Thread(() =>
                {
                    if (ok)
                    {
                        PingTick();
                        for (int i = 0; i < 80 && (!slotsOk || (!pairOk && pairId != "")); i++)
                        {
                            Thread.Sleep(50);
                            if (i == 30 && !slotsOk) PingTick();
                        }
                    }
                    upStarted = true;
                    Log("slots " + (slotsOk ? "on" : "off (old tunnel server)") + ", links " + (pairOk ? "3 (pair)" : "1"));
                    // Receivers first: the first downlinked datagram can arrive the
                    // moment the game's first UDP goes out.
                    if (pairOk)
                        for (int l = 0; l < Links; l++)
                        {
                            int lk = l;
                            ThreadStart dn = null;
                            new Thread(() => SendLoop(lk)) { IsBackground = true }.Start();
                            if (lk > 0) { dn = () => DownLoop(lk); new Thread(dn) { IsBackground = true }.Start(); }
                        }
                    for (int ch = 0; ch < 3; ch++) { int c = ch; new Thread(() => UpLoop(c)) { IsBackground = true }.Start(); }
                }) { IsBackground = true }.Start();
                DownLoop(0);
            }) { IsBackground = true }.Start();
        }
        catch (Exception e) { Log("off: " + e.Message); }
    }
    static void Report(string api, string mode, string probe)
    {
        PendingReport = api + Prefix() + "/api/game/client/net?ccid=" + Uri.EscapeDataString(RecoveryBootstrap.SessionId ?? "")
            + "&mode=" + mode + "&probe=" + Uri.EscapeDataString(probe) + (LastError != "" ? "&err=" + Uri.EscapeDataString(LastError) : "");
    }
    // 16 sequence-numbered datagrams out, count how many come back.
    static int Probe(string hostPort)
    {
        try
        {
            int i = hostPort.LastIndexOf(':');
            IPAddress ip = Dns.GetHostAddresses(hostPort.Substring(0, i))[0];
            int port = int.Parse(hostPort.Substring(i + 1));
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Connect(new IPEndPoint(ip, port));
                s.ReceiveTimeout = 200;
                byte[] tag = new byte[16]; new System.Random().NextBytes(tag);
                bool[] got = new bool[16]; int n = 0;
                Stopwatch w = Stopwatch.StartNew();
                for (int i2 = 0; i2 < 16; i2++)
                {
                    byte[] p = new byte[1200];
                    p[0] = (byte)'C'; p[1] = (byte)'C'; p[2] = (byte)'P'; p[3] = (byte)'R'; p[4] = 0x42; p[5] = 0x32;
                    Array.Copy(tag, 0, p, 6, 16);
                    p[22] = (byte)i2;
                    s.Send(p);
                }
                byte[] b = new byte[1500];
                long first = -1;
                while (w.ElapsedMilliseconds < 700 && n < 16)
                {
                    int r;
                    try { r = s.Receive(b); }
                    catch { continue; }
                    if (r != 1200 || b[4] != 0x45) continue;
                    bool same = true;
                    for (int j = 0; j < 16; j++) if (b[6 + j] != tag[j]) { same = false; break; }
                    if (!same || b[22] > 15 || got[b[22]]) continue;
                    got[b[22]] = true; n++;
                    if (first < 0) first = w.ElapsedMilliseconds;
                }
                if (first >= 0 && !On) PingMs = (int)first;
                return n;
            }
        }
        catch (Exception e) { Log("udp probe: " + e.Message); return 0; }
    }
    static void VoiceFile(bool tun, string api)
    {
        try
        {
            string p = Path.Combine(Path.GetDirectoryName(typeof(Tunnel).Assembly.Location), "ccvoice_v4.cfg");
            File.WriteAllText(p, (tun ? "127.0.0.1:" + (LocalBase + 2) : "game.game-host.example:18557") + "\n" + api + (tun ? "/t" : "") + "/api/game/voice/ticket\n");
        }
        catch (Exception e) { Log("voice file: " + e.Message); }
    }
    // Keep the caller's port numbers so the server tells the connections apart.
    static bool Bind()
    {
        try
        {
            for (int i = 0; i < 3; i++)
            {
                local[i] = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // -1744830452 == SIO_UDP_CONNRESET on Windows: an ICMP port-unreachable
                // from a game port must not reset the relay socket.
                try { local[i].IOControl(-1744830452, new byte[4], null); } catch { }
                local[i].Bind(new IPEndPoint(IPAddress.Loopback, LocalBase + i));
            }
        }
        catch (Exception e) { LastError = "ports " + e.Message;
            Log("local ports " + LocalBase + ".." + (LocalBase + 2) + ": " + e.Message); Close(); return false; }
        wsUrl += (wsUrl.Contains("?") ? "&" : "?") + "ccid=" + Uri.EscapeDataString(RecoveryBootstrap.SessionId ?? "");
        //Links: every game datagram goes up three sockets at once, and the server
        //splices the three downlinked copies into one per-client sequence so a lost
        //one is delivered by the next arrival instead of after a retransmit.
        //"-local-tunnel-links 1" falls back to the single socket with the version-1
        //handshake, in case pairing ever needs to be switched off without a rebuild.
        if (RecoveryBootstrap.Argument("-local-tunnel-links", "3") != "1")
        {
            byte[] id = new byte[8]; new System.Random().NextBytes(id);
            var sb = new StringBuilder(); foreach (byte x in id) sb.Append(x.ToString("x2"));
            pairId = sb.ToString();
            wsUrl += "&pair=" + pairId + "&v=2";
        }
        return true;
    }
    static void Fail(string what) { LastError = what; Log(what); }
    // Always WinHTTP, so the user's proxy setting is used.
    static bool Connect(int attempt) { return Connect(attempt, 0); }
    static bool Connect(int attempt, int link)
    {
        lock (connLock) return ConnectOne(attempt, link);
    }
    static bool ConnectOne(int attempt, int link)
    {
        try
        {
            Uri u = new Uri(wsUrl);
            bool https = u.Scheme == "wss";
            // Access types tried in turn: no proxy (1), automatic proxy (4), then
            // the default proxy setting (0).
            int am = attempt % 3;
            if (hSession != IntPtr.Zero && sessionAccess != am) { WinHttpCloseHandle(hSession); hSession = IntPtr.Zero; }
            if (diag) Log("step open " + Access[am]);
            if (hSession == IntPtr.Zero) { hSession = WinHttpOpen("ContraCity", Access[am], null, null, 0); sessionAccess = am; }
            if (diag) Log("step connect " + hSession);
            if (hSession == IntPtr.Zero) { Fail("WinHttpOpen(" + Access[am] + ") " + Marshal.GetLastWin32Error()); return false; }
            int port = u.Port > 0 && u.Port < 65536 ? u.Port : (https ? 443 : 80);
            IntPtr conn = WinHttpConnect(hSession, u.Host, (ushort)port, 0);
            if (conn == IntPtr.Zero) { Fail("connect " + Marshal.GetLastWin32Error()); return false; }
            IntPtr req = WinHttpOpenRequest(conn, "GET", u.PathAndQuery, null, null, IntPtr.Zero, (uint)(https ? 0x00800000 : 0));
            if (req == IntPtr.Zero) { Fail("open request " + Marshal.GetLastWin32Error()); WinHttpCloseHandle(conn); return false; }
            WinHttpSetTimeouts(req, 5000, 8000, 8000, 30000);
            if (diag) Log("step request " + req);
            // Each step names itself in the error report.
            string what = "upgrade option";
            bool ok = WinHttpSetOption(req, 114, IntPtr.Zero, 0);
            if (ok) { what = "send"; ok = WinHttpSendRequest(req, IntPtr.Zero, 0, IntPtr.Zero, 0, 0, UIntPtr.Zero); }
            if (ok) { what = "response"; ok = WinHttpReceiveResponse(req, IntPtr.Zero); }
            if (!ok) { Fail("ws " + what + " error " + Marshal.GetLastWin32Error() + " (proxy mode " + Access[am] + ")");
                WinHttpCloseHandle(req); WinHttpCloseHandle(conn); return false; }
            IntPtr ws = WinHttpWebSocketCompleteUpgrade(req, UIntPtr.Zero);
            int werr = Marshal.GetLastWin32Error();
            WinHttpCloseHandle(req);
            if (ws == IntPtr.Zero) { Fail("websocket refused (" + werr + ")"); WinHttpCloseHandle(conn); return false; }
            lock (lockL[link]) { hL[link] = ws; if (hC[link] != IntPtr.Zero) WinHttpCloseHandle(hC[link]); hC[link] = conn; }
            LastError = "";
            Log("websocket open " + u.Host + " (proxy mode " + Access[am] + (link > 0 ? ", link " + link : "") + ")");
            return true;
        }
        catch (System.EntryPointNotFoundException) { Fail("no WinHTTP WebSocket (Windows 8 or newer needed)"); return false; }
        catch (System.DllNotFoundException) { Fail("no winhttp.dll"); return false; }
        catch (Exception e) { Fail("connect: " + e.GetType().Name + " " + e.Message); return false; }
    }
    static void Send(byte[] b, int n)
    {
        // One job per link: the socket's packets have to reach the server in their
        // original order, while a lost one only costs its own link. The downlinked
        // copies are deduplicated by sequence.
        // kind 254: the first byte names the game socket; the server's -slots relay
        // uses it as the return route.
        //Every job goes to every link once the pair handshake is confirmed. With a
        //server that did not answer the handshake (pairOk false) the original
        //single-socket version-1 frame goes out instead.
        if (!pairOk) { SendRaw(0, b, n); return; }
        byte[] f = new byte[n + 3];
        f[0] = 0xfe;
        f[1] = b[0];
        int seq = Interlocked.Increment(ref upSeq) & 0xffff;
        f[2] = (byte)(seq >> 8); f[3] = (byte)seq;
        Array.Copy(b, 1, f, 4, n - 1);
        for (int l = 0; l < Links; l++) {
            if (hL[l] == IntPtr.Zero) continue;
            var q = sendQ[l]; lock (q) {
                int cap = 24;
                if (q.Count >= cap) { q.Dequeue(); Interlocked.Increment(ref dropUp); }   // latest beats queued: stale coords
                q.Enqueue(f); Monitor.Pulse(q);
            }
        }
    }
    static void SendRaw(int link, byte[] b, int n)
    {
        lock (lockL[link])
        {
            if (hL[link] == IntPtr.Zero) return;
            uint err = WinHttpWebSocketSend(hL[link], 0, b, (uint)n);
            if (err != 0) Log("send error " + err + (link > 0 ? " link " + link : ""));
        }
    }
    static void SendLoop(int link)
    {
        var q = sendQ[link];
        while (running)
        {
            byte[] job = null;
            lock (q) { if (q.Count == 0) Monitor.Wait(q, 1000); if (q.Count > 0) job = q.Dequeue(); }
            if (job == null) continue;
            try { SendRaw(link, job, job.Length); }
            catch (Exception e) { Log("send link " + link + ": " + e.Message); }
        }
    }
    static void UpLoop(int ch)
    {
        byte[] b = new byte[2049];
        while (running)
        {
            try
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = local[ch].ReceiveFrom(b, 1, 2048, SocketFlags.None, ref from);
                gameEp[ch] = from;
                b[0] = (byte)((ch + 3 * (slotsOk ? SlotOf(ch, from) : 0)));
                Send(b, n + 1); Interlocked.Increment(ref upP);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
            catch (Exception e) { Log("up " + ch + ": " + e.Message); Thread.Sleep(50); }
        }
    }
    static void DownLoop(int link)
    {
        byte[] b = new byte[70000];
        GCHandle pin = GCHandle.Alloc(b, GCHandleType.Pinned);
        IntPtr pb = pin.AddrOfPinnedObject();
        int db = 0;
        int delayMs = link > 0 ? -1 : 0;  // extra links need the pairing, which needs UpLoop running
        while (running)
        {
            IntPtr h; lock (lockL[link]) { h = hL[link]; }
            if (h == IntPtr.Zero)
            {
                if (delayMs >= 0) Thread.Sleep(Math.Min(30000, 2000 * (++delayMs))); else delayMs = 0;
                if (running && Connect(delayMs, link)) delayMs = 0;
                continue;
            }
            uint got; int type;
            uint err = WinHttpWebSocketReceive(h, new IntPtr(pb.ToInt64() + db), (uint)(b.Length - db), out got, out type);
            if (err != 0 || type == 4)
            {
                Log("websocket closed (" + err + ")" + (link > 0 ? " link " + link : "") + ", reconnecting");
                lock (lockL[link]) { if (hL[link] == h) { WinHttpCloseHandle(h); hL[link] = IntPtr.Zero; } }
                db = 0;
                lock (sendQ[link]) sendQ[link].Clear();
                continue;
            }
            // WinHTTP hands a websocket message to WinHttpWebSocketReceive in several
            // fragments: they are collected until the message is complete.
            db += (int)got;
            if (type == 1 || type == 3) { if (db >= b.Length) db = 0; continue; }   // binary or text fragment
            int n = db; db = 0;
            if (n < 1) continue;
            int kind = b[0], off = 1;
            if (kind == 255) { PingMs = (int)(clock.ElapsedMilliseconds - pingSentMs); if (n >= 2 && !upStarted) { if (b[1] >= 1) slotsOk = true; if (b[1] >= 2 && pairId != "") pairOk = true; } continue; }
            if (kind == 254) {
                if (n < 5) continue;
                kind = b[1]; off = 4;
                int seq = (b[2] << 8) | b[3];
                long now = clock.ElapsedMilliseconds + 1;
                lock (seenDown) {
                    if (seenDown[seq] != 0 && now - seenDown[seq] < 20000) { dupDown++; continue; }
                    seenDown[seq] = now;
                }
            }
            if (kind >= 12 || (!slotsOk && kind > 2)) continue;
            EndPoint to;
            if (!slotsOk) to = gameEp[kind];
            else lock (slotEp) to = slotEp[kind % 3, kind / 3];
            if (to == null) continue;
            try { local[kind % 3].SendTo(b, off, n - off, SocketFlags.None, to); Interlocked.Increment(ref downP); }
            catch { }
        }
        pin.Free();
    }
    // Up/down counts show whether traffic is flowing.
    public static string Stats()
    {
        int links = 0; for (int i = 0; i < Links; i++) if (hL[i] != IntPtr.Zero) links++;
        return Mode + (On ? " up " + upP + " down " + downP + (pairOk ? " links " + links + " dup " + dupDown + " stale " + dropUp : "") : "") + " ping " + PingMs;
    }
    // Sends a keepalive (kind 255); DownLoop updates PingMs (RTT) when the echo
    // comes back.
    public static void PingTick()
    {
        if (!On) return;
        pingSentMs = clock.ElapsedMilliseconds;
        SendRaw(0, new byte[] { 0xff }, 1);
    }
    static void Close()
    {
        running = false;
        for (int ch = 0; ch < Links; ch++) { try { if (local[ch] != null) local[ch].Close(); } catch { } }
        for (int l = 0; l < Links; l++) lock (sendQ[l]) Monitor.PulseAll(sendQ[l]);   // wake senders so running=false is seen
    }
    public static void Stop()
    {
        //A failed connect can leave link sockets open without On set: close the
        //links too, and skip only when there is genuinely nothing to close.
        bool any = false;
        for (int i = 0; i < Links; i++) if (hL[i] != IntPtr.Zero) any = true;
        if (!On && !any) return;
        On = false;
        Close();
        for (int l = 0; l < Links; l++) {
            IntPtr w, c; lock (lockL[l]) { w = hL[l]; hL[l] = IntPtr.Zero; c = hC[l]; hC[l] = IntPtr.Zero; }
            if (w != IntPtr.Zero) { try { WinHttpCloseHandle(w); } catch { } }
            if (c != IntPtr.Zero) { try { WinHttpCloseHandle(c); } catch { } }
        }
        if (hSession != IntPtr.Zero) { try { WinHttpCloseHandle(hSession); hSession = IntPtr.Zero; } catch { } }
    }
    const string W = "winhttp.dll";
    [DllImport(W, CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr WinHttpOpen(string agent, uint access, string proxy, string bypass, uint flags);
    [DllImport(W, CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr WinHttpConnect(IntPtr s, string host, ushort port, uint r);
    [DllImport(W, CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr WinHttpOpenRequest(IntPtr c, string verb, string obj, string ver, string referrer, IntPtr accept, uint flags);
    [DllImport(W, SetLastError = true)] static extern bool WinHttpSetOption(IntPtr h, uint opt, IntPtr buf, uint len);
    [DllImport(W, SetLastError = true)] static extern bool WinHttpSetTimeouts(IntPtr h, int resolve, int connect, int send, int receive);
    [DllImport(W, SetLastError = true)] static extern bool WinHttpSendRequest(IntPtr r, IntPtr hdr, uint hl, IntPtr opt, uint ol, uint total, UIntPtr ctx);
    [DllImport(W, SetLastError = true)] static extern bool WinHttpReceiveResponse(IntPtr r, IntPtr res);
    [DllImport(W, SetLastError = true)] static extern IntPtr WinHttpWebSocketCompleteUpgrade(IntPtr r, UIntPtr ctx);
    [DllImport(W)] static extern uint WinHttpWebSocketSend(IntPtr ws, int type, byte[] buf, uint len);
    [DllImport(W)] static extern uint WinHttpWebSocketReceive(IntPtr ws, IntPtr buf, uint len, out uint read, out int type);
    [DllImport(W)] static extern bool WinHttpCloseHandle(IntPtr h);
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // ===================================================================
    //  CCRelayNet — the control plane of multipath.
    //
    //  ONE thread, ONE UDP socket, ONE job: PING and PONG. Send errors are
    //  never fatal, and nothing a datagram contains may end the thread.
    //  Channels are added and removed around the one bound socket; opening
    //  a socket is not a recovery action.
    // ===================================================================

    // A channel as seen from the monitor thread.
    public sealed class RelayChan
    {
        private const int History = 16;

        public readonly string Id;
        public readonly IPEndPoint Endpoint;
        public bool Standby;
        public readonly bool Probing;
        public readonly long OpenedMs;

        // The 8-byte session nonce, sent with each ping when set.
        public byte[] Nonce8;
        public int IntervalMs;

        // --- Monitor state -------------------------------------------------
        // Every field below is written under RelayNet.Sync.
        internal long NextSendMs;     // the next probe is due no earlier than this
        internal long DeadlineMs;     // a probe timeout for the whole burst
        internal int Sent;            // tokens issued; also the history cursor
        internal int Pongs;           // datagrams that answered one of ours
        internal long LastPongMs = -1;
        internal int BestRttMs = -1;
        internal int LastRttMs = -1;
        internal int ProbeLeft;       // burst countdown, 0 = idle
        internal int ProbeGapMs;
        internal Pong Last;           // the most recent pong, token aside
        internal byte[] Cookie = null; // what we echo back: issued by this relay

        // The last History sends.
        internal readonly byte[][] Tokens = new byte[16][];
        internal readonly long[] SentAt = new long[16];
        internal readonly bool[] Answered = new bool[16];

        public RelayChan(string id, IPEndPoint endpoint, bool standby, bool probing,
                         long openedMs)
        {
            Id = id; Endpoint = endpoint; Standby = standby;
            Probing = probing; OpenedMs = openedMs;
        }

        // True when `token` is one we sent.
        internal bool Match(byte[] token, out int index)
        {
            int n = Math.Min(Sent, History);
            for (int i = 0; i < n; i++)
                if (Tokens[i] != null && RelayCore.SameBytes(Tokens[i], token))
                { index = i; return true; }
            index = -1;
            return false;
        }

        public ChanView Snapshot(RelayNet net, long nowMs, long connectedForMs)
        {
            ChanView c = new ChanView();
            lock (net.Sync)
            {
                c.Id = Id;
                c.Open = true;
                c.Standby = Standby;
                c.ExpectSession = Nonce8 != null;
                c.ConnectedForMs = connectedForMs;
                c.PongsSeen = Pongs;
                c.SinceLastPongMs = LastPongMs < 0 ? -1 : nowMs - LastPongMs;
                c.Last = Last == null ? null : Last.Copy();

                int m = Math.Min(Sent, 3);
                int answered = 0;
                for (int k = 0; k < m; k++)
                {
                    int idx = ((Sent - 1 - k) % History + History) % History;
                    if (Answered[idx]) answered++;
                }
                c.Sent3 = m;
                c.Answered3 = answered;
            }
            return c;
        }

        // --- accessors ------------------------------------------------------
        public int RttMs { get { return LastRttMs; } }
        public int PongCount { get { return Pongs; } }
        public int SentCount { get { return Sent; } }
    }

    // The relay client object: owns the socket and the monitor thread.
    public sealed class RelayNet
    {
        // The monitor shares exactly one thing with the poller: this lock.
        public readonly object Sync = new object();
        private readonly Action<string> _log;
        private Socket _socket;
        private Thread _thread;
        private volatile bool _stop;
        public readonly RelayCore.ClockSync Clock = new RelayCore.ClockSync();

        // Channels in open order. A live channel stays in this list after a
        // probe finishes: StartProbe replaces only probe-owned channels.
        private readonly List<RelayChan> _chans = new List<RelayChan>();

        // The parallel probe. Results are published whole when the probe
        // finishes.
        private readonly Dictionary<string, RelayCore.Probe> _probes = new Dictionary<string, RelayCore.Probe>();
        private readonly Dictionary<string, RelayChan> _probeChans = new Dictionary<string, RelayChan>();
        private long _probeStartedMs;
        private long _probeFinishedMs = -1;
        private int _probeOpen;

        public RelayNet(Action<string> log) { _log = log; }

        public bool Running { get { return _thread != null && !_stop; } }
        public int LocalPort
        {
            get
            {
                try { return _socket == null ? 0 : ((IPEndPoint)_socket.LocalEndPoint).Port; }
                catch (ObjectDisposedException) { return 0; }
            }
        }

        // ---- lifecycle -----------------------------------------------------

        // Binds the socket and starts the thread. No socket is rebound after
        // this: channels open and close around it.
        public bool Start()
        {
            if (_thread != null) return !_stop;
            try
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,
                    ProtocolType.Udp);
                _socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                // WSAECONNRESET comes back as a receive error on a socket whose
                // peer is gone. SIO_UDP_CONNRESET turns it off.
                try
                {
                    _socket.IOControl(unchecked((int)0x9800000C), new byte[4], null);
                }
                catch (Exception) { }           // missing on Mono/Linux/macOS is fine

                _thread = new Thread(Loop);
                _thread.IsBackground = true;
                _thread.Name = "CCNetcode relay control";
                _thread.Start();
                return true;
            }
            catch (Exception e)
            {
                Say("control socket not opened: " + e.Message);
                _stop = true;
                try { if (_socket != null) _socket.Close(); } catch (Exception) { }
                return false;
            }
        }

        public void Stop()
        {
            _stop = true;
            try { if (_socket != null) _socket.Close(); } catch (Exception) { }
        }

        private void Say(string text) { if (_log != null) _log(text); }

        // ---- channels ------------------------------------------------------

        // Opens one observed channel. NextSendMs is set to now, so the
        // monitor's next tick sends immediately.
        public RelayChan Open(string id, IPEndPoint endpoint, bool standby,
                              int intervalMs, byte[] nonce8)
        {
            long now = RelayCore.NowMs();
            RelayChan c = new RelayChan(id, endpoint, standby, false, now);
            c.IntervalMs = intervalMs;
            c.Nonce8 = nonce8;
            c.NextSendMs = now;
            lock (Sync) _chans.Add(c);
            return c;
        }

        public void Close(RelayChan c)
        {
            if (c == null) return;
            lock (Sync) _chans.Remove(c);
        }

        public void CloseAll()
        {
            lock (Sync) _chans.Clear();
        }

        // Makes the monitor send this channel's next ping at once.
        public void PingNow(RelayChan c)
        {
            if (c == null) return;
            lock (Sync) c.NextSendMs = 0;
        }

        // ---- the parallel probe --------------------------------------------

        // Pings every relay twice, 100 ms apart, over the already-bound socket
        // and returns. Binds no new socket and spawns no new thread.
        public void StartProbe(IList<RelayInfo> relays, int timeoutMs)
        {
            long now = RelayCore.NowMs();
            lock (Sync)
            {
                // Probe-owned channels from an old probe are removed. Live
                // channels remain.
                for (int i = 0; i < _chans.Count; i++)
                {
                    if (_chans[i].Probing)
                    {
                        _chans.RemoveAt(i);
                        i--;
                    }
                }
                _probeChans.Clear();

                _probeStartedMs = now; _probeFinishedMs = -1; _probeOpen = 0;
                for (int i = 0; i < relays.Count; i++)
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(relays[i].Ip, out ip)) continue;
                    RelayChan c = new RelayChan(relays[i].Id,
                        new IPEndPoint(ip, relays[i].Port), false, true, now);
                    c.ProbeLeft = 2;
                    c.ProbeGapMs = 100;
                    c.DeadlineMs = now + timeoutMs;
                    c.NextSendMs = now;
                    _chans.Add(c);
                    _probeChans[c.Id] = c;
                    _probeOpen++;
                }
                if (_probeOpen == 0) _probeFinishedMs = now;
                Monitor.PulseAll(Sync);
            }
        }

        // Blocks until the probe completes or maxMs elapses.
        public bool WaitProbe(int maxMs)
        {
            long deadline = RelayCore.NowMs() + maxMs;
            lock (Sync)
            {
                while (_probeFinishedMs < 0)
                {
                    long left = deadline - RelayCore.NowMs();
                    if (left <= 0) return false;
                    Monitor.Wait(Sync, (int)left);
                }
                return true;
            }
        }

        public bool ProbeRunning { get { lock (Sync) return _probeStartedMs != 0 && _probeFinishedMs < 0; } }
        public bool HasProbeResults { get { lock (Sync) return _probes.Count > 0; } }

        public long ProbeFinishedMs { get { lock (Sync) { return _probeFinishedMs; } } }
        public long ProbeAgeMs
        {
            get
            {
                lock (Sync)
                    return _probeFinishedMs < 0
                        ? (_probeStartedMs == 0 ? long.MaxValue : 0)
                        : RelayCore.NowMs() - _probeFinishedMs;
            }
        }

        // The whole result set, copied under the lock.
        public Dictionary<string, RelayCore.Probe> Results()
        {
            Dictionary<string, RelayCore.Probe> r = new Dictionary<string, RelayCore.Probe>();
            lock (Sync)
            {
                foreach (KeyValuePair<string, RelayCore.Probe> kv in _probes) r[kv.Key] = kv.Value;
                // Live channels ping continuously, so their latest pong also
                // refreshes the ranking between probes.
                for (int i = 0; i < _chans.Count; i++)
                {
                    RelayChan c = _chans[i];
                    if (c.Probing || c.Last == null) continue;
                    r[c.Id] = FromPong(c.Id, c.Last, c.LastRttMs, c.LastPongMs);
                }
            }
            return r;
        }

        private static RelayCore.Probe FromPong(string id, Pong p, int rtt, long at)
        {
            RelayCore.Probe r = new RelayCore.Probe();
            r.Id = id; r.Replied = true; r.RttMs = rtt < 0 ? 0 : rtt;
            r.UpstreamOk = p.UpstreamOk; r.Accepting = p.Accepting;
            r.Draining = p.Draining; r.Load = p.Load;
            r.RetryAfterMs = p.RetryAfterMs;
            r.Cookie = (byte[])p.Cookie.Clone(); r.CookieOk = p.CookieOk;
            r.UnixTime = p.UnixTime;
            r.AtMs = at;
            return r;
        }

        // ---- the thread ----------------------------------------------------

        private void Loop()
        {
            byte[] buf = new byte[2048];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (!_stop)
            {
                try
                {
                    SendDue();
                    // Poll, not a blocking Receive loop: 10 ms bounds both the
                    // probe-done check and how late a ping can go, and lets the
                    // whole socket be closed from the poller.
                    if (_socket.Poll(10000, SelectMode.SelectRead))
                    {
                        int got = 0;
                        do
                        {
                            from = new IPEndPoint(IPAddress.Any, 0);
                            int n = _socket.ReceiveFrom(buf, ref from);
                            long at = RelayCore.NowMs();
                            Pong p = RelayCore.ParsePong(buf, n);
                            if (p != null) OnPong(p, (IPEndPoint)from, at);
                        } while (++got < 64 && _socket.Poll(0, SelectMode.SelectRead));
                    }
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { Thread.Sleep(5); }     // ICMP noise on UDP, not our problem
                catch (Exception e)
                {
                    // Nothing a datagram contains may end the loop.
                    Say("control thread: " + e.GetType().Name + ": " + e.Message);
                    Thread.Sleep(50);
                }
            }
        }

        private void SendDue()
        {
            long now = RelayCore.NowMs();

            // Build under the lock, send outside it: a slow sendto must not be
            // able to stall the poller's Snapshot.
            List<KeyValuePair<IPEndPoint, byte[]>> batch = null;
            lock (Sync)
            {
                for (int i = 0; i < _chans.Count; i++)
                {
                    RelayChan c = _chans[i];
                    long due = c.NextSendMs;
                    if (c.Probing)
                    {
                        if (c.ProbeLeft <= 0 || now < due) continue;
                        c.ProbeLeft--;
                        c.NextSendMs = now + c.ProbeGapMs;
                    }
                    else
                    {
                        if (now < due) continue;
                        c.NextSendMs = now + c.IntervalMs;
                    }

                    // A fresh 8-byte token per ping.
                    byte[] token = RelayCore.RandomBytes(8);
                    int slot = c.Sent % 16;
                    c.Tokens[slot] = token;
                    c.SentAt[slot] = now;
                    c.Answered[slot] = false;
                    c.Sent++;
                    byte[] dg = RelayCore.BuildPing(c.Cookie != null,
                        c.Nonce8 != null, c.Standby, token, c.Cookie, c.Nonce8);
                    if (batch == null) batch = new List<KeyValuePair<IPEndPoint, byte[]>>();
                    batch.Add(new KeyValuePair<IPEndPoint, byte[]>(c.Endpoint, dg));
                }
                // Probe completion is decided here rather than in the poller,
                // so Results() is final the instant it returns.
                if (_probeOpen > 0 && _probeFinishedMs < 0) CheckProbeDone(now);
            }

            if (batch == null) return;
            for (int i = 0; i < batch.Count; i++)
            {
                try { _socket.SendTo(batch[i].Value, batch[i].Key); }
                catch (SocketException) { }   // never fatal
            }
        }

        // Called with Sync held. Done when every probe channel has a pong or
        // has sent its burst and passed its deadline.
        private void CheckProbeDone(long now)
        {
            bool done = true;
            foreach (KeyValuePair<string, RelayChan> kv in _probeChans)
            {
                RelayChan c = kv.Value;
                if (c.Pongs == 0 && c.ProbeLeft > 0) { done = false; break; }
                if (c.Pongs == 0 && now < c.DeadlineMs) { done = false; break; }
            }
            if (!done && now < _probeStartedMs + 5000) return;   // hard cap backstop

            foreach (KeyValuePair<string, RelayChan> kv in _probeChans)
            {
                RelayChan c = kv.Value;
                if (c.Pongs > 0 && c.Last != null)
                    _probes[kv.Key] = FromPong(kv.Key, c.Last, c.BestRttMs, c.LastPongMs);
                else
                    _probes[kv.Key] = new RelayCore.Probe { Id = kv.Key, Replied = false, AtMs = now };
                _chans.Remove(c);
            }
            _probeChans.Clear();
            _probeFinishedMs = now; _probeOpen = 0;
            Monitor.PulseAll(Sync);
        }

        // Runs on the monitor thread, never the poller; takes Sync.
        private void OnPong(Pong p, IPEndPoint from, long at)
        {
            lock (Sync)
            {
                for (int i = 0; i < _chans.Count; i++)
                {
                    RelayChan c = _chans[i];
                    int idx;
                    if (!c.Endpoint.Equals(from)) continue;
                    if (!c.Match(p.Token, out idx)) continue;

                    c.Answered[idx] = true;
                    int rtt = (int)Math.Max(0, at - c.SentAt[idx]);
                    c.LastRttMs = rtt;
                    if (c.BestRttMs < 0 || rtt < c.BestRttMs) c.BestRttMs = rtt;
                    c.Pongs++;
                    c.LastPongMs = at;
                    c.Last = p;

                    // Take the relay's cookie when it is valid or non-zero;
                    // otherwise keep what we had.
                    if (p.CookieOk || !IsZero(p.Cookie)) c.Cookie = (byte[])p.Cookie.Clone();

                    // The relay's time feeds the clock sync.
                    Clock.Observe(p.UnixTime, RelayCore.UnixNow());

                    if (c.Probing && _probeFinishedMs < 0) CheckProbeDone(at);
                    return;
                }
            }
            // Matched nothing: a stale pong from an earlier channel instance,
            // or a fabricated one. Ignored.
        }

        private static bool IsZero(byte[] b)
        {
            for (int i = 0; i < b.Length; i++) if (b[i] != 0) return false;
            return true;
        }
    }
}

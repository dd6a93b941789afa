/*
 * Routes each stock connect attempt of the social client through a relay picked from a ranked
 * plan. The current account is also kept covered by a second connection through another relay,
 * which is promoted when the primary stalls. The stock client hooks call Key and then Endpoint for
 * each attempt, OnSend and Seen for traffic, and WindowConnected from the connect guard. A hidden
 * driver component calls Tick, which runs at most every 50 ms. Each tick samples the link, lets
 * the brain decide, then handles the standby, resume requests, resends of remembered sends, probes
 * and the reconnect plate. All state is static and shared between these paths, and most public
 * entry points catch exceptions and hand back the stock value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Treat the relay pool as one name: the listed relays, plus the stock
    // host when the list allows it, under one planner.
    //
    // How the pieces fit:
    //
    //  * A watcher over the control channel says whether the primary link is
    //    alive. It runs whether or not any standby is open.
    //  * The standby is a second connection for the same account through
    //    another relay. On a primary stall the standby is promoted and the
    //    server is asked to resume from the last sequence number seen.
    //  * Recent sends are remembered and resent after a promotion or a
    //    resumed reconnect.
    //  * The plan only re-orders which relay is tried next.
    //
    // Every decision this file makes is written down where Report() can show
    // it, and on any doubt it falls back to the stock client.
    public static class Relay {
        /// <summary>
        /// A single Random is shared by the brain, the circle backoff in BeginAttempt and the
        /// jitter on standby retries.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        private static readonly RelayBrain Brain = new RelayBrain(Rng);
        private static readonly SeqTracker Seq = new SeqTracker();
        private static readonly SendMemory Mem = new SendMemory();
        /// <summary>
        /// Penalize stores an expiry of now + 60000 ms per relay id, and a repeat penalty simply
        /// overwrites it. The whole table is cleared in two cases: when BuildPlan finds every relay
        /// penalised, or when the plate button calls Retry.
        /// </summary>
        private static readonly Dictionary<string, long> Penalty = new Dictionary<string, long>(); // id -> until

        /// <summary>
        /// These are the text and button label that MenuBar hands to the band view. MenuBarInput
        /// sets them again before reading input.
        /// </summary>
        private const string PlateText = "Нет связи с сервером друзей и чата. Переподключаюсь...";
        private const string PlateButton = "Повторить";
        private static readonly BandView PlateBand = new BandView();

        /// <summary>
        /// ProbeEveryMs is both the interval between probes while linked and the oldest probe
        /// result ManageStandby accepts before it opens a standby.
        /// </summary>
        private const long ProbeEveryMs = 20000L;
        private const long ProbeFreshMs = 30000L;
        private const long RetryThrottleMs = 5000L;
        private const long LegacyIdleMs = 30000L;
        private const long LegacyReturnEveryMs = 600000L;

        /// <summary>
        /// _inited is set once by Ready and _dead switches everything off for the session.
        /// _forcedOff comes from the console command. _wasActive gates the traffic hooks, so OnSend
        /// and Seen do nothing for accounts the relay does not cover.
        /// </summary>
        private static bool _inited, _dead, _forcedOff, _wasActive;
        private static bool _plateBroken;
        private static RelayNet _net;
        private static RelayListData _list;
        private static RelayDriver _driver;
        /// <summary>
        /// This is handed to RelayNet as its reporting callback. It is created once and routes
        /// every RelayNet message through Warn.
        /// </summary>
        private static Action<string> _reportBuild;
        private static MethodInfo _uid, _ccid;
        private static MethodInfo _ioInstance, _friendList, _chatList;
        private static Type _ioType;
        private static bool _ioBound;
        /// <summary>
        /// These hold the fields of the last stock key. ManageStandby reuses _mac and _md5 for
        /// standby keys but reads a fresh token each time.
        /// </summary>
        private static string _token = "", _mac = "", _md5 = "";

        // who this attempt targets, null = stock, and what Key() built for it
        private static RelayInfo _target;
        /// <summary>
        /// _pNonce is the 8-byte nonce placed in the primary key and also given to the primary
        /// control channel, so the two must come from the same attempt. _keyEpoch is the sequence
        /// epoch the key was built with, and On255 passes it back to Seq.
        /// </summary>
        private static RelayChan _pchan;
        private static byte[] _pNonce;
        private static int _keyEpoch;
        /// <summary>
        /// This is true only when Key returned a relay key for the current attempt. Endpoint swaps
        /// the endpoint only while it is set.
        /// </summary>
        private static bool _ccpAttempt;

        // the plan for the current attempt chain
        private static List<RelayInfo> _plan = new List<RelayInfo>(); // null = the legacy host, appended last
        private static int _planIndex;
        /// <summary>
        /// Counts full passes through the plan since the link was last up. BeginAttempt feeds it to
        /// the circle backoff, and a link up, ForceReconnect or Retry puts it back to 0.
        /// </summary>
        private static int _circle;           // circle counter for backoff
        /// <summary>
        /// The count rises each time the link drops within 10 s of coming up, and any longer-lived
        /// link resets it to 0. SampleLink turns it into the down-time value passed to SetCbq.
        /// </summary>
        private static int _flap;             // linked only briefly, then down
        private static bool _planActive;
        /// <summary>
        /// Once a Cold decision has been acted on, later Cold decisions are ignored until
        /// SampleLink sees the link come up again.
        /// </summary>
        private static bool _coldHandled;
        /// <summary>
        /// _cbqSet starts at -1, which no wanted value equals, so the first ManageCbq call always
        /// writes.
        /// </summary>
        private static float _cbqWanted = 0.1f, _cbqSet = -1f;

        private static bool _linkSeen, _linkUp;
        /// <summary>
        /// _downSinceMs is 0 while the link is up. _failAtMs marks the last good pong before a
        /// failure, anchors the resend window and is cleared after a resend.
        /// </summary>
        private static long _connectedAtMs, _downSinceMs, _lastUpMs, _failAtMs;
        private static long _nextTickMs, _lastProbeMs;
        private static bool _plateOn;
        private static long _retryAtMs;
        private static long _lastSendMs, _legacyReturnAtMs;

        // the open standby
        private static StandbyConn _sb;
        /// <summary>
        /// _sbNextTryMs is the earliest time a new standby may be opened, and _sbDrainedMs limits
        /// Standby.Drain to once a second.
        /// </summary>
        private static long _sbConnectedAt, _sbNextTryMs, _sbDrainedMs;
        private static bool _sbSeen;
        /// <summary>
        /// On255 fills this when Seq asks for a resume. ManageResume sends it on its next run and
        /// sets it back to 0.
        /// </summary>
        private static int _pendingResume;    // queued code, 0 none
        private static long _resendAtMs;
        private static int _lastMode = -1;
        private static long _tuneAtMs;         // when to put both links back to full tuning
        /// <summary>
        /// The value -1 means no timeout has been applied. Tick compares this field with
        /// EffectiveTimeoutMs to decide whether to re-apply.
        /// </summary>
        private static int _timeoutApplied = -1;
        /// <summary>
        /// Counts failures in a row per relay id. The entry is removed when that relay links as
        /// primary or its standby comes up.
        /// </summary>
        private static readonly Dictionary<string, int> FailStreak = new Dictionary<string, int>();

        // ask a promoted connection to answer within this long; if it does
        // not, ask once more, then cold
        private const long ResumeAnswerMs = 2000;
        /// <summary>
        /// A value of 0 means no resume answer is awaited. On255 clears it on any answer, and a
        /// link down clears it as well.
        /// </summary>
        private static long _resumeDeadlineMs;
        private static int _resumeTries, _resumeReason;

        private static bool _resending;   // true while resending memory, so the replays are not re-remembered

        // the timeout enforced while a recently seen stall is held
        private const int StallTimeoutMs = 10000;

        // how long a seen stall keeps the raised timeout in force
        private const long StallHoldMs = 5000;

        /// <summary>
        /// _plainDownSince serves PlainPlate only. _stallSeenMs holds the time of the last stall
        /// other than "no_pong". _sbFails counts standby failures in a row and drives the
        /// StandbyBroke backoff.
        /// </summary>
        private static long _plainDownSince, _stallSeenMs;
        private static int _sbFails;

        // A small history of what the watcher did and why, kept whether or not
        // anyone asked, so the first question about a bad session is answered
        // from data already recorded.
        private const int RingSize = 64;
        private struct RingEntry { public long At; public string Event, Why; }
        private static readonly RingEntry[] Ring = new RingEntry[RingSize];
        /// <summary>
        /// _ringNext is the slot the next entry goes into, and _ringCount grows to 64 and then
        /// stays there, so the oldest entries are overwritten.
        /// </summary>
        private static int _ringNext, _ringCount;

        // counters for Report()
        public static int Promotions, ColdStarts, PlateShown, StandbyOpened, StandbyFailed;
        public static int LegacyAttempts, ResumesSent, ResumeRetries, Resent, KeysBuilt;
        public static long LongestGapMs, StandbyMsTotal, LinkMsTotal;
        /// <summary>
        /// _statAt is the time of the previous Stats call. _upBadSince is when the primary first
        /// reported its upstream down with no standby open, and it is 0 otherwise.
        /// </summary>
        private static long _statAt, _upBadSince;

        private static void Say(string text) { Debug.Log("[CCNetcode] relay: " + text); }
        private static void Warn(string text) { Debug.LogWarning("[CCNetcode] relay: " + text); }

        /// <summary>
        /// Appends one decision to the ring, skipping it when both the event and the reason match
        /// the newest entry. For example, with _ringNext 0 and a full ring, the newest entry sits
        /// in slot 63.
        /// </summary>
        private static void Note(string what, string why)
        {
            // consecutive repeats of the same decision are not worth ring slots
            int last = (_ringNext + RingSize - 1) % RingSize;
            if (_ringCount > 0 && Ring[last].Event == what && Ring[last].Why == why)
                return;
            Ring[_ringNext].At = RelayCore.NowMs();
            Ring[_ringNext].Event = what;
            Ring[_ringNext].Why = why;
            _ringNext = (_ringNext + 1) % RingSize;
            if (_ringCount < RingSize) _ringCount++;
        }

        // ------------------------------------------------------------ lifecycle

        private static bool Ready()
        {
            // Starts the relay at most once per session. _inited is set before any work, so a
            // start that fails or throws is never retried, and failure sets _dead instead.
            if (_dead) return false;
            if (_inited) return true;
            _inited = true;
            try
            {
                Standby.Bind();
                // A Problem makes the whole relay unusable, while a StandbyProblem only rules out
                // standby connections. Cold reconnects through relays still work in that case.
                if (Standby.Problem != null)
                {
                    _dead = true;
                    Warn("off for this session, the social client is not the shape this was written for: " + Standby.Problem);
                    return false;
                }
                if (Standby.StandbyProblem != null)
                    Warn("standby off, cold reconnects only: " + Standby.StandbyProblem);
                _list = RelayList.Current;
                if (_reportBuild == null) _reportBuild = delegate(string s) { Warn(s); };
                _net = new RelayNet(_reportBuild);
                if (!_net.Start()) { _dead = true; Warn("off for this session, the control socket did not open"); return false; }
                // A hidden GameObject that survives scene loads carries the RelayDriver component,
                // which drives Tick.
                var go = new GameObject("CCNetcode relay");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _driver = go.AddComponent<RelayDriver>();
                // The brain starts with the list's tuning. Active hands it the new tuning whenever
                // RelayList.Current becomes a different object.
                Brain.Tune = _list.Tune;
                return true;
            }
            catch (Exception ex)
            {
                _dead = true;
                Warn("off for this session: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        private static void BindIo()
        {
            // Binds the reflection handles once. A type or getter that is not found stays null,
            // and the readers below then return 0, null or false instead of throwing.
            if (_ioBound) return;
            _ioBound = true;
            Type ie = Game.Find("ie");
            _ioType = Game.Find("io");
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            if (ie != null)
            {
                _uid = ie.GetMethod("get_UserID", any, null, Type.EmptyTypes, null);
                _ccid = ie.GetMethod("get_ccid", any, null, Type.EmptyTypes, null);
            }
            if (_ioType != null)
            {
                _ioInstance = _ioType.GetMethod("get_Instance", any, null, Type.EmptyTypes, null);
                _friendList = _ioType.GetMethod("get_FriendList", any, null, Type.EmptyTypes, null);
                _chatList = _ioType.GetMethod("get_ChatList", any, null, Type.EmptyTypes, null);
            }
            if (_uid == null || _ccid == null) Warn("off, the account number or the session token cannot be read");
        }

        private static long Uid()
        {
            BindIo();
            if (_uid == null) return 0;
            // Calls the getter with a null target, so it must be static. Any failure gives 0,
            // which IsMine and the uid > 0 check in Seen treat as no account.
            try { return Convert.ToInt64(_uid.Invoke(null, null)); } catch (Exception) { return 0; }
        }

        private static string Token()
        {
            BindIo();
            if (_ccid == null) return null;
            try { return _ccid.Invoke(null, null) as string; } catch (Exception) { return null; }
        }

        private static bool Active()
        {
            // Returns false when the relay is dead, forced off or not started. It also picks up a
            // replaced list by reference and decides per account through IsMine.
            if (_dead || _forcedOff || !_inited) return false;
            RelayListData now = RelayList.Current;
            if (!ReferenceEquals(now, _list))
            {
                _list = now;
                Brain.Tune = now.Tune;
            }
            return _list.IsMine(Uid());
        }

        private static long Now() { return RelayCore.NowMs(); }

        // ---------------------------------------------------------- key assembly

        // Stock produced the session token, the MAC and the digest. Assemble
        // the relay key from them when there is a relay to target.
        public static string Key(string stock)
        {
            // Expects the stock key as three '|' separated fields with a non-empty first one. For
            // example, "T|M|D" gives token T, MAC M and digest D. BeginAttempt then picks the
            // target; null means the legacy host and the stock key goes out unchanged. Otherwise a
            // new 8-byte nonce, the clock-corrected Unix time and the current epoch go into a 'P'
            // key. Endpoint relies on that nonce, so it must run after Key for the same attempt.
            try
            {
                _ccpAttempt = false;
                if (!Ready()) return stock;
                _list = RelayList.Current;
                long uid = Uid();
                if (_forcedOff || !_list.IsMine(uid)) { _target = null; return stock; }
                // A null stock key becomes an empty array, which fails the field count below, logs
                // "0 fields" and returns the null unchanged.
                string[] parts = stock == null ? new string[0] : stock.Split('|');
                if (parts.Length != 3 || parts[0].Length == 0) { Warn("off for this attempt, the stock key has " + parts.Length + " fields"); _target = null; return stock; }
                _token = parts[0]; _mac = parts[1]; _md5 = parts[2];
                // Setting this here lets OnSend and Seen start recording before the first Tick
                // confirms the account.
                _wasActive = true;

                BeginAttempt(uid);
                if (_target == null)
                {
                    LegacyAttempts++;
                    Note("attempt", "legacy host");
                    return stock;
                }
                _pNonce = RelayCore.RandomBytes(8);
                long ts = _net.Clock.Correct(RelayCore.UnixNow());
                _keyEpoch = Seq.Epoch;
                KeysBuilt++;
                _ccpAttempt = true;
                Note("attempt", _target.Id + " (" + (_planIndex + 1) + " of " + _plan.Count + ")");
                return RelayCore.BuildKey(uid, _target.Id, 'P', ts, RelayCore.Hex(_pNonce), RelayCore.EpochText(_keyEpoch), _mac, _md5, _token);
            }
            catch (Exception ex)
            {
                Warn("key: " + ex.GetType().Name + ": " + ex.Message + "; this attempt goes the stock way");
                _target = null;
                _ccpAttempt = false;
                return stock;
            }
        }

        // Stock gave us the host and port; replace them with the relay's.
        public static IPEndPoint Endpoint(IPEndPoint stock)
        {
            // First closes a leftover primary channel that no longer matches this attempt's
            // target. For example, an attempt moving from relay R1 to the legacy host closes R1's
            // channel and returns the stock endpoint.
            try
            {
                if (_pchan != null && (!_ccpAttempt || _target == null || _pchan.Id != _target.Id))
                {
                    _net.Close(_pchan);
                    _pchan = null;
                }
                if (!_ccpAttempt || _target == null) return stock;
                // A malformed relay address makes Parse throw, and the catch below then sends this
                // attempt the stock way.
                var ep = new IPEndPoint(IPAddress.Parse(_target.Ip), _target.Port);
                // A channel to the same relay is replaced as well, so the open channel always
                // carries the nonce of the key just built.
                if (_pchan != null) _net.Close(_pchan);
                _pchan = _net.Open(_target.Id, ep, false, _list.Tune.CtlPrimaryMs, _pNonce);
                return ep;
            }
            catch (Exception ex)
            {
                Warn("endpoint: " + ex.GetType().Name + ": " + ex.Message + "; this attempt goes the stock way");
                _ccpAttempt = false;
                return stock;
            }
        }

        // --------------------------------------------------------------- the plan

        // Start a probe when the last one is stale, and optionally wait a
        // little for its first results.
        private static void EnsureProbe(bool wait)
        {
            // Probes only when the last result is older than 30 s and none is running. The
            // blocking wait of up to 450 ms happens only on request and only while no result has
            // arrived yet.
            if (_net.ProbeAgeMs > 30000 && !_net.ProbeRunning)
            {
                _net.StartProbe(_list.Relays, 400);
                _lastProbeMs = Now();
            }
            if (wait && _net.ProbeRunning && !_net.HasProbeResults) _net.WaitProbe(450);
        }

        // Build the plan for the next circle from whatever the last probe said
        // and how recently each relay failed to take us.
        private static void BuildPlan(long uid, long now)
        {
            // Ranks the relays from the latest probe results and the penalty table. When nothing
            // ranks and only penalties stand in the way, every penalty is forgiven and the ranking
            // runs again. The legacy host, as null, goes last when the list allows it. If the plan
            // is still empty, the list order is used; with relays R1 and R2, no ranking and no
            // legacy, the plan is [R1, R2]. An empty list gives [null].
            Dictionary<string, RelayCore.Probe> probes = _net.Results();
            List<RelayInfo> ranked = RelayCore.RankPrimary(uid, _list.Relays, probes, Penalty, now, 30);
            if (ranked.Count == 0 && _list.Relays.Count > 0 && Penalty.Count > 0)
            {
                // everything is penalised: forgive and start over rather than
                // going stock while a relay is standing right there
                Penalty.Clear();
                ranked = RelayCore.RankPrimary(uid, _list.Relays, probes, Penalty, now, 30);
            }
            _plan = new List<RelayInfo>(ranked);
            if (_list.Legacy) _plan.Add(null);
            if (_plan.Count == 0)
            {
                for (int i = 0; i < _list.Relays.Count; i++) _plan.Add(_list.Relays[i]);
                if (_plan.Count == 0) _plan.Add(null);
            }
        }

        private static void BeginAttempt(long uid)
        {
            // The first call of a chain builds a plan and may wait briefly for a probe. Every
            // later call means the previous attempt failed: its relay gets a failure note with
            // limit 2, and the index moves on. Running past the end starts a new circle with a new
            // plan and no wait. The chain ends when SampleLink sees a link, or when
            // ForceReconnect, Retry or Deactivate clears _planActive.
            long now = Now();
            if (!_planActive)
            {
                _planActive = true;
                _planIndex = 0;
                EnsureProbe(true);
                BuildPlan(uid, now);
            }
            else
            {
                if (_target != null) NoteFailure(_target, now, 2);
                _planIndex++;
                if (_planIndex >= _plan.Count)
                {
                    _circle++;
                    EnsureProbe(false);
                    BuildPlan(uid, now);
                    _planIndex = 0;
                }
            }
            _target = _plan[_planIndex];
            // On the last plan entry the down-time value is the circle backoff; otherwise it is 2
            // plus a probe's retry hint under 5 s. For example, RetryAfterMs 1200 gives 2 + 1.2 =
            // 3.2.
            bool legacyLast = _planIndex == _plan.Count - 1;
            float hint = 0f;
            RelayCore.Probe ph;
            if (_target != null && _net.Results().TryGetValue(_target.Id, out ph) &&
                ph.RetryAfterMs > 0 && ph.RetryAfterMs < 5000) hint = ph.RetryAfterMs / 1000f;
            _cbqWanted = legacyLast ? (float)RelayCore.CircleBackoffSeconds(_circle, Rng) : 2f + hint;
        }

        private static void Penalize(string id, long now) { Penalty[id] = now + 60000; }

        // Count consecutive failures per relay. A relay that the last fresh
        // probe did not show as reachable and accepting is penalised at once;
        // a reachable one only after `limit` failures in a row.
        private static void NoteFailure(RelayInfo relay, long now, int limit)
        {
            // With limit 2, a relay that a fresh probe (under 30 s old) showed replying, accepting
            // and not draining is penalised only on its second failure in a row. Any other relay
            // is penalised on its first. The streak survives until the relay links or its standby
            // comes up.
            int n;
            FailStreak.TryGetValue(relay.Id, out n);
            FailStreak[relay.Id] = n = n + 1;
            RelayCore.Probe ph;
            bool reachable = _net.Results().TryGetValue(relay.Id, out ph) &&
                ph.Replied && ph.Accepting && !ph.Draining && now - ph.AtMs < 30000;
            if (!reachable || n >= limit) Penalize(relay.Id, now);
        }

        // ------------------------------------------------------------ game traffic

        public static bool OnSend(int code, Hashtable data)
        {
            try
            {
                // Always returns true, so stock sending is never held back. Code 250 is what
                // SendResume sends, and skipping it here keeps resume requests out of the send
                // memory.
                if (!_wasActive || code == 250) return true;
                object master = Standby.Master();
                // The flag is true when there is no master or no peer at send time, and it is
                // stored along with the entry.
                bool onMaster = master == null || Standby.Peer(master) == null;
                long now = Now();
                _lastSendMs = now;
                // _lastSendMs also feeds the idle test in LeaveLegacy. _resending keeps
                // ManageResume's own replays from being recorded again.
                if (!_resending && SendMemory.Remembered(code))
                    Mem.Record(code, data, now, onMaster);
            }
            catch (Exception) { }
            return true;
        }

        // ------------------------------------------------- readers and watchdog

        private static bool ListsPresent()
        {
            // All three getters must bind and return non-null, and the instance getter is invoked
            // with a null target.
            BindIo();
            if (_ioInstance == null || _friendList == null || _chatList == null) return false;
            object io = _ioInstance.Invoke(null, null);
            return io != null && _friendList.Invoke(io, null) != null && _chatList.Invoke(io, null) != null;
        }

        // Driven from the connect guard: should stock be allowed to see the
        // link as up? True only during a short gap on an account that was
        // linked recently and still has its lists.
        public static bool WindowConnected(bool stock)
        {
            // Example with GraceS 8: a link that went down 3 s ago and was last up 3 s ago answers
            // true if both lists still exist. At 9 s down it answers false, and it also answers
            // false once the last up is more than 15 s old.
            if (stock) return true;
            try
            {
                if (!_wasActive || _linkUp || _downSinceMs == 0) return false;
                long now = Now();
                if (now - _downSinceMs >= _list.Tune.GraceS * 1000 || now - _lastUpMs > 15000) return false;
                return ListsPresent();
            }
            catch (Exception) { return false; }
        }

        private static int IntAt(Hashtable table, int key)
        {
            object o = table.ContainsKey(key) ? table[key] : null;
            // A missing key or null value gives 0. A value that Convert cannot turn into an int
            // throws to the caller, and Seen and On255's caller swallow that.
            if (o != null) return Convert.ToInt32(o);
            return 0;
        }

        // Called for inbound packets.
        public static void Seen(Hashtable table)
        {
            try
            {
                if (!_wasActive) return;
                // Keys are matched by their exact boxed type, so (byte)244 and the int 900 are
                // different Hashtable keys. Changing a cast changes which entry is found.
                int code = Convert.ToInt32(table[(byte)244]);
                Hashtable p = table.ContainsKey((byte)245) ? table[(byte)245] as Hashtable : null;
                if (code == 255)
                {
                    // A 255 packet goes to On255 only when it carries key 900, and it never
                    // advances the sequence tracker.
                    if (p != null && p.ContainsKey(900)) On255(p);
                    return;
                }
                if (table.ContainsKey((byte)246)) Seq.OnSeq(Convert.ToInt32(table[(byte)246]));
                // Only a 217 packet whose key 777 equals the own uid reaches Mem.OnChatEcho. It
                // passes the string under key 77 and key 68, or 0 when 68 is absent.
                if (code == 217 && p != null && p.ContainsKey(777) && p.ContainsKey((byte)77))
                {
                    long uid = Uid();
                    if (uid > 0 && Convert.ToInt64(p[777]) == uid)
                        Mem.OnChatEcho(p[(byte)77] as string, p.ContainsKey((byte)68) ? Convert.ToInt32(p[(byte)68]) : 0);
                }
            }
            catch (Exception) { }
        }

        private static void On255(Hashtable p)
        {
            int mode = IntAt(p, 902);
            // Any 255 answer ends the resume wait that Promote or ManageResume armed.
            _resumeDeadlineMs = 0;          // answered, one way or the other
            SeqTracker.Outcome o = Seq.On255(IntAt(p, 900), IntAt(p, 901), mode, IntAt(p, 904), IntAt(p, 905), _keyEpoch);
            _lastMode = mode;
            Note("connected", "mode " + mode + " epoch " + RelayCore.EpochText(Seq.Epoch) + (o.NewEpoch ? " new" : "") + (Seq.Gap ? " gap" : ""));
            // A new epoch closes the standby, because its key was built for the old epoch.
            if (o.NewEpoch && _sb != null) CloseStandby("new epoch", false);
            if (o.NeedResume) _pendingResume = (int)SeqTracker.Code.CodeResumeNeed;
            if (mode == (int)SeqTracker.Mode.Promoted || mode == (int)SeqTracker.Mode.Replay)
            {
                // Example of the gap: a last good pong at 10000 and an answer at 13500 gives a gap
                // of 3500. The resend then waits 1500 ms while Seq still has replay left, and 100
                // ms otherwise.
                if (_failAtMs > 0) { long gap = Now() - _failAtMs; if (gap > LongestGapMs) LongestGapMs = gap; }
                // while the server is still replaying, wait longer before the
                // memory is resent; with nothing to replay there is nothing to wait for
                _resendAtMs = Seq.ReplayLeft > 0 ? Now() + 1500 : Now() + 100;
            }
        }

        // -------------------------------------------------------------- the tick

        internal static void Tick()
        {
            if (!_inited || _dead) return;
            long now = Now();
            // This throttles ticks to at most one per 50 ms, whatever the frame rate.
            if (now < _nextTickMs) return;
            _nextTickMs = now + 50;
            try
            {
                object master = Standby.Master();
                if (master == null) return;
                bool active = Active();
                if (!active)
                {
                    // On the step from active to inactive, everything is handed back to stock
                    // once. While inactive, the plate follows the stock link and the list still
                    // ticks, so a later list can switch the account on.
                    if (_wasActive) Deactivate(master);
                    _wasActive = false;
                    PlainPlate(master, now);
                    RelayList.Tick(Time.realtimeSinceStartup, _net);
                    return;
                }
                if (!_wasActive)
                {
                    _wasActive = true;
                    Say("on for this account, list source " + RelayList.Source + ", " + _list.Relays.Count + " relays");
                }
                // SampleLink must run before Decide and ManageStandby, so they see this tick's
                // link state and _planActive.
                SampleLink(master, now);
                // run a first probe as soon as there is a list, so the first
                // attempt finds results already waiting
                if (_net.ProbeAgeMs == long.MaxValue && !_net.ProbeRunning && _list.Relays.Count > 0)
                {
                    // ProbeAgeMs equal to long.MaxValue means no probe has ever run, so this first
                    // probe starts as soon as the list has relays.
                    _net.StartProbe(_list.Relays, 400);
                    _lastProbeMs = now;
                }
                RelayList.Tick(Time.realtimeSinceStartup, _net);
                ManageCbq(master);
                // give the links their real tuning back once the reconnect has settled
                if (_tuneAtMs != 0 && now >= _tuneAtMs) { _tuneAtMs = 0; if (_linkUp) ApplyManagerTune(master); }
                // Just before this, the real tuning is put back once the 2.5 s set by Promote have
                // passed. Decide may then promote, go cold or close the standby.
                Decide(master, now);
                // a stall that shows up mid-link raises the timeout on the fly
                if (_linkUp && _tuneAtMs == 0 && EffectiveTimeoutMs() != _timeoutApplied) ApplyManagerTune(master);
                // Just before this, the manager timeout is re-applied whenever EffectiveTimeoutMs
                // has moved, for example after a stall. A promotion earlier in this tick has
                // already cleared _sb and pushed _sbNextTryMs 3 s ahead, so no new standby opens
                // in the same tick.
                ManageStandby(master, now);
                ManageResume(master, now);
                if (_linkUp && now - _lastProbeMs >= ProbeEveryMs && !_net.ProbeRunning)
                {
                    _net.StartProbe(_list.Relays, 400);
                    _lastProbeMs = now;
                }
                LeaveLegacy(master, now);
                UpdatePlate(master, now);
                Stats(now);
            }
            catch (Exception ex) { Warn("driver: " + ex.GetType().Name + ": " + ex.Message); }
        }

        // Legacy fallback stops being forever. An idle session linked through
        // the legacy host makes a relay attempt on a slow timer once a relay
        // probes healthy.
        private static void LeaveLegacy(object master, long now)
        {
            // Acts only while linked through the legacy host with no relay attempt in flight. The
            // session must also have sent nothing for 30 s, at most one return per 10 min is
            // allowed, and no probe may be running. Any relay that replied with upstream OK,
            // accepting and not draining is enough to trigger ForceReconnect.
            if (!_linkUp || _target != null || _ccpAttempt) return;
            if (now - _lastSendMs < 30000 || now - _legacyReturnAtMs < LegacyReturnEveryMs || _net.ProbeRunning) return;
            Dictionary<string, RelayCore.Probe> probes = _net.Results();
            bool healthy = false;
            for (int i = 0; i < _list.Relays.Count; i++)
            {
                RelayCore.Probe ph;
                if (probes.TryGetValue(_list.Relays[i].Id, out ph) && ph.Replied && ph.UpstreamOk && ph.Accepting && !ph.Draining) healthy = true;
            }
            if (!healthy) return;
            _legacyReturnAtMs = now;
            Note("leave legacy", "idle and a relay is healthy");
            Say("going back from the legacy host to a relay");
            ForceReconnect(master);
        }

        private static void Stats(long now)
        {
            // The first call counts zero time. Link time and standby-covered link time grow by the
            // time between ticks, and Report turns them into standby_cover.
            if (_statAt == 0) _statAt = now;
            long dt = now - _statAt;
            _statAt = now;
            if (_linkUp)
            {
                LinkMsTotal += dt;
                if (_sb != null && _sbSeen) StandbyMsTotal += dt;
            }
        }

        private static void SampleLink(object master, long now)
        {
            // The link counts as up only when the master is linked and has a peer. Below, only a
            // change of state, or the very first sample, does any work.
            bool up = Standby.Linked(master) && Standby.Peer(master) != null;
            if (up) _lastUpMs = now;
            if (up == _linkUp && _linkSeen) return;
            bool first = !_linkSeen;
            _linkSeen = true;
            _linkUp = up;
            if (up)
            {
                // Coming up ends the attempt chain, resets the circle and the Cold guard, and
                // clears the down time and plate. It also clears the target's failure streak and
                // restores the short down-time value and manager tuning.
                _connectedAtMs = now;
                _planActive = false;
                _planIndex = 0;
                _circle = 0;
                _coldHandled = false;
                _downSinceMs = 0;
                _plateOn = false;
                if (_target != null) FailStreak.Remove(_target.Id);
                // A resend already scheduled by On255 or Promote is kept; otherwise replay starts
                // 1.5 s after the link comes up.
                if (_resendAtMs == 0) _resendAtMs = now + 1500;
                _cbqWanted = 0.1f;
                ApplyManagerTune(master);
                Note("link up", _target == null ? "legacy" : _target.Id);
                if (!first) Say("link up through " + (_target == null ? "the legacy host" : _target.Id));
            }
            else
            {
                _downSinceMs = now;
                _resumeDeadlineMs = 0;
                // The first sample is not counted as a cold start and does not add to the flap
                // count.
                if (!first) ColdStarts++;
                long age = now - _connectedAtMs;
                _flap = age < 10000 && !first ? _flap + 1 : 0;
                // Flap 1, 2 and 3 give 2, 4 and 8. Flap 4 or more gives 1 << 4 = 16, which is
                // capped at 10.
                _cbqWanted = _flap == 0 ? 0.1f : Math.Min(10, 1 << Math.Min(_flap, 4));
                // An earlier failure time, for example one set by Promote, is kept until
                // ManageResume clears it after resending.
                if (_failAtMs == 0) _failAtMs = LastGoodPong(now);
                object peer = Standby.Peer(master);
                Note("link down", "up for " + (age / 1000) + " s" + (Standby.Linked(master) ? ", linked" : ", unlinked") +
                    (peer == null ? ", no peer" : (Standby.PeerConnected(peer) ? ", peer connected" : ", peer not connected")));
            }
        }

        private static long LastGoodPong(long now)
        {
            // Falls back to now when there is no primary channel or no pong has been seen, which
            // the negative SinceLastPongMs shows. For example, at now 50000 with a pong 800 ms
            // ago, the result is 49200.
            if (_pchan == null) return now;
            ChanView v = _pchan.Snapshot(_net, now, -1);
            return v.SinceLastPongMs >= 0 ? now - v.SinceLastPongMs : now;
        }

        private static void ManageCbq(object master)
        {
            // While linked the value is pinned at 0.1. SetCbq is called only when the wanted value
            // changes.
            float want = _linkUp ? 0.1f : _cbqWanted;
            if (want == _cbqSet) return;
            _cbqSet = want;
            Standby.SetCbq(master, want);
        }

        // The timeout the reader actually enforces: the list's value when it
        // sets one, otherwise tighter once the primary has answered twice, and
        // held at the stall timeout for a while after a stall was seen.
        // Callers re-apply on change, so the number here must come out
        // identical every time for identical inputs.
        private static int EffectiveTimeoutMs()
        {
            // Example: with no timeout in the list and two pongs seen, the base is 3000. A stall
            // seen 2 s ago lifts it to max(3000, 10000) = 10000, and after 5 s it drops back to
            // 3000.
            int baseMs = _list.Tune.TimeoutSet ? _list.Tune.TimeoutMs : (_pchan != null && _pchan.PongCount >= 2) ? 3000 : 5000;
            if (_stallSeenMs != 0 && Now() - _stallSeenMs < StallHoldMs) return Math.Max(baseMs, StallTimeoutMs);
            return baseMs;
        }

        private static void ApplyManagerTune(object master)
        {
            // Does nothing without standby support or a manager. _timeoutApplied is updated only
            // when the tuning was actually written.
            if (!Standby.StandbyReady) return;
            object mgr = Standby.Manager(master);
            if (mgr == null) return;
            int timeoutMs = EffectiveTimeoutMs();
            Standby.Tune(mgr, 1000, timeoutMs);
            _timeoutApplied = timeoutMs;
        }

        private static void Deactivate(object master)
        {
            Say("off, back to the stock client");
            // Puts stock values back (10 for SetCbq and a 5000 ms manager timeout), resets _cbqSet
            // so a later activation writes again, and drops the channels, plan, queued resume and
            // send memory.
            Standby.SetCbq(master, 10f);
            _cbqSet = -1;
            object mgr = Standby.Manager(master);
            if (mgr != null && Standby.StandbyReady) Standby.Tune(mgr, 1000, 5000);
            _timeoutApplied = -1;
            _resumeDeadlineMs = 0;
            CloseStandby("deactivated", false);
            if (_pchan != null) _net.Close(_pchan);
            _pchan = null;
            _target = null;
            _planActive = false;
            _plateOn = false;
            _pendingResume = 0;
            Mem.Clear();
        }

        // Send stock off to rebuild the connection with a fresh plan.
        private static void ForceReconnect(object master)
        {
            // Does nothing while stock is already connecting. Otherwise it marks the master
            // unlinked and sets both values to 0.1. The next Key call then starts a new plan chain
            // without counting a failure against the current target, because _planActive is false.
            if (Standby.Connecting(master)) return;
            Standby.SetLinked(master, false);
            Standby.SetCbq(master, 0.1f);
            Standby.SetCbp(master, 0.1f);
            _cbqSet = 0.1f;
            _cbqWanted = 0.1f;
            _planActive = false;
            _circle = 0;
        }

        // ------------------------------------------------------------- the brain

        private static void Decide(object master, long now)
        {
            // Works only when there is a primary control channel. The connected age in the
            // snapshot is -1 while the link is down, and a standby snapshot is taken only if one
            // is open.
            if (_pchan == null) return;
            ChanView pv = _pchan.Snapshot(_net, now, _linkUp ? now - _connectedAtMs : -1);
            ChanView bv = null;
            if (_sb != null) bv = _sb.Chan.Snapshot(_net, now, _sbSeen ? now - _sbConnectedAt : -1);

            string stall = Brain.DeadReason(pv, now);
            // A "no_pong" stall does not raise the hold timeout.
            if (stall != null && stall != "no_pong") _stallSeenMs = now; // a stall holds the longer timeout for a while

            // The upstream-down rule needs a standby that is already up; without
            // one, wait while any other relay may still report a working
            // upstream, and go once every freshly probed relay says the same
            // thing. The probe has to have finished since the upstream went
            // bad — one that is still running or that predates it says
            // nothing about now.
            bool othersDown = false;
            if (bv == null && pv.Last != null && !pv.Last.UpstreamOk && pv.PongsSeen >= 2)
            {
                // The wait returns before the brain is asked. While this holds, the tick makes no
                // promotion or cold decision until a probe finishes after _upBadSince.
                if (_upBadSince == 0) _upBadSince = now;
                long fin = _net.ProbeFinishedMs;
                if (_net.ProbeRunning || fin < _upBadSince)
                {
                    if (!_net.ProbeRunning) { _net.StartProbe(_list.Relays, 400); _lastProbeMs = now; }
                    return;
                }
                othersDown = OthersUpstreamDown(_upBadSince);
            }
            else _upBadSince = 0;

            RelayDecision d = Brain.Decide(now, pv, bv, _linkUp, othersDown);
            // The brain's request for a standby ping is taken every tick, even when there is no
            // standby to ping.
            if (Brain.TakeStandbyPingRequest() && _sb != null) _net.PingNow(_sb.Chan);
            switch (d.Act)
            {
                case RelayAct.Promote:
                case RelayAct.Planned:
                    Promote(master, now, d);
                    break;
                case RelayAct.Cold:
                    // One cold reconnect per down episode: the guard resets only when SampleLink
                    // sees the link up.
                    if (_coldHandled) break;
                    _coldHandled = true;
                    // The primary is penalised only while linked, and the reconnect is forced only
                    // while linked.
                    if (d.PenalizePrimary && _linkUp) Penalize(_pchan.Id, now);
                    Note("cold", d.Why);
                    if (_linkUp) { Say("cold reconnect: " + d.Why); ForceReconnect(master); }
                    break;
                case RelayAct.RebuildStandby:
                    Note("standby bad", d.Why);
                    // The standby's relay is penalised only when the reason is exactly "no_pong".
                    if (_sb != null) CloseStandby(d.Why, d.Why == "no_pong");
                    break;
                case RelayAct.Widen:
                    Note("widen", d.Why);
                    _net.StartProbe(_list.Relays, 400);
                    _lastProbeMs = now;
                    break;
                case RelayAct.Wait: case RelayAct.NetDown:
                    Note(d.Act == RelayAct.Wait ? "wait" : "net down", d.Why); break;
            }
        }

        private static bool OthersUpstreamDown(long since)
        {
            Dictionary<string, RelayCore.Probe> probes = _net.Results();
            int fresh = 0;
            for (int i = 0; i < _list.Relays.Count; i++)
            {
                RelayInfo r = _list.Relays[i];
                // Skips the current target. Only relays whose probe replied at or after `since`
                // count. Example: R2 fresh and down plus R3 stale and OK gives true, because R3 is
                // ignored. Any fresh relay with upstream OK gives false, and having no fresh relay
                // at all also gives false.
                if (_target != null && r.Id == _target.Id) continue;
                RelayCore.Probe ph;
                if (probes.TryGetValue(r.Id, out ph) && ph.Replied && ph.AtMs >= since)
                {
                    fresh++;
                    if (ph.UpstreamOk) return false;
                }
            }
            return fresh > 0;
        }

        // ------------------------------------------------------------- standby

        private static void CloseStandby(string why, bool penalize)
        {
            if (_sb == null) return;
            Note("standby closed", why);
            // Closes both the standby's control channel and its connection. Every close waits at
            // least 3 s before the next open.
            if (penalize && _sb.Relay != null) Penalize(_sb.Relay.Id, Now());
            if (_sb.Chan != null) _net.Close(_sb.Chan);
            Standby.Close(_sb);
            _sb = null;
            _sbSeen = false;
            _sbNextTryMs = Now() + 3000;
        }

        private static void StandbyBroke(RelayInfo relay, string why, long now)
        {
            CloseStandby(why, false);
            _sbFails++;
            // Backoff on failures in a row: 1 gives 3000, 2 gives 6000, 3 gives 12000 and 4 gives
            // 24000. From 5 on, 48000 is capped at 30000. A larger probe retry hint replaces the
            // backoff, and up to 999 ms of jitter is added.
            long wait = Math.Min(30000, 3000L << Math.Min(_sbFails - 1, 4));
            if (relay != null)
            {
                NoteFailure(relay, now, 3);
                RelayCore.Probe ph;
                if (_net.Results().TryGetValue(relay.Id, out ph) && ph.RetryAfterMs > wait) wait = ph.RetryAfterMs;
            }
            _sbNextTryMs = now + wait + Rng.Next(0, 1000);
        }

        private static void ManageStandby(object master, long now)
        {
            // An open standby is drained once a second. It counts as up the first time it reports
            // connected, and it fails if it is not connected 3 s after opening. A standby that was
            // up and drops also fails, and one keyed to an old epoch is closed. In every case the
            // method returns, so a replacement opens on a later tick.
            if (!Standby.StandbyReady) return;
            if (_sb != null)
            {
                if (now - _sbDrainedMs >= 1000) { _sbDrainedMs = now; Standby.Drain(_sb); }
                bool alive = Standby.Connected(_sb);
                if (!_sbSeen)
                {
                    if (alive)
                    {
                        _sbSeen = true;
                        _sbConnectedAt = now;
                        _sbFails = 0;
                        FailStreak.Remove(_sb.Relay.Id);
                        StandbyOpened++;
                        Note("standby up", _sb.Relay.Id);
                    }
                    else if (now - _sb.OpenedMs > 3000)
                    {
                        StandbyFailed++;
                        StandbyBroke(_sb.Relay, "not connected in 3 s", now);
                    }
                }
                else if (!alive)
                {
                    StandbyFailed++;
                    StandbyBroke(_sb.Relay, "connection lost", now);
                }
                else if (_sb.KeyEpoch != Seq.Epoch)
                {
                    CloseStandby("epoch changed", false);
                }
                return;
            }
            // A new standby needs the link up through a relay with no attempt chain running, and
            // the retry time passed. The brain's permission and a known non-zero epoch are also
            // required. A stale probe only starts a new probe, and the standby waits for a later
            // tick.
            if (!_linkUp || _pchan == null || _planActive || _target == null) return;
            if (now < _sbNextTryMs) return;
            if (!Brain.MayOpenStandby(now, now - _connectedAtMs, Seq.Capable) || Seq.Epoch == 0) return;
            if (_net.ProbeAgeMs > ProbeEveryMs && !_net.ProbeRunning)
            {
                _net.StartProbe(_list.Relays, 400);
                _lastProbeMs = now;
                return;
            }
            long uid = Uid();
            // The current target is excluded from the ranking. With nothing ranked, the next try
            // is 5 s away.
            List<RelayInfo> ranked = RelayCore.RankStandby(uid, _list.Relays, _net.Results(), Penalty, now, 30, _target.Id);
            if (ranked.Count == 0) { _sbNextTryMs = now + 5000; return; }
            RelayInfo pick = ranked[0];
            string token = Token();
            // An empty token returns without pushing _sbNextTryMs, so the next tick tries again.
            if (string.IsNullOrEmpty(token)) return;
            byte[] nonce = RelayCore.RandomBytes(8);
            long ts = _net.Clock.Correct(RelayCore.UnixNow());
            // The 'S' key carries the current epoch. ManageStandby compares it with conn.KeyEpoch
            // later to spot an epoch change.
            string key = RelayCore.BuildKey(uid, pick.Id, 'S', ts, RelayCore.Hex(nonce), RelayCore.EpochText(Seq.Epoch), _mac, _md5, token);
            Brain.NoteStandbyTry(now);
            string why;
            StandbyConn conn = Standby.Open(pick, key, _list.Tune.StandbyPingMs, _list.Tune.StandbyTimeoutMs, out why);
            if (conn == null)
            {
                StandbyFailed++;
                _sbFails++;
                NoteFailure(pick, now, 3);
                _sbNextTryMs = now + 3000;
                Warn("standby through " + pick.Id + " did not open: " + why);
                return;
            }
            conn.Nonce8 = nonce;
            conn.KeyEpoch = Seq.Epoch;
            // The standby's control channel uses the key's nonce and the standby ping interval.
            // Promote later switches it to the primary interval.
            conn.Chan = _net.Open(pick.Id, new IPEndPoint(IPAddress.Parse(pick.Ip), pick.Port), true, _list.Tune.CtlStandbyMs, nonce);
            _sb = conn;
            _sbSeen = false;
            Note("standby opening", pick.Id);
        }

        // --------------------------------------------------------------- promote

        private static void Promote(object master, long now, RelayDecision d)
        {
            // Promotes only a standby that was seen up and is still connected, and only while
            // stock is not mid-connect. The reason code is 3 for a planned promotion, 2 when Why
            // contains "upstream", and 1 otherwise.
            if (_sb == null || !_sbSeen || Standby.Connecting(master) || !Standby.Connected(_sb)) return;
            int reason = d.Act == RelayAct.Planned ? 3 : (d.Why != null && d.Why.IndexOf("upstream", StringComparison.Ordinal) >= 0 ? 2 : 1);
            // The last sequence number, epoch and good-pong time are captured before the swap,
            // because the resume request must describe the link being left.
            int last = Seq.LastSeq;
            int epoch = Seq.Epoch;
            RelayChan oldChan = _pchan;
            long goodPongAt = LastGoodPong(now);
            StandbyConn promote = _sb;
            // If the promotion throws, only the standby is dropped and the old primary stays in
            // place. On success, the real tuning comes back 2.5 s later through Tick.
            try { Standby.Promote(master, promote, 1000, Math.Max(Standby.TimeoutMs(promote.Gx), EffectiveTimeoutMs())); _tuneAtMs = now + 2500; }
            catch (Exception ex) { Warn("the standby could not be promoted: " + ex.GetType().Name + ": " + ex.Message); CloseStandby("promotion failed", false); return; }
            // The promoted channel takes over as primary with its own nonce and relay. The old
            // primary channel is then closed, with a penalty if the decision asks for one.
            _pchan = promote.Chan;
            _pchan.Standby = false;
            _pchan.IntervalMs = _list.Tune.CtlPrimaryMs;
            _target = promote.Relay;
            _connectedAtMs = now;
            _pNonce = promote.Nonce8;
            _keyEpoch = epoch;
            _sb = null;
            _sbSeen = false;
            _sbNextTryMs = now + 3000;
            if (oldChan != null)
            {
                if (d.PenalizePrimary) Penalize(oldChan.Id, now);
                _net.Close(oldChan);
            }
            _failAtMs = goodPongAt;
            _resendAtMs = now + 1500;
            Brain.NotePromoted(now);
            Promotions++;
            SendResume(master, epoch, last, reason);
            // The answer deadline is armed only when Seq reports the server as capable. Otherwise
            // the resume is sent once without a follow-up.
            if (Seq.Capable)
            {
                _resumeDeadlineMs = now + ResumeAnswerMs;
                _resumeTries = 0;
                _resumeReason = reason;
            }
            Note("promoted", d.Why + " -> " + promote.Relay.Id + " last_seq " + last);
            Say("the standby through " + promote.Relay.Id + " is the connection now (" + d.Why + ")");
        }

        private static void SendResume(object master, int epoch, int last, int reason)
        {
            var r = new Hashtable();
            // Key 1 is always 1, and then come the epoch, the last sequence number and the reason
            // code. It goes out as code 250, which OnSend skips.
            r[1] = 1;
            r[2] = epoch;
            r[3] = last;
            r[4] = reason;
            Standby.SendStock(master, 250, r);
            ResumesSent++;
        }

        // ask again if the first answer never came, then go cold
        private static void ManageResume(object master, long now)
        {
            if (!_linkUp) return;
            // Example: a promotion at 10000 sets the deadline to 12000. With no 255 by then, the
            // request is sent again with the current Seq values and the deadline moves to 14000. A
            // second miss forces a cold reconnect.
            if (_resumeDeadlineMs != 0 && now >= _resumeDeadlineMs)
            {
                if (_resumeTries == 0)
                {
                    _resumeTries = 1;
                    _resumeDeadlineMs = now + ResumeAnswerMs;
                    ResumeRetries++;
                    SendResume(master, Seq.Epoch, Seq.LastSeq, _resumeReason);
                    Note("resume", "no answer, asked again, last_seq " + Seq.LastSeq);
                }
                else
                {
                    _resumeDeadlineMs = 0;
                    Note("resume", "no answer twice, cold");
                    Say("the server did not answer the resume, reconnecting");
                    ForceReconnect(master);
                }
            }
            if (_pendingResume != 0)
            {
                int code = _pendingResume;
                _pendingResume = 0;
                _resendAtMs = now + 1500;
                // A queued resume measures its resend window from the down time when no failure
                // time is set.
                _failAtMs = _failAtMs == 0 ? _downSinceMs : _failAtMs;
                SendResume(master, Seq.Epoch, Seq.LastSeq, code);
                Note("resume", "cold, last_seq " + Seq.LastSeq);
            }
            if (_resendAtMs != 0 && now >= _resendAtMs)
            {
                _resendAtMs = 0;
                // The memory picks entries relative to the failure time, or now if there is none,
                // with the 1500 window. Each entry is sent as a clone, so the stored Data is never
                // changed by stock.
                List<SendMemory.Entry> items = Mem.TakeResend(now, _failAtMs == 0 ? now : _failAtMs, 1500);
                Note("resend", items.Count + " of " + Mem.Count + " remembered");
                _resending = true;
                try
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        Standby.SendStock(master, items[i].Code, (Hashtable)items[i].Data.Clone());
                        Resent++;
                    }
                }
                finally { _resending = false; }
                // Clearing the failure time here lets the next failure record its own starting
                // point.
                _failAtMs = 0;
            }
        }

        // ------------------------------------------------------------------ plate

        // The plate is lit while the link has been down longer than the
        // configured delay and the game wants a link, and goes off the moment
        // anything connects; its button goes through Retry.
        private static void UpdatePlate(object master, long now)
        {
            // Example with PlateAfterS 5: a link down for 6 s while the game wants a link lights
            // the plate. PlateShown counts each change from off to on.
            bool shouldShow = !_linkUp && _downSinceMs != 0 && Standby.WantsLink(master) &&
                !(now - _downSinceMs < _list.Tune.PlateAfterS * 1000);
            if (shouldShow && !_plateOn) PlateShown++;
            _plateOn = shouldShow;
        }

        // with the relay off for this account, the plate follows the stock
        // link state
        private static void PlainPlate(object master, long now)
        {
            // Keeps its own down time, because _downSinceMs is not updated while the relay is
            // inactive.
            bool up = Standby.Linked(master) && Standby.Peer(master) != null;
            if (up) { _plainDownSince = 0; _plateOn = false; return; }
            if (_plainDownSince == 0) _plainDownSince = now;
            bool shouldShow = Standby.WantsLink(master) &&
                !(now - _plainDownSince < RelayList.Current.Tune.PlateAfterS * 1000);
            if (shouldShow && !_plateOn) PlateShown++;
            _plateOn = shouldShow;
        }

        /// <summary>
        /// _plateBroken is set by any exception while drawing or reading input, and it keeps the
        /// plate off for the rest of the session.
        /// </summary>
        private static bool PlateUp() { return _inited && !_dead && _plateOn && !_plateBroken; }

        public static bool MenuBar()
        {
            try
            {
                // Drawing the menu bar can trigger the one-time start here; MenuBarInput does not.
                EnsureStarted();
                if (!PlateUp()) return false;
                PlateBand.Text = PlateText; PlateBand.Button = PlateButton;
                Plaque.DrawBand(PlateBand);
                return true;
            }
            catch (Exception ex) { _plateBroken = true; Warn("the plate could not be drawn: " + ex.Message); return false; }
        }

        public static bool MenuBarInput()
        {
            try
            {
                if (!PlateUp()) return false;
                PlateBand.Text = PlateText; PlateBand.Button = PlateButton;
                if (Plaque.BandInput(PlateBand)) Retry();
                return true;
            }
            catch (Exception ex) { _plateBroken = true; Warn("the plate could not take input: " + ex.Message); return false; }
        }

        private static void EnsureStarted()
        {
            if (!_inited && !_dead) Ready();
        }

        // The plate's button: start over. Clears the penalties, probes again
        // and asks for an immediate reconnect. Rate limited, because a
        // button is the kind of thing that gets held down.
        public static void Retry()
        {
            long now = Now();
            // The 5 s throttle starts before any early return, so even an ignored press blocks the
            // button for 5 s.
            if (now - _retryAtMs < 5000) return;
            _retryAtMs = now;
            try
            {
                object master = Standby.Master();
                if (master == null) return;
                // With the relay inactive, an unlinked master that is not connecting gets its
                // SetCbp value set to its current Cbq value.
                if (!_wasActive)
                {
                    if (!Standby.Linked(master))
                    {
                        if (!Standby.Connecting(master)) Standby.SetCbp(master, Standby.Cbq(master));
                        Note("retry", "plate button, stock client");
                    }
                    return;
                }
                // Does nothing while the link is up. Otherwise it forgives every penalty, probes,
                // and starts a new plan chain from circle 0.
                if (_linkUp) return;
                Penalty.Clear();
                _net.StartProbe(_list.Relays, 400);
                _lastProbeMs = now;
                if (!Standby.Connecting(master))
                {
                    Standby.SetCbq(master, 0.1f);
                    Standby.SetCbp(master, 0.1f);
                    _cbqSet = 0.1f;
                    _cbqWanted = 0.1f;
                }
                _planActive = false;
                _circle = 0;
                Note("retry", "plate button");
            }
            catch (Exception ex) { Warn("retry: " + ex.Message); }
        }

        // ------------------------------------------------------- report / command

        private static string Ago(long at) { return ((Now() - at) / 1000.0).ToString("0.0") + " s ago"; }

        // The last few decisions, oldest first.
        public static string RingText(int count)
        {
            var sb = new System.Text.StringBuilder();
            int n = Math.Min(count, _ringCount);
            for (int i = n; i >= 1; i--)
            {
                // The double modulo turns a negative remainder into a valid slot. For example,
                // with _ringNext 3 and n 5, i = 5 gives (-2 % 64 + 64) % 64 = 62, followed by 63,
                // 0, 1 and 2, oldest first.
                int idx = ((_ringNext - i) % RingSize + RingSize) % RingSize;
                sb.Append("\n  ").Append(Ago(Ring[idx].At)).Append("  ").Append(Ring[idx].Event).Append(": ").Append(Ring[idx].Why);
            }
            return sb.ToString();
        }

        public static string Report()
        {
            var sb = new System.Text.StringBuilder("relay: ");
            // Dead or not started returns a one-line answer early. Otherwise it prints the link,
            // primary, standby, sequence state, counters and the list report.
            if (_dead) return "relay: OFF for this session (" + (Standby.Problem ?? "start failed") + ")";
            if (!_inited) return "relay: not started yet (no connect attempt seen); " + RelayList.Report();
            sb.Append(_wasActive ? "on" : (_forcedOff ? "off by command" : "off for this account"));
            sb.Append(" link=").Append(_linkUp ? "up" : "down").Append(" primary=").Append(_target == null ? "legacy" : _target.Id);
            if (_pchan != null)
            {
                ChanView pv = _pchan.Snapshot(_net, Now(), _linkUp ? Now() - _connectedAtMs : -1);
                sb.Append(" (pongs ").Append(pv.PongsSeen).Append(", last ").Append(pv.SinceLastPongMs).Append(" ms ago");
                if (pv.Last != null) sb.Append(", upstream ").Append(pv.Last.UpstreamOk ? "ok" : "DOWN")
                    .Append(", session ").Append(pv.Last.SessionKnown ? "known" : "UNKNOWN").Append(", up_age ").Append(pv.Last.SessionUpAgeMs)
                    .Append(", client_age ").Append(pv.Last.SessionClientAgeMs);
                sb.Append(")");
            }
            sb.Append(" standby=").Append(_sb == null ? "none" : (_sb.Relay.Id + (_sbSeen ? " up" : " opening")));
            if (!Standby.StandbyReady) sb.Append(" [standby unavailable: ").Append(Standby.Problem ?? Standby.StandbyProblem).Append("]");
            sb.Append("\n  epoch=").Append(RelayCore.EpochText(Seq.Epoch)).Append(" last_seq=").Append(Seq.LastSeq)
                .Append(" proto=").Append(Seq.Proto);
            sb.Append(" promotions=").Append(Promotions).Append(" cold=").Append(ColdStarts).Append(" plate=").Append(PlateShown)
                .Append(" legacy_attempts=").Append(LegacyAttempts);
            sb.Append(" standby_opened=").Append(StandbyOpened).Append(" standby_failed=").Append(StandbyFailed)
                .Append(" resumes=").Append(ResumesSent).Append(" resume_retries=").Append(ResumeRetries).Append(" resent=").Append(Resent);
            sb.Append(" longest_gap_ms=").Append(LongestGapMs);
            // Integer percentage: 30000 ms of standby cover over 120000 ms linked prints 25%.
            if (LinkMsTotal > 0) sb.Append(" standby_cover=").Append(StandbyMsTotal * 100 / LinkMsTotal).Append("%");
            if (_net != null) sb.Append(" clock_offset_s=").Append(_net.Clock.Known ? _net.Clock.Offset.ToString() : "?");
            sb.Append("\n  ").Append(RelayList.Report());
            return sb.ToString();
        }

        public static bool Command(object[] args)
        {
            // The subcommand is args[1], trimmed and lower-cased, and every path returns false.
            string sub = args.Length > 1 && args[1] != null ? args[1].ToString().Trim().ToLowerInvariant() : "";
            try
            {
                // "probe" blocks for up to 600 ms and logs each relay. Before start, or after a
                // failed start, it falls through to the plain report.
                if (sub == "probe" && _inited && !_dead)
                {
                    _net.StartProbe(_list.Relays, 400);
                    _lastProbeMs = Now();
                    _net.WaitProbe(600);
                    var sb = new System.Text.StringBuilder("relay probe:");
                    foreach (KeyValuePair<string, RelayCore.Probe> kv in _net.Results())
                        sb.Append("\n  ").Append(kv.Key).Append(kv.Value.Replied
                            ? (" rtt " + kv.Value.RttMs + " ms, upstream " + (kv.Value.UpstreamOk ? "ok" : "DOWN") + ", load " + kv.Value.Load)
                            : " no answer");
                    Debug.Log(sb.ToString());
                    return false;
                }
                // "off" lasts until "on" or a restart. The next Tick sees Active false and
                // deactivates.
                if (sub == "off")
                {
                    _forcedOff = true;
                    Debug.Log("[CCNetcode] relay: off until the game restarts");
                    return false;
                }
                if (sub == "on")
                {
                    _forcedOff = false;
                    Debug.Log("[CCNetcode] relay: on again (when the list says so)");
                    return false;
                }
                if (sub == "ring")
                {
                    Debug.Log("[CCNetcode] relay: decisions:" + RingText(RingSize));
                    return false;
                }
                if (sub == "selfcheck")
                {
                    Debug.Log("[CCNetcode] relay: two managers and a readonly write: " + Standby.SelfCheck());
                    return false;
                }
                if (sub == "cold" || sub == "promote")
                {
                    object master = Standby.Master();
                    // "cold" and "promote" need an active account. "promote" goes through Promote
                    // as a planned action, which penalises nothing.
                    if (master == null || !_wasActive) { Debug.Log("[CCNetcode] relay: not active"); return false; }
                    if (sub == "cold") { ForceReconnect(master); Note("cold", "console"); }
                    else if (_sb == null || !_sbSeen) Debug.Log("[CCNetcode] relay: no standby up");
                    else Promote(master, Now(), new RelayDecision(RelayAct.Planned, "console", false));
                    return false;
                }
            }
            catch (Exception ex) { Debug.Log("[CCNetcode] relay: " + sub + ": " + ex.Message); return false; }
            // Anything not matched above, including an empty subcommand, logs the report with the
            // last six decisions.
            Debug.Log("[CCNetcode] " + Report() + "\n  decisions:" + RingText(6));
            return false;
        }

        internal static void Shutdown()
        {
            // Closes the standby and stops the network layer, swallowing any error.
            try { if (_sb != null) Standby.Close(_sb); _sb = null; if (_net != null) _net.Stop(); }
            catch (Exception) { }
        }

        /// <summary>
        /// These read-only accessors expose internal state to tests.
        /// </summary>
        internal static RelayNet NetForTest { get { return _net; } }
        internal static SeqTracker SeqForTest { get { return Seq; } }
        internal static RelayBrain BrainForTest { get { return Brain; } }
        internal static bool LinkUpForTest { get { return _linkUp; } }
        internal static bool StandbyUpForTest { get { return _sb != null && _sbSeen; } }
        internal static string TargetForTest { get { return _target == null ? "legacy" : _target.Id; } }
        internal static bool PlateForTest { get { return PlateUp(); } }
    }
}

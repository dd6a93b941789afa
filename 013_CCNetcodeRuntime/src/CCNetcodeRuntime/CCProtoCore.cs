/*
 * Holds a relay list and its tuning values, and provides the byte-level and ranking helpers used
 * to pick a UDP relay and talk to it. RelayListData decides whether a uid falls into the relay
 * rollout (off, on, or canary by explicit list or hash bucket). RelayTune.Apply overwrites
 * defaults with clamped numbers from a key/value map. RelayCore builds the signed key text, writes
 * 64-byte pings and reads 40-byte pongs into Pong. Probe samples, keyed by relay Id, feed
 * RankPrimary and RankStandby, which both order relays by health, penalty, RTT window and a
 * per-uid hash. ClockSync keeps a median of recent pong-versus-local time offsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CCNetcodeRuntime {

    // 중계 순수 코어(암호·정렬·시계 추정) — CCNetcodeState.cs 에서 분리.

    /// <summary>중계 목록. 값만 담아 여러 번 읽히는 구조물.</summary>
    public sealed class RelayListData {
        /// <summary>
        /// IsMine recognizes only the Mode strings "off", "on" and "canary"; any other value acts
        /// like "off".
        /// </summary>
        public string Schema = "", Aud = "", Mode = "off";
        public long Iat, Exp;
        public System.Collections.Generic.List<long> CanaryUids = new System.Collections.Generic.List<long>();
        public int CanaryPercent;
        public System.Collections.Generic.List<RelayInfo> Relays = new System.Collections.Generic.List<RelayInfo>();
        public bool Legacy = true;
        public RelayTune Tune = new RelayTune();

        /// <summary>
        /// A positive uid in canary mode is included when it is in CanaryUids, or when its hash
        /// bucket Fnv1a("canary|"+uid) % 100, a number from 0 to 99, is below CanaryPercent. With a
        /// percent of 0 only listed uids qualify; with 100 every bucket qualifies.
        /// </summary>
        public bool IsMine(long uid) {
            if (uid <= 0 || Mode == "off") return false;
            if (Mode == "on") return true;
            if (Mode != "canary") return false;
            if (CanaryUids.Contains(uid)) return true;
            return CanaryPercent > 0 && (RelayCore.Fnv1a("canary|" + uid.ToString(CultureInfo.InvariantCulture)) % 100u) < (uint)CanaryPercent;
        }

        /// <summary>
        /// Linear scan by exact Id; if Ids repeat the first match wins, and an unknown Id gives
        /// null.
        /// </summary>
        public RelayInfo Find(string id) {
            for (int i = 0; i < Relays.Count; i++) if (Relays[i].Id == id) return Relays[i];
            return null;
        }
    }

    /// <summary>중계기 pong.</summary>
    public sealed class Pong {
        public byte Flags;
        /// <summary>
        /// Both arrays are 8 bytes long, matching the 8-byte token and cookie slots in the ping and
        /// pong frames.
        /// </summary>
        public byte[] Token = new byte[8];
        public byte[] Cookie = new byte[8];
        /// <summary>
        /// 65535 is the largest value any two-byte big-endian field read by ParsePong can hold.
        /// </summary>
        public const int None = 65535;
        public int Load, RetryAfterMs, SessionUpAgeMs, RelayUpAgeMs, SessionClientAgeMs;
        public int Version;
        public uint UptimeS, UnixTime;
        /// <summary>
        /// These six properties read bits 0 through 5 of the flags byte, which ParsePong takes from
        /// pong offset 3.
        /// </summary>
        public bool Accepting { get { return (Flags & 1) != 0; } }
        public bool UpstreamOk { get { return (Flags & 2) != 0; } }
        public bool Draining { get { return (Flags & 4) != 0; } }
        public bool SessionKnown { get { return (Flags & 8) != 0; } }
        public bool CookieOk { get { return (Flags & 16) != 0; } }
        public bool HardCookie { get { return (Flags & 32) != 0; } }

        /// <summary>
        /// MemberwiseClone alone would leave the copy sharing the Token and Cookie arrays, so both
        /// are cloned to make the copy independent.
        /// </summary>
        public Pong Copy() {
            Pong p = (Pong)MemberwiseClone();
            p.Token = (byte[])Token.Clone();
            p.Cookie = (byte[])Cookie.Clone();
            return p;
        }
    }

    public sealed class RelayInfo {
        public string Id = "", Ip = "";
        /// <summary>
        /// The default port equals RelayCore.DefaultPort.
        /// </summary>
        public int Port = 52550, Weight = 100;
        public string Grp = "";
        /// <summary>
        /// Spare relays are skipped by both RankPrimary and RankStandby.
        /// </summary>
        public bool Spare;
    }

    /// <summary>중계 목록이 내려주는 조정값. 각 값은 허용 범위로 잘린다.</summary>
    public sealed class RelayTune {
        public bool Standby = true;   // 끄면 우리 쪽이 standby 중계를 두지 않는다
        public int CtlPrimaryMs = 250, CtlStandbyMs = 500, DeadMs = 800, UpBadMs = 700;
        public bool TimeoutSet;
        public int GraceS = 4, PlateAfterS = 4, TimeoutMs = 5000;
        public int StandbyPingMs = 5000, StandbyTimeoutMs = 16000;

        /// <summary>
        /// The value is a long so that large doubles cast from the tune map cannot overflow int
        /// before clamping; for example Clamp(100, 150, 1000) gives 150 and Clamp(5000000000, 150,
        /// 1000) gives 1000.
        /// </summary>
        public static int Clamp(long value, int lo, int hi) { return value < lo ? lo : (value > hi ? hi : (int)value); }
        /// <summary>
        /// Only keys that are present with a double value change anything; missing or non-numeric
        /// keys keep the current value, and a null map does nothing. The double-to-long cast
        /// truncates toward zero, so 249.9 becomes 249 before clamping.
        /// </summary>
        public void Apply(System.Collections.Generic.Dictionary<string, object> tune) {
            if (tune == null) return;
            object v;
            // Any nonzero number turns standby on.
            if (tune.TryGetValue("standby", out v) && v is double) Standby = (double)v != 0;
            if (tune.TryGetValue("ctl_primary_ms", out v) && v is double) CtlPrimaryMs = Clamp((long)(double)v, 150, 1000);
            if (tune.TryGetValue("ctl_standby_ms", out v) && v is double) CtlStandbyMs = Clamp((long)(double)v, 250, 2000);
            if (tune.TryGetValue("dead_ms", out v) && v is double) DeadMs = Clamp((long)(double)v, 500, 3000);
            if (tune.TryGetValue("up_bad_ms", out v) && v is double) UpBadMs = Clamp((long)(double)v, 400, 3000);
            if (tune.TryGetValue("grace_s", out v) && v is double) GraceS = Clamp((long)(double)v, 1, 15);
            if (tune.TryGetValue("plate_after_s", out v) && v is double) PlateAfterS = Clamp((long)(double)v, 2, 30);
            // TimeoutSet only records that the key arrived; a value of 9000 is clamped to 5000 and
            // still sets the flag.
            if (tune.TryGetValue("timeout_ms", out v) && v is double) { TimeoutMs = Clamp((long)(double)v, 2000, 5000); TimeoutSet = true; }
            if (tune.TryGetValue("standby_ping_ms", out v) && v is double) StandbyPingMs = Clamp((long)(double)v, 2000, 10000);
            if (tune.TryGetValue("standby_timeout_ms", out v) && v is double) StandbyTimeoutMs = Clamp((long)(double)v, 8000, 30000);
        }
    }


    /// <summary>
    /// UDP 중계의 순수 코어. 여기는 유니티·소켓·전역 상태가 없다 — 바이트와 순서와 시간만 다룬다.
    /// </summary>
    public static class RelayCore {
        public const int DefaultPort = 52550;

        /// <summary>ping 패킷 길이.</summary>
        public const int PingLength = 64;
        public const int PongLength = 40;

        /// <summary>
        /// Byte 0 of every ping and pong; ParsePong rejects a frame whose first byte differs.
        /// </summary>
        public const byte Property = 31;    // PROPERTY_CODE
        public const byte TypePing = 1, TypePong = 2, FrameVersion = 1;

        public const int ResumeCode = 250;
        public const int SeqKey = 246;
        public const int EventConnected = 255;
        public const long PenaltyMs = 60000;

        /// <summary>
        /// Uses the monotonic Stopwatch counter rather than wall-clock time. Multiplying before
        /// dividing keeps millisecond resolution.
        /// </summary>
        public static long NowMs() { return System.Diagnostics.Stopwatch.GetTimestamp() * 1000L / Frequency; }
        static readonly long Frequency = System.Diagnostics.Stopwatch.Frequency;

        /// <summary>
        /// 32-bit FNV-1a with the standard offset basis and prime; the multiply wraps in uint. Each
        /// char is cast to byte, so only its low 8 bits are hashed.
        /// </summary>
        public static uint Fnv1a(string ascii) {
            uint h = 2166136261u;
            for (int i = 0; i < ascii.Length; i++) { h ^= (byte)ascii[i]; h *= 16777619u; }
            return h;
        }

        /// <summary>
        /// Lowercase, two characters per byte, high nibble first; a byte of 0xAB becomes "ab".
        /// </summary>
        public static string Hex(byte[] data, int start, int count) {
            char[] chars = new char[count * 2];
            for (int i = 0; i < count; i++) {
                int v = data[start + i];
                chars[i * 2] = "0123456789abcdef"[v >> 4];
                chars[i * 2 + 1] = "0123456789abcdef"[v & 15];
            }
            return new string(chars);
        }
        public static string Hex(byte[] data) { return Hex(data, 0, data.Length); }

        /// <summary>
        /// Returns null for a null or odd-length string or for any non-hex character, and accepts
        /// both cases, so "aB" becomes 0xAB. An empty string gives an empty array.
        /// </summary>
        public static byte[] FromHex(string hex) {
            if (hex == null || (hex.Length & 1) != 0) return null;
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++) {
                int hi = HexValue(hex[i * 2]), lo = HexValue(hex[i * 2 + 1]);
                if (hi < 0 || lo < 0) return null;
                result[i] = (byte)(hi * 16 + lo);
            }
            return result;
        }
        static int HexValue(char c) {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>base64url(패딩 없음). 문자표를 손으로 만들지 않고 base64에서 바꾼다.</summary>
        public static byte[] Base64Url(string text) {
            if (text == null) return null;
            string padded = text.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4) {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
                case 1: return null;    // 1 은 잘못된 길이
            }
            try { return Convert.FromBase64String(padded); }
            catch (FormatException) { return null; }
        }

        public static byte[] Sha256(byte[] data) {
            // A new hash object is created and disposed on every call, here and in Hmac.
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        public static byte[] Hmac(byte[] key, byte[] message) {
            using (HMACSHA256 hmac = new HMACSHA256(key)) return hmac.ComputeHash(message);
        }

        static byte[] Utf8(string s) { return System.Text.Encoding.UTF8.GetBytes(s); }

        /// <summary>token 그 자체가 아니라 SHA256(token) 을 HMAC 키로 쓴다.</summary>
        public static byte[] TokenHash(string token) { return Sha256(Utf8(token)); }

        /// <summary>epoch 표기. 0 은 "모름"이라 8자리 문자열로 적지 않는다.</summary>
        public static string EpochText(int epoch) {
            // The uint cast makes negative epochs print as their 32-bit pattern, so -1 becomes
            // "ffffffff" and 1 becomes "00000001", while 0 stays the single character "0".
            return epoch == 0 ? "0" : ((uint)epoch).ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 표준 키 텍스트. 순서·줄바꿈·소문자를 바꾸면 인증이 조용히 실패한다.
        /// </summary>
        public static string BuildKey(long uid, string relay, char role, long ts, string nonce16,
                                      string epoch, string mac, string md5, string token) {
            // 이 둘은 텍스트에 그대로 이어 붙으므로 파이프를 입구에서 막는다.
            mac = (mac ?? "").Replace('|', '_');
            md5 = (md5 ?? "").Replace('|', '_');
            // Invariant culture keeps uid and ts as plain digits whatever the current locale is.
            string uidText = uid.ToString(CultureInfo.InvariantCulture);
            string tsText = ts.ToString(CultureInfo.InvariantCulture);
            string roleText = role.ToString();
            // The signed text lists the fields in the order relay, role, uid, ts, nonce, epoch,
            // mac, md5, each on its own line after a fixed first line. The output string below
            // puts uid before relay, so anything checking it must rebuild this newline order, not
            // the pipe order.
            string plain = "cc-social-v1\n" + relay + "\n" + roleText + "\n" + uidText + "\n" +
                           tsText + "\n" + nonce16 + "\n" + epoch + "\n" + mac + "\n" + md5;
            // HMAC-SHA256 keyed by SHA256 of the UTF-8 token; only the first 16 of its 32 bytes
            // are kept, giving 32 hex characters at the end of the key.
            byte[] full = Hmac(TokenHash(token), Utf8(plain));
            return "CCP1|" + uidText + "|" + relay + "|" + roleText + "|" + tsText + "|" + nonce16 +
                   "|" + epoch + "|" + mac + "|" + md5 + "|" + Hex(full, 0, 16);
        }

        /// <summary>64바이트 ping. 길이를 정확히 64로 유지한다.</summary>
        public static byte[] BuildPing(bool hasCookie, bool hasNonce, bool standby,
                                       byte[] token8, byte[] cookie8, byte[] nonce8) {
            // Layout: 0 property, 1 type, 2 version, 3 flag bits (1 cookie, 2 nonce, 4 standby),
            // 4-11 token, 12-19 cookie, 20-27 nonce, and 28-63 left zero. token8 needs at least 8
            // bytes, because Buffer.BlockCopy throws on a null or short source.
            byte[] b = new byte[PingLength];
            b[0] = Property; b[1] = TypePing; b[2] = FrameVersion;
            b[3] = (byte)((hasCookie ? 1 : 0) | (hasNonce ? 2 : 0) | (standby ? 4 : 0));
            Buffer.BlockCopy(token8, 0, b, 4, 8);
            if (hasCookie && cookie8 != null) Buffer.BlockCopy(cookie8, 0, b, 12, 8);
            if (hasNonce && nonce8 != null) Buffer.BlockCopy(nonce8, 0, b, 20, 8);
            return b;
        }

        /// <summary>40바이트 pong. 길이·형식이 다르면 null 을 돌려준다.</summary>
        public static Pong ParsePong(byte[] b, int length) {
            // Only the length argument is checked against 40, so a larger receive buffer can be
            // passed with the count of bytes actually received.
            if (b == null || length != PongLength) return null;
            if (b[0] != Property || b[1] != TypePong || b[2] != FrameVersion) return null;
            Pong p = new Pong();
            p.Flags = b[3];
            Buffer.BlockCopy(b, 4, p.Token, 0, 8);
            Buffer.BlockCopy(b, 12, p.Cookie, 0, 8);
            // Multi-byte fields are big-endian: 21-22 retry, 23-24 session upstream age, 25-26
            // relay upstream age, 28-31 uptime, 32-35 unix time, 36-37 session client age. For
            // example, bytes 0x01 0xF4 at 21-22 give 500.
            p.Load = b[20];
            p.RetryAfterMs = (b[21] << 8) | b[22];
            p.SessionUpAgeMs = (b[23] << 8) | b[24];
            p.RelayUpAgeMs = (b[25] << 8) | b[26];
            p.Version = b[27];
            p.UptimeS = ((uint)b[28] << 24) | ((uint)b[29] << 16) | ((uint)b[30] << 8) | b[31];
            p.UnixTime = ((uint)b[32] << 24) | ((uint)b[33] << 16) | ((uint)b[34] << 8) | b[35];
            p.SessionClientAgeMs = (b[36] << 8) | b[37];
            return p;
        }

        /// <summary>
        /// Returns false when either array is null, including when both are.
        /// </summary>
        public static bool SameBytes(byte[] a, byte[] b) {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>중계기 하나에 대한 샘플.</summary>
        public sealed class Probe {
            public string Id = "";
            /// <summary>
            /// A probe with Replied false is ranked as unknown whatever its other fields say;
            /// Accepting starts true.
            /// </summary>
            public bool Replied;
            public int RttMs;
            public bool UpstreamOk, Accepting = true, Draining;
            public int Load, RetryAfterMs;
            public byte[] Cookie;
            public bool CookieOk;
            public uint UnixTime;
            public long AtMs;                 // 이 샘플이 들어온 시각
        }

        /// <summary>후보 선정: 정상 → 업스트림 불량 → 응답 없음 순. 앞의 둘은 RTT 창 안에서 안정 순서.</summary>
        public static List<RelayInfo> RankPrimary(long uid, IList<RelayInfo> relays, IDictionary<string, Probe> probes,
                                                   IDictionary<string, long> penalties, long nowMs, int windowMs) {
            // A relay that replied lands in healthy, in badUp (accepting, not draining, upstream
            // down), or nowhere. A draining or non-accepting relay that replied is therefore left
            // out, while one that never replied still goes to the back as unknown.
            List<RelayInfo> healthy = new List<RelayInfo>(), badUp = new List<RelayInfo>(), unknown = new List<RelayInfo>();
            for (int i = 0; i < relays.Count; i++) {
                RelayInfo r = relays[i];
                if (r.Spare || Penalized(penalties, r.Id, nowMs)) continue;
                Probe p;
                // TryGetValue leaves p null when the relay has no sample, which counts as unknown.
                probes.TryGetValue(r.Id, out p);
                if (p == null || !p.Replied) { unknown.Add(r); continue; }
                if (Healthy(p)) healthy.Add(r); else if (p.Accepting && !p.Draining && !p.UpstreamOk) badUp.Add(r);
            }
            List<RelayInfo> ranked = new List<RelayInfo>();
            ranked.AddRange(InWindowOrder(healthy, probes, uid, windowMs));
            ranked.AddRange(InWindowOrder(badUp, probes, uid, windowMs));
            // Unknown relays have no RTT, so only the per-uid hash order applies.
            unknown.Sort(delegate(RelayInfo x, RelayInfo y) { return StableOrder(x, y, uid); });
            ranked.AddRange(unknown);
            return ranked;
        }

        /// <summary>standby: primary 와 같은 그룹이 아닌 곳이 1순위.</summary>
        public static List<RelayInfo> RankStandby(long uid, IList<RelayInfo> relays, IDictionary<string, Probe> probes,
                                                   IDictionary<string, long> penalties, long nowMs, int windowMs, string primaryId) {
            // If primaryId is absent or its group is empty, primaryGrp gives no match and every
            // candidate falls into the other-group list.
            string primaryGrp = null;
            for (int i = 0; i < relays.Count; i++) if (relays[i].Id == primaryId) primaryGrp = relays[i].Grp;
            List<RelayInfo> other = new List<RelayInfo>(), same = new List<RelayInfo>();
            for (int i = 0; i < relays.Count; i++) {
                RelayInfo r = relays[i];
                if (r.Spare || r.Id == primaryId || Penalized(penalties, r.Id, nowMs)) continue;
                Probe p;
                probes.TryGetValue(r.Id, out p);
                // Unlike primary ranking, standby has no fallback to bad-upstream or silent
                // relays, so the result can be empty.
                if (!Healthy(p)) continue;
                if (!string.IsNullOrEmpty(primaryGrp) && r.Grp == primaryGrp) same.Add(r); else other.Add(r);
            }
            List<RelayInfo> ranked = new List<RelayInfo>();
            ranked.AddRange(InWindowOrder(other, probes, uid, windowMs));
            ranked.AddRange(InWindowOrder(same, probes, uid, windowMs));
            return ranked;
        }

        static bool Healthy(Probe p) { return p != null && p.Replied && p.UpstreamOk && p.Accepting && !p.Draining; }
        static bool Penalized(IDictionary<string, long> penalties, string id, long nowMs) {
            long until;
            // A penalty lasts while its stored time is after nowMs, so both must come from the
            // same clock; a null map means nothing is penalized.
            return penalties != null && penalties.TryGetValue(id, out until) && until > nowMs;
        }

        static string UidText(long uid) { return uid.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Hashing uid|Id gives each uid its own fixed order, so different uids can order the same
        /// relays differently while one uid always gets the same order. Ordinal Id comparison
        /// breaks hash ties.
        /// </summary>
        static int StableOrder(RelayInfo a, RelayInfo b, long uid) {
            int c = Fnv1a(UidText(uid) + "|" + a.Id).CompareTo(Fnv1a(UidText(uid) + "|" + b.Id));
            return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
        }
        /// <summary>
        /// Every relay in the group must have a probe entry, or the dictionary indexer throws; both
        /// rankers guarantee this. With RTTs A 20, B 35, C 80 and a 20 ms window, best is 20, A and
        /// B (up to 40) are ordered by hash alone, and C follows by RTT.
        /// </summary>
        static List<RelayInfo> InWindowOrder(List<RelayInfo> group, IDictionary<string, Probe> probes, long uid, int windowMs) {
            List<RelayInfo> result = new List<RelayInfo>();
            if (group.Count == 0) return result;
            int best = int.MaxValue;
            for (int i = 0; i < group.Count; i++) best = Math.Min(best, probes[group[i].Id].RttMs);
            List<RelayInfo> near = new List<RelayInfo>(), far = new List<RelayInfo>();
            for (int i = 0; i < group.Count; i++) {
                if (probes[group[i].Id].RttMs <= best + windowMs) near.Add(group[i]); else far.Add(group[i]);
            }
            near.Sort(delegate(RelayInfo a, RelayInfo b) { return StableOrder(a, b, uid); });
            far.Sort(delegate(RelayInfo a, RelayInfo b) {
                int c = probes[a.Id].RttMs.CompareTo(probes[b.Id].RttMs);
                return c != 0 ? c : StableOrder(a, b, uid);
            });
            result.AddRange(near); result.AddRange(far);
            return result;
        }

        /// <summary>회차별 재시도 간격: 10+0~5 → 30+0~5 → 60+0~5 초.</summary>
        public static double CircleBackoffSeconds(int circle, System.Random random) {
            // Circle 0 gives 10-15 s, circle 1 gives 30-35 s, and 2 or more gives 60-65 s. The
            // circle must not be negative, or the array index fails.
            double[] bases = { 10, 30, 60 };
            return bases[Math.Min(circle, bases.Length - 1)] + random.NextDouble() * 5;
        }

        /// <summary>
        /// pong 시각으로 만드는 서버 시계 추정 — 최근 5개 오프셋의 중앙값.
        /// </summary>
        public sealed class ClockSync {
            /// <summary>
            /// Ring buffer: _next is the next slot to overwrite, and _count grows to 5 and stays
            /// there.
            /// </summary>
            readonly long[] _offsets = new long[5];     // relayUnix - localUnix
            int _count, _next;
            public bool Known { get { return _count > 0; } }

            public void Observe(uint relayUnix, long localUnix) {
                // The relay time is widened to long before subtracting, so the offset can be
                // negative.
                _offsets[_next] = (long)relayUnix - localUnix;
                _next = (_next + 1) % _offsets.Length;
                if (_count < _offsets.Length) _count++;
            }
            /// <summary>중앙값 오프셋(음수 가능).</summary>
            public long Offset {
                get {
                    // Because writes start at slot 0, the first _count slots are exactly the
                    // filled ones until the buffer wraps. Index _count/2 gives the middle of an
                    // odd count and the upper of the two middle values for an even count; {3, -1}
                    // sorts to {-1, 3} and yields 3.
                    if (_count == 0) return 0;
                    long[] sorted = new long[_count];
                    Array.Copy(_offsets, sorted, _count);
                    Array.Sort(sorted);
                    return sorted[_count / 2];
                }
            }
            /// <summary>
            /// With a local time of 1000 and an offset of -2, this returns 998; before any Observe
            /// the offset is 0 and the time passes through unchanged.
            /// </summary>
            public long Correct(long localUnix) { return localUnix + Offset; }
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, with the fraction truncated.
        /// </summary>
        public static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        public static byte[] RandomBytes(int count) {
            byte[] b = new byte[count];
            // Fills the buffer from the cryptographic random generator; a count of 0 returns an
            // empty array.
            new System.Security.Cryptography.RNGCryptoServiceProvider().GetBytes(b);
            return b;
        }
    }
}

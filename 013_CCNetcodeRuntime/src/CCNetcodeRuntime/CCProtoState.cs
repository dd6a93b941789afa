using System;

namespace CCNetcodeRuntime {

    // 누락 탐지(SeqTracker), 보낸 것 기억(SendMemory) — CCNetcodeState.cs 에서 분리.

    /// <summary>
    /// 누락 탐지. 255(연결/복귀 이벤트)의 epoch·mode·replay·gap 과 애플리케이션 패킷의 seq 로
    /// 연결당 마지막 seq 를 추적하고, 중복과 정당 사유 없는 건너뜀을 센다.
    /// </summary>
    public sealed class SeqTracker {
        public const int ModeLogin = 0, ModeTakeover = 1, ModePromotion = 2, ModeGap = 3;
        public enum Mode { Login = ModeLogin, Takeover = ModeTakeover, Promoted = ModePromotion, Replay = ModeGap }
        public enum Code { CodeResumeNeed = 4 }   // resume reason: the server asked for one (1 stall, 2 upstream, 3 planned)

        public int Epoch, LastSeq;
        public int LastMode = -1;
        public int Proto;             // 중계가 알려준 proto — 미능력에는 프로토콜 무추가(구코드 바이트 동일)
        public int ReplayN, ReplayLeft;
        public bool Gap;
        public int Dups, Skips;
        bool _jumpAllowed;            // 이 점프를 정상으로 보는 정당 사유(gap/새 epoch)

        public bool Capable { get { return Proto >= 1; } }

        public sealed class Outcome {
            public bool NewEpoch;     // epoch 바뀜 → 윈도우 비움 + ACK epoch 필요
            public bool NeedResume;   // mode=1 인데 새 epoch 가 아님 → 수동 resume
            public bool Replay;       // 이어지는 seq 가 재전송 구간
        }

        /// <summary>255(연결/복귀 이벤트) 해석. proto 0(옛 중계)은 완전히 건너뛴다.</summary>
        public Outcome On255(int proto, int epoch, int mode, int replayN, int gap, int epochSentInKey) {
            Outcome o = new Outcome();
            Proto = proto; LastMode = mode; Gap = gap != 0;
            if (proto < 1) return o;
            if (epoch != Epoch) { Epoch = epoch; LastSeq = 0; o.NewEpoch = true; }
            _jumpAllowed = Gap || o.NewEpoch;
            ReplayN = replayN;
            ReplayLeft = (mode == ModePromotion || mode == ModeGap) ? Math.Max(0, replayN) : 0;
            o.Replay = ReplayLeft > 0;
            o.NeedResume = mode == ModeTakeover && epochSentInKey != 0 && !o.NewEpoch;
            return o;
        }

        /// <summary>애플리케이션 패킷의 seq 평가.</summary>
        public void OnSeq(int seq) {
            if (LastSeq != 0) {
                if (seq <= LastSeq) Dups++;                              // 재전송 중복 — 적용은 호출부 몫
                else if (seq > LastSeq + 1 && !_jumpAllowed) Skips++;    // 정당 사유(gap/epoch) 없는 점프
            }
            _jumpAllowed = false;
            if (seq > LastSeq) LastSeq = seq;
            if (ReplayLeft > 0) ReplayLeft--;
        }

        /// <summary>방 세션이 끝났다(사라진 방) — 다음 연결은 새 세션이다.</summary>
        public void Reset() { Epoch = 0; LastSeq = 0; Proto = 0; LastMode = -1; ReplayN = ReplayLeft = 0; Gap = false; Dups = Skips = 0; _jumpAllowed = false; }
    }

    /// <summary>
    /// 배달 규칙 — 보낸 것을 기억해 두고 순간 끊김 때만 되돌려 준다: 코드별 캡(채팅 4/그 밖 8),
    /// TTL 30s, 상태는 마지막 하나만, 재전송 전에 비운다.
    /// </summary>
    public sealed class SendMemory {
        public const long TtlMs = 30000;
        public const int MaxChats = 4, MaxFriend = 8;
        public const int CodeChat = 217, CodeStatus = 226;

        public sealed class Entry {
            public int Code, To;
            public System.Collections.Hashtable Data;
            public long AtMs;
            public bool Held;
            public string Text;
        }

        readonly System.Collections.Generic.List<Entry> _entries = new System.Collections.Generic.List<Entry>();
        public int Count { get { return _entries.Count; } }

        public static bool Remembered(int code) {
            switch (code) {
                case CodeChat:
                case 219: case 220: case 221: case 222:
                case CodeStatus:
                    return true;
                default:
                    return false;
            }
        }

        public void Record(int code, System.Collections.Hashtable data, long nowMs, bool held) {
            if (!Remembered(code)) return;
            Entry e = new Entry();
            e.Code = code;
            e.Data = data == null ? new System.Collections.Hashtable() : (System.Collections.Hashtable)data.Clone();
            e.AtMs = nowMs;
            e.Held = held;
            if (code == CodeChat) {
                e.Text = e.Data[(byte)77] as string;
                e.To = e.Data.ContainsKey((byte)68) ? Convert.ToInt32(e.Data[(byte)68]) : 0;
            }
            if (code == CodeStatus) {
                // 상태는 마지막 하나만 살아남는다 — 사본 0~1.
                for (int i = _entries.Count - 1; i >= 0; i--) if (_entries[i].Code == CodeStatus) _entries.RemoveAt(i);
            }
            _entries.Add(e);
            Trim(nowMs);
        }

        void Trim(long nowMs) {
            int chats = 0, friends = 0;
            for (int i = _entries.Count - 1; i >= 0; i--) {
                Entry e = _entries[i];
                if (nowMs - e.AtMs > TtlMs) { _entries.RemoveAt(i); continue; }
                if (e.Code == CodeChat) { if (++chats > MaxChats) _entries.RemoveAt(i); }
                else if (e.Code != CodeStatus && ++friends > MaxFriend) _entries.RemoveAt(i);
            }
        }

        /// <summary>채팅 echo(자기가 보낸 메시지가 돌아옴) = 배달 확인 = 대기에서 뺀다.</summary>
        public void OnChatEcho(string text, int recipient) {
            for (int i = 0; i < _entries.Count; i++) {
                Entry e = _entries[i];
                if (e.Code == CodeChat && !e.Held && e.Text == text && e.To == recipient) { _entries.RemoveAt(i); return; }
            }
        }

        /// <summary>순간 끊김 때만 호출: 유실 시각(창 포함) 이후와 보류를 되돌려주고 비운다.</summary>
        public System.Collections.Generic.List<Entry> TakeResend(long nowMs, long lostAtMs, long lostWindowMs) {
            System.Collections.Generic.List<Entry> result = new System.Collections.Generic.List<Entry>();
            for (int i = 0; i < _entries.Count; i++) {
                Entry e = _entries[i];
                if (nowMs - e.AtMs > TtlMs) { _entries.RemoveAt(i--); continue; }
                if (e.Held || e.AtMs >= lostAtMs - lostWindowMs) { _entries.RemoveAt(i--); result.Add(e); }
            }
            return result;
        }

        public void Clear() { _entries.Clear(); }
    }
}

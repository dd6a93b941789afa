using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CCNetcodeRuntime
{
    internal sealed class VoiceAgc
    {
        internal const int TargetDb = -21; // mean speech level
        internal const int RangeDb = 18;   // swing either side of the target
        internal const int CeilingDb = -1; // sample peak it never exceeds
        internal const int SwingDb = 8;    // level swing that cannot be a steady noise

        private const float TargetPower = 0.007943282f; //  10^(-21/10)
        private const float MaxGain = 7.943282f;        //  10^(RangeDb/20)
        private const float MinGain = 0.1258925f;
        private const float Ceiling = 0.8912509f;       //  10^(CeilingDb/20)
        private const float GatePower = 0.000003162278f; // 10^-5.5
        private const float FloorMargin = 10f;           // speech over 10 dB the room
        private const float RelativeGate = 0.01584893f;  // 10^-1.8, 18 dB under the learnt level
        private const float SilencePower = 1e-10f;       //  10^-10
        private const float SwingSec = 0.3f;             // window a level has to swing inside
        private const float SwingRatio = 6.309573f;      // 10^(8/10)
        private const int SwingSlots = 64;
        private const float FloorRiseLn = 0.69077552789f; // the room rises at most 3 dB a second
        private const float FloorLearnRiseLn = 2.76310211159f; // four times as fast until it has learnt
        private const float ShortSec = 0.03f;       // measures what is being said
        private const float LearnSec = 1f;          // seconds of speech until the level counts as learnt
        private const float LearnRiseSec = 0.05f;
        private const float LearnFallSec = 0.5f;
        private const float RiseSec = 1f;
        private const float FallSec = 2f;
        private const float DriftSec = 6f;
        private const float HoldSec = 0.4f;         // past a gap: a word is not a change of volume
        private const float OpenSec = 0.015f;       // opens
        private const float CloseSec = 0.25f;       // closes
        private const float LimitReleaseSec = 0.08f; // what the limiter holds back lets go
        private const float MinUser = 0.001f;       // a slider at zero is mute, not infinitely loud

        private float _short;
        private float _floor;
        private float _level;   // the speaker's normal talking level, learned from what is said
        private float _quiet = HoldSec;   // seconds since anything loud
        private float _heard;   // seconds of speech there has been
        private float _gain = 1f;
        private float _env;
        private readonly float[] _swingPower = new float[SwingSlots];
        private readonly float[] _swingSec = new float[SwingSlots];
        private int _swingNext;
        private int _swingCount;

        internal float Level { get { return _level; } }
        internal float Floor { get { return _floor; } }
        internal float Gain { get { return _gain; } }
        internal bool Learnt { get { return _heard >= LearnSec; } }
        internal float LimitLow = 1f;

        // A level remembered from before is taken as learnt, unless one has already been learnt here.
        internal void Seed(float level, float floor)
        {
            if (!(level > 0f) || float.IsInfinity(level) || Learnt) return;
            _level = level;
            _heard = LearnSec;
            if (floor > 0f && !float.IsInfinity(floor)) _floor = floor;
        }

        // The stream stopped: what comes next is not judged against what was heard before the gap.
        internal void Pause()
        {
            if (_quiet < HoldSec) _quiet = HoldSec;
            _env = 0f;
            _swingCount = 0;
            _short = 0f;
            Close();
        }

        // Between words the gain never stays above what the learnt level asks for, and never above unity.
        private void Close()
        {
            float want = _level > 0f ? Want(_level) : 1f;
            if (want > 1f) want = 1f;
            if (_gain > want) _gain = want;
        }

        internal void Process(float[] data, int channels, float user, float rate)
        {
            if (channels < 1 || data.Length < channels || !(user > MinUser) || !(rate > 0f)) return;
            int frames = data.Length / channels;
            int samples = frames * channels;
            float seconds = frames / rate;
            double sum = 0;
            for (int i = 0; i < samples; i++) sum += data[i] * data[i];
            // Judged against what the slider would scale it to anyway.
            float power = (float)(sum / samples) / (user * user);
            if (!(power < 1e6f)) return;

            if (power < SilencePower)  // a gap between words, not the volume going away
            {
                _quiet += seconds;
                _env = 0f;
                if (_quiet >= HoldSec) Close();
                return;
            }

            if (_short <= 0f) _short = power;
            else _short += (power - _short) * Coef(seconds, ShortSec);

            if (_floor <= 0f) _floor = _short < GatePower ? _short : GatePower;
            else
            {
                float rise = _floor * (float)Math.Exp((Learnt ? FloorRiseLn : FloorLearnRiseLn) * seconds);
                _floor = _short < rise ? _short : rise;
            }
            if (_floor < SilencePower) _floor = SilencePower;

            // Speech swings in level within a short window; a steady noise does not.
            bool swings = Swings(_short, seconds);
            bool heard = swings && _short >= GatePower && _short >= _floor * FloorMargin;
            bool said = heard && (_level <= 0f || _short >= _level * RelativeGate);

            if (said)
            {
                if (_level <= 0f) _level = power;
                else
                {
                    bool learning = _heard < LearnSec;
                    float tau = power > _level ? (learning ? LearnRiseSec : RiseSec) : (learning ? LearnFallSec : FallSec);
                    _level += (power - _level) * Coef(seconds, tau);
                }
                _heard += seconds;
                _quiet = 0f;
            }
            else
            {
                _quiet += seconds;
                // Heard but well under the learnt level: followed only slowly.
                if (heard) _level += (power - _level) * Coef(seconds, DriftSec);
            }

            float want = _level > 0f ? Want(_level) : 1f;
            if (_quiet >= HoldSec && want > 1f) want = 1f;        // never lift what is quiet
            float from = _gain;
            float to = from + (want - from) * Coef(seconds, _quiet < HoldSec ? OpenSec : CloseSec);
            float step = (to - from) / frames;
            float gain = from;
            float env = _env;
            float low = LimitLow;
            float release = (float)Math.Exp(-1.0 / (LimitReleaseSec * rate));
            for (int f = 0, n = 0; f < frames; f++, n += channels)
            {
                gain += step;
                float peak = 0f;
                for (int c = 0; c < channels; c++)
                {
                    float was = data[n + c] * gain;
                    data[n + c] = was;
                    if (was < 0f) was = -was;
                    if (was > peak) peak = was;
                }
                env = peak >= env ? peak : peak + (env - peak) * release;
                if (env > Ceiling)
                {
                    float hold = Ceiling / env;
                    if (hold < low) low = hold;
                    for (int c = 0; c < channels; c++) data[n + c] *= hold;
                }
            }
            _gain = to;
            _env = env < 1e-9f ? 0f : env;
            LimitLow = low;
        }

        // Whether the short-term power has swung by SwingRatio within the last SwingSec.
        private bool Swings(float power, float block)
        {
            _swingPower[_swingNext] = power;
            _swingSec[_swingNext] = block;
            _swingNext = (_swingNext + 1) % SwingSlots;
            if (_swingCount < SwingSlots) _swingCount++;

            float high = 0f;
            float low = float.MaxValue;
            float span = 0f;
            int at = _swingNext;
            for (int i = 0; i < _swingCount && span < SwingSec; i++)
            {
                at = at == 0 ? SwingSlots - 1 : at - 1;
                float was = _swingPower[at];
                if (was > high) high = was;
                if (was < low) low = was;
                span += _swingSec[at];
            }
            return high >= low * SwingRatio;
        }

        // Levels are powers, so the amplitude gain is the root of the ratio.
        private static float Want(float level)
        {
            float want = (float)Math.Sqrt(TargetPower / level);
            return want > MaxGain ? MaxGain : (want < MinGain ? MinGain : want);
        }

        private static float Coef(float seconds, float tau) { return 1f - (float)Math.Exp(-seconds / tau); }
    }

    // The voice module's transmit key is taken away while text is being typed, so typing does not transmit.
    // While the key is taken the module's settings are marked loaded and their next refresh is pushed back;
    // once typing is over and the key is released, the module reloads its settings and has its key again.
    internal static class VoiceKey
    {
        private const float Hold = 1f; // pushes the module's next settings refresh past the next tick
        private static FieldInfo _key;
        private static FieldInfo _loaded;
        private static FieldInfo _refreshAt;
        private static readonly object NoKey = KeyCode.None;
        private static readonly object Yes = true;
        private static readonly object No = false;
        private static bool _typing;
        private static bool _gated;
        private static bool _failed;
        private static KeyCode _own = KeyCode.None;

        internal static void Tick()
        {
            bool text = KickUi.TextEntry();
            bool first = text && !_typing;
            _typing = text;
            if (_failed || (!text && !_gated)) return;
            try
            {
                if (first && _key == null) Bind();
                if (_key == null) return;
                if (text && !_gated)
                {
                    // Whatever the module is bound to now is what it gets back.
                    KeyCode now = (KeyCode)_key.GetValue(null);
                    if (now != KeyCode.None) _own = now;
                    if (_own >= KeyCode.Mouse0) return; // bound to a mouse button: left alone
                }
                if (text || Input.GetKey(_own))
                {
                    _key.SetValue(null, NoKey);
                    _loaded.SetValue(null, Yes);
                    _refreshAt.SetValue(null, Time.realtimeSinceStartup + Hold);
                    _gated = true;
                }
                else
                {
                    _loaded.SetValue(null, No);
                    _gated = false;
                }
            }
            catch (Exception error) { Off(error.GetType().Name + ": " + error.Message); }
        }

        private static void Bind()
        {
            Type settings = TabMenu.VoiceType("CCVoice.VoiceRuntimeSettings");
            if (settings == null) return;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            FieldInfo key = settings.GetField("microphone", all);
            FieldInfo loaded = settings.GetField("loaded", all);
            FieldInfo refreshAt = settings.GetField("nextRefreshAt", all);
            if (key == null || key.FieldType != typeof(KeyCode) || loaded == null || loaded.FieldType != typeof(bool)
                || refreshAt == null || refreshAt.FieldType != typeof(float)) { Off("VoiceRuntimeSettings fields not found"); return; }
            _key = key;
            _loaded = loaded;
            _refreshAt = refreshAt;
        }

        private static void Off(string why)
        {
            _failed = true;
            _key = null; // no later tick touches the module's settings
            Debug.LogWarning("[CCNetcode] voice: push-to-talk is not held while typing (" + why + ")");
        }
    }

    // The voice module plays each remote speaker on an AudioSource of its own, so the level is set by a filter
    // added to each speaker's object. The module's types are looked up every two seconds until found, its root
    // object every half second until it exists, and every tick a leveller is added to each speaker without one.
    internal static class VoiceLevel
    {
        private const int MaxNotes = 8;                     // hooks and warnings logged, each
        internal const int Priority = 64;
        private static FieldInfo _root;
        private static FieldInfo _source;
        private static FieldInfo _gain;
        private static PropertyInfo _auth;
        private static Type _speaker;
        private static GameObject _host;
        private static float _makeup = 1.6f;
        private static readonly Dictionary<int, float> _levels = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> _floors = new Dictionary<int, float>();
        private static float _nextBind;
        private static float _nextHost;
        private static bool _failed;
        private static int _hooks;
        private static int _warnings;

        internal static void Tick()
        {
            if (_failed || !Config.VoiceLevelling) return;
            try
            {
                float now = Time.realtimeSinceStartup;
                if (_speaker == null)
                {
                    if (now < _nextBind) return;
                    _nextBind = now + 2f;
                    if (!Bind()) return;
                }
                if (_host == null)
                {
                    if (now < _nextHost) return;
                    _nextHost = now + 0.5f;
                    _host = _root.GetValue(null) as GameObject;
                    if (_host == null) return;
                }
                Transform root = _host.transform;
                for (int i = 0; i < root.childCount; i++)
                {
                    GameObject node = root.GetChild(i).gameObject;
                    if (node.GetComponent<VoiceLeveller>() != null) continue;
                    Component speaker = node.GetComponent(_speaker);
                    if (speaker == null) continue;
                    AudioSource source = _source.GetValue(speaker) as AudioSource;
                    if (source == null) continue;
                    node.AddComponent<VoiceLeveller>().Bind(speaker, source);
                }
            }
            catch (Exception error) { Off(error.GetType().Name + ": " + error.Message); }
        }

        private static bool Bind()
        {
            Type settings = TabMenu.VoiceType("CCVoice.Runtime");
            if (settings == null) return false;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            Type type = TabMenu.VoiceType("CCVoice.CCVoiceSpeaker");
            FieldInfo root = settings.GetField("root", all);
            FieldInfo source = type == null ? null : type.GetField("source", all);
            FieldInfo gain = type == null ? null : type.GetField("outputGain", all);
            PropertyInfo auth = type == null ? null : type.GetProperty("AuthId", all);
            if (root == null || root.FieldType != typeof(GameObject) || source == null || source.FieldType != typeof(AudioSource)
                || gain == null || gain.FieldType != typeof(float) || auth == null || auth.PropertyType != typeof(int))
            { Off("CCVoice.Runtime.root or CCVoiceSpeaker.source/outputGain/AuthId not found"); return false; }
            FieldInfo makeup = type.GetField("VoiceMakeupGain", all);
            if (makeup != null && makeup.IsLiteral && makeup.FieldType == typeof(float))
            {
                try
                {
                    object value = makeup.GetValue(null);
                    if (value is float && (float)value > 0f) _makeup = (float)value;
                }
                catch (Exception error) { Note("VoiceMakeupGain unreadable (" + error.GetType().Name + "), taken as 1.6", true); }
            }
            _root = root;
            _source = source;
            _gain = gain;
            _auth = auth;
            _speaker = type;
            return true;
        }

        // The speaker's slider, without the module's makeup gain.
        internal static float User(Component speaker)
        {
            object value = _gain.GetValue(speaker);
            return value is float ? (float)value / _makeup : 1f;
        }

        internal static int Auth(Component speaker)
        {
            object value = _auth.GetValue(speaker, null);
            return value is int ? (int)value : 0;
        }

        // What a remote's microphone has been learnt at, kept against the game's auth id so it outlives the speaker object.
        internal static float Remembered(int auth, bool floor)
        {
            float value;
            return auth > 0 && (floor ? _floors : _levels).TryGetValue(auth, out value) ? value : 0f;
        }

        internal static void Remember(int auth, float level, float floor)
        {
            if (auth <= 0 || !(level > 0f) || float.IsInfinity(level)) return;
            _levels[auth] = level;
            if (floor > 0f && !float.IsInfinity(floor)) _floors[auth] = floor;
        }

        internal static void Note(string text, bool warning)
        {
            if ((warning ? _warnings++ : _hooks++) >= MaxNotes) return;
            if (warning) Debug.LogWarning("[CCNetcode] voice level: " + text);
            else Debug.Log("[CCNetcode] voice level: " + text);
        }

        internal static bool Active() { return Config.VoiceLevelling && !_failed; }

        internal static float MakeupDb() { return 20f * Mathf.Log10(_makeup); }

        // The voice command: the settings without an argument, or "voice on" / "voice off" to switch levelling.
        internal static bool Command(object[] args)
        {
            if (args.Length > 1 && args[1] != null)
            {
                string word = args[1].ToString().Trim().ToLowerInvariant();
                if (word == "on" || word == "1") Config.VoiceLevelling = true;
                else if (word == "off" || word == "0") Config.VoiceLevelling = false;
                else { Debug.Log("[CCNetcode] voice: \"voice\" prints the speakers, \"voice on\" / \"voice off\" switches levelling."); return false; }
            }
            Debug.Log(Report());
            return false;
        }

        // The settings and the speakers the module has.
        internal static string Report()
        {
            StringBuilder text = new StringBuilder("[CCNetcode] voice level ");
            text.Append(Config.VoiceLevelling ? "on" : "off");
            text.Append(" (target ").Append(VoiceAgc.TargetDb).Append(" dBFS, gain ").Append(-VoiceAgc.RangeDb).Append("..+").Append(VoiceAgc.RangeDb)
                .Append(" dB, speech swing ").Append(VoiceAgc.SwingDb)
                .Append(" dB, ceiling ").Append(VoiceAgc.CeilingDb).Append(" dBFS, priority ").Append(Priority)
                .Append(", master volume ").Append(AudioListener.volume.ToString("0.00", CultureInfo.InvariantCulture)).Append(')');
            if (_failed) return text.Append(": off for this session, see the warning above").ToString();
            if (_host == null) return text.Append(Config.VoiceLevelling ? ": voice module not running yet" : ": nothing attached").ToString();
            Transform root = _host.transform;
            int seen = 0;
            for (int i = 0; i < root.childCount; i++)
            {
                VoiceLeveller leveller = root.GetChild(i).GetComponent<VoiceLeveller>();
                if (leveller == null) continue;
                text.Append(seen == 0 ? ": " : "; ").Append(leveller.Describe());
                seen++;
            }
            if (seen == 0) text.Append(": no speaker yet");
            return text.Append("; remembered ").Append(_levels.Count).ToString();
        }

        private static void Off(string why)
        {
            _failed = true;
            _speaker = null;
            Debug.LogWarning("[CCNetcode] voice level: off, voice plays as the module sets it (" + why + ")");
        }
    }

    // Levels one remote speaker at the filter on its AudioSource.
    public sealed class VoiceLeveller : MonoBehaviour
    {
        private const float ReadSec = 0.1f;   // how often the slider and sample rate are read
        private const float SilentSec = 2f;   // a playing source without filter calls this long is reported

        private Component _speaker;
        private AudioSource _source;
        private int _auth;
        private int _stockPriority;
        private int _lastCalls;
        private bool _stockIgnore;
        private bool _applied;
        private bool _warned;
        private float _nextRead;
        private float _playingSince;
        private volatile bool _ready;
        private volatile bool _on;
        private volatile bool _stopped;
        private volatile bool _resetLimit;
        private volatile float _seedLevel;
        private volatile float _seedFloor;
        private volatile int _calls;
        private readonly VoiceAgc _agc = new VoiceAgc();
        private volatile float _user = 1f;
        private volatile float _rate = 48000f;

        internal void Bind(Component speaker, AudioSource source)
        {
            _speaker = speaker;
            _source = source;
            _stockIgnore = source.ignoreListenerVolume;
            _stockPriority = source.priority;
            _user = VoiceLevel.User(speaker);
            _rate = AudioSettings.outputSampleRate;
            _auth = VoiceLevel.Auth(speaker);
            Seed();
            Apply(VoiceLevel.Active());
            _nextRead = Time.realtimeSinceStartup + ReadSec;
            _ready = true;
            VoiceLevel.Note("speaker auth=" + _auth + " hooked, playing=" + (source.isPlaying ? 1 : 0)
                + (_seedLevel > 0f ? ", remembered mic " + Db(_seedLevel, true) + " dBFS" : ""), false);
        }

        // A remembered level is handed to the filter thread, which seeds the leveller with it.
        private void Seed()
        {
            float level = VoiceLevel.Remembered(_auth, false);
            if (!(level > 0f)) return;
            _seedFloor = VoiceLevel.Remembered(_auth, true);
            _seedLevel = level;
        }

        private void Apply(bool on)
        {
            _source.ignoreListenerVolume = on || _stockIgnore;
            _source.priority = on ? VoiceLevel.Priority : _stockPriority;
            _on = on;
            _applied = on;
        }

        private void Update()
        {
            if (!_ready || _source == null) return;
            bool active = VoiceLevel.Active();
            if (active != _applied) Apply(active);
            bool playing = _source.isPlaying;
            if (!playing) _stopped = true;
            float now = Time.realtimeSinceStartup;
            if (now < _nextRead) return;
            _nextRead = now + ReadSec;
            _user = VoiceLevel.User(_speaker);
            _rate = AudioSettings.outputSampleRate;
            if (_auth <= 0)
            {
                _auth = VoiceLevel.Auth(_speaker);
                if (_auth > 0 && !_agc.Learnt) Seed();
            }
            int calls = _calls;
            if (!playing || !_on || AudioListener.pause || calls != _lastCalls) _playingSince = now;
            else if (!_warned && now - _playingSince > SilentSec)
            {
                _warned = true;
                VoiceLevel.Note("the filter is not called on a playing source (auth=" + _auth + "), that speaker is not levelled", true);
            }
            _lastCalls = calls;
        }

        private void OnDestroy()
        {
            if (_agc.Learnt) VoiceLevel.Remember(_auth, _agc.Level, _agc.Floor);
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (!_ready) return;
            _calls++;
            if (!_on) return;
            float seed = _seedLevel;
            if (seed > 0f)
            {
                _seedLevel = 0f;
                _agc.Seed(seed, _seedFloor);
            }
            if (_stopped)
            {
                _stopped = false;
                _agc.Pause();
            }
            if (_resetLimit)
            {
                _resetLimit = false;
                _agc.LimitLow = 1f;
            }
            _agc.Process(data, channels, _user, _rate);
        }

        // One speaker's state for the report; the limiter's lowest gain is reset on each reading.
        internal string Describe()
        {
            float level = _agc.Level;
            float floor = _agc.Floor;
            float gain = _agc.Gain;
            float limit = _agc.LimitLow;
            _agc.LimitLow = 1f;
            _resetLimit = true;
            return "auth " + _auth
                + (_source != null && _source.isPlaying ? " playing" : "")
                + " mic " + (level > 0f ? Db(level, true) : "?")
                + " floor " + (floor > 0f ? Db(floor, true) : "?")
                + " dBFS gain " + Db(gain * gain, false)
                + " dB limit " + Db(limit * limit, false)
                + " dB sliders " + Mathf.RoundToInt(_user * 100f)
                + "% calls " + _calls
                + (_agc.Learnt ? "" : " learning");
        }

        private static string Db(float power, bool mic)
        {
            float db = 10f * Mathf.Log10(Mathf.Max(power, 1e-12f)) - (mic ? VoiceLevel.MakeupDb() : 0f);
            return (db > 0f ? "+" : "") + db.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}

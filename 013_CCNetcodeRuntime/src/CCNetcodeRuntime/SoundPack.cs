/*
 * Replaces a game's sound clips with WAV files from a folder beside the game data. The files are
 * decoded on a thread-pool worker, and the main thread turns each one into an AudioClip, one per
 * frame, through a hidden driver object. The loaded clips are written into the game's SoundManager
 * clip table, which is found by reflection. They are taken back out when the server switch, a
 * session command or the classic-sounds preference says the pack's version is not wanted, and
 * looping sources already playing are retargeted when those settings flip. Impact and hurt hooks
 * can redirect a name to an alias key holding the game's own clip, and a console command reports
 * and changes the switches. Load starts everything and Tick carries it on each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// All state is static and read on the main thread, except _decoded, which the worker and
    /// Collect share under Gate.
    /// </summary>
    public static class SoundPack
    {
        /// <summary>
        /// Names[0..9] are the weapon sounds; Head and ClassicTerms count them by this number.
        /// </summary>
        const int Weapons = 10;
        /// <summary>
        /// Names[0..15] replace game clips; the remaining 22 - 16 = 6 are the new voices
        /// ClassicTerms reports.
        /// </summary>
        const int Replacing = 16;
        /// <summary>
        /// Looked up under Application.dataPath by Load.
        /// </summary>
        const string Folder = "cc_sounds";

        // What the game's own folder calls a clip (the SoundManager's game names, not the files').
        const string GameFolder = "Sounds/";

        // A second name for the game's own clip: its key in the clip table.
        const string GameAlias = "cc.game/";
        /// <summary>
        /// The key of the server's switch in OnServer's Hashtable, tried both as a byte and as an
        /// int.
        /// </summary>
        const byte ServerKey = 8;
        /// <summary>
        /// At most this many decoded clips wait in _decoded; the worker blocks beyond it, so only a
        /// couple of clips' samples sit in memory at once.
        /// </summary>
        const int ReadAhead = 2;

        // The pack's clips: the first ten are weapon sounds, the first sixteen replace the game's own, the rest are new voices.
        static readonly string[] Names =
        {
            "Winchester1887_Shot", "DB_Shot", "SVD_Shot", "SnowLauncher_Shot", "M134_Spin",
            "RPG26_Reload", "RPG26_Explosion", "Bat_Launch", "Bat_Shot_Enemy", "BulletImpact",
            "Taunt5", "Taunt6", "pick up ammo container", "pick up energy container", "pick up flag",
            "Run_Concrete", "UltraKill", "MonsterKill", "HolyShit", "Ownage", "Dominating", "Humiliation",
        };

        // classicSounds' menu: "Old weapon sounds" YES (the game's own weapon sounds) NO (the pack's newer ones).
        static readonly HashSet<string> Classic = new HashSet<string>(Head(Names, Weapons), StringComparer.Ordinal);
        /// <summary>
        /// Six of the ten weapon names; Wanted gives them the opposite classic setting from the
        /// other four.
        /// </summary>
        static readonly HashSet<string> PackNewer = new HashSet<string>(
            new string[] { "SnowLauncher_Shot", "M134_Spin", "RPG26_Explosion", "Bat_Launch", "Bat_Shot_Enemy", "BulletImpact" },
            StringComparer.Ordinal);
        /// <summary>
        /// Guards _decoded and is the monitor the worker waits on and Collect pulses.
        /// </summary>
        static readonly object Gate = new object();
        static readonly List<Decoded> _decoded = new List<Decoded>();
        /// <summary>
        /// Name to clip, filled only by Collect on the main thread; its count is part of Ensure's
        /// change check.
        /// </summary>
        static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// One "name (reason)" entry per clip that could not be made, reported as playing the
        /// game's own.
        /// </summary>
        static readonly List<string> _stock = new List<string>();
        static int _waiting = -1;
        static string _folder;
        static SoundPackDriver _driver;
        /// <summary>
        /// _server and _session each hold -1 for unset, 0 for off and 1 for on; Enabled combines
        /// them.
        /// </summary>
        static int _server = -1;
        static int _session = -1;
        /// <summary>
        /// Bind searches only once; _failed, once set, stops Ensure, Length and Say for the rest of
        /// the run.
        /// </summary>
        static bool _bound;
        static bool _failed;
        /// <summary>
        /// Reflection handles filled by Bind; _mode is the enum type of Play's third parameter.
        /// </summary>
        static FieldInfo _instance;
        static FieldInfo _table;
        static MethodInfo _play;
        static Type _mode;
        /// <summary>
        /// Snapshot of the table and settings Ensure last applied; a difference in any of them
        /// makes it apply again.
        /// </summary>
        static object _target;
        static bool _targetOn;
        static bool _targetClassic;
        static int _targetCount;
        /// <summary>
        /// Counted only for Report.
        /// </summary>
        static int _ownImpacts;
        static int _otherImpacts;
        /// <summary>
        /// Each makes its log line appear once.
        /// </summary>
        static bool _impactTold;
        static bool _impactWarned;
        /// <summary>
        /// _aliasOf and _alias cache the last alias GameOwn built; _gameMissing is the last name
        /// with no game resource.
        /// </summary>
        static string _aliasOf;
        static string _alias;
        static string _gameMissing;

        /// <summary>
        /// Example: "pick up flag" becomes "pick_up_flag.wav".
        /// </summary>
        internal static string FileName(string name)
        {
            return name.Replace(' ', '_') + ".wav";
        }

        /// <summary>
        /// Copies the first count entries; count must not exceed all.Length or Array.Copy throws.
        /// </summary>
        static string[] Head(string[] all, int count)
        {
            var head = new string[count];
            Array.Copy(all, head, count);
            return head;
        }

        // The pack's newer weapon sounds play only with classicSounds on; its other weapon sounds only with it off.
        static bool Wanted(string name, bool on, bool classic)
        {
            // The ternary binds looser than ||, so a PackNewer name yields classic, and any other
            // yields !classic || not a weapon: "Taunt5" plays whenever the pack is on, "DB_Shot"
            // only with classic off.
            return on && (PackNewer.Contains(name) ? classic : !classic || !Classic.Contains(name));
        }

        /// <summary>
        /// Example: classic on gives "newer weapon sounds: the pack's for 6 of the 10, ..."; off
        /// gives "old weapon sounds: the pack's for 4 of the 10, ...".
        /// </summary>
        static string ClassicTerms(bool classic)
        {
            return (classic ? "newer" : "old") + " weapon sounds: the pack's for "
                + (classic ? PackNewer.Count : Weapons - PackNewer.Count) + " of the " + Weapons
                + ", the game's for the rest; the pack's other " + 6 + " replacements and "
                + (Names.Length - Replacing) + " new voices in both";
        }

        // Read the whole pack on a thread; each clip joins the table between frames (Tick).
        public static void Load()
        {
            Ban.Arm();
            // -1: not started; positive: clips still to come; 0: settled.
            if (_waiting >= 0)
            {
                // Load acts once; later calls do nothing, even after a failed or folderless first
                // try.
                return;
            }
            // Set to 0 before anything that can fail, so a missing folder or an exception leaves
            // the pack settled with no clips.
            _waiting = 0;
            try
            {
                _folder = Path.Combine(Application.dataPath, Folder);
                if (!Directory.Exists(_folder))
                {
                    Debug.LogWarning("[CCNetcode] sound pack: no " + Folder + " folder, the game's own sounds play");
                    return;
                }
                EnsureDriver();
                // Set before queueing so that Tick starts collecting; Collect takes one off per
                // clip, failed ones included.
                _waiting = Names.Length;
                // A local copy, so the worker does not read the static field.
                string folder = _folder;
                // The worker decodes the files in Names order and creates no Unity objects; those
                // are made by Collect on the main thread.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    for (int i = 0; i < Names.Length; i++)
                    {
                        Decoded decoded = Read(folder, Names[i]);
                        lock (Gate)
                        {
                            // A full buffer parks the worker; Collect's pulse wakes it, and the
                            // one-second timeout re-checks the count anyway.
                            while (_decoded.Count >= ReadAhead)
                            {
                                Monitor.Wait(Gate, 1000);
                            }
                            _decoded.Add(decoded);
                        }
                    }
                });
            }
            catch (Exception error)
            {
                // If queueing fails after _waiting was set to Names.Length, resetting it stops
                // Tick from waiting for clips that will not come.
                _waiting = 0;
                Debug.LogWarning("[CCNetcode] sound pack: not loaded, the game's own sounds play (" + error.Message + ")");
            }
        }

        // The clips load in every level, the game's own objects die with theirs: a driver of our own, kept over loads.
        static void EnsureDriver()
        {
            if (_driver != null)
            {
                return;
            }
            // HideAndDontSave keeps the object out of the hierarchy and scene saving;
            // DontDestroyOnLoad keeps its Update running across level loads.
            GameObject host = new GameObject("CCNetcode sound pack");
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            _driver = host.AddComponent<SoundPackDriver>();
        }

        // The pack's wav (16-bit PCM, mono or stereo) as samples Unity reads back exactly.
        static Decoded Read(string folder, string name)
        {
            var decoded = new Decoded { Name = name };
            try
            {
                // The file name comes from FileName, so spaces in Names become underscores on
                // disk.
                string path = Path.Combine(folder, FileName(name));
                if (!File.Exists(path))
                {
                    decoded.Error = "missing";
                    return decoded;
                }
                byte[] raw = File.ReadAllBytes(path);
                // 44 bytes is the smallest canonical RIFF/WAVE header: "RIFF" at 0, "WAVE" at 8,
                // chunks from 12.
                if (raw.Length < 44 || Ascii(raw, 0) != "RIFF" || Ascii(raw, 8) != "WAVE")
                {
                    decoded.Error = "not a WAV";
                    return decoded;
                }
                int format = 0;
                int bits = 0;
                int at = 12;
                // Each chunk is a 4-byte tag, a 4-byte size and the body; the walk stops when
                // fewer than 8 bytes remain.
                while (at + 8 <= raw.Length)
                {
                    string tag = Ascii(raw, at);
                    int size = BitConverter.ToInt32(raw, at + 4);
                    int body = at + 8;
                    // A negative size or one running past the file ends the walk, which reports
                    // "no data".
                    if (size < 0 || body + size > raw.Length)
                    {
                        break;
                    }
                    // The fmt fields: format tag at 0, channels at 2, sample rate at 4, bits per
                    // sample at 14.
                    if (tag == "fmt " && size >= 16)
                    {
                        format = BitConverter.ToInt16(raw, body);
                        decoded.Channels = BitConverter.ToInt16(raw, body + 2);
                        decoded.Rate = BitConverter.ToInt32(raw, body + 4);
                        bits = BitConverter.ToInt16(raw, body + 14);
                    }
                    else if (tag == "data")
                    {
                        // fmt must come before data; a data chunk met first still sees format 0
                        // and fails here. Rates outside 8000 to 96000 are refused.
                        if (format != 1 || bits != 16 || decoded.Channels < 1 || decoded.Channels > 2
                            || decoded.Rate < 8000 || decoded.Rate > 96000)
                        {
                            decoded.Error = "not 16-bit PCM mono/stereo";
                            return decoded;
                        }
                        // Two bytes per sample; a stereo chunk of 10 bytes gives 5, trimmed to 4
                        // so every frame has both channels.
                        int count = size / 2;
                        if (count < decoded.Channels)
                        {
                            decoded.Error = "empty";
                            return decoded;
                        }
                        count -= count % decoded.Channels;
                        float[] samples = new float[count];
                        for (int i = 0; i < count; i++)
                        {
                            // Dividing by 32768 maps -32768..32767 onto -1 up to just under 1.
                            samples[i] = BitConverter.ToInt16(raw, body + i * 2) / 32768f;
                        }
                        decoded.Samples = samples;
                        return decoded;
                    }
                    // RIFF pads odd chunks to an even length: a 7-byte chunk at 12 puts the next
                    // at 12 + 8 + 7 + 1 = 28.
                    at = body + size + (size & 1);
                }
                decoded.Error = "no data";
            }
            catch (Exception error)
            {
                // Any exception in the read becomes the clip's error text, so the worker's loop
                // goes on to the next name.
                decoded.Error = error.Message;
            }
            return decoded;
        }

        static string Ascii(byte[] raw, int at)
        {
            // Past the end it returns an empty string, which matches no tag.
            return at + 4 > raw.Length ? string.Empty : Encoding.ASCII.GetString(raw, at, 4);
        }

        /// <summary>
        /// Run by the driver each frame: Collect only while clips are pending, Ensure every time,
        /// which is how server and preference changes reach the table.
        /// </summary>
        public static void Tick()
        {
            if (_waiting > 0)
            {
                Collect();
            }
            Ensure();
        }

        internal static bool Settled
        {
            get
            {
                // False both before Load (-1) and while clips are still coming.
                return _waiting == 0;
            }
        }

        // One decoded clip per frame: Unity types on the main thread, the reporting along with the load.
        static void Collect()
        {
            Decoded decoded;
            lock (Gate)
            {
                if (_decoded.Count == 0)
                {
                    return;
                }
                decoded = _decoded[0];
                _decoded.RemoveAt(0);
                // Frees the worker if it is waiting on a full buffer.
                Monitor.Pulse(Gate);
            }
            // Counted down for every clip, made or not, so 0 means all of Names has been handled.
            _waiting--;
            if (decoded.Samples == null)
            {
                _stock.Add(decoded.Name + " (" + decoded.Error + ")");
            }
            else
            {
                try
                {
                    // The length is per channel: 4 floats in stereo make 2 frames. The clip is not
                    // streamed.
                    AudioClip clip = AudioClip.Create(decoded.Name, decoded.Samples.Length / decoded.Channels,
                        decoded.Channels, decoded.Rate, false);
                    // A null clip or a failed SetData counts as not made.
                    if (clip == null || !clip.SetData(decoded.Samples, 0))
                    {
                        _stock.Add(decoded.Name + " (clip not made)");
                    }
                    else
                    {
                        // Keeps Unity's unused-asset sweep from unloading clips that only this
                        // dictionary refers to.
                        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        _clips[decoded.Name] = clip;
                    }
                }
                catch (Exception error)
                {
                    _stock.Add(decoded.Name + " (" + error.Message + ")");
                }
            }
            // The summary is logged once, when the last clip has been collected.
            if (_waiting > 0)
            {
                return;
            }
            if (_stock.Count == 0)
            {
                Debug.Log("[CCNetcode] sound pack: " + _clips.Count + " clips from " + Folder + ", "
                    + (Enabled() ? "on" : "off") + ", " + ClassicTerms(ClientPrefs.ClassicSounds));
            }
            else
            {
                Debug.LogWarning("[CCNetcode] sound pack: " + _clips.Count + " of " + Names.Length
                    + " clips; the game's own for " + string.Join(", ", _stock.ToArray()));
            }
        }

        // Session wins; the server's result holds until the player chooses.
        static bool Enabled()
        {
            // Example: session -1 and server -1 or 1 give on, server 0 gives off; session 1 or 0
            // decides by itself.
            return _session < 0 ? _server != 0 : _session == 1;
        }

        // The pack's clip for what the game would play, or null where the pack's is not wanted.
        internal static AudioClip Clip(string name)
        {
            AudioClip clip;
            // Null for a null name, an unwanted clip or one that did not load.
            return name != null && Wanted(name, Enabled(), ClientPrefs.ClassicSounds) && _clips.TryGetValue(name, out clip)
                ? clip : null;
        }

        // The game's Awake already cached its clips (pack or the game's own, whichever was loaded then): put each pack
        // clip in or back, whatever order things loaded or settings changed in.
        internal static void Ensure()
        {
            // Nothing to put in when no clip loaded and nothing was ever applied.
            if (_failed || (_clips.Count == 0 && _target == null))
            {
                return;
            }
            try
            {
                // Null until SoundManager and its instance exist; the next Tick tries again.
                Dictionary<string, AudioClip> table = Table();
                if (table == null)
                {
                    return;
                }
                bool on = Enabled();
                bool classic = ClientPrefs.ClassicSounds;
                // Same table, settings and clip count: nothing to do. A new table or a newly
                // collected clip forces another pass.
                if (ReferenceEquals(table, _target) && on == _targetOn && classic == _targetClassic && _clips.Count == _targetCount)
                {
                    return;
                }
                // Only a change of settings after an earlier pass retargets playing loops; the
                // first pass and a fresh table do not.
                bool now = _target != null && (on != _targetOn || classic != _targetClassic);
                if (_target != null && classic != _targetClassic)
                {
                    Debug.Log("[CCNetcode] sound pack: classic sounds " + (classic ? "on" : "off")
                        + (!on ? ", but the pack itself is off (server or session): every sound is the game's own"
                            : ", " + ClassicTerms(classic)));
                }
                foreach (KeyValuePair<string, AudioClip> pair in _clips)
                {
                    if (Wanted(pair.Key, on, classic))
                    {
                        table[pair.Key] = pair.Value;
                    }
                    else
                    {
                        AudioClip current;
                        // Only the pack's own clip is removed; an entry holding anything else
                        // under that key stays.
                        if (table.TryGetValue(pair.Key, out current) && current == pair.Value)
                        {
                            table.Remove(pair.Key);
                        }
                    }
                }
                // Recorded only after every entry was applied.
                _target = table;
                _targetOn = on;
                _targetClassic = classic;
                _targetCount = _clips.Count;
                if (now)
                {
                    Swap(on, classic);
                }
            }
            catch (Exception error)
            {
                // Any error here turns the pack off for the rest of the run.
                _failed = true;
                Debug.LogWarning("[CCNetcode] sound pack: off, the game's own sounds play (" + error.Message + ")");
            }
        }

        // A looping source keeps whichever clip it started with; retarget those the pack and the game both have.
        static void Swap(bool on, bool classic)
        {
            try
            {
                foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                {
                    // Non-looping sources are left as they are.
                    if (!source.loop)
                    {
                        continue;
                    }
                    AudioClip current = source.clip;
                    if (current == null)
                    {
                        continue;
                    }
                    string name = current.name;
                    AudioClip pack;
                    // Matched by clip name, so only sources whose clip shares a name with a loaded
                    // pack clip are touched.
                    if (!_clips.TryGetValue(name, out pack))
                    {
                        continue;
                    }
                    // Tells the pack's clip from the game's clip of the same name.
                    bool playsPack = ReferenceEquals(current, pack);
                    if (playsPack == Wanted(name, on, classic))
                    {
                        continue;
                    }
                    // Playing the pack's but unwanted: the game's resource under GameFolder.
                    // Playing exactly the game's resource but wanted: the pack's. Anything else:
                    // null, and the source is skipped.
                    AudioClip want = playsPack
                        ? Resources.Load(GameFolder + name) as AudioClip
                        : ReferenceEquals(current, Resources.Load(GameFolder + name))
                            ? pack
                            : null;
                    if (want == null)
                    {
                        continue;
                    }
                    // isPlaying is read before the clip changes; Play then restarts the loop with
                    // the new clip.
                    bool playing = source.isPlaying;
                    source.clip = want;
                    if (playing)
                    {
                        source.Play();
                    }
                }
            }
            catch (Exception error)
            {
                // An exception stops the sweep; sources not yet reached keep their clips.
                Debug.LogWarning("[CCNetcode] sound pack: a loop already playing keeps its clip until it stops (" + error.Message + ")");
            }
        }

        // SoundManager's clip table by reflection: the game's type names differ per build.
        internal static Dictionary<string, AudioClip> Table()
        {
            if (!Bind())
            {
                return null;
            }
            // The singleton field is static, so it is read with a null target.
            object manager = _instance.GetValue(null);
            if (manager == null)
            {
                return null;
            }
            // Null if the field holds something other than that dictionary type.
            return _table.GetValue(manager) as Dictionary<string, AudioClip>;
        }

        /// <summary>
        /// Length in seconds of whatever the table holds under the name, pack's or game's; 0 when
        /// off, unbound, absent or null.
        /// </summary>
        internal static float Length(string name)
        {
            if (_failed)
            {
                return 0f;
            }
            Dictionary<string, AudioClip> table = Table();
            AudioClip clip;
            return table != null && name != null && table.TryGetValue(name, out clip) && clip != null
                ? clip.length
                : 0f;
        }

        // SoundManager: the singleton holding, static, an instance of its own type, a clip table, and nothing else.
        static bool Bind()
        {
            if (_bound)
            {
                // Later calls return the first outcome; a false result stays false.
                return _instance != null && _table != null;
            }
            _bound = true;
            Type type = Game.Find("SoundManager");
            if (type == null)
            {
                Off("SoundManager not found");
                return false;
            }
            FieldInfo instance = null;
            FieldInfo table = null;
            int instances = 0;
            int tables = 0;
            // Any includes non-public fields, where the singleton and table may be private.
            foreach (FieldInfo field in type.GetFields(Any))
            {
                if (field.IsStatic && field.FieldType == type)
                {
                    instance = field;
                    instances++;
                }
                else if (!field.IsStatic && field.FieldType == typeof(Dictionary<string, AudioClip>))
                {
                    table = field;
                    tables++;
                }
            }
            MethodInfo play = null;
            Type mode = null;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                ParameterInfo[] args = method.GetParameters();
                // Play(AudioSource, string, an enum); if several overloads match, the last one
                // found is kept.
                if (method.Name == "Play" && args.Length == 3
                    && args[0].ParameterType == typeof(AudioSource) && args[1].ParameterType == typeof(string)
                    && args[2].ParameterType.IsEnum)
                {
                    play = method;
                    mode = args[2].ParameterType;
                }
            }
            // Exactly one of each is required; zero or several turn the pack off.
            if (instances != 1 || tables != 1)
            {
                _instance = null;
                _table = null;
                Off("SoundManager singleton or clip table not found (" + instances + "/" + tables + ")");
                return false;
            }
            // A missing Play does not fail binding; only Say is affected.
            if (play == null)
            {
                Debug.LogWarning("[CCNetcode] sound pack: SoundManager.Play not found, the new voices stay silent");
            }
            _instance = instance;
            _table = table;
            _play = play;
            _mode = mode;
            return true;
        }

        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static void Off(string why)
        {
            _failed = true;
            Debug.LogWarning("[CCNetcode] sound pack: off, the game's own sounds play (" + why + ")");
        }

        // A visual sound through SoundManager.Play exactly as the game's own calls do, for the remote players.
        internal static bool Say(AudioSource source, string name)
        {
            if (source == null || Clip(name) == null)
            {
                return false;
            }
            // Ensure first, so the table holds the pack's clip under the name that Play will look
            // up.
            Ensure();
            if (_failed || _play == null)
            {
                return false;
            }
            try
            {
                object manager = _instance.GetValue(null);
                if (manager == null)
                {
                    return false;
                }
                // The third argument is the enum's zero value.
                _play.Invoke(manager, new object[] { source, name, Enum.ToObject(_mode, 0) });
                return true;
            }
            catch (Exception error)
            {
                Debug.LogWarning("[CCNetcode] sound pack: " + name + " not played (" + error.Message + ")");
                return false;
            }
        }

        // A bullet's impact the game would spawn: the player's own ring with the game's clip, the others' with the
        // pack's voice of the same ricochet.
        public static string Impact(string name, bool mine)
        {
            // Others' impacts keep the name and so play whatever the table holds, the pack's clip
            // when it is wanted.
            if (!mine)
            {
                _otherImpacts++;
                return name;
            }
            _ownImpacts++;
            return GameOwn(name);
        }

        // A body the game would play a fixed clip on: the game's own clip where the pack's is in the table.
        public static string Hurt(string name)
        {
            // Always routed through GameOwn, whatever the settings.
            return GameOwn(name);
        }

        // A body hurt by its own shot plays the game's clip, any other the pack's.
        public static string SelfHit(string name, object shooter, object body)
        {
            // A null shooter counts as someone else's shot and keeps the pack's name.
            return shooter != null && ReferenceEquals(shooter, body) ? GameOwn(name) : name;
        }

        // The game's own clip where the pack's is not wanted: the stock clip under an alias key in the table,
        // loaded once and cached.
        static string GameOwn(string name)
        {
            // Only the most recent missing name is remembered; another name is looked up again.
            if (name == null || name == _gameMissing)
            {
                return name;
            }
            try
            {
                Dictionary<string, AudioClip> table = Table();
                AudioClip pack;
                AudioClip current;
                // The name is returned unchanged unless the table's entry is exactly the pack's
                // clip, as when the pack is off or that clip is unwanted.
                if (table == null || !_clips.TryGetValue(name, out pack)
                    || !table.TryGetValue(name, out current) || !ReferenceEquals(current, pack))
                {
                    return name;
                }
                // Comparing the reference lets repeated calls with the same string skip the
                // concatenation.
                if (!ReferenceEquals(name, _aliasOf))
                {
                    _aliasOf = name;
                    _alias = GameAlias + name;
                }
                string alias = _alias;
                AudioClip game;
                // Example: "BulletImpact" gives the key "cc.game/BulletImpact", filled once from
                // the resource "Sounds/BulletImpact"; a new table is filled again.
                if (!table.TryGetValue(alias, out game) || game == null)
                {
                    game = Resources.Load(GameFolder + name) as AudioClip;
                    if (game == null)
                    {
                        // Remembered so the failed load is not repeated for the same name; the
                        // warning appears once.
                        _gameMissing = name;
                        ImpactWarning(name + " is not in the game's resources");
                        return name;
                    }
                    table[alias] = game;
                }
                // Logged on the first successful redirect only.
                if (!_impactTold)
                {
                    _impactTold = true;
                    Debug.Log("[CCNetcode] sound pack: the game's own " + name + " where the pack's is not wanted (the player's own bullets strike with the game's BulletImpact, a body hurt by its own shot with the game's Bat_Shot_Enemy)");
                }
                return alias;
            }
            catch (Exception error)
            {
                ImpactWarning(error.Message);
                return name;
            }
        }

        static void ImpactWarning(string why)
        {
            if (!_impactWarned)
            {
                _impactWarned = true;
                Debug.LogWarning("[CCNetcode] sound pack: no game's own clip where the pack's is not wanted, the pack's plays: the player's own bullets ring with its ricochet, a body hurt by its own shot with its bat hit (" + why + ")");
            }
        }

        // The server's switch into the pack: data[8], 0 off, absent or anything else on.
        public static void OnServer(Hashtable data)
        {
            if (data == null)
            {
                return;
            }
            try
            {
                // Hashtable keys match by type as well as value, so a boxed byte 8 and a boxed int
                // 8 are different keys; the byte is tried first.
                object raw = data.ContainsKey(ServerKey) ? data[ServerKey] : data.ContainsKey((int)ServerKey) ? data[(int)ServerKey] : null;
                int want;
                if (raw == null)
                {
                    // An absent or null value becomes -1, which Enabled treats as on when no
                    // session choice is set.
                    want = -1;
                }
                else if (raw is bool)
                {
                    want = (bool)raw ? 1 : 0;
                }
                else if (raw is int)
                {
                    want = (int)raw == 0 ? 0 : 1;
                }
                else if (raw is byte)
                {
                    want = (byte)raw == 0 ? 0 : 1;
                }
                else if (raw is short)
                {
                    want = (short)raw == 0 ? 0 : 1;
                }
                else
                {
                    // A value of any other type leaves _server as it was.
                    Debug.LogWarning("[CCNetcode] sound pack: server switch of type " + raw.GetType().Name + " ignored");
                    return;
                }
                // No Ensure here: the next Tick applies the change to the table.
                if (want == _server)
                {
                    return;
                }
                _server = want;
                Debug.Log("[CCNetcode] sound pack: server says "
                    + (want < 0 ? "nothing (on)" : want == 1 ? "on" : "off")
                    + (_session >= 0 ? "; this session keeps it " + (_session == 1 ? "on" : "off") : string.Empty));
            }
            catch (Exception error)
            {
                Debug.LogWarning("[CCNetcode] sound pack: server switch not read (" + error.Message + ")");
            }
        }

        // Set before the game's own command line (cvar's in-line): "sounds", "sounds on"/"sounds off", "sounds classic on"/"sounds classic off".
        internal static bool Command(object[] args)
        {
            // args[0] is the command word; with no second word the command only reports.
            if (args.Length > 1 && args[1] != null)
            {
                string sub = args[1].ToString().Trim().ToLowerInvariant();
                // Empty when no value is given.
                string value = args.Length > 2 && args[2] != null ? args[2].ToString().Trim().ToLowerInvariant() : string.Empty;
                // "classic" with no value only reports; an unknown value shows Help.
                if (sub == "classic")
                {
                    if (value == "on" || value == "1")
                    {
                        ClientPrefs.ClassicSounds = true;
                    }
                    else if (value == "off" || value == "0")
                    {
                        ClientPrefs.ClassicSounds = false;
                    }
                    else if (value.Length > 0)
                    {
                        // Help returns without applying anything or reporting.
                        return Help();
                    }
                }
                else if (sub == "on" || sub == "1")
                {
                    _session = 1;
                }
                else if (sub == "off" || sub == "0")
                {
                    _session = 0;
                }
                else
                {
                    return Help();
                }
                // Applied at once instead of waiting for the next Tick.
                Ensure();
            }
            Debug.Log(Report());
            // Every path returns false, Help included.
            return false;
        }

        static bool Help()
        {
            Debug.Log("[CCNetcode] sounds: \"sounds\" reports, \"sounds on\" / \"sounds off\" switch the pack for this session, \"sounds classic on\" / \"sounds classic off\" the player's classic sounds setting: on = the newer weapon sounds (menu row \"Old weapon sounds\" NO), off = the old ones (the row YES).");
            return false;
        }

        internal static string Report()
        {
            StringBuilder report = new StringBuilder("[CCNetcode] sound pack ");
            report.Append(Enabled() ? "on" : "off");
            report.Append(" (server ").Append(_server < 0 ? "silent" : _server == 1 ? "on" : "off");
            report.Append(", session ").Append(_session < 0 ? "follows the server" : _session == 1 ? "on" : "off").Append(')');
            report.Append(", classic sounds ").Append(ClientPrefs.ClassicSounds ? "on (menu \"Old weapon sounds\" NO)" : "off (menu \"Old weapon sounds\" YES)");
            if (Enabled())
            {
                report.Append(" (").Append(ClassicTerms(ClientPrefs.ClassicSounds)).Append(')');
            }
            // Own impacts are reported as the pack's ricochet once ImpactWarning has fired.
            report.Append(", bullet impacts: own ").Append(_ownImpacts).Append(_impactWarned ? " (the pack's ricochet, see the warning)" : " (the game's clip)").Append(", others' ").Append(_otherImpacts);
            // Order matters: a failure outranks not-loaded, which outranks the clip counts.
            if (_failed)
            {
                return report.Append(": disabled, see the warning above").ToString();
            }
            if (_waiting < 0)
            {
                return report.Append(": not loaded yet").ToString();
            }
            report.Append(": ").Append(_clips.Count).Append(" of ").Append(Names.Length).Append(" clips from ").Append(_folder);
            if (_waiting > 0)
            {
                report.Append(", ").Append(_waiting).Append(" still loading");
            }
            if (_stock.Count > 0)
            {
                report.Append("; the game's own for ").Append(string.Join(", ", _stock.ToArray()));
            }
            return report.ToString();
        }

        // One wav as read off the main thread: its samples, or why there are none.
        sealed class Decoded
        {
            /// <summary>
            /// Exactly one of Samples and Error is set when Read returns; Channels and Rate may be
            /// filled even on an error.
            /// </summary>
            public string Name;
            public float[] Samples;
            public int Channels;
            public int Rate;
            public string Error;
        }
    }

    // The main-thread drive for the loading and the swap, in a hideFlags-hidden object of our own that lives across loads.
    public sealed class SoundPackDriver : MonoBehaviour
    {
        /// <summary>
        /// Runs each frame for as long as the hidden object lives, which is what drives loading and
        /// settings.
        /// </summary>
        void Update()
        {
            SoundPack.Tick();
        }
    }
}

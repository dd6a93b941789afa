/*
 * Holds static caches and a kill announcer that work on game objects reached through Unity calls
 * and reflection. AnimCache keeps maps keyed by instance ID for Animation components and named
 * AnimationStates, plus joined sound paths per folder, and clears each map whole when it reaches
 * its cap. Announcer works in three steps. OnKill records the kill payload with the current frame,
 * then AfterStreak in that same frame turns streak, zone and payload into the game's own hit
 * voices and a queue of extra voices. Tick, on each call, waits until those hit voices have run
 * and then starts at most one queued voice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Lookup caches for animation components and state objects.
    /// Saves the GetComponent<Animation>() lookup and the
    /// anim["name"] FindAnimation scan when called every combat tick.
    /// </summary>
    public static class AnimCache
    {
        /// <summary>
        /// Entry cap for Bodies, States and each folder's name map; reaching it clears the whole
        /// map instead of evicting one entry, so the 513th new body empties the map and restarts it
        /// with one entry.
        /// </summary>
        private const int Cap = 512;
        /// <summary>
        /// Number of folders Paths keeps before it is cleared whole.
        /// </summary>
        private const int FolderCap = 8;

        private static readonly Dictionary<int, Animation> Bodies =
            new Dictionary<int, Animation>();

        /// <summary>
        /// Per Animation instance ID, a map from clip name (ordinal comparison) to its
        /// AnimationState.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, AnimationState>> States =
            new Dictionary<int, Dictionary<string, AnimationState>>();

        /// <summary>
        /// Per folder, a map from sound name to the joined path, so repeated calls return the
        /// stored string instead of building it again.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Paths =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        // ---- animation body ----

        public static Animation Body(Component owner)
        {
            // A null owner gives null; otherwise the Animation is cached by the owner's instance
            // ID.
            if (owner == null) return null;
            int id = owner.GetInstanceID();
            Animation cached;
            // The cached != null check uses Unity's equality, so a component destroyed since it
            // was cached is looked up again instead of returned.
            if (Bodies.TryGetValue(id, out cached) && cached != null) return cached;
            cached = owner.GetComponent<Animation>();
            // Owners without an Animation are not stored, so each call for them repeats
            // GetComponent.
            if (cached != null)
            {
                if (Bodies.Count >= Cap) Bodies.Clear();
                Bodies[id] = cached;
            }
            return cached;
        }

        // ---- animation state ----

        public static AnimationState State(Animation anim, string name)
        {
            // A null anim gives null; a null name skips the cache and goes straight to the anim
            // indexer.
            if (anim == null || name == null) return anim == null ? null : anim[name];
            int id = anim.GetInstanceID();
            Dictionary<string, AnimationState> states;
            // The first call for an anim creates its name map; when States already holds Cap
            // anims, all maps are dropped first.
            if (!States.TryGetValue(id, out states))
            {
                if (States.Count >= Cap) States.Clear();
                states = new Dictionary<string, AnimationState>(StringComparer.Ordinal);
                States[id] = states;
            }
            AnimationState cached;
            if (states.TryGetValue(name, out cached) && cached != null) return cached;
            cached = anim[name];
            // A name the anim lacks yields null and is not stored, so it is looked up again on
            // every call.
            if (cached != null) states[name] = cached;
            return cached;
        }

        // ---- svr sound path ----

        public static string SoundPath(string folder, string name)
        {
            // String concatenation treats null as empty, so the other part comes back uncached;
            // e.g. (null, "x") gives "x".
            if (folder == null || name == null) return folder + name;
            Dictionary<string, string> byName;
            if (!Paths.TryGetValue(folder, out byName))
            {
                // The ninth new folder clears all eight stored ones before it is added.
                if (Paths.Count >= FolderCap) Paths.Clear();
                byName = new Dictionary<string, string>(StringComparer.Ordinal);
                Paths[folder] = byName;
            }
            string path;
            if (byName.TryGetValue(name, out path)) return path;
            if (byName.Count >= Cap) byName.Clear();
            path = folder + name;
            byName[name] = path;
            return path;
        }

        /// <summary>
        /// Clears the body and state caches; Paths keeps its entries.
        /// </summary>
        public static void Reset()
        {
            States.Clear();
            Bodies.Clear();
        }
    }

    /// <summary>
    /// Announcer commentary for kills.
    ///
    /// Streak voices (4, 5, 10, 15 and on), domination and melee kill voices are queued
    /// and played from the local player's audio source once the game's own hit voices
    /// (double kill, triple kill, first blood, headshot, nutshot) are done.
    /// A respawn or death drops the queue; a zombie claw kill does not say the melee voice.
    /// </summary>
    public static class Announcer
    {
        /// <summary>
        /// Streak counts that have their own voice in SeriesVoice.
        /// </summary>
        private const int UltraKillSeries = 4;
        private const int MonsterKillSeries = 5;
        private const int HolyShitSeries = 10;
        private const int OwnageSeries = 15;
        private const int DominationCode = 35;       // KillReason.kDomination
        private const int ZombieClaw = 999;          // WeaponName.ZombieWeapon
        private const int ZombieMode = 64;           // TeamController.Modes
        private const string Domination = "Dominating";
        private const string MeleeKill = "Humiliation";
        /// <summary>
        /// Hit zone values that AfterStreak maps to the HeadShot and NutShot voices.
        /// </summary>
        private const int HeadZone = 32;
        private const int GroinZone = 16;
        /// <summary>
        /// Seconds of silence after the last voice ends before the next queued voice starts.
        /// </summary>
        private const float Gap = 0.15f;
        private const int MaxQueued = 6;
        private const float DeafLimit = 10f;         // give up on a source that never turns audible
        /// <summary>
        /// Byte keys of the kill payload read by OnKill: the weapon type and the kill reason.
        /// </summary>
        private const int WeaponTypeKey = 91;
        private const int KindKey = 33;
        private const System.Reflection.BindingFlags Any =
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        private static int _killType;
        private static bool _killDominates;
        private static bool _hadKills;
        // Hit voices of the shot the game is playing.
        private static float _gameVoicesAt;
        /// <summary>
        /// Tick measures the hit voices only in a later frame, so voices added by further
        /// AfterStreak calls in this frame join the same span.
        /// </summary>
        private static int _gameVoicesFrame;
        /// <summary>
        /// Realtime until which a voice counts as playing; queued voices start only after this plus
        /// Gap.
        /// </summary>
        private static float _busyUntil;
        private static object _manager;
        private static bool _fullNoted;
        /// <summary>
        /// Frame of the last OnKill, or -1; AfterStreak treats the kill as its own only when this
        /// equals the current frame.
        /// </summary>
        private static int _killFrame = -1;
        /// <summary>
        /// Indices into GameVoice of the hit voices recorded for the current shot.
        /// </summary>
        private static readonly System.Collections.Generic.List<int> _gameVoices = new System.Collections.Generic.List<int>();
        private static readonly System.Collections.Generic.List<string> _queue = new System.Collections.Generic.List<string>();
        private static float _deafSince = -1f;
        // Queued voices of one life: a respawn breaks the run, the left-overs of the
        // old body must not sound on the new one.
        private static long _life = long.MinValue;

        /// <summary>
        /// Reflection handles resolved on first use against the first type seen and reused
        /// afterwards.
        /// </summary>
        private static System.Reflection.FieldInfo _localPlayer;
        private static System.Reflection.FieldInfo _respawnAt;
        private static System.Reflection.MethodInfo _audio;
        private static System.Reflection.MethodInfo _isDead;
        private static bool _warned;

        // voices the game says itself, with their fallback lengths
        private static readonly string[] GameVoice = new string[] { "DoubleKill", "TripleKill", "FirstBlood","HeadShot", "NutShot" };
        /// <summary>
        /// Seconds used when SoundPack reports no length for the matching GameVoice entry.
        /// </summary>
        private static readonly float[] GameVoiceLength = new float[] { 1.572f, 1.812f, 2.274f, 1.947f, 0.871f };

        /// <summary>
        /// 4, 5 and 10 have their own voice, then Ownage at 15, 20, 25 and every count above 25;
        /// e.g. 16 gives null, 26 gives Ownage.
        /// </summary>
        private static string SeriesVoice(int series)
        {
            if (series == UltraKillSeries) return "UltraKill";
            if (series == MonsterKillSeries) return "MonsterKill";
            if (series == HolyShitSeries) return "HolyShit";
            if (series >= OwnageSeries && (series % 5 == 0 || series > 25))
                return "Ownage";
            return null;
        }

        /// <summary>
        /// Clears queue and timing state; the reflection handles and the once-only warning flag
        /// stay.
        /// </summary>
        internal static void Reset()
        {
            _killFrame = -1;
            _gameVoices.Clear();
            _busyUntil = 0f;
            _queue.Clear();
            _manager = null;
            _deafSince = -1f;
            _fullNoted = false;
            _life = long.MinValue;
        }

        internal static void OnKill(object manager, System.Collections.Hashtable payload)
        {
            if (payload == null) return;
            try
            {
                _killFrame = UnityEngine.Time.frameCount;
                // A missing key leaves weapon type 0 or no domination; a failed read sets
                // _killFrame to -1, so AfterStreak adds no kill voices.
                _killType = payload.ContainsKey((byte)WeaponTypeKey) ? Convert.ToInt32(payload[(byte)WeaponTypeKey]) : 0;
                _killDominates = payload.ContainsKey((byte)KindKey)
                              && Convert.ToInt32(payload[(byte)KindKey]) == DominationCode;
                // whether anyone had killed before this kill: tells the first blood apart
                _hadKills = HasKills(manager);
            }
            catch (Exception e) { _killFrame = -1; Warn(e.Message); }
        }

        /// <summary>
        /// Series 2 and 3 map to DoubleKill and TripleKill, zone 32 to HeadShot and 16 to NutShot;
        /// first blood, domination and melee voices need a kill that OnKill recorded in this same
        /// frame.
        /// </summary>
        public static void AfterStreak(object manager, int series, int zone)
        {
            try
            {
                bool allocated = _killFrame == UnityEngine.Time.frameCount;
                // Cleared so a second call in the same frame does not reuse the kill.
                _killFrame = -1;
                int before = _gameVoices.Count;
                if (series == 2) _gameVoices.Add(0);
                else if (series == 3) _gameVoices.Add(1);
                // First blood: no one had kills before this kill and the manager now reports
                // kills.
                if (allocated && !_hadKills && HasKills(manager)) _gameVoices.Add(2);   // FirstBlood
                if (zone == HeadZone) _gameVoices.Add(3);
                else if (zone == GroinZone) _gameVoices.Add(4);
                // The time moves only when this call added a voice, so an empty call does not push
                // back voices already waiting.
                if (_gameVoices.Count > before)
                {
                    _gameVoicesAt = UnityEngine.Time.realtimeSinceStartup;
                    _gameVoicesFrame = UnityEngine.Time.frameCount;
                }
                _manager = manager;
                Enqueue(SeriesVoice(series));
                if (allocated && _killDominates) Enqueue(Announcer.Domination);
                // Weapon types 1 and 2 count as melee; a zombie claw gets no voice.
                if (allocated && (_killType == 1 || _killType == 2) && !Claw(manager, _killType))
                    Enqueue(MeleeKill);
            }
            catch (Exception e) { Warn(e.Message); }
        }

        private static void Enqueue(string voice)
        {
            if (voice == null) return;   // series without a voice
            long life = RespawnStamp(_manager);
            // A changed respawn stamp marks a new life: the old life's voices are cleared before
            // this one is added.
            if (life != _life) { _queue.Clear(); _life = life; }
            if (_queue.Count < MaxQueued) { _queue.Add(voice); return; }
            // queue full: note it once
            if (_fullNoted) return;
            _fullNoted = true;
            UnityEngine.Debug.Log("[CCNetcode] announcer: " + MaxQueued + " voices already waiting, "
                                + voice + " not queued (noted once a battle)");
        }

        internal static void Tick()
        {
            // With nothing to measure or play, no reflection runs.
            if (_gameVoices.Count == 0 && _queue.Count == 0) return;
            try
            {
                float now = UnityEngine.Time.realtimeSinceStartup;
                // queued voices wait until the game's own hit voices are done
                if (_gameVoices.Count > 0 && UnityEngine.Time.frameCount > _gameVoicesFrame)
                {
                    // The span is the longest recorded voice, not the sum: HeadShot with
                    // DoubleKill at fallback lengths gives 1.947s, so voices recorded at t=100
                    // hold the queue until 101.947 plus Gap.
                    float span = 0f;
                    for (int i = 0; i < _gameVoices.Count; i++)
                    {
                        int id = _gameVoices[i];
                        float length = SoundPack.Length(GameVoice[id]);
                        span = UnityEngine.Mathf.Max(span, length > 0f ? length : GameVoiceLength[id]);
                    }
                    _gameVoices.Clear();
                    _busyUntil = UnityEngine.Mathf.Max(_busyUntil, _gameVoicesAt + span);
                }
                if (_queue.Count == 0) return;
                object player = LocalPlayer(_manager);
                // Unity null counts too: a destroyed body
                if (player == null || player is UnityEngine.Object && (UnityEngine.Object)player == null
                    || IsDead(player) || RespawnStamp(_manager) != _life) { Drop(); return; }
                UnityEngine.AudioSource source = Source(player);
                // no audible source: wait, and give up after DeafLimit
                if (source == null || !source.gameObject.activeInHierarchy)
                {
                    // The first tick without an active source starts the clock; after DeafLimit
                    // (10) seconds of that the queue is dropped.
                    if (_deafSince < 0f) _deafSince = now;
                    else if (now - _deafSince > DeafLimit) Drop();
                    return;
                }
                _deafSince = -1f;
                // Waits while hit voices are still unmeasured or until Gap seconds past
                // _busyUntil.
                if (_gameVoices.Count > 0 || now < _busyUntil + Gap) return;
                // The voice leaves the queue only when Said reports it handled.
                if (Said(source, _queue[0], now)) _queue.RemoveAt(0);
            }
            catch (Exception e) { Drop(); Warn(e.Message); }
        }

        /// <summary>
        /// Keeps _life, so a later Enqueue in the same life does not clear again.
        /// </summary>
        private static void Drop()
        {
            _queue.Clear();
            _gameVoices.Clear();
            _busyUntil = 0f;
            _deafSince = -1f;
        }

        // a missing clip counts as said once the sound pack has settled
        private static bool Said(UnityEngine.AudioSource source, string name, float now)
        {
            UnityEngine.AudioClip clip = SoundPack.Clip(name);
            // With no clip, true drops the voice once SoundPack has settled; false keeps it for a
            // later tick.
            if (clip == null) return SoundPack.Settled;
            // Any found clip counts as said even if Say returns false; only a successful Say
            // extends _busyUntil by the clip length.
            if (SoundPack.Say(Sound.VoiceSource(source), name)) _busyUntil = UnityEngine.Mathf.Max(_busyUntil, now + clip.length);
            return true;
        }

        private static object LocalPlayer(object manager)
        {
            if (manager == null) return null;
            if (_localPlayer == null) _localPlayer = manager.GetType().GetField("LocalPlayer", Any);
            if (_localPlayer == null) return null;
            return _localPlayer.GetValue(manager);
        }

        private static UnityEngine.AudioSource Source(object player)
        {
            if (_audio == null) _audio = player.GetType().GetMethod("get_Audio", Any, null, Type.EmptyTypes, null);
            return _audio == null ? null : _audio.Invoke(player, null) as UnityEngine.AudioSource;
        }

        private static bool IsDead(object player)
        {
            if (_isDead == null) _isDead = player.GetType().GetMethod("get_IsDead", Any, null, Type.EmptyTypes, null);
            return _isDead != null && Convert.ToBoolean(_isDead.Invoke(player, null));
        }

        private static long RespawnStamp(object manager)
        {
            if (manager == null) return long.MinValue;
            if (_respawnAt == null)
                _respawnAt = manager.GetType().GetField("LastLocalRespawnNetworkTime",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // The respawn time is a static field, read with a null target; a missing manager or
            // field gives long.MinValue, the initial _life.
            return _respawnAt == null ? long.MinValue : Convert.ToInt64(_respawnAt.GetValue(null));
        }

        private static bool HasKills(object manager)
        {
            // A null manager or missing field counts as having kills, so no FirstBlood is added.
            if (manager == null) return true;
            System.Reflection.FieldInfo hasKills = manager.GetType().GetField("hasKills", Any);
            return hasKills == null || Convert.ToBoolean(hasKills.GetValue(manager));
        }

        private static bool Claw(object manager, int type)
        {
            try
            {
                // Walks player, ShotController, GetWeaponByType(type) and WeaponID; a null at any
                // step falls through to the zombie-mode check.
                object player = LocalPlayer(manager);
                var get = player == null ? null : player.GetType().GetMethod("get_ShotController", Any, null, Type.EmptyTypes, null);
                object controller = get == null ? null : get.Invoke(player, null);
                var byType = controller == null ? null : controller.GetType().GetMethod("GetWeaponByType", Any, null, new[] { typeof(int) }, null);
                object weapon = byType == null ? null : byType.Invoke(controller, new object[] { type });
                var id = weapon == null ? null : weapon.GetType().GetMethod("get_WeaponID", Any, null, Type.EmptyTypes, null);
                if (id != null) return Convert.ToInt32(id.Invoke(weapon, null)) == ZombieClaw;
            }
            catch (Exception e)
            {
                Warn("weapon of a melee kill not read, zombie rooms count it as a claw ("
                   + e.Message + ")");
            }
            // an unreadable weapon counts as a claw on zombie rooms
            return Teams.Mode() == ZombieMode;
        }

        private static void Warn(string message)
        {
            // Only the first announcer warning is logged; _warned is never cleared.
            if (_warned) return;
            _warned = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] announcer: " + message);
        }
    }
}

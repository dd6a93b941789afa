/*
 * Pre-pays the first-use cost of game content through two paths, both advanced from Tick under a
 * per-call millisecond budget. The join path is armed by OnGameState and walks the steps Maps,
 * Weapons, Sounds, Bodies and Settle one unit at a time. Those steps queue async texture loads and
 * draw each local weapon look, load listed sound clips, draw the other spawned bodies off-screen,
 * then wait on the texture requests and run a collection. The newcomer path is fed by OnBody and
 * runs each unspawned body through the game's weapon and wear setup, then a draw, holding in a
 * Held record whatever that setup switched on until PutBack sees the player spawned. Game types
 * and members are resolved by reflection once in Bind, and any failure switches the affected path
 * off for the rest of the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace CCNetcodeRuntime
{
    // Kills the first-sight cost of a late arrival by doing it before the match starts.
    public static class WarmUp
    {
        /// <summary>
        /// Lets Bind find members whatever their visibility, whether instance or static.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Time budget for one Tick. The join loop always runs at least one unit even past it; the
        /// newcomer loop stops as soon as it is spent.
        /// </summary>
        const double BudgetMs = 6.0;
        /// <summary>
        /// Settle waits at most this long, measured from _stepSince, which Next sets when Settle
        /// begins.
        /// </summary>
        const float TextureWaitSec = 3f;
        /// <summary>
        /// LocalLifeYoung holds newcomer work while Game.NetworkTime minus the local player's spawn
        /// time is below this.
        /// </summary>
        const long HoldAfterSpawnMs = 5000;
        /// <summary>
        /// Side of the square off-screen target, created at 64 by 64 with a 16-bit depth buffer.
        /// </summary>
        const int TargetPx = 64;
        /// <summary>
        /// Distance in front of the reference camera where Draw places every mesh; it sits between
        /// the warm-up camera's near plane of 0.05 and far plane of 5.
        /// </summary>
        const float AnchorDistance = 3f;
        /// <summary>
        /// Stage 1 compares the room's game mode with this; when equal, InitWear gets false as its
        /// second argument.
        /// </summary>
        const int ZombieMode = 64;
        /// <summary>
        /// OnBody drops any body once this many are queued.
        /// </summary>
        const int MaxQueued = 64;
        /// <summary>
        /// Resources path for a texture is this prefix, then the loader's folder, then its id.
        /// </summary>
        const string TexturePrefix = "Textures/";
        const string SoundPrefix = "Sounds/";
        /// <summary>
        /// Game object name whose renderer Hide's fallback leaves switched on.
        /// </summary>
        const string KeptRenderer = "Source";
        /// <summary>
        /// Key into each weapon definition Hashtable. It is a byte, so it only matches keys stored
        /// as boxed bytes; a boxed int 99 is not equal to it.
        /// </summary>
        const byte SystemNameKey = 99;

        /// <summary>
        /// Join states in order. Idle before any OnGameState, Done after Finish or a failure; Tick
        /// only advances the states in between.
        /// </summary>
        const int Idle = 0;
        const int Maps = 1;
        const int Weapons = 2;
        const int Sounds = 3;
        const int Bodies = 4;
        const int Settle = 5;
        const int Done = 6;

        /// <summary>
        /// Queue worked from the front, one stage per BodyUnit call.
        /// </summary>
        static readonly List<Newcomer> _newcomers = new List<Newcomer>();
        /// <summary>
        /// Records waiting for PutBack; Keep adds at most one per newcomer.
        /// </summary>
        static readonly List<Held> _held = new List<Held>();
        /// <summary>
        /// Weapon look transforms gathered by Looks, consumed by index _at during Weapons.
        /// </summary>
        static readonly List<Transform> _looks = new List<Transform>();
        /// <summary>
        /// Other spawned bodies gathered by Spawned for the Bodies step.
        /// </summary>
        static readonly List<Component> _bodies = new List<Component>();
        /// <summary>
        /// Pending async texture loads; Settle drops the finished ones.
        /// </summary>
        static readonly List<ResourceRequest> _requests = new List<ResourceRequest>();
        /// <summary>
        /// Assets of finished requests. Finish does not clear this list, so they stay referenced
        /// until the next OnGameState or Reset.
        /// </summary>
        static readonly List<UnityEngine.Object> _loaded = new List<UnityEngine.Object>();
        /// <summary>
        /// Paths already requested in this join, so each texture is asked for once.
        /// </summary>
        static readonly HashSet<string> _asked = new HashSet<string>();
        /// <summary>
        /// Reused buffer for Draw, emptied before and after each use.
        /// </summary>
        static readonly List<Renderer> _found = new List<Renderer>(64);
        static int _join;
        /// <summary>
        /// Cursor into the current step's list; Next resets it to 0.
        /// </summary>
        static int _at;
        static float _stepSince;
        /// <summary>
        /// Names for the Sounds step, empty when sound is muted.
        /// </summary>
        static string[] _names;
        /// <summary>
        /// Session switches set only through Off; nothing in this class sets them back to false,
        /// Reset included.
        /// </summary>
        static bool _joinOff;
        static bool _bodiesOff;
        /// <summary>
        /// Outcome text of the last join, shown by Tick's log line and Report.
        /// </summary>
        static string _joinEnd = "none yet";
        /// <summary>
        /// Join statistics, cleared by OnGameState and reported by Report.
        /// </summary>
        static double _joinMs;
        static double _joinWorstMs;
        static double _gcMs;
        static int _joinFrames;
        static int _weapons;
        static int _textures;
        static int _sounds;
        static int _drawn;
        static int _renders;

        /// <summary>
        /// Newcomer statistics, cleared by Reset.
        /// </summary>
        static int _prepared;
        static int _skipped;
        static int _quenched;
        static int _restored;
        static int _silenced;
        static int _replayed;
        static int _bodyDraws;
        static double _bodiesMs;
        static double _bodiesWorstMs;

        // Game members for the newcomer path; bound once, shared with the join warm-up.
        static bool _bound;
        /// <summary>
        /// Resolved by Bind and null when not found; Bind's checks decide which paths may use them.
        /// </summary>
        static MethodInfo _instance;
        static MethodInfo _room;
        static MethodInfo _mode;
        static MethodInfo _spawnTime;
        static MethodInfo _isDead;
        static MethodInfo _isZombie;
        static MethodInfo _initEnemyWeapon;
        static MethodInfo _initWear;
        static MethodInfo _hide;
        static MethodInfo _shotController;
        static MethodInfo _weaponInfo;
        static MethodInfo _muted;
        static MethodInfo _volume;
        static FieldInfo _local;
        static FieldInfo _players;
        static FieldInfo _textureId;
        static FieldInfo _folder;
        static Type _look;
        static Type _loader;
        static Type _handLoader;
        /// <summary>
        /// Hidden warm-up camera and its target, created lazily by Target and kept across scenes.
        /// </summary>
        static Camera _camera;
        static RenderTexture _target;

        /// <summary>
        /// One queued body and how far its warm-up has got.
        /// </summary>
        sealed class Newcomer
        {
            public Component Body;
            // 0: weapon, 1: customization, 2: draw.
            public int Stage;
            // Exists once a stocking switched something off or stopped it.
            public Held Held;
        }

        /// <summary>
        /// What stocking switched off or stopped for one body, waiting for PutBack to restore it.
        /// </summary>
        sealed class Held
        {
            public Component Body;
            public readonly List<Renderer> Off = new List<Renderer>();
            public readonly List<AudioSource> Stopped = new List<AudioSource>();
        }

        /// <summary>
        /// Clears the per-scene newcomer state and the join lists and returns the join to Idle.
        /// Session switches, bindings, the camera and join statistics survive.
        /// </summary>
        public static void Reset()
        {
            // Idle stops Tick from advancing a join that was in progress.
            _join = 0;
            _newcomers.Clear();
            _held.Clear();
            _looks.Clear();
            _bodies.Clear();
            _requests.Clear();
            _loaded.Clear();
            _asked.Clear();
            _prepared = 0;
            _skipped = 0;
            _quenched = 0;
            _restored = 0;
            _silenced = 0;
            _replayed = 0;
            _bodyDraws = 0;
            _bodiesMs = 0;
            _bodiesWorstMs = 0;
        }

        /// <summary>
        /// Arms a join warm-up from Maps, clearing its lists and statistics; a second call mid-join
        /// starts over. Returns early when the config is off, binding fails or the join path is
        /// switched off.
        /// </summary>
        public static void OnGameState()
        {
            try
            {
                // Bind is true if either path can run, so the join switch must be checked on its
                // own.
                if (!Config.WarmUpJoin || !Bind() || _joinOff) return;
                _join = Maps;
                _at = 0;
                _stepSince = Time.realtimeSinceStartup;
                _looks.Clear();
                _bodies.Clear();
                _requests.Clear();
                _loaded.Clear();
                _asked.Clear();
                _joinMs = 0;
                _joinWorstMs = 0;
                // -1 marks that no collection ran; Report then prints skipped.
                _gcMs = -1;
                _joinFrames = 0;
                _weapons = 0;
                _textures = 0;
                _sounds = 0;
                _drawn = 0;
                _renders = 0;
            }
            catch (Exception ex)
            {
                // Any failure here switches the join path off for the session.
                JoinOff(ex);
            }
        }

        // Only marks the body; the build runs from the frame loop.
        public static void OnBody(object player)
        {
            try
            {
                // Anything that is not a Component is ignored, and the body is only queued;
                // BodyUnit re-checks it at every stage.
                if (!Config.WarmUpBodies || _bodiesOff) return;
                Component body = player as Component;
                if (body == null || _newcomers.Count >= MaxQueued) return;
                Newcomer n = new Newcomer();
                n.Body = body;
                _newcomers.Add(n);
            }
            catch (Exception ex)
            {
                BodiesOff(ex);
            }
        }

        /// <summary>
        /// Returns a new array on each call. The Sounds step loads each name that the SoundPack
        /// table does not already hold.
        /// </summary>
        public static string[] SoundNames()
        {
            return new string[]
            {
                "footstep_Wet",
                "footstep_Metal",
                "footstep_Leather",
                "footstep_Submerge",
                "footstep_ShallowSwim",
                "footstep_Swim",
                "footstep_BulletJump",
                "footstep_MetalDM",
                "footstep_Silencer",
                "footstep_BejeweledCurse",
                "footstep_Dog",
                "footstep_BeadCurtain",
                "footstep_Arrow",
                "footstep_IceSlide",
                "footstep_OmniStun",
                "footstep_Crimson",
                "footstep_IceGround",
                "footstep_Key",
                "footstep_Climb",
                "footstep_ScarletHolly",
                "footstep_Specter",
                "footstep_FlintCrystal",
                "footstep_JadeSteps",
                "footstep_Sakura",
                "footstep_Battery",
                "footstep_Bolo",
                "footstep_Siren",
                "footstep_KnifeSkill",
                "footstep_Gust",
                "footstep_IceWall",
                "footstep_Submerged",
                "footstep_Grove",
                "footstep_Feldspar",
                "footstep_Electro",
                "footstep_Parachute",
                "footstep_Held",
                "footstep_Inverter",
                "footstep_Detector",
                "footstep_Jukebox",
                "footstep_Quiz",
                "footstep_Whisper",
                "footstep_Cells",
                "footstep_Shockwave",
                "footstep_FProj",
                "footstep_Wire",
                "footstep_Harpoon",
                "footstep_Collapse",
            };
        }

        /// <summary>
        /// Restores held bodies first, then runs join units within the budget. Newcomer stages run
        /// only when no join is active, or the join sits waiting in Settle, and the local player
        /// did not just spawn.
        /// </summary>
        public static void Tick()
        {
            // Runs before the early return so held bodies are restored even when nothing else is
            // pending.
            if (_held.Count > 0) PutBack();
            bool newcomers = _newcomers.Count > 0;
            if (!newcomers && (_join == Idle || _join == Done)) return;
            long since = Stopwatch.GetTimestamp();
            // Captured before the loop, so the call in which the join reaches Done is still timed
            // and logged.
            bool joining = _join != Idle && _join != Done;
            int guard = 0;
            // guard == 0 lets one unit run even when the budget is spent. The loop also stops when
            // JoinUnit returns false: finished, failed or waiting.
            while (_join != Idle && _join != Done && (guard == 0 || Ms(since) < BudgetMs)) { guard++; if (!JoinUnit()) break; }
            if (joining)
            {
                double ms = Ms(since);
                _joinMs += ms;
                _joinFrames++;
                if (ms > _joinWorstMs) _joinWorstMs = ms;
                if (_join == Done) Debug.Log("[CCNetcode] warm-up: join " + _joinEnd + ", " + Report(false));
            }
            // Example: while Settle waits for textures, its single unit returns false with guard
            // 1, so newcomers may run. During Weapons, or in a call where Settle was reached after
            // other units, guard exceeds 1 and newcomers wait.
            if (_newcomers.Count == 0 || (joining && !(_join == Settle && guard == 1)) || LocalLifeYoung()) return;
            // BodyUnit returns true once a stage ran, so at most one stage runs per Tick. A
            // skipped body returns false and lets the next one try within the budget.
            while (_newcomers.Count > 0 && Ms(since) < BudgetMs) { if (BodyUnit()) return; }
        }

        /// <summary>
        /// Runs one stage for the front newcomer. Stage 0 sets up the enemy weapon, stage 1 the
        /// wear, stage 2 draws; the entry is removed after stage 2. A failure clears the whole
        /// queue and switches newcomers off.
        /// </summary>
        static bool BodyUnit()
        {
            Newcomer n = _newcomers[0];
            long since = Stopwatch.GetTimestamp();
            bool ran = false;
            try
            {
                // Re-checked at every stage because the body may spawn, be shown or be destroyed
                // between calls.
                if (!Config.WarmUpBodies || !Bind() || _bodiesOff || !Unspawned(n.Body))
                {
                    _newcomers.RemoveAt(0);
                    _skipped++;
                    return false;
                }
                if (n.Stage == 0)
                {
                    Stock(n, _initEnemyWeapon, null);
                }
                else if (n.Stage == 1)
                {
                    int mode = Mode();
                    // A negative mode means the room settings were unavailable, so the body is
                    // skipped.
                    if (mode < 0) { _newcomers.RemoveAt(0); _skipped++; return false; }
                    // Example: mode 64 calls InitWear(true, false); any other mode calls
                    // InitWear(true, true).
                    Stock(n, _initWear, new object[] { true, mode != ZombieMode });
                }
                else
                {
                    // Filters by active objects only, not by enabled renderers, because stocking
                    // switched the new renderers off.
                    _bodyDraws += Draw(n.Body.transform, true, false);
                    _prepared++;
                }
                ran = true;
                n.Stage++;
                if (n.Stage > 2) _newcomers.RemoveAt(0);
            }
            catch (Exception ex)
            {
                _newcomers.Clear();
                BodiesOff(ex);
            }
            finally
            {
                // Runs on success, skip and failure alike, so every stage is timed.
                double ms = Ms(since);
                _bodiesMs += ms;
                if (ms > _bodiesWorstMs) _bodiesWorstMs = ms;
            }
            return ran;
        }

        // Calls one of the script's stockings, then Hide, and switches off every renderer
        // and stops every audio source that the call turned on, holding them until the
        // player spawns.
        static void Stock(Newcomer n, MethodInfo call, object[] args)
        {
            Component body = n.Body;
            // Renderers already enabled before the call are left alone afterwards; only ones the
            // call switched on are turned off. Without the true argument, inactive objects are not
            // searched.
            HashSet<Renderer> looked = new HashSet<Renderer>();
            Renderer[] wanted = body.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < wanted.Length; i++) if (wanted[i] != null && wanted[i].enabled) looked.Add(wanted[i]);
            // Includes inactive objects; wasPlaying lines up with src by index.
            AudioSource[] src = body.GetComponentsInChildren<AudioSource>(true);
            bool[] wasPlaying = new bool[src.Length];
            for (int i = 0; i < src.Length; i++) wasPlaying[i] = src[i] != null && src[i].isPlaying;
            // The nested finally blocks make Hide and the switch-off run even if the call throws.
            // The exception still reaches BodyUnit.
            try { call.Invoke(body, args); }
            finally
            {
                try { Hide(body); }
                finally
                {
                    Renderer[] after = body.GetComponentsInChildren<Renderer>();
                    for (int i = 0; i < after.Length; i++)
                    {
                        if (after[i] == null || !after[i].enabled || looked.Contains(after[i])) continue;
                        after[i].enabled = false;
                        // Keep creates the Held record on the first thing held, so a stocking that
                        // changes nothing leaves none.
                        Keep(n).Off.Add(after[i]);
                        _quenched++;
                    }
                    for (int i = 0; i < src.Length; i++)
                    {
                        // Only sources that started playing during the call are stopped.
                        if (src[i] == null || wasPlaying[i] || !src[i].isPlaying) continue;
                        src[i].Stop();
                        Keep(n).Stopped.Add(src[i]);
                        _silenced++;
                    }
                }
            }
        }

        /// <summary>
        /// Creates at most one Held per newcomer and registers it in _held at once, so PutBack can
        /// see it on the next Tick while the body is still queued.
        /// </summary>
        static Held Keep(Newcomer n)
        {
            if (n.Held == null) { n.Held = new Held(); n.Held.Body = n.Body; _held.Add(n.Held); }
            return n.Held;
        }

        // Puts back what a stocking switched off once the player has spawned alive; a
        // zombie keeps it off. A body that has not spawned yet stays held.
        static void PutBack()
        {
            // Iterates backwards so RemoveAt leaves the unvisited indices intact. Only the
            // continue keeps a record; a destroyed body, a finished restore or a failure all drop
            // it.
            for (int i = _held.Count - 1; i >= 0; i--)
            {
                Held h = _held[i];
                try
                {
                    if (h.Body != null)
                    {
                        // Spawn time 0 means not spawned yet; a dead body also waits.
                        if (Convert.ToInt64(_spawnTime.Invoke(h.Body, null)) == 0 || ((bool)_isDead.Invoke(h.Body, null))) continue;
                        // A zombie's lists are emptied, so nothing is restored, but the record is
                        // still removed.
                        if ((bool)_isZombie.Invoke(h.Body, null)) { h.Off.Clear(); h.Stopped.Clear(); }
                        for (int k = 0; k < h.Off.Count; k++) if (h.Off[k] != null) { h.Off[k].enabled = true; _restored++; }
                        for (int k = 0; k < h.Stopped.Count; k++)
                        {
                            AudioSource s = h.Stopped[k];
                            // Replays only sources that are active, enabled and not already
                            // playing.
                            if (s != null && s.isActiveAndEnabled && !s.isPlaying) { s.Play(); _replayed++; }
                        }
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[CCNetcode] warm-up: put back failed (" + Reason(ex) + ")"); }
                _held.RemoveAt(i);
            }
        }

        static void Hide(Component body)
        {
            // On success the game's own Hide decides what stays visible.
            try { _hide.Invoke(body, null); }
            catch (Exception)
            {
                // The game's Hide failed: switch every renderer but the kept one and every
                // collider off, then pass the failure on.
                Renderer[] all = body.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null && all[i].gameObject.name != KeptRenderer) all[i].enabled = false;
                Collider[] cols = body.GetComponentsInChildren<Collider>();
                for (int i = 0; i < cols.Length; i++) if (cols[i] != null) cols[i].enabled = false;
                // Rethrows the original exception after the fallback so the caller still sees the
                // failure.
                throw;
            }
        }

        // The body exists, has never spawned, is still set up, and no renderer is drawing
        // it yet.
        static bool Unspawned(Component body)
        {
            // A body counts as unspawned only while its spawn time is 0 and IsDead reports true.
            // Any enabled skinned renderer means it is already shown.
            if (body == null) return false;
            if (Convert.ToInt64(_spawnTime.Invoke(body, null)) != 0) return false;
            if (!((bool)_isDead.Invoke(body, null))) return false;
            if ((bool)_isZombie.Invoke(body, null)) return false;
            SkinnedMeshRenderer[] skins = body.GetComponentsInChildren<SkinnedMeshRenderer>();
            for (int i = 0; i < skins.Length; i++) if (skins[i] != null && skins[i].enabled) return false;
            return true;
        }

        // The local player spawned this instant: hold the unspawned pass back briefly.
        static bool LocalLifeYoung()
        {
            // Example: spawn time 10000 and now 12000 gives 2000, below 5000, so it returns true.
            // At now 15000 it returns false, as it does when now is 0 or less.
            try
            {
                if (_local == null || _spawnTime == null || _isDead == null) return false;
                object local = Local();
                // The UnityEngine.Object comparison also catches a destroyed object that is not
                // null as a C# reference.
                if (local == null || (local is UnityEngine.Object && (UnityEngine.Object)local == null)) return false;
                long t = Convert.ToInt64(_spawnTime.Invoke(local, null));
                if (t == 0 || ((bool)_isDead.Invoke(local, null))) return false;
                long now = Game.NetworkTime();
                return now > 0 && now - t < HoldAfterSpawnMs;
            }
            catch (Exception ex)
            {
                _newcomers.Clear();
                BodiesOff(ex);
                // Returns true so Tick skips body work; the queue is already cleared.
                return true;
            }
        }

        /// <summary>
        /// Follows instance, then room settings, then game mode; returns -1 when the instance or
        /// settings are null.
        /// </summary>
        static int Mode()
        {
            object instance = _instance.Invoke(null, null);
            object settings = instance == null ? null : _room.Invoke(instance, null);
            if (settings == null) return -1;
            return Convert.ToInt32(_mode.Invoke(settings, null));
        }

        /// <summary>
        /// Runs one unit of the current step. True lets Tick run another within the budget; false
        /// ends this Tick's join loop. Each unit first checks the config and the local player, and
        /// a spawned local player ends the warm-up.
        /// </summary>
        static bool JoinUnit()
        {
            try
            {
                if (!Config.WarmUpJoin || _joinOff) { Finish("switched off"); return false; }
                object local = Local();
                if (local == null || (local is UnityEngine.Object && (UnityEngine.Object)local == null)) { Finish("no local player"); return false; }
                if (Convert.ToInt64(_spawnTime.Invoke(local, null)) != 0) { Finish("cut short by the spawn"); return false; }

                if (_join == Maps)
                {
                    MapTextures.Hurry();
                    // Maps does all its work in one unit, then gathers the weapon looks for the
                    // next step.
                    Next(Weapons);
                    Looks(local);
                    return true;
                }

                if (_join == Weapons)
                {
                    // When all looks are done, a muted game gets an empty name list, so Sounds
                    // passes straight through.
                    if (_at >= _looks.Count) { Next(Sounds); _names = Muted() ? new string[0] : SoundNames(); return true; }
                    Look(_looks[_at++]);
                    return true;
                }

                if (_join == Sounds)
                {
                    Dictionary<string, AudioClip> table = SoundPack.Table();
                    // With no table or no names left, moves to Bodies and gathers the spawned
                    // bodies.
                    if (table == null || _names == null || _at >= _names.Length) { Next(Bodies); Spawned(local); return true; }
                    string name = _names[_at++];
                    // Skips empty names and names already present, so an existing clip is never
                    // replaced; a found clip is written into the dictionary Table returned.
                    if (name != null && name.Length > 0 && !table.ContainsKey(name))
                    {
                        AudioClip clip = Resources.Load(SoundPrefix + name) as AudioClip;
                        if (clip != null) { table[name] = clip; _sounds++; }
                    }
                    return true;
                }

                if (_join == Bodies)
                {
                    // One body per unit, drawn with both the active and the enabled filters.
                    if (_at >= _bodies.Count) { Next(Settle); return true; }
                    Component body = _bodies[_at++];
                    if (body != null) Counted(Draw(body.transform, true, true));
                    return true;
                }

                if (_join == Settle)
                {
                    // One wait for all textures still in flight, three seconds at most.
                    for (int i = _requests.Count - 1; i >= 0; i--)
                    {
                        // Finished requests leave the pending list, and their non-null assets move
                        // to _loaded.
                        if (_requests[i].isDone) { if (_requests[i].asset != null) _loaded.Add(_requests[i].asset); _requests.RemoveAt(i); }
                    }
                    // Example: Settle began at 100.0 s. At 102.5 s with two requests pending it
                    // returns false and waits; at 103.0 s it goes on.
                    if (_requests.Count > 0 && (Time.realtimeSinceStartup - _stepSince) < TextureWaitSec) return false;
                    long since = Stopwatch.GetTimestamp();
                    // A full collection, timed into _gcMs for the report.
                    GC.Collect();
                    _gcMs = Ms(since);
                    Finish(_requests.Count > 0 ? "done, " + _requests.Count + " texture(s) still loading" : "done");
                    return false;
                }
                // Any other state does nothing.
                return false;
            }
            catch (Exception ex)
            {
                JoinOff(ex);
                return false;
            }
        }

        static void Next(int step)
        {
            _join = step;
            _at = 0;
            _stepSince = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Clears the work lists but keeps _loaded, so finished textures stay referenced.
        /// </summary>
        static void Finish(string how)
        {
            _join = Done;
            _joinEnd = how;
            _looks.Clear();
            _bodies.Clear();
            _requests.Clear();
        }

        // Every weapon look under the local shot controller, once: the children whose
        // name is a weapon's system name.
        static void Looks(object local)
        {
            // Example: a WeaponInfo entry whose Hashtable maps (byte)99 to "X" adds each direct
            // child named "X" under any look component's transform, once. Deeper descendants are
            // not searched.
            _looks.Clear();
            Component controller = _shotController.Invoke(local, null) as Component;
            IDictionary info = _weaponInfo.Invoke(local, null) as IDictionary;
            if (controller == null || info == null) return;
            Component[] loaders = controller.GetComponentsInChildren(_look, true);
            foreach (DictionaryEntry e in info)
            {
                Hashtable definition = e.Value as Hashtable;
                string look = definition != null ? definition[SystemNameKey] as string : null;
                if (String.IsNullOrEmpty(look)) continue;
                for (int i = 0; loaders != null && i < loaders.Length; i++)
                {
                    Transform model = loaders[i] != null ? loaders[i].transform : null;
                    for (int k = 0; model != null && k < model.childCount; k++)
                    {
                        Transform child = model.GetChild(k);
                        if (child.name == look && !_looks.Contains(child)) _looks.Add(child);
                    }
                }
            }
            // Counts matched look transforms, not weapon entries; one name can match under several
            // look components.
            _weapons = _looks.Count;
        }

        // One weapon look: asks for the textures its loaders name, then draws it.
        static void Look(Transform look)
        {
            // Example: folder "A/" and id "b" give "Textures/A/b". A null folder concatenates as
            // empty.
            if (look == null) return;
            Component[] loaders = look.GetComponentsInChildren(_loader, true);
            for (int i = 0; loaders != null && i < loaders.Length; i++)
            {
                Component loader = loaders[i];
                if (loader == null) continue;
                // Loaders of the hand type are skipped.
                if (_handLoader != null && _handLoader.IsInstanceOfType(loader)) continue;
                string id = _textureId.GetValue(loader) as string;
                string folder = _folder.GetValue(loader) as string;
                if (String.IsNullOrEmpty(id)) continue;
                string path = TexturePrefix + folder + id;
                // HashSet.Add returns false for a path already asked, so no second request is
                // made.
                if (!_asked.Add(path)) continue;
                _requests.Add(Resources.LoadAsync(path));
                _textures++;
            }
            // No filter: every renderer under the look is drawn, active or not.
            Counted(Draw(look, false, false));
        }

        /// <summary>
        /// Adds draws to _drawn, and counts a render only when something was drawn, matching Draw,
        /// which renders only then.
        /// </summary>
        static void Counted(int draws)
        {
            if (draws == 0) return;
            _drawn += draws;
            _renders++;
        }

        // Every other spawned body known to the client.
        static void Spawned(object local)
        {
            // Keeps only Components with a nonzero spawn time, and excludes the local player by
            // reference.
            _bodies.Clear();
            object instance = _instance.Invoke(null, null);
            IDictionary players = instance != null ? _players.GetValue(instance) as IDictionary : null;
            if (players == null) return;
            Component body;
            foreach (object player in players.Values)
            {
                body = player as Component;
                if (body == null || ReferenceEquals(player, local)) continue;
                if (Convert.ToInt64(_spawnTime.Invoke(body, null)) != 0) _bodies.Add(body);
            }
        }

        // Draws every mesh under root once into a small off-screen target in front of the
        // game's camera, each scaled to about a unit.
        static int Draw(Transform root, bool activeOnly, bool enabledOnly)
        {
            // Returns the number of DrawMesh calls, or 0 with no reference camera, no target or
            // nothing to draw. The warm-up camera copies the reference camera's pose and rendering
            // path.
            if (root == null) return 0;
            Camera reference = Reference();
            if (reference == null || !Target()) return 0;
            Transform view = reference.transform;
            _camera.transform.position = view.position;
            _camera.transform.rotation = view.rotation;
            _camera.renderingPath = reference.renderingPath;
            Vector3 spot = view.position + view.forward * AnchorDistance;
            int drawn = 0;
            int layers = 0;
            _found.Clear();
            // true includes inactive objects; the loop applies the active and enabled filters.
            root.GetComponentsInChildren<Renderer>(true, _found);
            for (int i = 0; i < _found.Count; i++)
            {
                Renderer renderer = _found[i];
                if (renderer == null || (activeOnly && !renderer.gameObject.activeInHierarchy) || (enabledOnly && !renderer.enabled)) continue;
                Mesh mesh = null;
                SkinnedMeshRenderer skin = renderer as SkinnedMeshRenderer;
                if (skin != null) mesh = skin.sharedMesh;
                else if (renderer is MeshRenderer) { MeshFilter filter = renderer.GetComponent<MeshFilter>(); mesh = filter != null ? filter.sharedMesh : null; }
                if (mesh == null || mesh.subMeshCount <= 0) continue;
                Material[] materials = renderer.sharedMaterials;
                if (materials == null) continue;
                Bounds box = mesh.bounds;
                // Example: bounds of 2 by 0.5 by 4 give extent 4 and scale 0.25, so the largest
                // side becomes one unit. An extent of 0.001 or less keeps scale 1.
                float extent = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));
                float use = extent > 0.001f ? 1f / extent : 1f;
                // The right factor moves the bounds centre to the origin; the left scales it,
                // turns it to face the camera and places it at spot.
                Matrix4x4 matrix = Matrix4x4.TRS(spot, view.rotation, Vector3.one * use) * Matrix4x4.TRS(-box.center, Quaternion.identity, Vector3.one);
                int layer = renderer.gameObject.layer;
                for (int k = 0; k < materials.Length; k++)
                {
                    if (materials[k] == null) continue;
                    // Submesh index is clamped: three materials on two submeshes draw with indices
                    // 0, 1, 1.
                    Graphics.DrawMesh(mesh, matrix, materials[k], layer, _camera, Math.Min(k, mesh.subMeshCount - 1));
                    drawn++;
                }
                // Collects each drawn renderer's layer, so the culling mask covers exactly the
                // layers used.
                layers |= 1 << layer;
            }
            _found.Clear();
            if (drawn == 0) return 0;
            _camera.cullingMask = layers;
            // The camera is disabled, so it renders only on this explicit call, into the 64-pixel
            // target.
            _camera.Render();
            return drawn;
        }

        static Camera Reference()
        {
            Camera main = Camera.main;
            // The main camera is used only if it is enabled and draws to the screen; otherwise the
            // first on-screen camera with a nonzero mask that is not the warm-up camera.
            if (main != null && main.enabled && main.targetTexture == null) return main;
            Camera[] all = Camera.allCameras;
            for (int i = 0; all != null && i < all.Length; i++)
                if (all[i] != null && all[i] != _camera && all[i].targetTexture == null && all[i].cullingMask != 0) return all[i];
            return null;
        }

        static bool Target()
        {
            // Returns quickly once both exist and the texture is created. A lost texture is
            // recreated below.
            if (_camera != null && _target != null && _target.IsCreated()) return true;
            if (_target == null)
            {
                _target = new RenderTexture(TargetPx, TargetPx, 16);
                _target.hideFlags = HideFlags.HideAndDontSave;
            }
            if (!_target.IsCreated()) _target.Create();
            if (_camera == null)
            {
                GameObject holder = new GameObject("CCWarmUp");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                holder.hideFlags = HideFlags.HideAndDontSave;
                _camera = holder.AddComponent<Camera>();
                _camera.enabled = false;
                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = Color.black;
                _camera.nearClipPlane = 0.05f;
                _camera.farClipPlane = 5f;
                _camera.fieldOfView = 60f;
                _camera.useOcclusionCulling = false;
            }
            // Reassigned on every call so the camera always renders into the current target.
            _camera.targetTexture = _target;
            return _target.IsCreated();
        }

        static object Local()
        {
            object instance = _instance.Invoke(null, null);
            if (instance == null) return null;
            return _local.GetValue(instance);
        }

        /// <summary>
        /// Muted when the mute flag is set or the effect volume is 0 or less. Any failure counts as
        /// not muted.
        /// </summary>
        static bool Muted()
        {
            try
            {
                if (_muted != null && ((bool)_muted.Invoke(null, null))) return true;
                return _volume != null && Convert.ToSingle(_volume.Invoke(null, null)) <= 0f;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Resolves the game members by name once through Game.Find. Afterwards it answers from the
        /// switches, so a path later switched off by a failure counts as unavailable.
        /// </summary>
        static bool Bind()
        {
            if (_bound) return !_joinOff || !_bodiesOff;
            _bound = true;
            Type managerType = Game.Find("PlayerManager");
            Type bodyType = Game.Find("CombatPlayer");
            Type soundType = Game.Find("jb");
            _look = Game.Find("WeaponLook");
            _loader = Game.Find("RuntimeTextureLoader");
            _handLoader = Game.Find("HandTextureLoader");
            if (managerType != null)
            {
                _instance = managerType.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null);
                _local = managerType.GetField("LocalPlayer", Any);
                _players = managerType.GetField("Players", Any);
                _room = managerType.GetMethod("get_RoomSettings", Any, null, Type.EmptyTypes, null);
                // GameMode is looked up on the return type of the RoomSettings getter.
                _mode = _room != null ? _room.ReturnType.GetMethod("get_GameMode", Any, null, Type.EmptyTypes, null) : null;
            }
            if (bodyType != null)
            {
                _spawnTime = bodyType.GetMethod("get_SpawnTime", Any, null, Type.EmptyTypes, null);
                _isDead = bodyType.GetMethod("get_IsDead", Any, null, Type.EmptyTypes, null);
                _isZombie = bodyType.GetMethod("get_IsZombie", Any, null, Type.EmptyTypes, null);
                _initEnemyWeapon = bodyType.GetMethod("InitEnemyWeapon", Any, null, Type.EmptyTypes, null);
                // InitWear must take two bools, matching the arguments stage 1 passes.
                _initWear = bodyType.GetMethod("InitWear", Any, null, new Type[] { typeof(bool), typeof(bool) }, null);
                _hide = bodyType.GetMethod("Hide", Any, null, Type.EmptyTypes, null);
                _shotController = bodyType.GetMethod("get_ShotController", Any, null, Type.EmptyTypes, null);
                _weaponInfo = bodyType.GetMethod("get_WeaponInfo", Any, null, Type.EmptyTypes, null);
            }
            if (_loader != null)
            {
                _textureId = _loader.GetField("textureID", Any);
                _folder = _loader.GetField("Folder", Any);
            }
            if (soundType != null)
            {
                _muted = soundType.GetMethod("get_SoundIsMute", Any, null, Type.EmptyTypes, null);
                _volume = soundType.GetMethod("get_SoundVolumeEffect", Any, null, Type.EmptyTypes, null);
            }
            // Return and field types are checked so the later long conversions, bool casts and
            // string reads hold.
            bool core = _instance != null && _instance.IsStatic && _spawnTime != null && _spawnTime.ReturnType == typeof(long);
            bool join = core && _local != null && _players != null && _shotController != null && _weaponInfo != null
                && _look != null && _textureId != null && _textureId.FieldType == typeof(string) && _folder != null && _folder.FieldType == typeof(string);
            bool newcomers = core && _room != null && _mode != null
                && _isDead != null && _isDead.ReturnType == typeof(bool) && _isZombie != null && _isZombie.ReturnType == typeof(bool)
                && _initEnemyWeapon != null && _initWear != null && _hide != null;
            // Each path whose members are missing is switched off with one warning; the other may
            // still run.
            if (!join) Off(ref _joinOff, "join off, game members not found");
            if (!newcomers) Off(ref _bodiesOff, "newcomers off, game members not found");
            return join || newcomers;
        }

        /// <summary>
        /// Also ends any join in progress as failed.
        /// </summary>
        static void JoinOff(Exception ex)
        {
            _join = Done;
            _joinEnd = "failed";
            Off(ref _joinOff, "join off for the session (" + Reason(ex) + ")");
        }

        static void BodiesOff(Exception ex)
        {
            Off(ref _bodiesOff, "newcomers off for the session (" + Reason(ex) + ")");
        }

        static void Off(ref bool flag, string why)
        {
            // A flag already set logs nothing, so each path warns at most once.
            if (flag) return;
            flag = true;
            Debug.LogWarning("[CCNetcode] warm-up: " + why);
        }

        static string Reason(Exception ex)
        {
            // Reflection's Invoke wraps the game's exception in TargetInvocationException; the
            // inner one is reported instead.
            Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            return inner.GetType().Name + ": " + inner.Message;
        }

        static double Ms(long since)
        {
            // Example: a frequency of 10,000,000 and a difference of 60,000 ticks give 6 ms.
            return (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Gives the join summary alone, or with true adds switch states, newcomer counts and
        /// MapTextures.Report.
        /// </summary>
        static string Report(bool all)
        {
            string join = _joinMs.ToString("0.0") + " ms over " + _joinFrames + " frame(s), worst frame " + _joinWorstMs.ToString("0.0")
                + " ms; weapons " + _weapons + ", textures asked " + _textures + ", clips loaded " + _sounds
                + ", meshes drawn " + _drawn + " in " + _renders + " render(s), gc " + (_gcMs >= 0 ? _gcMs.ToString("0.0") + " ms" : "skipped");
            if (!all) return join;
            return "warm-up: join " + (Config.WarmUpJoin && !_joinOff ? "on" : "off") + ", newcomers " + (Config.WarmUpBodies && !_bodiesOff ? "on" : "off")
                + "; last join " + _joinEnd + ": " + join
                + "; newcomers this scene " + _prepared + " prepared, " + _skipped + " skipped (spawned, drawn, zombie or gone), "
                + _bodiesMs.ToString("0.0") + " ms, worst stage " + _bodiesWorstMs.ToString("0.0") + " ms, " + _newcomers.Count + " waiting, " + _bodyDraws + " meshes drawn"
                + "; kept for the spawn: " + _quenched + " renderer(s) switched off, " + _restored + " back on, "
                + _silenced + " sound(s) stopped, " + _replayed + " replayed, " + _held.Count + " newcomer(s) not spawned yet; " + MapTextures.Report();
        }

        internal static bool Command(object[] args)
        {
            // args[1] is the target and args[2] the mode, both trimmed and lower-cased; missing
            // ones become empty.
            string target = args.Length > 1 && args[1] != null ? args[1].ToString().Trim().ToLowerInvariant() : "";
            string mode = args.Length > 2 && args[2] != null ? args[2].ToString().Trim().ToLowerInvariant() : "";
            // "on" or "off" sets both paths; "join" or "bodies" followed by on or off sets one.
            // Anything else only prints the report.
            if (target == "on" || target == "off")
            {
                Config.WarmUpJoin = target == "on";
                Config.WarmUpBodies = target == "on";
            }
            else if (target == "join" || target == "bodies")
            {
                if (mode == "on" || mode == "off")
                {
                    // Changing the config does not clear a session switch set by a failure, and
                    // switching join on does not start one; OnGameState does.
                    if (target == "join") Config.WarmUpJoin = mode == "on"; else Config.WarmUpBodies = mode == "on";
                }
            }
            Debug.Log("[CCNetcode] " + Report(true));
            return false;
        }
    }
}

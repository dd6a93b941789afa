/*
 * Plays a remote gatling's spin-up from its launch and stop packets, and ends fire loops that
 * never received a stop. Observe takes each shot packet. A launch creates a Turning entry that
 * plays the load clip and sets when the barrel starts turning, a stop removes that entry and plays
 * the stop clip, and any other mode records burst activity. Tick runs repeatedly: it starts the
 * spin clip and the whirr loop once an entry's time arrives, and it ends bursts after a weapon
 * swap or a quiet gap. Game members are found by reflection once, in Bind. A failure switches off
 * either the whole feature (Off) or only burst handling (BurstOff) until Reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // A remote gatling only sends a launch and a stop packet, so the wind-up,
    // the turning barrel and its whirr loop are played here from those packets.
    // A remote fire loop that never received its stop is ended after a quiet
    // spell or a weapon swap.
    internal static class Spin
    {
        private const int GatlingGun = 6;
        private const byte LaunchModeLaunch = 1;
        private const byte LaunchModeBlow = 2;
        // Wind-up before the barrel turns: short for the M249/FNMAG models,
        // long for everything else.
        private const float ShortSpin = 0.4f;
        /// <summary>
        /// Totals 1.125 seconds; Delay returns this when no M249 or FNMAG name is found or there is
        /// no barrel.
        /// </summary>
        private const float LongSpin = 0.5f + 0.5f + 0.125f;
        private const float WhirrReach = 2f;
        // The whirr loop plays on an empty child of the actor with this name.
        private const string LoopHost = "CCSpinLoop";
        // A stop followed by a launch within this time, on the next frame at
        // most, is a burst that continues.
        private const float HotWindow = 0.12f;
        private const int PhaseEnemy = 3;
        private const int PhaseEnemyState = 4;
        // How long after the last shot packet a remote burst is believed to be
        // still shooting. A longer quiet gap ends it.
        private const float BurstSilence = 1f;

        /// <summary>
        /// Set before binding is attempted, so a failed bind is not retried until Reset clears both
        /// this and _failed.
        /// </summary>
        private static bool _bound;
        /// <summary>
        /// Set by Off; while it is true, Observe ignores every packet.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Lets Missing log only once until Reset.
        /// </summary>
        private static bool _quiet;
        /// <summary>
        /// Lets Told log the first loop's settings only once until Reset.
        /// </summary>
        private static bool _told;
        private static MethodInfo _weaponType;
        private static MethodInfo _launchMode;
        private static MethodInfo _shotAnimation;
        private static MethodInfo _audio;
        private static MethodInfo _isDead;
        private static Type _animatorType;
        private static string _loadClip;
        private static string _spinClip;
        private static string _stopClip;
        private static string _whirrPath;
        private static string _whirrName;
        private static AudioClip _whirr;
        private static bool _whirrTried;

        /// <summary>
        /// Keyed by actor instance id; _blown holds each actor's last stop, which the next launch
        /// reads to decide whether the burst continues.
        /// </summary>
        private static readonly Dictionary<int, Turning> _turning = new Dictionary<int, Turning>();
        private static readonly Dictionary<int, Blown> _blown = new Dictionary<int, Blown>();
        /// <summary>
        /// Collects ids during Tick's loop so they can be stopped afterwards, because Stop removes
        /// entries from _turning while it is being enumerated.
        /// </summary>
        private static readonly List<int> _ended = new List<int>();

        // Burst detection, per remote enemy: whether one is firing now, which
        // weapon it is firing, and when it last was.
        private static readonly Dictionary<int, Burst> _burst = new Dictionary<int, Burst>();
        private static readonly List<int> _gone = new List<int>();
        /// <summary>
        /// Sentinel equal to no weapon value, so the first See on a new Burst always reads the
        /// weapon type, even when the current weapon is null.
        /// </summary>
        private static readonly object Unseen = new object();
        /// <summary>
        /// Number of bursts with Active set; each change of Active adjusts it, and Tick skips burst
        /// checks at zero.
        /// </summary>
        private static int _live;
        /// <summary>
        /// Disables only burst detection; spin-up keeps working.
        /// </summary>
        private static bool _burstOff;
        private static string _shotM134;
        private static string _shotM249;
        private static MethodInfo _controllerOf;
        private static MethodInfo _currentOf;
        private static MethodInfo _typeOf;
        private static MethodInfo _effectsOf;
        private static MethodInfo _gatlingEffect;
        /// <summary>
        /// Launch-mode value 2 converted to the found enum type, passed to the gatling effect when
        /// End stops a fire sound.
        /// </summary>
        private static object _blowMode;
        /// <summary>
        /// Reasons already logged by End, so each reason warns once until Reset.
        /// </summary>
        private static readonly HashSet<string> _said = new HashSet<string>();

        /// <summary>
        /// Stops every whirr loop and drops all per-actor state. Burst detection is re-enabled only
        /// if its members were bound (_gatlingEffect non-null). A failed bind is retried on the
        /// next packet because _bound is cleared together with _failed.
        /// </summary>
        internal static void Reset()
        {
            foreach (KeyValuePair<int, Turning> entry in _turning)
                if (entry.Value.Loop != null) entry.Value.Loop.Stop();
            _turning.Clear();
            _blown.Clear();
            _burst.Clear();
            _live = 0;
            _said.Clear();
            _whirrTried = false;
            SpinClip.Reset();
            if (_gatlingEffect != null) _burstOff = false;
            _told = false;
            if (_failed)
            {
                _failed = false;
                _bound = false;
            }
            _quiet = false;
        }

        public static void Observe(object shot, object player, int phase)
        {
            // Only enemy phases 3 and 4 are handled, and only when the player is a Component,
            // whose instance id keys all state.
            if (!Config.GatlingStop || (phase != PhaseEnemy && phase != PhaseEnemyState) || shot == null) return;
            Component actor = player as Component;
            if (actor == null || _failed) return;
            try
            {
                // Bind does its work only on the first call, using the types of the first packet
                // seen.
                Bind(shot.GetType(), ((object)player).GetType());
                // Any weapon type other than 6 is ignored.
                if (_failed || Convert.ToInt32(_weaponType.Invoke(shot, null)) != GatlingGun) return;
                int id = actor.GetInstanceID();
                byte mode = Convert.ToByte(_launchMode.Invoke(shot, null));
                if (mode == LaunchModeLaunch) Start(id, actor, player);
                else if (mode == LaunchModeBlow)
                {
                    // Remembered so a launch right behind it continues the
                    // turn instead of winding up again.
                    Turning turning;
                    Blown blown = new Blown();
                    blown.When = Time.realtimeSinceStartup;
                    // ReadyAt is when the stopped turn would have reached full spin; with no turn
                    // running it is the stop time itself, so a following launch counts as ready at
                    // once.
                    blown.ReadyAt = _turning.TryGetValue(id, out turning) ? turning.At : blown.When;
                    blown.Frame = Time.frameCount;
                    _blown[id] = blown;
                    Stop(id, true);
                    Burst cutBurst;
                    // A received stop ends the burst here without End, so no extra effect call is
                    // made.
                    if (_burst.TryGetValue(id, out cutBurst) && cutBurst.Active)
                    {
                        cutBurst.Active = false;
                        _live--;
                    }
                }
                else
                {
                    // Any other launch mode counts as a shot and ends a running spin-up silently,
                    // without the stop clip.
                    Stop(id, false);
                    if (!_burstOff)
                    {
                        try
                        {
                            // A failure here only switches off burst detection; spin-up continues.
                            Note(id, actor);
                        }
                        catch (Exception ex)
                        {
                            BurstOff(ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure switches the whole feature off.
                Off(ex.Message);
            }
        }

        internal static void Tick()
        {
            // Returns at once when nothing is turning and no burst is active.
            if (_turning.Count == 0 && _live == 0) return;
            float now = Time.realtimeSinceStartup;
            if (_live > 0)
            {
                try { TickBursts(now); }
                catch (Exception ex) { BurstOff(ex.Message); }
            }
            _ended.Clear();
            foreach (KeyValuePair<int, Turning> entry in _turning)
            {
                Turning t = entry.Value;
                try
                {
                    // A destroyed actor, a dead player or every barrel renderer hidden ends the
                    // turn; the stop happens after the loop because Stop changes _turning.
                    if (t.Actor == null || (t.Dead != null && t.Dead()) || !Held(t.Parts)) { _ended.Add(entry.Key); continue; }
                    // Still winding up.
                    if (now < t.At) continue;
                    // The spin clip is requested on every tick after At, not just once.
                    if (t.Barrel != null && t.Play != null) t.Play(_spinClip, t.Barrel);
                    if (t.Loop != null)
                    {
                        // The whirr follows the player's own voice volume and
                        // mute.
                        if (t.Audio != null)
                        {
                            t.Loop.volume = t.Audio.volume;
                            t.Loop.mute = t.Audio.mute;
                        }
                        AudioClip clip = WhirrClip();
                        // A sound pack clip can appear later and replaces the Resources clip; the
                        // source is stopped first so the new clip starts playing.
                        if (clip != null && t.Loop.clip != clip)
                        {
                            t.Loop.Stop();
                            t.Loop.clip = clip;
                        }
                        if (!t.Loop.isPlaying)
                        {
                            t.Loop.Play();
                            Told(t.Loop);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Off(ex.Message);
                    // Off has already cleared _turning, so the loop must not continue.
                    return;
                }
            }
            for (int i = 0; i < _ended.Count; i++) Stop(_ended[i], false);
        }

        /// <summary>
        /// Destroyed actors are removed after the loop, with _live decremented if their burst was
        /// still active. For an active burst, See refreshes the weapon. A swap away after the gun
        /// was held ends the burst first; otherwise more than 1 second since the last shot ends it.
        /// Example: last shot at 20.0 and a tick at 21.05 gives 1.05 &gt; 1, reason silence.
        /// </summary>
        private static void TickBursts(float now)
        {
            _gone.Clear();
            foreach (KeyValuePair<int, Burst> entry in _burst)
            {
                Burst burst = entry.Value;
                if (burst.Actor == null) { _gone.Add(entry.Key); continue; }
                if (!burst.Active) continue;
                See(burst);
                if (!burst.Gun && burst.WasGun) End(burst, "swap");
                else if (now - burst.Last > BurstSilence) End(burst, "silence");
            }
            for (int i = 0; i < _gone.Count; i++)
            {
                if (_burst[_gone[i]].Active) _live--;
                _burst.Remove(_gone[i]);
            }
        }

        /// <summary>
        /// Creates the actor's Burst on its first shot, storing the voice AudioSource and a weapon
        /// reader. A new or ended burst becomes active with WasGun cleared, so a swap only counts
        /// once the gun has been seen again. Last is refreshed on every shot.
        /// </summary>
        private static void Note(int id, Component actor)
        {
            Burst burst;
            if (!_burst.TryGetValue(id, out burst))
            {
                burst = new Burst();
                burst.Actor = actor;
                burst.Voice = _audio.Invoke(actor, null) as AudioSource;
                burst.Current = WeaponOf(actor);
                // Forces the following See to read the weapon.
                burst.Seen = Unseen;
                _burst[id] = burst;
            }
            if (!burst.Active)
            {
                burst.Active = true;
                burst.WasGun = false;
                _live++;
            }
            See(burst);
            burst.Last = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Returns null when the actor has no controller, which See treats as holding the gun. It
        /// first tries a closed delegate to the CurrentWeapon getter; if that can't be made
        /// (throwOnBindFailure is false), the getter is invoked by reflection on each call.
        /// </summary>
        private static Func<object> WeaponOf(Component actor)
        {
            Component controller = _controllerOf.Invoke(actor, null) as Component;
            if (controller == null) return null;
            Func<object> bound = Delegate.CreateDelegate(typeof(Func<object>), controller, _currentOf, false) as Func<object>;
            if (bound != null) return bound;
            return delegate { return _currentOf.Invoke(controller, null); };
        }

        /// <summary>
        /// Reads the weapon type only when the current weapon object changes, then caches it. Gun
        /// means type 6; WasGun latches once the gun is seen during this burst.
        /// </summary>
        private static void See(Burst burst)
        {
            object current = burst.Current != null ? burst.Current() : null;
            if (current != burst.Seen)
            {
                burst.Seen = current;
                // A weapon that cannot be read counts as the gun.
                burst.Gun = current == null || Convert.ToInt32(_typeOf.Invoke(current, null)) == GatlingGun;
            }
            if (burst.Gun) burst.WasGun = true;
        }

        /// <summary>
        /// Marks the burst inactive, then acts only when the player's voice is still looping one of
        /// the two shot clips named in the game's static strings. In that case it calls the effect
        /// manager's gatling effect with the blow mode, the actor and false, and warns once per
        /// reason.
        /// </summary>
        private static void End(Burst burst, string why)
        {
            burst.Active = false;
            _live--;
            AudioSource source = burst.Voice;
            if (source == null || !source.isPlaying || !source.loop || source.clip == null) return;
            string name = source.clip.name;
            if (name != _shotM134 && name != _shotM249) return;
            Component effects = _effectsOf.Invoke(null, null) as Component;
            if (effects == null) return;
            _gatlingEffect.Invoke(effects, new object[] { _blowMode, burst.Actor, false });
            if (_said.Add(why))
                Debug.LogWarning("[CCNetcode] remote fire loop ended without a BLOW: reason=" + why);
        }

        // True when no parts are known or any of them is rendered.
        private static bool Held(Renderer[] parts)
        {
            // With no known parts, visibility isn't checked and the turn continues.
            if (parts == null || parts.Length == 0) return true;
            for (int i = 0; i < parts.Length; i++)
            {
                Renderer part = parts[i];
                if (part != null && part.enabled && part.gameObject.activeInHierarchy) return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces any running turn for the actor. A launch is hot when a stop for this actor came
        /// at most one frame and under 0.12 s earlier. Example: stop at 12.00 with ReadyAt 11.125,
        /// then a launch at 12.05 on the next frame: hot and ready, so no load clip and At is
        /// 12.05. With ReadyAt 12.5 instead, the load clip plays and At is 12.5, keeping the
        /// original wind-up end. A cold launch waits Delay from now.
        /// </summary>
        private static void Start(int id, Component actor, object player)
        {
            Stop(id, false);
            float now = Time.realtimeSinceStartup;
            Blown blown;
            bool hot = _blown.TryGetValue(id, out blown) && Time.frameCount - blown.Frame <= 1 && now - blown.When < HotWindow;
            _blown.Remove(id);
            bool ready = hot && blown.ReadyAt <= now;
            Transform barrel = Barrel(actor.transform);
            Component animator = actor.GetComponent(_animatorType);
            Action<string, Transform> play = null;
            if (barrel == null || animator == null)
            {
                Missing(barrel == null ? "no weapon model carries the spin clip" : "the actor has no animator");
                // Without an animator the barrel is dropped as well, so no clip plays and there
                // are no parts to check; only the whirr runs.
                barrel = null;
            }
            else
            {
                play = Bound(animator);
                if (!ready) play(_loadClip, barrel);
            }
            // The player's voice, whose settings the loop copies; null when its getter wasn't
            // found.
            AudioSource audio = _audio != null ? _audio.Invoke(player, null) as AudioSource : null;
            Turning turning = new Turning();
            turning.At = hot ? Mathf.Max(now, blown.ReadyAt) : now + Delay(barrel);
            turning.Actor = actor;
            turning.Barrel = barrel;
            turning.Animator = animator;
            turning.Audio = audio;
            turning.Loop = LoopSource(actor.transform, audio);
            turning.Parts = barrel != null ? barrel.GetComponentsInChildren<Renderer>(true) : null;
            turning.Play = play;
            if (_isDead != null)
            {
                try
                {
                    // CreateDelegate throws if the IsDead getter doesn't fit Func<bool>; death is
                    // then not checked.
                    turning.Dead = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), player, _isDead);
                }
                catch (Exception)
                {
                    turning.Dead = null;
                }
            }
            // Renderers already hidden at launch would end the turn on its first tick, so
            // visibility checking is dropped for this turn instead.
            if (turning.Parts != null && !Held(turning.Parts)) turning.Parts = null;
            _turning[id] = turning;
        }

        /// <summary>
        /// Prefers the sound pack's clip under the whirr name. Otherwise it loads from Resources by
        /// folder plus name, trying only once until Reset even when the load returns null.
        /// </summary>
        private static AudioClip WhirrClip()
        {
            AudioClip clip = SoundPack.Clip(_whirrName);
            if (clip != null) return clip;
            if (_whirr == null && _whirrPath != null && !_whirrTried)
            {
                _whirrTried = true;
                _whirr = Resources.Load(_whirrPath) as AudioClip;
            }
            return _whirr;
        }

        /// <summary>
        /// Reuses or creates a child named CCSpinLoop at the actor's origin, so the loop moves with
        /// the actor. Spatial settings come from the voice, with minDistance doubled and
        /// maxDistance kept above it: a voice with min 5 and max 8 gives min 10 and max 11. Without
        /// a voice the source is fully 3D. With no clip it logs once and returns null, leaving the
        /// turn silent.
        /// </summary>
        private static AudioSource LoopSource(Transform actor, AudioSource like)
        {
            AudioClip clip = WhirrClip();
            if (clip == null)
            {
                Missing("the spin sound is not in the game's resources");
                return null;
            }
            Transform host = actor.Find(LoopHost);
            AudioSource source = host != null ? host.GetComponent<AudioSource>() : null;
            if (source == null)
            {
                // An existing host without an AudioSource is reused rather than duplicated.
                GameObject go = host != null ? host.gameObject : new GameObject(LoopHost);
                go.transform.parent = actor;
                go.transform.localPosition = Vector3.zero;
                source = go.AddComponent<AudioSource>();
            }
            source.playOnAwake = false;
            source.loop = true;
            source.clip = clip;
            if (like != null)
            {
                source.spatialBlend = like.spatialBlend;
                source.rolloffMode = like.rolloffMode;
                source.minDistance = like.minDistance * 2f;
                source.maxDistance = Mathf.Max(like.maxDistance, source.minDistance + 1f);
                source.dopplerLevel = like.dopplerLevel;
                source.spread = like.spread;
                source.priority = like.priority;
                source.outputAudioMixerGroup = like.outputAudioMixerGroup;
                if (like.rolloffMode == AudioRolloffMode.Custom)
                    source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, like.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                source.volume = like.volume;
                source.mute = like.mute;
            }
            else
            {
                source.spatialBlend = 1f;
            }
            return source;
        }

        private static void Told(AudioSource loop)
        {
            if (_told) return;
            _told = true;
            Debug.LogWarning("[CCNetcode] remote spin loop on: min=" + loop.minDistance.ToString("F1")
                + " max=" + loop.maxDistance.ToString("F1")
                + " blend=" + loop.spatialBlend.ToString("F2")
                + " rolloff=" + loop.rolloffMode
                + " vol=" + loop.volume.ToString("F2"));
        }

        /// <summary>
        /// Tries a closed delegate to ShotWeaponAnimation on this animator. If the signature
        /// doesn't bind, it falls back to a reflective invoke that reuses one argument array per
        /// animator.
        /// </summary>
        private static Action<string, Transform> Bound(Component animator)
        {
            try
            {
                return (Action<string, Transform>)Delegate.CreateDelegate(typeof(Action<string, Transform>), animator, _shotAnimation);
            }
            catch (Exception)
            {
                Component target = animator;
                object[] args = new object[2];
                return delegate(string clip, Transform bone)
                {
                    args[0] = clip;
                    args[1] = bone;
                    _shotAnimation.Invoke(target, args);
                };
            }
        }

        /// <summary>
        /// Checks the barrel and up to three ancestors for M249 or FNMAG in their names, ignoring
        /// case. Example: a barrel under a node named Weapon_FNMAG_01 at depth 2 gives 0.4 s.
        /// </summary>
        private static float Delay(Transform barrel)
        {
            if (barrel == null) return LongSpin;
            Transform node = barrel;
            for (int depth = 0; depth < 4 && node != null; node = node.parent, depth++)
            {
                string name = node.name;
                if (name == null) continue;
                if (name.IndexOf("M249", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("FNMAG", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ShortSpin;
            }
            return LongSpin;
        }

        /// <summary>
        /// Does nothing when the actor has no turn. When play is true, the stop clip is played by
        /// direct reflection rather than through the cached delegate.
        /// </summary>
        private static void Stop(int id, bool play)
        {
            Turning turning;
            if (!_turning.TryGetValue(id, out turning)) return;
            _turning.Remove(id);
            if (turning.Loop != null) turning.Loop.Stop();
            if (play && turning.Animator != null && turning.Barrel != null)
                _shotAnimation.Invoke(turning.Animator, new object[] { _stopClip, turning.Barrel });
        }

        // The weapon model carrying the load clip, a visible one first.
        private static Transform Barrel(Transform actor)
        {
            // Inactive children are included, so a hidden weapon can still serve as the fallback.
            Animation[] animations = actor.GetComponentsInChildren<Animation>(true);
            Transform fallback = null;
            for (int i = 0; i < animations.Length; i++)
            {
                Animation animation = animations[i];
                // The indexer returns null when that Animation has no clip with this name.
                if (animation == null || animation[_loadClip] == null) continue;
                if (Visible(animation)) return animation.transform;
                if (fallback == null) fallback = animation.transform;
            }
            return fallback;
        }

        private static bool Visible(Animation animation)
        {
            Renderer[] renderers = animation.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null && renderers[i].enabled && renderers[i].gameObject.activeInHierarchy) return true;
            return false;
        }

        /// <summary>
        /// Looks up property getters on the types from the first packet's shot and player. Clip
        /// names and the whirr path come from static string fields of a type returned by Game.Find.
        /// If any member needed for spin-up is missing, Off is called, but burst members are still
        /// bound afterwards.
        /// </summary>
        private static void Bind(Type shot, Type player)
        {
            if (_bound) return;
            _bound = true;
            try
            {
                _weaponType = shot.GetMethod("get_WeaponType", Type.EmptyTypes);
                _launchMode = shot.GetMethod("get_LaunchMode", Type.EmptyTypes);
                _audio = player.GetMethod("get_Audio", Type.EmptyTypes);
                _isDead = player.GetMethod("get_IsDead", Type.EmptyTypes);
                _animatorType = Game.Find("ActorAnimator");
                _shotAnimation = _animatorType != null
                    ? _animatorType.GetMethod("ShotWeaponAnimation", new Type[] { typeof(string), typeof(Transform) })
                    : null;
                Type strings = Game.Find("扸");
                _loadClip = Text(strings, "垥");
                _spinClip = Text(strings, "垭");
                _stopClip = Text(strings, "垫");
                string folder = Text(strings, "坯");
                string whirr = Text(strings, "彷");
                _whirrPath = folder != null && whirr != null ? folder + whirr : null;
                _whirrName = whirr;
                if (_weaponType == null || _launchMode == null || _animatorType == null || _shotAnimation == null
                    || _loadClip == null || _spinClip == null || _stopClip == null)
                    Off("clips or animator not found");
                BindBurst(player, strings);
            }
            catch (Exception ex)
            {
                Off(ex.Message);
            }
        }

        /// <summary>
        /// Burst detection needs the voice, the chain from player to controller to current weapon
        /// to type (each resolved from the previous return type), the effect manager instance, its
        /// gatling method, the blow mode and both shot clip names. If any is missing or a lookup
        /// throws, only burst detection is switched off, and _gatlingEffect is cleared so Reset
        /// does not switch it back on.
        /// </summary>
        private static void BindBurst(Type player, Type strings)
        {
            try
            {
                _controllerOf = player.GetMethod("get_WeaponController", Type.EmptyTypes);
                _currentOf = _controllerOf != null ? _controllerOf.ReturnType.GetMethod("get_CurrentWeapon", Type.EmptyTypes) : null;
                _typeOf = _currentOf != null ? _currentOf.ReturnType.GetMethod("get_Type", Type.EmptyTypes) : null;
                Type effects = Game.Find("EffectManager");
                _effectsOf = effects != null ? effects.GetMethod("get_Instance", Type.EmptyTypes) : null;
                _gatlingEffect = effects != null ? effects.GetMethod("gatlingGunEffect") : null;
                Type modes = Game.Find("ft");
                _blowMode = modes != null ? Enum.ToObject(modes, LaunchModeBlow) : null;
                _shotM134 = Text(strings, "徰");
                _shotM249 = Text(strings, "徯");
                if (_audio == null || _controllerOf == null || _currentOf == null || _typeOf == null
                    || _effectsOf == null || _gatlingEffect == null || _blowMode == null
                    || _shotM134 == null || _shotM249 == null)
                {
                    _gatlingEffect = null;
                    BurstOff("clips or weapon members not found");
                }
            }
            catch (Exception ex)
            {
                _gatlingEffect = null;
                BurstOff(ex.Message);
            }
        }

        /// <summary>
        /// Reads a static field of any visibility; returns null when the type or field is missing
        /// or the value is not a string.
        /// </summary>
        private static string Text(Type strings, string field)
        {
            FieldInfo info = strings != null
                ? strings.GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                : null;
            if (info == null) return null;
            return info.GetValue(null) as string;
        }

        /// <summary>
        /// Logs a reason once until Reset; spin-up continues without the missing part.
        /// </summary>
        private static void Missing(string why)
        {
            if (_quiet) return;
            _quiet = true;
            Debug.LogWarning("[CCNetcode] remote spin-up has nothing to turn: " + why);
        }

        /// <summary>
        /// Switches the whole feature off once: stops loops, drops turns and bursts, and zeroes
        /// _live; _blown is left as it is. Observe ignores packets until Reset.
        /// </summary>
        private static void Off(string why)
        {
            if (_failed) return;
            _failed = true;
            foreach (KeyValuePair<int, Turning> entry in _turning)
                if (entry.Value.Loop != null) entry.Value.Loop.Stop();
            _turning.Clear();
            _burst.Clear();
            _live = 0;
            Debug.LogWarning("[CCNetcode] remote spin-up off: " + why);
        }

        /// <summary>
        /// Switches off only burst detection; spin-up state is left untouched.
        /// </summary>
        private static void BurstOff(string why)
        {
            if (_burstOff) return;
            _burstOff = true;
            _burst.Clear();
            _live = 0;
            Debug.LogWarning("[CCNetcode] remote burst stop off: " + why);
        }

        /// <summary>
        /// One launch's spin-up: At is when the barrel begins turning, Parts are the barrel
        /// renderers whose hiding ends it, Play is the cached animation call, Loop is the whirr
        /// source and Audio is the voice it mirrors.
        /// </summary>
        private sealed class Turning
        {
            public float At;
            public Component Actor;
            public Transform Barrel;
            public Component Animator;
            public AudioSource Audio;
            public AudioSource Loop;
            public Renderer[] Parts;
            public Func<bool> Dead;
            public Action<string, Transform> Play;
        }

        /// <summary>
        /// Per-actor fire state between shots: Voice is the source whose looping shot clip End
        /// stops, Current reads the held weapon, Seen is the last weapon object read, and Last is
        /// the time of the latest shot packet.
        /// </summary>
        private sealed class Burst
        {
            public Component Actor;
            public AudioSource Voice;
            public Func<object> Current;
            public object Seen;
            public bool Gun;
            public bool WasGun;
            public bool Active;
            public float Last;
        }

        /// <summary>
        /// An actor's last stop: its time, its frame, and when the stopped turn would have been at
        /// full speed.
        /// </summary>
        private struct Blown
        {
            public float When;
            public float ReadyAt;
            public int Frame;
        }
    }
}

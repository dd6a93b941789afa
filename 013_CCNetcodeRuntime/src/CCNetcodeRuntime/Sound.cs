/*
 * Routes players' reload and voice clips into child AudioSources under each player's stock source,
 * so a reload's sounds can be cut, retimed or pitched without touching the stock source. Delayed
 * clips bound for a reload source are taken from the stock scheduler by Take into a shared pending
 * list. Clips belonging to a Reload.Plan are placed by PlanSound into the plan's time windows,
 * played at once on a pooled source or queued. Tick must run every frame: it watches other
 * players' tracked reloads, drives fades and stops, and fires due pending entries. Game members
 * are reached by reflection and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// All state is static and shared by the local player and every tracked remote player; it
    /// drives Unity's AudioSource API, which is used from the main thread only.
    /// </summary>
    public static class Sound
    {
        // Cap on the delayed stock clips waiting at once.
        private const int MaxPending = 128;

        // Cap on the planned clips of other players' reloads waiting at once.
        private const int RemotePlannedMax = 1024;

        // How long another player's reload is watched past its last delayed clip.
        private const float Tail = 4.5f;

        private const int CutLines = 8;
        /// <summary>
        /// Added to the stop time from Weapon.ReloadFollow before the local reload source is
        /// silenced; a stop of 0.8 s becomes due 0.85 s later.
        /// </summary>
        private const float StopGrace = 0.05f;
        /// <summary>
        /// Length of the linear volume ramp to zero before a source is stopped; it also pads the
        /// window end of a natural plan in Stretch.
        /// </summary>
        private const float FadeSeconds = 0.04f;

        /// <summary>
        /// Roles a clip can take in a plan, read from its name by RoleOf; a single clip names no
        /// reload part and has no delay.
        /// </summary>
        private const int RoleSingle = 0;
        private const int RoleStart = 1;
        private const int RoleAmmo = 2;
        private const int RoleEnd = 3;
        /// <summary>
        /// Bounds of the pitch FitPitch can return; only a single-role clip may go below 1.
        /// </summary>
        private const float MinPitch = 0.5f;
        private const float MaxPitch = 3f;
        private const float EndPitch = 2f;
        /// <summary>
        /// Most pooled sources one pool may hold, counted separately for the local pool and for
        /// each remote's pool.
        /// </summary>
        private const int PoolMax = 12;
        /// <summary>
        /// A planned clip is skipped when less than this is left of its window, or when its seek
        /// point falls this close to the clip's end.
        /// </summary>
        private const float MinRoom = 0.03f;
        /// <summary>
        /// A planned clip later than this is started part-way in rather than from its beginning.
        /// </summary>
        private const float SeekAfter = 0.03f;

        /// <summary>
        /// Holds three kinds of entries, told apart by flags: stop markers (Stop), planned clips
        /// (Planned) and stock delayed clips (neither). Tick walks it backward and removes each
        /// entry once it is due.
        /// </summary>
        private static readonly List<Pending> _pending = new List<Pending>();
        /// <summary>
        /// Tracked other players; Of finds an entry by the actor reference, so each actor has at
        /// most one entry here.
        /// </summary>
        private static readonly List<Remote> _remotes = new List<Remote>();
        /// <summary>
        /// Count of lines Told has logged this session.
        /// </summary>
        private static int _cutLines;
        /// <summary>
        /// True while the local reload source carries a pitch set by Follow instead of the stock
        /// pitch, so Follow and CutReload know to put it back.
        /// </summary>
        private static bool _pitched;
        /// <summary>
        /// Serial of the reload whose stop is already queued, so one reload queues its stop only
        /// once; it starts at -1.
        /// </summary>
        private static int _stopSerial = -1;
        /// <summary>
        /// The single local fade started by Silence: the fading source, the realtime it began and
        /// the volume restored after the stop.
        /// </summary>
        private static AudioSource _fade;
        private static float _fadeAt;
        private static float _fadeVolume;

        // The local player's reload and voice clips play in child sources of their own.
        private const string ReloadHost = "CCReloadSound";
        private const string VoiceHost = "CCVoiceSound";

        /// <summary>
        /// Play method of the sound manager and the enum type of its mode parameter, bound once by
        /// BindPlay.
        /// </summary>
        private static MethodInfo _play;
        private static Type _modeType;
        /// <summary>
        /// Reflection handles for the player manager's Instance getter and its LocalPlayer field,
        /// used by LocalSource.
        /// </summary>
        private static MethodInfo _instance;
        private static MethodInfo _audioOf;
        private static FieldInfo _localPlayer;
        /// <summary>
        /// Audio source of the local player; once found it is kept and not looked up again.
        /// </summary>
        private static AudioSource _local;
        /// <summary>
        /// The local player's dedicated reload child and voice child, made by Child.
        /// </summary>
        private static AudioSource _reload;
        private static AudioSource _voice;
        /// <summary>
        /// Getter of a player's audio source, bound from the first player type AudioOf meets.
        /// </summary>
        private static MethodInfo _anyAudioOf;
        /// <summary>
        /// Weapon controller getter, current weapon getter and death getter of remote players,
        /// bound once by BindRemote; each is null when not found.
        /// </summary>
        private static MethodInfo _controllerOf;
        private static MethodInfo _currentOf;
        private static MethodInfo _isDead;
        /// <summary>
        /// Each flag lets its warning be logged only once a session.
        /// </summary>
        private static bool _logged;
        private static bool _remoteLogged;
        private static bool _remoteBound;
        private static bool _droppedLogged;
        /// <summary>
        /// The manager's clip-table field, found by ClipOf and rechecked whenever the manager type
        /// differs.
        /// </summary>
        private static FieldInfo _clips;
        /// <summary>
        /// Parallel to _pool: the frame each pooled source was last handed out, or -1 if never.
        /// </summary>
        private static readonly List<AudioSource> _pool = new List<AudioSource>();
        private static readonly List<int> _poolFrame = new List<int>();
        /// <summary>
        /// Window ends of playing pooled clips, and the volume ramps that follow them; both are
        /// driven by TickPlanned.
        /// </summary>
        private static readonly List<StopAt> _stops = new List<StopAt>();
        private static readonly List<Fading> _fades = new List<Fading>();

        // One tracked reload of another player's: his stock source, the child his clips play in,
        // the pool of his planned clips and the weapon the reload began with.
        internal sealed class Remote
        {
            public Component Actor;
            /// <summary>
            /// Compared by PlannedOf with the requested actor id.
            /// </summary>
            public int ActorId = -1;
            public int Slot = -1;
            public int Gen = -1;
            /// <summary>
            /// The player's stock source; ReloadSource hands out Reload only while this still
            /// matches his current audio source.
            /// </summary>
            public AudioSource Stock;
            public AudioSource Reload;
            /// <summary>
            /// Parallel lists like _pool and _poolFrame, holding this player's planned clips.
            /// </summary>
            public readonly List<AudioSource> Pool = new List<AudioSource>();
            public readonly List<int> PoolFrame = new List<int>();
            /// <summary>
            /// Weapon captured at BeginReload; Watch ends the reload when Current returns a
            /// different reference.
            /// </summary>
            public object Weapon;
            /// <summary>
            /// Delegates bound by Track; either stays null when its getter is not bound.
            /// </summary>
            public Func<object> Current;
            public Func<bool> Dead;
            /// <summary>
            /// Time.time deadline after which Watch drops this player; BeginReload and Take push it
            /// later.
            /// </summary>
            public float Until;
            /// <summary>
            /// Planned reload shown for this player; PlanSound schedules his reload clips by it
            /// while it is not done.
            /// </summary>
            public Reload.Plan Plan;
            /// <summary>
            /// Body animation sought by RemoteReload.Seek each tick while the plan runs; cleared
            /// once the plan has been shown in full.
            /// </summary>
            public Animation BodyAnim;
            public AnimationState Body;
            public string BodyClip;
        }

        /// <summary>
        /// A per-source volume ramp: From is the realtime it began, Volume is restored after the
        /// source is stopped.
        /// </summary>
        private struct Fading
        {
            public AudioSource Source;
            public float From;
            public float Volume;
        }

        /// <summary>
        /// Due is on realtimeSinceStartup for local or planned entries and on Time.time for other
        /// players' stock delays. End is the realtime window end, K the round index of an ammo
        /// clip, and Owner is null for the local player.
        /// </summary>
        private struct Pending
        {
            public float Due;
            public AudioSource Source;
            public AudioSource Stock;
            public bool Local;
            public string Clip;
            public int Mode;
            public object Manager;
            public bool Stop;
            public bool Planned;
            public bool Natural;
            public float End;
            public int Role;
            public int K;
            public Remote Owner;
        }

        /// <summary>
        /// Realtime end of a pooled clip's window; its fade starts FadeSeconds earlier.
        /// </summary>
        private struct StopAt
        {
            public AudioSource Source;
            public float At;
        }

        /// <summary>
        /// Gives the source a player's reload clips should play in: the local player's dedicated
        /// child, a tracked remote's child, or the stock source when the feature is off, nothing
        /// applies or anything throws.
        /// </summary>
        public static AudioSource ReloadSource(object player)
        {
            AudioSource stock = null;
            try
            {
                if (player == null)
                {
                    return null;
                }

                stock = AudioOf(player);
                if (!Config.ReloadSoundCut || stock == null)
                {
                    return stock;
                }

                AudioSource local = LocalSource();
                if (stock == local)
                {
                    AudioSource own = Dedicated(stock);
                    if (own == null)
                    {
                        return stock;
                    }

                    // A planned reload fits its own pitch per clip, so only the stock pitch is
                    // copied; otherwise Follow may set the weapon's pitch and queue a stop.
                    if (Reload.SoundPlanned())
                    {
                        own.pitch = stock.pitch;
                    }
                    else
                    {
                        Follow(own, stock);
                    }

                    return own;
                }

                // Another player's.
                Remote remote = local != null ? Of(player) : null;
                // A remote whose stock source changed since BeginReload gets the stock source
                // back.
                if (remote == null || remote.Reload == null || remote.Stock != stock)
                {
                    return stock;
                }

                // Volume and mute follow the stock source on each call, since the child was made
                // earlier.
                remote.Reload.volume = stock.volume;
                remote.Reload.mute = stock.mute;
                return remote.Reload;
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
                return stock;
            }
        }

        // Starts tracking another player's reload and cuts what his previous one still had queued.
        public static void BeginReload(object player)
        {
            if (!Config.ReloadSoundCut || player == null)
            {
                return;
            }

            Remote remote = null;
            try
            {
                // Only a Component is tracked, because its type is bound and its destruction is
                // checked in Watch.
                Component actor = player as Component;
                AudioSource local = LocalSource();
                if (actor == null || local == null)
                {
                    return;
                }

                AudioSource stock = AudioOf(player);
                // The local player's source is handled by ReloadSource and Dedicated, never
                // tracked as a remote.
                if (stock == null || stock == local)
                {
                    return;
                }

                // A reload already begun is not begun again.
                remote = Of(player);
                if (remote != null && RemoteReload.Begun(remote))
                {
                    return;
                }

                // A player tracked before keeps his entry and its delegates; only a new player is
                // bound by Track.
                if (remote == null)
                {
                    remote = Track(actor);
                    _remotes.Add(remote);
                }
                remote.Stock = stock;
                // Child reuses the existing child, refreshing only volume and mute.
                remote.Reload = Child(stock, ReloadHost, remote.Reload);
                // Clips still queued from his previous reload are dropped; Told logs how many.
                Told("his next reload", Cut(remote));
                // The weapon is snapshotted so Watch can end the reload when he switches weapons.
                remote.Weapon = remote.Current != null ? remote.Current() : null;
                remote.Until = Time.time + Tail;
                RemoteReload.Attach(player, remote);

                // Watched at least until the planned reload has been shown.
                Reload.Plan at = remote.Plan;
                if (at != null)
                {
                    // The plan's end is on realtime, so it is turned into seconds from now and
                    // added to Time.time, the clock of Until. Example: plan started 1 s ago,
                    // VisualTotal 2, Tail 0.3: endAt = 2 + 0.3 + 0.5 - 1 = 1.8, so Until stays at
                    // the 4.5 s tail.
                    float endAt = at.Start + at.VisualTotal + at.Tail + 0.5f - Time.realtimeSinceStartup;
                    if (remote.Until < Time.time + endAt)
                    {
                        remote.Until = Time.time + endAt;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the remote is untracked, its plan dropped and the player disarmed,
                // leaving his reload to the stock source.
                if (remote != null)
                {
                    _remotes.Remove(remote);
                    remote.Plan = null;
                }

                RemoteReload.Disarm(player);
                WarnRemote(ex.Message);
            }
        }

        /// <summary>
        /// The dedicated source is cached in _reload; Take and PlanSound recognise the local reload
        /// by comparing with it.
        /// </summary>
        private static AudioSource Dedicated(AudioSource stock)
        {
            _reload = Child(stock, ReloadHost, _reload);
            return _reload;
        }

        /// <summary>
        /// Sets the local reload child's pitch from Weapon.ReloadFollow and, when that reports a
        /// fade, queues one stop marker per reload serial; without a fade it restores the stock
        /// pitch.
        /// </summary>
        private static void Follow(AudioSource own, AudioSource stock)
        {
            // Another reload's fade must not land on this one's clips.
            _fade = null;
            float pitch, stop;
            int serial;
            bool fades = Weapon.ReloadFollow(out pitch, out stop, out serial);
            // Stop markers are only ever queued for the local source, so each Stop entry removed
            // here belongs to the local reload.
            if (!fades || serial != _stopSerial)
            {
                // Stops queued for an older reload are dropped.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    if (_pending[i].Stop)
                    {
                        _pending.RemoveAt(i);
                    }
                }
            }

            if (!fades)
            {
                // The pitch is put back only if it was set here.
                if (_pitched)
                {
                    own.pitch = stock.pitch;
                }

                _pitched = false;
                return;
            }

            own.pitch = pitch;
            _pitched = true;
            // The same serial means this reload's stop is already queued; only the pitch is
            // refreshed.
            if (serial == _stopSerial)
            {
                return;
            }
            _stopSerial = serial;

            // Stop markers count toward the same cap as stock delayed clips, see Waiting.
            if (Waiting(false) >= MaxPending)
            {
                return;
            }
            _pending.Add(new Pending {
                Due = Time.realtimeSinceStartup + stop + StopGrace,
                Source = own,
                Local = true,
                Stop = true
            });
        }

        /// <summary>
        /// Starts the one local fade, replacing any fade in progress; Tick runs it through Fade.
        /// </summary>
        private static void Silence(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            _fade = source;
            _fadeAt = Time.realtimeSinceStartup;
            _fadeVolume = source.volume;
        }

        /// <summary>
        /// Linear ramp from the saved volume to zero over FadeSeconds; at 0.02 s in, t = 0.5 and
        /// the volume is half. At the end the source is stopped and its volume restored, so its
        /// next clip plays at full volume.
        /// </summary>
        private static void Fade()
        {
            float t = (Time.realtimeSinceStartup - _fadeAt) / FadeSeconds;
            if (t < 1f)
            {
                _fade.volume = _fadeVolume * (1f - t);
                return;
            }

            _fade.Stop();
            _fade.volume = _fadeVolume;
            _fade = null;
        }

        // The local player's voice clips play in a child source of their own.
        internal static AudioSource VoiceSource(AudioSource stock)
        {
            // Once made, _voice is kept; later calls only copy volume and mute from the given
            // stock source.
            _voice = Child(stock, VoiceHost, _voice);
            return _voice;
        }

        /// <summary>
        /// Finds or makes a named child source under the stock source; the stock source's spatial
        /// settings are copied only when a new handle is resolved, volume and mute on every call.
        /// </summary>
        private static AudioSource Child(AudioSource stock, string name, AudioSource own)
        {
            if (own == null)
            {
                // A child already under the stock source with this name is reused instead of being
                // duplicated.
                Transform found = stock.transform.Find(name);
                own = found != null ? found.GetComponent<AudioSource>() : null;
                if (own == null)
                {
                    // A found child lacking an AudioSource gets one added rather than a second
                    // child being made.
                    GameObject go = found != null ? found.gameObject : new GameObject(name);
                    go.transform.parent = stock.transform;
                    go.transform.localPosition = Vector3.zero;
                    own = go.AddComponent<AudioSource>();
                }

                own.playOnAwake = false;
                own.loop = false;
                own.spatialBlend = stock.spatialBlend;
                own.rolloffMode = stock.rolloffMode;
                own.minDistance = stock.minDistance;
                own.maxDistance = stock.maxDistance;
                own.dopplerLevel = stock.dopplerLevel;
                own.spread = stock.spread;
                own.priority = stock.priority;

                // Pitch and mixer group follow the stock source.
                own.pitch = stock.pitch;
                own.outputAudioMixerGroup = stock.outputAudioMixerGroup;
                // The custom rolloff curve is copied only when the stock source uses it.
                if (stock.rolloffMode == AudioRolloffMode.Custom)
                {
                    own.SetCustomCurve(AudioSourceCurveType.CustomRolloff, stock.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                }
            }

            // Volume and mute follow the stock source on every call.
            own.volume = stock.volume;
            own.mute = stock.mute;
            return own;
        }

        // Takes a delayed clip meant for a reload source over from the stock scheduler; false
        // leaves it to stock.
        public static bool Take(object manager, AudioSource source, string clip, int mode, float delay)
        {
            if (!Config.ReloadSoundCut || manager == null || source == null)
            {
                return false;
            }

            try
            {
                // The local reload is recognised only by its dedicated child, so clips aimed at
                // the stock source fall to stock.
                bool local = _reload != null && source == _reload;
                // A clip belonging to a running plan is scheduled by the plan and not queued as a
                // stock delay.
                if (PlanSound(manager, source, clip, mode, delay))
                {
                    return true;
                }

                Remote remote = local ? null : OfSource(source);
                if (!local && remote == null)
                {
                    return false;
                }

                // Only stock delayed entries and stop markers count toward MaxPending; beyond it
                // the clip is left to stock.
                if (Waiting(false) >= MaxPending)
                {
                    return false;
                }

                // Local delays are warped by Weapon.WarpDelay; another player's are kept as given
                // and timed on game time.
                float warp = local ? Weapon.WarpDelay(delay) : delay;
                // A negative delay clamps to zero, so the clip plays on the next Tick.
                float due = (local ? Time.realtimeSinceStartup : Time.time) + (warp > 0f ? warp : 0f);
                _pending.Add(new Pending {
                    Due = due,
                    Source = source,
                    Stock = remote != null ? remote.Stock : null,
                    Local = local,
                    Clip = clip,
                    Mode = mode,
                    Manager = manager
                });
                // The player stays watched until Tail after his last queued clip; a clip due at 10
                // keeps Until at no less than 14.5.
                if (remote != null && remote.Until < due + Tail)
                {
                    remote.Until = due + Tail;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Drops all local pending entries (stock delays, stop markers and local planned clips),
        /// stops the local pool and the reload child, and puts back a pitch Follow set.
        /// </summary>
        public static void CutReload()
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (_pending[i].Local)
                {
                    _pending.RemoveAt(i);
                }
            }

            _fade = null;
            // CutPool also removes the pool's stops and fades, restoring each faded volume before
            // stopping.
            CutPool(_pool);

            if (_reload == null)
            {
                return;
            }
            _reload.Stop();
            if (_pitched && _local != null)
            {
                _reload.pitch = _local.pitch;
            }
            _pitched = false;
        }

        /// <summary>
        /// Per-frame driver; Watch runs before the pending loop, so the queued clips of a reload it
        /// ends are cut before they could fire this frame.
        /// </summary>
        public static void Tick()
        {
            if (_remotes.Count > 0)
            {
                Watch();
            }

            if (RemoteReload.Holding)
            {
                RemoteReload.Release();
            }

            if (_fade != null)
            {
                Fade();
            }

            if (_stops.Count > 0 || _fades.Count > 0)
            {
                TickPlanned();
            }

            if (_pending.Count == 0)
            {
                return;
            }

            // Two clocks: realtime for local and planned entries, game time for other players'
            // stock delays.
            float real = Time.realtimeSinceStartup;
            float now = Time.time;
            // Walked backward so RemoveAt does not shift entries still to be visited.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Pending one = _pending[i];
                // Planned entries of remote players also run on realtime, because plan windows are
                // built from plan.Start, a realtime value.
                bool isLocal = one.Local || one.Planned;
                if ((isLocal ? real : now) < one.Due)
                {
                    continue;
                }

                _pending.RemoveAt(i);
                if (one.Stop)
                {
                    Silence(one.Source);
                }
                else if (one.Planned)
                {
                    // real - Due is how late the clip fires; PlayPlanned seeks into the clip when
                    // that exceeds SeekAfter.
                    PlayPlanned(one.Manager, one.Clip, one.Mode, one.Role, one.End, one.Natural, one.Owner, real - one.Due);
                }
                else
                {
                    Play(one);
                }
            }
        }

        // A tracked reload ends when its player is gone, dead or has changed weapon; a tracked
        // player is dropped then, or once his watch runs out.
        private static void Watch()
        {
            float now = Time.time;
            float real = Time.realtimeSinceStartup;
            for (int i = _remotes.Count - 1; i >= 0; i--)
            {
                Remote remote = _remotes[i];
                string why = null;
                try
                {
                    // Unity's null check also holds for a destroyed actor or reload child.
                    if (remote.Actor == null || remote.Reload == null)
                    {
                        why = "gone";
                    }
                    else if (remote.Dead != null && remote.Dead())
                    {
                        why = "his death";
                    }
                    else if (remote.Current != null && !ReferenceEquals(remote.Current(), remote.Weapon))
                    {
                        why = "his weapon change";
                    }

                    if (why != null)
                    {
                        End(remote, why);
                    }
                    // Once the planned reload has been shown in full, it is done.
                    else if (remote.Plan != null && !remote.Plan.Done
                        && real - remote.Plan.Start >= remote.Plan.VisualTotal + remote.Plan.Tail + 0.5f)
                    {
                        remote.Plan.Done = true;
                        remote.Body = null;
                        remote.BodyAnim = null;
                    }
                    else if (remote.Body != null && remote.Plan != null && !remote.Plan.Done)
                    {
                        RemoteReload.Seek(remote, real);
                    }
                }
                catch (Exception ex)
                {
                    why = "an error";
                    WarnRemote(ex.Message);
                }

                // Expiry removes the remote without calling Cut, so any pending entries it still
                // has stay queued.
                if (why != null || now > remote.Until)
                {
                    _remotes.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Drops every pending entry owned by or aimed at this remote's reload child, stops that
        /// child and his pool, and marks an unfinished plan done and aborted; returns the count
        /// dropped.
        /// </summary>
        private static int Cut(Remote remote)
        {
            int dropped = 0;
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(_pending[i].Owner, remote) || ReferenceEquals(_pending[i].Source, remote.Reload))
                {
                    _pending.RemoveAt(i);
                    dropped++;
                }
            }

            if (remote.Reload != null)
            {
                remote.Reload.Stop();
            }
            CutPool(remote.Pool);

            Reload.Plan p = remote.Plan;
            if (p != null && !p.Done)
            {
                p.Done = true;
                p.Aborted = true;
            }

            return dropped;
        }

        // Ends another player's reload: his clips are cut, and a reload still shown is reported.
        internal static void End(Remote remote, string why)
        {
            // Whether a plan was still shown must be read before Cut, which marks it done.
            Reload.Plan p = remote.Plan;
            bool had = p != null && !p.Done;
            float shownSecs = had ? Time.realtimeSinceStartup - p.Start : 0f;

            int dropped = Cut(remote);
            // A player who is gone is not logged, only death, a weapon change or an error.
            if (why != "gone")
            {
                Told(why, dropped);
            }

            if (had)
            {
                // The seconds shown go to RemoteReload.Ended with the reason.
                RemoteReload.Ended(remote, why, shownSecs);
            }
        }

        // The remote reload still being shown for this player, or null.
        internal static Remote PlannedOf(int actor)
        {
            // First tracked entry with this actor id whose plan is still running.
            for (int i = 0; i < _remotes.Count; i++)
            {
                Remote candidate = _remotes[i];
                if (candidate.ActorId == actor && candidate.Plan != null && !candidate.Plan.Done)
                {
                    return candidate;
                }
            }
            return null;
        }

        // Only when the feature could reach this player at all.
        internal static bool CanTrack(Component actor)
        {
            if (!Config.ReloadSoundCut || actor == null)
            {
                return false;
            }

            AudioSource local = LocalSource();
            AudioSource stock = AudioOf(actor);
            // The player is reachable only when his source is known and differs from the local
            // one.
            return local != null && stock != null && stock != local;
        }

        internal static object WeaponOf(Component actor)
        {
            BindRemote(actor.GetType());
            // _currentOf is bound only when _controllerOf was, so checking _currentOf guards both;
            // the result is null when either is unbound.
            object controller = _currentOf != null ? _controllerOf.Invoke(actor, null) : null;
            return controller == null ? null : _currentOf.Invoke(controller, null);
        }

        // Logged at most eight times a session.
        private static void Told(string why, int dropped)
        {
            // Nothing is logged when no clips were dropped, and at most eight lines a session; the
            // eighth says so.
            if (dropped == 0 || _cutLines >= 8)
            {
                return;
            }

            _cutLines++;
            Debug.Log("[CCNetcode] another player's reload sound cut by " + why + ", " + dropped + " delayed clip(s) dropped" + (_cutLines == 8 ? " (the last of these lines this session)" : ""));
        }

        /// <summary>
        /// Matched by reference to the actor object, by a linear walk.
        /// </summary>
        private static Remote Of(object player)
        {
            for (int i = 0; i < _remotes.Count; i++)
            {
                if (ReferenceEquals(_remotes[i].Actor, player))
                {
                    return _remotes[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the remote whose reload child is this source; used to tell a remote reload clip
        /// from any other.
        /// </summary>
        private static Remote OfSource(AudioSource source)
        {
            for (int i = 0; i < _remotes.Count; i++)
            {
                if (ReferenceEquals(_remotes[i].Reload, source))
                {
                    return _remotes[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a new remote with delegates bound to this actor and to its weapon controller as
        /// it is now; a controller replaced later is not followed.
        /// </summary>
        private static Remote Track(Component actor)
        {
            BindRemote(actor.GetType());
            Remote remote = new Remote();
            remote.Actor = actor;
            object controller = _currentOf != null ? _controllerOf.Invoke(actor, null) : null;
            if (controller != null)
            {
                // throwOnBindFailure is false, so a mismatched getter yields a null delegate
                // instead of an exception.
                remote.Current = Delegate.CreateDelegate(typeof(Func<object>), controller, _currentOf, false) as Func<object>;
            }
            if (_isDead != null)
            {
                remote.Dead = Delegate.CreateDelegate(typeof(Func<bool>), actor, _isDead, false) as Func<bool>;
            }
            return remote;
        }

        /// <summary>
        /// Binds the remote getters from the first actor type seen and never again, logging a
        /// warning for each that is missing.
        /// </summary>
        private static void BindRemote(Type type)
        {
            if (_remoteBound)
            {
                return;
            }

            _remoteBound = true;
            _controllerOf = type.GetMethod("get_WeaponController", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            _isDead = type.GetMethod("get_IsDead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // IsDead must return bool to bind as Func<bool>.
            if (_isDead != null && _isDead.ReturnType != typeof(bool))
            {
                _isDead = null;
            }
            _currentOf = _controllerOf != null ? _controllerOf.ReturnType.GetMethod("get_CurrentWeapon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) : null;
            // A value-type weapon cannot bind as Func<object> and could not be compared by
            // reference, so it is left unbound.
            if (_currentOf != null && _currentOf.ReturnType.IsValueType)
            {
                _currentOf = null;
            }

            if (_currentOf == null)
            {
                Debug.LogWarning("[CCNetcode] another player's reload sound: his weapon is not bound, a weapon change does not cut it");
            }
            if (_isDead == null)
            {
                Debug.LogWarning("[CCNetcode] another player's reload sound: his death is not bound, it does not cut it");
            }
        }

        // Whether this call is a reload clip of the planned reload and is scheduled by the plan;
        // otherwise it is the stock delayed call.
        internal static bool PlanSound(object manager, AudioSource source, string clip, int mode, float delay)
        {
            if (!Config.ReloadSoundCut || manager == null || clip == null || source == null)
            {
                return false;
            }

            // The local reload's source follows the current plan; another player's, his own.
            Remote remote = null;
            Reload.Plan plan;
            // The local reload uses the current plan of Reload; another player's reload uses the
            // plan held on his remote.
            if (_reload != null && source == _reload)
            {
                plan = Reload.Current;
            }
            else
            {
                remote = OfSource(source);
                plan = remote != null ? remote.Plan : null;
            }

            if (plan == null || plan.Done)
            {
                return false;
            }

            int role;
            int k;
            float start;
            float end;
            try
            {
                role = RoleOf(clip, delay);
                // Each ammo clip takes the next round, up to the last one.
                k = role == RoleAmmo ? Mathf.Min(plan.AmmoCalls++, plan.Rounds - 1) : 0;
                // Stretch gives the window as offsets from plan.Start in realtime seconds.
                Stretch(plan, role, k, manager, clip, out start, out end);

                float now = Time.realtimeSinceStartup;
                float begin = plan.Start + start;
                float stop = plan.Start + end;
                // A window already over is swallowed so the stock source does not play it late.
                if (stop <= now)
                {
                    return true;
                }

                // A window starting within 5 ms plays now; the late value is then negative or
                // small, so no seek is made.
                if (begin <= now + 0.005f)
                {
                    PlayPlanned(manager, clip, mode, role, stop, plan.Natural, remote, now - begin);
                }
                else if (remote != null && Waiting(true) >= RemotePlannedMax)
                {
                    WarnDropped();
                }
                else
                {
                    // Local planned entries are marked Local so CutReload removes them; Retime
                    // also brings them to a new plan.
                    _pending.Add(new Pending {
                        Due = begin,
                        Local = remote == null,
                        Source = source,
                        Clip = clip,
                        Mode = mode,
                        Manager = manager,
                        Planned = true,
                        Natural = plan.Natural,
                        End = stop,
                        Role = role,
                        K = k,
                        Owner = remote
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
                return false;
            }
        }

        // The role is read from the clip's name; a delayed clip without one counts as an ammo clip.
        private static int RoleOf(string clip, float delay)
        {
            // Names are tested in this order, so a name holding several parts takes the first
            // matching role.
            if (clip.IndexOf("ReloadStart", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return RoleStart;
            }
            if (clip.IndexOf("ReloadAmmo", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return RoleAmmo;
            }
            if (clip.IndexOf("ReloadEnd", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return RoleEnd;
            }
            return delay > 0f ? RoleAmmo : RoleSingle;
        }

        /// <summary>
        /// Window of a clip, as a = start and b = end offsets from plan.Start. A natural plan plays
        /// each clip whole at pitch 1, so every window ends at VisualTotal + Tail + FadeSeconds;
        /// otherwise windows follow the plan's timings and the clip is pitched to fit.
        /// </summary>
        private static void Stretch(Reload.Plan p, int role, int k, object manager, string clip, out float a, out float b)
        {
            int r = p.Rounds;
            a = 0f;
            b = p.VisualTotal;
            if (p.Natural)
            {
                b = p.VisualTotal + p.Tail + FadeSeconds;
                if (role == RoleAmmo)
                {
                    a = p.AmmoA[k];
                }
                else if (role == RoleEnd)
                {
                    // The end clip starts so its heard part finishes at VisualTotal + Tail, but
                    // not before the last round's start nor after EndA. Example: VisualTotal 2,
                    // Tail 0.3, heard 0.34, last round 1.5, EndA 2.1: min(2.1, max(1.96, 1.5)) =
                    // 1.96.
                    a = Mathf.Min(p.EndA, Mathf.Max(p.VisualTotal + p.Tail - Heard(clip, ClipLength(manager, clip)), p.AmmoA[r - 1]));
                }
                return;
            }

            if (role == RoleStart)
            {
                // Without a usable StartEnd, the start clip's window ends at 40% of the first
                // step, capped by Total; At[0] 0.5 and Total 2 give 0.2.
                b = p.StartEnd > 0.02f ? p.StartEnd : Mathf.Min(0.4f * p.At[0], p.Total);
            }
            else if (role == RoleAmmo)
            {
                a = p.AmmoA[k];
                b = p.AmmoB[k];
            }
            else if (role == RoleEnd)
            {
                a = p.EndA;
                float length = ClipLength(manager, clip);
                if (length > 0f)
                {
                    // A known end clip is moved earlier so half of it lands before VisualTotal:
                    // length 0.6, VisualTotal 2, EndA 1.9, last round 1.4 gives min(1.9, max(1.7,
                    // 1.4)) = 1.7. A single clip keeps the window 0 to VisualTotal.
                    a = Mathf.Min(a, Mathf.Max(p.VisualTotal - length / 2f, p.AmmoA[r - 1]));
                }
            }
        }

        // A local planned clip already waiting is brought to the new plan's timing.
        internal static void Retime(Reload.Plan p)
        {
            // Only local planned entries are retimed; a remote's entries follow his own plan.
            for (int i = 0; i < _pending.Count; i++)
            {
                Pending one = _pending[i];
                if (!one.Planned || one.Owner != null)
                {
                    continue;
                }

                float a;
                float b;
                Stretch(p, one.Role, one.K, one.Manager, one.Clip, out a, out b);
                one.Due = p.Start + a;
                one.End = p.Start + b;
                // Pending is a struct and the list indexer returns a copy, so the changed entry is
                // written back.
                _pending[i] = one;
            }
        }

        // The part of a known end clip that is really heard.
        private static float Heard(string clip, float length)
        {
            if (string.Equals(clip, "Winchester1887_ReloadEnd", StringComparison.OrdinalIgnoreCase))
            {
                return 0.34f;
            }
            if (string.Equals(clip, "SnowLauncher_ReloadEnd", StringComparison.OrdinalIgnoreCase))
            {
                return 0.35f;
            }
            // Other clips count in full, or as 0.5 s when their length is unknown.
            return length > 0f ? length : 0.5f;
        }

        // Fast enough to deliver the whole sound; only a clip without a role may also be slowed.
        private static float FitPitch(int role, float length, float room)
        {
            // The pitch that makes the clip just fill its window: length 0.9 in room 0.6 gives
            // 1.5; room 0.2 gives 4.5, clamped to 3, and the window's stop then cuts the rest.
            float fit = length / room;
            return role != RoleSingle ? Mathf.Clamp(fit, 1f, MaxPitch) : Mathf.Clamp(fit, MinPitch, MaxPitch);
        }

        // Plays a planned clip on a pooled source, fitted into its window unless natural; a late
        // clip starts part-way in, and one too late to be heard is skipped.
        private static void PlayPlanned(object manager, string clip, int mode, int role, float end, bool natural, Remote owner, float late)
        {
            // A local clip plays beside the local stock source, a remote's beside his own; without
            // one nothing plays.
            AudioSource stock = owner == null ? LocalSource() : owner.Stock;
            if (stock == null)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            float room = end - now;
            if (room < MinRoom)
            {
                return;
            }

            float length = ClipLength(manager, clip);
            bool wasLate = late > SeekAfter;
            // A late clip is fitted to its whole window as planned, not to what is left, so its
            // pitch matches an on-time start.
            float wallRoom = wasLate ? room + late : room;
            if (wasLate && length > 0f)
            {
                float fit = natural ? 1f : FitPitch(role, length, wallRoom);
                // The seek point in clip time is late times the pitch: 0.2 s late at pitch 1.5
                // seeks 0.3 s in, and a clip with less than MinRoom left past that is skipped.
                if (late * fit > length - MinRoom)
                {
                    return;
                }
            }

            // Local clips use the shared pool, a remote's clips his own pool.
            AudioSource src = owner == null ? Acquire(stock, _pool, _poolFrame) : Acquire(stock, owner.Pool, owner.PoolFrame);
            if (src == null)
            {
                return;
            }

            // A reused source drops its previous window's stop and fade, so they cannot cut this
            // clip; Acquire has already reset its volume.
            ForgetStops(src);
            src.clip = null;
            // The pitch is set before the stock Play so the clip starts at it; with an unknown
            // length it starts at 1.
            src.pitch = (!natural && length > 0f) ? FitPitch(role, length, wallRoom) : 1f;
            StockPlay(manager, src, clip, mode);

            // The length may be known only once the clip has been played.
            if (length <= 0f)
            {
                length = ClipLength(manager, clip);
                if (!natural && length > 0f)
                {
                    src.pitch = FitPitch(role, length, wallRoom);
                }
            }
            if (wasLate && length > 0f && src.isPlaying)
            {
                // The seek is made only when the stock Play actually started the source.
                PlayFrom(manager, src, clip, late * src.pitch);
            }
            // Every planned clip gets a stop at its window end, natural ones too.
            _stops.Add(new StopAt { Source = src, At = end });
        }

        // A source of the pool that is idle, or the oldest one when the pool is full.
        private static AudioSource Acquire(AudioSource stock, List<AudioSource> pool, List<int> poolFrame)
        {
            // A null first slot makes the loop below create source 0 through Child.
            if (pool.Count == 0)
            {
                pool.Add(null);
                poolFrame.Add(-1);
            }

            int frame = Time.frameCount;
            int idle = -1;
            int oldest = 0;
            for (int n = 0; n < pool.Count; n++)
            {
                if (pool[n] == null)
                {
                    // A missing or destroyed source is recreated under its indexed name.
                    pool[n] = Child(stock, ReloadHost + "." + n, null);
                }

                // Oldest means the smallest frame of last hand-out; never-used sources, at -1,
                // come first.
                if (poolFrame[n] < poolFrame[oldest])
                {
                    oldest = n;
                }
                // A source handed out this frame is not reused.
                if (poolFrame[n] != frame && !pool[n].isPlaying && (idle < 0 || poolFrame[n] < poolFrame[idle]))
                {
                    idle = n;
                }
            }

            // The pool grows by one when nothing is idle, up to PoolMax.
            if (idle < 0 && pool.Count < PoolMax)
            {
                pool.Add(Child(stock, ReloadHost + "." + pool.Count, null));
                poolFrame.Add(-1);
                idle = pool.Count - 1;
            }

            if (idle < 0)
            {
                // Full and nothing idle: the oldest is stopped and reused.
                idle = oldest;
                pool[idle].Stop();
            }

            // Stamped with this frame, so a second clip in the same frame takes another source.
            poolFrame[idle] = frame;
            AudioSource src = pool[idle];
            // Volume and mute follow the stock source on each hand-out.
            src.volume = stock.volume;
            src.mute = stock.mute;
            return src;
        }

        // A reused source drops the stop and fade of its last clip.
        private static void ForgetStops(AudioSource src)
        {
            for (int i = _stops.Count - 1; i >= 0; i--)
            {
                if (_stops[i].Source == src)
                {
                    _stops.RemoveAt(i);
                }
            }
            for (int i = _fades.Count - 1; i >= 0; i--)
            {
                if (_fades[i].Source == src)
                {
                    _fades.RemoveAt(i);
                }
            }
        }

        // -1 when the manager does not hold the clip.
        private static float ClipLength(object manager, string clip)
        {
            AudioClip found = ClipOf(manager, clip);
            return found != null ? found.length : -1f;
        }

        // The manager's clip table, found by its type; null when the clip is not there.
        private static AudioClip ClipOf(object manager, string clip)
        {
            // The cached field is reused only for the same manager type; if several fields are
            // clip tables, the last one found wins.
            if (_clips == null || _clips.DeclaringType != manager.GetType())
            {
                _clips = null;
                FieldInfo[] fields = manager.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].FieldType == typeof(Dictionary<string, AudioClip>))
                    {
                        _clips = fields[i];
                    }
                }
            }

            Dictionary<string, AudioClip> table = _clips != null ? _clips.GetValue(manager) as Dictionary<string, AudioClip> : null;
            AudioClip found;
            return table != null && table.TryGetValue(clip, out found) ? found : null;
        }

        // Restarts the clip on its source from the given time.
        private static void PlayFrom(object manager, AudioSource src, string clip, float at)
        {
            try
            {
                AudioClip found = ClipOf(manager, clip);
                if (found == null)
                {
                    return;
                }

                // The source is stopped first; a seek point too close to the end leaves it
                // stopped.
                src.Stop();
                if (at > found.length - MinRoom)
                {
                    return;
                }
                src.loop = false;
                src.clip = found;
                src.Play();
                // The time is set after Play, once the clip is assigned and started; any failure
                // is swallowed.
                src.time = at;
            }
            catch (Exception)
            {
            }
        }

        private static bool BindPlay(object manager)
        {
            // Bound from the first manager type passed and reused for every later manager.
            if (_play == null)
            {
                MethodInfo[] methods = manager.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    ParameterInfo[] parameters = methods[i].GetParameters();
                    if (methods[i].Name == "Play" && parameters.Length == 3
                        && parameters[0].ParameterType == typeof(AudioSource)
                        && parameters[1].ParameterType == typeof(string)
                        && parameters[2].ParameterType.IsEnum)
                    {
                        _play = methods[i];
                        // The enum type is kept so an int mode can be turned into it with
                        // Enum.ToObject.
                        _modeType = parameters[2].ParameterType;
                        break;
                    }
                }
            }

            return _play != null;
        }

        private static void StockPlay(object manager, AudioSource source, string clip, int mode)
        {
            if (!BindPlay(manager))
            {
                Warn("SoundManager.Play is not bound");
                return;
            }

            try
            {
                _play.Invoke(manager, new object[] { source, clip, Enum.ToObject(_modeType, mode) });
            }
            catch (TargetInvocationException ex)
            {
                // The inner exception is rethrown so callers' catch blocks log the manager's own
                // message.
                throw ex.InnerException ?? ex;
            }
        }

        // A reload clip played at once: planned when it belongs to a plan, stock otherwise.
        public static void ReloadPlay(object manager, AudioSource source, string clip, int mode)
        {
            // A delay of 0 makes an unnamed clip a single-role clip in RoleOf.
            if (PlanSound(manager, source, clip, mode, 0f))
            {
                return;
            }

            StockPlay(manager, source, clip, mode);
        }

        /// <summary>
        /// Turns each due stop into a fade FadeSeconds before its window end, and runs the fades: a
        /// stop at 5.00 fades from 4.96 and stops at 5.00, then the volume is restored. A source
        /// not playing by then is dropped without a fade.
        /// </summary>
        private static void TickPlanned()
        {
            float now = Time.realtimeSinceStartup;
            for (int i = _stops.Count - 1; i >= 0; i--)
            {
                StopAt one = _stops[i];
                if (one.Source == null)
                {
                    _stops.RemoveAt(i);
                }
                else if (now >= one.At - FadeSeconds)
                {
                    _stops.RemoveAt(i);
                    if (one.Source.isPlaying)
                    {
                        _fades.Add(new Fading { Source = one.Source, From = now, Volume = one.Source.volume });
                    }
                }
            }

            for (int i = _fades.Count - 1; i >= 0; i--)
            {
                Fading one = _fades[i];
                if (one.Source == null)
                {
                    _fades.RemoveAt(i);
                    continue;
                }

                float t = (now - one.From) / FadeSeconds;
                if (t < 1f)
                {
                    one.Source.volume = one.Volume * (1f - t);
                }
                else
                {
                    one.Source.Stop();
                    one.Source.volume = one.Volume;
                    _fades.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Stops a pool: its sources' stops and fades, and those of destroyed sources, are removed
        /// with faded volumes restored, then every source is stopped.
        /// </summary>
        private static void CutPool(List<AudioSource> pool)
        {
            if (pool.Count == 0)
            {
                return;
            }

            for (int i = _stops.Count - 1; i >= 0; i--)
            {
                if (_stops[i].Source == null || pool.Contains(_stops[i].Source))
                {
                    _stops.RemoveAt(i);
                }
            }
            for (int i = _fades.Count - 1; i >= 0; i--)
            {
                Fading one = _fades[i];
                if (one.Source == null || pool.Contains(one.Source))
                {
                    _fades.RemoveAt(i);
                    if (one.Source != null)
                    {
                        one.Source.Stop();
                        one.Source.volume = one.Volume;
                    }
                }
            }
            for (int n = 0; n < pool.Count; n++)
            {
                if (pool[n] != null)
                {
                    pool[n].Stop();
                }
            }
        }

        /// <summary>
        /// Plays a stock delayed clip on the source it was queued for, at the current volume and
        /// mute of its stock source; failures are logged once.
        /// </summary>
        private static void Play(Pending one)
        {
            try
            {
                if (one.Source == null)
                {
                    return;
                }

                // The local reload child takes the local stock source's volume; a remote's child
                // takes his stock's.
                if (_local != null && one.Source == _reload)
                {
                    // The clip plays at the stock source's volume.
                    one.Source.volume = _local.volume;
                    one.Source.mute = _local.mute;
                }
                else if (one.Stock != null)
                {
                    one.Source.volume = one.Stock.volume;
                    one.Source.mute = one.Stock.mute;
                }

                if (!BindPlay(one.Manager))
                {
                    return;
                }

                _play.Invoke(one.Manager, new object[] { one.Source, one.Clip, Enum.ToObject(_modeType, one.Mode) });
            }
            catch (Exception ex)
            {
                Warn(ex.Message);
            }
        }

        private static AudioSource AudioOf(object player)
        {
            if (_anyAudioOf == null)
            {
                _anyAudioOf = player.GetType().GetMethod("get_Audio", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            // The bound getter is reused for every player object passed in.
            return _anyAudioOf != null ? _anyAudioOf.Invoke(player, null) as AudioSource : null;
        }

        /// <summary>
        /// Retried on each call until the local player's audio source is found, then cached; null
        /// while the player manager or its local player is missing.
        /// </summary>
        private static AudioSource LocalSource()
        {
            if (_local != null)
            {
                return _local;
            }

            Type pm = Game.Find("PlayerManager");
            if (pm == null)
            {
                return null;
            }
            if (_instance == null)
            {
                _instance = pm.GetMethod("get_Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (_localPlayer == null)
            {
                // LocalPlayer is looked up as a public instance field.
                _localPlayer = pm.GetField("LocalPlayer");
            }
            if (_instance == null || _localPlayer == null)
            {
                return null;
            }

            object manager = _instance.Invoke(null, null);
            object player = manager != null ? _localPlayer.GetValue(manager) : null;
            if (player == null)
            {
                return null;
            }
            if (_audioOf == null)
            {
                _audioOf = player.GetType().GetMethod("get_Audio", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }

            _local = _audioOf != null ? _audioOf.Invoke(player, null) as AudioSource : null;
            return _local;
        }

        private static void Warn(string message)
        {
            if (_logged)
            {
                return;
            }
            _logged = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] delayed sound left to the stock scheduler: " + message);
        }

        private static void WarnRemote(string message)
        {
            if (_remoteLogged)
            {
                return;
            }
            _remoteLogged = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] another player's reload sound not cut: " + message);
        }

        // Counts the waiting stock clips, or the waiting planned clips of other players.
        private static int Waiting(bool remotePlanned)
        {
            int count = 0;
            for (int i = 0; i < _pending.Count; i++)
            {
                Pending one = _pending[i];
                // Stop markers are not planned, so they count with the stock delayed clips.
                if (remotePlanned ? one.Planned && one.Owner != null : !one.Planned)
                {
                    count++;
                }
            }
            return count;
        }

        private static void WarnDropped()
        {
            if (_droppedLogged)
            {
                return;
            }
            _droppedLogged = true;
            // Logged once a session, however many clips are dropped.
            UnityEngine.Debug.LogWarning("[CCNetcode] another player's planned reload clip dropped: " + RemotePlannedMax + " of them already wait");
        }
    }
}

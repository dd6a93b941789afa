/*
 * Keeps a weapon rig's Animation consistent when its object is switched off and back on. RigGuard
 * records draw and dip state, a draw stamp and the time when it is disabled. On re-enable it
 * labels the cause as cycle, taunt or death, then poses the rig at the start or end frame of the
 * draw clip. Pose runs twice: once from OnEnable (final=false) and again from the next Update
 * (final=true). Only the final pass resets the model, checks the loop, tallies and logs. RigCycle
 * is a timed state machine that switches a camera object off and on with the guard armed, then
 * logs a report.
 */
using System;
using System.Text;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public sealed class RigGuard : MonoBehaviour
    {
        /// <summary>
        /// Temporary layer that SampleDraw and SampleAlone put a clip on while it is forced to a
        /// single frame.
        /// </summary>
        private const int HoldLayer = 50;

        private Animation _rig;
        private object _controller;
        /// <summary>
        /// Set by OnDisable, or by FirstLife for an inactive rig; the next Update clears it and
        /// runs the final Pose.
        /// </summary>
        private bool _pending;
        private bool _wasDraw;
        private bool _wasDip;
        /// <summary>
        /// Whether the draw clip was playing on the previous Update, used to detect the frame the
        /// draw ends.
        /// </summary>
        private bool _drawWas;
        private bool _cycleArmed;
        private bool _cycle;
        private bool _replayed;
        /// <summary>
        /// True only for a spawn handled by FirstLife, where the final pass skips the model reset.
        /// </summary>
        private bool _first;
        private int _enables, _reposed, _loops;
        /// <summary>
        /// Draw stamp captured at disable; Pose passes it to Anim.DrewSince to learn whether a draw
        /// started after that point.
        /// </summary>
        private int _disableStamp;
        private int _shotStamp;
        private float _offSince;
        private float _away;
        /// <summary>
        /// Snapshot taken when a draw finished normally; Describe compares the current pose against
        /// it.
        /// </summary>
        private Snap _healthy;
        private Snap _atEnable;
        private string _lastLog;
        private string _cause;
        private string _clipsDisable;
        private string _clipsEnable;

        internal bool Pending { get { return _pending; } }
        internal Transform Container { get { return _rig != null ? _rig.transform : null; } }

        internal void Bind(Animation rig, object controller)
        {
            _rig = rig;
            _controller = controller;
        }

        // Arm before switching the camera off, so the re-enable is read as a cycle.
        internal void ArmCycle() { _cycleArmed = true; }
        internal void DisarmCycle() { _cycleArmed = false; }

        /// <summary>
        /// Uses the fixed clip name when Anim.DrawClipOf finds nothing.
        /// </summary>
        private string Clip() { return Anim.DrawClipOf(_rig) ?? "WeaponChangeAnimation"; }

        private void OnDisable()
        {
            try
            {
                if (_rig == null) return;
                // A draw or dip that HeldAtDisable reports for this frame counts even if IsPlaying
                // or Holding no longer show it.
                bool drewNow; bool atEnd = ReloadDraw.HeldAtDisable(_rig, Time.frameCount, out drewNow);
                _wasDraw = _rig.IsPlaying(Clip()) || drewNow;
                _wasDip = ReloadDraw.Holding(_rig) || atEnd;
                _disableStamp = Anim.DrawStamp(_rig);
                _clipsDisable = Rig.Clips(_rig);
                // Unscaled real time, so the logged away time ignores Time.timeScale.
                _offSince = Time.realtimeSinceStartup;
                _pending = true;
            }
            catch (Exception ex) { Rig.Log("rig: OnDisable: " + ex.Message); }
        }

        private void OnEnable()
        {
            if (_rig == null) return;
            _enables++;
            // An enable with no recorded disable, such as the first activation, is only counted.
            if (!_pending) { return; }
            try
            {
                // An armed cycle takes priority over everything else. Taunt also needs the enable
                // to happen outside a fixed-timestep callback. Any other cause is logged as death.
                _cause = _cycleArmed ? "cycle"
                    : (Weapon.IsTaunt(_controller) && !Time.inFixedTimeStep ? "taunt" : "death");
                _cycle = _cycleArmed;
                // Disarmed at once so a later, unrelated re-enable is not read as a cycle.
                _cycleArmed = false;
                _first = false;
                _shotStamp = Rig.ShotStamp;
                _away = Time.realtimeSinceStartup - _offSince;
                _atEnable = Take(_rig.transform);
                _clipsEnable = Rig.Clips(_rig);
            }
            catch (Exception ex) { Rig.Log("rig: OnEnable: " + ex.Message); }
            // Outside the try, so the first pass still runs if capturing the state throws.
            Pose(false);
        }

        private void Update()
        {
            if (_rig == null) { return; }
            if (_pending)
            {
                // Cleared before the final pass. _drawWas is reset so the next Update cannot take
                // a draw that spans the reactivation as a normal draw end.
                _pending = false;
                Pose(true);
                _drawWas = false;
                return;
            }
            try
            {
                bool now = _rig.IsPlaying(Clip());
                // Falling edge of the draw clip with no dip held: the pose at this moment becomes
                // the healthy baseline.
                if (_drawWas && !now && !ReloadDraw.Holding(_rig)) { _healthy = Take(_rig.transform); }
                _drawWas = now;
            }
            catch (Exception ex) { Rig.Log("rig: Update: " + ex.Message); }
        }

        /// <summary>
        /// Chooses how to pose the rig. Example: death while a draw was playing gives
        /// drewSince=false and _wasDraw=true, so repose and rest are both true; the rig is flushed
        /// and held at the draw's first frame. A taunt with a dip held gives rest=false and
        /// repose=true, so the rig is held at the draw's last frame. If a draw has started since
        /// disable, the rig is not touched.
        /// </summary>
        private void Pose(bool final)
        {
            try
            {
                bool drewSince = Anim.DrewSince(_rig, _disableStamp);
                // A draw that started since disable but has already ended by the final pass counts
                // as lost. It is treated as not drawn, so the rig is still posed, and the log
                // shows fresh=lost.
                bool fresh = drewSince && final && !_rig.IsPlaying(Clip());
                if (fresh) { drewSince = false; }
                // Recorded only in the first pass: the draw clip is playing at enable although no
                // draw was stamped since disable.
                if (!final) { _replayed = !drewSince && _rig.IsPlaying(Clip()); }
                ReloadDraw.Cancel(_rig);
                bool repose = !drewSince && (_wasDraw || _wasDip || fresh || !Rig.LoopBound(_controller));
                bool rest = !drewSince && _cause != "taunt";
                if (!drewSince) { Anim.Flush(_rig); }
                if (rest) { SampleDraw(false); }
                else if (repose) { SampleDraw(true); }
                if (!final) { return; }

                string reset = "none";
                if (!_first)
                {
                    // A shot fired since enable skips the model reset and is logged as reset=shot.
                    if (Rig.ShotSince(_shotStamp)) { reset = "shot"; }
                    else
                    {
                        bool did = false;
                        try { did = Rig.ResetModel(_controller); }
                        catch (Exception ex) { Rig.Log("rig: model reset: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message)); }
                        reset = did ? "1" : "0";
                    }
                }
                string loop; int runningClip = -1;
                try { loop = Rig.AssertLoop(_controller, _rig, out runningClip) ?? "n/a"; }
                catch (Exception ex) { loop = "error"; Rig.Log("rig: loop: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message)); }
                // Only the results idle and run count as looping; n/a and error do not.
                bool looping = loop == "idle" || loop == "run";
                if (drewSince) { loop = "draw+" + loop; }
                bool tauntCut = Rig.TakeTauntReturn() && _cause == "taunt";
                bool zombie = Rig.TakeZombie();
                Snap continued = Take(_rig.transform);
                // When repose is true but rest is false, the rig sits at the draw's end frame, so
                // that pose becomes the healthy baseline.
                if (repose && !rest) { _healthy = continued; }
                // Largest bone offset and rotation between the enable snapshot and the posed
                // result.
                float away, degrees; Diff(_atEnable, continued, out away, out degrees);
                if (repose || rest) { _reposed++; }
                if (looping) { _loops++; }
                // Deliberate camera cycles are left out of the tally.
                if (!_cycle) { Rig.Tally(repose, away, looping); }
                _lastLog = "re-activated cause=" + (_cause ?? "?") + " away=" + _away.ToString("0.00")
                    + "s off=" + away.ToString("0.000") + "u/" + degrees.ToString("0.0") + "deg"
                    + " repose=" + (repose ? 1 : 0) + " rest=" + (rest ? 1 : 0) + " auto=" + (_replayed ? 1 : 0)
                    + " fresh=" + (fresh ? "lost" : (drewSince ? "1" : "0"))
                    + " dip=" + (_wasDip ? 1 : 0) + " draw=" + (_wasDraw ? 1 : 0)
                    + " clips_disable=" + (_clipsDisable ?? "?") + " clips_enable=" + (_clipsEnable ?? "?")
                    + " running=" + runningClip + " reset=" + reset + " loop=" + loop
                    + (tauntCut ? " reload_cut=1" : "") + (zombie ? " zombie=now" : "");
                Rig.LogCause(_cause ?? "?", "rig: " + _lastLog);
                _cycle = false;
            }
            catch (Exception ex) { Rig.Log("rig: pose: " + ex.Message); }
        }

        /// <summary>
        /// Sets up the guard for a rig that already exists. An inactive rig gets a fake disable
        /// record so its coming OnEnable and Update take the reactivation path. When the loop plays
        /// without a draw, the zombie flag is consumed and nothing is posed. Otherwise both Pose
        /// passes run at once with cause spawn.
        /// </summary>
        internal void FirstLife()
        {
            try
            {
                if (_rig == null) { return; }
                if (!_rig.gameObject.activeInHierarchy)
                {
                    _wasDraw = false; _wasDip = false;
                    _disableStamp = Anim.DrawStamp(_rig);
                    _clipsDisable = "n/a"; _offSince = Time.realtimeSinceStartup;
                    _pending = true; return;
                }
                if (!_rig.IsPlaying(Clip()) && Rig.LoopPlaying(_controller, _rig)) { Rig.TakeZombie(); return; }
                _cause = "spawn"; _cycle = false; _first = true; _away = 0f;
                _wasDraw = false; _wasDip = false;
                // A stamp of zero makes DrewSince compare against the start.
                _disableStamp = 0; _clipsDisable = "n/a"; _clipsEnable = Rig.Clips(_rig);
                _atEnable = Take(_rig.transform);
            }
            catch (Exception ex) { Rig.Log("rig: first life: " + ex.Message); return; }
            Pose(false);
            Pose(true);
        }

        /// <summary>
        /// Writes one frame of the draw clip into the rig: the end frame (time = length) when end
        /// is true, else the first frame. Afterwards the state is left disabled with weight 0 and
        /// time 0, whatever it was before. Only layer, speed and wrap mode are restored.
        /// </summary>
        private void SampleDraw(bool end)
        {
            AnimationState s = _rig[Clip()];
            if (s == null) return;
            int layer = s.layer; WrapMode wrap = s.wrapMode; float speed = s.speed;
            s.layer = HoldLayer; s.wrapMode = WrapMode.ClampForever; s.speed = 0f;
            s.weight = 1f; s.enabled = true; s.time = end ? s.length : 0f;
            _rig.Sample();
            s.enabled = false; s.weight = 0f; s.time = 0f;
            s.layer = layer; s.speed = speed; s.wrapMode = wrap;
        }

        private sealed class Snap
        {
            public Vector3[] Pos;
            public Quaternion[] Rot;
        }

        /// <summary>
        /// Records the root and its direct children only, not deeper descendants. Index 0 is the
        /// root; for example, three children give arrays of length 4.
        /// </summary>
        private static Snap Take(Transform root)
        {
            int n = 1 + root.childCount;
            Snap s = new Snap();
            s.Pos = new Vector3[n];
            s.Rot = new Quaternion[n];
            s.Pos[0] = root.localPosition;
            s.Rot[0] = root.localRotation;
            for (int i = 1; i < n; i++)
            {
                Transform t = root.GetChild(i - 1);
                s.Pos[i] = t.localPosition;
                s.Rot[i] = t.localRotation;
            }
            return s;
        }

        /// <summary>
        /// Returns the largest single position offset and angle over the shared indices, not a sum.
        /// Example: offsets of 0.01 and 0.03 give 0.03. If either snapshot is null, both outputs
        /// stay 0.
        /// </summary>
        private static void Diff(Snap a, Snap b, out float units, out float degrees)
        {
            units = 0f; degrees = 0f;
            if (a == null || b == null) { return; }
            int n = Math.Min(a.Pos.Length, b.Pos.Length);
            for (int i = 0; i < n; i++)
            {
                units = Mathf.Max(units, (a.Pos[i] - b.Pos[i]).magnitude);
                degrees = Mathf.Max(degrees, Quaternion.Angle(a.Rot[i], b.Rot[i]));
            }
        }

        private static string Format(Snap a, Snap b)
        {
            float u, d; Diff(a, b, out u, out d);
            return u.ToString("0.000") + "u/" + d.ToString("0.0") + "deg";
        }

        private string DrawEndVsIdle()
        {
            // Returns inactive, busy or ? when no comparison can be made; otherwise compares the
            // draw's end frame with the idle clip's first frame.
            if (!_rig.gameObject.activeInHierarchy) return "inactive";
            string clip = Clip();
            if (ReloadDraw.Holding(_rig) || _rig.IsPlaying(clip)) return "busy";
            string run = Rig.IdleClip(_controller);
            AnimationState s = _rig[clip]; AnimationState r = run != null ? _rig[run] : null;
            if (s == null || r == null) return "?";
            // Sample writes into the transforms, so every descendant, inactive ones included, is
            // saved here. The finally block puts each one back, scale included, even if sampling
            // throws.
            Transform[] ts = _rig.GetComponentsInChildren<Transform>(true);
            Vector3[] pos = new Vector3[ts.Length]; Quaternion[] rot = new Quaternion[ts.Length]; Vector3[] scl = new Vector3[ts.Length];
            for (int i = 0; i < ts.Length; i++) { pos[i] = ts[i].localPosition; rot[i] = ts[i].localRotation; scl[i] = ts[i].localScale; }
            Snap end;
            Snap idle;
            try
            {
                end = SampleAlone(s, s.length);
                idle = SampleAlone(r, 0f);
            }
            finally
            {
                for (int i = 0; i < ts.Length; i++) { ts[i].localPosition = pos[i]; ts[i].localRotation = rot[i]; ts[i].localScale = scl[i]; }
            }
            return Format(end, idle);
        }

        // Layer and wrap are forced too, so deeper clips whose curves reach
        // the same bones cannot blend into the sample.
        private Snap SampleAlone(AnimationState s, float time)
        {
            // Unlike SampleDraw, every field it changes, including enabled, weight and time, is
            // restored in the finally.
            bool en = s.enabled; float w = s.weight; float t = s.time; float sp = s.speed; int layer = s.layer; WrapMode wrap = s.wrapMode;
            try
            {
                s.layer = HoldLayer; s.wrapMode = WrapMode.ClampForever; s.speed = 0f;
                s.weight = 1f; s.enabled = true; s.time = time;
                _rig.Sample();
                return Take(_rig.transform);
            }
            finally { s.enabled = en; s.weight = w; s.time = t; s.layer = layer; s.speed = sp; s.wrapMode = wrap; }
        }

        /// <summary>
        /// Builds a one-line diagnostic. If a step throws, the text gathered so far is returned
        /// with an error suffix.
        /// </summary>
        internal string Describe()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                if (_rig == null) { return "rig: container gone"; }
                Transform rigT = _rig.transform;
                Transform parent = rigT.parent;
                sb.Append("rig: container=").Append(rigT.name);
                sb.Append(" active=").Append(rigT.gameObject.activeInHierarchy ? 1 : 0);
                sb.Append(" now_vs_draw_end=").Append(_healthy != null ? Format(_healthy, Take(rigT)) : "? (no draw seen yet)");
                sb.Append(" draw_playing=").Append(_rig.IsPlaying(Clip()) ? 1 : 0);
                sb.Append(" dip=").Append(ReloadDraw.Holding(_rig) ? 1 : 0);
                sb.Append(" rig_clips=").Append(Rig.Clips(_rig));
                sb.Append(" is_running=").Append(Rig.IsRunning(_controller));
                string twin;
                try { twin = DrawEndVsIdle(); }
                catch (Exception ex) { twin = "error " + ex.Message; }
                sb.Append(" draw_end_vs_idle=").Append(twin);
                sb.Append(" enables=").Append(_enables).Append(" reposed=").Append(_reposed).Append(" loops=").Append(_loops);
                sb.Append(" battle=[").Append(Rig.CounterText()).Append(']');
                if (_lastLog != null) { sb.Append(" last=[").Append(_lastLog).Append(']'); }
                sb.Append("; ").Append(Rig.DescribeWeapon(_controller));
                sb.Append("; weapon_camera ");
                Camera wc = null;
                // The weapon camera is found by name among all descendants of the rig's parent,
                // inactive ones included.
                Camera[] cams = parent != null ? parent.GetComponentsInChildren<Camera>(true) : null;
                if (cams != null) { for (int i = 0; i < cams.Length; i++) { if (cams[i] != null && cams[i].name == "WeaponCamera") { wc = cams[i]; break; } } }
                if (wc == null) { sb.Append("none"); }
                else { sb.Append("active=").Append(wc.enabled && wc.gameObject.activeInHierarchy ? 1 : 0); sb.Append(" fov=").Append(wc.fieldOfView.ToString("0.0")); }
                sb.Append("; ").Append(Rig.DescribeBodies(_controller, parent));
            }
            catch (Exception ex) { sb.Append(" error=").Append(ex.Message); }
            return sb.ToString();
        }
    }


    public sealed class RigCycle : MonoBehaviour
    {
        private const float ReportAfter = 0.5f;
        /// <summary>
        /// After this many seconds past _at, Busy turns false even if the phase never returned to
        /// Idle.
        /// </summary>
        private const float GiveUpAfter = 15f;
        private const int Idle = 0, Waiting = 1, Off = 2, Reporting = 3;

        private Transform _camera;
        private RigGuard _guard;
        private Behaviour _shots;
        private int _phase;
        private int _slot;
        /// <summary>
        /// Frame of the switch-off. SwitchOn waits for a later frame, so the object stays inactive
        /// for at least one frame.
        /// </summary>
        private int _offFrame;
        private bool _fresh;
        private float _at;

        internal bool Busy { get { return _phase != Idle && Time.realtimeSinceStartup < _at + GiveUpAfter; } }

        /// <summary>
        /// Enabling the component starts Update. at is the realtime moment for the switch-off.
        /// </summary>
        internal void Begin(Transform camera, RigGuard guard, Behaviour shots, int slot, bool fresh, float at)
        {
            _camera = camera; _guard = guard; _shots = shots; _slot = slot; _fresh = fresh; _at = at;
            _phase = Waiting;
            enabled = true;
        }

        private void Update()
        {
            try
            {
                // Runs at most one step per frame: switch off at _at, switch on the next frame,
                // then report after the delay.
                if (_phase == Waiting && Time.realtimeSinceStartup >= _at) { SwitchOff(); }
                else if (_phase == Off && Time.frameCount > _offFrame) { SwitchOn(); }
                else if (_phase == Reporting && Time.realtimeSinceStartup >= _at)
                {
                    _phase = Idle;
                    Debug.Log(Rig.Report());
                }
            }
            catch (Exception ex) { _phase = Idle; Rig.Say("stopped: " + ex.Message); }
            // Disabled when idle so Update stops until the next Begin.
            if (_phase == Idle) { enabled = false; }
        }

        private void SwitchOff()
        {
            Transform current;
            string refusal = Rig.CycleRefusal(out current);
            // Even without a refusal, the cycle aborts when the guard is gone or the current
            // camera is no longer the one given to Begin.
            if (refusal == null && (_guard == null || current != _camera)) { refusal = "the guard or the camera object changed"; }
            if (refusal != null) { _phase = Idle; Rig.Say("aborted, " + refusal); return; }
            _guard.ArmCycle();
            // The guard's OnEnable consumes the armed flag when the object is turned back on.
            _camera.gameObject.SetActive(false);
            _offFrame = Time.frameCount;
            _phase = Off;
            // With fresh set, Rig.Act runs and the camera is switched back on in the same frame,
            // without waiting.
            if (_fresh) { Rig.Act(_slot, false); SwitchOn(); }
        }

        private void SwitchOn()
        {
            // Idle is set first, so each early return below also ends the cycle.
            _phase = Idle;
            if (_camera == null) { return; }
            // A missing or disabled shots behaviour is read as death; disarming stops the guard
            // from labelling that later re-enable as a cycle.
            if (_shots == null || !_shots.enabled)
            {
                if (_guard != null) { _guard.DisarmCycle(); }
                Rig.Say("aborted, died while the camera was off");
                return;
            }
            _camera.gameObject.SetActive(true);
            // The report is logged ReportAfter seconds after the camera is back on.
            _at = Time.realtimeSinceStartup + ReportAfter;
            _phase = Reporting;
        }
    }
}

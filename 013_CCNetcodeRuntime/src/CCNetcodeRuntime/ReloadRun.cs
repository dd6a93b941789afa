using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Runs a <see cref="Reload.Plan"/> on the weapon's own animation.  The Plan is
    /// the battle's arithmetic; this is the clock it reads and the hand it moves.
    /// </summary>
    /// <remarks>
    /// Each frame the clip the schedule is in is pinned at the fraction of its
    /// length the Plan gives that slot (speed 0, weight 1), and the reset clip
    /// is eased in over the last stretch of the run.
    /// </remarks>
    public sealed class ReloadRun : MonoBehaviour
    {
        private const float EaseMax = 0.50f;
        private const float EaseShare = 0.40f;

        // While the first round waits for its ack the ammo clip holds here.
        private const float AckHold = 0.85f;
        private const float AckHoldMax = 0.60f;

        private Reload.Plan _plan;
        private Animation _anim;
        private AnimationState _start;
        private AnimationState _ammo;
        private AnimationState _end;
        private AnimationState _reset;
        private WrapMode _wrapStart, _wrapAmmo, _wrapEnd, _wrapReset;
        private float _speedStart, _speedAmmo, _speedEnd, _speedReset;
        private int _resetLayer;
        private float _lastFraction;
        // The clip, slot and fraction last shown, so the pose never moves
        // backwards within a run.
        private AnimationState _lastWant;
        private int _lastSlot = -1;
        private bool _active;

        internal void Begin(Reload.Plan plan, Animation anim, AnimationState start,
            AnimationState ammo, AnimationState end, AnimationState reset)
        {
            Cancel();
            _plan  = plan;
            _anim  = anim;
            _start = start;
            _ammo  = ammo;
            _end   = end;
            _reset = reset;

            _wrapStart = start.wrapMode;
            _wrapAmmo  = ammo.wrapMode;
            _speedStart = start.speed;
            _speedAmmo  = ammo.speed;
            if (end != null) { _wrapEnd = end.wrapMode; _speedEnd = end.speed; }
            if (reset != null)
            {
                _wrapReset  = reset.wrapMode;
                _speedReset = reset.speed;
                _resetLayer = reset.layer;
                // The reset clip goes on a layer above the reload clips so its
                // weight blends over them.
                reset.layer = Mathf.Max(start.layer, ammo.layer) + 1;
            }
            _active     = true;
            _lastSlot   = -1;
            enabled     = true;
            Isolate();
            Apply(Time.realtimeSinceStartup);
        }

        // Turns off every other enabled state on the reload clips' layers.
        private void Isolate()
        {
            foreach (AnimationState state in _anim)
            {
                if (state == null || state == _start || state == _ammo
                    || state == _end || state == _reset || !state.enabled)
                    continue;
                int layer = state.layer;
                if (layer == _start.layer || layer == _ammo.layer
                    || (_end != null && layer == _end.layer))
                    state.enabled = false;
            }
        }

        /// <summary>
        /// Applies the run's pose again, for callers that animate the same body
        /// later in the frame.
        /// </summary>
        internal void Reassert()
        {
            if (_active) Apply(Time.realtimeSinceStartup);
        }

        /// <summary>The battle is over: hand everything back untouched.</summary>
        internal void Cancel()
        {
            if (!_active) return;
            _active = false;
            Release();
            Weapon.Rewind(_anim, _start, _ammo, _end);
        }

        private void Update()
        {
            if (!_active) return;
            // Reload.Watch may end the run before the pose is applied.
            Reload.Watch();
            if (!_active) return;
            Apply(Time.realtimeSinceStartup);
        }

        private void OnDisable()
        {
            if (!_active) return;
            // The object goes away mid-reload: hand the states back.
            _active = false;
            Release();
        }

        private void Apply(float now)
        {
            float t = now - _plan.Start;
            Reload.Overdue(_plan, t);
            if (t >= _plan.VisualTotal)
            {
                Finish();
                return;
            }

            AnimationState want;
            float eachA;
            float eachB;
            int slot = _plan.Rounds;
            int nextSlot = 0;
            if (t < _plan.StartEnd)
            {
                want = _start;
                eachA = 0f; eachB = _plan.StartEnd;
            }
            else
            {
                want = null; eachA = 0f; eachB = _plan.StartEnd;
                for (int i = 0; i < slot; i++)
                {
                    if (t < _plan.AmmoB[i])
                    {
                        want = _ammo; eachA = _plan.AmmoA[i]; eachB = _plan.AmmoB[i];
                        nextSlot = 1 + i;
                        break;
                    }
                }
                if (want == null && _end != null)
                {
                    want = _end; eachA = _plan.EndA; eachB = _plan.VisualTotal;
                    nextSlot = slot + 1;
                }
                // Past the rounds with no end clip: hold the last round rather than
                // run the body on past its line.
                if (want == null)
                {
                    want = _ammo; eachA = _plan.AmmoA[slot - 1]; eachB = _plan.AmmoB[slot - 1];
                    nextSlot = slot;
                }
            }
            // Clamping keeps the pose on its last frame rather than past it.
            float fraction = Mathf.Clamp01((t - eachA) / Mathf.Max(eachB - eachA, 0.001f));

            // The body never moves backwards within a run.
            if (nextSlot < _lastSlot)
            {
                want = _lastWant; nextSlot = _lastSlot; fraction = _lastFraction;
            }
            else if (nextSlot == _lastSlot)
            {
                fraction = Mathf.Max(fraction, _lastFraction);
            }

            // While the first round is not acked yet, hold the ammo clip at AckHold.
            if (_plan.Follow && _plan.Steps && !_plan.Acked
                && nextSlot >= 1 && t < _plan.AmmoB[0] + AckHoldMax)
            {
                fraction = nextSlot == 1 ? Mathf.Min(fraction, AckHold) : AckHold;
                want = _ammo;
                nextSlot = 1;
            }

            _lastSlot = nextSlot; _lastFraction = fraction; _lastWant = want;

            if (_start != want) _start.enabled = false;
            if (_ammo  != want) _ammo.enabled  = false;
            if (_end != null && _end != want) _end.enabled = false;

            Show(want, fraction);
            Ease(t);
        }

        /// <summary>
        /// Pins the state at the given fraction of its length: enabled, weight 1,
        /// speed 0, clamped at its ends.
        /// </summary>
        /// <remarks>
        /// The states' own wrap modes and speeds are restored when the reload ends.
        /// </remarks>
        private static void Show(AnimationState state, float fraction)
        {
            state.wrapMode = WrapMode.ClampForever;
            state.speed = 0f;
            state.weight = 1f;
            state.enabled = true;
            state.time = fraction * state.length;
        }

        /// <summary>
        /// The closing ease of the run out to the reset clip's pose, over the last
        /// stretch of the visual total.
        /// </summary>
        private void Ease(float t)
        {
            if (_reset == null)
                return;
            float visual = _plan.VisualTotal;
            float width = Mathf.Min(Mathf.Min(EaseMax, EaseShare * visual),
                0.5f * (visual - _plan.AmmoA[_plan.Rounds - 1]));
            float u = t - (visual - width);
            if (u <= 0f)
            {
                // Not in the ease yet.
                if (_reset.enabled)
                    _reset.enabled = false;
                return;
            }
            float f = Mathf.Clamp01(u / width);
            _reset.wrapMode = WrapMode.ClampForever;
            _reset.speed = 0f;
            _reset.time = _reset.length;
            _reset.weight = Granatin.CloseCurve(f);
            _reset.enabled = true;
        }

        private void Finish()
        {
            _active = false;
            // The body lands on the resting clip: the reset, else the end, else
            // the ammo clip.
            AnimationState to = _reset != null ? _reset : (_end != null ? _end : _ammo);
            Release();
            Weapon.Land(_anim, to);
            _plan.Done = true;
        }

        private void Release()
        {
            _start.enabled = false;
            _ammo.enabled = false;
            _start.wrapMode = _wrapStart;
            _start.speed = _speedStart;
            _ammo.wrapMode = _wrapAmmo;
            _ammo.speed = _speedAmmo;
            if (_end != null)
            {
                _end.enabled = false;
                _end.wrapMode = _wrapEnd;
                _end.speed = _speedEnd;
            }
            if (_reset != null)
            {
                _reset.enabled = false;
                _reset.layer = _resetLayer;
                _reset.wrapMode = _wrapReset;
                _reset.speed = _speedReset;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Plays a weapon's reload locally.  The reload clip is held at its
    /// end on a layer above the rest of the rig, and it is raised and
    /// lowered there by up to Half of its length.  When the reload ends,
    /// the clip gets its own layer, speed and wrap mode back.
    /// </summary>
    public sealed class ReloadDraw : MonoBehaviour
    {
        private static readonly Dictionary<Animation, ReloadDraw> Active
            = new Dictionary<Animation, ReloadDraw>();

        private const float Half = 0.2f;
        private const int HoldLayer = 50;

        private Animation _animation;
        private AnimationState _state;
        private int _layer;
        private float _speed;
        private float _left;
        private float _total;
        private float _edge = 0.3f;
        private WrapMode _wrap;
        private object _weapon;
        private MethodInfo _mode;
        private bool _active;
        private static Animation _stampRig;
        private static int _stampFrame = -1;
        private static bool _stampDraw;

        /// <summary>
        /// Returns false when the rig has no usable clip of that name.
        /// </summary>
        public static bool Begin(Animation animation, string clip, float seconds,
                                 object weapon, MethodInfo mode)
        {
            if (animation == null || string.IsNullOrEmpty(clip))
            {
                return false;
            }

            AnimationState state = animation[clip];
            if (state == null || state.length <= 0.05f)
            {
                return false;
            }

            ReloadDraw draw = animation.GetComponent<ReloadDraw>();
            if (draw == null)
            {
                draw = animation.gameObject.AddComponent<ReloadDraw>();
            }

            draw.End();
            draw._animation = animation;
            draw._state = state;
            draw._layer = state.layer;
            draw._speed = state.speed;
            draw._wrap = state.wrapMode;
            draw._total = draw._left = seconds;
            // A short reload is split into thirds: raise, hold, lower.
            draw._edge = seconds < 0.6f ? seconds / 3f : 0.3f;
            draw._weapon = weapon;
            draw._mode = mode;
            draw._active = true;
            draw.enabled = true;
            Active[animation] = draw;

            state.layer = HoldLayer;
            state.wrapMode = WrapMode.ClampForever;
            state.speed = 0f;
            state.weight = 1f;
            state.enabled = true;
            state.time = state.length;
            return true;
        }

        // Ends the reload held on this rig, if there is one.
        public static void Cancel(Animation animation)
        {
            ReloadDraw draw;
            if (animation != null
                && Active.TryGetValue(animation, out draw)
                && draw != null)
            {
                draw.End();
            }
        }

        /// <summary>
        /// Whether a reload is currently held on this rig.
        /// </summary>
        public static bool Holding(Animation animation)
        {
            return animation != null && Active.ContainsKey(animation);
        }

        private void Update()
        {
            if (!_active)
            {
                return;
            }

            if (_state == null || _animation == null)
            {
                _active = false;
                return;
            }

            _left -= Time.deltaTime;
            float elapsed = _total - _left;

            // Once the weapon no longer reports a reload, what is left
            // is cut down to the lowering edge.
            if (_left > _edge && elapsed > _edge && !Reloading())
            {
                _left = _edge;
            }

            if (_left <= 0f)
            {
                End();
                return;
            }

            float raise = Mathf.Clamp01(Mathf.Min(elapsed, _left) / _edge);
            raise = raise * raise * (3f - 2f * raise);

            _state.enabled = true;
            _state.weight = 1f;
            _state.time = _state.length * (1f - Half * raise);
        }

        private bool Reloading()
        {
            try
            {
                return _mode == null || _weapon == null
                       || _mode.Invoke(_weapon, null).ToString() == "Reloading";
            }
            catch (Exception)
            {
                return true;
            }
        }

        private void End()
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            if (_animation != null)
            {
                Active.Remove(_animation);
            }

            if (_state == null)
            {
                return;
            }

            _state.enabled = false;
            _state.weight = 0f;
            _state.time = 0f;
            _state.layer = _layer;
            _state.speed = _speed;
            _state.wrapMode = _wrap;
        }

        /// <summary>
        /// Whether a reload was held on this rig when the component was
        /// disabled in the given frame, and in draw whether its clip was
        /// still enabled then.
        /// </summary>
        public static bool HeldAtDisable(Animation animation, int frame, out bool draw)
        {
            bool held = animation != null
                        && ReferenceEquals(_stampRig, animation)
                        && _stampFrame == frame;
            draw = held && _stampDraw;
            return held;
        }

        // Records the reload held at this disable before ending it, so
        // that HeldAtDisable can still answer for this frame.
        private void OnDisable()
        {
            if (_active && _animation != null)
            {
                _stampRig = _animation;
                _stampFrame = Time.frameCount;
                _stampDraw = _state != null && _state.enabled;
            }

            End();
        }
    }
}

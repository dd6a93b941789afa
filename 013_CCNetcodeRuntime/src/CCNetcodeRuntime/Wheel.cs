using UnityEngine;
using UnityEngine.EventSystems;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// The scroll wheel as whole steps.  The GUI's scroll events are
    /// counted in notches, and the raw axis stands in when no event
    /// arrived.  A fraction carries over only for a short pause.
    /// </summary>
    public static class Wheel
    {
        private const float Pause = 0.25f;
        private const float Notch = 0.99f;
        private const float Carry = 3.99f;
        private const int Lost = 3;

        private static int _pendingFrame = -10;
        private static int _pendingCount;
        private static int _asked = -1;
        private static int _decided = -10;
        private static int _rawStep = -10;
        private static int _dir;
        private static int _rawOnly;
        private static float _last = -10f;
        private static float _pending;
        private static float _acc;
        private static float _answer;
        private static bool _trusted;

        /// <summary>
        /// Called from OnGUI: adds the notches of this frame's scroll
        /// events.
        /// </summary>
        public static void Gui()
        {
            Event e = Event.current;
            if (e.type != EventType.ScrollWheel || e.delta.y == 0f)
            {
                return;
            }

            Feed(-e.delta.y / 3f, Time.frameCount);
        }

        internal static void Feed(float notches, int frame)
        {
            if (_pendingFrame < frame - 1
                || (_pendingFrame < frame && _decided < frame - 1))
            {
                _pending = 0f;
                _pendingCount = 0;
            }

            _pending += notches;
            _pendingCount++;
            _pendingFrame = frame;
        }

        /// <summary>
        /// The wheel's step for this frame.  It is decided once per
        /// frame, and later reads in the same frame get the same answer.
        /// Without focus the raw axis is passed through.
        /// </summary>
        public static float Axis(string name)
        {
            int frame = Time.frameCount;
            if (frame == _asked)
            {
                return _answer;
            }

            _asked = frame;
            float raw = Input.GetAxisRaw(name);
            if (!Application.isFocused)
            {
                return _answer = raw;
            }

            return _answer = Decide(frame, raw, Time.realtimeSinceStartup);
        }

        /// <summary>
        /// After a frame that was not decided, pending events from older
        /// frames and a positive carry are dropped.  Events win over the
        /// raw axis.  A raw reading counts as one notch in its direction
        /// once the events are no longer trusted.
        /// </summary>
        internal static float Decide(int frame, float raw, float now)
        {
            if (_decided < frame - 1)
            {
                if (_pendingFrame < frame)
                {
                    _pending = 0f;
                    _pendingCount = 0;
                }

                if (_acc > 0f)
                {
                    _acc = 0f;
                }
            }

            _decided = frame;
            float notches = 0f;
            bool axis = false;
            if (_pendingCount > 0 && _pendingFrame >= frame - 1)
            {
                // Events that follow an axis-borne step in the same
                // direction confirm it instead of stepping again.
                notches = _pending;
                axis = _rawStep == frame - 1 && notches * _dir > 0f;
                _trusted = true;
                _rawOnly = 0;
            }
            else if (raw != 0f)
            {
                // An axis reading with no event: ignored while events are
                // trusted, until Lost of them in a row; after that only
                // its sign counts.
                if (!_trusted || ++_rawOnly >= Lost)
                {
                    _trusted = false;
                    notches = raw > 0f ? 1f : -1f;
                }
            }

            _pending = 0f;
            _pendingCount = 0;
            float step = axis ? Settle(notches, now)
                         : notches != 0f ? Step(notches, now)
                         : Drain(now);
            _rawStep = !_trusted && step != 0f ? frame : -10;
            return step;
        }

        /// <summary>
        /// Events that confirm an axis-borne step: the carry is set from
        /// these notches, less the notch already stepped, and a whole
        /// notch left over steps once more.
        /// </summary>
        internal static float Settle(float notches, float now)
        {
            _last = now;
            _acc = notches * _dir - 1f;
            if (_acc < Notch)
            {
                return 0f;
            }

            _acc--;
            if (_acc > Carry)
            {
                _acc = Carry;
            }

            return _dir;
        }

        /// <summary>
        /// A frame with no notch steps on while a whole notch is still
        /// carried and the last step is no more than Pause old.
        /// </summary>
        internal static float Drain(float now)
        {
            if (_acc < Notch || now - _last > Pause)
            {
                return 0f;
            }

            _acc--;
            return _dir;
        }

        /// <summary>
        /// Turns notches into at most one step.  A new direction or a
        /// pause starts the carry afresh, otherwise the notches add to
        /// it; the carry is capped at Carry.
        /// </summary>
        internal static float Step(float notches, float now)
        {
            if (notches == 0f)
            {
                return 0f;
            }

            int sign = notches > 0f ? 1 : -1;
            float left = notches * sign;
            // A reversal within the pause first uses up the whole
            // notches still carried in the old direction.
            if (sign != _dir && now - _last <= Pause && _acc >= Notch)
            {
                float step = Mathf.Floor(_acc + 0.01f);
                if (left <= step)
                {
                    _acc -= left;
                    _last = now;
                    return 0f;
                }

                left -= step;
            }

            bool first = sign != _dir || now - _last > Pause;
            _last = now;
            _dir = sign;
            if (first)
            {
                _acc = left - 1f;
            }
            else
            {
                _acc += left;
                if (_acc < Notch)
                {
                    return 0f;
                }

                _acc--;
            }

            if (_acc > Carry)
            {
                _acc = Carry;
            }

            return sign;
        }
    }
}

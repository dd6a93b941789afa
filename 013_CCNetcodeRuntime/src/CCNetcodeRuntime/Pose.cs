using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Pose facts added to the movement table the client sends: key 236 is the camera pitch in
    /// degrees, key 237 the phase of the local player's main animation as a fraction.
    /// </summary>
    public static class Pose
    {
        const byte PitchKey = 236;
        const byte PhaseKey = 237;

        /// <summary>
        /// Adds the pitch, from the main camera's x angle brought into -180 to 180 and sent only
        /// within -90 to 90, and the animation phase, each when its setting is on.
        /// </summary>
        public static Hashtable Stamp(Hashtable move)
        {
            if (move == null) return move;
            try
            {
                if (Config.SendPitch != 0)
                {
                    Camera camera = Camera.main;
                    if (camera != null)
                    {
                        float pitch = camera.transform.eulerAngles.x;
                        if (pitch > 180f) pitch -= 360f;
                        if (!float.IsNaN(pitch) && !float.IsInfinity(pitch) && pitch >= -90f && pitch <= 90f) move[PitchKey] = pitch;
                    }
                }
                if (Config.SendPhase != 0)
                {
                    float phase = Phase();
                    if (phase >= 0f) move[PhaseKey] = phase;
                }
            }
            catch (Exception) { }
            return move;
        }

        /// <summary>
        /// Normalized time of the most heavily weighted enabled animation state on the local
        /// player's animation, or -1 when there is none.
        /// </summary>
        static float Phase()
        {
            Animation animation = LocalAnimation();
            if (animation == null) return -1f;
            AnimationState active = null;
            foreach (AnimationState state in animation)
            {
                if (!state.enabled || state.weight <= 0f) continue;
                if (active == null || state.weight > active.weight) active = state;
            }
            if (active == null) return -1f;
            float time = active.normalizedTime;
            // normalizedTime keeps counting past 1 on a looping state.
            if (active.wrapMode == WrapMode.Loop || active.wrapMode == WrapMode.Default) time -= Mathf.Floor(time);
            if (float.IsNaN(time) || float.IsInfinity(time)) return -1f;
            return Mathf.Clamp01(time);
        }

        static Animation _local;
        static float _localNotBefore;

        /// <summary>
        /// The first Animation under the local player that sits beside an ActorAnimator. A failed
        /// lookup is retried at most once a second.
        /// </summary>
        static Animation LocalAnimation()
        {
            if (_local != null) return _local;
            if (Time.realtimeSinceStartup < _localNotBefore) return null;
            _localNotBefore = Time.realtimeSinceStartup + 1f;
            Type manager = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                manager = a.GetType("PlayerManager", false);
                if (manager != null) break;
            }
            if (manager == null) return null;
            MethodInfo instance = manager.GetMethod("get_Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            object singleton = instance != null ? instance.Invoke(null, null) : null;
            if (singleton == null) return null;
            // A property where there is one, else a field.
            PropertyInfo local = manager.GetProperty("LocalPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo localField = local == null ? manager.GetField("LocalPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
            object component = local != null ? local.GetValue(singleton, null) : localField != null ? localField.GetValue(singleton) : null;
            Component player = component as Component;
            if (player == null) return null;
            foreach (Animation animation in player.GetComponentsInChildren<Animation>(true))
            {
                foreach (Component candidate in animation.GetComponents<Component>())
                {
                    if (candidate != null && candidate.GetType().Name == "ActorAnimator") { _local = animation; return _local; }
                }
            }
            return null;
        }
    }
}

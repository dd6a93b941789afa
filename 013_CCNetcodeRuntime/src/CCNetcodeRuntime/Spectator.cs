using System;
using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // A remote body moves only 20 times a second: the spectator's camera eases between the samples by moving the
    // camera's parent rig after the watched body.
    public static class Spectator
    {
        public static bool On = true;

        // Easing time constants, and the jumps past which the camera snaps to the body (a respawn or teleport).
        const float PositionTau = 0.05f;
        const float RotationTau = 0.06f;
        const float SnapDistance = 5f;
        const float SnapDegrees = 120f;

        sealed class State
        {
            public Quaternion Rest;
            public bool Remote;
            public int Frame = int.MinValue;
            public Vector3 Position;
            public Vector3 Target;
            public Vector3 Angles;
            public Vector3 TargetAngles;
        }

        static readonly Dictionary<Transform, State> States = new Dictionary<Transform, State>();
        static readonly List<Transform> Gone = new List<Transform>();
        static Type _nti;
        static bool _ntiLooked;

        // Called where the game gives the camera its transform; the camera's parent is the rig that follows the body.
        public static void Follow(Component camera, Transform bone)
        {
            Transform rig = camera.transform.parent;
            Vector3 body = bone.position;
            State state;
            if (!States.TryGetValue(rig, out state))
            {
                if (States.Count >= 64)
                {
                    Prune();
                }
                state = new State();
                state.Rest = rig.localRotation;
                state.Remote = IsRemote(rig.parent);
                States[rig] = state;
            }
            if (!state.Remote)
            {
                // A body not interpolated over the network: the camera follows it rigidly.
                rig.position = body;
                return;
            }
            Transform parent = rig.parent;
            Vector3 truth = parent != null ? parent.eulerAngles : Vector3.zero;
            int frame = Time.frameCount;
            if (!On)
            {
                // Off: the rigid camera, at once; the easing restarts from the body when turned back on.
                rig.localRotation = state.Rest;
                rig.position = body;
                state.Frame = int.MinValue;
                return;
            }
            if (state.Frame != frame)
            {
                // Euler angles are per-axis readings: continue each from the last target by its shortest turn,
                // so the difference stays small.
                Vector3 angles = new Vector3(
                    state.TargetAngles.x + Mathf.DeltaAngle(state.TargetAngles.x, truth.x),
                    state.TargetAngles.y + Mathf.DeltaAngle(state.TargetAngles.y, truth.y),
                    state.TargetAngles.z + Mathf.DeltaAngle(state.TargetAngles.z, truth.z));
                float dt = Time.deltaTime;
                // A skipped frame or a jump past the snap limits restarts the easing at the body.
                if (state.Frame != frame - 1 || (body - state.Target).sqrMagnitude > SnapDistance * SnapDistance
                    || Mathf.Abs(angles.y - state.TargetAngles.y) > SnapDegrees)
                {
                    state.Position = body;
                    state.Angles = truth;
                    angles = truth;
                }
                else if (dt > 0f)
                {
                    state.Position = Ease(state.Position, state.Target, body, dt, PositionTau);
                    state.Angles = Ease(state.Angles, state.TargetAngles, angles, dt, RotationTau);
                }
                state.Target = body;
                state.TargetAngles = angles;
                state.Frame = frame;
            }
            // The parent's rotation, then everything the game's own rollers add to its local rotation.
            rig.position = state.Position;
            rig.rotation = Quaternion.Euler(state.Angles) * state.Rest;
        }

        // Exponential easing after a target that moved from 'from' to 'to' during dt, exact on a constant velocity.
        static Vector3 Ease(Vector3 eased, Vector3 from, Vector3 to, float dt, float tau)
        {
            Vector3 velocity = (to - from) * (tau / dt);
            return to - velocity + (eased - from + velocity) * Mathf.Exp(-dt / tau);
        }

        static bool IsRemote(Transform body)
        {
            // A body interpolated over the network carries the game's NetworkTransformInterpolation.
            if (body == null)
            {
                return false;
            }
            if (!_ntiLooked)
            {
                _ntiLooked = true;
                _nti = Game.Find("NetworkTransformInterpolation");
            }
            return _nti != null && body.GetComponent(_nti) != null;
        }

        // Destroyed rigs keep their entries; a new one is added rarely, so the table is swept when it grows.
        static void Prune()
        {
            foreach (KeyValuePair<Transform, State> pair in States)
            {
                if (pair.Key == null)
                {
                    Gone.Add(pair.Key);
                }
            }
            for (int i = 0; i < Gone.Count; i++)
            {
                States.Remove(Gone[i]);
            }
            Gone.Clear();
        }

        // cvar: "netspectate" reports, "netspectate on"/"netspectate off" arms it.
        public static bool Command(object[] args)
        {
            if (args.Length > 1 && args[1] != null)
            {
                string sub = args[1].ToString().Trim().ToLowerInvariant();
                if (sub == "on" || sub == "off")
                {
                    On = sub == "on";
                }
            }
            Debug.Log("[CCNetcode] spectate " + (On ? "on" : "off")
                + ": the spectator camera eases after the watched body (" + 50 + "/"
                + 59 + " ms)");
            return false;
        }
    }
}

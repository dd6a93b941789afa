/*
 * Queues the reload-end clip and, when the weapon contains the named launcher root and its muzzle,
 * attaches a watcher that later eases the model back toward the pose of its "Reset" clip.
 * QueueClose queues the end clip before any watcher work, so the caller gets the same state back
 * either way. Once the estimated reload time has passed, the watcher samples Reset a single time
 * and records which transforms it would move. It then puts the sampled pose and the animation
 * states back as they were. Over half a second of real time in LateUpdate, it blends those
 * transforms from their current pose to the Reset pose along a mirrored easing table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CCGadyukaReloadRuntime
{
    public static class ReloadClose
    {
        /// <summary>
        /// Exact transform name searched for under the weapon; without it only the end clip is
        /// queued.
        /// </summary>
        private const string GadyukaWeaponName = "GL_Milkor_A";

        /// <summary>
        /// Returns the state from PlayQueued for the end clip, or null when animation is null.
        /// </summary>
        public static AnimationState QueueClose(Animation animation, Transform weapon, string reloadStartName, string reloadAmmoName, string originalReloadEndName, int ammoCount, QueueMode queueMode)
        {
            try
            {
                if (weapon == null || animation == null)
                {
                    return animation == null ? null : animation.PlayQueued(originalReloadEndName, queueMode);
                }

                // The muzzle is searched only below the launcher root, so a muzzle of the same
                // name elsewhere is not picked up.
                Transform weaponRoot = FindDeepChild(weapon, GadyukaWeaponName);
                Transform muzzle = weaponRoot == null ? null : FindDeepChild(weaponRoot, "MilkorMuzzle");
                if (weaponRoot == null || muzzle == null)
                {
                    return animation.PlayQueued(originalReloadEndName, queueMode);
                }

                // The end clip is queued first, so the watcher only adds pose writes on top of the
                // normal queue and never replaces it.
                AnimationState ignored = animation.PlayQueued(originalReloadEndName, queueMode);
                // An existing watcher is reused, so repeated reloads re-initialise one component
                // instead of stacking several; Init also re-enables one that disabled itself after
                // a previous close.
                var watcher = animation.gameObject.GetComponent<CloseWatcher>();
                if (watcher == null)
                {
                    watcher = animation.gameObject.AddComponent<CloseWatcher>();
                }
                watcher.Init(animation, muzzle, reloadStartName, reloadAmmoName, originalReloadEndName, ammoCount);
                return ignored;
            }
            catch (Exception e)
            {
                Debug.LogError("[WEAPON RELOAD CLOSE] native close preparation failed: " + e);
                // Even after a failure the end clip is still queued, so the reload can finish
                // without the close blend.
                return animation == null ? null : animation.PlayQueued(originalReloadEndName, queueMode);
            }
        }

        /// <summary>
        /// Depth-first pre-order search that checks the root itself first and returns the first
        /// match; a null root gives null.
        /// </summary>
        private static Transform FindDeepChild(Transform root, string childName)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == childName)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform result = FindDeepChild(root.GetChild(i), childName);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private sealed class CloseWatcher : MonoBehaviour
        {
            /// <summary>
            /// Length of the close blend in unscaled seconds.
            /// </summary>
            private const float CloseDuration = 0.5f;
            private const string ResetStateName = "Reset";
            /// <summary>
            /// Paired tables of equal length: evenly spaced times from 0 to 1 and an eased progress
            /// rising from 0 to 1.
            /// </summary>
            private static readonly float[] OpenCurveTime = new float[] { 0f, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1f };
            private static readonly float[] OpenCurveProgress = new float[] { 0f, 0.037172f, 0.109399f, 0.22643f, 0.368747f, 0.519505f, 0.666855f, 0.799913f, 0.905087f, 0.971099f, 1f };

            /// <summary>
            /// Position, Rotation and Scale hold the blend target taken at construction; the Start
            /// fields are the blend origin and equal the target until overwritten, so blending an
            /// untouched Pose changes nothing.
            /// </summary>
            private sealed class Pose
            {
                public readonly Transform Transform;
                public readonly Vector3 Position;
                public readonly Quaternion Rotation;
                public readonly Vector3 Scale;

                public Vector3 StartPosition;
                public Quaternion StartRotation;
                public Vector3 StartScale;

                public Pose(Transform transform)
                {
                    Transform = transform;
                    Position = transform.localPosition;
                    Rotation = transform.localRotation;
                    Scale = transform.localScale;
                    StartPosition = Position;
                    StartRotation = Rotation;
                    StartScale = Scale;
                }

                public bool IsDifferentFrom(Pose other)
                {
                    // The thresholds treat moves under about 0.0003 units, or under 0.01 degrees
                    // of rotation, as no change.
                    return Vector3.SqrMagnitude(Position - other.Position) > 0.0000001f
                        || Quaternion.Angle(Rotation, other.Rotation) > 0.01f
                        || Vector3.SqrMagnitude(Scale - other.Scale) > 0.0000001f;
                }

                /// <summary>
                /// An amount of 0 puts the transform at its start values and 1 at the target; Lerp
                /// and Slerp clamp the amount to that range.
                /// </summary>
                public void ApplyBlend(float amount)
                {
                    if (Transform == null)
                    {
                        return;
                    }

                    Transform.localPosition = Vector3.Lerp(StartPosition, Position, amount);
                    Transform.localRotation = Quaternion.Slerp(StartRotation, Rotation, amount);
                    Transform.localScale = Vector3.Lerp(StartScale, Scale, amount);
                }

                public void ApplyFinal()
                {
                    if (Transform == null)
                    {
                        return;
                    }

                    Transform.localPosition = Position;
                    Transform.localRotation = Rotation;
                    Transform.localScale = Scale;
                }
            }

            /// <summary>
            /// Holds the playback settings of one animation state so they can be put back after a
            /// temporary sample.
            /// </summary>
            private sealed class StateSnapshot
            {
                private readonly AnimationState state;
                private readonly bool enabled;
                private readonly float weight;
                private readonly float speed;
                private readonly float time;
                private readonly WrapMode wrapMode;

                public StateSnapshot(AnimationState animationState)
                {
                    state = animationState;
                    enabled = animationState.enabled;
                    weight = animationState.weight;
                    speed = animationState.speed;
                    time = animationState.time;
                    wrapMode = animationState.wrapMode;
                }

                public void Restore()
                {
                    if (state == null)
                    {
                        return;
                    }

                    state.wrapMode = wrapMode;
                    state.time = time;
                    state.speed = speed;
                    state.weight = weight;
                    state.enabled = enabled;
                }
            }

            private Animation animationComponent;
            private Transform animationAnchor;
            private float startTime;
            private float closeAtTime;
            private float closeStartTime;
            private Pose[] restoreTargets;
            private bool closing;

            /// <summary>
            /// Clears any earlier close so a reused watcher starts a fresh wait, timed with
            /// unscaled real time.
            /// </summary>
            public void Init(Animation animation, Transform muzzleTransform, string reloadStartName, string reloadAmmoName, string reloadEndName, int ammoCount)
            {
                animationComponent = animation;
                animationAnchor = muzzleTransform;
                startTime = Time.realtimeSinceStartup;
                closeAtTime = startTime + EstimateDelay(animation, reloadStartName, reloadAmmoName, reloadEndName, ammoCount);
                closeStartTime = 0f;
                restoreTargets = null;
                closing = false;
                enabled = true;
            }

            /// <summary>
            /// Example: start 1.2 s at speed 1, ammo 0.5 s at speed 2 with 3 rounds gives 0.75, and
            /// end adds min(0.03, its length), so 1.98 − 0.03 = 1.95 s. The end clip adds at most
            /// the 0.03 that is taken off again, so the close begins about when the end clip
            /// starts. A speed of 0 counts as 1, missing clips add nothing, and the result is never
            /// below 0.1 s.
            /// </summary>
            private static float EstimateDelay(Animation animation, string reloadStartName, string reloadAmmoName, string reloadEndName, int ammoCount)
            {
                float delay = 0f;
                AnimationState start = animation[reloadStartName];
                AnimationState ammo = animation[reloadAmmoName];
                AnimationState end = animation[reloadEndName];
                if (start != null)
                {
                    delay += Mathf.Abs(start.length / (start.speed == 0f ? 1f : start.speed));
                }
                if (ammo != null && ammoCount > 0)
                {
                    delay += Mathf.Abs(ammo.length / (ammo.speed == 0f ? 1f : ammo.speed)) * ammoCount;
                }
                if (end != null)
                {
                    delay += Mathf.Min(0.03f, Mathf.Abs(end.length / (end.speed == 0f ? 1f : end.speed)));
                }
                return Mathf.Max(0.1f, delay - 0.03f);
            }

            /// <summary>
            /// Piecewise-linear lookup in the opening table. Example: time 0.25 falls between 0.2
            /// and 0.3 at interval 0.5, giving (0.109399 + 0.22643) / 2 = 0.1679145.
            /// </summary>
            private static float EvaluateOpeningProgress(float time)
            {
                if (time <= 0f)
                {
                    return 0f;
                }
                if (time >= 1f)
                {
                    return 1f;
                }

                for (int i = 1; i < OpenCurveTime.Length; i++)
                {
                    if (time <= OpenCurveTime[i])
                    {
                        float previousTime = OpenCurveTime[i - 1];
                        float nextTime = OpenCurveTime[i];
                        float interval = (time - previousTime) / (nextTime - previousTime);
                        return Mathf.Lerp(OpenCurveProgress[i - 1], OpenCurveProgress[i], interval);
                    }
                }
                return 1f;
            }

            /// <summary>
            /// Returns only the transforms the Reset clip would move, each with its current pose as
            /// the start and the Reset pose as the target; with no Reset clip the array is empty.
            /// </summary>
            private static Pose[] CaptureResetPose(Animation animation)
            {
                AnimationState reset = animation[ResetStateName];
                if (reset == null)
                {
                    return new Pose[0];
                }

                Transform root = animation.transform;
                var transforms = new List<Transform>();
                CollectTransforms(root, transforms);
                var before = new Pose[transforms.Count];
                for (int i = 0; i < transforms.Count; i++)
                {
                    before[i] = new Pose(transforms[i]);
                }

                var stateSnapshots = new List<StateSnapshot>();
                // Every state is disabled with zero weight, so the sample below reflects Reset
                // alone.
                foreach (AnimationState state in animation)
                {
                    stateSnapshots.Add(new StateSnapshot(state));
                    state.enabled = false;
                    state.weight = 0f;
                }

                reset.enabled = true;
                reset.weight = 1f;
                // Zero speed and time with ClampForever pin Reset to its first frame.
                reset.speed = 0f;
                reset.time = 0f;
                reset.wrapMode = WrapMode.ClampForever;
                // Sample writes the Reset pose into the transforms at once, so it can be read back
                // in the loop below.
                animation.Sample();

                var changed = new List<Pose>();
                for (int i = 0; i < transforms.Count; i++)
                {
                    var target = new Pose(transforms[i]);
                    if (before[i].IsDifferentFrom(target))
                    {
                        // The blend starts from the pose held before sampling, not from the
                        // sampled pose.
                        target.StartPosition = before[i].Position;
                        target.StartRotation = before[i].Rotation;
                        target.StartScale = before[i].Scale;
                        changed.Add(target);
                    }
                }

                // The earlier pose and the state settings are put back, so the sample leaves no
                // visible change and normal playback goes on.
                for (int i = 0; i < transforms.Count; i++)
                {
                    before[i].ApplyFinal();
                }
                for (int i = 0; i < stateSnapshots.Count; i++)
                {
                    stateSnapshots[i].Restore();
                }
                return changed.ToArray();
            }

            /// <summary>
            /// Pre-order walk that includes the starting transform, matching the index order used
            /// for the before and after poses.
            /// </summary>
            private static void CollectTransforms(Transform transform, List<Transform> transforms)
            {
                transforms.Add(transform);
                for (int i = 0; i < transform.childCount; i++)
                {
                    CollectTransforms(transform.GetChild(i), transforms);
                }
            }

            /// <summary>
            /// Runs after the animation update each frame, so the poses written here override what
            /// the clips produced.
            /// </summary>
            private void LateUpdate()
            {
                if (animationComponent == null || animationAnchor == null)
                {
                    // The watcher removes itself once the Animation or the muzzle is destroyed.
                    Destroy(this);
                    return;
                }

                if (!closing)
                {
                    if (Time.realtimeSinceStartup < closeAtTime)
                    {
                        return;
                    }

                    // The reset pose is captured at the moment the wait ends, so the blend starts
                    // from whatever pose the clips left.
                    restoreTargets = CaptureResetPose(animationComponent);
                    closeStartTime = Time.realtimeSinceStartup;
                    closing = true;

                    if (restoreTargets != null)
                    {
                        for (int i = 0; i < restoreTargets.Length; i++)
                        {
                            // Amount 0 holds each captured transform at its start pose on this
                            // first frame; the blend itself begins next frame.
                            restoreTargets[i].ApplyBlend(0f);
                        }
                    }
                    return;
                }

                float t = Mathf.Clamp01((Time.realtimeSinceStartup - closeStartTime) / CloseDuration);
                float mirroredOpeningCurveTime = 1f - t;
                // The opening curve is run backwards and inverted, which makes the close start
                // fast and settle slowly. Example: t = 0.25 reads time 0.75, where progress is
                // (0.799913 + 0.905087) / 2 = 0.8525, so amount = 0.1475. At t = 0 the amount is
                // 0, and at t = 1 it is 1.
                float amount = 1f - EvaluateOpeningProgress(mirroredOpeningCurveTime);

                if (restoreTargets != null)
                {
                    for (int i = 0; i < restoreTargets.Length; i++)
                    {
                        restoreTargets[i].ApplyBlend(amount);
                    }
                }

                // When the blend ends, the exact target pose is written. The watcher is then only
                // disabled, so it stays on the object for the next Init.
                if (t >= 1f)
                {
                    if (restoreTargets != null)
                    {
                        for (int i = 0; i < restoreTargets.Length; i++)
                        {
                            restoreTargets[i].ApplyFinal();
                        }
                    }
                    enabled = false;
                }
            }
        }
    }
}

/*
 * Builds and plays a short legacy animation clip in place of the stock one for the Spin and Load
 * actions. Animate finds the weapon's Animation component and asks Shaker for that component's
 * spin state, which is either cached or newly added. Busy holds the clip back while a non-looping
 * clip on the same layer is still running. When a rig has no spin state yet but has a Load state
 * and a magazine or bullet bone, Shaker adds a clip from ClipFor, whose belt curves come from Belt
 * sampling the first rest clip found at time zero. States are cached per component and clips per
 * rig description, and Reset clears the per-component caches and the failure switch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// The spin clip for the launch actions. It is a short legacy clip built from the weapon's own rig.
    /// The clip shakes the neck bone around its rest position. It holds the magazine and bullet bones
    /// at the pose the first rest clip starts with. The clip plays on the Load clip's layer, and not
    /// while another clip on that layer is still running.
    /// </summary>
    public static class SpinClip
    {
        /// <summary>
        /// A bone's path relative to the Animation's transform, with the local pose read from the
        /// rest clip's first frame.
        /// </summary>
        private struct Bone
        {
            public string Path;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        private const string SpinAction = "Spin";
        private const string LaunchAction = "Load";
        private const string LoadClip = "Load";
        /// <summary>
        /// The name the built clip is added under. A component that already has a state by this
        /// name reuses it, and no clip is built for it.
        /// </summary>
        private const string SpinState = "CCSpin";
        private const string RigRoot = "Bip01 Neck";
        /// <summary>
        /// Tried in this order, and the first name the Animation has a clip for supplies the belt
        /// pose.
        /// </summary>
        private static readonly string[] RestClips = { "End", "Start" };
        private const float Shake = 0.004f;
        private const float Period = 0.4f;
        /// <summary>
        /// With a 0.4 s period and nine keys, the keys fall at 0, 0.05, 0.10 … 0.40 s.
        /// </summary>
        private const int Keys = 9;
        /// <summary>
        /// Once Made and Plain together hold 256 ids, both are emptied before the next id is
        /// stored.
        /// </summary>
        private const int Cap = 256;
        /// <summary>
        /// Shared across all components, so rigs with the same neck path, rest position and belt
        /// pose reuse one clip.
        /// </summary>
        private static readonly Dictionary<string, AnimationClip> Clips =
            new Dictionary<string, AnimationClip>(StringComparer.Ordinal);
        /// <summary>
        /// One state per Animation component. A component whose rig cannot take the clip is noted once
        /// in Plain.
        /// </summary>
        private static readonly Dictionary<int, AnimationState> Made = new Dictionary<int, AnimationState>();
        private static readonly HashSet<int> Plain = new HashSet<int>();
        /// <summary>
        /// Set by any exception in Animate, after which Animate returns false at once until Reset
        /// clears it.
        /// </summary>
        private static bool _off;

        /// <summary>
        /// Plays the spin clip for the Spin or Load action. Returns true when the clip took the action
        /// over, or when another clip on its layer still runs. Returns false to leave the stock clip.
        /// </summary>
        public static bool Animate(string action, Transform weapon)
        {
            if (_off || weapon == null)
                return false;
            bool spin = string.Equals(action, SpinAction, StringComparison.Ordinal);
            if (!spin && !string.Equals(action, LaunchAction, StringComparison.Ordinal))
                return false;
            try
            {
                // The search includes the weapon's own GameObject as well as its children.
                Animation anim = weapon.GetComponentInChildren<Animation>();
                if (anim == null)
                    return false;
                AnimationState state = Shaker(anim);
                if (state == null)
                    return false;
                // Returning true here still withholds the stock clip, so it does not start over a
                // clip that is already running.
                if (Busy(anim, state))
                    return true;
                // At 1.5× speed the 0.4 s clip lasts about 0.27 s.
                state.speed = 1.5f;
                anim.Play(SpinState);
                return true;
            }
            catch (Exception ex)
            {
                _off = true;
                Debug.LogWarning("[CCNetcode] the Don's spin clip off for this battle, the stock Load plays ("
                                 + ex.GetType().Name + ": " + ex.Message + ")");
                return false;
            }
        }

        /// <summary>Forgets the states made for the last battle's rigs.</summary>
        public static void Reset()
        {
            Made.Clear();
            Plain.Clear();
            _off = false;
        }

        /// <summary>
        /// A state blocks when it is enabled, on the same layer, not looping or ping-ponging,
        /// playing forward with weight, and short of its end. For example, a Once clip 1.0 s long
        /// blocks at time 0.6 but not at 1.0.
        /// </summary>
        private static bool Busy(Animation anim, AnimationState skip)
        {
            foreach (AnimationState state in anim)
            {
                if (state == null || state == skip)
                    continue;
                if (state.enabled && state.layer == skip.layer
                    && state.wrapMode != WrapMode.Loop && state.wrapMode != WrapMode.PingPong
                    && state.speed > 0f && state.weight > 0f
                    && state.length > 0f && state.time < state.length)
                    return true;
            }
            return false;
        }

        private static AnimationState Shaker(Animation anim)
        {
            int id = anim.GetInstanceID();
            AnimationState state;
            // The null check also catches a cached state whose object has been destroyed.
            if (Made.TryGetValue(id, out state) && state != null)
                return state;
            // A component already found unable to take the clip is not inspected again.
            if (Plain.Contains(id))
                return null;
            state = anim[SpinState];
            Transform root = anim.transform;
            AnimationState launch = anim[LoadClip];
            // A clip is built only when no spin state exists, a Load state exists, and a belt bone
            // is present. If the neck bone is also missing, nothing is added and the id goes into
            // Plain.
            Transform belt = state == null && launch != null && HasBelt(root) ? Find(root, RigRoot) : null;
            if (belt != null)
            {
                anim.AddClip(ClipFor(PathOf(root, belt), belt.localPosition, Belt(anim, root)), SpinState);
                state = anim[SpinState];
                if (state != null)
                {
                    // Putting the clip on the Load layer lets Busy compare it against the clips
                    // that share that layer.
                    state.layer = launch.layer;
                    state.wrapMode = WrapMode.Once;
                }
            }
            if (Made.Count + Plain.Count >= Cap)
            {
                Made.Clear();
                Plain.Clear();
            }
            if (state != null)
                Made[id] = state;
            else
                Plain.Add(id);
            return state;
        }

        /// <summary>
        /// The magazine and bullet bones, each with the local pose the first rest clip holds at its start.
        /// The rig is put back afterwards.
        /// </summary>
        private static List<Bone> Belt(Animation anim, Transform root)
        {
            List<Bone> bones = new List<Bone>();
            AnimationClip rest = null;
            AnimationState restState = null;
            for (int i = 0; i < RestClips.Length && rest == null; i++)
            {
                restState = anim[RestClips[i]];
                if (restState != null)
                    rest = restState.clip;
            }
            if (rest == null)
                return bones;
            // The rest state's fields and every transform's local pose are saved here and written
            // back in the finally block, even if sampling throws.
            bool enabled = restState.enabled;
            float time = restState.time;
            float weight = restState.weight;
            // The true argument includes inactive children in the snapshot.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            Vector3[] position = new Vector3[all.Length];
            Vector3[] scale = new Vector3[all.Length];
            Quaternion[] orientation = new Quaternion[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                position[i] = all[i].localPosition;
                orientation[i] = all[i].localRotation;
                scale[i] = all[i].localScale;
            }
            try
            {
                // Poses the whole hierarchy as the rest clip stands at time zero, and the belt
                // bones are then read from that pose.
                rest.SampleAnimation(anim.gameObject, 0f);
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != root && IsBelt(all[i].name))
                        bones.Add(new Bone { Path = PathOf(root, all[i]), Position = all[i].localPosition, Rotation = all[i].localRotation });
            }
            finally
            {
                for (int i = 0; i < all.Length; i++)
                {
                    all[i].localPosition = position[i];
                    all[i].localRotation = orientation[i];
                    all[i].localScale = scale[i];
                }
                restState.enabled = enabled;
                restState.time = time;
                restState.weight = weight;
            }
            return bones;
        }

        private static AnimationClip ClipFor(string path, Vector3 rest, List<Bone> belt)
        {
            // Values are rounded to four decimals, so rigs whose neck and belt poses round alike
            // map to the same key.
            string key = path + "|" + rest.x.ToString("F4") + "|" + rest.y.ToString("F4") + "|" + rest.z.ToString("F4") + "|" + belt.Count;
            for (int i = 0; i < belt.Count; i++)
                key += "|" + belt[i].Path
                       + "|" + belt[i].Position.x.ToString("F4") + "|" + belt[i].Position.y.ToString("F4") + "|" + belt[i].Position.z.ToString("F4")
                       + "|" + belt[i].Rotation.x.ToString("F4") + "|" + belt[i].Rotation.y.ToString("F4") + "|" + belt[i].Rotation.z.ToString("F4") + "|" + belt[i].Rotation.w.ToString("F4");
            AnimationClip clip;
            if (Clips.TryGetValue(key, out clip) && clip != null)
                return clip;
            // All cached clips are dropped together once eight are held.
            if (Clips.Count >= 8)
                Clips.Clear();
            clip = new AnimationClip { legacy = true, wrapMode = WrapMode.Once };
            AnimationCurve shake = new AnimationCurve();
            AnimationCurve height = new AnimationCurve();
            AnimationCurve slide = new AnimationCurve();
            for (int i = 0; i < Keys; i++)
            {
                // f steps in eighths from 0 to 1.
                float f = i / (float)(Keys - 1);
                float time = Period * f;
                // x makes one sine cycle of 0.002 and y makes two cycles of 0.004, both ending
                // back at rest. At f = 0.125, x is rest.x + 0.0014 and y is rest.y + 0.004.
                shake.AddKey(time, rest.x + 0.002f * Mathf.Sin(2f * Mathf.PI * f));
                height.AddKey(time, rest.y + Shake * Mathf.Sin(4f * Mathf.PI * f));
                slide.AddKey(time, rest.z);
            }
            clip.SetCurve(path, typeof(Transform), "localPosition.x", shake);
            clip.SetCurve(path, typeof(Transform), "localPosition.y", height);
            clip.SetCurve(path, typeof(Transform), "localPosition.z", slide);
            // Each belt bone is pinned for the whole clip at the pose it had on the rest clip's
            // first frame.
            for (int i = 0; i < belt.Count; i++)
            {
                Bone bone = belt[i];
                clip.SetCurve(bone.Path, typeof(Transform), "localPosition.x", Flat(bone.Position.x));
                clip.SetCurve(bone.Path, typeof(Transform), "localPosition.y", Flat(bone.Position.y));
                clip.SetCurve(bone.Path, typeof(Transform), "localPosition.z", Flat(bone.Position.z));
                clip.SetCurve(bone.Path, typeof(Transform), "localRotation.x", Flat(bone.Rotation.x));
                clip.SetCurve(bone.Path, typeof(Transform), "localRotation.y", Flat(bone.Rotation.y));
                clip.SetCurve(bone.Path, typeof(Transform), "localRotation.z", Flat(bone.Rotation.z));
                clip.SetCurve(bone.Path, typeof(Transform), "localRotation.w", Flat(bone.Rotation.w));
            }
            Clips[key] = clip;
            return clip;
        }

        private static AnimationCurve Flat(float value)
        {
            return AnimationCurve.Linear(0f, value, Period, value);
        }

        private static bool IsBelt(string name)
        {
            // Matches the exact name "Magazine" or any name that starts with "Bullet".
            return name == "Magazine" || name.StartsWith("Bullet", StringComparison.Ordinal);
        }

        private static bool HasBelt(Transform root)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != root && IsBelt(all[i].name))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the first match in GetComponentsInChildren order and skips the root itself.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != root && all[i].name == name)
                    return all[i];
            return null;
        }

        /// <summary>
        /// Walks up the parents until reaching the root. For example, "Magazine" under "Gun" under
        /// the root gives "Gun/Magazine".
        /// </summary>
        private static string PathOf(Transform root, Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null && p != root; p = p.parent)
                path = p.name + "/" + path;
            return path;
        }
    }
}

/*
 * Tick polls, finds the animator type by name, and takes the first animator that has clips and at
 * least five colliders under its root. Dump reads each clip's role and saves every
 * AnimationState's enabled flag, weight and time. It then writes one header line from Header and
 * Shape, followed by one Sample line per clip and phase, and afterwards restores the saved state.
 * Sample lines list colliders and bones in the same order as the header's colliders and bones
 * arrays, because both are built from the same arrays. Each line is one hand-built JSON object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CCNetcodeRuntime
{
  // Records whether a character's hit colliders follow the body it is animated with.
  //
  // Once a character with an animator and its colliders is found, every animation clip is
  // played alone at full weight and sampled at a fixed number of phases. For each phase the
  // colliders and a handful of skeleton bones are written relative to the character's root.
  // A header line first records each collider's shape and scale, the clips and the role
  // each clip plays for the animator, so the file can be compared against the mesh offline.
  //
  // It runs once, a couple of seconds apart per try, and only when switched on.
  public static class PoseDump
  {
    /// <summary>
    /// Samples per clip. Phase p plays at normalized time p/16, giving 0, 0.0625 … 0.9375, so the
    /// clip's end is never sampled.
    /// </summary>
    const int Phases = 16;
    /// <summary>
    /// Set after one dump or after any exception, so Tick never writes twice and never retries a
    /// failure.
    /// </summary>
    static bool _done;
    /// <summary>
    /// Real time before which Tick does nothing, which limits the animator search to one try every
    /// two seconds.
    /// </summary>
    static float _notBefore;

    // The handful of bones a collider in this file is drawn between. Naming each one is what
    // lets a file recorded against this skeleton be read without a copy of the skeleton.
    static readonly string[] Anchors = {
      "Bip01", "Bip01 Pelvis", "Bip01 Spine", "Bip01 Spine1", "Bip01 Spine2", "Bip01 Spine3",
      "Bip01 Neck", "Bip01 Head"
    };

    public static void Tick()
    {
      if (_done || Config.PoseDump == 0) return;
      if (Time.realtimeSinceStartup < _notBefore) return;
      _notBefore = Time.realtimeSinceStartup + 2f;

      try
      {
        Type animatorType = FindType("ActorAnimator");
        if (animatorType == null) return;
        // Only loaded objects are searched. When no animator exists yet, _done stays false and a
        // later Tick tries again.
        UnityEngine.Object[] animators = UnityEngine.Object.FindObjectsOfType(animatorType);
        if (animators == null || animators.Length == 0) return;

        foreach (UnityEngine.Object raw in animators)
        {
          Component animator = raw as Component;
          if (animator == null) continue;
          Animation animation = animator.GetComponent<Animation>();
          if (animation == null || animation.GetClipCount() == 0) continue;

          Transform root = FindRoot(animator.transform);
          Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
          // An animator with fewer than five colliders is skipped and the next one is tried.
          // Inactive colliders count, because GetComponentsInChildren is passed true.
          if (colliders.Length < 5) continue;
          Transform[] anchors = FindAnchors(root);

          // The file goes in the folder above Application.dataPath and is overwritten by each
          // dump.
          string path = Path.Combine(Path.Combine(Application.dataPath, ".."), "cc-pose-dump.jsonl");
          int samples = Dump(path, animator, animation, root, colliders, anchors);
          Debug.Log("[CCNetcode] pose dump: " + samples + " samples, " + colliders.Length + " colliders -> " + path);
          _done = true;
          return;
        }
      }
      catch (Exception ex)
      {
        Debug.Log("[CCNetcode] pose dump failed: " + ex.Message);
        // A failure also turns the dump off for the session instead of repeating on each tick.
        _done = true;
      }
    }

    static Type FindType(string name)
    {
      foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        try
        {
          // A plain name finds only a type outside any namespace. An assembly that throws is
          // skipped and the search goes on.
          Type type = assembly.GetType(name, false);
          if (type != null) return type;
        }
        catch { }
      }
      return null;
    }

    static Transform FindRoot(Transform animator)
    {
      // Walks up from the animator itself, and the first transform carrying a component whose type
      // name is CombatPlayer is the root. Null components are skipped. Without a match, the
      // animator's parent is used, or the animator itself when it has no parent.
      for (Transform t = animator; t != null; t = t.parent)
        foreach (Component component in t.GetComponents<Component>())
          if (component != null && component.GetType().Name == "CombatPlayer") return t;
      return animator.parent == null ? animator : animator.parent;
    }

    static Transform[] FindAnchors(Transform root)
    {
      Transform[] all = root.GetComponentsInChildren<Transform>(true);
      List<Transform> found = new List<Transform>();
      // Keeps the order of Anchors and takes the first match in hierarchy order. A missing bone is
      // left out, so the result can be shorter than Anchors, and the header's bones list names
      // exactly what the b arrays hold.
      for (int i = 0; i < Anchors.Length; i++)
        for (int j = 0; j < all.Length; j++)
          if (all[j].name == Anchors[i]) { found.Add(all[j]); break; }
      return found.ToArray();
    }

    static int Dump(string path, Component animator, Animation animation, Transform root,
                    Collider[] colliders, Transform[] anchors)
    {
      // Which role each clip plays for the animator, read off its *AnimationName members.
      Dictionary<string, string> roles = new Dictionary<string, string>();
      // When several fields name the same clip, the first field's role is kept.
      foreach (FieldInfo f in animator.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        if (f.FieldType == typeof(string) && f.Name.EndsWith("AnimationName"))
        {
          string clip = f.GetValue(animator) as string;
          if (!string.IsNullOrEmpty(clip) && !roles.ContainsKey(clip))
            roles[clip] = f.Name.Substring(0, f.Name.Length - "AnimationName".Length);
        }
      // These two getters are non-public, so the public field scan misses them. The role is the
      // getter name without get_ and AnimationName: get_BendAnimationName (21 characters) gives
      // Substring(4, 21-4-13) = Bend.
      foreach (string getter in new string[] { "get_BendAnimationName", "get_IdleAnimationName" })
      {
        MethodInfo m = animator.GetType().GetMethod(getter, BindingFlags.NonPublic | BindingFlags.Instance);
        if (m != null)
        {
          string clip = m.Invoke(animator, null) as string;
          if (!string.IsNullOrEmpty(clip) && !roles.ContainsKey(clip))
            roles[clip] = getter.Substring(4, getter.Length - 4 - "AnimationName".Length);
        }
      }

      List<AnimationState> states = new List<AnimationState>();
      foreach (AnimationState state in animation) states.Add(state);
      // Saved so the animation goes back to its playing state once every clip has been sampled.
      bool[] enabled = new bool[states.Count];
      float[] weights = new float[states.Count];
      float[] times = new float[states.Count];
      for (int i = 0; i < states.Count; i++)
      {
        enabled[i] = states[i].enabled;
        weights[i] = states[i].weight;
        times[i] = states[i].time;
      }

      int written = 0;
      using (StreamWriter writer = new StreamWriter(path, false, new System.Text.UTF8Encoding(false)))
      {
        writer.WriteLine(Header(animator, animation, root, colliders, roles, anchors));
        for (int i = 0; i < states.Count; i++)
        {
          AnimationState state = states[i];
          for (int p = 0; p < Phases; p++)
          {
            // One clip at full weight, so every phase is a body of that clip and nothing else.
            for (int j = 0; j < states.Count; j++) { states[j].enabled = false; states[j].weight = 0f; }
            state.enabled = true;
            state.weight = 1f;
            // With 16 phases, p = 4 gives 4/16 = 0.25 of the clip.
            state.normalizedTime = p / (float) Phases;
            // Sample applies the pose to the transforms at once, so Sample reads the posed
            // colliders and bones without waiting for a frame.
            animation.Sample();
            writer.WriteLine(Sample(state.name, p, root, colliders, anchors));
            // The total is clip count times 16, so ten clips give 160 sample lines after the
            // header.
            written++;
          }
        }
      }
      // Restoring runs after the writer is closed, and the final Sample puts the restored pose
      // back on the skeleton.
      for (int i = 0; i < states.Count; i++)
      {
        states[i].enabled = enabled[i];
        states[i].weight = weights[i];
        states[i].time = times[i];
      }
      animation.Sample();
      return written;
    }

    static string Header(Component animator, Animation animation, Transform root,
                         Collider[] colliders, Dictionary<string, string> roles, Transform[] anchors)
    {
      StringBuilder sb = new StringBuilder();
      // The version and phase count let a reader map phase numbers back to clip times.
      sb.Append("{\"kind\":\"header\",\"version\":2,\"phases\":").Append(Phases);
      sb.Append(",\"bones\":[");
      for (int i = 0; i < anchors.Length; i++)
      {
        if (i > 0) sb.Append(',');
        sb.Append(Q(anchors[i].name));
      }
      sb.Append(']');
      sb.Append(",\"root\":").Append(Q(root.name));
      sb.Append(",\"model\":").Append(Q(animator.name));
      // Where the animator sits relative to the root.
      sb.Append(",\"model_local\":").Append(V(root.InverseTransformPoint(animator.transform.position)));
      sb.Append(",\"roles\":{");
      bool first = true;
      foreach (KeyValuePair<string, string> r in roles)
      {
        if (!first) sb.Append(',');
        first = false;
        sb.Append(Q(r.Key)).Append(':').Append(Q(r.Value));
      }
      sb.Append("},\"clips\":[");
      first = true;
      foreach (AnimationState state in animation)
      {
        if (!first) sb.Append(',');
        first = false;
        sb.Append("{\"name\":").Append(Q(state.name))
          .Append(",\"length\":").Append(F(state.length))
          .Append(",\"wrap\":").Append(Q(state.wrapMode.ToString())).Append('}');
      }
      sb.Append("],\"colliders\":[");
      first = true;
      foreach (Collider c in colliders)
      {
        if (!first) sb.Append(',');
        first = false;
        sb.Append(Shape(c));
      }
      sb.Append("]}");
      return sb.ToString();
    }

    static string Shape(Collider c)
    {
      StringBuilder sb = new StringBuilder();
      sb.Append("{\"name\":").Append(Q(c.name))
        .Append(",\"path\":").Append(Q(PathOf(c.transform)))
        .Append(",\"trigger\":").Append(c.isTrigger ? "true" : "false");
      CapsuleCollider cap = c as CapsuleCollider;
      BoxCollider box = c as BoxCollider;
      SphereCollider sph = c as SphereCollider;
      // A capsule's direction is Unity's axis index: 0 for X, 1 for Y, 2 for Z. A collider that is
      // none of the three shapes records only its type name.
      if (cap != null)
        sb.Append(",\"type\":\"capsule\",\"center\":").Append(V(cap.center))
          .Append(",\"radius\":").Append(F(cap.radius))
          .Append(",\"height\":").Append(F(cap.height))
          .Append(",\"direction\":").Append(cap.direction);
      else if (box != null)
        sb.Append(",\"type\":\"box\",\"center\":").Append(V(box.center)).Append(",\"size\":").Append(V(box.size));
      else if (sph != null)
        sb.Append(",\"type\":\"sphere\",\"center\":").Append(V(sph.center))
          .Append(",\"radius\":").Append(F(sph.radius));
      else
        sb.Append(",\"type\":").Append(Q(c.GetType().Name));
      // The collider's world scale, which the physics engine applies to the shape above.
      sb.Append(",\"scale\":").Append(V(c.transform.lossyScale));
      sb.Append('}');
      return sb.ToString();
    }

    static string Sample(string clip, int phase, Transform root, Collider[] colliders, Transform[] anchors)
    {
      StringBuilder sb = new StringBuilder();
      sb.Append("{\"kind\":\"sample\",\"clip\":").Append(Q(clip))
        .Append(",\"phase\":").Append(phase).Append(",\"m\":[");
      // Taken once per line, so every matrix on the line is relative to the same root pose.
      Matrix4x4 rootInverse = root.worldToLocalMatrix;
      for (int i = 0; i < colliders.Length; i++)
      {
        if (i > 0) sb.Append(',');
        // The transform from the collider up to the root, as a 3x4 affine.
        Matrix4x4 m = rootInverse * colliders[i].transform.localToWorldMatrix;
        sb.Append('[');
        // Row-major over rows 0 to 2 of the 4x4, twelve numbers in all. Column 3 holds the
        // translation, and the omitted bottom row of an affine matrix is 0,0,0,1.
        for (int r = 0; r < 3; r++)
          for (int c = 0; c < 4; c++)
          {
            if (r > 0 || c > 0) sb.Append(',');
            sb.Append(F(m[r, c]));
          }
        sb.Append(']');
      }
      sb.Append("],\"b\":[");
      for (int i = 0; i < anchors.Length; i++)
      {
        if (i > 0) sb.Append(',');
        // Same layout as the collider matrices, one per found anchor in header order.
        Matrix4x4 m = rootInverse * anchors[i].localToWorldMatrix;
        sb.Append('[');
        for (int r = 0; r < 3; r++)
          for (int c = 0; c < 4; c++)
          {
            if (r > 0 || c > 0) sb.Append(',');
            sb.Append(F(m[r, c]));
          }
        sb.Append(']');
      }
      sb.Append("]}");
      return sb.ToString();
    }

    static string PathOf(Transform t)
    {
      // Builds the full slash-separated path from the scene root, such as Player/Bip01/Bip01
      // Pelvis, so colliders that share a name stay distinct.
      string path = t.name;
      while (t.parent != null)
      {
        t = t.parent;
        path = t.name + "/" + path;
      }
      return path;
    }

    /// <summary>
    /// At most four decimals, with a dot as separator in any locale: 0.123456 becomes 0.1235 and 2
    /// becomes 2.
    /// </summary>
    static string F(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
    static string V(Vector3 v) { return "[" + F(v.x) + "," + F(v.y) + "," + F(v.z) + "]"; }

    static string Q(string s)
    {
      // A null string becomes an empty quoted string. Only backslashes and double quotes are
      // escaped.
      return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
  }
}

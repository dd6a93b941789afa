using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace SolviRa {
  /// <summary>
  /// Reads a clan's member list from the game's memory.
  ///
  /// The member list of the own clan is read through reflection from bw.Members; this starts no request.
  ///
  /// int[] is { userId, index into the names read in the same frame }; <see cref="Name"/> returns the name for that index. Returns an empty list
  /// if the game assembly does not contain the expected members or reading fails (reported once to the log); after that the list stays empty.
  /// </summary>
  internal static class Roster {
    const BindingFlags S = BindingFlags.Static | BindingFlags.Public;
    const BindingFlags I = BindingFlags.Instance | BindingFlags.Public;
    static MethodInfo own;
    static MethodInfo members;
    static MethodInfo uid;
    static MethodInfo name;
    static MethodInfo self;
    static bool bound, off;
    static int frame = -1;
    static readonly List<int[]> list = new List<int[]>();
    static readonly List<string> names = new List<string>();

    /// <summary>Name of the member the panel lists at index i; an empty string when that is out of range.</summary>
    internal static string Name(int i) {
      return (i < 0 || i >= names.Count) ? "" : names[i];
    }

    /// <summary>
    /// The other members: the clan's members minus you, minus the deputies. At most 60 of them, in the list's own order.
    /// Read at most once a frame.
    /// </summary>
    internal static List<int[]> Others(ClanState s) {
      if (frame == Time.frameCount) return list;
      frame = Time.frameCount; list.Clear(); names.Clear();
      if (off) return list;
      try {
        if (!bound) Bind();
        object c = own.Invoke(null, null);
        IList m = c == null ? null : members.Invoke(c, null) as IList;
        int me = Convert.ToInt32(self.Invoke(null, null), CultureInfo.InvariantCulture);
        if (m != null) foreach (object p in m) {
          if (p == null) continue;
          int id = Convert.ToInt32(uid.Invoke(p, null), CultureInfo.InvariantCulture);
          bool dep = false;
          foreach (ClanDeputy d in s.deputies) dep |= d.uid == id;
          if (id <= 0 || id == me || dep) continue;
          names.Add(name.Invoke(p, null) as string ?? "");
          list.Add(new[] { id, names.Count - 1 });
          if (list.Count >= 60) break;
        }
      } catch (Exception e) {
        off = true; list.Clear(); names.Clear();
        Exception root = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
        Debug.LogWarning("[DailyQuests] Clan deputies: the clan's member list is not readable (" + root.GetType().Name + " " + root.Message + "); «Назначить» lists no one.");
      }
      return list;
    }

    static void Bind() {
      bound = true;
      Assembly g = Assembly.Load("Assembly-CSharp");
      Type ie = g.GetType("ie", true), ju = g.GetType("ju", true);
      own = ie.GetMethod("get_Clan", S, null, Type.EmptyTypes, null);
      self = ie.GetMethod("get_UserID", S, null, Type.EmptyTypes, null);
      members = g.GetType("bw", true).GetMethod("get_Members", I, null, Type.EmptyTypes, null);
      uid = ju.GetMethod("get_UserID", I, null, Type.EmptyTypes, null);
      name = ju.GetMethod("get_Name", I, null, Type.EmptyTypes, null);
      if (own == null || self == null || members == null || uid == null || name == null)
        throw new InvalidOperationException("ie.get_Clan, bw.get_Members or ju.get_UserID/get_Name not found");
    }
  }
}

using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace CCNetcodeRuntime
{
  // Where one frame's time of this mod's own work goes, per named point.
  //
  // Nothing is measured unless frame parts are switched on and the build names its
  // points; otherwise `Begin` returns 0 and `End` does nothing.
  public static class Prof
  {
    const int Top = 24;

    // The point names, one per line, in the order their ids are counted.
    static string Table()
    {
      return "";
    }

    static string[] Split(string table)
    {
      return string.IsNullOrEmpty(table) ? new string[0] : table.Split('\n');
    }

    static readonly string[] Names = Split(Table());
    static readonly long[] Ticks = new long[Names.Length];
    static readonly int[] Calls = new int[Names.Length];
    static int _fromFrame = -1;

    public static long Begin()
    {
      if (!Config.FrameParts) return 0L;
      return Stopwatch.GetTimestamp();
    }

    public static void End(int id, long start)
    {
      if (start == 0L || id < 0 || id >= Ticks.Length) return;
      Ticks[id] += Stopwatch.GetTimestamp() - start;
      Calls[id]++;
    }

    // Puts the report under key 90 of the battle data the mod already posts, then starts
    // a new window, so the next summary covers what the run did next.
    public static void Summarize(Hashtable data)
    {
      if (!Config.FrameParts || Names.Length == 0)
        return;
      data[90] = Report(Top);
      Reset();
    }

    public static void Reset()
    {
      Array.Clear(Ticks, 0, Ticks.Length);
      Array.Clear(Calls, 0, Calls.Length);
      _fromFrame = Time.frameCount;
    }

    // "frames;all=time/calls;name=time/calls;..." with time in tenths of a microsecond per
    // frame and calls in tenths per frame, the costliest points first. Points named
    // "part." are nested in others and left out of the total.
    internal static string Report(int top)
    {
      if (_fromFrame < 0) _fromFrame = 0;
      int frames = Math.Max(1, Time.frameCount - _fromFrame);
      double scale = 1e7 / Stopwatch.Frequency;

      long total = 0L;
      long calls = 0L;
      for (int i = 0; i < Ticks.Length; i++)
      {
        if (!Names[i].StartsWith("part.", StringComparison.Ordinal))
        {
          total += Ticks[i];
          calls += Calls[i];
        }
      }

      int[] order = new int[Ticks.Length];
      for (int i = 0; i < order.Length; i++) order[i] = i;
      Array.Sort(order, (a, b) => Ticks[b].CompareTo(Ticks[a]));

      StringBuilder sb = new StringBuilder(64 + top * 48);
      sb.Append(frames).Append(";all=").Append((long)(total * scale / frames)).Append('/').Append(calls * 10L / frames);
      for (int i = 0; i < Math.Min(top, order.Length); i++)
      {
        int id = order[i];
        if (Ticks[id] <= 0L) break;
        sb.Append(';').Append(Names[id]).Append('=').Append((long)(Ticks[id] * scale / frames))
          .Append('/').Append(Calls[id] * 10L / frames);
      }
      return sb.ToString();
    }

    public static bool Command(object[] args)
    {
      if (args.Length > 1 && args[1] != null && args[1].ToString().Trim().ToLowerInvariant() == "reset")
        Reset();

      if (Names.Length == 0 || !Config.FrameParts)
      {
        UnityEngine.Debug.Log("[CCNetcode] prof: off (" + (Names.Length == 0 ? "not a stand build" : "frames off") + ")");
        return false;
      }

      string[] parts = Report(Top).Split(';');
      StringBuilder sb = new StringBuilder("[CCNetcode] prof: " + parts[0] + " frames");
      for (int i = 1; i < parts.Length; i++)
      {
        int eq = parts[i].LastIndexOf('=');
        string[] values = parts[i].Substring(eq + 1).Split('/');
        sb.Append('\n').Append(parts[i].Substring(0, eq)).Append("  ")
          .Append((long.Parse(values[0]) / 10d).ToString("F1")).Append(" us, ")
          .Append((long.Parse(values[1]) / 10d).ToString("F1")).Append(" calls");
      }
      UnityEngine.Debug.Log(sb.ToString());
      return false;
    }
  }
}

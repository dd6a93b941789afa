using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
  public static class Reload
  {
    public const byte FirstKey = 100;
    public const byte StepKey = 101;
    private const float TimerPad = 0.01f;
    private const float StepPad = 0.06f;
    private const float StartShare = 0.4f;
    private const float EndShare = 0.15f;
    private const float EndRoom = 0.6f;
    private const int LineCap = 8;
    private const int DropLineCap = 4;
    private static readonly Dictionary<int, Row> Rows = new Dictionary<int, Row>();
    private static readonly HashSet<int> Unscheduled = new HashSet<int>();
    private static int _watchFrame = -1;

    public const byte LookKey = 102;
    private const int LookFollow = 1;
    private const int LookNatural = 2;
    private const float ShiftCap = 1f;
    private const float TickHalf = 0.01f;
    private const float ResyncDead = 0.03f;
    private const float LastWait = 0.6f;
    private const float OverdueStep = 0.02f;
    private const float DoneGrace = 0.5f;
    private const int RoundsCap = 255;

    private static float _lastShift;    // The shift the last answered reload showed; the next reload's picture opens that far behind the schedule.
    private static Plan _current;
    private static MethodInfo _setReload;
    private static MethodInfo _setSingle;
    private static MethodInfo _complexOf;
    private static MethodInfo _typeOf;
    private static System.Type _boundType;
    private static int _lines;
    private static int _dropLines;       // The replays of a finished reload that were dropped, and the shifts of one in flight that were logged on their own.
    private static int _shiftLines;
    private static bool _boundLogged;

    internal static Plan Current { get { return _current; } }

    internal static void Note(int weapon, System.Collections.Hashtable block)
    {
      try
      {
        object first = block[FirstKey];
        object step = block[StepKey];
        int firstMs = first != null ? System.Convert.ToInt32(first) : 0;
        if (firstMs < 20 || firstMs > 60000) { Rows.Remove(weapon); return; }
        object look = block[LookKey];
        Row row;
        row.First = firstMs;
        row.Step = step != null ? System.Math.Max(System.Convert.ToInt32(step), 0) : 0;
        row.Look = look != null ? System.Math.Max(System.Convert.ToInt32(look), 0) : 0;
        Rows[weapon] = row;
        Unscheduled.Remove(weapon);
      }
      catch (System.Exception) { Rows.Remove(weapon); }
    }

    internal static bool Enabled() { return Weapon.ShortReloads() && Config.ReloadAnimationFollowsRate; }
    internal static bool SoundPlanned() { Plan p = _current; return p != null && !p.Done && Config.ReloadSoundCut; }

    internal static void Begin(object weapon)
    {
      Plan old = _current;
      _current = null;
      if (old != null && old.Run != null) old.Run.Cancel();   // The reload the new one replaces, so no clip of it is still queued behind it.
      if (!Enabled()) return;
      Sound.CutReload();
      if (weapon == null) return;
      try
      {
        int id = Zoom.IdOf(weapon);
        Row row;
        if (id < 0 || !Rows.TryGetValue(id, out row))
        {
          if (id >= 0 && Unscheduled.Add(id) && _lines < LineCap) { _lines++; Debug.Log("[CCNetcode] reload: weapon " + id + " came without a schedule (block keys 100/101), its reload keeps the timing the weapon has"); }
          return;
        }
        int rounds = Weapon.Rounds(weapon);
        if (rounds <= 0) return;
        Plan p = Build(weapon, id, rounds, row, Time.realtimeSinceStartup);
        p.Gates = p.Steps && (p.Complex || GatesFire(weapon));
        p.Shift = p.Follow && p.Complex ? _lastShift : 0f;   // How far behind the schedule until a server's answer says otherwise.
        p.Layout(StartShare, 0.3f);   // A guess until the model is in hand: TakeAnimation reads the real clip lengths and lays the timing out again.
        if (!SetTimers(weapon, p)) return;   // Nothing to change, and nothing to plan with: the weapon runs on its own timing.
        _current = p;
        if (_lines < LineCap)
        {
          _lines++;
          Debug.Log("[CCNetcode] reload: weapon " + id + " " + rounds + " round(s) " + (p.Steps ? "one at a time, first " + row.First + " ms, then every " + row.Step + " ms" : "all at once") + ", " + (int)System.Math.Round(p.Total * 1000f) + " ms in all (the server's schedule)");
        }
      }
      catch (System.Exception ex)
      {
        _current = null;
        if (!_boundLogged) { _boundLogged = true; Debug.LogWarning("[CCNetcode] reload plan off, the weapon keeps its own timing: " + ex.GetType().Name + ": " + ex.Message); }
      }
    }

    private static Plan Build(object weapon, int id, int rounds, Row row, float start)
    {
      Plan p = new Plan();
      p.Weapon = weapon;
      p.Id = id;
      p.Rounds = rounds;
      p.Start = start;
      p.Steps = row.Step > 0;
      p.Complex = ComplexOf(weapon);
      p.At = new float[rounds];
      if (p.Steps)
      {
        p.First = row.First / 1000f;
        p.Step = row.Step / 1000f;
        for (int i = 0; i < rounds; i++) p.At[i] = p.First + i * p.Step;
      }
      else
      {
        for (int i = 0; i < rounds; i++) p.At[i] = (row.First / 1000f) * (i + 1) / rounds;
        p.First = p.At[0];
        p.Step = rounds > 1 ? p.At[1] - p.At[0] : p.At[0];
      }
      p.Total = p.At[rounds - 1];
      p.Follow = (row.Look & LookFollow) != 0;
      p.Natural = (row.Look & LookNatural) != 0;
      p.PostRollMax = p.Follow ? Mathf.Min(((row.Look >> 2) & 0x3ff) / 1000f, ShiftCap) : 0f;
      p.Tail = Mathf.Min(((row.Look >> 12) & 0x1ff) / 1000f, 0.5f);
      return p;
    }

    // A reload another player's weapon is running: its own plan, with nothing sent.
    internal static Plan Remote(object weapon, string systemName, int first, int step, int look, int rounds, float start, int actor)
    {
      if (first < 20 || first > 60000 || rounds <= 0 || rounds > RoundsCap || weapon == null) return null;
      Row row;
      row.First = first;
      row.Step = System.Math.Max(step, 0);
      row.Look = System.Math.Max(look, 0);
      Plan p = Build(weapon, Zoom.IdOf(weapon), rounds, row, start);
      p.Actor = actor;
      p.Shift = 0f;
      p.Acked = true;          // Round i runs at First + i * Step: the server's schedule laid out as sent, no guessed start and no reply reading.
      p.LastSeen = true;
      p.Bound = true;
      float startLength = StartShare, endLength = 0.3f;
      if (p.Complex && !ChainOf(systemName, out startLength, out endLength))
      {
        startLength = StartShare;          // No row for this launcher: its clips are laid out as 0.4 s and 0.3 s.
        endLength = 0.3f;
        if (systemName != null && UnchainedLogged.Add(systemName)) Debug.LogWarning("[CCNetcode] remote reload: no chain row for " + systemName + ", its clips are laid out as 0.4 s and 0.3 s");
      }
      p.Layout(startLength, endLength);
      _lastRemote = p;
      return p;
    }

    private static Plan _lastRemote;

    private static readonly string[] ChainRows =     // "<model> <start ms> <end ms>": the reload clip lengths of these launchers.
      new string[] { "SG_Winchester1887 400 700", "SG_Novapump 233 333", "SG_Spas 333 167", "SG_Remington 233 167", "SG_Remington_old 233 167",
        "RL_M202A1 600 467", "GL_Milkor 667 0", "GL_Milkor_A 667 0", "GL_SnowLauncher 667 500", "GL_GrenadeLauncher03 667 333", "GL_EX41 667 333", "BL_Sticky 667 333", "BL_StickyB02 667 333" };
    private static readonly HashSet<string> UnchainedLogged = new HashSet<string>(System.StringComparer.Ordinal);

    private static bool ChainOf(string model, out float startLength, out float endLength)
    {
      startLength = endLength = 0f;
      if (model == null) return false;
      for (int i = 0; i < ChainRows.Length; i++)
      {
        string[] row = ChainRows[i].Split(' ');
        if (row.Length == 3 && System.String.Equals(row[0], model, System.StringComparison.Ordinal)) { startLength = int.Parse(row[1]) / 1000f; endLength = int.Parse(row[2]) / 1000f; return true; }
      }
      return false;
    }

    internal static void Reapply() { Plan p = _current; if (p == null || p.Done || p.Weapon == null) return; try { SetTimers(p.Weapon, p); } catch (System.Exception) { } }

    internal static void NoteAck(int op)     // The server's answer to the reload's op: the picture follows it, and its delay becomes the shift the next reload's picture opens behind the schedule.
    {
      Plan p = _current;
      if (p == null || p.Done || p.Acked || !p.Follow || !p.Complex) return;
      p.Acked = true;
      p.Op = op;
      float shift = Mathf.Clamp(Time.realtimeSinceStartup - p.Start, 0f, ShiftCap);
      _lastShift = Mathf.Min(shift, 0.35f);
      SetShift(p, shift);
    }

    internal static void NoteStatus(int status, int loaded, int op)
    {
      Plan p = _current;
      if (p == null || p.Done || !p.Follow || !p.Complex || p.LastSeen) return;
      float t = Time.realtimeSinceStartup - p.Start;
      if (p.Acked ? op != p.Op : t < p.At[0]) return;   // The round statuses still in flight when this plan begins are the last reply of the reload before it.
      if (status == 2 && loaded >= 0)          // A round loaded, reported with its own number: a repeat is the same round again, not the next.
      {
        if (loaded <= p.LoadedSeen) return;
        p.LoadedSeen = loaded;
      }
      int i = p.Steps ? p.StatusSeen++ : 0;     // The round statuses arrive in the schedule's own order, so the n-th one is round n; one loaded all at once is one status.
      int seen = p.Steps ? Mathf.Min(i, p.Rounds - 1) : p.Rounds - 1;
      if (status == 3 || seen == p.Rounds - 1) p.LastSeen = true;
      if (!p.Acked)                             // No op ack heard: the arrival is the only confirmation, so it judges the shift.
      {
        p.Acked = true;
        p.Op = op;
        SetShift(p, (t - p.At[seen]) - TickHalf);
        return;
      }
      float error = t - (p.At[seen] + p.Shift + TickHalf);   // A status is noticed a tick after it lands, so the reading is shifted by that tick.
      if (error < -ResyncDead) { SetShift(p, p.Shift + error); return; }   // The status came early: the picture moves earlier.
      if (i == 0 && error > ResyncDead) SetShift(p, p.Shift + error);   // The first round arriving after its slot: the picture moves later to it.
    }

    internal static void Overdue(Plan p, float t)   // The schedule's end has passed and no status has said the last round is loaded: the picture moves later, at most LastWait in all.
    {
      if (!p.Follow || !p.Complex || !p.Acked || p.LastSeen || p.Slid >= LastWait) return;
      float overdue = t - (p.At[p.Rounds - 1] + p.Shift);
      if (overdue < 0f) return;
      overdue = Mathf.Min(overdue + OverdueStep, LastWait - p.Slid);
      p.Slid += overdue;
      SetShift(p, p.Shift + overdue);
    }

    private static void SetShift(Plan p, float shift)     // Moves the whole picture by (shift - p.Shift) and retimes the sound.
    {
      shift = Mathf.Clamp(shift, 0f, ShiftCap);
      if (Mathf.Abs(shift - p.Shift) < 0.002f) return;
      float delta = shift - p.Shift;
      p.Shift = shift;
      p.Relayout();
      Sound.Retime(p);
      if (_shiftLines < LineCap)
      {
        _shiftLines++;
        Debug.Log("[CCNetcode] reload: the picture follows the battle's answer, moved " + (int)System.Math.Round(delta * 1000f) + " ms to " + (int)System.Math.Round(shift * 1000f) + " ms behind the schedule (at " + (int)((Time.realtimeSinceStartup - p.Start) * 1000f) + " ms)");
      }
    }

    private static bool SetTimers(object weapon, Plan p)
    {
      System.Type t = weapon.GetType();
      if (_boundType != t)
      {
        _boundType = t;
        _setReload = t.GetMethod("set_ReloadTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new System.Type[] { typeof(int) }, null);
        _setSingle = t.GetMethod("set_ReloadSingleTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new System.Type[] { typeof(int) }, null);
        _complexOf = t.GetMethod("get_ComplexReload", System.Type.EmptyTypes);
        if (_setReload == null || _setSingle == null) Debug.LogWarning("[CCNetcode] reload plan off, the weapon's timers are not bound (set_ReloadTime, set_ReloadSingleTime)");
      }
      if (_setReload == null || _setSingle == null) return false;
      int total = Ticks(p.Total + (p.Steps && !p.Gates ? StepPad : TimerPad));
      int single = p.Gates ? Ticks(p.First + TimerPad) : total;
      _setReload.Invoke(weapon, new object[] { total });
      _setSingle.Invoke(weapon, new object[] { single });
      return true;
    }

    private static int Ticks(float seconds) { return (int)System.Math.Min((long)System.Math.Round(seconds * 1000f) * 10000L, 2147483647L); }   // The weapon's timers count in 100 ns ticks.

    private static bool GatesFire(object weapon)   // The weapon families that load one round per call.
    {
      try
      {
        if (_typeOf == null || _typeOf.DeclaringType != weapon.GetType()) _typeOf = weapon.GetType().GetMethod("get_Type", System.Type.EmptyTypes);
        if (_typeOf == null) return false;
        string type = System.Convert.ToString(_typeOf.Invoke(weapon, null));
        return type == "SHOT_GUN" || type == "ROCKET_LAUNCHER" || type == "GRENADE_LAUNCHER" || type == "BOMB_LAUNCHER";
      }
      catch (System.Exception) { return false; }
    }

    private static bool ComplexOf(object weapon)
    {
      try
      {
        if (_complexOf == null || _complexOf.DeclaringType != weapon.GetType()) _complexOf = weapon.GetType().GetMethod("get_ComplexReload", System.Type.EmptyTypes);
        return _complexOf != null && (bool)_complexOf.Invoke(weapon, null);
      }
      catch (System.Exception) { return false; }
    }

    // Called by the combat client before it reads a fresh model's reload clips: false leaves the game to play them as they are.
    internal static bool TakeAnimation(Transform model, bool complex, int count)
    {
      Plan p = _current;
      if (p == null || !Enabled()) return false;
      try
      {
        if (!p.Bound)
        {
          p.Bound = true;
          p.Model = model;
          if (!complex) return false;   // A plain reload is one clip, not a chain to take over.
          return StartChain(p, model);
        }
        if (p.Model != null && model != null && p.Model != model) return false;   // Another copy of the same weapon (firstperson and third): one plan, one copy.
        if (!p.Done && Time.realtimeSinceStartup - p.Start < p.VisualTotal)
        {
          if (complex && p.Run != null) { p.Run.Reassert(); Taken(p, "restarted"); return true; }   // The module restarted the chain: the plan's run keeps playing it.
          if (!complex && p.Single != null)   // A plain reload, restarted while it plays: the clip is resumed from the plan's clock.
          {
            ResumeSingle(p);
            Taken(p, "restarted");
            return true;
          }
          return false;
        }
        if (p.Aborted && (Weapon.WeaponMode(p.Weapon) == "Reloading" || Weapon.WeaponMode(p.Weapon) == "ReloadingReady")) return false;   // The plan was cut and the weapon is still reloading: the module restarts it.
        if (_dropLines < DropLineCap) { _dropLines++; Debug.Log("[CCNetcode] reload: a replay of a reload that is over was dropped (weapon mode " + Weapon.WeaponMode(p.Weapon) + ")"); }
        return true;    // Behind the plan that started already: the module's queued replay would animate clips the plan (or nothing) no longer runs.
      }
      catch (System.Exception ex)
      {
        if (_dropLines < DropLineCap) { _dropLines++; Debug.LogWarning("[CCNetcode] reload: the plan could not take the animation, the game plays it (" + ex.GetType().Name + ": " + ex.Message + ")"); }
        return false;
      }
    }

    private static bool _takeoverLogged;

    private static void Taken(Plan p, string what)
    {
      p.ReplaysTaken++;
      if (_takeoverLogged) return;
      _takeoverLogged = true;
      Debug.Log("[CCNetcode] reload: the launcher module's restart of a reload in flight and its drum close are taken over by the reload plan (" + what + " at " + (int)((Time.realtimeSinceStartup - p.Start) * 1000f) + " ms of " + (int)System.Math.Round(p.Total * 1000f) + " ms)");
    }

    private static bool _chainLogged;

    private static bool StartChain(Plan p, Transform model)     // The clips of the launcher's own chain, read off the model directly.
    {
      Animation animation = ChainAnimation(model);
      if (animation == null) return false;
      AnimationState start = animation["ReloadStart"];
      AnimationState ammo = animation["ReloadAmmo"];
      AnimationState end = animation["ReloadEnd"];
      AnimationState drum = Granatin.IsDrum(animation) ? animation["Reset"] : null;   // The launcher's drum-close clip.
      float endLength = drum == null && end != null && end.length > 0.05f ? end.length : 0f;
      p.Layout(start.length, endLength);   // The game's clips, not a guess.
      ReloadRun run = animation.GetComponent<ReloadRun>();
      if (run == null) run = animation.gameObject.AddComponent<ReloadRun>();
      run.Begin(p, animation, start, ammo, endLength > 0f ? end : null, drum);
      p.Run = run;
      if (!_chainLogged)
      {
        _chainLogged = true;
        Debug.Log("[CCNetcode] reload: the plan plays the clip chain of weapon " + p.Id + " itself" + (drum != null ? " and closes its drum" : "") + "; the launcher module's queued clips, its drum-close timer and its restarts are answered by the plan, the module is not changed");
      }
      return true;
    }

    private static Animation ChainAnimation(Transform model)     // The model's reload chain: a visible Animation under the model whose ReloadStart and ReloadAmmo clips exist, else the first such one.
    {
      if (model == null) return null;
      Animation[] all = model.GetComponentsInChildren<Animation>();
      Animation chosen = null;
      for (int i = 0; i < all.Length; i++)
      {
        Animation a = all[i];
        if (a == null || a["ReloadStart"] == null || a["ReloadAmmo"] == null) continue;
        if (chosen == null) chosen = a;
        if (Weapon.Visible(a)) { chosen = a; break; }
      }
      return chosen;
    }

    internal static void NoteSingle(Animation animation, string clip)   // The clip a plain reload plays: while it owns the plan, a restart of it is re-played from the plan's clock.
    {
      Plan p = _current;
      if (p == null || p.Done || p.Single != null || animation == null) return;
      p.Single = animation;
      p.SingleClip = clip;
    }

    private static void ResumeSingle(Plan p)     // The clip is played from where the plan's clock stands, or landed when it is over.
    {
      Animation animation = p.Single;
      if (animation == null) return;
      AnimationState state = p.SingleClip != null ? animation[p.SingleClip] : null;
      if (state == null) return;
      float at = (Time.realtimeSinceStartup - p.Start) * Mathf.Max(state.speed, 0.01f);
      if (at >= state.length) { Weapon.Land(animation, state); return; }
      state.time = at;
      animation.Play(p.SingleClip);
    }

    internal static void Tick() { Watch(); }   // Once per frame.

    internal static void Interrupt(string why)
    {
      Plan p = _current;
      if (p == null || p.Done) return;
      Abort(p, why, Time.realtimeSinceStartup - p.Start);
    }

    internal static void Watch()
    {
      Plan p = _current;
      if (p == null || p.Done) return;
      int frame = Time.frameCount;
      if (frame == _watchFrame) return;
      _watchFrame = frame;
      try
      {
        float t = Time.realtimeSinceStartup - p.Start;
        if (t >= p.VisualTotal + DoneGrace) { p.Done = true; return; }      // Over on its own: nothing to cut.
        if (p.Run == null && t >= p.Total - ResyncDead) return;            // The round has passed its visual moment: from here an interruption is the game's own, the pictures may be gone already.
        bool mid = t < p.Total - ResyncDead;                               // A reload cut a frame or two before the schedule's end still lands intact.
        string mode = Weapon.WeaponMode(p.Weapon);
        if (mode != null && mode != "Reloading" && mode != "ReloadingReady")
        {
          if (mid || mode != "Ready")                                      // A weapon back to Ready at the schedule's end is the reload finishing, not a cut.
          { Abort(p, "weapon mode " + mode, t); return; }
        }
        if (p.Run != null && !p.Run.isActiveAndEnabled) { Abort(p, "the model is not shown", t); return; }
      }
      catch (System.Exception) { p.Done = true; }
    }

    private static void Abort(Plan p, string why, float t)
    {
      p.Done = true;
      p.Aborted = true;
      if (p.Run != null) p.Run.Cancel();
      if (p.Single != null && p.SingleClip != null)
      {
        AnimationState state = p.Single[p.SingleClip];
        if (state != null) { state.enabled = false; Weapon.Rewind(p.Single, state); }
      }
      Sound.CutReload();
      if (_lines < LineCap) { _lines++; Debug.Log("[CCNetcode] reload: ended early at " + (int)(t * 1000f) + " ms of " + (int)System.Math.Round(p.Total * 1000f) + " ms (" + why + "), the animation and the sound are cut"); }
    }

    public static void Reset()
    {
      Plan p = _current;
      _current = null;
      if (p != null && p.Run != null) p.Run.Cancel();
      Rows.Clear();
      Unscheduled.Clear();
      _lines = 0;
      _dropLines = 0;
      _watchFrame = -1;
      _chainLogged = false;
      _takeoverLogged = false;
      _lastShift = 0f;
      _shiftLines = 0;
      _lastRemote = null;
      RemoteReload.Reset();
    }

    public static bool Command(object[] args)
    {
      System.Text.StringBuilder s = new System.Text.StringBuilder("[CCNetcode] reload: ");
      if (Rows.Count == 0) s.Append("no weapon block carries a schedule");
      foreach (KeyValuePair<int, Row> kv in Rows) s.Append(kv.Key).Append("=").Append(kv.Value.First).Append(kv.Value.Step > 0 ? "/" + kv.Value.Step : " whole").Append(" ");
      Plan p = _current;
      if (p != null) s.Append("| last: weapon ").Append(p.Id).Append(", ").Append(p.Rounds).Append(" round(s), ").Append((int)System.Math.Round(p.Total * 1000f)).Append(" ms, picture ").Append((int)System.Math.Round(p.Shift * 1000f)).Append(" ms behind, insertions ").Append((int)System.Math.Round(p.Lag * 1000f)).Append(" ms behind their rounds").Append(p.Aborted ? ", cut" : p.Done ? ", over" : ", running");
      Plan r = _lastRemote;
      if (r != null) s.Append(" | another player's: actor ").Append(r.Actor).Append(" weapon ").Append(r.Id).Append(", ").Append(r.Rounds).Append(" round(s), ").Append((int)System.Math.Round(r.Total * 1000f)).Append(" ms, picture ").Append((int)System.Math.Round(r.VisualTotal * 1000f)).Append(" ms").Append(r.Aborted ? ", cut" : r.Done ? ", over" : ", running");
      Debug.Log(s.ToString());
      return false;
    }

    internal sealed class Plan
    {
      public object Weapon;
      public Transform Model;
      public int Id;
      public int Rounds;
      public float Start;
      public bool Steps;
      public bool Complex;
      public bool Gates;
      public bool Follow;          // Bit 1 of the schedule's look word: the picture follows the server's answers.
      public bool Natural;         // Bit 2 of the schedule's look word.
      public float PostRollMax;
      public float Tail;           // Bits 12 to 20 of the look word, in seconds, at most 0.5 s.
      public float First;
      public float Step;
      public float Total;
      public float[] At;
      public float Shift;          // How far behind the schedule the whole picture runs until the server's answer says otherwise.
      public float VisualTotal;    // The seconds from the start to the end of the drawn motion.
      public float StartLen;
      public float EndLen;
      public float Lag;            // The extra seconds the single-insertion complex timing puts before the first round.
      public bool Acked;           // A server answer read for this reload's op, or the first round's status standing in for it.
      public bool LastSeen;        // A status saying the round that closes the reload has been loaded.
      public int StatusSeen;
      public int Op;
      public float Slid;           // How far the overdue fallback has already moved the picture.
      public float StartEnd;       // Where the start clip ends.
      public float EndA;           // Where the ammo clips end and the closing clip begins.
      public float[] AmmoA;        // Round i's ammo clip starts here.
      public float[] AmmoB;        // Round i's ammo clip ends here (the last one shortened by the closing clip).
      public bool Bound;
      public bool Done;
      public bool Aborted;
      public ReloadRun Run;
      public Animation Single;
      public string SingleClip;
      public int AmmoCalls;
      public int ReplaysTaken;
      public int Actor = -1;          // >= 0 for a reload another player's weapon runs.
      public int LoadedSeen = -1;     // The loaded-round number the last "round loaded" status carried; -1 until one arrives.

      public void Layout(float startLength, float endLength)
      {
        StartLen = startLength;
        EndLen = endLength;
        Relayout();
      }

      public void Relayout()
      {
        int n = Rounds;
        float shift = Complex ? Shift : 0f;   // Only a complex reload's picture is shifted.
        float[] at = new float[n];
        for (int i = 0; i < n; i++) at[i] = At[i] + shift;
        Lag = 0f;
        if (Follow && Complex && StartLen > 0.01f && Steps)   // Complex reload one round at a time: the rounds wait out the start clip.
        {
          StartEnd = StartLen;
          Lag = Mathf.Max(0f, (StartLen + Mathf.Min(At[0], Step)) - at[0]);
          for (int i = 0; i < n; i++) at[i] += Lag;
        }
        else if (Follow && Complex && StartLen > 0.01f)   // Complex reload all at once: the start clip plays its real length and the rounds share the rest up to the schedule's end.
        {
          float end = at[n - 1];
          StartEnd = Mathf.Min(StartLen, StartShare * end);
          for (int i = 0; i < n; i++) at[i] = StartEnd + (end - StartEnd) * (i + 1) / n;
        }
        else StartEnd = StartLen > 0.01f ? Mathf.Min(StartLen, StartShare * At[0]) : 0f;   // Everything else: the start clip keeps its real length up to its share.
        AmmoA = new float[n];
        AmmoB = new float[n];
        for (int i = 0; i < n; i++) { AmmoA[i] = i == 0 ? StartEnd : at[i - 1]; AmmoB[i] = at[i]; }
        if (PostRollMax > 0f && Complex)   // A post-roll is allowed: the closing clip plays past the last round.
        {
          EndA = at[n - 1];
          VisualTotal = at[n - 1] + (EndLen > 0.01f ? Mathf.Min(EndLen, PostRollMax) : 0f);
          return;
        }
        float closeMax = EndLen > 0.01f ? Mathf.Min(EndLen, EndShare * at[n - 1]) : 0f;   // The closing clip takes up to EndShare of the way to the end.
        float lastStart = n > 1 ? at[n - 1] - at[n - 2] : at[0] - StartEnd;   // One round's own time: the closing clip takes at most EndRoom of it.
        closeMax = Mathf.Min(closeMax, EndRoom * lastStart);
        AmmoB[n - 1] -= closeMax;
        EndA = at[n - 1] - closeMax;
        VisualTotal = at[n - 1];
      }
    }

    private struct Row { public int First; public int Step; public int Look; }
  }
}

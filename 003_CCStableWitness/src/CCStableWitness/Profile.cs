/*
 * Tunes the interpolation buffer and send pacing in test mode, and otherwise keeps the game's own
 * rules. Capacity stays between 64 and 512: back time plus iv.cee, divided by 20 and rounded up,
 * plus 8; back time 400 with cee 0 gives 28, raised to 64.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CCStableTest;
namespace CCStableWitness {
public static class Profile {
 public const long InterpolationBackTimeMs=400;
 static readonly Dictionary<object,Budget> budgets=new Dictionary<object,Budget>();
 sealed class Budget { public long LastSent; public long Interval; public float Milliseconds; }
 public static int InitialCapacity(int original) { return Runtime.Enabled ? 64 : original; }
 public static bool ShouldResize(int current,long backTime) {
  if(!Runtime.Enabled) return current<=40;
  double required=Math.Ceiling((Math.Max(0,backTime)+Math.Max(0,iv.cee))/20.0)+8;
  return current < (int)Math.Min(512,Math.Max(64,required));
 }
 public static int ResizeCapacity(int original) { return Runtime.Enabled ? (int)Math.Min(512,Math.Max(64,original+9)) : original; }
 /// <summary>
 /// The budget resets when the caller's previous or interval changes. Each call adds one fixed
 /// step, capped at interval, and fires once the total reaches interval: interval 50 with 20 ms
 /// steps fires on the third call.
 /// </summary>
 public static bool SendDue(object sender,long now,long previous,long interval) {
  if(!Runtime.Enabled) return now-previous>interval || previous==0;
  if(sender==null || now<=0 || interval<=0 || interval>10000) return false;
  // At 64 senders, it evicts the first key enumerated.
  Budget budget; if(!budgets.TryGetValue(sender,out budget)) { if(budgets.Count>=64) { object old=null; foreach(object key in budgets.Keys) { old=key; break; } if(old!=null) budgets.Remove(old); } budget=new Budget(); budgets.Add(sender,budget); }
  if(budget.LastSent!=previous || budget.Interval!=interval) { budget.LastSent=previous; budget.Interval=interval; budget.Milliseconds=0; }
  if(previous==0) { budget.LastSent=now; budget.Milliseconds=0; return true; }
  float elapsed=Time.fixedDeltaTime*1000f;
  if(Single.IsNaN(elapsed) || Single.IsInfinity(elapsed) || elapsed<=0) return false;
  budget.Milliseconds=Math.Min(interval,budget.Milliseconds+elapsed);
  if(now<=previous || budget.Milliseconds+0.001f<interval) return false;
  budget.LastSent=now; budget.Milliseconds=0;
  return true;
 }
}
}

/*
 * Both classes reach the game's own types through reflection, looking members up once and caching
 * them so that later calls skip the lookups. Streak zeroes PlayerManager's kill counter when the
 * object that spawned is that manager's LocalPlayer. Summary needs OnBattleScene at each scene
 * start to snapshot the shared ClientLog and Clock counters and clear its frame statistics. Tick
 * then runs every frame, accumulating frame and tick timings after a load grace, and calls Send
 * once the due time passes. Send fills a Hashtable keyed by integers, mostly with counts relative
 * to that snapshot, and triggers a server event on the connected transport.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
   // Resets PlayerManager.killSeries when the local player spawns.
   internal static class Streak
   {
      private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
      /// <summary>
      /// _bound marks that Bind has run and _ready caches its outcome, so a failed lookup is never
      /// retried; _warned allows one warning per process.
      /// </summary>
      private static bool _bound, _ready, _warned;
      private static MethodInfo _manager;
      private static FieldInfo _local, _series;

      internal static void OnSpawn(object player)
      {
         // Only a spawn that is the same object as the manager's LocalPlayer clears the series, so
         // spawns of other players leave it untouched.
         if (player == null) return;
         try
         {
            if (!Bind()) return;
            object manager = _manager.Invoke(null, null);
            if (manager != null && object.ReferenceEquals(_local.GetValue(manager), player)) _series.SetValue(manager, 0);
         }
         catch (Exception e) { Warn(e.Message); }
      }

      private static bool Bind()
      {
         if (_bound) return _ready;
         // Set before the lookups so that even a failing bind runs only once.
         _bound = true;
         Type t = Game.Find("PlayerManager");
         if (t != null)
         {
            _manager = t.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null);
            _local = t.GetField("LocalPlayer", Any);
            _series = t.GetField("killSeries", Any);
         }
         // The static and type checks match how the members are used later: Invoke with a null
         // target, GetValue on the manager instance, and SetValue with a boxed int 0.
         _ready = _manager != null && _manager.IsStatic && _local != null && !_local.IsStatic
            && _series != null && !_series.IsStatic && _series.FieldType == typeof(int);
         if (!_ready) Warn("PlayerManager.killSeries not found, the series carries over a death as in the stock");
         return _ready;
      }

      private static void Warn(string message)
      {
         if (_warned) return;
         _warned = true;
         UnityEngine.Debug.LogWarning("[CCNetcode] kill series: " + message);
      }
   }

   // One "cc-summary" event per interval during a battle, sent through the game's server event trigger.
   public static class Summary
   {
      private const int EventCode = 281;
      private const float IntervalSeconds = 60f;
      private const float FirstSeconds = 6f;
      private const int NoticeLevel = 2;
      private const int DominationLevel = 1;
      private const int SpeedHudLevel = 1;
      private const float LoadGraceSeconds = 3f; // counted frames begin this long after the scene activates
      private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
      /// <summary>
      /// Gates Tick; it is reloaded from Config on each scene and cleared for the rest of the scene
      /// when Send throws.
      /// </summary>
      private static bool _active;
      private static float _sceneStart, _next;
      private static int _frames;
      private static float _maxFrameMs;
      private static double _countedSeconds;           // unscaledDeltaTime sums, the denominator for the fps
      private static int _hitch50, _hitch250;
      private static int _errorsAtStart, _exceptionsAtStart, _caughtAtStart;
      private static int _clockJumpsAtStart;
      private static int _scoreMissesAtStart, _clockRejectsAtStart;
      private static int _gcSeen, _collections;
      private static long _lastTick;                   // Stopwatch ticks at the end of the previous managed tick
      private static int _tickHitch50, _tickHitch250;
      private static int _hitch50Gc, _hitch250Gc;      // of those, ticks that coincided with a gen 0 collection
      private static bool _systemSent;
      private static bool _bound, _bindFailed;
      private static MethodInfo _connection, _trigger;
      private static FieldInfo _session, _transport, _connected;
      private static object _reliableOrdered;
      /// <summary>
      /// -1 differs from any real note count, so the first send of a scene with notes attaches
      /// their text.
      /// </summary>
      private static int _notesSent = -1;

      public static void OnBattleScene()
      {
         _active = Config.ClientSummary;
         _sceneStart = Time.realtimeSinceStartup;
         _systemSent = false;
         // The first summary goes out 6 s after the scene starts and later ones IntervalSeconds
         // after each successful send.
         _next = _sceneStart + FirstSeconds;
         _frames = 0;
         _countedSeconds = 0;
         _maxFrameMs = 0;
         _hitch50 = 0;
         _hitch250 = 0;
         _errorsAtStart = ClientLog.Errors;
         _exceptionsAtStart = ClientLog.Exceptions;
         _caughtAtStart = ClientLog.Caught;
         _clockJumpsAtStart = Clock.Jumps;
         _scoreMissesAtStart = ClientLog.ScoreMisses;
         _clockRejectsAtStart = Clock.Rejects;
         // Zero means no previous tick, so the first Tick reports tickMs 0 and cannot count as a
         // tick hitch.
         _lastTick = 0L;
         // Taking the current gen 0 count now keeps collections from before the scene out of the
         // first delta.
         _gcSeen = GC.CollectionCount(0);
         _collections = 0;
         _tickHitch50 = 0;
         _tickHitch250 = 0;
         _hitch50Gc = 0;
         _hitch250Gc = 0;
         _notesSent = -1;
         FrameParts.Reset();
         Prof.Reset();
      }

      public static void Tick()
      {
         if (!_active) return;
         float now = Time.realtimeSinceStartup;
         float dt = Time.unscaledDeltaTime;
         long t = Stopwatch.GetTimestamp();
         // Elapsed Stopwatch ticks are converted to milliseconds, e.g. 600,000 ticks at a
         // Frequency of 10,000,000 gives 60 ms.
         double tickMs = _lastTick != 0L ? (t - _lastTick) * 1000d / Stopwatch.Frequency : 0;
         _lastTick = t;
         int gc = GC.CollectionCount(0), gcNow = gc - _gcSeen;
         // The baseline advances even during the grace period, so collections in that period are
         // dropped rather than carried into the first counted frame.
         _gcSeen = gc;
         // now - dt is the moment this frame began. With a scene start of 100 s, a frame ending at
         // 103.2 s with dt 0.5 began at 102.7 s, before 103, so it is not counted.
         if (now - dt >= _sceneStart + LoadGraceSeconds)
         {
            float frameMs = dt * 1000f;
            _frames++;
            _countedSeconds += dt;
            if (frameMs > _maxFrameMs) _maxFrameMs = frameMs;
            if (frameMs > 50f) _hitch50++;
            // A 300 ms frame counts in both _hitch50 and _hitch250.
            if (frameMs > 250f) _hitch250++;
            _collections += gcNow;
            // Tick hitches use the Stopwatch gap between Tick calls rather than unscaledDeltaTime,
            // and they are attributed to GC only when a gen 0 collection happened since the
            // previous call.
            if (tickMs > 50) { _tickHitch50++; if (gcNow > 0) _hitch50Gc++; }
            if (tickMs > 250) { _tickHitch250++; if (gcNow > 0) _hitch250Gc++; }
         }
         if (now < _next) return;
         // A false return (no time manager, no binding or no connection) retries after 5 s. An
         // exception stops summaries until the next OnBattleScene.
         try { _next = now + (Send(now) ? IntervalSeconds : 5f); }
         catch (Exception e)
         {
            _active = false;
            UnityEngine.Debug.LogWarning("[CCNetcode] client summary disabled: " + e.Message);
         }
      }

      private static bool Send(float now)
      {
         var tm = Game.TimeManager() as UnityEngine.Object;
         // On a later scene after a failed bind, Bind returns false without throwing, so Send
         // keeps quietly retrying every 5 s.
         if (tm == (UnityEngine.Object)null || !Bind()) return false;
         object photon = _connection.Invoke(null, null);
         // Each hop is skipped when the previous object is null, which leaves transport null and
         // returns false.
         object session = photon == null ? null : _session.GetValue(photon);
         object transport = session == null ? null : _transport.GetValue(session);
         if (transport == null || !(bool)_connected.GetValue(transport)) return false;
         var h = new Hashtable();
         h[1] = 35;
         h[2] = (int)(now - _sceneStart);
         h[3] = _frames;
         // Rounded average fps, e.g. 3000 frames over 50.2 s gives 59.76, which rounds to 60; it
         // is -1 when no frame has been counted yet.
         h[4] = _countedSeconds > 0 ? (int)Math.Round(_frames / _countedSeconds) : -1;
         h[5] = (int)_maxFrameMs;
         h[6] = _hitch50;
         h[7] = _hitch250;
         h[8] = Game.AveragePing();
         h[9] = Clock.Jumps - _clockJumpsAtStart;
         // -1 marks the counter as unavailable when ClientLog is not installed, so it is never
         // confused with zero.
         h[10] = ClientLog.Installed ? ClientLog.Errors - _errorsAtStart : -1;
         h[11] = ClientLog.Installed ? ClientLog.Exceptions - _exceptionsAtStart : -1;
         h[12] = Application.targetFrameRate;
         h[13] = ClientLog.Installed ? ClientLog.Caught - _caughtAtStart : -1;
         h[14] = NoticeLevel;
         h[93] = DominationLevel;
         h[94] = SpeedHudLevel;
         int ns, nw, nd, nr, nlo, nhi;
         Interp.Report(out ns, out nw, out nd, out nr, out nlo, out nhi);
         h[15] = ns;
         h[16] = nw;
         h[17] = nd;
         h[18] = nr;
         h[19] = nlo;
         h[20] = nhi;
         // Clamps the long to ±1,000,000 so the int cast cannot overflow.
         h[21] = (int)Math.Max(-1000000L, Math.Min(1000000L, Clock.LastStepMs));
         int ajRequested, ajPlaying, ajReset;
         Rig.Counters(out ajRequested, out ajPlaying, out ajReset);
         h[22] = ajRequested;
         h[23] = ajPlaying;
         h[24] = ajReset;
         // The other modules write their own keys into the same table, so each key has to stay
         // unique across them.
         Sphere.Summarize(h);
         Rocket.Summarize(h);
         h[26] = ClientLog.Installed ? ClientLog.ScoreMisses - _scoreMissesAtStart : -1;
         h[27] = Config.ClockCorrection ? Clock.Rejects - _clockRejectsAtStart : -1;
         MapCache.Summarize(h);
         h[73] = _collections;
         h[74] = _hitch50Gc;
         h[75] = _hitch250Gc;
         h[88] = _tickHitch50;
         h[89] = _tickHitch250;
         FrameParts.Summarize(h);
         Prof.Summarize(h);
         int notes = ClientLog.Installed ? ClientLog.Notes : -1;
         h[91] = notes;
         // Note text goes out only when the note count has changed since the last successful send.
         if (notes > 0 && notes != _notesSent) h[92] = ClientLog.NoteText(600);
         if (!_systemSent) SystemFacts.Summarize(h);
         var request = new Hashtable();
         request[244] = EventCode;
         request[245] = h;
         // _notesSent and _systemSent are updated only after this call returns, so a throwing
         // trigger resends the notes and system facts on the next attempt.
         _trigger.Invoke(transport, new object[] { "cc-summary", request, _reliableOrdered, (byte)0 });
         _notesSent = notes;
         _systemSent = true;
         return true;
      }

      private static bool Bind()
      {
         // The first failure throws with _bindFailed left true; later calls return false instead
         // of retrying, and success clears the flag.
         if (_bound) return true;
         if (_bindFailed) return false;
         _bindFailed = true;
         Type connectionType = Game.Find("js");
         Type transportType = Game.Find("dw");
         Type clientType = Game.Find("jf");
         Type photonType = Game.Find("gn");
         if (connectionType == null || transportType == null || clientType == null || photonType == null)
            throw new InvalidOperationException("summary types not found");
         _connection = connectionType.GetMethod("get_Connection", Any);
         _session = connectionType.GetField("cjn", Any);
         _transport = transportType.GetField("zz", Any);
         _connected = clientType.GetField("cik", Any);
         _trigger = clientType.GetMethod("triggerServerEvent", Any);
         // Enum.Parse throws if the name is absent, and that exception propagates just like the
         // explicit throws below.
         _reliableOrdered = Enum.Parse(photonType, "ReliableOrdered");
         if (_connection == null || _session == null || _transport == null || _connected == null || _trigger == null
            || _connected.FieldType != typeof(bool)) throw new InvalidOperationException("summary members not found");
         _bound = true;
         _bindFailed = false;
         return true;
      }
   }
}

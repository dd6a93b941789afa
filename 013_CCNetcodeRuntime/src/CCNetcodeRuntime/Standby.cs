/*
 * Through reflection, a master-server client and its network manager and peer are reached so that
 * a second manager can open a standby connection to a relay, be polled and be swapped in as the
 * primary. Bind runs once, in two stages. The first resolves the client's static instance, flag
 * and float fields, request sender and peer state, and stores any failure in Problem. Only if that
 * succeeds does the second resolve the manager's constructor, listener, tuning fields and methods,
 * storing any failure in StandbyProblem, and it probes the defaults of a fresh manager. Open
 * builds and connects a manager; callers Drain it and test Connected, then either Close it or
 * Promote it, which installs it in the client and silences and discards the old manager.
 */
using System;
using System.Collections;
using System.Net;
using System.Reflection;
using System.Threading;

namespace CCNetcodeRuntime
{
   public static class Standby
   {
      private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
      private const BindingFlags Stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
      /// <summary>
      /// Null means that stage bound; otherwise the message of the exception that stopped it.
      /// StandbyProblem stays null when the first stage failed, which is why StandbyReady checks
      /// both.
      /// </summary>
      public static string Problem, StandbyProblem;
      /// <summary>
      /// Set before any lookup, so Bind never retries after a failure.
      /// </summary>
      private static bool _bound;
      private static Type _msc, _gx, _gg, _hh, _hs, _gd, _il;
      private static FieldInfo _mscInstance, _cbh, _cbi, _cbl, _cbm, _cbt, _cbp, _cbq, _brh, _bsb, _bsc, _bsm, _bsn, _bss;
      private static ConstructorInfo _gxNew, _ggNew;
      private static MethodInfo _start, _stop, _poll, _connect, _fromString, _state, _send;
      private static int _connectedValue;

      public static bool Ready { get { Bind(); return Problem == null; } }
      public static bool StandbyReady { get { Bind(); return Problem == null && StandbyProblem == null; } }

      /// <summary>
      /// Requires exactly one declared field of the given type, optionally readonly; zero or
      /// several matches throw, so a changed field layout fails the bind instead of binding the
      /// wrong field.
      /// </summary>
      private static FieldInfo Unique(Type owner, Type fieldType, bool isStatic, bool initOnly, string what)
      {
         FieldInfo found = null;
         FieldInfo[] all = owner.GetFields((isStatic ? Stat : Inst) | BindingFlags.DeclaredOnly);
         for (int i = 0; i < all.Length; i++)
         {
            if (all[i].FieldType != fieldType || all[i].IsStatic != isStatic) continue;
            if (initOnly && !all[i].IsInitOnly) continue;
            if (found != null) throw new InvalidOperationException(what + ": more than one field of type " + fieldType.Name);
            found = all[i];
         }
         if (found == null) throw new InvalidOperationException(what + ": no field of type " + fieldType.Name);
         return found;
      }

      /// <summary>
      /// Declared instance fields only, matched by name and exact type.
      /// </summary>
      private static FieldInfo Named(Type owner, string name, Type fieldType)
      {
         FieldInfo f = owner.GetField(name, Inst | BindingFlags.DeclaredOnly);
         if (f == null || f.FieldType != fieldType) throw new InvalidOperationException(owner.Name + "." + name + " is not a " + fieldType.Name);
         return f;
      }

      private static Type Need(string name)
      {
         Type t = Game.Find(name);
         if (t == null) throw new InvalidOperationException("type " + name + " not found");
         return t;
      }

      /// <summary>
      /// Overloads are resolved by exact parameter types, and both static and instance methods are
      /// accepted.
      /// </summary>
      private static MethodInfo Method(Type owner, string name, Type[] args)
      {
         MethodInfo m = owner.GetMethod(name, Inst | Stat, null, args, null);
         if (m == null) throw new InvalidOperationException(owner.Name + "." + name + " not found");
         return m;
      }

      public static void Bind()
      {
         if (_bound) return;
         _bound = true;
         try
         {
            _msc = Need("MasterServerClient");
            _hh = Need("hh");
            _hs = Need("hs");
            _il = Need("il");
            // The instance is the static field of MasterServerClient whose type is
            // MasterServerClient itself.
            _mscInstance = Unique(_msc, _msc, true, false, "MasterServerClient instance");
            _cbl = Named(_msc, "cbl", typeof(bool));
            _cbm = Named(_msc, "cbm", typeof(bool));
            _cbt = Named(_msc, "cbt", typeof(bool));
            _cbp = Named(_msc, "cbp", typeof(float));
            _cbq = Named(_msc, "cbq", typeof(float));
            _send = Method(_msc, "SendRequest", new Type[] { _il, typeof(Hashtable) });
            _state = Method(_hh, "get_ConnectionState", Type.EmptyTypes);
            _gx = Need("gx");
            _cbh = Unique(_msc, _gx, false, false, "MasterServerClient manager");
            _cbi = Unique(_msc, _hh, false, false, "MasterServerClient peer");
            // The peer state is compared against this cached integer, and any value other than 4
            // rejects the bind.
            _connectedValue = Convert.ToInt32(Enum.Parse(_state.ReturnType, "Connected"));
            if (_connectedValue != 4) throw new InvalidOperationException("hd.Connected is " + _connectedValue + ", written for 4");
         }
         catch (Exception e) { Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e; Problem = inner.Message; }
         if (Problem != null) return;
         try
         {
            _gg = Need("gg");
            _gd = Need("gd");
            _fromString = Method(_hs, "FromString", new Type[] { typeof(string) });
            // The listener field must be readonly; writing it through reflection is what Promote
            // and Silence rely on, and SelfCheck tests it.
            _brh = Unique(_gx, _gd, false, true, "manager listener");
            _bsb = Named(_gx, "bsb", typeof(int));
            _bsc = Named(_gx, "bsc", typeof(int));
            _bsm = Named(_gx, "bsm", typeof(int));
            _bsn = Named(_gx, "bsn", typeof(int));
            _bss = Named(_gx, "bss", typeof(bool));
            _ggNew = _gg.GetConstructor(Type.EmptyTypes);
            if (_ggNew == null) throw new InvalidOperationException("gg has no parameterless constructor");
            ConstructorInfo[] cs = _gx.GetConstructors(Inst);
            for (int i = 0; i < cs.Length; i++)
            {
               ParameterInfo[] ps = cs[i].GetParameters();
               // Takes a constructor whose first parameter is gd and whose second is a reference
               // type, so null can be passed for it; if several match, the last one wins.
               if (ps.Length == 2 && ps[0].ParameterType == _gd && !ps[1].ParameterType.IsValueType) _gxNew = cs[i];
            }
            if (_gxNew == null) throw new InvalidOperationException("gx has no constructor (listener, layer)");
            _start = Method(_gx, "Start", Type.EmptyTypes);
            _stop = Method(_gx, "Stop", new Type[] { typeof(bool) });
            _poll = Method(_gx, "PollEvents", Type.EmptyTypes);
            _connect = Method(_gx, "Connect", new Type[] { typeof(IPEndPoint), _hs });
            if (_connect.ReturnType != _hh) throw new InvalidOperationException("gx.Connect does not return a peer");
            // The probe manager is constructed but never started, only read for its four tuning
            // values.
            object probe = _gxNew.Invoke(new object[] { _ggNew.Invoke(null), null });
            bool defaults = (int)_bsb.GetValue(probe) == 1000 && (int)_bsc.GetValue(probe) == 5000 && (int)_bsm.GetValue(probe) == 500 && (int)_bsn.GetValue(probe) == 10;
            if (!defaults) throw new InvalidOperationException("a new manager does not have the ping, timeout, reconnect defaults 1000, 5000, 500, 10");
         }
         catch (Exception e) { Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e; StandbyProblem = inner.Message; }
      }

      public static object Master()
      {
         Bind();
         // Returns null when the first stage failed.
         return Problem == null ? _mscInstance.GetValue(null) : null;
      }

      /// <summary>
      /// These accessors assume the first stage bound and take the master object returned by
      /// Master.
      /// </summary>
      public static object Manager(object master) { return _cbh.GetValue(master); }
      public static object Peer(object master) { return _cbi.GetValue(master); }
      public static bool Linked(object master) { return (bool)_cbl.GetValue(master); }
      public static bool WantsLink(object master) { return (bool)_cbm.GetValue(master); }
      public static bool Connecting(object master) { return (bool)_cbt.GetValue(master); }
      public static float Cbq(object master) { return (float)_cbq.GetValue(master); }
      public static void SetCbq(object master, float value) { _cbq.SetValue(master, value); }
      public static void SetCbp(object master, float value) { _cbp.SetValue(master, value); }
      public static void SetLinked(object master, bool value) { _cbl.SetValue(master, value); }

      public static bool PeerConnected(object hh)
      {
         // A null peer counts as not connected; otherwise the boxed state enum is converted to int
         // and compared.
         return hh != null && Convert.ToInt32(_state.Invoke(hh, null)) == _connectedValue;
      }

      public static void SendStock(object master, int code, Hashtable data)
      {
         // Enum.ToObject turns the int code into the request enum the sender expects.
         _send.Invoke(master, new object[] { Enum.ToObject(_il, code), data });
      }

      public static void Tune(object gx, int pingMs, int timeoutMs)
      {
         _bsb.SetValue(gx, pingMs);
         _bsc.SetValue(gx, timeoutMs);
      }

      public static void TuneConnect(object gx, int delayMs, int attempts)
      {
         _bsm.SetValue(gx, delayMs);
         _bsn.SetValue(gx, attempts);
      }

      public static int PingMs(object gx) { return (int)_bsb.GetValue(gx); }
      public static int TimeoutMs(object gx) { return (int)_bsc.GetValue(gx); }

      // Build a manager, start it and open its connection to the relay.
      public static StandbyConn Open(RelayInfo relay, string key, int pingMs, int timeoutMs, out string error)
      {
         error = null;
         Bind();
         // Reports the first stage's error in preference to the second's.
         if (Problem != null || StandbyProblem != null) { error = Problem != null ? Problem : StandbyProblem; return null; }
         object gx = null;
         try
         {
            gx = _gxNew.Invoke(new object[] { _ggNew.Invoke(null), null });
            Tune(gx, pingMs, timeoutMs);
            _bss.SetValue(gx, true);
            // Start reports failure through its bool result, which is turned into an exception so
            // the catch below cleans up.
            if (!(bool)_start.Invoke(gx, null)) throw new InvalidOperationException("the manager did not start");
            // IPAddress.Parse throws on a malformed address; the catch returns its type and
            // message in error and discards the manager.
            IPAddress ip = IPAddress.Parse(relay.Ip);
            object hh = _connect.Invoke(gx, new object[] { new IPEndPoint(ip, relay.Port), _fromString.Invoke(null, new object[] { key }) });
            if (hh == null) throw new InvalidOperationException("the connect request was not made");
            StandbyConn c = new StandbyConn();
            c.Gx = gx; c.Hh = hh; c.Relay = relay; c.OpenedMs = RelayCore.NowMs();
            return c;
         }
         catch (Exception e)
         {
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            error = inner.GetType().Name + ": " + inner.Message;
            // A manager that was built but failed later is stopped off-thread so it does not
            // linger.
            if (gx != null) Discard(gx);
            return null;
         }
      }

      // Drain the standby manager's events.
      public static void Drain(StandbyConn c)
      {
         // A closed or promoted connection has a null Gx, so draining it does nothing.
         if (c != null && c.Gx != null) _poll.Invoke(c.Gx, null);
      }

      public static bool Connected(StandbyConn c)
      {
         return c != null && PeerConnected(c.Hh);
      }

      // Stop a manager that is no longer used, on a pool thread.
      public static void Discard(object gx)
      {
         if (gx == null) return;
         // The work item captures this local, and Stop(false) runs on a pool thread; exceptions
         // there are swallowed.
         object target = gx;
         ThreadPool.QueueUserWorkItem(delegate
         {
            try { _stop.Invoke(target, new object[] { false }); }
            catch (Exception) { }
         });
      }

      // Replace the manager's listener with an empty one.
      private static void Silence(object gx)
      {
         // After this, the old manager's listener is an empty gg instead of the object it held,
         // and any failure is ignored.
         try { if (gx != null) _brh.SetValue(gx, _ggNew.Invoke(null)); }
         catch (Exception) { }
      }

      // Close a standby connection that lost the round.
      public static void Close(StandbyConn c)
      {
         if (c == null) return;
         Discard(c.Gx);
         // Clearing the fields makes later Drain calls do nothing and Connected return false.
         c.Gx = null; c.Hh = null;
      }

      // Make a standby connection the primary one; the old manager is silenced and stopped.
      public static void Promote(object master, StandbyConn c, int primaryPingMs, int primaryTimeoutMs)
      {
         // The old manager is read before the client's field is overwritten. The new one gets the
         // master as its listener, the clear flag and primary tuning before it is installed.
         object old = _cbh.GetValue(master);
         _brh.SetValue(c.Gx, master);
         _bss.SetValue(c.Gx, false);
         Tune(c.Gx, primaryPingMs, primaryTimeoutMs);
         _cbh.SetValue(master, c.Gx);
         _cbi.SetValue(master, c.Hh);
         _cbl.SetValue(master, true);
         // cbl is set to true and cbp reset to 0 together with the new manager and peer.
         _cbp.SetValue(master, 0.0F);
         // The old manager is silenced before its stop is queued.
         Silence(old);
         Discard(old);
         // Clearing the fields keeps a later Close on this connection from discarding the manager
         // that is now primary.
         c.Gx = null; c.Hh = null;
      }

      // Builds and starts two managers, replaces one listener, polls and stops both.
      public static string SelfCheck()
      {
         Bind();
         if (Problem != null || StandbyProblem != null) return "bind: " + (Problem != null ? Problem : StandbyProblem);
         object a = null, b = null;
         try
         {
            a = _gxNew.Invoke(new object[] { _ggNew.Invoke(null), null });
            b = _gxNew.Invoke(new object[] { _ggNew.Invoke(null), null });
            if (!(bool)_start.Invoke(a, null) || !(bool)_start.Invoke(b, null)) return "a manager did not start";
            object replacement = _ggNew.Invoke(null);
            _brh.SetValue(b, replacement);
            // Confirms that a reflection write to the readonly listener field takes effect.
            if (!object.ReferenceEquals(_brh.GetValue(b), replacement)) return "the readonly listener field kept its value";
            _poll.Invoke(a, null);
            _poll.Invoke(b, null);
            _stop.Invoke(a, new object[] { false });
            // Nulling each manager after a direct stop keeps the finally block from stopping it
            // again; on an early return or an exception, the finally hands any remaining manager
            // to Discard.
            a = null;
            _stop.Invoke(b, new object[] { false });
            b = null;
            return "ok";
         }
         catch (Exception e)
         {
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            return inner.GetType().Name + ": " + inner.Message;
         }
         finally
         {
            Discard(a);
            Discard(b);
         }
      }
   }
}

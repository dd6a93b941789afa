/*
 * Reads a four-number progress value from a server hashtable and, once reflection has bound the
 * account's static setters and its two rank fields, writes level, exp and the rank range, then
 * zeroes a HUD int field. OnServer is the entry point: it looks the key up, parses it, binds
 * lazily and applies. Any exception is unwrapped from TargetInvocationException and reported
 * through Warn, which logs only the class's first warning.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Applies the server's level, exp and rank range (key 16) to the account (ie) and
    // clears the HUD's frozen counter. The members are private, so they are found
    // through reflection, once per session.
    public static class Progress
    {
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.Static |
            BindingFlags.NonPublic;
        private const BindingFlags Member = BindingFlags.Instance | BindingFlags.Public |
            BindingFlags.NonPublic;
        private const int Key = 16;

        private static MethodInfo _account;
        private static MethodInfo _setLevel;
        private static MethodInfo _setExp;
        private static MethodInfo _hud;
        private static FieldInfo _min;
        private static FieldInfo _max;
        private static FieldInfo _frozen;
        private static bool _bound, _ready, _warned;

        public static void OnServer(Hashtable data)
        {
            try
            {
                object raw = null;
                if (data != null)
                {
                    // A boxed byte 16 and a boxed int 16 are different Hashtable keys, so both
                    // forms are tried, the byte one first.
                    if (data.ContainsKey((byte)Key)) raw = data[(byte)Key];
                    else if (data.ContainsKey(Key)) raw = data[Key];
                }
                int[] progress = Parse(raw);
                // Bind runs only after a valid value arrives, so reflection is never touched when
                // key 16 is absent or malformed.
                if (progress != null && Bind()) Apply(progress);
            }
            catch (Exception ex)
            {
                Exception x = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                Warn("progress: " + x.GetType().Name + ": " + x.Message);
            }
        }

        // { level 1..32767, exp, rank low, rank high }; a rank high that is not positive
        // is not shown.
        internal static int[] Parse(object value)
        {
            ICollection c = value as ICollection;
            // Needs exactly four elements, and any element that is not an int, short or byte
            // rejects the whole value; for example {5, 1200, 3, 0} passes, while {0, 1200, 3, 0}
            // fails the level check below.
            if (c == null || c.Count != 4) return null;
            int[] p = new int[4];
            int i = 0;
            foreach (object o in c)
            {
                if (o is int) p[i] = (int)o;
                else if (o is short) p[i] = (short)o;
                else if (o is byte) p[i] = (byte)o;
                else return null;
                i++;
            }
            // The upper bound lets Apply cast the level to short without overflow.
            return p[0] >= 1 && p[0] <= short.MaxValue ? p : null;
        }

        private static void Apply(int[] progress)
        {
            // set_Level was bound with a short parameter, and reflection will not narrow a boxed
            // int to it.
            _setLevel.Invoke(null, new object[] { (short)progress[0] });
            _setExp.Invoke(null, new object[] { progress[1] });
            object a = _account.Invoke(null, null);
            // Level and exp are already set here, so only the rank fields and the HUD reset are
            // skipped.
            if (a == null) return;
            _min.SetValue(a, progress[2]);
            _max.SetValue(a, progress[3]);
            // The HUD step is optional; missing members or no HUD instance skip only the reset.
            UnityEngine.Object hud = _hud != null && _frozen != null
                ? _hud.Invoke(null, null) as UnityEngine.Object : null;
            if (hud != null) _frozen.SetValue(hud, 0);
        }

        private static bool Bind()
        {
            if (_bound) return _ready;
            // Set before the lookups, so a failed bind is not retried and later calls just return
            // the cached _ready.
            _bound = true;
            Type a = Game.Find("ie");
            if (a != null)
            {
                _account = a.GetMethod("get_Instance", Static, null, Type.EmptyTypes, null);
                _setLevel = a.GetMethod("set_Level", Static, null, new Type[] { typeof(short) }, null);
                _setExp = a.GetMethod("set_Exp", Static, null, new Type[] { typeof(int) }, null);
                _min = IntField(a, "bog");
                _max = IntField(a, "boh");
            }
            Type h = Game.Find("GameHUD");
            if (h != null)
            {
                _hud = h.GetMethod("get_Instance", Static, null, Type.EmptyTypes, null);
                _frozen = IntField(h, "bkh");
            }
            // HUD members are left out of this check, so a missing HUD still lets progress apply.
            _ready = _account != null && _setLevel != null && _setExp != null &&
                _min != null && _max != null;
            if (!_ready) Warn("progress: a member of the account (ie) not found, the TAB keeps the login's numbers");
            return _ready;
        }

        private static FieldInfo IntField(Type type, string name)
        {
            FieldInfo f = type.GetField(name, Member);
            // Rejecting non-int fields lets Apply pass boxed ints to SetValue without a type
            // mismatch.
            return f != null && f.FieldType == typeof(int) ? f : null;
        }

        private static void Warn(string line)
        {
            if (_warned) return;
            _warned = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] " + line);
        }
    }
}

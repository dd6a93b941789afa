using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The weapon in hand and its reload, as the reload plan, the rig guard and
    // the spin rules see them. A reload runs on the server's schedule once the
    // server has answered a reload in this battle (ReloadAnswered); the sound
    // then follows the plan's picture, which may run behind the schedule.
    public static class Weapon
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static bool _answered;
        private static object _plan;
        private static int _serial;

        public static void Reset()
        {
            _answered = false;
            _plan = null;
        }

        internal static void ReloadAnswered() { _answered = true; }

        internal static bool ShortReloads() { return _answered; }

        // The weapon the shot controller holds (its field ko, on its type or a base).
        internal static object CurrentWeapon(object controller)
        {
            if (controller == null) return null;
            for (Type t = controller.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField("ko", Any | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(controller);
            }
            return null;
        }

        internal static bool IsTaunt(object controller)
        {
            object on = Call(controller, "get_IsTaunt");
            return on is bool && (bool)on;
        }

        // The weapon's mode by name (Ready, Reloading, ReloadingReady, ...), null when unknown.
        internal static string WeaponMode(object weapon)
        {
            object mode = Call(weapon, "get_WeaponMode");
            return mode == null ? null : mode.ToString();
        }

        // The rounds a reload puts in: the room left in the clip, at most what is carried.
        internal static int Rounds(object weapon)
        {
            int loaded = Convert.ToInt32(Call(weapon, "get_LoadedAmmo") ?? 0);
            int room = Convert.ToInt32(Call(weapon, "get_MaxLoadedAmmo") ?? 0) - loaded;
            object reserve = Call(weapon, "get_AmmoReserve");
            return reserve == null ? room : Math.Min(room, Convert.ToInt32(reserve));
        }

        // The fire (or alternate) trigger latch handed to the weapon; a weapon with a
        // spin mode never gets the alternate trigger.
        internal static void TabLatch(object controller, bool alt, bool stock)
        {
            object weapon = CurrentWeapon(controller);
            if (weapon == null) return;
            MethodInfo set = weapon.GetType().GetMethod(alt ? "set_AltLatch" : "set_FireLatch", Any, null, new[] { typeof(bool) }, null);
            if (set != null) set.Invoke(weapon, new object[] { stock && !(alt && SpinMode.Of(weapon) != 0) });
        }

        internal static bool Visible(Animation a)
        {
            if (a == null || !a.gameObject.activeInHierarchy) return false;
            foreach (Renderer r in a.GetComponentsInChildren<Renderer>())
                if (r.enabled) return true;
            return false;
        }

        // The clip rests on its last frame.
        internal static void Land(Animation a, AnimationState state)
        {
            if (a == null || state == null) return;
            state.enabled = true;
            state.weight = 1f;
            state.time = state.length;
            a.Sample();
            state.enabled = false;
        }

        // The clips go back to their start, untouched.
        internal static void Rewind(Animation a, params AnimationState[] states)
        {
            if (a == null) return;
            foreach (AnimationState s in states)
            {
                if (s == null) continue;
                s.enabled = false;
                s.time = 0f;
                s.speed = 1f;
                s.weight = 1f;
            }
        }

        // Whether the local reload's sound follows the plan: its pitch, the seconds
        // until the plan ends and the plan's serial.
        internal static bool ReloadFollow(out float pitch, out float stop, out int serial)
        {
            Reload.Plan p = Reload.Current;
            pitch = 1f;
            stop = 0f;
            serial = -1;
            if (!Reload.SoundPlanned() || !p.Follow) return false;
            if (!ReferenceEquals(p, _plan)) { _plan = p; _serial++; }
            serial = _serial;
            stop = Mathf.Max(0f, p.Start + p.Shift + p.Total - Time.realtimeSinceStartup);
            return true;
        }

        // A stock sound delay moved to where the plan's picture is.
        internal static float WarpDelay(float delay)
        {
            Reload.Plan p = Reload.Current;
            return Reload.SoundPlanned() && p.Follow ? delay + p.Shift : delay;
        }

        public static bool Sweep(Ray ray, float radius, out RaycastHit hit, float maxDistance, int layerMask)
        {
            return radius > 0f ? Physics.SphereCast(ray, radius, out hit, maxDistance, layerMask)
                : Physics.Raycast(ray, out hit, maxDistance, layerMask);
        }

        public static RaycastHit[] SweepAll(Ray ray, float radius, float maxDistance, int layerMask)
        {
            return radius > 0f ? Physics.SphereCastAll(ray, radius, maxDistance, layerMask)
                : Physics.RaycastAll(ray, maxDistance, layerMask);
        }

        private static object Call(object o, string getter)
        {
            MethodInfo m = o == null ? null : o.GetType().GetMethod(getter, Any, null, Type.EmptyTypes, null);
            return m == null ? null : m.Invoke(o, null);
        }
    }
}

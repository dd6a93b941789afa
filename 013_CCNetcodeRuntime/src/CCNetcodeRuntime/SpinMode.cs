using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Per-weapon spin modes. A weapon noted as NoRightButton never gets the alternate trigger. A weapon
    /// noted as None also gets no spin-up. Weapons without a mode keep the stock behaviour.
    /// </summary>
    public static class SpinMode
    {
        public const byte BlockKey = 89;

        /// <summary>A weapon whose alternate trigger is withheld.</summary>
        public const int NoRightButton = 1;

        /// <summary>A weapon whose alternate trigger is withheld and whose spin-up is zero.</summary>
        public const int None = 2;

        private const int Shooting = 2;
        private const int Launching = 5;
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static readonly Dictionary<int, int> Modes = new Dictionary<int, int>();

        /// <summary>Notes one weapon's spin mode. Any value other than NoRightButton or None clears it.</summary>
        public static void Note(int weapon, object value)
        {
            try
            {
                int mode = value == null ? 0 : Convert.ToInt32(value);
                if (mode == NoRightButton || mode == None)
                    Modes[weapon] = mode;
                else
                    Modes.Remove(weapon);
            }
            catch (Exception ex)
            {
                Modes.Remove(weapon);
                if (!_readLogged)
                {
                    _readLogged = true;
                    Debug.LogWarning("[CCNetcode] spin key unreadable, the stock spin stays: " + ex.Message);
                }
            }
        }

        /// <summary>The weapon's noted mode, 0 when there is none or the instance is gone.</summary>
        public static int Of(object weapon)
        {
            int id = Zoom.IdOf(weapon);
            int mode;
            return id >= 0 && Modes.TryGetValue(id, out mode) ? mode : 0;
        }

        /// <summary>The spin-up value: zero for a weapon in mode None, the stock value otherwise.</summary>
        public static int SpinUp(int stock, object weapon)
        {
            return Of(weapon) == None ? 0 : stock;
        }

        /// <summary>Passes the fire trigger's latch on to the weapon.</summary>
        public static void TabFire(object controller, bool stock)
        {
            Weapon.TabLatch(controller, false, stock);
        }

        /// <summary>Passes the alternate trigger's latch on to the weapon.</summary>
        public static void TabAlt(object controller, bool stock)
        {
            Weapon.TabLatch(controller, true, stock);
        }

        /// <summary>
        /// The fire trigger of the walk. It is on while held, or while the current weapon is launching
        /// or shooting.
        /// </summary>
        public static bool WalkFire(bool held)
        {
            if (held)
                return true;
            int mode = CurrentMode();
            return mode == Launching || mode == Shooting;
        }

        /// <summary>
        /// The alternate trigger of the walk. It is on only while held and while the current weapon has
        /// no spin mode noted.
        /// </summary>
        public static bool WalkAlt(bool held)
        {
            if (!held)
                return false;
            object weapon = Current();
            return weapon == null || Of(weapon) == 0;
        }

        private static MethodInfo _instance;
        private static MethodInfo _mode;
        private static bool _bound;
        private static bool _failed;
        private static bool _readLogged;

        /// <summary>
        /// The weapon the shot controller currently holds. Null when the controller or its instance is
        /// not here.
        /// </summary>
        private static object Current()
        {
            if (_failed)
                return null;
            try
            {
                if (!_bound)
                {
                    _bound = true;
                    Type shot = Game.Find("ShotController");
                    _instance = shot != null
                        ? shot.GetMethod("get_Instance", Any, null, Type.EmptyTypes, null)
                        : null;
                    if (_instance == null)
                        _failed = true;
                }
                object controller = _instance != null ? _instance.Invoke(null, null) : null;
                return controller == null ? null : Weapon.CurrentWeapon(controller);
            }
            catch (Exception ex)
            {
                _failed = true;
                Debug.LogWarning("[CCNetcode] spin walk: the current weapon is out of reach, the stock walk stays ("
                                 + ex.GetType().Name + ": " + ex.Message + ")");
                return null;
            }
        }

        private static int CurrentMode()
        {
            object weapon = Current();
            if (weapon == null)
                return -1;
            try
            {
                if (_mode == null || _mode.DeclaringType != weapon.GetType())
                    _mode = weapon.GetType().GetMethod("get_WeaponMode", Any, null, Type.EmptyTypes, null);
                return _mode != null ? Convert.ToInt32(_mode.Invoke(weapon, null)) : -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>Logs the noted spin mode of each weapon.</summary>
        public static bool Command(object[] args)
        {
            string text = "[CCNetcode] spin: ";
            if (Modes.Count == 0)
                text += "no weapon block names it, the stock spin everywhere";
            else
                foreach (KeyValuePair<int, int> one in Modes)
                    text += one.Key + (one.Value == None ? "=none " : "=no-right-button ");
            Debug.Log(text);
            return false;
        }
    }
}

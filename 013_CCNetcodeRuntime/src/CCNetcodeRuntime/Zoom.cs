using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Whether the right mouse button zooms, per weapon.
    ///
    /// A weapon's block carries its id under key 80 and its zoom mode
    /// under key 88: nonzero is on, 0 is off.  A block without key 88
    /// removes the weapon's mode, and a weapon that no block names keeps
    /// the stock zoom.
    /// </summary>
    public static class Zoom
    {
        /// <summary>
        /// The per-weapon zoom mode byte: 1 zoom, 0 off.
        /// </summary>
        public const byte BlockKey = 88;
        private const byte WeaponIdKey = 80;
        private const float OpticsFactor = 0.5f;

        private static readonly Dictionary<int, bool> Modes = new Dictionary<int, bool>();
        private static object _lastWeapon;
        private static int _lastId = -1;
        private static MethodInfo _weaponId;
        private static bool _readLogged;

        public static void ReadLocal(Hashtable block)
        {
            Apply(block);
        }

        public static void ReadLive(IDictionary rows)
        {
            if (rows == null)
            {
                return;
            }

            foreach (DictionaryEntry entry in rows)
            {
                Apply(entry.Value as Hashtable);
            }
        }

        private static void Apply(Hashtable block)
        {
            if (block == null)
            {
                return;
            }

            try
            {
                object idValue = block[WeaponIdKey];
                if (idValue == null)
                {
                    return;
                }

                int id = Convert.ToInt32(idValue);
                // Key 89 goes to SpinMode, the whole block to Reload.
                SpinMode.Note(id, block[(byte)0x59]);
                Reload.Note(id, block);
                object value = block[BlockKey];
                if (value == null)
                {
                    Modes.Remove(id);
                }
                else
                {
                    Modes[id] = Convert.ToInt32(value) != 0;
                }
            }
            catch (Exception e)
            {
                // Logged once.
                if (!_readLogged)
                {
                    _readLogged = true;
                    Debug.LogWarning(
                        "[CCNetcode] zoom key unreadable, the stock zoom stays: "
                        + e.Message);
                }
            }
        }

        // The weapon's own mode where a block names it, else the stock
        // answer.
        public static bool Allowed(bool stock, object weapon)
        {
            int id = IdOf(weapon);
            bool mode;
            return id < 0 || !Modes.TryGetValue(id, out mode) ? stock : mode;
        }

        /// <summary>
        /// The optics factor: OpticsFactor on a weapon whose zoom is on,
        /// as long as the stock factor is at least 1; else the stock
        /// factor.
        /// </summary>
        public static float Factor(float stock, object weapon)
        {
            int id = IdOf(weapon);
            bool mode;
            return id < 0 || stock < 1f || !Modes.TryGetValue(id, out mode) || !mode
                ? stock : OpticsFactor;
        }

        internal static int IdOf(object weapon)
        {
            if (weapon == null)
            {
                return -1;
            }

            if (ReferenceEquals(weapon, _lastWeapon))
            {
                return _lastId;
            }

            int id = -1;
            try
            {
                Type type = weapon.GetType();
                if (_weaponId == null || _weaponId.DeclaringType != type)
                {
                    _weaponId = type.GetMethod(
                        "get_WeaponID", BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                }

                if (_weaponId != null)
                {
                    id = Convert.ToInt32(_weaponId.Invoke(weapon, null));
                }
            }
            catch (Exception)
            {
                id = -1;
            }

            _lastWeapon = weapon;
            _lastId = id;
            return id;
        }

        /// <summary>
        /// Logs the zoom mode of every weapon a block names.
        /// </summary>
        public static bool Command(object[] args)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("[CCNetcode] zoom: ");
            if (Modes.Count == 0)
            {
                sb.Append("no weapon block names it, the stock zoom everywhere");
            }

            foreach (KeyValuePair<int, bool> entry in Modes)
            {
                sb.Append(entry.Key).Append(entry.Value ? "=on " : "=off ");
            }

            Debug.Log(sb.ToString());
            return false;
        }
    }
}

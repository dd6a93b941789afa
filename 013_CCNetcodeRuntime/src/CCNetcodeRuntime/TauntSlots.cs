using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Re-applies the local player's taunt-slot map (CombatPlayer.rn, slot -> taunt index) from a packet that
    /// carries it under key 15 as slot/taunt pairs. Without the key, or with a value that is not a slot list,
    /// the slots from the join stay.
    /// </summary>
    public static class TauntSlots
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        // The packet key.
        private const int Key = 15;

        private static MethodInfo _manager;
        private static FieldInfo _localPlayer;
        private static bool _bound;
        private static bool _warned;

        /// <summary>Reads the slot list under the byte key, else the int key, and applies it to the local player.</summary>
        public static void OnServer(Hashtable data)
        {
            try
            {
                object value = null;
                if (data != null)
                {
                    if (data.ContainsKey((byte)Key)) value = data[(byte)Key];
                    else if (data.ContainsKey(Key)) value = data[Key];
                }

                Dictionary<int, int> slots = Parse(value);
                if (slots == null) return; // no key, or not a slot list: the slots from the join stand

                object player = LocalPlayer();
                if (player != null) Apply(player, slots);
                // No local player yet: keep the join's values.
            }
            catch (Exception ex)
            {
                Warn("taunt slots: " + ex.Message);
            }
        }

        /// <summary>A flat list of slot/taunt pairs -> {slot: taunt}; null when it is not a slot list.</summary>
        internal static Dictionary<int, int> Parse(object value)
        {
            ICollection objects = value as ICollection;
            if (objects == null) return null;
            List<int> numbers = new List<int>(objects.Count);
            foreach (object item in objects)
            {
                if (item is int) numbers.Add((int)item);
                else if (item is short) numbers.Add((int)(short)item);
                else if (item is byte) numbers.Add((byte)item);
                else return null; // a slot list never carries anything past ints
            }
            if (numbers.Count % 2 != 0) return null;

            Dictionary<int, int> map = new Dictionary<int, int>();
            for (int i = 0; i < numbers.Count; i += 2)
            {
                if (numbers[i] >= 0 && numbers[i] <= 2 && numbers[i + 1] > 0) map[numbers[i]] = numbers[i + 1];
            }
            return map;
        }

        /// <summary>The field named rn of type Dictionary&lt;int, int&gt;, declared on the type or one of its bases.</summary>
        internal static FieldInfo MapField(Type type)
        {
            for (Type walk = type; walk != null; walk = walk.BaseType)
            {
                FieldInfo field = walk.GetField("rn", Any | BindingFlags.DeclaredOnly);
                if (field != null && field.FieldType == typeof(Dictionary<int, int>)) return field;
            }
            return null;
        }

        internal static bool Apply(object player, Dictionary<int, int> map)
        {
            FieldInfo field = MapField(player.GetType());
            if (field == null)
            {
                Warn("taunt slots: CombatPlayer.rn (Dictionary<int, int>) not found, the slots from the join stay");
                return false;
            }
            // A copy: a re-join must not hang two players off one dict's lifetime.
            field.SetValue(player, new Dictionary<int, int>(map));
            return true;
        }

        /// <summary>PlayerManager.Instance.LocalPlayer.</summary>
        private static object LocalPlayer()
        {
            if (!_bound)
            {
                _bound = true;
                Type manager = Game.Find("PlayerManager");
                _manager = manager == null ? null : manager.GetMethod("get_Instance", BindingFlags.Public | BindingFlags.Static);
                _localPlayer = manager == null ? null : manager.GetField("LocalPlayer", Any);
            }
            if (_manager == null || _localPlayer == null) return null;

            object instance = _manager.Invoke(null, null);
            return instance == null ? null : _localPlayer.GetValue(instance);
        }

        private static void Warn(string line)
        {
            if (_warned) return;
            _warned = true;
            Debug.LogWarning("[CCNetcode] " + line);
        }
    }
}

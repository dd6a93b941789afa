/*
 * Each Tick call sets the local player's AudioSource priority to Priority and logs the first
 * change once. On the first call, Bind looks up a static instance getter and a LocalPlayer field
 * on one game type and an audio getter on another. Tick then goes from the manager instance to its
 * local player to that player's source, skipping quietly whenever one of them is missing. A failed
 * lookup, or any exception in Tick, sets _off for the rest of the session, so later calls return
 * at once.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class OwnSound
    {
        internal const int Priority = 96;
        /// <summary>
        /// _bound is set on entry to Bind and _off whenever binding or ticking fails; both stay set
        /// for the rest of the session.
        /// </summary>
        private static bool _bound;
        private static bool _off;
        private static bool _logged;
        private static MethodInfo _managerInstance;
        private static MethodInfo _audioOf;
        private static FieldInfo _localPlayer;

        public static void Tick()
        {
            if (_off) return;
            try
            {
                if (!_bound) Bind();
                if (_off) return;
                object manager = _managerInstance.Invoke(null, null);
                if (manager == null) return;
                object player = _localPlayer.GetValue(manager);
                UnityEngine.Object alive = player as UnityEngine.Object;
                // Unity's overloaded == also reports a destroyed object as null. The
                // ReferenceEquals test applies it only when the player really is a
                // UnityEngine.Object, since the cast gives null for any other type.
                if (player == null || (!ReferenceEquals(alive, null) && alive == null)) return;
                AudioSource source = _audioOf.Invoke(player, null) as AudioSource;
                // When the priority already matches, nothing is written, so the assignment runs
                // only after something else has changed it.
                if (source == null || source.priority == Priority) return;
                int was = source.priority;
                source.priority = Priority;
                if (!_logged)
                {
                    _logged = true;
                    Debug.Log("[CCNetcode] own sound: the local player's source priority " + was + " -> " + Priority);
                }
            }
            catch (Exception ex)
            {
                _off = true;            // один сбой — до конца сессии без попыток
                Debug.LogWarning("[CCNetcode] own sound: off, " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void Bind()
        {
            // The flag is set before any lookup, so Bind runs at most once even if a lookup
            // throws.
            _bound = true;
            Type manager = Game.Find("PlayerManager");
            Type combat = Game.Find("CombatPlayer");
            _managerInstance = manager == null ? null : manager.GetMethod("get_Instance", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            _localPlayer = manager == null ? null : manager.GetField("LocalPlayer");
            _audioOf = combat == null ? null : combat.GetMethod("get_Audio", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            // Checking ReturnType guarantees that the "as AudioSource" cast in Tick can succeed.
            if (_managerInstance == null || _localPlayer == null || _audioOf == null || _audioOf.ReturnType != typeof(AudioSource))
            {
                _off = true;
                Debug.LogWarning("[CCNetcode] own sound: off, PlayerManager.LocalPlayer or CombatPlayer.get_Audio not found");
            }
        }
    }
}

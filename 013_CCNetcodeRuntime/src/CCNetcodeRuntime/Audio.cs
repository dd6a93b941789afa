/*
 * Two static helpers work on game types through reflection. Audio mutes the listener when a battle
 * scene starts. On each Tick it checks for the local player through PlayerManager's Instance, and
 * once that player exists or MaxMuteSec has passed it fades the saved volume back in over FadeSec.
 * AutoSwitch takes a shot controller and the weapon just emptied, binds ko and SetNextWeapon once,
 * and calls SetNextWeapon only when ko still holds that weapon; if binding or the check fails it
 * calls SetNextWeapon directly.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Keeps the listener muted while a battle scene loads, until the local player exists
    /// or MaxMuteSec has passed, then fades the volume back in.
    /// </summary>
    public static class Audio
    {
        // longest mute before the volume comes back anyway
        private const float MaxMuteSec = 6f;
        private const float FadeSec = 0.4f;

        /// <summary>
        /// Listener volume saved at mute time, the target of the fade.
        /// </summary>
        private static float _restore = -1f;
        /// <summary>
        /// Realtime the fade started, or -1 while no fade runs.
        /// </summary>
        private static float _fadeFrom = -1f;
        private static bool _muted;
        private static float _since;

        private static MethodInfo _playerManager;
        private static FieldInfo _localPlayer;

        public static void OnBattleSceneStart()
        {
            // Skipped when the config turns muting off or a mute is already running.
            if (!Config.AudioMuteLoad || _muted) return;
            try
            {
                Type pm = Game.Find("PlayerManager");
                _playerManager = pm != null ? pm.GetMethod("get_Instance", BindingFlags.Public | BindingFlags.Static) : null;
                _localPlayer = pm != null ? pm.GetField("LocalPlayer") : null;
                // Without both handles Tick could not see the player, so the volume is left as is.
                if (_playerManager == null || _localPlayer == null) return;
                _restore = AudioListener.volume;
                AudioListener.volume = 0f;
                _muted = true;
                _since = Time.realtimeSinceStartup;
            }
            catch (Exception) { }
        }

        public static void Tick()
        {
            if (_fadeFrom >= 0f)
            {
                // The fade runs before the mute check: 0.2s into the 0.4s fade with a saved volume
                // of 0.8 gives 0.4.
                float t = (Time.realtimeSinceStartup - _fadeFrom) / FadeSec;
                AudioListener.volume = Mathf.Lerp(0f, _restore, Mathf.Clamp01(t));
                if (t >= 1f) _fadeFrom = -1f;
                return;
            }
            if (!_muted) return;
            try
            {
                bool ready = false;
                object player = _playerManager.Invoke(null, null);
                if (player != null)
                    ready = _localPlayer.GetValue(player) != null;
                // The volume comes back through the fade on the next ticks, not here.
                if (ready || Time.realtimeSinceStartup - _since >= MaxMuteSec)
                {
                    _muted = false;
                    _fadeFrom = Time.realtimeSinceStartup;
                }
            }
            catch (Exception) { _muted = false; AudioListener.volume = _restore; }
        }
    }

    /// <summary>
    /// Switches to the next weapon only while the emptied weapon is still in hand;
    /// falls back to the game's own switch when that check cannot be made.
    /// </summary>
    public static class AutoSwitch
    {
        private const BindingFlags Member = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private const int LoggedSkips = 5;

        private static FieldInfo _inHand;       // ShotController.ko: the weapon in hand now
        private static MethodInfo _next;        // ShotController.SetNextWeapon

        private static bool _bound, _warned, _stockFailed;
        private static int _skipped;

        public static void Next(object controller, object emptied)
        {
            if (controller == null) return;
            // Set just before SetNextWeapon runs, so a throw from it is told apart from a failed
            // check and the switch is not tried twice.
            bool asked = false;
            try
            {
                if (!Bind(controller.GetType())) { Stock(controller); return; }
                // Reference comparison: the switch goes only if ko still holds the emptied weapon.
                if (ReferenceEquals(_inHand.GetValue(controller), emptied))
                {
                    asked = true;
                    _next.Invoke(controller, null);
                    return;
                }
                // the emptied weapon is no longer in hand: no switch
                if (++_skipped <= LoggedSkips)
                    UnityEngine.Debug.LogWarning("[CCNetcode] weapon: an emptied weapon not in hand any"
                                               + " more, no switch to the next one (" + _skipped + ")");
            }
            catch (Exception error)
            {
                // Reflection wraps a thrown exception in TargetInvocationException; the inner one
                // is reported.
                Exception inner = error is System.Reflection.TargetInvocationException && error.InnerException != null
                                ? error.InnerException : error;
                if (asked) StockFailed(inner);
                else
                {
                    Warn("weapon: the empty-weapon switch check failed, the game's switch goes ("
                       + inner.GetType().Name + ": " + inner.Message + ")");
                    Stock(controller);
                }
            }
        }

        private static bool Bind(Type shot)
        {
            // Binding runs once, against the first controller type; later calls reuse that result,
            // a failed one too.
            if (_bound) return _inHand != null && _next != null;
            _bound = true;
            _inHand = shot.GetField("ko", Member);
            _next = shot.GetMethod("SetNextWeapon", Member, null, Type.EmptyTypes, null);
            if (_inHand == null || _next == null)
            {
                Warn("weapon: ShotController.ko or SetNextWeapon not found, the game's switch goes");
                return false;
            }
            return true;
        }

        private static void Stock(object controller)
        {
            // Uses the bound method or looks it up again; if neither exists, nothing is called.
            try { (_next ?? controller.GetType().GetMethod("SetNextWeapon", Member, null, Type.EmptyTypes, null))
                        ?.Invoke(controller, null); }
            catch (Exception error)
            {
                StockFailed(error is System.Reflection.TargetInvocationException && error.InnerException != null
                          ? error.InnerException : error);
            }
        }

        private static void StockFailed(Exception inner)
        {
            // Only the first failure of the game's switch is logged.
            if (_stockFailed) return;
            _stockFailed = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] weapon: the game's switch to the next weapon threw ("
                                       + inner.GetType().Name + ": " + inner.Message + ")");
        }

        private static void Warn(string line)
        {
            if (_warned) return;
            _warned = true;
            UnityEngine.Debug.LogWarning("[CCNetcode] " + line);
        }
    }
}

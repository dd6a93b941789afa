using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // An electric hit that names the local player slows its walk for a
    // moment: the walk cap of the captured motor is scaled by the hit's
    // percentage for the hit's duration, and the stock status icon is
    // shown for as long as the slow runs.
    public static class Slow
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance | BindingFlags.Static;

        const byte KeyVictim = 94;
        const byte KeyPercent = 70;
        const byte KeyDuration = 71;
        const byte KeyIcon = 72;

        const int MaxPercent = 90;
        const float MaxSeconds = 10f;
        const float IconSlack = 0.1f;

        static float _until;
        static float _factor = 1f;
        static object _motor;           // the local player's motor at capture
        static object _manager;         // stock PlayerManager
        static long _life;              // respawn stamp at capture
        static int _icon;               // the shown stock icon, hidden when this slow clears
        static int _checkedFrame = -1;  // the player is checked at most once per frame

        static bool _bound;
        static FieldInfo _localPlayer;  // CombatPlayer PlayerManager.LocalPlayer
        static FieldInfo _playerId;     // int CombatPlayer.playerID
        static MethodInfo _managerInstance;
        static MethodInfo _isDead;      // CombatPlayer.IsDead
        static MethodInfo _isZombie;    // CombatPlayer.IsZombie
        static MethodInfo _motorOf;     // CombatPlayer.CharacterMotor
        static MethodInfo _hudInstance; // static GameHUD GameHUD.get_Instance()
        static MethodInfo _showImpact;  // BattleGUI.ShowImpact(icon, float)
        static MethodInfo _hideImpact;  // BattleGUI.HideState(icon)
        static FieldInfo _battleGui;    // the BattleGUI field of GameHUD
        static FieldInfo _impactOf;     // the BattleGUIImpact field of BattleGUI
        static FieldInfo _endsOf;       // the Dictionary<icon,float> field of BattleGUIImpact
        static Type _iconType;          // BattleGUIImpact's nested icon enum

        public static bool Active
        {
            get { return _until > 0f && Time.time < _until; }
        }

        public static float Factor
        {
            get { return Active ? _factor : 1f; }
        }

        // A payload without a percentage or a duration is ignored; a hit
        // aimed at another player too.
        public static void OnImpact(object payload)
        {
            try
            {
                var hash = payload as Hashtable;
                if (hash == null || !hash.ContainsKey(KeyPercent) || !hash.ContainsKey(KeyDuration))
                {
                    return;
                }
                Bind();
                var manager = Manager();
                var player = LocalPlayer(manager);
                if (player == null)
                {
                    return;
                }
                var victim = hash.ContainsKey(KeyVictim) ? hash[KeyVictim] : null;
                if (victim == null || _playerId == null ||
                    Convert.ToInt32(victim) != Convert.ToInt32(_playerId.GetValue(player)))
                {
                    return;
                }
                var percent = Mathf.Clamp(Convert.ToInt32(hash[KeyPercent]), 0, MaxPercent);
                var duration = Mathf.Clamp(Convert.ToInt32(hash[KeyDuration]) / 1000f, 0f, MaxSeconds);
                var icon = hash.ContainsKey(KeyIcon) ? Convert.ToInt32(hash[KeyIcon]) : 7; // Electrocuted
                if (percent <= 0 || duration <= 0f || IsDead(player))
                {
                    return;
                }
                var was = Active;
                _until = Mathf.Max(was ? _until : 0f, Time.time + duration);
                _factor = 1f - percent * 0.01f;
                _motor = _motorOf != null ? _motorOf.Invoke(player, null) : null;
                _manager = manager;
                _life = RespawnStamp();
                _zombie = IsZombie(player);
                if (_icon != 0 && _icon != icon)
                {
                    Icon(_icon, 0f);
                }
                _icon = icon;
                Icon(icon, _until - Time.time);
                Debug.Log("[CCNetcode] slow: " + percent + "% for " +
                    (_until - Time.time).ToString("0.00") + " s" + (was ? " (again)" : "") +
                    " icon " + icon);
            }
            catch (Exception error)
            {
                Clear(true);
                Warn(error.Message);
            }
        }

        // The walk cap of the captured motor, scaled while the slow is live.
        public static float MaxSpeed(float speed, object motor)
        {
            if (_until <= 0f)
            {
                return speed;
            }
            if (Time.time >= _until)
            {
                Clear(false);
                return speed;
            }
            if (!ReferenceEquals(motor, _motor))
            {
                return speed;
            }
            if (Time.frameCount != _checkedFrame)
            {
                _checkedFrame = Time.frameCount;
                bool gone;
                try
                {
                    gone = Gone();
                }
                catch (Exception error)
                {
                    Clear(true);
                    Warn(error.Message);
                    return speed;
                }
                if (gone)
                {
                    Clear(true);
                    return speed;
                }
            }
            return speed * _factor;
        }

        // The slowed body is gone once the local player is missing, dead,
        // respawned or turned to or from a zombie.
        static bool Gone()
        {
            var player = LocalPlayer(_manager);
            return player == null || IsDead(player) || RespawnStamp() != _life ||
                IsZombie(player) != _zombie;
        }

        // Keeps the icon up for as long as the slow runs.
        public static void Tick()
        {
            if (_icon == 0 || _until <= 0f)
            {
                return;
            }
            var now = Time.time;
            if (now >= _until)
            {
                return;
            }
            try
            {
                if (Gone())
                {
                    Clear(true);
                    return;
                }
                KeepIcon(now);
            }
            catch (Exception error)
            {
                Clear(true);
                Warn(error.Message);
            }
        }

        // While the icon's own end covers the whole slow, leave it alone;
        // otherwise show it again for the time that is left.
        static void KeepIcon(float now)
        {
            if (_icon == 0 || _until <= now)
            {
                return;
            }
            if (IconEnd(_icon) < _until - IconSlack)
            {
                Icon(_icon, _until - now);
            }
        }

        // The end time the GUI records for the icon, or -1 when it cannot
        // be read.
        static float IconEnd(int icon)
        {
            try
            {
                var gui = Gui();
                var impact = gui != null && _impactOf != null ? _impactOf.GetValue(gui) : null;
                var map = impact != null && _endsOf != null ? _endsOf.GetValue(impact) as IDictionary : null;
                var enumed = map != null ? map[Enum.ToObject(_iconType, icon)] : null;
                return enumed is float ? (float)enumed : -1f;
            }
            catch (Exception error)
            {
                Warn("icon end: " + error.Message);
                return -1f;
            }
        }

        // The motor reference goes with the slow, so a dead body is not
        // kept alive.
        static void Clear(bool hideIcon)
        {
            if (hideIcon && _icon != 0 && _until > 0f)
            {
                Icon(_icon, 0f);
            }
            _until = 0f;
            _factor = 1f;
            _motor = null;
            _icon = 0;
        }

        static void Bind()
        {
            if (_bound)
            {
                return;
            }
            _bound = true;
            var manager = Game.Find("PlayerManager");
            if (manager != null)
            {
                _managerInstance = manager.GetMethod("get_Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _localPlayer = manager.GetField("LocalPlayer", Any);
                _respawnAt = manager.GetField("LastLocalRespawnNetworkTime", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            var player = Game.Find("CombatPlayer");
            if (player != null)
            {
                _playerId = player.GetField("playerID", Any);
                _isDead = player.GetMethod("get_IsDead", Any, null, Type.EmptyTypes, null);
                _isZombie = player.GetMethod("get_IsZombie", Any, null, Type.EmptyTypes, null);
                _motorOf = player.GetMethod("get_CharacterMotor", Any, null, Type.EmptyTypes, null);
            }
            var hud = Game.Find("GameHUD");
            var battleGui = Game.Find("BattleGUI");
            var impact = Game.Find("BattleGUIImpact");
            _iconType = impact != null ? impact.GetNestedType("a", BindingFlags.Public | BindingFlags.NonPublic) : null;
            if (hud != null && battleGui != null && _iconType != null)
            {
                _hudInstance = hud.GetMethod("get_Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                var hudFields = hud.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (var i = 0; i < hudFields.Length; i++)
                {
                    if (hudFields[i].FieldType == battleGui)
                    {
                        _battleGui = hudFields[i];
                        break;
                    }
                }
                _showImpact = battleGui.GetMethod("ShowImpact", Any, null, new[] { _iconType, typeof(float) }, null);
                _hideImpact = battleGui.GetMethod("HideState", Any, null, new[] { _iconType }, null);
                _impactOf = FieldOfType(battleGui, impact);
                _endsOf = FieldOfType(impact, typeof(System.Collections.Generic.Dictionary<,>).MakeGenericType(_iconType, typeof(float)));
                if (_impactOf == null || _endsOf == null)
                {
                    Warn("the icon's end cannot be read, the slow sets the icon again every 0.5 s");
                }
            }
            if (_managerInstance == null || _localPlayer == null || _playerId == null || _motorOf == null)
            {
                Warn("bind failed, the slow is off");
            }
        }

        static object Manager()
        {
            return _managerInstance != null ? _managerInstance.Invoke(null, null) : null;
        }

        static object LocalPlayer(object manager)
        {
            if (manager == null || _localPlayer == null)
            {
                return null;
            }
            var player = _localPlayer.GetValue(manager);
            var body = player as UnityEngine.Object;
            return ReferenceEquals(body, null) || body != null ? player : null;
        }

        static bool _zombie;           // the body's character at capture: zombie or not
        static int _warned;

        static bool IsDead(object player)
        {
            return _isDead != null && Convert.ToBoolean(_isDead.Invoke(player, null));
        }

        static bool IsZombie(object player)
        {
            return _isZombie != null && Convert.ToBoolean(_isZombie.Invoke(player, null));
        }

        static long RespawnStamp()
        {
            return _respawnAt != null ? Convert.ToInt64(_respawnAt.GetValue(null)) : 0L;
        }
        static FieldInfo _respawnAt;   // long PlayerManager.LastLocalRespawnNetworkTime

        // The HUD's BattleGUI, or null when the HUD or the GUI is gone.
        static object Gui()
        {
            if (_hudInstance == null || _battleGui == null || _iconType == null)
            {
                return null;
            }
            var hud = _hudInstance.Invoke(null, null);
            var unity = hud as UnityEngine.Object;
            if (hud == null || (!ReferenceEquals(unity, null) && unity == null))
            {
                return null;
            }
            var gui = _battleGui.GetValue(hud);
            var body = gui as UnityEngine.Object;
            return gui != null && (ReferenceEquals(body, null) || body != null) ? gui : null;
        }

        // The first instance field of the given type that the owner declares.
        static FieldInfo FieldOfType(Type owner, Type fieldType)
        {
            var fields = owner.GetFields(Any);
            for (var i = 0; i < fields.Length; i++)
            {
                if (!fields[i].IsStatic && fields[i].FieldType == fieldType)
                {
                    return fields[i];
                }
            }
            return null;
        }

        // Shows the stock icon (1 to 7) for the given seconds, or hides it
        // for none.
        static void Icon(int icon, float seconds)
        {
            try
            {
                if (icon < 1 || icon > 7)
                {
                    return;
                }
                var gui = Gui();
                if (gui == null)
                {
                    return;
                }
                var state = Enum.ToObject(_iconType, icon);
                if (seconds > 0f)
                {
                    if (_showImpact != null)
                    {
                        _showImpact.Invoke(gui, new[] { state, (object)seconds });
                    }
                }
                else if (_hideImpact != null)
                {
                    _hideImpact.Invoke(gui, new[] { state });
                }
            }
            catch (Exception error)
            {
                Warn("icon: " + error.Message);
            }
        }

        static void Warn(string message)
        {
            if (_warned >= 3)
            {
                return;
            }
            _warned++;
            Debug.LogWarning("[CCNetcode] slow: " + message);
        }
    }
}

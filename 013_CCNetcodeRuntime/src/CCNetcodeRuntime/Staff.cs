using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Lets an account with the Kick permission past a server's level range. A row the level would
    /// disable stays enabled. A connect to a server whose maximum level is below the account's level
    /// goes through the server browser's own confirm. This is withdrawn for the session once the server
    /// refuses with a level-range error.
    /// </summary>
    public static class Staff
    {
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags Member = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const int RoomError = 82;
        private const int ModeratorFlag = 197;
        private const string BrowserAssembly = "CCBattleBrowser.Runtime";
        private const string AccountType = "ie";
        private const string RuleType = "jd";
        private static bool _ready;
        private static bool _gaveUp;
        private static bool _testProfile;
        private static bool _inside;
        private static bool _entered;
        private static bool _logged;
        private static int _frame = -1;
        private static bool _now;
        private static bool _refused;
        private static float _retryAt;
        private static MethodInfo _permission;
        private static MethodInfo _kick;
        private static MethodInfo _level;
        private static MethodInfo _confirm;

        /// <summary>An enabled row stays; a disabled one shows for a moderator.</summary>
        public static bool Row(bool enabled)
        {
            return enabled || Now();
        }

        /// <summary>
        /// Confirms the connect through the server browser when a moderator is above the server's level
        /// range. A nested call made from inside that confirm takes the stock path.
        /// </summary>
        /// <returns>
        /// True when the browser's confirm went on to connect, false to go straight to the original
        /// connect.
        /// </returns>
        public static bool Connect(object server)
        {
            if (_inside)
            {
                _entered = true;
                return false;
            }
            if (server == null || !Now())
                return false;
            try
            {
                if (_testProfile || !AboveRange(server))
                    return false;
                _inside = true;
                _entered = false;
                try
                {
                    _confirm.Invoke(null, new[] { server });
                }
                finally
                {
                    _inside = false;
                }
                return _entered;
            }
            catch (Exception ex)
            {
                Warn(ex);
                return false;
            }
        }

        /// <summary>
        /// A level-range refusal from the server withdraws the perk for the session. A successful
        /// moderator event restores it.
        /// </summary>
        public static void OnEvent(int code, Hashtable data)
        {
            if (data == null || (code != RoomError && code != ModeratorFlag))
                return;
            try
            {
                if (code == RoomError)
                {
                    object returnCode = Key(data, 1);
                    object debug = Key(data, 3);
                    if ((returnCode is short || returnCode is int) && Convert.ToInt32(returnCode) == ErrCap
                        && (ErrAbove.Equals(debug) || ErrBelow.Equals(debug)))
                    {
                        _refused = true;
                        _frame = -1;
                    }
                }
                else if (Key(data, 1) is bool && (bool)Key(data, 1))
                {
                    _refused = false;
                    _frame = -1;
                }
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }

        // The server's error code and the debug texts of a level-range refusal.
        private const int ErrCap = -21;
        private const string ErrAbove = "realm-level-above";
        private const string ErrBelow = "realm-level-below";

        private static object Key(Hashtable data, int key)
        {
            // codes may be keyed as bytes or as ints
            if (data.ContainsKey((byte)key))
                return data[(byte)key];
            return data.ContainsKey(key) ? data[key] : null;
        }

        private static bool AboveRange(object server)
        {
            MethodInfo max = server.GetType().GetMethod("get_LevelMax", Member);
            if (max == null)
                return false;
            int mine = Convert.ToInt32(max.Invoke(server, null));
            return mine >= 0 && Convert.ToInt32(_level.Invoke(null, null)) > mine;
        }

        private static bool Now()
        {
            if (_frame == Time.frameCount)
                return _now;
            _frame = Time.frameCount;
            _now = false;
            if (_refused)
                return false; // refused by the server this session
            try
            {
                if (!Bind())
                    return false;
                object account = _permission.Invoke(null, null);
                _now = account != null && (bool)_kick.Invoke(account, null);
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
            return _now;
        }

        private static bool Bind()
        {
            if (_ready)
                return true;
            if (_gaveUp || Time.realtimeSinceStartup < _retryAt)
                return false;
            _retryAt = Time.realtimeSinceStartup + 2f;

            Type browser = Game.Foreign("DaldaRix.Runtime", BrowserAssembly);
            if (browser == null)
                return false; // not loaded yet, tried again in a moment
            Type account = Game.Find(AccountType);
            Type rule = Game.Find(RuleType);
            if (account != null && rule != null)
            {
                _permission = account.GetMethod("get_Permission", Static);
                _level = account.GetMethod("get_Level", Static);
                _kick = rule.GetMethod("get_Kick", Member);
            }
            _confirm = browser.GetMethod("ConfirmServerConnect", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(object) }, null);
            FieldInfo marker = browser.GetField("TestProfile", Static);
            _testProfile = marker != null
                ? Convert.ToBoolean(marker.GetValue(null))
                : browser.GetMethod("TesterBeforeConnect", Static) != null;

            _ready = _permission != null && _level != null && _kick != null
                && _kick.ReturnType == typeof(bool) && _confirm != null;
            if (!_ready) // decided once
            {
                _gaveUp = true;
                Debug.LogWarning("[CCNetcode] staff: a member of the account or the server browser not found, the level gates stay");
            }
            return _ready;
        }

        private static void Warn(Exception ex)
        {
            if (_logged)
                return;
            _logged = true;
            Exception real = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            Debug.LogWarning("[CCNetcode] staff: " + real.GetType().Name + ": " + real.Message);
        }
    }
}

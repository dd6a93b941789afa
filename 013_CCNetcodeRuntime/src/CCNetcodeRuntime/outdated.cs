/*
 * Drives the client-outdated notice as a four-state machine: Idle, Battle (plaque over a running
 * battle), Hq (plaque in the lobby) and Bar (a band in the menu). Notice accepts a server message
 * whose reason starts with "client-outdated", stores its text, captures the current server object
 * and opens a 120-second latch. While that latch holds on the same server object, BlocksJoin
 * refuses entry to battles. Draw runs the plaque in Battle and Hq, and its buttons either relaunch
 * the game through a launcher or drop to Bar. Tick moves Battle to Hq once the battle ends, and
 * OnBattleScene clears Bar or Hq when the same server lets the client into a battle anyway.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Outdated
    {
        private const string ReasonPrefix = "client-outdated";
        private const string LobbyReason = "client-outdated-lobby";
        /// <summary>
        /// The latch counts real time from the most recent accepted notice. A lobby notice kept as
        /// the bar also renews it.
        /// </summary>
        private const float LatchSeconds = 120f;
        private const int MaxText = 400;
        private const int Idle = 0;
        private const int Battle = 1;
        private const int Hq = 2;
        private const int Bar = 3;
        private const string Title = "Нужно обновить клиент";
        private const string BarText = "Нужно обновить клиент: вход в бой закрыт до обновления.";
        private const string NoLauncherText = "Лаунчер не найден. Закройте игру и запустите лаунчер: он обновит клиент сам.";
        private const string Restart = "Перезапустить и обновить";
        private const string CloseGame = "Закрыть игру";
        /// <summary>
        /// _state holds one of Idle, Battle, Hq or Bar and indexes the names in Report, so the four
        /// values must stay 0 to 3.
        /// </summary>
        private static int _state;
        private static float _until;
        private static float _shownAt;
        /// <summary>
        /// _noLauncher and _barBroken are never cleared. Once set, the texts switch to quitting and
        /// the bar stays hidden for the session.
        /// </summary>
        private static bool _noLauncher;
        private static bool _barBroken;
        private static int _told;
        private static int _blocked;
        /// <summary>
        /// _server is the object read through Server() when the notice came; an object that differs
        /// from it later ends the latch and hides the bar.
        /// </summary>
        private static object _server;
        private static FieldInfo _serverField;
        private static bool _serverBound;

        public static bool Holding
        {
            get { return _state == Battle; }
        }

        public static bool Busy
        {
            get { return _state == Battle || _state == Hq; }
        }

        public static bool Notice(int code, Hashtable data)
        {
            try
            {
                // The reason is read from key 3 and the body text from key 2, both as byte keys. A
                // missing key or a non-string value gives null, and a null reason rejects the
                // message.
                string reason = data != null && data.ContainsKey((byte)3) ? data[(byte)3] as string : null;
                if (reason == null || !reason.StartsWith(ReasonPrefix, StringComparison.Ordinal)) return false;
                string text = data.ContainsKey((byte)2) ? data[(byte)2] as string : null;
                bool battle = Kick.InBattle();
                // Outside a battle, the notice is handled only if Loadout.Release() returns true.
                // A false return passes the message back to the caller untouched.
                if (!battle && !Loadout.Release()) return false;
                _text = Tidy(text);
                _server = Server();
                _until = Time.realtimeSinceStartup + LatchSeconds;
                _told++;
                // The reason is cut to 48 characters before it goes into the logs and into _last.
                string why = reason.Length > 48 ? reason.Substring(0, 48) : reason;
                // A repeated lobby notice while a working bar is showing keeps the bar instead of
                // raising the plaque again. The text, server and latch were already refreshed
                // above.
                if (!battle && _state == Bar && !_barBroken && reason.StartsWith(LobbyReason, StringComparison.Ordinal))
                {
                    _last = why + ", bar kept";
                    Debug.LogWarning("[CCNetcode] outdated: " + _last);
                    return true;
                }
                Show(battle ? Battle : Hq, why);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] outdated: notice not read, the game's own window stays: " + ex.Message);
                return false;
            }
        }

        public static bool BlocksJoin()
        {
            if (_state == Idle) return false;
            // Joins pass again after 120 seconds, or once Server() returns a different object.
            // When both values are null, they compare equal and the block stays in force.
            if (Time.realtimeSinceStartup > _until || !ReferenceEquals(Server(), _server)) return false;
            _blocked++;
            // A blocked join raises the lobby plaque from Bar or Battle. If the lobby plaque is
            // already up, it is left as it is.
            if (_state != Hq) Show(Hq, "join attempt");
            return true;
        }

        public static void OnBattleScene()
        {
            try
            {
                // Battle state is left alone, because that plaque belongs to the battle that was
                // already running when the notice came.
                if ((_state != Bar && _state != Hq) || !ReferenceEquals(Server(), _server)) return;
                _state = Idle;
                _until = 0f;
                _last = "let into a battle";
                Debug.LogWarning("[CCNetcode] outdated: the server let this build into a battle, the plaque and the bar are gone");
            }
            catch (Exception)
            {
            }
        }

        private static string Tidy(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            text = text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            // Line breaks and tabs become spaces, and the result is cut to 400 characters, so a
            // long server message cannot overflow the plaque.
            return text.Length <= MaxText ? text : text.Substring(0, MaxText);
        }

        private static object Server()
        {
            try
            {
                if (!_serverBound)
                {
                    _serverBound = true;
                    Type type = Game.Find("kx");
                    // The lookup runs once. If the type or field is missing, every later call
                    // returns null, and a null server keeps the bar visible.
                    _serverField = type == null ? null : type.GetField("crj", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                }
                return _serverField == null ? null : _serverField.GetValue(null);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Show(int state, string why)
        {
            // The shown time is restamped only when the plaque was not already up, so switching
            // from Battle to Hq keeps the original timestamp passed to View.ShownAt.
            if (_state != Battle && _state != Hq) _shownAt = Time.realtimeSinceStartup;
            _state = state;
            _last = why;
            Plaque.EnsureHost();
            Debug.LogWarning("[CCNetcode] outdated: " + why + (state == Battle ? " (battle)" : " (lobby)"));
        }

        public static void Tick()
        {
            try
            {
                // Once the battle ends, a battle plaque that is still open becomes the lobby
                // plaque.
                if (_state == Battle && !Kick.InBattle()) _state = Hq;
            }
            catch (Exception)
            {
            }
        }

        public static void Draw()
        {
            if (_state != Battle && _state != Hq) return;
            try
            {
                bool battle = _state == Battle;
                View.Title = Title;
                string body = _text.Length > 0 ? _text : "Вышло обновление клиента.";
                if (_noLauncher)
                    body += "\n\n" + NoLauncherText;
                else if (battle)
                    body += "\n\nРаунд доигран. Следующий бой доступен только на новой версии: перезапустите игру, лаунчер обновит её сам.";
                else
                    body += "\n\nВ штабе можно остаться, но вход в бой закрыт до обновления.";
                View.Body = body;
                View.Primary = _noLauncher ? CloseGame : Restart;
                View.Secondary = battle ? "В штаб" : "Позже";
                View.Backdrop = battle ? 0.7f : 0.55f;
                View.ShownAt = _shownAt;
                // A return of 1 means the primary button and 2 the secondary one; any other value
                // leaves the state as it is.
                int pressed = Plaque.Draw(View);
                if (pressed == 1)
                {
                    if (_noLauncher) Application.Quit();
                    else Relaunch();
                }
                else if (pressed == 2)
                {
                    // The secondary button dismisses the plaque to the bar. From a battle, it also
                    // leaves for the menu.
                    _state = Bar;
                    if (battle) Kick.ExitToMenu();
                }
            }
            catch (Exception ex)
            {
                bool battle = _state == Battle;
                // If drawing fails, the state falls back to the bar so the player is not left in a
                // battle behind a broken plaque. The exit is still attempted, and its own failure
                // is ignored.
                _state = Bar;
                Debug.LogWarning("[CCNetcode] outdated: the plaque could not be drawn: " + ex.Message);
                try
                {
                    if (battle) Kick.ExitToMenu();
                }
                catch (Exception)
                {
                }
            }
        }

        public static void MenuBarInput()
        {
            try
            {
                // Relay handles input first; when it reports the input as taken, the band ignores
                // it.
                if (Relay.MenuBarInput()) return;
                if (!BarUp() || !Plaque.BandInput(Band)) return;
                if (_noLauncher) Application.Quit();
                else Relaunch();
            }
            catch (Exception ex)
            {
                BarBroken(ex);
            }
        }

        public static void MenuBar()
        {
            try
            {
                if (Relay.MenuBar()) return;
                if (BarUp()) Plaque.DrawBand(Band);
            }
            catch (Exception ex)
            {
                BarBroken(ex);
            }
        }

        private static bool BarUp()
        {
            if (_state != Bar || _barBroken) return false;
            object server = Server();
            // A different live server hides the bar, while a null server leaves it shown.
            if (server != null && !ReferenceEquals(server, _server)) return false;
            Band.Text = _noLauncher ? NoLauncherText : BarText;
            Band.Button = _noLauncher ? CloseGame : Restart;
            return true;
        }

        private static void BarBroken(Exception ex)
        {
            _barBroken = true;
            Debug.LogWarning("[CCNetcode] outdated: the bar could not be drawn: " + ex.Message);
        }

        private static void Relaunch()
        {
            try
            {
                string gameDir = Path.GetDirectoryName(Application.dataPath);
                string root = string.IsNullOrEmpty(gameDir) ? null : Path.GetDirectoryName(gameDir);
                // The game folder must be named "Game", and the launcher is looked for one level
                // above it: for <root>/Game/<name>_Data, root is <root>. Any other layout sets
                // root to null, which counts as no launcher.
                if (!string.Equals(Path.GetFileName(gameDir), "Game", StringComparison.OrdinalIgnoreCase)) root = null;
                string launcher = null;
                if (!string.IsNullOrEmpty(root))
                {
                    string[] names = { "ContraCityLauncher.Test.exe", "ContraCityLauncher.exe" };
                    // The first file name is tried before the second, and the loop stops at the
                    // first one that exists.
                    for (int i = 0; i < names.Length && launcher == null; i++)
                    {
                        string path = Path.Combine(root, names[i]);
                        if (File.Exists(path)) launcher = path;
                    }
                }
                if (launcher == null)
                {
                    // From here on, the plaque and bar offer only to close the game, telling the
                    // player to start the launcher by hand.
                    _noLauncher = true;
                    Debug.LogWarning("[CCNetcode] outdated: no launcher beside the game");
                    return;
                }
                System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
                start.FileName = launcher;
                start.WorkingDirectory = root;
                start.UseShellExecute = false;
                System.Diagnostics.Process.Start(start);
                Debug.LogWarning("[CCNetcode] outdated: launcher woken, leaving the game");
                // The game quits only after the launcher process has started. A failure to start
                // falls into the catch below and leaves the game running.
                Application.Quit();
            }
            catch (Exception ex)
            {
                _noLauncher = true;
                Debug.LogWarning("[CCNetcode] outdated: the launcher did not start: " + ex.Message);
            }
        }

        public static string Report()
        {
            string[] states = { "idle", "battle", "lobby", "bar" };
            float left = _until - Time.realtimeSinceStartup;
            return "outdated: state=" + states[_state]
                + " told=" + _told
                + " joins_blocked=" + _blocked
                + " latch_left_s=" + (_state == Idle || left < 0f ? 0 : (int)left)
                + (_barBroken ? " bar=BROKEN" : "")
                + " last=\"" + _last + "\"";
        }

        private static string _text = "";
        private static string _last = "";
        private static readonly PlaqueView View = new PlaqueView();
        private static readonly BandView Band = new BandView();
    }
}

using UnityEngine;

namespace CCNetcodeRuntime
{
    // Which look the game wears: the settings' "theme" (halloween or classic),
    // unknown while it says neither. The last known look is kept per build
    // target, so the first loading window, drawn before anything is read, wears
    // the look the game had last time. Version counts the switches.
    public static class GameTheme
    {
        public static int Version;

        private static string _seen;
        private static int _state = -1;

        public static bool Known { get { Read(); return _state >= 0; } }

        public static bool Halloween { get { Read(); return _state == 1; } }

        public static bool LoadingHalloween { get { return _state >= 0 ? _state == 1 : PlayerPrefs.GetInt(Key, 0) == 1; } }

        private static string Key { get { return "cc.last_theme_" + RelayList.BuildTarget(); } }

        private static void Read()
        {
            if (ReferenceEquals(_seen, Config.Theme)) return;
            _seen = Config.Theme;
            string word = _seen.Trim().ToLowerInvariant();
            int state = word == "halloween" ? 1 : word == "classic" ? 0 : -1;
            if (state == _state) return;
            _state = state;
            Version++;
            if (state < 0) return;
            PlayerPrefs.SetInt(Key, state);
            PlayerPrefs.Save();
            HqBackground.OnTheme(state == 1);
        }
    }
}

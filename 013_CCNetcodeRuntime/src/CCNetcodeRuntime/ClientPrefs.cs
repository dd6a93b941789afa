using UnityEngine;

namespace CCNetcodeRuntime
{
    // The player's own switches of this runtime, kept in PlayerPrefs under the
    // keys SettingsLook keeps through the game's DeleteAll.
    public static class ClientPrefs
    {
        public static bool ClassicSounds
        {
            get { return PlayerPrefs.GetInt("cc.classic_sounds", 0) != 0; }
            set { Put("cc.classic_sounds", value); }
        }

        public static bool ChatFilterOff
        {
            get { return PlayerPrefs.GetInt("cc.chat_filter_off", 0) != 0; }
            set { Put("cc.chat_filter_off", value); }
        }

        public static bool KillFxOff
        {
            get { return PlayerPrefs.GetInt("cc.kill_fx_off", 0) != 0; }
            set { Put("cc.kill_fx_off", value); }
        }

        private static void Put(string key, bool on)
        {
            PlayerPrefs.SetInt(key, on ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}

/*
 * Caches a PlayerPrefs integer read and throttles a held talk button with Unity's real-time clock,
 * and builds the path of a voice settings file under the local application data folder. Awaiting
 * and SetInt share one cached key and value; MicSkip and MicWoke share the idle flag.
 */
using System;
using System.IO;
using UnityEngine;

namespace CCVoice
{
    internal static class VoicePrefs
    {
        private const float AwaitingEvery = 0.1f;
        private const float MicPollEvery = 0.01f;  // ~100 Hz held-button poll

        private static string _awaitingKey;
        private static int _awaitingValue;
        /// <summary>
        /// Starts at -1 so the first call always reads from PlayerPrefs.
        /// </summary>
        private static float _awaitingNext = -1f;
        private static string _mirror;
        private static float _micNext;
        private static bool _micIdle = true;

        // A cached zero for the same key is reused until the poll interval elapses.
        public static int Awaiting(string key, int fallback)
        {
            float now = Time.realtimeSinceStartup;
            // Only a zero is served from the cache; non-zero values are read again on every call.
            // If a key reads 0 at time 5.00, calls for it before 5.10 return 0 without reading.
            if (_awaitingValue == 0 && now < _awaitingNext
                && string.Equals(_awaitingKey, key, StringComparison.Ordinal))
            {
                return 0;
            }
            _awaitingKey = key;
            _awaitingValue = PlayerPrefs.GetInt(key, fallback);
            _awaitingNext = now + AwaitingEvery;
            return _awaitingValue;
        }

        public static void SetInt(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
            // The cache is refreshed only for the key it already holds, so a written value
            // replaces a cached zero at once.
            if (!string.Equals(_awaitingKey, key, StringComparison.Ordinal))
            {
                return;
            }
            _awaitingValue = value;
            _awaitingNext = Time.realtimeSinceStartup + AwaitingEvery;
        }

        // Returns false at most once per poll interval while talking; true otherwise.
        public static bool MicSkip(bool talking)
        {
            if (!talking)
            {
                _micIdle = true;
                return true;
            }
            float now = Time.realtimeSinceStartup;
            // The interval applies only after MicWoke has cleared the idle flag; until then every
            // talking call returns false.
            if (!_micIdle && now < _micNext)
            {
                return true;
            }
            _micNext = now + MicPollEvery;
            return false;
        }

        // True once on the first call after an idle stretch.
        public static bool MicWoke()
        {
            if (!_micIdle)
            {
                return false;
            }
            _micIdle = false;
            return true;
        }

        public static int Synced(int read, int position)
        {
            // A negative position falls back to the read value: (120, -1) gives 120, (120, 64)
            // gives 64.
            if (position < 0)
            {
                return read;
            }
            return position;
        }

        public static string MirrorPath()
        {
            // The path is built once and kept in _mirror for later calls.
            return _mirror ?? (_mirror = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contra City"),
                "cc_voice_settings.ini"));
        }
    }
}

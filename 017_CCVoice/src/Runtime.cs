/*
 * Starts and stops a single persistent GameObject that hosts the voice client and the Tab cursor
 * controller, and keeps the voice options: enabled flag, output volume and push-to-talk key.
 * Options live both in PlayerPrefs and in a small key=value mirror file, and values found in the
 * mirror file override PlayerPrefs whenever they are read. Property reads reload from both stores
 * at most once per second of real time. Mirror reads of volume and key are cached for the same
 * length of time. Saving writes PlayerPrefs out to the mirror file and clears the loaded flag, so
 * the next property read picks up the new values.
 */
using System;
using UnityEngine;

namespace CCVoice
{
    public static class Runtime
    {
        /// <summary>
        /// Guards Ensure so a second call does not create another root. The flag is cleared only by
        /// Stop.
        /// </summary>
        private static bool started;
        private static GameObject root;

        public static void Ensure()
        {
            if (started)
                return;
            started = true;

            root = new GameObject("CCVoice.Runtime");
            // Keeps the host object alive across scene loads, so voice and cursor handling persist
            // until Stop.
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.AddComponent<VoiceClient>();
            root.AddComponent<TabCursorController>();
        }

        public static void Stop()
        {
            // Cleared before the destroy so that a later Ensure builds a fresh root, even if Unity
            // has not yet finished destroying the old one.
            started = false;
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
                root = null;
            }
        }

        /// <summary>
        /// Mirror values are copied into PlayerPrefs first, so if a key is captured here, the save
        /// that follows writes those synced values back out together with the new key.
        /// </summary>
        public static void CaptureOptionsInput()
        {
            VoiceRuntimeSettings.SyncOptionsFromMirror();
            VoiceRuntimeSettings.CaptureMicrophoneKeyIfWaiting();
        }

        public static void SaveOptionsFromPlayerPrefs()
        {
            VoiceRuntimeSettings.SaveOptionsFromPlayerPrefs();
        }
    }

    internal static class VoiceRuntimeSettings
    {
        private const string EnabledKey = "cc.voice.enabled";
        private const string VolumeKey = "cc.voice.volume";
        private const string MicrophoneKey = "cc.voice.microphone";
        private const string AwaitingKey = "cc.voice.awaiting";
        private const string MirrorFileName = "cc_voice_settings.ini";

        private static bool loaded;
        private static bool enabled = true;
        private static float volume = 1f;
        private static KeyCode microphone = KeyCode.V;
        /// <summary>
        /// Lazily filled copy of every KeyCode value, so the capture loop does not allocate an enum
        /// array each frame.
        /// </summary>
        private static KeyCode[] keyCodes;
        private static int? mirroredEnabledCache;
        private static float? mirroredVolumeCache;
        private static int? mirroredKeyCache;
        /// <summary>
        /// End of the caching window for the mirror volume and key values. It is advanced only by
        /// the key reader and by a save.
        /// </summary>
        private static float nextMirrorReadAt;
        /// <summary>
        /// End of the one-second window during which the properties return the values already
        /// loaded.
        /// </summary>
        private static float nextRefreshAt;

        public static bool Enabled
        {
            get
            {
                Refresh();
                return enabled;
            }
        }

        public static float OutputVolume
        {
            get
            {
                Refresh();
                // Clamped again on read, so the volume stays within 0 to 1 even if it was set
                // elsewhere.
                return Mathf.Clamp01(volume);
            }
        }

        public static KeyCode MicrophoneKeyCode
        {
            get
            {
                Refresh();
                return microphone;
            }
        }

        private static void Refresh()
        {
            // For example, a refresh at 10.0 seconds sets the next refresh to 11.0, so reads at
            // 10.5 return the stored values without touching PlayerPrefs or the file. After a save
            // clears loaded, the next read reloads at once.
            if (loaded && Time.realtimeSinceStartup < nextRefreshAt)
                return;

            loaded = true;
            nextRefreshAt = Time.realtimeSinceStartup + 1f;
            // PlayerPrefs gives the base values, defaulting to enabled, full volume and V. Any
            // mirror value that is found then replaces them.
            enabled = PlayerPrefs.GetInt(EnabledKey, 1) != 0;
            volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, 1f));
            var key = PlayerPrefs.GetInt(MicrophoneKey, (int)KeyCode.V);
            int mirroredEnabled;
            if (TryReadMirroredEnabled(out mirroredEnabled))
                enabled = mirroredEnabled != 0;
            float mirroredVolume;
            if (TryReadMirroredVolume(out mirroredVolume))
                volume = Mathf.Clamp01(mirroredVolume);
            int mirroredKey;
            if (TryReadMirroredMicrophoneKey(out mirroredKey))
                key = mirroredKey;
            // A stored number that is not a defined KeyCode falls back to V, so microphone always
            // holds a real key.
            if (!Enum.IsDefined(typeof(KeyCode), key))
                key = (int)KeyCode.V;
            microphone = (KeyCode)key;
        }

        /// <summary>
        /// Copies every mirror value that is present and valid into PlayerPrefs, and leaves missing
        /// or unparsable entries unchanged.
        /// </summary>
        public static void SyncOptionsFromMirror()
        {
            int mirroredEnabled;
            if (TryReadMirroredEnabled(out mirroredEnabled))
                PlayerPrefs.SetInt(EnabledKey, mirroredEnabled == 0 ? 0 : 1);

            float mirroredVolume;
            if (TryReadMirroredVolume(out mirroredVolume))
                PlayerPrefs.SetFloat(VolumeKey, Mathf.Clamp01(mirroredVolume));

            int mirroredKey;
            if (TryReadMirroredMicrophoneKey(out mirroredKey))
                PlayerPrefs.SetInt(MicrophoneKey, mirroredKey);
        }

        public static void SaveOptionsFromPlayerPrefs()
        {
            var savedEnabled = PlayerPrefs.GetInt(EnabledKey, 1) == 0 ? 0 : 1;
            var savedVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, 1f));
            var savedKey = PlayerPrefs.GetInt(MicrophoneKey, (int)KeyCode.V);
            // Undefined keys, and keys at or above 323, are replaced by V. The capture loop and
            // the mirror key reader use the same bound.
            if (!Enum.IsDefined(typeof(KeyCode), savedKey) || savedKey >= 323)
                savedKey = (int)KeyCode.V;
            SaveMirroredOptions(savedEnabled, savedVolume, savedKey);
            PlayerPrefs.Save();
            // Forces the next Enabled, OutputVolume or MicrophoneKeyCode read to reload instead of
            // serving the old values.
            loaded = false;
        }

        public static void CaptureMicrophoneKeyIfWaiting()
        {
            // Key capture runs only while the awaiting flag is nonzero.
            if (VoicePrefs.Awaiting(AwaitingKey, 0) == 0)
                return;

            // Escape cancels the rebinding and clears the flag without changing the stored key.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                VoicePrefs.SetInt(AwaitingKey, 0);
                PlayerPrefs.Save();
                return;
            }

            if (keyCodes == null)
                keyCodes = (KeyCode[])Enum.GetValues(typeof(KeyCode));

            for (var i = 0; i < keyCodes.Length; i++)
            {
                var key = keyCodes[i];
                // None and values at or above 323 are never bound, so only keys within that range
                // can become the push-to-talk key.
                if (key == KeyCode.None || (int)key >= 323)
                    continue;
                // Only the first key in enum order that goes down this frame is taken, because the
                // loop breaks on a match.
                if (Input.GetKeyDown(key))
                {
                    PlayerPrefs.SetInt(MicrophoneKey, (int)key);
                    VoicePrefs.SetInt(AwaitingKey, 0);
                    // Writes the new key to the mirror file too, because Refresh lets mirror
                    // values override PlayerPrefs and would otherwise bring back the old key.
                    SaveOptionsFromPlayerPrefs();
                    PlayerPrefs.Save();
                    loaded = false;
                    microphone = key;
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike volume and key, this read is not cached and opens the file on every call. The
        /// value is normalized so any nonzero number means enabled.
        /// </summary>
        private static bool TryReadMirroredEnabled(out int savedEnabled)
        {
            savedEnabled = 1;
            int value;
            if (!TryReadMirroredInt("enabled", out value))
                return false;
            savedEnabled = value == 0 ? 0 : 1;
            mirroredEnabledCache = savedEnabled;
            return true;
        }

        private static bool TryReadMirroredVolume(out float savedVolume)
        {
            savedVolume = 1f;
            // Serves the cached value until the window ends. Refresh reads volume before the key,
            // so this window is the one set by the last key read or save.
            if (mirroredVolumeCache.HasValue && Time.realtimeSinceStartup < nextMirrorReadAt)
            {
                savedVolume = mirroredVolumeCache.Value;
                return true;
            }

            string raw;
            if (!TryReadMirroredValue("volume", out raw))
            {
                mirroredVolumeCache = null;
                return false;
            }
            float value;
            // Parsed with the invariant culture, to match the format SaveMirroredOptions writes
            // whatever the system locale.
            if (!float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                mirroredVolumeCache = null;
                return false;
            }
            savedVolume = Mathf.Clamp01(value);
            mirroredVolumeCache = savedVolume;
            return true;
        }

        private static bool TryReadMirroredMicrophoneKey(out int savedKey)
        {
            savedKey = (int)KeyCode.V;
            if (mirroredKeyCache.HasValue && Time.realtimeSinceStartup < nextMirrorReadAt)
            {
                savedKey = mirroredKeyCache.Value;
                return true;
            }

            // The window advances only once it has expired, so at 10.2 seconds a read sets it to
            // 11.2 and both volume and key reads reuse their caches until then.
            if (Time.realtimeSinceStartup >= nextMirrorReadAt)
                nextMirrorReadAt = Time.realtimeSinceStartup + 1f;
            int value;
            if (!TryReadMirroredInt("microphone", out value))
            {
                mirroredKeyCache = null;
                return false;
            }
            // Rejected keys also clear the cache, so the next call rereads the file instead of
            // serving an old value.
            if (!Enum.IsDefined(typeof(KeyCode), value) || value >= 323)
            {
                mirroredKeyCache = null;
                return false;
            }
            mirroredKeyCache = value;
            savedKey = value;
            return true;
        }

        private static bool TryReadMirroredInt(string key, out int value)
        {
            value = 0;
            string raw;
            if (!TryReadMirroredValue(key, out raw))
                return false;
            return int.TryParse(raw, out value);
        }

        /// <summary>
        /// Scans the whole file each call and returns the text after the first line that starts
        /// with "key=", ignoring case and surrounding whitespace. A missing file or any IO error
        /// returns false.
        /// </summary>
        private static bool TryReadMirroredValue(string key, out string value)
        {
            value = "";
            var path = GetMirrorPath();
            try
            {
                if (!System.IO.File.Exists(path))
                    return false;

                var prefix = key + "=";
                foreach (var line in System.IO.File.ReadAllLines(path))
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        value = trimmed.Substring(prefix.Length);
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Produces three lines such as "enabled=1", "volume=0.75" and a numeric microphone key.
        /// Volume keeps at most three decimals, so 0.12345 is written as "0.123". Any failure is
        /// swallowed and leaves the caches unchanged.
        /// </summary>
        private static void SaveMirroredOptions(int savedEnabled, float savedVolume, int savedKey)
        {
            try
            {
                var path = GetMirrorPath();
                var directory = System.IO.Path.GetDirectoryName(path);
                if (!System.IO.Directory.Exists(directory))
                    System.IO.Directory.CreateDirectory(directory);

                var contents =
                    "enabled=" + (savedEnabled != 0 ? "1" : "0") + Environment.NewLine +
                    "volume=" + Mathf.Clamp01(savedVolume).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine +
                    "microphone=" + savedKey + Environment.NewLine;
                System.IO.File.WriteAllText(path, contents);
                mirroredEnabledCache = savedEnabled == 0 ? 0 : 1;
                mirroredVolumeCache = Mathf.Clamp01(savedVolume);
                mirroredKeyCache = savedKey;
                // Restarts the cache window so reads in the next second return the values just
                // written without rereading the file.
                nextMirrorReadAt = Time.realtimeSinceStartup + 1f;
            }
            catch
            {
            }
        }

        private static string GetMirrorPath()
        {
            return VoicePrefs.MirrorPath();
        }
    }
}

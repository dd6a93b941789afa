/*
 * Stores and draws the voice chat options in immediate-mode GUI, and keeps a result-panel
 * countdown. VoiceOptions lazily loads the on/off flag, volume and push key from PlayerPrefs, lets
 * the Draw methods change them inside OnGUI, and writes all three back whenever one changes.
 * VoiceOptionStyles supplies the GUI styles, copying them from a skin found by reflection and
 * falling back to the current GUI skin. ResultPanelCountdown measures a ten-second window from
 * wall-clock milliseconds and reports it rounded up to whole seconds.
 */
using System;
using System.Reflection;
using System.Linq;
using UnityEngine;

namespace CCVoiceOptionsRuntime
{
    /// <summary>
    /// Every public member calls Load first, so the PlayerPrefs values are read once, on the first
    /// access, before any getter or Draw method uses the cached fields.
    /// </summary>
    public static class VoiceOptions
    {
        private const string EnabledKey = "cc.voice.enabled";
        private const string VolumeKey = "cc.voice.volume";
        private const string MicrophoneKey = "cc.voice.microphone";

        private static bool loaded;
        private static bool enabled;
        private static float volume;
        private static KeyCode microphone;
        /// <summary>
        /// True between a click on the key button and the next accepted key or mouse press; while
        /// set, DrawControlsBlock shows a prompt instead of the button.
        /// </summary>
        private static bool waitingForKey;

        public static bool Enabled
        {
            get
            {
                Load();
                return enabled;
            }
        }

        public static float Volume
        {
            get
            {
                Load();
                return volume;
            }
        }

        public static KeyCode Microphone
        {
            get
            {
                Load();
                return microphone;
            }
        }

        /// <summary>
        /// Must be called from OnGUI, since it uses GUILayout and runs once for each GUI event.
        /// </summary>
        public static void DrawAudioBlock()
        {
            Load();
            GUIStyle label = VoiceOptionStyles.Label;
            GUIStyle button = VoiceOptionStyles.Button;
            GUIStyle backgroundStyle = VoiceOptionStyles.ToggleBackground;
            GUILayout.Space(10f);
            int selected;
            bool selectedEnabled;
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, GUILayout.Height(43f));
            GUILayout.Label("VOICE CHAT", label, GUILayout.Width(121f), GUILayout.Height(29f));
            GUILayout.BeginHorizontal(GUIContent.none, backgroundStyle, GUILayout.Height(32f));
            // Index 0 is ON and index 1 is OFF, so the current flag picks the highlighted cell and
            // the returned index is mapped back to a bool below.
            selected = GUILayout.SelectionGrid(
                enabled ? 0 : 1,
                new string[] { "ON", "OFF" },
                2,
                button,
                GUILayout.Height(28f),
                GUILayout.MinWidth(91f));
            selectedEnabled = selected == 0;
            GUILayout.EndHorizontal();
            GUILayout.EndHorizontal();
            // Saves only on a real change, so the many layout and repaint passes don't write
            // PlayerPrefs every frame.
            if (selectedEnabled != enabled)
            {
                enabled = selectedEnabled;
                Save();
            }

            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, GUILayout.Height(43f));
            GUILayout.Label("VOICE VOLUME", label, GUILayout.Width(121f), GUILayout.Height(29f));
            // Shows the 0..1 volume as a rounded percentage, e.g. 0.456 becomes "46%".
            GUILayout.Label(Mathf.RoundToInt(volume * 100f) + "%", label, GUILayout.Width(46f), GUILayout.Height(29f));
            float nextVolume = GUILayout.HorizontalSlider(volume, 0f, 1f, GUILayout.Width(150f));
            GUILayout.EndHorizontal();
            // The 0.001 threshold keeps tiny float differences from triggering a save; the new
            // value is clamped before it is stored.
            if (Mathf.Abs(nextVolume - volume) > 0.001f)
            {
                volume = Mathf.Clamp01(nextVolume);
                Save();
            }
        }

        public static void DrawControlsBlock()
        {
            Load();
            GUIStyle label = VoiceOptionStyles.Label;
            GUIStyle button = VoiceOptionStyles.Button;
            GUILayout.Space(2f);
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, GUILayout.Height(28f));
            GUILayout.Space(50f);
            GUILayout.Label("VOICE KEY", label, GUILayout.Width(120f));
            // CaptureKey reads Event.current, so it has to run inside this OnGUI pass while the
            // prompt is visible.
            if (waitingForKey)
            {
                GUILayout.Label("PRESS KEY", button, GUILayout.Width(150f), GUILayout.Height(22f));
                CaptureKey();
            }
            else if (GUILayout.Button(DisplayKey(microphone), button, GUILayout.Width(150f), GUILayout.Height(22f)))
            {
                waitingForKey = true;
            }
            GUILayout.EndHorizontal();
        }

        public static void DrawBattleIndicator()
        {
        }

        /// <summary>
        /// Defaults are voice on, full volume and the V key. A stored key number that is not a
        /// defined KeyCode value is replaced with V, so Microphone always returns a named key.
        /// </summary>
        private static void Load()
        {
            if (loaded)
            {
                return;
            }
            loaded = true;
            enabled = PlayerPrefs.GetInt(EnabledKey, 1) != 0;
            volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, 1f));
            int value = PlayerPrefs.GetInt(MicrophoneKey, (int)KeyCode.V);
            if (!Enum.IsDefined(typeof(KeyCode), value))
            {
                value = (int)KeyCode.V;
            }
            microphone = (KeyCode)value;
        }

        /// <summary>
        /// Writes all three settings together and flushes them to disk, whichever one changed.
        /// </summary>
        private static void Save()
        {
            PlayerPrefs.SetInt(EnabledKey, enabled ? 1 : 0);
            PlayerPrefs.SetFloat(VolumeKey, volume);
            PlayerPrefs.SetInt(MicrophoneKey, (int)microphone);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// A key press with KeyCode.None is ignored but still ends this event's handling, so
        /// capture stays active until a real key arrives. Left, right and middle mouse buttons map
        /// to Mouse0 to Mouse2; any other button leaves capture waiting. Use() consumes the
        /// accepted event so other GUI controls don't also react to it.
        /// </summary>
        private static void CaptureKey()
        {
            Event current = Event.current;
            if (current == null)
            {
                return;
            }
            if (current.isKey && current.type == EventType.KeyDown)
            {
                if (current.keyCode != KeyCode.None)
                {
                    microphone = current.keyCode;
                    waitingForKey = false;
                    Save();
                    current.Use();
                }
                return;
            }
            if (current.isMouse && current.type == EventType.MouseDown)
            {
                if (current.button == 0)
                {
                    microphone = KeyCode.Mouse0;
                }
                else if (current.button == 1)
                {
                    microphone = KeyCode.Mouse1;
                }
                else if (current.button == 2)
                {
                    microphone = KeyCode.Mouse2;
                }
                else
                {
                    return;
                }
                waitingForKey = false;
                Save();
                current.Use();
            }
        }

        private static string DisplayKey(KeyCode key)
        {
            if (key == KeyCode.Mouse0)
            {
                return "Mouse0";
            }
            if (key == KeyCode.Mouse1)
            {
                return "Mouse1";
            }
            if (key == KeyCode.Mouse2)
            {
                return "Mouse2";
            }
            return key.ToString();
        }
    }

    /// <summary>
    /// Each style is built once, on first access, and then reused; the getters fall back to the
    /// current skin's styles if the cached style is null.
    /// </summary>
    internal static class VoiceOptionStyles
    {
        private static bool loaded;
        private static GUIStyle label;
        private static GUIStyle button;
        private static GUIStyle toggleBackground;

        public static GUIStyle Label
        {
            get
            {
                Load();
                return label ?? GUI.skin.label;
            }
        }

        public static GUIStyle Button
        {
            get
            {
                Load();
                return button ?? GUI.skin.button;
            }
        }

        public static GUIStyle ToggleBackground
        {
            get
            {
                Load();
                return toggleBackground ?? GUIStyle.none;
            }
        }

        private static void Load()
        {
            if (loaded)
            {
                return;
            }
            loaded = true;
            // The third argument is both the source used when no skin is found and the style
            // copied if the found skin lacks the requested member.
            label = CloneSkinStyle("get_Text", "label", GUI.skin.label);
            button = CloneSkinStyle("get_Button", "button", GUI.skin.button);
            toggleBackground = CloneSkinStyle("get_Backgound", "box", GUIStyle.none);
            // The alignment and clipping are set on the copies, so the skins they came from are
            // not altered.
            if (label != null)
            {
                label.alignment = TextAnchor.MiddleLeft;
                label.clipping = TextClipping.Clip;
            }
            if (button != null)
            {
                button.alignment = TextAnchor.MiddleCenter;
                button.clipping = TextClipping.Clip;
            }
        }

        /// <summary>
        /// Looks up the named type, calls the public static parameterless method named by
        /// getterName, and takes the label, button or box style from the GUISkin it returns. A
        /// missing type, method or skin, a null style, or any exception yields a copy of fallback
        /// instead.
        /// </summary>
        private static GUIStyle CloneSkinStyle(string getterName, string fallbackProperty, GUIStyle fallback)
        {
            try
            {
                Type constants = FindType("ep");
                if (constants == null)
                {
                    return new GUIStyle(fallback);
                }
                MethodInfo getter = constants.GetMethod(getterName, BindingFlags.Static | BindingFlags.Public);
                if (getter == null)
                {
                    return new GUIStyle(fallback);
                }
                GUISkin skin = getter.Invoke(null, null) as GUISkin;
                if (skin == null)
                {
                    return new GUIStyle(fallback);
                }
                GUIStyle source = fallback;
                if (fallbackProperty == "label")
                {
                    source = skin.label;
                }
                else if (fallbackProperty == "button")
                {
                    source = skin.button;
                }
                else if (fallbackProperty == "box")
                {
                    source = skin.box;
                }
                return source == null ? new GUIStyle(fallback) : new GUIStyle(source);
            }
            catch
            {
                return new GUIStyle(fallback);
            }
        }

        /// <summary>
        /// Type.GetType with a bare name only searches the calling assembly and mscorlib, so every
        /// loaded assembly is then tried in order and the first match is returned.
        /// </summary>
        private static Type FindType(string typeName)
        {
            Type type = Type.GetType(typeName);
            if (type != null)
            {
                return type;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// startedMs of -1 means no countdown is running; the first query after Reset starts one.
    /// </summary>
    public static class ResultPanelCountdown
    {
        private const long DurationMs = 10000L;
        private static long startedMs = -1L;

        public static void MarkTimeOver()
        {
            startedMs = NowMs();
        }

        public static void Reset()
        {
            startedMs = -1L;
        }

        public static long GetMillisecondsLeft()
        {
            long now = NowMs();
            // Restarts the window when none has started or the clock has gone back by more than a
            // second; a smaller step back leaves remainingMs above the duration, which the cap
            // below handles.
            if (startedMs <= 0L || now < startedMs - 1000L)
            {
                startedMs = now;
            }
            long remainingMs = startedMs + DurationMs - now;
            if (remainingMs < 0L)
            {
                return 0L;
            }
            if (remainingMs > DurationMs)
            {
                return DurationMs;
            }
            // Rounds up to a whole second, e.g. 4200 ms left becomes (4200 + 999) / 1000 * 1000 =
            // 5000, so the display shows 5 until the last fraction is used up.
            return (remainingMs + 999L) / 1000L * 1000L;
        }

        public static int GetSecondsLeft()
        {
            // The value is already clamped and whole-second aligned, so this division is exact,
            // e.g. 5000 gives 5 and 0 gives 0.
            long valueMs = Math.Max(0L, Math.Min(DurationMs, GetMillisecondsLeft()));
            return (int)Math.Ceiling(valueMs / 1000.0);
        }

        private static long NowMs()
        {
            // Whole milliseconds since year 1 in UTC, so local time-zone and daylight-saving
            // changes don't move the countdown.
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        }
    }
}

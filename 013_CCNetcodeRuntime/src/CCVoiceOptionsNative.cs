/*
 * Draws the Audio block of the PREFS screen with immediate-mode GUILayout, reading and writing the
 * voice settings straight to PlayerPrefs on every draw. Before drawing, it asks a voice runtime
 * type, found by name, to capture options input. Afterwards it asks that type to load its options
 * from PlayerPrefs, so changes reach the runtime within the same draw. The key button only sets an
 * awaiting flag, and this block never clears that flag or records a key.
 */
using UnityEngine;

/// <summary>
/// Legacy-skin Audio block for PREFS.
/// </summary>
internal static class CCVoiceOptionsNative
{
    /// <summary>
    /// Looks up the type through Game.Foreign and invokes the named public static method with no
    /// arguments by reflection. If the type is not found, the call is skipped.
    /// </summary>
    private static void Voice(string name)
    {
        System.Type t = CCNetcodeRuntime.Game.Foreign("CCVoice.Runtime", "CCVoice.Runtime");
        if (t != null) t.GetMethod(name).Invoke(null, null);
    }

    public static void DrawAudioBlock()
    {
        Voice("CaptureOptionsInput");
        GUILayout.Space(4f);

        // Voice chat ON/OFF (stored in cc.voice.enabled)
        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Height(37f) });
        GUILayout.Label("VOICE CHAT", ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
        {
            CCNetcodeRuntime.LayoutOptions.Width(111f),
            CCNetcodeRuntime.LayoutOptions.Height(27f)
        });
        GUILayout.BeginHorizontal(GUIContent.none, ep.Backgound.GetStyle(扸.堗), new GUILayoutOption[]
        {
            CCNetcodeRuntime.LayoutOptions.Height(32f)
        });
        // The stored flag is 1 for enabled, but the grid shows "ON" at index 0, so the value is
        // inverted here and again when written back. Example: stored 1 gives index 0, "ON" is
        // highlighted, and 1 is written back.
        int voiceSelected = PlayerPrefs.GetInt("cc.voice.enabled", 1) != 0 ? 0 : 1;
        int voiceOff = GUILayout.SelectionGrid(voiceSelected, new string[]
        {
            "ON", "OFF"
        }, 2, ep.Button.GetStyle(扸.堗), new GUILayoutOption[]
        {
            CCNetcodeRuntime.LayoutOptions.Height(28f),
            CCNetcodeRuntime.LayoutOptions.MinWidth(91f)
        });
        // This write runs on every draw, not only when the selection changes.
        PlayerPrefs.SetInt("cc.voice.enabled", voiceOff == 0 ? 1 : 0);
        GUILayout.EndHorizontal();

        // Rebind microphone key
        GUILayout.Label("KEY", ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
        {
            CCNetcodeRuntime.LayoutOptions.Width(33f),
            CCNetcodeRuntime.LayoutOptions.Height(27f)
        });
        // While the flag is set, a plain "PRESS KEY" label replaces the button, so it cannot be
        // clicked again.
        bool awaiting = PlayerPrefs.GetInt("cc.voice.awaiting", 0) != 0;
        if (awaiting)
        {
            GUILayout.Label("PRESS KEY", ep.Button.GetStyle(扸.堗), new GUILayoutOption[]
            {
                CCNetcodeRuntime.LayoutOptions.Width(92f),
                CCNetcodeRuntime.LayoutOptions.Height(22f)
            });
        }
        else
        {
            // The key is stored as the integer value of a KeyCode; 118 is used when no key has
            // been saved.
            int mic = PlayerPrefs.GetInt("cc.voice.microphone", 118);
            if (GUILayout.Button(((KeyCode)mic).ToString(), ep.Button.GetStyle(扸.堗), new GUILayoutOption[]
            {
                CCNetcodeRuntime.LayoutOptions.Width(92f),
                CCNetcodeRuntime.LayoutOptions.Height(22f)
            }))
            {
                PlayerPrefs.SetInt("cc.voice.awaiting", 1);
            }
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(7f);

        GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, new GUILayoutOption[] { CCNetcodeRuntime.LayoutOptions.Height(37f) });
        GUILayout.Label("VOICE VOLUME", ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
        {
            CCNetcodeRuntime.LayoutOptions.Width(121f),
            CCNetcodeRuntime.LayoutOptions.Height(27f)
        });
        float vol = PlayerPrefs.GetFloat("cc.voice.volume", 1f);
        // Example: a saved volume of 0.456 gives 45.6, which rounds to a label of 46%.
        int volPct = Mathf.RoundToInt(vol * 100f);
        GUILayout.Label(volPct + "%", ep.Text.GetStyle(扸.妏), new GUILayoutOption[]
        {
            CCNetcodeRuntime.LayoutOptions.Width(44f),
            CCNetcodeRuntime.LayoutOptions.Height(27f)
        });
        // Rewritten on every draw. Once the user moves the slider, the stored value stays between
        // 0 and 1.
        PlayerPrefs.SetFloat("cc.voice.volume", GUILayout.HorizontalSlider(vol, 0f, 1f, new GUILayoutOption[]
        {
            CCNetcodeRuntime.LayoutOptions.Width(145f)
        }));
        GUILayout.EndHorizontal();

        // Persist PlayerPrefs to the voice runtime.
        Voice("SaveOptionsFromPlayerPrefs");
    }
}

/*
 * Shows a one-time aiming banner for five seconds after a left click made while not aiming. Update
 * finds the shot by reading a weapon object from ShotController's instance through reflection and
 * checking that its Type getter returns 10. It then sets the done flag, saves the preference and
 * sets showUntil, which OnGUI reads to draw and fade the banner. Exceptions during detection are
 * swallowed, so detection silently tries again on the next click.
 */
using System;
using System.Reflection;
using UnityEngine;

// Снайперская винтовка (тип 10) неточна без прицеливания. Один раз, при первом выстреле с бедра, показываем мягкую подсказку; после показа запоминаем в PlayerPrefs и больше не мешаем.
public class SniperHint : MonoBehaviour {
    /// <summary>
    /// The reflection lookups are cached in statics shared by all instances; typeMethod is resolved
    /// from the first weapon object's runtime type and reused afterwards.
    /// </summary>
    private static FieldInfo weaponField;
    private static MethodInfo typeMethod;
    private bool done;
    /// <summary>
    /// A negative value means no banner; float.MaxValue keeps the demo banner on screen
    /// indefinitely.
    /// </summary>
    private float showUntil = -1f;
    private GUIStyle text;

    void Start() {
        try { done = PlayerPrefs.GetInt("cc_sniper_hint", 0) == 1; } catch { }
        // The demo argument skips detection and pins the banner open.
        if (RecoveryBootstrap.Argument("-local-sniper-hint-demo", "") != "") { done = true; showUntil = float.MaxValue; }
    }

    void Update() {
        // Holding the right button counts as aiming, so those clicks are ignored, as are clicks
        // while zoomed.
        if (done || !Input.GetMouseButtonDown(0) || Input.GetMouseButton(1)) return;
        try {
            ShotController sc = ShotController.Instance;
            if (sc == null || sc.Zoom) return;
            if (weaponField == null) weaponField = typeof(ShotController).GetField("ko", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object w = weaponField != null ? weaponField.GetValue(sc) : null;
            if (w == null) return;
            if (typeMethod == null) typeMethod = w.GetType().GetMethod("get_Type", BindingFlags.Instance | BindingFlags.Public);
            if (typeMethod == null || Convert.ToInt32(typeMethod.Invoke(w, null)) != 10) return;
            done = true;
            showUntil = Time.realtimeSinceStartup + 5f;
            try { PlayerPrefs.SetInt("cc_sniper_hint", 1); PlayerPrefs.Save(); } catch { }
        } catch { }
    }

    void OnGUI() {
        if (showUntil < 0f || Time.realtimeSinceStartup > showUntil) return;
        if (text == null) {
            text = new GUIStyle();
            text.fontSize = 18;
            text.alignment = TextAnchor.MiddleCenter;
            text.wordWrap = true;
            text.normal.textColor = Color.white;
            text.font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
        }
        // The banner fades over its last 0.6 s: with 0.3 s left, alpha is 0.5; earlier it clamps
        // to 1.
        float alpha = showUntil == float.MaxValue ? 1f : Mathf.Clamp01((showUntil - Time.realtimeSinceStartup) / 0.6f);
        // The width is capped at 560 but shrinks to keep 20 px margins on narrow screens; the box
        // sits at 70% of the screen height.
        float w = Mathf.Min(560f, Screen.width - 40f), h = 64f;
        Rect r = new Rect((Screen.width - w) / 2f, Screen.height * 0.7f, w, h);
        // GUI.color is restored afterwards so later GUI drawing isn't tinted.
        Color prev = GUI.color;
        GUI.color = new Color(0.06f, 0.07f, 0.09f, 0.88f * alpha);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = new Color(1f, 0.82f, 0.34f, alpha);
        GUI.DrawTexture(new Rect(r.x, r.y, r.width, 3f), Texture2D.whiteTexture);
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.Label(new Rect(r.x + 16f, r.y + 4f, r.width - 32f, r.height - 4f), "Снайперская винтовка точна только в прицеле — правая кнопка мыши", text);
        GUI.color = prev;
    }
}

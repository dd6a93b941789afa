/*
 * Draws two IMGUI overlays: a centred plaque with a title, a wrapped body and up to two buttons,
 * and a band along the bottom with a line of text and an optional button. Bind copies the styles
 * once from the game's skins, falling back to plain styles when a skin or style is missing. Draw
 * runs on each GUI pass and reports which button was pressed. BandInput handles mouse events and
 * DrawBand handles Repaint; they share the hold state and the frame of the last band repaint.
 * PlaqueHost, made once by EnsureHost and kept across scenes, calls the notice drawers and
 * disables itself when none is busy.
 */
using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// What a MonoBehaviour reads between its own frames.
    /// </summary>
    public sealed class PlaqueView
    {
        public string Title = "";
        public string Body = "";
        /// <summary> 0 to 1, drawn behind the plaque. Zero leaves the screen as it is. </summary>
        public float Backdrop = 0.55f;
        /// <summary>
        /// Null or empty hides this button; the same holds for Secondary.
        /// </summary>
        public string Primary;
        public string Secondary;
        /// <summary> Realtime at which the view appeared, for the fade. </summary>
        public float ShownAt;
    }

    /// <summary>
    /// A band along the bottom of the screen: a line of text and an optional button.
    /// </summary>
    public sealed class BandView
    {
        public string Text = "";
        /// <summary>
        /// Null or empty means no button and no space kept for one.
        /// </summary>
        public string Button;
    }

    /// <summary>
    /// The shared drawing of the centred plaque and the bottom band. Never leaves a
    /// <c>GUILayout</c> scope open.
    /// </summary>
    public static class Plaque
    {
        /// <summary>The GUI depth the host draws at.</summary>
        internal static int HostDepth { get { return Depth; } }

        /// <summary>
        /// Creates the host at most once, hidden and kept across scene loads; each call re-enables
        /// it, since the host turns itself off when nothing is left.
        /// </summary>
        public static void EnsureHost()
        {
            if (_host == null)
            {
                GameObject o = new GameObject("CCNetcode plaque");
                o.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(o);
                _host = o.AddComponent<PlaqueHost>();
            }
            _host.enabled = true;
        }

        /// <summary>
        /// Draw's results; if both buttons report a press in the same pass, the secondary wins
        /// because it is checked last.
        /// </summary>
        public const int Nothing = 0, PrimaryPressed = 1, SecondaryPressed = 2;

        const float FadeIn = 0.55f;
        const float MaxWidth = 520f;
        const float MinHeight = 230f;
        const float TitleHeight = 34f;
        const float ButtonHeight = 37f;
        const float ButtonMinWidth = 106f;
        /// <summary>
        /// GUI depth where lower draws on top, so the host lies above most other GUI.
        /// </summary>
        const int Depth = -32001;
        const float BandHeight = 51f;
        const float BandSide = 16f;
        const float BandGap = 18f;

        /// <summary>
        /// Set on the first Bind; the styles are never reloaded.
        /// </summary>
        static bool _bound;
        /// <summary>
        /// True when no window skin was found; the plaque then paints its own dark panel.
        /// </summary>
        static bool _flat;
        static bool _bandFlat;
        static GUIStyle _window;
        static GUIStyle _title;
        static GUIStyle _body;
        static GUIStyle _primary;
        static GUIStyle _secondary;
        static GUIStyle _band;
        static GUIStyle _bandText;
        static PlaqueHost _host;

        /// <summary>
        /// Reused for the band and refilled only when its strings change.
        /// </summary>
        static readonly GUIContent BandText = new GUIContent();
        static readonly GUIContent BandButton = new GUIContent();
        /// <summary>
        /// Last strings measured, compared by reference, so an equal but new string measures again.
        /// </summary>
        static string _bandTextOf;
        static string _bandButtonOf;
        /// <summary>
        /// -1 matches no screen width, forcing the first measurement.
        /// </summary>
        static float _bandWidth = -1f;
        static float _bandTextWidth;
        static float _bandButtonWidth;
        /// <summary>
        /// Frame of the last band repaint; the start value keeps BandInput idle until the band has
        /// been drawn once.
        /// </summary>
        static int _bandDrawn = -10;
        /// <summary>
        /// _bandHeld marks a press that began on the band; _bandDown marks a left press on its
        /// button.
        /// </summary>
        static bool _bandHeld;
        static bool _bandDown;

        public static int Draw(PlaqueView view)
        {
            // A null view draws nothing and leaves the cursor alone.
            if (view == null) return Nothing;
            Bind();
            int pressed = Nothing;
            float w = Screen.width;
            float h = Screen.height;
            Color was = GUI.color;
            bool opened = false;
            try
            {
                // Realtime keeps moving while Time.timeScale is 0.
                float t = Mathf.Clamp01((Time.realtimeSinceStartup - view.ShownAt) / FadeIn);
                // Smoothstep eases the fade, e.g. a raw 0.25 becomes 0.25 * 0.25 * 2.5 = 0.15625.
                t = t * t * (3f - 2f * t);

                if (view.Backdrop > 0f)
                {
                    // Backdrop above 1 is clamped and then scaled by the fade: 0.55 at t 0.5 gives
                    // alpha 0.275.
                    GUI.color = new Color(0f, 0f, 0f, Mathf.Clamp01(view.Backdrop) * t);
                    GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
                }

                // Keeps 20 pixels each side on narrow screens, e.g. a 400-wide screen gives 360.
                float pw = Mathf.Min(MaxWidth, w - 40f);
                GUIContent bodyText = new GUIContent(view.Body ?? "");
                // The window skin's padding belongs to the height too, or the parchment cuts the
                // text off at the bottom.
                float ph = _window.padding.vertical + TitleHeight + 10f + _body.CalcHeight(bodyText, pw - _window.padding.horizontal) + 12f + ButtonHeight + 5f;
                // At least MinHeight, never taller than the screen less 20, so on a short screen
                // the body is clipped rather than the plaque running off.
                ph = Mathf.Min(Mathf.Max(MinHeight, ph), h - 20f);
                Rect rect = new Rect(Mathf.Round((w - pw) * 0.5f), Mathf.Round((h - ph) * 0.5f), pw, ph);

                // The plain fallback style has no background, so a dark panel is drawn first.
                if (_flat)
                {
                    GUI.color = new Color(0.09f, 0.08f, 0.07f, 0.96f * t);
                    GUI.DrawTexture(rect, Texture2D.whiteTexture);
                }
                GUI.color = new Color(1f, 1f, 1f, t);

                GUILayout.BeginArea(rect, GUIContent.none, _window);
                // Set only after BeginArea succeeded, so the finally never ends an area that was
                // not begun.
                opened = true;
                GUILayout.Label(view.Title ?? "", _title, LayoutOptions.Height(TitleHeight));
                GUILayout.Space(10f);
                // The body gets what remains of ph after the fixed parts, at least 20, and its
                // clipping style cuts off text that does not fit.
                GUILayout.Label(bodyText, _body, LayoutOptions.MaxHeight(Mathf.Max(20f, ph - _window.padding.vertical - TitleHeight - 10f - 12f - ButtonHeight - 5f)));
                GUILayout.FlexibleSpace();

                GUILayout.BeginHorizontal(LayoutOptions.None);
                GUILayout.FlexibleSpace();
                bool one = !string.IsNullOrEmpty(view.Primary);
                bool two = !string.IsNullOrEmpty(view.Secondary);
                if (one && GUILayout.Button(view.Primary, _primary, LayoutOptions.MinWidth(ButtonMinWidth), LayoutOptions.Height(ButtonHeight))) pressed = PrimaryPressed;
                if (one && two) GUILayout.Space(5f);
                if (two && GUILayout.Button(view.Secondary, _secondary, LayoutOptions.MinWidth(ButtonMinWidth), LayoutOptions.Height(ButtonHeight))) pressed = SecondaryPressed;
                GUILayout.EndHorizontal();
            }
            finally
            {
                // A throw inside a GUILayout scope would otherwise reach Unity's input system.
                if (opened) GUILayout.EndArea();
                GUI.color = was;
            }

            // Swallows clicks behind the plaque and frees the cursor.
            GUI.Button(new Rect(0f, 0f, w, h), GUIContent.none, GUIStyle.none);
            // Runs on every drawn pass, overriding any cursor lock the game sets meanwhile.
            Cursor.visible = true;
            Screen.lockCursor = false;
            return pressed;
        }

        /// <summary>
        /// Handles the mouse over the band. True once the button is clicked; presses on the band
        /// are consumed so nothing beneath it sees them.
        /// </summary>
        public static bool BandInput(BandView view)
        {
            if (view == null) return false;
            Event e = Event.current;
            EventType type = e.type;
            // Only mouse events are handled; Repaint and keys pass through untouched.
            if (type != EventType.MouseDown && type != EventType.MouseUp && type != EventType.MouseDrag) return false;
            // If the band was not repainted last frame it is not on screen, so stale hold state is
            // dropped and the event ignored.
            if (Time.frameCount - _bandDrawn > 1)
            {
                _bandHeld = _bandDown = false;
                return false;
            }
            Rect band, text, button;
            BandLayout(view, out band, out text, out button);
            Vector2 mouse = e.mousePosition;
            // A zero-width rectangle from BandLayout means there is no button.
            bool onButton = button.width > 0f && button.Contains(mouse);
            if (type == EventType.MouseDown)
            {
                // A press on the band is consumed; only a left press on the button arms a click.
                _bandHeld = band.Contains(mouse);
                _bandDown = _bandHeld && onButton && e.button == 0;
                if (_bandHeld) e.Use();
                return false;
            }
            // Drags and releases are consumed only when the press began on the band.
            if (!_bandHeld) return false;
            bool clicked = false;
            if (type == EventType.MouseUp)
            {
                // A click needs the armed press and a left release over the button; releasing
                // elsewhere cancels it.
                clicked = _bandDown && onButton && e.button == 0;
                _bandHeld = _bandDown = false;
            }
            e.Use();
            return clicked;
        }

        public static void DrawBand(BandView view)
        {
            // Draws only during Repaint; BandInput handles the mouse events.
            if (view == null || Event.current.type != EventType.Repaint) return;
            // Same stale-hold reset as BandInput, then this frame is recorded as the latest
            // repaint.
            if (Time.frameCount - _bandDrawn > 1) _bandHeld = _bandDown = false;
            _bandDrawn = Time.frameCount;
            Rect band, text, button;
            BandLayout(view, out band, out text, out button);
            Color was = GUI.color;
            try
            {
                GUI.color = Color.white;
                if (_bandFlat)
                {
                    GUI.color = new Color(0.16f, 0.16f, 0.16f, 1f);
                    GUI.DrawTexture(band, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
                else _band.Draw(band, GUIContent.none, false, false, false, false);
                _bandText.Draw(text, BandText, false, false, false, false);
                if (button.width > 0f)
                {
                    bool hover = button.Contains(Event.current.mousePosition);
                    // Looks pressed only while an armed click is held over the button.
                    _primary.Draw(button, BandButton, hover, hover && _bandDown, false, false);
                }
            }
            finally
            {
                GUI.color = was;
            }
        }

        static void BandLayout(BandView view, out Rect band, out Rect text, out Rect button)
        {
            Bind();
            float w = Screen.width;
            float h = Screen.height;
            bool hasButton = !string.IsNullOrEmpty(view.Button);
            // Measured again only when the text, the button or the screen width changes.
            if (!object.ReferenceEquals(_bandTextOf, view.Text) || !object.ReferenceEquals(_bandButtonOf, view.Button) || _bandWidth != w)
            {
                _bandTextOf = view.Text;
                _bandButtonOf = view.Button;
                BandText.text = view.Text ?? "";
                BandButton.text = view.Button ?? "";
                _bandWidth = w;
                // The button is at least ButtonMinWidth, wider if its label needs it.
                _bandButtonWidth = hasButton ? Mathf.Max(ButtonMinWidth, _primary.CalcSize(BandButton).x) : 0f;
                // Example: width 800 with a 106 button leaves 800 - 32 - 124 = 644 for the text.
                float room = w - 2f * BandSide - (hasButton ? _bandButtonWidth + BandGap : 0f);
                _bandTextWidth = Mathf.Max(0f, Mathf.Min(_bandText.CalcSize(BandText).x, room));
            }
            band = new Rect(0f, h - BandHeight, w, BandHeight);
            // Text and button are centred as one group: width 800, text 300, button 106 gives x =
            // round(376 / 2) = 188 and the button at 506.
            float x = Mathf.Round((w - _bandTextWidth - (hasButton ? BandGap + _bandButtonWidth : 0f)) * 0.5f);
            text = new Rect(x, band.y, _bandTextWidth, BandHeight);
            // Centred in the band: round((51 - 37) / 2) = 7 pixels below its top.
            button = hasButton ? new Rect(x + _bandTextWidth + BandGap, band.y + Mathf.Round((BandHeight - ButtonHeight) * 0.5f), _bandButtonWidth, ButtonHeight) : new Rect(0f, 0f, 0f, 0f);
        }

        static void Bind()
        {
            if (_bound) return;
            _bound = true;

            // Takes the skin's window style; without it the plaque goes flat.
            _window = Copy(Skin("GUI/Skins/Backgound"), null, true);
            if (_window == null)
            {
                _flat = true;
                _window = new GUIStyle();
                _window.padding = new RectOffset(18, 18, 14, 14);
            }
            _title = Copy(Skin("GUI/Skins/Text"), "popupTitle", false);
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label);
                _title.alignment = TextAnchor.MiddleCenter;
                _title.fontSize = 18;
                _title.fontStyle = FontStyle.Bold;
                _title.normal.textColor = new Color(0.96f, 0.93f, 0.88f, 1f);
            }
            _body = Copy(Skin("GUI/Skins/Label"), "notificationDesc", false);
            if (_body == null)
            {
                _body = new GUIStyle(GUI.skin.label);
                _body.alignment = TextAnchor.UpperCenter;
                _body.fontSize = 14;
                _body.normal.textColor = new Color(0.78f, 0.75f, 0.7f, 1f);
            }
            // Wrapped plain text, clipped to its area.
            _body.wordWrap = true;
            _body.richText = false;
            _body.clipping = TextClipping.Clip;

            GUISkin buttons = Skin("GUI/Skins/Buttons");
            _primary = Copy(buttons, "green", false);
            if (_primary == null) _primary = new GUIStyle(GUI.skin.button);
            _secondary = Copy(buttons, "cancel", false);
            if (_secondary == null) _secondary = new GUIStyle(GUI.skin.button);

            _band = Copy(Skin("GUI/Skins/Backgound"), "menuRow02", false);
            // Without the row style the band is painted as a plain grey rectangle.
            _bandFlat = _band == null;
            if (_band != null) _band.border = new RectOffset(0, 0, 1, 1);
            _bandText = Copy(Skin("GUI/Skins/Text"), "menuRow02", false);
            if (_bandText == null)
            {
                _bandText = new GUIStyle(GUI.skin.label);
                _bandText.fontSize = 16;
                _bandText.fontStyle = FontStyle.Bold;
                _bandText.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            }
            // Applied to whichever style was found, the game's or the fallback.
            _bandText.alignment = TextAnchor.MiddleCenter;
            _bandText.wordWrap = true;
            _bandText.richText = false;
            _bandText.clipping = TextClipping.Clip;

            // Logged at most once, as Bind runs only once.
            if (_flat) Debug.LogWarning("[CCNetcode] plaque: the game's window skin was not found, plain look");
        }

        /// <summary>
        /// A null result replaces the plaque with a flat panel instead of dropping it, announced once.
        /// </summary>
        internal static GUISkin Skin(string path)
        {
            // Any exception while loading counts as a missing skin.
            try { return Resources.Load(path) as GUISkin; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns a new copy so later edits never change the game's skin; window picks the skin's
        /// window style, otherwise the named one, and a missing skin or style gives null.
        /// </summary>
        static GUIStyle Copy(GUISkin skin, string name, bool window)
        {
            if (skin == null) return null;
            GUIStyle s = window ? skin.window : skin.FindStyle(name);
            return s != null ? new GUIStyle(s) : null;
        }
    }

    /// <summary>
    /// Draws the pending notices and disables itself once none is left.
    /// </summary>
    public sealed class PlaqueHost : MonoBehaviour
    {
        void OnGUI()
        {
            // GUI.depth applies per OnGUI call, so it is set on each pass.
            GUI.depth = Plaque.HostDepth;
            // While Ban draws, Resume and Outdated are skipped for that pass.
            if (Ban.Draw()) return;
            Resume.Draw();
            Outdated.Draw();
        }

        void Update()
        {
            Ban.Tick();
            Outdated.Tick();
            // Disabled once all three are idle; EnsureHost enables it again.
            if (!Resume.Active && !Outdated.Busy && !Ban.Busy) enabled = false;
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime {
    // the host's kick confirm window: a free-text reason box sent along with an Instant kick request,
    // the window's default reason, and the guards that keep hotkeys out of a text field being typed in
    public static class KickUi {
        // GameHUD enum member Instant, see BindReason below
        private const int InstantReason = 4;
        // kick request keys: KickReasonKey holds the reason byte, ReasonKey the typed reason text
        private const byte ReasonKey = 13;
        private const byte KickReasonKey = 9;
        // the reason box caps what it sends at this count
        private const int ReasonLimit = 120;
        private const float FieldWidth = 316f;
        private const float FieldHeight = 33f;
        private const float RowHeight = 45f;
        private const int HintMinSize = 12;
        private const string FieldName = "cc_kick_reason";
        private const string HintRu = "Причина для игрока (необязательно)";
        private const string HintEn = "Reason for the player (optional)";
        // the kick window's reason dropdown (GameHUD.bhx) and its get_ShowList getter, bound once
        private static bool _dropdownBound;
        private static FieldInfo _dropdown;
        private static MethodInfo _dropdownShown;
        // the style the names in the open kick list render with
        private static bool _extraBound;
        private static GUIStyle _extraStyle;
        // the reason box's style and its hint's, built on first use
        private static bool _styled;
        private static GUIStyle _field;
        private static GUIStyle _hint;
        private static string _hintFor;
        // the IMGUI state cache, read to tell whether the keyboard focus sits on a text field
        private static Dictionary<int, object> _states;
        private static bool _statesBound;
        private static bool _fieldTyping;
        // the window's default reason is set once; the game's enum is reached by name
        private static bool _reasonDone;
        private static FieldInfo _reasonField;
        private static object _instant;
        private static int _stockReason;
        public static void ListShown() {
            _openFrame = Time.frameCount;
        }
        // host only: the kick window's reason dropdown is up, over the confirm row
        public static bool ListOpen() {
            if (!ListBound()) {
                return true;
            }
            object list = _dropdown.GetValue(null);
            return list != null && (bool) _dropdownShown.Invoke(list, null);
        }
        // host only: bound once, on first use
        public static bool ListBound() {
            if (!_dropdownBound) {
                _dropdownBound = true;
                try {
                    Type type = Game.Find("GameHUD");
                    _dropdown = type == null ? null : type.GetField("bhx", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    _dropdownShown = _dropdown == null ? null : _dropdown.FieldType.GetMethod("get_ShowList", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                } catch (Exception) {
                    _dropdownShown = null;
                }
                if (_dropdownShown == null) {
                    Debug.LogWarning("[CCNetcode] kick window dropdown not bound, no extra players in the kick list");
                }
            }
            return _dropdownShown != null;
        }
        // host only: a name in the open kick list, drawn with the game's button skin style,
        // plain IMGUI labels when that style is not found
        public static void ExtraLabel(string name) {
            if (!_extraBound) {
                _extraBound = true;
                string why = null;
                try {
                    Type control = Game.Find("ep");
                    Type dataset = Game.Find("扸");
                    MethodInfo button = control == null ? null : control.GetMethod("get_Button", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                    FieldInfo skin = dataset == null ? null : dataset.GetField("崹", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    GUISkin buttons = button == null ? null : button.Invoke(null, null) as GUISkin;
                    string style = skin == null ? null : skin.GetValue(null) as string;
                    if (buttons == null) {
                        why = "ep.get_Button skin";
                    } else if (style == null) {
                        why = "style name";
                    } else {
                        _extraStyle = buttons.FindStyle(style);
                        if (_extraStyle == null) {
                            why = "style " + style;
                        }
                    }
                } catch (Exception ex) {
                    why = ex.GetType().Name;
                }
                if (_extraStyle == null) {
                    _extraStyle = GUI.skin.label;
                    Debug.LogWarning("[CCNetcode] kick list extras: " + why + " not found, plain labels while the reason list is open");
                }
            }
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.None);
            GUILayout.Space(10f);
            GUILayout.Label(name, _extraStyle, LayoutOptions.MinWidth(140f));
            GUILayout.EndHorizontal();
        }
        // host only: a card button, dead while the reason list is open: a label with the same
        // style, so the text keeps its tone, unclickable
        public static bool Button(string text, GUIStyle style, GUILayoutOption[] options) {
            _windowFrame = Time.frameCount;
            if (_openFrame == Time.frameCount) {
                GUILayout.Label(text, style, options);
                return false;
            }
            return GUILayout.Button(text, style, options);
        }
        // a text field, the reason box (focused this frame or the last) or the chat line takes typed text,
        // so a hot key must stay out of it
        public static bool TextEntry() {
            bool typing = FieldTyping();
            return typing || _focusFrame >= Time.frameCount - 1 || Chat.Writing();
        }
        // a screenshot key press counts only while no text is being typed
        public static bool ScreenshotKey(bool pressed) {
            bool typing = TextEntry();
            return pressed && !typing;
        }
        // the keyboard control's IMGUI state is a TextEditor on that same control; read once per frame
        private static bool FieldTyping() {
            if (_lookFrame == Time.frameCount) {
                return _fieldTyping;
            }
            _lookFrame = Time.frameCount;
            _fieldTyping = false;
            try {
                if (!BindStates()) {
                    return false;
                }
                int id = GUIUtility.keyboardControl;
                object state;
                if (id == 0 || !_states.TryGetValue(id, out state)) {
                    return false;
                }
                TextEditor editor = state as TextEditor;
                if (editor == null) {
                    return false;
                }
                _fieldTyping = editor.controlID == id;
                editor.controlID = 0;
            } catch (Exception ex) {
                _statesBound = true;
                _states = null;
                Debug.LogWarning("[CCNetcode] text entry: text field look off: " + ex.Message);
            }
            return _fieldTyping;
        }
        // the state cache is found once; without it only the chat line and the reason box hold back hotkeys
        private static bool BindStates() {
            if (_statesBound) {
                return _states != null;
            }
            _statesBound = true;
            try {
                Type pages = typeof(GUIUtility).Assembly.GetType("UnityEngine.GUIStateObjects");
                FieldInfo cache = pages == null ? null : pages.GetField("s_StateCache", BindingFlags.Static | BindingFlags.NonPublic);
                _states = cache == null ? null : cache.GetValue(null) as Dictionary<int, object>;
            } catch (Exception) {
                _states = null;
            }
            if (_states == null) {
                Debug.LogWarning("[CCNetcode] text entry: the IMGUI state cache was not found; only the chat line and the kick reason hold back hotkeys");
            }
            return _states != null;
        }
        public static void Reset() {
            _reason = "";
            _windowFrame = -1;
        }
        // host only: the confirm window's one-time default reason
        internal static void DefaultReason() {
            if (_reasonDone) {
                return;
            }
            _reasonDone = true;
            try {
                if (!BindReason()) {
                    Debug.LogWarning("[CCNetcode] kick reason default off: GameHUD.bki is not the reason list with Threats and Instant = " + InstantReason + "; the window starts on the stock reason");
                    return;
                }
                // only when the reason field reads Threats: any other reason already set stays untouched
                if (Convert.ToInt32(_reasonField.GetValue(null)) == _stockReason) {
                    _reasonField.SetValue(null, _instant);
                }
            } catch (Exception ex) {
                Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Debug.LogWarning("[CCNetcode] kick reason default off: " + error.GetType().Name + ": " + error.Message);
            }
        }
        // host only: GameHUD.bki, the reason list's selection value: an enum with Threats (the stock
        // reason) and Instant (value 4)
        private static bool BindReason() {
            Type hud = Game.Find("GameHUD");
            _reasonField = hud == null ? null : hud.GetField("bki", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (_reasonField == null || !_reasonField.FieldType.IsEnum) {
                return false;
            }
            if (!Enum.IsDefined(_reasonField.FieldType, "Threats") || !Enum.IsDefined(_reasonField.FieldType, "Instant")) {
                return false;
            }
            _instant = Enum.Parse(_reasonField.FieldType, "Instant");
            _stockReason = Convert.ToInt32(Enum.Parse(_reasonField.FieldType, "Threats"));
            return Convert.ToInt32(_instant) == InstantReason;
        }
        // host only, inside the confirm card: a centered row holding the reason box, a plain label
        // while the reason list is open
        public static void ReasonField(int reason) {
            // text left from a window that has not been drawn for a few frames is dropped
            if (Time.frameCount - _windowFrame > 2) {
                _reason = "";
            }
            if (!Perm.Active() || reason != InstantReason) {
                return;
            }
            Style();
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, LayoutOptions.Height(RowHeight));
            GUILayout.FlexibleSpace();
            if (_openFrame == Time.frameCount) {
                GUILayout.Label(_reason, _field, LayoutOptions.Width(FieldWidth), LayoutOptions.Height(FieldHeight));
            } else {
                GUI.SetNextControlName(FieldName);
                _reason = Clean(GUILayout.TextField(_reason, ReasonLimit, _field, LayoutOptions.Width(FieldWidth), LayoutOptions.Height(FieldHeight)));
                if (GUI.GetNameOfFocusedControl() == FieldName) {
                    _focusFrame = Time.frameCount;
                }
            }
            // the hint shows over an empty, unfocused box on repaint
            if (_reason.Length == 0 && Event.current != null && Event.current.type == EventType.Repaint && GUI.GetNameOfFocusedControl() != FieldName) {
                Rect rect = GUILayoutUtility.GetLastRect();
                GUI.Label(rect, Hint(rect.width), _hint);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        // host only, on send: an Instant kick request carries the trimmed reason text, which is then cleared
        public static void Stamp(Hashtable request) {
            try {
                if (request == null || !Perm.Active()) {
                    return;
                }
                string text = _reason.Trim();
                if (text.Length == 0) {
                    return;
                }
                object reason = request[KickReasonKey];
                if (!(reason is byte) || (byte) reason != InstantReason) {
                    return;
                }
                request[ReasonKey] = text;
                _reason = "";
            } catch (Exception ex) {
                Debug.LogWarning("[CCNetcode] kick reason not sent: " + ex.Message);
            }
        }
        // control characters (a pasted newline or tab) become blanks; the text is clipped to the limit
        private static string Clean(string text) {
            if (string.IsNullOrEmpty(text)) {
                return "";
            }
            char[] chars = null;
            int i;
            for (i = 0; i < text.Length; i++) {
                if (char.IsControl(text[i])) {
                    if (chars == null) {
                        chars = text.ToCharArray();
                    }
                    chars[i] = ' ';
                }
            }
            string clean = chars == null ? text : new string(chars);
            return clean.Length <= ReasonLimit ? clean : clean.Substring(0, ReasonLimit);
        }
        private static string Hint(float width) {
            string hint = Chat.Russian() ? HintRu : HintEn;
            if (hint == _hintFor || _field.fontSize <= 0) {
                return hint;
            }
            _hintFor = hint;
            GUIContent line = new GUIContent(hint);
            _hint.fontSize = _field.fontSize;
            while (_hint.fontSize > HintMinSize && _hint.CalcSize(line).x > width) {
                _hint.fontSize -= 1;
            }
            return hint;
        }
        private static void Style() {
            if (_styled) {
                return;
            }
            _styled = true;
            GUISkin main = Plaque.Skin("GUI/Skins/Main");
            GUISkin backgound = Plaque.Skin("GUI/Skins/Backgound");
            GUIStyle prompt = main != null && main.textField != null && main.textField.normal.background != null ? main.textField : GUI.skin.textField;
            GUIStyle text = backgound == null ? null : backgound.FindStyle("dropdownlist");
            _field = new GUIStyle(prompt);
            // the box takes its font from the dropdown list style
            if (text != null) {
                _field.font = text.font;
                _field.fontSize = text.fontSize;
                _field.fontStyle = text.fontStyle;
            }
            // no margin and no fixed size: the per-call options decide
            _field.margin = new RectOffset(0, 0, 0, 0);
            _field.fixedWidth = 0f;
            _field.fixedHeight = 0f;
            _field.richText = false;
            _field.wordWrap = false;
            _field.clipping = TextClipping.Clip;
            // the hint renders through a second style off the same font, in a faded text colour,
            // with no background behind it
            _hint = new GUIStyle(_field);
            _hint.normal.background = null;
            Color colour = _field.normal.textColor;
            _hint.normal.textColor = new Color(colour.r, colour.g, colour.b, colour.a * 0.45f);
            _hint.hover = _hint.normal;
            _hint.active = _hint.normal;
            _hint.focused = _hint.normal;
            if (main == null || prompt != main.textField || text == null) {
                Debug.LogWarning("[CCNetcode] kick reason: a game style was not found (text field " + (prompt == GUI.skin.textField ? "plain" : "ok") + ", reason button " + (text == null ? "missing" : "ok") + ")");
            }
        }
        // the frame the reason list was last shown
        private static int _openFrame = -1;
        // the frame a card button was last drawn; -1 after Reset
        private static int _windowFrame = -1;
        // the reason box's last focused frame
        private static int _focusFrame = -10;
        private static string _reason = "";
        // per-frame cache of FieldTyping
        private static int _lookFrame = -1;
    }
}

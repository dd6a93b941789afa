/*
 * Wraps the game's battle chat through reflection. It covers the input line (Escape to close, TAB
 * to switch team chat, arrow keys for history, an optional word-wrapping field), the mouse
 * pointer, and a scrollable history panel drawn above the input while the player writes. Archive
 * moves expired game lines into a capped log. DrawOpen, run on each GUI pass with the game's live
 * list, merges that log with the live lines through Gather and either lays the panel out with
 * GUILayout or replays the rects kept from a matching earlier pass. Label sits in front of the
 * game's own chat labels: it records their styles for the panel, colours nicknames, replaces
 * captions and can bold notices. Game members are bound by name once, and a failed bind leaves the
 * game's own behaviour in place; most such binds log a warning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The last thing that was typed, ready to be typed again.
    public static partial class Chat
    {
        /// <summary>
        /// Remember drops the oldest typed line once this many are kept.
        /// </summary>
        private const int HistoryCap = 32;
        /// <summary>
        /// Control id under which the fixed field is drawn and given keyboard focus, so its
        /// TextEditor state is fetched under this same id by CaretToEnd.
        /// </summary>
        private const int FieldId = 1128481585;
        /// <summary>
        /// Archive trims the log to this many newest entries after each pass.
        /// </summary>
        private const int LogCap = 300;
        /// <summary>
        /// While the panel is stuck to the bottom, only this many newest rows are laid out; once
        /// scrolled away, every row is.
        /// </summary>
        private const int StuckRows = 40;
        /// <summary>
        /// Line type bytes as read from the game's line. Public, team and private rows get a
        /// nickname head plus text, system rows a label plus text, and achievement rows one label.
        /// Every other type is drawn as a notice, and joined or leave rows also look up their name
        /// span in Joins.
        /// </summary>
        private const byte TypePublic = 253;
        private const byte TypePrivate = 250;
        private const byte TypeTeam = 249;
        private const byte TypeJoined = 255;
        private const byte TypeLeave = 254;
        private const byte TypeAchievement = 251;
        private const byte TypeSystem = 246;
        /// <summary>
        /// SentLines keeps at most this many masked-to-sent pairs, evicting the oldest first.
        /// </summary>
        private const int SentCap = 400;
        /// <summary>
        /// Seconds after the input line closed the chat on Escape during which EscapeUp still eats
        /// the game's Escape.
        /// </summary>
        private const float SwallowWindow = 0.6f;
        /// <summary>
        /// Placement kinds: text is replayed as kept, while rainbow heads and lit join notices are
        /// rebuilt on replay because their colours move.
        /// </summary>
        private const byte KindText = 0;
        private const byte KindRainbow = 1;
        private const byte KindJoin = 2;
        /// <summary>
        /// Used twice: as the pixel margin beyond the visible part that Replay still draws, and as
        /// the wheel multiplier, so a wheel delta of 3 scrolls 72 pixels.
        /// </summary>
        private const float ReplaySlack = 24f;
        /// <summary>
        /// Key passed to Text for the team prefix; TeamPrefix compares its argument against this
        /// exact string.
        /// </summary>
        private const string TeamKey = "[Team] ";

        /// <summary>
        /// Called with the line being sent. A key-down event with Ctrl held while team chat is
        /// offered first switches the game's team flag on, so that line goes to the team. The
        /// history walk is then reset, and the trimmed text is added unless it is empty or equals
        /// the newest entry. Only an immediate repeat is skipped: history [a, b] plus "b " stays
        /// [a, b], but plus "a" gives [a, b, a].
        /// </summary>
        public static void Remember(string text)
        {
            try
            {
                Event pressed = Event.current;
                if (pressed != null && pressed.type == EventType.KeyDown &&
                    (pressed.control || CtrlHeld()) && TeamChat())
                {
                    SetTeam(true);
                }

                // The next Up starts again from the newest line and the saved draft is forgotten.
                _historyAt = -1;
                _draft = "";
                if (text == null) return;
                text = text.Trim();
                if (text.Length == 0) return;
                if (History.Count > 0 && History[History.Count - 1] == text) return;
                History.Add(text);
                // Above HistoryCap the oldest entry goes, so the list never holds more than 32
                // lines.
                if (History.Count > HistoryCap) History.RemoveAt(0);
            }
            catch (Exception) { }
        }

        // One step through the history: up moves back in time, down forward, and coming
        // forward past the newest line gives back what was typed before arrowing.
        internal static string Step(string shown, bool up)
        {
            // Walk example with history [a, b, c] and "x" typed: Up saves "x" as draft and shows
            // c, Up shows b, Up shows a, and a further Up stays on a. Down then shows b, then c,
            // and one more Down returns "x" and ends the walk.
            if (History.Count == 0) return shown;
            // If the shown text no longer equals the entry being walked (the player edited it) or
            // the list shrank, the walk restarts, so the edited text becomes the new draft on the
            // next Up.
            if (_historyAt >= History.Count || (_historyAt >= 0 && shown != History[_historyAt])) _historyAt = -1;
            if (up)
            {
                if (_historyAt < 0) { _draft = shown; _historyAt = History.Count - 1; }
                else if (_historyAt > 0) _historyAt--;
                return History[_historyAt];
            }
            // Down without a walk in progress leaves the text as it is.
            if (_historyAt < 0) return shown;
            _historyAt++;
            if (_historyAt >= History.Count)
            {
                _historyAt = -1;
                return _draft;
            }
            return History[_historyAt];
        }

        // The chat's input line: Escape closes the chat, TAB toggles team chat and the
        // arrows walk the history before the field itself is drawn.
        public static string InputField(string text, int maxLength, GUIStyle style, GUILayoutOption[] options)
        {
            try
            {
                // The TAB latch is resynced from the physical key only when the field skipped at
                // least one frame, so a TAB still held when the chat reopens is not taken as a
                // fresh press.
                if (Time.frameCount - _fieldFrame > 1) _tabDown = Input.GetKey(KeyCode.Tab);
                _fieldFrame = Time.frameCount;
                Event current = Event.current;
                // Escape closes only with the setting on. The swallow window is armed so EscapeUp
                // drops the same key in the game's pass, and the empty return leaves no draft
                // behind.
                if (current != null && current.type == EventType.KeyDown && Config.EscapeClosesChat &&
                    (current.keyCode == KeyCode.Escape || current.character == (char)27))
                {
                    Close();
                    _swallowUntil = Time.realtimeSinceStartup + SwallowWindow;
                    _armFrame = Time.frameCount;
                    current.Use();
                    return "";
                }
                // The latch clears on TAB's key-up or once the key is physically up, so holding
                // TAB while key repeat sends more KeyDowns toggles team chat only once.
                if (_tabDown)
                {
                    if ((current != null && current.type == EventType.KeyUp && current.keyCode == KeyCode.Tab) ||
                        !Input.GetKey(KeyCode.Tab)) _tabDown = false;
                }
                // Every TAB key-down or tab character is used here so the field never receives a
                // tab; with Alt held the event is left alone.
                if (current != null && current.type == EventType.KeyDown && !current.alt &&
                    (current.keyCode == KeyCode.Tab || current.character == '\t'))
                {
                    if (current.keyCode == KeyCode.Tab && !_tabDown)
                    {
                        _tabDown = true;
                        // The toggle happens only on the first press and only when team chat is
                        // offered at all.
                        if (TeamChat()) SetTeam(!IsTeam());
                    }
                    current.Use();
                }
                if (current != null && current.type == EventType.KeyDown &&
                    (current.keyCode == KeyCode.UpArrow || current.keyCode == KeyCode.DownArrow) && History.Count > 0)
                {
                    // The recalled line is cut to maxLength, and the caret is moved to its end
                    // when the field is drawn.
                    string replacement = Step(text ?? "", current.keyCode == KeyCode.UpArrow);
                    if (replacement.Length > maxLength) replacement = replacement.Substring(0, maxLength);
                    text = replacement;
                    _caretToEnd = true;
                    current.Use();
                }
            }
            catch (Exception) { }

            // Field draws either the fixed or the stock field and returns the text the player
            // edited.
            string typed = Field(text ?? "", maxLength, style, options);
            return typed;
        }

        // The input area grown upwards by the rows the wrapping field takes beyond one.
        public static Rect InputArea(Rect area)
        {
            // The width is remembered for Field's width calculation. With the fixed field on, the
            // area grows upwards by the last measured growth: y 500 and height 30 with growth 20
            // give y 480 and height 50.
            _inputWidth = area.width;
            if (!Config.ChatFixedField || _fieldGrow <= 0f) return area;
            return new Rect(area.x, area.y - _fieldGrow, area.width, area.height + _fieldGrow);
        }

        // The fixed field: GUI.DoTextField bound once and drawn with a word-wrapping
        // clone of the game's style under a control id of its own.
        private static bool _caretToEnd = false;
        /// <summary>
        /// True while a TAB press has been counted and the key not yet released.
        /// </summary>
        private static bool _tabDown;
        private static GUIStyle _fieldStyle;
        /// <summary>
        /// The game style the cached wrapping clone was made from, compared by reference.
        /// </summary>
        private static GUIStyle _fieldStyleOf;
        /// <summary>
        /// Height of one line, measured from the empty field on Repaint.
        /// </summary>
        private static float _lineHeight;
        /// <summary>
        /// Extra height the wrapped text takes beyond one line, clamped to 0 to 200 pixels;
        /// InputArea reads it.
        /// </summary>
        private static float _fieldGrow;
        private static TextFieldCall _doTextField;
        /// <summary>
        /// Set before the bind is tried so a failing bind is tried, and warned about, only once.
        /// </summary>
        private static bool _fieldBound;
        private static GUILayoutOption[] _fieldWidth;
        /// <summary>
        /// The keyboard control id, caret and selection KeepCaret saw last for the stock field.
        /// </summary>
        private static int _fieldId;
        private static int _caret;
        private static int _selection;
        /// <summary>
        /// Virtual key code passed to GetAsyncKeyState by CtrlKeyDown.
        /// </summary>
        private const int VkControl = 17;
        /// <summary>
        /// Used until InputArea has been called once with the real area.
        /// </summary>
        private static float _inputWidth = 615f;
        private static readonly GUIContent FieldContent = new GUIContent();
        private static float _fieldWidthOf = -1f;

        /// <summary>
        /// Signature looked up for GUI.DoTextField; Field reads the edited text back out of the
        /// GUIContent it passes in.
        /// </summary>
        private delegate void TextFieldCall(Rect position, int id, GUIContent content, bool multiline, int maxLength, GUIStyle style);

        // The stock text field stays when the bind fails or the fixed field is off.
        private static string Field(string text, int maxLength, GUIStyle style, GUILayoutOption[] options)
        {
            // Binding is attempted on the first call only; later calls use whatever was found.
            if (!_fieldBound)
            {
                _fieldBound = true;
                try
                {
                    MethodInfo direct = typeof(GUI).GetMethod("DoTextField",
                        BindingFlags.Static | BindingFlags.NonPublic, null,
                        new Type[] { typeof(Rect), typeof(int), typeof(GUIContent), typeof(bool), typeof(int), typeof(GUIStyle) }, null);
                    // With throwOnBindFailure false a signature mismatch leaves the delegate null
                    // instead of throwing.
                    if (direct != null) _doTextField = (TextFieldCall)Delegate.CreateDelegate(typeof(TextFieldCall), direct, false);
                }
                catch (Exception) { _doTextField = null; }
                if (_doTextField == null) Debug.LogWarning("[CCNetcode] chat field bind failed, the stock text field stays");
            }
            // Stock path: GUILayout.TextField, plus caret keeping across control id changes and
            // the caret move after a history step.
            if (_doTextField == null || !Config.ChatFixedField)
            {
                string typed = GUILayout.TextField(text, maxLength, style, options);
                KeepCaret(typed);
                CaretToEnd(GUIUtility.keyboardControl);
                return typed;
            }
            // A keyboard control id is still claimed in this pass, although the field itself is
            // drawn under FieldId.
            GUIUtility.GetControlID(FocusType.Keyboard);
            // The wrapping clone is rebuilt only when the game passes a different style object.
            if (_fieldStyle == null || _fieldStyleOf != style)
            {
                _fieldStyleOf = style;
                _fieldStyle = Wrapping(style);
            }
            style = _fieldStyle;
            // The open composition is measured with the text; the field hands back the
            // text without it.
            FieldContent.text = string.IsNullOrEmpty(Input.compositionString) ? text : text + Input.compositionString;
            // The field is the input width less 120 pixels and never narrower than 120: the
            // default 615 gives 495.
            float fieldWidth = Mathf.Max(120f, _inputWidth - 120f);
            // The width option array is rebuilt only when the width changes.
            if (_fieldWidth == null || fieldWidth != _fieldWidthOf)
            {
                _fieldWidthOf = fieldWidth;
                _fieldWidth = new GUILayoutOption[] { LayoutOptions.Width(fieldWidth) };
            }
            Rect field = GUILayoutUtility.GetRect(FieldContent, style, _fieldWidth);
            // One line's height is taken from the empty field; what the wrapped text
            // takes beyond it grows the input area.
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                if (_lineHeight <= 0f || (text.Length == 0 && field.height > 0f)) _lineHeight = Mathf.Max(field.height, 1f);
                _fieldGrow = Mathf.Clamp(field.height - _lineHeight, 0f, 200f);
            }
            FieldContent.text = text;
            // Focus is forced to FieldId on every pass so the self-drawn field keeps the keyboard.
            GUIUtility.keyboardControl = FieldId;
            // Single-line editing, but with the wrapping clone, so long text shows on several
            // rows.
            _doTextField(field, FieldId, FieldContent, false, maxLength, style);
            CaretToEnd(FieldId);
            // A null result is returned as an empty string.
            return FieldContent.text ?? "";
        }

        // After a history step the caret goes to the end of the line.
        private static void CaretToEnd(int id)
        {
            // Runs only after a history step and with a known control id. With id 0 the flag stays
            // set for a later pass; otherwise it is cleared even when no editor was found.
            if (!_caretToEnd || id == 0) return;
            try
            {
                TextEditor editor = GUIUtility.GetStateObject(typeof(TextEditor), id) as TextEditor;
                if (editor != null) editor.MoveTextEnd();
            }
            catch (Exception) { }
            _caretToEnd = false;
        }

        // Where the caret was when the field last had it. An editor of a new control
        // that starts at index 0 gets the old caret and selection back.
        private static void KeepCaret(string text)
        {
            try
            {
                // With no focused control or empty text the remembered caret resets to 0.
                int keyboard = GUIUtility.keyboardControl;
                if (keyboard == 0 || string.IsNullOrEmpty(text))
                {
                    _fieldId = keyboard;
                    _caret = _selection = 0;
                    return;
                }
                TextEditor editor = GUIUtility.GetStateObject(typeof(TextEditor), keyboard) as TextEditor;
                if (editor == null) return;
                // When focus moved to a new control id whose editor starts at 0 while the old
                // caret was past 0, the old caret and selection are restored, clamped to the text:
                // a caret of 7 in "hello" becomes 5.
                if (keyboard != _fieldId && _fieldId != 0 && editor.cursorIndex == 0 && editor.selectIndex == 0 && _caret > 0)
                {
                    editor.cursorIndex = Math.Min(_caret, text.Length);
                    editor.selectIndex = Math.Min(_selection, text.Length);
                }
                _fieldId = keyboard;
                _caret = editor.cursorIndex;
                _selection = editor.selectIndex;
            }
            catch (Exception) { }
        }

        // The game's battle text skin ("txt1Value", "fragDefault", "txtAchievement",
        // "txtSystemValue"): the rows' styles until the chat's own labels were seen.
        private static GUIStyle _skinNick;
        /// <summary>
        /// The remaining skin styles; any of them stays null when the skin or the style is missing.
        /// </summary>
        private static GUIStyle _skinText;
        private static GUIStyle _skinAchievement;
        private static GUIStyle _skinSystem;

        private static bool _skinBound;

        private static void BindSkin()
        {
            // Loaded once per session; a missing skin is not retried.
            if (_skinBound) return;
            _skinBound = true;
            try
            {
                GUISkin skin = Resources.Load<GUISkin>("GUI/Skins/BattleText");
                if (skin == null) return;
                _skinNick = skin.FindStyle("txt1Value");
                _skinText = skin.FindStyle("fragDefault");
                _skinAchievement = skin.FindStyle("txtAchievement");
                _skinSystem = skin.FindStyle("txtSystemValue");
            }
            catch (Exception) { }
            // Without the skin, rows use styles seen through Label or fall back to GUI.skin.label.
            if (_skinSystem == null)
                Debug.LogWarning("[CCNetcode] chat log: the game's chat skin was not found, rows keep the notice style until seen");
        }

        // The fields of the game's chat line, bound by name once.
        private static FieldInfo _lineNick, _lineText, _lineType, _lineTime, _lineTeam;
        private static bool _lineBound;
        private static GUIStyle _nickStyle;
        private static GUIStyle _textStyle;
        private static GUIStyle _noticeStyle;
        private static GUIStyle _wrapText, _wrapTextOf;
        private static GUIStyle _wrapNotice, _wrapNoticeOf;
        private static GUIStyle _panel;
        private static GUIStyle _achievementStyle;
        private static GUIStyle _systemLabelStyle;
        private static GUIStyle _systemTextStyle;
        private static GUIStyle _wrapAchievement, _wrapAchievementOf;
        private static GUIStyle _wrapSystem, _wrapSystemOf;
        /// <summary>
        /// The system label text last seen at its label site; it replaces the translated "[System]"
        /// once seen.
        /// </summary>
        private static string _systemLabelText;
        /// <summary>
        /// Scroll position of the history panel, shared by the laid-out and the replayed draw.
        /// </summary>
        private static Vector2 _scroll;
        /// <summary>
        /// Scroll-up distance asked for while stuck to the bottom, paid out at the end of a Repaint
        /// pass.
        /// </summary>
        private static float _upBy;
        /// <summary>
        /// Whether the panel was drawn on the previous pass; on a fresh open it sticks to the
        /// bottom again.
        /// </summary>
        private static bool _open;

        /// <summary>
        /// Binds the line fields from the first line's runtime type, once; every later line is read
        /// as that same type. Returns false for the rest of the session when the text field or any
        /// of the nickname, type, time or team fields is missing.
        /// </summary>
        private static bool BindLine(object line)
        {
            if (_lineBound) return _lineText != null;
            _lineBound = true;
            try
            {
                Type type = line.GetType();
                _lineNick = type.GetField("gg", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _lineText = type.GetField("gh", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _lineType = type.GetField("p", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _lineTime = type.GetField("cd", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _lineTeam = type.GetField("ce", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_lineNick == null || _lineType == null || _lineTime == null || _lineTeam == null) _lineText = null;
            }
            catch (Exception) { _lineText = null; }
            if (_lineText == null) Debug.LogWarning("[CCNetcode] chat log bind failed, lines expire as before");
            return _lineText != null;
        }

        /// <summary>
        /// Copies one game line into a new Entry, with null nickname and text read as empty.
        /// </summary>
        private static Entry Read(object line)
        {
            Entry entry = new Entry();
            entry.Nick = (_lineNick.GetValue(line) as string) ?? "";
            entry.Text = (_lineText.GetValue(line) as string) ?? "";
            entry.Type = Convert.ToByte(_lineType.GetValue(line));
            entry.Team = Convert.ToInt16(_lineTeam.GetValue(line));
            // Joined and leave lines look up their exact text in Joins, under Gate, to get the
            // name's span, the player's number and the moderator flag.
            if (entry.Type == TypeJoined || entry.Type == TypeLeave)
            {
                Join join;
                bool known;
                lock (Gate) known = Joins.TryGetValue(entry.Text, out join);
                if (known)
                {
                    entry.JoinStart = join.Start;
                    entry.JoinLength = join.Length;
                    entry.JoinAuth = join.AuthId;
                    entry.JoinModerator = join.Moderator;
                }
            }
            return entry;
        }

        /// <summary>
        /// Walks the game's list from its end and moves every line whose time plus life has passed
        /// into Log. Each moved line is inserted at the log length the call started with, so older
        /// lines land before newer ones. With a log of 10 and lines [A, B, C] where A and B
        /// expired, B goes to index 10, then A goes to index 10 before it.
        /// </summary>
        public static void Archive(ArrayList lines, float life)
        {
            if (!Config.ChatHistory || lines == null) return;
            try
            {
                float now = Time.time;
                int at = Log.Count;
                for (int i = lines.Count - 1; i >= 0; i--)
                {
                    object line = lines[i];
                    // A null line or a failed bind ends the whole pass; lines not yet reached stay
                    // with the game.
                    if (line == null || !BindLine(line)) return;
                    if ((float)_lineTime.GetValue(line) + life > now) continue;
                    Log.Insert(at, Read(line));
                    // Removing the line takes it out of the game's list; each move bumps the
                    // version so Gather rebuilds its rows.
                    lines.RemoveAt(i);
                    _logVersion++;
                }
                // Over LogCap the oldest entries at the front are dropped.
                if (Log.Count > LogCap)
                {
                    Log.RemoveRange(0, Log.Count - LogCap);
                    _logVersion++;
                }
            }
            catch (Exception) { }
        }

        private static int _logVersion;

        public static void ClearLog()
        {
            // The sent-text mapping is cleared with the log, but only when it was used and is
            // still on.
            Log.Clear();
            _logVersion++;
            if (!_sentUsed || _sentOff) return;
            try { SentClear(); }
            catch (Exception thrown) { SentOff(thrown); }
        }

        // Packet key 80 is the line's channel, key 77 the text as sent. A public, team or
        // private line whose sent text differs from the masked one is remembered.
        private static bool _sentUsed;
        /// <summary>
        /// Set on the first failure of the sent-text mapping and never cleared; every later use
        /// then returns the game's text.
        /// </summary>
        private static bool _sentOff;

        /// <summary>
        /// Records, for player lines, the text as sent against the game's masked string and always
        /// returns the masked text unchanged. A missing channel counts as public; a non-byte
        /// channel becomes 0, matches no channel and is skipped. A pair is stored only when the
        /// sent text differs ordinally from the masked one.
        /// </summary>
        public static string Masked(string masked, Hashtable packet)
        {
            if (_sentOff || masked == null || packet == null) return masked;
            try
            {
                object channel = packet[(byte)80];
                byte type = channel == null ? (byte)TypePublic : channel is byte ? (byte)channel : (byte)0;
                if (type != TypePublic && type != TypeTeam && type != TypePrivate) return masked;
                object sent = packet[(byte)77];
                string sentText = sent == null ? null : sent.ToString();
                if (sentText == null || string.Equals(sentText, masked, StringComparison.Ordinal)) return masked;
                SentRemember(masked, sentText);
                _sentUsed = true;
            }
            catch (Exception thrown) { SentOff(thrown); }
            return masked;
        }

        // The line as the player typed it, when the player turned the filter off and
        // Masked stored it against the masked text.
        internal static string AsSent(string text)
        {
            // Only with the player's filter-off setting, and only after Masked stored something.
            // The lookup matches by string identity, so only the very string object Masked saw
            // finds its sent text.
            if (!_sentUsed || _sentOff || text == null || !ClientPrefs.ChatFilterOff) return text;
            try { return SentFind(text) ?? text; }
            catch (Exception thrown) { SentOff(thrown); return text; }
        }

        /// <summary>
        /// Count of stored pairs for Report, or the reason the mapping is off.
        /// </summary>
        private static string SentReport()
        {
            if (_sentOff) return "off (see the warning)";
            if (!_sentUsed) return "0";
            try { return SentCount().ToString(); }
            catch (Exception thrown) { SentOff(thrown); return "off (" + thrown.GetType().Name + ")"; }
        }

        /// <summary>
        /// Only the first failure logs; later ones find the flag already set.
        /// </summary>
        private static void SentOff(Exception ex)
        {
            if (_sentOff) return;
            _sentOff = true;
            Debug.LogWarning("[CCNetcode] chat: lines as sent off, rows keep the game's masked text (" +
                ex.GetType().Name + ": " + ex.Message + ")");
        }

        // The mapping is reached through a method boundary of its own.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SentRemember(string masked, string sent) { SentLines.Remember(masked, sent); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SentFind(string text) { return SentLines.Find(text); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SentClear() { SentLines.Clear(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int SentCount() { return SentLines.Count; }

        // The cursor is held while the chat writes or one of the modal windows is up.
        public static bool HoldsCursor()
        {
            // Any one of the chat's own pointer hold or the listed windows holds the cursor.
            return _holdsCursor || Kick.Modal() || Ban.Active || TeamPick.WindowUp();
        }

        /// <summary>
        /// Set on the first BindWrite call; the chat type's members are not looked up again.
        /// </summary>
        private static bool _escBound;
        private static bool _escLogged;
        /// <summary>
        /// Realtime deadline of the swallow window; 0 when disarmed.
        /// </summary>
        private static float _swallowUntil;
        /// <summary>
        /// Reason shown by Report when the chat type or its write flag was not found.
        /// </summary>
        private static string _bindError;
        /// <summary>
        /// Counters and frames read by Report.
        /// </summary>
        public static int EscPressed;
        public static int EscClosed;
        public static int EscLastFrame;
        public static int EscCloseFrame;
        private static MethodInfo _isWrite;
        private static MethodInfo _setWrite;
        private static MethodInfo _chatInstance;
        private static MethodInfo _isTeam;
        private static MethodInfo _setTeam;
        private static FieldInfo _draftField;
        /// <summary>
        /// Frame in which Close last ran, so a second Escape check in that frame is also eaten.
        /// </summary>
        private static int _closedFrame = -1;

        // Escape while the chat is written: the chat is closed and the key is kept from
        // the game. Off, the game's Escape handles the chat by itself.
        public static bool EscapeUp(bool pressed)
        {
            // Given whether the game saw Escape, returns whether the game should still act on it.
            // With the setting off the key passes unless a swallow window or a close in this frame
            // is pending. The window is checked first and spent once; then a close in this frame;
            // last, the game's write flag. A close from the input line at t = 10.0 arms the window
            // to 10.6, and a call at 10.1 returns false and disarms it.
            if (!pressed) return pressed;
            EscPressed++;
            EscLastFrame = Time.frameCount;
            if (!Config.EscapeClosesChat && Time.realtimeSinceStartup >= _swallowUntil && _closedFrame != Time.frameCount)
                return pressed;
            try
            {
                if (Time.realtimeSinceStartup < _swallowUntil)
                {
                    // The key of a close the input line already made.
                    _swallowUntil = 0f;
                    // Marks the frame so further checks in the same frame also return false.
                    _closedFrame = Time.frameCount;
                    return false;
                }
                if (_closedFrame == Time.frameCount) return false;
                BindWrite();
                // Without the bound flags, or with the chat not being written, the game keeps its
                // Escape.
                if (_isWrite == null || _setWrite == null || !(bool)_isWrite.Invoke(null, null)) return pressed;
                Close();
                return false;
            }
            catch (Exception error)
            {
                if (!_escLogged)
                {
                    _escLogged = true;
                    Debug.LogWarning("[CCNetcode] escape-closes-chat off: " + error.Message);
                }
            }
            // A failure logs once and hands the key back to the game.
            return pressed;
        }

        // Closes the game's chat and clears the chat's draft field.
        private static void Close()
        {
            // Does nothing when the write flag's setter is missing. The chat's draft field is
            // cleared before the write flag goes off, and the frame is recorded for EscapeUp.
            BindWrite();
            if (_setWrite == null) return;
            if (_draftField != null && _chatInstance != null)
            {
                object chat = _chatInstance.Invoke(null, null);
                if (chat != null) _draftField.SetValue(chat, null);
            }
            _setWrite.Invoke(null, new object[] { false });
            _closedFrame = Time.frameCount;
            EscClosed++;
            EscCloseFrame = Time.frameCount;
        }

        /// <summary>
        /// One status line for the console: the bound members, the open state, the Escape counters,
        /// the Ctrl source and the filter setting.
        /// </summary>
        public static string Report()
        {
            BindWrite();
            string line = "?";
            try { if (_isWrite != null) line = (bool)_isWrite.Invoke(null, null) ? "open" : "closed"; }
            catch (Exception thrown) { line = "threw: " + thrown.Message; }
            return "chat: escape_closes=" + (Config.EscapeClosesChat ? "on" : "off") +
                " type=" + (Game.Find("bk") != null ? "bk" : "MISSING") +
                " isWrite=" + (_isWrite != null ? (_isWrite.IsStatic ? "static" : "INSTANCE") : "MISSING") +
                " setWrite=" + (_setWrite != null ? (_setWrite.IsStatic ? "static" : "INSTANCE") : "MISSING") +
                " draft=" + (_draftField != null ? _draftField.Name : "MISSING") +
                " line=" + line +
                " | hud_escape_seen=" + EscPressed + " (frame " + EscLastFrame + " of " + Time.frameCount + ")" +
                " closes=" + EscClosed + " (frame " + EscCloseFrame + ")" +
                " bind=" + (_bindError ?? "ok") +
                " | ctrl=" + (CtrlHeld() ? "held" : "up") +
                " ctrl_src=" + (CtrlAsyncOn() ? "async" : "events user32_off=" + _ctrlAsyncError) +
                " ctrl_events=" + CtrlDowns + "/" + CtrlUps +
                " | filter=" + (ClientPrefs.ChatFilterOff ? "off (players' lines as sent)" : "game") + " masked_lines=" + SentReport() +
                " | " + TeamNotice.Report();
        }

        /// <summary>
        /// args[1] is the verb and args[2] its setting. No verb or "filter" alone reports; "filter
        /// off" or "0" sets the filter-off preference and "on" or "1" clears it, both followed by a
        /// report. Any other verb or setting, such as "chat filter maybe", prints the usage line
        /// instead. Returns false in every case.
        /// </summary>
        internal static bool Command(object[] args)
        {
            string verb = args.Length > 1 && args[1] != null ? args[1].ToString().Trim().ToLowerInvariant() : string.Empty;
            string setting = args.Length > 2 && args[2] != null ? args[2].ToString().Trim().ToLowerInvariant() : string.Empty;
            bool report = verb.Length == 0 || verb == "filter";
            if (verb == "filter")
            {
                if (setting == "off" || setting == "0") ClientPrefs.ChatFilterOff = true;
                else if (setting == "on" || setting == "1") ClientPrefs.ChatFilterOff = false;
                else report = setting.Length == 0;
            }
            Debug.Log(report ? Report()
                : "[CCNetcode] chat: \"chat\" reports, \"chat filter off\" / \"chat filter on\" the player's setting for the game's profanity filter in chat.");
            return false;
        }

        // A kept Escape whose game pass never came does not keep the next Escape from
        // closing the chat: it lapses when the key is released.
        private static void Disarm()
        {
            // Called at the start of DrawOpen. An armed window lapses on Escape's key-up, or on
            // any later frame than the one it was armed in once Escape is physically up.
            if (_swallowUntil <= 0f) return;
            try
            {
                Event current = Event.current;
                bool keyUp = current != null && current.type == EventType.KeyUp && current.keyCode == KeyCode.Escape;
                if (keyUp || (Time.frameCount > _armFrame && !Input.GetKey(KeyCode.Escape)))
                    _swallowUntil = 0f;
            }
            catch (Exception) { }
        }

        // Team chat, the game's own flag.
        private static bool IsTeam()
        {
            // False when the flag is not bound or reading it fails.
            BindWrite();
            try { return _isTeam != null && (bool)_isTeam.Invoke(null, null); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Silently does nothing when the setter is missing or throws.
        /// </summary>
        private static void SetTeam(bool team)
        {
            BindWrite();
            try { if (_setTeam != null) _setTeam.Invoke(null, new object[] { team }); }
            catch (Exception) { }
        }

        // Team chat is offered only in a team mode and when the local player has a team.
        private static bool TeamChat()
        {
            // Team chat needs a mode value above 1 other than 16 and a positive local team number.
            int mode = Teams.Mode();
            return mode > 1 && mode != 16 && LocalTeam() > 0;
        }

        /// <summary>
        /// Local team number cached for the frame in _teamFrame; 0 means none.
        /// </summary>
        private static int _localTeam;
        private static int _teamFrame = -1;
        private static bool _teamBound;
        private static MethodInfo _playersInstance;
        private static MethodInfo _getTeam;
        private static FieldInfo _localPlayer;

        /// <summary>
        /// Reads the local player's team once per frame. Members are bound on the first call, and
        /// any missing piece, failure or destroyed object gives 0.
        /// </summary>
        private static int LocalTeam()
        {
            if (Time.frameCount == _teamFrame) return _localTeam;
            _teamFrame = Time.frameCount;
            _localTeam = 0;
            try
            {
                if (!_teamBound)
                {
                    _teamBound = true;
                    Type manager = Game.Find("PlayerManager");
                    _playersInstance = manager == null ? null : manager.GetMethod("get_Instance",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _localPlayer = manager == null ? null : manager.GetField("LocalPlayer",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _getTeam = _localPlayer == null ? null : _localPlayer.FieldType.GetMethod("get_Team",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (_playersInstance == null || _getTeam == null)
                        Debug.LogWarning("[CCNetcode] team chat: the local team was not bound, the line goes to everyone");
                }
                if (_playersInstance == null || _getTeam == null) return 0;
                // A destroyed manager or player counts as none.
                object players = _playersInstance.Invoke(null, null);
                UnityEngine.Object primary = players as UnityEngine.Object;
                // A destroyed Unity object compares equal to null while its reference is not null;
                // both cases count as no manager.
                if (players == null || (!ReferenceEquals(primary, null) && primary == null)) return 0;
                object local = _localPlayer.GetValue(players);
                primary = local as UnityEngine.Object;
                if (local == null || (!ReferenceEquals(primary, null) && primary == null)) return 0;
                // The team getter's result is converted to int whatever numeric type it returns.
                _localTeam = Convert.ToInt32(_getTeam.Invoke(local, null));
            }
            catch (Exception) { _localTeam = 0; }
            return _localTeam;
        }

        // The game's own "chat enabled" flag, a static property of jb.
        private static bool _enableBound;
        /// <summary>
        /// Getter and setter of the game's chat-enabled property, both null when either is missing.
        /// </summary>
        private static MethodInfo _chatEnabled;
        private static MethodInfo _setChatEnabled;

        private static void BindEnable()
        {
            // Bound once; a missing type or property leaves both null and logs a warning.
            if (_enableBound) return;
            _enableBound = true;
            try
            {
                Type type = Game.Find("jb");
                _chatEnabled = type == null ? null : type.GetMethod("get_EnableBattleChat",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _setChatEnabled = type == null ? null : type.GetMethod("set_EnableBattleChat",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(bool) }, null);
            }
            catch (Exception) { _chatEnabled = null; _setChatEnabled = null; }
            if (_chatEnabled == null || _setChatEnabled == null)
                Debug.LogWarning("[CCNetcode] chat: the Game chat option was not found, the line is always allowed");
        }

        private static bool ChatEnabled()
        {
            // Missing bindings or a failed read count as enabled, so chat is never blocked by a
            // bind failure.
            BindEnable();
            try { return _chatEnabled == null || (bool)_chatEnabled.Invoke(null, null); }
            catch (Exception) { return true; }
        }

        // The flag is opened for the close and put back off afterwards, even when
        // closing throws.
        private static void ForceClose()
        {
            // Used by DrawOpen when the chat is being written while the game's chat option is off.
            // Does nothing without the setter; the option ends up false whether or not Close
            // succeeded.
            BindEnable();
            if (_setChatEnabled == null) return;
            try
            {
                try
                {
                    _setChatEnabled.Invoke(null, new object[] { true });
                    Close();
                }
                catch (Exception) { }
            }
            finally
            {
                try { _setChatEnabled.Invoke(null, new object[] { false }); }
                catch (Exception) { }
            }
        }

        // Sets the game's own "ebc" chat option to True once and remembers having done
        // so: a "False" found later is the player's own choice.
        internal const string EnableResetKey = "cc_ebc_reset_1";

        /// <summary>
        /// Runs the reset once per PlayerPrefs store. The marker key is written together with the
        /// "ebc" pref, and the live property is set too when it is bound.
        /// </summary>
        public static void EnableOnce()
        {
            try
            {
                if (UnityEngine.PlayerPrefs.GetInt(EnableResetKey, 0) != 0) return;
                UnityEngine.PlayerPrefs.SetString("ebc", "True");
                UnityEngine.PlayerPrefs.SetInt(EnableResetKey, 1);
                BindEnable();
                if (_setChatEnabled != null) _setChatEnabled.Invoke(null, new object[] { true });
            }
            catch (Exception error)
            {
                Debug.LogWarning("[CCNetcode] chat: the Game chat option was not reset: " + error.Message);
            }
        }

        // The game's own profanity filter (key "ebwf", jb.EnableBadWorldFilter) is turned
        // on once and the reset remembered; a later "off" is the player's own.
        private static bool _filterChecked = false;
        /// <summary>
        /// PlayerPrefs key of the profanity filter flag, compared against the string "False".
        /// </summary>
        private const string FilterPref = "ebwf";
        internal const string FilterResetKey = "cc_ebwf_reset_1";

        /// <summary>
        /// Guarded twice: once per session by _filterChecked, and for good by the marker key. The
        /// pref is set to "True" and the property to true. A message is logged only when the pref
        /// or the property was off beforehand.
        /// </summary>
        public static void FilterOnce()
        {
            if (_filterChecked) return;
            _filterChecked = true;
            try
            {
                if (UnityEngine.PlayerPrefs.GetInt(FilterResetKey, 0) != 0) return;
                Type type = Game.Find("jb");
                MethodInfo preference = type == null ? null : type.GetMethod("get_EnableBadWorldFilter",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                MethodInfo assign = type == null ? null : type.GetMethod("set_EnableBadWorldFilter",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(bool) }, null);
                if (preference == null || assign == null)
                {
                    Debug.LogWarning("[CCNetcode] chat: the game's profanity filter switch was not found, the filter is left as it is");
                    return;
                }
                // A missing pref is read as "True", so only a stored "False" in any letter case
                // counts as off.
                bool wasOn = !string.Equals(UnityEngine.PlayerPrefs.GetString(FilterPref, "True"), "False",
                    StringComparison.OrdinalIgnoreCase);
                UnityEngine.PlayerPrefs.SetString(FilterPref, "True");
                // The property is read after the pref is written and before true is assigned;
                // either the pref or this reading being off leads to the message.
                bool iGaveItBack = (bool)preference.Invoke(null, null);
                assign.Invoke(null, new object[] { true });
                UnityEngine.PlayerPrefs.SetInt(FilterResetKey, 1);
                if (!wasOn || !iGaveItBack)
                    Debug.Log("[CCNetcode] chat: the game's profanity filter was off (setbadword 0), it is on again");
            }
            catch (Exception error)
            {
                Debug.LogWarning("[CCNetcode] chat: the game's profanity filter was not reset: " + error.Message);
            }
        }

        // Ctrl as the player types: read from user32 while that works, otherwise from the
        // chat's key events, and only while the chat writes and the window has the focus.
        private static int _writingFrame = -1;

        /// <summary>
        /// Frame of the last user32 read, so GetAsyncKeyState is called at most once per frame.
        /// </summary>
        private static int _ctrlFrame = -1;
        /// <summary>
        /// Lock for Moderators and Joins, which OnPacket and Joined write and Read, RainbowNick,
        /// Line and Label read.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Set by DrawOpen on each pass; read together with _writingFrame so the value lapses one
        /// frame after DrawOpen stops running.
        /// </summary>
        private static bool _writing;
        /// <summary>
        /// Ctrl state taken from the chat's own key events, used when user32 is off.
        /// </summary>
        private static bool _ctrlEvents;
        private static bool _ctrlAsync;
        private static bool _ctrlAsyncOff;
        private static string _ctrlAsyncError;
        public static int CtrlDowns;
        public static int CtrlUps;

        /// <summary>
        /// False unless DrawOpen marked the chat as written this frame or the last one and the
        /// window has focus. Then the user32 reading is used, or the event-based state once user32
        /// is off.
        /// </summary>
        private static bool CtrlHeld()
        {
            if (!_writing || _writingFrame < Time.frameCount - 1 || !Application.isFocused) return false;
            if (!CtrlAsyncOn()) return _ctrlEvents;
            return _ctrlAsync;
        }

        private static bool CtrlAsyncOn()
        {
            // The first exception switches user32 off for the session and keeps its type for
            // Report.
            if (_ctrlAsyncOff || _ctrlFrame == Time.frameCount) return !_ctrlAsyncOff;
            _ctrlFrame = Time.frameCount;
            try { _ctrlAsync = CtrlKeyDown(); }
            catch (Exception error)
            {
                _ctrlAsyncOff = true;
                _ctrlAsync = false;
                _ctrlAsyncError = error.GetType().Name;
                Debug.LogWarning("[CCNetcode] chat: Ctrl from user32 off (" + _ctrlAsyncError + "), the chat's key events carry it");
            }
            return !_ctrlAsyncOff;
        }

        /// <summary>
        /// Called from DrawOpen each pass. Not writing or unfocused clears the state. A left or
        /// right Control key event sets it directly and is counted. Any other event except Layout,
        /// Repaint and Ignore takes the event's Control modifier.
        /// </summary>
        private static void CtrlEvent(bool writing)
        {
            Event current = Event.current;
            if (!writing || !Application.isFocused)
            {
                _ctrlEvents = false;
                return;
            }
            if (current == null) return;
            if (current.type == EventType.KeyDown || current.type == EventType.KeyUp)
            {
                if (current.keyCode == KeyCode.LeftControl || current.keyCode == KeyCode.RightControl)
                {
                    _ctrlEvents = current.type == EventType.KeyDown;
                    if (_ctrlEvents) CtrlDowns++;
                    else CtrlUps++;
                    return;
                }
            }
            if (current.type != EventType.Layout && current.type != EventType.Repaint && current.type != EventType.Ignore)
                _ctrlEvents = current.control;
        }

        // The HUD's TAB panel, off while the chat is writing; it counts for the frame it
        // was set in only.
        private static bool _hudTab;

        /// <summary>
        /// Frame in which _hudTab was set; HudTab answers true only within that frame.
        /// </summary>
        private static int _hudTabFrame = -1;

        /// <summary>
        /// The HUD's TAB state, forced off while the chat is written and remembered for this frame.
        /// </summary>
        public static bool TabHeld(bool held)
        {
            _hudTab = held && !Writing();
            _hudTabFrame = Time.frameCount;
            return _hudTab;
        }

        internal static bool HudTab()
        {
            return _hudTab && _hudTabFrame == Time.frameCount;
        }

        internal static bool Writing()
        {
            // Written this frame or the one before.
            return _writing && _writingFrame >= Time.frameCount - 1;
        }

        private static void BindWrite()
        {
            // Binds the chat type's members once. A missing type leaves every member null and
            // records the reason for Report; a missing write flag does the same for Escape
            // handling.
            if (_escBound) return;
            _escBound = true;
            Type type = Game.Find("bk");
            if (type == null)
            {
                _bindError = "chat type not found";
                Debug.LogWarning("[CCNetcode] escape-closes-chat off: chat type not found");
                return;
            }
            _isWrite = type.GetMethod("get_IsWrite",
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            _setWrite = type.GetMethod("set_IsWrite",
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(bool) }, null);
            _chatInstance = type.GetMethod("get_Instance",
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // Team chat is the game's own flag.
            _isTeam = type.GetMethod("get_IsTeam",
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            _setTeam = type.GetMethod("set_IsTeam",
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(bool) }, null);
            if (_isTeam == null || _setTeam == null)
                Debug.LogWarning("[CCNetcode] team chat off: the chat's team flag was not found");
            if (_isWrite == null || _setWrite == null)
            {
                _bindError = "write flag not found";
                Debug.LogWarning("[CCNetcode] escape-closes-chat off: the chat's write flag was not found");
            }
            // The draft is the chat's only instance string field; with more than one
            // none is taken.
            FieldInfo[] strings = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Takes the first instance string field. A second one clears it and ends the loop, so
            // with fields [int, string a, string b] no draft field is bound.
            for (int i = 0; i < strings.Length; i++)
            {
                if (strings[i].FieldType != typeof(string)) continue;
                _draftField = _draftField == null ? strings[i] : null;
                if (_draftField == null) return;
            }
        }

        // Hands the pointer back to the game as if the chat had held it.
        public static void Restore()
        {
            // Claims the pointer, then runs Pointer's hide path at once; nothing happens while it
            // is already held.
            if (_holdsCursor) return;
            _holdsCursor = true;
            Pointer(false);
        }

        /// <summary>
        /// _holdsCursor: the chat showed the pointer and still owes the hide. _cursorBound: the HUD
        /// members were looked up.
        /// </summary>
        private static bool _holdsCursor, _cursorBound;
        private static MethodInfo _menuShown, _hideCursor, _hudInstance;

        // The pointer is shown while the chat writes; on close the game's HUD hides it
        // again unless its menu is up or TAB is held.
        private static void Pointer(bool writing)
        {
            // While writing with the setting on, the pointer is shown and unlocked and marked as
            // held.
            if (writing && Config.ChatCursor)
            {
                _holdsCursor = true;
                Cursor.visible = true;
                Screen.lockCursor = false;
                return;
            }
            // The hide path runs once per hold; a pass that leaves early clears the hold unless
            // TAB re-arms it.
            if (!_holdsCursor) return;
            _holdsCursor = false;
            try
            {
                if (!_cursorBound)
                {
                    _cursorBound = true;
                    Type type = Game.Find("GameHUD");
                    _menuShown = type == null ? null : type.GetMethod("get_IsShowMenu",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _hideCursor = type == null ? null : type.GetMethod("HideCursor",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _hudInstance = type == null ? null : type.GetMethod("get_Instance",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                }
                UnityEngine.Object hud = _hudInstance == null ? null : _hudInstance.Invoke(null, null) as UnityEngine.Object;
                // Without a HUD instance the hold is already cleared and the pointer is left as it
                // is.
                if (hud == (UnityEngine.Object)null) return;
                // The game's own menu owns the pointer while up.
                if (_menuShown != null && (bool)_menuShown.Invoke(null, null)) return;
                if (_hideCursor != null)
                {
                    // Under TAB the score panel keeps the pointer; it is hidden later.
                    if (Input.GetKey(KeyCode.Tab)) { _holdsCursor = true; return; }
                    _hideCursor.Invoke(null, null);
                }
                else { Cursor.visible = false; Screen.lockCursor = true; }
            }
            catch (Exception) { }
        }

        // Renders the history above the box. True when the pass drew the history; the
        // caller lays out its own fields when false.
        private static readonly List<Entry> Log = new List<Entry>();

        /// <summary>
        /// True while the panel follows the newest line; scrolling up clears it, and Ctrl+End or
        /// reopening sets it again.
        /// </summary>
        private static bool _stick = true;

        /// <summary>
        /// Bumped by Restamp; a row whose Stamp differs rebuilds its shown text, head and bold
        /// text.
        /// </summary>
        private static int _stamp;
        private static string _systemBold;

        /// <summary>
        /// Per GUI pass: disarms a lapsed swallow window, closes the chat if the game's option is
        /// off, records the writing state for the Ctrl, TAB and Writing checks, and updates the
        /// pointer. Without writing or history it returns false and the caller draws the game's
        /// list. Otherwise the history panel is drawn above the input, and true is returned.
        /// </summary>
        public static bool DrawOpen(bool writing, Rect list, Rect input, ArrayList live)
        {
            Disarm();
            if (writing && !ChatEnabled())
            {
                ForceClose();
                writing = false;
            }
            _writing = writing;
            _writingFrame = Time.frameCount;
            CtrlEvent(writing);
            Pointer(writing);
            if (!writing || !Config.ChatHistory) { _open = false; _replay = false; return false; }

            Rect area = InputArea(input);
            // The history panel sits just above the input area, half the game's list high.
            float height = Mathf.Max(80f, list.height * 0.5f);
            Rect area2 = new Rect(area.x, area.y - height - 2f, area.width, height);
            // A fresh open sticks to the bottom, drops any pending scroll and forgets the kept
            // placements.
            if (!_open) { _open = true; _stick = true; _upBy = 0f; _placed = false; }
            Event wheel = Event.current;
            // Page keys scroll 140 pixels, Ctrl+End goes back to the bottom, and the wheel scrolls
            // delta times 24. Each handled event is used so it does not reach the game.
            if (wheel != null && wheel.type == EventType.KeyDown && wheel.keyCode == KeyCode.PageUp)
            {
                Up(140f);
                wheel.Use();
            }
            else if (wheel != null && wheel.type == EventType.KeyDown && wheel.keyCode == KeyCode.PageDown)
            {
                Down(140f);
                wheel.Use();
            }
            else if (wheel != null && wheel.type == EventType.KeyDown && wheel.keyCode == KeyCode.End && wheel.control)
            {
                _stick = true;
                _upBy = 0f;
                wheel.Use();
            }
            else if (wheel != null && wheel.type == EventType.ScrollWheel)
            {
                if (wheel.delta.y < 0f) Up(-wheel.delta.y * ReplaySlack);
                else Down(wheel.delta.y * ReplaySlack);
                wheel.Use();
            }
            // A huge scroll position makes the scroll view show its bottom; a pending scroll up is
            // taken off it later.
            if (_stick || _upBy > 0f) _scroll.y = 1000000f;

            // Everything kept, newest last; stuck to the bottom only the newest rows
            // are laid out.
            List<Entry> rows = Gather(live);
            // With 100 rows and the panel stuck, rows 60 to 99 are laid out; scrolled away, all
            // 100 are.
            int first = _stick ? Math.Max(0, rows.Count - StuckRows) : 0;
            // The panel's background: one translucent black pixel.
            if (_panel == null)
            {
                // Made once and hidden from scene unloads; it is never rebuilt.
                Texture2D blend = new Texture2D(1, 1);
                blend.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.55f));
                blend.Apply();
                blend.hideFlags = HideFlags.HideAndDontSave;
                _panel = new GUIStyle();
                _panel.normal.background = blend;
                _panel.padding = new RectOffset(6, 2, 4, 4);
            }
            BindSkin();
            // Each row style prefers the style seen at the game's label site, then the battle
            // skin, then GUI.skin.label. Nickname heads are top-aligned, rich and unwrapped; text
            // styles get cached wrapping copies.
            GUIStyle nickStyle = FlatCopy(RichCopy(TopCopy(_nickStyle ?? _skinNick ?? GUI.skin.label)));
            GUIStyle textStyle = Wrapped(TopCopy(_textStyle ?? _skinText ?? GUI.skin.label), ref _wrapText, ref _wrapTextOf);
            GUIStyle noticeStyle = Wrapped(_noticeStyle ?? _skinNick ?? GUI.skin.label, ref _wrapNotice, ref _wrapNoticeOf);
            GUIStyle achievementStyle = Wrapped(_achievementStyle ?? _skinAchievement ?? _noticeStyle ?? _skinNick ?? GUI.skin.label, ref _wrapAchievement, ref _wrapAchievementOf);
            GUIStyle systemStyle = Wrapped(TopCopy(_systemTextStyle ?? _skinSystem ?? _noticeStyle ?? _skinNick ?? GUI.skin.label), ref _wrapSystem, ref _wrapSystemOf);
            GUIStyle systemLabelStyle = TopCopy(_systemLabelStyle ?? _noticeStyle ?? _skinNick ?? GUI.skin.label);
            string systemLabel = _systemLabelText ?? Text("[System]");
            string teamPrefix = (string)TeamPrefix(Text(TeamKey));
            string privatePrefix = Text("[T] [Admin] ");
            bool bold = Config.ChatBoldNotice;
            // Must run before the row loop so a settings, moderator or prefix change moves the
            // stamp first.
            Restamp(bold, teamPrefix, privatePrefix, systemLabel);
            // A row's shown text is rebuilt only when the stamp changed.
            for (int i = first; i < rows.Count; i++)
            {
                Entry row = rows[i];
                if (row.Stamp == _stamp) continue;
                row.Stamp = _stamp;
                // Player lines show the text as sent when the filter is off; other rows show the
                // game's text.
                row.Shown = row.Type == TypePublic || row.Type == TypeTeam || row.Type == TypePrivate
                    ? AsSent(row.Text) : row.Text;
                row.Head = null;
                row.Bold = null;
            }
            // Row width is the panel less its padding and the scrollbar, at least 40 pixels.
            float scrollerWidth = Mathf.Max(15f, GUI.skin.verticalScrollbar.fixedWidth) + GUI.skin.verticalScrollbar.margin.horizontal;
            float bodyWidth = Mathf.Max(40f, area2.width - _panel.padding.horizontal - scrollerWidth);
            GUILayoutOption[] lineWidth = RowWidth(bodyWidth);
            GUILayoutOption[] noExpand = NoExpand();
            // The replay decision is taken on Layout and kept for the rest of that event cycle, so
            // Repaint follows the same path.
            if (wheel != null && wheel.type == EventType.Layout)
                _replay = Placed(rows, first, area2, bodyWidth, bold, nickStyle, textStyle, noticeStyle, achievementStyle, systemStyle, systemLabelStyle);
            if (_replay)
            {
                Replay(area2, teamPrefix, privatePrefix, bold, wheel);
            }
            else
            {
            // Rects are captured on Repaint only, when GUILayout has assigned them.
            bool render = wheel != null && wheel.type == EventType.Repaint;
            _placed = false;
            _placedUsed = 0;
            // The Layout pass's inputs are kept so Keep can check the Repaint saw the same rows.
            if (wheel != null && wheel.type == EventType.Layout) { _laidGather = _gatherVersion; _laidStamp = _stamp; _laidFirst = first; _laidCount = rows.Count; }
            GUILayout.BeginArea(area2, GUIContent.none, GUIStyle.none);
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(_panel, LayoutOptions.None);
            Vector2 scrollIn = _scroll;
            bool always = false;
            bool auto = false;
            GUIStyle viewStyle = GUIStyle.none;
            GUIStyle barStyle = GUI.skin.verticalScrollbar;
            _scroll = GUILayout.BeginScrollView(scrollIn, always, auto, viewStyle, barStyle, LayoutOptions.MaxHeight(area2.height - 10f));
            // Capture needs the scroll group's content size; without it no placements are kept and
            // every pass is laid out.
            bool captured = render && ScrollContent(out _placedContent);
            for (int i = first; i < rows.Count; i++)
            {
                Entry row = rows[i];
                if (row.Type == TypePublic || row.Type == TypeTeam || row.Type == TypePrivate)
                {
                    string tag = row.Type == TypeTeam ? teamPrefix : row.Type == TypePrivate ? privatePrefix : "";
                    bool litName = RainbowNick(row.Nick);
                    // Rainbow heads change every colour step, so only plain heads are cached on
                    // the row.
                    string head = litName ? Line("{0}{1}:", tag, row.Nick, row.Team) : row.Head ?? (row.Head = Line("{0}{1}:", tag, row.Nick, row.Team));
                    string opener = head;
                    // Clears the rim Line just flagged, since this panel draws its own labels and
                    // the flag must not carry over to a later Label call.
                    _rimFor = null;
                    GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, lineWidth);
                    GUILayout.Label(opener, nickStyle, noExpand);
                    if (captured) Place(litName ? KindRainbow : KindText, row, opener, nickStyle, false);
                    GUILayout.Space(2f);
                    GUILayout.Label(row.Shown, textStyle, LayoutOptions.None);
                    if (captured) Place(KindText, row, row.Shown, textStyle, false);
                    GUILayout.EndHorizontal();
                    continue;
                }
                if (row.Type == TypeSystem)
                {
                    string label = bold ? _systemBold : systemLabel;
                    string text = bold ? BoldText(row) : row.Text;
                    GUIStyle labelWrap = bold ? RichCopy(systemLabelStyle) : systemLabelStyle;
                    GUIStyle textWrap = bold ? RichCopy(systemStyle) : systemStyle;
                    GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, lineWidth);
                    GUILayout.Label(label, labelWrap, noExpand);
                    if (captured) Place(KindText, row, label, labelWrap, false);
                    GUILayout.Space(2f);
                    GUILayout.Label(text, textWrap, LayoutOptions.None);
                    if (captured) Place(KindText, row, text, textWrap, false);
                    GUILayout.EndHorizontal();
                    continue;
                }
                if (row.Type == TypeAchievement)
                {
                    string text = bold ? BoldText(row) : row.Text;
                    GUIStyle wrap = bold ? RichCopy(achievementStyle) : achievementStyle;
                    GUILayout.Label(text, wrap, lineWidth);
                    if (captured) Place(KindText, row, text, wrap, false);
                    continue;
                }
                // Every remaining type is drawn as a notice. A join notice whose player is a
                // moderator gets the rainbow name; otherwise the text is bolded when the setting
                // asks.
                string mark = row.Text;
                GUIStyle style = noticeStyle;
                bool lit = JoinRainbow(row);
                if (lit) { style = RichCopy(noticeStyle); mark = JoinLine(row, bold); }
                else if (bold) mark = BoldText(row);
                if (bold) style = RichCopy(style);
                GUILayout.Label(mark, style, lineWidth);
                if (captured) Place(lit ? KindJoin : KindText, row, mark, style, lit);
            }
            GUILayout.EndScrollView();
            // Rects of the scroll view and the panel, relative to the panel area, for Replay.
            if (captured) _placedScroll = GUILayoutUtility.GetLastRect();
            GUILayout.EndVertical();
            if (captured) _placedPanel = GUILayoutUtility.GetLastRect();
            GUILayout.EndArea();
            if (captured) Keep(rows, first, area2, bodyWidth, bold, nickStyle, textStyle, noticeStyle, achievementStyle, systemStyle, systemLabelStyle);
            }
            // A scroll up asked while stuck to the bottom is paid out once the view
            // stands at the bottom.
            if (_upBy > 0f && wheel != null && wheel.type == EventType.Repaint)
            {
                _scroll.y = Mathf.Max(0f, _scroll.y - _upBy);
                _upBy = 0f;
            }
            return true;
        }

        /// <summary>
        /// Shared buffer for Rainbow's text.
        /// </summary>
        private static readonly StringBuilder Builder = new StringBuilder(256);

        // Style copies remembered per source style.
        private static readonly Dictionary<GUIStyle, GUIStyle> Rich = new Dictionary<GUIStyle, GUIStyle>();
        /// <summary>
        /// Like Rich, each cache is cleared whole once it holds more than 32 styles.
        /// </summary>
        private static readonly Dictionary<GUIStyle, GUIStyle> Top = new Dictionary<GUIStyle, GUIStyle>();
        private static readonly Dictionary<GUIStyle, GUIStyle> Flat = new Dictionary<GUIStyle, GUIStyle>();

        // One drawn label of a laid-out pass, for the replay.
        private sealed class Placement
        {
            /// <summary>
            /// Rect inside the scroll content, as captured on Repaint.
            /// </summary>
            internal Rect Rect;
            internal string Text;
            internal GUIStyle Style;
            internal Entry Row;
            internal byte Kind;
            /// <summary>
            /// Join: the row has a name span, so Placed rechecks its rainbow state. Lit: whether it
            /// was drawn in rainbow.
            /// </summary>
            internal bool Join;
            internal bool Lit;
        }

        /// <summary>
        /// Placements filled in the current capture; the list itself is reused and never shrinks.
        /// </summary>
        private static int _placedUsed;

        /// <summary>
        /// Records the last laid-out label. Placement objects are reused by index, so a pass
        /// allocates only beyond the largest count seen so far.
        /// </summary>
        private static void Place(byte kind, Entry row, string text, GUIStyle style, bool lit)
        {
            Placement spot;
            if (_placedUsed < Placements.Count) spot = Placements[_placedUsed];
            else { spot = new Placement(); Placements.Add(spot); }
            _placedUsed++;
            spot.Rect = GUILayoutUtility.GetLastRect();
            spot.Kind = kind;
            spot.Row = row;
            spot.Text = text;
            spot.Style = style;
            spot.Join = row.JoinLength > 0;
            spot.Lit = lit;
        }

        // The inputs of the last laid-out pass and its placements; the replay reuses them
        // while the next pass has the same inputs.
        private static readonly List<Placement> Placements = new List<Placement>();
        /// <summary>
        /// Inputs of the last Layout pass, compared by Keep against those of the Repaint that
        /// captured.
        /// </summary>
        private static int _laidGather = -1, _laidStamp = -1, _laidFirst = -1, _laidCount = -1;

        /// <summary>
        /// Keeps this Repaint's inputs and styles for Placed. The placements become usable only
        /// when the preceding Layout saw the same gather version, stamp, first row and row count,
        /// meaning the rows did not change within the event cycle.
        /// </summary>
        private static void Keep(List<Entry> rows, int first, Rect area, float rowWidth, bool bold, GUIStyle nick, GUIStyle text, GUIStyle notice, GUIStyle achievement, GUIStyle systemText, GUIStyle systemLabel)
        {
            _placedGather = _gatherVersion;
            _placedStamp = _stamp;
            _placedFirst = first;
            _placedCount = rows.Count;
            _placedArea = area;
            _placedRowWidth = rowWidth;
            _placedBold = bold;
            _placedNick = nick;
            _placedText = text;
            _placedNotice = notice;
            _placedAchievement = achievement;
            _placedSystemText = systemText;
            _placedSystemLabel = systemLabel;
            _placedBar = GUI.skin.verticalScrollbar;
            _placedView = GUI.skin.scrollView;
            _placed = _laidGather == _gatherVersion && _laidStamp == _stamp && _laidFirst == first && _laidCount == rows.Count;
        }

        private static int _placedGather = -1, _placedStamp = -1, _placedFirst = -1, _placedCount = -1;
        private static Rect _placedArea;
        private static float _placedRowWidth;
        private static bool _placedBold;
        private static GUIStyle _placedNick, _placedText, _placedNotice, _placedAchievement, _placedSystemText, _placedSystemLabel, _placedBar, _placedView;
        private static bool _placed, _replay;
        private static Rect _placedPanel, _placedScroll, _placedContent;

        // True when the kept placements still match this pass's inputs and no scroll up
        // is pending.
        private static bool Placed(List<Entry> rows, int first, Rect area, float rowWidth, bool bold, GUIStyle nick, GUIStyle text, GUIStyle notice, GUIStyle achievement, GUIStyle systemText, GUIStyle systemLabel)
        {
            // Any change of rows, stamp, first row, area, width, bold, any style object or the
            // skin's scroll styles, or a pending scroll up, forces a new layout.
            if (!_placed || _upBy > 0f || _placedGather != _gatherVersion || _placedStamp != _stamp || _placedFirst != first || _placedCount != rows.Count || _placedArea != area || _placedRowWidth != rowWidth || _placedBold != bold || !ReferenceEquals(_placedNick, nick) || !ReferenceEquals(_placedText, text) || !ReferenceEquals(_placedNotice, notice) || !ReferenceEquals(_placedAchievement, achievement) || !ReferenceEquals(_placedSystemText, systemText) || !ReferenceEquals(_placedSystemLabel, systemLabel) || !ReferenceEquals(_placedBar, GUI.skin.verticalScrollbar) || !ReferenceEquals(_placedView, GUI.skin.scrollView)) return false;
            for (int i = 0; i < _placedUsed; i++)
            {
                Placement row = Placements[i];
                // A join notice whose moderator status changed since capture also needs a new
                // layout.
                if (row.Join && JoinRainbow(row.Row) != row.Lit) return false;
            }
            return true;
        }

        // The kept labels drawn into their own rects: only the rows near the visible part
        // of the scroll, with rainbow names and joined rows rebuilt for the colour step.
        private static void Replay(Rect area, string teamPrefix, string privatePrefix, bool bold, Event e)
        {
            // Redraws the panel without GUILayout, inside the kept rects. Non-Repaint events only
            // pass through the scroll view so its scrollbar keeps working.
            GUI.BeginGroup(area, GUIContent.none, GUIStyle.none);
            GUI.Box(_placedPanel, GUIContent.none, _panel);
            _scroll = GUI.BeginScrollView(_placedScroll, _scroll, _placedContent, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            if (e != null && e.type == EventType.Repaint)
            {
                // With the scroll at 300 and a 150-pixel view, labels ending at or below 276 and
                // starting at or above 474 are drawn. Placements are in top-to-bottom order, so
                // the first one below the band ends the loop.
                float topBand = _scroll.y - ReplaySlack;
                float botBand = _scroll.y + _placedScroll.height + ReplaySlack;
                for (int i = 0; i < _placedUsed; i++)
                {
                    Placement row = Placements[i];
                    if (row.Rect.yMax < topBand) continue;
                    if (row.Rect.y > botBand) break;
                    string drawn = row.Text;
                    if (row.Kind == KindRainbow)
                    {
                        Entry entry = row.Row;
                        string opener = Line("{0}{1}:", entry.Type == TypeTeam ? teamPrefix : entry.Type == TypePrivate ? privatePrefix : "", entry.Nick, entry.Team);
                        // The rim flag set by Line is cleared, as in the laid-out path.
                        _rimFor = null;
                        drawn = opener;
                    }
                    else if (row.Kind == KindJoin)
                    {
                        drawn = JoinLine(row.Row, bold);
                    }
                    GUI.Label(row.Rect, drawn, row.Style);
                }
            }
            GUI.EndScrollView();
            GUI.EndGroup();
        }

        // The content size of the scroll view being laid out, read from the current
        // layout's top-level group by reflection.
        private static FieldInfo _layoutCurrent, _layoutTop, _clientWidth, _clientHeight;
        private static bool _scrollBound;

        /// <summary>
        /// Reads the content size of the scroll view being laid out from GUILayoutUtility's current
        /// top-level group. The group must be exactly the scroll group type. The members are bound
        /// once; if any is missing, false is returned on every call.
        /// </summary>
        private static bool ScrollContent(out Rect content)
        {
            content = default(Rect);
            if (!_scrollBound)
            {
                _scrollBound = true;
                try
                {
                    _layoutCurrent = typeof(GUILayoutUtility).GetField("current", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _layoutTop = _layoutCurrent == null ? null : _layoutCurrent.FieldType.GetField("topLevel", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    Type group = typeof(GUILayoutUtility).Assembly.GetType("UnityEngine.GUIScrollGroup");
                    _clientWidth = group == null ? null : group.GetField("clientWidth", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _clientHeight = group == null ? null : group.GetField("clientHeight", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch (Exception) { _layoutCurrent = null; }
                if (_layoutCurrent == null || _layoutTop == null || _clientWidth == null || _clientHeight == null)
                {
                    _layoutCurrent = null;
                    Debug.LogWarning("[CCNetcode] chat log: the scroll group was not found, the panel is laid out on every pass");
                }
            }
            if (_layoutCurrent == null) return false;
            try
            {
                object top = _layoutTop.GetValue(_layoutCurrent.GetValue(null));
                if (top == null || top.GetType() != _clientWidth.DeclaringType) return false;
                content = new Rect(0f, 0f, (float)_clientWidth.GetValue(top), (float)_clientHeight.GetValue(top));
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Log version the cached rows were built from; -1 forces a rebuild on the next Gather.
        /// </summary>
        private static int _rowsVersion = -1;

        /// <summary>
        /// The rows returned by Gather: the log followed by the live lines.
        /// </summary>
        private static readonly List<Entry> Rows = new List<Entry>();

        /// <summary>
        /// The live line objects Rows were built from, for the identity check in Gather.
        /// </summary>
        private static readonly List<object> RowsLive = new List<object>();

        // A join notice's name in rainbow while its player is a room moderator.
        private static bool JoinRainbow(Entry row)
        {
            // The span must still fit the text, and the player counts as moderator either when the
            // notice was built or now.
            return row.JoinLength > 0 && Config.ChatNickColors && Config.ChatRainbow &&
                row.JoinStart + row.JoinLength <= row.Text.Length && (row.JoinModerator || Perm.IsRoomModerator(row.JoinAuth));
        }

        private static string JoinLine(Entry row, bool bold)
        {
            // Cached per stamp and colour step. "Bob joined" with span 0 and length 3 becomes
            // Rainbow("Bob") + " joined", wrapped in bold tags when bold is on.
            int step = RainbowNow();
            if (row.Lit != null && row.LitStamp == _stamp && row.LitStep == step) return row.Lit;
            string line = row.Text;
            line = line.Substring(0, row.JoinStart) + Rainbow(line.Substring(row.JoinStart, row.JoinLength)) + line.Substring(row.JoinStart + row.JoinLength);
            if (bold) line = "<b>" + line + "</b>";
            row.Lit = line;
            row.LitStamp = _stamp;
            row.LitStep = step;
            return line;
        }

        // The rows behind one frame: the archive and the lines the game still keeps.
        // The same lines as last time answer with the rows built then.
        private static int _gatherVersion;

        /// <summary>
        /// Returns the cached rows while the log version and every live line object are the same.
        /// Otherwise the rows are rebuilt from the log and the live lines, and _gatherVersion is
        /// bumped so kept placements no longer match.
        /// </summary>
        private static List<Entry> Gather(ArrayList live)
        {
            int count = live == null ? 0 : live.Count;
            bool same = _rowsVersion == _logVersion && count == RowsLive.Count;
            for (int i = 0; same && i < count; i++) same = ReferenceEquals(live[i], RowsLive[i]);
            if (same) return Rows;
            _gatherVersion++;
            Rows.Clear();
            RowsLive.Clear();
            Rows.AddRange(Log);
            _rowsVersion = _logVersion;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    object line = live[i];
                    RowsLive.Add(line);
                    if (line != null && BindLine(line)) Rows.Add(Read(line));
                }
            }
            catch (Exception) { _rowsVersion = -1; }
            return Rows;
        }

        // The stamp moves on whenever a setting, a moderator or a prefix changes.
        private static int _keyFlags = -1, _keyModerators = -1;

        /// <summary>
        /// Setting and prefix strings compared by reference, so a new string with the same value
        /// still moves the stamp.
        /// </summary>
        private static string _keyRed, _keyBlue, _keyDm, _keyTeam, _keyPrivate, _keySystem;

        /// <summary>
        /// Packs the settings into bits: nickname colours and bold notices alone give 1 | 8 = 9.
        /// The stamp moves when the bits, the moderator version or any string differs, and the bold
        /// system label is rebuilt then.
        /// </summary>
        private static void Restamp(bool bold, string team, string privately, string system)
        {
            int flags = (Config.ChatNickColors ? 1 : 0) | (Config.ChatRainbow ? 2 : 0) | (Config.ChatBold ? 4 : 0) | (bold ? 8 : 0) | (ClientPrefs.ChatFilterOff ? 16 : 0) | (_sentUsed ? 32 : 0) | (_sentOff ? 64 : 0);
            int moderators = _moderatorsVersion;
            if (flags == _keyFlags && moderators == _keyModerators && ReferenceEquals(_keyRed, Config.ChatNickRed) && ReferenceEquals(_keyBlue, Config.ChatNickBlue) && ReferenceEquals(_keyDm, Config.ChatNickDm) && ReferenceEquals(_keyTeam, team) && ReferenceEquals(_keyPrivate, privately) && ReferenceEquals(_keySystem, system)) return;
            _keyFlags = flags;
            _keyModerators = moderators;
            _keyRed = Config.ChatNickRed;
            _keyBlue = Config.ChatNickBlue;
            _keyDm = Config.ChatNickDm;
            _keyTeam = team;
            _keyPrivate = privately;
            _keySystem = system;
            _systemBold = "<b>" + system + "</b>";
            _stamp++;
        }

        /// <summary>
        /// Rainbow only with both colour settings on and a nickname in the moderator set.
        /// </summary>
        private static bool RainbowNick(string nick)
        {
            if (!Config.ChatNickColors || !Config.ChatRainbow || string.IsNullOrEmpty(nick)) return false;
            bool known;
            lock (Gate) known = Moderators.Contains(nick);
            return known;
        }

        /// <summary>
        /// Built once per row and cleared when the row's stamp changes.
        /// </summary>
        private static string BoldText(Entry row)
        {
            return row.Bold ?? (row.Bold = "<b>" + row.Text + "</b>");
        }

        // One width option per row width, rebuilt only when the width changes.
        private static GUILayoutOption[] _rowWidth;

        /// <summary>
        /// Width the cached option array was built for.
        /// </summary>
        private static float _rowWidthOf = -1f;

        private static GUILayoutOption[] RowWidth(float width)
        {
            if (_rowWidth == null || width != _rowWidthOf)
            {
                _rowWidthOf = width;
                _rowWidth = new GUILayoutOption[] { LayoutOptions.Width(width) };
            }
            return _rowWidth;
        }

        private static GUILayoutOption[] NoExpand()
        {
            return _noExpand ?? (_noExpand = new GUILayoutOption[] { LayoutOptions.ExpandWidth(false) });
        }

        /// <summary>
        /// Built on first use and kept for the session.
        /// </summary>
        private static GUILayoutOption[] _noExpand;

        // The game's label sites.
        private const int NickLast = 5;
        /// <summary>
        /// Site numbers as Label compares them: 0 to 5 nicknames, 6 line text, 7 to 11 notices, of
        /// which 8 is achievements, 9 the system label and 10 system text. 12 and 13 are the team
        /// and all captions.
        /// </summary>
        private const int NoticeFirst = 7;
        private const int NoticeLast = 11;
        private const int Achievement = 8;
        private const int SystemLabel = 9;
        private const int SystemText = 10;
        private const int CaptionTeam = 12;
        private const int CaptionAll = 13;

        // The input line's caption: "Team:" in the own team's colour or "All:", in
        // Russian when the game's caption is not plain ASCII, with a TAB hint while team
        // chat is offered.
        private static string _captionStock, _captionText;
        /// <summary>
        /// The inputs the cached caption was built for.
        /// </summary>
        private static bool _captionTeam, _captionHint;

        /// <summary>
        /// Rebuilt only when the game's caption, team state, hint or team number changes. Any
        /// character at 128 or above switches to the Russian words. A team caption takes the red
        /// setting for team 1 and the blue one otherwise, and the [TAB] hint is appended while team
        /// chat is offered.
        /// </summary>
        private static string Caption(string stock, bool team)
        {
            bool hint = TeamChat();
            int teamNo = team ? LocalTeam() : 0;
            if (_captionText != null && stock == _captionStock && team == _captionTeam && hint == _captionHint && teamNo == _captionTeamNo)
                return _captionText;
            bool ru = false;
            for (int i = 0; i < stock.Length; i++) if (stock[i] >= 128) { ru = true; break; }
            string caption = team ? ru ? "Команде:" : "Team:" : ru ? "Всем:" : "All:";
            if (team) caption = "<color=#" + (teamNo == 1 ? Config.ChatNickRed : Config.ChatNickBlue) + ">" + caption + "</color>";
            if (hint) caption += " <color=#85827E>[TAB]</color>";
            _captionStock = stock;
            _captionTeam = team;
            _captionHint = hint;
            _captionTeamNo = teamNo;
            _captionText = caption;
            return caption;
        }

        /// <summary>
        /// While stuck, or with a scroll already pending, the distance is added to the pending
        /// scroll and the panel stops following; otherwise the position moves at once, never below
        /// 0.
        /// </summary>
        private static void Up(float by)
        {
            if (_stick || _upBy > 0f) { _stick = false; _upBy += by; return; }
            _scroll.y = Mathf.Max(0f, _scroll.y - by);
        }

        /// <summary>
        /// A pending scroll is reduced first; only without one does the position move. Down never
        /// makes the panel stick again.
        /// </summary>
        private static void Down(float by)
        {
            if (_upBy > 0f) { _upBy = Mathf.Max(0f, _upBy - by); return; }
            _scroll.y += by;
        }

        // Wrapping copies remembered against the styles they wrap, compared by identity.
        private static GUIStyle Wrapped(GUIStyle source, ref GUIStyle copy, ref GUIStyle of)
        {
            // A new wrapping copy is made only when the source differs by reference from the one
            // last wrapped.
            if (copy == null || !ReferenceEquals(of, source))
            {
                of = source;
                copy = Wrapping(source);
            }
            return copy;
        }

        private static GUIStyle Wrapping(GUIStyle style)
        {
            // Copies the style with word wrap on; the source is left untouched.
            GUIStyle copy = new GUIStyle(style);
            copy.wordWrap = true;
            return copy;
        }

        // The game's LanguageManager text, remembered per key; untranslated text is the key.
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Set on the first lookup; the method is searched for once.
        /// </summary>
        private static bool _langBound;

        private static MethodInfo _getText;

        /// <summary>
        /// Translates a key through the game's text lookup. Each key is cached, including failures,
        /// which cache the key itself, so a missing lookup is not retried for that key.
        /// </summary>
        private static string Text(string key)
        {
            string remembered;
            if (Texts.TryGetValue(key, out remembered)) return remembered;
            remembered = key;
            try
            {
                if (!_langBound)
                {
                    _langBound = true;
                    Type type = Game.Find("LanguageManager");
                    _getText = type == null ? null : type.GetMethod("GetText",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                    if (_getText == null) Debug.LogWarning("[CCNetcode] chat log: LanguageManager.GetText was not found, prefixes stay English");
                }
                if (_getText != null) remembered = (_getText.Invoke(null, new object[] { key }) as string) ?? key;
            }
            catch (Exception) { remembered = key; }
            Texts[key] = remembered;
            return remembered;
        }

        internal static bool Russian()
        {
            // True when the translated system label contains a Cyrillic letter.
            string probe = Text("[System]");
            for (int i = 0; i < probe.Length; i++)
                if (probe[i] >= '\u0400' && probe[i] <= '\u04ff') return true;
            return false;
        }

        internal static object TeamPrefix(object prefix)
        {
            string stock = prefix as string;
            // Only the exact team key is swapped, and only when the game's texts are Russian; any
            // other value passes through unchanged.
            return stock == TeamKey && Russian() ? "[Команда] " : prefix;
        }

        // Keeps the game from acting on an Escape that already closed the chat.
        internal static void SwallowEscape()
        {
            // Arms the same window the input line's Escape arms.
            _swallowUntil = Time.realtimeSinceStartup + SwallowWindow;
            _armFrame = Time.frameCount;
        }

        // The game's chat labels drawn through here: their styles are remembered for the
        // log, nicknames coloured, captions replaced and notices optionally bold.
        public static void Label(string text, GUIStyle style, GUILayoutOption[] options, int site)
        {
            // Runs the game's chat label through the chat's rules: line text is shown as sent, and
            // the first style seen at each site is kept for the panel. Captions are replaced,
            // nicknames coloured or rimmed, and notices bolded. A failure draws whatever text and
            // style were reached.
            bool rim = false;
            try
            {
                if (site == 6) text = AsSent(text);
                if (style != null)
                {
                    if (site <= NickLast) { if (_nickStyle == null) _nickStyle = style; }
                    else if (site == 6) { if (_textStyle == null) _textStyle = style; }
                    else if (site == NoticeFirst) { if (_noticeStyle == null) _noticeStyle = style; }
                    else if (site == Achievement) { if (_achievementStyle == null) _achievementStyle = style; }
                    else if (site == SystemLabel)
                    {
                        if (_systemLabelStyle == null) _systemLabelStyle = style;
                        // The label's own text replaces the translated system label in the panel.
                        if (text != null) _systemLabelText = text;
                    }
                    else if (site == SystemText && _systemTextStyle == null) _systemTextStyle = style;
                }
                if (style != null && text != null && (site == CaptionTeam || site == CaptionAll))
                {
                    // The caption shows team when the game says so, or when Ctrl is held while
                    // team chat is offered, matching what Remember does with Ctrl.
                    text = Caption(text, site == CaptionTeam || (CtrlHeld() && TeamChat()));
                    style = RichCopy(style);
                }
                if (style != null && text != null)
                {
                    // A join notice whose player is a moderator gets its name span in rainbow,
                    // found by the notice's exact text.
                    if (site == NoticeFirst && Config.ChatNickColors && Config.ChatRainbow)
                    {
                        Join join;
                        bool known;
                        lock (Gate) known = Joins.TryGetValue(text, out join);
                        if (known && (join.Moderator || Perm.IsRoomModerator(join.AuthId)) && join.Start + join.Length <= text.Length)
                        {
                            style = RichCopy(style);
                            text = text.Substring(0, join.Start) + Rainbow(text.Substring(join.Start, join.Length)) + text.Substring(join.Start + join.Length);
                        }
                    }
                    if (site <= 6 || site == SystemLabel || site == SystemText) style = TopCopy(style);
                    if (site <= NickLast && Config.ChatNickColors)
                    {
                        style = RichCopy(style);
                        // The rim applies only when the text is the very string object Line last
                        // returned with its rim flag.
                        rim = _rimFor != null && ReferenceEquals(text, _rimFor);
                    }
                    // Nicknames are never wrapped, so the head stays on one line beside the text.
                    if (site <= NickLast) style = FlatCopy(style);
                    else if (site >= NoticeFirst && site <= NoticeLast && Config.ChatBoldNotice)
                    {
                        style = RichCopy(style);
                        text = "<b>" + text + "</b>";
                    }
                }
            }
            catch (Exception) { }
            // The rim path reserves the rect itself, so the plain label is skipped.
            if (rim)
            {
                Rimmed(text, style, options);
                return;
            }
            GUILayout.Label(text, style, options);
        }

        // A copy aligned to the top row of the style's own column.
        private static GUIStyle TopCopy(GUIStyle style)
        {
            // TextAnchor's first three values are the upper row, so anchor % 3 keeps the column:
            // MiddleCenter (4) becomes UpperCenter (1).
            int anchor = (int)style.alignment;
            if (anchor < 3) return style;
            GUIStyle copy;
            if (Top.TryGetValue(style, out copy)) return copy;
            if (Top.Count > 32) Top.Clear();
            copy = new GUIStyle(style);
            copy.alignment = (TextAnchor)(anchor % 3);
            Top[style] = copy;
            return copy;
        }

        private static GUIStyle FlatCopy(GUIStyle style)
        {
            // A style that already does not wrap is returned as it is.
            if (!style.wordWrap) return style;
            GUIStyle copy;
            if (Flat.TryGetValue(style, out copy)) return copy;
            if (Flat.Count > 32) Flat.Clear();
            copy = new GUIStyle(style);
            copy.wordWrap = false;
            Flat[style] = copy;
            return copy;
        }

        private static GUIStyle RichCopy(GUIStyle style)
        {
            // An already rich style is returned as it is; otherwise a cached copy with rich text
            // on is returned.
            if (style.richText) return style;
            GUIStyle copy;
            if (Rich.TryGetValue(style, out copy)) return copy;
            if (Rich.Count > 32) Rich.Clear();
            copy = new GUIStyle(style);
            copy.richText = true;
            Rich[style] = copy;
            return copy;
        }
    }
}

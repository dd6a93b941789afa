/*
 * Replaces the body of the game's options popup with an IMGUI window that has Controls, Video,
 * Audio and Extra tabs. Window() runs first each frame: when the popup has just reappeared it
 * snapshots the switches, binds the SettingsGame and SettingsLook pieces once, and places the
 * rect. Draw() then lays out the current tab, which reads and writes values through SettingsGame
 * delegates, ClientPrefs and, for voice, PlayerPrefs; Cancel writes the snapshots back. A failed
 * bind or an exception while placing or drawing marks the window broken for the session, and from
 * then on both entry points leave the stock window to draw. Each value row pairs a typed field
 * with a slider, and each key row uses a picker that takes the next key or mouse event.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The game's options window drawn by the mod: Window() places it and Draw() paints its
    // body (tabs Controls, Video, Audio, Extra, then OK / Cancel / close). When the window's
    // pieces cannot be bound, or a draw faults, the stock window is drawn for the session.
    // "settings off" / "settings on" switch to the stock window and back, "settings" alone
    // says which window is drawn.
    public static class Settings
    {
        // The longest text a value field takes
        private const int FieldMax = 7;

        // The tab this window shows: 0=Controls, 1=Video, 2=Audio, 3=Extra.
        internal static int Tab = 1;
        /// <summary>
        /// Tab indexes k.TabText in the tab bar, and Body sends any value other than 0, 1 or 2 to
        /// the Extra tab.
        /// </summary>
        internal const int TabControls = 0;
        internal const int TabVideo = 1;
        internal const int TabAudio = 2;
        internal const int TabExtra = 3;

        // "settings off"/"settings on": the stock window for the session / ours again.
        internal static bool Off;

        // Whether the window's pieces were bound, and what broke if they were not
        private static bool _bound;
        /// <summary>
        /// Once _broken is set it stays set: Active() returns false, and "settings on" clears only
        /// Off, so the stock window keeps drawing for the session. _why is the text that Command
        /// reports.
        /// </summary>
        private static bool _broken;
        private static string _why;

        // The popup the window draws for (null before Draw draws)
        private static object _popup;

        // The switches as they were when the window opened, given back on Cancel
        private static bool _classicAtOpen;
        private static bool _filterOffAtOpen;
        private static bool _killFxOffAtOpen;

        // Where the window is drawn
        private static Rect _rect;

        // The key picker: whether a row waits for a key, and which
        private static bool _waiting;
        private static int _waitingRow;

        // The key list's scroll
        private static Vector2 _keysScroll;

        // The body's scroll when a tab does not fit
        private static Vector2 _bodyScroll;

        // The key names shown on the buttons (read again every half second)
        private static string[] KeyText;

        // The voice options as they were when the window opened, given back on Cancel
        private static bool _voiceSynced;
        /// <summary>
        /// _voiceHad marks that the snapshot below was taken. Window clears it when the popup
        /// reappears after a gap, and RestoreVoice clears it once used, so each opening snapshots
        /// once, on its first Voice draw. _voiceSynced is reset by Opened so that first draw also
        /// saves.
        /// </summary>
        private static bool _voiceHad;
        private static int _voiceOnAtOpen;
        private static int _voiceKeyAtOpen;
        private static float _voiceVolumeAtOpen;
        // The text each value field shows
        private static string _sensitivityShown;
        private static string _aimShown;
        private static string _fovShown;
        private static string _masterShown;
        private static string _musicShown;
        private static string _effectsShown;
        private static string _voiceShown;
        // The voice key's name on its button
        private static string _voiceKeyText;
        // The value field being typed into, and its text
        private static string _editing;
        private static string _editText;

        /// <summary>
        /// _faultFrame lets Draw abort the GUI pass of the frame a fault happened in. _lastFrame is
        /// the last frame Window ran with our window active, _shownFrame the last frame it ran at
        /// all; a gap of more than one frame counts as a new opening, and the -10 starts make the
        /// first call one.
        /// </summary>
        private static int _faultFrame = -1;
        private static int _lastFrame = -10;
        private static int _shownFrame = -10;
        /// <summary>
        /// -1 means read now: ReadKeys refreshes KeyText when this is negative or half a second of
        /// real time has passed.
        /// </summary>
        private static float _keysReadAt = -1f;
        /// <summary>
        /// The game's mouse mode, numbered from 1 and cached per opening; -1 makes ControlsTab read
        /// it again.
        /// </summary>
        private static int _mouseMode = -1;
        /// <summary>
        /// The frame in which VoiceCapture last ran. IMGUI calls the draw once for each event in a
        /// frame, and this keeps the capture to one call per frame.
        /// </summary>
        private static int _voiceFrame = -1;
        /// <summary>
        /// Option captions built once; Opened fills in their translated text each opening. Index 0
        /// stands for true in Switch.
        /// </summary>
        private static readonly GUIContent[] YesNo = Contents(2);
        private static readonly GUIContent[] OnOff = Contents(2);
        private static readonly GUIContent[] MouseModes = Contents(2);
        private static readonly GUIContent[] Qualities = Contents(5);
        /// <summary>
        /// The key code the voice button's name was made for; when the stored key differs, Voice
        /// asks for the name again.
        /// </summary>
        private static int _voiceKey = -1;
        // The values the shown texts were made from
        private static float _sensitivityAt = -1f;
        private static float _aimAt = -1f;
        private static float _fovAt = -1f;
        private static float _masterAt = -1f;
        private static float _musicAt = -1f;
        private static float _effectsAt = -1f;
        private static float _voiceAt = -1f;

        /// <summary>
        /// Places the popup. When our window is not active, or placing faults, the caller's rect is
        /// passed on unchanged.
        /// </summary>
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, GUIStyle style)
        {
            int frame = Time.frameCount;
            // A gap of more than one frame means the popup has just appeared: shown in frame 500
            // and then in 503 gives 503 > 501, so the switches are snapshotted again. This runs
            // even while the stock window draws.
            if (frame > _shownFrame + 1)
            {
                _classicAtOpen = ClientPrefs.ClassicSounds;
                _filterOffAtOpen = ClientPrefs.ChatFilterOff;
                _killFxOffAtOpen = ClientPrefs.KillFxOff;
                _voiceHad = false;
            }
            _shownFrame = frame;
            if (Active())
            {
                try
                {
                    // Opened runs on the first active frame after a gap. It needs the bound
                    // pieces, so it runs only after Active() succeeds.
                    if (frame > _lastFrame + 1)
                    {
                        Opened();
                    }
                    _lastFrame = frame;
                    // Our rect replaces the caller's. Draw reads _rect's width both to place the
                    // close button and to know that placing worked.
                    _rect = SettingsLook.Place();
                    rect = _rect;
                }
                catch (Exception ex)
                {
                    // The caller's rect is still used this frame, and Fault zeroes _rect so Draw
                    // will not draw our body.
                    Fault(ex);
                }
            }
            return GUI.Window(id, rect, func, text, style);
        }

        /// <summary>
        /// Returns true when it drew our body; false means our window is off, broken or not placed,
        /// and the stock body draws.
        /// </summary>
        public static bool Draw(object popup)
        {
            // In the frame in which a fault happened, ExitGUI throws ExitGUIException, which ends
            // the current GUI event before anything else is laid out.
            if (_broken && _faultFrame == Time.frameCount)
            {
                GUIUtility.ExitGUI();
            }
            // _rect has zero width before Window has placed it and after a Fault.
            if (!Active() || _rect.width <= 0f)
            {
                return false;
            }
            _popup = popup;
            try
            {
                Body();
            }
            catch (ExitGUIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // After a fault, ExitGUI abandons the half-built layout of this event.
                Fault(ex);
                GUIUtility.ExitGUI();
            }
            return true;
        }

        /// <summary>
        /// Binds the pieces lazily on the first call and answers from the flags after that.
        /// </summary>
        private static bool Active()
        {
            if (Off || _broken)
            {
                return false;
            }
            if (_bound)
            {
                return true;
            }
            // _bound is set before binding, so a failed bind is never tried again; the failure
            // goes to _broken instead.
            _bound = true;
            string failure;
            try
            {
                // SettingsLook.Bind runs only when SettingsGame.Bind returns null. Each returns a
                // text describing what failed, or null on success.
                failure = SettingsGame.Bind() ?? SettingsLook.Bind();
            }
            catch (Exception ex)
            {
                failure = ex.GetType().Name + ": " + ex.Message;
            }
            if (failure == null)
            {
                return true;
            }
            _broken = true;
            _why = failure;
            Debug.LogWarning("[CCNetcode] settings: the stock window draws itself (not found or of another shape: " + failure + ")");
            return false;
        }

        /// <summary>
        /// Turns our window off for the session and logs the reason.
        /// </summary>
        private static void Fault(Exception ex)
        {
            _broken = true;
            _faultFrame = Time.frameCount;
            _rect = new Rect(0f, 0f, 0f, 0f);
            Exception inner = ex;
            // Calls made through reflection wrap the thrown exception in
            // TargetInvocationException. The loop unwraps every level so _why names the inner
            // exception, while the log keeps the full ex.
            while (inner is TargetInvocationException && inner.InnerException != null)
            {
                inner = inner.InnerException;
            }
            _why = inner.GetType().Name + ": " + inner.Message;
            Debug.LogWarning("[CCNetcode] settings: the stock window is back for this session (" + _why + ")\n" + ex);
        }

        /// <summary>
        /// Resets the state that belongs to one opening: the key picker, the typed field, the
        /// cached mouse mode and the voice sync. It then measures the layout and translates the
        /// option captions.
        /// </summary>
        private static void Opened()
        {
            _waiting = false;
            _editing = null;
            _mouseMode = -1;
            _voiceSynced = false;
            SettingsLook.Measure();
            YesNo[0].text = SettingsLook.T("YES");
            YesNo[1].text = SettingsLook.T("NO");
            OnOff[0].text = SettingsLook.T("On");
            OnOff[1].text = SettingsLook.T("Off");
            MouseModes[0].text = SettingsLook.T("Default");
            MouseModes[1].text = SettingsLook.T("Alternative");
            Qualities[0].text = SettingsLook.T("Fast");
            Qualities[1].text = SettingsLook.T("Simple");
            Qualities[2].text = SettingsLook.T("Good");
            Qualities[3].text = SettingsLook.T("Beautiful");
            Qualities[4].text = SettingsLook.T("Fantastic");
            // KeyText is sized once from KeyCount and reused across openings.
            if (KeyText == null)
            {
                KeyText = new string[SettingsGame.KeyCount];
            }
            // These force the key names and the voice key's name to be read afresh on the first
            // draw.
            _keysReadAt = -1f;
            _voiceKeyText = null;
        }

        private static GUIContent[] Contents(int count)
        {
            GUIContent[] contents = new GUIContent[count];
            for (int i = 0; i < count; i++)
            {
                contents[i] = new GUIContent();
            }
            return contents;
        }

        private static void Body()
        {
            SettingsLook look = SettingsLook.Now;
            GUILayout.Label(look.Title, look.TitleStyle, look.TitleOpts);
            GUILayout.Space(5f);
            Tabs(look);
            GUILayout.Space(10f);
            // The tab scrolls when it needs more height than the body has: BodyHeight 300 with
            // Needed 420 gives a scroll view. Otherwise a plain vertical group with the same
            // options is used.
            bool scroll = look.BodyHeight < look.Needed(Tab);
            if (scroll)
            {
                _bodyScroll = GUILayout.BeginScrollView(_bodyScroll, false, false, look.HBar, look.VBar, look.ScrollBack, look.BodyOpts);
            }
            else
            {
                GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, look.BodyOpts);
            }
            if (Tab == TabControls)
            {
                ControlsTab(look, scroll);
            }
            else if (Tab == TabVideo)
            {
                VideoTab(look);
            }
            else if (Tab == TabAudio)
            {
                AudioTab(look);
            }
            else
            {
                ExtraTab(look);
            }
            if (scroll)
            {
                GUILayout.EndScrollView();
            }
            else
            {
                GUILayout.EndVertical();
            }
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, SettingsLook.NoOpts);
            GUILayout.FlexibleSpace();
            // OK leaves the values as they were already set while editing, and hands the popup to
            // the game's OK.
            if (GUILayout.Button(look.OkText, look.OkStyle, look.ButtonOpts))
            {
                _waiting = false;
                Unfocus();
                SettingsGame.Ok(_popup);
                SettingsGame.HoverEnable.Invoke(true);
            }
            GUILayout.Space(5f);
            // Cancel first clears any pending voice-key wait, runs the game's cancel, then writes
            // back the three switches and the voice options snapshotted at opening.
            if (GUILayout.Button(look.CancelText, look.CancelStyle, look.ButtonOpts))
            {
                _waiting = false;
                Unfocus();
                Disarm();
                SettingsGame.Cancel(_popup);
                ClientPrefs.ClassicSounds = _classicAtOpen;
                ClientPrefs.ChatFilterOff = _filterOffAtOpen;
                ClientPrefs.KillFxOff = _killFxOffAtOpen;
                RestoreVoice();
                SettingsGame.HoverEnable.Invoke(true);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            // The close button is a 30 px square at 2 px from the top and right edges of the
            // window. It hides the popup without restoring the switches or the voice options.
            if (GUI.Button(new Rect(_rect.width - 32f, 2f, 30f, 30f), GUIContent.none, look.CloseStyle))
            {
                _waiting = false;
                Unfocus();
                Disarm();
                SettingsGame.SetShow.Invoke(false);
                SettingsGame.HoverEnable.Invoke(true);
            }
        }

        private static void Tabs(SettingsLook k)
        {
            GUILayout.BeginHorizontal(GUIContent.none, k.GridBack, k.TabBarOpts);
            for (int i = 0; i < k.TabText.Length; i++)
            {
                // Toggle returns true for the current tab every frame, so Tab != i limits the
                // action to a click on another tab. Switching tabs resets the body's scroll and
                // ends typing.
                if (GUILayout.Toggle(Tab == i, k.TabText[i], k.Grid, k.TabOpts[i]) && Tab != i)
                {
                    Tab = i;
                    _bodyScroll = Vector2.zero;
                    Unfocus();
                }
            }
            GUILayout.EndHorizontal();
        }

        private static void ControlsTab(SettingsLook k, bool scroll)
        {
            float value = SettingsGame.Sensitivity.Invoke();
            // Sensitivity ranges from 0.01 to 10 and shows two decimals at scale 1. Each value is
            // written back only when the row returns a different number.
            float changed = Slider(k, k.Sensitivity, value, 0.01f, 10f, Shown(value, ref _sensitivityAt, ref _sensitivityShown, "0.00", 1f), 1f);
            if (changed != value)
            {
                SettingsGame.SetSensitivity.Invoke(changed);
            }
            value = SettingsGame.Aim.Invoke();
            changed = Slider(k, k.Aim, value, 0.01f, 10f, Shown(value, ref _aimAt, ref _aimShown, "0.00", 1f), 1f);
            if (changed != value)
            {
                SettingsGame.SetAim.Invoke(changed);
                // The value is read back after setting it, and a change of more than 0.01 from the
                // old value is logged.
                if (Mathf.Abs(value - SettingsGame.Aim.Invoke()) > 0.01f)
                {
                    Debug.Log(string.Format("[OptionPopup] Aim Sensitivity changed: {0} -> {1}", value, SettingsGame.Aim.Invoke()));
                }
            }
            bool invert = SettingsGame.Invert.Invoke();
            bool newInvert = Switch(k, k.Invert, invert, YesNo, k.Grid2Opts);
            if (newInvert != invert)
            {
                SettingsGame.SetInvert.Invoke(newInvert);
            }
            // The game numbers mouse modes from 1 and the grid from 0: mode 2 shows as index 1,
            // "Alternative", and picking index 0 writes 1. The mode is re-read after setting so
            // the cache holds what the game kept.
            if (_mouseMode < 0)
            {
                _mouseMode = SettingsGame.MouseMode();
            }
            int mode = Pick(k, k.MouseMode, _mouseMode - 1, MouseModes, k.MouseGridOpts);
            if (mode != _mouseMode - 1)
            {
                SettingsGame.SetMouseMode(mode + 1);
                _mouseMode = SettingsGame.MouseMode();
            }
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, k.KeyRowOpts);
            GUILayout.Label(k.Keyboard, k.Label, k.KeyLabelOpts);
            GUILayout.Space(10f);
            if (GUILayout.Button(k.ByDefault, k.Grid, k.KeyOpts))
            {
                // After the keys are reset, -1 makes ReadKeys fetch the new names on this draw.
                SettingsGame.ResetKeys.Invoke();
                _keysReadAt = -1f;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(2f);
            ReadKeys();
            // The vertical bar is always shown; when the whole body already scrolls, the list uses
            // its minimum-size options.
            _keysScroll = GUILayout.BeginScrollView(_keysScroll, false, true, k.HBar, k.VBar, k.ScrollBack, scroll ? k.KeyListMinOpts : k.KeyListOpts);
            for (int row = 0; row < KeyText.Length; row++)
            {
                GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, k.KeyRowOpts);
                GUILayout.Label(k.Actions[row], k.Label, k.KeyLabelOpts);
                GUILayout.Space(10f);
                // While the picker waits, the chosen row shows the press-key prompt and the other
                // rows are plain labels, so a second wait cannot start.
                if (_waiting && _waitingRow == row)
                {
                    GUILayout.Label(k.PressKey, k.KeyWait, k.KeyOpts);
                }
                else if (_waiting)
                {
                    GUILayout.Label(KeyText[row], k.Grid, k.KeyOpts);
                }
                else if (GUILayout.Button(KeyText[row], k.Grid, k.KeyOpts))
                {
                    _waiting = true;
                    _waitingRow = row;
                    Unfocus();
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                if (row + 1 < KeyText.Length)
                {
                    GUILayout.Space(2f);
                }
            }
            GUILayout.EndScrollView();
            // Capture runs after the list, so it sees the event only if no button used it.
            Capture();
        }

        private static void Capture()
        {
            if (!_waiting)
            {
                return;
            }
            Event current = Event.current;
            // Events that are neither key nor mouse, such as layout and repaint, leave the picker
            // waiting.
            if (!current.isKey && !current.isMouse)
            {
                return;
            }
            // A key event binds its keyCode. Mouse buttons 0 to 2 bind Mouse0 to Mouse2, and any
            // other button ends the wait without binding. The click that started the wait has
            // already been used by the button, so it no longer counts as a mouse event.
            if (current.isKey)
            {
                SettingsGame.SetKey(_waitingRow, current.keyCode);
            }
            if (current.isMouse)
            {
                if (current.button == 0)
                {
                    SettingsGame.SetKey(_waitingRow, KeyCode.Mouse0);
                }
                if (current.button == 1)
                {
                    SettingsGame.SetKey(_waitingRow, KeyCode.Mouse1);
                }
                if (current.button == 2)
                {
                    SettingsGame.SetKey(_waitingRow, KeyCode.Mouse2);
                }
            }
            // Any key or mouse event ends the wait, and -1 refreshes the names.
            _waiting = false;
            _keysReadAt = -1f;
        }

        private static void ReadKeys()
        {
            float now = Time.realtimeSinceStartup;
            // Names are read at most every half second: last read at 10.2 s, a draw at 10.5 s
            // skips and one at 10.7 s reads.
            if (_keysReadAt >= 0f && now - _keysReadAt < 0.5f)
            {
                return;
            }
            _keysReadAt = now;
            for (int i = 0; i < KeyText.Length; i++)
            {
                KeyText[i] = SettingsGame.KeyName.Invoke(SettingsGame.Key(i));
            }
        }

        private static void VideoTab(SettingsLook k)
        {
            QualityLevel quality = SettingsGame.Quality.Invoke();
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, SettingsLook.NoOpts);
            GUILayout.Label(k.QualityText, k.Label, k.QualityLabelOpts);
            GUILayout.Space(10f);
            // One column lists the five levels, and the grid index is the QualityLevel value cast
            // to int.
            int selected = GUILayout.SelectionGrid((int)quality, Qualities, 1, k.Grid, k.QualityOpts);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (selected != (int)quality)
            {
                SettingsGame.SetQuality.Invoke((QualityLevel)selected);
                // CharacterQuality runs only when the game's level actually changed after setting
                // it, and it gets the level read back from the game.
                if (SettingsGame.Quality.Invoke() != quality)
                {
                    SettingsGame.CharacterQuality(SettingsGame.Quality.Invoke());
                }
            }
            GUILayout.Space(4f);
            bool vsync = SettingsGame.VSync.Invoke();
            bool newVsync = Switch(k, k.VSyncText, vsync, YesNo, k.Grid2Opts);
            if (newVsync != vsync)
            {
                SettingsGame.SetVSync.Invoke(newVsync);
            }
            // The hint row is indented by LabelWidth + 10 to sit under the switch. It is empty
            // while vsync is on and shows the Unstable text while it is off.
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, k.HintRowOpts);
            GUILayout.Space(k.LabelWidth + 10f);
            GUILayout.Label(SettingsGame.VSync.Invoke() ? "" : k.Unstable, k.Hint, k.HintOpts);
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            float fov = SettingsGame.Fov.Invoke();
            // Field of view ranges from 40 to 95 and shows as a rounded integer, so 72.6 shows as
            // "73". ApplyFov runs only when the game's value actually moved.
            float newFov = Slider(k, k.FovText, fov, 40f, 95f, Shown(fov, ref _fovAt, ref _fovShown, null, 1f), 1f);
            if (newFov != fov)
            {
                SettingsGame.SetFov.Invoke(newFov);
                if (!Mathf.Approximately(fov, SettingsGame.Fov.Invoke()))
                {
                    SettingsGame.ApplyFov.Invoke();
                }
            }
        }

        private static void AudioTab(SettingsLook k)
        {
            float value = SettingsGame.Master.Invoke();
            // Volumes range from 0 to 1 and show as whole percents: 0.456 shows as "46", and
            // typing 85 sets 0.85.
            float changed = Slider(k, k.MasterText, value, 0f, 1f, Shown(value, ref _masterAt, ref _masterShown, null, 100f), 100f);
            if (changed != value)
            {
                SettingsGame.SetMaster.Invoke(changed);
            }
            value = SettingsGame.Music.Invoke();
            changed = Slider(k, k.MusicText, value, 0f, 1f, Shown(value, ref _musicAt, ref _musicShown, null, 100f), 100f);
            if (changed != value)
            {
                SettingsGame.SetMusic.Invoke(changed);
            }
            value = SettingsGame.Effects.Invoke();
            changed = Slider(k, k.EffectsText, value, 0f, 1f, Shown(value, ref _effectsAt, ref _effectsShown, null, 100f), 100f);
            if (changed != value)
            {
                SettingsGame.SetEffects.Invoke(changed);
            }
            bool on = SettingsGame.Mute.Invoke();
            bool newOn = Switch(k, k.MuteText, on, YesNo, k.Grid2Opts);
            if (newOn != on)
            {
                SettingsGame.SetMute.Invoke(newOn);
            }
            // This row shows the inverse of ClassicSounds: YES means ClassicSounds is false, and
            // picking YES clears it.
            on = !ClientPrefs.ClassicSounds;
            newOn = Switch(k, k.ClassicText, on, YesNo, k.Grid2Opts);
            if (newOn != on)
            {
                ClientPrefs.ClassicSounds = !newOn;
            }
            GUILayout.Space(8f);
            // The voice rows are drawn here when VoiceCapture is bound. Otherwise VoiceBlock runs
            // if it is bound, and with neither there are no voice rows.
            if (SettingsGame.VoiceCapture != null)
            {
                Voice(k);
                return;
            }
            if (SettingsGame.VoiceBlock != null)
            {
                SettingsGame.VoiceBlock.Invoke();
            }
        }

        private static void Voice(SettingsLook k)
        {
            // VoiceCapture runs once per frame, although this draw runs once per GUI event.
            if (_voiceFrame != Time.frameCount)
            {
                _voiceFrame = Time.frameCount;
                SettingsGame.VoiceCapture.Invoke();
            }
            // The snapshot uses the same defaults as the reads below, so an unset pref compares
            // equal when Cancel restores.
            if (!_voiceHad)
            {
                _voiceHad = true;
                _voiceOnAtOpen = PlayerPrefs.GetInt("cc.voice.enabled", 1);
                _voiceKeyAtOpen = PlayerPrefs.GetInt("cc.voice.microphone", 118);
                _voiceVolumeAtOpen = PlayerPrefs.GetFloat("cc.voice.volume", 1f);
            }
            // The first draw after Opened saves even when nothing changed; later draws save only
            // after an edit.
            bool save = !_voiceSynced;
            _voiceSynced = true;
            bool enabled = PlayerPrefs.GetInt("cc.voice.enabled", 1) != 0;
            bool newEnabled = Switch(k, k.VoiceChatText, enabled, OnOff, k.Grid2Opts);
            if (newEnabled != enabled)
            {
                PlayerPrefs.SetInt("cc.voice.enabled", newEnabled ? 1 : 0);
                save = true;
            }
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, k.RowOpts);
            GUILayout.Label(k.VoiceKeyText, k.Label, k.LabelOpts);
            GUILayout.Space(10f);
            GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, k.RowOpts);
            GUILayout.FlexibleSpace();
            // While the awaiting pref is non-zero, the press-key prompt replaces the button.
            // Clicking the button sets the pref to 1. The key's name is looked up only when the
            // stored key changes.
            if (PlayerPrefs.GetInt("cc.voice.awaiting", 0) != 0)
            {
                GUILayout.Label(k.PressKey, k.KeyWait, k.VoiceKeyOpts);
            }
            else
            {
                int key = PlayerPrefs.GetInt("cc.voice.microphone", 118);
                if (key != _voiceKey || _voiceKeyText == null)
                {
                    _voiceKey = key;
                    _voiceKeyText = SettingsGame.KeyName.Invoke((KeyCode)key);
                }
                if (GUILayout.Button(_voiceKeyText, k.Grid, k.VoiceKeyOpts))
                {
                    PlayerPrefs.SetInt("cc.voice.awaiting", 1);
                    Unfocus();
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            float volume = PlayerPrefs.GetFloat("cc.voice.volume", 1f);
            // The "%" format shows 0.8 as "80%". Typing "80%" has its % stripped by Number and
            // gives 80 / 100 = 0.8.
            float newVolume = Slider(k, k.VoiceVolumeText, volume, 0f, 1f, Shown(volume, ref _voiceAt, ref _voiceShown, "%", 100f), 100f);
            if (newVolume != volume)
            {
                PlayerPrefs.SetFloat("cc.voice.volume", newVolume);
                save = true;
            }
            if (save)
            {
                SettingsGame.VoiceSave.Invoke();
            }
        }

        private static void RestoreVoice()
        {
            if (!_voiceHad)
            {
                return;
            }
            _voiceHad = false;
            try
            {
                // The comparison is exact, floats included. When all three values match the
                // snapshot, nothing is written or saved.
                if (PlayerPrefs.GetInt("cc.voice.enabled", 1) == _voiceOnAtOpen
                    && PlayerPrefs.GetInt("cc.voice.microphone", 118) == _voiceKeyAtOpen
                    && PlayerPrefs.GetFloat("cc.voice.volume", 1f) == _voiceVolumeAtOpen)
                {
                    return;
                }
                // Without VoiceSave bound, the current values stay as they are and a warning is
                // logged.
                if (SettingsGame.VoiceSave == null)
                {
                    Debug.LogWarning("[CCNetcode] settings: Cancel could not give the voice options back (the voice module's save is not bound)");
                    return;
                }
                PlayerPrefs.SetInt("cc.voice.enabled", _voiceOnAtOpen);
                PlayerPrefs.SetInt("cc.voice.microphone", _voiceKeyAtOpen);
                PlayerPrefs.SetFloat("cc.voice.volume", _voiceVolumeAtOpen);
                SettingsGame.VoiceSave.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] settings: Cancel could not give the voice options back (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Ends a pending voice-key wait by clearing the awaiting pref.
        /// </summary>
        private static void Disarm()
        {
            if (PlayerPrefs.GetInt("cc.voice.awaiting", 0) != 0)
            {
                PlayerPrefs.SetInt("cc.voice.awaiting", 0);
            }
        }

        private static void ExtraTab(SettingsLook k)
        {
            bool on = SettingsGame.BattleChat.Invoke();
            bool newOn = Switch(k, k.GameChatText, on, OnOff, k.Grid2Opts);
            if (newOn != on)
            {
                SettingsGame.SetBattleChat.Invoke(newOn);
            }
            // The filter and kill-effect rows show the inverse of their Off prefs: On means
            // ChatFilterOff is false.
            on = !ClientPrefs.ChatFilterOff;
            newOn = Switch(k, k.FilterText, on, OnOff, k.Grid2Opts);
            if (newOn != on)
            {
                ClientPrefs.ChatFilterOff = !newOn;
            }
            on = !ClientPrefs.KillFxOff;
            newOn = Switch(k, k.KillFxText, on, OnOff, k.Grid2Opts);
            if (newOn != on)
            {
                ClientPrefs.KillFxOff = !newOn;
            }
        }

        private static float Slider(SettingsLook k, string label, float value, float min, float max, string shown, float scale)
        {
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, k.RowOpts);
            GUILayout.Label(label, k.Label, k.LabelOpts);
            GUILayout.Space(10f);
            // The name is both the text field's control name and the _editing key, so it is unique
            // only as long as the labels are.
            string name = "cc.settings/" + label;
            float typed = Field(k, name, shown, scale, min, max);
            GUILayout.Space(6f);
            GUILayout.BeginVertical(GUIContent.none, GUIStyle.none, k.RowOpts);
            GUILayout.FlexibleSpace();
            float slid = GUILayout.HorizontalSlider(value, min, max, k.Slider, k.Thumb, k.SliderOpts);
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            // A newly typed value takes precedence over the slider in the same event; otherwise
            // the slider's value is returned, which equals value when it was not moved.
            if (!float.IsNaN(typed))
            {
                return typed;
            }
            // Dragging the slider while this field is focused drops the focus, so the field shows
            // the new value through Shown.
            if (slid != value && _editing == name)
            {
                Unfocus();
            }
            return slid;
        }

        /// <summary>
        /// Returns NaN unless the user has just typed a text that parses, in which case it returns
        /// that number divided by scale and clamped to the range.
        /// </summary>
        private static float Field(SettingsLook k, string name, string shown, float scale, float min, float max)
        {
            Event current = Event.current;
            // Enter is handled before the TextField, and Use() keeps the field from also taking
            // the event.
            if (_editing == name && current.type == EventType.KeyDown)
            {
                if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
                {
                    Unfocus();
                    current.Use();
                }
            }
            bool editing = _editing == name;
            GUI.SetNextControlName(name);
            // FieldMax limits typed text to 7 characters.
            string text = GUILayout.TextField(editing ? _editText : shown, FieldMax, k.Field, k.ValueOpts);
            if (GUI.GetNameOfFocusedControl() != name)
            {
                if (editing)
                {
                    _editing = null;
                }
                return float.NaN;
            }
            // While a key picker or the voice key waits, typing is refused. _editing is set first
            // because Unfocus does nothing when _editing is null.
            if (_waiting || PlayerPrefs.GetInt("cc.voice.awaiting", 0) != 0)
            {
                _editing = name;
                Unfocus();
                return float.NaN;
            }
            // On the first focused draw, editing starts from the shown text and no value is
            // returned yet.
            if (!editing)
            {
                _editing = name;
                _editText = shown;
                return float.NaN;
            }
            if (text == _editText)
            {
                return float.NaN;
            }
            _editText = text;
            float number;
            if (!Number(text, out number))
            {
                return float.NaN;
            }
            // The number is divided by scale and then clamped: "85" at scale 100 gives 0.85, "150"
            // gives 1.5 clamped to 1, and "12" for sensitivity gives 10. Text that does not parse,
            // such as "-" or "", stays in the field and returns NaN.
            return Mathf.Clamp(number / scale, min, max);
        }

        private static bool Number(string text, out float number)
        {
            // Commas count as decimal points and % signs are dropped: "1,5" becomes 1.5 and " 80%
            // " becomes 80. NaN and Infinity are rejected because the invariant culture parses
            // those words too.
            string clean = (text ?? string.Empty).Replace(',', '.').Replace("%", string.Empty).Trim();
            return float.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && !float.IsNaN(number) && !float.IsInfinity(number);
        }

        private static void Unfocus()
        {
            // Only acts while a field is being edited; setting keyboardControl to 0 takes the
            // focus from it.
            if (_editing == null)
            {
                return;
            }
            _editing = null;
            GUIUtility.keyboardControl = 0;
        }

        private static bool Switch(SettingsLook k, string label, bool value, GUIContent[] names, GUILayoutOption[] grid)
        {
            // True maps to index 0, the first caption (YES or On).
            return Pick(k, label, value ? 0 : 1, names, grid) == 0;
        }

        /// <summary>
        /// Lays out a labelled one-row grid with one column per name and returns the picked index,
        /// which equals selected when nothing was clicked.
        /// </summary>
        private static int Pick(SettingsLook k, string label, int selected, GUIContent[] names, GUILayoutOption[] grid)
        {
            GUILayout.BeginHorizontal(GUIContent.none, GUIStyle.none, k.RowOpts);
            GUILayout.Label(label, k.Label, k.LabelOpts);
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal(GUIContent.none, k.GridBack, k.GridBackOpts);
            int picked = GUILayout.SelectionGrid(selected, names, names.Length, k.Grid, grid);
            GUILayout.EndHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            return picked;
        }

        private static string Shown(float value, ref float at, ref string text, string format, float scale)
        {
            // The cached text is reused until the value changes, so string building happens only
            // on changes.
            if (text != null && value == at)
            {
                return text;
            }
            at = value;
            // "0.00" shows 1.234 as "1.23". "%" shows 0.456 at scale 100 as "46%". Scale 100
            // without a format shows "46". Any other case rounds the raw value, so 72.6 shows as
            // "73".
            if (format == "0.00")
            {
                text = value.ToString("0.00");
            }
            else if (format == "%")
            {
                text = Mathf.RoundToInt(value * scale) + "%";
            }
            else if (scale == 100f)
            {
                text = Mathf.RoundToInt(value * scale).ToString();
            }
            else
            {
                text = Mathf.RoundToInt(value).ToString();
            }
            return text;
        }

        /// <summary>
        /// Clears every PlayerPrefs key except those in KeptKeys, whose values are read first and
        /// written back after DeleteAll. Each kept key is handled as text or as an int according to
        /// IsTextKey.
        /// </summary>
        public static void DeleteAllButOurs()
        {
            string[] keys = SettingsLook.KeptKeys;
            int[] numbers = new int[keys.Length];
            string[] texts = new string[keys.Length];
            // Keys that were missing before stay missing afterwards.
            bool[] had = new bool[keys.Length];
            try
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    if (PlayerPrefs.HasKey(keys[i]))
                    {
                        if (SettingsLook.IsTextKey(keys[i]))
                        {
                            texts[i] = PlayerPrefs.GetString(keys[i], "");
                        }
                        else
                        {
                            numbers[i] = PlayerPrefs.GetInt(keys[i], 0);
                        }
                        had[i] = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] settings: jb.Save may lose our keys, reading them failed (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
            // DeleteAll runs even if reading failed; keys read before the failure are still
            // written back.
            PlayerPrefs.DeleteAll();
            try
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    if (had[i])
                    {
                        if (SettingsLook.IsTextKey(keys[i]))
                        {
                            PlayerPrefs.SetString(keys[i], texts[i]);
                        }
                        else
                        {
                            PlayerPrefs.SetInt(keys[i], numbers[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] settings: jb.Save lost our keys, writing them back failed (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Returns false in every branch.
        /// </summary>
        internal static bool Command(object[] args)
        {
            // Without a word in args[1], the command only reports which window is drawn. "off" or
            // "0" turns our window off; "on" or "1" turns it back on unless it is broken.
            if (args.Length > 1 && args[1] != null)
            {
                string word = args[1].ToString().Trim().ToLowerInvariant();
                if (word == "off" || word == "0")
                {
                    Off = true;
                }
                else if (word == "on" || word == "1")
                {
                    Off = false;
                }
                else
                {
                    // An unknown word prints the usage and skips the report.
                    Debug.Log("[CCNetcode] settings: \"settings\" says which window is drawn, \"settings off\" / \"settings on\" switches the stock one for this session.");
                    return false;
                }
            }
            string window;
            // Off is reported before _broken. "not opened yet" means binding has not been tried.
            if (Off)
            {
                window = "the stock window (settings off)";
            }
            else if (_broken)
            {
                window = "the stock window (" + _why + ")";
            }
            else
            {
                window = "the game-grid window, tab " + Tab + (_bound ? "" : " (not opened yet)");
            }
            string voice;
            if (SettingsGame.VoiceCapture != null)
            {
                voice = "drawn here";
            }
            else if (SettingsGame.VoiceBlock != null)
            {
                voice = "the module's own";
            }
            else
            {
                voice = "none";
            }
            Debug.Log("[CCNetcode] settings: " + window + "; voice rows " + voice);
            return false;
        }
    }
}

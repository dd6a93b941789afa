/*
 * Builds the look of the Options dialog from the game's stock GUI skins, then sizes it to fit its
 * translated words. Bind pulls the styles from four skins and publishes them as Now. On failure it
 * returns a short phrase naming what was missing rather than throwing. Measure must follow a
 * successful Bind, because it reads Now and measures text with those styles. It fills every
 * caption from the game's translations, falling back to built-in Russian or English, and Layout
 * turns the widest texts into column widths, per-tab body heights and cached GUILayout option
 * arrays. Place centers the window on the current screen and refits the body and key list when the
 * screen is too short.
 */
using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Styles, words and geometry of the Options dialog, scaled to the screen.
    internal sealed class SettingsLook
    {
        /// <summary>
        /// Sizes in GUI pixels. Layout and Fit add these together, so changing one shifts the
        /// window height and the number of key rows that fit.
        /// </summary>
        internal const float TitleHeight = 34f;
        internal const float TitleGap = 5f;
        internal const float TabBarHeight = 32f;
        internal const float TabHeight = 28f;
        internal const float TabsGap = 10f;
        internal const float ButtonWidth = 106f;
        internal const float ButtonHeight = 37f;
        internal const float RowHeight = 32f;
        internal const float RowGap = 4f;
        internal const float SectionGap = 8f;
        internal const float ColumnGap = 10f;
        internal const float ValueGap = 6f;
        internal const float KeyRowHeight = 26f;
        internal const float KeyHeight = 22f;
        internal const float KeyGap = 2f;
        internal const float KeyWidth = 150f;
        internal const float KeyAir = 8f;
        internal const float KeyListRows = 5f;
        internal const float KeyListMinRows = 2f;
        internal const float QualityButtonHeight = 26f;
        internal const float HintHeight = 18f;
        internal const float SliderMinWidth = 170f;
        internal const float SwitchAir = 10f;
        internal const float BodyMargin = 8f;

        // Voice chat settings.
        internal const string VoiceEnabledKey = "cc.voice.enabled";

        internal const string VoiceVolumeKey = "cc.voice.volume";

        internal const string VoiceMicrophoneKey = "cc.voice.microphone";

        internal const string VoiceAwaitingKey = "cc.voice.awaiting";

        private const string ExtraRu = "ДОПОЛНИТЕЛЬНО"; // extra tab name in Cyrillic

        /// <summary>
        /// Measure uses these Russian captions when the Cancel translation contains Cyrillic. AimRu
        /// and VSyncRu only replace a missing game translation; the others always replace the
        /// English text when Russian is detected.
        /// </summary>
        private const string AimRu = "Чувств. прицела";

        private const string VSyncRu = "Верт. синхр.";

        private const string ClassicRu = "Старые звуки оружия";

        private const string VoiceChatRu = "Голосовой чат";

        private const string VoiceKeyRu = "Клавиша голоса";

        private const string VoiceVolumeRu = "Громкость голоса";

        private const string KillFxRu = "Эффекты убийств (событие)";

        private const string FilterRu = "Фильтр мата в чате"; // chat profanity filter

        /// <summary>
        /// The published look, set only at the end of a Bind that found every skin and style.
        /// Measure and Place read it without a null check, so a successful Bind has to come first.
        /// </summary>
        internal static SettingsLook Now;

        // Stored setting keys that are kept.
        internal static readonly string[] KeptKeys =
        {
            "cc.classic_sounds", "cc.chat_filter_off",
            "cc.kill_fx_off", "cc_ebc_reset_1", "cc_ebwf_reset_1", "cc_maps_key",
            "cc.last_theme_main", "cc.last_theme_test",
            "cc_relays_v1_main", "cc_relays_v1_test", "cc_relays_v1_stand"
        };

        // The kept keys whose content is text.
        internal static readonly string[] KeptTextKeys =
        {
            "cc_maps_key",
            "cc_relays_v1_main", "cc_relays_v1_test", "cc_relays_v1_stand"
        };

        public SettingsLook()
        {
        }

        /// <summary>
        /// These are shared references into the stock skins, except Label, Field and Hint. Bind
        /// builds those three as copies before changing their wrap, clipping and alignment.
        /// </summary>
        internal GUIStyle Window;

        internal GUIStyle TitleStyle;

        internal GUIStyle GridBack;

        internal GUIStyle Grid;

        internal GUIStyle KeyWait;

        internal GUIStyle Label;

        internal GUIStyle Field;

        internal GUIStyle Hint;

        internal GUIStyle OkStyle;

        internal GUIStyle CancelStyle;

        internal GUIStyle CloseStyle;

        internal GUIStyle Slider;

        internal GUIStyle Thumb;

        internal GUIStyle HBar;

        internal GUIStyle VBar;

        internal GUIStyle ScrollBack;

        /// <summary>
        /// Tab captions in the order controls, video, audio, extra. The index matches TabOpts and
        /// the tab argument of Needed.
        /// </summary>
        internal readonly string[] TabText = new string[4];

        internal string Title;

        internal string Sensitivity;

        internal string Aim;

        internal string Invert;

        internal string MouseMode;

        internal string Keyboard;

        internal string ByDefault;

        internal string PressKey;

        internal string QualityText;

        internal string VSyncText;

        internal string Unstable;

        internal string FovText;

        internal string MasterText;

        internal string MusicText;

        internal string EffectsText;

        internal string MuteText;

        internal string ClassicText;

        internal string VoiceChatText;

        internal string VoiceKeyText;

        internal string VoiceVolumeText;

        internal string GameChatText;

        internal string FilterText;

        internal string KillFxText;

        internal string OkText;

        internal string CancelText;

        /// <summary>
        /// One action name per SettingsGame.KeyCount slot. Layout also measures these when sizing
        /// the label column.
        /// </summary>
        internal string[] Actions;

        /// <summary>
        /// Width of the left label column, clamped by Layout to 100..220.
        /// </summary>
        internal float LabelWidth;

        /// <summary>
        /// Body height last passed to Fit. Place compares against it so it refits only when the
        /// height changes.
        /// </summary>
        internal float BodyHeight;

        /// <summary>
        /// Width and Height are the full window size at the unscrolled body height, before Place
        /// caps them to the screen.
        /// </summary>
        internal float Width;

        internal float Height;

        /// <summary>
        /// Returns null on success, or a phrase naming what could not be found. Now is left
        /// untouched on failure, so an earlier look stays in effect.
        /// </summary>
        internal static string Bind()
        {
            SettingsLook look = new SettingsLook();
            GUISkin main = Plaque.Skin("GUI/Skins/Main");
            GUISkin background = Plaque.Skin("GUI/Skins/Backgound"); // the game's own spelling
            GUISkin buttons = Plaque.Skin("GUI/Skins/Buttons");
            GUISkin text = Plaque.Skin("GUI/Skins/Text");
            if (main == null || background == null || buttons == null || text == null)
            {
                return "a skin of GUI/Skins";
            }

            look.Window = background.window;
            look.TitleStyle = text.FindStyle("popupTitle");
            look.GridBack = background.FindStyle("selectGrid");
            look.Grid = buttons.FindStyle("selectGrid");
            look.KeyWait = buttons.FindStyle("active01");
            look.OkStyle = buttons.FindStyle("green");
            look.CancelStyle = buttons.FindStyle("cancel");
            look.CloseStyle = buttons.FindStyle("popupClose");
            // Label and Hint are copied from these two text styles, so the two are checked along
            // with the window styles.
            GUIStyle faint = text.FindStyle("room");
            GUIStyle scrap = text.FindStyle("roomDisable");
            if (look.TitleStyle == null || look.GridBack == null || look.Grid == null || look.KeyWait == null
                || look.OkStyle == null || look.CancelStyle == null || look.CloseStyle == null || faint == null || scrap == null)
            {
                return "a style of the stock window";
            }

            // Labels sit in fixed-width cells: no wrapping, overflow clipped, text centered
            // vertically at the left.
            look.Label = new GUIStyle(faint);
            look.Label.wordWrap = false;
            look.Label.clipping = TextClipping.Clip;
            look.Label.alignment = TextAnchor.MiddleLeft;

            look.Field = new GUIStyle(main.textField);
            look.Field.wordWrap = false;
            look.Field.clipping = TextClipping.Clip;
            // Numbers are right-aligned in their fixed value cell.
            look.Field.alignment = TextAnchor.MiddleRight;

            look.Hint = new GUIStyle(scrap);
            look.Hint.wordWrap = false;
            look.Hint.alignment = TextAnchor.MiddleLeft;
            look.Hint.clipping = TextClipping.Clip;

            look.Slider = main.horizontalSlider;
            look.Thumb = main.horizontalSliderThumb;
            look.HBar = main.horizontalScrollbar;
            look.VBar = main.verticalScrollbar;
            look.ScrollBack = main.scrollView;

            // Reached only after every skin and style check has passed.
            Now = look;
            return null;
        }

        /// <summary>
        /// Linear search of KeptTextKeys using string equality. A name not in the list, including
        /// null, returns false.
        /// </summary>
        internal static bool IsTextKey(string name)
        {
            for (int i = 0; i < KeptTextKeys.Length; i++)
            {
                if (KeptTextKeys[i] == name)
                {
                    return true;
                }
            }

            return false;
        }
        // The game's translation of the key, or the key itself when there is none.
        internal static string T(string key)
        {
            // An empty translation counts as missing, just like null.
            string v = SettingsGame.Text(key);
            return string.IsNullOrEmpty(v) ? key : v;
        }

        // For words the game has no translation of: the Russian one when the game
        // speaks Russian, the English key otherwise.
        private static string T(string key, string russian, bool ru)
        {
            string v = T(key);
            // Example: with ru true and no translation for "VSync", T(key) returns "VSync" itself,
            // so the Russian word is used. A real translation always wins.
            return ru && v == key ? russian : v;
        }

        /// <summary>
        /// Russian is detected from Cyrillic in the Cancel translation. Every caption is filled
        /// before Layout runs, because Layout measures them with Label, Field, Grid and Hint.
        /// </summary>
        internal static void Measure()
        {
            SettingsLook look = Now;
            bool ru = Cyrillic(T("Cancel"));
            look.Title = T("Options").ToUpperInvariant();
            look.TabText[0] = T("CONTROLS");
            look.TabText[1] = T("VIDEO");
            look.TabText[2] = T("AUDIO");
            look.TabText[3] = ru ? ExtraRu : "EXTRA";
            look.Sensitivity = T("Mouse Sensitivity");
            look.Aim = T("Aim Sensitivity", AimRu, ru);
            look.Invert = T("Invert mouse");
            look.MouseMode = T("Mouse mode");
            look.Keyboard = T("Keyboard Settings");
            look.ByDefault = T("by default");
            look.PressKey = T("Press key..");
            // Trailing colons and spaces are stripped, so "Quality Settings:" becomes "Quality
            // Settings".
            look.QualityText = T("Quality Settings").TrimEnd(':', ' ');
            look.VSyncText = T("VSync", VSyncRu, ru);
            look.Unstable = T("Unstable playing is possible");
            look.FovText = T("FOV (first person)");
            look.MasterText = T("Master Volume");
            look.MusicText = T("Music Volume");
            look.EffectsText = T("Effects Volume");
            look.MuteText = T("Mute audio");
            look.ClassicText = ru ? ClassicRu : "Old weapon sounds";
            look.VoiceChatText = ru ? VoiceChatRu : "Voice chat";
            look.VoiceKeyText = ru ? VoiceKeyRu : "Voice key";
            look.VoiceVolumeText = ru ? VoiceVolumeRu : "Voice volume";
            look.GameChatText = T("Game chat");
            look.FilterText = ru ? FilterRu : "Chat profanity filter";
            look.KillFxText = ru ? KillFxRu : "Event kill effects";
            look.OkText = T("OK");
            look.CancelText = T("Cancel");
            look.Actions = new string[SettingsGame.KeyCount];
            for (int i = 0; i < look.Actions.Length; i++)
            {
                look.Actions[i] = SettingsGame.ActionName(i);
            }

            look.Layout();
        }

        /// <summary>
        /// Derives the column widths from the longest measured texts, then the per-tab body heights
        /// and the window size. It caches every option array and finally fits the body to its full
        /// wanted height.
        /// </summary>
        private void Layout()
        {
            string[] labels =
            {
                Sensitivity, Aim, Invert, MouseMode, Keyboard, QualityText, VSyncText,
                FovText, MasterText, MusicText, EffectsText, MuteText, ClassicText,
                VoiceChatText, VoiceKeyText, VoiceVolumeText, GameChatText, FilterText, KillFxText
            };
            float widest = 0f;
            int i;
            for (i = 0; i < labels.Length; i++)
            {
                widest = Mathf.Max(widest, Wide(Label, labels[i]));
            }

            for (i = 0; i < Actions.Length; i++)
            {
                widest = Mathf.Max(widest, Wide(Label, Actions[i]));
            }

            // Example: a widest label of 143.4 px gives Ceil 144 + 2 = 146. Labels narrower than
            // 98 px give 100, and any wider than 218 px give 220.
            LabelWidth = Mathf.Clamp(Mathf.Ceil(widest) + 2f, 100f, 220f);
            // The value cell fits the wider of a two-decimal number and a percentage sample, plus
            // 2 px.
            float valueWidth = Mathf.Ceil(Mathf.Max(Wide(Field, "10.00"), Wide(Field, "100%"))) + 2f;
            float gridCell = 0f;
            string[] words = { T("YES"), T("NO"), T("On"), T("Off") };
            for (int j = 0; j < words.Length; j++)
            {
                gridCell = Mathf.Max(gridCell, Wide(Grid, words[j]));
            }

            // one row of two switch cells
            float gridWidth = 2f * Mathf.Ceil(gridCell + 10f) + Grid.margin.left;
            // the mouse mode pair
            float mouseWidth = 2f * Mathf.Ceil(Mathf.Max(Wide(Grid, T("Default")), Wide(Grid, T("Alternative"))) + 10f) + Grid.margin.left;
            float qualityGrid = 0f;
            string[] qualityLabels = { T("Fast"), T("Simple"), T("Good"), T("Beautiful"), T("Fantastic") };
            for (int j = 0; j < qualityLabels.Length; j++)
            {
                qualityGrid = Mathf.Max(qualityGrid, Wide(Grid, qualityLabels[j]));
            }

            // The quality list is at least KeyWidth wide, otherwise the longest quality name plus
            // 30 px.
            qualityGrid = Mathf.Max(KeyWidth, Mathf.Ceil(qualityGrid) + 30f);
            // Space beside the key and quality lists for the grid margin, KeyAir and a vertical
            // scroll bar with its margins.
            float qualityRow = Grid.margin.left + KeyAir + VBar.fixedWidth + VBar.margin.horizontal;
            // The value column takes the widest of: value cell plus minimum slider, the mouse mode
            // pair inside the grid background padding, a key button plus its row extras, the
            // quality list, and the hint text.
            float columnWidth = Mathf.Max(Mathf.Max(valueWidth + ValueGap + SliderMinWidth, mouseWidth + GridBack.padding.horizontal),
                Mathf.Max(KeyWidth + qualityRow, Mathf.Max(qualityGrid, Wide(Hint, Unstable) + 4f)));
            float[] tabWidths = new float[TabText.Length];
            float tabsNeed = GridBack.padding.horizontal;
            for (int j = 0; j < TabText.Length; j++)
            {
                tabWidths[j] = Mathf.Ceil(Wide(Grid, TabText[j]) + 16f);
                tabsNeed += tabWidths[j] + Grid.margin.left;
            }

            // When the tab bar needs more than label plus value column, the board widens to the
            // tab bar's width.
            float boardWidth = Mathf.Max(LabelWidth + ColumnGap + columnWidth, tabsNeed);
            // The surplus is split evenly and floored per tab, so the tabs can fall short of the
            // board by under one pixel each. Example: a surplus of 50 adds 12 to each of the four
            // tabs.
            float extra = boardWidth - tabsNeed;
            for (int j = 0; j < TabText.Length; j++)
            {
                TabOpts[j] = new[] { LayoutOptions.Width(tabWidths[j] + Mathf.Floor(extra / TabText.Length)), LayoutOptions.Height(TabHeight) };
            }

            // the slider takes the rest of the value column, half the thumb reserved
            float sliderWidth = boardWidth - LabelWidth - ColumnGap - valueWidth - ValueGap - Thumb.fixedWidth * 0.5f;
            float keyWidth = Mathf.Floor(boardWidth - LabelWidth - ColumnGap - qualityRow);
            // Fixed space above the body: window top padding, title, tab bar and their gaps.
            _topHeight = Window.padding.top + TitleHeight + TitleGap + TabBarHeight + TabsGap;
            _bottomHeight = Window.border.bottom;

            float rise = RowHeight + RowGap;
            // Controls tab without its key list: four rows, a section gap, the key header row and
            // 2 px. Example: 4 * 36 + 8 + 26 + 2 = 180.
            _controlsFixed = 4f * rise + SectionGap + KeyRowHeight + 2f;
            float keyList = TabHeight * KeyListRows - KeyGap;
            // Video tab: the 130 px quality list with four cell margins, then a row, the hint line
            // and another row.
            _videoHeight = 130f + 4f * Grid.margin.top + RowGap + rise + HintHeight + 4f + rise;
            _audioHeight = 5f * rise + SectionGap + 3f * rise;
            _extraHeight = 3f * rise;
            // The body is sized for the tallest tab, with the controls tab counted at its full
            // five-row key list.
            float wanted = Mathf.Max(Mathf.Max(_controlsFixed + keyList, _videoHeight), Mathf.Max(_audioHeight, _extraHeight));
            Width = Mathf.Ceil(boardWidth + Window.padding.horizontal);
            Height = Mathf.Ceil(_topHeight + wanted + 8f + _bottomHeight);
            _fullBody = wanted;
            // Tallest tab at its minimum, with the controls key list counted at two rows. Place
            // compares the body against this to decide whether to reserve scroll bar width.
            _mostNeeded = Mathf.Max(Mathf.Max(Needed(0), Needed(1)), Mathf.Max(Needed(2), Needed(3)));
            _scrollWidth = Mathf.Ceil(VBar.fixedWidth + VBar.margin.horizontal);

            TitleOpts = new[] { LayoutOptions.Height(TitleHeight) };
            TabBarOpts = new[] { LayoutOptions.Height(TabBarHeight) };
            RowOpts = new[] { LayoutOptions.Height(RowHeight) };
            LabelOpts = new[] { LayoutOptions.Width(LabelWidth), LayoutOptions.Height(RowHeight) };
            ValueOpts = new[] { LayoutOptions.Width(valueWidth), LayoutOptions.Height(RowHeight) };
            SliderOpts = new[] { LayoutOptions.Width(sliderWidth) };
            GridBackOpts = new[] { LayoutOptions.Height(RowHeight) };
            Grid2Opts = new[] { LayoutOptions.Width(gridWidth), LayoutOptions.Height(TabHeight) };
            MouseGridOpts = new[] { LayoutOptions.Width(mouseWidth), LayoutOptions.Height(TabHeight) };
            KeyRowOpts = new[] { LayoutOptions.Height(KeyRowHeight) };
            KeyLabelOpts = new[] { LayoutOptions.Width(LabelWidth), LayoutOptions.Height(KeyRowHeight) };
            KeyOpts = new[] { LayoutOptions.Width(keyWidth), LayoutOptions.Height(KeyHeight) };
            KeyListMinOpts = new[] { LayoutOptions.Height(TabHeight * KeyListMinRows - KeyGap) };
            QualityLabelOpts = new[] { LayoutOptions.Width(LabelWidth), LayoutOptions.Height(KeyRowHeight) };
            QualityOpts = new[] { LayoutOptions.Width(qualityGrid), LayoutOptions.Height(130f + 4f * Grid.margin.top) };
            HintRowOpts = new[] { LayoutOptions.Height(HintHeight) };
            HintOpts = new[] { LayoutOptions.Width(columnWidth), LayoutOptions.Height(HintHeight) };
            VoiceKeyOpts = new[] { LayoutOptions.Width(gridWidth), LayoutOptions.Height(KeyHeight) };
            ButtonOpts = new[] { LayoutOptions.Width(ButtonWidth), LayoutOptions.Height(ButtonHeight) };
            // Starts at the full body height; Place refits when the screen is smaller.
            Fit(wanted);
        }

        // Takes the body height the screen gives; the key list gets whole rows of it.
        private void Fit(float body)
        {
            BodyHeight = body;
            BodyOpts = new[] { LayoutOptions.Height(body) };
            // Example: body 300 with 180 fixed gives (300 - 180 + 2) / 28 = 4.36, floored to 4
            // rows and a 110 px list. The full body of 318 gives exactly 5 rows, and there are
            // never fewer than two.
            float rows = Mathf.Max(KeyListMinRows, Mathf.Floor((body - _controlsFixed + KeyGap) / TabHeight));
            KeyListOpts = new[] { LayoutOptions.Height(rows * TabHeight - KeyGap) };
        }

        // Where the window goes, centered and capped at the screen size.
        internal static Rect Place()
        {
            SettingsLook look = Now;
            float sw = Screen.width;
            float sh = Screen.height;
            // Keeps the full height when it fits in the screen minus the margin. Otherwise it uses
            // the screen minus the margin, but never less than the chrome plus 60 px of body.
            float height = Mathf.Min(look.Height, Mathf.Max(sh - BodyMargin, look._topHeight + 60f + look._bottomHeight));
            // A capped window subtracts BodyMargin again from the body; an uncapped one keeps the
            // full body.
            float body = height < look.Height ? height - look._topHeight - BodyMargin - look._bottomHeight : look._fullBody;
            // Refits only when the body height changed, so the option arrays are not rebuilt on
            // every call.
            if (body != look.BodyHeight)
            {
                look.Fit(body);
            }

            // Room for the scroll bar while the body is shorter than the tallest tab.
            float width = look.Width + (body < look._mostNeeded ? look._scrollWidth : 0f);
            // Width is capped to the screen minus the margin but never below 200 px. The rect is
            // rounded so the window sits on whole pixels.
            float w = Mathf.Min(width, Mathf.Max(sw - BodyMargin, 200f));
            return new Rect(Mathf.Round((sw - w) * 0.5f), Mathf.Round((sh - height) * 0.5f), w, height);
        }

        // The body height each tab needs without scrolling.
        internal float Needed(int tab)
        {
            if (tab == 0)
            {
                // The controls tab counts only its two-row minimum key list, because the list
                // shrinks to fit. Any index other than 0, 1 or 2 falls through to the extra tab's
                // height.
                return _controlsFixed + TabHeight * KeyListMinRows - KeyGap;
            }

            if (tab == 1)
            {
                return _videoHeight;
            }

            if (tab == 2)
            {
                return _audioHeight;
            }

            return _extraHeight;
        }

        private static float Wide(GUIStyle style, string text)
        {
            // Null text is measured as an empty string.
            return style.CalcSize(new GUIContent(text ?? "")).x;
        }

        // True when any letter of the word lies in the Cyrillic block.
        private static bool Cyrillic(string word)
        {
            for (int i = 0; i < word.Length; i++)
            {
                // U+0400 to U+04FF is the basic Cyrillic block.
                if (word[i] >= 0x400 && word[i] <= 0x4FF)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Width and height options per tab, indexed like TabText and rebuilt by Layout.
        /// </summary>
        internal readonly GUILayoutOption[][] TabOpts = new GUILayoutOption[4][];

        internal GUILayoutOption[] TitleOpts;

        internal GUILayoutOption[] TabBarOpts;

        internal GUILayoutOption[] BodyOpts;

        internal GUILayoutOption[] RowOpts;

        internal GUILayoutOption[] LabelOpts;

        internal GUILayoutOption[] ValueOpts;

        internal GUILayoutOption[] SliderOpts;

        internal GUILayoutOption[] GridBackOpts;

        internal GUILayoutOption[] Grid2Opts;

        internal GUILayoutOption[] MouseGridOpts;

        internal GUILayoutOption[] KeyRowOpts;

        internal GUILayoutOption[] KeyLabelOpts;

        internal GUILayoutOption[] KeyOpts;

        internal GUILayoutOption[] KeyListOpts;

        internal GUILayoutOption[] KeyListMinOpts;

        internal GUILayoutOption[] QualityLabelOpts;

        internal GUILayoutOption[] QualityOpts;

        internal GUILayoutOption[] HintRowOpts;

        internal GUILayoutOption[] HintOpts;

        internal GUILayoutOption[] VoiceKeyOpts;

        internal GUILayoutOption[] ButtonOpts;

        internal static readonly GUILayoutOption[] NoOpts = LayoutOptions.None;

        /// <summary>
        /// Per-tab body heights from Layout, read by Needed and Fit.
        /// </summary>
        private float _controlsFixed;

        private float _videoHeight;

        private float _audioHeight;

        private float _extraHeight;

        /// <summary>
        /// Chrome heights above and below the body, which Place adds to the body height.
        /// </summary>
        private float _topHeight;

        private float _bottomHeight;

        private float _fullBody;

        /// <summary>
        /// Scroll bar width is added to the window while the body is shorter than the tallest tab's
        /// minimum.
        /// </summary>
        private float _mostNeeded;

        private float _scrollWidth;
    }
}

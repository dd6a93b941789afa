/*
 * Draws per-player voice controls on the tab player list and a global mute-all footer button with
 * Unity's immediate-mode GUI, and holds the mute and volume state that the public queries
 * IsVoiceMuted and GetVolume return. For each list row, DrawPlayerVoiceControls paints a hover or
 * selection highlight and a muted bar, turns clicks into a single selected player, and opens a
 * panel with a mute toggle and a volume slider for that player. Mute and volume entries are keyed
 * both by positive auth id and by a normalized lowercase name, so a player can match either way.
 * Every read or write of those collections and of the mute-all flag happens under stateLock.
 * Styles and icons are created lazily on the first draw; each icon is loaded from disk or, failing
 * that, drawn pixel by pixel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CCVoice
{
    public static class TabControls
    {
        /// <summary>
        /// Guards the four collections below and muteAll; the drawing code and the public query and
        /// toggle methods all take it before touching them.
        /// </summary>
        private static readonly object stateLock = new object();
        /// <summary>
        /// Per-player volume by auth id; only values below 0.995 are stored, and a missing key
        /// means full volume 1.
        /// </summary>
        private static readonly Dictionary<int, float> volumes = new Dictionary<int, float>();
        /// <summary>
        /// Same as volumes but keyed by the NameKey form of the player name, used when no id entry
        /// exists.
        /// </summary>
        private static readonly Dictionary<string, float> namedVolumes = new Dictionary<string, float>();
        /// <summary>
        /// Muted auth ids; TogglePlayerMute adds and removes the id together with the name key.
        /// </summary>
        private static readonly HashSet<int> mutedPlayers = new HashSet<int>();
        private static readonly HashSet<string> mutedNames = new HashSet<string>();

        /// <summary>
        /// Auth id whose panel is open, or 0 for none; it holds one id, so at most one panel shows
        /// at a time.
        /// </summary>
        private static int selectedAuthId;
        /// <summary>
        /// Global override: IsVoiceMuted reports true for everyone while set, but the per-player
        /// sets are left untouched, so clearing it restores each player's own state.
        /// </summary>
        private static bool muteAll;

        private static MethodInfo toggleMethod;
        private static MethodInfo isMutedMethod;
        private static bool muteLookupDone;
        private static FieldInfo tabCursorField;
        private static bool tabCursorLookupDone;
        private static GUIStyle panelLabel;
        private static GUIStyle panelButton;
        private static Texture2D muteAllIcon;
        private static Texture2D muteAllMutedIcon;
        /// <summary>
        /// Last anchor that passed IsUsableAnchor, reused when a later anchor is off-screen so the
        /// button stays in place.
        /// </summary>
        private static Rect muteAllFooterAnchor;
        private static bool hasMuteAllFooterAnchor;
        /// <summary>
        /// Frame number and event type of the last mute-all draw; together they let the button draw
        /// and take input only once per event per frame.
        /// </summary>
        private static int muteAllDrawFrame = -1;
        private static EventType muteAllDrawEventType = EventType.Ignore;

        public static void DrawPlayerVoiceControls(int authId, string playerName, Rect nameRect)
        {
            // Rows without a positive id get no controls at all.
            if (authId <= 0)
            {
                return;
            }

            EnsureStyles();

            bool cursor = IsTabCursorActive();
            bool tabVisible = IsTabVisible();

            // The local player never gets controls; clearing the selection here keeps a panel from
            // staying open for them.
            if (IsLocalPlayer(authId))
            {
                if (selectedAuthId == authId) selectedAuthId = 0;
                return;
            }

            bool muted = IsVoiceMuted(authId, playerName);
            Rect hitRect = PlayerHitRect(nameRect);
            Rect highlightRect = PlayerHighlightRect(nameRect);
            Event ev = Event.current;
            // Hover only counts while the cursor mode is active, so a held Tab alone never
            // highlights rows.
            bool hover = cursor && ev != null && hitRect.Contains(ev.mousePosition);

            Color oldColor = GUI.color;
            Color oldContentColor = GUI.contentColor;
            int oldDepth = GUI.depth;
            // Colors and depth are saved first and restored below, so the caller's GUI state is
            // unchanged after this row.
            GUI.depth = -20001;

            if (cursor && (hover || selectedAuthId == authId))
            {
                // The selected row uses a stronger orange (alpha 0.34) than a merely hovered row
                // (alpha 0.20).
                GUI.color = selectedAuthId == authId
                    ? new Color(1f, 0.52f, 0.02f, 0.34f)
                    : new Color(1f, 0.52f, 0.02f, 0.20f);
                GUI.DrawTexture(highlightRect, Texture2D.whiteTexture);
            }

            if (muted)
            {
                // A 4-pixel red strip at the left of the highlight marks muted rows; it is drawn
                // even without the cursor, and while muteAll is on every row gets it because
                // IsVoiceMuted includes that flag.
                Rect bar = new Rect(highlightRect.x, highlightRect.y, 4f, highlightRect.height);
                GUI.color = new Color(1f, 0.18f, 0.08f, 0.75f);
                GUI.DrawTexture(bar, Texture2D.whiteTexture);
            }

            GUI.color = oldColor;
            GUI.contentColor = oldContentColor;
            GUI.depth = oldDepth;

            if (!cursor)
            {
                // Without the cursor no input is handled, and the selection is dropped so the
                // panel does not reappear when the cursor returns.
                if (selectedAuthId == authId) selectedAuthId = 0;
                return;
            }

            if (ev == null) return;

            Rect panelRect = PanelRect(nameRect);
            bool nameHit = hitRect.Contains(ev.mousePosition);
            // Clicks inside the open panel must not close it, or the mute button and slider could
            // never be used.
            bool panelHit = panelRect.Contains(ev.mousePosition);
            // Consume clicks over the player highlight itself.

            if (ev.type == EventType.MouseDown && (ev.button == 0 || ev.button == 1) && nameHit)
            {
                // Left or right click on the row selects it; clicking the already selected row
                // keeps it selected rather than toggling it off.
                selectedAuthId = authId;
                ev.Use();
            }
            else if (ev.type == EventType.MouseDown && (ev.button == 0 || ev.button == 1) && selectedAuthId == authId && !panelHit)
            {
                // A click outside both the row and the panel closes it; every row runs this, but
                // only the selected row's call can match, and the click is not consumed so other
                // controls still get it.
                selectedAuthId = 0;
                return;
            }

            if (selectedAuthId != authId)
            {
                return;
            }

            // Reached only for the selected row with the cursor active.
            DrawPanel(authId, playerName, panelRect);
        }

        public static void DrawGlobalMuteAllAt(Rect anchorRect)
        {
            // The button shows while the cursor is active or Tab is held.
            if (!IsTabVisible())
            {
                return;
            }

            // An off-screen anchor falls back to the last good one; until one has been seen,
            // nothing is drawn.
            if (IsUsableAnchor(anchorRect))
            {
                muteAllFooterAnchor = anchorRect;
                hasMuteAllFooterAnchor = true;
            }
            else if (!hasMuteAllFooterAnchor)
            {
                return;
            }

            EnsureStyles();
            DrawGlobalMuteAllButton(GlobalMuteAllRect(muteAllFooterAnchor));
        }

        public static bool IsVoiceMuted(int authId)
        {
            return IsVoiceMuted(authId, string.Empty);
        }

        public static bool IsVoiceMuted(int authId, string playerName)
        {
            // The name key lets a player match by name when the id is unknown; for example " Bob "
            // and "bob" both become "bob", while placeholder names give an empty key that never
            // matches.
            string nameKey = NameKey(playerName);
            lock (stateLock)
            {
                return muteAll
                    || (authId > 0 && mutedPlayers.Contains(authId))
                    || (nameKey.Length > 0 && mutedNames.Contains(nameKey));
            }
        }

        public static float GetVolume(int authId)
        {
            return GetVolume(authId, string.Empty);
        }

        public static float GetVolume(int authId, string playerName)
        {
            string nameKey = NameKey(playerName);
            float value;
            lock (stateLock)
            {
                // An id entry wins over a name entry; with neither, the result is full volume 1.
                if (authId > 0 && volumes.TryGetValue(authId, out value))
                {
                    return Mathf.Clamp01(value);
                }
                if (nameKey.Length > 0 && namedVolumes.TryGetValue(nameKey, out value))
                {
                    return Mathf.Clamp01(value);
                }
            }
            return 1f;
        }

        /// <summary>
        /// Draws the selected player's panel: a name label fitted to 88 pixels, a mute toggle, and
        /// a volume slider with a percent readout.
        /// </summary>
        private static void DrawPanel(int authId, string playerName, Rect rect)
        {
            EnsureStyles();
            Color oldColor = GUI.color;
            Color oldContentColor = GUI.contentColor;
            int oldDepth = GUI.depth;
            GUI.depth = -20000;

            GUI.color = new Color(0f, 0f, 0f, 0.86f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Uses IsPlayerMuted, which ignores muteAll, so the button shows and toggles this
            // player's own state.
            bool muted = IsPlayerMuted(authId, playerName);
            string displayName = FitNameToWidth(SafeName(playerName), 88f);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 6f, 88f, 20f), displayName, panelLabel);

            if (GUI.Button(new Rect(rect.x + 104f, rect.y + 6f, 58f, 22f), muted ? "UNM" : "MUTE", panelButton))
            {
                TogglePlayerMute(authId, playerName);
            }

            float current = GetVolume(authId, playerName);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 36f, 36f, 20f), "VOL", panelLabel);
            // The slider runs on every GUI event and SetVolume is called each time even when
            // nothing changed; moving it to 0.995 or above deletes the entries, returning the
            // player to the default.
            float next = GUI.HorizontalSlider(new Rect(rect.x + 48f, rect.y + 41f, 132f, 16f), current, 0f, 1f);
            SetVolume(authId, playerName, next);
            // The percent is read back from the stored value, so a slider at 0.4 shows 40%, and
            // the right end shows 100% from the default.
            GUI.Label(new Rect(rect.x + 190f, rect.y + 36f, 52f, 20f), Mathf.RoundToInt(GetVolume(authId, playerName) * 100f) + "%", panelLabel);

            GUI.color = oldColor;
            GUI.contentColor = oldContentColor;
            GUI.depth = oldDepth;
        }

        private static void DrawGlobalMuteAllButton(Rect rect)
        {
            Event ev = Event.current;
            EventType evType = ev != null ? ev.type : EventType.Ignore;
            // Unity calls OnGUI several times per frame with different event types, so Layout and
            // Repaint in the same frame both pass, while a second call for the same event in the
            // same frame is skipped.
            if (muteAllDrawFrame == Time.frameCount && muteAllDrawEventType == evType)
            {
                return;
            }
            muteAllDrawFrame = Time.frameCount;
            muteAllDrawEventType = evType;

            Color oldColor = GUI.color;
            Color oldContentColor = GUI.contentColor;
            int oldDepth = GUI.depth;
            GUI.depth = -20002;

            bool muted;
            lock (stateLock)
            {
                muted = muteAll;
            }

            // The button has no text; the icon is drawn over it afterwards. The icon for this pass
            // uses the value read before the click, so the new state shows on the next event.
            if (GUI.Button(rect, string.Empty, panelButton))
            {
                lock (stateLock)
                {
                    muteAll = !muteAll;
                }
                if (ev != null) ev.Use();
            }

            Texture2D icon = muted ? muteAllMutedIcon : muteAllIcon;
            if (icon != null)
            {
                float iconSize = 21f;
                // Centers the 21-pixel icon and lifts it by one pixel; for a 34x24 rect at (20,
                // 100) the icon lands at (26.5, 100.5).
                Rect iconRect = new Rect(rect.x + (rect.width - iconSize) * 0.5f,
                    rect.y + (rect.height - iconSize) * 0.5f - 1f,
                    iconSize, iconSize);
                GUI.DrawTexture(iconRect, icon);
            }

            GUI.color = oldColor;
            GUI.contentColor = oldContentColor;
            GUI.depth = oldDepth;
        }

        /// <summary>
        /// The button is a fixed 34x24 at x 20, centered vertically in the footer; with an anchor
        /// at y 500 and height 42, y becomes 500 + (42 - 24) / 2 = 509. A height of 1 or less falls
        /// back to 42, and the clamps keep the rect on screen.
        /// </summary>
        private static Rect GlobalMuteAllRect(Rect anchorRect)
        {
            float width = 34f;
            float height = 24f;
            float x = 20f;
            float footerHeight = anchorRect.height > 1f ? anchorRect.height : 42f;
            float y = anchorRect.y + (footerHeight - height) * 0.5f;
            x = Mathf.Clamp(x, 20f, Screen.width - width - 4f);
            y = Mathf.Clamp(y, 4f, Screen.height - height - 8f);
            return new Rect(x, y, width, height);
        }

        private static bool IsUsableAnchor(Rect rect)
        {
            // Only the top edge is tested, with half a pixel of slack on either side; width and
            // height are ignored.
            return rect.y > -0.5f && rect.y < Screen.height + 0.5f;
        }

        /// <summary>
        /// The panel is 250x64, placed 6 pixels above the row and 4 pixels left of it, clamped to
        /// the screen horizontally; with a row at y 30, 30 - 64 - 6 = -40 is under 4, so the panel
        /// moves to 4 pixels below the row.
        /// </summary>
        private static Rect PanelRect(Rect nameRect)
        {
            float width = 250f;
            float height = 64f;
            float x = Mathf.Clamp(nameRect.x - 4f, 4f, Screen.width - width - 4f);
            float y = nameRect.y - height - 6f;
            if (y < 4f)
            {
                y = nameRect.yMax + 4f;
            }
            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Grows the highlight by 4 pixels on the left, 8 on the right and 1 above and below;
        /// adding back highlight.x - x keeps the right edge at highlight.x + width + 8 even when
        /// the left side is clamped at 0.
        /// </summary>
        private static Rect PlayerHitRect(Rect nameRect)
        {
            Rect highlight = PlayerHighlightRect(nameRect);
            float x = Mathf.Clamp(highlight.x - 4f, 0f, Screen.width - 4f);
            float y = Mathf.Clamp(highlight.y - 1f, 0f, Screen.height - 4f);
            float w = highlight.width + (highlight.x - x) + 8f;
            float h = highlight.height + 2f;
            if (x + w > Screen.width - 4f)
            {
                w = Screen.width - x - 4f;
            }
            return new Rect(x, y, w, h);
        }

        private static Rect PlayerHighlightRect(Rect nameRect)
        {
            // Row height falls back to 18 when the rect has none; the bar is 16 to 22 pixels high
            // and centered, so a 30-pixel row gives a 22-pixel bar starting 4 pixels down.
            float rowH = nameRect.height > 1f ? nameRect.height : 18f;
            float barH = Mathf.Clamp(rowH, 16f, 22f);
            float barY = nameRect.y + (rowH - barH) * 0.5f;
            float x = Mathf.Clamp(nameRect.x - 3f, 0f, Screen.width - 4f);
            // The width is the name width plus 6, clamped to 64..190 and then cut so it ends 4
            // pixels before the screen edge.
            float w = Mathf.Clamp(nameRect.width + 6f, 64f, 190f);
            if (x + w > Screen.width - 4f)
            {
                w = Screen.width - x - 4f;
            }
            return new Rect(x, barY, w, barH);
        }

        /// <summary>
        /// Writes under both the id and the name key, so a later lookup by either finds the same
        /// value.
        /// </summary>
        private static void SetVolume(int authId, string playerName, float value)
        {
            string nameKey = NameKey(playerName);
            value = Mathf.Clamp01(value);
            lock (stateLock)
            {
                if (authId > 0)
                {
                    if (value >= 0.995f)
                    {
                        volumes.Remove(authId);
                    }
                    else
                    {
                        volumes[authId] = value;
                    }
                }
                if (nameKey.Length > 0)
                {
                    if (value >= 0.995f)
                    {
                        namedVolumes.Remove(nameKey);
                    }
                    else
                    {
                        namedVolumes[nameKey] = value;
                    }
                }
            }
        }

        private static string SafeName(string value)
        {
            // Null or empty names display as "player"; the same fallback applies at the end when
            // trimming leaves nothing.
            if (string.IsNullOrEmpty(value)) return "player";
            string trimmed = value.Trim();

            // Strip short bracketed prefixes.
            //   "(1) Name"         -> "Name"
            //   "{3} Name"         -> "Name"
            // The closing bracket must be within 8 chars; longer prefixes are kept as-is.
            if (trimmed.Length >= 3)
            {
                char open = trimmed[0];
                if (open == '[' || open == '(' || open == '{')
                {
                    char close = open == '[' ? ']' : open == '(' ? ')' : '}';
                    int closeIdx = trimmed.IndexOf(close);
                    // The first matching close bracket must be at index 8 or less and must have
                    // text after it, so "(1)" alone stays as is and "[ABCDEFGHIJ] Bob" keeps its
                    // prefix because the bracket is at index 11.
                    if (closeIdx > 0 && closeIdx <= 8 && closeIdx + 1 < trimmed.Length)
                    {
                        trimmed = trimmed.Substring(closeIdx + 1).Trim();
                    }
                }
            }

            // Use only the first line.
            int newline = trimmed.IndexOf('\n');
            if (newline > 0)
            {
                trimmed = trimmed.Substring(0, newline).Trim();
            }
            return trimmed.Length == 0 ? "player" : trimmed;
        }

        private static string FitNameToWidth(string value, float maxWidth)
        {
            string name = SafeName(value);
            if (panelLabel == null)
            {
                // Before the label style exists the text cannot be measured, so names are cut to
                // 12 characters plus "...".
                return name.Length <= 12 ? name : (name.Substring(0, 12) + "...");
            }
            if (panelLabel.CalcSize(new GUIContent(name)).x <= maxWidth)
            {
                return name;
            }
            // Drops one trailing character at a time until the shortened name plus "..." fits; if
            // nothing fits, only "..." is shown.
            while (name.Length > 1)
            {
                name = name.Substring(0, name.Length - 1);
                string candidate = name + "...";
                if (panelLabel.CalcSize(new GUIContent(candidate)).x <= maxWidth)
                {
                    return candidate;
                }
            }
            return "...";
        }

        private static bool IsLocalPlayer(int authId)
        {
            if (authId <= 0) return false;
            try
            {
                // Any exception from the lookup counts as "not local", so the row still gets its
                // controls.
                int localAuthId = VoiceClient.GetLocalAuthIdForTabControls();
                return localAuthId > 0 && localAuthId == authId;
            }
            catch
            {
                return false;
            }
        }

        private static void EnsureStyles()
        {
            if (panelLabel != null && panelButton != null)
            {
                return;
            }

            // Styles are copies of the current skin's styles, so changing size, color or clipping
            // here does not alter the shared skin; GUI.skin can only be used during OnGUI, which
            // is why this runs from the draw methods.
            panelLabel = new GUIStyle(GUI.skin.label);
            panelLabel.fontSize = 12;
            panelLabel.fontStyle = FontStyle.Bold;
            panelLabel.normal.textColor = Color.white;
            panelLabel.hover.textColor = Color.white;
            panelLabel.active.textColor = Color.white;
            panelLabel.alignment = TextAnchor.MiddleLeft;
            panelLabel.clipping = TextClipping.Clip;

            panelButton = new GUIStyle(GUI.skin.button);
            panelButton.fontSize = 11;
            panelButton.fontStyle = FontStyle.Bold;
            panelButton.alignment = TextAnchor.MiddleCenter;
            panelButton.clipping = TextClipping.Clip;

            EnsureMuteAllIcons();
        }

        private static void EnsureMuteAllIcons()
        {
            if (muteAllIcon != null && muteAllMutedIcon != null)
            {
                return;
            }

            // An image file beside the assembly takes precedence; the generated texture is used
            // only when loading returns null.
            muteAllIcon = LoadMuteAllIcon("ccvoice_muteall.png") ?? BuildMuteAllIcon(false);
            muteAllMutedIcon = LoadMuteAllIcon("ccvoice_muteall_muted.png") ?? BuildMuteAllIcon(true);
        }

        private static Texture2D LoadMuteAllIcon(string fileName)
        {
            try
            {
                string path = FindMuteAllIconPath(fileName);
                if (string.IsNullOrEmpty(path))
                {
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(path);
                // LoadImage replaces the 2x2 placeholder with the decoded image at its own size;
                // on failure the texture is destroyed, and any exception also yields null.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                if (!texture.LoadImage(bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                return texture;
            }
            catch
            {
                return null;
            }
        }

        private static string FindMuteAllIconPath(string fileName)
        {
            // Candidate folders are tried in order: the assembly's own folder, a fixed data
            // subfolder under the app base directory, the managed folder under
            // Application.dataPath, and the same fixed subfolder under the current directory; the
            // first existing file wins.
            string[] candidates =
            {
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", fileName),
                Path.Combine(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "ContraCity_Data"), "Managed"), fileName),
                Path.Combine(Path.Combine(Application.dataPath ?? "", "Managed"), fileName),
                Path.Combine(Path.Combine(Path.Combine(Directory.GetCurrentDirectory(), "ContraCity_Data"), "Managed"), fileName)
            };

            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        private static Texture2D BuildMuteAllIcon(bool crossed)
        {
            // Builds a 32x32 speaker icon, cleared to transparent first because a new texture's
            // pixels are not set; the crossed version adds a red slash.
            Texture2D texture = new Texture2D(32, 32, TextureFormat.ARGB32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color cream = new Color(0.92f, 0.88f, 0.74f, 1f);
            Color outline = new Color(0f, 0f, 0f, 0.45f);
            Color red = new Color(1f, 0.16f, 0.08f, 1f);

            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    texture.SetPixel(x, y, clear);
                }
            }

            // The speaker is drawn twice: a translucent dark copy shifted by (1, 1), then the
            // cream one on top, giving a one-pixel shadow (texture rows count up from the bottom
            // in Unity).
            DrawSpeakerGlyph(texture, 1, 1, outline);
            DrawSpeakerGlyph(texture, 0, 0, cream);

            if (crossed)
            {
                // The dark slash of thickness 4 (radius 2) under the red slash of thickness 3
                // (radius 1) leaves a one-pixel dark border around the red line.
                DrawThickLine(texture, 6, 25, 26, 5, outline, 4);
                DrawThickLine(texture, 6, 25, 26, 5, red, 3);
            }

            // SetPixel changes only reach the GPU copy after Apply.
            texture.Apply();
            return texture;
        }

        private static void DrawSpeakerGlyph(Texture2D texture, int ox, int oy, Color color)
        {
            // Body is a 7x8 block at (5, 12) plus offset; the cone is a 12-point outline, and the
            // eight lines after it form two sound-wave arcs of four segments each.
            FillRect(texture, 5 + ox, 12 + oy, 7, 8, color);
            int[,] cone =
            {
                { 12, 11 },
                { 13, 10 },
                { 14, 9 },
                { 15, 8 },
                { 16, 8 },
                { 17, 7 },
                { 17, 25 },
                { 16, 24 },
                { 15, 24 },
                { 14, 23 },
                { 13, 22 },
                { 12, 21 }
            };
            // The cone array is created fresh on each call, so shifting it in place does not carry
            // the offset over to the next call.
            for (int i = 0; i < cone.GetLength(0); i++) { cone[i, 0] += ox; cone[i, 1] += oy; }
            FillPolygon(texture, cone, color);

            DrawThickLine(texture, 21 + ox, 11 + oy, 23 + ox, 13 + oy, color, 2);
            DrawThickLine(texture, 23 + ox, 13 + oy, 24 + ox, 16 + oy, color, 2);
            DrawThickLine(texture, 24 + ox, 16 + oy, 23 + ox, 19 + oy, color, 2);
            DrawThickLine(texture, 23 + ox, 19 + oy, 21 + ox, 21 + oy, color, 2);
            DrawThickLine(texture, 25 + ox, 8 + oy, 28 + ox, 12 + oy, color, 2);
            DrawThickLine(texture, 28 + ox, 12 + oy, 29 + ox, 16 + oy, color, 2);
            DrawThickLine(texture, 29 + ox, 16 + oy, 28 + ox, 20 + oy, color, 2);
            DrawThickLine(texture, 28 + ox, 20 + oy, 25 + ox, 24 + oy, color, 2);
        }

        /// <summary>
        /// Scanline fill: for each row it finds where the edges cross that row and fills from the
        /// leftmost to the rightmost crossing, so each row becomes one solid span.
        /// </summary>
        private static void FillPolygon(Texture2D texture, int[,] points, Color color)
        {
            int minY = 1000;
            int maxY = -1000;
            int count = points.GetLength(0);
            for (int i = 0; i < count; i++)
            {
                minY = Mathf.Min(minY, points[i, 1]);
                maxY = Mathf.Max(maxY, points[i, 1]);
            }

            for (int y = minY; y <= maxY; y++)
            {
                int minX = 1000;
                int maxX = -1000;
                int j = count - 1;
                for (int i = 0; i < count; i++)
                {
                    int yi = points[i, 1];
                    int yj = points[j, 1];
                    // Half-open crossing test: an edge counts when one end is at or below the row
                    // and the other strictly above, so a vertex shared by two edges is counted
                    // once and horizontal edges are skipped, which also keeps yj - yi from being
                    // zero below.
                    if ((yi <= y && yj > y) || (yj <= y && yi > y))
                    {
                        int xi = points[i, 0];
                        int xj = points[j, 0];
                        // Integer interpolation along the edge; the division truncates, so
                        // crossings can land up to one pixel toward the start vertex.
                        int x = xi + ((y - yi) * (xj - xi) / (yj - yi));
                        minX = Mathf.Min(minX, x);
                        maxX = Mathf.Max(maxX, x);
                    }
                    j = i;
                }

                // Rows with no crossing, such as the topmost row touched only by vertices, leave
                // minX at 1000 and are skipped.
                if (maxX >= minX)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        SetPixelSafe(texture, x, y, color);
                    }
                }
            }
        }

        private static void FillRect(Texture2D texture, int x, int y, int width, int height, Color color)
        {
            for (int yy = y; yy < y + height; yy++)
            {
                for (int xx = x; xx < x + width; xx++)
                {
                    SetPixelSafe(texture, xx, yy, color);
                }
            }
        }

        private static void DrawLine(Texture2D texture, int x0, int y0, int x1, int y1, Color color)
        {
            int dx = Mathf.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;

            while (true)
            {
                SetPixelSafe(texture, x0, y0, color);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy)
                {
                    err += dy;
                    x0 += sx;
                }
                if (e2 <= dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Steps along the line with the same integer error walk as a plain line and stamps a
        /// filled disk at each step; radius is thickness / 2 but at least 1, so thicknesses 2 and 3
        /// both give radius 1 and 4 gives radius 2.
        /// </summary>
        private static void DrawThickLine(Texture2D texture, int x0, int y0, int x1, int y1, Color color, int thickness)
        {
            int radius = Mathf.Max(1, thickness / 2);
            int dx = Mathf.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;

            while (true)
            {
                FillCircle(texture, x0, y0, radius, color);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy)
                {
                    err += dy;
                    x0 += sx;
                }
                if (e2 <= dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Integer disk by distance test; radius 1 yields a five-pixel plus shape and radius 2 a
        /// 13-pixel rounded block.
        /// </summary>
        private static void FillCircle(Texture2D texture, int cx, int cy, int radius, Color color)
        {
            for (int y = -radius; y <= radius; y++)
            {
                for (int x = -radius; x <= radius; x++)
                {
                    if ((x * x) + (y * y) <= radius * radius)
                    {
                        SetPixelSafe(texture, cx + x, cy + y, color);
                    }
                }
            }
        }

        private static void SetPixelSafe(Texture2D texture, int x, int y, Color color)
        {
            // Points outside the texture are dropped, so shadow offsets and thick strokes near the
            // edges simply clip.
            if (x < 0 || x >= texture.width || y < 0 || y >= texture.height)
            {
                return;
            }
            texture.SetPixel(x, y, color);
        }

        private static bool IsTabCursorActive()
        {
            return TabCursorController.Active;
        }

        private static bool IsTabVisible()
        {
            // Holding Tab shows rows, muted bars and the mute-all button, but only the cursor mode
            // lets them take clicks.
            return TabCursorController.Active || Input.GetKey(KeyCode.Tab);
        }

        private static bool IsPlayerMuted(int authId)
        {
            return IsPlayerMuted(authId, string.Empty);
        }

        /// <summary>
        /// Per-player mute only; unlike IsVoiceMuted it ignores muteAll.
        /// </summary>
        private static bool IsPlayerMuted(int authId, string playerName)
        {
            string nameKey = NameKey(playerName);
            lock (stateLock)
            {
                return (authId > 0 && mutedPlayers.Contains(authId))
                    || (nameKey.Length > 0 && mutedNames.Contains(nameKey));
            }
        }

        public static bool TogglePlayerMute(int authId)
        {
            return TogglePlayerMute(authId, string.Empty);
        }

        public static bool TogglePlayerMute(int authId, string playerName)
        {
            string nameKey = NameKey(playerName);
            // With neither a positive id nor a usable name there is nothing to key on, so nothing
            // changes and false is returned.
            if (authId <= 0 && nameKey.Length == 0)
            {
                return false;
            }

            bool muted;
            lock (stateLock)
            {
                // Counts as muted if either key matches; unmuting then removes both keys and
                // muting adds both, and the return value is the new state, true meaning muted.
                muted = (authId > 0 && mutedPlayers.Contains(authId))
                    || (nameKey.Length > 0 && mutedNames.Contains(nameKey));
                if (muted)
                {
                    if (authId > 0) mutedPlayers.Remove(authId);
                    if (nameKey.Length > 0) mutedNames.Remove(nameKey);
                    return false;
                }
                if (authId > 0) mutedPlayers.Add(authId);
                if (nameKey.Length > 0) mutedNames.Add(nameKey);
                return true;
            }
        }

        private static string NameKey(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            string trimmed = value.Trim();
            // Empty, "Voice", and names starting with "Actor " or "ID " (any case) give an empty
            // key, so such labels never match a name entry; " Alice " becomes "alice".
            if (trimmed.Length == 0
                || string.Equals(trimmed, "Voice", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("Actor ", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("ID ", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return trimmed.ToLowerInvariant();
        }

        private static void EnsureMuteReflection()
        {
            if (muteLookupDone)
            {
                return;
            }
            muteLookupDone = true;

            Type muteType = VoiceClient.FindType("CCPlayerMute");
            if (muteType != null)
            {
                isMutedMethod = muteType.GetMethod("IsMuted", BindingFlags.Public | BindingFlags.Static);
                toggleMethod = muteType.GetMethod("Toggle", BindingFlags.Public | BindingFlags.Static);
            }
        }
    }
}

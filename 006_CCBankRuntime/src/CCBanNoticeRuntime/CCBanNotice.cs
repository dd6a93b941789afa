/*
 * Shows a full-screen ban notice inside a Unity game and decides when to show it. BanNotice keeps
 * the notice text and a forced flag in static fields. They are filled from a ccban_notice.txt file
 * beside the game data, re-read at most once per second, or from a key=value message passed to
 * ShowFromMessage. BanWatchdog is a persistent component: its OnGUI calls DrawIfNeeded on every
 * GUI pass, and its Update polls an HTTP status URL every five seconds until a notice is forced,
 * turning a JSON ban answer into such a message. A forced notice goes to an external CEF host
 * through OffscreenOverlay when its executable exists; otherwise it is painted with IMGUI from
 * generated textures.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CCBanNoticeRuntime
{
    /// <summary>
    /// All state is static, so there is one notice per process, and the latest writer of the text
    /// fields wins.
    /// </summary>
    public static class BanNotice
    {
        /// <summary>
        /// These defaults match ResetNoticeText and the empty-value fallbacks in
        /// RefreshFileIfNeeded.
        /// </summary>
        private static string _nickname = "ИГРОК";
        private static string _reason = "НАРУШЕНИЕ ПРАВИЛ";
        private static string _until = "НАВСЕГДА";
        private static string _message = "";
        /// <summary>
        /// Holds "runtime:file" after a file load, or the caller's text after ShowFromMessage; only
        /// the file value lets a missing file clear the notice.
        /// </summary>
        private static string _rawMessage = "";
        private static Texture2D _white;
        private static Texture2D _logo;
        private static Texture2D _panelTexture;
        private static GUIStyle _titleStyle;
        private static GUIStyle _smallStyle;
        private static GUIStyle _bodyStyle;
        /// <summary>
        /// Set after a successful file read and cleared whenever the file is absent.
        /// </summary>
        private static bool _fileLoaded;
        /// <summary>
        /// Realtime deadline for the next file check; it starts at 0, so the first draw reads the
        /// file at once.
        /// </summary>
        private static float _nextFileCheck;
        /// <summary>
        /// True while the notice must be shown; DrawIfNeeded hides the CEF overlay whenever it is
        /// false.
        /// </summary>
        private static bool _forced;
        /// <summary>
        /// Limits the missing-host warning to one log line per absence.
        /// </summary>
        private static bool _cefMissingLogged;
        private static BanWatchdog _watchdog;

        /// <summary>
        /// Accepts a notice only if the lowercased text contains one of the ban words, so unrelated
        /// messages are ignored.
        /// </summary>
        public static void ShowFromMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            string normalized = message.ToLowerInvariant();
            // The watchdog always prefixes "ban=1", so its messages pass this check; plain
            // substring matching also accepts any text that merely contains these letters.
            bool looksBanned = normalized.IndexOf("ban") >= 0 ||
                               normalized.IndexOf("бан") >= 0 ||
                               normalized.IndexOf("забан") >= 0 ||
                               normalized.IndexOf("заблок") >= 0;
            if (!looksBanned)
                return;

            // Text fields go back to their defaults first, so values from an earlier notice or the
            // file carry over only if the new message repeats them.
            ResetNoticeText();
            // Stays true until a file with enabled=0 turns it off; deleting the file does not
            // clear it, because _rawMessage is not the file value.
            _forced = true;
            _rawMessage = message;
            ParseMessage(message);
        }

        /// <summary>
        /// Called on every GUI pass and returns whether the notice covered the screen. The file
        /// check runs first, so an edited file takes effect in the same frame it is read.
        /// </summary>
        public static bool DrawIfNeeded()
        {
            EnsureWatchdog();
            RefreshFileIfNeeded();

            if (!_forced)
            {
                // Hides the overlay on every pass while not forced, so a notice turned off by the
                // file disappears on the next frame.
                CloseCefHelper();
                return false;
            }

            if (EnsureCefHelper())
            {
                // The most negative depth is drawn above other OnGUI callers.
                GUI.depth = -32000;
                // When DrawCurrent returns false, a dark full-screen fill is drawn instead, so the
                // game is not left visible.
                if (!CCGameUiRuntime.OffscreenOverlay.DrawCurrent(true))
                    DrawCefStartupBackground();
                return true;
            }

            // IMGUI fallback: a white full-screen fill, then the centred panel. EnsureStyles must
            // come first because it creates _white and the panel texture that both draws use.
            EnsureStyles();
            GUI.depth = -32000;
            DrawFullBackground();
            DrawPanel();
            return true;
        }

        internal static bool IsForced
        {
            get { return _forced; }
        }

        /// <summary>
        /// Creates the persistent watchdog only once. AddComponent runs BanWatchdog.Awake
        /// immediately, which stores the same instance through RegisterWatchdog.
        /// </summary>
        private static void EnsureWatchdog()
        {
            if (_watchdog != null)
                return;

            GameObject watcher = new GameObject("CCBanStatusWatchdog");
            UnityEngine.Object.DontDestroyOnLoad(watcher);
            _watchdog = watcher.AddComponent<BanWatchdog>();
        }

        /// <summary>
        /// Lets a watchdog created anywhere register itself, so EnsureWatchdog sees it and adds
        /// none.
        /// </summary>
        internal static void RegisterWatchdog(BanWatchdog watchdog)
        {
            _watchdog = watchdog;
        }

        /// <summary>
        /// Looks for the host executable in the folder above Application.dataPath and, when it is
        /// present, sends the current text on each call; returning false selects the native panel.
        /// </summary>
        private static bool EnsureCefHelper()
        {
            string gameRoot = Path.GetDirectoryName(Application.dataPath);
            string hostExe = CCGameUiRuntime.OffscreenOverlay.ResolveHostExecutable(gameRoot);
            if (!File.Exists(hostExe))
            {
                if (!_cefMissingLogged)
                {
                    Debug.LogWarning("[CCBAN] CEF host is missing, using native fallback: " + hostExe);
                    _cefMissingLogged = true;
                }
                return false;
            }

            // Resetting the flag means a later disappearance of the executable is logged again.
            _cefMissingLogged = false;

            return CCGameUiRuntime.OffscreenOverlay.ShowBan(_nickname, _reason, _until, _message);
        }

        private static void CloseCefHelper()
        {
            CCGameUiRuntime.OffscreenOverlay.HideBan();
        }

        /// <summary>
        /// Uses realtime, so the one-second throttle keeps running even when Time.timeScale is
        /// zero.
        /// </summary>
        private static void RefreshFileIfNeeded()
        {
            if (Time.realtimeSinceStartup < _nextFileCheck)
                return;

            _nextFileCheck = Time.realtimeSinceStartup + 1f;
            string path = Path.Combine(Application.dataPath, "ccban_notice.txt");
            if (!File.Exists(path))
            {
                // Only a notice that came from the file is withdrawn when the file is deleted; one
                // set by ShowFromMessage survives.
                if (_fileLoaded && _rawMessage == "runtime:file")
                {
                    _forced = false;
                    _rawMessage = "";
                }
                _fileLoaded = false;
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(path);
                bool enabled = true;
                // Parsing writes to locals seeded from the current fields. Keys absent from the
                // file keep their previous values, and a read exception leaves all state
                // unchanged.
                string nickname = _nickname;
                string reason = _reason;
                string until = _until;
                string message = _message;

                for (int i = 0; i < lines.Length; i++)
                {
                    // Lines are trimmed; blank lines, lines starting with '#' and lines without
                    // '=' are skipped, and a repeated key keeps its last value.
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;

                    int eq = line.IndexOf('=');
                    if (eq < 0)
                        continue;

                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string value = line.Substring(eq + 1).Trim();
                    // enabled is false only for "0" or any casing of "false"; an empty value or
                    // anything else forces the notice.
                    if (key == "enabled")
                        enabled = value != "0" && value.ToLowerInvariant() != "false";
                    else if (key == "nickname" || key == "nick" || key == "name" || key == "title")
                        nickname = value.Replace("\\n", " ");
                    else if (key == "reason")
                        reason = value;
                    else if (key == "until" || key == "term")
                        until = value;
                    else if (key == "message" || key == "body" || key == "text")
                        message = value.Replace("\\n", "\n");
                }

                // Empty values fall back to the defaults, so a line such as reason= shows the
                // default reason rather than a blank. A literal backslash-n became a space in the
                // nickname but a real line break in the message.
                _nickname = string.IsNullOrEmpty(nickname) ? "ИГРОК" : nickname;
                _reason = string.IsNullOrEmpty(reason) ? "НАРУШЕНИЕ ПРАВИЛ" : reason;
                _until = string.IsNullOrEmpty(until) ? "НАВСЕГДА" : until;
                _message = message != null ? message : "";
                // A present file always sets _forced, so enabled=0 also clears a notice that came
                // from ShowFromMessage.
                _forced = enabled;
                _fileLoaded = true;
                _rawMessage = "runtime:file";
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCBAN] failed to read ban notice: " + ex.Message);
            }
        }

        private static void ResetNoticeText()
        {
            _nickname = "ИГРОК";
            _reason = "НАРУШЕНИЕ ПРАВИЛ";
            _until = "НАВСЕГДА";
            _message = "";
        }

        /// <summary>
        /// Turns Unix seconds into local time text; zero or negative means no end. A value beyond
        /// DateTime's range makes AddSeconds throw, so 300000000000 returns "timestamp
        /// 300000000000".
        /// </summary>
        internal static string LocalUntilLabel(long unixSeconds)
        {
            if (unixSeconds <= 0)
                return "НАВСЕГДА";

            try
            {
                DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixSeconds);
                DateTime local = utc.ToLocalTime();
                return local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException)
            {
                return "timestamp " + unixSeconds.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Splits on '|', ';', CR and LF, so no value can contain these. Each part splits at its
        /// first '=', so a value may itself contain '='. Parts without '=' and unknown keys such as
        /// ban are ignored.
        /// </summary>
        private static void ParseMessage(string message)
        {
            string[] parts = message.Split(new[] { '|', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                int eq = part.IndexOf('=');
                if (eq < 0)
                    continue;

                string key = part.Substring(0, eq).Trim().ToLowerInvariant();
                string value = part.Substring(eq + 1).Trim();
                // Unlike the file path, an empty value here replaces the field rather than
                // restoring its default.
                if (key == "reason" || key == "причина")
                    _reason = value;
                else if (key == "nickname" || key == "nick" || key == "name" || key == "title")
                    _nickname = value;
                else if (key == "message" || key == "body" || key == "text")
                    _message = value.Replace("\\n", "\n");
                else if (key == "until" || key == "term" || key == "срок")
                    _until = value;
                else if (key == "until_ts" || key == "until_unix")
                {
                    // A parsable until_ts overrides until when it comes later, as in the
                    // watchdog's message. An empty or non-integer value leaves _until unchanged,
                    // and zero yields the default no-end text.
                    long unixSeconds;
                    if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out unixSeconds))
                        _until = LocalUntilLabel(unixSeconds);
                }
            }
        }

        /// <summary>
        /// Must run inside OnGUI because it reads GUI.skin. Textures are built lazily, and the
        /// three styles are created together, so _titleStyle alone marks them as ready.
        /// </summary>
        private static void EnsureStyles()
        {
            EnsureSolidTexture();
            if (_logo == null)
                LoadLogo();
            if (_panelTexture == null)
                _panelTexture = MakeHtmlPanelTexture(600, 287, 16);

            if (_titleStyle != null)
                return;

            _titleStyle = new GUIStyle(GUI.skin.label);
            _titleStyle.alignment = TextAnchor.MiddleCenter;
            _titleStyle.fontStyle = FontStyle.Bold;
            _titleStyle.fontSize = 19;
            _titleStyle.normal.textColor = Color.white;

            _smallStyle = new GUIStyle(GUI.skin.label);
            _smallStyle.alignment = TextAnchor.MiddleCenter;
            _smallStyle.fontStyle = FontStyle.Bold;
            _smallStyle.fontSize = 14;
            _smallStyle.wordWrap = true;
            _smallStyle.normal.textColor = Color.white;

            _bodyStyle = new GUIStyle(GUI.skin.label);
            _bodyStyle.alignment = TextAnchor.MiddleCenter;
            _bodyStyle.fontStyle = FontStyle.Bold;
            _bodyStyle.fontSize = 14;
            _bodyStyle.wordWrap = true;
            _bodyStyle.normal.textColor = Color.white;

            // A font that cannot be created is ignored, and the skin font stays in use.
            try
            {
                Font comic = Font.CreateDynamicFontFromOSFont("Comic Sans MS", 18);
                if (comic != null)
                {
                    _titleStyle.font = comic;
                    _smallStyle.font = comic;
                    _bodyStyle.font = comic;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// One white pixel, stretched and tinted through GUI.color for every solid fill.
        /// </summary>
        private static void EnsureSolidTexture()
        {
            if (_white != null)
                return;

            _white = new Texture2D(1, 1);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();
        }

        private static void DrawCefStartupBackground()
        {
            EnsureSolidTexture();
            // GUI.color is global IMGUI state, so each fill restores it afterward.
            Color old = GUI.color;
            GUI.color = HtmlColor(21, 21, 21);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _white);
            GUI.color = old;
        }

        private static void DrawFullBackground()
        {
            Color old = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _white);
            GUI.color = old;
        }

        /// <summary>
        /// Scales the 600x287 layout down, never up, to fit 92% of the width and 88% of the height.
        /// A 500x300 screen gives min(1, 0.767, 0.920) = 0.767, a 460x220 panel at (20, 40); a
        /// 1920x1080 screen keeps scale 1.
        /// </summary>
        private static void DrawPanel()
        {
            float callbackScale = Mathf.Min(
                1f,
                Screen.width * 0.92f / 600f,
                Screen.height * 0.88f / 287f);

            float w = 600f * callbackScale;
            float h = 287f * callbackScale;
            float x = (Screen.width - w) * 0.5f;
            float y = (Screen.height - h) * 0.5f;

            Color old = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(x, y, w, h), _panelTexture);
            GUI.color = old;

            // Without a logo image, the same box shows a text title instead.
            if (_logo != null)
            {
                float logoW = 165f * callbackScale;
                float logoH = 67f * callbackScale;
                GUI.DrawTexture(
                    new Rect(x + (w - logoW) * 0.5f, y + 76f * callbackScale, logoW, logoH),
                    _logo,
                    ScaleMode.ScaleToFit,
                    true);
            }
            else
            {
                CssShadowLabel(
                    new Rect(x, y + 76f * callbackScale, w, 67f * callbackScale),
                    "КОНТРА СИТИ",
                    _titleStyle,
                    callbackScale);
            }

            // The styles are shared, so font sizes are scaled for this pass and restored at the
            // end. At scale 1 the title is round(19.2) = 19 and small text is 14; at 0.767 they
            // become 15 and 11, never below 12 and 10.
            int titleSize = _titleStyle.fontSize;
            int smallSize = _smallStyle.fontSize;
            _titleStyle.fontSize = Mathf.Max(12, Mathf.RoundToInt(16f * 1.2f * callbackScale));
            _smallStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(12f * 1.2f * callbackScale));

            CssShadowLabel(
                new Rect(x + 35f * callbackScale, y + 163f * callbackScale, w - 70f * callbackScale, 24f * callbackScale),
                "ВЫ ЗАБАНЕНЫ !",
                _titleStyle,
                callbackScale);
            // Reason and term are uppercased with invariant rules, and null shows as empty.
            CssShadowLabel(
                new Rect(x + 35f * callbackScale, y + 204f * callbackScale, w - 70f * callbackScale, 22f * callbackScale),
                "ПРИЧИНА : " + (_reason ?? "").ToUpperInvariant(),
                _smallStyle,
                callbackScale);
            CssShadowLabel(
                new Rect(x + 35f * callbackScale, y + 223f * callbackScale, w - 70f * callbackScale, 22f * callbackScale),
                "СРОК БАНА : " + (_until ?? "").ToUpperInvariant(),
                _smallStyle,
                callbackScale);

            _titleStyle.fontSize = titleSize;
            _smallStyle.fontSize = smallSize;
        }

        /// <summary>
        /// Draws a shadow: a black copy offset by 2 by 1 scaled pixels, then the text in its own
        /// colour on top. The colour is restored before the second draw because the style object is
        /// shared.
        /// </summary>
        private static void CssShadowLabel(Rect rect, string text, GUIStyle style, float scale)
        {
            Color old = style.normal.textColor;
            style.normal.textColor = Color.black;
            GUI.Label(new Rect(rect.x + 2f * scale, rect.y + 1f * scale, rect.width, rect.height), text, style);
            style.normal.textColor = old;
            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// Tries a file beside the game data first, then one fixed fallback path. If neither
        /// exists, _logo stays null, so EnsureStyles calls this again on the next draw.
        /// </summary>
        private static void LoadLogo()
        {
            string path = Path.Combine(Application.dataPath, "ccban_logo.png");
            if (!File.Exists(path))
                path = @"C:\Users\player\Desktop\Texture2D\ban_logo_1.png";

            if (!File.Exists(path))
                return;

            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                // LoadImage resizes the 2x2 placeholder to the decoded image size.
                tex.LoadImage(bytes);
                tex.filterMode = FilterMode.Bilinear;
                _logo = tex;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCBAN] failed to load logo: " + ex.Message);
            }
        }

        /// <summary>
        /// Paints the panel pixel by pixel: transparent outside a rounded rectangle, a 2-pixel
        /// black rim, then horizontal colour bands.
        /// </summary>
        private static Texture2D MakeHtmlPanelTexture(int width, int height, int radius)
        {
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color blackOutline = Color.black;
            Color dark = HtmlColor(51, 54, 63);
            Color purple = HtmlColor(77, 78, 125);
            Color periwinkle = HtmlColor(102, 99, 153);
            Color tanFace = HtmlColor(183, 166, 136);
            Texture2D tex = new Texture2D(width, height, TextureFormat.ARGB32, false);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Texture row 0 is the bottom in Unity, so fromBottom counts rows down from
                    // the top edge. With height 287: rows 0-21 are dark, 22-23 and 270 periwinkle,
                    // 24-29 and 271-286 purple, 30 black, and 31-269 the tan face.
                    int fromBottom = height - 1 - y;
                    if (!IsInsideRoundedRect(x, y, width, height, radius))
                        tex.SetPixel(x, y, clear);
                    else if (!IsInsideInsetRoundedRect(x, y, width, height, 2, radius - 2))
                        tex.SetPixel(x, y, blackOutline);
                    else if (fromBottom >= 22 && fromBottom <= 23)
                        tex.SetPixel(x, y, periwinkle);
                    else if (fromBottom >= 24 && fromBottom <= 29)
                        tex.SetPixel(x, y, purple);
                    else if (fromBottom == 30)
                        tex.SetPixel(x, y, blackOutline);
                    else if (fromBottom >= 31 && fromBottom <= 269)
                        tex.SetPixel(x, y, tanFace);
                    else if (fromBottom == 270)
                        tex.SetPixel(x, y, periwinkle);
                    else if (fromBottom >= 271)
                        tex.SetPixel(x, y, purple);
                    else
                        tex.SetPixel(x, y, dark);
                }
            }

            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        /// <summary>
        /// Converts 0-255 channel values to an opaque Color.
        /// </summary>
        private static Color HtmlColor(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        private static Texture2D MakeRoundedTexture(int width, int height, int radius, Color fill)
        {
            Texture2D tex = new Texture2D(width, height, TextureFormat.ARGB32, false);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bool inside = IsInsideRoundedRect(x, y, width, height, radius);
                    tex.SetPixel(x, y, inside ? fill : new Color(0f, 0f, 0f, 0f));
                }
            }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        /// <summary>
        /// Clamps the point into the rectangle shrunk by radius and tests its distance to the
        /// clamped point; interior points clamp to themselves. With width 600 and radius 16, (0,0)
        /// clamps to (16,16) and 512 &gt; 256 is outside, while (16,0) gives 256 and is inside.
        /// </summary>
        private static bool IsInsideRoundedRect(int x, int y, int width, int height, int radius)
        {
            int cx = x < radius ? radius : (x >= width - radius ? width - radius - 1 : x);
            int cy = y < radius ? radius : (y >= height - radius ? height - radius - 1 : y);
            int dx = x - cx;
            int dy = y - cy;
            return dx * dx + dy * dy <= radius * radius;
        }

        /// <summary>
        /// Rejects the inset border strip, then tests the shifted point against a rectangle smaller
        /// by inset on each side; with inset 2 and width 600 the inner width is 596.
        /// </summary>
        private static bool IsInsideInsetRoundedRect(int x, int y, int width, int height, int inset, int radius)
        {
            int innerW = width - inset * 2;
            int innerH = height - inset * 2;
            if (x < inset || y < inset || x >= width - inset || y >= height - inset)
                return false;
            return IsInsideRoundedRect(x - inset, y - inset, innerW, innerH, radius);
        }
    }

    /// <summary>
    /// Persistent driver: OnGUI draws the notice, and Update starts status polls while no notice is
    /// forced.
    /// </summary>
    public sealed class BanWatchdog : MonoBehaviour
    {
        private const float PollIntervalSeconds = 5f;

        private float _nextPoll;
        /// <summary>
        /// Keeps at most one request in flight.
        /// </summary>
        private bool _polling;

        /// <summary>
        /// The first poll is due a quarter second after creation.
        /// </summary>
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            BanNotice.RegisterWatchdog(this);
            _nextPoll = Time.realtimeSinceStartup + 0.25f;
        }

        private void Update()
        {
            // Polling stops once a notice is forced and resumes only if the file later clears it.
            if (BanNotice.IsForced || _polling || Time.realtimeSinceStartup < _nextPoll)
                return;

            // The deadline is set before the URL lookup, so an empty URL is retried every five
            // seconds; a request slower than that delays the next poll until it finishes.
            _nextPoll = Time.realtimeSinceStartup + PollIntervalSeconds;
            string url = ResolveAuthCheckUrl();
            if (!string.IsNullOrEmpty(url))
                StartCoroutine(PollBan(url));
        }

        private void OnGUI()
        {
            BanNotice.DrawIfNeeded();
        }

        /// <summary>
        /// Sends one GET to the status URL. Only an error-free body that IsExplicitBanResponse
        /// accepts becomes a notice; other answers and failures change nothing.
        /// </summary>
        private IEnumerator PollBan(string url)
        {
            _polling = true;
            WWW request = null;
            try
            {
                request = new WWW(AddCacheBuster(url));
                yield return request;

                if (string.IsNullOrEmpty(request.error) && IsExplicitBanResponse(request.text))
                {
                    // The title falls back from nickname to name to title, taking the first
                    // non-empty string.
                    string title = JsonString(request.text, "nickname");
                    if (string.IsNullOrEmpty(title))
                        title = JsonString(request.text, "name");
                    if (string.IsNullOrEmpty(title))
                        title = JsonString(request.text, "title");
                    string reason = JsonString(request.text, "reason");
                    string until = JsonString(request.text, "until");
                    string untilUnix = JsonNumber(request.text, "until_unix");
                    string message = DisplayMessage(JsonString(request.text, "message"));

                    // Rebuilds the fields into the pipe-separated form ParseMessage reads. The
                    // ban=1 prefix passes ShowFromMessage's word check, and CleanField stops field
                    // text from starting new parts.
                    BanNotice.ShowFromMessage(
                        "ban=1|nickname=" + CleanField(title) +
                        "|reason=" + CleanField(reason) +
                        "|until=" + CleanField(until) +
                        "|until_ts=" + CleanField(untilUnix) +
                        "|message=" + CleanField(message));
                }
            }
            finally
            {
                // Disposes the request and clears _polling, so Update can start the next poll.
                if (request != null)
                    request.Dispose();
                _polling = false;
            }
        }

        /// <summary>
        /// Whitespace outside strings is removed and case ignored, so "Banned" : TRUE matches; as a
        /// plain substring search, it also matches these keys at any nesting level.
        /// </summary>
        internal static bool IsExplicitBanResponse(string json)
        {
            string compact = CompactJson(json).ToLowerInvariant();
            return compact.IndexOf("\"ban\":true") >= 0 ||
                   compact.IndexOf("\"banned\":true") >= 0 ||
                   compact.IndexOf("\"req\":\"banned\"") >= 0;
        }

        internal static string JsonString(string json, string name)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(name))
                return "";

            string quotedName = "\"" + name + "\"";
            // The search is textual, so the quoted name may also be found inside another string
            // value.
            int keyStart = json.IndexOf(quotedName, StringComparison.OrdinalIgnoreCase);
            if (keyStart < 0)
                return "";

            int colon = json.IndexOf(':', keyStart + quotedName.Length);
            if (colon < 0)
                return "";

            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i]))
                i++;
            if (i >= json.Length || json[i] != '"')
                return "";

            System.Text.StringBuilder result = new System.Text.StringBuilder();
            i++;
            while (i < json.Length)
            {
                char c = json[i];
                if (c == '"')
                    return result.ToString();

                if (c == '\\' && i + 1 < json.Length)
                {
                    char escaped = json[++i];
                    if (escaped == 'n') result.Append('\n');
                    else if (escaped == 'r') result.Append('\r');
                    else if (escaped == 't') result.Append('\t');
                    else if (escaped == 'b') result.Append('\b');
                    else if (escaped == 'f') result.Append('\f');
                    else if (escaped == 'u' && i + 4 < json.Length)
                    {
                        int codepoint;
                        if (int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out codepoint))
                        {
                            result.Append((char)codepoint);
                            i += 4;
                        }
                    }
                    else
                        result.Append(escaped);
                    i++;
                    continue;
                }

                result.Append(c);
                i++;
            }
            return "";
        }

        /// <summary>
        /// Returns the integer digits after the key as text, optionally quoted and with a leading
        /// minus. Digits stop at any other character, so 12.5 yields "12" unquoted but "" when
        /// quoted, because the closing quote must follow the digits; null, a lone '-' or a missing
        /// key give empty.
        /// </summary>
        internal static string JsonNumber(string json, string name)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(name))
                return "";

            string quotedName = "\"" + name + "\"";
            int keyStart = json.IndexOf(quotedName, StringComparison.OrdinalIgnoreCase);
            if (keyStart < 0)
                return "";

            int colon = json.IndexOf(':', keyStart + quotedName.Length);
            if (colon < 0)
                return "";

            int start = colon + 1;
            while (start < json.Length && char.IsWhiteSpace(json[start]))
                start++;

            bool quoted = start < json.Length && json[start] == '"';
            if (quoted)
                start++;

            int end = start;
            if (end < json.Length && json[end] == '-')
                end++;
            while (end < json.Length && char.IsDigit(json[end]))
                end++;
            if (end <= start || (end == start + 1 && json[start] == '-'))
                return "";
            if (quoted && (end >= json.Length || json[end] != '"'))
                return "";

            return json.Substring(start, end - start);
        }

        /// <summary>
        /// After removing spaces and lowercasing, text containing any of these key= markers is
        /// dropped: "Reason = cheating" becomes reason=cheating and returns empty. Other text is
        /// returned unchanged.
        /// </summary>
        internal static string DisplayMessage(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            string compact = value.Replace(" ", "").ToLowerInvariant();
            if (compact.IndexOf("ban=1") >= 0 ||
                compact.IndexOf("title=") >= 0 ||
                compact.IndexOf("nickname=") >= 0 ||
                compact.IndexOf("reason=") >= 0 ||
                compact.IndexOf("until=") >= 0)
            {
                return "";
            }
            return value;
        }

        /// <summary>
        /// Finds a type named mp in any loaded assembly and reads its public static AUTH_CHECK_URL,
        /// first as a property, then through the getter method; FlattenHierarchy also finds
        /// inherited statics. An mp type with neither is skipped, a non-string value gives empty,
        /// and any reflection exception is logged and yields empty.
        /// </summary>
        private static string ResolveAuthCheckUrl()
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Type authApi = assemblies[i].GetType("mp", false);
                    if (authApi == null)
                        continue;

                    PropertyInfo property = authApi.GetProperty("AUTH_CHECK_URL", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                    if (property != null)
                        return property.GetValue(null, null) as string ?? "";

                    MethodInfo getter = authApi.GetMethod("get_AUTH_CHECK_URL", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                    if (getter != null)
                        return getter.Invoke(null, null) as string ?? "";
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCBAN] status URL lookup failed: " + ex.Message);
            }

            return "";
        }

        /// <summary>
        /// Appends a fresh tick count so every request URL differs and HTTP caches cannot return an
        /// old answer. "check" gets "?", "check?id=1" gets "&amp;", and a URL already ending in '?'
        /// or '&amp;' gets no separator.
        /// </summary>
        private static string AddCacheBuster(string url)
        {
            string separator = url.IndexOf('?') >= 0 ? "&" : "?";
            if (url.EndsWith("?") || url.EndsWith("&"))
                separator = "";
            return url + separator + "_ccban_poll=" + DateTime.UtcNow.Ticks.ToString();
        }

        /// <summary>
        /// Replaces the separators ParseMessage splits on with spaces; null becomes empty.
        /// </summary>
        private static string CleanField(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            return value
                .Replace('|', ' ')
                .Replace(';', ' ')
                .Replace('\r', ' ')
                .Replace('\n', ' ');
        }

        /// <summary>
        /// Drops whitespace outside string literals while tracking whether the scan is inside a
        /// string. An escaped character is copied without toggling that state, so \" inside a
        /// string does not end it; { "ban" : true } becomes {"ban":true}.
        /// </summary>
        private static string CompactJson(string json)
        {
            if (string.IsNullOrEmpty(json))
                return "";

            System.Text.StringBuilder result = new System.Text.StringBuilder(json.Length);
            bool inString = false;
            bool escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (!inString && char.IsWhiteSpace(c))
                    continue;

                result.Append(c);
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                if (inString && c == '\\')
                {
                    escaped = true;
                    continue;
                }
                if (c == '"')
                    inString = !inString;
            }
            return result.ToString();
        }
    }
}

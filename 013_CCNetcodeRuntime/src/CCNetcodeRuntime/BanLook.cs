/*
 * Draws a modal IMGUI notice over a darkened full-screen backdrop, with a logo, a title, up to
 * three optional text sections and an optional button. Draw is the entry point and is called for
 * each GUI event. It runs Bind, which builds the styles once and calls Load for the logo file and
 * an OS font, and then Layout, which rebuilds the cached rectangles only when the inputs or the
 * screen size change. Every texture is generated in code at bind time by sampling shape functions
 * into small plates that GUIStyle borders stretch. All state is static, so every caller shares one
 * cached layout.
 */
using System;
using System.IO;
using UnityEngine;

namespace CCNetcodeRuntime {
  internal static class BanLook {
    /// <summary>
    /// BodySide is the text margin on each side. TopChrome and BottomChrome equal the panel
    /// texture's top and bottom border rows, so body content starts below the header. FadeIn is in
    /// seconds.
    /// </summary>
    const float PanelWidth = 570f, ScreenSide = 20f, TopChrome = 40f,
      BottomChrome = 17f, BodyTop = 17f, BodySide = 32f, BodyBottom = 65f,
      Gap = 20f, MessageGap = 8f, LogoWidth = 165f, ButtonHeight = 42f,
      ButtonMinWidth = 200f, ButtonPadding = 80f, ButtonTop = 12f,
      ButtonBottom = 20f, PageFontLift = 6f, GameFontLift = 2f, FadeIn = 0.3f;
    const int TitleSize = 19, LineSize = 14;
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes; logo files larger than this are skipped without being
    /// read.
    /// </summary>
    const long MaxLogoBytes = 4L << 20;
    const string FontName = "Comic Sans MS", LogoName = "КОНТРА СИТИ";
    /// <summary>
    /// The panel borders give 18 + 18 + 1 = 37 and 40 + 17 + 1 = 58, so a single middle column and
    /// a single middle row stretch to fill the panel. ButtonEdge likewise leaves one centre column
    /// of the 25-pixel button plate (12 + 12 + 1).
    /// </summary>
    const int PanelW = 37, PanelH = 58, PanelSide = 18, PanelTop = 40,
      PanelBottom = 17, ButtonW = 25, ButtonEdge = 12;
    /// <summary>
    /// These flags make Load and Bind run once; a failed logo or font lookup is never retried.
    /// </summary>
    static bool _loaded, _bound;
    static Texture2D _logo;
    static Font _font;
    static GUIStyle _backdrop, _panel, _logoStyle, _title, _titleShadow, _line,
      _lineShadow, _button;
    static float _titleLead, _lineLead;
    /// <summary>
    /// Layout compares these by reference to decide whether it can skip recomputing the rectangles.
    /// </summary>
    static string _titleOf, _reasonOf, _termOf, _messageOf, _buttonOf;
    static Rect _panelRect, _logoRect, _titleRect, _reasonRect, _termRect,
      _messageRect, _buttonRect;
    /// <summary>
    /// A value of -1 never matches a real screen size, so the first Layout call always computes.
    /// </summary>
    static float _screenWidth = -1f, _screenHeight = -1f;

    static readonly Color Clear = new Color(0f, 0f, 0f, 0f);
    static readonly Color Black = new Color(0f, 0f, 0f, 1f);
    static readonly Color Header = Css(51, 54, 63);
    static readonly Color StripeLine = Css(102, 99, 153);
    static readonly Color Stripe = Css(77, 78, 125);
    static readonly Color Body = Css(183, 166, 136);
    static readonly Color Centre = Css(53, 53, 53);
    static readonly Color Rim = Css(21, 21, 21);
    static readonly Color GreenDark = Css(111, 138, 0);
    static readonly Color GreenLight = Css(170, 199, 19);
    static readonly GUIContent TitleText = new GUIContent();
    static readonly GUIContent ReasonText = new GUIContent();
    static readonly GUIContent TermText = new GUIContent();
    static readonly GUIContent MessageText = new GUIContent();
    static readonly GUIContent ButtonText = new GUIContent();
    static readonly GUIContent LogoText = new GUIContent(LogoName);

    /// <summary>
    /// Converts 0–255 channels to an opaque Color; for example, (51, 54, 63) gives about (0.2,
    /// 0.212, 0.247, 1).
    /// </summary>
    static Color Css(int r, int g, int b) {
      return new Color(r / 255f, g / 255f, b / 255f, 1f);
    }

    internal static void Load() {
      if (_loaded) return;
      _loaded = true;
      // The logo is looked for inside the data folder first. If it is absent or rejected, the
      // search moves to CCGameUi/ui-assets beside that folder.
      _logo = ReadLogo(Path.Combine(Application.dataPath, "ccban_logo.png"));
      if (_logo == null) {
        string root = Path.GetDirectoryName(Application.dataPath);
        if (!string.IsNullOrEmpty(root)) {
          _logo = ReadLogo(Path.Combine(Path.Combine(root, "CCGameUi"),
            Path.Combine("ui-assets", "logo.png")));
        }
      }
      try {
        // The font is created only when the OS lists a font with this exact name, ignoring case.
        // Otherwise _font stays null and Bind falls back to a skin font, and any exception here
        // leaves that fallback in place.
        string[] names = Font.GetOSInstalledFontNames();
        for (int i = 0; names != null && i < names.Length && _font == null; ++i) {
          if (string.Equals(names[i], FontName,
              StringComparison.OrdinalIgnoreCase)) {
            _font = Font.CreateDynamicFontFromOSFont(FontName, TitleSize);
            if (_font != null) _font.hideFlags = HideFlags.HideAndDontSave;
          }
        }
      } catch (Exception) {
        _font = null;
      }
    }

    static Texture2D ReadLogo(string path) {
      try {
        FileInfo info = new FileInfo(path);
        // Missing, empty and over-limit files are rejected before reading, so a large file is
        // never loaded into memory.
        if (!info.Exists || info.Length <= 0 || info.Length > MaxLogoBytes) {
          return null;
        }
        // LoadImage resizes the texture to the decoded image. Mipmaps let trilinear filtering
        // smooth the logo when it is scaled to 165 pixels wide.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        texture.hideFlags = HideFlags.HideAndDontSave;
        // Images that fail to decode or are under 2 pixels on a side are destroyed, so no texture
        // is left behind.
        if (!texture.LoadImage(File.ReadAllBytes(path))
            || texture.width < 2 || texture.height < 2) {
          UnityEngine.Object.Destroy(texture);
          return null;
        }
        texture.filterMode = FilterMode.Trilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        return texture;
      } catch (Exception) {
        return null;
      }
    }

    static void Bind() {
      if (_bound) return;
      _bound = true;
      Load();
      // Without the OS font, the popupTitle style of the skin returned by Plaque.Skin is tried,
      // then the current GUI.skin font.
      Font font = _font;
      if (font == null) {
        GUISkin skin = Plaque.Skin("GUI/Skins/Text");
        GUIStyle probe = skin == null ? null : skin.FindStyle("popupTitle");
        font = probe != null && probe.font != null ? probe.font : GUI.skin.font;
      }
      _backdrop = Background(Radial());
      _panel = Background(Panel());
      // The header and the rounded sides and bottom stay unstretched while the middle column and
      // row fill the panel rect.
      _panel.border = new RectOffset(PanelSide, PanelSide, PanelTop, PanelBottom);
      _logoStyle = _logo != null ? Background(_logo) : null;
      _title = Text(font, TitleSize, Color.white);
      _titleShadow = Text(font, TitleSize, Color.black);
      _line = Text(font, LineSize, Color.white);
      _lineShadow = Text(font, LineSize, Color.black);
      // The leads are measured once here and added to every text height in Layout.
      _titleLead = Lead(_title);
      _lineLead = Lead(_line);
      // Normal and hover share the full-brightness plate, while the pressed state uses a copy with
      // its colours scaled to 85%.
      Texture2D bright = Button(1f);
      Texture2D faded = Button(0.85f);
      _button = Text(font, TitleSize, Color.black);
      _button.alignment = TextAnchor.MiddleCenter;
      // Text is shifted up 6 pixels when the OS font was loaded and 2 pixels with the skin font.
      _button.contentOffset = new Vector2(0f, _font != null ? -PageFontLift : -GameFontLift);
      _button.wordWrap = false;
      // Only the outer 12 pixels are fixed, so wide buttons stretch the middle column and the
      // octagon corners keep their shape. Vertically the plate maps 1:1 because the button rect is
      // always 42 high.
      _button.border = new RectOffset(ButtonEdge, ButtonEdge, 0, 0);
      _button.normal.background = bright;
      _button.hover.background = bright;
      _button.hover.textColor = Color.black;
      _button.active.background = faded;
      _button.active.textColor = Color.black;
    }

    static GUIStyle Background(Texture2D texture) {
      GUIStyle style = new GUIStyle();
      style.normal.background = texture;
      return style;
    }

    static float Lead(GUIStyle style) {
      // one is the height of a single line and two is how much a second line adds. The result is
      // that increase minus one, clamped at zero. The huge width keeps Ag from wrapping.
      float one = style.CalcHeight(new GUIContent("Ag"), 10000f);
      float two = style.CalcHeight(new GUIContent("Ag\nAg"), 10000f) - one;
      return Mathf.Max(0f, two - one);
    }

    static GUIStyle Text(Font font, int size, Color colour) {
      GUIStyle style = new GUIStyle();
      style.font = font;
      style.fontSize = size;
      style.fontStyle = FontStyle.Bold;
      style.normal.textColor = colour;
      style.alignment = TextAnchor.UpperCenter;
      style.wordWrap = true;
      // Rich text is off, so any tags in the strings are drawn as written.
      style.richText = false;
      style.clipping = TextClipping.Clip;
      return style;
    }

    // True when the button is pressed. While the notice is shown it owns the
    // input and the cursor.
    internal static bool Draw(string title, string reason, string term,
        string message, string button, float shownAt) {
      Bind();
      Layout(title, reason, term, message, button);
      Event current = Event.current;
      float screenW = Screen.width;
      float screenH = Screen.height;
      Color savedColor = GUI.color;
      Color savedBack = GUI.backgroundColor;
      Color savedContent = GUI.contentColor;
      bool pressed = false;
      try {
        // The fade uses real time, so the game's time scale does not affect it, and smoothstep
        // then eases it. For example, 0.075 s after shownAt gives t = 0.25 and alpha 0.0625 × 2.5
        // ≈ 0.156, while 0.15 s gives 0.5.
        float alpha = Mathf.Clamp01((Time.realtimeSinceStartup - shownAt) / FadeIn);
        alpha = alpha * alpha * (3f - 2f * alpha);
        GUI.backgroundColor = Color.white;
        GUI.contentColor = Color.white;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        if (current.type == EventType.Repaint) {
          // The backdrop is a centred square as wide as the screen diagonal, so the round gradient
          // covers every corner. For 1920x1080 the side is ceil(2202.9) = 2203, starting at x =
          // -142 and y = -562.
          float hyp = Mathf.Ceil(Mathf.Sqrt(screenW * screenW + screenH * screenH));
          _backdrop.Draw(new Rect(Mathf.Floor((screenW - hyp) * .5f),
            Mathf.Floor((screenH - hyp) * .5f), hyp, hyp), false, false, false, false);
          _panel.Draw(_panelRect, false, false, false, false);
          if (_logoStyle != null) {
            _logoStyle.Draw(_logoRect, false, false, false, false);
          } else {
            Shadowed(_logoRect, LogoText, _title, _titleShadow);
          }
          Shadowed(_titleRect, TitleText, _title, _titleShadow);
          if (reason != null) Shadowed(_reasonRect, ReasonText, _line, _lineShadow);
          if (term != null) Shadowed(_termRect, TermText, _line, _lineShadow);
          if (message != null) Shadowed(_messageRect, MessageText, _line, _lineShadow);
        }
        // GUI.Button runs outside the Repaint branch because it needs the mouse events to report a
        // press.
        if (button != null) pressed = GUI.Button(_buttonRect, ButtonText, _button);
      } finally {
        // Restoring the colours in finally keeps the fade alpha from tinting later GUI code, even
        // if drawing throws.
        GUI.color = savedColor;
        GUI.backgroundColor = savedBack;
        GUI.contentColor = savedContent;
      }
      // The scroll wheel stops here, and the full-screen catcher below the
      // notice swallows clicks that would otherwise reach what lies under it.
      if (current.type == EventType.ScrollWheel) current.Use();
      GUI.Button(new Rect(0f, 0f, screenW, screenH), GUIContent.none,
        GUIStyle.none);
      // The cursor is unlocked and shown on every call, overriding any other code that hides it
      // while the notice is up.
      Cursor.visible = true;
      Screen.lockCursor = false;
      return pressed;
    }

    static void Shadowed(Rect rect, GUIContent text, GUIStyle style,
        GUIStyle shadow) {
      // Zero-height rects are sections that were null or got no budget in Layout.
      if (rect.height <= 0f) return;
      // The shadow is drawn first, 2 pixels right and 1 down, so the main text covers it.
      shadow.Draw(new Rect(rect.x + 2f, rect.y + 1f, rect.width, rect.height),
        text, false, false, false, false);
      style.Draw(rect, text, false, false, false, false);
    }

    static void Layout(string title, string reason, string term, string message,
        string button) {
      float screenW = Screen.width, screenH = Screen.height;
      // Equal text passed as a new string instance fails this check and still triggers a full
      // relayout.
      if (ReferenceEquals(title, _titleOf) && ReferenceEquals(reason, _reasonOf)
          && ReferenceEquals(term, _termOf) && ReferenceEquals(message, _messageOf)
          && ReferenceEquals(button, _buttonOf) && screenW == _screenWidth
          && screenH == _screenHeight) {
        return;
      }
      _titleOf = title;
      _reasonOf = reason;
      _termOf = term;
      _messageOf = message;
      _buttonOf = button;
      _screenWidth = screenW;
      _screenHeight = screenH;
      TitleText.text = title == null ? "" : title;
      ReasonText.text = reason == null ? "" : reason;
      TermText.text = term == null ? "" : term;
      MessageText.text = message == null ? "" : message;
      ButtonText.text = button == null ? "" : button;
      // Panel width is 570, capped at screen width minus 40 and never below 80, so a 400-pixel
      // screen gives 360. Text width removes the 2-pixel ring and the 32-pixel margin on each
      // side: 570 - 4 - 64 = 502.
      float width = Mathf.Round(Mathf.Max(ButtonPadding,
          Mathf.Min(PanelWidth, screenW - TopChrome)));
      float text = width - 4f - 64f;
      // A logo image keeps its aspect ratio at 165 wide, so a 330x120 image becomes 60 high.
      // Without an image, the height is that of the logo name drawn as title text.
      float logoHeight = _logo != null
        ? Mathf.Round(LogoWidth * _logo.height / (float) _logo.width)
        : Mathf.Ceil(_title.CalcHeight(LogoText, text) + _titleLead);
      float titleHeight = Mathf.Ceil(_title.CalcHeight(TitleText, text) + _titleLead);
      float reasonHeight = reason != null
        ? Mathf.Ceil(_line.CalcHeight(ReasonText, text) + _lineLead) : 0f;
      float termHeight = term != null
        ? Mathf.Ceil(_line.CalcHeight(TermText, text) + _lineLead) : 0f;
      float messageHeight = message != null
        ? Mathf.Ceil(_line.CalcHeight(MessageText, text) + _lineLead) : 0f;
      // The 8-pixel gap counts only when a message is present.
      float wanted = reasonHeight + termHeight
        + (message != null ? MessageGap + messageHeight : 0f);
      // With a button the bottom area is 12 + 42 + 20 = 74 pixels; without one it is 65.
      float bottom = button != null ? ButtonBottom + ButtonHeight + ButtonTop
        : BodyBottom;
      // With a button, the fixed parts total 188 plus the logo and title heights.
      float chrome = TopChrome + BodyTop + logoHeight + Gap + titleHeight + Gap
        + bottom + BottomChrome;
      // Body text gets at most the screen height minus 20 minus the chrome, and never less than
      // zero. For example, a 720-high screen with chrome 300 and wanted 500 gives a budget of 400,
      // a panel 700 high and a top of 10.
      float budget = Mathf.Min(wanted, Mathf.Max(0f, screenH - ScreenSide - chrome));
      float panel = chrome + budget;
      float left = Mathf.Round((screenW - width) * .5f);
      // A panel taller than the screen is pinned 10 pixels from the top.
      float top = Mathf.Max(10f, Mathf.Round((screenH - panel) * .5f));
      _panelRect = new Rect(left, top, width, panel);
      float textLeft = left + 2f + BodySide;
      float cursor = top + TopChrome + BodyTop;
      _logoRect = _logo != null
        ? new Rect(Mathf.Round(left + (width - LogoWidth) * .5f), cursor,
          LogoWidth, logoHeight)
        : new Rect(textLeft, cursor, text, logoHeight);
      cursor += logoHeight + Gap;
      _titleRect = new Rect(textLeft, cursor, text, titleHeight);
      cursor += titleHeight + Gap;
      // Sections take the budget in order, so when space runs out the message is cut first, then
      // the term, then the reason; clipping hides text past each shortened rect.
      _reasonRect = TakeTextRect(textLeft, text, 0f, reasonHeight, ref cursor, ref budget);
      _termRect = TakeTextRect(textLeft, text, 0f, termHeight, ref cursor, ref budget);
      _messageRect = TakeTextRect(textLeft, text, MessageGap, messageHeight,
        ref cursor, ref budget);
      // The button is anchored to the bottom of the plate, not to the text cursor, so it stays in
      // place when body text is cut.
      float plateBottom = top + panel - BottomChrome;
      // Button width is the label width plus 80, at least 200 and rounded up; with no button the
      // rect has zero width.
      float buttonWidth = button != null
        ? Mathf.Ceil(Mathf.Max(ButtonMinWidth, _button.CalcSize(ButtonText).x
          + ButtonPadding)) : 0f;
      _buttonRect = new Rect(Mathf.Round(left + (width - buttonWidth) * .5f),
        plateBottom - ButtonBottom - ButtonHeight, buttonWidth, ButtonHeight);
    }

    static Rect TakeTextRect(float left, float width, float gap, float height,
        ref float cursor, ref float budget) {
      // An empty section consumes neither its gap nor any budget.
      if (height <= 0f) return new Rect(left, cursor, width, 0f);
      cursor += gap;
      budget -= gap;
      // Clamping means a budget already spent by the gap yields zero height.
      float drawn = Mathf.Max(0f, Mathf.Min(height, budget));
      Rect rect = new Rect(left, cursor, width, drawn);
      cursor += drawn;
      budget -= drawn;
      return rect;
    }

    static Texture2D NewTexture(int width, int height, FilterMode filter) {
      Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
      // HideAndDontSave keeps the generated textures out of the hierarchy and through scene loads.
      texture.hideFlags = HideFlags.HideAndDontSave;
      texture.wrapMode = TextureWrapMode.Clamp;
      texture.filterMode = filter;
      return texture;
    }

    // Radial gradient from #353535 at the centre to #151515 at 75% of the
    // half width.
    static Texture2D Radial() {
      // The rim colour is reached 48 pixels from the centre, 0.75 of the 64-pixel half size. Lerp
      // clamps beyond that, so the corners are solid rim colour.
      const int size = 128;
      Texture2D texture = NewTexture(size, size, FilterMode.Bilinear);
      Color32[] pixels = new Color32[size * size];
      float half = size * 0.5f;
      for (int row = 0; row < size; ++row) {
        for (int x = 0; x < size; ++x) {
          float dx = x + 0.5f - half, dy = row + 0.5f - half;
          float stop = Mathf.Sqrt(dx * dx + dy * dy) / half / 0.75f;
          pixels[row * size + x] = Color.Lerp(Centre, Rim, stop);
        }
      }
      texture.SetPixels32(pixels);
      // Passing true frees the CPU copy after upload, so these textures cannot be read back or
      // edited afterwards.
      texture.Apply(false, true);
      return texture;
    }

    static Texture2D Panel() {
      Texture2D texture = NewTexture(PanelW, PanelH, FilterMode.Point);
      Color32[] pixels = new Color32[PanelW * PanelH];
      for (int row = 0; row < PanelH; ++row) {
        for (int x = 0; x < PanelW; ++x) {
          // The shape functions measure y downward from the top, but texture rows start at the
          // bottom, so rows are written flipped.
          pixels[(PanelH - 1 - row) * PanelW + x] = Sample(x, row, false, 1f);
        }
      }
      texture.SetPixels32(pixels);
      texture.Apply(false, true);
      return texture;
    }

    // One 25x42 plate per button state; the pressed state uses a darker copy.
    static Texture2D Button(float light) {
      int size = (int) ButtonHeight;
      Texture2D texture = NewTexture(ButtonW, size, FilterMode.Point);
      Color32[] pixels = new Color32[ButtonW * size];
      for (int row = 0; row < size; ++row) {
        for (int x = 0; x < ButtonW; ++x) {
          pixels[(size - 1 - row) * ButtonW + x] = Sample(x, row, true, light);
        }
      }
      texture.SetPixels32(pixels);
      texture.Apply(false, true);
      return texture;
    }

    static Color32 Sample(int x, int row, bool button, float light) {
      // Averages a 4x4 grid of sub-samples; light scales the colours, never
      // the alpha.
      float r = 0f, g = 0f, b = 0f, a = 0f;
      for (int sy = 0; sy < 4; ++sy) {
        for (int sx = 0; sx < 4; ++sx) {
          // Sub-samples sit at 0.125, 0.375, 0.625 and 0.875 of the pixel. Colours are weighted by
          // alpha so transparent samples do not darken edge pixels, and alpha becomes coverage: 8
          // opaque samples of 16 give 0.5.
          float x0 = x + (sx + .5f) * .25f, y0 = row + (sy + .5f) * .25f;
          Color c = button ? ButtonAt(x0, y0) : PanelAt(x0, y0);
          r += c.r * c.a;
          g += c.g * c.a;
          b += c.b * c.a;
          a += c.a;
        }
      }
      // A pixel with no coverage returns transparent black, which avoids dividing by zero.
      if (a <= 0f) return new Color32(0, 0, 0, 0);
      return new Color(r / a * light, g / a * light, b / a * light, a / 16f);
    }

    // A black 2px ring under a 16px outer radius, a 14px inner radius, the
    // #333643 header and the violet stripe.
    static Color PanelAt(float x, float y) {
      // Tests run from the outside in. Outside the 16-radius outline is transparent, and the band
      // down to the 14-radius shape is black. Then rows by y: header up to 32, stripe line at 32,
      // stripe to 39, black at 39 and body at 40.
      if (!Rounded(x, y, 0f, 0f, 37f, 58f, 16f, true)) return Clear;
      if (!Rounded(x, y, 2f, 2f, 35f, 56f, 14f, true)) return Black;
      if (y < 32f) return Header;
      if (y < 33f) return StripeLine;
      if (y < 39f) return Stripe;
      if (y < TopChrome) return Black;
      if (y < 41f) return Body;
      // From row 41 the rounded-bottom interior is stripe, with a stripe line at row 41. Its
      // bottom corners, outside the 15 radius, show the header colour.
      if (!Rounded(x, y, 2f, 41f, 35f, 56f, 15f, false)) return Header;
      if (y >= ButtonHeight) return Stripe;
      return StripeLine;
    }

    // An octagonal 25x42 plate with a 3px rim.
    static Color ButtonAt(float x, float y) {
      float height = ButtonHeight;
      // The 3-pixel rim shades light to dark downward and the inset face dark to light; at y = 21
      // the face is halfway, since (21 - 3) / 36 = 0.5.
      if (!Octagon(x, y, 0f, 0f, 25f, height)) return Clear;
      if (Octagon(x, y, 3f, 3f, 22f, height - 3f)) {
        return Color.Lerp(GreenDark, GreenLight, (y - 3f) / (height - 6f));
      }
      return Color.Lerp(GreenLight, GreenDark, y / height);
    }

    static bool Rounded(float x, float y, float x0, float y0, float x1, float y1,
        float radius, bool top) {
      if (x < x0 || x >= x1 || y < y0 || y >= y1) return false;
      // The point is clamped to the nearest corner-circle centre. Along straight parts the centre
      // is the point itself, giving distance zero. With top false only the bottom corners are
      // rounded.
      float cx = x < x0 + radius ? x0 + radius
        : x > x1 - radius ? x1 - radius : x;
      float cy = top && y < y0 + radius ? y0 + radius
        : y > y1 - radius ? y1 - radius : y;
      float dx = x - cx, dy = y - cy;
      return dx * dx + dy * dy <= radius * radius;
    }

    static bool Octagon(float x, float y, float x0, float y0, float x1, float y1) {
      if (x < x0 || x >= x1 || y < y0 || y >= y1) return false;
      float left = x - x0, right = x1 - x;
      float top = y - y0, bottom = y1 - y;
      // Each corner is cut diagonally by 8 pixels, so a point 3 from the left and 4 from the top
      // sums to 7 and falls outside.
      return left + top >= 8f && right + top >= 8f
        && left + bottom >= 8f && right + bottom >= 8f;
    }
  }
}

/*
 * Runs the game's sign-in screen with immediate-mode GUI. On start it reads a saved 32-character
 * key from the session file and checks it against the local API; otherwise it offers three ways
 * in: browser approval by code, nick or email with a password, or a guest key. The state enum S
 * drives both Update, which polls and times out the device code, and OnGUI, which picks the panel
 * to draw and its height. Coroutines post JSON through WWW, read replies with a flat key search
 * and switch the state. Every successful path ends in Finish, which saves the key, removes this
 * object and passes the key to RecoveryBootstrap.Continue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

// Экран входа без регистрации в игре: вход по коду. Компьютер показывает код и открывает страницу
// сайта — игрок проверяет код и нажимает «Разрешить», компьютер сам получает ключ.
public class LoginScreen : MonoBehaviour {
  /// <summary>
  /// Check validates a key, Choose is the main or guest menu, Device waits for browser approval,
  /// Busy covers any request in flight, and Offline is shown for transient server failures.
  /// </summary>
  private enum S { Check, Choose, Device, Password, Busy, Offline }
  private S state = S.Check;
  /// <summary>
  /// api has its trailing slash trimmed so request paths starting with "/api/" can be appended. A
  /// non-empty legacy value is sent with the device start and changes the menu text and panel
  /// height.
  /// </summary>
  private string api, site, sessionFile, legacy;
  private string error = "";
  private string login = "", password = "";
  /// <summary>
  /// device is the handle the poll request sends back. code is shown to the player and, with its
  /// dashes removed, is put in the reopen link.
  /// </summary>
  private string device = "", code = "";
  /// <summary>
  /// nextPoll and deviceUntil are deadlines on the realtimeSinceStartup clock. since is the zero
  /// point for the Dots animation.
  /// </summary>
  private float nextPoll, deviceUntil, since;
  /// <summary>
  /// Shown in the Check panel and logged by Finish.
  /// </summary>
  private string checkedNick = "";
  // гостевой режим: временный ключ гостя и его ник
  private string guestToken = "", guestNick = "";

  /// <summary>
  /// The Offline "retry" button also calls Start, so it must be safe to run again: it rereads
  /// arguments and the session file, and loads textures only while they are still null.
  /// </summary>
  void Start() {
    api = RecoveryBootstrap.Argument("-local-api", "http://127.0.0.1:18090").TrimEnd('/');
    site = RecoveryBootstrap.Site();
    sessionFile = RecoveryBootstrap.Argument("-local-session", Path.GetFullPath(Path.Combine(Application.dataPath, "../../session.dat")));
    legacy = RecoveryBootstrap.Argument("-local-player", "");
    // Deleting the key before it is read forces the menu on this launch.
    if (RecoveryBootstrap.Flag("-local-logout")) { try { File.Delete(sessionFile); } catch {} }
    try { Cursor.visible = true; Cursor.lockState = CursorLockMode.None; } catch {}
    if (bg == null) bg = LoadTex(Path.Combine(Application.dataPath, "../CCGameUi/login-bg.jpg"));
    if (logo == null) logo = LoadTex(Path.Combine(Application.dataPath, "../CCGameUi/ui-assets/logo.png"));
    string saved = "";
    try { if (File.Exists(sessionFile)) saved = File.ReadAllText(sessionFile).Trim(); } catch {}
    // Only text of exactly 32 characters counts as a key. A missing, empty or other-length file
    // goes straight to Choose. Keys from Poll, Login and Guest pass the same length test.
    if (saved.Length == 32) StartCoroutine(Check(saved)); else state = S.Choose;
    since = Time.realtimeSinceStartup;
  }
  /// <summary>
  /// Returns null on a missing or unreadable file, and OnGUI then skips that picture. LoadImage
  /// replaces the 2×2 placeholder size with the image's own size.
  /// </summary>
  private static Texture2D LoadTex(string file) {
    try { if (!File.Exists(file)) return null; var t = new Texture2D(2, 2); t.LoadImage(File.ReadAllBytes(file)); t.wrapMode = TextureWrapMode.Clamp; return t; } catch { return null; }
  }

  /// <summary>
  /// A negative shotAt means the first step is not yet scheduled.
  /// </summary>
  float shotAt = -1;
  int shotStep;

  // Автопроверка вёрстки: -local-login-shot <папка> снимает каждый шаг входа и закрывает игру.
  // Ничего не открывает — срабатывает только если аргумент задан.
  private void Shots() {
    string d = RecoveryBootstrap.Argument("-local-login-shot", "");
    if (d == "") return;
    // The first call only schedules. Steps then run 3 s later and 2.5 s apart, so a run armed at
    // t=1 captures the menu at 4 and opens the password form at 6.5.
    if (shotAt < 0f) { shotAt = Time.realtimeSinceStartup + 3f; return; }
    if (Time.realtimeSinceStartup < shotAt) return;
    shotAt = Time.realtimeSinceStartup + 2.5f;
    // The post-increment runs each step once. Calls after step 5 match no case.
    switch (shotStep++) {
      case 0: Application.CaptureScreenshot(Path.Combine(d, "login-1-choose.png")); break;
      case 1: state = S.Password; login = "Стрелок"; error = ""; break;
      case 2: Application.CaptureScreenshot(Path.Combine(d, "login-2-password.png")); break;
      // During this run DeviceStart skips opening the browser, because it checks the same
      // argument.
      case 3: StartCoroutine(DeviceStart()); break;
      case 4: Application.CaptureScreenshot(Path.Combine(d, "login-3-device.png")); break;
      case 5: Application.Quit(); break;
    }
  }
  // Автопрогон входа без регистрации: -local-newbie <папка снимков>. Ждём, пока экран входа
  // появится, снимаем его и жмём «Играть без регистрации».
  bool newbieDone;
  float newbieAt = -1;
  private void Newbie() {
    string d = RecoveryBootstrap.Argument("-local-newbie", "");
    // Fires once, only on the plain menu. It therefore waits until a saved key's check has ended
    // in Choose, then waits 3 s more.
    if (d == "" || newbieDone || state != S.Choose || guestToken != "") return;
    if (newbieAt < 0f) { newbieAt = Time.realtimeSinceStartup + 3f; return; }
    if (Time.realtimeSinceStartup < newbieAt) return;
    newbieDone = true;
    try { Directory.CreateDirectory(d); } catch {}
    Application.CaptureScreenshot(Path.Combine(d, "n0-login.png"));
    Debug.Log("[newbie] login screen at " + Time.realtimeSinceStartup.ToString("F1") + " s, pressing «Играть без регистрации»");
    StartCoroutine(Guest());
  }

  /// <summary>
  /// Shots and Newbie return at once when their arguments are absent.
  /// </summary>
  void Update() {
    Shots();
    Newbie();
    try {
      // Reapplied every frame, so a cursor lock set elsewhere is undone while this screen is
      // active.
      if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
      Cursor.visible = true;
    } catch {}
    // Polls every 2 s while a device handle exists. nextPoll is moved before the coroutine starts,
    // so one slow reply doesn't trigger a poll on each frame.
    if (state == S.Device && device != "" && Time.realtimeSinceStartup >= nextPoll) {
      nextPoll = Time.realtimeSinceStartup + 2f;
      StartCoroutine(Poll());
    }
    // The timeout is checked apart from polling, so the screen returns to the menu even if no
    // reply ever arrives.
    if (state == S.Device && Time.realtimeSinceStartup > deviceUntil) {
      state = S.Choose; device = ""; error = "Время на подтверждение вышло. Нажмите «Войти через сайт» ещё раз.";
    }
  }

  Texture2D bg, logo;
  /// <summary>
  /// Flat textures and styles built once by Styles.
  /// </summary>
  Texture2D dim, panel, accent, accentHi, btn, btnHi, field, fieldFocus, errBg;
  GUIStyle title, text, small, muted, errStyle, okStyle, main, second, link, input, codeStyle, kicker;
  bool ready;

  /// <summary>
  /// A 1×1 texture that DrawTexture and the style backgrounds stretch to any size.
  /// </summary>
  static Texture2D Solid(Color c) {
    var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t;
  }
  /// <summary>
  /// An unparsable string falls back to white, and the alpha always comes from a.
  /// </summary>
  static Color Hex(string h, float a) { Color c; if (!ColorUtility.TryParseHtmlString(h, out c)) c = Color.white; c.a = a; return c; }

  /// <summary>
  /// GUI.skin is read here, so this has to run from OnGUI. The ready flag limits the work to the
  /// first call.
  /// </summary>
  void Styles() {
    if (ready) return;
    ready = true;
    dim = Solid(Hex("#06080b", 0.74f));
    panel = Solid(Hex("#10151d", 0.96f));
    accent = Solid(Hex("#ff8a1f", 1f));
    accentHi = Solid(Hex("#ffa640", 1f));
    btn = Solid(Hex("#1b2330", 1f));
    btnHi = Solid(Hex("#253042", 1f));
    field = Solid(Hex("#0b0f15", 1f));
    fieldFocus = Solid(Hex("#131a24", 1f));
    errBg = Solid(Hex("#3a1410", 0.9f));

    title = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
    title.normal.textColor = Hex("#eef2f6", 1f);
    kicker = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
    kicker.normal.textColor = Hex("#ffc94a", 1f);
    text = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, alignment = TextAnchor.UpperCenter, richText = true };
    text.normal.textColor = Hex("#cfd8e3", 1f);
    small = new GUIStyle(text) { fontSize = 13, alignment = TextAnchor.UpperLeft };
    muted = new GUIStyle(text) { fontSize = 13 }; muted.normal.textColor = Hex("#93a0b0", 1f);
    errStyle = new GUIStyle(text) { fontSize = 14, fontStyle = FontStyle.Bold, padding = new RectOffset(10, 10, 8, 8) };
    errStyle.normal.textColor = Hex("#ffb4a6", 1f); errStyle.normal.background = errBg;
    okStyle = new GUIStyle(text) { fontSize = 14 }; okStyle.normal.textColor = Hex("#3fd68a", 1f);

    // A zero border lets the flat background stretch without nine-slicing.
    main = new GUIStyle(GUI.skin.button) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, border = new RectOffset(0, 0, 0, 0) };
    main.normal.background = accent; main.hover.background = accentHi; main.active.background = accent; main.focused.background = accent;
    main.normal.textColor = main.hover.textColor = main.active.textColor = main.focused.textColor = Hex("#140a02", 1f);
    second = new GUIStyle(main) { fontSize = 15 };
    second.normal.background = btn; second.hover.background = btnHi; second.active.background = btn; second.focused.background = btn;
    second.normal.textColor = second.hover.textColor = second.active.textColor = second.focused.textColor = Hex("#eef2f6", 1f);
    link = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
    link.normal.textColor = Hex("#ffc94a", 1f); link.hover.textColor = Color.white;

    input = new GUIStyle(GUI.skin.textField) { fontSize = 17, padding = new RectOffset(12, 12, 10, 10), border = new RectOffset(0, 0, 0, 0) };
    input.normal.background = field; input.focused.background = fieldFocus; input.hover.background = fieldFocus;
    input.normal.textColor = input.focused.textColor = input.hover.textColor = Hex("#eef2f6", 1f);

    codeStyle = new GUIStyle(GUI.skin.label) { fontSize = 44, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
    codeStyle.normal.textColor = Hex("#ffc94a", 1f);
  }

  /// <summary>
  /// The panel is at most 460 wide and keeps at least 20 px of margin on each side. Its height
  /// comes from PanelHeight before drawing, because the layout area needs a fixed rectangle.
  /// </summary>
  void OnGUI() {
    Styles();
    GUI.depth = -1000;
    float W = Screen.width, H = Screen.height;
    if (bg != null) GUI.DrawTexture(new Rect(0, 0, W, H), bg, ScaleMode.ScaleAndCrop);
    GUI.DrawTexture(new Rect(0, 0, W, H), dim);

    float w = Mathf.Min(460f, W - 40f);
    float h = PanelHeight();
    float logoW = Mathf.Min(260f, w);
    // Keeps the logo's aspect ratio, and Max(1, width) avoids dividing by zero. A 520×200 logo at
    // width 260 gets height 100.
    float logoH = logo != null ? logoW * logo.height / Mathf.Max(1, logo.width) : 0f;
    float x = (W - w) / 2f;
    // Centres logo and panel together but keeps the panel top at least logoH+24 down. With H=720,
    // h=380 and logoH=100, y=(340+100)/2=220 and the logo is drawn from 106.
    float y = Mathf.Max(logoH + 24f, ((H - h) + logoH) / 2f);
    if (logo != null) GUI.DrawTexture(new Rect((W - logoW) / 2f, y - logoH - 14f, logoW, logoH), logo, ScaleMode.ScaleToFit);

    GUI.DrawTexture(new Rect(x, y, w, h), panel);
    GUI.DrawTexture(new Rect(x, y, w, 4f), accent);

    // Inset 28 px on each side, 22 px at the top and 12 px at the bottom.
    GUILayout.BeginArea(new Rect(x + 28f, y + 22f, w - 56f, h - 34f));
    switch (state) {
      case S.Check:
      case S.Busy:
        GUILayout.Space(24f);
        // Check and Busy share this waiting panel. Check names the player once a nick is known.
        GUILayout.Label(state == S.Check ? (checkedNick != "" ? "Входим как " + checkedNick : "Проверяем вход") : "Секунду", title);
        GUILayout.Space(6f);
        GUILayout.Label(Dots(), title);
        break;

      case S.Offline:
        GUILayout.Label("НЕТ СВЯЗИ", kicker);
        GUILayout.Label("Сервер не отвечает", title);
        GUILayout.Space(8f);
        GUILayout.Label("Проверьте интернет и VPN: игре нужен прямой доступ к серверу.", text);
        GUILayout.Space(18f);
        // Start rereads the session file. If no 32-character key is left, the menu appears instead
        // of a new check.
        if (GUILayout.Button("Повторить", main, GUILayout.Height(52f))) { error = ""; Start(); }
        break;

      case S.Choose:
        // guestToken is set only when Check finds a guest key, so this branch is the guest menu.
        if (guestToken != "") {
          GUILayout.Label("ВЫ ИГРАЕТЕ КАК ГОСТЬ", kicker);
          GUILayout.Label(guestNick, title);
          GUILayout.Space(4f);
          // До 1 декабря гость может играть без сохранения; после — только создать аккаунт.
          bool guestWindow = DateTime.UtcNow < new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
          GUILayout.Label(guestWindow
            ? "Гостевой режим работает до 1 декабря. Создайте аккаунт — всё заработанное перейдёт в него, а ник станет вашим."
            : "Гостевой режим закончился. Создайте аккаунт — всё заработанное перейдёт в него, а ник станет вашим.", text);
          GUILayout.Space(14f);
          Err();
          // DeviceStart sends the current guestToken with the start request.
          if (GUILayout.Button("СОХРАНИТЬ ПРОГРЕСС", main, GUILayout.Height(56f))) StartCoroutine(DeviceStart());
          GUILayout.Space(4f);
          GUILayout.Label("Откроется сайт: регистрация за минуту, затем «Разрешить».", muted);
          GUILayout.Space(10f);
          if (guestWindow) {
            if (GUILayout.Button("Продолжить как гость (до 1 декабря)", second, GUILayout.Height(44f))) {
              // Finish also writes the guest key to the session file.
              checkedNick = guestNick; state = S.Check; Finish(guestToken);
            }
          }
          GUILayout.Space(8f);
          // Clearing guestToken switches to the regular menu. The session file is not touched
          // here.
          if (GUILayout.Button("Войти в другой аккаунт →", link, GUILayout.Height(28f))) { guestToken = ""; error = ""; }
        } else {
        GUILayout.Label("ДОБРО ПОЖАЛОВАТЬ", kicker);
        GUILayout.Label("Вход в игру", title);
        GUILayout.Space(4f);
        GUILayout.Label("Аккаунт хранит прогресс, ник и покупки — на любом компьютере.", text);
        GUILayout.Space(14f);
        Err();

        if (GUILayout.Button("ВОЙТИ ЧЕРЕЗ САЙТ", main, GUILayout.Height(56f))) StartCoroutine(DeviceStart());
        GUILayout.Space(4f);
        GUILayout.Label("Откроется браузер — нажмите «Разрешить». Нет аккаунта? Регистрация там же, за минуту.", muted);
        GUILayout.Space(10f);
        if (GUILayout.Button("Ник или почта и пароль", second, GUILayout.Height(44f))) { error = ""; state = S.Password; }
        if (legacy != "") { GUILayout.Space(4f); GUILayout.Label("Играли раньше на этом компьютере? Войдите через сайт — прогресс перенесётся в аккаунт.", muted); }
        }
        break;

      case S.Device:
        GUILayout.Label("ПОДТВЕРДИТЕ НА САЙТЕ", kicker);
        GUILayout.Label("Ваш код входа", title);
        GUILayout.Label(code, codeStyle, GUILayout.Height(62f));
        GUILayout.Label("В браузере открылась страница входа. Проверьте, что код там <b>такой же</b>, и нажмите «Разрешить».", text);
        GUILayout.Space(6f);
        GUILayout.Label("Ждём подтверждения" + Dots(), okStyle);
        GUILayout.Space(10f);
        Err();
        // Dashes are stripped from the code, so "AB-CD" becomes "kod=ABCD".
        if (GUILayout.Button("Открыть страницу ещё раз", second, GUILayout.Height(44f))) Application.OpenURL(site + "/igra?kod=" + code.Replace("-", ""));
        GUILayout.Space(4f);
        GUILayout.Label("Или вручную: " + site.Replace("http://", "").Replace("https://", "") + "/igra и введите код.", muted);
        GUILayout.Space(4f);
        if (GUILayout.Button("← Назад", link, GUILayout.Height(26f))) { state = S.Choose; device = ""; }
        break;

      case S.Password:
        GUILayout.Label("ВХОД", kicker);
        GUILayout.Label("Ник или почта и пароль", title);
        GUILayout.Space(10f);
        Err();
        GUILayout.Label("Ник или почта", small);
        login = GUILayout.TextField(login, 64, input, GUILayout.Height(44f));
        GUILayout.Space(6f);
        GUILayout.Label("Пароль", small);
        password = GUILayout.PasswordField(password, '*', 128, input, GUILayout.Height(44f));
        GUILayout.Space(14f);
        // A key-down of Enter counts the same as clicking the button below.
        bool go = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || (int)Event.current.keyCode == 271);
        if (GUILayout.Button("ВОЙТИ", main, GUILayout.Height(52f)) || go) {
          // The login is checked after trimming, the password as typed. Login trims the login
          // again when sending it.
          if (login.Trim() == "" || password == "") error = "Введите ник (или почту) и пароль."; else StartCoroutine(Login());
        }
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Забыли пароль?", link, GUILayout.Height(28f))) Application.OpenURL(site + "/kabinet?razdel=vosstanovlenie&from=game");
        if (GUILayout.Button("Регистрация", link, GUILayout.Height(28f))) StartCoroutine(DeviceStart());
        GUILayout.EndHorizontal();
        if (GUILayout.Button("← Назад", link, GUILayout.Height(26f))) { state = S.Choose; error = ""; }
        break;
    }
    GUILayout.EndArea();

    // Reduces the site address to a host: the scheme, a trailing slash and any port are removed.
    // An IP literal or localhost is replaced with a fixed name.
    string host = site.Replace("http://", "").Replace("https://", "").TrimEnd('/');
    if (host.IndexOf(':') > 0) host = host.Substring(0, host.IndexOf(':'));
    if (System.Net.IPAddress.TryParse(host, out _) || host == "localhost") host = "game-site.example";
    GUI.Label(new Rect(0, H - 30f, W, 24f), "Contra City · " + host, muted);
  }

  // Высоту панели считаем заранее: от неё зависит, где она встанет по центру
  float PanelHeight() {
    // 54 matches the error label plus its 10 px gap. Offline and the waiting panels never draw
    // Err, so they ignore it.
    float e = error != "" ? 54f : 0f;
    switch (state) {
      // The menu with a legacy hint and an error shown is 420+54=474 tall.
      case S.Choose: return (guestToken != "" ? 400f : (legacy != "" ? 420f : 380f)) + e;
      case S.Device: return 370f + e;
      case S.Password: return 400f + e;
      case S.Offline: return 250f;
      default: return 170f;
    }
  }

  /// <summary>
  /// Gives 0–3 dots cycling at two steps per second. At 1.7 s after since, n=3 and the text is
  /// "...".
  /// </summary>
  string Dots() { int n = (int)((Time.realtimeSinceStartup - since) * 2f) % 4; return new string('.', n); }

  /// <summary>
  /// Shared by every panel that can show a failure. It adds nothing when error is empty.
  /// </summary>
  void Err() { if (error != "") { GUILayout.Label(error, errStyle); GUILayout.Space(10f); } }

  // ---------------- сеть
  WWW Post(string path, string json) {
    var h = new Dictionary<string, string>(); h["Content-Type"] = "application/json";
    // Passing a body makes WWW send a POST.
    return new WWW(api + path, Encoding.UTF8.GetBytes(json), h);
  }

  /// <summary>
  /// Takes the code from a STATUS header such as "HTTP/1.1 403 Forbidden", giving 403. Without it,
  /// no error means 200, otherwise the leading number of the error text. 0 when nothing parses,
  /// which callers treat as no connection.
  /// </summary>
  static int Status(WWW w) {
    try { string s; if (w.responseHeaders != null && w.responseHeaders.TryGetValue("STATUS", out s)) { var p = s.Split(' '); if (p.Length > 1) { int c; if (int.TryParse(p[1], out c)) return c; } } } catch {}
    if (string.IsNullOrEmpty(w.error)) return 200;
    var b = w.error.Split(' '); int n; return (b.Length > 0 && int.TryParse(b[0], out n)) ? n : 0;
  }
  /// <summary>
  /// Returns an empty string if reading the text throws.
  /// </summary>
  static string Body(WWW w) { try { return w.text ?? ""; } catch { return ""; } }

  // Поиск строкового/числового поля в JSON — без ненадёжных вложенных скобок.
  static string J(string json, string key) {
    int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
    if (i < 0) return "";
    i = json.IndexOf(':', i); if (i < 0) return ""; i++;
    while (i < json.Length && json[i] == ' ') i++;
    if (i >= json.Length) return "";
    if (json[i] != '"') { int e = i; while (e < json.Length && json[e] != ',' && json[e] != '}') e++; return json.Substring(i, e - i).Trim(); }
    var sb = new StringBuilder(); i++;
    while (i < json.Length) { char c = json[i]; if (c == '"') break;
      if (c == '\\' && i + 1 < json.Length) { char n = json[++i]; if (n == 'u' && i + 4 < json.Length) { sb.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16)); i += 4; } else sb.Append(n == 'n' ? '\n' : n); }
      else sb.Append(c); i++; }
    return sb.ToString();
  }

  static string Q(string s) {
    var sb = new StringBuilder("\"");
    foreach (var c in s ?? "") { if (c == '"' || c == '\\') sb.Append('\\').Append(c); else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); }
    return sb.Append('"').ToString();
  }

  // Текст ошибки, человеческий (не HTTP-номер).
  string Message(WWW w, string fallback) {
    string m = J(Body(w), "message");
    if (m != "") return m;
    switch (Status(w)) {
      case 0: return "Нет связи с сервером. Проверьте интернет и VPN.";
      case 429: return "Слишком много попыток — подождите пару минут.";
      default: return fallback;
    }
  }

  IEnumerator Check(string token) {
    state = S.Check;
    // The key goes in the query string of a GET.
    WWW w = new WWW(api + "/api/account/game?ccid=" + token);
    yield return w;
    int s = Status(w);
    // ok must be the literal true. Any other reply falls through to the failure handling below.
    if (s == 200 && J(Body(w), "ok") == "true") {
      checkedNick = J(Body(w), "nick");
      if (J(Body(w), "guest") == "true") {
        // Гость: временный ключ, сохранением не занимается — каждый запуск начинается с экрана входа.
        guestToken = token; guestNick = checkedNick; state = S.Choose; yield break;
      }
      // The short wait leaves the "logging in as" label on screen briefly.
      yield return new WaitForSeconds(0.4f);
      Finish(token);
      yield break;
    }
    // Transient failures keep the session file and show Offline, so a retry can reuse the key.
    if (s == 0 || s == 429 || s >= 500) { state = S.Offline; yield break; }
    // 403 shows the server text or a blocked message, 401 an expired-session message, and other
    // codes none. The key file is then deleted.
    error = s == 403 ? Message(w, "Аккаунт заблокирован.") : (s == 401 ? "Сессия закончилась — войдите снова." : "");
    try { File.Delete(sessionFile); } catch {}
    state = S.Choose;
  }

  IEnumerator DeviceStart() {
    error = ""; state = S.Busy;
    // Both fields are always sent. An empty legacy or guestToken is sent as "".
    WWW w = Post("/api/account/device/start", "{\"legacy\":" + Q(legacy) + ",\"guest\":" + Q(guestToken) + "}");
    yield return w;
    // Any non-200 status returns to the menu with a message.
    if (Status(w) != 200) { state = S.Choose; error = Message(w, "Не удалось начать вход. Попробуйте ещё раз."); yield break; }
    string body = Body(w); int sec; int.TryParse(J(body, "expires"), out sec);
    device = J(body, "device"); code = J(body, "code");
    // The local deadline is 5 s before the server's expiry, with 600 used when expires is missing
    // or not positive. expires=300 at t=10 gives 305.
    deviceUntil = Time.realtimeSinceStartup + (sec > 0 ? sec : 600) - 5f;
    // The first poll comes 3 s after the code appears.
    nextPoll = Time.realtimeSinceStartup + 3f;
    state = S.Device;
    // Сначала выходим из полного экрана, иначе браузер не получает фокус и страница не проступает
    try { if (Screen.fullScreen) Screen.fullScreen = false; } catch {}
    // The reply's path is appended to the site address. Screenshot runs never open the browser.
    if (RecoveryBootstrap.Argument("-local-login-shot", "") == "") Application.OpenURL(site + J(body, "path"));
  }

  IEnumerator Poll() {
    // Keeps the handle this request was sent for, so a late reply for an older code or another
    // screen is dropped.
    string d = device;
    WWW w = Post("/api/account/device/poll", "{\"device\":" + Q(d) + "}");
    yield return w;
    if (state != S.Device || d != device) yield break;  // пользователь успел уйти с экрана
    string body = Body(w);
    string st = J(body, "status");
    // Any other status, or an approval whose token is not 32 characters, changes nothing and
    // polling goes on.
    if (st == "approved") {
      string tok = J(body, "token");
      checkedNick = J(body, "nick");
      if (tok.Length == 32) { state = S.Check; Finish(tok); }
    } else if (st == "denied") { state = S.Choose; device = ""; error = "Вход отклонён на сайте. Если это были не вы — смените пароль в кабинете."; }
    else if (st == "expired") { state = S.Choose; device = ""; error = "Код устарел. Нажмите «Войти через сайт» ещё раз."; }
  }

  IEnumerator Login() {
    error = ""; state = S.Busy;
    WWW w = Post("/api/account/login", "{\"login\":" + Q(login.Trim()) + ",\"password\":" + Q(password) + ",\"client\":\"game\"}");
    yield return w;
    string tok = J(Body(w), "token");
    // The password is cleared only on success. After a failure it stays in the field for another
    // try.
    if (Status(w) == 200 && tok.Length == 32) { password = ""; checkedNick = J(Body(w), "nick"); state = S.Check; Finish(tok); }
    else { state = S.Password; error = Message(w, "Не удалось войти."); }
  }

  // Гостевой вход: сервер выдаёт временный ключ — обычный аккаунт со сроком жизни,
  // чтобы всё остальное в игре работало без отдельной ветки «гость».
  IEnumerator Guest() {
    error = ""; state = S.Busy;
    WWW w = Post("/api/account/guest", "{}");
    yield return w;
    string tok = J(Body(w), "token");
    // A failure returns to the menu with a message and no key is saved.
    if (Status(w) == 200 && tok.Length == 32) { checkedNick = J(Body(w), "nick"); state = S.Check; Finish(tok); }
    else { state = S.Choose; error = Message(w, "Не удалось начать игру. Попробуйте ещё раз."); }
  }

  /// <summary>
  /// Set by the first Finish. Later calls, for example from overlapping poll replies, return at
  /// once.
  /// </summary>
  bool finished;
  void Finish(string token) {
    if (finished) return; finished = true;
    // A failed write is only logged and login still continues, so the next launch shows the menu.
    try { File.WriteAllText(sessionFile, token); } catch (Exception e) { Debug.LogWarning("[ContraRecovery] session not saved: " + e.Message); }
    Debug.Log("[ContraRecovery] logged in as " + checkedNick);
    // Disabling stops Update and OnGUI at once, before the object is destroyed 0.1 s later.
    enabled = false;
    Destroy(gameObject, 0.1f);
    RecoveryBootstrap.Continue(token);
  }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class RecoveryBootstrap
{
    public const string PublicIp = "203.0.113.44";
    public const string PublicSite = "http://game-portal.example";
    public const string PublicApiHost = "play.game-portal.example";
    public const string PublicApi443 = "https://game-portal.example";

    public static void Start()
    {
        NetTune();
        if (Flag("-local-server"))
        {
            StartServer();
            return;
        }
        if (!Flag("-batchmode") && RunReadyUpdate()) return;

        // Server-backed login is the normal production path. Keep -local-token as an explicit recovery/debug bypass.
        string token = Argument("-local-token", "");
        if (token == "" && Online() && !Flag("-batchmode"))
        {
            foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) b.enabled = false;
            GameObject go = new GameObject("ContraLogin");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<LoginScreen>();
            return;
        }
        Continue(token != "" ? token : Argument("-local-player", "1"));
    }

    static void StartServer()
    {
        foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) b.enabled = false;
        GameObject go = new GameObject("ContraLocalRoomServer");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent(Type.GetType("LocalRoomServer, LocalRoomServer", true));
        Debug.Log("[ContraRecovery] local room server mode");
    }

    public static void Continue(string id)
    {
        try
        {
            // Fully isolates the old relay DLL. It still listens to Photon events and can enrol a client against the dead relay host.
            Type rt = typeof(mp).Assembly.GetType("CCNetcodeRuntime.Relay");
            FieldInfo dead = rt.GetField("_dead", BindingFlags.Static | BindingFlags.NonPublic);
            dead.SetValue(null, true);
            Debug.Log("[ContraRecovery] relay module off (local isolation)");
        }
        catch (Exception e) { Debug.LogError("[ContraRecovery] relay off failed: " + e.Message); }
        try
        {
            Type sm = typeof(mp).Assembly.GetType("扸");
            FieldInfo hf = sm.GetField("娙", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            string ph = "127.0.0.1";
            try { ph = new Uri(Argument("-local-api", "http://127.0.0.1:18090")).Host; } catch {}
            Debug.Log("[ContraRecovery] master host " + hf.GetValue(null) + " -> " + ph);
            hf.SetValue(null, ph);
        }
        catch (Exception e) { Debug.LogError("[ContraRecovery] master host override failed: " + e.Message); }

        AuthManager.AssetBandle = "";
        mp.MAIN_SERVER = Argument("-local-api", "http://127.0.0.1:18090") + "/entry?ccid=" + id;
        ie.ccid = id.PadLeft(32, '0');
        sessionId = id;

        // Refresh the bank catalog in the background at login.
        RefreshBankCatalog(id);

        Tunnel.Begin(id);
        GameObject go = new GameObject("ContraLocalRecovery");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<RecoveryProbe>();
        FetchUpdate(go);
        if (!Flag("-batchmode")) go.AddComponent<LoadWatch>();
        if (!Flag("-batchmode")) go.AddComponent<SniperHint>();
        if (!Flag("-batchmode")) go.AddComponent<BankScreen>();
        if (!Flag("-batchmode")) go.AddComponent<BoxOpen>();
        if (!Flag("-batchmode")) DeathCam.Install();
        ShortRecorder.Attach();
        if (Argument("-local-botcam", "") != "") go.AddComponent<BotCam>();
        Debug.Log("[ContraRecovery] local bootstrap, player=" + (id.Length >= 32 ? "<session>" : id));
        SceneManager.LoadScene("FirstLoading");
    }


    // Static bundles change version with the client. Repeated launches come from disk, slow networks download once.
    static void RefreshBankCatalog(string id)
    {
        string file, url;
        file = Path.GetDirectoryName(Application.dataPath) + Path.DirectorySeparatorChar + "CCGameUi" + Path.DirectorySeparatorChar + "bank-catalog.js";
        url = Argument("-local-api", "http://127.0.0.1:18090") + "/api/game/bank/catalog.js?ccid=" + Uri.EscapeDataString(id) + "&v=" + Uri.EscapeDataString(LocalVersion() == "" ? "dev" : LocalVersion());
        System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
        {
            try
            {
                if (!File.Exists(file)) return; // no install to refresh (dev run)
                string nw;
                using (System.Net.WebClient wc = new System.Net.WebClient()) { wc.Encoding = Encoding.UTF8; nw = wc.DownloadString(url); }
                if (nw == null || nw.Length < 10000 || !nw.StartsWith("Promise.resolve(")) return;
                // Write next to it and copy over.
                string tmp = file + ".new";
                File.WriteAllText(tmp, nw, new UTF8Encoding(false));
                File.Copy(tmp, file, true);
                File.Delete(tmp);
                Debug.Log("[ContraRecovery] bank catalog refreshed (" + (nw.Length / 1024) + " KB)");
            }
            catch (Exception e) { Debug.Log("[ContraRecovery] bank catalog refresh skipped: " + e.Message); }
        });
    }

    private static string[] argsCache;
    public static string[] Args()
    {
        if (argsCache != null) return argsCache;
        string[] a = Environment.GetCommandLineArgs();
        // The stock launcher and shortcut do not carry -local-api, so the default client points to the live server.
        if (Array.IndexOf(a, "-local-api") < 0)
        {
            List<string> l = new List<string>(a);
            l.AddRange(new string[] { "-local-api", "http://play.game-portal.example:18090", "-local-api-fallback", "http://203.0.113.44:18090" });
            if (Array.IndexOf(a, "-local-site") < 0) l.AddRange(new string[] { "-local-site", PublicSite });
            if (Array.IndexOf(a, "-local-login") < 0 && Array.IndexOf(a, "-local-token") < 0) l.Add("-local-login");
            a = l.ToArray();
        }
        argsCache = a;
        return a;
    }
    public static string Argument(string name, string fallback)
    {
        string[] a = Args();
        for (int i = 0; i < a.Length - 1; i++) if (a[i] == name) return name == "-local-api" ? ApiWithFallback(a[i + 1], a) : a[i + 1];
        return fallback;
    }
    static string apiChecked = null;
    public static string ApiGiven;
    // A client switches API at runtime when it moves onto or off the tunnel
    // (wssTunnel knows the sockets are about to close on it). Resetting the
    // memoised "api" is not enough: ApiWithFallback would resolve the host
    // again and could put the client right back onto a path it just left.
    public static void SwitchApi(string root)
    {
        apiChecked = root;
        api = null;
    }
    static string ApiWithFallback(string url, string[] a)
    {
        // A runtime switch to a relay (wssTunnel) has to survive the name check.
        if (apiChecked != null) return apiChecked;
        ApiGiven = url;
        // The game server answers on 443 too. The public host and IP sit behind a firewall
        // on port 18090, so move the game itself off that port.
        Uri u;
        if (!Flag("-local-no443"))
        {
            try
            {
                u = new Uri(url);
                if (u.Scheme == "http" && (u.Host == PublicApiHost || u.Host == PublicIp))
                {
                    apiChecked = PublicApi443;
                    Debug.Log("[api] " + url + " -> " + PublicApi443);
                    return apiChecked;
                }
            }
            catch { }
        }
        string fb = null;
        for (int i = 0; i < a.Length - 1; i++) if (a[i] == "-local-api-fallback") fb = a[i + 1];
        apiChecked = url;
        try
        {
            string host = new Uri(url).Host;
            System.Net.IPAddress ip;
            if (fb != null && !System.Net.IPAddress.TryParse(host, out ip) && host != "localhost")
            {
                // A host name that does not resolve within three seconds falls back to the fallback address.
                IAsyncResult r = System.Net.Dns.BeginGetHostAddresses(host, null, null);
                bool ok = r.AsyncWaitHandle.WaitOne(3000) && System.Net.Dns.EndGetHostAddresses(r).Length > 0;
                if (!ok) { apiChecked = fb; Debug.Log("[api] " + host + " does not resolve, using " + fb); }
            }
        }
        catch (Exception e)
        {
            if (fb != null) apiChecked = fb;
            Debug.Log("[api] " + e.Message + ", using " + apiChecked);
        }
        return apiChecked;
    }

    // While the tunnel is on, the master server is reached through the local tunnel endpoint.
    public static string MasterHostOr(string h)
    {
        return Tunnel.On ? "127.0.0.1" : h;
    }
    public static int MasterPortOr(int p)
    {
        return Tunnel.On ? 28556 : p;
    }

    public static int Latency() { return Tunnel.PingMs; }

    // The cursor is handled only outside batch mode and while the window has focus.
    public static bool focused = true;
    static int batch = -1;
    public static bool CursorAllowed() { if (batch < 0) batch = Flag("-batchmode") ? 1 : 0; return batch == 0 && focused; }

    public static bool Flag(string name)
    {
        foreach (string a in Args()) if (a == name) return true;
        return false;
    }

    static string api;
    public static string LocalText(string key)
    {
        if (key == null) return null;
        if (key == "You must be on level 15") return "Вступить в клан можно с 5 уровня, создать свой — с 10";
        if (key == "You need to be at leat at level 30 to create the clan") return "Создать клан можно с 10 уровня";
        if (key.Length < 11 || (key != "inviteBanner" && key != "inviteBannerSmall" && key != "offerBanner")) return null;
        if (api == null) api = Argument("-local-api", "http://127.0.0.1:18090");
        return api + "/api/game/banner?k=" + key;
    }

    // Page opens in Unity/browser, not CEF, and always on the public address:
    // -local-api may point at a LAN IP the gamer cannot reach.
    public static string Site()
    {
        string s = Argument("-local-site", "").TrimEnd('/');
        if (s == "")
        {
            try { Uri u = new Uri(Argument("-local-api", "http://127.0.0.1:18090")); s = u.Scheme + "://" + u.Host; } catch { s = "http://127.0.0.1"; }
        }
        try { if (new Uri(s).Host == PublicIp) return PublicSite; } catch { }
        return s;
    }
    static bool Online()
    {
        // -local-login or a non-local API means a live login server, so the login screen is shown.
        if (Flag("-local-login")) return true;
        try { string h = new Uri(Argument("-local-api", "http://127.0.0.1:18090")).Host; return h != "127.0.0.1" && h != "localhost"; } catch { return false; }
    }

    public static void InviteFriend(object a)
    {
        try { if (Screen.fullScreen) Screen.fullScreen = false; } catch { }
        string url = Site() + "/kabinet?razdel=druzya&from=game";
        Application.OpenURL(url);
        Debug.Log("[ContraRecovery] invite page opened: " + url);
    }


    // Draws the arena row in the main menu; a click opens the arena.
    public static void ArenaMenuButton()
    {
        try
        {
            if (arenaStyle == null)
            {
                arenaStyle = new GUIStyle(ep.Button.GetStyle("menuRow02"));
                arenaSep = ep.Separators.GetStyle("menuRow02");
                Color g = new Color(1f, 0.82f, 0.34f), soft = new Color(1f, 0.93f, 0.62f);
                arenaStyle.normal.textColor = g; arenaStyle.hover.textColor = soft; arenaStyle.active.textColor = soft;
                arenaStyle.fontStyle = FontStyle.Bold;
            }
            GUILayout.Label(GUIContent.none, arenaSep, GUILayout.Width(1f), GUILayout.Height(30f));
            if (GUILayout.Button("Арена", arenaStyle, GUILayout.Height(30f))) OpenArena();
        }
        catch (Exception e) { if (!arenaErr) { arenaErr = true; Debug.Log("[ContraRecovery] arena button: " + e.Message); } }
    }
    static GUIStyle arenaStyle, arenaSep;
    static bool arenaErr;

    public static bool ClanReplace(ce list, bw c)
    {
        try { if (list == null || c == null) return false; List<bw> clans = list.Clans; int id = c.ClanID; for (int i = 0; i < clans.Count; i++) if (clans[i] != null && clans[i].ClanID == id) { clans[i] = c; return true; } }
        catch { }
        return false;
    }
    private static string sessionId;
    public static string SessionId { get { return sessionId; } }

    // After a successful clan join the clan data is reloaded and the bank catalog refreshed.
    public static void AfterClanJoin(object resp)
    {
        try
        {
            string s = resp == null ? "" : resp.ToString();
            if (s.IndexOf("\"result\":true") < 0 || s.IndexOf("\"id\"") < 0) return;
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            Type t = typeof(cf);
            object inst = t.GetMethod("get_Instance", F).Invoke(null, null);
            MethodInfo onInit = null;
            foreach (MethodInfo x in t.GetMethods(F)) if (x.Name == "OnInit" && !x.IsStatic && x.GetParameters().Length == 2) { onInit = x; break; }
            if (inst == null || onInit == null) return;
            foreach (MethodInfo r in typeof(Ajax).GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                ParameterInfo[] p = r.GetParameters();
                if (r.Name != "Request" || p.Length != 2 || p[0].ParameterType != typeof(string) || !typeof(Delegate).IsAssignableFrom(p[1].ParameterType)) continue;
                Delegate d = Delegate.CreateDelegate(p[1].ParameterType, inst, onInit, false);
                if (d == null) continue;
                r.Invoke(null, new object[] { mp.CLAN_GET_URL, d });
                Debug.Log("[ContraRecovery] clan joined, clan data reloaded");
                if (sessionId != null) RefreshBankCatalog(sessionId);
                break;
            }
        }
        catch (Exception e) { Debug.Log("[ContraRecovery] clan join refresh: " + e.Message); }
    }

    // Each offer cell gets a clickable tile with a gold frame on hover, and the zoom art drawn over it.
    public static bool OfferTile(Rect zoom, GUIContent content, GUIStyle zoomStyle)
    {
        Rect r = new Rect(zoom.x - 80f, zoom.y - 7f, 111f, 111f);
        if (tileStyle == null)
        {
            tileStyle = new GUIStyle();
            Texture2D h = new Texture2D(24, 24, TextureFormat.RGBA32, false);
            Color gold = new Color(1f, 0.78f, 0.25f, 1f);
            for (int y = 0; y < 24; y++) for (int x = 0; x < 24; x++)
            {
                int e = Math.Min(Math.Min(x, y), Math.Min(23 - x, 23 - y));
                h.SetPixel(x, y, e < 2 ? gold : e < 4 ? new Color(gold.r, gold.g, gold.b, 0.25f) : new Color(1f, 0.8f, 0.3f, 0.06f));
            }
            h.Apply(); h.hideFlags = HideFlags.DontSave;
            tileStyle.hover.background = h; tileStyle.active.background = h;
            tileStyle.border = new RectOffset(6, 6, 6, 6);
        }
        bool click = GUI.Button(r, GUIContent.none, tileStyle);
        if (Event.current.type == EventType.Repaint) zoomStyle.Draw(zoom, content, r.Contains(Event.current.mousePosition), false, false, false);
        // One label for the open bank panel; shops everywhere else lead to the site.
        if (!CefHere())
        {
            if (tileNoteStyle == null)
            {
                tileNoteStyle = new GUIStyle();
                tileNoteStyle.font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
                tileNoteStyle.fontSize = 12; tileNoteStyle.fontStyle = FontStyle.Bold; tileNoteStyle.alignment = TextAnchor.MiddleCenter;
                tileNoteStyle.normal.textColor = new Color(1f, 0.85f, 0.45f, 1f);
                Texture2D dim = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                dim.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.72f)); dim.Apply(); dim.hideFlags = HideFlags.DontSave;
                tileNoteStyle.normal.background = dim;
            }
            // Tile index within a frame also matches mouse events (button press, per-item hover).
            if (Time.frameCount != tileFrame || Event.current.type != tileEvent) { tileFrame = Time.frameCount; tileEvent = Event.current.type; tileIdx = 0; }
            bool bankTile = tileIdx == 2 && BankScreen.Inst != null && !Flag("-local-bank-site"); // island 3 is the paid pack
            tileIdx++;
            GUI.Box(new Rect(r.x + 8f, r.y + r.height - 24f, r.width - 16f, 18f), bankTile ? "в игре" : "на сайте", tileNoteStyle);
        }
        return click;
    }
    static int tileFrame = -1, tileIdx;
    static EventType tileEvent;
    static GUIStyle tileStyle, tileNoteStyle;

    public static float ExtraY(float last, float guess, float t)
    {
        return guess < last ? last : Mathf.Lerp(last, guess, t);
    }

    // Master event 209 carries a clan server request; other codes are ignored here.
    public static void MasterEvent(int code, Hashtable data)
    {
        if (code != 209 || data == null) return;
        try { Debug.Log("[clan] master event 209 type " + data[0] + " clan " + data[1]); cf.OnServerRequest(data); }
        catch (Exception e) { Debug.Log("[clan] event 209: " + e.Message); }
    }

    // The shot point is moved a fraction of a unit off the hit surface along its normal.
    public static void StickAdd(lb shot, Vector3 p, RaycastHit hit)
    {
        try { if (hit.transform != null && hit.normal.sqrMagnitude > 0.01f) p = hit.point + hit.normal.normalized * 0.7f; } catch { }
        shot.addPoint(p);
    }

    // Banners and bank asset images are cached on disk next to the game.
    static bool IsPic(string url)
    {
        return url != null && (url.Contains("/api/game/banner?") || (url.Contains("/api/game/bank/asset/") && url.EndsWith(".png")));
    }
    static string PicFile(string url)
    {
        try
        {
            string name = url.Contains("/api/game/banner?") ? "banner-" + url.Substring(url.LastIndexOf('=') + 1) : url.Substring(url.LastIndexOf('/') + 1);
            foreach (char bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
            return Path.Combine(Path.Combine(GameDir(), "cc-pics"), name);
        }
        catch { return null; }
    }

    static string clientVer;
    public static WWW GzWWW(string url)
    {
        if (IsPic(url))
        {
            string file = PicFile(url);
            try { if (file != null && File.Exists(file) && new FileInfo(file).Length > 0) return new WWW("file:///" + file.Replace('\\', '/')); } catch { }
            if (file != null) PicFetch.Want(url, file);
            url = url + (url.Contains("?") ? "&" : "?") + "lite=1";
        }
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers["Accept-Encoding"] = "gzip";
        if (clientVer == null) { string v = LocalVersion(); clientVer = v == "" ? "dev" : v; }
        headers["X-Client-Ver"] = clientVer;
        try { return new WWW(url, (byte[])null, headers); }
        catch { return new WWW(url); }
    }
    public static string WText(WWW w)
    {
        byte[] raw = null;
        try { raw = w.bytes; } catch { }
        if (raw != null && raw.Length > 18 && raw[0] == 31 && raw[1] == 139)
        {
            try { return Encoding.UTF8.GetString(Gz.Unpack(raw)); }
            catch (Exception e) { Debug.Log("[ContraRecovery] gzip: " + e.Message); }
        }
        return w.text;
    }
    public static byte[] WBytes(WWW w)
    {
        byte[] raw = w.bytes;
        if (raw != null && raw.Length > 18 && raw[0] == 31 && raw[1] == 139)
        {
            try { return Gz.Unpack(raw); }
            catch (Exception e) { Debug.Log("[ContraRecovery] gzip: " + e.Message); }
        }
        return raw;
    }

    // Outside team mode the HUD shows only the ping.
    public static bool HudPingOnly()
    {
        if (LoadWatch.Team || Flag("-local-team-ui")) return false;
        try
        {
            if (Event.current.type != EventType.Repaint) return true;
            TimeManager tm = TimeManager.Instance;
            if (tm != null) GUI.Label(new Rect(4f, 0f, 300f, 20f), "Пинг: " + Mathf.RoundToInt((float)tm.AveragePing) + " мс", ep.DebugSkin.label);
        }
        catch { }
        return true;
    }

    public static string TagName(string fmt, object tag, object name)
    {
        string t = Convert.ToString(tag);
        return string.IsNullOrEmpty(t) || t.Trim() == "" ? Convert.ToString(name) : string.Format(fmt, tag, name);
    }
    public static string TagOnly(string fmt, object tag)
    {
        string t = Convert.ToString(tag);
        return string.IsNullOrEmpty(t) || t.Trim() == "" ? "" : string.Format(fmt, tag);
    }

    public static bool CefHere()
    {
        try { return File.Exists(Path.Combine(Path.Combine(GameDir(), "CCGameUi"), "ContraCity.UIHost.exe")); }
        catch { return false; }
    }

    static float shopOpenedAt = -10f;
    public static bool ShopRedirect(string kind, object arg)
    {
        try
        {
            if (CefHere()) return false;               // CEF UI clicks the site, not Unity's widgets
            if (Time.realtimeSinceStartup - shopOpenedAt < 2f) return true; // one click opens one place (separate buttons share one handler)
            shopOpenedAt = Time.realtimeSinceStartup;
            int pkg = 0;
            try { if (arg != null && kind == "package") pkg = Convert.ToInt32(arg); } catch { }
            // Cases, the bank and pack 4 open the in-game bank when it is there; everything else goes to the site.
            if ((kind == "cases" || pkg == 3 || kind == "bank") && !Flag("-local-bank-site") && BankScreen.Show(kind == "bank" ? 1 : 0)) return true;
            return OpenSite(kind, pkg);
        }
        catch (Exception e) { Debug.Log("[ContraRecovery] shop redirect failed: " + e.Message); return true; }
    }

    public static bool OpenSite(string kind, int pkg)
    {
        try
        {
            string path = kind == "arena" ? "/arena" : (kind == "cases" || pkg == 3) ? "/kejsy" : "/kabinet?razdel=popolnit";
            string url = Site().TrimEnd('/') + path + (path.Contains("?") ? "&" : "?") + "from=game";
            ShareNote = "Открыли в браузере: game-portal.example" + path.Split('?')[0]
                + (path.StartsWith("/kejsy") ? " — кейсы и шансы" : path.StartsWith("/arena") ? " — турнир и районы" : " — пополнение и акции")
                + ". Если сайт попросит войти — тем же аккаунтом, что в игре.";
            ShareNoteUntil = Time.realtimeSinceStartup + 8f;
            if (LoadWatch.Inst != null)
            {
                LoadWatch.Inst.StartCoroutine(LoadWatch.OpenWithTicket(url, path + (path.Contains("?") ? "&" : "?") + "from=game", Flag("-local-shop-dry")));
                return true;
            }
            if (Flag("-local-shop-dry"))
            {
                Debug.Log("[ContraRecovery] shop url (dry): " + url);
                return true;
            }
            try { if (Screen.fullScreen) Screen.fullScreen = false; } catch { }
            Application.OpenURL(url);
            Debug.Log("[ContraRecovery] shop on the site: " + kind + " -> " + path);
            return true;
        }
        catch (Exception e) { Debug.Log("[ContraRecovery] shop redirect failed: " + e.Message); return true; }
    }

    // Without the CEF host the arena goes to the site; with it, the bank overlay opens its arena page.
    public static void OpenArena()
    {
        if (ShopRedirect("arena", null)) return;
        try
        {
            Type bo = null;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                bo = asm.GetType("CCBankRuntime.BankOverlay");
                if (bo != null) break;
            }
            if (bo == null) { Debug.Log("[ContraRecovery] arena: no bank overlay"); return; }
            object inst = bo.GetMethod("Ensure", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
            MethodInfo launch = bo.GetMethod("Launch", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(string) }, null);
            launch.Invoke(inst, new object[] { "bank", "arena" });
            Debug.Log("[ContraRecovery] arena opened");
        }
        catch (Exception e) { Debug.Log("[ContraRecovery] arena open failed: " + e.Message); }
    }


    static string GameDir() { return Path.GetDirectoryName(Application.dataPath); }

    // Update state lives next to the game files,
    // everything is fire-and-forget: a failed check never touches the game.
    public static string LocalVersion()
    {
        try { string vp = Path.Combine(GameDir(), "cc-version.txt"); return File.Exists(vp) ? File.ReadAllText(vp).Trim() : ""; }
        catch { return ""; }
    }

    // Download lands in TEMP, never inside the game folder.
    static string UpdateDir() { return Path.Combine(Path.GetTempPath(), "ContraCityUpdate"); }

    // Updates from the public site come over HTTPS.
    public static string UpdateSite()
    {
        string s = Site();
        try { if (new Uri(s).Host == new Uri(PublicSite).Host) return PublicApi443; } catch { }
        return s;
    }

    static string JsonField(string js, string k)
    {
        Match m = Regex.Match(js ?? "", "\"" + k + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : "";
    }
    public static string JsonField0(string js, string k) { return JsonField(js, k); }
    public static string UpdateDir0() { return UpdateDir(); }

    // A verified installer from a previous session is started once per version, then the game quits.
    static bool RunReadyUpdate()
    {
        try
        {
            string ver = LocalVersion();
            if (ver == "" || Flag("-local-noupdate")) return false;
            string dir = UpdateDir();
            string ready = Path.Combine(dir, "ready.txt");
            if (!File.Exists(ready)) return false;
            string[] lines = File.ReadAllText(ready).Split('\n');
            if (lines.Length < 2) return false;
            string nv = lines[0].Trim(), pkg = lines[1].Trim();
            if (nv == "" || nv == ver || !File.Exists(pkg))
            {
                File.Delete(ready);
                return false;
            }
            string tried = Path.Combine(dir, "tried-" + nv);
            if (File.Exists(tried)) return false;
            File.WriteAllText(tried, DateTime.Now.ToString(CultureInfo.InvariantCulture));
            System.Diagnostics.Process.Start(pkg, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CCUPDATE");
            Debug.Log("[ContraRecovery] update " + ver + " -> " + nv + " started");
            Application.Quit();
            return true;
        }
        catch (Exception e) { Debug.Log("[ContraRecovery] update run skipped: " + e.Message); return false; }
    }

    static void FetchUpdate(GameObject g)
    {
        string ver = LocalVersion();
        bool check = Flag("-local-update-check");
        if (ver == "" || Flag("-local-noupdate") || (Flag("-batchmode") && !check)) return;
        string site = Site();
        // HTTPS sites are checked by the UpdateFetch component.
        if (UpdateSite().StartsWith("https://")) { g.AddComponent<UpdateFetch>(); return; }

        System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
        {
            try
            {
                string js;
                using (System.Net.WebClient wc = new System.Net.WebClient()) js = wc.DownloadString(site + "/files/version.json?t=" + DateTime.UtcNow.Ticks);
                string nv = JsonField(js, "version"), inst = JsonField(js, "installer");
                string sha = JsonField(js, "installerSha256").ToLowerInvariant();
                if (nv == "" || nv == ver || inst == "" || sha.Length != 64)
                {
                    Debug.Log("[ContraRecovery] update: up to date (" + ver + ")");
                    return;
                }
                string dir = UpdateDir();
                Directory.CreateDirectory(dir);
                string pkg = Path.Combine(dir, "ContraCity-" + nv + ".exe"), ready = Path.Combine(dir, "ready.txt"), part = pkg + ".part";
                if (File.Exists(ready) && File.ReadAllText(ready).StartsWith(nv + "\n") && File.Exists(pkg)) return;
                foreach (string f in Directory.GetFiles(dir, "ContraCity-*")) if (f != pkg && f != part) { try { File.Delete(f); } catch { } }
                using (System.Net.WebClient wc = new System.Net.WebClient()) wc.DownloadFile(site + "/" + inst.TrimStart('/'), part);
                using (FileStream s = File.OpenRead(part))
                {
                    string got = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                    if (got != sha) { File.Delete(part); Debug.Log("[ContraRecovery] update: bad checksum, dropped"); return; }
                }
                if (File.Exists(pkg)) File.Delete(pkg);
                File.Move(part, pkg);
                File.WriteAllText(ready, nv + "\n" + pkg);
                Debug.Log("[ContraRecovery] update " + nv + " downloaded, installs at the next start");
            }
            catch (Exception e) { Debug.Log("[ContraRecovery] update check skipped: " + e.Message); }
        });
    }


    // WinInet allows only a few connections per server by default, which caps parallel
    // downloads; raise INTERNET_OPTION_(MAX_)CONNECTS_PER_SERVER for this process to 16
    // and set the connect, send and receive timeouts.
    static void NetTune()
    {
        if (Flag("-local-no-nettune")) return;
        try
        {
            int per4 = 16, per6 = 16;
            bool a = InternetSetOption(IntPtr.Zero, 73, ref per4, 4);  // INTERNET_OPTION_CONNECTS_PER_SERVER
            bool b = InternetSetOption(IntPtr.Zero, 74, ref per6, 4);  // INTERNET_OPTION_CONNECTS_PER_SERVER_V6
            int conn = 10000, send = 15000, recv = 15000;
            bool t1 = InternetSetOption(IntPtr.Zero, 2, ref conn, 4);  // INTERNET_OPTION_CONNECT_TIMEOUT
            bool t2 = InternetSetOption(IntPtr.Zero, 5, ref send, 4);  // SEND
            bool t3 = InternetSetOption(IntPtr.Zero, 6, ref recv, 4);  // RECEIVE
            Debug.Log("[net] wininet: 16 connections per server " + (a && b ? "set" : "NOT set") + ", timeouts " + (t1 && t2 && t3 ? "set" : "partly"));
        }
        catch (Exception e) { Debug.Log("[net] wininet tune skipped: " + e.Message); }
    }
    [DllImport("wininet.dll", SetLastError = true)]
    static extern bool InternetSetOption(IntPtr h, int opt, ref int val, int len);

    public static string ShareNote;
    public static float ShareNoteUntil;

    // No self-publish endpoint yet: the share button writes the result screenshot
    // to Pictures\Contra City\ and says so, sharing goes through the player's own
    // app afterwards.
    public static void ShareResult()
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Contra City");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "итоги-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture) + ".png");
            Application.CaptureScreenshot(file);
            // The results window usually goes before the next frame ends, taking this widget's closure with it.
            ShareNote = "Снимок итогов сохранён: Изображения\\Contra City\\" + Path.GetFileName(file) + " — поделись им где хочешь";
            ShareNoteUntil = Time.realtimeSinceStartup + 6f;
            Debug.Log("[share] result screenshot -> " + file);
        }
        catch (Exception e)
        {
            ShareNote = "Не получилось сохранить снимок: " + e.Message;
            ShareNoteUntil = Time.realtimeSinceStartup + 6f;
            Debug.Log("[share] failed: " + e.Message);
        }
    }
    public static void ShareResult(Rect r) { ShareResult(); }
    // Locked offers show a soft level stamp near the price label.
    static GUIStyle lockStyle;
    public static void LockedLabel(Rect r, GUIContent c, GUIStyle s, int needLvl)
    {
        GUI.Label(r, c, s);
        if (lockStyle == null)
        {
            lockStyle = new GUIStyle();
            lockStyle.font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
            lockStyle.fontSize = 11; lockStyle.fontStyle = FontStyle.Bold; lockStyle.alignment = TextAnchor.MiddleCenter;
            lockStyle.normal.textColor = new Color(1f, 0.86f, 0.5f, 1f);
            Texture2D dim = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            dim.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.75f)); dim.Apply(); dim.hideFlags = HideFlags.DontSave;
            lockStyle.normal.background = dim;
        }
        GUI.Label(new Rect(r.x - 44f, r.y - 17f, 68f, 15f), "с " + needLvl + " ур.", lockStyle);
    }
}

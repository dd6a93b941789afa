using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

// the answer-less-request watch: when the game waits over 12 seconds for
// an answer, we ask the same question again over another address; when that
// answer comes, the game's own reaction to it carries on
public class LoadWatch : MonoBehaviour
{
    const float StuckAfter = 12f, AskFor = 20f;
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    static FieldInfo ddF, deF, dgF, dlF, mxF;
    static bool off, switched;
    float next, pingAt;
    bool shareTested;
    bool tileTested;
    bool stringsDumped;   // -local-dump-strings: print the game's own text table once
    readonly Dictionary<x, float> seen = new Dictionary<x, float>();
    readonly List<x> taken = new List<x>();
    readonly List<WWW> reports = new List<WWW>();
    readonly List<x> bannerReported = new List<x>();
    public static LoadWatch Inst;
    float slowFor;
    GUIStyle slowStyle, switchStyle;
    float switchAsk = -100f;
    public static bool Team;
    static WWW flagsW;
    static bool flagsAsked;

    static string AltRoot()
    {
        var forced = RecoveryBootstrap.Argument("-local-api-alt", "");
        if (forced != "") return forced.TrimEnd('/');
        var root = Root(mp.MAIN_SERVER);
        var site = RecoveryBootstrap.Site();   // our site when there is one, else baked
        try
        {
            if (new Uri(site).Host == new Uri("http://site.example").Host)
            {   // a replacement build pointed at our domain
                if (root == "https://site.example")
                    return string.IsNullOrEmpty(RecoveryBootstrap.ApiGiven)
                        ? root : RecoveryBootstrap.ApiGiven.TrimEnd('/');
                return "https://site.example";
            }
        }
        catch { }
        return root;
    }

    static string Root(string url) { return Tunnel.Root(url); }

    // "…/api/game/xxx?ccid=…" -> "/api/game/xxx"
    static string Path0(string url)
    {
        var i = url.IndexOf("/api/game");
        var p = i < 0 ? url : url.Substring(i);
        int q = p.IndexOf('?');
        return q < 0 ? p : p.Substring(0, q);
    }

    void Update()
    {
        if (!tileTested && Time.realtimeSinceStartup > 9f && !string.IsNullOrEmpty(RecoveryBootstrap.SessionId)
            && RecoveryBootstrap.Flag("-local-tile-test"))
        {   // diagnostic: open the shop page the way the on-screen note would,
            // and keep the note up for 30 s
            tileTested = true;
            RecoveryBootstrap.ShopRedirect("cases", null);
            RecoveryBootstrap.ShareNoteUntil = Time.realtimeSinceStartup + 30f;
        }
        if (!stringsDumped && Time.realtimeSinceStartup > 8f
            && RecoveryBootstrap.Argument("-local-dump-strings", "") != "")
        {   // the game's own text table, read off its string fields, once
            stringsDumped = true;
            if (RecoveryBootstrap.Argument("-local-dump-strings", "") == "all")
            {   // everything, filed to one text file
                try
                {
                    var gType = typeof(mp).Module.ResolveField(0x04001503).DeclaringType;
                    var sb = new StringBuilder();
                    foreach (var f in gType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    {
                        if (f.FieldType != typeof(string)) continue;
                        try { sb.Append("#").Append(f.MetadataToken & 0x00ffffff).Append(' ')
                              .Append(Convert.ToString(f.GetValue(null))).Append('\n'); }
                        catch { }
                    }
                    var file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), "strings-all.txt");
                    System.IO.File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
                    Debug.Log("[strings] all -> " + file);
                }
                catch (Exception e) { Debug.Log("[strings] all failed: " + e.Message); }
            }
            else
                foreach (var ids in RecoveryBootstrap.Argument("-local-dump-strings", "").Split(','))
                    try
                    {
                        int tok = int.Parse(ids.Trim());
                        var f = typeof(mp).Module.ResolveField(0x04000000 | tok);
                        Debug.Log("[strings] #" + tok + " " + f.Name + " = «" + f.GetValue(null) + "»");
                    }
                    catch (Exception e) { Debug.Log("[strings] #" + ids + " failed: " + (e.InnerException ?? e).Message); }
        }
        if (!shareTested && Time.realtimeSinceStartup > 25f
            && RecoveryBootstrap.Flag("-local-share-test"))
        {   // diagnostic: call the game's CreateAndUpload with a known rectangle
            shareTested = true;
            try
            {
                var gType = typeof(mp).Assembly.GetType("WallManager");
                gType.GetMethod("CreateAndUpload").Invoke(null, new object[] { new Rect(0, 0, 10, 10) });
                Debug.Log("[share] test call done");
            }
            catch (Exception e) { Debug.Log("[share] test call failed: " + (e.InnerException ?? e).Message); }
        }
        AskFlags();
        if (off || Time.realtimeSinceStartup < next) return;
        next = Time.realtimeSinceStartup + 1f;

        try
        {
            if (ddF == null)
            {
                ddF = typeof(Ajax).GetField("dd", Any);
                deF = typeof(Ajax).GetField("de", Any);
                dgF = typeof(x).GetField("dg", Any);
                dlF = typeof(x).GetField("dl", Any);
                mxF = typeof(x).GetField("x", Any);
                if (ddF == null || deF == null || dgF == null || dlF == null || mxF == null)
                {
                    off = true;
                    Debug.Log("[load] watch off: the game's request fields are not there");
                    return;
                }
            }
            var a = Ajax.Instance;
            var dict = ddF.GetValue(a) as System.Collections.IDictionary;
            if (dict == null) return;

            var alive = new List<x>();
            lock (deF.GetValue(a))
                foreach (System.Collections.DictionaryEntry e in dict)
                {
                    var r = e.Value as x;
                    if (r != null) alive.Add(r);
                }
            var now = Time.realtimeSinceStartup;
            var gone = new List<x>();
            foreach (var r in seen.Keys)
                if (!alive.Contains(r)) gone.Add(r);
            foreach (var r in gone) seen.Remove(r);

            // the worst wait that anyone has NOW — read before the rescues below take
            // theirs away. It drives the on-screen banner AND the line in the log.
            float worst = 0f;
            x worstR = null;
            foreach (var r in alive)
            {
                var w0 = dgF.GetValue(r) as WWW;
                if (w0 == null || w0.isDone) continue;
                float w; if (seen.TryGetValue(r, out w) && now - w > worst) { worst = now - w; worstR = r; }
            }
            slowFor = worst;
            // what the account itself was shown, once per request, as a line in the log
            if (worst >= 15f && worstR != null && !bannerReported.Contains(worstR))
            {
                bannerReported.Add(worstR);
                try { var u = worstR.Url; Debug.Log("[load] banner: " + Path0(u) + " open " + (int)worst + " s (" + worstR.p + ")");
                      Report(u, worst, "banner-" + worstR.p, false); } catch { }   // telemetry, so the server knows how often an account sees the banner
            }
            if (bannerReported.Count > 50) bannerReported.Clear();

            foreach (var r in alive)
            {
                if (taken.Contains(r)) continue;   // already asking over the new link
                var w = dgF.GetValue(r) as WWW;
                if (w == null || w.isDone) { seen[r] = now; continue; }   // the game collects it itself
                float since;
                if (!seen.TryGetValue(r, out since)) { seen[r] = now; continue; }

                // only the one kind of question is asked again
                if (now - since < StuckAfter || r.p != x.a.Q) continue;   // p: the kind of question
                var url = r.Url;
                if (string.IsNullOrEmpty(url) || url.IndexOf("/api/game/") < 0 || !url.StartsWith("http"))
                    continue;   // only ours ever go this way

                taken.Add(r);
                StartCoroutine(Rescue(r, url, AltRoot() + Tunnel.Prefix() + url.Substring(url.IndexOf("/api/game/")), now - since));
            }

            // finished reports are dropped
            reports.RemoveAll(delegate(WWW w) { if (!w.isDone) return false; w.Dispose(); return true; });
            // a report the tunnel left pending goes out here, on the thread that
            // owns the Unity calls
            if (Tunnel.PendingReport != null) { reports.Add(new WWW(Tunnel.PendingReport)); Tunnel.PendingReport = null; }

            if (now >= pingAt)
            {
                pingAt = now + 5f;
                Tunnel.PingTick();
            }
        }
        catch (Exception e)
        {
            off = true;
            Debug.Log("[load] watch off: " + e.Message);
        }
    }

    void OnApplicationQuit() { Tunnel.Stop(); }   // the tunnel is ours, and must not be left running

    void Awake() { Inst = this; }

    // Fetch a one-use ticket first, and only then open the page; the ticket
    // carries the sign-in, the plain address remains as the fallback.
    public static System.Collections.IEnumerator OpenWithTicket(string plain, string pathQuery, bool dry)
    {
        string use = plain;
        WWW w = null;
        try
        {
            var a = RecoveryBootstrap.SessionId ?? "";
            w = new WWW(Root(mp.MAIN_SERVER) + Tunnel.Prefix() + "/api/game/site/ticket?ccid=" + Uri.EscapeDataString(a));
        }
        catch { }
        if (w != null)
        {
            float stop = Time.realtimeSinceStartup + 3f;
            while (!w.isDone && Time.realtimeSinceStartup < stop) yield return null;
            try
            {
                if (w.isDone && string.IsNullOrEmpty(w.error))
                {
                    var txt = w.text; int tk = txt.IndexOf("\"t\":\"");
                    if (tk >= 0)
                    {
                        int te = txt.IndexOf('"', tk + 5);
                        var tkt = txt.Substring(tk + 5, te - tk - 5);
                        if (tkt.Length >= 16) use = RecoveryBootstrap.Site().TrimEnd('/') + "/api/account/ticket?t=" + Uri.EscapeDataString(tkt) + "&to=" + Uri.EscapeDataString(pathQuery);
                    }
                }
            }
            catch { }
            w.Dispose();
        }
        bool got = use != plain;
        // "you signed in, close this" is only true when a ticket actually made
        // it in — otherwise the page still asks for signing and the line lies
        if (got) RecoveryBootstrap.ShareNote = RecoveryBootstrap.ShareNote != null
            ? RecoveryBootstrap.ShareNote.Replace(" Если сайт попросит войти — тем же аккаунтом, что в игре.", " Вход уже выполнен.") : null;
        Debug.Log("[ContraRecovery] shop on the site " + (got ? "with a ticket" : "without a ticket") + (dry ? " (dry): " : ": ") + (got ? use.Substring(0, use.IndexOf("ticket?t=") + 9) + "…&to=" + pathQuery : use));
        if (!dry)
        {
            try { if (Screen.fullScreen) Screen.fullScreen = false; } catch { }
            Application.OpenURL(use);
        }
    }

    // Is the account a team member? Read once from the server's own row, so the
    // switch button only shows up for the people it is meant for.
    void AskFlags()
    {
        if (flagsW != null)
        {
            if (!flagsW.isDone) return;
            try { if (string.IsNullOrEmpty(flagsW.error)) Team = flagsW.text.Contains("\"team\":1"); }
            catch { }
            flagsW.Dispose(); flagsW = null;
            Debug.Log("[account] team=" + Team);
            return;
        }
        if (flagsAsked || string.IsNullOrEmpty(RecoveryBootstrap.SessionId)) return;
        flagsAsked = true;
        try { flagsW = new WWW(Root(mp.MAIN_SERVER) + Tunnel.Prefix() + "/api/game/client/flags?ccid=" + Uri.EscapeDataString(RecoveryBootstrap.SessionId)); }
        catch { }
    }

    // Lets two accounts share one computer: the saved session is forgotten and
    // the game restarts, so the sign-in comes back.
    // A second click confirms, so a stray one costs nothing.
    void SwitchAccountButton()
    {
        if (!Team && !RecoveryBootstrap.Flag("-local-team-ui")) return;
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainMenu"
            || RecoveryBootstrap.Flag("-batchmode")) return;
        if (switchStyle == null)
        {
            switchStyle = new GUIStyle(GUI.skin.button);
            switchStyle.font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
            switchStyle.fontSize = 12;
        }
        bool asking = Time.realtimeSinceStartup - switchAsk < 5f;
        var r = new Rect(Screen.width - 170, 52, 160, 22);
        if (GUI.Button(r, asking ? "Точно? Нажми ещё раз" : "Сменить аккаунт", switchStyle))
        {
            if (!asking) { switchAsk = Time.realtimeSinceStartup; return; }
            try
            {
                var f = RecoveryBootstrap.Argument("-local-session", System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(Application.dataPath, "../../session.dat")));
                if (System.IO.File.Exists(f)) System.IO.File.Delete(f);
                var exe = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), "ContraCity.exe");
                var args = System.Environment.GetCommandLineArgs();
                var sb = new System.Text.StringBuilder();
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i] == "-local-logout") continue;
                    sb.Append('"').Append(args[i].Replace("\"", "")).Append("\" ");
                }
                Debug.Log("[account] switch: session forgotten, restarting");
                System.Diagnostics.Process.Start(exe, sb.ToString());
            }
            catch (Exception e) { Debug.Log("[account] switch failed: " + e.Message); }
            Application.Quit();
        }
    }

    void OnGUI()
    {
        SwitchAccountButton();
        if (slowStyle == null)
        {
            slowStyle = new GUIStyle(GUI.skin.box);
            slowStyle.fontSize = 16; slowStyle.wordWrap = true;
            slowStyle.alignment = TextAnchor.MiddleCenter;
            slowStyle.normal.textColor = Color.white;
        }
        // the share note: one quiet line for a while, and then the game's own
        // menu is all that remains
        if (RecoveryBootstrap.ShareNote != null && Time.realtimeSinceStartup < RecoveryBootstrap.ShareNoteUntil)
        {
            float nw = Mathf.Min(720f, Screen.width - 40);
            GUI.Box(new Rect((Screen.width - nw) / 2, Screen.height * 0.05f, nw, 52), RecoveryBootstrap.ShareNote, slowStyle);
        }
        if (off || slowFor < 15f) return;
        // The server is slow: say so, so the wait does not look like a hang.
        float w = Mathf.Min(640f, Screen.width - 40);
        GUI.Box(new Rect((Screen.width - w) / 2, Screen.height * 0.12f, w, 74),
            "Сервер отвечает медленно: ждём " + (int)slowFor +
            " с и спрашиваем ещё раз — игра продолжит сама.\n" +
            "Если дольше 2 минут: проверьте интернет или напишите нам — site.example/podderzhka",
            slowStyle);
    }

    System.Collections.IEnumerator Rescue(x r, string url, string again, float waited)
    {
        Delegate dl = dlF.GetValue(r) as Delegate, mx = mxF.GetValue(r) as Delegate;
        dlF.SetValue(r, null);
        mxF.SetValue(r, null);

        Debug.Log("[load] no answer for " + (int)waited + " s: " + Path0(url)
            + " - asking again via " + Root(again));
        var w = new WWW(again);
        float stop = Time.realtimeSinceStartup + AskFor;
        while (!w.isDone && Time.realtimeSinceStartup < stop) yield return null;

        bool ok = w.isDone && string.IsNullOrEmpty(w.error);
        string txt = null;
        if (ok) { try { txt = w.text; } catch { ok = false; } }
        Report(url, waited, Root(again), ok);

        if (ok)
        {
            Debug.Log("[load] answered via " + Root(again) + " (" + txt.Length + " chars)");
            if (!switched && Root(again) != Root(mp.MAIN_SERVER)) {
                switched = true;
                var a = RecoveryBootstrap.SessionId ?? "";
                mp.MAIN_SERVER = Root(again) + Tunnel.Prefix() + "/entry?ccid=" + a;
                ie.ccid = a.PadLeft(32, '0');
                RecoveryBootstrap.SwitchApi(Root(again));
                Debug.Log("[load] the rest of this run talks to " + Root(again));
            }
            try { if (dl != null) dl.DynamicInvoke(txt, r); }
            catch (Exception e) { Debug.Log("[load] answer handler: " + (e.InnerException ?? e).Message); }
        }
        else
        {
            Debug.Log("[load] no answer via " + Root(again) + " either: " + (w.isDone ? w.error : "timeout"));
            // give it back to the game, and let the watch start counting again
            dlF.SetValue(r, dl);
            mxF.SetValue(r, mx);
            taken.Remove(r);
            seen[r] = Time.realtimeSinceStartup;
        }
        w.Dispose();
    }

    // One telemetry report — over the address that just answered, else over
    // the main server, because the whole point is to find out about broken links.
    void Report(string url, float waited, string via, bool ok)
    {
        try
        {
            var a = RecoveryBootstrap.SessionId ?? "";
            // ok=1 means the answer came back over the address named in via
            var q = "/api/game/client/stuck?ccid=" + Uri.EscapeDataString(a)
                + "&u=" + Uri.EscapeDataString(Path0(url)) + "&s=" + (int)waited
                + "&via=" + Uri.EscapeDataString(via) + "&ok=" + (ok ? 1 : 0);
            reports.Add(new WWW((ok ? via : Root(mp.MAIN_SERVER)) + q));
        }
        catch { }
    }
}

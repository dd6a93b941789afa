using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

// Opening a combat box — in the game's own presentation. The box drops (a heavy
// thud, dust), a glow swells under it, and the shell BURSTS into light shards with
// a flash and a shake — more light the better the box.
//
// From purple up the tier gets a boom and its own name lit up over the box.
// Rewards then cascade in as cards.
//
// Art and sound are fetched from the server, decoded here, cached. A box whose art
// failed to load still plays with plain shapes. Boxes queue; one at a time.
public partial class BoxOpen : MonoBehaviour {
    public static BoxOpen Inst;

    static readonly string[] Tiers = { "grey", "blue", "purple", "gold" };
    static readonly Color[] TierCol = {
        new Color(0.75f, 0.77f, 0.80f),
        new Color(0.30f, 0.62f, 1f),
        new Color(0.72f, 0.36f, 1f),
        new Color(1f, 0.78f, 0.25f) };
    static readonly string[] TierTitle = {
        "АРМЕЙСКИЙ ЯЩИК", "УСИЛЕННЫЙ ЯЩИК", "ШТУРМОВОЙ ЯЩИК!",
        "ГЕНЕРАЛЬСКИЙ ЯЩИК!" };

    AudioSource audio;
    Texture2D glow, dot, white;
    readonly Dictionary<string, Texture2D> tex = new Dictionary<string, Texture2D>();
    readonly Dictionary<string, AudioClip> snd = new Dictionary<string, AudioClip>();
    readonly HashSet<string> asked = new HashSet<string>();

    List<Dictionary<string, object>> queue = new List<Dictionary<string, object>>();
    public static Dictionary<string, object> Cycle;
    public static string NextLine = "";
    Dictionary<string, object> cur;   // the box being opened
    float t0, lastClick = -10f;       // phase clock
    int step;
    bool skipped;
    float shake;
    string lastScene = "";
    float pollAt = 8f;
    bool polling;

    bool qaStarted;
    bool prefetched;

    // ── presentation ──
    readonly List<Spark> sparks = new List<Spark>();
    int tier;
    float[] cardAt;   int cards;
    bool[] cardSnd;
    bool boomed, burst, landed, rumbled;

    GUIStyle sTitle, sSmall, sCardVal, sCardName, sBtn;
    bool styled;
    public static int QaClicks; // mouse clicks made while a box was open
    static readonly bool NoGuard = RecoveryBootstrap.Argument("-local-box-noguard", "") != "";
    // Procedural icons; the coin is replaced by the game's own when it is loaded.
    Texture2D icCoin, icStar, icUp;

    class Spark { public Vector2 p, v; public float life, size; public Color c; }

    void Awake() {
        Inst = this;
        try { audio = gameObject.AddComponent<AudioSource>(); audio.playOnAwake = false; } catch {}
    }

    string Root() { return Tunnel.Root(mp.MAIN_SERVER) + Tunnel.Prefix(); }

    void Update() {
        string sc = SceneManager.GetActiveScene().name;
        if (sc != lastScene) {
            // Back on the menu: poll soon.
            if (sc == "MainMenu" && lastScene != "") pollAt = Time.realtimeSinceStartup + 2f;
            lastScene = sc;
        }
        if (sc != "MainMenu") {
            // In a fight the box waits its turn — a balance that changes under a GUI mid-
            // firefight reads exactly the way a machine-gun hit does.
            if (cur != null) { cur = null; queue.Clear(); }
            return;
        }
        // QA hook: play a given tier on boot, once the menu has stayed up.
        if (!qaStarted && RecoveryBootstrap.Argument("-local-box-test", "") != "" && Time.realtimeSinceStartup > 14f) {
            qaStarted = true;
            StartCoroutine(Tour(RecoveryBootstrap.Argument("-local-box-test", "")));
        } else if (qaStarted) {
            if (cur == null && queue.Count > 0) Begin(queue[0]);
            if (cur != null) Tick();
            return;
        }
        // Start pulling art as soon as we know there is something waiting.
        if (!prefetched && !string.IsNullOrEmpty(RecoveryBootstrap.SessionId)
            && Time.realtimeSinceStartup > 6f) { prefetched = true; Prefetch(); }
        if (cur == null && queue.Count > 0) Begin(queue[0]);
        if (!polling && cur == null && !string.IsNullOrEmpty(RecoveryBootstrap.SessionId)
            && Time.realtimeSinceStartup > pollAt) {
            pollAt = Time.realtimeSinceStartup + 20f;
            StartCoroutine(Poll());
        }
        if (cur != null) Tick();
    }

    IEnumerator Poll() {
        polling = true;
        string url = Root() + "/api/game/shelf?ccid=" + Uri.EscapeDataString(RecoveryBootstrap.SessionId ?? "")
                   + "&v=2&n=" + DateTime.UtcNow.Ticks;
        WWW w = null;
        try { w = RecoveryBootstrap.GzWWW(url); } catch {}
        float to = Time.realtimeSinceStartup + 20f;   // the game's WWW honours no timeout of its own
        while (w != null && !w.isDone && Time.realtimeSinceStartup < to) yield return null;
        try {
            if (w != null && w.isDone && string.IsNullOrEmpty(w.error)) {
                Dictionary<string, object> d = Json.Parse(RecoveryBootstrap.WText(w)) as Dictionary<string, object>;
                if (d != null) {
                    Cycle = Get(d, "cycle") as Dictionary<string, object>;
                    NextLine = Str(d, "next");
                    List<object> un = Get(d, "unseen") as List<object>;
                    if (un != null) foreach (object o in un) {
                        Dictionary<string, object> b = o as Dictionary<string, object>;
                        if (b != null && !queue.Exists(delegate(Dictionary<string, object> x) { return Str(x, "id") == Str(b, "id"); })
                            && (cur == null || Str(cur, "id") != Str(b, "id"))) queue.Add(b);
                    }
                    if (queue.Count > 0) {
                        Debug.Log("[box] " + queue.Count + " to open");
                        Prefetch();
                    }
                }
            }
        } catch (Exception e) { Debug.Log("[box] poll: " + e.Message); }
        try { if (w != null) w.Dispose(); } catch {}
        polling = false;
    }

    void Prefetch() {
        foreach (string t in Tiers) { Want("box-" + t + ".png"); Want("card-" + t + ".png"); Want("card-" + t + ".wav"); }
        foreach (string s in new[] { "box-land", "box-rumble", "box-boom", "box-burst", "box-collect" }) Want(s + ".wav");
    }
    void Want(string name) { if (asked.Add(name)) StartCoroutine(Fetch(name)); }

    // Fetch in 8 KB ranges and stitch them; a server that ignores Range sends it whole.
    IEnumerator Fetch(string name) {
        string url = Root() + "/api/box/asset/" + name;
        List<byte> all = new List<byte>();
        int total = -1;
        int off = 0, attempts = 0;
        while (total < 0 || off < total) {
            Dictionary<string, string> hdr = new Dictionary<string, string>();
            hdr["Range"] = "bytes=" + off + "-" + (off + 8191);
            WWW w = null;
            try { w = new WWW(url, null, hdr); } catch { yield break; }
            float to = Time.realtimeSinceStartup + 6f;
            while (!w.isDone && Time.realtimeSinceStartup < to) yield return null;
            if (!w.isDone || !string.IsNullOrEmpty(w.error)) {
                try { w.Dispose(); } catch {}
                if (++attempts > 1) { Debug.Log("[box] asset " + name + " failed at " + off); yield break; }
                continue;
            }
            byte[] part = w.bytes;
            string cr = null;
            try {
                if (w.responseHeaders != null)
                    foreach (KeyValuePair<string, string> kv in w.responseHeaders)
                        if (string.Equals(kv.Key, "Content-Range", StringComparison.OrdinalIgnoreCase)) cr = kv.Value;
            } catch {}
            w.Dispose(); attempts = 0;
            if (part == null || part.Length == 0) yield break;
            if (cr == null) { all.Clear(); all.AddRange(part); total = part.Length; break; }
            int slash = cr.LastIndexOf('/');
            if (slash > 0 && int.TryParse(cr.Substring(slash + 1), out int tt)) total = tt;
            else total = off + part.Length;
            all.AddRange(part); off += part.Length;
        }
        byte[] bytes = all.ToArray();
        try {
        if (name.EndsWith(".png")) {
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (t.LoadImage(bytes)) { t.wrapMode = TextureWrapMode.Clamp; tex[name] = t; }
        } else {
            AudioClip c = Wav(name, bytes);
            if (c != null) snd[name] = c;
        }
        } catch (Exception e) { Debug.Log("[box] asset " + name + ": " + e.Message); }
    }

    // PCM16 mono WAV, read straight from its data chunk.
    static AudioClip Wav(string name, byte[] b) {
        if (b.Length < 44 || b[0] != 'R' || b[8] != 'W') return null;
        int rate = BitConverter.ToInt32(b, 24);
        int i = 12, data = -1, len = 0;
        while (i + 8 <= b.Length) {
            string id = Encoding.ASCII.GetString(b, i, 4);
            int sz = BitConverter.ToInt32(b, i + 4);
            if (id == "data") { data = i + 8; len = Math.Min(sz, b.Length - data); break; }
            i += 8 + sz;
        }
        if (data < 0) return null;
        int n = len / 2;
        float[] f = new float[n];
        for (int k = 0; k < n; k++) f[k] = BitConverter.ToInt16(b, data + k * 2) / 32768f;
        AudioClip c2 = AudioClip.Create("cc-box-" + name, n, 1, rate, false);
        c2.SetData(f, 0);
        return c2;
    }

    void Play(string name, float vol) {
        AudioClip c;
        if (audio != null && snd.TryGetValue(name, out c))
            try { audio.PlayOneShot(c, vol); } catch {}
    }

    // ── sequence ──

    void Begin(Dictionary<string, object> b) {
        queue.RemoveAt(0);
        cur = b;
        t0 = Time.realtimeSinceStartup;
        step = 0; skipped = false;
        boomed = burst = landed = rumbled = false;
        sparks.Clear();
        tier = Math.Max(0, Array.IndexOf(Tiers, Str(b, "t")));
        cards = Get(b, "enh") is Dictionary<string, object> ? 3 : 2;
        cardAt = new float[cards]; cardSnd = new bool[cards];
        Debug.Log("[box] open " + Str(b, "t") + " +" + Str(b, "kb") + " КБ +" + Str(b, "xp") + " exp");
    }

    // Timeline for this box: the bright burst lands JUST after the rumble tops out
    // (the gap is the swell, ~0.45 s on from grey), with a beat of held light before
    // the rewards themselves, spaced out so each can be heard on its own.
    float TGlowEnd() { return 1.6f + 0.45f * tier; }
    float TBurst() { return TGlowEnd() + (tier >= 2 ? 0.7f : 0.1f); }
    float TCard(int i) { return TBurst() + 0.5f + 0.55f * i; }
    float TDone() { return TCard(cards - 1) + 0.6f; }

    void Tick() {
        float t = Time.realtimeSinceStartup - t0;
        // thud + dust at first contact
        if (!landed && t >= 0.55f) { landed = true; shake = 0.35f; Play("box-land.wav", 0.9f); Dust(); }
        // the swell comes up UNDER the shaking, letting go a beat before the light
        if (!rumbled && t >= 0.7f) { rumbled = true; Play("box-rumble.wav", 0.55f + 0.1f * tier); }
        if (!boomed && tier >= 2 && t >= TGlowEnd()) { boomed = true; shake = 0.6f; Play("box-boom.wav", 1f); }
        if (!burst && t >= TBurst()) { burst = true; shake = Math.Max(shake, 0.3f); Play("box-burst.wav", 0.9f); Burst(); }
        for (int i = 0; i < cards; i++) if (!cardSnd[i] && t >= TCard(i)) {
            cardSnd[i] = true;
            int ti = (i == cards - 1 && cards == 3) ? Math.Max(tier, 2) : tier;  // enhancer card bites on its own colour
            Play("card-" + Tiers[ti] + ".wav", 0.8f);
        }
        if (shake > 0f) shake = Math.Max(0f, shake - Time.deltaTime);
        for (int i = sparks.Count - 1; i >= 0; i--) {
            Spark s = sparks[i];
            s.life -= Time.deltaTime;
            if (s.life <= 0f) { sparks.RemoveAt(i); continue; }
            s.v.y += 380f * Time.deltaTime;
            s.p += s.v * Time.deltaTime;
        }
    }

    // Dust kicked up where the box lands.
    void Dust() {
        for (int i = 0; i < 26; i++) sparks.Add(new Spark {
            p = new Vector2(UnityEngine.Random.Range(-150f, 150f), 150f),
            v = new Vector2(UnityEngine.Random.Range(-260f, 260f), UnityEngine.Random.Range(-160f, -40f)),
            life = UnityEngine.Random.Range(0.4f, 0.9f), size = UnityEngine.Random.Range(4f, 9f),
            c = new Color(0.6f, 0.58f, 0.55f, 0.7f) });
    }

    // The burst: this is the thing that has to read at a glance. More light appears
    // the higher the tier — and it is the same colour the shell was swelling with.
    void Burst() {
        Color c = TierCol[tier];
        for (int i = 0; i < 60 + 30 * tier; i++) {
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float sp = UnityEngine.Random.Range(220f, 720f);
            sparks.Add(new Spark {
                p = new Vector2(0, -40),
                v = new Vector2(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp - 260f),
                life = UnityEngine.Random.Range(0.5f, 1.3f), size = UnityEngine.Random.Range(3f, 8f),
                c = Color.Lerp(c, Color.white, UnityEngine.Random.Range(0f, 0.5f)) });
        }
    }

    // Skipping never loses a reward — the cards are fixed from the first frame, and
    // "Seen" is posted by the button, not by us.
    void Skip(bool all) {
        float t = Time.realtimeSinceStartup - t0;
        float to;
        if (all) { to = TDone(); skipped = true; burst = boomed = rumbled = landed = true; for (int i = 0; i < cards; i++) cardSnd[i] = true; }
        else to = t < 0.55f ? 0.55f : t < TGlowEnd() ? TGlowEnd() : t < TBurst() ? TBurst()
                : t < TDone() ? Math.Min(TDone(), t + 0.55f) : t;
        t0 -= (to - t);   // re-anchor so the next frame lands on `to`; nothing skipped is rolled back
    }

    void Seen() {
        string id = Str(cur, "id");
        cur = null;
        Play("box-collect.wav", 0.9f);   // the thing they clicked makes its noise as it leaves
        StartCoroutine(SeenReq(id, skipped));
    }

    IEnumerator SeenReq(string id, bool skip) {
        string url = Root() + "/api/game/shelf/seen?ccid=" + Uri.EscapeDataString(RecoveryBootstrap.SessionId ?? "")
                   + "&id=" + Uri.EscapeDataString(id) + (skip ? "&skip=1" : "") + "&n=" + DateTime.UtcNow.Ticks;
        WWW w = null;
        try { w = RecoveryBootstrap.GzWWW(url); } catch {}
        float to = Time.realtimeSinceStartup + 15f;
        while (w != null && !w.isDone && Time.realtimeSinceStartup < to) yield return null;
        try {
            if (w != null && w.isDone && string.IsNullOrEmpty(w.error)) {
                Dictionary<string, object> d = Json.Parse(RecoveryBootstrap.WText(w)) as Dictionary<string, object>;
                if (d != null && Get(d, "cycle") != null) Cycle = Get(d, "cycle") as Dictionary<string, object>;
            }
        } catch {}
        try { if (w != null) w.Dispose(); } catch {}
    }

    // ── drawing ──

    void OnGUI() {
        if (cur == null) return;
        St();
        GUI.depth = -1200;
        float W = Screen.width, H = Screen.height;
        float t = Time.realtimeSinceStartup - t0;
        // height as well as width, so a narrow window does not shrink everything
        float s = Mathf.Min(W / 1280f, H / 800f);          // every number below is laid out for 1280x800
        Vector2 shk = shake > 0f
            ? new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * 14f * shake * s
            : Vector2.zero;
        Color TC = TierCol[tier];

        // dimmed game behind the reveal
        float dim = Mathf.Clamp01(t / 0.25f);
        GUI.color = new Color(0.025f, 0.025f, 0.04f, dim);
        GUI.DrawTexture(new Rect(0, 0, W, H), white);
        GUI.DrawTexture(new Rect(0, 0, W, H), white);
        // A soft pool of light under the box even while it is still sealed —
        // with nothing there at all a box did not read as an object.
        GUI.color = new Color(0.16f, 0.17f, 0.24f, 0.55f * dim);
        GUI.DrawTexture(new Rect(W / 2f - W * 0.55f, H * 0.46f - H * 0.7f, W * 1.1f, H * 1.4f), glow);
        GUI.color = Color.white;

        // Click anywhere to hurry, double-click to cut to the rewards.
        Event e = Event.current;
        if ((e.type == EventType.MouseDown) && t < TDone()) {
            float now = Time.realtimeSinceStartup;
            Skip(now - lastClick < 0.35f);
            lastClick = now;
            e.Use();
        }

        float cx = W / 2f + shk.x, cy = H * 0.46f + shk.y;

        float hidden = t < TBurst() + 0.4f
            ? Mathf.Clamp01(t / 0.55f) * (t > TBurst() ? 1f - (t - TBurst()) / 0.4f : 1f) : 0f;
        if (t < TBurst() + 0.4f) {
            // contact shadow — the single most load-bearing "this is an object" cue
            GUI.color = new Color(0, 0, 0, 0.85f * hidden);
            GUI.DrawTexture(new Rect(cx - 230f * s, cy + 95f * s, 460f * s, 90f * s), glow);
            GUI.color = Color.white;
        }

        // The swell: this box's own colour, under the shaking box, building
        // through grey→blue→purple and then CUTTING at the burst.
        if (t < TBurst() + 0.15f) {
            float k = t < 0.6f ? 0 : Mathf.Clamp01((t - 0.6f) / Math.Max(0.1f, TGlowEnd() - 0.6f));
            float v = k * tier;
            int a = Mathf.FloorToInt(v), b = Math.Min(tier, a + 1);
            Color gc = Color.Lerp(TierCol[a], TierCol[b], v - a);
            // a gentle per-frame flicker: the shell heating up
            float flick = 0.85f + 0.15f * Mathf.Sin(t * 14f);
            float r = (300f + 160f * k) * s * flick;
            if (k > 0) {
                GUI.color = new Color(gc.r, gc.g, gc.b, 0.25f + 0.55f * k);
                GUI.DrawTexture(new Rect(cx - r, cy - r, r * 2, r * 2), glow);
                GUI.color = Color.white;
            }
            // Drop, squash on landing, then shake — rotated about the box's base.
            float fall = Mathf.Clamp01(t / 0.55f);
            float yoff = cy - 60f * s - (1f - fall * fall) * H * 0.8f;
            float squash = t > 0.55f && t < 0.75f ? 1f - 0.08f * Mathf.Sin((t - 0.55f) / 0.2f * Mathf.PI) : 1f;
            float tilt = t > 0.6f ? Mathf.Sin(t * (30f + 25f * k)) * (2f + 7f * k) : 0;
            float w = 360f * s, h = 360f * s * squash;
            Matrix4x4 m = GUI.matrix;
            GUIUtility.RotateAroundPivot(tilt, new Vector2(cx, yoff + h / 2f));
            if (tex.TryGetValue("box-" + Tiers[tier] + ".png", out Texture2D bx))
                GUI.DrawTexture(new Rect(cx - w / 2f, yoff - h / 2f + (360f * s - h), w, h), bx, ScaleMode.ScaleToFit);
            else { GUI.color = new Color(0.25f, 0.2f, 0.15f); GUI.DrawTexture(new Rect(cx - 120f * s, yoff - 80f * s, 240f * s, 170f * s), white); GUI.color = Color.white; }
            GUI.matrix = m;

            // tier name, lit in its own colour over the burst
            if (tier >= 2 && t >= TGlowEnd() - 0.05f) {
                float ta = Mathf.Clamp01((t - TGlowEnd()) / 0.25f);
                sTitle.normal.textColor = new Color(TC.r, TC.g, TC.b, ta);
                sTitle.fontSize = Mathf.RoundToInt((46f + 20f * (1f - ta)) * s);
                Outlined(new Rect(0, H * 0.10f, W, 90f * s), TierTitle[tier], sTitle, Mathf.Max(2f, 3f * s));
            }
        }

        // the flash — full on, gone by TBurst+0.35s
        if (t >= TBurst() && t < TBurst() + 0.35f) {
            float k = (t - TBurst()) / 0.35f;
            float r = (0.4f + 1.6f * k) * Mathf.Max(W, H);
            GUI.color = new Color(Mathf.Lerp(TC.r, 1f, 0.55f), Mathf.Lerp(TC.g, 1f, 0.55f),
                Mathf.Lerp(TC.b, 1f, 0.55f), (1 - k) * 0.9f);
            GUI.DrawTexture(new Rect(cx - r / 2f, cy - r / 2f, r, r), glow);
            GUI.color = Color.white;
        }

        foreach (Spark sp in sparks) {
            GUI.color = new Color(sp.c.r, sp.c.g, sp.c.b, sp.c.a * Mathf.Clamp01(sp.life * 2f));
            GUI.DrawTexture(new Rect(cx + sp.p.x * s, cy + sp.p.y * s, sp.size * s, sp.size * s), dot);
        }
        GUI.color = Color.white;

        // ── reward cards, dealt from under the box ──
        if (t >= TCard(0) - 0.05f) {
            float cw = 200f * s, ch = 340f * s, gap = 28f * s;
            float total = cards * cw + (cards - 1) * gap;
            float x0 = W / 2f - total / 2f, y0 = H * 0.50f - ch / 2f;
            for (int i = 0; i < cards; i++) {
                if (t < TCard(i)) continue;
                float a = Mathf.Clamp01((t - TCard(i)) / 0.35f);
                float ease = 1 - (1 - a) * (1 - a);
                int i2 = (i == cards - 1 && cards == 3) ? Math.Max(tier, 2) : tier;
                Color Cc = TierCol[i2];
                float xx = Mathf.Lerp(W / 2f - cw / 2f, x0 + i * (cw + gap), ease);
                float yy = Mathf.Lerp(H * 0.62f, y0, ease), sc2 = Mathf.Lerp(0.4f, 1f, ease);
                Rect r = new Rect(xx + cw * (1 - sc2) / 2, yy + ch * (1 - sc2) / 2, cw * sc2, ch * sc2);
                // A higher tier's card has to be distinguishable from a grey
                // one at a glance — the same box with a different word in it
                // reads as a glitch, not as a bigger deal.
                if (i2 >= 2 && a < 1f) {
                    GUI.color = new Color(Cc.r, Cc.g, Cc.b, 0.6f * (1 - a));
                    float gw = r.width * 1.1f;
                    GUI.DrawTexture(new Rect(r.center.x - gw, r.center.y - gw, gw * 2, gw * 2), glow);
                    GUI.color = Color.white;
                }
                if (tex.TryGetValue("card-" + Tiers[i2] + ".png", out Texture2D cdart))
                    GUI.DrawTexture(r, cdart);
                else {
                    GUI.color = new Color(0.12f, 0.12f, 0.15f); GUI.DrawTexture(r, white);
                    GUI.color = Cc; GUI.DrawTexture(new Rect(r.x, r.y, r.width, 4), white);
                    GUI.color = Color.white;
                }
                string val; string nm;
                if (i == 0) { val = "+" + Str(cur, "kb"); nm = "КБ"; }
                else if (i == 1) { val = "+" + Str(cur, "xp"); nm = "ОПЫТ"; }
                else {
                    Dictionary<string, object> en = Get(cur, "enh") as Dictionary<string, object>;
                    val = "«" + Str(en, "name") + "»"; nm = "УСИЛИТЕЛЬ\nНА " + Str(en, "days") + "\u00A0ДН.";
                }
                // coin, star or arrow over the amount
                Texture2D ic = i == 0 ? icCoin : i == 1 ? icStar : icUp;
                float iw = 64f * s * sc2;
                GUI.color = (i == 2) ? Color.Lerp(Cc, Color.white, 0.2f) : Color.white;
                GUI.DrawTexture(new Rect(r.center.x - iw / 2f, r.y + r.height * 0.2f, iw, iw), ic);
                GUI.color = Color.white;
                // Fit the amount to the card and say it whole — "+25 000" clipped to
                // "+250".  A fixed display can never be wrong that way.
                float vw = r.width * 0.78f;
                sCardVal.wordWrap = (i == 2);   // the enhancer's is a name; the rest are numbers
                sCardVal.fontSize = Fit(sCardVal, val, vw, (i == 2 ? 24f : 54f) * s * sc2, 12f * s);
                sCardVal.normal.textColor = Color.Lerp(Cc, Color.white, 0.35f);
                sCardName.wordWrap = true;
                sCardName.fontSize = Mathf.RoundToInt(16f * s * sc2);
                Outlined(new Rect(r.center.x - vw / 2f, r.y + r.height * 0.42f, vw, r.height * 0.24f), val, sCardVal, 2f * s);
                GUI.Label(new Rect(r.center.x - vw / 2f, r.y + r.height * 0.68f, vw, r.height * 0.18f), nm, sCardName);
            }
        }

        if (t >= TDone()) {
            // The whole promise, up front — and the next box's arrival readable.
            sSmall.fontSize = Mathf.RoundToInt(17f * s);
            string line = NextLine;
            if (Cycle != null) {
                int pu = Int(Cycle, "purpleIn"), gd = Int(Cycle, "goldIn");
                // Gold first; purple only when it comes sooner.
                line = gd > 0 ? "До Генеральского — " + gd
                       + (pu > 0 && pu < gd ? ", до Штурмового — " + pu : "") : pu > 0 ? "До Штурмового — " + pu : line;
            }
            GUI.Label(new Rect(0, H * 0.82f, W, 30f * s), line
                + (queue.Count > 0 ? "   ·   ещё ящиков: " + queue.Count : ""), sSmall);
            sBtn.fontSize = Mathf.RoundToInt(20f * s);
            if (GUI.Button(new Rect(W / 2f - 150f * s, H * 0.87f, 300f * s, 56f * s), "ЗАБРАТЬ ВСЁ", sBtn)) Seen();
        } else {
            sSmall.fontSize = Mathf.RoundToInt(12f * s);
            Color dimmer = sSmall.normal.textColor;
            sSmall.normal.textColor = new Color(dimmer.r, dimmer.g, dimmer.b, 0.45f);
            GUI.Label(new Rect(0, H - 30f * s, W, 22f * s), "Нажми — быстрее, дважды — сразу к наградам", sSmall);
            sSmall.normal.textColor = dimmer;
        }
        // the box swallows clicks aimed at the game behind it while it is up
        // QA: count what this click would have reached
        if (e.type == EventType.MouseDown) QaClicks++;
        if (!NoGuard && (e.type == EventType.MouseDown || e.type == EventType.MouseUp || e.type == EventType.MouseDrag
            || e.type == EventType.ScrollWheel || e.type == EventType.KeyDown || e.type == EventType.KeyUp)) e.Use();
    }

    public bool Showing { get { return cur != null; } }

    static void Outlined(Rect r, string text, GUIStyle st, float o) {
        Color c = st.normal.textColor;
        st.normal.textColor = new Color(0.02f, 0.02f, 0.03f, c.a * 0.9f);
        for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) if (x != 0 || y != 0)
            GUI.Label(new Rect(r.x + x * o, r.y + y * o, r.width, r.height), text, st);
        st.normal.textColor = c;
        GUI.Label(r, text, st);
    }

    // The largest size this reward can take and still be whole — labels here were
    // wrapping "+25 000" into five narrow wrong lines. Shrink to fit on one line;
    // if it still will not fit at the floor, wrap rather than cut.
    static int Fit(GUIStyle st, string text, float w, float size, float min) {
        bool was = st.wordWrap; st.wordWrap = false;
        int s = Mathf.RoundToInt(size);
        while (s > min) { st.fontSize = s; if (st.CalcSize(new GUIContent(text)).x <= w) break; s -= 2; }
        st.wordWrap = was;
        return Mathf.Max(s, Mathf.RoundToInt(min));
    }

    // A procedural 64px icon. The closure receives coordinates in units of the
    // icon's half-width with the centre at zero — so shapes are written against a
    // space independent of the texture size, and the call site reads as intent.
    static Texture2D Icon(Func<float, float, Color> f) {
        Texture2D t = new Texture2D(64, 64, TextureFormat.ARGB32, false);
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            t.SetPixel(x, y, f((x - 31.5f) / 32f, (y - 31.5f) / 32f));
        t.Apply(); t.wrapMode = TextureWrapMode.Clamp;
        return t;
    }

    // A five-pointed star as a two-level polygon, inside-tested by a crossing count.
    static float Star(float x, float y) {
        Vector2[] p = new Vector2[10];
        for (int i = 0; i < 10; i++) {
            float ang = Mathf.PI / 2f + i * Mathf.PI / 5f;
            float rad = i % 2 == 0 ? 0.95f : 0.40f;
            p[i] = new Vector2(Mathf.Cos(ang) * rad, Mathf.Sin(ang) * rad);
        }
        bool inside = false;
        for (int i = 0, j = 9; i < 10; j = i++) {
            if ((p[i].y > y) != (p[j].y > y)
                && x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x) inside = !inside;
        }
        return inside ? 1f : 0f;
    }

    void St() {
        if (styled) return;
        styled = true;
        white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); white.Apply();
        glow = new Texture2D(128, 128, TextureFormat.ARGB32, false);
        dot = new Texture2D(16, 16, TextureFormat.ARGB32, false);
        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(63.5f, 63.5f)) / 64f;
            glow.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1 - d) * Mathf.Clamp01(1 - d)));
        }
        for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++) {
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(7.5f, 7.5f)) / 8f;
            dot.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1.2f - d)));
        }
        glow.Apply(); dot.Apply(); glow.wrapMode = dot.wrapMode = TextureWrapMode.Clamp;

        Font font = null;
        try { font = ep.Text.GetStyle("room").font; } catch {}
        if (font == null) font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;

        // A drawn gold coin, replaced below by the game's own glyph when it is loaded.
        icCoin = Icon((x, y) => {
            float rr = Mathf.Sqrt(x * x + y * y);
            if (rr > .95f) return Color.clear;
            Color gold = new Color(1f, .78f, .25f), shade = new Color(.72f, .48f, .10f);
            // rim, body lit from above — that is the whole of it at this size
            Color col = rr > .8f ? shade : rr > .68f ? gold
                : Color.Lerp(gold, new Color(1f, .9f, .55f), Mathf.Clamp01(-y * .6f + .3f));
            col.a = Mathf.Clamp01((.95f - rr) * 30f);
            return col;
        });
        try {
            Texture2D[] all = Resources.FindObjectsOfTypeAll<Texture2D>();
            for (int i = 0; i < all.Length; i++) {
                Texture2D t = all[i];
                if (t.name == "icon_money") { icCoin = t; break; }
            }
        } catch {}
        // A star in cool ice blue.
        icStar = Icon((x, y) => new Color(.55f, .85f, 1f, Star(x, y)));
        // An up-arrow: arrowhead plus shaft, inside a thin ring.
        icUp = Icon((x, y) => {
            float Y = y;                       // arrow up, in centred coordinates
            bool body = Y > .05f && Mathf.Abs(x) < (.9f - Y) * .95f;
            bool shaft = Y <= .1f && Y > -.85f && Mathf.Abs(x) < .25f;
            float rr = Mathf.Sqrt(x * x + y * y);
            return (body || shaft) ? new Color(1, 1, 1, 1)
                 : (rr < 1f && rr > .9f) ? new Color(1, 1, 1, .6f) : Color.clear;
        });

        sTitle = new GUIStyle(); sTitle.font = font; sTitle.fontStyle = FontStyle.Bold;
        sTitle.alignment = TextAnchor.MiddleCenter;
        sSmall = new GUIStyle(sTitle); sSmall.fontStyle = FontStyle.Normal;
        sSmall.normal.textColor = new Color(0.95f, 0.9f, 0.8f, 0.85f);
        sCardVal = new GUIStyle(sTitle);
        sCardVal.wordWrap = true;
        sCardName = new GUIStyle(sTitle); sCardName.normal.textColor = new Color(0.92f, 0.9f, 0.85f);
        sBtn = new GUIStyle(sTitle); sBtn.normal.textColor = new Color(0.10f, 0.07f, 0.03f);
        sBtn.hover.textColor = sBtn.normal.textColor;
        Texture2D bg = new Texture2D(1, 1); bg.SetPixel(0, 0, new Color(1f, 0.72f, 0.16f)); bg.Apply();
        Texture2D bh = new Texture2D(1, 1); bh.SetPixel(0, 0, new Color(1f, 0.85f, 0.45f)); bh.Apply();
        sBtn.normal.background = bg; sBtn.hover.background = bh; sBtn.active.background = bh;
    }

    static object Get(Dictionary<string, object> d, string k) {
        object v; return d != null && d.TryGetValue(k, out v) ? v : null;
    }
    static string Str(Dictionary<string, object> d, string k) {
        object v = Get(d, k); return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
    static int Int(Dictionary<string, object> d, string k) {
        double v; return double.TryParse(Str(d, k), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (int)v : 0;
    }

    float TGlowEndFor(string tr) { return 1.6f + 0.45f * System.Array.IndexOf(Tiers, tr); }
    float TBurstFor(string tr) { int i = System.Array.IndexOf(Tiers, tr); return 1.6f + 0.45f * i + (i >= 2 ? 0.7f : 0.1f); }
}

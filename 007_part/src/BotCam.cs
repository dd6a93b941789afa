using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using PhotonSettings = kt;
using NetworkLobbyController = kx;
using MapLoader = ih;
using Map = ig;
using RoomOptions = @is;
using MapSession = jb;

public class BotCam : MonoBehaviour {
    string dir;
    float sec, step, nextShot, menuAt = -1f, battleAt = -1f, switchAt;
    int n;
    bool joined, done, connecting, listed, deadView;
    float tryAt;
    string scene = "";
    float diagAt;

    Camera cam;
    PlayerRemote target;
    GUIStyle cap;

    void Start() {
        dir = RecoveryBootstrap.Argument("-local-botcam", "");
        sec = float.Parse(RecoveryBootstrap.Argument("-local-botcam-sec", "30"), CultureInfo.InvariantCulture);
        step = float.Parse(RecoveryBootstrap.Argument("-local-botcam-step", "0.4"), CultureInfo.InvariantCulture);
        try { Directory.CreateDirectory(dir); } catch { }
    }

    static bool Drawn(PlayerRemote r) {
        Renderer[] all = r.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < all.Length; i++) if (all[i].enabled && all[i] is SkinnedMeshRenderer) return true;
        return false;
    }
    static bool Mine(PlayerRemote r) {
        if (r.gameObject.name == "Fighter" || r.GetComponentInChildren<PlayerLocal>() != null ||
            r.GetComponentInChildren<SoldierController>() != null) return true;
        // a soldier under the local player standing where this body is
        SoldierController[] all = FindObjectsOfType<SoldierController>();
        for (int i = 0; i < all.Length; i++)
            if (all[i].GetComponentInParent<PlayerLocal>() != null && (all[i].transform.position - r.transform.position).sqrMagnitude < 1f) return true;
        return false;
    }

    static readonly Dictionary<int, Vector3> lastPos = new Dictionary<int, Vector3>();
    static readonly Dictionary<int, float> lastMove = new Dictionary<int, float>();
    static bool Moved(PlayerRemote r) {
        int id = r.GetInstanceID();
        Vector3 p = r.transform.position;
        float now = Time.realtimeSinceStartup;
        Vector3 old;
        if (!lastPos.TryGetValue(id, out old)) { lastPos[id] = p; return false; }
        if ((p - old).sqrMagnitude > 0.09f) { lastPos[id] = p; lastMove[id] = now; }
        float at; return lastMove.TryGetValue(id, out at) && now - at < 3f;
    }
    static bool Shown(PlayerRemote r) {
        return r != null && r.gameObject.activeInHierarchy && !Mine(r) && Moved(r);
    }
    static bool Battle(string s) { return s != "" && s != "FirstLoading" && s != "MainMenu" && s != "Loader"; }

    void Update() {
        if (done) return;
        scene = SceneManager.GetActiveScene().name;
        float now = Time.realtimeSinceStartup;
        if (scene == "MainMenu" && menuAt < 0) menuAt = now;

        string mapName = RecoveryBootstrap.Argument("-local-botcam-map", "");
        if (scene == "MainMenu" && mapName != "" && !joined && menuAt > 0 && now - menuAt > 9 && now > tryAt) {
            tryAt = now + 2;
            try {
                MainNetworkController mn = MainNetworkController.Instance;
                if (!connecting) {
                    foreach (ku s in PhotonSettings.ServerList) {
                        Debug.Log("[botcam] connect " + s.Host);
                        NetworkLobbyController.Connect(s);
                        break;
                    }
                    connecting = true;
                } else if (mn != null && mn.RoomList != null && mn.RoomList.Count > 0 &&
                    MapLoader.Instance != null) {
                    Map map = MapLoader.Instance[mapName];
                    joined = true;
                    if (map == null) Debug.Log("[botcam] no map " + mapName);
                    else {
                        RoomOptions o = new RoomOptions("Бой " + mapName, ie.Level, 0);
                        o.Map = map;
                        MapSession.ConnectingMap = map;
                        o.Name = "Тренировка " + UnityEngine.Random.Range(100, 999);
                        o.GameMode = (ii.a)int.Parse(RecoveryBootstrap.Argument("-local-botcam-mode", "1"));
                        o.TimeLimit = 10;
                        o.MaxPlayers = 8;
                        mn.CreateRoom(o);
                        Debug.Log("[botcam] create room on " + mapName);
                    }
                } else {
                    Debug.Log("[botcam] waiting: mn=" + (mn != null) + " rooms=" + (mn != null && mn.RoomList != null ? mn.RoomList.Count : -1) + " maps=" + (MapLoader.Instance != null));
                }
            } catch (Exception e) { Debug.Log("[botcam] create failed: " + e); }
        }

        if (scene == "MainMenu" && mapName == "" && !joined && menuAt > 0 && now - menuAt > 9) {
            joined = true;
            try {
                MainMenu menu = FindObjectOfType<MainMenu>();
                NetworkLobbyController.ConnectQuick(menu, string.Empty, default(ii.a));
                Debug.Log("[botcam] join quick battle");
            } catch (Exception e) { Debug.Log("[botcam] join failed: " + e.Message); }
        }

        if (!Battle(scene)) return;
        if (battleAt < 0) { battleAt = now; Debug.Log("[botcam] battle " + scene); }
        if (now - battleAt < 6) return;

        // ray-test probe: each line is "x y z tx ty tz"; the answer tells whether
        // the ray meets any collider before reaching the target point
        string rays = RecoveryBootstrap.Argument("-local-raytest", "");
        if (rays != "" && !rayDone) {
            rayDone = true;
            try {
                string[] lines = File.ReadAllLines(rays);
                List<string> ans = new List<string>();
                int clear = 0;
                foreach (string ln in lines) {
                    string[] f = ln.Split(' ');
                    if (f.Length < 6) continue;
                    float[] v = new float[6];
                    for (int i = 0; i < 6; i++) v[i] = float.Parse(f[i], CultureInfo.InvariantCulture);
                    Vector3 origin = new Vector3(v[0], v[1], v[2]);
                    Vector3 end = new Vector3(v[3], v[4], v[5]);
                    Vector3 d = end - origin;
                    float dist = d.magnitude;
                    bool free = true;
                    string hit = "";
                    foreach (RaycastHit h in Physics.RaycastAll(origin, d / dist, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) {
                        if (h.collider == null) continue;
                        if (h.collider.GetComponentInParent<PlayerRemote>() != null) continue;
                        if (h.collider.GetComponentInParent<SoldierController>() != null) continue;
                        if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
                        free = false;
                        hit = h.collider.gameObject.name + "|" + h.collider.GetType().Name + "|L" + h.collider.gameObject.layer + "|" + h.distance.ToString("0.0", CultureInfo.InvariantCulture);
                        break;
                    }
                    ans.Add(free ? "1" : "0 " + hit);
                    if (free) clear++;
                }
                File.WriteAllLines(rays + ".client", ans.ToArray());
                Debug.Log("[botcam] raytest " + ans.Count + " rays, clear " + clear);
            } catch (Exception e) { Debug.Log("[botcam] raytest failed: " + e); }
        }

        string rays2 = RecoveryBootstrap.Argument("-local-raytest2", "");
        if (rays2 != "" && !rayDone) {
            rayDone = true;
            try {
                CultureInfo ics = CultureInfo.InvariantCulture;
                string[] lines = File.ReadAllLines(rays2);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(lines.Length * 24);
                int count = 0;
                foreach (string ln in lines) {
                    string[] f = ln.Split(' ');
                    if (f.Length < 6) continue;
                    float[] v = new float[6];
                    for (int i = 0; i < 6; i++) v[i] = float.Parse(f[i], ics);
                    Vector3 origin = new Vector3(v[0], v[1], v[2]);
                    Vector3 end = new Vector3(v[3], v[4], v[5]);
                    Vector3 d = end - origin;
                    float dist = d.magnitude;
                    // nearest hit on any layer, and the nearest hit outside layer 2 —
                    // the difference tells the layer value of the blocker
                    float any = -1, nearest = -1;
                    Collider first = null, firstAny = null;
                    foreach (RaycastHit h in Physics.RaycastAll(origin, d / dist, dist, Physics.AllLayers, QueryTriggerInteraction.Ignore)) {
                        if (h.collider == null) continue;
                        if (h.collider.GetComponentInParent<PlayerRemote>() != null) continue;
                        if (h.collider.GetComponentInParent<SoldierController>() != null) continue;
                        if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
                        if (any < 0 || h.distance < any) { any = h.distance; first = h.collider; }
                        if (h.collider.gameObject.layer != 2 && (nearest < 0 || h.distance < nearest)) { nearest = h.distance; firstAny = h.collider; }
                    }
                    sb.Append(any.ToString("0.00", ics)).Append(' ').Append(nearest.ToString("0.00", ics));
                    foreach (Collider col in new[] { first, firstAny }) {
                        if (col == null) { sb.Append(" -"); continue; }
                        Bounds b = col.bounds;
                        sb.Append(' ').Append(col.gameObject.name.Replace(' ', '_')).Append('|').Append(col.GetType().Name).Append("|L").Append(col.gameObject.layer).Append('|')
                            .Append(b.center.x.ToString("0.0", ics)).Append(',').Append(b.center.y.ToString("0.0", ics)).Append(',').Append(b.center.z.ToString("0.0", ics)).Append('|')
                            .Append(b.size.x.ToString("0.0", ics)).Append(',').Append(b.size.y.ToString("0.0", ics)).Append(',').Append(b.size.z.ToString("0.0", ics));
                    }
                    sb.Append('\n');
                    count++;
                }
                File.WriteAllText(rays2 + ".client", sb.ToString());
                Debug.Log("[botcam] raytest2 " + count + " rays");
            } catch (Exception e) { Debug.Log("[botcam] raytest2 failed: " + e); }
        }

        if (now - battleAt > 6 + sec) {
            done = true;
            Debug.Log("[botcam] done, " + n + " frames");
            Application.Quit();
            return;
        }
        if (now < nextShot) return;
        nextShot = now + step;
        n++;
        string tag = target != null ? target.Name : "none";
        Application.CaptureScreenshot(Path.Combine(dir, scene + "-" + n.ToString("000") + ".png"));
        if (n % 10 == 1) Debug.Log("[botcam] frame " + n + " on " + tag);

        // the target's position, its distance to the nearest other body and its state
        if (target != null) {
            try {
                Vector3 tp = target.transform.position;
                float nb = -1;
                foreach (PlayerRemote r in FindObjectsOfType<PlayerRemote>()) {
                    if (r == target || !r.gameObject.activeInHierarchy) continue;
                    if (!Mine(r) && !Moved(r)) continue;
                    float d = (r.transform.position - tp).magnitude;
                    if (nb < 0 || d < nb) nb = d;
                }
                string path = Path.Combine(dir, "track.csv");
                File.AppendAllText(path,
                    n + "," + (target.GetInstanceID() & 4095) + "," +
                    tp.x.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                    tp.y.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                    tp.z.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                    target.transform.eulerAngles.y.ToString("0", CultureInfo.InvariantCulture) + "," +
                    nb.ToString("0.0", CultureInfo.InvariantCulture) + "," +
                    (target.Reload ? 1 : 0) + "," +
                    (target.Fire ? 1 : 0) + "," +
                    (target.Aim ? 1 : 0) + "," +
                    target.currentWeapon + "\n");
            } catch { }
        }
    }

    readonly Dictionary<int, Vector3> htPrev = new Dictionary<int, Vector3>();
    float htNext;
    int htN, htMesh;
    void HeadTest(float t) {
        if (RecoveryBootstrap.Argument("-local-headtest", "") == "" || t < htNext) return;
        htNext = t + 0.05f;
        Camera cam = Camera.main;
        if (cam == null) return;
        CultureInfo ic = CultureInfo.InvariantCulture;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (PlayerRemote pr in FindObjectsOfType<PlayerRemote>()) {
            if (pr == null || !pr.gameObject.activeInHierarchy || Mine(pr) || !Drawn(pr)) continue;
            Collider head = null;
            foreach (Collider c in pr.GetComponentsInChildren<Collider>())
                if (c.gameObject.name == "Bip01 Head") { head = c; break; }
            if (head == null) { if (htN++ < 5) Debug.Log("[headtest] no head collider on " + pr.gameObject.name); continue; }
            bool bound = false;
            Transform boundTo = null;
            foreach (SkinnedMeshRenderer smr in pr.GetComponentsInChildren<SkinnedMeshRenderer>()) {
                if (!smr.enabled) continue;
                foreach (Transform b in smr.bones) {
                    if (b == null || b.name != "Bip01 Head") continue;
                    boundTo = b;
                    if (b == head.transform) bound = true;
                }
            }
            Vector3 hc = head.bounds.center;
            Vector3 bp = boundTo != null ? boundTo.position : hc;
            int id = pr.GetInstanceID() & 4095;
            Vector3 pos = pr.transform.position, vel, prev;
            if (htPrev.TryGetValue(id, out prev)) vel = (pos - prev) / 0.1f; else vel = Vector3.zero;
            htPrev[id] = pos;
            Vector3 toc = cam.transform.position - pos; toc.y = 0;
            float range = (hc - cam.transform.position).magnitude;
            Vector3 fwd = toc.sqrMagnitude > 0.01f ? toc.normalized : Vector3.forward;
            vel.y = 0;
            float along = Vector3.Dot(vel, fwd), side = (vel - fwd * along).magnitude;
            // where the skin actually is, from the head bone's vertices
            string skin = "-";
            if (htMesh < 400 && RecoveryBootstrap.Argument("-local-headtest", "") == "mesh") {
                foreach (SkinnedMeshRenderer smr in pr.GetComponentsInChildren<SkinnedMeshRenderer>()) {
                    if (!smr.enabled || smr.sharedMesh == null) continue;
                    int bi = -1;
                    for (int i = 0; i < smr.bones.Length; i++) if (smr.bones[i] != null && smr.bones[i].name == "Bip01 Head") bi = i;
                    if (bi < 0) continue;
                    Mesh m = new Mesh();
                    smr.BakeMesh(m);
                    Vector3[] vs = m.vertices;
                    BoneWeight[] ws = smr.sharedMesh.boneWeights;
                    if (ws.Length != vs.Length) { UnityEngine.Object.Destroy(m); continue; }
                    Vector3 lo = Vector3.one * 1e9f, hi = -Vector3.one * 1e9f;
                    int cnt = 0, inl = 0;
                    Bounds hb = head.bounds;
                    Matrix4x4 M = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                    for (int i = 0; i < vs.Length; i++) {
                        if (ws[i].boneIndex0 != bi || ws[i].weight0 < 0.6f) continue;
                        Vector3 w = M.MultiplyPoint3x4(vs[i]);
                        lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w); cnt++;
                        if (hb.Contains(w)) inl++;
                    }
                    UnityEngine.Object.Destroy(m);
                    if (cnt == 0) continue;
                    htMesh++;
                    Vector3 c = (lo + hi) * 0.5f, s = hi - lo;
                    skin = "mesh " + cnt + " in " + (100 * inl / cnt) + "% dc " + (c - hb.center).magnitude.ToString("0.00", ic)
                        + " msz " + s.x.ToString("0.0", ic) + "x" + s.y.ToString("0.0", ic) + "x" + s.z.ToString("0.0", ic)
                        + " hsz " + hb.size.x.ToString("0.0", ic) + "x" + hb.size.y.ToString("0.0", ic) + "x" + hb.size.z.ToString("0.0", ic);
                    break;
                }
            }
            Vector3 aim = (hc - cam.transform.position).normalized;
            string hit = "none";
            RaycastHit rh;
            if (Physics.Raycast(cam.transform.position, aim, out rh, range + 5f, ~((1 << 2) | (1 << 8) | (1 << 9)), QueryTriggerInteraction.Ignore))
                hit = rh.collider == head ? "head" : rh.collider.transform.IsChildOf(pr.transform) ? "him:" + rh.collider.gameObject.name.Replace(' ', '_') : "other:" + rh.collider.gameObject.name.Replace(' ', '_');
            sb.Append(t.ToString("0.00", ic)).Append(',').Append(id).Append(',')
              .Append(range.ToString("0.0", ic)).Append(',').Append(vel.magnitude.ToString("0.0", ic)).Append(',')
              .Append(along.ToString("0.0", ic)).Append(',').Append(side.ToString("0.0", ic)).Append(',')
              .Append(bound ? 1 : 0).Append(',').Append((hc - bp).magnitude.ToString("0.000", ic)).Append(',').Append(hit).Append(',').Append(skin).Append(',')
              .Append(pr.GetComponent<CombatPlayer>() != null ? pr.GetComponent<CombatPlayer>().playerID : -1).Append(',')
              .Append(pos.x.ToString("0.00", ic)).Append(',').Append(pos.z.ToString("0.00", ic)).Append(',')
              .Append((Time.unscaledDeltaTime * 1000f).ToString("0", ic)).Append('\n');
        }
        if (sb.Length > 0) File.AppendAllText(Path.Combine(dir, "headtest.csv"), sb.ToString());
    }

    readonly Dictionary<PlayerRemote, float[]> gpY = new Dictionary<PlayerRemote, float[]>();
    int gpN, gpSunk, gpFloat, gpStairs;
    float gpAt, gpWorst;
    // How high each body stands above the nearest floor under it: counts sunk and
    // floating samples and films the target when it climbs or drops about a step
    void GroundProbe(PlayerRemote[] all, float t) {
        foreach (PlayerRemote r in all) {
            if (r == null || !r.gameObject.activeInHierarchy) continue;
            Vector3 p = r.transform.position;
            float floor = float.NaN;
            float near = 1e9f;
            foreach (RaycastHit h in Physics.RaycastAll(p + Vector3.up * 2f, Vector3.down, 8f)) {
                if (h.collider == null || h.collider.isTrigger) continue;
                if (h.collider.GetComponentInParent<PlayerRemote>() != null) continue;
                if (h.collider.GetComponentInParent<SoldierController>() != null) continue;
                if (h.distance < near) { near = h.distance; floor = h.point.y; }
            }
            if (float.IsNaN(floor)) continue;
            float above = p.y - floor + 0.05f;
            gpN++;
            if (above < -0.3f) { gpSunk++; if (-above > gpWorst) gpWorst = -above; }
            else if (above > 0.3f && above < 2.5f) gpFloat++;
            float[] s;
            if (!gpY.TryGetValue(r, out s)) gpY[r] = s = new float[] { p.y, t };
            if (t - s[1] >= 0.5f) {
                // the target rose or fell by about a step within half a second and
                // stands on the floor: a stair
                if (r == target &&
                    Mathf.Abs(p.y - s[0]) > 0.4f && Mathf.Abs(p.y - s[0]) < 3.0f &&
                    Mathf.Abs(above) < 0.3f && gpStairs < 3 && dir != "") {
                    gpStairs++;
                    Application.CaptureScreenshot(Path.Combine(dir, scene + "-stairs-" + gpStairs + ".png"));
                    Debug.Log("[botcam] stairs frame " + gpStairs + " " + r.Name +
                        " y " + s[0].ToString("0.00") + " -> " + p.y.ToString("0.00") +
                        " over the collider " + above.ToString("0.00"));
                }
                s[0] = p.y; s[1] = t;
            }
        }
        if (t > gpAt) {
            gpAt = t + 10;
            Debug.Log("[botcam] ground: samples " + gpN + " sunk>0.3 " + gpSunk + " float>0.3 " + gpFloat + " worst sunk " + gpWorst.ToString("0.00") + " stairs frames " + gpStairs);
        }
    }

    void LateUpdate() {
        if (done || battleAt < 0 || !Battle(scene)) return;
        float now = Time.realtimeSinceStartup;
        HeadTest(now);
        PlayerRemote[] all0 = FindObjectsOfType<PlayerRemote>();
        foreach (PlayerRemote r0 in all0) if (r0 != null) Moved(r0);
        GroundProbe(all0, now);
        if (!listed && now - battleAt > 8) {
            listed = true;
            foreach (SoldierController sc in FindObjectsOfType<SoldierController>())
                Debug.Log("[botcam] soldier " + sc.gameObject.name + " root " + sc.transform.root.name +
                    " pos " + sc.transform.position + " remote=" + (sc.GetComponentInParent<PlayerRemote>() != null) +
                    " local=" + (sc.GetComponentInParent<PlayerLocal>() != null) + " fire=" + sc.fire);
            foreach (PlayerRemote r in all0)
                Debug.Log("[botcam] remote " + r.gameObject.name + " name='" + r.Name + "' pos " + r.transform.position + " active=" + r.gameObject.activeInHierarchy);
        }
        // pick a moving bot, preferring the one closest to another body; look again
        // when the current one stops being shown or its time is up
        if (!Shown(target) || now >= switchAt) {
            PlayerRemote near = null;
            float nd = 1e9f;
            foreach (PlayerRemote c in all0) {
                if (!Shown(c) || c == target) continue;
                foreach (PlayerRemote o in all0)
                    if (o == c || o == null || !o.gameObject.activeInHierarchy || (!Mine(o) && !Moved(o))) continue;
                    else { float d = (o.transform.position - c.transform.position).magnitude; if (d < nd) { nd = d; near = c; } }
            }
            if (near == null && Shown(target)) near = target;
            if (near == null) foreach (PlayerRemote c in all0) if (Shown(c)) { near = c; break; }
            if (near != target) { target = near; Debug.Log("[botcam] follow " + (target != null ? target.Name : "none")); }
            switchAt = now + (near != null ? 8 : 0.5f);
            // nobody to film: say how many remote bodies the scene holds and how they read,
            // so an empty run can be told from a filtering mistake
            if (near == null && now > diagAt) {
                diagAt = now + 3;
                int remotes = 0, mine = 0, moving = 0;
                foreach (PlayerRemote c in all0) {
                    if (c == null || !c.gameObject.activeInHierarchy) continue;
                    remotes++;
                    if (Mine(c)) mine++; else if (Moved(c)) moving++;
                }
                Debug.Log("[botcam] no bot: remotes " + remotes + " mine " + mine + " moving " + moving);
            }
        }
        if (target == null) return;
        if (RecoveryBootstrap.Flag("-local-botcam-self")) return;
        if (cam == null) {
            GameObject g = new GameObject("CCBotCam");
            cam = g.AddComponent<Camera>();
            cam.depth = 100;
            cam.fieldOfView = 65;
            cam.nearClipPlane = 0.2f;
            cam.farClipPlane = 2000;
        }
        Transform t = target.transform;
        Vector3 fwd = t.forward;
        fwd.y = 0;
        if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
        fwd.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, fwd);
        Vector3 head = t.position + Vector3.up * 4.5f;
        Vector3 want = t.position + Vector3.up * 6.5f - fwd * 8 + side * 1.5f;
        // pull the camera in front of any wall between it and the target, so the
        // footage shows the fight and not the inside of a model
        Vector3 dir = want - head;
        float full = dir.magnitude;
        float keep = full;
        foreach (RaycastHit h in Physics.RaycastAll(head, dir / full, full)) {
            if (h.collider == null || h.collider.transform.IsChildOf(t)) continue;
            if (h.collider.isTrigger && h.collider.GetComponentInParent<PlayerRemote>() == null) continue;
            if (h.distance < keep) keep = h.distance;
        }
        cam.transform.position = head + (dir / full) * Mathf.Max(0.8f, keep - 0.6f);
        cam.transform.LookAt(t.position + Vector3.up * 3f + fwd * 6f);
        bool dead = false;
        try {
            GameHUD.a state = GameHUD.Instance.PlayerState;
            dead = state == GameHUD.a.Kill || state == GameHUD.a.Dead;
        } catch { }
        cam.enabled = !dead;
        deadView = dead;
    }

    // outline each head collider on screen
    void OnGUI() {
        if (!done && RecoveryBootstrap.Argument("-local-headtest", "") != "") {
            Camera cam = (this.cam != null && this.cam.enabled) ? this.cam : Camera.main;
            if (cam != null) foreach (PlayerRemote r in FindObjectsOfType<PlayerRemote>()) {
                if (r == null || !r.gameObject.activeInHierarchy || Mine(r)) continue;
                foreach (Collider c in r.GetComponentsInChildren<Collider>()) {
                    if (c.gameObject.name != "Bip01 Head") continue;
                    Bounds b = c.bounds;
                    float mnx = 1e9f, mny = 1e9f, mxx = -1e9f, mxy = -1e9f;
                    bool vis = true;
                    for (int k = 0; k < 8; k++) {
                        Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                        Vector3 s = cam.WorldToScreenPoint(p);
                        if (s.z < 0) vis = false;
                        mnx = Mathf.Min(mnx, s.x); mxx = Mathf.Max(mxx, s.x);
                        mny = Mathf.Min(mny, Screen.height - s.y); mxy = Mathf.Max(mxy, Screen.height - s.y);
                    }
                    if (!vis) continue;
                    Color o = GUI.color;
                    GUI.color = Color.red;
                    GUI.DrawTexture(new Rect(mnx, mny, mxx - mnx, 2f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(mnx, mxy, mxx - mnx, 2f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(mnx, mny, 2f, mxy - mny), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(mxx, mny, 2f, mxy - mny), Texture2D.whiteTexture);
                    GUI.color = o;
                }
            }
        }
        if (done || target == null || cam == null) return;
        if (cap == null) {
            cap = new GUIStyle();
            cap.fontSize = 18;
            cap.fontStyle = FontStyle.Bold;
            cap.normal.textColor = Color.yellow;
            cap.font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
        }
        GUI.Label(new Rect(20, Screen.height - 40, 900, 30),
            (deadView ? "экран игрока после смерти" : "камера за ботом №" + (target.GetInstanceID() & 4095)) + "   кадр " + n, cap);
    }

    bool rayDone;
}

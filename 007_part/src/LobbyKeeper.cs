using System;
using System.IO;
using System.Reflection;
using UnityEngine;

// keeps the start screen logged on to the battle server.
// This tries again quietly in the background, does nothing while a match
// is being restored, and when the screen had been lost, also shows the
// battles again afterwards.
public static class LobbyKeeper {
    /********** film mode **********
     * when the launch asked for -local-film <dir>, the screen is saved as
     * png now and then, while that <dir>/on file exists. It is off when
     * the flag is missing.
     */
    static string filmDir; static bool filmLooked, filmOn;
    static float filmNext, filmCheck; static int filmN;

    public static void Film() {
        if (!filmLooked) { filmLooked = true; filmDir = RecoveryBootstrap.Argument("-local-film", ""); }
        if (string.IsNullOrEmpty(filmDir)) return;
        float now = Time.realtimeSinceStartup;
        if (now >= filmCheck) {
            filmCheck = now + 0.5f;
            try { filmOn = File.Exists(Path.Combine(filmDir, "on")); } catch { filmOn = false; }
        }
        // film only while that <dir>/on file exists
        if (!filmOn || now < filmNext) return;
        filmNext = now + 0.1f;    // 10 per second
        filmN++;
        Application.CaptureScreenshot(Path.Combine(filmDir, "f" + filmN.ToString("0000") + "-"
            + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ".png"));
    }

    static float lostAt = -1f;     // when we lost the battle server
    static float nextTry, listAt = -1f;
    static int tries;
    static bool seenUp;

    // the last connection target, so that a reconnect goes back the same
    // way the client joined
    static ku last;

    public static void Tick(string scene) {
        if (scene != "MainMenu") { seenUp = false; lostAt = -1f; tries = 0; listAt = -1f; return; }
        MainNetworkController mnc = MainNetworkController.Instance;
        if (mnc == null || (UnityEngine.Object)mnc == null) return;
        js conn = js.Connection;
        if (conn == null) return;

        float now = Time.realtimeSinceStartup;
        if (conn.Connected) {
            int n = 0;
            try { n = mnc.RoomList.Count; } catch { }
            if (n == 0) {
                // logged on, but no battles listed
                if (lostAt >= 0 && now - lostAt > 30f) {
                    if (tries >= 3) {
                        Debug.Log("[lobby] connected but no battle list, giving up");
                        seenUp = false;
                    }
                    lostAt = -1f; tries = 0;
                }
                return;
            }
            if (kx.crj != null) last = kx.crj;
            if (lostAt >= 0) {
                Debug.Log("[lobby] back after " + (now - lostAt).ToString("0.0") + " s, "
                          + tries + " tries, " + n + " battles");
                listAt = now + 1.5f;   // let the flood in the first second pass
            }
            seenUp = true; lostAt = -1f; tries = 0;
            if (listAt > 0 && now >= listAt) {
                listAt = -1f;
                try { mnc.UpdateRoomList(); } catch { }
            }
            return;
        }
        // not connected
        if (!seenUp) return;             // the first login has not come through yet
        if (ResumeBusy()) return;        // Resume is just now bringing us back
        ku c = kx.crj != null ? kx.crj : last;
        if (c == null) return;

        if (lostAt < 0) {
            lostAt = now;                // first catch of it: a little grace window
            nextTry = now + 3f;
            Debug.Log("[lobby] lost in the menu, quiet reconnect in 3 s");
            return;
        }
        if (now < nextTry) return;
        if (now - lostAt > 120f) {       // two minutes without luck
            Debug.Log("[lobby] not back in 120 s, " + tries + " tries - left to the player");
            seenUp = false; lostAt = -1f; tries = 0; return;
        }
        tries++;
        nextTry = now + (now - lostAt < 60f ? 7f : 15f);   // a little longer later on
        Debug.Log("[lobby] reconnect try " + tries + " to " + c.Host);
        kx.Connect(c);
    }

    // true while Resume is busy; the reconnect waits for it
    static FieldInfo resumeState; static bool resumeLooked;
    static bool ResumeBusy() {
        if (!resumeLooked) {
            resumeLooked = true;
            try {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                    Type t = a.GetType("CCNetcodeRuntime.Resume", false);
                    if (t == null) continue;
                    resumeState = t.GetField("_state", BindingFlags.Static | BindingFlags.NonPublic
                        | BindingFlags.Public);
                    break;
                }
            } catch { }
            Debug.Log("[lobby] keeper on" + (resumeState == null ? " (Resume state not found)" : ""));
        }
        if (resumeState == null) return false;
        try { return Convert.ToInt32(resumeState.GetValue(null)) != 0; }
        catch { return false; }
    }
}

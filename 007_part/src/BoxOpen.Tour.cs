using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// QA tour (-local-box-test grey,blue,...): each listed tier is opened in turn as a made-up box
// through the normal sequence, the moment of its burst is logged beside the timeline's, and
// at the end the clicks made while a box was open and those that leaked past it are counted.
public partial class BoxOpen {
    IEnumerator Tour(string tiers) {
        if (FindObjectOfType<BoxLeakProbe>() == null) gameObject.AddComponent<BoxLeakProbe>();
        Prefetch();
        int n = 0;
        foreach (string part in tiers.Split(',')) {
            string t = part.Trim();
            if (Array.IndexOf(Tiers, t) < 0) { Debug.Log("[box] qa: no tier " + t); continue; }
            Dictionary<string, object> b = new Dictionary<string, object>();
            b["id"] = "qa-" + (++n); b["t"] = t; b["kb"] = 100.0 * n; b["xp"] = 25.0 * n;
            queue.Add(b);
            while (cur != b) yield return null;
            float start = Time.realtimeSinceStartup;
            while (cur == b && !burst) yield return null;
            Debug.Log("[box] qa " + t + ": burst at " + (Time.realtimeSinceStartup - start).ToString("0.00")
                + " s, glow ends " + TGlowEndFor(t).ToString("0.00") + " s, burst due " + TBurstFor(t).ToString("0.00") + " s");
            while (cur == b && Time.realtimeSinceStartup - t0 < TDone() + 1.5f) yield return null;
            if (cur == b) cur = null;   // a made-up box is not reported as seen
        }
        Debug.Log("[box] qa done: " + QaClicks + " clicks, " + BoxLeakProbe.Leaks + " leaked, " + BoxLeakProbe.UsedSeen + " used");
    }
}

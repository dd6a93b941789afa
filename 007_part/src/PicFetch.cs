using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// pictures fetched one at a time in the background and written to disk.
public class PicFetch : MonoBehaviour {
    static readonly Queue<string[]> q = new Queue<string[]>();
    static readonly HashSet<string> asked = new HashSet<string>();
    static PicFetch inst;
    static bool busy;

    public static void Want(string url, string file) {
        if (!asked.Add(file)) return;   // one download per file
        q.Enqueue(new string[] { url, file });
        if (inst == null) {
            try {
                GameObject go = new GameObject("CCPicFetch");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<PicFetch>();
            } catch { }
        }
    }

    void Update() {
        if (busy || q.Count == 0) return;
        StartCoroutine(Fetch(q.Dequeue()));
    }

    IEnumerator Fetch(string[] job) {
        busy = true;
        string url = job[0], fn = job[1];
        string tmp = fn + ".part";
        List<byte> got = new List<byte>();
        int total = -1, pos = 0, tries = 0;

        // several small ranged reads instead of one download for the
        // whole thing; each answer says how big the file is
        bool done = false;
        // who is asking, for anyone who wants to count it on the server
        string ver = RecoveryBootstrap.LocalVersion(); if (ver == "") ver = "dev";
        while (!done) {
            Dictionary<string, string> h = new Dictionary<string, string>();
            h["Range"] = "bytes=" + pos + "-" + (pos + 8191);
            h["X-Client-Ver"] = ver;
            WWW www = null;
            try { www = new WWW(url, null, h); } catch { break; }
            // never wait more than 6 s on one part
            float lim = Time.realtimeSinceStartup + 6f;
            while (!www.isDone && Time.realtimeSinceStartup < lim) yield return null;
            if (www.isDone && string.IsNullOrEmpty(www.error)) {
                byte[] blob = www.bytes;
                string cr = null;
                try {
                    if (www.responseHeaders != null)
                        foreach (KeyValuePair<string, string> kv in www.responseHeaders)
                            if (string.Equals(kv.Key, "Content-Range",
                                              StringComparison.OrdinalIgnoreCase)) cr = kv.Value;
                } catch { }
                www.Dispose();
                tries = 0;
                if (blob == null || blob.Length == 0) break;
                int tt;
                if (cr == null) {
                    // the server does not answer ranges; it sent the
                    // whole thing
                    got.Clear(); got.AddRange(blob);
                    done = true;
                    break;
                }
                int slash = cr.LastIndexOf('/');
                if (slash > 0 && int.TryParse(cr.Substring(slash + 1), out tt)) total = tt;
                else total = pos + blob.Length;  // the answer did not say
                got.AddRange(blob);
                pos += blob.Length;
                if (pos >= total) { done = true; break; }
            } else {
                try { www.Dispose(); } catch { }
                if (++tries > 1) break;
                // ask for the same part once more right away
            }
        }
        if (done && got.Count > 0) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(fn));
                File.WriteAllBytes(tmp, got.ToArray());
                if (File.Exists(fn)) File.Delete(fn);
                File.Move(tmp, fn);
                Debug.Log("[pics] cached " + Path.GetFileName(fn) + " " + got.Count + " B");
            } catch (Exception e) { Debug.Log("[pics] " + e.Message); }
        } else Debug.Log("[pics] " + Path.GetFileName(fn) + ": not now (the light copy stays)");
        busy = false;
    }
}

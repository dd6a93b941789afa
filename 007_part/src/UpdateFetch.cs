using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using System.Security.Cryptography;
using System.Threading;

// Keeps the game itself up to date. Every start it asks the update site whether
// a newer game installer is there, fetches it into the update folder, and the
// next start installs it. A failure never stops a player: no internet, no
// update fetched this time, next start will try again.
public class UpdateFetch : MonoBehaviour
{
    static string Num(string js, string k)
    {
        var m = Regex.Match(js ?? "", "\"" + k + "\"\\s*:\\s*(\\d+)");
        return m.Success ? m.Groups[1].Value : "";
    }

    // done is the thread's mailbox: it is set at the very end, so once it
    // shows up the hash of the file is complete.
    class Hb
    {
        public string part, got;
        public bool done;
        public void Run(object o)
        {
            try { using (var fs = File.OpenRead(part)) got = BitConverter.ToString(SHA256.Create().ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
            catch { }
            done = true;
        }
    }

    private const long Chunk = 8L << 20;

    IEnumerator Start()
    {
        var hb = new Hb();
        // A batch run waits one second, a normal start gives the game twenty
        // seconds before the check.
        yield return new WaitForSeconds(RecoveryBootstrap.Flag("-batchmode") ? 1f : 20f);
        string local = RecoveryBootstrap.LocalVersion();
        string site = RecoveryBootstrap.UpdateSite();
        var w = new WWW(site + "/files/version.json?t=" + DateTime.UtcNow.Ticks);
        float t0 = Time.realtimeSinceStartup;
        while (!w.isDone && Time.realtimeSinceStartup - t0 < 30f) yield return null;
        if (!w.isDone || !string.IsNullOrEmpty(w.error))
        {
            Debug.Log("[ContraRecovery] update check skipped: " + (w.isDone ? w.error : "no answer in 30 s"));
            w.Dispose();
            yield break;
        }
        var js = w.text; w.Dispose();
        string ver = RecoveryBootstrap.JsonField0(js, "version");
        string ins = RecoveryBootstrap.JsonField0(js, "installer");
        string sha = RecoveryBootstrap.JsonField0(js, "installerSha256").ToLowerInvariant();
        long size = 0; long.TryParse(Num(js, "installerSize"), out size);
        if (ver == "" || ver == local || ins == "" || sha.Length != 64 || size <= 0)
        {
            Debug.Log("[ContraRecovery] update: up to date (" + local + ")");
            yield break;
        }

        string dir = RecoveryBootstrap.UpdateDir0();
        string inst = Path.Combine(dir, "ContraCity-" + ver + ".exe");
        string ready = Path.Combine(dir, "ready.txt");
        string part = inst + ".part";
        hb.part = part;
        try
        {
            Directory.CreateDirectory(dir);
            if (File.Exists(ready) && File.ReadAllText(ready).StartsWith(ver + "\n") && File.Exists(inst)) yield break;
            foreach (var f in Directory.GetFiles(dir, "ContraCity-*"))
                if (f != inst && f != part) { try { File.Delete(f); } catch { } }
        }
        catch (Exception e) { Debug.Log("[ContraRecovery] update skipped: " + e.Message); yield break; }

        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have > size) { File.Delete(part); have = 0; }
        string url = site + "/" + ins.TrimStart('/');

        // The mirror address comes from version.json itself, and it is used
        // only while that file still names the version being offered.
        var mir = RecoveryBootstrap.JsonField0(js, "mirror");
        var mirVer = RecoveryBootstrap.JsonField0(js, "mirrorVersion");
        if (mir.StartsWith("https://disk.yandex.ru/") && mirVer == ver)
        {
            var md = new WWW("https://cloud-api.yandex.net/v1/disk/public/resources/download?public_key="
                + Uri.EscapeDataString(mir));
            float m0 = Time.realtimeSinceStartup;
            while (!md.isDone && Time.realtimeSinceStartup - m0 < 30f) yield return null;
            string direct = (md.isDone && string.IsNullOrEmpty(md.error))
                ? RecoveryBootstrap.JsonField0(md.text, "href").Replace("\\/", "/") : "";
            md.Dispose();
            if (direct.StartsWith("https://")) { url = direct; Debug.Log("[ContraRecovery] update: from the Russian mirror (Yandex Disk)"); }
        }

        Debug.Log("[ContraRecovery] update " + local + " -> " + ver + ": downloading " + (size >> 20) + " MB"
            + (have > 0 ? " from " + (have >> 20) + " MB" : ""));

        // Pieces get smaller after a refusal, and come back up after a run of
        // good ones. A piece shorter than asked for counts as a refusal.
        long[] pieces = { Chunk, 1L << 20, 1L << 16, 1L << 13 };
        int level = 0, good = 0, fails = 0, floor = 0;
        while (have < size)
        {
            long chunk = pieces[level];
            long hi = Math.Min(size, have + chunk) - 1;
            var h = new Dictionary<string, string>();
            h["Range"] = "bytes=" + have + "-" + hi;
            var dl = new WWW(url, null, h);
            float ct0 = Time.realtimeSinceStartup;
            // Pieces of a megabyte or more get two minutes, smaller ones
            // twenty seconds.
            float patience = chunk >= (1L << 20) ? 120f : 20f;
            while (!dl.isDone && Time.realtimeSinceStartup - ct0 < patience) yield return null;
            byte[] got = null;
            string fail = !dl.isDone ? "no answer in " + (int)patience + " s" : dl.error;
            if (string.IsNullOrEmpty(fail))
            {
                got = dl.bytes;
                if (got == null || got.Length != hi - have + 1)
                    fail = "got " + (got == null ? 0 : got.Length) + " bytes for " + (hi - have + 1);
            }
            dl.Dispose();
            if (!string.IsNullOrEmpty(fail))
            {
                fails++; good = 0;
                if (level < pieces.Length - 1) level++;
                if (level > floor) floor = level;
                if (fails == 1 || fails % 10 == 0)
                    Debug.Log("[ContraRecovery] update at " + (have >> 20) + " MB: " + fail
                        + " - piece now " + (pieces[level] >> 10) + " KB");
                if (fails >= 40) { Debug.Log("[ContraRecovery] update paused at " + (have >> 20) + " MB after 40 failures"); yield break; }
                if (fails == 8 && url != site + "/" + ins.TrimStart('/'))
                {
                    url = site + "/" + ins.TrimStart('/');
                    Debug.Log("[ContraRecovery] update: the mirror fails, our server now");
                }
                yield return new WaitForSeconds(1f); continue;
            }
            try { using (var f = new FileStream(part, FileMode.Append, FileAccess.Write)) f.Write(got, 0, got.Length); }
            catch (Exception e) { Debug.Log("[ContraRecovery] update paused: " + e.Message); yield break; }
            have += got.Length; fails = 0;
            // Eight clean answers in a row bring a bigger piece back, but
            // never bigger than the smallest size that has failed.
            if (++good >= 8 && level > floor) { level--; good = 0; }
        }

        // The whole-file checksum runs on a thread of its own so the game
        // does not stall; this loop finishes the work when the hash lands in
        // the mailbox.
        hb.got = null; hb.done = false;
        System.Threading.ThreadPool.QueueUserWorkItem(hb.Run);
        while (!hb.done) yield return null;
        if (hb.got != sha)
        {
            try { File.Delete(part); } catch { }
            Debug.Log("[ContraRecovery] update: bad checksum, dropped");
            yield break;
        }
        try
        {
            if (File.Exists(inst)) File.Delete(inst);
            File.Move(part, inst);
            File.WriteAllText(ready, ver + "\n" + inst);
            Debug.Log("[ContraRecovery] update " + ver + " downloaded, installs at the next start");
        }
        catch (Exception e) { Debug.Log("[ContraRecovery] update skipped: " + e.Message); }
    }
}

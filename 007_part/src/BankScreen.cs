using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The in-game bank. RecoveryBootstrap adds it at the start and opens it for the bank (tab 1) and
/// for the cases (tab 0). The screen itself is the bank part's offscreen overlay
/// (CCGameUiRuntime.OffscreenOverlay.ShowBank); where the overlay can't show, the cases are this
/// screen's own page: the web server's cases, opened for КБ, CaseReel's strip and card, the prize
/// taken or sold. Show says whether it opened, so that the caller sends the player to the site when
/// it did not.
/// </summary>
public class BankScreen : MonoBehaviour
{
    public static BankScreen Inst;

    bool cases, busy;
    string note;
    WWW list;
    readonly List<Dictionary<string, object>> shelf = new List<Dictionary<string, object>>();
    string roll;
    AudioSource audio;

    void Awake() { Inst = this; }

    void OnDestroy() { if (Inst == this) Inst = null; }

    public static bool Show(int tab)
    {
        if (Inst == null) return false;
        Type overlay = CCNetcodeRuntime.Game.Foreign("CCGameUiRuntime.OffscreenOverlay", "CCBanNotice.Runtime");
        if (overlay != null && (bool)overlay.GetMethod("ShowBank", new Type[] { typeof(string) }).Invoke(null, new object[] { tab == 1 ? "bank" : "cases" })) return true;
        if (tab != 0) return false;
        Inst.cases = true;
        CaseReel.Prefetch();
        if (Inst.list == null && Inst.shelf.Count == 0) Inst.list = new WWW(Api("/api/cases", ""));
        return true;
    }

    static string Api(string path, string query)
    {
        return RecoveryBootstrap.Argument("-local-api", "http://127.0.0.1:18090") + path + "?ccid=" + Uri.EscapeDataString(ie.ccid ?? "") + query;
    }

    void Update()
    {
        if (!cases) return;
        CaseReel.Tick();
        if (list != null && list.isDone)
        {
            Dictionary<string, object> d = string.IsNullOrEmpty(list.error) ? Json.Parse(list.text) as Dictionary<string, object> : null;
            List<object> items = d != null && d.ContainsKey("items") ? d["items"] as List<object> : null;
            if (items != null) foreach (object o in items) if (o is Dictionary<string, object>) shelf.Add((Dictionary<string, object>)o);
            if (items == null) note = "Кейсы не загрузились.";
            list = null;
        }
    }

    // An economy operation through the game's requests; the answer comes back parsed (null when it failed).
    void Operation(string path, string query, Action<Dictionary<string, object>> done)
    {
        busy = true;
        x request = new x(Api(path, "&operation_id=" + Guid.NewGuid().ToString("N") + query));
        request.OnComplete += delegate(object body, x r) { busy = false; done(Json.Parse(body as string) as Dictionary<string, object>); };
        request.OnFail += delegate(object error, x r) { busy = false; done(null); };
        Ajax.Request(request);
    }

    void Open(Dictionary<string, object> c)
    {
        string id = Convert.ToString(c["id"]);
        Operation("/api/game/economy/case/open", "&case_id=" + Uri.EscapeDataString(id) + "&quantity=1&currency=kb", delegate(Dictionary<string, object> a)
        {
            if (a == null || !true.Equals(a["result"])) { note = "Кейс не открылся" + (a != null && a.ContainsKey("error") ? ": " + a["error"] : "."); return; }
            int kb = Convert.ToInt32(a["prize_kb"]);
            string rarity = "common";
            List<object> rewards = c["items"] as List<object>;
            foreach (object o in rewards) { Dictionary<string, object> p = o as Dictionary<string, object>; if (p != null && Convert.ToString(p["name"]) == kb + " КБ" && p.ContainsKey("rarity")) rarity = Convert.ToString(p["rarity"]); }
            List<object> tiles = new List<object>();
            foreach (object o in rewards) { Dictionary<string, object> p = (Dictionary<string, object>)o; tiles.Add(new Dictionary<string, object> { { "title", p["name"] }, { "rarity", p.ContainsKey("rarity") ? p["rarity"] : "common" }, { "chance", p.ContainsKey("chance") ? p["chance"] : 0 }, { "kind", p["kind"] } }); }
            roll = Convert.ToString(a["roll_id"]);
            note = null;
            CaseReel.Begin(id, tiles, kb + " КБ", rarity, "kb", true, Math.Max(1, kb / 200), false);
        });
    }

    void OnGUI()
    {
        if (!cases) return;
        Rect win = new Rect(Screen.width / 2f - 320f, Screen.height / 2f - 230f, 640f, 460f);
        GUI.Box(win, "Кейсы");
        if (CaseReel.Busy)
        {
            if (audio == null) audio = gameObject.AddComponent<AudioSource>();
            CaseReel.Draw(new Rect(win.x + 10f, win.y + 40f, win.width - 20f, 140f), audio);
            string act = CaseReel.DrawCard(win, busy);
            if (act == "close") CaseReel.CloseCard();
            else if ((act == "take" || act == "sell") && roll != null)
                Operation("/api/game/economy/case/resolve", "&roll_id=" + Uri.EscapeDataString(roll) + "&action=" + act, delegate(Dictionary<string, object> a)
                {
                    bool ok = a != null && true.Equals(a["result"]);
                    if (ok) roll = null;
                    CaseReel.CardNote(ok ? (act == "take" ? "Забрано" : "Продано") : "Не вышло, попробуйте ещё раз");
                });
            return;
        }
        float y = win.y + 40f;
        foreach (Dictionary<string, object> c in shelf)
        {
            GUI.Label(new Rect(win.x + 20f, y, 300f, 28f), "Кейс " + c["id"]);
            GUI.enabled = !busy;
            if (GUI.Button(new Rect(win.xMax - 220f, y, 200f, 28f), "Открыть · " + c["kb"] + " КБ")) Open(c);
            GUI.enabled = true;
            y += 36f;
        }
        if (note != null) GUI.Label(new Rect(win.x + 20f, y + 8f, win.width - 40f, 24f), note);
        if (GUI.Button(new Rect(win.xMax - 120f, win.yMax - 40f, 100f, 30f), "Закрыть")) { cases = false; CaseReel.Stop(); }
    }
}

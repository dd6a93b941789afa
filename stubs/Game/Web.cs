// Stands in for the game's web requests and JSON readers: x (one request; its answer handler sits in dl, its
// failure handler in the inherited field x), Ajax (the queue that polls them; dd holds the requests in flight
// by URL), WebCall (the menu's calls), the JSON node classes ln/lk/li (parser lh) and the second JSON reader
// fl. Requests go through UnityEngine's WWW, which sends them to the web server stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class AjaxCall
{
    protected Delegate x;
}

public partial class x : AjaxCall
{
    public enum a { Q, Text, Bytes }
    public delegate void b(object sender, x request);

    public WWW dg;
    public b dl;
    public a p = a.Q;
    public string Url;
    public object Tag;
    public bool Post;

    public x(string url) { Url = url; }

    public x(string url, bool post, object tag, a place)
    {
        Url = url;
        Post = post;
        Tag = tag;
        p = place;
    }

    public event b OnComplete { add { dl = (b)Delegate.Combine(dl, value); } remove { dl = (b)Delegate.Remove(dl, value); } }
    public event b OnFail { add { x = Delegate.Combine(x, value); } remove { x = Delegate.Remove(x, value); } }

    public string get_Url() { return Url; }
    public object get_Tag() { return Tag; }

    internal void Finish()
    {
        if (string.IsNullOrEmpty(dg.error))
        {
            if (dl != null) dl(p == a.Bytes ? (object)RecoveryBootstrap.WBytes(dg) : RecoveryBootstrap.WText(dg), this);
        }
        else if (x != null) x.DynamicInvoke(dg.error, this);
    }
}

public partial class Ajax : MonoBehaviour
{
    static Ajax instance;
    IDictionary dd = new Hashtable();
    object de = new object();

    public static Ajax Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject go = new GameObject("Ajax");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Ajax>();
            }
            return instance;
        }
    }

    public static void Request(x request)
    {
        Ajax a = Instance;
        request.dg = RecoveryBootstrap.GzWWW(request.Url);   // the game's WWW, patched to ask for gzip and cache pictures
        lock (a.de)
        {
            string key = request.Url;
            for (int n = 1; a.dd.Contains(key); n++) key = request.Url + "#" + n;
            a.dd[key] = request;
        }
    }

    public static void Request(string url, x.b done)
    {
        x request = new x(url);
        request.OnComplete += done;
        Request(request);
    }

    void Update()
    {
        List<DictionaryEntry> finished = new List<DictionaryEntry>();
        lock (de)
        {
            foreach (DictionaryEntry e in dd)
            {
                x r = e.Value as x;
                if (r != null && r.dg != null && r.dg.isDone) finished.Add(e);
            }
            foreach (DictionaryEntry e in finished) dd.Remove(e.Key);
        }
        foreach (DictionaryEntry e in finished)
        {
            try { ((x)e.Value).Finish(); }
            catch (Exception ex) { Debug.LogError(ex); }
        }
    }
}

public static partial class WebCall
{
    internal static void Get(string url, Action<string> done, Action<string> failed = null)
    {
        x call = new x(url);
        call.OnComplete += delegate(object text, x request) { if (done != null) done(text as string); };
        call.OnFail += delegate(object error, x request) { if (failed != null) failed(error as string); };
        Ajax.Request(call);
    }

    public static void Init() { }
    public static void Analitic(string category, string action, object[] args) { }
    public static void GameAnalitic(string name, int value) { }
    public static void CheckOffer() { if (u.Action.Picture == "") u.Action = new ActionOffer(LanguageManager.GetText("offerBanner")); }
    public static void BuyMoney(MainMenu menu) { BankPart.Open("OpenBank"); }
}

public partial class ln : IEnumerable
{
    public string Value { get; set; }

    public virtual ln this[string key] { get { return null; } set { } }
    public virtual ln this[int index] { get { return null; } set { } }
    public virtual int Count { get { return 0; } }
    public virtual IEnumerable<ln> Childs { get { yield break; } }

    public int AsInt
    {
        get
        {
            double d;
            return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (int)d : 0;
        }
    }

    public bool AsBool { get { return Value == "true" || Value == "1"; } }

    public static explicit operator string(ln node) { return node == null ? null : node.Value; }

    public override string ToString() { return Value; }

    IEnumerator IEnumerable.GetEnumerator() { return Childs.GetEnumerator(); }

    public static ln Parse(string text) { return From(Json.Parse(text)); }

    internal static ln From(object v)
    {
        Dictionary<string, object> d = v as Dictionary<string, object>;
        if (d != null)
        {
            lk o = new lk();
            foreach (KeyValuePair<string, object> kv in d) o.Fields[kv.Key] = From(kv.Value);
            return o;
        }
        List<object> l = v as List<object>;
        if (l != null)
        {
            li a = new li();
            foreach (object e in l) a.Items.Add(From(e));
            return a;
        }
        if (v == null) return null;
        ln leaf = new ln();
        if (v is bool) leaf.Value = (bool)v ? "true" : "false";
        else if (v is double) leaf.Value = ((double)v).ToString("R", CultureInfo.InvariantCulture);
        else leaf.Value = v.ToString();
        return leaf;
    }
}

public partial class lk : ln
{
    public Dictionary<string, ln> Fields = new Dictionary<string, ln>();

    public override ln this[string key]
    {
        get { ln n; return key != null && Fields.TryGetValue(key, out n) ? n : null; }
        set { Fields[key] = value; }
    }

    public override int Count { get { return Fields.Count; } }
    public override IEnumerable<ln> Childs { get { return Fields.Values; } }
}

public partial class li : ln
{
    public List<ln> Items = new List<ln>();

    public override ln this[int index]
    {
        get { return index >= 0 && index < Items.Count ? Items[index] : null; }
        set { Items[index] = value; }
    }

    public override int Count { get { return Items.Count; } }
    public override IEnumerable<ln> Childs { get { return Items; } }
}

public static partial class lh
{
    public static ln Parse(string text) { return ln.Parse(text); }
}

public partial class fl
{
    public enum a { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL }

    public a p;
    public string bmu;
    public double bmv;
    public bool bmw;
    List<string> keys = new List<string>();
    List<fl> list = new List<fl>();

    public fl() { }

    internal object Raw;

    public fl(string text) : this(Json.Parse(text), true) { }

    fl(object v, bool parsed)
    {
        Raw = v;
        Dictionary<string, object> d = v as Dictionary<string, object>;
        List<object> l = v as List<object>;
        if (d != null) { p = a.OBJECT; foreach (KeyValuePair<string, object> kv in d) { keys.Add(kv.Key); list.Add(new fl(kv.Value, true)); } }
        else if (l != null) { p = a.ARRAY; foreach (object e in l) list.Add(new fl(e, true)); }
        else if (v is double) { p = a.NUMBER; bmv = (double)v; }
        else if (v is bool) { p = a.BOOL; bmw = (bool)v; }
        else if (v is string) { p = a.STRING; bmu = (string)v; }
    }

    public int Count { get { return list.Count; } }

    public fl this[int index] { get { return list[index]; } }

    public fl GetField(string key)
    {
        int i = keys.IndexOf(key);
        return i < 0 ? null : list[i];
    }
}

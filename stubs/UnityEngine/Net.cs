// Stands in for the Unity engine: WWW, WWWForm and UnityWebRequest doing real HTTP. A request for a host other than
// 127.0.0.1/localhost goes to the base named by the environment variable CC_WEB (default http://127.0.0.1:5000), path and query kept.
// StandIn.Frame waits (once, up to 10 s) for requests started before it, so a request finishes one frame after it starts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    internal sealed class Http
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
        static readonly List<Http> pending = new List<Http>();
        public int status; public string reason, error; public byte[] body = new byte[0];
        public Dictionary<string, string> headers = new Dictionary<string, string>();
        public Task task; public bool aborted;

        internal static string Route(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.IsFile || u.Host == "127.0.0.1" || u.Host == "localhost") return url;
            string web = Environment.GetEnvironmentVariable("CC_WEB");
            if (string.IsNullOrEmpty(web)) web = "http://127.0.0.1:5000";
            return web.TrimEnd('/') + u.PathAndQuery;
        }

        public bool done { get { return task == null || task.IsCompleted; } }

        public static Http Start(string method, string url, byte[] data, string contentType, IDictionary<string, string> head)
        {
            Http h = new Http();
            h.task = Task.Run(() => h.Run(method, url, data, contentType, head));
            lock (pending) pending.Add(h);
            return h;
        }

        async Task Run(string method, string url, byte[] data, string contentType, IDictionary<string, string> head)
        {
            try
            {
                Uri u = new Uri(Route(url));
                if (u.IsFile)
                {
                    if (File.Exists(u.LocalPath)) { body = File.ReadAllBytes(u.LocalPath); status = 200; reason = "OK"; }
                    else error = "Couldn't open file " + u.LocalPath;
                    return;
                }
                HttpRequestMessage m = new HttpRequestMessage(new HttpMethod(method), u);
                if (data != null)
                {
                    m.Content = new ByteArrayContent(data);
                    m.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? "application/x-www-form-urlencoded");
                }
                if (head != null)
                    foreach (KeyValuePair<string, string> kv in head)
                        if (!m.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && m.Content != null) { m.Content.Headers.Remove(kv.Key); m.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value); }
                using (HttpResponseMessage r = await client.SendAsync(m).ConfigureAwait(false))
                {
                    status = (int)r.StatusCode; reason = r.ReasonPhrase;
                    body = await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    headers["STATUS"] = "HTTP/1.1 " + status + " " + reason;
                    foreach (var kv in r.Headers.Concat(r.Content.Headers)) headers[kv.Key.ToUpperInvariant()] = string.Join(", ", kv.Value);
                    if (status >= 400) error = status + " " + reason;
                }
            }
            catch (Exception e)
            {
                error = e is TaskCanceledException ? "Request timeout" : e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
            }
        }

        internal static void AwaitPending()
        {
            Http[] all; lock (pending) { all = pending.ToArray(); pending.Clear(); }
            foreach (Http h in all) try { h.task.Wait(TimeSpan.FromSeconds(10)); } catch (Exception) { }
        }

        internal static string Text(byte[] b)
        {
            if (b == null) return "";
            string s = Encoding.UTF8.GetString(b);
            return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
        }
    }

    public partial class WWWForm
    {
        List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        List<Tuple<string, byte[], string, string>> files = new List<Tuple<string, byte[], string, string>>();
        string boundary = "----standin" + Guid.NewGuid().ToString("N");
        public void AddField(string field, string value) { fields.Add(new KeyValuePair<string, string>(field, value ?? "")); }
        public void AddField(string field, string value, Encoding e) { AddField(field, value); }
        public void AddField(string field, int value) { AddField(field, value.ToString()); }
        public void AddBinaryData(string field, byte[] contents) { AddBinaryData(field, contents, field + ".dat", "application/octet-stream"); }
        public void AddBinaryData(string field, byte[] contents, string fileName) { AddBinaryData(field, contents, fileName, "application/octet-stream"); }
        public void AddBinaryData(string field, byte[] contents, string fileName, string mimeType) { files.Add(Tuple.Create(field, contents, fileName, mimeType)); }
        public Dictionary<string, string> headers { get { return new Dictionary<string, string> { { "Content-Type", ContentType } }; } }
        internal string ContentType { get { return files.Count == 0 ? "application/x-www-form-urlencoded" : "multipart/form-data; boundary=\"" + boundary + "\""; } }
        public byte[] data
        {
            get
            {
                if (files.Count == 0) return Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => WWW.EscapeURL(f.Key) + "=" + WWW.EscapeURL(f.Value))));
                MemoryStream m = new MemoryStream();
                Action<string> w = s => { byte[] b = Encoding.UTF8.GetBytes(s); m.Write(b, 0, b.Length); };
                foreach (var f in fields) w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + f.Key + "\"\r\n\r\n" + f.Value + "\r\n");
                foreach (var f in files) { w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + f.Item1 + "\"; filename=\"" + f.Item3 + "\"\r\nContent-Type: " + f.Item4 + "\r\n\r\n"); m.Write(f.Item2, 0, f.Item2.Length); w("\r\n"); }
                w("--" + boundary + "--\r\n");
                return m.ToArray();
            }
        }
    }

    public partial class WWW : IDisposable
    {
        Http h;
        string u;
        public WWW(string url) { u = url; h = Http.Start("GET", url, null, null, null); }
        public WWW(string url, WWWForm form) { u = url; h = Http.Start("POST", url, form.data, form.ContentType, null); }
        public WWW(string url, byte[] postData) { u = url; h = Http.Start(postData == null ? "GET" : "POST", url, postData, null, null); }
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            u = url; string ct = null;
            if (headers != null) headers.TryGetValue("Content-Type", out ct);
            h = Http.Start(postData == null ? "GET" : "POST", url, postData, ct, headers == null ? null : headers.Where(k => k.Key != "Content-Type").ToDictionary(k => k.Key, k => k.Value));
        }
        public WWW(string url, byte[] postData, Hashtable headers) : this(url, postData, headers == null ? null : headers.Keys.Cast<object>().ToDictionary(k => k.ToString(), k => Convert.ToString(headers[k]))) { }
        public string url { get { return u; } }
        public bool isDone { get { return h.done; } }
        public float progress { get { return isDone ? 1f : 0f; } }
        public string error { get { return isDone ? h.error : null; } }
        public byte[] bytes { get { return isDone ? h.body : new byte[0]; } }
        public string text { get { return isDone ? Http.Text(h.body) : ""; } }
        public Dictionary<string, string> responseHeaders { get { return isDone ? h.headers : new Dictionary<string, string>(); } }
        public Texture2D texture { get { Texture2D t = new Texture2D(2, 2); t.LoadImage(bytes); return t; } }
        public AudioClip GetAudioClip() { return AudioClip.Create(u, 0, 1, 44100, false); }
        public AudioClip GetAudioClip(bool threeD) { return GetAudioClip(); }
        public AudioClip GetAudioClip(bool threeD, bool stream) { return GetAudioClip(); }
        public bool keepWaiting { get { return !isDone; } }
        public void Dispose() { }
        public static string EscapeURL(string s) { return EscapeURL(s, Encoding.UTF8); }
        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder();
            foreach (byte b in e.GetBytes(s))
            {
                char c = (char)b;
                if (char.IsLetterOrDigit(c) && b < 128 || c == '-' || c == '_' || c == '.' || c == '*') sb.Append(c);
                else if (c == ' ') sb.Append('+');
                else sb.Append('%').Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
        public static string UnEscapeURL(string s) { return s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' ')); }
        public static string UnEscapeURL(string s, Encoding e) { return UnEscapeURL(s); }
    }
}

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : IDisposable
    {
        internal byte[] got; internal bool fin;
        public byte[] data { get { return got; } }
        public string text { get { return got == null ? null : UnityEngine.Http.Text(got); } }
        public bool isDone { get { return fin; } }
        internal virtual bool Received(byte[] b) { got = b; fin = true; return true; }
        public void Dispose() { }
    }
    public partial class DownloadHandlerScript : DownloadHandler
    {
        byte[] buffer = new byte[16384];
        public DownloadHandlerScript() { }
        public DownloadHandlerScript(byte[] preallocatedBuffer) { if (preallocatedBuffer != null && preallocatedBuffer.Length > 0) buffer = preallocatedBuffer; }
        protected virtual bool ReceiveData(byte[] data, int dataLength) { return true; }
        protected virtual void ReceiveContentLength(int contentLength) { }
        protected virtual void CompleteContent() { }
        protected virtual float GetProgress() { return fin ? 1f : 0f; }
        protected virtual byte[] GetData() { return null; }
        protected virtual string GetText() { byte[] d = GetData(); return d == null ? null : UnityEngine.Http.Text(d); }
        internal override bool Received(byte[] b)
        {
            fin = true; ReceiveContentLength(b.Length);
            for (int o = 0; o < b.Length; o += buffer.Length)
            {
                int n = Math.Min(buffer.Length, b.Length - o); Array.Copy(b, o, buffer, 0, n);
                if (!ReceiveData(buffer, n)) return false;
            }
            CompleteContent(); got = GetData(); return true;
        }
    }
    public partial class DownloadHandlerBuffer : DownloadHandler { public static string GetContent(UnityWebRequest r) { return r.downloadHandler.text; } }
    public partial class DownloadHandlerFile : DownloadHandler
    {
        string path; public DownloadHandlerFile(string path) { this.path = path; }
        internal override bool Received(byte[] b) { base.Received(b); File.WriteAllBytes(path, b); return true; }
    }
    public partial class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D tex;
        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { }
        public Texture2D texture { get { if (tex == null && got != null) { tex = new Texture2D(2, 2); tex.LoadImage(got); } return tex; } }
        public static Texture2D GetContent(UnityWebRequest r) { DownloadHandlerTexture d = r.downloadHandler as DownloadHandlerTexture; return d == null ? null : d.texture; }
    }
    public partial class UploadHandler : IDisposable
    {
        internal byte[] d;
        public byte[] data { get { return d; } }
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public partial class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { d = data; } }
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        Dictionary<string, string> head = new Dictionary<string, string>();
        UnityEngine.Http h;
        bool sent, landed;
        public string url { get; set; }
        public Uri uri { get { return new Uri(url); } set { url = value.ToString(); } }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; }
        public UnityWebRequest() : this(null, kHttpVerbGET) { }
        public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler d, UploadHandler u) : this(url, method) { downloadHandler = d; uploadHandler = u; }
        public static UnityWebRequest Get(string url) { return new UnityWebRequest(url, kHttpVerbGET, new DownloadHandlerBuffer(), null); }
        public static UnityWebRequest Delete(string url) { return new UnityWebRequest(url, kHttpVerbDELETE); }
        public static UnityWebRequest Head(string url) { return new UnityWebRequest(url, kHttpVerbHEAD); }
        public static UnityWebRequest Put(string url, byte[] data) { return new UnityWebRequest(url, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(data)); }
        public static UnityWebRequest Put(string url, string data) { return Put(url, Encoding.UTF8.GetBytes(data)); }
        public static UnityWebRequest Post(string url, string postData)
        {
            return new UnityWebRequest(url, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = "application/x-www-form-urlencoded" });
        }
        public static UnityWebRequest Post(string url, string postData, string contentType)
        {
            return new UnityWebRequest(url, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
        }
        public static UnityWebRequest Post(string url, WWWForm form)
        {
            return new UnityWebRequest(url, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(form.data) { contentType = form.ContentType });
        }
        public static UnityWebRequest Post(string url, Dictionary<string, string> fields)
        {
            WWWForm f = new WWWForm(); foreach (var kv in fields) f.AddField(kv.Key, kv.Value); return Post(url, f);
        }
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (!sent)
            {
                sent = true;
                string ct = uploadHandler == null ? null : uploadHandler.contentType;
                if (head.ContainsKey("Content-Type")) ct = head["Content-Type"];
                h = UnityEngine.Http.Start(method ?? "GET", url, uploadHandler == null ? null : uploadHandler.data, ct, head.Where(k => k.Key != "Content-Type").ToDictionary(k => k.Key, k => k.Value));
            }
            return new UnityWebRequestAsyncOperation { webRequest = this, doneWhen = () => isDone };
        }
        public AsyncOperation Send() { return SendWebRequest(); }
        public bool isDone
        {
            get
            {
                if (h == null || !h.done) return false;
                if (!landed)
                {
                    landed = true;
                    if (downloadHandler != null && h.status > 0 && !downloadHandler.Received(h.body)) { h.error = "Script Handler ReceiveData returned false"; h.status = 0; }
                }
                return true;
            }
        }
        public void Abort() { if (h != null) h.aborted = true; }
        public long responseCode { get { return isDone ? h.status : 0; } }
        public bool isNetworkError { get { return isDone && h.status == 0; } }
        public bool isHttpError { get { return isDone && h.status >= 400; } }
        public bool isError { get { return isNetworkError; } }
        public Result result { get { return !isDone ? Result.InProgress : isNetworkError ? Result.ConnectionError : isHttpError ? Result.ProtocolError : Result.Success; } }
        public string error { get { return !isDone ? null : h.status == 0 ? h.error : h.status >= 400 ? "HTTP/1.1 " + h.status + " " + h.reason : null; } }
        public ulong downloadedBytes { get { return isDone ? (ulong)h.body.Length : 0; } }
        public void Dispose() { }
        public static string EscapeURL(string s) { return WWW.EscapeURL(s); }
        public static string EscapeURL(string s, Encoding e) { return WWW.EscapeURL(s, e); }
        public static string UnEscapeURL(string s) { return WWW.UnEscapeURL(s); }
    }
}

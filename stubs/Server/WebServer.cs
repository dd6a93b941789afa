// Stands in for the game's web server: an HttpListener on 127.0.0.1 that answers the paths the
// parts and the game stand-in call, from the in-memory State the requests change.
// Start: `dotnet run --project stubs/Server -- <port>`, or in-process `Server.WebServer.Start(port)`.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Web;

namespace Server
{
    public sealed class WebServer
    {
        public readonly State State = new State();
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Func<Req, Reply>> exact = new Dictionary<string, Func<Req, Reply>>();
        readonly List<KeyValuePair<string, Func<Req, Reply>>> prefixed = new List<KeyValuePair<string, Func<Req, Reply>>>();
        public int Port { get; private set; }

        // Port 0 takes a free one; Port then names it.
        public static WebServer Start(int port)
        {
            if (port == 0) { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); }
            var s = new WebServer { Port = port };
            new Routes(s);
            s.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            s.listener.Start();
            new Thread(s.Loop) { IsBackground = true, Name = "web server" }.Start();
            return s;
        }

        public void Stop() { try { listener.Stop(); listener.Close(); } catch (Exception) { } }

        internal void On(string path, Func<Req, Reply> h) { exact[path] = h; }
        internal void OnPrefix(string path, Func<Req, Reply> h) { prefixed.Add(new KeyValuePair<string, Func<Req, Reply>>(path, h)); }

        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            Start(port);
            Console.WriteLine("web server on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        void Serve(HttpListenerContext c)
        {
            Reply r;
            try
            {
                var q = new Req(c.Request);
                Func<Req, Reply> h;
                if (!exact.TryGetValue(q.Path, out h))
                    foreach (var p in prefixed) if (q.Path.StartsWith(p.Key, StringComparison.Ordinal)) { h = p.Value; q.Rest = q.Path.Substring(p.Key.Length); break; }
                if (h == null) r = Reply.Status(404, "no such path");
                else lock (State) r = h(q);
            }
            catch (NoSession) { r = Reply.Status(401, "no session"); }
            catch (Exception e) { r = Reply.Status(500, e.GetType().Name + ": " + e.Message); }
            try { r.Send(c); } catch (Exception) { }
        }
    }

    // A request of the game's that names no account (no ccid).
    sealed class NoSession : Exception { }

    // One request: the path (without the tunnel's /t), the query and form fields, the body.
    public sealed class Req
    {
        public readonly string Path, Method, Body;
        public readonly NameValueCollection Query, Form;
        public readonly HttpListenerRequest Raw;
        public string Rest = "";
        JsonNode json;

        internal Req(HttpListenerRequest r)
        {
            Raw = r;
            Method = r.HttpMethod;
            Path = Uri.UnescapeDataString(r.Url.AbsolutePath);
            if (Path.StartsWith("/t/", StringComparison.Ordinal)) Path = Path.Substring(2);
            Query = HttpUtility.ParseQueryString(r.Url.Query);
            using (var s = new StreamReader(r.InputStream, Encoding.UTF8)) Body = s.ReadToEnd();
            string type = r.ContentType ?? "";
            Form = type.StartsWith("application/x-www-form-urlencoded", StringComparison.Ordinal) ? HttpUtility.ParseQueryString(Body) : new NameValueCollection();
            int b = type.IndexOf("boundary=", StringComparison.Ordinal);
            if (type.StartsWith("multipart/form-data", StringComparison.Ordinal) && b > 0)
                foreach (string part in Body.Split("--" + type.Substring(b + 9).Trim('"')))
                {
                    int n = part.IndexOf("name=\"", StringComparison.Ordinal), end = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (n < 0 || end < 0) continue;
                    Form[part.Substring(n + 6, part.IndexOf('"', n + 6) - n - 6)] = part.Substring(end + 4).TrimEnd('\r', '\n');
                }
        }

        // A field from the query, else from the form, else from a JSON body.
        public string this[string key]
        {
            get
            {
                string v = Query[key] ?? Form[key];
                if (v == null && Json is JsonObject o && o[key] is JsonValue j) v = j.ToString();
                return v;
            }
        }

        public int Int(string key, int otherwise = 0) { int v; return int.TryParse(this[key], out v) ? v : otherwise; }

        public JsonNode Json
        {
            get
            {
                if (json == null && Body.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    try { json = JsonNode.Parse(Body); } catch (Exception) { }
                return json;
            }
        }

        public string Ccid { get { return this["ccid"] ?? ""; } }
    }

    // One answer: status, type, bytes; a Range request gets the asked piece with Content-Range.
    public sealed class Reply
    {
        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public int Code = 200;
        public string Type = "application/json; charset=utf-8";
        public byte[] Data = new byte[0];
        public string Location;

        public static Reply Json(JsonNode n) { return Text(n.ToJsonString(Plain), "application/json; charset=utf-8"); }
        public static Reply Json(int code, JsonNode n) { var r = Json(n); r.Code = code; return r; }
        public static Reply Text(string s, string type = "text/plain; charset=utf-8") { return new Reply { Type = type, Data = Encoding.UTF8.GetBytes(s) }; }
        public static Reply Bytes(byte[] b, string type) { return new Reply { Type = type, Data = b }; }
        public static Reply Status(int code, string s) { var r = Text(s); r.Code = code; return r; }
        public static Reply Fail(string error) { return Json(new JsonObject { ["result"] = false, ["error"] = error }); }

        internal void Send(HttpListenerContext c)
        {
            var o = c.Response;
            byte[] body = Data;
            string range = c.Request.Headers["Range"];
            long a, b;
            if (Code == 200 && range != null && range.StartsWith("bytes=", StringComparison.Ordinal) && Span(range.Substring(6), Data.Length, out a, out b))
            {
                Code = 206;
                o.AddHeader("Content-Range", "bytes " + a + "-" + b + "/" + Data.Length);
                body = new byte[b - a + 1];
                Array.Copy(Data, a, body, 0, body.Length);
            }
            else if (!Type.StartsWith("image/", StringComparison.Ordinal) && (c.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
            {   // a text answer to a client that takes gzip goes packed
                var packed = new MemoryStream();
                using (var z = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionLevel.Fastest)) z.Write(body, 0, body.Length);
                body = packed.ToArray();
                o.AddHeader("Content-Encoding", "gzip");
            }
            if (Location != null) o.RedirectLocation = Location;
            o.StatusCode = Code;
            o.ContentType = Type;
            o.ContentLength64 = body.Length;
            o.OutputStream.Write(body, 0, body.Length);
            o.Close();
        }

        static bool Span(string s, long length, out long a, out long b)
        {
            a = b = 0;
            int dash = s.IndexOf('-');
            if (dash <= 0 || !long.TryParse(s.Substring(0, dash), out a) || a >= length) return false;
            if (!long.TryParse(s.Substring(dash + 1), out b) || b >= length) b = length - 1;
            return b >= a;
        }
    }
}

/*
 * Routes three kinds of game bank HTTP calls through UnityWebRequest and lets any other call pass
 * to the stock method unchanged. A call also passes through when its lane is already busy. Invoke
 * claims a lane and starts a GET. Tick must then run every frame: it drives each busy lane through
 * Step, which aborts stalled attempts, and Finish, which delivers a body, schedules a retry or
 * fails. All per-lane state lives in static arrays indexed by lane, and Release frees a lane
 * before its callback runs. Lane 0 failures reach the callback as built JSON, while lanes 1 and 2
 * instead clear a busy flag on the overlay through reflection.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine.Networking;
using UnityEngine;

namespace CCBankRuntime
{
    internal static class BankNet
    {
        /// <summary>
        /// Lane 0 carries economy calls, 1 payment status polls and 2 payment order syncs; every
        /// per-lane array is this long.
        /// </summary>
        private const int Lanes = 3;
        // One economy request may take up to three attempts within its budget.
        private const float EconomyTry = 4f, EconomyLastTry = 5f, TopupTry = 20f, PollTry = 8f, Gap = 0.3f;
        /// <summary>
        /// Window for a non-topup economy request, counted from its first attempt; topups and polls
        /// use their single try plus one second instead.
        /// </summary>
        private const float EconomyBudget = 12.5f;
        private const int EconomyTries = 3;
        /// <summary>
        /// Seconds Step waits after Abort for the request to report done before finishing it as a
        /// timeout anyway.
        /// </summary>
        private const float AbortGrace = 2f;
        private const float FrameGap = 2f;
        private const int MaxBody = 49000;
        /// <summary>
        /// Zero until the first Tick, so the first call never shifts deadlines.
        /// </summary>
        private static float _last;
        /// <summary>
        /// Set once UnityWebRequest throws on start; from then on every call goes to the stock
        /// method.
        /// </summary>
        private static bool _off;
        private static bool _toldBusy;

        /// <summary>
        /// Expects args as (url, callback). Any other shape, a URL with no lane or a disabled
        /// transport falls through. When a lane is taken it returns null, and the callback fires
        /// later from Tick.
        /// </summary>
        public static object Invoke(MethodBase stock, object target, object[] args)
        {
            string url = args != null && args.Length == 2 ? args[0] as string : null;
            Delegate done = args != null && args.Length == 2 ? args[1] as Delegate : null;
            int lane = _off ? -1 : LaneOf(url);
            if (lane < 0 || done == null) return stock.Invoke(target, args);
            if (Done[lane] != null)
            {
                // An operation lane is single flight. We tell once.
                if (!_toldBusy)
                {
                    _toldBusy = true;
                    UnityEngine.Debug.LogWarning("[CCNetcode] bank transport: lane " + lane + " was still busy, this request went through the game's Ajax");
                }
                return stock.Invoke(target, args);
            }
            Url[lane] = url; Done[lane] = done; Tries[lane] = 0;
            // Topup is only possible on lane 0 and switches it to a single long try (see Limit,
            // MaxTries, Budget).
            Topup[lane] = lane == 0 && url.IndexOf("/api/game/economy/topup", StringComparison.OrdinalIgnoreCase) >= 0;
            try { Begin(lane, UnityEngine.Time.realtimeSinceStartup, true); }
            catch (Exception e)
            {
                // Frees the lane so Tick stops stepping a request the stock method now owns.
                Release(lane); _off = true;
                UnityEngine.Debug.LogWarning("[CCNetcode] bank transport: UnityWebRequest unusable (" + e.GetType().Name + ": " + e.Message + "), the game's Ajax takes the bank for this session");
                return stock.Invoke(target, args);
            }
            return null;
        }

        public static void Tick(object overlay)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // A frame gap over two seconds is added to every deadline so a pause is not counted as
            // waiting; _last 10 and now 15 give shift 5, a 1.5 s gap gives 0.
            float shift = _last > 0f && now - _last > 2f ? now - _last : 0f;
            _last = now;
            for (int i = 0; i < 3; i++) if (Done[i] != null)
            {
                // An exception fails only its own lane; the others keep running.
                try { Step(i, now, shift, overlay); }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[CCNetcode] bank transport: " + e.GetType().Name + " in lane " + i + ": " + e.Message);
                    Fail(i, "internal", 0, overlay);
                }
            }
        }

        public static bool Orphan(nint view, bool killProcess)
        {
            return killProcess || view == IntPtr.Zero;
        }

        public static void HostGone(Process process)
        {
            try
            {
                if (process == null || !process.HasExited) return;
                int code = process.ExitCode;
                Log(-1, "ui host exited code " + code);
                if (code != 0) UnityEngine.Debug.LogWarning("[CCNetcode] bank ui host exited with code " + code);
            }
            catch (Exception) { }
        }

        private static void Step(int lane, float now, float shift, object overlay)
        {
            if (shift > 0f) { First[lane] += shift; Started[lane] += shift; AbortAt[lane] += shift; RetryAt[lane] += shift; }
            UnityWebRequest request = Req[lane];
            if (request == null)
            {
                // No request means a retry is pending; First is kept so the budget still counts
                // from the first attempt.
                if (now >= RetryAt[lane]) Begin(lane, now, false);
                return;
            }
            // An aborted request that never reports done is finished as a timeout once AbortGrace
            // has passed.
            if (request.isDone || (Aborted[lane] && now - AbortAt[lane] >= AbortGrace)) { Finish(lane, now, overlay); return; }
            // Retryable statuses come back before this gives up, it only catches
            // a connection that never answers at all and never closes either.
            if (Aborted[lane] || now - Started[lane] <= Limit(lane, Tries[lane]) && now < First[lane] + Budget(lane)) return;
            // For an economy call started at 0, attempt one aborts past 4 s and the retry starts
            // 0.3 s later. Attempt two aborts about 4 s after that. Attempt three is cut at 12.5 s
            // by the budget, before its 5 s limit.
            Aborted[lane] = true; AbortAt[lane] = now;
            Log(lane, "attempt " + (Tries[lane] + 1) + " no answer in " + (int)((now - Started[lane]) * 1000) + " ms, aborted (down " + request.downloadedBytes + " bytes)");
            request.Abort();
        }

        private static void Begin(int lane, float now, bool fresh)
        {
            if (fresh) First[lane] = now;
            UnityWebRequest request = UnityWebRequest.Get(Url[lane]);
            Req[lane] = request; Aborted[lane] = false; Started[lane] = now;
            request.Send();
        }

        private static void Finish(int lane, float now, object overlay)
        {
            UnityWebRequest request = Req[lane];
            bool gave = Aborted[lane];
            // An aborted attempt reads as code 0 with no body, so it takes the retry or timeout
            // path.
            long code = gave ? 0 : request.responseCode;
            string text = null; int size = 0;
            if (!gave && request.downloadHandler != null)
            {
                byte[] bytes = request.downloadHandler.data;
                // A leading byte order mark is trimmed so the text can start with "{".
                if (bytes != null) { size = bytes.Length; text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); }
            }
            string why = gave ? "timeout" : request.error;
            int took = (int)((now - Started[lane]) * 1000);
            // Dropping here leaves Req null, which is how Step knows to wait for RetryAt.
            Drop(lane);

            if (code >= 200 && code < 300 && text != null && size > 0 && size <= MaxBody)
            {
                Log(lane, "done code " + code + " in " + took + " ms, attempt " + (Tries[lane] + 1) + ", " + size + " bytes");
                Deliver(lane, text);
                return;
            }
            bool retryable = gave || code == 0 || code == 408 || code >= 500 && code <= 504;
            Log(lane, "attempt " + (Tries[lane] + 1) + " ended code " + code + " in " + took + " ms: " + why);
            // A retry needs a try left and the gap plus one second inside the budget; an economy
            // attempt ending at 9.6 s retries (10.9 < 12.5), one ending at 11.5 s does not.
            if (retryable && Tries[lane] + 1 < MaxTries(lane) && now + Gap + 1f < First[lane] + Budget(lane))
            {
                Tries[lane]++;
                RetryAt[lane] = now + Gap;
                return;
            }
            // A 4xx JSON answer of an economy request is handed to the overlay as it is.
            if (lane == 0 && code >= 400 && code < 500 && code != 429 && text != null
                && text.TrimStart().StartsWith("{", StringComparison.Ordinal) && size <= MaxBody)
            {
                Deliver(lane, WithOperation(text, Query(Url[lane], "operation_id")));
                return;
            }
            // An abort gives "timeout", a 404 gives "http_404", a 503 with no tries left gives
            // "http_5xx" and code 0 gives "transport". A 2xx with an empty or oversized body also
            // ends here, as "http_200" and so on.
            Fail(lane, gave ? "timeout" : code != 0 ? (code < 500 ? "http_" + code : "http_5xx") : "transport", code, overlay);
        }

        private static void Fail(int lane, string reason, long code, object overlay)
        {
            string url = Url[lane]; Delegate done = Done[lane];
            Release(lane);
            if (lane == 0)
            {
                // The message shown depends only on the code: 401, 429 or anything else; reason
                // and operation_id travel beside it.
                string human = code == 401 ? "Сессия игры истекла. Перезапустите игру."
                    : code == 429 ? "Слишком много запросов. Подождите несколько секунд." : "Нет ответа от сервера.";
                Callback(lane, done, "{\"result\":false,\"error\":\"" + Esc(human) + "\",\"error_code\":\"" + reason + "\",\"operation_id\":\"" + Esc(Query(url, "operation_id")) + "\"}");
            }
            else
            {
                // The overlay only spins over a status flag with no timeout of its own,
                // a lost poll must not freeze the screen next frame.
                SetFlag(overlay, lane == 1 ? "_paymentPollInFlight" : "_paymentSyncInFlight");
                Log(lane, "no usable answer (" + reason + "), flag released");
            }
        }

        private static void Deliver(int lane, string body)
        {
            // Release runs first so a callback that issues another request on this lane finds it
            // free.
            Delegate done = Done[lane]; Release(lane); Callback(lane, done, body);
        }

        private static void Callback(int lane, Delegate done, string body)
        {
            if (done == null) return;
            // Callback exceptions are logged, not rethrown, so they cannot fail the lane a second
            // time.
            try { done.DynamicInvoke(body, null); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[CCNetcode] bank transport: the module's callback of lane " + lane + " threw " + e.GetType().Name); }
        }

        private static void Release(int lane)
        {
            Done[lane] = null; Url[lane] = null; Topup[lane] = false;
            Drop(lane);
        }

        private static void Drop(int lane)
        {
            UnityWebRequest request = Req[lane]; Req[lane] = null;
            if (request == null) return;
            try { if (!request.isDone) request.Abort(); request.Dispose(); }
            catch (Exception) { }
        }

        /// Only the three game paths. Any other request stays on
        /// the game's own Ajax even if several of them are ever alive at once.
        private static int LaneOf(string url)
        {
            if (url == null) return -1;
            // Checks run in order, so any economy path, topup included, maps to lane 0.
            if (url.IndexOf("/api/game/economy/", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            if (url.IndexOf("/api/game/bank/payment/status", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            if (url.IndexOf("/api/game/bank/payment/orders", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            return -1;
        }

        /// The first two attempts are shorter so the last one still fits the budget.
        private static float Limit(int lane, int tries)
        {
            if (lane != 0) return PollTry;
            if (Topup[lane]) return TopupTry;
            return tries < 2 ? EconomyTry : EconomyLastTry;
        }

        /// <summary>
        /// Only non-topup economy requests retry; polls and topups get one attempt.
        /// </summary>
        private static int MaxTries(int lane) { return lane != 0 || Topup[lane] ? 1 : EconomyTries; }

        private static float Budget(int lane)
        {
            // Polls get 8 + 1 = 9 s and topups 20 + 1 = 21 s, so their single try hits its own
            // limit first.
            return lane != 0 || Topup[lane] ? Limit(lane, 0) + 1f : EconomyBudget;
        }

        private static string Query(string url, string name)
        {
            if (url == null) return "";
            string key = name + "=";
            // Requiring "?" or "&" before the name stops a longer parameter ending in it from
            // matching. "...?operation_id=a%20b&x=1" yields "a b".
            int at = url.IndexOf("?" + key, StringComparison.OrdinalIgnoreCase);
            if (at < 0) at = url.IndexOf("&" + key, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return "";
            int from = at + 1 + key.Length;
            int amp = url.IndexOf('&', from);
            return WWW.UnEscapeURL(amp < 0 ? url.Substring(from) : url.Substring(from, amp - from));
        }

        /// Adds operation_id to a non-empty JSON object that lacks it.
        private static string WithOperation(string json, string id)
        {
            if (id.Length == 0 || json.IndexOf("\"operation_id\"", StringComparison.OrdinalIgnoreCase) >= 0) return json;
            int open = json.IndexOf('{');
            if (open < 0) return json;
            int next = open + 1;
            while (next < json.Length && char.IsWhiteSpace(json[next])) next++;
            // An empty object is left alone, since the insert would leave a trailing comma;
            // {"result":false} with id 7 becomes {"operation_id":"7","result":false}.
            if (next >= json.Length || json[next] == '}') return json;
            return json.Substring(0, open + 1) + "\"operation_id\":\"" + Esc(id) + "\"," + json.Substring(open + 1);
        }

        private static string Esc(string value)
        {
            StringBuilder b = new StringBuilder(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Quotes and backslashes get a backslash and control characters become spaces, for
                // values placed inside concatenated JSON string literals.
                if (c == '"' || c == '\\') b.Append('\\').Append(c); else if (c < ' ') b.Append(' '); else b.Append(c);
            }
            return b.ToString();
        }

        private static void SetFlag(object overlay, string field)
        {
            FieldInfo f = overlay == null ? null : overlay.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null || f.FieldType != typeof(bool)) { UnityEngine.Debug.LogWarning("[CCNetcode] bank transport: " + field + " not found, a payment check may stay busy"); return; }
            f.SetValue(overlay, false);
        }

        private static void Log(int lane, string message)
        {
            try
            {
                // One UTC-stamped line per message, written beside the data folder; lane -1 marks
                // host messages, and I/O failures are ignored.
                string path = System.IO.Path.Combine(System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..")), "ccbank_payment.log");
                System.IO.File.AppendAllText(path, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "Z bank-net lane=" + lane + " " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A lane is busy while its Done entry is non-null; Req is null between attempts.
        /// </summary>
        private static readonly UnityWebRequest[] Req = new UnityWebRequest[Lanes];
        private static readonly Delegate[] Done = new Delegate[Lanes];
        private static readonly string[] Url = new string[Lanes];
        private static readonly int[] Tries = new int[Lanes];
        private static readonly bool[] Aborted = new bool[Lanes];
        private static readonly bool[] Topup = new bool[Lanes];
        /// <summary>
        /// First marks the first attempt, Started the current one, AbortAt the Abort call and
        /// RetryAt the earliest next attempt.
        /// </summary>
        private static readonly float[] First = new float[Lanes];
        private static readonly float[] Started = new float[Lanes];
        private static readonly float[] AbortAt = new float[Lanes];
        private static readonly float[] RetryAt = new float[Lanes];
    }
}

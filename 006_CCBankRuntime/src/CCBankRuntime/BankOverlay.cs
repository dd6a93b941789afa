/*
 * Drives an in-game bank and shop overlay, and the payment flow behind it, from one persistent
 * MonoBehaviour. The static entry points first offer each request to the game's
 * RecoveryBootstrap.ShopRedirect; if that declines, they create the singleton through Ensure and
 * show the overlay through CCGameUiRuntime.OffscreenOverlay. Each frame, Update takes the purchase
 * commands and economy requests queued by that overlay and turns them into authenticated HTTP
 * calls through the game's Ajax type, found by reflection. The JSON replies are routed back to the
 * overlay. Payment orders from a top-up are kept in a list that is polled one order at a time and
 * periodically reconciled against the server's pending list. Static callbacks reach the instance
 * through Ensure, clear their in-flight flags and update the counters, while a social menu refresh
 * is only flagged through Interlocked and later carried out from Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

namespace CCBankRuntime
{
    /// <summary>
    /// Only one instance is meant to exist: _instance is set in Awake, and Ensure creates it on
    /// demand on an object that survives scene loads. All JSON handling in this class is plain
    /// string scanning, so keys are matched by their first textual occurrence anywhere in the text,
    /// including inside nested objects.
    /// </summary>
    public sealed class BankOverlay : MonoBehaviour
    {
        /// <summary>
        /// Window id passed to GUI.ModalWindow for the full-screen input blocker. It only has to
        /// differ from the other IMGUI window ids in use.
        /// </summary>
        private const int BlockerWindowId = 0x4343424B;
        private static BankOverlay _instance;

        /// <summary>
        /// Mirrors CCGameUiRuntime.OffscreenOverlay.IsBankVisible. Update re-reads it every frame,
        /// so any local assignment lasts until the next frame at most.
        /// </summary>
        private bool _visible;
        private GUIStyle _blockerStyle;
        /// <summary>
        /// Pending payment order ids, stored in lowercase and without duplicates by
        /// AddPaymentOrder. SendPaymentStatusRequest cycles through them with _paymentPollIndex.
        /// </summary>
        private readonly List<string> _paymentOrderIds = new List<string>();
        /// <summary>
        /// The order the current status poll asked about. OnPaymentStatusComplete ignores any reply
        /// whose order_id differs from it.
        /// </summary>
        private string _paymentPollOrderId = "";
        /// <summary>
        /// Operation name of the single economy request in flight. It is kept so the callback can
        /// label its response, and it is reset to empty when that request finishes.
        /// </summary>
        private string _economyOperation = "";
        private int _paymentPollIndex;
        private bool _paymentTracking;
        private bool _paymentPollInFlight;
        private bool _paymentSyncInFlight;
        private bool _paymentSyncInitialized;
        private bool _economyRequestInFlight;
        /// <summary>
        /// Set to 1 by QueueSocialMenuRefresh and swapped back to 0 by Update. It is an int so that
        /// Interlocked.Exchange can be used on it.
        /// </summary>
        private int _socialRefreshQueued;
        private bool _socialRefreshScheduled;
        /// <summary>
        /// The next three fields are times on the Time.realtimeSinceStartup scale, not durations.
        /// </summary>
        private float _nextPaymentPoll;
        private float _nextPaymentSync;
        private float _socialRefreshAt;
        /// <summary>
        /// Baseline fulfillment values from the server. A later value that grows past them is what
        /// triggers a social menu refresh. They are only meaningful once _paymentSyncInitialized is
        /// true.
        /// </summary>
        private long _latestFulfilledAt;
        private long _fulfilledPaymentCount;

        /// <summary>
        /// Appends one UTC-stamped line to ccbank_payment.log in the folder above
        /// Application.dataPath. Every exception is swallowed, so a failing write never interrupts
        /// the payment code that calls it.
        /// </summary>
        private static void PaymentLog(string message)
        {
            try
            {
                string root = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
                string path = Path.Combine(root, "ccbank_payment.log");
                File.AppendAllText(path,
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "Z " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Looks a type up by full name across every loaded assembly and returns the first match in
        /// GetAssemblies order, or null when no assembly has it. GetType with throwOnError false
        /// returns null instead of throwing.
        /// </summary>
        private static Type FindGameType(string fullName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type t = assemblies[i].GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Reads the static USER_INFO_EXTENDED_URL from the given type, first as a property of any
        /// visibility and then as a parameterless string getter method. A null value or a missing
        /// member yields an empty string, which callers treat as authentication being unavailable.
        /// </summary>
        private static string ResolveAuthenticatedGameUrl(Type mpType)
        {
            PropertyInfo property = mpType.GetProperty("USER_INFO_EXTENDED_URL",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (property != null) return property.GetValue(null, null) as string ?? "";
            MethodInfo method = mpType.GetMethod("get_USER_INFO_EXTENDED_URL",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (method != null && method.ReturnType == typeof(string) && method.GetParameters().Length == 0)
                return method.Invoke(null, null) as string ?? "";
            return "";
        }

        /// <summary>
        /// Picks the first public static method named Request, as returned by reflection, that
        /// takes a string followed by any delegate type. The delegate type is read back later so a
        /// matching callback delegate can be built for it.
        /// </summary>
        private static MethodInfo ResolveAjaxRequestMethod(Type ajaxType)
        {
            if (ajaxType == null) return null;
            MethodInfo[] methods = ajaxType.GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++)
            {
                ParameterInfo[] parameters = methods[i].GetParameters();
                if (methods[i].Name == "Request" && parameters.Length == 2 &&
                    parameters[0].ParameterType == typeof(string) &&
                    typeof(Delegate).IsAssignableFrom(parameters[1].ParameterType))
                    return methods[i];
            }
            return null;
        }

        /// <summary>
        /// Returns the string value of the first "name":"…" pair, with no whitespace allowed around
        /// the colon. Escapes \n, \r and \t are turned into control characters, and any other
        /// escaped character is kept without its backslash. For example, {"a":"x\"y"} gives x"y for
        /// name a. A missing key or an unterminated value gives an empty string.
        /// </summary>
        private static string JsonString(string json, string name)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(name)) return "";
            string needle = "\"" + name + "\":\"";
            int start = json.IndexOf(needle, StringComparison.Ordinal);
            if (start < 0) return "";
            start += needle.Length;
            StringBuilder value = new StringBuilder();
            bool escaped = false;
            for (int i = start; i < json.Length; i++)
            {
                char ch = json[i];
                if (escaped)
                {
                    if (ch == 'n') value.Append('\n');
                    else if (ch == 'r') value.Append('\r');
                    else if (ch == 't') value.Append('\t');
                    else value.Append(ch);
                    escaped = false;
                    continue;
                }
                if (ch == '\\')
                {
                    escaped = true;
                    continue;
                }
                if (ch == '"') return value.ToString();
                value.Append(ch);
            }
            return "";
        }

        /// <summary>
        /// True only for exactly 48 hexadecimal characters, in either case. Both order ids from the
        /// server and ids already in the pending list are checked with it.
        /// </summary>
        private static bool IsPaymentOrderId(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 48) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                bool number = ch >= '0' && ch <= '9';
                bool lower = ch >= 'a' && ch <= 'f';
                bool upper = ch >= 'A' && ch <= 'F';
                if (!number && !lower && !upper) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the first integer after "name" and its colon, skipping leading whitespace and
        /// allowing one minus sign. For example, "quantity":  -3, gives -3. A missing key, a
        /// non-numeric value such as a string, or a number too large for long all give 0.
        /// </summary>
        private static long JsonLong(string json, string name)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(name)) return 0;
            string needle = "\"" + name + "\"";
            int start = json.IndexOf(needle, StringComparison.Ordinal);
            if (start < 0) return 0;
            start = json.IndexOf(':', start + needle.Length);
            if (start < 0) return 0;
            start++;
            while (start < json.Length && char.IsWhiteSpace(json[start])) start++;
            int end = start;
            if (end < json.Length && json[end] == '-') end++;
            while (end < json.Length && char.IsDigit(json[end])) end++;
            long value;
            return end > start &&
                   long.TryParse(json.Substring(start, end - start), out value)
                ? value
                : 0;
        }

        /// <summary>
        /// True only when the four characters after the key's colon spell true, in any case. A
        /// missing key, false, null or a quoted "true" all give false.
        /// </summary>
        private static bool JsonBool(string json, string name)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(name)) return false;
            string needle = "\"" + name + "\"";
            int start = json.IndexOf(needle, StringComparison.Ordinal);
            if (start < 0) return false;
            start = json.IndexOf(':', start + needle.Length);
            if (start < 0) return false;
            start++;
            while (start < json.Length && char.IsWhiteSpace(json[start])) start++;
            return start + 4 <= json.Length &&
                string.Equals(json.Substring(start, 4), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string JsonEscape(string value)
        {
            if (value == null) return "";
            StringBuilder escaped = new StringBuilder(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '\\' || ch == '"') escaped.Append('\\').Append(ch);
                else if (ch == '\r') escaped.Append("\\r");
                else if (ch == '\n') escaped.Append("\\n");
                else if (ch == '\t') escaped.Append("\\t");
                else if (ch < 32) escaped.Append("\\u").Append(((int)ch).ToString("x4"));
                else escaped.Append(ch);
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Collects quoted strings between the first '[' after the key and the next ']'. Only valid
        /// order ids are kept, each in lowercase. A missing key or bracket gives an empty list, and
        /// so does an array holding only invalid entries. This list drives the reconciliation in
        /// OnPaymentOrdersSyncComplete.
        /// </summary>
        private static List<string> JsonPaymentOrderIds(string json, string name)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(name)) return result;
            string needle = "\"" + name + "\"";
            int start = json.IndexOf(needle, StringComparison.Ordinal);
            if (start < 0) return result;
            start = json.IndexOf('[', start + needle.Length);
            if (start < 0) return result;
            int end = json.IndexOf(']', start + 1);
            if (end < 0) return result;
            int cursor = start + 1;
            while (cursor < end)
            {
                int first = json.IndexOf('"', cursor);
                if (first < 0 || first >= end) break;
                int second = json.IndexOf('"', first + 1);
                if (second < 0 || second > end) break;
                string orderId = json.Substring(first + 1, second - first - 1);
                if (IsPaymentOrderId(orderId)) result.Add(orderId.ToLowerInvariant());
                cursor = second + 1;
            }
            return result;
        }

        /// <summary>
        /// Compares without case, although stored ids are already lowercase.
        /// </summary>
        private bool HasPaymentOrder(string orderId)
        {
            for (int i = 0; i < _paymentOrderIds.Count; i++)
                if (string.Equals(_paymentOrderIds[i], orderId, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Ignores invalid or already-present ids, so repeated syncs or repeated top-up replies
        /// cannot grow the list with duplicates.
        /// </summary>
        private void AddPaymentOrder(string orderId)
        {
            if (!IsPaymentOrderId(orderId) || HasPaymentOrder(orderId)) return;
            _paymentOrderIds.Add(orderId.ToLowerInvariant());
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. Afterwards the poll index is wrapped
        /// to 0 if it now points past the end, so the next poll still reads a valid slot.
        /// </summary>
        private void RemovePaymentOrder(string orderId)
        {
            for (int i = _paymentOrderIds.Count - 1; i >= 0; i--)
                if (string.Equals(_paymentOrderIds[i], orderId, StringComparison.OrdinalIgnoreCase))
                    _paymentOrderIds.RemoveAt(i);
            if (_paymentPollIndex >= _paymentOrderIds.Count) _paymentPollIndex = 0;
        }

        private static bool TryCreateAuthenticatedTarget(string path, string extraQuery, out Uri targetUri)
        {
            targetUri = null;
            Type mpType = FindGameType("mp");
            string baseUrl = mpType == null ? "" : ResolveAuthenticatedGameUrl(mpType);
            Uri gameUri;
            if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out gameUri))
                return false;
            UriBuilder builder = new UriBuilder(gameUri);
            builder.Path = path;
            string query = builder.Query;
            // UriBuilder.Query returns the text with its leading '?'; stripping it stops the
            // rebuilt query from getting a second one.
            if (query.StartsWith("?")) query = query.Substring(1);
            builder.Query = string.IsNullOrEmpty(query) ? extraQuery : query + "&" + extraQuery;
            targetUri = builder.Uri;
            return true;
        }

        public static void OpenBank()
        {
            if (ShopRedirect("bank", null)) return;
            Ensure().Launch("bank");
        }

        public static void OpenOffers()
        {
            if (ShopRedirect("actions", null)) return;
            Ensure().Launch("actions");
        }

        /// <summary>
        /// The target's text is used as a focus only if it passes SafeMenuFocus with the banner:
        /// prefix. Otherwise the focus is empty and the bank tab opens instead of the actions tab.
        /// </summary>
        public static void OpenOffersFromAction(object target)
        {
            if (ShopRedirect("actions", target)) return;
            string focus = SafeMenuFocus(target, "banner:");
            Ensure().Launch(ActionTabForFocus(focus), focus);
        }

        // RecoveryBootstrap lives in the game's assembly, which references this one: reached by name.
        private static bool ShopRedirect(string kind, object arg)
        {
            Type boot = FindGameType("RecoveryBootstrap");
            MethodInfo redirect = boot == null ? null : boot.GetMethod("ShopRedirect", BindingFlags.Public | BindingFlags.Static);
            // True means the game handled the request itself, and the caller then does not open
            // this overlay.
            return redirect != null && (bool)redirect.Invoke(null, new object[] { kind, arg });
        }

        private static string ActionTabForFocus(string focus)
        {
            return string.IsNullOrEmpty(focus) ? "bank" : "actions";
        }

        /// <summary>
        /// Any value Convert.ToInt32 can handle is accepted. A failed conversion, or an id outside
        /// 1..32767, opens the actions tab with no package focus. For example, 500 gives
        /// package:500, while 40000 gives an empty focus.
        /// </summary>
        public static void OpenPackage(object package)
        {
            if (ShopRedirect("package", package)) return;
            int packageId;
            try { packageId = Convert.ToInt32(package); }
            catch { packageId = 0; }
            Ensure().Launch("actions", packageId > 0 && packageId <= 32767
                ? "package:" + packageId.ToString()
                : "");
        }

        /// <summary>
        /// Accepts the value's text only if it is longer than the prefix, at most 64 characters,
        /// starts with the prefix exactly, and continues with lowercase letters, digits, '_' or
        /// '-'. For example, banner:spring_2 passes, while banner: alone or banner:Spring give an
        /// empty string.
        /// </summary>
        private static string SafeMenuFocus(object value, string requiredPrefix)
        {
            string raw = value == null ? "" : value.ToString();
            if (raw == null || raw.Length <= requiredPrefix.Length || raw.Length > 64)
                return "";
            if (!raw.StartsWith(requiredPrefix, StringComparison.Ordinal))
                return "";
            for (int i = requiredPrefix.Length; i < raw.Length; i++)
            {
                char c = raw[i];
                bool valid = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
                    c == '_' || c == '-';
                if (!valid) return "";
            }
            return raw;
        }

        /// <summary>
        /// Lazily creates the singleton on a new GameObject marked DontDestroyOnLoad. The static
        /// callbacks also go through here, so they can recreate the overlay if it is gone.
        /// </summary>
        private static BankOverlay Ensure()
        {
            if (_instance == null)
            {
                GameObject root = new GameObject("CCBankCefOverlayBootstrap");
                DontDestroyOnLoad(root);
                _instance = root.AddComponent<BankOverlay>();
            }
            return _instance;
        }

        /// <summary>
        /// Awake also sets _instance, which covers a component added by any means. The first
        /// pending-orders sync is held back until two seconds after startup.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            _nextPaymentSync = Time.realtimeSinceStartup + 2f;
        }

        private void OnApplicationQuit()
        {
            CloseHelper();
        }

        /// <summary>
        /// Runs once per frame. BankNet.Tick runs first, then the visibility mirror is refreshed,
        /// and every later check in this frame uses that value.
        /// </summary>
        private void Update()
        {
            BankNet.Tick(this);
            _visible = CCGameUiRuntime.OffscreenOverlay.IsBankVisible;
            // A queued refresh is turned into a schedule one second from now. If several requests
            // arrive before this point, they collapse into one.
            if (Interlocked.Exchange(ref _socialRefreshQueued, 0) != 0)
            {
                _socialRefreshScheduled = true;
                _socialRefreshAt = Time.realtimeSinceStartup + 1f;
                PaymentLog("social menu refresh scheduled on Unity main thread");
            }
            // The refresh waits while the overlay is visible or an economy request is pending. It
            // stays scheduled and is retried on later frames.
            if (_socialRefreshScheduled && !_visible && !_economyRequestInFlight &&
                Time.realtimeSinceStartup >= _socialRefreshAt)
            {
                _socialRefreshScheduled = false;
                RefreshSocialMenuNow();
            }
            int purchaseCommand;
            // Purchase commands and economy requests are only taken while the overlay is visible.
            // Only one economy request is taken while none is in flight, so the single
            // _economyOperation slot is never overwritten by a second request.
            if (_visible && CCGameUiRuntime.OffscreenOverlay.TryTakeBankPurchase(out purchaseCommand))
                SendPurchaseIntent(purchaseCommand);
            string economyRequest;
            if (_visible && !_economyRequestInFlight &&
                CCGameUiRuntime.OffscreenOverlay.TryTakeBankEconomyRequest(out economyRequest))
                SendEconomyRequest(economyRequest);
            if (_visible && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseHelper();
            }
            // A status poll goes out only while there are pending orders and no poll is
            // outstanding. The orders sync runs on its own timer whether or not anything is
            // pending.
            if (_paymentTracking && !_paymentPollInFlight && Time.realtimeSinceStartup >= _nextPaymentPoll)
                SendPaymentStatusRequest();
            if (!_paymentSyncInFlight && Time.realtimeSinceStartup >= _nextPaymentSync)
                SendPaymentOrdersSync();
        }

        /// <summary>
        /// Maps the overlay's JSON request to an economy endpoint and query, then sends it through
        /// the reflected Ajax Request. OnEconomyRequestComplete handles the reply. Missing ids,
        /// unknown operations and a missing authenticated URL are answered at once through
        /// FinishEconomyRequestWithError, so the overlay always receives a response.
        /// </summary>
        private void SendEconomyRequest(string requestJson)
        {
            string operation = JsonString(requestJson, "operation");
            string path = "";
            string query = "";
            if (operation == "state")
            {
                path = "/api/game/economy/state";
                // The tick value makes each state URL unique, presumably so that a cached reply is
                // not reused.
                query = "_ts=" + DateTime.UtcNow.Ticks.ToString();
            }
            else
            {
                string operationId = JsonString(requestJson, "operation_id");
                // Every operation other than state must carry an operation_id, which is forwarded
                // to the server with each request.
                if (string.IsNullOrEmpty(operationId))
                {
                    FinishEconomyRequestWithError(operation, "Не указан идентификатор операции");
                    return;
                }
                query = "operation_id=" + Uri.EscapeDataString(operationId);
                if (operation == "convert")
                {
                    path = "/api/game/economy/convert";
                    // Numeric fields read by JsonLong become 0 when they are absent, so the query
                    // still holds the parameter and the server decides whether it is acceptable.
                    query += "&amount_dp=" + JsonLong(requestJson, "amount_dp");
                }
                else if (operation == "bank_purchase")
                {
                    path = "/api/game/economy/bank/purchase";
                    query += "&offer_id=" +
                        Uri.EscapeDataString(JsonString(requestJson, "offer_id"));
                }
                else if (operation == "promotion_purchase")
                {
                    path = "/api/game/economy/promotion/purchase";
                    query += "&offer_id=" +
                        Uri.EscapeDataString(JsonString(requestJson, "offer_id"));
                }
                else if (operation == "case_open")
                {
                    path = "/api/game/economy/case/open";
                    query += "&case_id=" +
                        Uri.EscapeDataString(JsonString(requestJson, "case_id")) +
                        "&quantity=" + JsonLong(requestJson, "quantity") +
                        "&currency=" +
                        Uri.EscapeDataString(JsonString(requestJson, "currency"));
                }
                else if (operation == "case_resolve")
                {
                    path = "/api/game/economy/case/resolve";
                    query += "&roll_id=" +
                        Uri.EscapeDataString(JsonString(requestJson, "roll_id")) +
                        "&action=" +
                        Uri.EscapeDataString(JsonString(requestJson, "action"));
                }
                else if (operation == "topup")
                {
                    path = "/api/game/economy/topup/intent";
                    string provider = JsonString(requestJson, "provider");
                    // Any provider value other than telegram_stars, including an empty one, is
                    // replaced by the default provider.
                    if (provider != "telegram_stars") provider = "platega";
                    query += "&amount_rub=" + JsonLong(requestJson, "amount_rub") +
                        "&terms_accepted=1&provider=" + Uri.EscapeDataString(provider);
                }
                else
                {
                    FinishEconomyRequestWithError(operation, "Неизвестная операция");
                    return;
                }
            }

            try
            {
                Type ajaxType = FindGameType("Ajax");
                MethodInfo requestMethod = ResolveAjaxRequestMethod(ajaxType);
                Uri target;
                if (!TryCreateAuthenticatedTarget(path, query, out target) || requestMethod == null)
                {
                    FinishEconomyRequestWithError(operation, "Игровая авторизация недоступна");
                    return;
                }
                Type callbackType = requestMethod.GetParameters()[1].ParameterType;
                MethodInfo callback = typeof(BankOverlay).GetMethod("OnEconomyRequestComplete",
                    BindingFlags.NonPublic | BindingFlags.Static);
                Delegate callbackDelegate = Delegate.CreateDelegate(callbackType, callback);
                // The operation name and the in-flight flag are set before the call, so a callback
                // that runs during Invoke already sees them.
                _economyOperation = operation;
                _economyRequestInFlight = true;
                BankNet.Invoke(requestMethod, null, new object[] { target.AbsoluteUri, callbackDelegate });
                PaymentLog("economy request invoked operation=" + operation);
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by the invoked method in
                // TargetInvocationException. The inner exception carries the useful message.
                Exception real = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                FinishEconomyRequestWithError(operation, real.Message);
            }
        }

        /// <summary>
        /// Clears the in-flight state and sends the overlay a response shaped like a server
        /// failure: {"operation":…,"payload":{"result":false,"error":…}}. The overlay can then
        /// treat local and remote errors the same way.
        /// </summary>
        private void FinishEconomyRequestWithError(string operation, string message)
        {
            _economyRequestInFlight = false;
            _economyOperation = "";
            string error = "{\"operation\":\"" + JsonEscape(operation) +
                "\",\"payload\":{\"result\":false,\"error\":\"" +
                JsonEscape(message) + "\"}}";
            CCGameUiRuntime.OffscreenOverlay.SubmitBankEconomyResponse(error);
            PaymentLog("economy request rejected operation=" + operation + " error=" + message);
        }

        /// <summary>
        /// Ajax callback for economy requests. The request argument is not used. The reply is
        /// passed through unchanged when it starts with '{' after leading whitespace; otherwise it
        /// is replaced by a generic failure payload. In both cases it is wrapped with the operation
        /// name saved when the request was sent.
        /// </summary>
        private static void OnEconomyRequestComplete(object response, object ignoredRequest)
        {
            BankOverlay overlay = Ensure();
            string operation = overlay._economyOperation;
            overlay._economyOperation = "";
            overlay._economyRequestInFlight = false;
            string raw = response == null ? "" : response.ToString();
            string payload = raw.TrimStart().StartsWith("{", StringComparison.Ordinal)
                ? raw
                : "{\"result\":false,\"error\":\"Некорректный ответ сервера\"}";
            // A successful top-up reply must also carry a usable checkout. If
            // TryCompletePurchaseIntent cannot open one, the overlay is told the top-up failed,
            // even though the server reported success.
            if (operation == "topup" && JsonBool(payload, "result"))
            {
                string completionError;
                if (!TryCompletePurchaseIntent(payload, out completionError))
                {
                    payload = "{\"result\":false,\"error\":\"" +
                        JsonEscape(completionError) + "\"}";
                }
            }
            string wrapped = "{\"operation\":\"" + JsonEscape(operation) +
                "\",\"payload\":" + payload + "}";
            CCGameUiRuntime.OffscreenOverlay.SubmitBankEconomyResponse(wrapped);
            PaymentLog("economy response received operation=" + operation +
                " length=" + raw.Length.ToString());
            // Only successful operations that change game state trigger a social menu refresh.
            // state, topup and case_open are excluded; a top-up's refresh comes later from payment
            // tracking, once the payment is confirmed.
            if (JsonBool(payload, "result") && operation != "state" && operation != "topup"
                && operation != "case_open")
            {
                overlay.QueueSocialMenuRefresh();
            }
        }

        /// <summary>
        /// Sends a fixed-slot purchase to /api/game/bank/purchase for a command taken from the
        /// overlay. Its reply goes to OnPurchaseIntentComplete, and failures are only logged.
        /// Unlike the other senders, it calls the Ajax method directly rather than through
        /// BankNet.Invoke.
        /// </summary>
        private static void SendPurchaseIntent(int command)
        {
            try
            {
                PaymentLog("purchase command received value=" + command.ToString());
                Type mpType = FindGameType("mp");
                Type ajaxType = FindGameType("Ajax");
                if (mpType == null || ajaxType == null)
                {
                    PaymentLog("abort: game Ajax types unavailable");
                    Debug.LogWarning("[CCBANK] game Ajax types were not found");
                    return;
                }
                string baseUrl = ResolveAuthenticatedGameUrl(mpType);
                Uri gameUri;
                if (string.IsNullOrEmpty(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out gameUri))
                {
                    PaymentLog("abort: authenticated game URL unavailable");
                    Debug.LogWarning("[CCBANK] authenticated game URL is unavailable");
                    return;
                }
                PaymentLog("authenticated URL resolved host=" + gameUri.Host + " path=" + gameUri.AbsolutePath);
                UriBuilder builder = new UriBuilder(gameUri);
                builder.Path = "/api/game/bank/purchase";
                string query = builder.Query;
                if (query.StartsWith("?")) query = query.Substring(1);
                // Commands from 101 upward are promo slots counted from 101, and lower commands
                // are bank slots counted from 1. For example, 103 gives kind promo with slot 2,
                // and 3 gives kind bank with slot 2.
                string kind = command >= 101 ? "promo" : "bank";
                int slot = command >= 101 ? command - 101 : command - 1;
                string commandQuery = "kind=" + Uri.EscapeDataString(kind) + "&slot=" + slot;
                builder.Query = string.IsNullOrEmpty(query) ? commandQuery : query + "&" + commandQuery;

                MethodInfo requestMethod = null;
                MethodInfo[] methods = ajaxType.GetMethods(BindingFlags.Public | BindingFlags.Static);
                for (int i = 0; i < methods.Length; i++)
                {
                    ParameterInfo[] parameters = methods[i].GetParameters();
                    if (methods[i].Name == "Request" && parameters.Length == 2 &&
                        parameters[0].ParameterType == typeof(string) &&
                        typeof(Delegate).IsAssignableFrom(parameters[1].ParameterType))
                    {
                        requestMethod = methods[i];
                        break;
                    }
                }
                if (requestMethod == null)
                {
                    PaymentLog("abort: Ajax callback overload unavailable");
                    Debug.LogWarning("[CCBANK] authenticated Ajax callback method is unavailable");
                    return;
                }
                Type callbackType = requestMethod.GetParameters()[1].ParameterType;
                MethodInfo callback = typeof(BankOverlay).GetMethod("OnPurchaseIntentComplete",
                    BindingFlags.NonPublic | BindingFlags.Static);
                Delegate callbackDelegate = Delegate.CreateDelegate(callbackType, callback);
                requestMethod.Invoke(null, new object[] { builder.Uri.AbsoluteUri, callbackDelegate });
                PaymentLog("Ajax request invoked kind=" + kind + " slot=" + slot.ToString());
                Debug.Log("[CCBANK] purchase intent sent kind=" + kind + " slot=" + slot.ToString());
            }
            catch (Exception ex)
            {
                Exception real = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                PaymentLog("failure: " + real.GetType().FullName + ": " + real.Message);
                Debug.LogWarning("[CCBANK] purchase intent failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ajax callback for fixed-slot purchases. Nothing reports back to the overlay here, so
        /// failure reasons reach only the log.
        /// </summary>
        private static void OnPurchaseIntentComplete(object response, object ignoredRequest)
        {
            string raw = response == null ? "" : response.ToString();
            string ignored;
            TryCompletePurchaseIntent(raw, out ignored);
        }

        /// <summary>
        /// Validates a purchase reply and opens its checkout page. The reply needs a valid order_id
        /// and a base64, UTF-8 checkout_url_b64 value that decodes to an absolute URL. That URL
        /// must then pass the rule for the reply's payment_provider. On failure the method returns
        /// false with a user-facing message in error; a malformed base64 value throws and lands in
        /// the catch.
        /// </summary>
        private static bool TryCompletePurchaseIntent(string json, out string error)
        {
            error = "";
            try
            {
                PaymentLog("Ajax response received length=" + json.Length.ToString());
                string orderId = JsonString(json, "order_id");
                if (!IsPaymentOrderId(orderId))
                {
                    PaymentLog("abort: payment order id absent in response");
                    Debug.LogWarning("[CCBANK] payment order id was not returned by the server");
                    error = "Сервер не вернул идентификатор платежа";
                    return false;
                }

                int start = json.IndexOf("\"checkout_url_b64\":\"", StringComparison.Ordinal);
                if (start < 0)
                {
                    PaymentLog("abort: checkout link absent in response");
                    Debug.LogWarning("[CCBANK] payment link was not returned by the server");
                    error = "Сервер не вернул ссылку на оплату";
                    return false;
                }
                start += "\"checkout_url_b64\":\"".Length;
                // The encoded value ends at the next quote. An empty value (end equal to start)
                // counts as malformed.
                int end = json.IndexOf('"', start);
                if (end <= start)
                {
                    PaymentLog("abort: malformed checkout response");
                    Debug.LogWarning("[CCBANK] payment link response is malformed");
                    error = "Сервер вернул некорректную ссылку на оплату";
                    return false;
                }

                string encoded = json.Substring(start, end - start);
                string checkout = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                Uri checkoutUri;
                if (!Uri.TryCreate(checkout, UriKind.Absolute, out checkoutUri))
                {
                    PaymentLog("abort: invalid checkout URL");
                    Debug.LogWarning("[CCBANK] payment link is invalid");
                    error = "Ссылка на оплату некорректна";
                    return false;
                }
                string host = (checkoutUri.Host ?? "").ToLowerInvariant();
                string paymentProvider = JsonString(json, "payment_provider");
                // An empty payment_provider is treated as the default provider. Its checkout must
                // be HTTPS on port 443, on the provider's domain or one of its subdomains.
                bool validPlatega = string.IsNullOrEmpty(paymentProvider) ||
                    paymentProvider == "platega";
                bool platega = validPlatega &&
                    checkoutUri.Scheme == Uri.UriSchemeHttps &&
                    checkoutUri.Port == 443 &&
                    (host == "platega.io" || host.EndsWith(".platega.io"));
                bool telegram = paymentProvider == "telegram_stars" &&
                    IsTelegramStarsCheckout(checkoutUri);
                bool browserChoice = paymentProvider == "browser" &&
                    IsBrowserPaymentChoiceCheckout(checkoutUri);
                // Exactly one of the three provider rules must accept the URL. Otherwise nothing
                // is opened and nothing is tracked.
                if (!platega && !telegram && !browserChoice)
                {
                    PaymentLog("abort: checkout host rejected host=" + host);
                    Debug.LogWarning("[CCBANK] payment link host is not allowed");
                    error = "Ссылка на оплату не прошла проверку безопасности";
                    return false;
                }

                BankOverlay overlay = Ensure();
                // Browser-choice checkouts are opened but their order is not added to tracking.
                // Only the other two providers are polled for status.
                if (!browserChoice) overlay.BeginPaymentTracking(orderId);
                Application.OpenURL(checkoutUri.AbsoluteUri);
                PaymentLog("secure checkout opened host=" + host);
                Debug.Log("[CCBANK] secure payment page opened");
                return true;
            }
            catch (Exception ex)
            {
                PaymentLog("response failure: " + ex.GetType().FullName + ": " + ex.Message);
                Debug.LogWarning("[CCBANK] payment link handling failed: " + ex.Message);
                error = "Не удалось открыть безопасную страницу оплаты";
                return false;
            }
        }

        /// <summary>
        /// Accepts only one exact HTTPS page on port 443, with no user info and no query. Its
        /// fragment must be #token= followed by exactly 43 characters from letters, digits, '_' and
        /// '-', making 50 characters in all.
        /// </summary>
        private static bool IsBrowserPaymentChoiceCheckout(Uri checkout)
        {
            if (checkout == null || checkout.Scheme != Uri.UriSchemeHttps ||
                checkout.Port != 443 || !string.IsNullOrEmpty(checkout.UserInfo) ||
                !string.Equals(checkout.Host, "payments-portal.example", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(checkout.AbsolutePath, "/payment-choice.html", StringComparison.Ordinal) ||
                !string.IsNullOrEmpty(checkout.Query))
                return false;
            string fragment = checkout.Fragment ?? "";
            if (fragment.Length != "#token=".Length + 43 ||
                !fragment.StartsWith("#token=", StringComparison.Ordinal))
                return false;
            for (int i = "#token=".Length; i < fragment.Length; i++)
            {
                char c = fragment[i];
                if ((c < '0' || c > '9') && (c < 'A' || c > 'Z') &&
                    (c < 'a' || c > 'z') && c != '_' && c != '-')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts only one exact HTTPS path on t.me with no fragment. The query must be
        /// ?start=pay_ followed by exactly 48 lowercase hex characters, making 59 characters in
        /// all.
        /// </summary>
        private static bool IsTelegramStarsCheckout(Uri checkout)
        {
            if (checkout == null || checkout.Scheme != Uri.UriSchemeHttps ||
                checkout.Port != 443 ||
                !string.Equals(checkout.Host, "t.me", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(checkout.AbsolutePath, "/PaymentDeskExample", StringComparison.Ordinal) ||
                !string.IsNullOrEmpty(checkout.Fragment))
                return false;
            string query = checkout.Query ?? "";
            if (query.Length != "?start=pay_".Length + 48 ||
                !query.StartsWith("?start=pay_", StringComparison.Ordinal))
                return false;
            for (int i = "?start=pay_".Length; i < query.Length; i++)
            {
                char c = query[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the order and restarts the timers: a status poll in one second and an orders sync
        /// in two. The in-flight flag is cleared even if an older poll is still outstanding; that
        /// reply is later dropped by the order check in OnPaymentStatusComplete.
        /// </summary>
        private void BeginPaymentTracking(string orderId)
        {
            AddPaymentOrder(orderId);
            _paymentTracking = _paymentOrderIds.Count > 0;
            _paymentPollInFlight = false;
            _nextPaymentPoll = Time.realtimeSinceStartup + 1f;
            _nextPaymentSync = Time.realtimeSinceStartup + 2f;
            PaymentLog("payment tracking started pending_count=" + _paymentOrderIds.Count.ToString());
        }

        /// <summary>
        /// Polls the status of one pending order per call, taking them in turn. With three orders
        /// and the index at 2, it polls the third order and the index wraps to 0. The index
        /// advances before the id is validated, so an invalid entry cannot hold up the rotation.
        /// </summary>
        private void SendPaymentStatusRequest()
        {
            if (!_paymentTracking || _paymentOrderIds.Count == 0) return;
            if (_paymentPollIndex >= _paymentOrderIds.Count) _paymentPollIndex = 0;
            _paymentPollOrderId = _paymentOrderIds[_paymentPollIndex];
            _paymentPollIndex = (_paymentPollIndex + 1) % _paymentOrderIds.Count;
            if (!IsPaymentOrderId(_paymentPollOrderId)) return;
            _paymentPollInFlight = true;
            // This two-second timer only applies if no reply arrives. OnPaymentStatusComplete
            // replaces it with a three-second delay counted from the reply.
            _nextPaymentPoll = Time.realtimeSinceStartup + 2f;
            try
            {
                Uri target;
                if (!TryCreateAuthenticatedTarget("/api/game/bank/payment/status",
                        "order_id=" + Uri.EscapeDataString(_paymentPollOrderId), out target))
                {
                    _paymentPollInFlight = false;
                    PaymentLog("payment status deferred: authenticated URL unavailable");
                    return;
                }
                Type ajaxType = FindGameType("Ajax");
                MethodInfo requestMethod = ResolveAjaxRequestMethod(ajaxType);
                if (requestMethod == null)
                {
                    _paymentPollInFlight = false;
                    PaymentLog("payment status deferred: Ajax callback overload unavailable");
                    return;
                }
                Type callbackType = requestMethod.GetParameters()[1].ParameterType;
                MethodInfo callback = typeof(BankOverlay).GetMethod("OnPaymentStatusComplete",
                    BindingFlags.NonPublic | BindingFlags.Static);
                Delegate callbackDelegate = Delegate.CreateDelegate(callbackType, callback);
                BankNet.Invoke(requestMethod, null, new object[] { target.AbsoluteUri, callbackDelegate });
                PaymentLog("payment status request invoked");
            }
            catch (Exception ex)
            {
                _paymentPollInFlight = false;
                Exception real = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                PaymentLog("payment status request failed: " + real.GetType().FullName + ": " + real.Message);
            }
        }

        /// <summary>
        /// Handles a status reply. Any balance it carries is published first, even if the reply
        /// turns out to be for another order. Terminal statuses (CONFIRMED, CANCELED, CHARGEBACKED,
        /// FAILED) remove the order from tracking. Any other status keeps it in the rotation.
        /// </summary>
        private static void OnPaymentStatusComplete(object response, object ignoredRequest)
        {
            BankOverlay overlay = Ensure();
            overlay._paymentPollInFlight = false;
            overlay._nextPaymentPoll = Time.realtimeSinceStartup + 3f;
            try
            {
                string json = response == null ? "" : response.ToString();
                PublishAuthoritativePaymentBalance(json);
                string orderId = JsonString(json, "order_id");
                string status = JsonString(json, "status").ToUpperInvariant();
                if (!IsPaymentOrderId(orderId) ||
                    !string.Equals(orderId, overlay._paymentPollOrderId, StringComparison.OrdinalIgnoreCase))
                {
                    PaymentLog("payment status response ignored: order mismatch");
                    return;
                }
                PaymentLog("payment status received status=" + status);
                if (status == "CONFIRMED")
                {
                    long latestAt = JsonLong(json, "latest_fulfilled_at");
                    long count = JsonLong(json, "fulfilled_count");
                    bool fulfillmentChanged = true;
                    // When the reply has both fulfillment fields, a refresh happens only on the
                    // first sync or when either value has grown. Each baseline keeps the larger of
                    // old and new. For example, a baseline of count 5 at time 1000 with a reply of
                    // 5 and 1000 skips the refresh, while a reply with count 6 refreshes and
                    // stores 6. Without both fields, a confirmation always refreshes.
                    if (latestAt > 0L && count > 0L)
                    {
                        fulfillmentChanged = !overlay._paymentSyncInitialized ||
                            count > overlay._fulfilledPaymentCount ||
                            latestAt > overlay._latestFulfilledAt;
                        if (latestAt > overlay._latestFulfilledAt)
                            overlay._latestFulfilledAt = latestAt;
                        if (count > overlay._fulfilledPaymentCount)
                            overlay._fulfilledPaymentCount = count;
                        overlay._paymentSyncInitialized = true;
                    }
                    overlay.RemovePaymentOrder(orderId);
                    overlay._paymentTracking = overlay._paymentOrderIds.Count > 0;
                    if (fulfillmentChanged) overlay.QueueSocialMenuRefresh();
                    else PaymentLog("social menu refresh skipped: fulfillment already synchronized");
                }
                else if (status == "CANCELED" || status == "CHARGEBACKED" || status == "FAILED")
                {
                    overlay.RemovePaymentOrder(orderId);
                    overlay._paymentTracking = overlay._paymentOrderIds.Count > 0;
                }
            }
            catch (Exception ex)
            {
                PaymentLog("payment status response failed: " + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the server for its list of pending orders. The next sync is scheduled before
        /// sending: ten seconds away while orders are pending and sixty otherwise. A failed attempt
        /// therefore waits that long instead of retrying every frame.
        /// </summary>
        private void SendPaymentOrdersSync()
        {
            _paymentSyncInFlight = true;
            _nextPaymentSync = Time.realtimeSinceStartup +
                (_paymentOrderIds.Count > 0 ? 10f : 60f);
            try
            {
                Uri target;
                if (!TryCreateAuthenticatedTarget("/api/game/bank/payment/orders",
                        "_ts=" + DateTime.UtcNow.Ticks.ToString(), out target))
                {
                    _paymentSyncInFlight = false;
                    return;
                }
                Type ajaxType = FindGameType("Ajax");
                MethodInfo requestMethod = ResolveAjaxRequestMethod(ajaxType);
                if (requestMethod == null)
                {
                    _paymentSyncInFlight = false;
                    return;
                }
                Type callbackType = requestMethod.GetParameters()[1].ParameterType;
                MethodInfo callback = typeof(BankOverlay).GetMethod("OnPaymentOrdersSyncComplete",
                    BindingFlags.NonPublic | BindingFlags.Static);
                Delegate callbackDelegate = Delegate.CreateDelegate(callbackType, callback);
                BankNet.Invoke(requestMethod, null, new object[] { target.AbsoluteUri, callbackDelegate });
            }
            catch (Exception ex)
            {
                _paymentSyncInFlight = false;
                Exception real = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                PaymentLog("payment orders sync failed: " + real.GetType().FullName + ": " + real.Message);
            }
        }

        /// <summary>
        /// Reconciles the local order list with the server's. The reply is ignored unless result is
        /// true and pending_order_ids is present. Local orders missing from the server list are
        /// dropped and server orders missing locally are added, so afterwards the list matches the
        /// server's valid ids. An empty server array clears the list.
        /// </summary>
        private static void OnPaymentOrdersSyncComplete(object response, object ignoredRequest)
        {
            BankOverlay overlay = Ensure();
            overlay._paymentSyncInFlight = false;
            try
            {
                string json = response == null ? "" : response.ToString();
                PublishAuthoritativePaymentBalance(json);
                if (!JsonBool(json, "result") ||
                    json.IndexOf("\"pending_order_ids\"", StringComparison.Ordinal) < 0)
                {
                    PaymentLog("payment orders sync response ignored: pending order list unavailable");
                    return;
                }
                List<string> serverOrders = JsonPaymentOrderIds(json, "pending_order_ids");
                // The poll index is not touched here. SendPaymentStatusRequest wraps it back to 0
                // if this removal leaves it past the end.
                for (int i = overlay._paymentOrderIds.Count - 1; i >= 0; i--)
                {
                    string stored = overlay._paymentOrderIds[i];
                    bool allowed = false;
                    for (int j = 0; j < serverOrders.Count; j++)
                        if (string.Equals(stored, serverOrders[j], StringComparison.OrdinalIgnoreCase))
                        {
                            allowed = true;
                            break;
                        }
                    if (!allowed) overlay._paymentOrderIds.RemoveAt(i);
                }
                for (int i = 0; i < serverOrders.Count; i++) overlay.AddPaymentOrder(serverOrders[i]);
                overlay._paymentTracking = overlay._paymentOrderIds.Count > 0;
                overlay._nextPaymentSync = Time.realtimeSinceStartup +
                    (overlay._paymentTracking ? 10f : 60f);
                if (overlay._paymentTracking)
                {
                    overlay._nextPaymentPoll = Time.realtimeSinceStartup + 1f;
                }
                long latestAt = JsonLong(json, "latest_fulfilled_at");
                long count = JsonLong(json, "fulfilled_count");
                // The first sync only records the baseline, so fulfillments that already existed
                // at startup do not cause a refresh. Later, growth in either value replaces both
                // baselines with the reply's values and queues a refresh.
                if (!overlay._paymentSyncInitialized)
                {
                    overlay._latestFulfilledAt = latestAt;
                    overlay._fulfilledPaymentCount = count;
                    overlay._paymentSyncInitialized = true;
                }
                else if (count > overlay._fulfilledPaymentCount ||
                    latestAt > overlay._latestFulfilledAt)
                {
                    overlay._latestFulfilledAt = latestAt;
                    overlay._fulfilledPaymentCount = count;
                    overlay.QueueSocialMenuRefresh();
                }
                PaymentLog("payment orders synced pending_count=" + overlay._paymentOrderIds.Count.ToString());
            }
            catch (Exception ex)
            {
                PaymentLog("payment orders sync response failed: " + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the overlay a synthetic state response with the balances from any successful
        /// reply. vcur is published as contrabucks, and both values are clamped to 0..int.MaxValue.
        /// A missing field reads as 0 and is published as 0.
        /// </summary>
        private static void PublishAuthoritativePaymentBalance(string json)
        {
            if (!JsonBool(json, "result")) return;
            long donatePoints = JsonLong(json, "donate_points");
            long contrabucks = JsonLong(json, "vcur");
            donatePoints = Math.Max(0L, Math.Min(donatePoints, int.MaxValue));
            contrabucks = Math.Max(0L, Math.Min(contrabucks, int.MaxValue));
            string state = "{\"operation\":\"state\",\"payload\":{\"result\":true,\"donate_points\":" +
                donatePoints.ToString() + ",\"contrabucks\":" + contrabucks.ToString() + "}}";
            CCGameUiRuntime.OffscreenOverlay.SubmitBankEconomyResponse(state);
            PaymentLog("authoritative payment balance published dp=" + donatePoints.ToString() +
                " kb=" + contrabucks.ToString());
        }

        /// <summary>
        /// Only sets a flag, so it is cheap to call from any callback. Update picks the flag up and
        /// performs the actual refresh about a second later.
        /// </summary>
        private void QueueSocialMenuRefresh()
        {
            Interlocked.Exchange(ref _socialRefreshQueued, 1);
        }

        /// <summary>
        /// Finds static methods on the type named ie by name and signature and calls the best one
        /// available: RefreshLite(bool) with true, then RefreshLite(), then Refresh(). If none
        /// exists, the call is only logged. When several overloads match the same pattern, the last
        /// one found is used.
        /// </summary>
        private static void RefreshSocialMenuNow()
        {
            try
            {
                Type ieType = FindGameType("ie");
                if (ieType == null)
                {
                    PaymentLog("social refresh deferred: ie type unavailable");
                    return;
                }
                MethodInfo visibleRefresh = null, liteRefresh = null, fullRefresh = null;
                MethodInfo[] methods = ieType.GetMethods(BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.Static);
                for (int i = 0; i < methods.Length; i++)
                {
                    ParameterInfo[] parameters = methods[i].GetParameters();
                    if (methods[i].Name == "RefreshLite" && parameters.Length == 1 &&
                        parameters[0].ParameterType == typeof(bool))
                        visibleRefresh = methods[i];
                    else if (methods[i].Name == "RefreshLite" && parameters.Length == 0)
                        liteRefresh = methods[i];
                    else if (methods[i].Name == "Refresh" && parameters.Length == 0)
                        fullRefresh = methods[i];
                }
                if (visibleRefresh != null)
                {
                    visibleRefresh.Invoke(null, new object[] { true });
                    PaymentLog("social lite refresh invoked with inventory");
                }
                else if (liteRefresh != null)
                {
                    liteRefresh.Invoke(null, null);
                    PaymentLog("social lite refresh invoked");
                }
                else if (fullRefresh != null)
                {
                    fullRefresh.Invoke(null, null);
                    PaymentLog("social full refresh fallback invoked");
                }
                else
                {
                    PaymentLog("social refresh deferred: ie refresh methods unavailable");
                }
            }
            catch (Exception ex)
            {
                Exception real = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException : ex;
                PaymentLog("social refresh failed: " + real.GetType().FullName + ": " + real.Message);
            }
        }

        /// <summary>
        /// Draws nothing while hidden. When the legacy modal reports open, the overlay is drawn
        /// directly without the blocker window. Otherwise a transparent full-screen modal window is
        /// used, which keeps IMGUI input from reaching the game controls beneath. The very low
        /// GUI.depth puts it in front of other OnGUI drawing.
        /// </summary>
        private void OnGUI()
        {
            if (!_visible) return;
            if (CCGameSafetyRuntime.UiSafety.LegacyModalIsOpen())
            {
                GUI.depth = -1000000;
                CCGameUiRuntime.OffscreenOverlay.DrawCurrent(false);
                return;
            }
            if (_blockerStyle == null)
            {
                _blockerStyle = new GUIStyle();
                // A null background keeps the blocker window invisible, so only the overlay drawn
                // inside it shows.
                _blockerStyle.normal.background = null;
            }
            GUI.depth = -1000000;
            GUI.ModalWindow(BlockerWindowId, new Rect(0f, 0f, Screen.width, Screen.height),
                DrawInputBlocker, GUIContent.none, _blockerStyle);
        }

        private void DrawInputBlocker(int id)
        {
            CCGameUiRuntime.OffscreenOverlay.DrawCurrent(false);
        }

        private void Launch(string tab)
        {
            Launch(tab, "");
        }

        /// <summary>
        /// Closes any open overlay before showing the new tab and focus. The visibility mirror then
        /// takes ShowBank's return value until Update re-reads it.
        /// </summary>
        private void Launch(string tab, string focus)
        {
            CloseHelper();
            _visible = CCGameUiRuntime.OffscreenOverlay.ShowBank(tab, focus);
        }

        /// <summary>
        /// Called on Escape, on application quit, and before each launch, so closing must also be
        /// harmless when nothing is open.
        /// </summary>
        private void CloseHelper()
        {
            CCGameUiRuntime.OffscreenOverlay.CloseBank();
            _visible = false;
        }
    }
}

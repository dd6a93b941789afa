/*
 * Polls an account state address while the game's main menu is showing, and calls the game's
 * refresh routine when the returned revision differs from the last one seen. Tick does the work:
 * it binds the game's members by reflection once, follows menu entry and exit, drops a request
 * left unanswered too long, and sends a new one once the due time has passed. Replies come back
 * through the request object's complete and fail events, and Answered and Failed act only when
 * that object is the one request in flight. All state is static and shared by Tick, Focus, the two
 * handlers and Command, and an exception in Tick or Answered turns the feature off for the
 * session.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Asks only whether anything on the account moved, and has the menu
    // rebuilt when the revision changed.
    internal static class AccountSync
    {
        /// <summary>
        /// Ask sets the next due time this far ahead at the moment it sends, so the spacing counts
        /// from one send to the next, not from an answer.
        /// </summary>
        private const float Every = 30f;
        /// <summary>
        /// Seconds between entering the menu and the first ask.
        /// </summary>
        private const float AfterEntry = 2f;
        private const float FocusSpacing = 5f;
        /// <summary>
        /// Tick drops a request still unanswered after this many seconds and counts it as a
        /// failure.
        /// </summary>
        private const float Patience = 180f;
        /// <summary>
        /// After any failure the next ask is pushed this many seconds out.
        /// </summary>
        private const float AfterFailure = 60f;
        /// <summary>
        /// Ask derives the state address by swapping this path for StatePath inside the game's own
        /// inventory address, keeping whatever comes before and after it.
        /// </summary>
        private const string InventoryPath = "/player/inventory?";
        private const string StatePath = "/player/state?";
        private const BindingFlags Shared =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        private static bool _bound, _off;
        private static bool _menu, _inFlight, _baseline;
        private static bool _theirsDone;
        /// <summary>
        /// _askedAt starts far in the past so the first Focus is not held back by FocusSpacing;
        /// SwitchOffTheirs stops looking once realtimeSinceStartup passes _theirsUntil.
        /// </summary>
        private static float _askedAt = -100f, _theirsUntil = 600f;
        private static float _due, _sentAt;
        /// <summary>
        /// An empty revision means none is known yet; Tick then makes the next answer a baseline,
        /// and Ask leaves out the rev parameter.
        /// </summary>
        private static string _rev = "";
        /// <summary>
        /// The request object whose events count; clearing it makes a late answer or failure from
        /// that request a no-op.
        /// </summary>
        private static object _current;
        /// <summary>
        /// _failures counts failures in a row and goes back to zero on any answer that belongs to
        /// the current request.
        /// </summary>
        private static int _asks, _refreshes, _failures;
        // Set while a battle runs; the next entry into the menu only takes a
        // baseline.
        private static bool _fromBattle;
        private static string _last = "not asked yet";

        private static Type _mainMenu;
        private static MethodInfo _inventoryUrl, _refresh, _request;
        private static ConstructorInfo _call;
        private static EventInfo _complete, _fail;
        private static Delegate _done, _failed;

        internal static void Tick()
        {
            if (_off) return;
            try
            {
                if (!_bound) Bind();
                if (_off) return;
                float now = UnityEngine.Time.realtimeSinceStartup;
                // The search for the other poll goes on every tick until it is found or its time
                // limit passes.
                if (!_theirsDone) SwitchOffTheirs(now);

                bool battle = Kick.InBattle();
                if (battle) _fromBattle = true;
                // A running battle counts as the menu being down, even when the menu object is
                // active.
                bool onMenu = !battle && MenuUp();
                if (onMenu && !_menu)
                {
                    // For example, returning from a battle with revision "7" known: _fromBattle is
                    // true, so the next answer only stores its revision and does not refresh.
                    _baseline = _rev.Length == 0 || _fromBattle;
                    _fromBattle = false;
                    _due = now + AfterEntry;
                }
                // Leaving the menu abandons the request without counting a failure; its answer, if
                // it still comes, fails the ReferenceEquals check.
                if (!onMenu && _inFlight) { _inFlight = false; _current = null; }
                _menu = onMenu;
                if (!onMenu) return;

                // Example: sent at 100 s with no reply, then at 281 s the wait is over 180 s, so
                // the request is dropped and the next ask is set for 341 s.
                if (_inFlight && now - _sentAt > Patience)
                {
                    _inFlight = false;
                    _current = null;
                    Failure(now, $"no answer in {(int)Patience} s");
                }
                if (!_inFlight && now >= _due) Ask(now);
            }
            catch (Exception e) { Off("menu sync off for this session", e); }
        }

        // On a window coming forward.
        internal static void Focus()
        {
            // While failures are counted, focus does not pull the ask forward, so asks stay a
            // minute apart.
            if (_off || !_menu || _failures > 0) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // The ask moves to now only if at least five seconds passed since the last one and it
            // was due later: asked at 100, focus at 103 changes nothing; focus at 110 with due at
            // 130 lets the next Tick ask.
            if (now - _askedAt >= FocusSpacing && now < _due) _due = now;
        }

        private static void Bind()
        {
            // _bound is set first, so Bind runs only once even if it throws; Tick's catch then
            // turns sync off.
            _bound = true;
            // Types are looked up by name; a null type leaves every member taken from it null
            // instead of throwing.
            Type net = Game.Find("mp"), game = Game.Find("ie"), ajax = Game.Find("Ajax"), www = Game.Find("x");
            _mainMenu = Game.Find("MainMenu");
            _inventoryUrl = net?.GetMethod("get_USER_INVENTORY",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            _refresh = game?.GetMethod("RefreshLite",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (www != null)
            {
                _call = www.GetConstructor(new[] { typeof(string) });
                _complete = www.GetEvent("OnComplete", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _fail = www.GetEvent("OnFail", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            _request = ajax != null && www != null ? ajax.GetMethod("Request",
                BindingFlags.Public | BindingFlags.Static, null, new[] { www }, null) : null;
            if (_complete != null && _fail != null)
            {
                // CreateDelegate needs Answered and Failed to fit the game's event handler types,
                // both taking two objects; a mismatch throws and Tick turns sync off.
                _done = Delegate.CreateDelegate(_complete.EventHandlerType,
                    typeof(AccountSync).GetMethod(nameof(Answered), BindingFlags.NonPublic | BindingFlags.Static));
                _failed = Delegate.CreateDelegate(_fail.EventHandlerType,
                    typeof(AccountSync).GetMethod(nameof(Failed), BindingFlags.NonPublic | BindingFlags.Static));
            }
            // Ask and the handlers call these members without null checks, so one missing member
            // turns sync off before any request is made.
            if (_mainMenu == null || _inventoryUrl == null || _inventoryUrl.ReturnType != typeof(string) ||
                _refresh == null || _call == null || _request == null || _done == null)
                Off("menu sync off: a member of the game was not found");
        }

        // Instance and enabled.
        private static bool MenuUp()
            => UnityEngine.Object.FindObjectOfType(_mainMenu) is Behaviour b && b != null && b.isActiveAndEnabled;

        private static void Ask(float now)
        {
            string inventory = _inventoryUrl.Invoke(null, null) as string;
            int i = inventory == null ? -1 : inventory.IndexOf(InventoryPath, StringComparison.Ordinal);
            // When the game's address does not contain the inventory path, sync turns off instead
            // of building a guessed address.
            if (i < 0) { Off("menu sync off: the game's inventory address has no /player/inventory?"); return; }

            // Example: "base/player/inventory?id=1" becomes "base/player/state?id=1", then with
            // revision "7" and a third ask "base/player/state?id=1&rev=7&n=3".
            string url = inventory.Substring(0, i) + StatePath + inventory.Substring(i + InventoryPath.Length);
            if (_rev.Length > 0) url += "&rev=" + WWW.EscapeURL(_rev);
            // A counter at the end keeps every address new.
            _asks++;
            url += "&n=" + _asks;

            _inFlight = true;
            _sentAt = now;
            _askedAt = now;
            _due = now + Every;
            object www = _call.Invoke(new object[] { url });
            _current = www;
            // Handlers are attached to each new request object; the object is kept in _current,
            // and the handlers compare against it.
            _complete.AddEventHandler(www, _done);
            _fail.AddEventHandler(www, _failed);
            _request.Invoke(null, new[] { www });
        }

        private static void Answered(object response, object request)
        {
            // Only the request in flight counts; an answer from one that was abandoned or timed
            // out is ignored.
            if (!ReferenceEquals(request, _current)) return;
            _current = null;
            _inFlight = false;
            // Any answer from the current request clears the failure count, even one whose body
            // turns out unusable.
            _failures = 0;
            try
            {
                string body = response?.ToString() ?? "";
                string now = Value(body, "rev");
                // An unusable answer keeps the old revision and the due time set by Ask.
                if (Value(body, "result") != "true" || string.IsNullOrEmpty(now))
                {
                    _last = "an answer without a revision"; return;
                }
                // The baseline flag is used up by the first usable answer after entering the menu.
                bool first = _baseline; _baseline = false;
                // Both the server's flag and a new revision are needed: an answer with changed
                // true but the same rev "7" counts as unchanged.
                bool changed = Value(body, "changed") == "true" && now != _rev;
                // The revision is stored even when nothing is refreshed, so the next ask sends it.
                _rev = now;
                if (first || !changed) { _last = first ? "baseline on entering the menu" : "unchanged"; return; }

                // No rebuild while a battle loads.
                if (Kick.InBattle()) { _last = "changed during a battle load"; return; }

                _refreshes++;
                _last = "changed, menu refreshed";
                _refresh.Invoke(null, null);
            }
            catch (Exception e) { Off("menu sync off for this session", e); }
        }

        private static void Failed(object reason, object request)
        {
            if (!ReferenceEquals(request, _current)) return;
            _current = null;
            _inFlight = false;
            Failure(UnityEngine.Time.realtimeSinceStartup, "the site did not answer");
        }

        // The next ask comes sixty seconds out.
        private static void Failure(float now, string what)
        {
            _due = now + AfterFailure;
            _last = what;
            // The warning is logged only when the count first reaches three, not on every failure
            // after that.
            if (++_failures == 3)
                Debug.LogWarning("[CCNetcode] menu sync: the site did not answer three times in a row, asking once a minute");
        }

        // Switches the other menu poll off. It is found by name and may not be
        // loaded yet, so it is looked for until a time limit.
        private static void SwitchOffTheirs(float now)
        {
            // The search ends after the time limit whether or not the other poll was found;
            // _theirsDone then stops the calls from Tick.
            if (now > _theirsUntil) { _theirsDone = true; return; }
            if (_theirs == null) _theirs = Game.Loaded("CCMenuSyncRuntime.MenuSync", "CCMenuSync.Runtime");
            if (_theirs == null) return;
            Behaviour b = UnityEngine.Object.FindObjectOfType(_theirs) as Behaviour;
            if (b == null) return;
            // Only the component is disabled; its object stays, and the search stops once it is
            // switched off.
            b.enabled = false;
            _theirsDone = true;
        }

        private static Type _theirs;

        // One top-level value.
        private static string Value(string json, string key)
        {
            string k = "\"" + key + "\"";
            // A key not followed by a colon is skipped.
            int at = -1, found = json.IndexOf(k, StringComparison.Ordinal);
            while (found >= 0)
            {
                int colon = found + k.Length;
                while (colon < json.Length && char.IsWhiteSpace(json[colon])) colon++;
                if (colon < json.Length && json[colon] == ':') { at = colon; break; }
                // A match with no colon after it, such as the key appearing as a value, moves the
                // search one character on.
                found = json.IndexOf(k, found + 1, StringComparison.Ordinal);
            }
            if (at < 0) return null;
            at++;
            while (at < json.Length && char.IsWhiteSpace(json[at])) at++;
            // A key with nothing after its colon gives null, the same as an absent key.
            if (at >= json.Length) return null;
            if (json[at] == '"')
            {
                // A quoted value ends at the next quote character; escapes are not interpreted.
                int end = json.IndexOf('"', at + 1);
                return end < 0 ? null : json.Substring(at + 1, end - at - 1);
            }
            int stop = at;
            while (stop < json.Length && json[stop] != ',' && json[stop] != '}' && !char.IsWhiteSpace(json[stop])) stop++;
            return json.Substring(at, stop - at);
        }

        private static void Off(string what, Exception ex = null)
        {
            _off = true;
            // Exceptions from a reflected call come wrapped in TargetInvocationException, so the
            // inner one is logged to show the game's own error.
            Exception e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            Debug.LogWarning("[CCNetcode] " + what + (e == null ? "" : " (" + e.GetType().Name + ": " + e.Message + ")"));
        }

        internal static bool Command(object[] args)
        {
            // "now" as the second argument asks at once.
            if (args != null && args.Length > 1 && args[1] != null &&
                args[1].ToString().Trim().ToLowerInvariant() == "now") _due = 0f;
            Debug.Log($"[CCNetcode] menusync: {_asks} ask(s), {_refreshes} refresh(es), last: {_last}" +
                (_menu ? ", menu up" : "") + (_inFlight ? ", one in flight" : "") +
                (_theirsDone && _theirs != null ? ", their poll off" : "") + (_off ? " (off)" : ""));
            return false;
        }
    }
}

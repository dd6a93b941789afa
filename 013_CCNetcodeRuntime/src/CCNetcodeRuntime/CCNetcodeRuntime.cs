/*
 * Shows a full-screen ban plate over the game and tracks it through five states: idle, banned,
 * check-call, call over and lifted. Three inputs drive it: relay notices, a watch on another
 * module's forced-ban flag, and periodic polls of the game's auth check URL. Notice reads the word
 * under key 3 and moves the state, and Show fills the title, reason, term and message strings the
 * plate draws. Tick runs every half second to end calls, poll the site while banned and close the
 * game's error windows. Draw renders the plate each frame, with Plaque as the fallback when
 * BanLook throws. Game members are reached by reflection, and lookup failures log a warning at
 * most once, then degrade.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using CCHudVisual;
using CCMenuSyncRuntime;
using CCPickupRuntime;
using DaldaRix;
using SolviRa;
using CCProjectilePredictionRuntime;
using CCWeaponTransportRuntime;
using CCVoiceOptionsRuntime;

namespace CCNetcodeRuntime
{
    public static class Ban
    {
        /// <summary>
        /// Words recognised under key 3 of a notice table; the first two both raise the ban plate.
        /// </summary>
        private const string BannedWord = "account-banned";
        private const string RefusedWord = "auth-banned";
        private const string CallWord = "check-call";
        private const string CallEndWord = "check-call-end";

        /// <summary>
        /// Values of _state; StateIdle is the only one with no plate up, which is what Active
        /// tests.
        /// </summary>
        private const int StateIdle = 0;
        private const int StateBanned = 1;
        private const int StateCall = 2;
        private const int StateCallOver = 3;
        private const int StateLifted = 4;
        private const string Title = "ВЫ ЗАБАНЕНЫ!";
        private const string TitleCall = "ВЫЗОВ НА ПРОВЕРКУ";
        private const string TitleCallOver = "ПРОВЕРКА ЗАВЕРШЕНА";
        private const string TitleLifted = "БАН СНЯТ";
        private const string ReasonLabel = "Причина: ";
        private const string NoReason = "не указана";
        private const string TermLabel = "Срок: ";
        private const string Forever = "навсегда";
        private const string UntilWord = "до ";
        private const string SupportLine = "Поддержка: game-support.example/help";
        private const string CallLine = "Не закрывайте игру и лаунчер до конца проверки.";
        private const string CallOverLine = "Перезапустите игру, чтобы продолжить.";
        private const string QuitButton = "Выйти из игры";

        /// <summary>
        /// Seconds after a call ends cleanly during which Tick still raises the call-over plate if
        /// the site's plate comes up.
        /// </summary>
        private const float LateWatchSeconds = 10f;
        private const float TickSeconds = 0.5f;
        private const int MaxReason = 200;
        private const float SiteEverySeconds = 30f;
        private const float SiteTimeoutSeconds = 15f;
        /// <summary>
        /// Answers longer than this many characters are not parsed and count as unreadable.
        /// </summary>
        private const int MaxAnswer = 65536;
        /// <summary>
        /// While the site's flag cannot be bound, Watch retries the lookup only this often.
        /// </summary>
        private const float WatchLookSeconds = 10f;

        private static int _state;
        private static float _shownAt;
        private static float _lateUntil;
        private static float _nextTick;
        private static string _title;
        private static string _reasonLine;
        private static string _termLine;
        private static string _message;
        private static string _button;

        public static bool Active { get { return _state != StateIdle; } }
        public static bool Banned { get { return _state == StateBanned; } }
        /// <summary>
        /// True exactly for the three states whose plate carries the quit button.
        /// </summary>
        public static bool HoldsExit
        {
            get
            {
                return _state == StateBanned || _state == StateCallOver
                    || _state == StateLifted;
            }
        }
        /// <summary>
        /// Also true during the late watch after a call ends, although no plate is drawn then.
        /// </summary>
        public static bool Busy
        {
            get
            {
                return _state != StateIdle || (_lateUntil > 0f
                    && Time.realtimeSinceStartup < _lateUntil);
            }
        }

        /* The relay asks: the window out of its hand until it says otherwise. */
        public static bool Notice(int code, Hashtable data, bool walking)
        {
            try
            {
                // A null table, a missing key or a non-string value returns false, so the game's
                // own handling runs.
                string word = data != null && data.ContainsKey((byte)3)
                    ? data[(byte)3] as string : null;
                if (word == null) return false;
                bool banned = word == BannedWord || word == RefusedWord;
                bool call = word == CallWord;
                bool callEnd = word == CallEndWord;
                if (!banned && !call && !callEnd) return false;

                // Kick.InBattle separates a battle from a lobby for the decision below and for the
                // log text.
                bool battle = Kick.InBattle();
                /* A word about an account already ended is not a second plate. */
                bool ours = banned || (call && _state == StateIdle);
                /* To the lobby with it: a lobby has no battle to answer. */
                if (ours && !battle && (!walking || banned) && !Loadout.Release()
                    && !walking && _state != StateBanned && _state != StateLifted)
                {
                    // Declined only in a lobby, when not walking back, when no ban or lifted plate
                    // is already up and Loadout.Release returns false; by short-circuit, Release
                    // is called only once the earlier terms hold.
                    return false;
                }
                // Counts notices this class took over, shown as told= in Report.
                _told++;
                // Log tag, for example "check-call (7, lobby, walking back)".
                string how = word + " (" + code + (battle ? ", battle" : ", lobby")
                    + (walking ? ", walking back" : "") + ")";

                if (banned)
                {
                    // A fresh ban clears any earlier site verdict and sets the next poll to the
                    // first Tick; a repeated ban word keeps both.
                    if (_state != StateBanned)
                    {
                        _siteBanned = false;
                        _nextAsk = 0f;
                    }
                    // Marks the plate as battle-raised, so AskSite will not rewrite its reason or
                    // term.
                    _fromSite = false;
                    _reason = ReasonOf(data);
                    _until = UntilOf(data);
                    _listedPeer = null;
                    _callPeer = null;
                    Show(StateBanned, how);
                }
                else if (call)
                {
                    // A call word cannot replace a ban raised by a notice, but it can replace one
                    // raised by the site watch.
                    if (_state == StateBanned && !_fromSite)
                    {
                        Say(how + ", the ban stays");
                        return true;
                    }
                    /* The connection that carries it back is the one this window
                       rides: the boot on it is what ends the call. */
                    _callPeer = Connection();
                    // Clears any earlier room listing, so only a Listed call made after this point
                    // can end the call.
                    _listedPeer = null;
                    _reason = ReasonOf(data);
                    // -1 gives no term line on the call plate.
                    _until = -1;
                    Show(StateCall, how);
                }
                else
                {
                    // An end word does nothing unless a call plate is up.
                    if (_state != StateCall)
                    {
                        Say(how + ", nothing to end");
                        return true;
                    }
                    EndCall(how);
                }
                return true;
            }
            catch (Exception notice)
            {
                // Any throw hands the notice back to the game by returning false.
                Debug.LogWarning("[CCNetcode] ban: notice not read, the game's own"
                    + " window stays: " + notice.Message);
                return false;
            }
        }

        private static string _reason = "";
        /// <summary>
        /// -1 means no term line, 0 means forever, and a positive value is Unix seconds.
        /// </summary>
        private static long _until = -1;
        /// <summary>
        /// Last line passed to Say, shown by Report.
        /// </summary>
        private static string _last = "";
        private static int _told;
        private static int _plainFrom;
        /// <summary>
        /// One view object, refilled on every plain-fallback frame.
        /// </summary>
        private static readonly PlaqueView View = new PlaqueView();
        private static string _plainBody;
        private static bool _plain;
        private static bool _plainBroken;
        private static bool _clearBroken;
        private static bool _forcedNoted;
        private static MethodInfo _forced;
        /// <summary>
        /// Peer objects taken from the game connection; Tick compares them by reference to decide
        /// whether a call has ended.
        /// </summary>
        private static object _callPeer;
        private static object _listedPeer;
        private static bool _connectionBound;
        private static bool _connectionNoted;
        private static MethodInfo _connectionOf;
        private static FieldInfo _connectionPeer;
        private static Action _quit = null;
        /// <summary>
        /// Last kind passed to Heard, used to drop repeats and reported as site_answer.
        /// </summary>
        private static string _siteLast = "none";
        private static string _siteUrl = null;
        /// <summary>
        /// True when the current ban plate came from the site watch rather than from a notice.
        /// </summary>
        private static bool _fromSite;
        /// <summary>
        /// Set once the site has said banned; the plate lifts only when a clean answer follows
        /// this.
        /// </summary>
        private static bool _siteBanned;
        /// <summary>
        /// At most one site request is in flight; AskSite polls it on later ticks.
        /// </summary>
        private static UnityWebRequest _ask;
        private static float _askAt;
        private static float _nextAsk;
        private static float _nextWatch;
        private static float _watchLookAt;
        private static int _asked;
        private static MethodInfo _checkUrl;
        private static bool _checkUrlBound;
        private static bool _checkUrlNoted;
        private static bool _armed;
        private static bool _watchBroken;

        /// <summary>
        /// Reads key 5; callers have already checked that data is not null.
        /// </summary>
        private static string ReasonOf(Hashtable data)
        {
            return CleanReason(data.ContainsKey((byte)5)
                ? data[(byte)5] as string : null);
        }

        /* A reason is trimmed to MaxReason characters, and control characters
           turn into spaces. */
        private static string CleanReason(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return NoReason;
            char[] chars = reason.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsControl(chars[i])) chars[i] = ' ';
            }
            reason = new string(chars).Trim();
            if (reason.Length > MaxReason) reason = reason.Substring(0, MaxReason).TrimEnd();
            return reason.Length == 0 ? NoReason : reason;
        }

        /// <summary>
        /// Reads key 6. A value Convert cannot read, or a negative one, becomes -1, so no term line
        /// is shown.
        /// </summary>
        private static long UntilOf(Hashtable data)
        {
            if (!data.ContainsKey((byte)6)) return -1;
            try
            {
                long until = Convert.ToInt64(data[(byte)6], CultureInfo.InvariantCulture);
                return until < 0 ? -1 : until;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Example: 86400 is 1970-01-02 00:00 UTC, printed in local time. A value too large for
        /// DateTime throws and yields no line.
        /// </summary>
        private static string TermText(long until)
        {
            if (until < 0) return null;
            if (until == 0) return TermLabel + Forever;
            try
            {
                DateTime when = new DateTime(1970, 1, 1, 0, 0, 0,
                    DateTimeKind.Utc).AddSeconds(until).ToLocalTime();
                return TermLabel + UntilWord + when.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// _shownAt resets only when the state changes, so redrawing the same state keeps its start
        /// time. For a ban, _fromSite must be set before the call, because Show keeps it only for
        /// StateBanned.
        /// </summary>
        private static void Show(int state, string why)
        {
            if (_state != state) _shownAt = Time.realtimeSinceStartup;
            _state = state;
            // Any plate cancels a pending late watch.
            _lateUntil = 0f;
            if (state != StateBanned) _fromSite = false;
            if (state == StateBanned)
            {
                _title = Title;
                _reasonLine = ReasonLabel + _reason;
                _termLine = TermText(_until);
                _message = "Поддержка: game-site.example/help";
                _button = QuitButton;
            }
            else if (state == StateCall)
            {
                _title = TitleCall;
                _reasonLine = ReasonLabel + _reason;
                _termLine = null;
                _message = CallLine;
                _button = null;
            }
            else
            {
                _title = state == StateLifted ? TitleLifted : TitleCallOver;
                _reasonLine = null;
                _termLine = null;
                _message = CallOverLine;
                _button = QuitButton;
            }
            // The plain fallback's text, built from the reason line, the term line, a blank line,
            // then the message.
            _plainBody = (_reasonLine != null ? _reasonLine + "\n" : "")
                + (_termLine != null ? _termLine + "\n" : "") + "\n" + _message;
            BanLook.Load();
            Plaque.EnsureHost();
            Say(why + " -> " + StateName(state));
        }

        /// <summary>
        /// Only a definite reading of 0 from the site's flag closes the plate. A reading of up (1)
        /// or unreadable (-1) leaves the call-over plate asking for a restart.
        /// </summary>
        private static void EndCall(string said)
        {
            _listedPeer = null;
            _callPeer = null;
            int forced = Forced(true);
            if (forced != 0)
            {
                Show(StateCallOver, said + (forced > 0
                    ? ", the site's plate is up" : ", the site's plate cannot be read"));
                return;
            }
            _state = StateIdle;
            // Starts the late watch that Tick and Busy honour.
            _lateUntil = Time.realtimeSinceStartup + LateWatchSeconds;
            Plaque.EnsureHost();
            Say(said + ", the plate is gone");
        }

        /* Only a connection that listed a room after the call began may take the
           call away - a room list answers the question a ban boot left standing. */
        public static void Listed()
        {
            if (_state != StateCall) return;
            object peer = Connection();
            if (peer != null) _listedPeer = peer;
        }

        /// <summary>
        /// Returns the peer of the game's current connection, or null when it cannot be found.
        /// Reflection binding is tried once, and a failure leaves every later call returning null.
        /// </summary>
        private static object Connection()
        {
            try
            {
                if (!_connectionBound)
                {
                    _connectionBound = true;
                    // Looks for a static get_Connection on type js, plus the instance field whose
                    // type has JoinRoom(Hashtable, Hashtable).
                    Type js = Game.Find("js");
                    if (js != null)
                    {
                        _connectionOf = js.GetMethod("get_Connection",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                            Type.EmptyTypes, null);
                        /* The peer is the one game field whose type reaches the
                           game's JoinRoom - singly, or unread. */
                        foreach (FieldInfo field in js.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            if (field.FieldType.GetMethod("JoinRoom",
                                       BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                                       new[] { typeof(Hashtable), typeof(Hashtable) }, null) != null)
                            {
                                // The first match keeps the field. A second match clears it and
                                // stops the loop, so two candidates leave no peer at all.
                                _connectionPeer = _connectionPeer == null ? field : null;
                                if (_connectionPeer == null) break;
                            }
                        }
                    }
                }
                if (_connectionOf == null || _connectionPeer == null)
                {
                    NoteConnection("js.Connection or its peer not found");
                    return null;
                }
                object carrier = _connectionOf.Invoke(null, null);
                // A null connection object gives a null peer without reading the field.
                return carrier == null ? null : _connectionPeer.GetValue(carrier);
            }
            catch (Exception bad)
            {
                NoteConnection(bad.Message);
                return null;
            }
        }

        /// <summary>
        /// Warns once; later failures stay silent.
        /// </summary>
        private static void NoteConnection(string why)
        {
            if (_connectionNoted) return;
            _connectionNoted = true;
            Debug.LogWarning("[CCNetcode] ban: the connection cannot be told ("
                + why + "), a call ends by its word only");
        }

        /* Is the site's own plate up - and is that a reading we can trust:
           1 up, 0 down, -1 unreadable. */
        private static int Forced(bool note)
        {
            try
            {
                if (_forced == null)
                {
                    Type notices = Game.Loaded("CCBanNoticeRuntime.BanNotice", "CCBanNotice.Runtime");
                    PropertyInfo forced = notices == null ? null : notices.GetProperty("IsForced",
                        BindingFlags.Static | BindingFlags.NonPublic);
                    MethodInfo got = forced == null ? null : forced.GetGetMethod(true);
                    if (got != null && got.ReturnType == typeof(bool))
                    {
                        _forced = got;
                    }
                }
                if (_forced != null) return (bool)_forced.Invoke(null, null) ? 1 : 0;
            }
            catch (Exception) { }
            // Only callers passing true can log, and only the first time.
            if (note && !_forcedNoted)
            {
                _forcedNoted = true;
                Debug.LogWarning("[CCNetcode] ban: CCBanNotice.IsForced not found,"
                    + " call end asks for a restart");
            }
            return -1;
        }

        /* A hand that never touches a ban still needs the plate standing at a
           boot - and only standing: arming never draws what was never raised. */
        public static void Arm()
        {
            if (_armed) return;
            _armed = true;
            try
            {
                GameObject go = new GameObject("CCNetcode ban watch");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<BanWatch>();
            }
            catch (Exception watch)
            {
                Debug.LogWarning("[CCNetcode] ban: no watch on the site's plate,"
                    + " the ban plate comes on a battle's word only: " + watch.Message);
            }
        }

        /* Reads only - the Tick does the asking and the using. */
        internal static void Watch()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextWatch || _watchBroken) return;
            _nextWatch = now + TickSeconds;
            if (_state != StateIdle || (_lateUntil > 0f && now <= _lateUntil)) return;
            if (_forced == null && now < _watchLookAt) return;
            // Spaces out the reflection lookup while the flag is still unbound.
            if (_forced == null) _watchLookAt = now + WatchLookSeconds;
            if (Forced(false) <= 0) return;
            try
            {
                _reason = NoReason;
                _until = -1;
                _listedPeer = null;
                _callPeer = null;
                _fromSite = _siteBanned = true;
                _nextAsk = 0f;
                Show(StateBanned, "the site's plate is up and none of ours");
            }
            catch (Exception bad)
            {
                // A throw here turns the watch off for the rest of the session.
                _watchBroken = true;
                Debug.LogWarning("[CCNetcode] ban: the watch on the site's plate"
                    + " is off: " + bad.Message);
            }
        }

        /// <summary>
        /// Works in two phases. With no request out, it sends one when _nextAsk is due. With one in
        /// flight, it waits until the request is done or 15 s old, then reads the answer and acts
        /// on the verdict.
        /// </summary>
        private static void AskSite(float now)
        {
            if (_ask == null)
            {
                if (now < _nextAsk) return;
                // Set before sending, so a missing URL or a failed send also waits 30 s.
                _nextAsk = now + SiteEverySeconds;
                string url = CheckUrl();
                if (url == null) return;
                try
                {
                    // Separator choice: "host/check" gets "?", "host/check?a=1" gets "&", and
                    // "host/check?" or "host/check?a=1&" gets nothing.
                    string cut = url.IndexOf('?') < 0 ? "?"
                        : url.EndsWith("?") || url.EndsWith("&") ? "" : "&";
                    // The UTC tick count makes every request URL different.
                    _ask = UnityWebRequest.Get(url + cut + "_ccnet_ban="
                        + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                    _ask.disposeDownloadHandlerOnDispose = true;
                    _askAt = now;
                    _ask.Send();
                    _asked++;
                }
                catch (Exception bad)
                {
                    DropAsk();
                    Heard("not sent (" + bad.GetType().Name + ")");
                }
                return;
            }
            bool done = _ask.isDone;
            if (!done && now - _askAt < SiteTimeoutSeconds) return;
            string answer = null;
            string failed = null;
            try
            {
                // Checked in order: timeout, then network error, then a non-200 status; only a 200
                // body is read as the answer.
                if (!done) failed = "timeout";
                else if (_ask.isError) failed = "network error";
                else if (_ask.responseCode != 200) failed = "http " + _ask.responseCode;
                else answer = _ask.downloadHandler.text;
            }
            catch (Exception bad) { failed = "unreadable (" + bad.GetType().Name + ")"; }
            DropAsk();
            // The next poll is counted from when this answer was handled, not from when it was
            // sent.
            _nextAsk = now + SiteEverySeconds;
            string why = null;
            long until = -1;
            int verdict = answer == null ? -1 : SiteVerdict(answer, out why, out until);
            if (verdict > 0)
            {
                _siteBanned = true;
                why = CleanReason(why);
                // Only a site-raised plate takes the site's reason and term, and it is redrawn
                // only when one of them changed.
                if (_fromSite)
                {
                    if (why != _reason || until != _until)
                    {
                        _reason = why;
                        _until = until;
                        Show(StateBanned, "the site names the ban");
                    }
                }
                Heard("banned");
            }
            else if (verdict == 0 && _siteBanned)
            {
                Heard("clean");
                Show(StateLifted, "the site says the ban is gone");
            }
            else Heard(failed ?? (verdict == 0 ? "clean, but the site never said"
                + " banned to this plate" : "an answer it does not read"));
        }

        /// <summary>
        /// Clears the field first, then aborts an unfinished request and disposes it, swallowing
        /// errors from either step.
        /// </summary>
        private static void DropAsk()
        {
            UnityWebRequest ask = _ask;
            _ask = null;
            if (ask == null) return;
            try { if (!ask.isDone) ask.Abort(); } catch (Exception) { }
            try { ask.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// Logs a site outcome only when it differs from the last one, so a steady answer every 30
        /// s logs once.
        /// </summary>
        private static void Heard(string kind)
        {
            if (kind == _siteLast) return;
            _siteLast = kind;
            Say("the site: " + kind);
        }

        /* { banned: true, reason?, until_unix? } anywhere in the answer, or the
           check's own shape: result true, user_id present. */
        private static int SiteVerdict(string text, out string reason, out long until)
        {
            reason = null;
            until = -1;
            string error;
            Dictionary<string, object> root = text.Length <= MaxAnswer
                ? RelayJson.Parse(text, out error) as Dictionary<string, object> : null;
            if (root == null) return -1;
            object field;
            if (SaysBanned(root))
            {
                if (root.TryGetValue("reason", out field)) reason = field as string;
                if (root.TryGetValue("until_unix", out field)) until = SiteUntil(field);
                return 1;
            }
            // Clean needs result to be the boolean true and user_id to be present with a non-empty
            // text form.
            bool result = root.TryGetValue("result", out field) && field is bool && (bool)field;
            if (result && root.TryGetValue("user_id", out field) && field != null
                && Convert.ToString(field, CultureInfo.InvariantCulture).Length > 0) return 0;
            return -1;
        }

        /// <summary>
        /// Recurses through maps and lists. Keys "ban" or "banned" with the value true, or "req"
        /// equal to "banned" in any case, count; for example {"data":[{"Banned":true}]} returns
        /// true.
        /// </summary>
        private static bool SaysBanned(object node)
        {
            Dictionary<string, object> map = node as Dictionary<string, object>;
            if (map != null)
            {
                foreach (KeyValuePair<string, object> pair in map)
                {
                    string key = pair.Key.ToLowerInvariant();
                    if ((key == "ban" || key == "banned") && pair.Value is bool && (bool)pair.Value) return true;
                    if (key == "req" && string.Equals(pair.Value as string, "banned",
                        StringComparison.OrdinalIgnoreCase)) return true;
                    if (SaysBanned(pair.Value)) return true;
                }
                return false;
            }
            List<object> list = node as List<object>;
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                if (SaysBanned(list[i])) return true;
            }
            return false;
        }

        /* A term of none, or at or past the calendar's end, reads as forever. */
        private static long SiteUntil(object value)
        {
            double number;
            if (value is double) number = (double)value;
            else if (!(value is string) || !double.TryParse((string)value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out number)) return -1;
            if (double.IsNaN(number)) return -1;
            return number <= 0 || number >= 253402300799d ? 0 : (long)number;
        }

        /// <summary>
        /// A non-null _siteUrl is returned without reflection. Otherwise mp.AUTH_CHECK_URL is bound
        /// once, as a property or a raw getter returning string, and read on every call.
        /// </summary>
        private static string CheckUrl()
        {
            if (_siteUrl != null) return _siteUrl;
            try
            {
                if (!_checkUrlBound)
                {
                    _checkUrlBound = true;
                    Type mp = Game.Find("mp");
                    PropertyInfo url = mp == null ? null : mp.GetProperty("AUTH_CHECK_URL",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    MethodInfo got = url != null ? url.GetGetMethod(true)
                        : mp == null ? null : mp.GetMethod("get_AUTH_CHECK_URL",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                            Type.EmptyTypes, null);
                    if (got != null && got.ReturnType == typeof(string)) _checkUrl = got;
                }
                string link = _checkUrl == null ? null : _checkUrl.Invoke(null, null) as string;
                if (!string.IsNullOrEmpty(link)) return link;
                NoteCheckUrl(_checkUrl == null ? "mp.AUTH_CHECK_URL not found"
                    : "mp.AUTH_CHECK_URL is empty");
            }
            catch (Exception bad) { NoteCheckUrl(bad.GetType().Name); }
            return null;
        }

        /// <summary>
        /// Heard drops repeats, and the warning is logged only once.
        /// </summary>
        private static void NoteCheckUrl(string why)
        {
            Heard("not asked (" + why + ")");
            if (_checkUrlNoted) return;
            _checkUrlNoted = true;
            Debug.LogWarning("[CCNetcode] ban: the site cannot be asked (" + why
                + "), the ban plate does not lift by itself");
        }

        /// <summary>
        /// Runs at most twice a second. Idle handles only the late watch, a call ends when the
        /// listed peer differs from the call's peer, and a ban polls the site. All non-idle states
        /// then close the game's error windows, with the argument false only during a call.
        /// </summary>
        public static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextTick) return;
            _nextTick = now + TickSeconds;
            try
            {
                // A request left over from a ban that has since changed state is discarded.
                if (_ask != null && _state != StateBanned) DropAsk();
                if (_state == StateIdle)
                {
                    if (_lateUntil <= 0f) return;
                    if (now > _lateUntil) _lateUntil = 0f;
                    else if (Forced(true) > 0) Show(StateCallOver,
                        "the site's plate came up after the call ended");
                    return;
                }
                if (_state == StateCall && _callPeer != null && _listedPeer != null
                    && !ReferenceEquals(_callPeer, _listedPeer))
                {
                    EndCall("a room list on a new connection without the call's word");
                    return;
                }
                if (_state == StateBanned)
                {
                    try { AskSite(now); }
                    catch (Exception asking)
                    {
                        DropAsk();
                        Heard("failed (" + asking.GetType().Name + ")");
                    }
                }
                // A false return from ClearNotices stops all later attempts.
                if (!_clearBroken && !Kick.ClearNotices(_state != StateCall))
                {
                    _clearBroken = true;
                    Debug.LogWarning("[CCNetcode] ban: the game's error windows cannot"
                        + " be closed under the plate");
                }
            }
            catch (Exception bad)
            {
                _clearBroken = true;
                Debug.LogWarning("[CCNetcode] ban: tick: " + bad.Message);
            }
        }

        /// <summary>
        /// Returns true when this frame belongs to a plate. It tries BanLook first; if that throws,
        /// it switches to Plaque from the next frame on, and a Plaque failure returns false from
        /// then on.
        /// </summary>
        public static bool Draw()
        {
            if (_state == StateIdle) return false;
            bool quit = false;
            if (!_plain)
            {
                try { quit = BanLook.Draw(_title, _reasonLine, _termLine, _message, _button, _shownAt); }
                catch (Exception bad)
                {
                    _plain = true;
                    _plainFrom = Time.frameCount + 1;
                    Debug.LogWarning("[CCNetcode] ban: the plate could not be drawn,"
                        + " the game's window look from now on: " + bad.Message);
                    return true; /* this frame's window goes the same way */
                }
            }
            if (_plain)
            {
                if (_plainBroken) return false; /* nothing of ours can be drawn */
                // For the one frame in which BanLook failed, this returns true without drawing.
                if (Time.frameCount < _plainFrom) return true; /* the game's window passes once */
                try
                {
                    View.Title = _title;
                    View.Body = _plainBody;
                    View.Primary = _button;
                    View.Secondary = null;
                    View.Backdrop = 1f;
                    View.ShownAt = _shownAt;
                    // A result of 1 is taken as the primary (quit) button.
                    quit = Plaque.Draw(View) == 1;
                }
                catch (Exception bad)
                {
                    _plainBroken = true;
                    Debug.LogWarning("[CCNetcode] ban: no plate can be drawn: " + bad.Message);
                    return false;
                }
            }
            if (quit) Quit();
            return true;
        }

        /// <summary>
        /// Runs _quit when one is set, and otherwise quits the application.
        /// </summary>
        private static void Quit()
        {
            Say("quit pressed");
            Action hook = _quit;
            if (hook != null) hook();
            else Application.Quit();
        }

        private static void Say(string text)
        {
            _last = text;
            Debug.Log("[CCNetcode] ban: " + text);
        }

        private static string StateName(int state)
        {
            if (state == StateBanned) return "banned";
            if (state == StateCall) return CallWord;
            if (state == StateCallOver) return "check-call-over";
            if (state == StateLifted) return "ban-lifted";
            return "idle";
        }

        /// <summary>
        /// One-line status for diagnostics. call_conn is UNKNOWN when the call's peer could not be
        /// read, word before any listing, listed for the same peer and new for a different one.
        /// Forced(false) reads the flag without logging.
        /// </summary>
        public static string Report()
        {
            float late = _lateUntil - Time.realtimeSinceStartup;
            int forced = Forced(false);
            return "ban: state=" + StateName(_state) + " told=" + _told
                + " reason=\"" + _reason + "\" until=" + _until
                + (_state == StateCall ? " call_conn="
                    + (_callPeer == null ? "UNKNOWN"
                    : _listedPeer == null ? "word" : ReferenceEquals(_callPeer, _listedPeer)
                    ? "listed" : "new") : "")
                + " look=" + (_plainBroken ? "BROKEN" : _plain ? "PLAIN" : "plate")
                + (_clearBroken ? " clear=BROKEN" : "")
                + " late_watch_s=" + (_lateUntil > 0f && late > 0f ? (int)late : 0)
                + " site_plate=" + (forced > 0 ? "up" : forced == 0 ? "down" : "UNREADABLE")
                + (_state == StateBanned ? " raised_by=" + (_fromSite ? "site" : "battle")
                    + " site_said_banned=" + (_siteBanned ? 1 : 0) : "")
                + " site_asks=" + _asked + " site_answer=\"" + _siteLast + "\""
                + (_armed ? "" : " watch=OFF")
                + " last=\"" + _last + "\"";
        }
    }

    /// <summary>
    /// Carries the per-frame Watch call for the object Arm creates.
    /// </summary>
    public sealed class BanWatch : MonoBehaviour
    {
        void Update() { Ban.Watch(); }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace CCNetcodeRuntime
{
    // ===================================================================
    //  CCRelayList — the signed relay list.
    //
    //  The client fetches one flat, static JSON file with a single GET. A
    //  list is taken only when it opens against the pinned keys. Ids,
    //  addresses and group names are the server's, taken verbatim.
    // ===================================================================

    public static class RelayList
    {
        // Two pinned public key slots, so a key can roll without an update.
        private const string Key1 = "3HveRb8Pztgda9aQZCHLkFbB1KMG8a7nTK0k8HlGn0PU9DIm3eldUafqfGuQt4px08UlmPnRN7JdieDMj_1cLCGLs5zjMknkiAyqot0ouePZi734IwVPg3SgBJEz-Voaf3TWrjZNssJJpcAca4VgYuYR6Ayb_BRrgDUEo7-dr2gU2f1nPBB-tE2CPUW5QpcuxLG3aD75J-349pZWGNyUF2KnkKCE9cvImm-bj7gWxXqksQaD2mWGbT5I9hNGpAT_iDI972j6uzia87IO9q2bAouniw6EUmcDbAp3eFzlDs1GR-NaoFO7vciIWF8jgW_A2_YvZD7fC0e35Qw832NEYQGEm1UZF-4i_Yv58AbtR4XyRKHEsatxtwVtwQNbOxNTGrMVI4bnLJxZvEqLuE0oo0R9gCCGBenBCt82iO5ef5KLdVx87bSOkF97xLMn7vymxlFTHb8HHnHy9K8qrlaNlWFXayzGmgP1joa_YhwDM9R6_eg6hHVlGD0USrAw-oHh.AQAB";
        private const string Key2 = "1SeedGZvBXkmMfWweRDxedQJd3pIkjOr-sCPTrWMpnDrNMlnQ6UCevV9rih8G0rZmrIqcb6vlWgtDDJwXPdZTc_bynccmShyuJ2pOU2vVhjBevfrcD3oQrUuJe_EmWNPhUeINQH7-aOEhsS6y4b3EA5gdbLdtF5VcZUK1AdaOWFWwhkSgP-zkh5C-TtN8I4pXB5ltxMrWz5EGwjO5LysMHgoPY4vA8GT0ZplZKqDwKP_KIvf9wsKdimGplZGxLZ-5GZFIkPBOGLa2OmEl4K9H86hNgjcenhIku_wNLAkBZELy1yDGFBKBWn1RrKE1VbZ6qnbjKW0ssC_EkwfLr2baybZ5G3VtJHLUymLX1KHOCocJ7Mdx4XUHEgIJNtOpgY5e1UOX7wvt2itzRDoGhNFChgF5BdAb-94U30gwWw3xe1Rc4xVwzYCNhqygnqZ0NC2o2a3WI97_jJKq8_xQG-t1gCvzQYerI3MEJfU1K3K3g8W_rmKVjE4sYm6KAa5zDq5.AQAB";

        private const string StandKey1 = "";
        private const string StandKey2 = "";

        internal const string PrefsKeyMain = "cc_relays_v1_main";
        internal const string PrefsKeyTest = "cc_relays_v1_test";
        internal const string PrefsKeyStand = "cc_relays_v1_stand";

        private const string MainUrl = "https://game-relays.example/api/game/relays";
        private const string StandUrl = "https://stand.game-relays.example/relays.signed.json";
        private const string NodePath = "/relays.signed.json";
        private static readonly string[] MainNodes = new string[] { "relay1.game-relays.example", "relay2.game-relays.example" };

        private const float WatchdogSeconds = 12f;
        private const float MainRefreshSeconds = 30f * 60f;
        private const float StandRefreshSeconds = 5f * 60f;
        private const float RetrySeconds = 5f * 60f;
        private const float FirstFetchDelaySeconds = 6f;

        private static RelayListData _current;
        private static long _acceptedIat;
        private static bool _loaded;
        private static string _source = "built in";
        private static string _lastError = "";

        // Counters, server-report only.
        public static int Taken;
        public static int Rejected;
        public static int FetchFailures;

        // In-flight fetch state, polled from Tick with a watchdog.
        private static UnityWebRequest _req;
        private static float _reqAt;
        private static float _nextFetchAt = -1f;
        private static readonly List<string> Urls = new List<string>();
        private static int _sourceIndex;

        // Test-only key overrides; null means the pinned keys are used.
        internal static string TestKey1 = null;
        internal static string TestKey2 = null;

        public static string BuildTarget()
        {
            return "main";
        }

        public static string Audience()
        {
            return "main";
        }

        public static RelayListData Current
        {
            get { Load(); return _current; }
        }

        private static string PrefsKey
        {
            get
            {
                if (Audience() != "main") return PrefsKeyStand;
                return BuildTarget() == "main" ? PrefsKeyMain : PrefsKeyTest;
            }
        }

        private static float RefreshSeconds
        {
            get { return Audience() == "main" ? MainRefreshSeconds : StandRefreshSeconds; }
        }

        public static string Source
        {
            get { return _source; }
        }

        public static string LastError
        {
            get { return _lastError; }
        }

        // False when no key is configured for this audience; nothing is
        // fetched then.
        public static bool HasKeys
        {
            get { return Keys().Count > 0; }
        }

        // Which keys this audience accepts.
        internal static Dictionary<string, string> Keys()
        {
            string aud = Audience();
            string k1 = TestKey1 ?? Key1;
            string k2 = TestKey2 ?? Key2;
            string k3 = TestKey1 ?? "";
            string k4 = TestKey2 ?? "";
            return RelayListCheck.KeysFor(aud, k1, k2, k3, k4);
        }

        private static RelayInfo R(string id, string ip, string grp)
        {
            RelayInfo r = new RelayInfo();
            r.Id = id;
            r.Ip = ip;
            r.Grp = grp;
            return r;
        }

        // The built-in list: signed by nobody and flagged legacy. Only the
        // main audience gets relays in it.
        public static RelayListData Builtin()
        {
            RelayListData l = new RelayListData();
            l.Schema = "cc-relays-v1";
            l.Aud = Audience();
            l.Mode = "off";
            l.Iat = 0;
            l.Exp = 0x1FFFFFFFFFFFFFFF;
            l.Legacy = true;
            if (l.Aud == "main")
            {
                l.Relays.Add(R("msk-vdsina-ru-1", "203.0.113.10", "vdsina-msk"));
                l.Relays.Add(R("de-senko-1", "203.0.113.11", "senko-de"));
            }
            return l;
        }

        // ---- acceptance ----------------------------------------------------

        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            _current = Builtin();
            try
            {
                string file = PlayerPrefs.GetString(PrefsKey, "");
                if (file.Length > 0)
                {
                    string why;
                    RelayListData d = RelayListCheck.Open(
                        file, Audience(), Keys(), RelayCore.UnixNow(), false, 0, out why);
                    if (d != null) Adopt(d, "cache");
                    else
                    {
                        // A cache left by an older build (or signed by a key this
                        // build no longer trusts) is dropped, not fought over.
                        _lastError = "cache: " + why;
                        PlayerPrefs.DeleteKey(PrefsKey);
                    }
                }
            }
            catch (Exception e) { _lastError = "cache: " + e.Message; }
        }

        private static void Adopt(RelayListData d, string source)
        {
            _current = d;
            _acceptedIat = d.Iat;
            _source = source;
            Taken++;
        }

        // Acceptance. Returns 1 for a newer list (caller applies it), 0 for
        // the same list again, -1 for anything rejected — in which case
        // nothing else the client believes may change. On success the exact
        // signed bytes are cached.
        public static int Offer(string file, string source, RelayNet net)
        {
            Load();
            // The corrected clock is used only once it is known.
            string why;
            bool ok = net != null && net.Clock.Known;
            long now = ok ? net.Clock.Correct(RelayCore.UnixNow()) : RelayCore.UnixNow();
            RelayListData d = RelayListCheck.Open(
                file, Audience(), Keys(), now, ok, _acceptedIat, out why);
            if (d == null)
            {
                Rejected++;
                _lastError = source + ": " + why;
                return -1;
            }
            bool same = d.Iat == _acceptedIat && _source != "built in";
            // Adopt before the cache write.
            if (!same) Adopt(d, source);
            try { PlayerPrefs.SetString(PrefsKey, file); PlayerPrefs.Save(); }
            catch (Exception) { }
            return same ? 0 : 1;
        }

        // Reset for tests: drops the accepted list and the counters.
        internal static void ForgetForTest()
        {
            _loaded = false;
            _current = null;
            _acceptedIat = 0;
            _source = "built in";
            _lastError = "";
            FetchFailures = Rejected = Taken = 0;
        }
        // ---- fetching ------------------------------------------------------

        // One source per Update until something accepts: the primary address
        // first, then the node mirrors.
        //
        // A successful fetch schedules the next one a refresh period out, so
        // a rotation, an outage or a hostile edit all heal within that window.
        // On a total failure the built-in list keeps serving, and the fetch is
        // retried in five minutes.
        public static void Tick(float now, RelayNet net)
        {
            Load();
            if (!HasKeys) return;
            if (_req != null) { Poll(now, net); return; }
            if (_nextFetchAt < 0f) _nextFetchAt = now + FirstFetchDelaySeconds;
            if (now < _nextFetchAt) return;

            Urls.Clear();
            if (Audience() == "main")
            {
                Urls.Add("https://game-portal.example/api/game/relays");
                for (int i = 0; i < MainNodes.Length; i++) Urls.Add("https://" + MainNodes[i] + NodePath);
            }
            else Urls.Add(StandUrl);
            if (Urls.Count == 0) { _nextFetchAt = now + RefreshSeconds; return; }
            _sourceIndex = 0;
            Start(now);
        }

        private static void Start(float now)
        {
            try
            {
                _req = UnityWebRequest.Get(Urls[_sourceIndex]);
                _req.disposeDownloadHandlerOnDispose = true;
                _reqAt = now;
                _req.Send();
            }
            catch (Exception e)
            {
                _lastError = "fetch: " + e.Message;
                _req = null;
                Next(now);
            }
        }

        private static void Poll(float now, RelayNet net)
        {
            bool done = _req.isDone;
            if (!done && now - _reqAt < WatchdogSeconds) return;

            string file = null;
            string why = null;
            try
            {
                if (!done) { why = "timeout"; _req.Abort(); }
                else if (_req.isError || _req.responseCode != 200)
                    why = _req.isError ? _req.error : ("http " + _req.responseCode);
                else file = _req.downloadHandler.text;
            }
            catch (Exception e) { why = e.Message; }
            try { _req.Dispose(); } catch (Exception) { }
            _req = null;

            string src = Urls[_sourceIndex];
            if (file != null)
            {
                int r = file.Length > 0 && file.Length <= 140000
                    ? Offer(file, SourceName(src), net) : -1;
                if (r >= 0)
                {
                    // Accepted, or already held. One refresh cadence for both,
                    // so a full cache does not poll harder than a fresh one.
                    _nextFetchAt = now + RefreshSeconds;
                    return;
                }
                why = "rejected";
            }
            FetchFailures++;
            if (why != "rejected") _lastError = SourceName(src) + ": " + why;
            Next(now);
        }

        private static void Next(float now)
        {
            _sourceIndex++;
            if (_sourceIndex < Urls.Count) Start(now);
            // Out of sources: retry later.
            else _nextFetchAt = now + RetrySeconds;
        }

        private static string SourceName(string url)
        {
            int i = url.IndexOf("://", StringComparison.Ordinal);
            string host = i >= 0 ? url.Substring(i + 3) : url;
            int slash = host.IndexOf('/');
            return slash < 0 ? host : host.Substring(0, slash);
        }

        // ---- reporting -----------------------------------------------------

        public static string Report()
        {
            Load();
            RelayListData d = _current;
            return "list: source=" + _source +
                   " aud=" + d.Aud +
                   " mode=" + d.Mode +
                   " relays=" + d.Relays.Count +
                   " legacy=" + d.Legacy +
                   " iat=" + d.Iat +
                   " keys=" + (HasKeys ? "set" : "UNSET (no signed list is accepted)") +
                   " taken=" + Taken + " rejected=" + Rejected +
                   " fetch_failures=" + FetchFailures +
                   (_lastError.Length > 0 ? " last_error=\"" + _lastError + "\"" : "");
        }
    }
}

/*
 * Polls an HTTP server for player state and, when it reports a change, calls a static UpdateMoney
 * method on a WebCall type found by reflection. Ensure creates one persistent host object, and
 * Awake reads the base URL and ccid from a config file and schedules the first check one second
 * later. Update checks every five seconds, but only while an enabled MainMenu behaviour exists,
 * and the _polling flag allows one request at a time. The rev returned by the server is stored and
 * sent back on later requests.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CCMenuSyncRuntime
{
    public sealed class MenuSync : MonoBehaviour
    {
        private string _serverRoot = "http://127.0.0.1:5000";
        private string _ccid = "YOUR_CCID";
        /// <summary>
        /// Stays empty until a response carries a rev, and while it is empty the rev parameter is
        /// left out of the URL.
        /// </summary>
        private string _revision = "";

        /// <summary>
        /// Both Ensure and Awake set this, so the most recent Awake wins.
        /// </summary>
        private static MenuSync _instance;
        private bool _polling;
        /// <summary>
        /// Uses real time, so polling keeps its pace even when timeScale is zero.
        /// </summary>
        private float _nextPollAt;

        public static void Ensure()
        {
            if (_instance != null) return;
            GameObject g = new GameObject("CCMenuSync");
            DontDestroyOnLoad(g);
            _instance = g.AddComponent<MenuSync>();
        }

        void Awake()
        {
            _instance = this;
            LoadServerConfig();
            _nextPollAt = Time.realtimeSinceStartup + 1f;
        }

        void Update()
        {
            if (_polling || Time.realtimeSinceStartup < _nextPollAt) return;
            // The next check is scheduled before the menu test, so a hidden menu still waits five
            // seconds before it is checked again.
            _nextPollAt = Time.realtimeSinceStartup + 5f;

            if (!IsMainMenuVisible()) return;
            StartCoroutine(PollState());
        }

        private void LoadServerConfig()
        {
            try
            {
                // The file is read from the parent folder of Application.dataPath.
                string path = Path.Combine(Path.GetDirectoryName(Application.dataPath), "ccserver.cfg");
                if (!File.Exists(path)) return;

                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    string s = line.Trim();
                    int e = s.IndexOf('=');
                    // Skips lines with no '=' and lines whose key would be empty.
                    if (e <= 0) continue;
                    string key = s.Substring(0, e).Trim();
                    string val = s.Substring(e + 1).Trim();
                    if (key == "base_url" && val.StartsWith("http")) _serverRoot = val.TrimEnd('/');
                    else if (key == "ccid" && val.Length > 0) _ccid = val;
                }
            }
            catch (Exception x)
            {
                Debug.Log("[CCMenuSync] config error: " + x.Message);
            }
        }

        private IEnumerator PollState()
        {
            _polling = true;
            string url = _serverRoot + "/api/game/player/state?ccid=" + WWW.EscapeURL(_ccid);
            if (!string.IsNullOrEmpty(_revision))
                url += "&rev=" + WWW.EscapeURL(_revision);

            WWW www = new WWW(url);
            // Resumes once the request has finished, whether it succeeded or failed.
            yield return www;

            try
            {
                if (string.IsNullOrEmpty(www.error) && !string.IsNullOrEmpty(www.text))
                {
                    string rev = JsonString(www.text, "rev");
                    bool changed = JsonBool(www.text, "changed");
                    if (!string.IsNullOrEmpty(rev)) _revision = rev;
                    if (changed) InvokeClientMoneyRefresh();
                }
            }
            catch (Exception x)
            {
                Debug.Log("[CCMenuSync] poll error: " + x.Message);
            }
            finally
            {
                // Cleared in finally, so a parse or invoke error does not stop later polls.
                _polling = false;
            }
        }

        private static bool IsMainMenuVisible()
        {
            try
            {
                // Scans every loaded MonoBehaviour on each check and matches only the simple type
                // name, so the namespace is ignored.
                UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(typeof(MonoBehaviour));
                if (all == null) return false;
                for (int i = 0; i < all.Length; i++)
                {
                    UnityEngine.Object o = all[i];
                    MonoBehaviour mb = o as MonoBehaviour;
                    if (mb != null && mb.enabled && mb.GetType().Name == "MainMenu") return true;
                }
            }
            catch { }
            return false;
        }

        private static void InvokeClientMoneyRefresh()
        {
            Type t = FindType("WebCall");
            if (t == null) return;
            // Invoked with no arguments, so a match must take no parameters, and anything it
            // throws is caught by the handler in PollState.
            MethodInfo m = t.GetMethod("UpdateMoney", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (m != null) m.Invoke(null, null);
        }

        private static Type FindType(string name)
        {
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                // Returns the first assembly's match, and because the name has no namespace only a
                // global-namespace WebCall is found.
                Type t = asms[i].GetType(name, false);
                if (t != null) return t;
            }
            return null;
        }

        private static string JsonString(string json, string key)
        {
            // Matches only a quoted value that contains no quote characters, so {"rev":"a1"} gives
            // "a1" and a missing key gives "".
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        private static bool JsonBool(string json, string key)
        {
            // Matches a literal true in any case, so "changed":TRUE counts, and any other value or
            // a missing key gives false.
            return Regex.IsMatch(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*true", RegexOptions.IgnoreCase);
        }
    }
}

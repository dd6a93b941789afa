using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The download ticket taken from the lobby's room properties and added
    // to map download requests for the known download hosts.
    public static class MapTicket
    {
        private const string Key = "map_ticket";
        private const string Prefix = "ccm1.";
        private const string BundlePath = "/api/test-maps/bundles/";
        private const string MainPath = "/download?map=";
        private const string MainAudience = "contracity-maps-main";
        private const string MainSite = "game-site.example";
        private const string MainCaddy = "maps-main.example";
        private const string StandMaps = "maps-stand.example";
        private const int MaxLength = 1024;
        // The life of a ticket whose claims give none.
        private const float DefaultLife = 600f;
        // The longest a claimed life is believed.
        private const float MaxLife = 900f;

        // The ticket itself is never logged.
        private static string _ticket;
        private static float _at;
        private static float _life;
        private static bool _staleLogged;
        private static bool _faultLogged;
        private static bool _main;

        internal static bool Present
        {
            get { return _ticket != null; }
        }
        public static int Received;
        public static int Cleared;
        public static int Decorated;

        // A fault while reading the lobby answer is reported once.
        public static void OnLobbyEvent(int code, System.Collections.Hashtable data)
        {
            // Only events 103 and 125 are read for the ticket.
            if (code != 103 && code != 125)
                return;
            try
            {
                var props = data != null && data.ContainsKey(245) ? data[245] as System.Collections.Hashtable : null;
                if (props == null)
                    return;
                string t = props.ContainsKey(Key) ? props[Key] as string : null;
                if (!WellFormed(t))
                {
                    if (_ticket != null)
                        Cleared++;
                    _ticket = null;
                    return;
                }
                _ticket = t;
                _at = Time.realtimeSinceStartup;
                _life = Life(t);
                _main = Text(Payload(t), "\"aud\":") == MainAudience;
                _staleLogged = false;
                Received++;
            }
            catch (Exception e)
            {
                _ticket = null;
                if (!_faultLogged)
                {
                    _faultLogged = true;
                    Debug.LogWarning("[CCNetcode] map ticket: lobby answer unreadable (" + e.GetType().Name + ")");
                }
            }
        }

        // Adds the ticket to a download URL on one of the known hosts. Any
        // other URL, and one that already carries a ticket, is returned
        // untouched.
        public static string Decorate(string url)
        {
            var ticket = _ticket;
            if (ticket == null || url == null
                || url.IndexOf(_main ? MainPath : BundlePath, StringComparison.Ordinal) < 0
                || !OwnHost(url, _main))
                return url;
            if (url.IndexOf("?t=", StringComparison.Ordinal) >= 0 || url.IndexOf("&t=", StringComparison.Ordinal) >= 0)
                return url;
            if (!_staleLogged && Time.realtimeSinceStartup - _at > _life)
            {
                // Kept on purpose: the request still carries the ticket.
                _staleLogged = true;
                Debug.LogWarning("[CCNetcode] map ticket: sent " + Mathf.RoundToInt(Time.realtimeSinceStartup - _at)
                    + " s after it arrived, past its " + Mathf.RoundToInt(_life) + " s");
            }
            Decorated++;
            return url + (url.IndexOf('?') >= 0 ? "&t=" : "?t=") + ticket;
        }

        // Whether a URL points at one of the download hosts the ticket is
        // meant for: http or https, a host of plain host characters with an
        // optional numeric port, compared caseless.
        private static bool OwnHost(string url, bool main)
        {
            int scheme = url.IndexOf("://", StringComparison.Ordinal);
            if (scheme <= 0)
                return false;
            var proto = url.Substring(0, scheme);
            if (!proto.Equals("https", StringComparison.OrdinalIgnoreCase)
                && !proto.Equals("http", StringComparison.OrdinalIgnoreCase))
                return false;
            int start = scheme + 3, end = start;
            while (end < url.Length && url[end] != '/' && url[end] != '?' && url[end] != '#' && url[end] != '\\')
                end++;
            if (end < url.Length && url[end] == '\\')
                return false;
            string host = url.Substring(start, end - start);
            int port = host.IndexOf(':');
            if (port >= 0)
            {
                // A port is one to five digits and nothing else.
                var portText = host.Substring(port + 1);
                if (portText.Length == 0 || portText.Length > 5)
                    return false;
                for (int k = 0; k < portText.Length; k++)
                    if (portText[k] < '0' || portText[k] > '9')
                        return false;
                host = host.Substring(0, port);
            }
            if (host.Length == 0)
                return false;
            for (int k = 0; k < host.Length; k++)
            {
                char c = host[k];
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '.' && c != '-')
                    return false;
            }
            host = host.ToLowerInvariant();
            return main
                ? host == MainSite || host == MainCaddy || host.EndsWith(".game-site.example", StringComparison.Ordinal)
                : host == StandMaps;
        }

        internal static string State()
        {
            if (_ticket == null)
                return "none";
            return "age " + Mathf.RoundToInt(Time.realtimeSinceStartup - _at)
                + "/" + Mathf.RoundToInt(_life) + " s";
        }

        internal static string Report()
        {
            return "map ticket: " + State() + " received=" + Received + " cleared=" + Cleared
                + " decorated=" + Decorated;
        }

        // Shape only: the prefix, then two URL-safe base64 parts joined by
        // a single dot.
        private static bool WellFormed(string ticket)
        {
            if (ticket == null || ticket.Length > MaxLength || !ticket.StartsWith(Prefix, StringComparison.Ordinal))
                return false;
            int dots = 0;
            for (int i = Prefix.Length; i < ticket.Length; i++)
            {
                char c = ticket[i];
                if (c == '.') { dots++; continue; }
                if (c < 'A' || c > 'Z')
                    if (c < 'a' || c > 'z')
                        if (c < '0' || c > '9')
                            if (c != '-' && c != '_')
                                return false;
            }
            return dots == 1 && ticket[ticket.Length - 1] != '.' && ticket[Prefix.Length] != '.';
        }

        // exp - iat from the claims, capped at MaxLife.
        private static float Life(string ticket)
        {
            var json = Payload(ticket);
            if (json == null)
                return DefaultLife;
            long iat = Number(json, "\"iat\":");
            long exp = Number(json, "\"exp\":");
            if (iat <= 0 || exp <= iat)
                return DefaultLife;
            return Mathf.Min((float) (exp - iat), MaxLife);
        }

        private static string Payload(string ticket)
        {
            try
            {
                int first = Prefix.Length, second = ticket.IndexOf('.', first);
                var part = ticket.Substring(first, second - first).Replace('-', '+').Replace('_', '/');
                part = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(part));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The quoted string after a key in the claims, or null.
        private static string Text(string json, string key)
        {
            if (json == null)
                return null;
            int i = json.IndexOf(key, StringComparison.Ordinal);
            if (i < 0)
                return null;
            i += key.Length;
            while (i < json.Length && json[i] == ' ')
                i++;
            if (i >= json.Length || json[i] != '"')
                return null;
            int end = json.IndexOf('"', i + 1);
            return end < 0 ? null : json.Substring(i + 1, end - i - 1);
        }

        // A bounded unsigned number after a key, or -1 when there is none.
        private static long Number(string json, string key)
        {
            int i = json.IndexOf(key, StringComparison.Ordinal);
            if (i < 0)
                return -1;
            i += key.Length;
            while (i < json.Length && json[i] == ' ')
                i++;
            long n = 0;
            int digits = 0;
            while (i < json.Length && json[i] >= '0' && json[i] <= '9' && digits < 15)
            {
                n = n * 10 + (json[i] - '0');
                i++;
                digits++;
            }
            return digits > 0 ? n : -1;
        }
    }
}

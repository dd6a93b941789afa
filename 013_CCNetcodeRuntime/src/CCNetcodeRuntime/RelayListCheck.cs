using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace CCNetcodeRuntime
{
    // Opens a signed relay list. The file is a JSON object
    //   { "kid": "k1", "payload": "<base64url of the list's JSON>", "sig": "<base64url>" }
    // whose sig is RSA PKCS#1 v1.5 over SHA-256 of the payload text, made with
    // the key the audience pins under kid (a key is "<modulus>.<exponent>", both
    // base64url). The list must be of this schema and audience, in date, and not
    // older than the one already taken.
    public static class RelayListCheck
    {
        public const string Schema = "cc-relays-v1";
        private const long SkewS = 300, UnknownClockS = 86400;

        // The main audience trusts the two pinned keys, every other one the test keys.
        public static Dictionary<string, string> KeysFor(string aud, string k1, string k2, string k3, string k4)
        {
            var keys = new Dictionary<string, string>();
            bool main = aud == "main";
            if (!string.IsNullOrEmpty(main ? k1 : k3)) keys["k1"] = main ? k1 : k3;
            if (!string.IsNullOrEmpty(main ? k2 : k4)) keys["k2"] = main ? k2 : k4;
            return keys;
        }

        public static RelayListData Open(string file, string aud, Dictionary<string, string> keys, long now, bool clockKnown, long acceptedIat, out string why)
        {
            try
            {
                var outer = Json(file, out why);
                if (outer == null) return null;
                string kid = outer.ContainsKey("kid") ? outer["kid"] as string : null;
                string payload = outer.ContainsKey("payload") ? outer["payload"] as string : null;
                byte[] sig = RelayCore.Base64Url(outer.ContainsKey("sig") ? outer["sig"] as string : null);
                string key;
                if (kid == null || !keys.TryGetValue(kid, out key)) { why = "unknown key " + kid; return null; }
                if (payload == null || sig == null || !Verify(key, Encoding.ASCII.GetBytes(payload), sig)) { why = "bad signature"; return null; }
                byte[] body = RelayCore.Base64Url(payload);
                var list = body == null ? null : Json(Encoding.UTF8.GetString(body), out why);
                if (list == null) { why = "payload: " + why; return null; }

                var d = new RelayListData();
                d.Schema = Text(list, "schema");
                d.Aud = Text(list, "aud");
                d.Mode = Text(list, "mode");
                d.Iat = (long)Number(list, "iat");
                d.Exp = (long)Number(list, "exp");
                d.CanaryPercent = (int)Number(list, "canary_percent");
                d.Legacy = list.ContainsKey("legacy") && list["legacy"] is bool && (bool)list["legacy"];
                if (d.Schema != Schema) { why = "schema " + d.Schema; return null; }
                if (d.Aud != aud) { why = "audience " + d.Aud; return null; }
                long slack = clockKnown ? SkewS : UnknownClockS;
                if (d.Iat > now + slack) { why = "issued in the future"; return null; }
                if (d.Exp <= now - slack) { why = "expired"; return null; }
                if (d.Iat < acceptedIat) { why = "older than the list in use"; return null; }
                if (d.Mode != "on" && d.Mode != "off" && d.Mode != "canary") { why = "mode " + d.Mode; return null; }

                object node;
                if (list.TryGetValue("canary_uids", out node) && node is List<object>)
                    foreach (object uid in (List<object>)node) if (uid is double) d.CanaryUids.Add((long)(double)uid);
                if (list.TryGetValue("relays", out node) && node is List<object>)
                    foreach (object one in (List<object>)node)
                    {
                        var r = one as Dictionary<string, object>;
                        IPAddress ip;
                        if (r == null || Text(r, "id").Length == 0 || !IPAddress.TryParse(Text(r, "ip"), out ip)) { why = "a relay without id or address"; return null; }
                        var info = new RelayInfo { Id = Text(r, "id"), Ip = Text(r, "ip"), Grp = Text(r, "grp") };
                        if (r.ContainsKey("port")) info.Port = RelayTune.Clamp((long)Number(r, "port"), 1, 65535);
                        if (r.ContainsKey("weight")) info.Weight = RelayTune.Clamp((long)Number(r, "weight"), 0, 1000);
                        info.Spare = r.ContainsKey("spare") && r["spare"] is bool && (bool)r["spare"];
                        d.Relays.Add(info);
                    }
                if (list.TryGetValue("tune", out node)) d.Tune.Apply(node as Dictionary<string, object>);
                why = null;
                return d;
            }
            catch (Exception ex)
            {
                why = ex.Message;
                return null;
            }
        }

        private static bool Verify(string key, byte[] data, byte[] sig)
        {
            int dot = key.IndexOf('.');
            if (dot <= 0) return false;
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = RelayCore.Base64Url(key.Substring(0, dot)), Exponent = RelayCore.Base64Url(key.Substring(dot + 1)) });
                return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        private static Dictionary<string, object> Json(string text, out string why)
        {
            var map = RelayJson.Parse(text ?? "", out why) as Dictionary<string, object>;
            if (map == null && why == null) why = "not an object";
            return map;
        }

        private static string Text(Dictionary<string, object> map, string key)
        {
            object v;
            return map.TryGetValue(key, out v) && v is string ? (string)v : "";
        }

        private static double Number(Dictionary<string, object> map, string key)
        {
            object v;
            return map.TryGetValue(key, out v) && v is double ? (double)v : 0d;
        }
    }
}

/*
 * Sends menu clicks whose string parameter starts with "url:" to the system browser after
 * MenuLinkRule has vetted the address. Open returns true only when it opened a page; false tells
 * the caller to run the stock click.
 */
using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // A menu button whose parameter reads "url:<address>" opens that page.
    // Any other parameter, or an address the rule refuses, leaves the stock
    // click to run.
    public static class MenuLink
    {
        const string Prefix = "url:";

        public static bool Open(object parameter)
        {
            var text = parameter as string;
            // Non-string or unprefixed parameters return false without logging; the prefix match
            // is ordinal and case-sensitive.
            if (text == null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            try
            {
                var uri = MenuLinkRule.Allowed(text.Substring(Prefix.Length));
                if (uri == null)
                {
                    Debug.LogWarning("[CCNetcode] menu link refused (not an http(s) address of portal.example): the stock click runs");
                    return false;
                }
                // Opens the parsed, normalized form rather than the raw text.
                Application.OpenURL(uri.AbsoluteUri);
                Debug.Log("[CCNetcode] menu link opened: " + uri.Host);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CCNetcode] menu link failed (" + ex.GetType().Name + "): the stock click runs");
                return false;
            }
        }
    }

    internal static class MenuLinkRule
    {
        // the longest address accepted
        internal const int MaxLength = 300;

        internal static Uri Allowed(string text)
        {
            if (text == null || text.Length == 0 || text.Length > MaxLength) return null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c <= 0x20 || c >= 0x7F || c == '\\') return null;
            }
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri)) return null;
            // Only http and https schemes pass.
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;
            // a port, a credential or a raw address is never what a page
            // button means; the host has to be the site itself
            if (!uri.IsDefaultPort || uri.UserInfo.Length != 0
                || uri.HostNameType != UriHostNameType.Dns) return null;
            var host = uri.Host.ToLowerInvariant();
            // Accepts the exact host or any subdomain; "xportal.example" fails because the suffix
            // check requires the leading dot.
            if (host != "portal.example" && !host.EndsWith(".portal.example", StringComparison.Ordinal)) return null;
            return uri;
        }
    }
}

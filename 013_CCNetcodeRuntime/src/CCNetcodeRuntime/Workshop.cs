/*
 * Keeps two tables of per-weapon upgrade text and answers lookups from them through UpgradeText.
 * Response takes /shop/items listings and runs them through Scan, a single-pass JSON check that
 * unescapes only the texts of weapon rows; it publishes a new table only when the rows differ from
 * the current one. OnServer takes the battle's room properties, parses the line string under key
 * 22 with ParseLines, and publishes or clears the battle table, which UpgradeText consults first.
 * Published tables are swapped whole with Interlocked.Exchange and nothing writes to them
 * afterwards, so a reader holding one sees the same entries throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// The upgrade texts of the server's /shop/items listing and of the
    /// battle's own lines.  The listing is scanned without building a
    /// string for every value.
    /// </summary>
    public static class Workshop
    {
        /// <summary>
        /// Response ignores any URL that does not contain this path somewhere, so a host prefix or
        /// a query string makes no difference.
        /// </summary>
        private const string ShopPath = "/shop/items";
        /// <summary>
        /// Nesting limit for Scan's per-level arrays; a listing nested deeper is treated as
        /// unreadable, exactly like malformed JSON.
        /// </summary>
        private const int MaxDepth = 64;

        /// <summary>
        /// Codes for the last key Scan read, as set by Classify; KeyOther covers every key the scan
        /// does not use, and pending goes back to it after each value.
        /// </summary>
        private const int KeyOther = 0;
        private const int KeyWeaponId = 1;
        private const int KeyText = 2;
        private const int KeyLocalizedText = 3;
        private const int KeyWeap = 4;
        private const int KeyItems = 5;
        private const int KeyUpg = 6;

        /// <summary>
        /// Scan's parser states, each naming what may come next. ValueOrClose follows '[' and
        /// KeyOrClose follows '{', so empty containers close. Value and Key follow ':' or ',', so a
        /// trailing comma is rejected. End is reached once the top-level value is complete, and any
        /// further non-blank character then makes the text unreadable.
        /// </summary>
        private const int Value = 0;
        private const int ValueOrClose = 1;
        private const int KeyOrClose = 2;
        private const int Key = 3;
        private const int Colon = 4;
        private const int CommaOrClose = 5;
        private const int End = 6;

        private const byte LinesKey = 22;
        /// <summary>
        /// Record and Unit are the ASCII record and unit separator control characters that frame
        /// the records read by ParseLines.
        /// </summary>
        private const char Record = '\u001E';
        private const char Unit = '\u001F';

        /// <summary>
        /// Set after any exception in Response and never cleared, which stops all later listing
        /// scans; the table already published stays in use.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Counts unreadable listings so that only the first three log a warning; _badValues does
        /// the same for battle values that are not text.
        /// </summary>
        private static int _unreadable;
        /// <summary>
        /// The battle table that UpgradeText checks first; it is null whenever the current battle
        /// carries no lines.
        /// </summary>
        private static Dictionary<int, string> _battle;
        /// <summary>
        /// _battleText and _battleLines cache the last parsed line string and its table, so an
        /// unchanged string is published again without being parsed.
        /// </summary>
        private static string _battleText;
        private static Dictionary<int, string> _battleLines;
        private static int _badValues;
        /// <summary>
        /// The site table starts empty, so UpgradeText can answer before any listing has arrived.
        /// </summary>
        private static Dictionary<int, string> _texts = new Dictionary<int, string>();

        /// <summary>
        /// Reads the weapon rows of a /shop/items response into the
        /// id → text table, which is replaced only when it changes.
        /// A table handed over is never written to afterwards, and a
        /// scan that fails keeps the one it had.
        /// </summary>
        public static void Response(object response, string url)
        {
            if (_broken || url == null
                || url.IndexOf(ShopPath, StringComparison.Ordinal) < 0)
            {
                return;
            }

            string text = response as string;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                // Scan copies old before its first change, so the published table is untouched
                // even when the scan fails partway through.
                Dictionary<int, string> old = _texts;
                Dictionary<int, string> next = Scan(text, old, out int rows, out int withText);
                if (next == null)
                {
                    if (++_unreadable <= 3)
                    {
                        Debug.LogWarning(
                            "[CCNetcode] workshop texts: a /shop/items response is not JSON "
                            + "the texts can be read from (" + _unreadable
                            + "), the last texts stay");
                    }

                    return;
                }

                // No weapon rows means Scan handed back old itself; an equal table is dropped as
                // well, so the log line below appears only when the texts actually change.
                if (rows == 0 || Equal(next, old))
                {
                    return;
                }

                // The whole table is swapped in one atomic store, and readers that already fetched
                // _texts keep the old table unchanged.
                Interlocked.Exchange(ref _texts, next);
                Debug.Log("[CCNetcode] workshop texts: " + rows
                          + " weapon rows, " + withText + " with a text of their own");
            }
            catch (Exception e)
            {
                _broken = true;
                Debug.LogWarning("[CCNetcode] workshop texts off, the built-in lines stay: "
                                 + e.Message);
            }
        }

        /// <summary>
        /// Returns null when neither table has the id. For example, if the battle maps 12 to an
        /// empty string and the site maps 12 to a text, the result is null, because a battle entry
        /// is final even when it is empty.
        /// </summary>
        public static string UpgradeText(int weaponId)
        {
            string text;
            // The battle's lines take precedence over the site's; an
            // empty entry is the battle's word for an upgrade that has
            // no text.
            Dictionary<int, string> battle = _battle;
            // The field is read once into a local, so the null check and the lookup use the same
            // table even if OnServer swaps it in between.
            if (battle != null && battle.TryGetValue(weaponId, out text))
            {
                return text.Length > 0 ? text : null;
            }

            return _texts.TryGetValue(weaponId, out text) ? text : null;
        }

        /// <summary>
        /// The upgrade lines the battle itself carries under room
        /// property 22.  A battle that carries none leaves the lines to
        /// the site's listing.
        /// </summary>
        public static void OnServer(Hashtable data)
        {
            object value = null;
            if (data != null)
            {
                // The same number boxed as a byte and as an int are different Hashtable keys, so
                // both forms are tried, the byte form first.
                if (data.ContainsKey(LinesKey)) { value = data[LinesKey]; }
                else if (data.ContainsKey((int)LinesKey)) { value = data[(int)LinesKey]; }
            }

            string text = value as string;
            if (string.IsNullOrEmpty(text))
            {
                // An empty string is a battle without lines of its own,
                // not a table that failed: no warning for it.
                Interlocked.Exchange(ref _battle, null);
                // Only a value that is not a string is reported, and at most three times; a
                // missing key or a null value clears the table silently.
                if (value != null && text == null && ++_badValues <= 3)
                {
                    Debug.LogWarning(
                        "[CCNetcode] workshop lines from the battle: key "
                        + LinesKey + " is a " + value.GetType().Name
                        + ", not text; the site's lines stay");
                }

                return;
            }

            // Parsing happens only when the string differs from the last one; otherwise the
            // earlier table is reused as is, since nothing writes to it after ParseLines returns.
            if (text != _battleText)
            {
                Dictionary<int, string> next = ParseLines(
                    text, out int withLine, out int skipped);
                _battleLines = next;
                _battleText = text;
                string report = "[CCNetcode] workshop lines from the battle: " + next.Count
                                + " weapons, " + withLine + " with a line";
                if (skipped > 0)
                {
                    Debug.LogWarning(report + ", " + skipped
                                     + " entries unreadable and left to the site's lines");
                }
                else
                {
                    Debug.Log(report);
                }
            }

            // This runs on every call that carries text, so a battle that re-sends the same lines
            // after the table was cleared gets them back without a parse.
            Interlocked.Exchange(ref _battle, _battleLines);
        }

        /// <summary>
        /// The line table as records "weaponId \x1F text" joined by
        /// '\x1E'.  A record without a readable id is left out and
        /// counted in skipped.
        /// </summary>
        internal static Dictionary<int, string> ParseLines(string text,
            out int withLine, out int skipped)
        {
            Dictionary<int, string> lines = new Dictionary<int, string>();
            withLine = 0;
            skipped = 0;
            // For example, "12\x1Fgood\x1E7\x1F\x1Ex" gives 12 → "good" and 7 → "", with withLine
            // 1 and skipped 1 for the record "x".
            foreach (string record in text.Split(Record))
            {
                int unit = record.IndexOf(Unit);
                // unit > 0 requires at least one character before the separator. Number then turns
                // signs, non-digits or more than nine digits into 0, which counts as a skip. A
                // trailing separator leaves an empty last record, which is skipped too.
                int weaponId = unit > 0 ? Number(record, 0, unit) : 0;
                if (weaponId <= 0)
                {
                    skipped++;
                    continue;
                }

                string line = record.Substring(unit + 1)
                                    .Replace("\r\n", "\n").Replace('\r', '\n')
                                    .TrimEnd();
                if (line.Length > 0)
                {
                    withLine++;
                }

                // An empty line is still stored, and a repeated id keeps its last record;
                // UpgradeText turns an empty entry into null without falling back to the site.
                lines[weaponId] = line;
            }

            return lines;
        }

        /// <summary>
        /// Walks the listing once without building tokens, and
        /// unescapes only the upgrade texts of the weapon rows.  Returns
        /// the next id → text table, or null when the text is not
        /// well-formed JSON.
        /// </summary>
        internal static Dictionary<int, string> Scan(string s,
            Dictionary<int, string> old, out int rows, out int withText)
        {
            rows = 0;
            withText = 0;
            // Each array is indexed by container depth. It holds the key the container was opened
            // under and, for objects, the row's w_id, its best text so far, that text's rank and
            // whether any text key was seen.
            bool[] isObject = new bool[MaxDepth];
            int[] key = new int[MaxDepth];
            int[] weaponId = new int[MaxDepth];
            string[] text = new string[MaxDepth];
            int[] rank = new int[MaxDepth];
            bool[] sawText = new bool[MaxDepth];
            // Stays null until the first weapon row, then holds a copy of old; a listing with no
            // rows therefore returns old itself.
            Dictionary<int, string> next = null;

            int depth = 0;
            int pending = KeyOther;
            int state = Value;
            int i = 0;
            int n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                {
                    i++;
                }
                else if (c == '{' || c == '[')
                {
                    // An opening bracket is only accepted where a value may start, and reaching
                    // MaxDepth returns null.
                    if ((state != Value && state != ValueOrClose) || depth == MaxDepth)
                    {
                        return null;
                    }

                    isObject[depth] = c == '{';
                    key[depth] = pending;
                    weaponId[depth] = 0;
                    text[depth] = null;
                    rank[depth] = 0;
                    sawText[depth] = false;
                    depth++;
                    // The key just read belongs to the new container, so pending is reset before
                    // that container's first member.
                    pending = KeyOther;
                    state = c == '{' ? KeyOrClose : ValueOrClose;
                    i++;
                }
                else if (c == '}' || c == ']')
                {
                    bool wantObject = c == '}';
                    if (depth == 0 || isObject[depth - 1] != wantObject
                        || (state != CommaOrClose && !(wantObject
                            ? state == KeyOrClose : state == ValueOrClose)))
                    {
                        return null;
                    }

                    depth--;
                    // A row is an object that closes back to depth 3 on the path root object →
                    // "weap" object → "items" or "upg" array → row, and it needs a positive w_id.
                    // Rows under "upg" count only if they named a text key; rows under "items"
                    // always count.
                    if (wantObject && depth == 3 && weaponId[3] > 0
                        && isObject[0] && isObject[1] && key[1] == KeyWeap && !isObject[2]
                        && (key[2] == KeyItems || (key[2] == KeyUpg && sawText[3])))
                    {
                        if (next == null)
                        {
                            next = new Dictionary<int, string>(old);
                        }

                        if (text[3] != null)
                        {
                            next[weaponId[3]] = text[3];
                            withText++;
                        }
                        else
                        {
                            // A counted row without a usable text removes its id, so an earlier
                            // text for that weapon does not linger.
                            next.Remove(weaponId[3]);
                        }

                        rows++;
                    }

                    state = depth == 0 ? End : CommaOrClose;
                    i++;
                }
                else if (c == ',')
                {
                    if (state != CommaOrClose)
                    {
                        return null;
                    }

                    // Depth is at least 1 here, because CommaOrClose is never the state at depth
                    // 0, where a finished value leads to End.
                    state = isObject[depth - 1] ? Key : Value;
                    i++;
                }
                else if (c == ':')
                {
                    if (state != Colon)
                    {
                        return null;
                    }

                    state = Value;
                    i++;
                }
                else if (c == '"')
                {
                    int end = StringEnd(s, i + 1);
                    if (end < 0)
                    {
                        return null;
                    }

                    // A string in key position is only classified, never unescaped; a string value
                    // goes to Take only inside an object, so strings in arrays are skipped without
                    // building anything.
                    if (state == KeyOrClose || state == Key)
                    {
                        pending = Classify(s, i + 1, end);
                        state = Colon;
                    }
                    else if (state == Value || state == ValueOrClose)
                    {
                        if (depth > 0 && isObject[depth - 1])
                        {
                            Take(depth - 1, pending, s, i + 1, end,
                                 weaponId, text, rank, sawText);
                        }

                        pending = KeyOther;
                        state = depth == 0 ? End : CommaOrClose;
                    }
                    else
                    {
                        return null;
                    }

                    i = end + 1;
                }
                else
                {
                    // Any other character starts a bare literal: letters, digits, signs and points
                    // are gathered, and Literal checks that they form true, false, null or a JSON
                    // number.
                    if (state != Value && state != ValueOrClose)
                    {
                        return null;
                    }

                    int from = i;
                    while (i < n && (char.IsLetterOrDigit(s[i])
                                     || s[i] == '-' || s[i] == '+' || s[i] == '.'))
                    {
                        i++;
                    }

                    if (!Literal(s, from, i))
                    {
                        return null;
                    }

                    // A numeric w_id is read by Number, so a negative, fractional or exponent form
                    // gives 0 and the row never qualifies.
                    if (pending == KeyWeaponId && depth > 0 && isObject[depth - 1])
                    {
                        weaponId[depth - 1] = Number(s, from, i);
                    }

                    pending = KeyOther;
                    state = depth == 0 ? End : CommaOrClose;
                }
            }

            // Text that ends inside a container or after a key, or that is only blanks, leaves the
            // state short of End and is rejected.
            if (state != End)
            {
                return null;
            }

            return next ?? old;
        }

        private static void Take(int top, int pending, string s, int from, int to,
                                 int[] weaponId, string[] text, int[] rank,
                                 bool[] sawText)
        {
            // A w_id written as a string is read the same way as a numeric one.
            if (pending == KeyWeaponId)
            {
                weaponId[top] = Number(s, from, to);
                return;
            }

            // Rank 2 for the localized key, 1 for the plain one and 0 for every other key, which
            // is ignored.
            int value = pending == KeyLocalizedText ? 2
                        : pending == KeyText ? 1 : 0;
            if (value == 0)
            {
                return;
            }

            // The localized wording outranks the plain description,
            // whichever of the two comes first in the row.
            sawText[top] = true;
            string resolved = Unescape(s, from, to);
            // value >= rank lets a later text of equal rank replace an earlier one. An empty text
            // never replaces anything, even though sawText is already set for it.
            if (resolved.Length > 0 && value >= rank[top])
            {
                text[top] = resolved;
                rank[top] = value;
            }
        }

        /// <summary>
        /// The tables match when they have the same count and every key of a is present in b with
        /// an equal string.
        /// </summary>
        private static bool Equal(Dictionary<int, string> a, Dictionary<int, string> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            foreach (KeyValuePair<int, string> e in a)
            {
                string other;
                if (!b.TryGetValue(e.Key, out other) || other != e.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The index of the closing quote of a string whose content
        /// starts at from, or -1 on a control character, an invalid
        /// escape or the end of the text.
        /// </summary>
        private static int StringEnd(string s, int from)
        {
            for (int i = from; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"')
                {
                    return i;
                }

                // Raw control characters below 0x20 are not allowed inside JSON strings.
                if (c < 0x20)
                {
                    return -1;
                }

                if (c != '\\')
                {
                    continue;
                }

                if (++i >= s.Length)
                {
                    return -1;
                }

                char escape = s[i];
                if (escape == 'u')
                {
                    if (i + 4 >= s.Length
                        || !TryHex(s, i + 1, out int code))
                    {
                        return -1;
                    }

                    i += 4;
                }
                else if (escape != '"' && escape != '\\' && escape != '/'
                         && escape != 'b' && escape != 'f' && escape != 'n'
                         && escape != 'r' && escape != 't')
                {
                    return -1;
                }
            }

            return -1;
        }

        private static bool Literal(string s, int from, int to)
        {
            int length = to - from;
            if (length == 0)
            {
                return false;
            }

            if (Same(s, from, length, "true") || Same(s, from, length, "false")
                || Same(s, from, length, "null"))
            {
                return true;
            }

            // A JSON number and nothing around it: no leading zero,
            // digits on both sides of a point, digits after a sign in
            // the exponent.
            int i = from;
            if (s[i] == '-')
            {
                i++;
            }

            if (i >= to || !Digit(s[i]))
            {
                return false;
            }

            // A leading 0 stands alone: for "012", i stops at '1', no point or exponent follows,
            // and the i == to check then rejects it.
            if (s[i] == '0') { i++; } else { for (i++; i < to && Digit(s[i]); i++) { } }

            if (i < to && s[i] == '.')
            {
                if (++i >= to || !Digit(s[i]))
                {
                    return false;
                }

                for (i++; i < to && Digit(s[i]); i++) { }
            }

            if (i < to && (s[i] == 'e' || s[i] == 'E'))
            {
                if (++i < to && (s[i] == '+' || s[i] == '-'))
                {
                    i++;
                }

                if (i >= to || !Digit(s[i]))
                {
                    return false;
                }

                for (i++; i < to && Digit(s[i]); i++) { }
            }

            // Every gathered character must be used up, so "1.5x" or "nulls" fails.
            return i == to;
        }

        private static bool Digit(char c)
        {
            return c >= '0' && c <= '9';
        }

        private static int Classify(string s, int from, int to)
        {
            int length = to - from;
            if (Same(s, from, length, "w_id")) { return KeyWeaponId; }
            if (Same(s, from, length, "upgrade_description")) { return KeyText; }
            if (Same(s, from, length, "localized_upgrade_description")) { return KeyLocalizedText; }
            if (Same(s, from, length, "weap")) { return KeyWeap; }
            if (Same(s, from, length, "items")) { return KeyItems; }
            if (Same(s, from, length, "upg")) { return KeyUpg; }
            return KeyOther;
        }

        private static bool Same(string s, int from, int length, string word)
        {
            return length == word.Length
                   && string.CompareOrdinal(s, from, word, 0, length) == 0;
        }

        private static int Number(string s, int from, int to)
        {
            // At most nine digits, so the largest result, 999999999, fits an int. An empty or
            // longer run, or any non-digit, gives 0, which callers treat as no id.
            if (from == to || to - from > 9)
            {
                return 0;
            }

            int value = 0;
            for (int i = from; i < to; i++)
            {
                char c = s[i];
                if (c < '0' || c > '9')
                {
                    return 0;
                }

                value = value * 10 + (c - '0');
            }

            return value;
        }

        /// <summary>
        /// One pass over an escaped string.  \b and \f are dropped, line
        /// breaks come back as \n, also where the text carried a literal
        /// backslash-n, and trailing white space is trimmed.
        /// </summary>
        private static string Unescape(string s, int from, int to)
        {
            StringBuilder sb = new StringBuilder(to - from);
            for (int i = from; i < to; i++)
            {
                char c = s[i];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }

                char escape = s[++i];
                switch (escape)
                {
                    case 'b': break;
                    case 'f': break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        TryHex(s, i + 1, out int code);
                        sb.Append((char)code);
                        i += 4;
                        break;
                    // Covers \", \\ and \/, each of which stands for the character itself.
                    default: sb.Append(escape); break;
                }
            }

            // \r\n is replaced before any lone \r, so a CR LF break gives one newline, not two.
            string text = sb.Replace("\r\n", "\n").Replace('\r', '\n')
                            .Replace("\\n", "\n").ToString().TrimEnd();
            return text;
        }

        /// <summary>
        /// Parses exactly four hex digits starting at from, and the caller must make sure they
        /// exist. For example, "00e9" gives 233.
        /// </summary>
        private static bool TryHex(string s, int from, out int code)
        {
            code = 0;
            for (int i = from; i < from + 4; i++)
            {
                char c = s[i];
                int digit = c >= '0' && c <= '9' ? c - '0'
                            : c >= 'a' && c <= 'f' ? c - 'a' + 10
                            : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
                if (digit < 0)
                {
                    return false;
                }

                code = code * 16 + digit;
            }

            return true;
        }
    }
}

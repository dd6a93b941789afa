using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CCNetcodeRuntime
{
    // A small JSON reader: objects become Dictionary<string, object>, arrays
    // List<object>, numbers double, and true/false/null/strings themselves.
    // Anything malformed gives null and says where.
    public static class RelayJson
    {
        private const int MaxDepth = 32;

        public static object Parse(string text, out string error)
        {
            error = null;
            int at = 0;
            try
            {
                object value = Value(text, ref at, 0);
                Space(text, ref at);
                if (at != text.Length) throw new FormatException("text after the value");
                return value;
            }
            catch (Exception ex)
            {
                error = ex.Message + " at " + at;
                return null;
            }
        }

        private static object Value(string s, ref int i, int depth)
        {
            if (depth > MaxDepth) throw new FormatException("too deep");
            Space(s, ref i);
            if (i >= s.Length) throw new FormatException("end of text");
            char c = s[i];
            if (c == '{')
            {
                var map = new Dictionary<string, object>();
                i++;
                Space(s, ref i);
                if (Take(s, ref i, '}')) return map;
                do
                {
                    Space(s, ref i);
                    string key = Text(s, ref i);
                    Space(s, ref i);
                    if (!Take(s, ref i, ':')) throw new FormatException("':' expected");
                    map[key] = Value(s, ref i, depth + 1);
                    Space(s, ref i);
                } while (Take(s, ref i, ','));
                if (!Take(s, ref i, '}')) throw new FormatException("'}' expected");
                return map;
            }
            if (c == '[')
            {
                var list = new List<object>();
                i++;
                Space(s, ref i);
                if (Take(s, ref i, ']')) return list;
                do { list.Add(Value(s, ref i, depth + 1)); Space(s, ref i); } while (Take(s, ref i, ','));
                if (!Take(s, ref i, ']')) throw new FormatException("']' expected");
                return list;
            }
            if (c == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Text(string s, ref int i)
        {
            if (!Take(s, ref i, '"')) throw new FormatException("'\"' expected");
            var sb = new StringBuilder();
            while (true)
            {
                if (i >= s.Length) throw new FormatException("open string");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
        }

        private static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static bool Take(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) return false;
            i++;
            return true;
        }

        private static void Space(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }
    }
}

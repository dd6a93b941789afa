using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Reads the JSON the game's API answers: an object becomes Dictionary&lt;string, object&gt;, an
/// array List&lt;object&gt;, a number double, true/false bool, null null, a string string.
/// Text that is not JSON gives null.
/// </summary>
public static class Json
{
    public static object Parse(string text)
    {
        if (text == null) return null;
        int i = 0;
        try
        {
            object v = Value(text, ref i);
            Blank(text, ref i);
            return i == text.Length ? v : null;
        }
        catch (Exception) { return null; }
    }

    static void Blank(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

    static object Value(string s, ref int i)
    {
        Blank(s, ref i);
        char c = s[i];
        if (c == '{')
        {
            var d = new Dictionary<string, object>();
            i++; Blank(s, ref i);
            if (s[i] == '}') { i++; return d; }
            while (true)
            {
                Blank(s, ref i);
                string k = Str(s, ref i);
                Blank(s, ref i);
                if (s[i++] != ':') throw new FormatException();
                d[k] = Value(s, ref i);
                Blank(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i++] != '}') throw new FormatException();
                return d;
            }
        }
        if (c == '[')
        {
            var l = new List<object>();
            i++; Blank(s, ref i);
            if (s[i] == ']') { i++; return l; }
            while (true)
            {
                l.Add(Value(s, ref i));
                Blank(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i++] != ']') throw new FormatException();
                return l;
            }
        }
        if (c == '"') return Str(s, ref i);
        if (Word(s, ref i, "true")) return true;
        if (Word(s, ref i, "false")) return false;
        if (Word(s, ref i, "null")) return null;
        int start = i;
        while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    static bool Word(string s, ref int i, string w)
    {
        if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
        i += w.Length;
        return true;
    }

    static string Str(string s, ref int i)
    {
        if (s[i++] != '"') throw new FormatException();
        var b = new StringBuilder();
        while (s[i] != '"')
        {
            char c = s[i++];
            if (c != '\\') { b.Append(c); continue; }
            c = s[i++];
            switch (c)
            {
                case 'b': b.Append('\b'); break;
                case 'f': b.Append('\f'); break;
                case 'n': b.Append('\n'); break;
                case 'r': b.Append('\r'); break;
                case 't': b.Append('\t'); break;
                case 'u': b.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                default: b.Append(c); break;
            }
        }
        i++;
        return b.ToString();
    }
}

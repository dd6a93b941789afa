/*
 * Turns a vote duration sent in data into a backdated start time, and formats millisecond counts
 * as seconds. Start reads key 12 of the table, caps it at 30000, and subtracts it from now. Text
 * shows a value divided by 1000 with one decimal, followed by a suffix from Unit. Unit looks up a
 * localized line through reflection and picks a Cyrillic suffix if that line contains Cyrillic
 * characters.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class VoteTimer
    {
        private const long Duration = 30000;

        public static long Start(long now, Hashtable data)
        {
            try
            {
                object raw = data != null && data.ContainsKey((byte)12) ? data[(byte)12] : null;
                if (raw == null) return now;
                long duration = Convert.ToInt64(raw);
                if (duration <= 0) return now;
                if (duration > Duration) duration = Duration;
                // For example, now = 100000 with 45000 sent is capped to 30000 and returns 70000.
                // A missing, zero or negative value returns now unchanged.
                return now - duration;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CCNetcode] vote timer: " + e.Message);
                return now;
            }
        }

        public static string Text(string format, object value)
        {
            try
            {
                // For example, 12345 becomes 12.345 and shows as "12.3". Negative values show as
                // 0.0.
                double seconds = Convert.ToInt64(value) / 1000.0;
                if (seconds < 0) seconds = 0;
                return string.Format(format, seconds.ToString("0.0", CultureInfo.InvariantCulture) + Unit());
            }
            catch (Exception)
            {
                // If the value cannot be converted, the raw value is formatted as it is.
                return string.Format(format, value);
            }
        }

        private static string _unit;

        private static string Unit()
        {
            if (_unit != null) return _unit;

            try
            {
                Type language = Game.Find("LanguageManager");
                MethodInfo localize = language != null ? language.GetMethod("GetText",
                    BindingFlags.Public | BindingFlags.Static,
                    null, new Type[] { typeof(string) }, null) : null;
                string line = localize != null
                    ? localize.Invoke(null, new object[] { "Voting time left:" }) as string : null;

                // An empty or missing line returns the default without caching it, so the lookup
                // is tried again on the next call.
                if (string.IsNullOrEmpty(line)) return " s.";

                _unit = " s.";
                // Checks for characters in the Unicode Cyrillic block, U+0400 to U+04FF.
                foreach (char ch in line)
                    if (ch >= 0x0400 && ch <= 0x04ff) { _unit = " с."; break; }
            }
            catch (Exception) { return " s."; }

            return _unit;
        }
    }
}

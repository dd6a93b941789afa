/*
 * Keeps a table from weapon id to clip and total, parsed from the text under lobby key 26 whether
 * that key arrives as a byte or as an int. OnServer publishes each new table with
 * Interlocked.Exchange, and a missing, empty or non-text value clears it. Clip and Total read the
 * current table once and fall back to the caller's stock value when it has no entry for the
 * weapon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Lobby key 26: the battle's clip and total per weapon, as records of
    // weapon, clip and total.
    public static class LobbyAmmo
    {
        const byte NumbersKey = 26;
        /// <summary>
        /// Records are split on Record, and each record is split into cells on Unit.
        /// </summary>
        const char Record = '\x1E';
        const char Unit = '\x1F';
        /// <summary>
        /// The upper bound for both clip and total. A row above it is skipped.
        /// </summary>
        const int MaxAmmo = 32767;

        static Dictionary<int, uint[]> _battle;
        static string _text;
        /// <summary>
        /// Limits the non-text warning to the first three occurrences in a session.
        /// </summary>
        static int _badValues;

        public static void OnServer(Hashtable data)
        {
            object raw = null;
            if (data != null)
            {
                if (data.ContainsKey(NumbersKey)) { raw = data[NumbersKey]; }
                else if (data.ContainsKey((int)NumbersKey)) { raw = data[(int)NumbersKey]; }
            }
            string text = raw as string;
            if (string.IsNullOrEmpty(text))
            {
                // With the table cleared, Clip and Total return the stock values.
                Interlocked.Exchange(ref _battle, null);
                if (raw != null && text == null && ++_badValues <= 3)
                {
                    Debug.LogWarning("[CCNetcode] weapon numbers from the battle: key 26 is a " + raw.GetType().Name + ", not text; the site's numbers stay");
                }
                return;
            }
            // The same text with a live table is not parsed again. After a clear, the same text is
            // parsed anew.
            if (text == _text && _battle != null) { return; }
            int skipped;
            Dictionary<int, uint[]> parsed = Parse(text, out skipped);
            _text = text;
            Interlocked.Exchange(ref _battle, parsed);
            string told = "[CCNetcode] weapon numbers from the battle: " + parsed.Count + " weapons";
            if (skipped > 0)
            {
                Debug.LogWarning(told + ", " + skipped + " entries unreadable and left to the site's numbers");
            }
            else { Debug.Log(told); }
        }

        // The stock value when the battle sent no numbers for the weapon.
        public static uint Clip(int weaponId, uint stock)
        {
            // The reference is read once, so the lookup and the indexing use one table even if
            // OnServer swaps it in between.
            Dictionary<int, uint[]> battle = _battle;
            uint[] pair;
            return battle != null && battle.TryGetValue(weaponId, out pair) ? pair[0] : stock;
        }

        public static uint Total(int weaponId, uint stock)
        {
            Dictionary<int, uint[]> battle = _battle;
            uint[] pair;
            return battle != null && battle.TryGetValue(weaponId, out pair) ? pair[1] : stock;
        }

        internal static Dictionary<int, uint[]> Parse(string text, out int skipped)
        {
            Dictionary<int, uint[]> table = new Dictionary<int, uint[]>();
            skipped = 0;
            // For example, a record with cells 7, 30 and 90 sets table[7] to {30, 90}. A record
            // with clip 30 and total 20 is skipped, and an empty trailing record counts as
            // skipped. A repeated weapon id keeps the later record.
            foreach (string row in text.Split(Record))
            {
                string[] cells = row.Split(Unit);
                int weapon, clip, total;
                if (cells.Length != 3 || !Whole(cells[0], out weapon) || weapon <= 0
                    || !Whole(cells[1], out clip) || !Whole(cells[2], out total)
                    || clip > MaxAmmo || total > MaxAmmo || total < clip)
                {
                    skipped++;
                    continue;
                }
                table[weapon] = new uint[] { (uint)clip, (uint)total };
            }
            return table;
        }

        // Plain digits only, so a garbled cell cannot parse as anything else.
        static bool Whole(string s, out int value)
        {
            value = 0;
            // At most nine digits keeps the value at or below 999999999, so it cannot overflow an
            // int. Signs, spaces and any other character fail the check.
            if (string.IsNullOrEmpty(s) || s.Length > 9) { return false; }
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c < '0' || c > '9') { return false; }
                value = value * 10 + (c - '0');
            }
            return true;
        }
    }
}

/*
 * Patches the game's localization Hashtable on two paths. Add fills missing keys for weapon 111
 * and the Halloween map whenever any table loads. Shop weapon text captured by FromShop is written
 * into the Russian table and used to rebuild kill-achievement lines. Captured text, the last table
 * seen and its language are shared under Gate: a capture made before the table loads is replayed
 * by Add, and one made after is written straight into the stored table. Each path stops warning
 * after its first failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Adds to the game's language table the names it lacks (weapon 111 and
    // the Halloween map), and in the Russian table puts the shop's names of
    // weapons back in, with the kill-achievement lines that name them.
    public static class Names
    {
        const string RussianTable = "default";
        const string Zvezdochet   = "Звездочет";
        const string About        = "Название этого оружия пошло от того, что, если за каждого убитого противника, ставить на нем звездочку, очень скоро оно станет напоминать Млечный Путь.";

        const string HalloweenName   = "Хэллоуин";
        const string HalloweenAbout  = "В ночь Хэллоуина среди контейнеров зажглись тыквы, а над стенами парят призраки… Кто удержит двор до рассвета?";
        const string HalloweenNameEn = "Halloween";
        const string HalloweenAboutEn = "On Halloween night pumpkins lit up among the containers and ghosts drift above the walls… Who will hold the yard till dawn?";

        const int ChainLevels = 5;
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static bool _failed;

        public static void Add(Hashtable table, string language)
        {
            if (table == null) return;
            try
            {
                // The "default" language is the Russian table; every other language copies weapon
                // 61's text for weapon 111.
                bool ru = language == RussianTable;
                // Put never overwrites, so a table that already has these keys keeps its own text,
                // and a null copied from weapon 61 is skipped.
                Put(table,  "w_111_name", ru ? Zvezdochet : table["w_61_name"] as string);
                Put(table,  "w_111_desc", ru ? About : table["w_61_desc"] as string);
                // The extra line is copied from weapon 61 in every language.
                Put(table,  "w_111_desca", table["w_61_desca"] as string);
                Put(table,  "map_Halloween_name", ru ? HalloweenName : HalloweenNameEn);
                Put(table,  "map_Halloween_desc", ru ? HalloweenAbout : HalloweenAboutEn);
            }
            catch (Exception ex)
            {
                // Only the first failure logs; the shop step below still runs.
                if (!_failed) Debug.LogWarning("[CCNetcode] weapon 111 names not added to the language table (" + ex.GetType().Name + ": " + ex.Message + ")");
                _failed = true;
            }
            // A reloaded Russian table gets the shop names captured so far and
            // the kill-achievement lines rebuilt from them.
            try
            {
                lock (Gate)
                {
                    // The table and language are remembered even when the language is not Russian,
                    // so a later FromShop sees the current language and stops writing.
                    _table = table;
                    _language = language;
                    if (language != RussianTable) return;
                    // Write overwrites, unlike Put, so captured shop text replaces the built-in
                    // text.
                    foreach (var pair in Shop) Write(table, pair.Key, pair.Value);
                    Rebuild(table);
                }
            }
            catch (Exception ex)
            {
                if (_rebuildFailed) return;
                _rebuildFailed = true;
                Debug.LogWarning("[CCNetcode] shop names not put back into the reloaded language table (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        static void Put(Hashtable table, string key, string value)
        {
            // A null or empty value, or a key that is already present, leaves the table unchanged.
            if (!string.IsNullOrEmpty(value) && !table.ContainsKey(key)) table[key] = value;
        }

        // ---- the shop names -------------------------------------------------
        // The weapons whose kill-achievement lines name them, and those
        // achievements' ids.
        static readonly string[] ChainWeapons = { "69", "57", "102" };
        /// <summary>
        /// These arrays run parallel to ChainWords: index i pairs a weapon, an achievement id and a
        /// word.
        /// </summary>
        static readonly string[] ChainIds     = { "1000069000", "1000057000", "1000102000" };

        const string Kill = "Убить ", Enemies = " врагов";

        static void Write(Hashtable table, int id, string[] lines)
        {
            // For id 57 the keys are w_57_name, w_57_desc and w_57_desca.
            string key = "w_" + id.ToString(CultureInfo.InvariantCulture);
            // A null or empty line is skipped, which keeps the table's existing text for that key.
            if (!string.IsNullOrEmpty(lines[0])) table[key + "_name"] = lines[0];
            if (!string.IsNullOrEmpty(lines[1])) table[key + "_desc"] = lines[1];
            if (!string.IsNullOrEmpty(lines[2])) table[key + "_desca"] = lines[2];
        }

        // Rewrites each level's achievement line with the weapon's current
        // name, keeping the kill count read from the table's own line the
        // first time; a line without a count is left as it is.
        static void Rebuild(Hashtable table)
        {
            for (int i = 0; i < ChainIds.Length; i++)
            {
                string name = table["w_" + ChainWeapons[i] + "_name"] as string;
                if (string.IsNullOrEmpty(name)) continue;
                for (int level = 1; level <= ChainLevels; level++)
                {
                    // For id 1000069000 at level 2 this builds "ach10000690002desc".
                    string key = "ach" + ChainIds[i] + level.ToString(CultureInfo.InvariantCulture) + "desc";
                    int count;
                    // The count read the first time is cached, so later rebuilds keep the same
                    // number even after the line has been rewritten.
                    if (!Counts.TryGetValue(key, out count))
                    {
                        count = FirstNumber(table[key] as string);
                        // A line with no digits gives 0, and that line is left untouched.
                        if (count <= 0) continue;
                        Counts[key] = count;
                    }
                    // For i 0, name X and count 25, this yields: Убить пистолетом "X" 25 врагов.
                    table[key] = Kill + ChainWords[i] + " \"" + name + "\" " + count.ToString(CultureInfo.InvariantCulture) + Enemies;
                }
            }
        }

        static readonly string[] ChainWords = { "пистолетом", "автоматом", "снайперкой" };

        // Reads the count out of a line (`"Убить 25 врагов"`) without a regex:
        // the first digit run, capped.
        static int FirstNumber(string text)
        {
            if (text == null) return 0;
            int i = 0;
            while (i < text.Length && (text[i] < '0' || text[i] > '9')) i++;
            int n = 0;
            // The loop checks the cap before appending a digit, so the value can reach at most
            // 999,999,999 and still fits in an int; "Убить 25 врагов" gives 25.
            while (i < text.Length && text[i] >= '0' && text[i] <= '9' && n < 100000000)
            {
                n = n * 10 + (text[i] - '0');
                i++;
            }
            return n;
        }

        /// <summary>
        /// Gate guards Shop, Counts, _table and _language, which Add and FromShop share.
        /// </summary>
        static readonly object Gate = new object();
        static readonly Dictionary<int, string[]> Shop = new Dictionary<int, string[]>();
        static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        /// <summary>
        /// Set by a failed Bind or by any exception in FromShop; after that, capture stays off for
        /// the process.
        /// </summary>
        static bool _shopOff;
        static bool _rebuildFailed;
        static bool _bound;
        static Type _weapon;
        static FieldInfo _name, _desc, _extra;
        static MethodInfo _id;
        static Hashtable _table;
        static string _language;

        // Captures a shop weapon's name, description and extra line by its id
        // and writes them into the Russian table when that table is loaded.
        // A build without these members turns this off after one failure.
        public static void FromShop(object weapon)
        {
            // This check reads the flag outside the lock.
            if (weapon == null || _shopOff) return;
            try
            {
                if (!_bound) Bind();
                if (_shopOff) return;
                // Objects that are not of the bound weapon type are ignored.
                if (!_weapon.IsInstanceOfType(weapon)) return;
                string name = _name.GetValue(weapon) as string;
                if (string.IsNullOrEmpty(name)) return;
                // Bind accepts only a getter that returns int, so the unboxing cast matches.
                int id = (int)_id.Invoke(weapon, null);
                var lines = new[] { name, _desc.GetValue(weapon) as string, _extra.GetValue(weapon) as string };
                lock (Gate)
                {
                    // A newer capture for an id replaces the earlier one.
                    Shop[id] = lines;
                    // With no Russian table loaded yet, the capture waits for Add to replay it.
                    if (_table == null || _language != RussianTable) return;
                    Write(_table, id, lines);
                    // Achievement lines are rebuilt only when the captured id is one of the chain
                    // weapons.
                    if (Array.IndexOf(ChainWeapons, id.ToString(CultureInfo.InvariantCulture)) >= 0) Rebuild(_table);
                }
            }
            catch (Exception ex)
            {
                _shopOff = true;
                Debug.LogWarning("[CCNetcode] shop names off, the screens that build a weapon by id keep the built-in names (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        static void Bind()
        {
            // Set first, so Bind never runs twice; if it throws, FromShop's catch turns capture
            // off.
            _bound = true;
            Type shopType = Game.Find("bo"), weaponType = Game.Find("mj");
            if (shopType != null && weaponType != null)
            {
                _id = weaponType.GetMethod("get_WeaponID", Members, null, Type.EmptyTypes, null);
                _name = shopType.GetField("ccAdminName", Members);
                _desc = shopType.GetField("ccAdminDesc", Members);
                _extra = shopType.GetField("ccAdminDescAdditional", Members);
            }
            // Requires an int id getter and three instance string fields, and the weapon type must
            // derive from the shop type so those fields can be read from a weapon object.
            if (_id != null && _id.ReturnType == typeof(int) && Text(_name) && Text(_desc) && Text(_extra) && shopType.IsAssignableFrom(weaponType)) { _weapon = weaponType; return; }
            _shopOff = true;
            Debug.LogWarning("[CCNetcode] shop names off, the screens that build a weapon by id keep the built-in names: mj.get_WeaponID or bo.ccAdminName/ccAdminDesc/ccAdminDescAdditional not found");
        }

        static bool Text(FieldInfo field)
        {
            // Static or non-string fields are rejected, because values are read per instance as
            // strings.
            return field != null && !field.IsStatic && field.FieldType == typeof(string);
        }
    }
}

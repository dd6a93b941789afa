/*
 * Records expiry times for weapon and wear items from a JSON-like item array that comes with the
 * inventory, and adds a time-left line to item tooltips. Items samples the server clock from the
 * inventory object and fills Ends with one absolute end per item, keyed by kind in the upper 32
 * bits and id in the lower 32. Tooltip builds the same key for the hovered item, subtracts an
 * extrapolated current time, confirms the item is still held in the inventory, the shop or the
 * loadout, and prints days and hours. Every game member is found once by reflection in Bind, and a
 * missing member or any caught exception sets _off, after which both public methods return at
 * once. Tooltip shows nothing until Items has recorded an end for the item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CCNetcodeRuntime
{
    public static class ItemTerm
    {
        /// <summary>
        /// These are the only itype values Items keeps, and they also fill the upper half of every
        /// Ends key.
        /// </summary>
        private const int Weapon = 1, Wear = 3;
        private const string Style = "itemAssembleName";
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags Stat = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Maps a kind-and-id key to an absolute end time, which Line compares against Now().
        /// </summary>
        private static readonly Dictionary<long, long> Ends = new Dictionary<long, long>();
        /// <summary>
        /// Holds the keys already seen in the current Items call, so the first row for a key wins
        /// and later duplicates are skipped.
        /// </summary>
        private static readonly HashSet<long> Listed = new HashSet<long>();
        /// <summary>
        /// Once _off is set, nothing in this class clears it.
        /// </summary>
        private static bool _bound, _off, _clockSeen;
        /// <summary>
        /// _clock is the last server time sample and _clockAt is the Stopwatch timestamp taken when
        /// that sample changed. Now() extrapolates from this pair.
        /// </summary>
        private static uint _clock;
        private static long _clockAt;
        private static FieldInfo _serverTime, _kind, _number, _string, _inventory, _shop, _dress, _arms;
        private static MethodInfo _count, _at, _field, _wearId, _weaponId, _text, _wears, _weapons;
        private static MethodInfo _shopWears, _shopWeapons, _shopUpgrades;
        private static object _object, _array, _numeric;
        private static Type _wear, _weapon;
        private static FieldInfo[] _dressFields, _armsFields;
        /// <summary>
        /// _frame, _item and _line cache the result of Line, so repeated tooltip calls for the same
        /// item within one frame reuse it.
        /// </summary>
        private static int _frame = -1;
        private static object _item;
        private static string _line;

        /// <summary>
        /// With replace, every recorded end is dropped first. Otherwise rows are merged into the
        /// entries already kept.
        /// </summary>
        public static void Items(object inventory, object items, bool replace)
        {
            if (_off) return;
            try
            {
                if (!_bound) Bind();
                if (_off) return;
                uint sample = (uint)_serverTime.GetValue(inventory);
                // The clock is re-anchored only when the sample changes, so Now() counts forward
                // from the moment of change. A zero sample leaves _clockSeen false, which makes
                // Now() fall back to the UTC wall clock.
                if (!_clockSeen || sample != _clock)
                {
                    _clock = sample;
                    _clockAt = Stopwatch.GetTimestamp();
                    _clockSeen = sample != 0;
                }
                if (replace) Ends.Clear();
                // Anything that is not an array-kind JSON value stops here, after any clear that
                // replace asked for.
                if (items == null || !object.Equals(_kind.GetValue(items), _array)) return;
                int count = (int)_count.Invoke(items, null);
                Listed.Clear();
                for (int index = 0; index < count; index++)
                {
                    object row = _at.Invoke(items, new object[] { index });
                    if (row == null || !object.Equals(_kind.GetValue(row), _object)) continue;
                    // A missing or non-numeric itype reads as 0 and is skipped by the next check.
                    long kind = Number(Field(row, "itype"));
                    if (kind != Weapon && kind != Wear) continue;
                    // w_id is preferred, and id is used only when w_id is absent.
                    object id = Field(row, "w_id") ?? Field(row, "id");
                    if (id == null) continue;
                    // Shift binds before &, and & before |. For example, kind 1 and id 42 give
                    // 4294967296 | 42 = 4294967338. The mask stops a negative id from spilling
                    // into the kind bits.
                    long key = kind << 32 | Number(id) & 4294967295L;
                    if (!Listed.Add(key)) continue;
                    // Weapons read xe and wear reads eD. An end of zero or less removes an earlier
                    // entry, so a row with no expiry clears a stale one.
                    long end = Number(Field(row, kind == Weapon ? "xe" : "eD"));
                    if (end > 0) Ends[key] = end; else Ends.Remove(key);
                }
            }
            catch (Exception ex) { Off(ex); }
        }

        /// <summary>
        /// Draws nothing when the item has no recorded end, is past it, or is no longer held.
        /// </summary>
        public static void Tooltip(object item)
        {
            if (_off || item == null) return;
            string line = null;
            GUIStyle style = null;
            try
            {
                if (!_bound) Bind();
                if (_off) return;
                if (_frame != Time.frameCount || !object.ReferenceEquals(item, _item))
                {
                    _frame = Time.frameCount;
                    _item = item;
                    _line = Line(item);
                }
                line = _line;
                // The game style is used when the skin defines it, and the plain label style
                // otherwise.
                if (line != null) style = GUI.skin.FindStyle(Style) ?? GUI.skin.label;
            }
            catch (Exception ex) { Off(ex); return; }
            // The label is drawn outside the try block, so only lookup failures can disable the
            // feature.
            if (line != null) GUILayout.Label(line, style);
        }

        private static string Line(object item)
        {
            Type type = item.GetType();
            long key;
            // The id getters return uint and int, as Bind verified. Both are widened and masked
            // the same way Items builds its keys, so the keys match.
            if (type == _wear) key = (long)Wear << 32 | Convert.ToInt64(_wearId.Invoke(item, null)) & 4294967295L;
            else if (type == _weapon) key = (long)Weapon << 32 | Convert.ToInt64(_weaponId.Invoke(item, null)) & 4294967295L;
            else return null;
            long end;
            if (!Ends.TryGetValue(key, out end)) return null;
            // For example, an end of 1000000 with Now() at 900000 leaves 100000 seconds, which
            // Words shows as 1 day and 3 hours.
            long left = end - Now();
            // Ownership is checked only after the time test passes, so the reflective list scans
            // run only for items with time left.
            if (left <= 0 || !Owned(item, type == _wear)) return null;
            return Words(left);
        }

        // The game removed an expired or deleted item from these lists instead of raising an error here.
        private static bool Owned(object item, bool wear)
        {
            object inventory = _inventory.GetValue(null), shop = _shop.GetValue(null);
            if (inventory != null && Holds((wear ? _wears : _weapons).Invoke(inventory, null) as IList, item)) return true;
            if (shop != null && Holds((wear ? _shopWears : _shopWeapons).Invoke(shop, null) as IList, item)) return true;
            if (shop != null && !wear && Holds(_shopUpgrades.Invoke(shop, null) as IList, item)) return true;
            // The loadout fields to compare were collected once by FieldsOf in Bind.
            object loadout = (wear ? _dress : _arms).GetValue(null);
            if (loadout == null) return false;
            foreach (FieldInfo field in wear ? _dressFields : _armsFields)
                if (object.ReferenceEquals(field.GetValue(loadout), item)) return true;
            return false;
        }

        /// <summary>
        /// Matches by reference rather than Equals. A null or non-IList list counts as not holding
        /// the item.
        /// </summary>
        private static bool Holds(IList list, object item)
        {
            if (list == null) return false;
            for (int index = 0; index < list.Count; index++) if (object.ReferenceEquals(list[index], item)) return true;
            return false;
        }

        /// <summary>
        /// Integer division truncates elapsed time to whole seconds. Before any nonzero clock
        /// sample, the result is Unix seconds from the local UTC clock.
        /// </summary>
        private static long Now()
        {
            return _clockSeen
                ? _clock + (Stopwatch.GetTimestamp() - _clockAt) / Stopwatch.Frequency
                : (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Shows only days and hours. For example, 90000 seconds gives 1 d. 1 h., and 3599 seconds
        /// gives days 0 and hours 0, so the less-than-an-hour wording appears.
        /// </summary>
        private static string Words(long left)
        {
            long days = left / 86400, hours = left % 86400 / 3600;
            string d = days.ToString(CultureInfo.InvariantCulture), h = hours.ToString(CultureInfo.InvariantCulture);
            // The game's translation of the key is used only to pick the language. Its text is
            // never shown.
            if (Cyrillic(_text.Invoke(null, new object[] { "remains: {0}" }) as string))
                return "Осталось: " + (days > 0 ? d + " дн." + (hours > 0 ? " " + h + " ч." : "") : hours > 0 ? h + " ч." : "менее часа");
            return "Remains: " + (days > 0 ? d + " d." + (hours > 0 ? " " + h + " h." : "") : hours > 0 ? h + " h." : "less than an hour");
        }

        // Every line_localized.tsv translation for remains contains a Cyrillic letter; English contains none.
        private static bool Cyrillic(string word)
        {
            if (word == null) return false;
            // Checks for the Unicode Cyrillic block, U+0400 to U+04FF.
            for (int index = 0; index < word.Length; index++) if (word[index] >= '\u0400' && word[index] <= '\u04ff') return true;
            return false;
        }

        private static object Field(object json, string name) { return _field.Invoke(json, new object[] { name }); }

        /// <summary>
        /// A numeric node is cast from double to long, which truncates toward zero. Otherwise the
        /// string field is parsed as a signed integer, and null, decimal or non-numeric text yields
        /// 0.
        /// </summary>
        private static long Number(object json)
        {
            if (json == null) return 0;
            if (object.Equals(_kind.GetValue(json), _numeric)) return (long)(double)_number.GetValue(json);
            string text = _string.GetValue(json) as string;
            long value;
            return text != null && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        // A missing member disables only this informational line; inventory synchronization stays untouched.
        private static void Bind()
        {
            // _bound is set first, so Bind runs at most once even if a lookup throws. Enum.Parse
            // throws on an unknown name, and the caller's catch then turns that into Off.
            _bound = true;
            Type item = Game.Find("fi"), jsonType = Game.Find("fl");
            Type language = Game.Find("LanguageManager");
            _wear = Game.Find("mo");
            _weapon = Game.Find("mj");
            if (item != null)
            {
                _serverTime = item.GetField("pn", Inst);
                _inventory = item.GetField("q", Stat);
                _wears = item.GetMethod("get_Wears", Inst, null, Type.EmptyTypes, null);
                _weapons = item.GetMethod("get_Weapons", Inst, null, Type.EmptyTypes, null);
            }
            if (jsonType != null)
            {
                _kind = jsonType.GetField("p", Inst);
                _number = jsonType.GetField("bmv", Inst);
                _string = jsonType.GetField("bmu", Inst);
                _count = jsonType.GetMethod("get_Count", Inst, null, Type.EmptyTypes, null);
                _at = jsonType.GetMethod("get_Item", Inst, null, new[] { typeof(int) }, null);
                _field = jsonType.GetMethod("GetField", Inst, null, new[] { typeof(string) }, null);
                if (_kind != null && _kind.FieldType.IsEnum)
                {
                    _object = Enum.Parse(_kind.FieldType, "OBJECT");
                    _array = Enum.Parse(_kind.FieldType, "ARRAY");
                    _numeric = Enum.Parse(_kind.FieldType, "NUMBER");
                }
            }
            Type shop = Game.Find("la");
            if (shop != null)
            {
                _shop = shop.GetField("q", Stat);
                _shopWears = shop.GetMethod("get_Wears", Inst, null, Type.EmptyTypes, null);
                _shopWeapons = shop.GetMethod("get_Weapons", Inst, null, Type.EmptyTypes, null);
                _shopUpgrades = shop.GetMethod("get_WeaponUpgrades", Inst, null, Type.EmptyTypes, null);
            }
            Type loadout = Game.Find("ie");
            if (loadout != null) { _dress = loadout.GetField("bzr", Stat); _arms = loadout.GetField("bzs", Stat); }
            if (_wear != null) _wearId = _wear.GetMethod("get_WearID", Inst, null, Type.EmptyTypes, null);
            if (_weapon != null) _weaponId = _weapon.GetMethod("get_WeaponID", Inst, null, Type.EmptyTypes, null);
            if (language != null) _text = language.GetMethod("GetText", Stat, null, new[] { typeof(string) }, null);
            _dressFields = _dress != null ? FieldsOf(_dress.FieldType, _wear) : null;
            _armsFields = _arms != null ? FieldsOf(_arms.FieldType, _weapon) : null;
            // Besides presence, this check confirms the field and return types that the casts
            // elsewhere rely on. The _dress and _arms null tests come before the Length reads, so
            // the null field arrays are never dereferenced.
            if (_serverTime == null || _serverTime.FieldType != typeof(uint) || _inventory == null || _wears == null || _weapons == null
                || _kind == null || _object == null || _number == null || _number.FieldType != typeof(double) || _string == null || _string.FieldType != typeof(string)
                || _count == null || _at == null || _field == null || _shop == null || _shopWears == null || _shopWeapons == null || _shopUpgrades == null
                || _dress == null || _arms == null || _wearId == null || _wearId.ReturnType != typeof(uint) || _weaponId == null || _weaponId.ReturnType != typeof(int)
                || _text == null || _text.ReturnType != typeof(string) || _dressFields.Length == 0 || _armsFields.Length == 0)
            { _off = true; Debug.LogWarning("[CCNetcode] item terms off, the tooltips show no time left: the game's inventory members are not where steps 158 and 159 found them"); }
        }

        /// <summary>
        /// Walks the owner type and its base types up to object. DeclaredOnly counts each field
        /// once per level, and only fields whose declared type is exactly the given type are
        /// collected.
        /// </summary>
        private static FieldInfo[] FieldsOf(Type owner, Type item)
        {
            List<FieldInfo> found = new List<FieldInfo>();
            if (item == null) return found.ToArray();
            for (Type type = owner; type != null && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(Inst | BindingFlags.DeclaredOnly)) if (field.FieldType == item) found.Add(field);
            return found.ToArray();
        }

        private static void Off(Exception ex)
        {
            _off = true;
            // Reflection wraps the game's exceptions in TargetInvocationException, so the inner
            // exception is logged instead.
            Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            Debug.LogWarning("[CCNetcode] item terms off for this session, the tooltips show no time left (" + cause.GetType().Name + ": " + cause.Message + ")");
        }
    }
}

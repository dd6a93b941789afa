/*
 * Returns the string built last time when a HUD value has not changed. Single, Object, Pair and
 * Short index one set of eight slots by the caller's site number and share Formats and Results, so
 * two methods given the same site overwrite each other's entry. A hit needs the very same format
 * instance and equal values, and an out-of-range site just formats. Concat keeps its own
 * eight-entry round-robin cache for a prefix joined with an int-based enum value.
 */
using System;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Each hot call site keeps its last formatted result: a hit when the format is
    // the very same string instance and the values match, otherwise the text is
    // formatted exactly like the plain call and stored.
    public static class HudText
    {
        private const int Sites = 8;
        private const int Names = 8;

        private static readonly string[] Formats = new string[Sites];
        private static readonly string[] Results = new string[Sites];
        private static readonly object[] Args = new object[Sites];
        private static readonly float[] Values = new float[Sites];
        private static readonly long[] FirstLongs = new long[Sites];
        private static readonly long[] SecondLongs = new long[Sites];
        private static readonly short[] Shorts = new short[Sites];
        private static readonly object[] NamePrefixes = new object[Names];
        private static readonly Type[] NameTypes = new Type[Names];
        private static readonly int[] NameValues = new int[Names];
        private static readonly string[] NameResults = new string[Names];
        private static int _nameNext;
        private static Type _intEnum;  // the last int-based enum type seen

        public static string Single(string format, float value, int site)
        {
            // The unsigned cast turns negative sites into large values, so -1 also takes this
            // uncached path.
            if ((uint)site >= (uint)Sites) return string.Format(format, value);
            // float.Equals treats NaN as equal to NaN, so a NaN value can still hit, where ==
            // would always miss.
            if (Results[site] != null && ReferenceEquals(Formats[site], format) && Values[site].Equals(value))
                return Results[site];
            string text = string.Format(format, value);
            Formats[site] = format;
            Values[site] = value;
            Results[site] = text;
            return text;
        }

        // arg may be null; an empty slot is told by Results alone, and the cached
        // arg is compared by reference.
        public static string Object(string format, object arg, int site)
        {
            if ((uint)site >= (uint)Sites) return string.Format(format, arg);
            // With reference comparison, two separate boxings of an equal value, such as 5, miss
            // and format again.
            if (Results[site] != null && ReferenceEquals(Formats[site], format) && ReferenceEquals(Args[site], arg))
                return Results[site];
            string text = string.Format(format, arg);
            Formats[site] = format;
            Args[site] = arg;
            Results[site] = text;
            return text;
        }

        public static string Pair(string format, long first, long second, int site)
        {
            if ((uint)site >= (uint)Sites) return string.Format(format, first, second);
            // Results is tested first because an unused slot's arrays hold zeros, which would
            // otherwise match a call with both longs 0.
            if (Results[site] != null && ReferenceEquals(Formats[site], format) && FirstLongs[site] == first && SecondLongs[site] == second)
                return Results[site];
            string text = string.Format(format, first, second);
            Formats[site] = format;
            FirstLongs[site] = first;
            SecondLongs[site] = second;
            Results[site] = text;
            return text;
        }

        public static string Short(string format, short value, int site)
        {
            if ((uint)site >= (uint)Sites) return string.Format(format, value);
            if (Results[site] != null && ReferenceEquals(Formats[site], format) && Shorts[site] == value)
                return Results[site];
            string text = string.Format(format, value);
            Formats[site] = format;
            Shorts[site] = value;
            Results[site] = text;
            return text;
        }

        // [prefix + enum value]: only int-based enum values are cached; the slots
        // are reused in turn.
        public static string Concat(object prefix, object value)
        {
            Type valueType = value == null ? null : value.GetType();
            // && binds before ||, so a null value, or a type that is neither the last enum seen
            // nor an int-based enum, gets the plain concat. Testing _intEnum first skips
            // reflection for the type met last.
            if (valueType == null || !ReferenceEquals(valueType, _intEnum) && !IntEnum(valueType))
                return string.Concat(prefix, value);
            int enumValue = (int)value;
            for (int i = 0; i < Names; ++i)
                if (NameResults[i] != null && ReferenceEquals(NamePrefixes[i], prefix) && ReferenceEquals(NameTypes[i], valueType) && NameValues[i] == enumValue)
                    return NameResults[i];
            string text = string.Concat(prefix, value);
            // Slots are overwritten in turn from 0 to 7 and then from 0 again, regardless of hits,
            // so the ninth distinct key replaces the first.
            int slot = _nameNext;
            _nameNext = (slot + 1) % Names;
            NamePrefixes[slot] = prefix;
            NameTypes[slot] = valueType;
            NameValues[slot] = enumValue;
            NameResults[slot] = text;
            return text;
        }

        private static bool IntEnum(Type type)
        {
            if (!type.IsEnum || !ReferenceEquals(Enum.GetUnderlyingType(type), typeof(int))) return false;
            // Only the type most recently proven int-based is remembered, so alternating between
            // two enum types runs this check every time.
            _intEnum = type;
            return true;
        }
    }
}

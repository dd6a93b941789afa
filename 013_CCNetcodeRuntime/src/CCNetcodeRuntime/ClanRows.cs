using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // Rows of the menus' IMGUI layout. Each of Space and FlexibleSpace takes a
    // GUILayoutOption[] that GUILayoutUtility.GetRect only reads, so this keeps one
    // per size instead of one per row, and the rows come out with the same
    // rectangles. When the layout internals can't be bound, the stock's calls stand.
    public static class ClanRows
    {
        // One per site: a shared one would grow with every size shown. By index: a
        // closure would allocate on every repaint.
        public const int Sites = 64;
        static readonly GUILayoutOption[][] Options = new GUILayoutOption[Sites][];
        public static GUILayoutOption[] Kept(int site)
        {
            return (uint)site < Sites ? Options[site] : null;
        }

        public static GUILayoutOption[] Keep(GUILayoutOption[] options, int site)
        {
            if ((uint)site < Sites) Options[site] = options;
            return options;
        }

        // The numbers and pairs the menu's own strings embed are formatted once
        // each, instead of every one of them every frame.
        static readonly Dictionary<int, string> Ints = new Dictionary<int, string>();
        static readonly Dictionary<short, string> Shorts = new Dictionary<short, string>();
        const int Limit = 2048;

        public static string Int(int value)
        {
            string text;
            if (Ints.TryGetValue(value, out text)) return text;
            if (Ints.Count >= Limit) Ints.Clear();
            return Ints[value] = value.ToString();
        }

        public static string Short(short value)
        {
            string text;
            if (Shorts.TryGetValue(value, out text)) return text;
            if (Shorts.Count >= Limit) Shorts.Clear();
            return Shorts[value] = value.ToString();
        }

        // One format and one argument, per format - the menu's own "{0}" strings.
        static readonly Dictionary<string, Dictionary<string, string>> ByText =
            new Dictionary<string, Dictionary<string, string>>();
        static readonly Dictionary<string, Dictionary<int, string>> ByInt =
            new Dictionary<string, Dictionary<int, string>>();
        // One format and two shorts
        static readonly Dictionary<string, Dictionary<int, string>> ByPair =
            new Dictionary<string, Dictionary<int, string>>();

        public static string Text(string format, string arg)
        {
            if (format == null || arg == null) return string.Format(format, arg);
            Dictionary<string, string> table;
            if (!ByText.TryGetValue(format, out table)) table = Table(ByText, format);
            string text;
            if (table.TryGetValue(arg, out text)) return text;
            if (table.Count >= Limit) table.Clear();
            return table[arg] = string.Format(format, arg);
        }

        public static string Format(string format, int value)
        {
            if (format == null) return string.Format(format, value);
            Dictionary<int, string> table;
            if (!ByInt.TryGetValue(format, out table)) table = Table(ByInt, format);
            string text;
            if (table.TryGetValue(value, out text)) return text;
            if (table.Count >= Limit) table.Clear();
            return table[value] = string.Format(format, value);
        }

        public static string Pair(string format, short first, short second)
        {
            if (format == null) return string.Format(format, first, second);
            Dictionary<int, string> table;
            if (!ByPair.TryGetValue(format, out table)) table = Table(ByPair, format);
            int key = ((ushort)first << 16) | (ushort)second;
            string text;
            if (table.TryGetValue(key, out text)) return text;
            if (table.Count >= Limit) table.Clear();
            return table[key] = string.Format(format, first, second);
        }

        // The layout internals Space and FlexibleSpace need, bound on first use.
        static bool _bound;
        static Func<bool> _vertical;                    // the top group's isVertical
        static Func<GUIStyle> _spaceStyle;              // its own, which a Space ignores
        static GUILayoutOption[] _flexWide, _flexTall;

        public static void Space(float pixels)
        {
            if (!_bound) Bind();
            if (_vertical == null)
            {
                GUILayout.Space(pixels);                // the stock's own call
                return;
            }
            if (_vertical())
                GUILayoutUtility.GetRect(0f, pixels, _spaceStyle(), One(Tall, pixels, true));
            else
                GUILayoutUtility.GetRect(pixels, 0f, _spaceStyle(), One(Wide, pixels, false));
        }

        static readonly Dictionary<float, GUILayoutOption[]> Wide = new Dictionary<float, GUILayoutOption[]>();
        static readonly Dictionary<float, GUILayoutOption[]> Tall = new Dictionary<float, GUILayoutOption[]>();

        // One per distinct size, ever: the menus use a handful of fixed sizes, and
        // one array per repaint is the very allocation this removes.
        static GUILayoutOption[] One(Dictionary<float, GUILayoutOption[]> kept, float pixels, bool tall)
        {
            GUILayoutOption[] hit;
            if (kept.TryGetValue(pixels, out hit)) return hit;
            if (kept.Count >= 256) kept.Clear();
            return kept[pixels] = new[] { tall ? LayoutOptions.Height(pixels) : LayoutOptions.Width(pixels) };
        }

        public static void FlexibleSpace()
        {
            if (!_bound) Bind();
            if (_vertical == null) { GUILayout.FlexibleSpace(); return; }
            bool vertical = _vertical();
            GUILayoutUtility.GetRect(
                0f, 0f, _spaceStyle(), vertical ? _flexTall : _flexWide);
        }

        static void Bind()
        {
            _bound = true;
            try
            {
                var layout = typeof(GUILayoutUtility);
                var check = typeof(GUIUtility).GetMethod("CheckOnGUI",
                    BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                var top = layout.GetProperty("topLevel", BindingFlags.NonPublic | BindingFlags.Static);
                var spaces = layout.GetProperty("spaceStyle", BindingFlags.NonPublic | BindingFlags.Static);
                var isVertical = top != null
                    ? top.PropertyType.GetField("isVertical", BindingFlags.Public | BindingFlags.Instance) : null;
                ConstructorInfo fromValue = null;
                Type stretch = null;
                foreach (var c in typeof(GUILayoutOption).GetConstructors(
                    BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    var ps = c.GetParameters();
                    if (ps.Length == 2 && ps[0].ParameterType.IsEnum && ps[1].ParameterType == typeof(object))
                    { fromValue = c; stretch = ps[0].ParameterType; }
                }
                if (check == null || top == null || spaces == null || isVertical == null
                    || fromValue == null || isVertical.FieldType != typeof(bool)
                    || spaces.PropertyType != typeof(GUIStyle) || stretch == null
                    || !Enum.IsDefined(stretch, "stretchHeight") || !Enum.IsDefined(stretch, "stretchWidth"))
                    throw new MissingMemberException(
                        "GUIUtility.CheckOnGUI, GUILayoutUtility.topLevel/spaceStyle, GUILayoutGroup.isVertical or GUILayoutOption(Type, object)");
                // GUILayoutUtility.topLevel is read through the runtime's own type,
                // in a dynamic method body
                var probe = new DynamicMethod("CCNetcodeClanRowsVertical", typeof(bool),
                    Type.EmptyTypes, typeof(ClanRows).Module, true);
                {
                    var il = probe.GetILGenerator();
                    il.Emit(OpCodes.Call, check);
                    il.Emit(OpCodes.Call, top.GetGetMethod(true)); // the type matches the field at every use
                    il.Emit(OpCodes.Ldfld, isVertical);
                    il.Emit(OpCodes.Ret);
                }
                var vertical = (Func<bool>)probe.CreateDelegate(typeof(Func<bool>));
                _spaceStyle = (Func<GUIStyle>)Delegate.CreateDelegate(
                    typeof(Func<GUIStyle>), spaces.GetGetMethod(true));
                _flexTall = new[] { (GUILayoutOption)fromValue.Invoke(new[] { Enum.Parse(stretch, "stretchHeight"), (object)10000 }) };
                _flexWide = new[] { (GUILayoutOption)fromValue.Invoke(new[] { Enum.Parse(stretch, "stretchWidth"), (object)10000 }) };
                vertical(); _spaceStyle(); // once, so a failing getter can't fail a row
                _vertical = vertical;
            }
            catch (Exception e)
            {
                _vertical = null;
                UnityEngine.Debug.LogWarning("[CCNetcode] clan list spaces off (" +
                    e.GetType().Name + ": " + e.Message + "), GUILayout.Space as in the stock");
            }
        }

        static Dictionary<string, string> Table(
            Dictionary<string, Dictionary<string, string>> kind, string format)
        {
            if (kind.Count >= 16) kind.Clear();     // a few formats, ever; never this many
            var table = new Dictionary<string, string>();
            kind[format] = table;
            return table;
        }

        static Dictionary<int, string> Table(
            Dictionary<string, Dictionary<int, string>> kind, string format)
        {
            if (kind.Count >= 16) kind.Clear();     // a few formats, ever; never this many
            var table = new Dictionary<int, string>();
            kind[format] = table;
            return table;
        }
    }
}

/*
 * Hands out GUILayout size and expand options from static caches so repeated layout code reuses
 * the same option objects. The six sized kinds share one Get path, keyed by an index into Kept
 * plus the float value, and Make turns that index back into the matching GUILayout call. The four
 * expand options are single instances created on first request. All state is static and no locking
 * is done.
 */
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Reusable GUILayoutOption instances. Options for a given kind and value
    /// are built once and handed out again on later calls, so repeated
    /// GUILayout calls do not allocate a new option each time. Each per-kind
    /// cache is cleared once it reaches MaxKept entries.
    /// </summary>
    public static class LayoutOptions
    {
        /// <summary>
        /// A single zero-length array, usable wherever an options list is expected with no options
        /// set.
        /// </summary>
        public static readonly GUILayoutOption[] None = new GUILayoutOption[0];

        private const int MaxKept = 1024;

        /// <summary>
        /// One dictionary per kind, indexed 0 to 5 in the same order as Width through MaxHeight and
        /// as the cases in Make; each slot stays null until that kind is first requested.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<float, GUILayoutOption>[] Kept =
            new System.Collections.Generic.Dictionary<float, GUILayoutOption>[6];

        public static GUILayoutOption Width(float value) { return Get(0, value); }
        public static GUILayoutOption Height(float value) { return Get(1, value); }
        public static GUILayoutOption MinWidth(float value) { return Get(2, value); }
        public static GUILayoutOption MaxWidth(float value) { return Get(3, value); }
        public static GUILayoutOption MinHeight(float value) { return Get(4, value); }
        public static GUILayoutOption MaxHeight(float value) { return Get(5, value); }

        private static GUILayoutOption _expandWidth;
        private static GUILayoutOption _fixedWidth;
        private static GUILayoutOption _expandHeight;
        private static GUILayoutOption _fixedHeight;

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            if (expand)
            {
                // Created on the first call with this flag and returned unchanged on every later
                // one.
                return _expandWidth ?? (_expandWidth = GUILayout.ExpandWidth(true));
            }

            return _fixedWidth ?? (_fixedWidth = GUILayout.ExpandWidth(false));
        }

        public static GUILayoutOption ExpandHeight(bool expand)
        {
            if (expand)
            {
                return _expandHeight ?? (_expandHeight = GUILayout.ExpandHeight(true));
            }

            return _fixedHeight ?? (_fixedHeight = GUILayout.ExpandHeight(false));
        }

        private static GUILayoutOption Get(int kind, float value)
        {
            var bucket = Kept[kind];
            if (bucket == null)
            {
                bucket = new System.Collections.Generic.Dictionary<float, GUILayoutOption>();
                Kept[kind] = bucket;
            }

            GUILayoutOption option;
            // Keys are exact float values, so 10f and 10.0001f are cached as separate entries.
            if (bucket.TryGetValue(value, out option))
            {
                return option;
            }

            // Clearing empties the whole bucket rather than evicting one entry; for example, the
            // 1025th distinct width wipes all 1024 kept widths, and the bucket then holds only
            // that new one.
            if (bucket.Count >= MaxKept)
            {
                bucket.Clear();
            }

            option = Make(kind, value);
            bucket[value] = option;
            return option;
        }

        private static GUILayoutOption Make(int kind, float value)
        {
            switch (kind)
            {
                case 0: return GUILayout.Width(value);
                case 1: return GUILayout.Height(value);
                case 2: return GUILayout.MinWidth(value);
                case 3: return GUILayout.MaxWidth(value);
                case 4: return GUILayout.MinHeight(value);
                // Kind 5 lands here, as would any other index, though the public methods only pass
                // 0 to 5.
                default: return GUILayout.MaxHeight(value);
            }
        }
    }
}

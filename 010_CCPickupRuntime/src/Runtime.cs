/*
 * Provides static helpers for a Unity game runtime: it reads a battle endpoint override from a
 * config file next to the game data folder, sorts anchor transforms in a fixed order, and hides
 * pickup objects whose ids fall in a fixed range. OverrideBattleEndpoint caches the parsed
 * override in two static fields on its first call, so later changes to the file are ignored.
 * SortAnchors orders anchors by world x, z and then y, and breaks ties with a hierarchy string for
 * each transform. Those strings are cached in a dictionary that lasts for a single sort.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CCPickupRuntime {
    public static class Runtime {
        const int FirstStaticPickupId = 1000;
        const int LastStaticPickupId = 1999;
        const string TestEndpointConfigName = "ccpickup_test.cfg";
        static bool endpointOverrideResolved;
        static string endpointOverride;
        /// <summary>
        /// The method is found by reflection. If the lookup finds nothing, the field stays null and
        /// SiblingIndex returns 0 for every transform.
        /// </summary>
        static readonly MethodInfo GetSiblingIndexMethod = typeof(Transform).GetMethod(
            "GetSiblingIndex",
            BindingFlags.Public | BindingFlags.Instance,
            null,
            Type.EmptyTypes,
            null);

        public static int GetRuntimeRevision() { return 2; }

        public static string OverrideBattleEndpoint(string endpoint) {
            // The flag is set even when the file yields null, so the file is read at most once.
            if (!endpointOverrideResolved) {
                endpointOverride = ReadTestEndpointOverride();
                endpointOverrideResolved = true;
            }
            return string.IsNullOrEmpty(endpointOverride) ? endpoint : endpointOverride;
        }

        public static void SortAnchors(List<Transform> anchors) {
            // A null list or a list with fewer than two anchors is left as it is.
            if (anchors == null || anchors.Count < 2) return;

            // The cache is created for each sort, so keys from one call are not reused when the
            // hierarchy changes later.
            Dictionary<Transform, string> hierarchyKeys = new Dictionary<Transform, string>();
            anchors.Sort(delegate(Transform left, Transform right) {
                return CompareAnchors(left, right, hierarchyKeys);
            });
        }

        /// <summary>
        /// The object is deactivated only when the id is in 1000..1999, the object is present and
        /// not null, and it carries a component named ProximityPickup.
        /// </summary>
        public static bool TryHideStaticPickup(Dictionary<int, GameObject> items, int itemId) {
            GameObject item;
            if (items == null
                    || itemId < FirstStaticPickupId
                    || itemId > LastStaticPickupId
                    || !items.TryGetValue(itemId, out item)
                    || item == null) {
                return false;
            }

            Component pickup = item.GetComponent("ProximityPickup");
            if (pickup == null) return false;

            item.SetActive(false);
            return true;
        }

        static int CompareAnchors(Transform left, Transform right, Dictionary<Transform, string> hierarchyKeys) {
            if (ReferenceEquals(left, right)) return 0;
            // Null anchors sort after all non-null anchors.
            if (left == null) return 1;
            if (right == null) return -1;

            Vector3 leftPosition = left.position;
            Vector3 rightPosition = right.position;
            // Anchors at (1,5,0) and (1,2,9) tie on x, and z decides, so the second one comes
            // first. Height breaks the tie only when x and z are both equal.
            int result = leftPosition.x.CompareTo(rightPosition.x);
            if (result != 0) return result;
            result = leftPosition.z.CompareTo(rightPosition.z);
            if (result != 0) return result;
            result = leftPosition.y.CompareTo(rightPosition.y);
            if (result != 0) return result;
            // Anchors at the same position are ordered by the ordinal hierarchy key, so the order
            // does not depend on the list's starting order.
            return string.CompareOrdinal(HierarchyKey(left, hierarchyKeys), HierarchyKey(right, hierarchyKeys));
        }

        static string ReadTestEndpointOverride() {
            try {
                string dataPath = Path.GetDirectoryName(Application.dataPath);
                if (string.IsNullOrEmpty(dataPath)) return null;

                string path = Path.Combine(dataPath, TestEndpointConfigName);
                if (!File.Exists(path)) return null;

                string[] lines = File.ReadAllLines(path);
                // Only the first line that is neither blank nor a # comment counts. If that line
                // is malformed, the method returns null without trying later lines.
                for (int index = 0; index < lines.Length; ++index) {
                    string line = (lines[index] ?? string.Empty).Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;

                    // The last colon separates host from port, so the host part can itself contain
                    // colons.
                    int separator = line.LastIndexOf(':');
                    // A separator at or before the start means no host. A separator at the end
                    // means the port is empty.
                    if (separator <= 0 || separator == line.Length - 1) return null;
                    IPAddress host;
                    if (!IPAddress.TryParse(line.Substring(0, separator), out host)) return null;
                    int port;
                    // NumberStyles.None rejects signs and whitespace, so "+80" fails.
                    if (!int.TryParse(line.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                            || port < 1 || port > 65535) {
                        return null;
                    }

                    return host.ToString() + ":" + port.ToString(CultureInfo.InvariantCulture);
                }
            } catch { }

            // A failed read or any other exception ends here with null.
            return null;
        }

        static string HierarchyKey(Transform transform, Dictionary<Transform, string> hierarchyKeys) {
            string key;
            if (hierarchyKeys.TryGetValue(transform, out key)) return key;

            List<Transform> reversed = new List<Transform>();
            for (Transform current = transform; current != null; current = current.parent) {
                reversed.Add(current);
            }

            StringBuilder builder = new StringBuilder(reversed.Count * 32);
            for (int index = reversed.Count - 1; index >= 0; --index) {
                Transform current = reversed[index];
                Vector3 local = current.localPosition;
                builder.Append('/');
                builder.Append(current.name ?? string.Empty);
                builder.Append('#');
                builder.Append(SiblingIndex(current));
                builder.Append('@');
                // The "R" format keeps distinct floats as distinct text. Coordinates are written
                // in the same x, z, y order that CompareAnchors uses.
                builder.Append(local.x.ToString("R", CultureInfo.InvariantCulture));
                builder.Append(',');
                builder.Append(local.z.ToString("R", CultureInfo.InvariantCulture));
                builder.Append(',');
                builder.Append(local.y.ToString("R", CultureInfo.InvariantCulture));
            }

            key = builder.ToString();
            hierarchyKeys[transform] = key;
            return key;
        }

        /// <summary>
        /// Both a missing method and an exception thrown during the call give 0.
        /// </summary>
        static int SiblingIndex(Transform transform) {
            if (GetSiblingIndexMethod == null) return 0;
            try {
                return (int)GetSiblingIndexMethod.Invoke(transform, null);
            } catch {
                return 0;
            }
        }
    }
}

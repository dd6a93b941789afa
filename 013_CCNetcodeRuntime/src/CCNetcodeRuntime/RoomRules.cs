// A room's size buttons: the labels, the button a new room opens on, and the reset of the button when the mode changes into or out of capture the flag.
using System;
using System.Globalization;
using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class RoomRules
    {
        private const int CaptureTheFlag = 4;
        private const int DefaultFragButton = 1;

        private static bool _noted;
        private static int _modeBeforeMap;

        public static string[] Slots()
        {
            return Labels;
        }

        // The button the panel opens on: the largest label not above the catalog's size at index (16 when there is none).
        public static int DefaultSlot(string[] catalog, int index)
        {
            int chosen = 16;
            string value = catalog != null && catalog.Length > 0 ? catalog[index < catalog.Length && index >= 0 ? index : 0] : null;
            int allowed;
            if (value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out allowed)) chosen = allowed;
            int slot = 0;
            for (int i = 0; i < Labels.Length; i++) if (int.Parse(Labels[i], CultureInfo.InvariantCulture) <= chosen) slot = i;
            if (!_noted)
            {
                _noted = true;
                Debug.Log("[CCNetcode] room sizes " + string.Join(",", Labels) + " on every map (noted once): catalog " + (catalog == null ? "none" : string.Join(",", catalog)) + " at " + index + " opens on " + Labels[slot]);
            }
            return slot;
        }

        // A change into or out of capture the flag lands on the default button; any other change keeps the button.
        public static int FragButton(int oldMode, int newMode, int button)
        {
            return oldMode == CaptureTheFlag != (newMode == CaptureTheFlag) ? DefaultFragButton : button;
        }

        public static void BeforeMap(int mode)
        {
            _modeBeforeMap = mode;
        }

        public static int AfterMap(int mode)
        {
            return FragButton(_modeBeforeMap, mode, -1);
        }

        private static readonly string[] Labels = { "4", "6", "8", "10", "14", "16", "24" };
    }
}

using UnityEngine;

namespace CCNetcodeRuntime
{
    // Lets only the first popup that handles a click in a frame claim it.
    public static class DropList
    {
        private static bool _picked;

        //Call once per OnGUI before the popups are drawn.
        public static void BeginUsed() { _picked = false; }

        //True only for the first call since BeginUsed, with the GUI hot
        //control cleared.
        public static bool FirstHit()
        {
            if (_picked) return false;
            _picked = true;
            GUIUtility.hotControl = 0;
            return true;
        }
    }
}

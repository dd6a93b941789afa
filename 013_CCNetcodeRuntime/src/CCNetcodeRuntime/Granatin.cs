using UnityEngine;

namespace CCNetcodeRuntime
{
    // The drum grenade launcher: its rig carries a "Reset" clip that closes the
    // drum after the rounds are in, eased in along CloseCurve.
    internal static class Granatin
    {
        internal static bool IsDrum(Animation a)
        {
            return a != null && a["Reset"] != null;
        }

        internal static float CloseCurve(float f)
        {
            f = Mathf.Clamp01(f);
            return f * f * (3f - 2f * f);
        }
    }
}

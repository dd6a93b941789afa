using UnityEngine;

namespace CCNetcodeRuntime
{
    // A weapon swap's draw clip runs at its own pace and full weight, whatever a
    // reload hold or rewind left on the state before.
    internal static class Swap
    {
        internal static void PaceDraw(Animation a, string clip, AnimationState state)
        {
            if (a == null || state == null) return;
            state.speed = 1f;
            state.weight = 1f;
        }
    }
}

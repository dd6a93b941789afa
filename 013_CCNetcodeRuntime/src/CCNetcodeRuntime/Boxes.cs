namespace CCNetcodeRuntime
{
    // Per-battle hit-box state of the runtime. Nothing of it outlives a battle
    // now: the box views are HitboxView's and are reset there.
    internal static class Boxes
    {
        internal static void Reset()
        {
        }
    }
}

using System.Collections;
using UnityEngine;

namespace CCNetcodeRuntime
{
    // The machine, sent once per battle in the client summary (keys 95-99).
    internal static class SystemFacts
    {
        internal static void Summarize(Hashtable h)
        {
            h[95] = SystemInfo.operatingSystem;
            h[96] = SystemInfo.processorCount;
            h[97] = SystemInfo.systemMemorySize;
            h[98] = SystemInfo.graphicsDeviceName;
            h[99] = Screen.width;
        }
    }
}

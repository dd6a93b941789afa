using UnityEngine;

namespace CCNetcodeRuntime
{
    public static class Net
    {
        /// <summary>
        /// Shortens the movement send interval to the configured milliseconds, when that is set
        /// and shorter.
        /// </summary>
        public static long MoveInterval(long original)
        {
            int box = Config.MoveIntervalMs;
            if (box <= 0 || original <= 0L) return original;
            return box < original ? box : original;
        }
    }
}

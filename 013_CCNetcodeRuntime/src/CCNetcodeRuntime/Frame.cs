using UnityEngine;

namespace CCNetcodeRuntime
{
    // Frame-rate compensation: per-frame amounts are scaled by the frame
    // time held against the reference frame rate in Config.FrameRef.
    public static class Frame
    {
        // Scale the value for one frame of this frame time.
        public static float Scale(float perFrameValue)
        {
            float factor = Time.deltaTime * Config.FrameRef;
            if (factor < 0.05f) factor = 0.05f;
            if (factor > 10f) factor = 10f;
            return perFrameValue * factor;
        }

        // A key-driven ramp's acceleration per call: scaled down only above
        // the reference frame rate, then by the user's percent.
        public static float AxisAccel(float perFrameValue)
        {
            int userPercent = Config.AxisAccelPercent;
            float deltaTime = UnityEngine.Time.deltaTime * Config.FrameRef;
            float scaled = deltaTime < 1f
                ? perFrameValue * Mathf.Max(deltaTime, 0.05f) : perFrameValue;
            // 100, or a value that is not positive, changes nothing.
            return userPercent != 100 && userPercent > 0
                ? scaled * userPercent * 0.01f : scaled;
        }

        // One reference frame in seconds.
        public static float RefDt()
        {
            return 1f / Config.FrameRef;
        }
    }
}

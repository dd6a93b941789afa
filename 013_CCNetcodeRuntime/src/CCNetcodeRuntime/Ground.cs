/*
 * Scales stock ground accelerate and brake rates by the server's percentages from Config, with
 * each caller passing in the rate it would otherwise use.
 */
using UnityEngine;

namespace CCNetcodeRuntime
{
    /// <summary>
    /// Ground accelerate and brake rates scaled by the server's percentages, held to 25 to 200;
    /// 100 leaves the stock rate.
    /// </summary>
    public static class Ground
    {
        private const float StockAccelerate = 100f;
        private const float StockBrake = 360f;

        /// <summary>The rate after the server's accel percent.</summary>
        public static float Accelerate(float stock)
        {
            return Scale(stock, Config.GroundAccelPercent);
        }

        /// <summary>The rate after the server's brake percent.</summary>
        public static float Brake(float stock)
        {
            return Scale(stock, Config.GroundBrakePercent);
        }

        private static float Scale(float stock, int percent)
        {
            // 100 and non-positive rates pass through unchanged; otherwise 150 turns a stock 100
            // into 150, and 300 or 10 are held to 200 and 25.
            if (percent == 100 || stock <= 0f) return stock;
            return stock * Mathf.Clamp(percent, 25, 200) * 0.01f;
        }

        /// <summary>
        /// These expose the stock numbers; Scale itself always works from the rate passed in.
        /// </summary>
        internal static float StockAccelerateValue { get { return StockAccelerate; } }
        internal static float StockBrakeValue { get { return StockBrake; } }
    }
}

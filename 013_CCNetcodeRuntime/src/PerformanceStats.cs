/*
 * Keeps public static running sums that callers add to. Each report divides every sum by the
 * current player count and writes the averages to three HUD debug lines. A report runs only when
 * IsEnabled is set, a PlayerManager exists, and more than ReportIntervalTicks have passed since
 * the last reset. Reporting does not reset anything, so once the interval has passed every later
 * call reports again until Reset, ClearStats, Restart or ResetAll runs. None of these clear
 * SpareCount or SpareSum.
 */
using System;
using UnityEngine;

public static class PerformanceStats
{
	/// <summary>
	/// 50,000,000 DateTime ticks of 100 ns each make 5 seconds.
	/// </summary>
	public const long ReportIntervalTicks = 50000000L;

	public static bool IsEnabled;

	public static FrameStats Stats = new FrameStats();

	public static int FpsSum;

	public static int FrameTimeSum;

	public static float PacketLossSum;

	public static float BandwidthSum;

	public static int LatencySum;

	public static int SpareCount;

	public static float SpareSum;

	public static float JitterSum;

	/// <summary>
	/// Set when the class is initialised and again by every reset method.
	/// </summary>
	private static long lastResetTicks = DateTime.Now.Ticks;

	/// <summary>
	/// Multiplies an average back by the player count to get its total, then gives it as a
	/// truncated percentage of BandwidthSum. Example: 3 players, an average of 2 and a BandwidthSum
	/// of 24 give 100 × 2 × 3 / 24 = 25.
	/// </summary>
	private static int ToBandwidthPercent(float value)
	{
		float playerCount = (float)PlayerManager.get_Instance().Players.Count;
		return (int)(100f * value * playerCount / PerformanceStats.BandwidthSum);
	}

	public static void ClearStats()
	{
		PerformanceStats.lastResetTicks = DateTime.Now.Ticks;
		PerformanceStats.FpsSum = 0;
		PerformanceStats.FrameTimeSum = 0;
		PerformanceStats.LatencySum = 0;
		PerformanceStats.PacketLossSum = 0f;
		PerformanceStats.Stats.cuo = 0;
		PerformanceStats.Stats.cur = 0f;
		PerformanceStats.Stats.cuq = 0;
		PerformanceStats.BandwidthSum = 0f;
		PerformanceStats.JitterSum = 0f;
	}

	public static void Report()
	{
		// DateTime.Now ticks follow the local wall clock, so a clock change also moves this
		// interval.
		if (PerformanceStats.IsEnabled && DateTime.Now.Ticks - PerformanceStats.lastResetTicks > PerformanceStats.ReportIntervalTicks && PlayerManager.get_Instance() != null)
		{
			// The player count is a float, so integer sums are divided as floats; for example an
			// FpsSum of 170 over 3 players gives 56.67.
			float playerCount = (float)PlayerManager.get_Instance().Players.Count;
			float avgFps = PerformanceStats.FpsSum / playerCount;
			float avgFrameTime = PerformanceStats.FrameTimeSum / playerCount;
			float avgLatency = PerformanceStats.LatencySum / playerCount;
			float avgStatA = PerformanceStats.Stats.cuo / playerCount;
			float avgStatB = PerformanceStats.Stats.cur / playerCount;
			float avgPacketLoss = PerformanceStats.PacketLossSum / playerCount;
			float avgBandwidth = PerformanceStats.BandwidthSum / playerCount;
			float avgStatC = PerformanceStats.Stats.cuq / playerCount;
			float avgJitter = PerformanceStats.JitterSum / playerCount;
			GameHUDFPS.get_Instance().SetDebugLine(string.Format(扸.恓, avgStatC, avgStatA, avgFrameTime, avgLatency, avgFps), 0);
			// ToInt truncates toward zero, so 12.9 is shown as 12.
			GameHUDFPS.get_Instance().SetDebugLine(string.Format(扸.恔, PerformanceStats.ToInt(avgStatB), PerformanceStats.ToInt(avgPacketLoss), PerformanceStats.ToInt(avgJitter), PerformanceStats.ToInt(avgBandwidth)), 1);
			// The bandwidth entry always comes out as 100 when the player count is the same as in
			// the average above, because it divides its own total by itself.
			GameHUDFPS.get_Instance().SetDebugLine(string.Format(扸.恕, new object[]
			{
				PerformanceStats.ToBandwidthPercent(avgStatB),
				PerformanceStats.ToBandwidthPercent(avgPacketLoss),
				PerformanceStats.ToBandwidthPercent(avgJitter),
				PerformanceStats.ToBandwidthPercent(avgBandwidth)
			}), 2);
		}
	}

	/// <summary>
	/// Clears the same fields as ClearStats and restarts the interval.
	/// </summary>
	public static void Reset()
	{
		PerformanceStats.lastResetTicks = DateTime.Now.Ticks;
		PerformanceStats.FpsSum = 0;
		PerformanceStats.FrameTimeSum = 0;
		PerformanceStats.LatencySum = 0;
		PerformanceStats.PacketLossSum = 0f;
		PerformanceStats.Stats.cuo = 0;
		PerformanceStats.Stats.cur = 0f;
		PerformanceStats.Stats.cuq = 0;
		PerformanceStats.BandwidthSum = 0f;
		PerformanceStats.JitterSum = 0f;
	}
	/// <summary>
	/// Cast truncation toward zero: -3.7 becomes -3.
	/// </summary>
	private static int ToInt(float value)
	{
		return (int)value;
	}
	public static void Restart()
	{
		PerformanceStats.Reset();
	}
	public static void ResetAll()
	{
		PerformanceStats.Reset();
	}
	/// <summary>
	/// Same gate and the same three HUD lines as Report.
	/// </summary>
	public static void ReportStats()
	{
		if (PerformanceStats.IsEnabled && DateTime.Now.Ticks - PerformanceStats.lastResetTicks > PerformanceStats.ReportIntervalTicks && PlayerManager.get_Instance() != null)
		{
			float playerCount = (float)PlayerManager.get_Instance().Players.Count;
			float avgFps = PerformanceStats.FpsSum / playerCount;
			float avgFrameTime = PerformanceStats.FrameTimeSum / playerCount;
			float avgLatency = PerformanceStats.LatencySum / playerCount;
			float avgStatA = PerformanceStats.Stats.cuo / playerCount;
			float avgStatB = PerformanceStats.Stats.cur / playerCount;
			float avgPacketLoss = PerformanceStats.PacketLossSum / playerCount;
			float avgBandwidth = PerformanceStats.BandwidthSum / playerCount;
			float avgStatC = PerformanceStats.Stats.cuq / playerCount;
			float avgJitter = PerformanceStats.JitterSum / playerCount;
			GameHUDFPS.get_Instance().SetDebugLine(string.Format(扸.恓, avgStatC, avgStatA, avgFrameTime, avgLatency, avgFps), 0);
			GameHUDFPS.get_Instance().SetDebugLine(string.Format(扸.恔, PerformanceStats.ToInt(avgStatB), PerformanceStats.ToInt(avgPacketLoss), PerformanceStats.ToInt(avgJitter), PerformanceStats.ToInt(avgBandwidth)), 1);
			GameHUDFPS.get_Instance().SetDebugLine(string.Format(扸.恕, new object[]
			{
				PerformanceStats.ToBandwidthPercent(avgStatB),
				PerformanceStats.ToBandwidthPercent(avgPacketLoss),
				PerformanceStats.ToBandwidthPercent(avgJitter),
				PerformanceStats.ToBandwidthPercent(avgBandwidth)
			}), 2);
		}
	}
}

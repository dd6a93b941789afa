/*
 * Counts down a number of seconds against Stopwatch ticks, recomputing the remaining time and its
 * day, hour and minute totals whenever any accessor or ToString runs. db holds instances and polls
 * them to find the ones that reach zero.
 */
using System;
using System.Diagnostics;

public class da
{
	public da(long totalSec)
	{
		totalSeconds = totalSec <= 0L ? 0L : totalSec;
		createdAt = DateTime.Now;
		Calc();
	}

	public virtual string bro()
	{
		Calc();
		if (totalSeconds <= 0L)
		{
			return LanguageManager.GetText(扸.忁);
		}
		if (hours != 0U)
		{
			return LanguageManager.GetTextFormat(扸.忂, new object[] { hours });
		}
		return LanguageManager.GetText(扸.心);
	}

	public long bri()
	{
		return get_TotalSec();
	}

	public long get_TotalSec()
	{
		Calc();
		return totalSeconds;
	}

	public void brj(long seconds)
	{
		set_TotalSec(seconds);
	}

	public void set_TotalSec(long seconds)
	{
		totalSeconds = Math.Max(0L, seconds);
		economyTick = Stopwatch.GetTimestamp();
		Calc();
	}

	public ushort get_Day()
	{
		Calc();
		return days;
	}

	public ushort brk()
	{
		Calc();
		return days;
	}

	public uint get_Min()
	{
		Calc();
		return minutes;
	}

	public uint brl()
	{
		Calc();
		return minutes;
	}

	public uint get_Hour()
	{
		Calc();
		return hours;
	}

	public uint brm()
	{
		Calc();
		return hours;
	}

	public void brn()
	{
		Calc();
	}

	public void Calc()
	{
		long timestamp = Stopwatch.GetTimestamp();
		if (economyTick == 0L)
		{
			economyTick = timestamp;
		}
		// Only whole seconds are subtracted, and economyTick moves forward by exactly that many,
		// so a remainder carries over: after 2.5 s, 2 s are taken and the last 0.5 s counts toward
		// the next call.
		long elapsedSeconds = Math.Max(0L, (timestamp - economyTick) / Stopwatch.Frequency);
		totalSeconds = Math.Max(0L, totalSeconds - elapsedSeconds);
		economyTick += elapsedSeconds * Stopwatch.Frequency;
		// Each unit is a total, not a remainder: 5400 seconds gives 0 days, 1 hour and 90 minutes;
		// days stop at 65535.
		days = Convert.ToUInt16(Math.Min(65535L, totalSeconds / 86400L));
		hours = Convert.ToUInt32(totalSeconds / 3600L);
		minutes = Convert.ToUInt32(totalSeconds / 60L);
	}

	public override string ToString()
	{
		Calc();
		if (totalSeconds <= 0L)
		{
			return LanguageManager.GetText(扸.忁);
		}
		if (hours != 0U)
		{
			return LanguageManager.GetTextFormat(扸.忂, new object[] { hours });
		}
		return LanguageManager.GetText(扸.心);
	}

	private long totalSeconds;

	private ushort days;

	private uint minutes;

	private uint hours;

	private DateTime createdAt;

	private long economyTick;
}

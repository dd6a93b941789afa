/*
 * Keeps the local clock in step with server time by storing an offset between a monotonic local
 * millisecond clock and the server's milliseconds. The local clock counts Stopwatch ticks from
 * construction. SetServerTime or SyncWithServerTime store offset = server − local and mark the
 * clock synced. ServerTimeInMilliSeconds and CurrentServerTime add that offset to the current
 * local time, returning 0 until the first sync. Update and RequestSyncIfStale call RequestTimeSync
 * once more than 30 seconds have passed since the last sync, which holds before any sync because
 * lastSyncUtc starts at DateTime.MinValue.
 */
using System.Diagnostics;
using System;

public class TimeSync {
    private long timeInMSecondsDiff;
    private bool isTimeSynced;
    private DateTime lastSyncUtc;

    private readonly long stopwatchFrequency;     // ticks per second
    private readonly long stopwatchStartTicks;    // Stopwatch.GetTimestamp() at startup

    public TimeSync() {
        this.stopwatchFrequency = Stopwatch.Frequency;
        this.stopwatchStartTicks = Stopwatch.GetTimestamp();
    }

    public long LocalTimeInMilliSeconds {
        get {
            long ticks = Stopwatch.GetTimestamp() - this.stopwatchStartTicks;
            // Multiplying before dividing keeps sub-second precision: 25,000,000 ticks at
            // 10,000,000 per second gives 2500 ms.
            return (ticks * 1000) / this.stopwatchFrequency;
        }
    }

    private void RequestTimeSync() {
    }

    public bool IsTimeSynced {
        get { return this.isTimeSynced; }
    }

    public void Update() {
        if ((DateTime.UtcNow - this.lastSyncUtc).TotalSeconds > 30) {
            this.RequestTimeSync();
        }
    }


	public long ElapsedMilliseconds()
	{
		long num = Stopwatch.GetTimestamp() - this.stopwatchStartTicks;
		return num * 1000L / this.stopwatchFrequency;
	}


	public long ServerTimeInMilliSeconds
	{
		get
		{
			return (!this.isTimeSynced) ? 0L : (this.timeInMSecondsDiff + this.LocalTimeInMilliSeconds);
		}
	}

	public bool HasSynced()
	{
		return this.isTimeSynced;
	}


	public void RequestSyncIfStale()
	{
		if ((DateTime.UtcNow - this.lastSyncUtc).TotalSeconds > 30.0)
		{
			this.RequestTimeSync();
		}
	}

	public long CurrentServerTime()
	{
		return (!this.isTimeSynced) ? 0L : (this.timeInMSecondsDiff + this.LocalTimeInMilliSeconds);
	}

	public void SetServerTime(long serverTime)
	{
		long localTimeInMilliSeconds = this.LocalTimeInMilliSeconds;
		// Example: server 100000 at local 2500 stores 97500, so at local 4000 the server time
		// reads 101500.
		this.timeInMSecondsDiff = serverTime - localTimeInMilliSeconds;
		this.isTimeSynced = true;
		this.lastSyncUtc = DateTime.UtcNow;
	}

	public void SyncWithServerTime(long serverTime)
	{
		// The received value goes through Clock.Adjust before the offset is stored; otherwise this
		// matches SetServerTime.
		serverTime = CCNetcodeRuntime.Clock.Adjust(serverTime);
		long localTimeInMilliSeconds = this.LocalTimeInMilliSeconds;
		this.timeInMSecondsDiff = serverTime - localTimeInMilliSeconds;
		this.isTimeSynced = true;
		this.lastSyncUtc = DateTime.UtcNow;
	}
}

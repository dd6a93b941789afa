/*
 * Keeps one shared registry of da countdowns, each with an owner object, and raises OnEnd with the
 * owner once a countdown reaches zero. Polling happens only when LateUpdate or bru is called. Each
 * poll sets the next check time from how long the entries have left, and Add forces the next poll
 * to recalculate.
 */
using System;
using System.Collections.Generic;

public class db
{
	public db()
	{
	}

	public static event db.a OnEnd;

	/// <summary>
	/// Throws if this da instance is already registered; keys compare by reference, since da
	/// doesn't override equality.
	/// </summary>
	public static bool Add(da duration, object owner)
	{
		if (db.get_Instance().entries.ContainsKey(duration))
		{
			throw new Exception(扸.忀);
		}
		db.get_Instance().entries.Add(duration, owner);
		db.get_Instance().nextCheck = DateTime.MinValue;
		return true;
	}

	public static db get_Instance()
	{
		if (db.instance == null)
		{
			lock (db.syncRoot)
			{
				if (db.instance == null)
				{
					db.instance = new db();
				}
			}
		}
		return db.instance;
	}

	public static db brp()
	{
		return db.get_Instance();
	}

	public void LateUpdate()
	{
		if (db.get_Instance().nextCheck < DateTime.Now)
		{
			db.get_Instance().Calc();
		}
	}

	public static void brq(db.a handler)
	{
		db.OnEnd += handler;
	}

	public static bool brs(da duration, object owner)
	{
		if (db.get_Instance().entries.ContainsKey(duration))
		{
			throw new Exception(扸.忀);
		}
		db.get_Instance().entries.Add(duration, owner);
		db.get_Instance().nextCheck = DateTime.MinValue;
		return true;
	}

	public static void brr(db.a handler)
	{
		db.OnEnd -= handler;
	}

	private void Calc()
	{
		this.lastCalc = DateTime.Now;
		List<da> expired = new List<da>();
		this.nextCheck = DateTime.MaxValue;
		DateTime checkTime = DateTime.Now;
		foreach (KeyValuePair<da, object> kvp in this.entries)
		{
			kvp.Key.Calc();
			if (kvp.Key.get_TotalSec() == 0L)
			{
				expired.Add(kvp.Key);
			}
			// An entry with 2 hours left schedules a recheck in one hour and one with 30 minutes
			// left in one minute; nextCheck keeps the earliest, here one minute.
			if (kvp.Key.get_Day() > 0)
			{
				checkTime = DateTime.Now.AddDays(1.0);
			}
			else if (kvp.Key.get_Hour() == 0U)
			{
				checkTime = DateTime.Now.AddMinutes(1.0);
			}
			else
			{
				checkTime = DateTime.Now.AddHours(1.0);
			}
			if (this.nextCheck > checkTime)
			{
				this.nextCheck = checkTime;
			}
		}
		if (this.entries.Count == 0)
		{
			this.nextCheck = DateTime.MaxValue;
		}
		// Removal waits until enumeration ends, since changing the dictionary mid-loop would
		// throw; each owner is passed to OnEnd before its entry is dropped.
		if (expired.Count > 0)
		{
			foreach (da key in expired)
			{
				if (db.OnEnd != null)
				{
					db.OnEnd(this.entries[key]);
				}
				this.entries.Remove(key);
			}
		}
	}

	public void bru()
	{
		if (db.get_Instance().nextCheck < DateTime.Now)
		{
			db.get_Instance().Calc();
		}
	}

	private static db instance = null;

	private static object syncRoot = new object();

	private Dictionary<da, object> entries = new Dictionary<da, object>();

	private DateTime lastCalc;

	private DateTime nextCheck;

	public delegate void a(object owner);
}

/*
 * Builds an enhancer record from an ln node, filling inherited fields and deriving resource
 * strings from the enhancer id. A nonzero expiry becomes a da countdown registered with db, with
 * this object as its owner.
 */
using System;
using UnityEngine;

public class dd : bo
{
	public dd(ln data)
	{
		if (data[扸.形] != null)
		{
			this.enhancerId = Convert.ToUInt32(data[扸.形].AsInt);
			this.ky = this.enhancerId;
		}
		if (data[扸.嚦] != null)
		{
			this.kz = (string)data[扸.嚦];
		}
		// Read after the previous key, so when both are present this one's value wins.
		if (data[扸.嚧] != null)
		{
			this.kz = (string)data[扸.嚧];
		}
		if (data[扸.嚨] != null)
		{
			this.lc = Convert.ToUInt32(data[扸.嚨].AsInt);
		}
		if (data[扸.嚩] != null)
		{
			this.ld = ((data[扸.嚩].AsInt != 0) ? true : false);
		}
		if (data[扸.彣] != null)
		{
			this.isClan = ((data[扸.彣].AsInt != 0) ? true : false);
		}
		this.h = 扸.彤 + this.get_EnhancerID() + 扸.嚬;
		this.i = 扸.彤 + this.get_EnhancerID() + 扸.嚭;
		this.ej = 扸.彤 + this.get_EnhancerID() + 扸.嚮;
		this.j = string.Format(扸.彥, this.get_EnhancerID());
		if (data[扸.嚰] != null)
		{
			this.lb = new kz(data[扸.嚰]);
		}
		if (data[扸.囚] != null)
		{
			// The expiry is on the same scale as fi's server time, so expiry 1000 at server time
			// 400 gives a 600-second countdown; an expiry already past gives 0 because da clamps
			// it.
			long expiry = Convert.ToInt64(data[扸.囚].AsInt);
			if (expiry != 0L)
			{
				this.duration = new da(expiry - fi.get_Instance().get_ServerTime());
			}
		}
		if (this.duration != null)
		{
			db.Add(this.duration, this);
		}
		CCNetcodeRuntime.EnhancerLook.Row(this, data);
		CCCatalogTextOverrides.ApplyLn(this, data);
	}

	public da byc()
	{
		return this.duration;
	}

	public uint byb()
	{
		return this.enhancerId;
	}

	public void byd(da value)
	{
		this.duration = value;
	}

	public bool bye()
	{
		return this.isClan;
	}

	public void byf(bool value)
	{
		this.isClan = value;
	}

	public bool byg(dd other)
	{
		if (other == null)
		{
			return false;
		}
		return this.enhancerId == other.enhancerId;
	}

	public static Texture2D byh()
	{
		return dd.emptyTexture;
	}

	public da get_Duration()
	{
		return this.duration;
	}

	public uint get_EnhancerID()
	{
		return this.enhancerId;
	}

	public static Texture2D GetEmptyTexture()
	{
		return dd.emptyTexture;
	}

	public bool get_IsClan()
	{
		return this.isClan;
	}

	/// <summary>
	/// Identity is the enhancer id alone; this overload takes a dd and does not override
	/// object.Equals.
	/// </summary>
	public bool Equals(dd other)
	{
		if (other == null)
		{
			return false;
		}
		return this.enhancerId == other.enhancerId;
	}

	/// <summary>
	/// Replacing the duration here does not register the new value with db.
	/// </summary>
	public void set_Duration(da value)
	{
		this.duration = value;
	}

	public void set_IsClan(bool value)
	{
		this.isClan = value;
	}

	private uint enhancerId;

	private static Texture2D emptyTexture = new Texture2D(1, 1);

	private da duration;

	private bool isClan;
}

/*
 * Holds one entry read from an ln node: the constructor takes an id, a bp kind, an item id and a
 * description from it under 扸 keys, and several properties expose these same four fields under
 * different names.
 */
using System;
using UnityEngine;

public class ItemEntry
{
	public ItemEntry(ln a)
	{
		this.description = string.Empty;
		this.id = a[扸.唧].AsInt;
		// The int is cast to bp without a range check, so any value read is kept.
		this.type = (bp)a[扸.噀].AsInt;
		this.itemId = a[扸.噁].AsInt;
		this.description = a[扸.噂].Value;
	}

	public int ID
	{
		get { return this.id; }
	}

	public bp Kind
	{
		get { return this.type; }
	}

	public string Text
	{
		get { return this.description; }
	}

	/// <summary>
	/// Gives the same text as ToString.
	/// </summary>
	public virtual string Describe()
	{
		return string.Format(扸.嘿, new object[]
		{
			this.ID,
			this.Type,
			this.ItemID,
			this.Description
		});
	}

	public bp Type
	{
		get { return this.type; }
	}

	public string Description
	{
		get { return this.description; }
	}

	public int Id
	{
		get { return this.id; }
	}

	public int Item
	{
		get { return this.itemId; }
	}

	public int ItemID
	{
		get { return this.itemId; }
	}

	public override string ToString()
	{
		return string.Format(扸.嘿, new object[]
		{
			this.ID,
			this.Type,
			this.ItemID,
			this.Description
		});
	}

	private int id;

	private bp type;

	private int itemId;

	private string description;
}

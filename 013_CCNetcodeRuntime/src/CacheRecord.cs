/*
 * A value-type record of numeric fields plus a dictionary of Hashtables keyed by string; copying
 * the struct copies only the reference to that dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public struct CacheRecord
{
	public int Index;

	public byte Flags;

	public short Width;

	public short Height;

	public short Depth;

	public float Weight;

	public short Offset;

	/// <summary>
	/// Null in a default-constructed record until it is assigned.
	/// </summary>
	public Dictionary<string, Hashtable> Properties;
}

/*
 * Keeps one lazily created registry of week items, each built from a child of a parsed node tree
 * and stored under its bp type. Init must run before any lookup. The lookups scan the registry for
 * an entry of the asked type whose ItemID matches the given assemblage or weapon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
public class mr
{
	public delegate void Callback(object data);
	public static event Callback OnLoad;
	public static event Callback OnError;
	private static mr instance = null;
	private static object syncRoot = new object();
	private Dictionary<bp,mq> weekItems = new Dictionary<bp,mq>();

	private static mr Instance
	{
		get
		{
			// Double-checked locking: the outer test skips the lock once the instance exists, and
			// the inner test stops two threads that both saw null from each building one.
			if ( instance == null )
			{
				lock ( syncRoot )
				{
					if ( instance == null )
						instance = new mr();
				}
			}
			return instance;
		}
	}

	public static void Init( object data )
	{
		Instance.OnInit( data, null );
	}

	private void OnInit( object data, x state )
	{
		// Only an object whose exact type is li is used as it is; anything else, including a
		// subclass, is turned to text and parsed. Null data throws here.
		ln root = ( data.GetType() == typeof( li ) ) ? (li)data : lh.Parse( data.ToString() );
		if ( root == null )
			return;
		mq item = null;
		foreach( ln node in root.Childs )
		{
			item = new mq(node);
			// Add throws on a repeated Type, so each bp holds at most one item, and every lookup
			// can match at most that one entry.
			weekItems.Add(item.Type,item);
			Debug.LogError(item.ToString());
		}
	}

	public static mq GetWeekItem( ba assemblage )
	{
		foreach( KeyValuePair<bp,mq> pair in Instance.weekItems )
		{
			if ( pair.Key == bp.ASEEMBLAGE && pair.Value.ItemID == assemblage.ID )
				return pair.Value;
		}
		return null;
	}

	public static mq GetWeekItem( mj weapon )
	{
		foreach( KeyValuePair<bp,mq> pair in Instance.weekItems )
		{
			if ( pair.Key == bp.WEAPON && pair.Value.ItemID == weapon.WeaponID )
				return pair.Value;
		}
		return null;
	}
}

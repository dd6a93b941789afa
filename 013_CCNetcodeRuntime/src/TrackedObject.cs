/*
 * Pairs a scene GameObject with an id, which stays -1 when the one-argument constructor is used.
 */
using UnityEngine;

public class TrackedObject
{
	public GameObject Target;

	public int Id = -1;

	public TrackedObject(GameObject target, int id)
	{
		this.Target = target;
		this.Id = id;
	}

	public TrackedObject(GameObject target)
	{
		this.Target = target;
	}
}

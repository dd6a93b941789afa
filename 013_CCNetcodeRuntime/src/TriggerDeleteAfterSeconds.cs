/*
 * Destroys its GameObject after seconds, counted from a call to Trigger or DeleteAfterDelay, which
 * both do the same thing.
 */
using UnityEngine;

public class TriggerDeleteAfterSeconds : MonoBehaviour
{
	public float seconds = 1f;

	public TriggerDeleteAfterSeconds()
	{
	}

	public void DeleteAfterDelay()
	{
		UnityEngine.Object.Destroy(base.gameObject, this.seconds);
	}

	private void Start()
	{
	}

	public void Trigger()
	{
		UnityEngine.Object.Destroy(base.gameObject, this.seconds);
	}
}

/*
 * Sends a request to enter a team's base when the local player's collider enters this trigger. It
 * also provides extension methods that hand a target object and a member name to LateBinder to
 * read or set fields and properties, or to call methods.
 */
using UnityEngine;

internal static class ReflectionExtensions
{
	internal static object SetPropertySecured<T>(this T target, string name, object value)
	{
		return LateBinder.SetPropertyEx(null, target, null, name, value);
	}

	internal static object GetFieldSecured<T>(this T target, string name)
	{
		return LateBinder.GetFieldEx(null, target, null, name);
	}

	internal static object CallMethodSecured<T>(this T target, string name, params object[] args)
	{
		return LateBinder.CallMethodEx(null, target, null, name, args);
	}

	internal static object SetFieldSecured<T>(this T target, string name, object value)
	{
		return LateBinder.SetFieldEx(null, target, null, name, value);
	}

	internal static object GetPropertySecured<T>(this T target, string name)
	{
		return LateBinder.GetPropertyEx(null, target, null, name);
	}
}

public class BaseEnterTrigger : MonoBehaviour
{
	/// <summary>
	/// Public, so each trigger can set in the Inspector which team's base it requests.
	/// </summary>
	public int Team = 3;

	private void OnTriggerEnter(Collider other)
	{
		CombatPlayer component = other.transform.GetComponent<CombatPlayer>();
		// Only the local player's arrival sends a request, so other players crossing the zone send
		// nothing from this client.
		if (component == PlayerManager.Instance.LocalPlayer)
		{
			PlayerManager.Instance.SendEnterBaseRequest(Team);
		}
	}
}

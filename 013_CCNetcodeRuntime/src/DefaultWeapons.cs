/*
 * An empty MonoBehaviour; its Start and Update do nothing.
 */
using UnityEngine;

public class DefaultWeapons : MonoBehaviour
{
	private void Start()
	{
	}

	private void Update()
	{
	}
}

/*
 * Weapon states numbered 0 to 6 in declaration order, so Changing is the default.
 */
using UnityEngine;

public enum WeaponState2 : byte
{
	Changing,
	Ready,
	Shooting,
	Reloading,
	ReloadingReady,
	Launching,
	Empty
}

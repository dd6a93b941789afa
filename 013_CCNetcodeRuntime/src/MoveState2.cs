/*
 * Byte movement states: CROUCH is 1, WALK follows at 2 and AIR is set to 4.
 */
using UnityEngine;

internal enum MoveState2 : byte
{
	CROUCH = 1,
	WALK,
	AIR = 4
}

/*
 * Game phases numbered 1 to 4 in declaration order, so 0 is not a named phase.
 */
using UnityEngine;

public enum GamePhase : byte
{
	Pause = 1,
	WaitForPlayers,
	BossInfection,
	Main
}

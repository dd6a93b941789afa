/*
 * Byte wave events with explicit values 0 to 5: three bot levels, then wave start and wave finish.
 */
using UnityEngine;

public enum WaveEvent : byte
{
	NONE = 0,
	BOT_L1 = 1,
	BOT_L2 = 2,
	BOT_L3 = 3,
	NEW_WAVE = 4,
	FINISH_WAVE = 5
}

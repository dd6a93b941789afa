/// <summary>
/// Byte announcement codes: flag announcements 1 to 12, then tower and zombie announcements 21 to
/// 27. The values 13 to 20 are not assigned.
/// </summary>
public enum AnnouncementCode : byte
{
	EMPTY_FLAG_POINT = 1,
	FLAG_CAPTURED = 2,
	FLAG_YOU_CAPTURED = 3,
	FLAG_ENEMY_CAPTURED = 4,
	FLAG_DELIVERED = 5,
	FLAG_YOU_DELIVERED = 6,
	FLAG_ENEMY_DELIVERED = 7,
	FLAG_LOST = 8,
	FLAG_ENEMY_LOST = 9,
	FLAG_RETURNED = 10,
	FLAG_YOU_RETURNED = 11,
	FLAG_ENEMY_RETURNED = 12,
	TOWER_CORE_ATTACK = 21,
	TOWER_NEW_WAVE = 22,
	TOWER_FINISH_WAVE = 23,
	ZOMBIE_WAITING_PLAYERS = 24,
	ZOMBIE_BOSS_INFECTION = 25,
	ZOMBIE_DEAD_PLAYER = 26,
	ZOMBIE_DEAD_ZOMBIE = 27
}

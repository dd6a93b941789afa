/// <summary>
/// Byte action-ordering tags with explicit values 0 to 4, with NONE at 0.
/// </summary>
public enum ActionOrder : byte
{
	NONE = 0,
	ME_BEFORE_SERVER = 1,
	ME_AFTER_SERVER = 2,
	ENEMY_AFTER_SERVER = 3,
	ENEMY_SET_GAME_STATE = 4
}

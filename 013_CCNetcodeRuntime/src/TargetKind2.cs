/// <summary>
/// Target kinds with explicit byte values 0 to 4, with NONE at 0.
/// </summary>
public enum TargetKind2 : byte
{
	NONE = 0,
	PLAYER = 1,
	PLAYER_ITEM = 2,
	BOT = 3,
	GATES = 4
}

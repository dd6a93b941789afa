/// <summary>
/// Byte zone commands 1 to 4, so zero has no name.
/// </summary>
public enum ZoneCommand : byte {
	Move = 1,
	Finish = 2,
	Reset = 3,
	ActivePlayerScoreAdd = 4
}

/// <summary>
/// Byte move states 0 to 2, where None is the default value.
/// </summary>
public enum MoveState : byte {
	None = 0,
	Moving = 1,
	Finished = 2
}

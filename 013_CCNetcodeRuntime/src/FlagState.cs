/// <summary>
/// Int flag states 0 to 2, so casting a FlagEvent value would change its meaning.
/// </summary>
public enum FlagState : int {
	None = 0,
	Captured = 1,
	Droped = 2
}

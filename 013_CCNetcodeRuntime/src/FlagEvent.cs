/// <summary>
/// Int flag events 0 to 4. Captured is 0 here but 1 in FlagState.
/// </summary>
public enum FlagEvent : int {
	Captured = 0,
	Delivered = 1,
	Droped = 2,
	Returned = 3,
	Resetted = 4
}

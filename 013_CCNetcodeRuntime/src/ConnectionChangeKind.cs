/// <summary>
/// Internal int change kinds 0 to 3, where None is the default value.
/// </summary>
enum ConnectionChangeKind : int {
	None = 0,
	P2PLose = 1,
	Reconnection = 2,
	NewConnection = 3
}

/// <summary>
/// Internal int actions 0 to 2, where None is the default value.
/// </summary>
enum DisconnectAction : int {
	None = 0,
	Reject = 1,
	Disconnect = 2
}

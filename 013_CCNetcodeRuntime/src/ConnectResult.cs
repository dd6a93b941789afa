/// <summary>
/// Internal int results 0 to 2, where None is the default value.
/// </summary>
enum ConnectResult : int {
	None = 0,
	Success = 1,
	WasConnected = 2
}

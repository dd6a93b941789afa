/// <summary>
/// Client connection states with explicit values 0 to 6, with Uninitialized at 0 as the default.
/// </summary>
public enum ClientState : int
{
	Uninitialized = 0,
	PeerCreated = 1,
	Connecting = 2,
	Connected = 3,
	Disconnecting = 4,
	Disconnected = 5,
	InitializingApplication = 6
}

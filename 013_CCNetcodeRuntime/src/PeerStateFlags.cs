/// <summary>
/// Flags where Any (14) combines Outgoing, Connected and ShutdownRequested but leaves out
/// Disconnected (16).
/// </summary>
[System.FlagsAttribute]
public enum PeerStateFlags : byte {
	Outgoing = 2,
	Connected = 4,
	ShutdownRequested = 8,
	Disconnected = 16,
	Any = Outgoing | Connected | ShutdownRequested
}

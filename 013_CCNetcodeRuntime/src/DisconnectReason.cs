/// <summary>
/// Int reasons 0 to 10. ConnectionFailed is 0, so it is the default value of DisconnectInfo.Reason,
/// and a DisconnectInfo that has not been set reports ConnectionFailed.
/// </summary>
public enum DisconnectReason : int {
	ConnectionFailed = 0,
	Timeout = 1,
	HostUnreachable = 2,
	NetworkUnreachable = 3,
	RemoteConnectionClose = 4,
	DisconnectPeerCalled = 5,
	ConnectionRejected = 6,
	InvalidProtocol = 7,
	UnknownHost = 8,
	Reconnect = 9,
	PeerToPeerConnection = 10
}

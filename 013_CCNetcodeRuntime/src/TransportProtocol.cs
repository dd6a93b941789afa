/// <summary>
/// Transport protocols fixed at 0 to 3, from Udp through WebSocketSecure.
/// </summary>
public enum TransportProtocol : int
{
	Udp = 0,
	Tcp = 1,
	WebSocket = 2,
	WebSocketSecure = 3
}

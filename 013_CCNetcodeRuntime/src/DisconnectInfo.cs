/// <summary>
/// Passed by value to OnPeerDisconnected with a reason, a socket error and extra data.
/// </summary>
public struct DisconnectInfo
{
	public DisconnectReason Reason;

	public System.Net.Sockets.SocketError SocketError;

	public IncomingData AdditionalData;
}

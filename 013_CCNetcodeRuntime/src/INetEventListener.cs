/*
 * Callbacks for connecting, disconnecting, network errors, received data with its delivery method,
 * unconnected messages, latency and connection requests.
 */
using System.Net;
using System.Net.Sockets;

public interface INetEventListener
{
	void OnPeerConnected(Peer peer);
	/// <summary>
	/// Receives the DisconnectInfo struct as a copy.
	/// </summary>
	void OnPeerDisconnected(Peer peer, DisconnectInfo disconnectInfo);
	void OnNetworkError(IPEndPoint endPoint, SocketError socketError);
	void OnNetworkReceive(Peer peer, IncomingData reader, DeliveryMethod deliveryMethod);
	void OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, IncomingData reader, UnconnectedMessageKind messageKind);
	void OnNetworkLatencyUpdate(Peer peer, int latency);
	void OnConnectionRequest(ConnectionRequestInfo request);
}

/*
 * NAT introduction callbacks: a request carries two endpoints and a token, and success carries one
 * endpoint, its address kind and the token.
 */
using System.Net;

public interface INatListener
{
	void OnNatIntroductionRequest(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, string token);
	void OnNatIntroductionSuccess(IPEndPoint targetEndPoint, NatAddressType type, string token);
}

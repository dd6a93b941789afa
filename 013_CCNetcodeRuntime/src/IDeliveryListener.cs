/*
 * Called with the peer and the caller's object once a message is delivered.
 */
using System;

public interface IDeliveryListener {
	void OnMessageDelivered(Peer peer, Object userData);
}

/*
 * Connection status codes that IClientListener.OnStatusChanged receives, each fixed to an explicit
 * value from 0 to 8.
 */
using System;

public enum ConnectionStatusCode : int
{
	Connect = 0,
	Disconnect = 1,
	DisconnectByServer = 2,
	DisconnectByServerUserLimit = 3,
	DisconnectByServerLogic = 4,
	ExceptionOnConnect = 5,
	Exception = 6,
	SendError = 7,
	TimeoutDisconnect = 8
}

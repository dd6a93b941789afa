/// <summary>
/// Status codes where LobbyJoined is 255 (127 * 2 + 1). Three of the others share values with
/// EventCode.
/// </summary>
public enum ServerStatusCode : byte {
	LobbyJoined = sbyte.MaxValue * 2 + 1,
	ServerConnectionError = 82,
	ServerList = 223,
	Disconnect = 104,
	UserCloneAlert = 75
}

/// <summary>
/// Byte lobby event codes 230 down to 224; 227 is not assigned.
/// </summary>
public enum LobbyEventCode : byte {
	GameList = 230,
	GameListUpdate = 229,
	QueueState = 228,
	AppStats = 226,
	GameServerOffline = 225,
	FriendList = 224
}

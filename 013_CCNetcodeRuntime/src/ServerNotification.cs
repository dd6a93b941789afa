/// <summary>
/// Byte notification codes running from 213 down to 203 without gaps.
/// </summary>
public enum ServerNotification : byte
{
	UserJoinLobby = 213,
	UserLeaveLobby = 212,
	UserUpdateGameState = 211,
	ServerListRefresh = 210,
	Clan = 209,
	Console = 208,
	Change = 207,
	GameChange = 206,
	OnSave = 205,
	OnError = 204,
	OnReconnectInGame = 203
}

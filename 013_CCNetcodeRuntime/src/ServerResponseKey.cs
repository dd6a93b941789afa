/// <summary>
/// Byte response keys 1 to 7 without 5, then 51 to 54 and 213. Data shares 213 with
/// MasterServerKey.MasterEventData.
/// </summary>
public enum ServerResponseKey : byte {
	PlayerAuthID = 1,
	PlayerGameName = 2,
	PlayerGameServerIP = 3,
	PlayerData = 4,
	ServerPeerCount = 6,
	ServerData = 7,
	Data = 213,
	ChangeType = 51,
	SaveResult = 52,
	ErrorType = 53,
	ErrorMessage = 54
}

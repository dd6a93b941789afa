/// <summary>
/// GameServer event-code
/// </summary>
public enum EventCode : byte
{
	/// <summary>
	/// lobby joined
	/// </summary>
	MasterLobbyJoined = sbyte.MaxValue * 2 + 1,
	/// <summary>
	/// BattleMessage and Chat sit at 156 and 155, below the 255 that MasterLobbyJoined gets from
	/// 127 * 2 + 1.
	/// </summary>
	BattleMessage = 156,
	Chat = 155,
	/// <summary>
	/// 107 sits just above the documented connection events from 106 to 101.
	/// </summary>
	JoinRoomSettings = 107,
	/// <summary>
	/// room actor left
	/// </summary>
	ActorLeft = 106,
	/// <summary>
	/// room actor joined
	/// </summary>
	ActorJoined = 105,
	/// <summary>
	/// game peer disconnected
	/// </summary>
	Disconnected = 104,
	/// <summary>
	/// new game peer joined
	/// </summary>
	GameJoined = 103,
	/// <summary>
	/// server lobby joined
	/// </summary>
	LobbyJoined = 102,
	/// <summary>
	/// client connected
	/// </summary>
	Connected = 101,
	/// <summary>
	/// Gameplay events count down by one from here to 70.
	/// </summary>
	SpawnRequest = 100,
	Move = 99,
	ChangeWeapon = 98,
	Shot = 97,
	ReloadWeapon = 96,
	KillPlayer = 95,
	SpawnItem = 94,
	PickItem = 93,
	TimeOver = 92,
	NewGame = 91,
	UpdateScore = 90,
	UpdateFlag = 89,
	UpdateControlPoint = 88,
	Enhancer = 87,
	UpdateRoomList = 86,
	UpdatePlayerEnergy = 85,
	GameStateRequest = 84,
	ServerActorCount = 83,
	/// <summary>
	/// Shares 82 with ServerStatusCode.ServerConnectionError.
	/// </summary>
	ServerConnectionError = 82,
	CampaignEvent = 81,
	/// <summary>
	/// notify event
	/// </summary>
	NotificationEvent = 80,
	BaseEnter = 79,
	/// <summary>
	/// escortmachine sync
	/// </summary>
	EscortMachineEvent = 78,
	AnimationEvent = 77,
	Achievement = 76,
	/// <summary>
	/// Shares 75 with ServerStatusCode.UserCloneAlert.
	/// </summary>
	UserCloneAlert = 75,
	Impact = 74,
	UpdateZombie = 73,
	Synchronize = 72,
	Console = 71,
	Kick = 70,
	/// <summary>
	/// Below 70, the values 69 and 68 are not assigned.
	/// </summary>
	PlayerDataReady = 67,
	PlayerChangedTeam = 66
}

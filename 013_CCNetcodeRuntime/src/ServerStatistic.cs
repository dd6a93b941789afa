/// <summary>
/// Byte statistic codes 1 to 11 with no gaps. ServerPeerCount shares the value 6 with
/// ServerResponseKey.ServerPeerCount.
/// </summary>
public enum ServerStatistic : byte {
	OnlineClientData = 1,
	OfflineClientData = 2,
	OnlinePerSec = 3,
	OfflinePerSec = 4,
	TimeoutPerSec = 5,
	ServerPeerCount = 6,
	MaxOperationTime = 7,
	MinOperationTime = 8,
	AverageOperationTime = 9,
	SentOperations = 10,
	QueuedOperations = 11
}

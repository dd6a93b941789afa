/// <summary>
/// Int message kinds: BasicMessage (0) and Broadcast (1).
/// </summary>
public enum UnconnectedMessageKind : int {
	BasicMessage = 0,
	Broadcast = 1
}

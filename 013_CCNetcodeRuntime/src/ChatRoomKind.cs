/// <summary>
/// Byte chat room kinds 11 to 13, so zero has no name.
/// </summary>
public enum ChatRoomKind : byte {
	Friends = 11,
	Hall = 12,
	Hall_Private = 13
}

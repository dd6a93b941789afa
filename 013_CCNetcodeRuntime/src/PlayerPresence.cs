/// <summary>
/// Presence values 1 to 3 in declaration order, so a default of 0 matches no member.
/// </summary>
public enum PlayerPresence : byte
{
	Online = 1,
	Offline,
	Fighting
}

/// <summary>
/// Byte kick vote keys 1 to 11 with no gaps.
/// </summary>
public enum KickVoteKey : byte
{
	KickedAuthID = 1,
	KickVote = 2,
	KickPeriod = 3,
	KickDelay = 4,
	KickedPlayerID = 5,
	KickCountYes = 6,
	KickCountNo = 7,
	KickCountTotal = 8,
	KickVoteReason = 9,
	KickedName = 10,
	KickStarterName = 11
}

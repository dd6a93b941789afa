/// <summary>
/// Friend relation states 0 to 3 in declaration order, with NotFriend as the default.
/// </summary>
public enum FriendStatus : byte
{
	NotFriend,
	Friend,
	NotConfirm,
	Request
}

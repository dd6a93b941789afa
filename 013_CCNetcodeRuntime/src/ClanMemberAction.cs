/// <summary>
/// Int member actions 0 to 4, where None is the default value.
/// </summary>
public enum ClanMemberAction : int {
	None = 0,
	Delete = 1,
	ChangeOwner = 2,
	DeleteMember = 3,
	LeaveMember = 4
}

/// <summary>
/// Int clan requests whose values jump from Add at 1 to 10.
/// </summary>
public enum ClanRequest : int {
	None = 0,
	Add = 1,
	GetExpandClanMember = 10,
	GetChangeName = 11,
	GetChangeTag = 12,
	GetChangeArm = 13,
	BuyEnhancer = 14,
}

/// <summary>
/// Int clan operation codes 0 to 21; 11, 13 and 19 are not assigned. BuyEnhancer here is 18, while
/// ClanRequest uses 14.
/// </summary>
public enum ClanOperation : int {
	None = 0,
	Chat = 1,
	ChangeOwner = 2,
	ChangeMaxMember = 3,
	ChangeUrl = 4,
	ChangeArm = 5,
	ChangeTag = 6,
	ChangeName = 7,
	ChangeKoef = 8,
	ChangeDesc = 9,
	Create = 10,
	AddMember = 12,
	AddInvite = 14,
	RejectInvite = 15,
	AcceptInvite = 16,
	AddMoney = 17,
	BuyEnhancer = 18,
	AddEvent = 20,
	RemoveEvent = 21
}

/// <summary>
/// Internal, because no modifier is given; Int responses 0 to 3, where None is the default value.
/// </summary>
enum InviteResponse : int {
	None = 0,
	Accept = 1,
	Reject = 2,
	RejectForce = 3
}

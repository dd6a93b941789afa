/// <summary>
/// Byte movement states 0 to 11, where Still is the default value.
/// </summary>
public enum MovementState : byte {
	Still = 0,
	Walking = 1,
	Runing = 2,
	WalkBack = 3,
	RuningBack = 4,
	WalkStrafeLeft = 5,
	WalkStrafeRight = 6,
	RunStrafeLeft = 7,
	RunStrafeRight = 8,
	Jump = 9,
	Reload = 10,
	Change = 11
}

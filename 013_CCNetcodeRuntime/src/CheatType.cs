/// <summary>
/// Byte anti-cheat categories: values 3 to 36 run without gaps, while ActivityIdle, PingOverhead
/// and the two Old entries sit apart, descending from 99 to 96. None is 0, and 1 and 2 have no
/// name, so a cast from those bytes matches no member.
/// </summary>
public enum CheatType : byte
{
	None = 0,
	WallCheating = 3,
	FlyCheating = 4,
	SpeedCheating = 5,
	GravityCheating = 6,
	DeviationCheating = 7,
	RapidityCheating = 8,
	GatesCheating = 9,
	NetworkCheating = 10,
	ShotTimeCheating = 11,
	MoveCheating = 12,
	ShiftCheating = 13,
	TimeCheating = 14,
	WallCheatingServer = 15,
	WallCheatingSpectator = 16,
	WallHackCheating = 17,
	FlyJumpStartTime = 18,
	FlyJumpStartTimeHacker = 19,
	EventCheating = 20,
	TransformCheating = 21,
	FallingUp = 22,
	Synchronization = 23,
	AntiKickCheating = 24,
	ErrorCheating = 25,
	WallShotCheating = 26,
	WallShotThroughCheating = 27,
	NicknameCheating = 28,
	UnderfloorCheating = 29,
	BugResponse = 30,
	NetworkErrorCheating = 31,
	PositionCheating = 32,
	WeaponSwitchCheating = 33,
	FastAimCheating = 34,
	JumpMaxCheating = 35,
	WallShotThroughServerCheating = 36,
	ActivityIdle = 99,
	PingOverhead = 98,
	MoveCheatingOld = 97,
	TimeCheatingOld = 96
}

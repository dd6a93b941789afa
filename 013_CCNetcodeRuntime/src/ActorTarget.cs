/// <summary>
/// Target values where GameAndActor, at 0x3, equals Game | Actor, which is 0x1 | 0x2.
/// </summary>
public enum ActorTarget
{
	None = 0x0,
	Game = 0x1,
	Actor = 0x2,
	GameAndActor = 0x3
}

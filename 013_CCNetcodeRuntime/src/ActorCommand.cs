/// <summary>
/// Byte actor commands 0 to 6, where SpawnBot is the default value.
/// </summary>
public enum ActorCommand : byte {
	SpawnBot = 0,
	ActivateActor = 1,
	DeactivateActor = 2,
	DestroyActor = 3,
	FinishActor = 4,
	NewWave = 5,
	FinishWave = 6
}

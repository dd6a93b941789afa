/// <summary>
/// Byte progress states 0 to 2, where None is the default value.
/// </summary>
public enum ProgressState : byte {
	None = 0,
	Progress = 1,
	Result = 2
}

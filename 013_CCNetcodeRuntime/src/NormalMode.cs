/// <summary>
/// Byte modes starting at 1, so the default value 0 has no name.
/// </summary>
public enum NormalMode : byte {
	Neutral = 1,
	Normal = 2,
	Smooth = 3
}

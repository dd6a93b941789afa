/// <summary>
/// Byte hit modes; only NONE (0) and DIRECT (8) are defined.
/// </summary>
public enum HitMode : byte {
	NONE = 0,
	DIRECT = 8
}

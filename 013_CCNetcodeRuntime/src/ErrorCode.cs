/// <summary>
/// Byte error codes 1 to 5, so the default value 0 has no name.
/// </summary>
public enum ErrorCode : byte {
	AuthError = 1,
	DataReadError = 2,
	DataBrokenError = 3,
	SaveError = 4,
	MultijoinError = 5
}

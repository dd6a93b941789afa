/// <summary>
/// A single byte key, 241, the same value as ParameterKey.AuthID.
/// </summary>
public enum RoomPropertyCode : byte {
	RoomProperties = 241
}

/// <summary>
/// Two byte keys, 99 and 98.
/// </summary>
public enum WearKey : byte {
	WearSystemName = 99,
	WearTypeID = 98
}

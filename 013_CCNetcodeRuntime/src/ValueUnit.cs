/// <summary>
/// Byte units Point (1) and Percent (2); ValueUnitSigned repeats these values as int.
/// </summary>
public enum ValueUnit : byte {
	Point = 1,
	Percent = 2
}

/// <summary>
/// Int version of ValueUnit with the same values, 1 and 2.
/// </summary>
public enum ValueUnitSigned : int {
	Point = 1,
	Percent = 2
}

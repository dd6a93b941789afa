/// <summary>
/// Int rental periods 0 to 4, where NONE is the default value.
/// </summary>
public enum RentalPeriod : int {
	NONE = 0,
	DAY = 1,
	WEEK = 2,
	MONTH = 3,
	PERMANENT = 4
}

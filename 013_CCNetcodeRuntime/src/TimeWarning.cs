/// <summary>
/// Int values 0 to 3 in the order of the NTP leap indicator.
/// </summary>
public enum TimeWarning : int {
	NoWarning = 0,
	LastMinuteHas61Seconds = 1,
	LastMinuteHas59Seconds = 2,
	AlarmCondition = 3
}

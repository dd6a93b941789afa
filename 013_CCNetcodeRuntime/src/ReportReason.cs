/// <summary>
/// Byte report reasons 0 to 4, where None is the default value.
/// </summary>
public enum ReportReason : byte {
	None = 0,
	Cheating = 1,
	Threats = 2,
	Other = 3,
	Instant = 4
}

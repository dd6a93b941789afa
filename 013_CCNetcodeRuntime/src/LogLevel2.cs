/// <summary>
/// Log levels valued 0 to 3 in declaration order; ALL is set to 5, so 4 has no name.
/// </summary>
public enum LogLevel2
{
	OFF,
	ERROR,
	WARNING,
	INFO,
	ALL = 5
}

/// <summary>
/// Build targets valued 1 to 8 in declaration order, then DEV at 10, so 0 and 9 have no name.
/// </summary>
public enum BuildPlatform : int
{
	Default = 1,
	DEV_LOCAL,
	DEBUG_LOCAL,
	VK,
	OD,
	MM,
	FACEBOOK,
	KONGREGATE,
	DEV = 10
}

/// <summary>
/// Int sound commands 0 to 3, where Play is the default value.
/// </summary>
public enum SoundCommand : int
{
	Play = 0,
	PlayLoop = 1,
	PlayStop = 2,
	Stop = 3
}

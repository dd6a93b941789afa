/// <summary>
/// Byte weapon effects 0 to 6, where SHOT is the default value.
/// </summary>
public enum WeaponEffect : byte
{
	SHOT = 0,
	LAUNCH = 1,
	BLOW = 2,
	TURRET_SHOT = 3,
	TURRET_CONTROL = 4,
	SPIN = 5,
	DISACTIVATE = 6
}

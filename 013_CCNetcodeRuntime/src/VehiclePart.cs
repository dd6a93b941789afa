/// <summary>
/// Vehicle parts: BASE is 0, ENGINE is 0x10 (16) and CABIN is 0x20 (32).
/// </summary>
public enum VehiclePart : byte
{
	BASE,
	ENGINE = 0x10,
	CABIN = 0x20,
}

/// <summary>
/// Byte pickup types 101 down to 93. None is 93, so default(PickupType) is not None.
/// </summary>
public enum PickupType : byte {
	Health = 101,
	Armor = 100,
	Ammo = 99,
	Whizbang = 98,
	MortarWhizbang = 97,
	TimeMine = 96,
	TouchMine = 95,
	Control = 94,
	None = 93
}

/// <summary>
/// Byte boost kinds whose values 1, 2 and 4 each use a separate bit.
/// </summary>
public enum BoostKind : byte {
	Damage = 1,
	Rapidity = 2,
	Speed = 4
}

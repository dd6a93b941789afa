/// <summary>
/// Item categories 0 to 4, then ASEEMBLAGE at 9.
/// </summary>
public enum ItemCategory : int {
	NONE = 0,
	WEAPON = 1,
	ENHANCER = 2,
	WEAR = 3,
	TAUNT = 4,
	ASEEMBLAGE = 9
}

/// <summary>
/// Int damage types 0 to 7, where None is the default value.
/// </summary>
public enum DamageType : int {
	None = 0,
	Fire = 1,
	Blood = 2,
	Poison = 3,
	Electro = 4,
	Frost = 5,
	Biohazard = 6,
	Stunning = 7
}

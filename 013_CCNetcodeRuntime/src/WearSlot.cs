/// <summary>
/// Wear slots 0 to 9, where None is the default value.
/// </summary>
public enum WearSlot : int {
	None = 0,
	Hats = 1,
	Masks = 2,
	Gloves = 3,
	Shirts = 4,
	Pants = 5,
	Boots = 6,
	Backpacks = 7,
	Others = 8,
	Heads = 9
}

/// <summary>
/// Int purchase states 0 to 2, where None is the default value.
/// </summary>
public enum PurchaseState : int {
	None = 0,
	Try = 1,
	Buyed = 2
}

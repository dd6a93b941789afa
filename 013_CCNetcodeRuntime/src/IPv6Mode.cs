/// <summary>
/// Int IPv6 modes 0 to 2, where Disabled is the default value.
/// </summary>
public enum IPv6Mode : int {
	Disabled = 0,
	SeparateSocket = 1,
	DualMode = 2
}

/// <summary>
/// Int weapon states 0 to 2, where Ready is the default value.
/// </summary>
public enum WeaponState : int {
	Ready = 0,
	Blocked = 1,
	ReadyToFire = 2
}

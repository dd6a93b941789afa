/// <summary>
/// Int address kinds reported by INatListener.OnNatIntroductionSuccess; Internal is the default
/// value.
/// </summary>
public enum NatAddressType : int
{
	Internal = 0,
	External = 1
}

[System.FlagsAttribute]
public enum AddressFamilyFlags : int {
	IPv4 = 1,
	IPv6 = 2,
	All = IPv4 | IPv6
}

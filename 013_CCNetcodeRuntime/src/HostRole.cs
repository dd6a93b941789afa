/// <summary>
/// Int roles Client (3) and Server (4), matching the NTP mode numbers.
/// </summary>
public enum HostRole : int {
	Client = 3,
	Server = 4
}

/// <summary>
/// Byte delivery modes: Unreliable is 4, and the reliable or sequenced modes take 0 to 3.
/// </summary>
public enum DeliveryMethod : byte {
	Unreliable = 4,
	ReliableUnordered = 0,
	Sequenced = 1,
	ReliableOrdered = 2,
	ReliableSequenced = 3
}

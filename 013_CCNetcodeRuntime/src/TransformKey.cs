/// <summary>
/// Byte transform keys 1 to 22 with 10 skipped. The axis keys take 1 to 6, and the composite
/// Position and Rotation take 11 and 12.
/// </summary>
public enum TransformKey : byte
{
	X = 1,
	Y = 2,
	Z = 3,
	RotationX = 4,
	RotationY = 5,
	RotationZ = 6,
	Rot = 7,
	Timestamp = 8,
	LandingTimestamp = 9,
	Position = 11,
	Rotation = 12,
	Target = 13,
	Start = 14,
	Trajectory = 15,
	Launch = 16,
	TargetType = 17,
	CriticalHit = 18,
	NormalX = 19,
	NormalY = 20,
	NormalZ = 21,
	PPosition = 22
}

/// <summary>
/// Byte interpolation modes 1 to 6, so the default value 0 has no name.
/// </summary>
public enum InterpolationMode : byte {
	BEZIER_LINEAR_IN = 1,
	SMOOTH_LINEAR_IN = 2,
	SMOOTH_LINEAR_IN_EX = 3,
	INTERPOLATION = 4,
	EXTRAPOLATION = 5,
	BEZIER_CUBIC_IN_EX = 6
}

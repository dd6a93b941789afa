/// <summary>
/// Int capture phases 1 to 6, so the default value 0 has no name.
/// </summary>
public enum CapturePhase : int {
	CaptureStarted = 1,
	Captured = 2,
	CaptureReleaseStarted = 3,
	CaptureProgress = 4,
	CaptureReleased = 5,
	Resetted = 6
}

/// <summary>
/// Int capture states 0 to 2; Captured is 2, the same as in CapturePhase.
/// </summary>
public enum CaptureState : int {
	None = 0,
	Capture = 1,
	Captured = 2
}

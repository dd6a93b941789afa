/// <summary>
/// One int entry, TargetLayer, with the value 8.
/// </summary>
public enum TargetLayerMask : int
{
	TargetLayer = 8
}

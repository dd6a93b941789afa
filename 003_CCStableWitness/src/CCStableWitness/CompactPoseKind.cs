namespace CCStableWitness
{
    /// <summary>
    /// The kind byte of a Frame: 0 a single sample, 1 bracketing, 2 extrapolating.
    /// </summary>
    public enum CompactPoseKind : byte
    {
        Singleton = 0,
        Interpolation = 1,
        Extrapolation = 2
    }
}

namespace NorvaLor.Rig
{
    /// <summary>
    /// Which silhouette masks the probes rasterise: the chase camera's view, the side view, or both.
    /// </summary>
    [System.Flags]
    public enum MaskMode
    {
        None = 0,
        Chase = 1,
        Side = 2,
    }
}

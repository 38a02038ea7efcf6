namespace NorvaLor
{
    /// <summary>
    /// The upscaling filter of the "Render" tuning section. RenderScale casts it to URP's
    /// UpscalingFilterSelection, so each value equals that enum's (Auto 0, Linear 1, FSR 3).
    /// </summary>
    public enum RenderUpscaler
    {
        Auto = 0,
        Bilinear = 1,
        FSR = 3,
    }
}

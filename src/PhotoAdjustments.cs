namespace TalmeLor
{
    /// <summary>
    /// Per-photo pixel adjustments: exposure, contrast, shadows, highlights,
    /// saturation, warmth, sharpen, plus a grayscale toggle.
    /// </summary>
    public sealed record PhotoAdjustments(
        double Exposure = 0, double Contrast = 0, double Shadows = 0,
        double Highlights = 0, double Saturation = 0, double Warmth = 0,
        double Sharpen = 0, bool Grayscale = false);
}

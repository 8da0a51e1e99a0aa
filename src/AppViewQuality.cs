namespace MimeLix.Windows;

/// <summary>
/// How app text is smoothed: ClearType at ordinary densities, grayscale where the display is
/// dense enough that subpixel colour fringes bring nothing.
/// </summary>
public enum AppTextRenderingMode
{
    ClearType,
    Grayscale,
}

/// <summary>
/// Scale profile of the window, written into the App* resources. The four Fullscreen* values are
/// the same measures for the fullscreen player.
/// </summary>
public sealed record AppViewQualityInfo(
    double DpiScale,
    double LogicalPixelScale,
    double HighVisualQualityScale,
    double ImageUpscaleScale,
    double InteractiveScale,
    double DensityScale,
    double GlyphScale,
    double SurfaceRadiusScale,
    double DepthScale,
    double HairlineThickness,
    double BorderThickness,
    double FocusThickness,
    double FullscreenInteractiveScale,
    double FullscreenDensityScale,
    double FullscreenGlyphScale,
    double FullscreenSurfaceRadiusScale,
    double HeaderControlScale,
    double TextScale,
    AppTextRenderingMode TextRenderingMode);

public static class PlayerShell
{
    /// <summary>
    /// Controls of the fullscreen player are seen from further away, so they are 15% larger.
    /// </summary>
    public static double EffectiveInteractiveScale(bool isFullscreen) =>
        isFullscreen ? 1.15d : 1d;

    /// <summary>
    /// Device pixels per unit of app text. A window below the standard canvas never draws text
    /// under its design size, so there a scale below 1 counts as 1.
    /// </summary>
    public static double EffectiveAppTextDisplayScale(double dpiScale, bool isStandardLogicalCanvas)
    {
        var safeDpi = dpiScale > 0 ? dpiScale : 1d;
        return Math.Round(isStandardLogicalCanvas ? safeDpi : Math.Max(1d, safeDpi), 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// From 150% up text is smoothed in grayscale; below it ClearType stays sharper.
    /// </summary>
    public static AppTextRenderingMode ResolveAppTextRenderingMode(double appTextDisplayScale) =>
        appTextDisplayScale >= 1.5d ? AppTextRenderingMode.Grayscale : AppTextRenderingMode.ClearType;
}

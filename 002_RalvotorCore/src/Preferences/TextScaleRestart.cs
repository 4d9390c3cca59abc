namespace Ralvotor.Core.Preferences;

/// <summary>Whether the person's text size is now past what this process renders at — which is when Settings
/// offers a restart of the app.</summary>
public static class TextScaleRestart
{
    /// <summary>The size multiplier at this process's launch — set once, before any text exists; <c>null</c> until
    /// then, so a reader that never set it compares to nothing.</summary>
    public static double? AtLaunch { get; set; }

    /// <summary>True when the person now reads at a size other than the one this process launched on.</summary>
    public static bool Needed(double now) => AtLaunch is { } launch && Needed(launch, now);

    /// <summary>True when the two sizes differ once clamped — the comparison the rule holds in one place.</summary>
    public static bool Needed(double atLaunch, double now) => Math.Abs(Clamped(now) - Clamped(atLaunch)) >= 0.005;

    /// <summary>
    /// A NaN or infinite size counts as 1.0, and anything outside 1.0 to 2.25 is clamped, so two
    /// sizes both above 2.25 never ask for a restart.
    /// </summary>
    private static double Clamped(double factor) => double.IsFinite(factor) ? Math.Clamp(factor, 1.0, 2.25) : 1.0;
}

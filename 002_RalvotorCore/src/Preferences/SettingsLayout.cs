namespace Ralvotor.Core.Preferences;

/// <summary>Where the settings window opens: 880x680 centred in the display or over its owner, fit whole
/// inside the display, and a compact layout under <see cref="CompactBelow"/>.</summary>
public static class SettingsLayout
{
    /// <summary>
    /// The proposed size; Place shrinks it to fit a smaller display.
    /// </summary>
    public const double Width = 880;
    public const double Height = 680;

    /// <summary>The floor under a user resize.</summary>
    public const double MinWidth = 560, MinHeight = 460;

    /// <summary>
    /// Widths strictly below this switch to the compact layout; exactly 760 is not compact.
    /// </summary>
    public const double CompactBelow = 760;

    public static bool Compact(double width) => width < CompactBelow;

    /// <summary>The sized window centred in the owner's bounds (or the display's, when there is none), pulled
    /// whole inside the display's area. On a display smaller than the proposal the size gives first.</summary>
    public static ScreenBox Place(ScreenBox? owner, ScreenBox area, int width, int height)
    {
        // Shrinking to the display comes first so the clamps below always have a valid range,
        // because max never falls below min.
        var fit = new ScreenBox(area.X, area.Y, Math.Min(width, area.Width), Math.Min(height, area.Height));
        var centre = owner ?? area;
        // Integer division drops the odd pixel: a 1001-wide owner and an 880-wide window give left
        // = X + 60.
        var left = centre.X + (centre.Width - fit.Width) / 2;
        var top = centre.Y + (centre.Height - fit.Height) / 2;
        // Centring over an owner near the edge is pulled back inside the area; for example an
        // owner at X 1800 on a 1920 area with width 880 clamps left to 1040.
        return new ScreenBox(
            Math.Clamp(left, area.X, area.X + area.Width - fit.Width),
            Math.Clamp(top, area.Y, area.Y + area.Height - fit.Height),
            fit.Width, fit.Height);
    }
}

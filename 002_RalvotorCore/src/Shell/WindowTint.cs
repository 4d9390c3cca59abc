using System.Text.Json.Nodes;
using Ralvotor.Core.Preferences;

namespace Ralvotor.Core.Shell;

/// <summary>The window's own background, from preferences (`ui.windowColor`, an rgb triple, and `ui.opacity`):
/// the colour that paints the window and the see-through amount of it.
/// The parts are clamped from 0 up to 1. A value that isn't there, or won't fit (not a triple, or a part that
/// isn't a number), stays what it was.</summary>
public readonly record struct WindowTint(double Red, double Green, double Blue, double Opacity)
{
    /// <summary>Black at full opacity — the window as it is when nothing has been chosen, or under Dark.</summary>
    public static WindowTint Default { get; } = new(0, 0, 0, 1);

    /// <summary>The window's own background at a preference scheme's default: Default (black) under
    /// <see cref="Look.Dark"/>, the palette's window shade at full opacity under <see cref="Look.Light"/>.</summary>
    public static WindowTint DefaultFor(Look look)
    {
        // Anything but Light, Dark included, starts from black at full opacity; only Light asks
        // the palette for its window shade.
        if (look != Look.Light) return Default;
        var shade = LookPalette.Window(look);
        // Palette shades are 0..255 bytes and the tint holds 0..1 parts, so each is divided by
        // 255: a shade of 51 becomes 0.2.
        return new WindowTint(shade.R / 255.0, shade.G / 255.0, shade.B / 255.0, 1);
    }

    /// <summary>The window tint under a scheme's default: a set selection, clamped and taken whole; otherwise
    /// the scheme's default.</summary>
    public static WindowTint From(JsonNode? color, double? opacity, Look look = Look.Dark)
    {
        var tint = DefaultFor(look);
        // The colour is taken whole or not at all; one bad part keeps all three of the scheme's
        // default, never a mix.
        if (color is JsonArray rgb && rgb.Count == 3 && Parts(rgb) is { } parts)
            tint = tint with { Red = parts[0], Green = parts[1], Blue = parts[2] };
        // NaN and infinities are ignored rather than clamped, so the default opacity stands; 1.4
        // clamps to 1 and -0.2 to 0.
        if (opacity is { } value && double.IsFinite(value)) tint = tint with { Opacity = Math.Clamp(value, 0, 1) };
        return tint;
    }

    private static double[]? Parts(JsonArray rgb)
    {
        var parts = new double[3];
        for (var part = 0; part < 3; part++)
            if (rgb[part] is not JsonValue value || !value.TryGetValue(out double number) || !double.IsFinite(number)) return null;
            else parts[part] = Math.Clamp(number, 0, 1);
        return parts;
    }

    /// <summary>The ARGB quartet, alpha first, every part 0..255 rounded — the window's tint laid flat, ready to
    /// hand a layered surface.</summary>
    public (byte Alpha, byte Red, byte Green, byte Blue) Argb => (Byte(Opacity), Byte(Red), Byte(Green), Byte(Blue));

    /// <summary>The colour the tint shows over <paramref name="under"/>: the tint weighted by its opacity, the rest
    /// taken from what lies under it — opacity 1 the colour itself and 0 the colour underneath.</summary>
    public (byte Red, byte Green, byte Blue) Over((byte, byte, byte) under) => (
        Byte(Red * Opacity + under.Item1 / 255.0 * (1 - Opacity)),
        Byte(Green * Opacity + under.Item2 / 255.0 * (1 - Opacity)),
        Byte(Blue * Opacity + under.Item3 / 255.0 * (1 - Opacity)));

    /// <summary>
    /// Clamped again here because Over can blend to a value just outside 0..1; 0.5 gives 127.5,
    /// which rounds half to even as 128.
    /// </summary>
    private static byte Byte(double part) => (byte)Math.Round(Math.Clamp(part, 0, 1) * 255);
}

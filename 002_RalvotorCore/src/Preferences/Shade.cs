using System.Globalization;

namespace Ralvotor.Core.Preferences;

/// <summary>An 8-bit ARGB colour; <see cref="Hex"/> writes it back as "#AARRGGBB".</summary>
public readonly record struct Shade(byte A, byte R, byte G, byte B)
{
    /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
    public static Shade Of(string hex)
    {
        // The leading '#' is optional; more than one is stripped too.
        var digits = hex.TrimStart('#');
        // Six digits mean an opaque colour: "#112233" becomes "FF112233", alpha 255.
        if (digits.Length == 6) digits = "FF" + digits;
        // Any other length, or a non-hex digit, is rejected, so three-digit shorthand throws
        // instead of parsing.
        if (digits.Length != 8 || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed))
            throw new FormatException("not a colour: " + hex);
        // The packed value is AARRGGBB; "#80FF0000" gives A 128, R 255, G 0, B 0.
        return new Shade((byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
    }

    /// <summary>Black, at an opacity (0-1).</summary>
    public static Shade Black(double opacity) => new(Byte(opacity), 0, 0, 0);

    /// <summary>White, at an opacity (0-1).</summary>
    public static Shade White(double opacity) => new(Byte(opacity), 255, 255, 255);

    /// <summary>This colour at a share of its own opacity.</summary>
    public Shade Faded(double by) => this with { A = Byte(A / 255.0 * by) };

    /// <summary>"#AARRGGBB".</summary>
    public string Hex => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

    /// <summary>This colour laid over another, as the opaque colour the eye sees.</summary>
    public Shade Over(Shade under)
    {
        // The lower colour's own alpha is ignored, so the result is always opaque even over a
        // translucent base.
        var alpha = A / 255.0;
        return new Shade(255, Mix(R, under.R, alpha), Mix(G, under.G, alpha), Mix(B, under.B, alpha));
    }

    /// <summary>The relative luminance (0-1).</summary>
    public double Luminance => 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);

    /// <summary>The contrast ratio between two colours (1-21).</summary>
    public static double Contrast(Shade one, Shade other)
    {
        // Either argument order gives the same ratio; identical colours give 1, and black against
        // white gives 21.
        var lighter = Math.Max(one.Luminance, other.Luminance);
        var darker = Math.Min(one.Luminance, other.Luminance);
        return (lighter + 0.05) / (darker + 0.05);
    }

    public override string ToString() => Hex;

    static double Linear(byte part)
    {
        var value = part / 255.0;
        // This converts the sRGB channel to linear light before weighting; 0.04045 is where the
        // curve changes from a straight line to the power law.
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// The value stays within 0-255 because it is a weighted average of two bytes with alpha in
    /// 0-1.
    /// </summary>
    static byte Mix(byte top, byte under, double alpha) => (byte)Math.Round(top * alpha + under * (1 - alpha));

    /// <summary>
    /// Opacity is clamped first, so out-of-range input saturates; 0.10 gives 25.5, rounded away
    /// from zero to 26 (0x1A).
    /// </summary>
    static byte Byte(double part) => (byte)Math.Round(Math.Clamp(part, 0, 1) * 255, MidpointRounding.AwayFromZero);
}

using System.Globalization;

namespace Ralvotor.Core.Preferences;

/// <summary>
/// How the accessibility settings turn into what a window draws, gathered in one place so the same numbers
/// govern every window.
/// </summary>
/// <param name="HighContrast">High contrast: transparency is forced off.</param>
/// <param name="TextScale">The extra text size multiplier, 1.0 normally up to the offered 2.25.</param>
/// <param name="Transparency">Whether the window is allowed to be see-through at all.</param>
/// <param name="Animations">Whether progress spinners animate.</param>
public sealed record DisplayState(bool HighContrast, double TextScale, bool Transparency, bool Animations)
{
    /// <summary>Everything at its defaults.</summary>
    public static DisplayState Normal { get; } = new(false, 1.0, true, true);

    /// <summary>Whether the apps surface should render with its light palette. Defaults to light.</summary>
    public bool AppsLight { get; init; } = true;

    /// <summary>The text multiplier, clamped to what is offered.</summary>
    public double TextFactor => double.IsFinite(TextScale) ? Math.Clamp(TextScale, 1.0, 2.25) : 1.0;

    /// <summary>Whether see-through is in effect: allowed, and not overridden by high contrast.</summary>
    public bool SeeThrough => Transparency && !HighContrast;

    /// <summary>A window's fill opacity, forced to 1.0 when <see cref="SeeThrough"/> is off.</summary>
    /// <param name="chosen">The opacity the preferences chose (clamped into 0..1).</param>
    public double Opacity(double chosen) => SeeThrough ? Math.Clamp(chosen, 0.0, 1.0) : 1.0;

    /// <summary>A length that should grow with the text scale (font sizes and rough equivalents).</summary>
    /// <param name="chosen">The length at normal scale, in device-independent pixels.</param>
    public double Text(double chosen) => chosen * TextFactor;

    /// <summary>
    /// Applies this session's overrides: comma-separated <c>key=value</c> pairs,
    /// keys <c>hc</c>, <c>scale</c>, <c>effects</c>, <c>anim</c>, and <c>theme</c>. Values of
    /// <c>hc</c>/<c>effects</c>/<c>anim</c> are true only for <c>1</c>, <c>true</c> or <c>on</c>; an unparseable
    /// scale or theme leaves that field alone.
    /// </summary>
    /// <param name="overrides">The overrides string, or <see langword="null"/> for none.</param>
    public DisplayState With(string? overrides)
    {
        // Pairs are applied left to right on a copy, so a later repeat of a key wins: "hc=1,hc=0"
        // leaves high contrast off.
        var state = this;
        foreach (var pair in (overrides ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting at the first '=' only keeps any further '=' in the value; a pair with no
            // '=' is skipped.
            var piece = pair.Split('=', 2);
            if (piece.Length != 2)
            {
                continue;
            }

            var key = piece[0].Trim();
            var value = piece[1].Trim();
            // Only these exact lower-case words count as true; anything else, including "TRUE" or
            // "yes", turns a flag off rather than leaving it unchanged.
            var enabled = value.Equals("1", StringComparison.Ordinal)
                || value.Equals("true", StringComparison.Ordinal)
                || value.Equals("on", StringComparison.Ordinal);
            switch (key)
            {
                case "hc":
                    state = state with { HighContrast = enabled };
                    break;
                case "scale":
                    // The invariant culture makes "1.5" parse the same whatever the machine's
                    // locale. The raw value is kept unclamped, and TextFactor clamps it when read,
                    // so "scale=9" acts as 2.25 and "scale=NaN" as 1.0.
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale))
                    {
                        state = state with { TextScale = scale };
                    }

                    break;
                case "effects":
                    state = state with { Transparency = enabled };
                    break;
                case "anim":
                    state = state with { Animations = enabled };
                    break;
                case "theme":
                    // Any other theme value leaves AppsLight as it was, unlike the flags, which an
                    // unknown value turns off.
                    if (value.Equals("light", StringComparison.Ordinal) || value.Equals("dark", StringComparison.Ordinal))
                    {
                        state = state with { AppsLight = value.Equals("light", StringComparison.Ordinal) };
                    }

                    break;
            }
        }

        return state;
    }
}

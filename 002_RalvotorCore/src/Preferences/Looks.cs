using System.Text.Json.Nodes;
using Ralvotor.Core.Shell;

namespace Ralvotor.Core.Preferences;

/// <summary>
/// Appearance: the one preference that colours every window, not just this one. Dark, Light, or whatever this
/// account's Mac is set to; and the see-through background each look is given.
/// </summary>
/// <remarks>
/// Three independent pieces, kept apart. <em>Chosen</em> is the preference, <see cref="Appearance"/>, as saved.
/// <em>Effective</em> is what is drawn, always a <see cref="Look"/>, because the two do not always change
/// together: a user who chooses "跟随系统" sees a new look without that preference changing. <em>Tint</em> is
/// colour and opacity, kept per look.
/// </remarks>
public static class Looks
{
    /// <summary>The preference name the store reads and writes.</summary>
    public const string Key = "appearance";

    /// <summary>Decodes a saved value; anything that is not a known choice means dark (the default).</summary>
    /// <param name="saved">What was stored.</param>
    public static Appearance Parse(string? saved) => saved switch
    {
        "light" => Appearance.Light,
        "system" => Appearance.System,
        _ => Appearance.Dark,
    };

    /// <summary>The name a choice is saved under.</summary>
    /// <param name="appearance">The choice.</param>
    public static string Value(Appearance appearance) => appearance switch
    {
        Appearance.Light => "light",
        Appearance.System => "system",
        _ => "dark",
    };

    /// <summary>The label a choice has (in Settings, and in the picker).</summary>
    /// <param name="appearance">The choice.</param>
    public static string Label(Appearance appearance) => appearance switch
    {
        Appearance.Light => Localizer.L("浅色", "Light"),
        Appearance.System => Localizer.L("跟随系统", "Match system"),
        _ => Localizer.L("深色", "Dark"),
    };

    /// <summary>What is drawn, given the choice and whether the Mac is in Light Mode right now.</summary>
    /// <param name="chosen">The preference.</param>
    /// <param name="systemLight">Whether the Mac is in Light Mode (only read when <see cref="Appearance.System"/> was asked for).</param>
    public static Look Effective(Appearance chosen, bool systemLight) => chosen switch
    {
        Appearance.Light => Look.Light,
        Appearance.System => systemLight ? Look.Light : Look.Dark,
        _ => Look.Dark,
    };

    /// <summary>As <see cref="Effective(Appearance,bool)"/>, on the saved string the store holds.</summary>
    /// <param name="saved">The preference string as saved.</param>
    /// <param name="systemLight">Whether the Mac is in Light Mode.</param>
    public static Look Effective(string? saved, bool systemLight) => Effective(Parse(saved), systemLight);

    /// <summary>The preference key a look's background colour is kept under (the dark one keeps the original name).</summary>
    /// <param name="look">The look.</param>
    public static string BackgroundColorKey(Look look) => look == Look.Light ? "backgroundColorLight" : "backgroundColor";

    /// <summary>The preference key a look's background opacity is kept under (the dark one keeps the original name).</summary>
    /// <param name="look">The look.</param>
    public static string BackgroundOpacityKey(Look look) => look == Look.Light ? "backgroundOpacityLight" : "backgroundOpacity";

    /// <summary>A look's default background, as its red, green and blue parts.</summary>
    /// <param name="look">The look.</param>
    public static double[] DefaultBackground(Look look)
    {
        // Defaults come from WindowTint alone, so the defaults reported here and the tint used
        // when nothing is saved cannot drift apart.
        var tint = WindowTint.DefaultFor(look);
        return [tint.Red, tint.Green, tint.Blue];
    }

    /// <summary>A look's default background opacity.</summary>
    /// <param name="look">The look.</param>
    public static double DefaultOpacity(Look look) => WindowTint.DefaultFor(look).Opacity;

    /// <summary>Reads a look's background tint; anything unset means the look's own default.</summary>
    /// <param name="look">The look whose tint this is (its defaults back the unset fields).</param>
    /// <param name="color">The colour preference as saved, or <see langword="null"/>.</param>
    /// <param name="opacity">The opacity preference as saved; <see langword="null"/> means the look's own default.</param>
    public static WindowTint Tint(Look look, JsonNode? color, double? opacity = null) =>
        WindowTint.From(color, opacity, look);

    /// <summary>Whether a colour is a look's default background, each part within about one step in 255.</summary>
    /// <param name="look">The look.</param>
    /// <param name="color">The colour whose default this might be.</param>
    public static bool IsDefaultBackground(Look look, (byte Red, byte Green, byte Blue) color)
    {
        // The threshold is about 1.01/255, so a saved byte counts as default when it is the
        // default part rounded either way; for a default of 0.5 (127.5), both 127 and 128 match.
        var parts = DefaultBackground(look);
        return new[] { color.Red, color.Green, color.Blue }
            .Select((part, index) => Math.Abs(part / 255.0 - parts[index]))
            .All(gap => gap < 0.00396078431372549);
    }

    /// <summary>The choices, in the order the Appearance screen lists them.</summary>
    public static IReadOnlyList<Appearance> Choices { get; } = [Appearance.Dark, Appearance.Light, Appearance.System];
}

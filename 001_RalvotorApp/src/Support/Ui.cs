using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Ralvotor.Core.Model;

namespace Ralvotor.App.Support;

/// <summary>
/// Small answers the views and their bindings ask for: a theme brush by its key, and visibility,
/// opacity, brushes and glyphs worked out from a line's state.
/// </summary>
public static class Ui
{
    /// <summary>The skin's brush under <paramref name="key"/>.</summary>
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    public static Visibility Show(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    public static Visibility Hide(bool hidden) => Show(!hidden);

    public static Visibility ShowText(string? text) => Show(!string.IsNullOrEmpty(text));

    public static Visibility ShowValue(string? value) => Show(value is not null);

    public static Visibility ShowBoth(bool first, bool second) => Show(first && second);

    /// <summary>A marker that is there or not, without moving what follows it.</summary>
    public static double Opaque(bool on) => on ? 1 : 0;

    /// <summary>A choice's label: highlighted in blue, one that declines dimmed.</summary>
    public static Brush ChoiceBrush(bool highlighted, bool skips) =>
        Brush(highlighted ? "BlueBrush" : skips ? "DimBrush" : "FgBrush");

    public static Brush NoteBrush(bool highlighted) => Brush(highlighted ? "DimBrush" : "FaintBrush");

    public static Brush ToneBrush(Tone tone) => Brush(tone switch
    {
        Tone.Warning => "OrangeBrush",
        Tone.Error => "RedBrush",
        _ => "DimBrush",
    });

    /// <summary>The expander's glyph.</summary>
    public static string Arrow(bool expanded) => expanded ? "▾ " : "▸ ";

    /// <summary>A line's trailing note, set off from what it follows, when it is shown.</summary>
    public static string Lead(bool shown, string? text) => shown && !string.IsNullOrEmpty(text) ? "  " + text : "";
}

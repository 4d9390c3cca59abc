using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ralvotor.App.Views.Transcript;

/// The line a text block is set at, on top of its font's own. WinUI has no such dial, so the
/// gap is asked for explicitly - 1.16 times the font size, rounded up, plus the extra - and a change
/// of text size follows on its own: the spacing is computed from the size the text is actually laid
/// out in.
public static class Leading
{
    /// <summary>
    /// At 14pt this gives ceil(16.24) = 17, and with an extra of 4 the line height is 21.
    /// </summary>
    const double FontLine = 1.16;

    public static readonly DependencyProperty ExtraProperty =
        DependencyProperty.RegisterAttached("Extra", typeof(double), typeof(Leading),
            new PropertyMetadata(double.NaN, ExtraChanged));

    public static double GetExtra(DependencyObject element) => (double)element.GetValue(ExtraProperty);
    public static void SetExtra(DependencyObject element, double value) => element.SetValue(ExtraProperty, value);

    /// <summary>
    /// Remembers which blocks already carry the font size callback, so it is registered only once
    /// per block; the weak table does not keep a block alive.
    /// </summary>
    static readonly ConditionalWeakTable<TextBlock, object> watched = new();

    static void ExtraChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not TextBlock block) return;

        // A text size that arrives later is what the text is laid out in, and the spacing is a
        // multiple of it.
        if (!watched.TryGetValue(block, out _))
        {
            watched.Add(block, new object());
            block.RegisterPropertyChangedCallback(TextBlock.FontSizeProperty, (sender, _) => Apply((TextBlock)sender));
        }
        Apply(block);
    }

    static void Apply(TextBlock block)
    {
        var extra = GetExtra(block);
        // NaN is the default and means the line height is left alone, so a block that never has
        // Extra set keeps its own spacing.
        if (!double.IsNaN(extra)) block.LineHeight = Math.Ceiling(block.FontSize * FontLine) + extra;
    }
}

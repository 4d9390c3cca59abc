using Ralvotor.App.Services;
using Ralvotor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace Ralvotor.App.Support;

/// <summary>
/// Sets a text element's font size in step with the user's chosen reading size.
/// Every size in the app is written as an offset from the body size — a label
/// is "this much below a line", which is what a hierarchy of type actually is —
/// so one number moves all of it together and its proportions survive.
///
/// Elements are rebound by reference rather than looked up by walking the tree,
/// because most of those in question are built in code and would otherwise ask
/// every one of them which resources it has.
/// </summary>
public static class TextSize
{
    /// <summary>The size the app was laid out for, and the default.</summary>
    public const double Default = 13;
    /// <summary>
    /// Chosen sizes are clamped into this range; a stored 30 becomes 20 and a stored 8 becomes 11.
    /// </summary>
    public const double Smallest = 11;
    public const double Largest = 20;

    /// <summary>An element's offset from the body size. Absent offset (NaN) = leave alone.</summary>
    public static readonly DependencyProperty OffsetProperty =
        DependencyProperty.RegisterAttached("Offset", typeof(double), typeof(TextSize),
            new PropertyMetadata(double.NaN, OffsetChanged));

    public static double GetOffset(DependencyObject element) => (double)element.GetValue(OffsetProperty);
    public static void SetOffset(DependencyObject element, double value) => element.SetValue(OffsetProperty, value);

    private static readonly DependencyProperty TrackedProperty =
        DependencyProperty.RegisterAttached("Tracked", typeof(bool), typeof(TextSize), new PropertyMetadata(false));
    /// <summary>
    /// Weak references let an element that leaves the interface be collected even while it is still
    /// listed here.
    /// </summary>
    private static readonly List<WeakReference<DependencyObject>> tracked = [];

    /// <summary>The size the preference asks for, clamped to the range the layout survives.</summary>
    public static double Chosen => Math.Clamp(Settings.GetNumber("fontSize") ?? Default, Smallest, Largest);

    /// <summary>
    /// The body size after the user's chosen size has passed through the
    /// system's text scaling.
    /// </summary>
    public static double Body => SystemDisplay.Current.Text(Chosen);

    /// <summary>The size text should be from this moment.</summary>
    public static double At(double offset) => Body + offset;

    /// <summary>Raised after every bound element has been handed its new size.</summary>
    public static event Action? Changed;

    static TextSize()
    {
        Settings.Changed += key =>
        {
            if (key == "fontSize") Refresh();
        };

        // The system display provider raises here when its reading changes;
        // only a change in the text factor needs the sizes reapplied.
        SystemDisplay.EnsureStarted();
        // The factor is captured so display changes that leave text scaling alone do not reapply
        // every size.
        double factor = SystemDisplay.Current.TextFactor;
        SystemDisplay.Changed += () =>
        {
            if (SystemDisplay.Current.TextFactor != factor)
            {
                factor = SystemDisplay.Current.TextFactor;
                Refresh();
            }
        };
    }

    private static void OffsetChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        // The Tracked flag keeps an element from being listed twice when its offset is set again.
        if (!(bool)element.GetValue(TrackedProperty))
        {
            element.SetValue(TrackedProperty, true);
            tracked.Add(new WeakReference<DependencyObject>(element));
            // Keep tracking `tracked` bounded across long sessions by trimming
            // whenever it happens to be at hand. The prune in Refresh is the
            // main line of defence.
            if (tracked.Count % 512 == 0) tracked.RemoveAll(reference => !reference.TryGetTarget(out _));
        }
        Apply(element);
    }

    private static void Refresh()
    {
        // Drop references whose targets were collected before walking, so a
        // long-lived session does not accumulate dead entries.
        tracked.RemoveAll(reference => !reference.TryGetTarget(out _));
        foreach (var reference in tracked)
            if (reference.TryGetTarget(out var element)) Apply(element);
        // Raised only after every element has its size, so handlers measuring text see the new
        // sizes.
        Changed?.Invoke();
    }

    private static void Apply(DependencyObject element)
    {
        var offset = GetOffset(element);
        // An element whose offset was reset to NaN keeps whatever size it has.
        if (double.IsNaN(offset)) return;
        var size = At(offset);
        switch (element)
        {
            // Control comes before the other cases because a switch takes the first type that
            // matches.
            case Control control: control.FontSize = size; control.IsTextScaleFactorEnabled = false; break;
            case TextBlock text: text.FontSize = size; text.IsTextScaleFactorEnabled = false; break;
            case RichTextBlock rich: rich.FontSize = size; rich.IsTextScaleFactorEnabled = false; break;
            // Inline runs are how headings are drawn and each has to follow
            // the scale on its own.
            case TextElement inline: inline.FontSize = size; break;
            case ContentPresenter presenter: presenter.FontSize = size; presenter.IsTextScaleFactorEnabled = false; break;
            case FontIcon icon: icon.FontSize = size; icon.IsTextScaleFactorEnabled = false; break;
        }
    }
}

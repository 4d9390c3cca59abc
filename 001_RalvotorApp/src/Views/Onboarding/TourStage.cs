using System.Numerics;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ralvotor.Core.Tour;
using Windows.Foundation;
using Windows.UI.Text;

namespace Ralvotor.App.Views.Onboarding;

/// <summary>
/// The surface one slide is drawn on: elements stand at offsets from its centre, come in on
/// springs, and are driven frame by frame from the seconds since the slide began. The slide also
/// marks the spot the guide's face flies to.
/// </summary>
internal sealed class TourStage : Grid
{
    private readonly List<(FrameworkElement Element, CompositeTransform Place, double X, double Y, double Turn, Vector2 From, double FromTurn, double FromScale, PieceMotion Motion)> entering = [];
    private readonly List<Action<double>> frames = [];

    public TourStage(TourPage page, bool reduced)
    {
        Page = page;
        Reduced = reduced;
        IsHitTestVisible = false;
    }

    public TourPage Page { get; }

    /// <summary>Motion is reduced: nothing drifts, everything stands where it ends.</summary>
    public bool Reduced { get; }

    /// <summary>The guide's target: its size and its centre's offset from the stage's centre.</summary>
    public Rect? Spot { get; private set; }

    /// <summary>Puts an element on the stage, (x, y) from its centre, turned by degrees.</summary>
    public T Add<T>(T element, double x, double y, double turn) where T : FrameworkElement
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        Placed(element, x, y, turn);
        Children.Add(element);
        return element;
    }

    /// <summary>Brings an element in after <paramref name="delay"/> seconds: from an offset, a turn and a scale to (x, y, turn).</summary>
    public void Enter(FrameworkElement e, double x, double y, double turn, Vector2 from, double fromTurn, double fromScale,
        double delay, Spring? spring = null)
    {
        var place = Placed(e, x, y, turn);
        entering.Add((e, place, x, y, turn, from, fromTurn, fromScale, new PieceMotion(delay, spring ?? PieceMotion.DefaultSpring)));
        Frame(e, place, x, y, turn, from, fromTurn, fromScale, new PieceMotion(delay, spring ?? PieceMotion.DefaultSpring), 0);
    }

    /// <summary>Asks to be called on every frame with the seconds since the slide began.</summary>
    public void EveryFrame(Action<double> frame) => frames.Add(frame);

    /// <summary>Text that types itself out, beginning after <paramref name="delay"/> seconds.</summary>
    public TextBlock Typing(string text, double size, double delay, FontWeight weight)
    {
        var block = TourDecor.Text("", size, "FgColor", 1, weight);
        EveryFrame(t =>
        {
            var typed = Core.Tour.Typing.Typed(t - delay, text.Length, Reduced);
            var cursor = typed < text.Length && Core.Tour.Typing.CursorOn(t, Reduced) ? "▍" : "";
            block.Text = text[..typed] + cursor;
        });
        return block;
    }

    /// <summary>Marks where the guide's face should go.</summary>
    public void MarkSpot(double width, double height, double x, double y) => Spot = new Rect(x, y, width, height);

    /// <summary>Moves everything to where it is <paramref name="seconds"/> into the slide.</summary>
    public void Tick(double seconds)
    {
        foreach (var (element, place, x, y, turn, from, fromTurn, fromScale, motion) in entering)
            Frame(element, place, x, y, turn, from, fromTurn, fromScale, motion, seconds);
        foreach (var frame in frames) frame(seconds);
    }

    private void Frame(FrameworkElement element, CompositeTransform place, double x, double y, double turn, Vector2 from,
        double fromTurn, double fromScale, PieceMotion motion, double seconds)
    {
        var moved = motion.Movement(seconds, Reduced);
        var left = 1 - moved;
        place.TranslateX = x + from.X * left;
        place.TranslateY = y + from.Y * left;
        place.Rotation = turn + (fromTurn - turn) * left;
        place.ScaleX = place.ScaleY = 1 + (fromScale - 1) * left;
        element.Opacity = motion.Opacity(seconds, Reduced);
    }

    private static CompositeTransform Placed(FrameworkElement element, double x, double y, double turn)
    {
        if (element.RenderTransform is not CompositeTransform place)
        {
            place = new CompositeTransform();
            element.RenderTransform = place;
            element.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        place.TranslateX = x;
        place.TranslateY = y;
        place.Rotation = turn;
        return place;
    }
}

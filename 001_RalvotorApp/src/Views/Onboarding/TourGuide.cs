using Ralvotor.Core.Tour;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;


namespace Ralvotor.App.Views.Onboarding;


/*
 * The tour's guide: a face that drops onto the first target, then flies from each element to
 * the next, heading the way it travels. The target rectangle is flown to as well, so its
 * centre and size ease across with springs.
 */
internal sealed class TourGuide {
    /* The guide's own springs: one for flying between targets, one for the first drop. */
    private static readonly Spring Flight = new(0.95, 0.28);
    private static readonly Spring Drop = new(0.8, 0.4);


    /* With reduced motion the guide neither flies nor drops: the face is at the spotlight
       from the moment the step lands. */
    private static bool reduced => BotFace.ReduceMotion;


    private readonly CompositeTransform landing = new();
    private readonly SpringValue midX = new(Flight, 0);
    private readonly SpringValue midY = new(Flight, 0);
    private readonly SpringValue width = new(Flight, 0);
    private readonly SpringValue height = new(Flight, 0);
    private Rect? place;
    private double? droppedAt;
    private Point? heading;
    private double headingUntil;


    public TourGuide(Canvas layer) {
        Face = new() {
            Halo = true,
            Bob = 0.05,
            RenderTransform = landing,
            RenderTransformOrigin = new(0.5, 0.5),
            Opacity = 0, // invisible until the first landing, or it would idle at a corner
        };
        /* Named so automation tools can find the face. */
        AutomationProperties.SetAutomationId(Face, "TourFace");
        layer.Children.Add(Face);
    }


    public BotFace Face { get; }


    /* The face's size at rest, before it takes the target's. */
    private const double Size = 44;


    /// <summary>
    /// Flies the face toward a target (in the layer's coordinates) and puts it where its springs
    /// are at <paramref name="now"/>: a drop onto the first target, then flights between them.
    /// </summary>
    public void Follow(double now, Rect spot) {
        if (place is not { } known || Differs(known, spot)) Move(now, spot);
        double side = Math.Max(Math.Min(width.ValueAt(now), height.ValueAt(now)), 1);
        Face.Width = Face.Height = Size;
        Canvas.SetLeft(Face, midX.ValueAt(now) - Size / 2);
        Canvas.SetTop(Face, midY.ValueAt(now) - Size / 2);
        landing.ScaleX = landing.ScaleY = side / Size;
        /* The drop: from above, fading in, over its spring. */
        double dropped = droppedAt is { } at ? Drop.Progress(now - at) : 1;
        landing.TranslateY = -40 * (1 - dropped);
        Face.Opacity = Math.Clamp(dropped, 0, 1);
        /* Travel tilts the face the way it goes, until the heading runs out. */
        landing.Rotation = heading is { } towards && now < headingUntil ? towards.X * 12 : 0;
    }


    /// <summary>
    /// A quarter-pixel tolerance keeps layout rounding jitter from counting as a new target.
    /// </summary>
    private static bool Differs(Rect a, Rect b) =>
        Math.Abs(a.X - b.X) > 0.25 || Math.Abs(a.Y - b.Y) > 0.25
        || Math.Abs(a.Width - b.Width) > 0.25 || Math.Abs(a.Height - b.Height) > 0.25;


    /* Hops between target centres of more than 40px turn the face toward the travel. */
    private void Move(double now, Rect spot) {
        double cx = spot.X + spot.Width / 2, cy = spot.Y + spot.Height / 2;
        switch (place) {
            // The first target snaps the springs straight to it, because there is no earlier
            // position to fly from.
            case null:
                place = spot;
                midX.Snap(cx);
                midY.Snap(cy);
                width.Snap(spot.Width);
                height.Snap(spot.Height);
                /* reduce: the face appears at the spot, direct, instead of dropping in */
                droppedAt = reduced ? null : now;
                break;
            case Rect from:
                place = spot;
                // Reduced motion snaps every spring, so the face and target jump to the new spot
                // with no flight or heading.
                if (reduced) {
                    midX.Snap(cx);
                    midY.Snap(cy);
                    width.Snap(spot.Width);
                    height.Snap(spot.Height);
                    break;
                }
                /* Face the direction of travel from the previous spot, only when the hop is
                   long enough to read as travel. */
                double fromX = cx - (from.X + from.Width / 2);
                double fromY = cy - (from.Y + from.Height / 2);
                double hop = Math.Sqrt(fromX * fromX + fromY * fromY);
                // Shorter hops leave any earlier heading unchanged rather than clearing it.
                if (hop > 40) {
                    // The vertical part is scaled by 0.8, so the heading is not a unit vector. A
                    // hop of (0, 100) gives (0, 0.8).
                    heading = new(fromX / hop, fromY / hop * 0.8);
                    // The face keeps this heading for 0.75 seconds after the hop starts.
                    headingUntil = now + 0.75;
                }
                midX.MoveTo(cx, now);
                midY.MoveTo(cy, now);
                width.MoveTo(spot.Width, now);
                height.MoveTo(spot.Height, now);
                break;
        }
    }
}

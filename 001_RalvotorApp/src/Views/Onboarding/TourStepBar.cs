/*
 * Draws one capsule per tour step, each driven by its own spring that rests at 1 for the shown
 * step and 0 for the others. Show retargets the springs against the injected clock and hooks the
 * per-frame Rendering event. Tick then redraws every frame and unhooks once all springs settle.
 * Draw samples the springs at the current clock time, centres the row, paints a blurred glow from
 * the filled capsules, then the capsules on top. The Win2D canvas exists only while the control is
 * loaded.
 */
using System;
using System.Linq;
using Ralvotor.App.Views;
using Ralvotor.Core.Tour;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ralvotor.App.Views.Onboarding;

/// <summary>
/// The wizard's bar of capsules, one for each step, with the current step's capsule stretched,
/// filled and given a soft glow.
/// </summary>
internal sealed class TourStepBar : UserControl
{
    private const double Short = 14;
    private const double Long = 34;
    private const double Tall = 5;
    private const double Gap = 5;
    /// <summary>
    /// Extra width a fully stretched capsule gains, so Short + Room equals Long.
    /// </summary>
    private const double Room = Long - Short;

    private static readonly Spring Stretch = new(0.5, 0.25);

    private static bool reduced => BotFace.ReduceMotion;

    private readonly Canvas root = new();
    private readonly SpringValue[] on;

    private readonly Func<double> clock;

    private CanvasControl? canvas;
    private bool ticking;

    public TourStepBar(int count, int shown, Func<double> clock)
    {
        this.clock = clock;
        on = Enumerable.Range(0, count)
            .Select(step => new SpringValue(Stretch, step == shown ? 1 : 0))
            .ToArray();
        // Sized for one fully stretched capsule: 4 steps give 4*14 + 20 + 3*5 = 91.
        Width = count * Short + Room + (count - 1) * Gap;
        Height = Tall;
        IsHitTestVisible = false;
        AutomationProperties.SetAutomationId(this, "TourSteps");
        Content = root;
        Loaded += (_, _) =>
        {
            // The canvas overhangs the control by 20 on every side so the glow blur is not
            // clipped. Draw's top of 20 and the centring step undo this offset.
            canvas = new CanvasControl
            {
                ClearColor = Colors.Transparent,
                IsHitTestVisible = false,
                Width = Width + 40,
                Height = Height + 40
            };
            Canvas.SetLeft(canvas, -20);
            Canvas.SetTop(canvas, -20);
            canvas.Draw += Draw;
            root.Children.Add(canvas);
        };
        Unloaded += (_, _) =>
        {
            StopTicking();
            if (canvas is not null)
            {
                canvas.Draw -= Draw;
                canvas.RemoveFromVisualTree();
                canvas = null;
            }
            // Leaves the root empty so the next Loaded adds a fresh canvas.
            root.Children.Clear();
        };
    }

    /// <summary>
    /// Moves the bar to a new shown step against the clock it was built with. Under Reduce Motion
    /// it snaps instead of animating.
    /// </summary>
    public void Show(int step)
    {
        var now = clock();
        for (var index = 0; index < on.Length; index++)
        {
            var target = index == step ? 1d : 0d;
            if (reduced)
                on[index].Snap(target);
            else if (on[index].Target != target)
                on[index].MoveTo(target, now);
        }
        canvas?.Invalidate();
        // Under Reduce Motion the snap plus the single invalidate above is enough, so no frame
        // hook is added.
        if (!reduced && !ticking)
        {
            ticking = true;
            CompositionTarget.Rendering += Tick;
        }
    }

    private void Tick(object? sender, object? args)
    {
        canvas?.Invalidate();
        var now = clock();
        // The hook stays attached until every spring is within 0.001 of rest.
        if (on.All(each => each.IsSettled(now, 0.001))) StopTicking();
    }

    private void StopTicking()
    {
        if (!ticking) return;
        CompositionTarget.Rendering -= Tick;
        ticking = false;
    }

    private void Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var now = clock();
        var blue = TourDecor.Theme("BlueColor");
        var selected = TourDecor.Theme("SelectionColor");
        var widths = on.Select(each => Short + Room * each.ValueAt(now)).ToArray();
        var used = widths.Sum() + (on.Length - 1) * Gap;
        // Centres the row on the wider canvas. With 4 settled steps, 131 wide and 91 used gives x
        // = 20, matching the overhang.
        var x = (float)(sender.ActualWidth - used) / 2;
        const float top = 20;
        var drawing = args.DrawingSession;

        // Drawn through a command list so the blur covers the union of the capsules as one shape.
        var capsules = new List<(float X, float Width, double Fill)>();
        foreach (var (width, each) in widths.Zip(on))
        {
            // Widths use the raw spring value, so an overshoot can briefly stretch a capsule. Fill
            // is clamped to 0..1 because it drives colour fades.
            capsules.Add((x, (float)width, Math.Clamp(each.ValueAt(now), 0, 1)));
            x += (float)(width + Gap);
        }
        using (var list = new CanvasCommandList(sender))
        {
            using (var under = list.CreateDrawingSession())
            {
                // Capsules with almost no fill are left out of the glow.
                foreach (var (left, width, fill) in capsules.Where(capsule => capsule.Fill > 0.001))
                    under.FillRoundedRectangle(left, top, width, (float)Tall, (float)Tall / 2, (float)Tall / 2, TourDecor.Fade(blue, 0.7 * fill));
            }
            using var glow = new GaussianBlurEffect
            {
                Source = list,
                BlurAmount = 6,
                BorderMode = EffectBorderMode.Soft
            };
            drawing.DrawImage(glow);
        }
        foreach (var (left, width, fill) in capsules)
            drawing.FillRoundedRectangle(left, top, width, (float)Tall, (float)Tall / 2, (float)Tall / 2, Mix(selected, blue, fill));
    }

    /// <summary>Straight per-channel mix.</summary>
    private static Windows.UI.Color Mix(Windows.UI.Color from, Windows.UI.Color to, double amount)
    {
        // Each channel moves linearly. For example, 0 to 200 at amount 0.25 gives 50.
        byte Lerp(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return ColorHelper.FromArgb(Lerp(from.A, to.A), Lerp(from.R, to.R),
            Lerp(from.G, to.G), Lerp(from.B, to.B));
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}

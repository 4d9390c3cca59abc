using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using WinRT;


namespace Ralvotor.App.Views.Onboarding;


/*
 * The drop shadow that lifts the paper mock onto the wall. A filled rounded rectangle is
 * gaussian-blurred and drawn on a Win2D canvas. The canvas is padded by the blur's reach so
 * nothing clips at the edges.
 */
internal sealed partial class TourShadow : UserControl {
    /// <summary>
    /// Created on load and discarded on unload, so it is null while the control is out of the tree.
    /// </summary>
    private CanvasControl? canvas;


    public TourShadow() {
        IsHitTestVisible = false;
        Loaded += (_, _) => {
            canvas = new() { ClearColor = Microsoft.UI.Colors.Transparent, IsHitTestVisible = false };
            canvas.Draw += Draw;
            Content = canvas;
            // Negative margins grow the control past its layout slot by Reach on every side, plus
            // the offset on the side the shadow shifts toward. With Blur 4 and OffsetY 6, Reach is
            // 14, so the top margin is -14 and the bottom -20.
            Margin = new(
                -Reach + Math.Min(0, OffsetX), -Reach + Math.Min(0, OffsetY),
                -Reach - Math.Max(0, OffsetX), -Reach - Math.Max(0, OffsetY));
        };
        // Detaching the handler and dropping the canvas on unload lets a fresh one be built if the
        // control loads again.
        Unloaded += (_, _) => {
            if (canvas is not null) {
                canvas.Draw -= Draw;
                canvas.RemoveFromVisualTree();
                canvas = null;
            }
            Content = null;
        };
    }


    public double Radius { get; set; }
    public double Blur { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public Color Color { get; set; }
    public bool Round { get; set; }


    /// <summary>How far the blur's tails reach, to pad the canvas and avoid clipping.</summary>
    private double Reach => Math.Ceiling(Blur * 3) + 1;


    private void Draw(CanvasControl sender, CanvasDrawEventArgs args) {
        float inset = (float)Reach;
        // The rectangle is what remains after removing both paddings and the offset, so it matches
        // the owner's size; a canvas smaller than that draws nothing.
        float width = (float)(sender.ActualWidth - 2 * Reach - Math.Abs(OffsetX));
        float height = (float)(sender.ActualHeight - 2 * Reach - Math.Abs(OffsetY));
        if (width <= 0 || height <= 0) {
            return;
        }

        float x = inset + (float)Math.Max(0, OffsetX);
        float y = inset + (float)Math.Max(0, OffsetY);
        // Round turns the shape into a pill: a 200 by 40 rectangle gets radius 20.
        float radius = Round ? Math.Min(width, height) / 2 : (float)Radius;

        /*
         * Render the shape into a command list, then blur it as an effect source with the
         * Soft border mode and draw the result onto the canvas.
         */
        using CanvasCommandList list = new(sender);
        using (CanvasDrawingSession session = list.CreateDrawingSession()) {
            session.FillRoundedRectangle(x, y, width, height, radius, radius, Color);
        }
        using GaussianBlurEffect blurred = new() {
            Source = list, BlurAmount = (float)Blur, BorderMode = Microsoft.Graphics.Canvas.Effects.EffectBorderMode.Soft
        };
        args.DrawingSession.DrawImage(blurred);
    }
}

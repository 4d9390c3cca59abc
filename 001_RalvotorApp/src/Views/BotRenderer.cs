/*
 * Paints the animated face onto a Win2D canvas. Draw lays a bordered dark disc and a faint rim
 * highlight, then clips to the disc. It draws the face twice under a rotation-and-bob transform:
 * first blurred as a glow, then sharp on top. DrawFace turns the motor's spring values into eyes,
 * dots and mouth. Project places each feature on a rotated sphere and returns foreshortening
 * factors that narrow the features as the gaze turns away.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.UI;
using Windows.Foundation;
using Windows.UI;
using ColorH = Microsoft.UI.ColorHelper;

namespace Ralvotor.App.Views;

/// A glowing dark sphere with a round white face.
internal static class BotRenderer
{
    /// <summary>
    /// Only alpha is scaled: a 255-alpha color at 0.18 opacity becomes alpha 46.
    /// </summary>
    public static Color Fade(Color color, double opacity)
        => ColorH.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0.0, 1.0) * color.A),
            color.R, color.G, color.B);

    private static float Radians(double degrees) => (float)(degrees * Math.PI / 180);
    private static readonly Color Screen = ColorH.FromArgb(255, 15, 19, 28);
    private static readonly CanvasStrokeStyle Round = new() { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round };

    /// Reads the spring *values*, not their targets.
    public static void Draw(CanvasDrawingSession ds, BotMotor m, Color tint, float width, float height)
    {
        var r = Math.Min(width, height) / 2f;
        if (r <= 1) return;
        var center = new Vector2(width / 2f, height / 2f);
        // The border is at least one pixel, and the disc is inset by half of it so the stroke
        // stays inside width by height.
        var border = Math.Max(1f, r * 0.035f);
        var sphere = r - border / 2;
        ds.FillCircle(center, sphere, Screen);
        ds.DrawCircle(center, sphere, Fade(Colors.White, 0.18), border);

        using (var path = new CanvasPathBuilder(ds))
        {
            // A 48-degree arc at 0.8 of the radius; with y pointing down, these angles sit at the
            // upper left and act as a rim highlight.
            float start = Radians(198), end = Radians(246), rr = r * 0.8f;
            path.BeginFigure(center + rr * new Vector2(MathF.Cos(start), MathF.Sin(start)));
            path.AddArc(center, rr, rr, start, end - start);
            path.EndFigure(CanvasFigureLoop.Open);
            using var geo = CanvasGeometry.CreatePath(path);
            ds.DrawGeometry(geo, Fade(Colors.White, 0.1), r * 0.06f, Round);
        }

        using var clip = CanvasGeometry.CreateCircle(ds, center, sphere);
        // The layer stays open until the method returns, so the glow and face are both clipped to
        // the disc.
        using var layer = ds.CreateLayer(1f, clip);
        var breathe = (float)(Math.Sin(m.Time * 1.6) * r * 0.02);
        // The rotation is applied before the translation, so DrawFace works in coordinates
        // centered on the origin.
        var pose = Matrix3x2.CreateRotation((float)m.Tilt.Value)
                 * Matrix3x2.CreateTranslation(center.X, center.Y + breathe);
        var original = ds.Transform;
        // The face is recorded into a command list, blurred in proportion to the radius and drawn
        // at 60% opacity. The sharp face then goes on top, so the blur reads as a glow around the
        // features.
        using (var bloom = new CanvasCommandList(ds))
        {
            using (var blds = bloom.CreateDrawingSession())
            {
                blds.Transform = pose;
                DrawFace(blds, m, tint, r);
            }
            using var bright = new GaussianBlurEffect
            { Source = bloom, BlurAmount = r * 0.09f, BorderMode = EffectBorderMode.Soft };
            using var opacity = new OpacityEffect { Source = bright, Opacity = 0.6f };
            ds.DrawImage(opacity);
        }
        // The pose is composed with the existing transform so the face follows any transform the
        // caller set. That transform is restored afterwards.
        ds.Transform = pose * original;
        DrawFace(ds, m, tint, r);
        ds.Transform = original;
    }

    /// <summary>
    /// Treats (x, y) as a point on the front of a sphere of radius s, rotates it by yaw about the
    /// vertical axis and then by pitch about the horizontal one. It returns the projected position
    /// and the cosines of the turn as width and height scale factors. For a centered point at yaw
    /// 0.6, xs is cos 0.6 ≈ 0.83. Floors of 0.35 and 0.5 keep features from vanishing, and the 1e-3
    /// floor avoids dividing by zero.
    /// </summary>
    private static (Vector2 Point, double Xs, double Ys) Project(double x, double y, double yaw, double pitch, double s)
    {
        // Depth is clamped at 0 so points outside the sphere's outline sit on its edge instead of
        // producing NaN.
        var z = Math.Sqrt(Math.Max(s * s - x * x - y * y, 0));
        var x1 = x * Math.Cos(yaw) + z * Math.Sin(yaw);
        var z1 = -x * Math.Sin(yaw) + z * Math.Cos(yaw);
        var y1 = y * Math.Cos(pitch) + z1 * Math.Sin(pitch);
        var z2 = -y * Math.Sin(pitch) + z1 * Math.Cos(pitch);
        var xs = Math.Max(0.35, z1 / Math.Max(Math.Sqrt(x1 * x1 + z1 * z1), 1e-3));
        var ys = Math.Max(0.5, z2 / Math.Max(Math.Sqrt(y1 * y1 + z2 * z2), 1e-3));
        return (new Vector2((float)x1, (float)y1), xs, ys);
    }

    private static void FillRounded(CanvasDrawingSession ds, double x, double y, double w, double h, double corner, Color color)
    {
        // Empty sizes and fully transparent colors draw nothing, which lets faded-out features
        // cost nothing.
        if (w <= 0 || h <= 0 || color.A == 0) return;
        ds.FillRoundedRectangle((float)x, (float)y, (float)w, (float)h, (float)corner, (float)corner, color);
    }

    private static void StrokeCurve(CanvasDrawingSession ds, Vector2 from, Vector2 control, Vector2 to, Color color, double lineWidth)
    {
        if (color.A == 0) return;
        using var path = new CanvasPathBuilder(ds);
        path.BeginFigure(from);
        path.AddQuadraticBezier(control, to);
        path.EndFigure(CanvasFigureLoop.Open);
        using var geo = CanvasGeometry.CreatePath(path);
        ds.DrawGeometry(geo, color, (float)lineWidth, Round);
    }

    /// Eyes and mouth project along the gaze. `ctx` has the face transform already applied.
    private static void DrawFace(CanvasDrawingSession ctx, BotMotor m, Color tint, double r)
    {
        var dots = Math.Clamp(m.Dots.Value, 0, 1);
        // Dots and the other expressions are crossfaded: as dots approach 1, happy and talk are
        // suppressed.
        var happy = Math.Clamp(m.Happy.Value, 0, 1) * (1 - dots);
        var talk = Math.Clamp(m.Talk.Value, 0, 1) * (1 - dots);
        double yaw = m.GazeX.Value * 0.6, pitch = m.GazeY.Value * 0.45;
        var feature = r * 0.95;
        var round = r * 0.27;
        double highW = r * 0.38, highH = r * 0.14;
        // The eye line sits 0.07r above center for the face and 0.03r below it for the dots.
        var yDial = -0.07 * r * (1 - dots) + 0.03 * r * dots;

        var eye = 0;
        foreach (var sign in new[] { -1.0, 1.0 }) // idle bobs each eye on its own phase
        {
            // The bob is negative, so it lifts the dot; the 0.7 phase step between eyes makes them
            // ripple rather than move together.
            var blink = m.IsIdle ? -Math.Abs(Math.Sin(m.Time * 5.0 - eye * 0.7)) * r * 0.07 * dots : 0;
            var (p, xs, ys) = Project(sign * (0.25 * r * (1 - dots) + 0.27 * r * dots), yDial + blink, yaw, pitch, feature);
            var w = (round * (1 - dots) + highH * dots) * xs;
            // Blinking squashes the eye height by up to 88%, and only in the face form, not the
            // dot form.
            var h = (highW * (1 - dots) + highH * dots) * ys * (1 - 0.88 * m.Blink * (1 - dots));
            FillRounded(ctx, p.X - w / 2, p.Y - h / 2, w, h, Math.Min(w, h) * 0.45, Fade(tint, 1 - happy));
            // As happy rises, the filled eye fades out and an upward-arched stroke fades in over
            // it.
            if (happy > 0.01)
                StrokeCurve(ctx, new Vector2((float)(p.X - round * 0.5 * xs), (float)(p.Y + highW * 0.12)),
                    new Vector2((float)p.X, (float)(p.Y - highW * 0.55)),
                    new Vector2((float)(p.X + round * 0.5 * xs), (float)(p.Y + highW * 0.12)), Fade(tint, happy), round * 0.42 * xs);
            eye++;
        }

        if (dots > 0.01)
        {
            // Phase 0.35 falls halfway between the two eyes' phases of 0 and 0.7, so the three
            // dots bob in sequence.
            var between = m.IsIdle ? -Math.Abs(Math.Sin(m.Time * 5.0 - 0.35)) * r * 0.07 : 0;
            var (p, xs, ys) = Project(0, 0.03 * r + between, yaw, pitch, feature);
            var d = highH * dots;
            ctx.FillEllipse(p, (float)(d * xs / 2), (float)(d * ys / 2), Fade(tint, dots));
        }

        var (q, qx, qy) = Project(0, 0.33 * r, yaw, pitch, feature);
        if (talk > 0.01)
        {
            // The mouth grows from 0.16r by 0.06r when closed to 0.40r by 0.14r when fully open.
            // Its corner radius of half the height makes a pill shape.
            var mw = (0.16 * r + 0.24 * r * m.MouthOpen.Value) * qx;
            var mh = (0.06 * r + 0.08 * r * m.MouthOpen.Value) * qy;
            FillRounded(ctx, q.X - mw / 2, q.Y - mh / 2, mw, mh, mh / 2, Fade(tint, talk));
        }
        if (happy > 0.01)
        {
            var half = r * 0.13 * qx;
            // The control point lies below the ends, so the smile curves downward, unlike the
            // arched happy eyes.
            StrokeCurve(ctx, new Vector2((float)(q.X - half), (float)(q.Y - 0.03 * r)),
                new Vector2((float)q.X, (float)(q.Y + 0.1 * r)),
                new Vector2((float)(q.X + half), (float)(q.Y - 0.03 * r)), Fade(tint, happy), 0.06 * r);
        }
    }
}

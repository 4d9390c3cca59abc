using System;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ralvotor.App.Services;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Preferences;
using Ralvotor.Core.Tour;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.DirectX;
using Color = Windows.UI.Color;

namespace Ralvotor.App.Views.Onboarding;

/// <summary>
/// The tour's backdrop: a field of dots glowing in and fading out, and soft coloured lights,
/// behind everything the page holds (the card, the prompt, the model list).
///
/// The dots are worked out on a worker thread into one of two buffers and handed back through
/// the dispatcher. A new picture is started only once the last one has reached the screen and
/// as long again as it took has passed, so a slow machine gets fewer pictures rather than a
/// frozen screen. With motion reduced, the backdrop is one still picture at a fixed moment.
/// </summary>
internal sealed class TourBackdrop : UserControl
{
    /// <summary> Thirty pictures a second at most. </summary>
    private const double Fps = 30;

    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DotField field = new(brightness: 0.32, horizon: 0.04);

    private CanvasControl? canvas;
    private CanvasBitmap? bitmap;

    private bool reduced = BotFace.ReduceMotion;

    /// <summary> The screen's own thread, where a finished picture is handed back. </summary>
    private readonly DispatcherQueue dispatcher = DispatcherQueue.GetForCurrentThread();

    private readonly byte[][] buffers = new byte[2][];

    private bool working;

    private double lastTick = double.NegativeInfinity;

    /// <summary>
    /// The buffer the next picture is made in; the two take turns, so the one last handed to
    /// the screen is never written over while it is being uploaded.
    /// </summary>
    private int next;

    private (
        byte[] pixels,
        int width,
        int height,
        double scale,
        double seconds
    )? fresh;
    private int made;
    private int uploaded;

    /// <summary> The accent tints the lights, and its tint moves with it rather than jumping. </summary>
    private Color accentFrom;
    private Color accentTo;
    private double accentSince = double.NegativeInfinity;

    /// <summary> A line in the log every so often, numbers only — what a picture costs. </summary>
    private double statsSince;
    private int pictures;
    private double pictureTime;
    private double slowest;

    /// <summary> Where the pictures' time goes: placing, laying down and colouring. </summary>
    private
    (
        double place,
        double drop,
        double colour
    ) parts;

    public TourBackdrop(Color accent)
    {
        accentFrom = accentTo = accent;

        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        // The motion event is subscribed only while the control is loaded and released on unload,
        // so an unloaded backdrop is not kept alive by it.
        Loaded += (_, _) =>
        {
            BotFace.MotionChanged += MotionChanged;
            Start();
        };
        Unloaded += (_, _) =>
        {
            BotFace.MotionChanged -= MotionChanged;
            Stop();
        };
        // A still backdrop has no tick, so a new size has to ask for a new picture itself.
        SizeChanged += (_, _) =>
        {
            if (reduced)
            {
                Picture();
            }
        };
    }

    /// <summary>
    /// The moment the dots and the lights are drawn at; with motion reduced, always the same one.
    /// </summary>
    private double Seconds => reduced ? 14 : clock.Elapsed.TotalSeconds;

    private void MotionChanged()
    {
        // Stop and Start rebuild the canvas. This swaps between the ticking field and the single
        // still picture.
        reduced = BotFace.ReduceMotion;
        Stop();
        Start();
    }

    public void SetAccent(Color accent)
    {
        if (accent == accentTo)
        {
            return;
        }

        double now = clock.Elapsed.TotalSeconds;
        accentFrom = Accent(now);
        accentTo = accent;
        // With motion reduced, the start time is minus infinity, so the mix is already complete
        // and the new accent shows at once.
        accentSince = reduced ? double.NegativeInfinity : now;
        canvas?.Invalidate();
    }

    private Color Accent(double now)
    {
        // The tint takes 0.9 s to move, eased. Since accentFrom is taken at the moment of the
        // change, a change in mid-move carries on from the colour shown then.
        double p = Ease.InOut.At(now - accentSince, 0.9);
        byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * p);
        return ColorHelper.FromArgb(Mix(accentFrom.A, accentTo.A), Mix(accentFrom.R, accentTo.R), Mix(accentFrom.G, accentTo.G), Mix(accentFrom.B, accentTo.B));
    }

    private void Start()
    {
        canvas = new CanvasControl { ClearColor = Colors.Transparent, IsHitTestVisible = false };
        canvas.Draw += Draw;
        // A lost device drops the bitmap. Resetting uploaded to 0 lets the next Draw make it again
        // from the latest pixels, even if made has not moved.
        canvas.CreateResources += (_, _) => { bitmap = null; uploaded = 0; };
        Content = canvas;
        statsSince = clock.Elapsed.TotalSeconds;
        if (reduced)
        {
            Picture();
            return;
        }
        CompositionTarget.Rendering += Tick;
    }

    private void Stop()
    {
        CompositionTarget.Rendering -= Tick;
        if (canvas is not null)
        {
            canvas.Draw -= Draw;
            canvas.RemoveFromVisualTree();
            canvas = null;
        }
        // The canvas's bitmap goes with it. Start makes a new canvas, and CreateResources clears
        // the bitmap again anyway.
        bitmap?.Dispose();
        bitmap = null;
        Content = null;
    }

    private void Tick(object? sender, object args)
    {
        double now = clock.Elapsed.TotalSeconds;
        // A frame a little early still counts, so the screen's own beat is not skipped.
        if (now - lastTick < 0.94 / Fps)
        {
            return;
        }
        lastTick = now;
        Picture();
        canvas?.Invalidate();
        // Every five seconds the averages go to the log and are reset. With no picture made in
        // that time, nothing is logged and nothing is divided by zero.
        if (now - statsSince >= 5 && pictures > 0)
        {
            Log.Write($"tour: backdrop {fresh?.width ?? 0}×{fresh?.height ?? 0} px, "
                + $"{field.LastDots} dots, a picture of the dots in {pictureTime / pictures:0.0} ms "
                + $"(slowest {slowest:0.0}; placing {parts.place / pictures:0.0}, "
                + $"laying down {parts.drop / pictures:0.0}, "
                + $"colouring {parts.colour / pictures:0.0}), "
                + $"{pictures / (now - statsSince):0.0} a second");
            statsSince = now;
            parts = default;
            pictures = 0;
            pictureTime = 0;
            slowest = 0;
        }
    }

    /// <summary>
    /// Starts the next picture, unless one is being made, the last has not reached the screen
    /// yet, or the time the last one took has not passed since it came back.
    /// </summary>
    private void Picture()
    {
        // Nothing starts while a picture is being made or before the last one is uploaded, since
        // the two buffers take turns and a third picture would write over the one the screen still
        // has to read. While moving, restUntil holds back the next start by as long as the last one took.
        if (working || uploaded != made || canvas is null || XamlRoot is null || !reduced && clock.Elapsed.TotalSeconds < restUntil)
        {
            return;
        }

        double scale = XamlRoot.RasterizationScale;
        int width = (int)Math.Round(ActualWidth * scale);
        int height = (int)Math.Round(ActualHeight * scale);
        if (width <= 0 || height <= 0)
        {
            return;
        }

        working = true;
        // Four bytes to a pixel, BGRA. The buffer is made again only when the size changes, so an
        // unchanged window reuses both buffers.
        int needed = width * height * 4;
        byte[]? pixels = buffers[next];
        if (pixels is null || pixels.Length != needed)
        {
            pixels = buffers[next] = new byte[needed];
        }
        // The flip happens before the work starts, so the next call writes to the other buffer
        // while this one may still be waiting to upload.
        next = 1 - next;

        // The moment and the colour are read here on the screen's thread. The worker gets only
        // plain values and never touches the theme resources or the clock's reduced switch.
        double seconds = Seconds;
        Color lit = Theme("BlueColor");
        (double r, double g, double b) colour = (lit.R / 255.0, lit.G / 255.0, lit.B / 255.0);

        // The dots are worked out off the screen's thread; the finished picture, with what it
        // cost, comes back through the dispatcher.
        _ = Task.Run(() =>
        {
            Stopwatch watch = Stopwatch.StartNew();
            field.Render(pixels,
                width,
                height,
                scale,
                seconds,
                colour
            );
            var took = watch.Elapsed.TotalMilliseconds;
            (double place, double drop, double colour) times = field.LastTimes;
            dispatcher.TryEnqueue(() =>
            {
                // The rest is counted from the moment the picture comes back. A picture that took
                // 20 ms means none starts for another 20 ms, so the work takes at most about half
                // the time.
                restUntil = clock.Elapsed.TotalSeconds + took / 1000;
                parts = (
                    parts.place + times.place,
                    parts.drop + times.drop,
                    parts.colour + times.colour
                );
                // These are set on the dispatcher, the same thread Picture and Draw run on, so
                // working, fresh and made are never changed from the worker.
                working = false;
                fresh = (pixels, width, height, scale, seconds);
                made++;
                pictures++;
                pictureTime += took;
                slowest = Math.Max(slowest, took);
                canvas?.Invalidate();
            });
        });
    }
    private
    double restUntil;

    private void Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        CanvasDrawingSession session = args.DrawingSession;

        double width = sender.ActualWidth;
        double height = sender.ActualHeight;
        double now = clock.Elapsed.TotalSeconds;
        // The lights are drawn first, under the dots. They are worked out in each draw, while only
        // the dots come from the worker.
        foreach (TourLights.Light light in TourLights.At(Seconds, width, height))
        {
            // "accent" is not a resource key. It stands for the accent moving between its two
            // colours.
            Color color = light.Color == "accent"
                ? Accent(now)
                : Theme(light.Color);
            var radius = (float)light.Diameter / 2;
            var center = new Vector2((float)light.X, (float)light.Y);
            using CanvasRadialGradientBrush glow = new(
                sender,
                TourDecor.Fade(color, light.Opacity),
                TourDecor.Fade(color, 0)
            )
            {
                Center = center,
                RadiusX = radius,
                RadiusY = radius
            };
            session.FillCircle(center, radius, glow);
        }

        // The dots, one bitmap pixel to one screen pixel: 96 dpi at 1×.
        if (fresh is { } frame)
        {
            // A new bitmap is needed on the first draw, after a device loss, or when the size has
            // changed. Otherwise the existing one is refilled, and only once per finished picture.
            if (bitmap is null
                || (uint)bitmap.SizeInPixels.Width != frame.width
                || (uint)bitmap.SizeInPixels.Height != frame.height)
            {
                bitmap?.Dispose();
                bitmap = CanvasBitmap.CreateFromBytes(sender,
                    frame.pixels,
                    frame.width,
                    frame.height,
                    DirectXPixelFormat.B8G8R8A8UIntNormalized,
                    (float)(96 * frame.scale),
                    CanvasAlphaMode.Premultiplied
                );
                uploaded = made;
            }
            else if (uploaded != made)
            {
                bitmap.SetPixelBytes(frame.pixels);
                uploaded = made;
            }
            session.DrawImage(bitmap,
                new Windows.Foundation.Rect(0, 0, frame.width / frame.scale, frame.height / frame.scale)
            );

            // At rest the field will not come back on its own, so a window whose size has
            // changed since the last picture, or a picture of a moving moment, asks for a new one.
            if (reduced
                && sender.XamlRoot is { } root
                && (frame.seconds != Seconds
                    || frame.width != (int)Math.Round(ActualWidth * root.RasterizationScale)
                    || frame.height != (int)Math.Round(ActualHeight * root.RasterizationScale)))
            {
                // This is queued rather than called, so the new picture is not started from inside
                // the draw. Picture still returns at once while a picture is being made or not yet
                // uploaded.
                dispatcher.TryEnqueue(Picture);
            }
        }
    }

    private static Color Theme(string key) => TourDecor.Theme(key);
}

/// <summary>
/// Paint and type for the tour's own pages — Theme's values, nothing new: the tour is dressed
/// with what the app is made of.
/// </summary>
internal static class TourDecor
{
    /// <summary> One of the app's own colours, by its resource key. </summary>
    public static Color Theme(string key) => (Color)Application.Current.Resources[key];

    /// <summary> A colour at a fraction of its own opacity. </summary>
    public static Color Fade(Color color, double opacity) => ColorHelper.FromArgb(
        (byte)Math.Round(Math.Clamp(opacity, 0, 1) * color.A),
        color.R,
        color.G,
        color.B
    );

    /// <summary> A colour from channels and opacity in 0–1. </summary>
    public static Color Rgb(double r, double g, double b, double opacity = 1) => ColorHelper.FromArgb(
        (byte)Math.Round(opacity * 255),
        (byte)Math.Round(r * 255),
        (byte)Math.Round(g * 255),
        (byte)Math.Round(b * 255)
    );

    /// <summary> White or black at an opacity, in 0–1 — every card, separator and hairline below. </summary>
    public static Color White(double opacity) => Fade(Colors.White, opacity);
    public static Color Black(double opacity) => Fade(Colors.Black, opacity);

    public static SolidColorBrush Paint(Color color) => new(color);
    public static SolidColorBrush Paint(string key, double opacity = 1) => new(Fade(Theme(key), opacity));

    public static FontFamily Mono => (FontFamily)Application.Current.Resources["MonoFont"];

    public static TextBlock Text(string text, double size, string color = "FgColor", double opacity = 1, Windows.UI.Text.FontWeight? weight = null) => new()
    {
        Text = text,
        FontFamily = Mono,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        Foreground = Paint(color, opacity),
        TextWrapping = TextWrapping.NoWrap,
        // One line: fits or elides.
        TextTrimming = TextTrimming.CharacterEllipsis,
        IsTextSelectionEnabled = false,
        IsTextScaleFactorEnabled = false
    };

    public static StackPanel Row(double spacing, params UIElement[] children)
    {
        StackPanel panel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = spacing
        };
        foreach (UIElement child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    public static StackPanel Column(double spacing, params UIElement[] children)
    {
        StackPanel panel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = spacing,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        foreach (UIElement child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary> A gradient from one colour at the top to another at the bottom. </summary>
    private static LinearGradientBrush Downwards(Color top, Color bottom) => new()
    {
        StartPoint = new(0, 0),
        EndPoint = new(0, 1),
        GradientStops =
        {
            new() { Color = top, Offset = 0 },
            new() { Color = bottom, Offset = 1 }
        }
    };

    /// <summary>
    /// A card: a soft drop shadow, a dark surface, a faint white glare fading downwards, the
    /// content, and a bright edge fading downwards on top.
    /// </summary>
    public static Grid Card(FrameworkElement content, Thickness padding, double width = double.NaN, double radius = 10)
    {
        Grid card = new() { Width = width };

        // The children stack in the order they are added: shadow, surface, glare, content, then
        // the edge on top. The edge takes no hits, so it does not block the content.
        card.Children.Add(new TourShadow { Radius = radius, Blur = 22, OffsetY = 12, Color = Black(0.1935) });
        card.Children.Add(new Border { Background = Paint(Black(0.4)), CornerRadius = new(radius) });
        card.Children.Add(new Border
        {
            Background = Downwards(White(0.075), White(0.02)),
            CornerRadius = new(radius)
        });
        content.Margin = padding;
        card.Children.Add(content);
        card.Children.Add(new Border
        {
            BorderBrush = Downwards(White(0.17), White(0.04)),
            BorderThickness = new(1),
            CornerRadius = new(radius),
            IsHitTestVisible = false
        });
        return card;
    }

    /// <summary>
    /// The prompt's own paint: a glow in BlueColor's colour and a drop shadow, the dark surface
    /// and a whisper of glare, and at the edge BlueColor at a partial opacity.
    /// </summary>
    public static Grid Prompt(FrameworkElement content, Thickness padding, double width, double radius = 8)
    {
        Grid prompt = new() { Width = width };
        Color focus = Theme("BlueColor");
        // The tinted glow sits under the dark drop shadow, and both sit under the surface.
        prompt.Children.Add(new TourShadow { Radius = radius, Blur = 16, Color = Fade(focus, 0.0968) });
        prompt.Children.Add(new TourShadow { Radius = radius, Blur = 14, OffsetY = 8, Color = Black(0.2 - 0.024) });
        prompt.Children.Add(new Border { Background = Paint(Black(0.4)), CornerRadius = new(radius) });
        prompt.Children.Add(new Border
        {
            Background = Downwards(White(0.09), White(0.04)),
            CornerRadius = new(radius)
        });
        content.Margin = padding;
        content.HorizontalAlignment = HorizontalAlignment.Left;
        prompt.Children.Add(content);
        prompt.Children.Add(new Border
        {
            BorderBrush = Paint(Fade(focus, 0.42)),
            BorderThickness = new(1),
            CornerRadius = new(radius),
            IsHitTestVisible = false
        });
        return prompt;
    }

    /// <summary> A request to the model, the way the user column shows one: ❯ and the words. </summary>
    public static StackPanel Request(UIElement text, double size) => Row(
        10,
        Text("❯", size, "BlueColor"),
        text
    );

    /// <summary> Clips an element to rounded corners, following it as its size changes. </summary>
    public static void ClipRounded(FrameworkElement element, double radius) =>
        element.SizeChanged += (_, _) =>
        {
            Visual visual = ElementCompositionPreview.GetElementVisual(element);
            Compositor compositor = visual.Compositor;
            CompositionRoundedRectangleGeometry geometry = compositor.CreateRoundedRectangleGeometry();
            geometry.Size = new(
                (float)element.ActualWidth,
                (float)element.ActualHeight
            );
            geometry.CornerRadius = new((float)radius, (float)radius);
            visual.Clip = compositor.CreateGeometricClip(geometry);
        };

    /// <summary> The forward button, in the app's forward green. </summary>
    public static Button Forward()
    {
        Button button = new();
        ResourceDictionary dark = new();
        ResourceDictionary light = new();
        foreach ((string state, string colour) in new[] {
                    ("", "ForwardColor"),
                    ("PointerOver", "ForwardPointerOverColor"),
                    ("Pressed", "ForwardPressedColor")
        })
        {
            // The dark dictionary reads the current theme's resources. The light one reads the
            // light look's colours directly.
            dark["AccentButtonBackground" + state] = new SolidColorBrush(Theme(colour));
            dark["AccentButtonForeground" + state] = new SolidColorBrush(Theme("ForwardTextColor"));
            // The light theme's colours, read for the light look.
            light["AccentButtonBackground" + state] = new SolidColorBrush(RalvotorLook.ColorOf(colour, Look.Light));
            light["AccentButtonForeground" + state] = new SolidColorBrush(RalvotorLook.ColorOf("ForwardTextColor", Look.Light));
        }

        // One dictionary per theme; high contrast keeps the system's own colours.
        button.Resources.ThemeDictionaries["Dark"] = dark;
        button.Resources.ThemeDictionaries["Light"] = light;
        // An empty high contrast dictionary leaves the style's system colours in place.
        button.Resources.ThemeDictionaries["HighContrast"] = new ResourceDictionary();
        button.Style = (Style)Application.Current.Resources["ForwardButtonStyle"];
        return button;
    }
}

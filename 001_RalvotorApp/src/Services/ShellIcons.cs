using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.Win32;
using Windows.Foundation;
using Color = Windows.UI.Color;

namespace Ralvotor.App.Services;

/// <summary>Icons drawn with Win2D on a transparent render target and handed to the
/// shell as HICONs.</summary>
internal static class ShellIcons
{
    /// <summary>Ralvotor's face as an HICON: a circle with a pair of eyes. Ink adapts to
    /// the theme; the taskbar case is <c>onLight = TaskbarIsLight()</c>.
    /// `badge`, when non-empty, puts a badge disc with that text onto the face.</summary>
    public static nint Face(int size, bool onLight, string badge = "")
        => Draw(size, BadgedFacePaint(size, onLight, badge));

    /// <summary>A disc in the "BadgeColor" resource with text in it.</summary>
    public static nint Badge(int size, string text) => Draw(size, BadgePaint(size, text));

    static System.Action<CanvasDrawingSession> FacePaint(int size, bool onLight)
    {
        var ink = onLight ? Colors.Black : Colors.White;
        return session =>
        {
            // Size 16 gives s ≈ 0.889; the ring's radius 7.75 plus half its 1.5 stroke stays
            // inside the 9-unit half width.
            float s = size / 18f; // authored on an 18px grid
            session.DrawEllipse(
                new System.Numerics.Vector2(9 * s, 9 * s),
                7.75f * s, 7.75f * s, ink, 1.5f * s);
            // Eyes
            foreach (float xOffset in new[] { -1f, 1f })
            {
                // Each eye is centred 2.6 units from the middle; the 1.55 is half its 3.1 width.
                var rect = new Rect(
                    (9 + xOffset * 2.6 - 1.55) * s,
                    6.2 * s,
                    3.1 * s,
                    4.6 * s);
                session.FillRoundedRectangle(rect, 1.4f * s, 1.4f * s, ink);
            }
        };
    }

    /// <summary>The face with a badge disc in its lower-right corner.</summary>
    static System.Action<CanvasDrawingSession> BadgedFacePaint(int size, bool onLight, string badge)
    {
        var face = FacePaint(size, onLight);
        if (badge.Length == 0) return face;
        // The badge is about 62% of the icon, never under 8 px: size 16 gives round(9.92) = 10,
        // size 32 gives 20.
        int small = System.Math.Max(8, (int)System.Math.Round(size * 0.62));
        var disc = BadgePaint(small, badge);
        return session =>
        {
            face(session);
            var transform = session.Transform;
            // The offset is composed with the current transform so the badge lands flush in the
            // lower-right corner, e.g. at (6, 6) for 16 and 10.
            session.Transform = System.Numerics.Matrix3x2.CreateTranslation(
                size - small, size - small) * transform;
            disc(session);
            // Restored so later drawing in this session is not shifted.
            session.Transform = transform;
        };
    }

    static System.Action<CanvasDrawingSession> BadgePaint(int size, string text)
    {
        var red = (Color)Microsoft.UI.Xaml.Application.Current.Resources["BadgeColor"];
        return session =>
        {
            session.FillCircle(new System.Numerics.Vector2(size / 2f, size / 2f), size / 2f, red);
            using var format = new CanvasTextFormat
            {
                FontFamily = "Segoe UI",
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                FontSize = size * (text.Length > 1 ? 0.5f : 0.68f),
                HorizontalAlignment = CanvasHorizontalAlignment.Center,
                VerticalAlignment = CanvasVerticalAlignment.Center,
                WordWrapping = CanvasWordWrapping.NoWrap,
            };
            session.DrawText(text, new Rect(0, 0, size, size), Colors.White, format);
        };
    }

    /// <summary>`SystemUsesLightTheme` is the setting that governs the taskbar's own
    /// colors, as opposed to the per-app theme.</summary>
    public static bool TaskbarIsLight()
    {
        try
        {
            // A missing key or value gives a non-int or 0, which reads as a dark taskbar and white
            // ink.
            return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows" +
                                     @"\CurrentVersion\Themes\Personalize",
                "SystemUsesLightTheme", 0) is int v && v != 0;
        }
        catch (System.Exception e) when (e is System.Security.SecurityException
                                   or System.IO.IOException
                                   or System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    static nint Draw(int size, System.Action<CanvasDrawingSession> paint)
    {
        try
        {
            // At 96 dpi one DIP is one pixel, so size is the HICON's pixel size.
            using var target = new CanvasRenderTarget(
                CanvasDevice.GetSharedDevice(), size, size, dpi: 96);
            using (var session = target.CreateDrawingSession())
            {
                // Unpainted pixels must stay fully transparent, since alpha alone decides
                // coverage.
                session.Clear(Colors.Transparent);
                session.Antialiasing = CanvasAntialiasing.Antialiased;
                session.TextAntialiasing = CanvasTextAntialiasing.Grayscale;
                paint(session);
            }
            return FromPixels(target.GetPixelBytes(), size, size);
        }
        catch (System.Exception e) when (e is System.Runtime.InteropServices.COMException
                                  or System.ArgumentException
                                  or System.InvalidOperationException)
        {
            Core.Log.Write($"icons: could not draw one ({e.Message})");
            // Callers get 0 when no icon could be made.
            return 0;
        }
    }

    /// <summary>An HICON from Win2D's BGRA pixels: a 32bpp top-down DIB section holds
    /// the color and alpha, and an empty 1-bit mask leaves coverage to the alpha
    /// channel.</summary>
    static unsafe nint FromPixels(byte[] pixels, int width, int height)
    {
        // Win2D is premultiplied; the DIB section is taken as straight alpha, so
        // translucent pixels are un-premultiplied first.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte a = pixels[i + 3];
            // Premultiplied colour is scaled back up by 255/a, e.g. a = 128 with blue 64 gives 64
            // * 255 / 128 = 127; Min keeps rounded-up values within a byte.
            if (a is > 0 and < 0xFF)
            {
                pixels[i] = (byte)System.Math.Min(0xFF, pixels[i] * 0xFF / a);
                pixels[i + 1] = (byte)System.Math.Min(0xFF, pixels[i + 1] * 0xFF / a);
                pixels[i + 2] = (byte)System.Math.Min(0xFF, pixels[i + 2] * 0xFF / a);
            }
        }
        var info = new ShellNative.BitmapInfoHeader
        {
            biSize = (uint)sizeof(ShellNative.BitmapInfoHeader),
            biWidth = width,
            biHeight = -height, // top-down
            biPlanes = 1,
            biBitCount = 32,
        };
        nint color = ShellNative.CreateDIBSection(0, &info, 0, out void* bits, 0, 0);
        if (color == 0) return 0;
        new System.Span<byte>(pixels).CopyTo(new System.Span<byte>(bits, width * height * 4));

        nint mask = ShellNative.CreateBitmap(width, height, 1, 1, null); // all clear — coverage is alpha
        var iconInfo = new ShellNative.IconInfo { fIcon = 1, hbmMask = mask, hbmColor = color };
        nint icon = ShellNative.CreateIconIndirect(&iconInfo);
        ShellNative.DeleteObject(color);
        ShellNative.DeleteObject(mask);
        return icon;
    }
}

/*
 * Restores a saved window rectangle. SavedFrame writes it as JSON and reads it back, rejecting
 * incomplete data or empty sizes. Fit picks the display area showing the largest usable part of
 * the rectangle, then shrinks it and moves it inside that area. Centered and Cascade place new
 * windows within an area, and Overlap supplies the intersection this relies on.
 */
using System.Text.Json.Nodes;

namespace Ralvotor.Core.Shell;

public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    public PixelRect Overlap(PixelRect other)
    {
        var left = Math.Max(X, other.X);
        var top = Math.Max(Y, other.Y);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);
        // Edges that only touch, or no contact at all, return the all-zero default rectangle;
        // (0,0,100,100) with (50,50,100,100) gives 50,50 50×50.
        if (right <= left || bottom <= top) return default;
        return new PixelRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Invariant culture keeps the numbers free of locale-specific digits or separators.
    /// </summary>
    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{X},{Y} {Width}×{Height}");
}

public sealed record SavedFrame(PixelRect Bounds, bool Maximized)
{
    public const string SettingKey = "windowFrame";

    public JsonObject ToJson() => new()
    {
        ["x"] = Bounds.X,
        ["y"] = Bounds.Y,
        ["width"] = Bounds.Width,
        ["height"] = Bounds.Height,
        ["maximized"] = Maximized
    };

    /// <summary>
    /// Returns null for a non-object, for any missing, non-numeric or non-finite coordinate, or for
    /// a width or height not above zero. Values are rounded to the nearest integer, and a missing
    /// or non-boolean maximized flag reads as false.
    /// </summary>
    public static SavedFrame? From(JsonNode? node)
    {
        if (node is not JsonObject value) return null;
        int? Read(string key)
        {
            if (value[key] is not JsonValue field
                || Number(field) is not { } number
                || !double.IsFinite(number)) return null;
            return (int)Math.Round(number);
        }
        if (Read("x") is not { } x || Read("y") is not { } y
            || Read("width") is not { } width || Read("height") is not { } height
            || width <= 0 || height <= 0) return null;

        bool maximized = value["maximized"] is JsonValue field
            && field.TryGetValue<bool>(out var flag)
            && flag;
        return new SavedFrame(new PixelRect(x, y, width, height), maximized);
    }

    internal static double? Number(JsonValue value)
    {
        if (value.TryGetValue<double>(out var number)) return number;
        if (value.TryGetValue<int>(out var small)) return small;
        if (value.TryGetValue<long>(out var large)) return large;
        return null;
    }
}

public static class WindowFrame
{
    public const int MinimumVisibleWidth = 160;
    public const int MinimumVisibleHeight = 40;

    public static PixelRect? Fit(
        PixelRect saved, IReadOnlyList<PixelRect> areas, double scale = 1)
    {
        PixelRect? best = null;
        long bestArea = 0;
        foreach (var area in areas)
        {
            var visible = saved.Overlap(area);
            var shared = (long)visible.Width * visible.Height;
            // Minimums scale with the display factor, so at scale 1.5 an area must show at least
            // 240×60. The strict greater-than keeps the earlier area on ties.
            if (visible.Width >= MinimumVisibleWidth * scale
                && visible.Height >= MinimumVisibleHeight * scale
                && shared > bestArea)
            {
                best = area;
                bestArea = shared;
            }
        }
        if (best is not { } home) return null;

        var width = Math.Min(saved.Width, home.Width);
        var height = Math.Min(saved.Height, home.Height);
        // Width is already at most home.Width, so the clamp range is valid: saved
        // (1700,100,400,300) on a 1920-wide area at x 0 moves to x 1520.
        var x = Math.Clamp(saved.X, home.X, home.Right - width);
        var y = Math.Clamp(saved.Y, home.Y, home.Bottom - height);
        return new PixelRect(x, y, width, height);
    }

    public static PixelRect Centered(PixelRect area, int width, int height)
    {
        width = Math.Min(width, area.Width);
        height = Math.Min(height, area.Height);
        return new PixelRect(
            area.X + (area.Width - width) / 2,
            area.Y + (area.Height - height) / 2,
            width, height);
    }

    public static PixelRect Cascade(PixelRect from, PixelRect area, int step)
    {
        var width = Math.Min(from.Width, area.Width);
        var height = Math.Min(from.Height, area.Height);
        var x = from.X + step;
        var y = from.Y + step;
        // Only overflow past the right or bottom edge is checked, and in that case the window
        // restarts at the area's top-left corner.
        if (x + width > area.Right || y + height > area.Bottom)
        {
            x = area.X;
            y = area.Y;
        }
        return new PixelRect(x, y, width, height);
    }
}

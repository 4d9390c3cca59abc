/*
 * Measures display width in columns by walking text elements. Each element counts as two columns
 * when its first code point falls in the listed ranges, and as one otherwise. TrimHead uses the
 * same widths to keep the end of a string that fits, marked by a leading ellipsis.
 */
using System.Globalization;
using System.Text;

namespace Ralvotor.Core.Shell;

public static class TextColumns
{
    public static int Width(string text)
    {
        var columns = 0;
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext()) columns += ElementWidth(elements.GetTextElement());
        return columns;
    }

    /// <summary>
    /// Only the first code point decides, and an empty element or one starting with an unpaired
    /// surrogate counts as one column.
    /// </summary>
    public static int ElementWidth(string element)
    {
        if (element.Length > 0
            && Rune.TryGetRuneAt(element, 0, out var rune)
            && IsWide(rune.Value))
            return 2;
        return 1;
    }

    public static string TrimHead(string text, int columns)
    {
        if (columns <= 0) return "";
        if (Width(text) <= columns) return text;

        var elements = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) elements.Add(enumerator.GetTextElement());

        var kept = new StringBuilder();
        // Starts at 1 to reserve the ellipsis column: "abcdef" in 4 columns keeps f, e and d and
        // returns "…def".
        var used = 1;
        for (var i = elements.Count - 1; i >= 0; i--)
        {
            var width = ElementWidth(elements[i]);
            // Stops at the first element that does not fit, even if earlier, narrower ones would
            // fit.
            if (used + width > columns) break;
            kept.Insert(0, elements[i]);
            used += width;
        }
        return "…" + kept;
    }

    private static bool IsWide(int code) =>
        (code is >= 0x1100 and <= 0x115F)
        || (code is >= 0x2E80 and <= 0x303E)
        || (code is >= 0x3041 and <= 0x33FF)
        || (code is >= 0x3400 and <= 0x4DBF)
        || (code is >= 0x4E00 and <= 0x9FFF)
        || (code is >= 0xA000 and <= 0xA4CF)
        || (code is >= 0xAC00 and <= 0xD7A3)
        || (code is >= 0xF900 and <= 0xFAFF)
        || (code is >= 0xFE30 and <= 0xFE4F)
        || (code is >= 0xFF00 and <= 0xFF60)
        || (code is >= 0xFFE0 and <= 0xFFE6)
        || (code is >= 0x1F300 and <= 0x1F64F)
        || (code is >= 0x1F900 and <= 0x1FAFF)
        || (code is >= 0x20000 and <= 0x3FFFD);
}

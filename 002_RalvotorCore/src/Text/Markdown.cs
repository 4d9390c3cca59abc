using System.Text.RegularExpressions;

namespace Ralvotor.Core.Text;

/// <summary>
/// Contract: messages can contain common Markdown (CommonMark-style); headings/lists/quotes/rules
/// and **bold**, _italic_/*italic*, `code`.
/// </summary>
public static partial class Markdown
{
    /// <summary>
    /// Split a reply into parts: prose lines with their block styling, and fenced code as its own part. <br/>
    /// <paramref name="line"/> is how each source line becomes styled — defaults to parsing it, but a live <br/>
    /// reader can pass one that reuses the styling it already computed instead of doing that again.
    /// </summary>
    public static IReadOnlyList<ReplyPart> Parts(string text, Func<string, StyledLine>? line = null)
    {
        // With no styler given, each line is parsed fresh; ReplyLayout passes one that reuses
        // earlier results.
        line ??= Line;
        var parts = new List<ReplyPart>();
        var prose = new List<string>();
        void FlushProse()
        {
            // Blank lines at either edge of a prose run are dropped; a run of only blank lines
            // adds no part at all.
            var first = prose.FindIndex(each => !IsBlank(each));
            if (first >= 0)
            {
                var last = prose.FindLastIndex(each => !IsBlank(each));
                parts.Add(new ProsePart([.. prose.Skip(first).Take(last - first + 1).Select(line)], false));
            }
            prose.Clear();
        }
        List<string>? code = null;
        var fence = "";
        foreach (var lineText in text.Split('\n'))
        {
            // A trailing '\r' is stripped so CRLF text still matches fences and blank checks.
            var content = lineText.EndsWith('\r') ? lineText[..^1] : lineText;
            // Only spaces are trimmed for fence detection, so a tab-indented fence stays prose.
            var trimmed = content.TrimStart(' ');
            if (code is not null)
            {
                // Only a line starting with the opening fence's three characters closes it, so a
                // "~~~" inside a "```" block stays code; "````" does not close because the extra
                // backtick is not blank.
                if (trimmed.StartsWith(fence, StringComparison.Ordinal) && IsBlank(trimmed[fence.Length..]))
                {
                    parts.Add(new CodePart(string.Join('\n', code)));
                    code = null;
                }
                else code.Add(content);
            }
            else if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
            {
                FlushProse();
                // Only the three fence characters are kept; any language tag after them is
                // dropped.
                fence = trimmed[..3];
                code = new List<string>();
            }
            else prose.Add(content);
        }
        // An unclosed fence at the end still becomes a code part, so code shows while the reply is
        // still arriving.
        if (code is not null) parts.Add(new CodePart(string.Join('\n', code)));
        FlushProse();
        return parts;
    }

    /// <summary>One prose line with its block-level styling — styled as it's read so the stream colours as it grows.</summary>
    public static StyledLine Line(string source)
    {
        // Spaces and tabs both count as indent; only bullet and numbered lines keep it as a
        // visible prefix.
        var indent = 0;
        while (indent < source.Length && source[indent] is ' ' or '\t') indent++;
        var prefix = source[..indent];
        var raw = source[indent..];
        List<StyledSpan> spans;
        if (Heading().Match(raw) is { Success: true } heading)
            spans = InlineMarkdown.Parse(heading.Groups[1].Value, Ink.Default, Emphasis.Semibold);
        else if (Rule().IsMatch(raw)) spans = [new StyledSpan(new string('─', 24), Ink.Dim)];
        else if (Quote().Match(raw) is { Success: true } quote)
            spans = [new StyledSpan("▏ ", Ink.Dim), .. InlineMarkdown.Parse(quote.Groups[1].Value, Ink.Dim)];
        else if (Bullet().Match(raw) is { Success: true } bullet)
            spans = [new StyledSpan(prefix + "• ", Ink.Dim), .. InlineMarkdown.Parse(bullet.Groups[2].Value, Ink.Default)];
        else if (Numbered().Match(raw) is { Success: true } number)
            spans = [new StyledSpan(prefix + number.Groups[1].Value + " ", Ink.Dim), .. InlineMarkdown.Parse(number.Groups[2].Value, Ink.Default)];
        else spans = InlineMarkdown.Parse(source, Ink.Default);
        // Empty spans are dropped and neighbours with the same style are joined into one.
        var merged = new List<StyledSpan>();
        foreach (var span in spans) Spans.Add(merged, span);
        return new StyledLine(source, merged);
    }

    /// <summary>
    /// "#x" without a space is not a heading; a closing run of '#'s after a space, and trailing spaces, are stripped
    /// from the title, so "# C#" keeps its '#'.
    /// </summary>
    [GeneratedRegex(@"^#{1,6}\s+(.*?)\s*(?:(?<=\s)#+)?\s*$")] private static partial Regex Heading();
    [GeneratedRegex(@"^(?:-{3,}|\*{3,}|_{3,})\s*$")] private static partial Regex Rule();
    [GeneratedRegex(@"^>\s?(.*)$")] private static partial Regex Quote();
    [GeneratedRegex(@"^([-*+])\s+(.*)$")] private static partial Regex Bullet();
    /// <summary>
    /// The marker is kept as written, "3." or "3)".
    /// </summary>
    [GeneratedRegex(@"^(\d+[.)])\s+(.*)$")] private static partial Regex Numbered();

    /// <summary>
    /// Prose pages of roughly <paramref name="size"/> lines, cut between paragraphs. Code <br/>
    /// stays whole.
    /// </summary>
    public static IReadOnlyList<ReplyPart> Pieces(IReadOnlyList<ReplyPart> parts, int size)
    {
        var pieces = new List<ReplyPart>();
        foreach (var part in parts)
        {
            // Code parts and prose of at most size lines pass through unsplit.
            if (part is not ProsePart prose || prose.Lines.Count <= size) { pieces.Add(part); continue; }
            var start = 0;
            for (var i = 1; i < prose.Lines.Count; i++)
            {
                var length = i - start;
                // && binds before ||: cut before a blank line once size lines are reached, or at 2
                // × size regardless. With size 40 and 100 lines with no blank line, pieces are 80
                // and 20 lines.
                if (length >= size && IsBlank(prose.Lines[i].Source) || length >= size * 2)
                {
                    // The flag is true for every piece after the first of the same prose part.
                    pieces.Add(new ProsePart([.. prose.Lines.Skip(start).Take(length)], start > 0));
                    start = i;
                }
            }
            pieces.Add(new ProsePart([.. prose.Lines.Skip(start)], start > 0));
        }
        return pieces;
    }

    public static IReadOnlyList<StyledSpan> Inline(string text) => InlineMarkdown.Parse(text, Ink.Default);

    /// <summary>
    /// An empty string counts as blank.
    /// </summary>
    private static bool IsBlank(string text) => text.All(char.IsWhiteSpace);
}

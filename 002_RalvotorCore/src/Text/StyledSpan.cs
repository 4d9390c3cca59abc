namespace Ralvotor.Core.Text;

/// <summary>
/// One run of text with character attributes — the streaming Markdown renderer's unit.
/// </summary>
public sealed record StyledSpan(string Text, Ink Ink = Ink.Default, Emphasis Emphasis = Emphasis.None, string? Link = null);

/// <summary>A finished reply line, styled for display.</summary>
public sealed class StyledLine
{
    public StyledLine(string source, IReadOnlyList<StyledSpan> spans) { Source = source; Spans = spans; }
    /// <summary>The raw line as the reply holds it, kept so live display can tell which lines changed and re-style only those.</summary>
    public string Source { get; }
    public IReadOnlyList<StyledSpan> Spans { get; }

    /// <summary>The text with the styling dropped.</summary>
    public string Plain => string.Concat(Spans.Select(span => span.Text));
    public override string ToString() => Plain;
}

/// <summary>
/// Keeps span lists compact by merging runs that look the same.
/// </summary>
internal static class Spans
{
    public static void Add(List<StyledSpan> list, StyledSpan span)
    {
        // Empty text is never stored.
        if (span.Text.Length == 0) return;
        if (list.Count > 0)
        {
            var last = list[^1];
            // Same ink, emphasis and link means the runs render alike, so "a" then "b" become one
            // "ab".
            if (last.Ink == span.Ink && last.Emphasis == span.Emphasis && last.Link == span.Link)
            {
                // Records are immutable, so the last entry is replaced with a joined copy.
                list[^1] = last with { Text = last.Text + span.Text };
                return;
            }
        }
        list.Add(span);
    }
}

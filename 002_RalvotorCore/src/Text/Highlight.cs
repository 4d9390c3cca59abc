using System.Buffers;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralvotor.Core.Text;

/// <summary>
/// Renders text containing code with simple syntax colouring applied.
/// </summary>
public static partial class Highlight
{
    /// <summary>
    /// The characters counted as code symbols by <see cref="LooksLikeCode"/>.
    /// </summary>
    private const string CodeSymbols = "{}()[];=<>:\"'/_.$";

    /// <summary>
    /// The share of symbols against letters from which a line is taken as code.
    /// </summary>
    private const double Density = 0.12;

    private sealed record Rule(Regex Pattern, Ink Ink, int Group = 0);

    private static readonly Rule[] ShellRules =
    [
        new(Number(), Ink.Purple),
        new(CommandWord(), Ink.Blue, 2),
        new(Flag(), Ink.Orange),
        new(Operator(), Ink.Purple),
        new(Variable(), Ink.Cyan),
        new(ShellString(), Ink.Green),
        new(ShellComment(), Ink.Faint),
    ];

    private static readonly Rule[] CodeRules =
    [
        new(Number(), Ink.Purple),
        new(Keyword(), Ink.Purple),
        new(Call(), Ink.Blue),
        new(CodeString(), Ink.Green),
        new(CodeComment(), Ink.Faint),
    ];

    public static IReadOnlyList<StyledLine> Lines(string source, Ink baseInk = Ink.Dim)
        => [.. source.Split('\n').Select(line => Line(line, baseInk))];

    /// <summary>One line, coloured when it is a shell command (starting with `$ `) or looks like code.</summary>
    public static StyledLine Line(string line, Ink baseInk = Ink.Dim)
    {
        // A trailing carriage return is dropped from the coloured text but kept in the raw line,
        // so CRLF input still colours by the visible characters.
        string visible = line.EndsWith('\r') ? line[..^1] : line;
        var shell = visible.StartsWith("$ ", StringComparison.Ordinal);
        Ink baseline = shell ? Ink.Fg : baseInk;
        // Plain lines and empty lines give a single span or none, skipping the rules entirely.
        if (!shell && !LooksLikeCode(visible)) return new(line, visible.Length == 0 ? [] : [new StyledSpan(visible, baseline)]);

        // Everything starts as the code ink, so unmatched text is unchanged.
        Ink[] inks = new Ink[visible.Length];
        Array.Fill(inks, baseline);
        // Rules apply in order and later ones overwrite earlier inks, so a number inside a string
        // or comment ends up green or faint.
        foreach (Rule rule in shell ? ShellRules : CodeRules)
            foreach (Match match in rule.Pattern.Matches(visible))
            {
                // CommandWord colours only group 2, leaving the separator before the word in the
                // base ink.
                Group piece = match.Groups[rule.Group];
                // Optional groups that did not take part, and empty matches, are skipped so that
                // Array.Fill is never given a failed group's position.
                if (piece.Success && piece.Length != 0)
                    Array.Fill(inks, rule.Ink, piece.Index, piece.Length);
            }
        return new(line, Join(visible, inks));
    }

    /// <summary>A diff colours whole lines: an added line, a removed line, and the common ones faint.</summary>
    public static IReadOnlyList<StyledLine> Diff(string text)
        => [.. text.Split('\n').Select(line =>
        {
            string visible = line.EndsWith('\r') ? line[..^1] : line;
            // A line that is only "+" or "-" still takes the added or removed colour.
            Ink baseline = visible.StartsWith('+') ? Ink.Green
                : visible.StartsWith('-') ? Ink.Red : Ink.Faint;
            return new StyledLine(line, visible.Length == 0 ? [] : [new StyledSpan(visible, baseline)]);
        })];

    /// <summary>
    /// Whether a line looks like code: at least two code symbols, and enough of
    /// them against its letters. Counts by text element, in whatever script the
    /// text is written in.
    /// </summary>
    public static bool LooksLikeCode(string line)
    {
        var symbols = 0;
        var words = 0;
        var elements = System.Globalization.StringInfo.GetTextElementEnumerator(line);
        while (elements.MoveNext())
        {
            string element = (string)elements.Current;
            // Only single-unit elements count as symbols, so a symbol followed by a combining mark
            // does not.
            if (element.Length == 1 && CodeSymbols.Contains(element[0], StringComparison.Ordinal))
                symbols++;
            else if (Rune.DecodeFromUtf16(element.AsSpan(), out Rune rune, out _) == OperationStatus.Done
                     && Rune.IsLetter(rune))
                words++;
        }
        // Two symbols are always needed; past that the share applies, for example 50 letters need
        // at least 6 symbols, since 50 × 0.12 is 6.
        return symbols >= 2 && symbols >= Math.Max(words, 1) * Density;
    }

    private static List<StyledSpan> Join(string text, Ink[] inks)
    {
        List<StyledSpan> spans = [];
        var start = 0;
        // Starting at 1 and stopping at the length closes the last span; an empty text gives no
        // spans.
        for (var index = 1; index <= text.Length; index++)
            if (index >= text.Length || inks[index] != inks[start] && !char.IsLowSurrogate(text[index]))
            {
                spans.Add(new(text[start..index], inks[start]));
                start = index;
            }
        return spans;
    }

    [GeneratedRegex(@"\b\d+(\.\d+)?\b")] private static partial Regex Number();
    [GeneratedRegex(@"(^\$ |&&\s*|\|\|\s*|\|\s*|;\s*|\(\s*|\bsudo\s+|\bthen\s+|\bdo\s+)([A-Za-z0-9_./+-]+)")] private static partial Regex CommandWord();
    [GeneratedRegex(@"(?<=\s)--?[A-Za-z][\w-]*")] private static partial Regex Flag();
    [GeneratedRegex(@"&&|\|\||[|;]|2>&1|>>?|<")] private static partial Regex Operator();
    [GeneratedRegex(@"\$\{?[A-Za-z_][A-Za-z0-9_]*\}?")] private static partial Regex Variable();
    [GeneratedRegex(@"""(?:[^""\\]|\\.)*""|'[^']*'")] private static partial Regex ShellString();
    [GeneratedRegex(@"(?<=\s)#.*$")] private static partial Regex ShellComment();
    [GeneratedRegex(@"\b(import|from|export|default|def|class|function|func|return|if|elif|else|for|while|in|of|try|catch|except|finally|with|as|const|let|var|async|await|new|true|false|null|nil|None|True|False|self|this|struct|enum|static|public|private)\b")] private static partial Regex Keyword();
    [GeneratedRegex(@"\b[A-Za-z_][A-Za-z0-9_]*(?=\()")] private static partial Regex Call();
    [GeneratedRegex("\"(?:[^\"\\\\]|\\\\.)*\"|'(?:[^'\\\\]|\\\\.)*'|`[^`]*`")] private static partial Regex CodeString();
    [GeneratedRegex(@"(^|\s)(#|//).*$")] private static partial Regex CodeComment();
}

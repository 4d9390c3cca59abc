/*
 * Tests the text layer that turns replies into styled lines. Markdown splits a reply into prose
 * and code parts and styles inline spans. Highlight colours shell commands, code and diffs, and
 * TranscriptText and QuestionTabbing format times, names and the focus of choices. Each test works
 * on literal input and compares the plain text, emphasis or ink of the spans that come out.
 */
using Ralvotor.Core.Text;

namespace Ralvotor.Core.Tests;

public class MarkdownTests
{
    /// <summary>
    /// Only expects exactly one span with this exact text, so the test fails if the text is split
    /// across spans or appears twice.
    /// </summary>
    private static StyledSpan Only(string source, string text) => Markdown.Line(source).Spans.Single(span => span.Text == text);

    [Fact]
    public void AReplyBecomesStyledProseAndCode()
    {
        // The heading loses its # and turns semibold, the list dash becomes a bullet, and the
        // inline markers vanish from the plain text. The fence language stays out of the code
        // text, and the closing fence starts a third part for after.
        IReadOnlyList<ReplyPart> parts = Markdown.Parts("# Title\n\n- **bold** and `code`\n\n```js\nlet a = 1;\n```\nafter");

        ProsePart prose = Assert.IsType<ProsePart>(parts[0]);
        Assert.Equal(["Title", "", "• bold and code"], prose.Lines.Select(line => line.Plain));
        Assert.Equal(Emphasis.Semibold, prose.Lines[0].Spans[0].Emphasis);
        Assert.Equal("let a = 1;", Assert.IsType<CodePart>(parts[1]).Text);
        Assert.Equal("after", Assert.IsType<ProsePart>(parts[2]).Lines.Single().Plain);
    }

    [Fact]
    public void BlockRulesQuotesAndNumbersKeepTheirMarkers()
    {
        // A quote is expected to get a bar and *** a rule of 24 line characters. A numbered item
        // keeps its indent and marker, and #x, which has no space, stays plain text.
        Assert.Equal("▏ quoted", Markdown.Line("> quoted").Plain);
        Assert.Equal(new string('─', 24), Markdown.Line("***").Plain);
        Assert.Equal("  3) third", Markdown.Line("  3) third").Plain);
        Assert.Equal("#x", Markdown.Line("#x").Plain);
    }

    [Fact]
    public void AnUnclosedFenceIsStillCodeAndAnotherFenceDoesNotCloseIt()
    {
        // The ~~~ does not close a backtick fence, so the code runs to the end of the input as a
        // single part.
        IReadOnlyList<ReplyPart> parts = Markdown.Parts("```\na\n~~~\nb");
        Assert.Equal("a\n~~~\nb", Assert.IsType<CodePart>(Assert.Single(parts)).Text);
    }

    [Fact]
    public void InlineEmphasisFollowsCommonMark()
    {
        // A lone star inside ** stays as text, and an underscore between letters and digits is not
        // emphasis. Code spans keep their stars literal, entities are decoded, and a backslash
        // escapes a star.
        Assert.Equal(Emphasis.Bold, Only("**a*b**", "a*b").Emphasis);
        Assert.Equal(Emphasis.Italic, Only("_it_ x", "it").Emphasis);
        Assert.Equal("per_45_degree", Markdown.Line("per_45_degree").Plain);
        Assert.Equal(Emphasis.Strike, Only("~~gone~~", "gone").Emphasis);
        Assert.Equal(Emphasis.Code, Only("`x*y*`", "x*y*").Emphasis);
        Assert.Equal("&<", Markdown.Line("&amp;&lt;").Plain);
        Assert.Equal("*", Markdown.Line(@"\*").Plain);
    }

    [Fact]
    public void LinksKeepTheirAddress()
    {
        // A link's text becomes one span carrying its target, and an angle-bracket autolink also
        // yields one span with a target.
        StyledSpan link = Only("see [the docs](https://example.com/a) now", "the docs");
        Assert.Equal("https://example.com/a", link.Link);
        Assert.Equal("https://example.com/b", Markdown.Line("<https://example.com/b>").Spans.Single(span => span.Link is not null).Link);
    }

    [Fact]
    public void LongProseIsCutIntoPiecesBetweenParagraphs()
    {
        string text = string.Join('\n', Enumerable.Range(0, 100).Select(i => "line " + i));
        // Without any blank line, 100 lines with a size of 40 are expected to come out as pieces
        // of 80 and 20 lines.
        IReadOnlyList<ReplyPart> pieces = Markdown.Pieces(Markdown.Parts(text), 40);
        Assert.Equal([80, 20], pieces.Cast<ProsePart>().Select(piece => piece.Lines.Count));

        string paragraphs = string.Join('\n', Enumerable.Range(0, 60).Select(i => i == 45 ? "" : "line " + i));
        // With a blank line at index 45, the first piece is expected to end there with 45 lines.
        Assert.Equal(45, ((ProsePart)Markdown.Pieces(Markdown.Parts(paragraphs), 40)[0]).Lines.Count);
    }

    [Fact]
    public void AGrowingReplyReusesTheLinesAlreadyStyled()
    {
        ReplyLayout layout = new();
        // The layout keeps the lines styled by its previous call, so an unchanged first line is
        // expected to come back as the same object when the reply grows.
        StyledLine first = ((ProsePart)layout.Parts("one **two**")[0]).Lines[0];
        IReadOnlyList<ReplyPart> grown = layout.Parts("one **two**\nthree");
        Assert.Same(first, ((ProsePart)grown[0]).Lines[0]);
    }
}

public class HighlightTests
{
    /// <summary>
    /// Takes the first span that contains the text, so the order of spans decides the result if the
    /// text appears more than once.
    /// </summary>
    private static Ink InkOf(StyledLine line, string text) => line.Spans.First(span => span.Text.Contains(text)).Ink;

    [Fact]
    public void ShellCommandsAreColouredByPart()
    {
        // After the prompt, command words at the start and after the pipe are expected to be blue,
        // the flag orange, the quoted string green, the variable cyan and the trailing comment
        // faint.
        StyledLine line = Highlight.Line("$ git log --oneline | grep \"fix\" $HOME # done");
        Assert.Equal(Ink.Blue, InkOf(line, "git"));
        Assert.Equal(Ink.Orange, InkOf(line, "--oneline"));
        Assert.Equal(Ink.Blue, InkOf(line, "grep"));
        Assert.Equal(Ink.Green, InkOf(line, "\"fix\""));
        Assert.Equal(Ink.Cyan, InkOf(line, "$HOME"));
        Assert.Equal(Ink.Faint, InkOf(line, "# done"));
    }

    [Fact]
    public void CodeIsColouredAndProseIsLeftPlain()
    {
        StyledLine code = Highlight.Line("return call(\"x\", 42); // why");
        Assert.Equal(Ink.Purple, InkOf(code, "return"));
        Assert.Equal(Ink.Blue, InkOf(code, "call"));
        Assert.Equal(Ink.Green, InkOf(code, "\"x\""));
        Assert.Equal(Ink.Faint, InkOf(code, "// why"));
        // A line of ordinary words is expected to come back as one dim span.
        Assert.Equal(Ink.Dim, Assert.Single(Highlight.Line("just words here, nothing else").Spans).Ink);
    }

    [Fact]
    public void CodeNeedsEnoughSymbolsForItsLetters()
    {
        // Symbols are weighed against letters: a.b is not code, while f(x) is. After 50 letters,
        // five symbols fall short and six are enough.
        Assert.False(Highlight.LooksLikeCode("a.b"));
        Assert.True(Highlight.LooksLikeCode("f(x)"));
        Assert.False(Highlight.LooksLikeCode(new string('a', 50) + "(.)(."));
        Assert.True(Highlight.LooksLikeCode(new string('a', 50) + "(.)(.)"));
    }

    [Fact]
    public void ADiffColoursAddedAndRemovedLines()
    {
        // Lines starting with + are expected to be green, with - red and with a space faint. The
        // trailing newline leaves a fourth line with no spans.
        IReadOnlyList<StyledLine> lines = Highlight.Diff("+new\n-old\n same\n");
        Assert.Equal([Ink.Green, Ink.Red, Ink.Faint], lines.Take(3).Select(line => line.Spans.Single().Ink));
        Assert.Empty(lines[3].Spans);
    }
}

public class TranscriptTextTests
{
    [Fact]
    public void TimesAndCountdownsRead()
    {
        // Worked cases: 125.9 seconds drops its fraction and reads 2m 5s, and a negative span
        // reads 0s.
        Assert.Equal("2m 5s", TranscriptText.Elapsed(TimeSpan.FromSeconds(125.9)));
        Assert.Equal("0s", TranscriptText.Elapsed(TimeSpan.FromSeconds(-3)));
        DateTimeOffset now = DateTimeOffset.UnixEpoch;
        // 0.2 seconds left rounds up to 1s, and a countdown already past its end reads 0s.
        Assert.Equal(" · cancels itself in 1s", TranscriptText.Countdown(now.AddSeconds(0.2), now));
        Assert.Equal(" · cancels itself in 0s", TranscriptText.Countdown(now.AddSeconds(-5), now));
    }

    [Fact]
    public void ImageLinksAndSoundsAreNamed()
    {
        // A single image keeps the bare name, and index 1 of 3 reads Image 2.
        Assert.Equal("Image", TranscriptText.ImageLink("Image", 0, 1));
        Assert.Equal("Image 2", TranscriptText.ImageLink("Image", 1, 3));
        // The extension is expected to match regardless of case.
        Assert.True(TranscriptText.IsAudio("a/B.MP3"));
        Assert.False(TranscriptText.IsAudio("a/b.png"));
    }

    [Fact]
    public void TabbingThroughChoicesStopsAtEitherEnd()
    {
        // With no focus, Next goes to the first choice moving forward and the last moving
        // backward. Past either end, and with zero choices, it returns null.
        Assert.Equal(0, QuestionTabbing.Next(3, null, false));
        Assert.Equal(2, QuestionTabbing.Next(3, null, true));
        Assert.Null(QuestionTabbing.Next(3, 2, false));
        Assert.Null(QuestionTabbing.Next(3, 0, true));
        Assert.Null(QuestionTabbing.Next(0, null, false));
    }
}

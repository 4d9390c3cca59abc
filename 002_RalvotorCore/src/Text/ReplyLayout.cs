namespace Ralvotor.Core.Text;

/// <summary>Reply pieces made while the text grows: each line's styling is kept from the last pass, <br/> so only lines that changed are styled again.</summary>
public sealed class ReplyLayout
{
    private readonly int pieceLines;
    /// <summary>
    /// Keyed by raw line text, so identical lines share one StyledLine.
    /// </summary>
    private Dictionary<string, StyledLine> known = new();
    public ReplyLayout(int pieceLines = 40) => this.pieceLines = pieceLines;
    public IReadOnlyList<ReplyPart> Parts(string text)
    {
        // Each pass builds a fresh map that replaces known, so lines no longer in the reply stop
        // being held.
        var next = new Dictionary<string, StyledLine>();
        var parts = Markdown.Parts(text, source =>
        {
            if (!next.TryGetValue(source, out var styled) && !known.TryGetValue(source, out styled)) styled = Markdown.Line(source);
            return next[source] = styled;
        });
        known = next;
        return Markdown.Pieces(parts, pieceLines);
    }
}

using System.Collections.Generic;

namespace Ralvotor.Core.Text;

/// <summary>One piece of a finished reply: running text, or the lines of a fenced block.</summary>
public abstract record ReplyPart;

/// <summary>
/// Running text, at a full block's width. <paramref name="Continues"/> is what keeps a block
/// built across several messages in one indent — an answer overtaking the dots mid-fence.
/// </summary>
public sealed record ProsePart(
    IReadOnlyList<StyledLine> Lines,
    bool Continues = false) : ReplyPart;

/// <summary>
/// Fenced code: verbatim, at an indent of its own, never filled to width — a diagram only holds its
/// shape if its breaks are its own.
/// </summary>
public sealed record CodePart(string Text) : ReplyPart;

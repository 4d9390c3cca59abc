namespace Ralvotor.Core.Text;

/// <summary>How a run of text is emphasized; these combine.</summary>
[Flags]
public enum Emphasis
{
    /// <summary>
    /// Zero means no emphasis, so test other flags with HasFlag, never by equality.
    /// </summary>
    None = 0,
    Bold = 1,
    Semibold = 2,
    Italic = 4,
    Strike = 8,
    /// <summary>
    /// Each value is its own bit, so any set combines with bitwise or.
    /// </summary>
    Code = 16,
}

/// <summary>Which colour a run of text is drawn in.</summary>
public enum Ink { Default, Fg, Dim, Faint, Blue, Green, Orange, Purple, Cyan, Red }

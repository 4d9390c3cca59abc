namespace Ralvotor.Core.Tour;

/// <summary>How much of a demonstration's text to show at <c>elapsed</c> seconds,
/// and whether its cursor is currently on.</summary>
public static class Typing
{
    /// <summary>Seconds per character.</summary>
    private const double TypingSpeed = 0.07;

    /// <summary>How many characters of <c>count</c> to show, or all of them when
    /// <c>reduced</c> since there is then nothing to type out.</summary>
    public static int Typed(double elapsed, int count, bool reduced) =>
        reduced ? count : Math.Clamp((int)(elapsed / TypingSpeed), 0, count);

    /// <summary>Whether the cursor after what has been typed so far is lit, half a
    /// second on and as long off, or always when <c>reduced</c> since a
    /// blinking cursor is movement too.</summary>
    public static bool CursorOn(double elapsed, bool reduced)
    {
        const double rate = 2d;
        // At rate 2 the cursor toggles every half second. Negative elapsed counts as zero, so it
        // starts lit.
        return reduced || (int)(Math.Max(0, elapsed) * rate) % 2 == 0;
    }
}

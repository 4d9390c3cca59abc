namespace Ralvotor.Core.Tour;

/// <summary>What a page tells the guide to do with its face, judged from how long
/// someone has been on the page and which page they are on.</summary>
public static class GuideScript
{
    /// <summary>How long the greeting holds before the face settles.</summary>
    public const double GreetingEnds = 2.7;

    /// <summary>What the face shows right now: the greeting on the welcome page, then
    /// thinking and happy around a page's demonstration. <c>reduced</c> keeps the
    /// face neutral everywhere.</summary>
    public static TourMood MoodAt(TourPage page, double seconds, bool greeting, bool reduced)
    {
        if (reduced) return TourMood.Neutral;
        if (page == TourPage.Welcome && greeting)
            return seconds < 1.0 ? TourMood.Idle
                : seconds < GreetingEnds ? TourMood.Happy
                : TourMood.Neutral;
        if (TourPages.DoneAt(page) is not { } done) return TourMood.Neutral;
        var phase = 0.5;
        // Thinking runs from 0.5 s until 0.3 s before the demonstration's end, then happy for 1.4
        // s. For Code (1.5) that is thinking 0.5–1.7 and happy until 3.1.
        var resolve = phase + done - 0.3;
        return seconds < phase ? TourMood.Neutral
            : seconds < resolve ? TourMood.Thinking
            : seconds < resolve + 1.4 ? TourMood.Happy : TourMood.Neutral;
    }
}

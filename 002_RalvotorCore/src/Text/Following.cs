namespace Ralvotor.Core.Text;

/// <summary>
/// The state of following audio: whether the view is pinned to the words that
/// are speaking, or has been let go.
/// </summary>
public sealed class Following
{
    /// <summary>
    /// How recently, in milliseconds, the reader must have acted for a scroll
    /// to count as theirs.
    /// </summary>
    public const long Window = 1000;

    /// <summary>
    /// How far short of the bottom a scroll may settle and still be following.
    /// </summary>
    public const double Slack = 40;

    /// <summary>
    /// How long, in milliseconds, a held press counts against following.
    /// </summary>
    public const long HoldLimit = 60000;

    private bool scrolling;
    private long? pressedAt;

    /// <summary>
    /// When the reader last acted. Starts far in the past, but not so far that
    /// subtracting it from a time overflows.
    /// </summary>
    private long readerAt = long.MinValue / 2;

    public bool IsFollowing { get; private set; } = true;

    public bool IsScrolling => scrolling;

    /// <summary>
    /// The times of the most recent chases for the bottom, within <see cref="ChaseWindow"/>.
    /// </summary>
    private readonly Queue<long> chases = new();
    public const int ChaseLimit = 20;
    public const long ChaseWindow = 1000;

    /// <summary>
    /// The reader did something; a scroll that arrives soon after counts as theirs.
    /// </summary>
    public void ReaderActed(long now) => readerAt = now;

    /// <summary>
    /// Something the reader pressed, told as it is happening.
    /// </summary>
    public void ReaderPressed(long now)
    {
        readerAt = now;
        pressedAt = now;
    }

    /// <summary>
    /// A press let go. True when there was a press and following is on with no
    /// scroll in flight.
    /// </summary>
    public bool ReaderReleased(long now)
    {
        // A release with no press before it changes nothing, not even the reader's last action
        // time.
        if (pressedAt is null) return false;
        pressedAt = null;
        readerAt = now;
        return IsFollowing && !scrolling;
    }

    /// <summary>
    /// One scroll event arrived.
    /// <para>
    /// Intermediate events only note whether the reader is acting. A settled
    /// event caused by the reader decides following from whether the view is
    /// within <see cref="Slack"/> of the bottom; any other leaves following as it is.
    /// </para>
    /// </summary>
    /// <returns>
    /// Whether following is on after a scroll that was not the reader's.
    /// </returns>
    public bool ViewChanged(bool intermediate, double offset, double scrollable, long now)
    {
        if (intermediate)
        {
            // Once set, the flag stays for the rest of the scroll, so a reader-started motion
            // still counts as theirs after the Window has passed.
            scrolling |= ReaderIsActing(now);
            return false;
        }

        // A scroll spans several events, so the verdict covers the motion between them.
        bool byReader = scrolling || ReaderIsActing(now);
        // Every settled event ends the scroll in flight, whoever caused it.
        scrolling = false;

        if (byReader)
        {
            // With scrollable 500 and Slack 40, an offset of 460 or more keeps following; 459 lets
            // go.
            IsFollowing = offset >= scrollable - Slack;
            return false;
        }

        return IsFollowing;
    }

    /// <summary>
    /// Whether the view may be moved to the end now.
    /// </summary>
    public bool MayGoToEnd(long now) => IsFollowing && !scrolling && !Holding(now);

    /// <summary>Following again, with nothing in flight.</summary>
    public void Follow()
    {
        // Resetting readerAt means the next scroll is not taken as the reader's, even if they
        // acted within the Window.
        readerAt = long.MinValue / 2;
        scrolling = false;
        pressedAt = null;
        IsFollowing = true;
    }

    /// <summary>
    /// Stops following, counting this as the reader acting.
    /// </summary>
    public void StopFollowing(long now)
    {
        readerAt = now;
        IsFollowing = false;
    }

    /// <summary>
    /// Stops following and returns whether it was on, for <see cref="Resume"/>.
    /// </summary>
    public bool Pause()
    {
        var was = IsFollowing;
        IsFollowing = false;
        return was;
    }

    public void Resume(bool was) => IsFollowing = was;

    /// <summary>
    /// Whether the view is at the end, judged from where its content ended the
    /// last time it was laid out, allowing half a unit for rounding.
    /// </summary>
    public static bool AtEnd(bool lastLaidOut, double lastBottom, double viewport, double offset)
        => lastLaidOut && lastBottom <= viewport + 0.5 && (lastBottom >= viewport - 0.5 || offset < 0.5);

    /// <summary>
    /// Whether another chase for the bottom is allowed now, keeping the time
    /// of each one that was: at most <see cref="ChaseLimit"/> within <see cref="ChaseWindow"/>.
    /// </summary>
    public bool MayChase(long now)
    {
        while (chases.Count > 0 && now - chases.Peek() >= ChaseWindow) chases.Dequeue();
        // With ChaseLimit 20 and ChaseWindow 1000, a 21st chase at time 999 after 20 from time 0
        // is refused; at 1000 the oldest ones expire and it is allowed.
        if (chases.Count >= ChaseLimit) return false;
        // Only allowed chases are recorded, so refusals do not extend the wait.
        chases.Enqueue(now);
        return true;
    }

    /// <summary>
    /// A press held longer than HoldLimit stops counting, so a release that never arrives does not
    /// block following for good.
    /// </summary>
    private bool Holding(long now) => pressedAt is { } at && now - at < HoldLimit;

    /// <summary>
    /// Subtracting readerAt's start value of long.MinValue / 2 from any non-negative time stays
    /// within range and far exceeds Window.
    /// </summary>
    private bool ReaderIsActing(long now) => Holding(now) || now - readerAt < Window;
}

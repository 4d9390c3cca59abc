namespace Ralvotor.Core.Shell;

/// <summary>
/// Whether to bring the window back to the front once a turn ends: not when something else has held <br/>
/// the foreground for a while since the turn began.
/// </summary>
public sealed class ForegroundKeeping
{
    public const long AwayAfterMilliseconds = 2000;
    public nint Window { get; private set; }

    private bool watching;
    private bool away;
    private long? otherSince;

    public bool IsWatching => watching;

    public void Begin(Front front, nint window)
    {
        // Watching starts only when Ralvotor is in front with a real window handle.
        watching = front == Front.Ralvotor && window != 0;
        away = false;
        otherSince = null;
        Window = watching ? window : 0;
    }

    public void Saw(Front front, nint window, long at)
    {
        if (!watching) return;
        // Any front but Other restarts the clock, so away needs Other held continuously for
        // AwayAfterMilliseconds.
        if (front != Front.Other) otherSince = null;
        switch (front)
        {
            // A Ralvotor sighting with handle 0 clears the clock but keeps the earlier window.
            case Front.Ralvotor when window != 0:
                away = false;
                Window = window;
                break;
            case Front.Other:
                otherSince ??= at;
                // Once set, away stays until Ralvotor is seen in front with a non-zero window.
                if (at - otherSince >= AwayAfterMilliseconds) away = true;
                break;
        }
    }

    /// <summary>The window to bring up when the turn ends, or 0 when nothing is owed.</summary>
    public nint End(Front front, nint window, long at)
    {
        if (!watching) return 0;
        // The final sighting counts before deciding, and watching stops so a second End returns 0.
        Saw(front, window, at);
        watching = false;
        // Returns the window only when not away and Ralvotor is not in front now.
        return !away && front is Front.Other or Front.Unknown ? Window : 0;
    }
}

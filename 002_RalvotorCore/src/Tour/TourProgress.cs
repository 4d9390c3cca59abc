namespace Ralvotor.Core.Tour;

/// <summary>
/// Where the reader is on the tour, kept in the settings so that it survives a restart.
/// </summary>
public sealed class TourProgress
{
    public const string Key = "tourStep";

    public TourProgress(bool fromStart = false)
    {
        // A stored step outside the tour, such as one saved when there were more pages, is pulled
        // back into range; a missing value reads as 0.
        Step = fromStart ? 0 : Math.Clamp((int)Settings.GetNumber(Key).GetValueOrDefault(), 0, TourPages.Count - 1);
        // Starting over overwrites the stored step, so a restart does not return to an old page.
        if (fromStart) Save();
    }

    /// <summary>0-based, for the view.</summary>
    public int Step { get; private set; }
    public bool IsLast => Step == TourPages.Count - 1;

    /// <summary>Returns true when there is nothing past the last page.</summary>
    public bool Next()
    {
        // Finishing resets the stored step to 0, so true here also means the next tour opens on
        // the first page.
        if (Step >= TourPages.Count - 1) { Finish(); return true; }
        Step++;
        Save();
        return false;
    }

    public void Back()
    {
        if (Step > 0) { Step--; Save(); }
    }

    public void Go(int step)
    {
        Step = Math.Clamp(step, 0, TourPages.Count - 1);
        Save();
    }

    /// <summary>
    /// The tour starts again on the first page next time.
    /// </summary>
    public void Finish()
    {
        Step = 0;
        Save();
    }

    private void Save()
    {
        Settings.Set(Key, (double)Step);
    }
}

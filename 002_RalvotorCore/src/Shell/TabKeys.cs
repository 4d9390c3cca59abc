namespace Ralvotor.Core.Shell;

/// <summary>The keys that move between a window's tabs: the number row takes the tab it counts
/// (1 through 8) or the last one (9, Chrome's habit); the text size steps; and the window title a tab gives.
/// The index and the title are Core business, so the rule is tested where it's decided.</summary>
public static class TabKeys
{
    /// <summary>The tab a number key lands on — key 9 takes the last tab whatever the row holds, a digit the tabs don't
    /// reach takes nothing, and an empty row takes nothing at all.</summary>
    public static int? TabFor(int digit, int count)
    {
        // Digits outside 1..9, 0 included, take nothing, as does an empty row, even for key 9.
        if (count <= 0 || digit is < 1 or > 9) return null;
        // Key 9 goes to the last tab however many there are: with 3 tabs it takes index 2, and
        // with 12 it takes index 11.
        if (digit == 9) return count - 1;
        // Keys count from 1 and indexes from 0: key 4 with 3 tabs takes nothing.
        return digit <= count ? digit - 1 : null;
    }

    /// <summary>The text size one step up or down from <paramref name="current"/>: rounded to a whole point, moved
    /// by one in the step's direction and kept between the smallest and the largest; a step of 0 returns the
    /// standard size.</summary>
    public static double TextSize(double current, int step, double smallest, double largest, double standard) =>
        step == 0 ? standard : Math.Clamp(Math.Round(current) + Math.Sign(step), smallest, largest);

    /// <summary>A tab's window title — "{tab title} - Ralvotor" once the tab has a task, bare
    /// "Ralvotor" while it stands empty.</summary>
    public static string WindowTitle(string tabTitle, bool hasTask) => hasTask ? $"{tabTitle} - Ralvotor" : "Ralvotor";
}

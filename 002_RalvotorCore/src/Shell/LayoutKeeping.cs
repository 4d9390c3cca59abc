namespace Ralvotor.Core.Shell;

/// <summary>Whether the layout may be saved back. Nothing is kept until a launch declares how many
/// windows it restores; each of them then counts itself settled as it comes up, and once none is left to come
/// up — or the wait is ended — the open set may be kept. Windows still coming up never save: their layout is
/// the defaults a launch passes through, not one anyone left.</summary>
public sealed class LayoutKeeping
{
    /// <summary>Whether the restored windows have been declared and are being counted in.</summary>
    public bool Begun => opening >= 0;

    /// <summary>Whether a window saves its open set: once the declared windows have all come up.</summary>
    public bool CanKeep => opening == 0;

    /// <summary>Restores begin: the number of windows to wait for, none below zero.</summary>
    public void Restoring(int windows) => opening = Math.Max(0, windows);

    /// <summary>A window of the opening set has come up. Before the count is declared, or once it is drained,
    /// this does nothing.</summary>
    public void Settled()
    {
        // Extra settles beyond the declared count are ignored, so the count never falls below
        // zero.
        if (opening > 0) opening--;
    }

    /// <summary>Ends the wait: the windows still coming up count as settled.</summary>
    public void Done()
    {
        // Before Restoring the count stays at -1, so Done cannot open keeping early; only a
        // declared count is ended.
        if (opening > 0) opening = 0;
    }

    /// <summary>
    /// -1 means not yet declared and 0 means free to keep; Restoring always moves it to 0 or above.
    /// </summary>
    private int opening = -1;
}

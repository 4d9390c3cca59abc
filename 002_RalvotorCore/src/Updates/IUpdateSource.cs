namespace Ralvotor.Core.Updates;

/// <summary>
/// Where builds live and how to put one in place.
/// </summary>
public interface IUpdateSource
{
    /// Asks whether a build newer than this running one exists, and names it.
    System.Threading.Tasks.Task<string?> FindAsync(System.Threading.CancellationToken cancel);

    /// Fetches the build FindAsync answered; `progress` gets the progress,
    /// `cancel` abandons the fetch.
    System.Threading.Tasks.Task DownloadAsync(Action<int> progress, System.Threading.CancellationToken cancel);

    /// Where the fetched build waits until it is put in place.
    string? Downloaded { get; }

    /// Puts the fetched build in place and starts it.
    void ApplyAndRestart();

    /// Puts the fetched build in place after this one exits.
    void ApplyAfterExit();
}

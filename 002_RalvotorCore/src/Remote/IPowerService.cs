namespace Ralvotor.Core.Remote;

/// <summary>
/// Watches whether the machine runs on power and keeps it awake on request.
/// StartWatching's changed runs when the power state moves.
/// </summary>
public interface IPowerService
{
    /// <summary>
    /// changed carries no value; read IsOnPower inside it for the new state.
    /// </summary>
    void StartWatching(Action changed);
    void StopWatching();
    bool IsOnPower { get; }

    /// <summary>
    /// Holds the machine awake until AllowSleep, giving `reason`. True when
    /// the hold is in place.
    /// </summary>
    bool PreventSleep(string reason);

    /// <summary>
    /// Releases the hold PreventSleep took.
    /// </summary>
    void AllowSleep();
}

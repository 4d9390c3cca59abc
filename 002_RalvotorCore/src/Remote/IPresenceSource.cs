namespace Ralvotor.Core.Remote;

/// <summary>
/// The two signs that someone is at the machine, both the host's to give.
/// </summary>
public interface IPresenceSource
{
    /// <summary>
    /// Whether this app's window is in front.
    /// </summary>
    bool IsFrontmost { get; }
    /// <summary>
    /// Time since the last keyboard or mouse input, in seconds.
    /// </summary>
    double SecondsSinceInput { get; }
}

namespace Ralvotor.Core.Remote;

/// <summary>
/// Calls `tick` on a timer until the handle is disposed.
/// </summary>
public interface ITicker
{
    /// <summary>
    /// Disposing the returned handle is the only way to stop the calls.
    /// </summary>
    IDisposable Every(TimeSpan interval, Action tick);
}

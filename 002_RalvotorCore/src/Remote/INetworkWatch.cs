namespace Ralvotor.Core.Remote;

/// <summary>
/// Watches whether the network is up and reports the answer through
/// `changed` until Stop.
/// </summary>
public interface INetworkWatch
{
    /// <summary>
    /// changed gets true when the network is up, false when it is down.
    /// </summary>
    void Start(Action<bool> changed);
    void Stop();
}

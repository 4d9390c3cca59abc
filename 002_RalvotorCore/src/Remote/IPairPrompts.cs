namespace Ralvotor.Core.Remote;

/// <summary>
/// Asks the person when a new phone wants to pair. Several can be asking at
/// once; each is closed by id.
/// </summary>
public interface IPairPrompts
{
    /// <summary>
    /// decide gets true to pair and false to refuse; the prompt for this phone's id is closed with
    /// Close.
    /// </summary>
    void Show(WaitingPhone phone, Action<bool> decide);

    /// <summary>
    /// Stops asking for this phone.
    /// </summary>
    void Close(string id);
}

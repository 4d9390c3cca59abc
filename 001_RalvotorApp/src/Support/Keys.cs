using Windows.System;
using Microsoft.UI.Input;

namespace Ralvotor.App.Support;

/// <summary>
/// Whether a key is down right now, read for the current thread rather than
/// per control, so a shortcut behaves the same wherever it is asked from.
/// </summary>
internal static class Keys
{
    /// <summary>
    /// Reads the state for the calling thread, so it must be called on a UI thread that receives
    /// keyboard input.
    /// </summary>
    public static bool IsDown(VirtualKey key)
        => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
}

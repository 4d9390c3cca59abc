/*
 * Keeps one pair prompt window per phone id; a repeat request raises the open one, and Close shuts
 * it quietly on the UI queue.
 */
using Ralvotor.App.Services;
using Ralvotor.App.Views.Preferences;
using Ralvotor.Core.Remote;
using Microsoft.UI.Dispatching;

namespace Ralvotor.App.Views.Phone;

/// One window per phone asking, however many ask.
sealed class PairPrompts(DispatcherQueue ui, IPresenceSource presence) : IPairPrompts
{
    readonly Dictionary<string, PairPromptWindow> windows = [];
    static AllowGate Gate => new();

    public IReadOnlyList<PairPromptWindow> Shown
    {
        get
        {
            var open = new List<PairPromptWindow>();
            open.AddRange(windows.Values.Where(window => !window.IsClosed));
            return open;
        }
    }

    public void Show(WaitingPhone phone, Action<bool> decide)
    {
        // A repeat request keeps the first window and its decide callback; the new callback is not
        // used.
        if (windows.TryGetValue(phone.Id, out var existing) && !existing.IsClosed)
        {
            existing.BringForward();
            return;
        }
        var window = new PairPromptWindow(phone, decide, Gate, windows.Values.Count(each => !each.IsClosed));
        windows[phone.Id] = window;
        // Remove only if the map still holds this window, so a newer window for the same phone is
        // not dropped.
        window.Closed += (_, _) => { if (windows.TryGetValue(phone.Id, out var gone) && ReferenceEquals(gone, window)) windows.Remove(phone.Id); };
        AppPreferences.Track(window);
        window.Present(presence.IsFrontmost);
    }

    public void Close(string id)
    {
        // Removed before closing, so the Closed handler finds nothing to remove.
        if (!windows.Remove(id, out var window)) return;
        ui.TryEnqueue(() => UiErrors.Guarded(window.CloseQuietly));
    }
}

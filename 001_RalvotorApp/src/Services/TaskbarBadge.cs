using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Ralvotor.Core;
using Ralvotor.Core.Shell;

namespace Ralvotor.App.Services;

/// <summary>
/// What each window's taskbar button shows: a badge with how many tasks wait, and the busy
/// marker while a task shown in that window runs.
/// </summary>
internal sealed class TaskbarBadge : IDisposable
{
    private const int NoProgress = 0, Indeterminate = 0x1;
    private static readonly Guid TaskbarList = new("56FDF344-FD6D-11d0-958A-006097C9A090");

    private readonly ITaskbarList3? taskbar;
    private readonly Dictionary<nint, bool> busy = [];
    private readonly HashSet<nint> windows = [];
    private nint icon;
    private int waiting;

    public TaskbarBadge()
    {
        Guid of = typeof(ITaskbarList3).GUID;
        int result = ShellNative.CoCreateInstance(TaskbarList, 0, 1 /* in process */, of, out nint instance);
        if (result < 0)
        {
            Log.Write($"taskbar: no badge (0x{result:X})");
            return;
        }
        taskbar = (ITaskbarList3)new StrategyBasedComWrappers().GetOrCreateObjectForComInstance(instance, CreateObjectFlags.None);
        Marshal.Release(instance);
        taskbar.HrInit();
    }

    /// <summary>Puts the number of waiting tasks on every window's button.</summary>
    public void Show(int waiting, IEnumerable<nint> windows)
    {
        if (waiting != this.waiting || icon == 0 && waiting > 0)
        {
            this.waiting = waiting;
            nint old = icon;
            icon = waiting > 0 ? ShellIcons.Badge(16, Lifetime.BadgeText(waiting)) : 0;
            if (old != 0) ShellNative.DestroyIcon(old);
        }
        this.windows.Clear();
        this.windows.UnionWith(windows);
        foreach (var window in this.windows) Overlay(window);
    }

    /// <summary>Marks a window's button busy, or not.</summary>
    public void Busy(nint window, bool running)
    {
        if (busy.TryGetValue(window, out bool was) && was == running) return;
        busy[window] = running;
        Call(() => taskbar!.SetProgressState(window, running ? Indeterminate : NoProgress));
    }

    /// <summary>Puts the badge and the busy marker again on a button that has just come (back).</summary>
    public void Apply(nint window)
    {
        Overlay(window);
        busy.Remove(window, out bool running);
        Busy(window, running);
    }

    public void Dispose()
    {
        foreach (var window in windows)
        {
            Call(() => taskbar!.SetOverlayIcon(window, 0, ""));
            Call(() => taskbar!.SetProgressState(window, NoProgress));
        }
        if (icon != 0) ShellNative.DestroyIcon(icon);
        icon = 0;
    }

    private void Overlay(nint window) =>
        Call(() => taskbar!.SetOverlayIcon(window, icon, waiting > 0 ? Lifetime.BadgeDescription(waiting) : ""));

    private void Call(Action action)
    {
        if (taskbar is null) return;
        try { action(); }
        catch (COMException error) { Log.Write($"taskbar: {error.Message}"); }
    }
}

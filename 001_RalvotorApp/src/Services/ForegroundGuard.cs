using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Ralvotor.Core;
using Ralvotor.Core.Shell;

namespace Ralvotor.App.Services;

/// <summary>
/// While the runtime is being fetched, something it starts may take the screen. Once the fetch is
/// over, Ralvotor's window comes back to the front, unless the user went elsewhere meanwhile.
/// </summary>
internal static class ForegroundGuard
{
    private static readonly ForegroundKeeping keeping = new();
    private static RuntimeStatus? watched;
    private static DispatcherQueueTimer? timer;

    public static void Watch(RuntimeStatus runtime, DispatcherQueue dispatcher)
    {
        watched = runtime;
        timer = dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += (_, _) => UiErrors.Guarded(Look);
        runtime.PropertyChanged += RuntimeChanged;
        RuntimeChanged(runtime, new PropertyChangedEventArgs(nameof(RuntimeStatus.IsFetching)));
    }

    public static void Release()
    {
        timer?.Stop();
        if (watched is not null) watched.PropertyChanged -= RuntimeChanged;
        watched = null;
    }

    private static void RuntimeChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (watched is null || timer is null) return;
        var (front, window) = Owner();
        if (watched.IsFetching && !keeping.IsWatching)
        {
            keeping.Begin(front, window);
            if (keeping.IsWatching) timer.Start();
        }
        else if (!watched.IsFetching && keeping.IsWatching)
        {
            timer.Stop();
            nint back = keeping.End(front, window, Environment.TickCount64);
            if (back != 0)
            {
                Log.Write("foreground: the runtime is ready; Ralvotor's window comes back to the front");
                ShellNative.SetForegroundWindow(back);
            }
        }
    }

    private static void Look()
    {
        var (front, window) = Owner();
        keeping.Saw(front, window, Environment.TickCount64);
    }

    /// <summary>Who owns the foreground: Ralvotor, the kernel (what the fetch started), nobody, or another program.</summary>
    private static (Front, nint) Owner()
    {
        nint window = ShellNative.GetForegroundWindow();
        if (window == 0) return (Front.Nobody, 0);
        uint process = ShellNative.ProcessOf(window);
        return process == 0 ? (Front.Unknown, window)
            : process == (uint)Environment.ProcessId ? (Front.Ralvotor, window)
            : process == App.Kernel?.Process.ProcessId ? (Front.Started, window)
            : (Front.Other, window);
    }
}

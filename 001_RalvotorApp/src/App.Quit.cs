using Ralvotor.App.Services;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Preferences;
using Ralvotor.Core.Shell;
using Microsoft.UI.Xaml;

namespace Ralvotor.App;

public partial class App
{
    /// <summary>
    /// Another window counts as "visible" only when it is not this one and is not hidden in the
    /// background.
    /// </summary>
    internal CloseAction OnClose(MainWindow window, bool background) =>
        Lifetime.OnClose(quitting, window.IsHiddenForBackground, windows.Any(other =>
            !ReferenceEquals(other, window) && !other.IsHiddenForBackground), StaysOpen, background);

    /// <summary>Stops every busy task, waits up to three seconds for them to stop, then quits.</summary>
    internal async Task StopAllAndQuit()
    {
        // ToList: `Stop` finishes a stop at once when there is no process to stop, and that
        // mutates the mirrored collection mid-loop.
        var busy = Kernel!.Mirror.Tasks.Where(task => task.IsBusy).ToList();
        // A task can stop on the spot here, which is why the list is copied first.
        foreach (var task in busy) Kernel!.Stop(task);
        int waited = 0;
        // 30 checks, 100 ms apart, make a wait of at most about three seconds; Quit follows
        // whether or not every task has stopped.
        while (waited < 30 && busy.Any(task => task.IsBusy)) { await Task.Delay(100); waited++; }
        Quit();
    }

    internal void NoteTabClosed(TaskItem? task) => closedTabs.Push(task?.Id);

    /// <summary>Opens the most recently closed tab whose task is still there and not shown
    /// anywhere, in the given window.</summary>
    internal void ReopenClosedTab(MainWindow host)
    {
        // Ids whose task is gone, or whose task is already shown, are skipped; a null from this
        // call means there is nothing to reopen.
        string? id = closedTabs.Pop(candidate => Kernel!.Mirror.FindTask(candidate) is { } task && Find(task) == null);
        if (id == null) return;
        // Looked up again because Pop returns only the id.
        var reopened = Kernel!.Mirror.FindTask(id);
        if (reopened != null) host.AddTab(reopened);
    }

    private static bool StaysOpen => Lifetime.StaysOpen(Kernel!.Mirror.Tasks, Kernel.HasGivenUp);

    internal void WentToBackground()
    {
        Log.Write($"app: the last window was closed while {TaskList.Busy(Kernel!.Mirror.Tasks)} tasks go on; Ralvotor stays in the notification area");
        NotifyWaiting();
        // The background notice is shown only once per session, while the waiting notice above can
        // come every time.
        if (backgroundNoticeShown) return;
        backgroundNoticeShown = true;
        var (title, body) = Lifetime.BackgroundNotice(TaskList.Busy(Kernel.Mirror.Tasks));
        // With no task set, clicking this notice just brings Ralvotor forward.
        noticeTask = null;
        tray?.Notify(title, body);
    }

    internal void NoteOtherWindow(Window window)
    {
        // Main windows are counted in `windows`; this list is only for other windows, and each is
        // added at most once.
        if (window is MainWindow || otherWindows.Contains(window)) return;
        otherWindows.Add(window);
        window.Closed += (_, _) =>
        {
            otherWindows.Remove(window);
            EndIfDone();
        };
    }

    private void EndIfDone()
    {
        // Does nothing before the first window has opened, so launch does not end the app, and
        // does nothing again once quitting has begun.
        if (quitting || !windowOpened) return;
        if (!Lifetime.EndsNow(windows.Count, windows.Count(window => window.IsHiddenForBackground), otherWindows.Count > 0, StaysOpen)) return;
        Log.Write(windows.Count == 0 ? "app: no window is left" : "app: the tasks Ralvotor stayed open for are done");
        Quit();
    }

    internal void WindowShown(MainWindow window)
    {
        badge?.Apply(window.Handle);
        badge?.Busy(window.Handle, window.ShownTasks.Any(task => task.IsRunning));
    }

    public void Quit()
    {
        if (quitting) return;
        // The layout is saved before `quitting` is set, because SaveLayout does nothing once it is
        // set.
        if (windows.Count > 0) SaveLayout();
        quitting = true;
        Log.Write("app: quitting");
        // Copied because closing a window removes it from `windows`.
        foreach (var window in windows.ToList()) window.CloseForGood();
        tray?.Dispose();
        badge?.Dispose();
        // Shuts the kernel down before it is disposed; the remote part then allows sleep again.
        Kernel!.Shutdown();
        Kernel.Dispose();
        Updater.Shared.BeforeExit();
        ForegroundGuard.Release();
        StopRemote();
        Exit();
    }
}

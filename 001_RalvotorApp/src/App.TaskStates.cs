using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvotor.App.ViewModels;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Shell;
using Microsoft.UI.Dispatching;

namespace Ralvotor.App;

/// <summary>
/// Watches the tasks' statuses, for the taskbar badge and its Busy dot per window, for tasks
/// that start and for tasks left waiting; and keeps the window layout.
/// </summary>
public partial class App
{
    private void TasksChanged(object? sender, NotifyCollectionChangedEventArgs args) => WatchTasks();

    /// <summary>Subscribes to new tasks' status changes and drops gone tasks' subscriptions
    /// (and their last statuses) again.</summary>
    private void WatchTasks()
    {
        // A snapshot of the tasks there are now; the diff against `watchedTasks` means each task
        // is subscribed exactly once.
        HashSet<TaskItem> now = [.. Kernel!.Mirror.Tasks];
        foreach (var task in watchedTasks.Where(task => !now.Contains(task)).ToList())
        {
            task.PropertyChanged -= TaskChanged;
            lastStatus.Remove(task);
        }
        foreach (var task in now.Where(task => !watchedTasks.Contains(task)))
        {
            task.PropertyChanged += TaskChanged;
            // Records the starting status, so the first change seen is measured from it and not
            // from the default.
            lastStatus[task] = task.Status;
        }
        watchedTasks.Clear();
        watchedTasks.UnionWith(now);
        TaskStatesChanged();
    }

    private void TaskChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TaskItem.Status) || sender is not TaskItem task) return;
        // An unknown task counts as having had the default status.
        var was = lastStatus.GetValueOrDefault(task);
        lastStatus[task] = task.Status;
        TaskMoved(task, TaskEvents.Between(was, task.Status));
        TaskStatesChanged();
    }

    /// <summary>When a task starts, flashes the window it is shown in if that is not in front;
    /// and has the active window announce the change to the screen reader
    /// (`Core/Shell/TaskEvents.Spoken`).</summary>
    private void TaskMoved(TaskItem task, TaskEvent happened)
    {
        if (happened == TaskEvent.None || quitting) return;
        // Flashes only a window that can be seen but is not in front; a window hidden in the
        // background is left alone.
        if (happened == TaskEvent.Started && Find(task) is (var host, _) && !host.IsActiveWindow && !host.IsHiddenForBackground)
            host.Flash();
        string? spoken = TaskEvents.Spoken(happened, task.Title);
        // Announced only through the window that is active, so a screen reader hears it once.
        if (spoken != null) windows.FirstOrDefault(window => window.IsActiveWindow)?.Announce(spoken);
    }

    private void TaskStatesChanged()
    {
        // Returns at once while quitting, because the tray and badge may already be disposed.
        if (quitting) return;
        int waiting = TaskList.Waiting(Kernel!.Mirror.Tasks);
        if (tray != null)
        {
            tray.Tip = Lifetime.TrayTip(waiting);
            tray.Badge = Lifetime.BadgeText(waiting);
        }
        badge?.Show(waiting, windows.Select(window => window.Handle));
        ShowBusy();
        NotifyWaiting();
        RemoteTasksChanged();
        // With no windows this would end the app before the first window opens; closing the last
        // window already runs the check itself.
        if (windows.Count > 0) EndIfDone();
    }

    /// <summary>Tells from the notification area about tasks that have been waiting long
    /// enough; clicking the notice brings the latest of them forward.</summary>
    private void NotifyWaiting()
    {
        // False when there are no windows at all, not true as All would give on an empty list.
        bool allHidden = windows.Count > 0 && windows.All(window => window.IsHiddenForBackground);
        var due = waitingNotices.Due(Kernel!.Mirror.Tasks, allHidden);
        if (due is not { Count: > 0 }) return;
        // The last of the due tasks is the one named, and is the one a click brings forward.
        var latest = due[^1];
        var (title, body) = Lifetime.WaitingNotice(latest.Title, TaskList.Waiting(Kernel.Mirror.Tasks));
        noticeTask = latest;
        Log.Write($"app: told from the notification area that {TaskList.Waiting(Kernel.Mirror.Tasks)} tasks wait, the latest {latest.Id}");
        tray?.Notify(title, body);
    }

    private void NoticeClicked()
    {
        if (quitting) return;
        var task = noticeTask;
        // The task may have been deleted since the notice went up; Ralvotor then just comes forward.
        if (task == null || !Kernel!.Mirror.Tasks.Contains(task))
        {
            ShowRalvotor();
            return;
        }
        if (Find(task) is (var host, var tab))
        {
            host.Select(tab);
            host.BringForward();
            return;
        }
        // When the task is shown nowhere, it opens in the window last in front, or in the newest
        // one, or in a new window if there is none.
        var window = LastActive != null && windows.Contains(LastActive)
            ? LastActive
            : windows.LastOrDefault() ?? OpenWindow();
        window.BringForward();
        OpenInNewTab(task, window);
    }

    /// <summary>Stores every window's tabs, the front window first, for the next launch.</summary>
    private void SaveLayout()
    {
        // Does nothing while restoring is under way, so the half-restored layout does not
        // overwrite the saved one.
        if (!keeping.CanKeep || quitting || windows.Count == 0) return;
        // The front window is saved first, so it can take the front again on the next launch.
        var front = LastActive != null && windows.Contains(LastActive) ? LastActive : windows[^1];
        var ordered = windows.Where(window => !ReferenceEquals(window, front)).Prepend(front);
        // A tab with no task is saved as a null id; a SelectedIndex of -1 is saved as 0.
        Settings.Set("openTabs", OpenTabs.ToJson(ordered.Select(window => new SavedWindow(
            [.. window.TabStates.Select(tab => tab.SelectedTask?.Id)], Math.Max(0, window.SelectedIndex), window.Frame))));
    }

    /// <summary>Opens the saved windows again once the kernel is ready; a blank first window
    /// takes the first saved window's place.</summary>
    private void RestoreLayout()
    {
        // Unhooked so that a later BecameReady does not restore a second time.
        Kernel!.BecameReady -= RestoreLayout;
        if (keeping.Begun) return;
        var restored = OpenTabs.Resolve(OpenTabs.From(Settings.Get("openTabs")), id => Kernel!.Mirror.FindTask(id));
        if (restored.Count == 0 || quitting)
        {
            keeping.Restoring(0);
        }
        else
        {
            // Only a single window that is still blank is reused for the first saved window;
            // anything else opens every saved window fresh.
            var blank = windows.Count == 1 && windows[0].IsBlank ? windows[0] : null;
            var rest = (blank != null ? restored.Skip(1) : restored).ToList();
            // Counts only the windows opened here; each of them must settle before the layout can
            // be saved.
            keeping.Restoring(rest.Count);
            blank?.Restore(restored[0]);
            var first = blank;
            foreach (var saved in rest)
            {
                var opened = OpenWindow(saved);
                opened.Settled += WindowSettled;
                first ??= opened;
            }
            // If the windows have not all settled after five seconds, saving is allowed anyway.
            if (!keeping.CanKeep)
            {
                // Windows that never report settling do not keep the layout from being saved.
                var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
                timer.Interval = TimeSpan.FromSeconds(5);
                timer.IsRepeating = false;
                timer.Tick += (_, _) =>
                {
                    keeping.Done();
                    SaveLayout();
                };
                timer.Start();
            }
            if (first != null && restored.Count > 1)
            {
                LastActive = first;
                // Queued at low priority so the first window comes to the front after the others
                // have been shown.
                DispatcherQueue.GetForCurrentThread().TryEnqueue(DispatcherQueuePriority.Low, first.BringForward);
            }
            Log.Write($"app: opened again {restored.Count} windows with {restored.Sum(window => window.Tabs.Count)} tabs");
        }
        // Saves the layout once restoring is done; while windows have yet to settle, this call
        // does nothing.
        SaveLayout();
    }

    private void WindowSettled()
    {
        keeping.Settled();
        SaveLayout();
    }

    private void SettingChanged(string key)
    {
        switch (key)
        {
            case "backgroundColor" or "backgroundOpacity" or "backgroundColorLight" or "backgroundOpacityLight":
                foreach (var window in windows) window.ApplyTint();
                break;
            case "onboarded":
                foreach (var window in windows) window.UpdatePage();
                break;
        }
    }
}

using Ralvotor.App.Services;
using Ralvotor.App.ViewModels;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Preferences;
using Ralvotor.Core.Shell;

namespace Ralvotor.App;

public partial class App
{
    /// <summary>
    /// A window's tabs changed: tells whoever listens, keeps the layout for the next launch
    /// and updates the busy dots.
    /// </summary>
    internal void NoteTabsChanged()
    {
        TabsChanged?.Invoke();
        // Does nothing until restoring has finished.
        SaveLayout();
        ShowBusy();
    }

    /// <summary>Each window's taskbar button shows whether one of the tasks shown in that
    /// window is running.</summary>
    private void ShowBusy()
    {
        // The dot for each window counts only the tasks that are running, not tasks that are
        // merely waiting.
        foreach (var window in windows)
            badge?.Busy(window.Handle, window.ShownTasks.Any(task => task.IsRunning));
    }

    /// <summary>A window's tabs or sizing changed: what the next launch should find again.</summary>
    internal void NoteLayoutChanged() => SaveLayout();

    /// <summary>The window that holds a tab, if any.</summary>
    public MainWindow? WindowOf(TabState tab) => windows.FirstOrDefault(window => window.TabStates.Contains(tab));

    /// <summary>The first window and tab that show a task, if any.</summary>
    public (MainWindow Host, TabState Tab)? Find(TaskItem task)
    {
        foreach (var window in windows)
            foreach (var tab in window.TabStates)
                if (ReferenceEquals(tab.SelectedTask, task)) return (window, tab);
        return null;
    }

    /// <summary>Where a task is shown relative to a tab: in that tab, nowhere, in another tab
    /// of the same window, or in another window.</summary>
    public TaskPlacement Placement(TaskItem task, TabState from)
    {
        if (ReferenceEquals(from.SelectedTask, task)) return TaskPlacement.Here;
        var found = Find(task);
        if (found == null) return TaskPlacement.Nowhere;
        // A tab whose window has closed gives a null window here, so such a task counts as in
        // another window.
        return ReferenceEquals(found.Value.Host, WindowOf(from)) ? TaskPlacement.OtherTab : TaskPlacement.OtherWindow;
    }

    /// <summary>Brings a task forward where it is already shown in another tab; otherwise shows
    /// it in the given tab.</summary>
    public void Show(TaskItem task, TabState tab)
    {
        // If the task is already shown in another tab, that tab is brought forward instead of
        // showing the task twice.
        if (Find(task) is (var host, var shownIn) && !ReferenceEquals(shownIn, tab))
        {
            host.Select(shownIn);
            host.BringForward();
            return;
        }
        tab.SelectedTask = task;
        WindowOf(tab)?.Select(tab);
    }

    /// <summary>Shows a task just made, as long as the tab it was made for is still open.</summary>
    public void ShowMade(TaskItem? made, TabState? into)
    {
        // The tab may have closed while the task was being made; then nothing is shown.
        if (made != null && into != null && WindowOf(into) != null) Show(made, into);
    }

    /// <summary>Brings a task forward where it is shown, or opens it in a new tab of the given
    /// window.</summary>
    public void OpenInNewTab(TaskItem task, MainWindow host)
    {
        if (Find(task) is (var window, var tab))
        {
            window.Select(tab);
            window.BringForward();
            return;
        }
        host.AddTab(task);
    }

    /// <summary>Brings the last window in front forward again, or opens one if there is none.</summary>
    public void ShowRalvotor()
    {
        if (quitting) return;
        var last = LastActive;
        var window = last != null && windows.Contains(last) ? last : windows.LastOrDefault();
        // While quitting, this method returns above before it could open a window.
        window ??= OpenWindow();
        window.BringForward();
    }

    /// <summary>
    /// Setting onboarded to false makes SettingChanged update the page in every window.
    /// </summary>
    public void ReplayTour() => Settings.Set("onboarded", false);

    public void Delete(TaskItem task) => Kernel!.Delete(task);

    public void Duplicate(TaskItem task, TabState into) => Kernel!.Duplicate(task, copy => ShowMade(copy, into));

    public void CopyLastReply(TaskItem task) => Kernel!.LastReply(task, text =>
    {
        if (text != null) ClipboardText.Copy(text);
    });
}

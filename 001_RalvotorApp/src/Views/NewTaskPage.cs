using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Ralvotor.App.Controls;
using Ralvotor.App.Support;
using Ralvotor.App.ViewModels;
using Ralvotor.App.Views.WindowShell;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Ralvotor.App.Views;

/// <summary>
/// What a new session shows before its transcript grows: the session header it shares
/// with the task windows, the runtime notice, then the recently updated tasks grouped by
/// folder, closed by a link to all tasks.
/// </summary>
public sealed class NewTaskPage : UserControl
{
    private readonly TabState state;
    private readonly StackPanel recent;
    private readonly TextBlock runtime;
    private readonly LinkButton all;
    private readonly HashSet<TaskItem> watched;
    private bool rebuildQueued;

    public NewTaskPage(TabState state)
    {
        this.state = state;
        recent = new StackPanel { Spacing = 2 };
        runtime = new TextBlock { TextWrapping = TextWrapping.Wrap };
        all = new LinkButton { Margin = new Thickness(10, 8, 10, 0) };
        watched = [];
        // Name the page, the runtime notice and the all-tasks link for automated clients.
        AutomationProperties.SetAutomationId(this, "NewTaskPage");
        AutomationProperties.SetAutomationId(runtime, "RuntimeNotice");
        AutomationProperties.SetAutomationId(all, "AllTasksLink");
        all.Click += (_, _) => App.Current.WindowOf(state)?.ShowHistory(state);
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Padding = new Thickness(22, 12, 22, 12),
                Spacing = 24,
                Children =
                {
                    // The session header, shared with the task windows, above the
                    // runtime notice and the recent tasks.
                    new SessionHeader { State = state },
                    runtime,
                    recent,
                },
            },
        };
        Loaded += (_, _) => Listen(true);
        Unloaded += (_, _) => Listen(false);
    }

    private void Listen(bool on)
    {
        var mirror = App.Kernel.Mirror;
        if (on)
        {
            mirror.Tasks.CollectionChanged += TasksChanged;
            mirror.Runtime.PropertyChanged += RuntimeChanged;
            Loc.Changed += Rebuild;
            // Built on load rather than in the constructor, so a page shown again catches up on
            // changes made while it was unloaded.
            Rebuild();
            ShowRuntime();
        }
        else
        {
            mirror.Tasks.CollectionChanged -= TasksChanged;
            mirror.Runtime.PropertyChanged -= RuntimeChanged;
            Loc.Changed -= Rebuild;
            // Watching an empty set drops every task subscription, so unloaded pages are not kept
            // alive by the tasks they showed.
            Watch([]);
        }
    }

    private void TasksChanged(object? sender, NotifyCollectionChangedEventArgs args) => QueueRebuild();

    private void TaskChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A task's activity is UpdatedAt. The same dispatcher turn never rebuilds twice.
        if (args.PropertyName == nameof(TaskItem.UpdatedAt))
            QueueRebuild();
    }

    private void QueueRebuild()
    {
        // Set until the queued rebuild runs, so a burst of task changes in one dispatcher turn
        // collapses into a single rebuild.
        if (rebuildQueued)
            return;

        rebuildQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            // Cleared before rebuilding, so a change raised during the rebuild queues a fresh one
            // instead of being dropped. A page unloaded meanwhile is rebuilt when it loads again.
            rebuildQueued = false;
            if (IsLoaded)
                Rebuild();
        });
    }

    /// <summary>Listens to the tasks the recent list shows — a step or a note landing
    /// lifts the task, and the list should lift with it.</summary>
    private void Watch(IEnumerable<TaskItem> tasks)
    {
        var next = tasks.ToHashSet();
        // Unhooks only tasks that left the list and hooks only new ones, so a task kept across
        // rebuilds is never subscribed twice.
        foreach (var removed in watched.Where(task => !next.Contains(task)))
            removed.PropertyChanged -= TaskChanged;
        foreach (var added in next.Where(task => !watched.Contains(task)))
            added.PropertyChanged += TaskChanged;
        watched.Clear();
        watched.UnionWith(next);
    }

    private void Rebuild()
    {
        var tasks = App.Kernel.Mirror.Tasks;
        // Every task is watched, not just the shown ones, since an older task gaining activity may
        // enter the recent list.
        Watch(tasks);
        recent.Children.Clear();

        // At most 8 recent tasks, grouped by folder; with no tasks the list stays empty and the
        // all-tasks link is not added.
        var groups = TaskList.ByFolder(TaskList.Recent(tasks, 8));
        if (groups.Count == 0)
            return;

        var window = App.Current.WindowOf(state);
        foreach (var group in groups)
        {
            // Only the first heading is flagged, telling the heading it opens the list.
            recent.Children.Add(new FolderHeading(group.Folder, group == groups[0]));
            foreach (var task in group.Tasks)
                recent.Children.Add(Row(task, window));
        }

        // The link text takes the total count and the same limit of 8 used for the recent list.
        all.Content = TaskList.AllTasksLink(tasks.Count, 8);
        recent.Children.Add(all);
    }

    /// <summary>The shared task row, opening its task on tap or invoke, with the list's
    /// context menu when the tab has a window.</summary>
    private TaskRow Row(TaskItem task, MainWindow? window)
    {
        var row = new TaskRow(task, each => App.Current.Placement(each, state)) { TakesFocus = true, ShowsFolder = false };
        row.PointerEntered += (_, _) => row.IsHighlighted = true;
        row.PointerExited += (_, _) => row.IsHighlighted = false;
        row.Tapped += (_, _) => App.Current.Show(task, state);
        row.Invoked += () => App.Current.Show(task, state);
        // Without a window the row still opens its task but has no context menu.
        if (window is not null)
            row.ContextFlyout = TaskMenu.ForList(task, window, state, true);
        return row;
    }

    private void RuntimeChanged(object? sender, PropertyChangedEventArgs args) => ShowRuntime();

    /// <summary>The runtime notice, hidden while there is none; a failure shows in orange.</summary>
    private void ShowRuntime()
    {
        var runtime = App.Kernel.Mirror.Runtime;
        // Text falls back to empty when there is no notice; visibility hides the block then.
        this.runtime.Text = runtime.Notice ?? "";
        this.runtime.Visibility = runtime.Notice is null ? Visibility.Collapsed : Visibility.Visible;
        this.runtime.Foreground = Ui.Brush(runtime.IsFailed ? "OrangeBrush" : "DimBrush");
    }
}

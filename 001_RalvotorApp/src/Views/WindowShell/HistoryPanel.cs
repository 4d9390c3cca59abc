using System.Collections.Specialized;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.App.ViewModels;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Ralvotor.App.Views.WindowShell;

/// <summary>The task panel.
///
///   One scroll with the folder headings, the task rows and the `＋ New task`
///   row, shown over a scrim and capped at 12 rows.
///
///   A click or Enter opens the task in the tab that opened the panel;
///   Ctrl+Enter opens it in a new tab; a click on the scrim or Escape closes
///   the panel. Typing searches the tasks; up and down move the highlight;
///   F2 renames, Delete deletes after a question. Nothing found shows the
///   "Nothing" text instead of the list.</summary>
public sealed partial class HistoryPanel : UserControl
{
    private MainWindow? window;
    private TabState? tab;
    private IReadOnlyList<TaskItem> entries = Array.Empty<TaskItem>();
    private IReadOnlyList<FolderGroup> groups = Array.Empty<FolderGroup>();
    private readonly List<FrameworkElement> rows = new();
    private int highlight;
    private bool composing;

    public HistoryPanel()
    {
        InitializeComponent();
        Visibility = Visibility.Collapsed;
        Query.PreviewKeyDown += QueryKeyDown;
        Query.TextChanged += (_, _) => { highlight = 0; Rebuild(); };
        Query.TextCompositionStarted += (_, _) => composing = true;
        Query.TextCompositionEnded += (_, _) => composing = false;
        // A context request from the keyboard over the field: the highlighted
        // row's menu, the same one its right click shows.
        Query.ContextRequested += (sender, args) =>
        {
            // A request with a position comes from the pointer and is left to that element's own
            // menu; only the keyboard request, with no position, opens the highlighted row's menu.
            if (args.TryGetPosition(Query, out _)) return;
            if (ShowRowMenu()) args.Handled = true;
        };
    }

    /// <summary>Said once on this panel going away, after it has closed
    /// itself.</summary>
    public event Action? Closed;

    public bool IsOpen => Visibility == Visibility.Visible;

    /// <summary>Shows the panel for the tab that opened it.</summary>
    public void Open(MainWindow owner, TabState from)
    {
        window = owner;
        tab = from;
        // Subscribing only on the first opening means opening again over an open panel just
        // retargets the tab and does not add a second handler for each event.
        if (!IsOpen)
        {
            Visibility = Visibility.Visible;
            App.Kernel.Mirror.Tasks.CollectionChanged += TasksChanged;
            TextSize.Changed += Rebuild;
            Loc.Changed += Rebuild;
        }
        Query.Text = "";       // Every opening starts with an empty search
        highlight = 0;
        Rebuild();
        DispatcherQueue.TryEnqueue(() => Query.Focus(FocusState.Programmatic));
    }

    public void Close()
    {
        // Closing twice would run the unsubscriptions again and raise Closed a second time; this
        // keeps it to once.
        if (!IsOpen) return;
        Visibility = Visibility.Collapsed;
        App.Kernel.Mirror.Tasks.CollectionChanged -= TasksChanged;
        TextSize.Changed -= Rebuild;
        Loc.Changed -= Rebuild;
        // Clearing the rows drops their handlers and menus, which hold the window and tab.
        Rows.Children.Clear();
        rows.Clear();
        Closed?.Invoke();
    }

    /// <summary>The same as typing the text into the field.</summary>
    public void Search(string text) => Query.Text = text;

    /// <summary>The rows by their names; "+" is the `＋` row.</summary>
    public IEnumerable<string> RowTitles => entries.Select(entry => entry?.Title ?? "+");

    private void TasksChanged(object? sender, NotifyCollectionChangedEventArgs args) => Rebuild();

    private void Rebuild()
    {
        if (!IsOpen || tab is null || window is null) return;
        groups = TaskList.Groups(App.Kernel.Mirror.Tasks, Query.Text);
        entries = TaskList.Entries(App.Kernel.Mirror.Tasks, Query.Text);
        // A rebuild keeps the highlight where it was if it still fits: with 5 entries a highlight
        // of 7 becomes 4; with none it is 0.
        highlight = entries.Count == 0 ? 0 : Math.Clamp(highlight, 0, entries.Count - 1);
        // Each group is keyed by its first task, so a heading goes in just before that task's row.
        // The first group's heading is told it is first, so it can be drawn differently from the
        // later ones.
        var folderOf = groups.ToDictionary(group => group.Tasks[0], group => group);
        Rows.Children.Clear();
        rows.Clear();
        for (var i = 0; i < entries.Count; i++)
        {
            // The loop index is copied so each row's handlers keep their own position rather than
            // the final value of i.
            var at = i;
            // A null entry is the `＋` row; it never starts a folder and has no group to look up.
            if (entries[i] is not null && folderOf.TryGetValue(entries[i]!, out var group))
            {
                Rows.Children.Add(new FolderHeading(group.Folder, group == groups[0]));
            }
            FrameworkElement row = entries[i] is { } task ? Row(task) : NewTaskRow();
            row.PointerEntered += (_, _) => { highlight = at; Highlight(); };
            // The entry is read at tap time through the index, from the list as it stands then.
            row.Tapped += (_, _) => Open(entries[at], newTab: false);
            rows.Add(row);
            Rows.Children.Add(row);
        }
        Nothing.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Scroller.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // 12 rows show; past that the rest scrolls.
        var rowHeight = Math.Ceiling(TextSize.Body * 1.3) + 12;
        Scroller.MaxHeight = 12 * rowHeight + 2 * 6;
        Highlight();
    }

    private TaskRow Row(TaskItem task) => new(task, each => App.Current.Placement(each, tab!))
    {
        ShowsFolder = false,                 // this panel names the folder in its heading, not on each row
        ContextFlyout = TaskMenu.ForList(task, window!, tab!, true, Close),
    };

    /// <summary>The task list's `＋ New task` row.</summary>
    private Border NewTaskRow()
    {
        var text = Loc.L("新任务", "New task");
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = "＋", Foreground = Ui.Brush("BlueBrush"), Margin = new Thickness(-5, 0, -5, 0),
            HorizontalAlignment = HorizontalAlignment.Center });
        var title = new TextBlock { Text = text };
        grid.Children.Add(title);
        Grid.SetColumn(title, 1);
        var hint = new TextBlock { Text = Loc.L("Ctrl+T 新标签页 · Ctrl+N 新窗口", "Ctrl+T new tab · Ctrl+N new window"),
            Foreground = Ui.Brush("DimBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
        grid.Children.Add(hint);
        Grid.SetColumn(hint, 2);
        var row = new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 5, 10, 5),
            Child = grid, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        AutomationProperties.SetAutomationId(row, "TaskPanelNewTask");
        AutomationProperties.SetName(row, text);
        return row;
    }

    private void Highlight()
    {
        for (var i = 0; i < rows.Count; i++)
        {
            var highlighted = i == highlight;
            if (rows[i] is TaskRow task) task.IsHighlighted = highlighted;
            else if (rows[i] is Border blank) blank.Background = highlighted ? Ui.Brush("SelectionBrush")
                : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }
        // A row that moved past the cap keeps its highlight on screen
        if (highlight < rows.Count) rows[highlight].StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
    }

    private void QueryKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // While an input method is composing, its keys belong to the composition; Up, Enter or
        // Escape here would otherwise move the highlight, open a task or close the panel mid-word.
        if (composing) return;
        switch (args.Key)
        {
            case VirtualKey.Up or VirtualKey.Down:
                args.Handled = true;
                if (entries.Count > 0)
                {
                    highlight = TaskList.Move(highlight, args.Key == VirtualKey.Up ? -1 : 1, entries.Count);
                    Highlight();
                    SayHighlighted();
                }
                break;
            case VirtualKey.F2:
                args.Handled = RenameHighlighted();
                break;
            // Delete only acts on the list once the caret sits at the end of the search text with
            // nothing selected; anywhere else it stays an ordinary text edit in the field.
            case VirtualKey.Delete when Query.SelectionLength == 0 && Query.SelectionStart == Query.Text.Length:
                args.Handled = DeleteHighlighted();
                break;
            case VirtualKey.Enter:
                args.Handled = true;
                // Ctrl is read as Enter is pressed, so Ctrl+Enter opens in a new tab; on the `＋`
                // row it adds a new blank tab.
                if (highlight < entries.Count) Open(entries[highlight], Keys.IsDown(VirtualKey.Control));
                break;
            case VirtualKey.Escape:
                args.Handled = true;
                Close();
                break;
        }
    }

    /// <summary>The highlighted task, or null over the `＋` row.</summary>
    private TaskItem? Highlighted => highlight < entries.Count ? entries[highlight] : null;

    /// <summary>The highlighted row's menu, opened under it.</summary>
    internal bool ShowRowMenu()
    {
        // The `＋` row is a Border with no menu, so over it nothing opens and the request stays
        // unhandled.
        if (highlight >= rows.Count || rows[highlight] is not TaskRow row || rows[highlight].ContextFlyout is not { } flyout) return false;
        flyout.ShowAt(row, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        return true;
    }

    /// <summary>F2, as the Rename dialog.</summary>
    internal bool RenameHighlighted()
    {
        var task = Highlighted;
        if (task is null) return false;
        RenameDialog.Ask(task, XamlRoot);
        return true;
    }

    /// <summary>Delete, as a question before the task is deleted.</summary>
    internal bool DeleteHighlighted()
    {
        var task = Highlighted;
        if (task is null) return false;
        // Not awaited, so the key handler returns straight away; the dialog then runs on its own.
        _ = ConfirmDelete(task);
        return true;
    }

    private async Task ConfirmDelete(TaskItem task)
    {
        var ask = RalvotorLook.Dialog(UiLanguage.Tag(new ContentDialog { XamlRoot = XamlRoot, Title = Loc.L("删除这个任务？", "Delete this task?"),
            Content = new TextBlock { Text = Loc.L($"「{task.Title}」会从任务列表里拿掉，它的对话记录移到回收站。",
                $"\"{task.Title}\" leaves the task list, and its conversation goes to the Recycle Bin."),
                TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = Loc.L("删除", "Delete"), CloseButtonText = Loc.L("取消", "Cancel"),
            DefaultButton = ContentDialogButton.Close }));
        AutomationProperties.SetAutomationId(ask, "DeleteQuestion");
        try
        {
            if (await ask.ShowAsync() == ContentDialogResult.Primary) App.Current.Delete(task);
        }
        catch (Exception error) when (error is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            Log.Write($"shell: the question on deleting was not shown ({error.Message})");
        }
        // Focus goes back to the search field so the keys keep driving the list after the dialog.
        if (IsOpen) Query.Focus(FocusState.Programmatic);
    }

    /// <summary>Reads the highlighted row's name out to a screen reader.</summary>
    private void SayHighlighted()
    {
        if (highlight >= rows.Count || AutomationProperties.GetName(rows[highlight]) is not { Length: > 0 } name) return;
        // The notice goes out through the search field's peer because focus stays in the field
        // while the highlight moves through the rows.
        var owner = FrameworkElementAutomationPeer.FromElement(Query)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(Query);
        owner?.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            AutomationNotificationProcessing.MostRecent,
            name, "RalvotorTaskPanelRow");
    }

    /// <summary>Opens an entry in the tab that opened the panel, or in a new
    /// tab; null is the `＋` row.</summary>
    private void Open(TaskItem? entry, bool newTab)
    {
        // The window and tab are copied out first because they are needed after Close, and
        // reopening from inside the open call may set them again.
        var target = window;
        var from = tab;
        Close();
        if (target is null || from is null) return;
        if (entry is not null)
        {
            if (newTab) App.Current.OpenInNewTab(entry, target);
            else App.Current.Show(entry, from);
        }
        else if (newTab) target.AddTab(null);
        else target.ShowNewTask(from);
    }

    private void Scrim_Tapped(object sender, TappedRoutedEventArgs args) => Close();
}

/*
 * Defines the control that shows one task as a row in the task list, and the folder heading placed
 * above a group of rows. A TaskRow lays out five grid columns and fills them in Refresh from its
 * TaskItem and from a placement function the caller passes in. It listens to the task's property
 * changes, and to language, text-size and tab changes, only while loaded, and redraws on each.
 * FolderHeading shows a path trimmed from its head to fit its width, and fits it again on resize
 * and on text-size changes.
 */
using System.Linq;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Ralvotor.App.Views.WindowShell;

/// <summary>
/// One row of the task list: a status dot, the task's title, where it runs, which folder it
/// belongs to, and its status.
/// </summary>
public sealed class TaskRow : UserControl
{
    /// <summary>
    /// Pixel cap on the folder column; Refresh also uses it to work out how many characters to
    /// keep.
    /// </summary>
    const double FolderWidth = 170;
    /// <summary>
    /// Assumed width of one character, as a fraction of the body text size.
    /// </summary>
    const double ColumnWidth = 0.6;

    /// <summary>
    /// Asked on every Refresh, so the row's placement text follows whatever this function returns
    /// now.
    /// </summary>
    readonly Func<TaskItem, TaskPlacement> placement;
    readonly Border back = new()
    {
        CornerRadius = new CornerRadius(5),
        Padding = new Thickness(10, 5, 10, 5)
    };
    readonly Ellipse dot = new() { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock title = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = TextWrapping.NoWrap,
        Margin = new Thickness(0, 0, 12, 0)
    };
    readonly TextBlock where = new()
    {
        Foreground = Ui.Brush("BlueBrush"),
        TextWrapping = TextWrapping.NoWrap
    };
    readonly TextBlock folder = new()
    {
        Foreground = Ui.Brush("DimBrush"),
        TextWrapping = TextWrapping.NoWrap,
        TextAlignment = TextAlignment.Right,
        MaxWidth = FolderWidth
    };
    readonly TextBlock when = new()
    {
        TextWrapping = TextWrapping.NoWrap,
        TextAlignment = TextAlignment.Right
    };

    /// <summary>
    /// True while the handlers are attached; Listen uses it so they are never added twice.
    /// </summary>
    bool listening;

    public TaskRow(TaskItem task, Func<TaskItem, TaskPlacement> placement)
    {
        Task = task;
        this.placement = placement;
        AutomationProperties.SetAutomationId(this, "TaskRow");

        // Columns are dot, title, where, folder and status. Only the title is star-sized, so it
        // takes the leftover width and trims with an ellipsis.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Add(grid, dot, 0);
        Add(grid, title, 1);
        Add(grid, where, 2);
        Add(grid, folder, 3);
        Add(grid, when, 4);

        back.Child = grid;
        // Transparent when not highlighted; IsHighlighted swaps this for the selection brush.
        back.Background = new SolidColorBrush(Colors.Transparent);
        Content = back;

        // Subscriptions follow Loaded and Unloaded, so a row removed from the tree stops reacting
        // to app-wide events.
        Loaded += (_, _) => Listen(true);
        Unloaded += (_, _) => Listen(false);
        // Filled once now, so the row has content before it is ever loaded.
        Refresh();
    }

    public TaskItem Task { get; }

    /// <summary>
    /// Shows or hides the trailing folder column.
    /// </summary>
    public bool ShowsFolder
    {
        set => folder.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fires when Enter or Space is pressed on the row. Left unwired, the keys behave as before.
    /// </summary>
    public event Action? Invoked;

    /// <summary>
    /// Whether the row can be tabbed to and focused in its own right.
    /// </summary>
    public bool TakesFocus
    {
        set
        {
            IsTabStop = value;
            UseSystemFocusVisuals = value;
        }
    }

    protected override void OnKeyDown(KeyRoutedEventArgs args)
    {
        // Enter and Space are taken only when something subscribed to Invoked.
        if (args.Key is Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.Space
            && Invoked is Action invoked)
        {
            args.Handled = true;
            invoked();
            return;
        }

        // Other keys, or these keys with no subscriber, go on to the base handling.
        base.OnKeyDown(args);
    }

    public bool IsHighlighted
    {
        set => back.Background = value
            ? Ui.Brush("SelectionBrush")
            : new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// Brings the row up to date with its task.
    /// </summary>
    public void Refresh()
    {
        title.Text = Task.Title;

        // This local where hides the field. A null placement collapses the column rather than
        // leaving an empty gap.
        var where = TaskList.Placement(placement(Task));
        this.where.Text = where ?? "";
        this.where.Visibility = where is null ? Visibility.Collapsed : Visibility.Visible;

        // Running and Waiting share orange, Done is green, and every other state is dim.
        dot.Fill = Task.Status switch
        {
            TaskState.Running or TaskState.Waiting => Ui.Brush("OrangeBrush"),
            TaskState.Done => Ui.Brush("GreenBrush"),
            _ => Ui.Brush("DimBrush")
        };
        // Idle dims the dot further to half opacity.
        dot.Opacity = Task.Status == TaskState.Idle ? 0.5 : 1;

        // With a body size of 14: 14 × 0.6 = 8.4, and 170 / 8.4 ≈ 20.2, which floors to 20
        // characters.
        var column = (int)Math.Floor(FolderWidth / (TextSize.Body * ColumnWidth));
        folder.Text = TextColumns.TrimHead(RalvotorPaths.Label(Task.Folder), column);
        // The tooltip keeps the full label even when the text shown is trimmed.
        ToolTipService.SetToolTip(folder, RalvotorPaths.Label(Task.Folder));

        when.Text = Task.StatusLabel;
        when.Foreground = Ui.Brush(Task.IsBusy ? "OrangeBrush" : "DimBrush");
        // Room for about ten characters; at a body size of 14 this is 14 × 0.62 × 10 = 86.8.
        when.Width = TextSize.Body * 0.62 * 10;

        // Null or empty parts are dropped, so a missing placement adds no stray separator.
        AutomationProperties.SetName(this, string.Join(Loc.L("，", ", "),
            new[] { Task.Title, where, Task.StatusLabel }.Where(part => part is { Length: > 0 })));
    }

    static void Add(Grid grid, FrameworkElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    void Listen(bool on)
    {
        // Loaded can fire more than once; the guard keeps each handler attached only once.
        if (on == listening) return;
        listening = on;

        if (on)
        {
            Task.PropertyChanged += TaskChanged;
            Loc.Changed += Refresh;
            TextSize.Changed += Refresh;
            // Where a task runs changes with the tabs.
            App.Current.TabsChanged += Refresh;
            // Refreshing on attach picks up any changes made while the row was unloaded.
            Refresh();
        }
        else
        {
            Task.PropertyChanged -= TaskChanged;
            Loc.Changed -= Refresh;
            TextSize.Changed -= Refresh;
            App.Current.TabsChanged -= Refresh;
        }
    }

    void TaskChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only these four properties affect what the row shows; all others are ignored.
        if (args.PropertyName is "Title" or "Status" or "StatusLabel" or "Folder")
            Refresh();
    }
}

/// <summary>
/// A folder's path as a heading over its tasks, trimmed to the width it is given.
/// </summary>
public sealed class FolderHeading : UserControl
{
    public const double Gap = 16;
    /// <summary>
    /// Horizontal padding on each side; Fit subtracts it twice from the width.
    /// </summary>
    const double Side = 10;

    readonly string path;
    readonly TextBlock text = new()
    {
        Foreground = Ui.Brush("DimBrush"),
        TextWrapping = TextWrapping.NoWrap
    };

    public FolderHeading(string path, bool isFirst)
    {
        this.path = path;
        IsTabStop = false;
        HorizontalAlignment = HorizontalAlignment.Stretch;

        // The first heading gets 6 of top padding and later ones get 22, which sets each group
        // apart from the rows above it.
        Content = new Border
        {
            Padding = new Thickness(Side, isFirst ? 6 : 22, Side, 1),
            Child = text
        };

        AutomationProperties.SetAutomationId(this, "FolderHeading");
        AutomationProperties.SetName(this, path);
        AutomationProperties.SetHeadingLevel(this, AutomationHeadingLevel.Level2);
        ToolTipService.SetToolTip(text, path);

        SizeChanged += (_, _) => Fit();
        // TextSize.Changed is app-wide, so the handler is attached only while the heading is
        // loaded.
        Loaded += (_, _) => TextSize.Changed += Fit;
        Unloaded += (_, _) => TextSize.Changed -= Fit;

        // Before layout, ActualWidth is 0, so this first fit uses the path's own width.
        Fit();
    }

    /// <summary>
    /// Trims the path from its head to the columns that fit the current width, or to the path's
    /// own width before the heading has been laid out.
    /// </summary>
    void Fit()
    {
        // Zero or negative until the heading is laid out, which sends Fit to the path's own width.
        var width = ActualWidth - Side * 2;
        // For example, ActualWidth 300 at body size 14 gives 280 / 8.4 ≈ 33.3, so 33 columns.
        var column = width > 0 ? (int)Math.Floor(width / (TextSize.Body * 0.6)) : TextColumns.Width(path);
        // Never trims below 8 columns, even when the heading is very narrow.
        var trimmed = TextColumns.TrimHead(path, Math.Max(column, 8));

        // Text is set only when the trimmed result changes, so repeated size events don't reassign
        // the same text.
        if (text.Text != trimmed) text.Text = trimmed;
    }
}

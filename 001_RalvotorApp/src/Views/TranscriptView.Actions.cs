using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.App.Views.Transcript;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Text;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System;
using Windows.Foundation;

namespace Ralvotor.App.Views;

public sealed partial class TranscriptView : UserControl
{
    /// <summary>The spinner's frames.</summary>
    private static readonly string[] Frames = ["⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏"];

    /// <summary>
    /// Brings the end of the last line into view, unless it is already there. Runs through the
    /// dispatcher queue at low priority, with only ever one run pending; `Following` decides whether
    /// the view may go to the end at all, and whether it may chase it now or should try again later.
    /// The room below the last line, down to the foot of the column, counts as part of its end.
    /// </summary>
    private void ScrollToEnd()
    {
        if (endQueued)
        {
            return;
        }

        // Set before enqueuing and cleared first thing in the callback, so calls made while a run
        // is pending fold into that one run, and calls made during the run queue a fresh one.
        endQueued = true;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            endQueued = false;
            var now = Environment.TickCount64;
            if (!following.MayGoToEnd(now))
            {
                return;
            }

            var count = task.Lines.Count;
            if (count == 0)
            {
                // With no lines there is nothing to measure, so the scroller itself goes to its
                // end; a gap under half a pixel counts as already there, which keeps rounding from
                // triggering a change.
                if (Scroller.ScrollableHeight - Scroller.VerticalOffset >= .5)
                {
                    Scroller.ChangeView(null, Scroller.ScrollableHeight, null, true);
                }
                return;
            }

            // A line not yet realized is created here and laid out, so it can be measured.
            var tag = Lines.TryGetElement(count - 1);
            // GetOrCreateElement realizes the last item when it is outside the realized range;
            // only such a fresh element needs the forced UpdateLayout, or its ActualSize would
            // still be zero.
            var end = tag ?? Lines.GetOrCreateElement(count - 1);
            if (tag is null)
            {
                end.UpdateLayout();
            }

            // The size first, so the room below it can be counted from it.
            var size = end.ActualSize;
            // Bottom of the line in the column's frame; the column's height minus this is the
            // empty room below the last line, clamped at 0 when the line reaches or passes the
            // foot.
            var through = end.TransformToVisual(Column).TransformPoint(new Point(0, size.Y)).Y;
            var bottom = Math.Max(0,
                Column.ActualHeight - through);

            // The far edge of the room below, in the scroller's frame.
            var anchor = end.TransformToVisual(Scroller).TransformPoint(new Point(0,
                size.Y + bottom)).Y;
            // Whether the line was already realized is passed on, since a line just created and
            // laid out here may not sit where it will once the list settles.
            if (Following.AtEnd(tag is not null, anchor, Scroller.ViewportHeight,
                Scroller.VerticalOffset))
            {
                return;
            }

            // Being at the end is checked before the chase permission, so a view that is already
            // there never starts the retry timer.
            if (!following.MayChase(now))
            {
                // Not allowed to chase yet: ask again later.
                endRetry.Start();
                return;
            }

            // The line together with the room below it.
            end.StartBringIntoView(new BringIntoViewOptions
            {
                VerticalAlignmentRatio = 1,
                AnimationDesired = false,
                TargetRect = new Rect(0, 0, size.X, size.Y + bottom)
            });
        });
    }

    /// <summary>The model item a templated element carries in its Tag.</summary>
    private static T Item<T>(object sender) where T : class
    {
        // Yields null when the sender is not a FrameworkElement or its Tag is not a T, so every
        // handler below treats a missing item as a no-op.
        return (sender as FrameworkElement)?.Tag as T;
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (Item<TranscriptLine>(sender) is { } line)
        {
            line.ToggleExpanded();
        }
    }

    private void OpenWhole_Click(object sender, RoutedEventArgs e)
    {
        if (Item<TranscriptLine>(sender) is { } line)
        {
            App.Kernel.OpenWhole(task, line, Shell.OpenMade);
        }
    }

    private void Choice_Click(object sender, RoutedEventArgs e)
    {
        // The line comes from the choice's question, so a choice detached from any question does
        // nothing.
        if (Item<QuestionChoice>(sender) is not null and var choice)
        {
            var line = choice.Question?.Line;
            if (line is not null)
            {
                App.Kernel.Choose(task, line, choice.Option);
            }
        }
    }

    /// <summary>Yes/No are answers to the question on the line.</summary>
    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        Answer(sender, true);
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        Answer(sender, false);
    }

    private void Answer(object sender, bool ok)
    {
        if (Item<TranscriptLine>(sender) is { } line)
        {
            App.Kernel.Answer(task, ok, line);
            return;
        }

        // Unlike the other handlers, a missing line here is logged rather than silently ignored.
        Log.Write("transcript: an answer button without its line");
    }

    /// <summary>The file is opened by the system, given its whole path.</summary>
    private void File_Click(object sender, RoutedEventArgs e)
    {
        if (Item<TranscriptLine>(sender) is { Url: { } url })
        {
            Shell.OpenMade(url);
        }
    }

    /// <summary>The banner opens the account settings, where the balance is topped up.</summary>
    private void Account_Click(object sender, RoutedEventArgs e)
    {
        App.Current.OpenSettings("account", "topUp");
    }

    /// <summary>The menu of a user's message: start a new task from it, or copy it.</summary>
    private void User_ContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        if (Item<TranscriptLine>(sender) is not { } line)
        {
            return;
        }

        var menu = RalvotorLook.FollowFlyout<MenuFlyout>(UiLanguage.Follow(new MenuFlyout()));
        menu.Items.Add(WindowShell.TaskMenu.Item("BranchFromHere", Loc.L("从这句话另开任务", "Start a new task from this message"),
            () => Branch(line)));
        menu.Items.Add(WindowShell.TaskMenu.Item("CopyMessage", Loc.L("复制这句话", "Copy this message"),
            () => FileActions.Copy(line.Text)));
        Show(menu, sender, args);
    }

    /// <summary>Open, open with, reveal, copy for a file in the transcript.</summary>
    private void File_ContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        if (sender is FrameworkElement link && FileMenu(link) is { } menu)
        {
            Show(menu, sender, args);
        }
    }

    internal MenuFlyout FileMenu(FrameworkElement link)
    {
        // No menu at all for a line without a Url; File_ContextRequested then leaves the request
        // unhandled.
        if (Item<TranscriptLine>(link)?.Url is not { } path)
        {
            return null;
        }

        var menu = RalvotorLook.FollowFlyout<MenuFlyout>(UiLanguage.Follow(new MenuFlyout()));
        menu.Items.Add(Iconed(WindowShell.TaskMenu.Item("OpenFile", Loc.L("打开", "Open"), () => Shell.OpenMade(path)),
            "\uE8E5"));
        // Open with is offered only where the shell says the path supports it; the other entries
        // always appear.
        if (Shell.CanOpenWith(path))
        {
            menu.Items.Add(Iconed(WindowShell.TaskMenu.Item("OpenFileWith", Loc.L("打开方式…", "Open with…"),
                () => Shell.OpenWith(path, OwnerWindow)), "\uE7AC"));
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Iconed(WindowShell.TaskMenu.Item("RevealFile", Loc.L("在文件资源管理器中显示", "Show in File Explorer"),
            () => FileActions.Reveal(path)), "\uE838"));
        menu.Items.Add(Iconed(WindowShell.TaskMenu.Item("CopyFilePath", Loc.L("复制文件地址", "Copy as path"),
            () => FileActions.Copy($"\"{path}\"")), "\uE8C8"));
        return menu;
    }

    /// <summary>Gives a menu item a glyph icon.</summary>
    private static MenuFlyoutItem Iconed(MenuFlyoutItem item, string glyph)
    {
        item.Icon = new FontIcon { Glyph = glyph };
        return item;
    }

    /// <summary>
    /// The window this view sits in, as `Shell.OpenWith` takes one, or 0 when there is none.
    /// </summary>
    private nint OwnerWindow
    {
        get
        {
            var environment = XamlRoot?.ContentIslandEnvironment;
            // 0 stands for no owner when the view is not yet in a XAML root.
            return environment is null ? 0 : Win32Interop.GetWindowFromWindowId(environment.AppWindowId);
        }
    }

    /// <summary>Shown at the pointer's place when the request has one, otherwise at the element.</summary>
    private static void Show(MenuFlyout menu, UIElement sender, ContextRequestedEventArgs args)
    {
        // Marked handled first so that an enclosing element does not open its own menu for the
        // same request.
        args.Handled = true;
        // Keyboard-invoked requests carry no position, so the menu falls back to the element's own
        // placement.
        if (args.TryGetPosition(sender, out var at))
        {
            menu.ShowAt(sender, new FlyoutShowOptions { Position = at });
        }
        else
        {
            menu.ShowAt((FrameworkElement)sender);
        }
    }

    /// <summary>
    /// Begin a new task from the line the menu was opened on, and show the task it made.
    /// </summary>
    internal void Branch(TranscriptLine line)
    {
        App.Kernel.Branch(task, line, opened =>
            App.Current.ShowMade(opened, state));
    }
}
